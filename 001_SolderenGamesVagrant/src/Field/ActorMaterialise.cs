/*
 * Immutable command record, built on EventActorCommand, that holds an Actor string and an Int32
 * State. Value equality, hashing, text output, copying and deconstruction cover the base part and
 * these two members.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Text;
namespace Solderen.Games.Vagrant.Field {
public sealed record ActorMaterialise : EventActorCommand {
    public ActorMaterialise(String Actor, Int32 State) {
        this.Actor = Actor;
        this.State = State;
    }
    public String Actor { get; init; }
    public Int32 State { get; init; }
    public override string ToString() {
        StringBuilder builder = new StringBuilder();
        builder.Append("ActorMaterialise");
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
        builder.Append(", State = ");
        builder.Append((object?)State);
        return true;
    }
    public override int GetHashCode() {
        // Two rounds fold in the members. First the base hash is multiplied by -1521134295 and
        // Actor's hash is added, then that sum is multiplied by -1521134295 and State's hash is
        // added.
        return (base.GetHashCode() * -1521134295 + EqualityComparer<String>.Default.GetHashCode(Actor)) * -1521134295 + 
        EqualityComparer<Int32>.Default.GetHashCode(State);
    }
    public bool Equals(ActorMaterialise? other) {
        // Two commands are equal only when the base state, Actor (compared ordinally) and State
        // all match, so commands that differ only in State are unequal.
        return (object)this == other || (base.Equals(other) && 
        EqualityComparer<String>.Default.Equals(Actor, other.Actor) && 
        EqualityComparer<Int32>.Default.Equals(State, other.State));
    }
    private ActorMaterialise(ActorMaterialise original) : base(original) {
        Actor = original.Actor;
        State = original.State;
    }
    /// <summary>
    /// This lets a caller write var (actor, state) = cmd, with the order following the constructor.
    /// </summary>
    public void Deconstruct(out String Actor, out Int32 State) {
        Actor = this.Actor;
        State = this.State;
    }
}
}
