namespace Solderen.Games.Vagrant.Battle;

/// <summary>
/// How a roll is reported on its target (BattleOutcome.Kind), and the chance shown for a roll that
/// was never made. DIRECT is 0, so a chance never set reads 0; SKIP is 4, the miss the resolver
/// and the field test for.
/// </summary>
public enum BattleEvents
{
    DIRECT, GUARD, HALF, MED, SKIP
}
