/*
 * Immutable EventActorCommand records, each naming an actor with one command's arguments.
 */
namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// Snap is false unless passed.
/// </summary>
public sealed record ActorPath(string Actor, int X, int Z, bool Snap = false) : EventActorCommand;
public sealed record ActorTileFlags(string Actor, int Flag) : EventActorCommand;
public sealed record ActorMeasure(string Actor, string Target, int Unit, int Flag, bool Bearing) : EventActorCommand;
