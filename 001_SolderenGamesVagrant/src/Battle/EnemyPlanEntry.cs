namespace Solderen.Games.Vagrant.Battle;

/// <summary>
/// One entry in an enemy brain's ranked action plan.
///
/// Score is the engine's internal desirability rating; Action, Slot,
/// Index, and Limb identify the candidate move.
/// </summary>
public sealed class EnemyPlanEntry
{
    public int          Score;
    public int          Action;
    public int          Slot;
    public int          Index;
    public int          Limb;
    public int          Horizon;
    public int          Weight;
    public BattleFighter? Target;

    /// <summary>
    /// Shallow copy: the integer fields are duplicated, but Target still refers to the same
    /// BattleFighter instance.
    /// </summary>
    public EnemyPlanEntry    Copy()                 => (EnemyPlanEntry)MemberwiseClone();
}
