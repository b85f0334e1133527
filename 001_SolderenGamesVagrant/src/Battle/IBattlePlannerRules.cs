using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Battle;

/// <summary>
/// The rule tables and geometry helpers that the enemy planner consults.
/// </summary>
public interface IBattlePlannerRules : IBattleRules
{
    int[] NearRange(int id);
    bool Unheeded(int id);
    (int Horizon, int Turns)[] PlanPasses();
    int Relation(int faction, bool toPlayer);
    int Sin(int angle);
    int Cos(int angle);
    /// <summary>
    /// It takes a long so that squared distances need not fit in an int.
    /// </summary>
    int Root(long value);
    /// <summary>
    /// FinalFormBoss masks the result to 4096 steps per turn.
    /// </summary>
    int Angle(int dx, int dz);
    (int X, int Y, int Z) Normalise(int dx, int dy, int dz);
}
