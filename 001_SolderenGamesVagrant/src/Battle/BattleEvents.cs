namespace Solderen.Games.Vagrant.Battle;

/// <summary>
/// How a battle outcome is reported over its target. DIRECT is 0: a chance never set (255) is shown
/// as DIRECT. An outcome starts as MED and <see cref="BattleOutcome.Showing"/> settles it.
/// </summary>
public enum BattleEvents
{
    DIRECT = 0,
    GUARD = 1,
    HALF = 2,
    SKIP = 3,
    MED = 4,
}
