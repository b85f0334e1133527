/*
 * Immutable records deriving from EventActorCommand; being records, they compare by value, so two
 * commands with equal fields are equal.
 */
namespace Solderen.Games.Vagrant.Field;

public sealed record ActorCollapse(string Actor, bool Animate) : EventActorCommand;
public sealed record ActorWeaponModel(string Actor, bool Own, string Asset) : EventActorCommand;
public sealed record ActorWeaponMode(string Actor, int Mode) : EventActorCommand;
/// <summary>
/// Only this record carries no actor name.
/// </summary>
public sealed record ActorRedraw(bool Drawn, int Set) : EventActorCommand;
public sealed record ActorRestore(string Actor) : EventActorCommand;
public sealed record ActorDefeated(string Actor, bool Defeated) : EventActorCommand;
