namespace Solderen.Games.Vagrant.Battle;

/// <summary>
/// How a battle outcome is reported over its target. DIRECT is 0: a chance never set (255) is shown
/// as DIRECT. An outcome starts as MED and <see cref="BattleOutcome.Showing"/> settles it; a roll
/// that achieved nothing settles as SKIP, 4, the miss the resolver and the field test Kind for.
/// </summary>
public enum BattleEvents
{
    DIRECT = 0,
    GUARD = 1,
    HALF = 2,
    MED = 3,
    SKIP = 4,
}
