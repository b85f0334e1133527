using CalnoDex.Data;
using CalnoDex.World;

namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// Base for commands acting on the current room's view, animations and platforms; these derive from
/// FieldCommand rather than EventRuleCommand.
/// </summary>
public abstract record EventWorldCommand : FieldCommand;

/// <summary>
/// Toggles between third-person view for cutaways.
/// </summary>
public sealed record RoomCutaway(bool Enabled) : EventWorldCommand;

/// <summary>
/// Toggles first-person mode for cutaways.
/// </summary>
public sealed record RoomFirstPerson(bool Enabled) : EventWorldCommand;

/// <summary>
/// Starts or stops a room animation.
/// </summary>
public sealed record RoomAnimation(int Index, bool Start) : EventWorldCommand;

/// <summary>
/// Controls platforms in applicable rooms, e.g. Phantom Ship hull.
/// </summary>
public sealed record RoomPlatforms(bool? Frozen, int? Hold) : EventWorldCommand;
