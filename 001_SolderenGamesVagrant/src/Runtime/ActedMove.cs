using Solderen.Games.Vagrant.Battle;

namespace Solderen.Games.Vagrant.Runtime;

// What one acting figure's move resolved as - who acted, with what, on whom - and the
// target's HP at the moment the move was recorded.
public sealed record ActedMove(BattleFighter Caster, int Action, BattleFighter Target)
{
    /// <summary>
    /// Read once at construction, so later HP changes never alter it.
    /// </summary>
    public int TargetHp { get; } = Target.Hp;
}
