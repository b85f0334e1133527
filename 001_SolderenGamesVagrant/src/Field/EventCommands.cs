using CalnoDex.World;

namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// Re-evaluates the current enemy formation to see if a battle is allowed.
/// </summary>
public sealed record BattleEnemyCount : EventRuleCommand;

/// <summary>
/// Places a freeze on random battles for the current room/map while the expression is in effect.
/// </summary>
public sealed record BattleSuspend(bool Suspended) : EventRuleCommand;

/// <summary>
/// Toggles whether certain actions can be learned.
/// </summary>
public sealed record AbilityLearn(int Action, bool Learn) : EventRuleCommand;

/// <summary>
/// Clears enemies defeated in the specified map.
/// </summary>
public sealed record EnemiesForget(int Zone, int Map) : EventRuleCommand;

/// <summary>
/// Enter a map by (1-based) town map marker index.
/// </summary>
public sealed record MapEntered(int Marker) : EventRuleCommand;

/// <summary>
/// Clear map visit status across the whole world.
/// </summary>
public sealed record MapUnvisited : EventRuleCommand;

/// <summary>
/// Load a non-resident overlay.
/// </summary>
public sealed record OverlayLoad(int Overlay) : EventRuleCommand;

/// <summary>
/// Open the results or game over menu.
/// </summary>
public sealed record ResultsMenu(int Op, bool ShowResults, bool RecordTimeTrial) : EventRuleCommand;

/// <summary>
/// Returns to the title screen.
/// </summary>
public sealed record GameEnding : EventRuleCommand;
