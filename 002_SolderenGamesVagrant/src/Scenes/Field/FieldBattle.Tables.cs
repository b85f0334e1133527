using Solderen.Games.Vagrant.Battle;
using Solderen.Games.Vagrant.Field;

namespace Solderen.Games.Vagrant.Scenes.Field;

// The tables the battle reads, as 001's battle and menu classes hold them.
public sealed partial class FieldBattle
{
    /// <summary>The eight tile steps, straight ones at even indices.</summary>
    static (int X, int Z)[] Directions => BattleNavGrid.Directions;

    /// <summary>Status mask bit by effect id.</summary>
    static int[] StatusBits => BattleStatus.Bits;

    /// <summary>The buttons of the three chain and defense ability slots.</summary>
    static string[] SlotButtons => AbilitiesMenuState.SlotButtons;
}
