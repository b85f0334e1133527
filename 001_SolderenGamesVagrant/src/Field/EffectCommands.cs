using System.Numerics;

namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// Typed events the world emits for the host: an event's effect playback commands.
/// </summary>
public sealed record EffectPlay(string Actor, int Effect) : EventWorldCommand;
public sealed record EffectPart(int Part) : EventWorldCommand;
/// <summary>
/// Having no members, any two instances of each of these records compare equal.
/// </summary>
public sealed record EffectWait : EventWorldCommand;
public sealed record EffectStop : EventWorldCommand;
