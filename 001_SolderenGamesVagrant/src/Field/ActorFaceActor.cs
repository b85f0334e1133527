/*
 * Immutable command record, layered on EventActorCommand, that holds Actor and Target names and a
 * Single Speed. Equality, hashing, printing, copying and deconstruction each handle the base part
 * first and then these three members in declared order.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Text;
namespace Solderen.Games.Vagrant.Field {
public sealed record ActorFaceActor : EventActorCommand {
    public ActorFaceActor(String Actor, String Target, Single Speed) {
        this.Actor = Actor;
        this.Target = Target;
        this.Speed = Speed;
    }
    public String Actor { get; init; }
    public String Target { get; init; }
    public Single Speed { get; init; }
    public override string ToString() {
        StringBuilder builder = new StringBuilder();
        builder.Append("ActorFaceActor");
        builder.Append(" { ");
        if (PrintMembers(builder)) {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }
    protected override bool PrintMembers(StringBuilder builder) {
        if (base.PrintMembers(builder)) {
            builder.Append(", ");
        }
        builder.Append("Actor = ");
        builder.Append((object?)Actor);
        builder.Append(", Target = ");
        builder.Append((object?)Target);
        builder.Append(", Speed = ");
        builder.Append((object?)Speed);
        return true;
    }
    public override int GetHashCode() {
        return ((base.GetHashCode() * -1521134295 + EqualityComparer<String>.Default.GetHashCode(Actor)) * -1521134295 + 
        EqualityComparer<String>.Default.GetHashCode(Target)) * -1521134295 + 
        EqualityComparer<Single>.Default.GetHashCode(Speed);
    }
    public bool Equals(ActorFaceActor? other) {
        // The reference check returns early for the same instance. Otherwise the base must agree,
        // the strings must match ordinally, and Speed is compared with Single.Equals, under which
        // two NaN speeds count as equal even though NaN == NaN is false.
        return (object)this == other || (base.Equals(other) && 
        EqualityComparer<String>.Default.Equals(Actor, other.Actor) && 
        EqualityComparer<String>.Default.Equals(Target, other.Target) && 
        EqualityComparer<Single>.Default.Equals(Speed, other.Speed));
    }
    /// <summary>
    /// With-expressions use this copy constructor. The base copies its own state, then all three
    /// members are copied, so a with that changes only Speed keeps both names.
    /// </summary>
    private ActorFaceActor(ActorFaceActor original) : base(original) {
        Actor = original.Actor;
        Target = original.Target;
        Speed = original.Speed;
    }
    public void Deconstruct(out String Actor, out String Target, out Single Speed) {
        Actor = this.Actor;
        Target = this.Target;
        Speed = this.Speed;
    }
}
}
