/*
 * Immutable command record, derived from EventActorCommand, that holds an Actor string and a
 * Vector3 Color. Equality, hashing, printing, copying and deconstruction each take the base state
 * first and then these two members.
 */
#nullable enable
using System;
using System.Numerics;
using System.Collections.Generic;
using System.Text;
namespace Solderen.Games.Vagrant.Field {
public sealed record ActorTint : EventActorCommand {
    public ActorTint(String Actor, Vector3 Color) {
        this.Actor = Actor;
        this.Color = Color;
    }
    public String Actor { get; init; }
    public Vector3 Color { get; init; }
    public override string ToString() {
        StringBuilder builder = new StringBuilder();
        builder.Append("ActorTint");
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
        builder.Append(", Color = ");
        // Color is boxed and printed by Vector3.ToString, which gives text such as "<1, 0.5, 0>".
        builder.Append((object?)Color);
        return true;
    }
    public override int GetHashCode() {
        return (base.GetHashCode() * -1521134295 + EqualityComparer<String>.Default.GetHashCode(Actor)) * -1521134295 + 
        EqualityComparer<Vector3>.Default.GetHashCode(Color);
    }
    public bool Equals(ActorTint? other) {
        // Color is compared through Vector3's own equality, which checks X, Y and Z, so tints that
        // differ in one channel are unequal.
        return (object)this == other || (base.Equals(other) && 
        EqualityComparer<String>.Default.Equals(Actor, other.Actor) && 
        EqualityComparer<Vector3>.Default.Equals(Color, other.Color));
    }
    /// <summary>
    /// With-expressions use this constructor. Because Color is a struct, the copy holds its own
    /// vector value.
    /// </summary>
    private ActorTint(ActorTint original) : base(original) {
        Actor = original.Actor;
        Color = original.Color;
    }
    public void Deconstruct(out String Actor, out Vector3 Color) {
        Actor = this.Actor;
        Color = this.Color;
    }
}
}
