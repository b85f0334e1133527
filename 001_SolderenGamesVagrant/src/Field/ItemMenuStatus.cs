using System.Collections.Generic;
using CalnoDex.Imaging;

namespace Solderen.Games.Vagrant.Field {
    /// <summary>
    /// Everything the Item menu's Status page shows: the party's HP/MP as
    /// numbers, risk, the limbs, condition rows and their colours, icons, the
    /// equipment text, the stat rows, the chosen entry with its icon and help
    /// text, and optionally the defences shown, a name and whether it is known.
    /// </summary>
    /// <param name="Stats">The stat readouts: name, value and value suffix.</param>
    public sealed record ItemMenuStatus(
        int Hp, int MaxHp, int Mp, int MaxMp, int Risk,
        IReadOnlyList<ItemMenuStatusLimb> Limbs,
        string[] Conditions,
        Rgba32[] ConditionColours,
        IReadOnlyList<int> Icons,
        int[] IconCells,
        string OrgEqp,
        (string Name, int Value, int Suffix)[] Stats,
        int Chosen, int Icon,
        string Help,
        ItemMenuDefences? Shown = null,
        string Name = "",
        bool Known = true);
}
