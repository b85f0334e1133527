/*
 * Immutable command record, derived from EventActorCommand, that holds two strings, Actor and
 * Target, and an Int32 Bone. Value equality, hashing, text output, copying and deconstruction all
 * chain to the base record first and then handle these three members in the same fixed order.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Text;
namespace Solderen.Games.Vagrant.Field {
public sealed record ActorAttach : EventActorCommand {
    public ActorAttach(String Actor, String Target, Int32 Bone) {
        this.Actor = Actor;
        this.Target = Target;
        this.Bone = Bone;
    }
    public String Actor { get; init; }
    public String Target { get; init; }
    public Int32 Bone { get; init; }
    public override string ToString() {
        StringBuilder builder = new StringBuilder();
        builder.Append("ActorAttach");
        builder.Append(" { ");
        // PrintMembers here returns true, so the space before the closing brace is always added.
        // When the base prints nothing, the output looks like "ActorAttach { Actor = a, Target =
        // b, Bone = 3 }".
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
        builder.Append(", Bone = ");
        builder.Append((object?)Bone);
        return true;
    }
    public override int GetHashCode() {
        // Each step multiplies the running value by -1521134295 and adds the next member's hash.
        // Because of this, swapping the Actor and Target values usually changes the result, and a
        // null string adds 0.
        return ((base.GetHashCode() * -1521134295 + EqualityComparer<String>.Default.GetHashCode(Actor)) * -1521134295 + 
        EqualityComparer<String>.Default.GetHashCode(Target)) * -1521134295 + 
        EqualityComparer<Int32>.Default.GetHashCode(Bone);
    }
    public bool Equals(ActorAttach? other) {
        return (object)this == other || (base.Equals(other) && 
        EqualityComparer<String>.Default.Equals(Actor, other.Actor) && 
        EqualityComparer<String>.Default.Equals(Target, other.Target) && 
        EqualityComparer<Int32>.Default.Equals(Bone, other.Bone));
    }
    private ActorAttach(ActorAttach original) : base(original) {
        Actor = original.Actor;
        Target = original.Target;
        Bone = original.Bone;
    }
    public void Deconstruct(out String Actor, out String Target, out Int32 Bone) {
        Actor = this.Actor;
        Target = this.Target;
        Bone = this.Bone;
    }
}
}
