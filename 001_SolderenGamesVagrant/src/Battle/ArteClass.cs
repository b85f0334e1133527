namespace Solderen.Games.Vagrant.Battle;

/// <summary>The status effect ids the field reads off Ashley, by the names the field gives them.</summary>
public static class ArteClass
{
    /// <summary>Quickened: Ashley runs at x1.25.</summary>
    public const int Halo = BattleStatus.Quicken;
    public const int Silencio = BattleStatus.Silence;
    public const int Paralysis = BattleStatus.Paralysis;
}
