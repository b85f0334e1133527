/*
 * Immutable command record, based on EventActorCommand, with Actor and Target strings, an optional
 * Vector3 Point and an Int32 Speed. Equality, hashing, text output, copy and deconstruction each
 * handle the base state and then these four members in declared order.
 */
#nullable enable
using System;
using System.Numerics;
using System.Collections.Generic;
using System.Text;
namespace Solderen.Games.Vagrant.Field {
public sealed record ActorLook : EventActorCommand {
    public ActorLook(String Actor, String Target, Vector3? Point, Int32 Speed) {
        this.Actor = Actor;
        this.Target = Target;
        this.Point = Point;
        this.Speed = Speed;
    }
    public String Actor { get; init; }
    public String Target { get; init; }
    /// <summary>
    /// Point is nullable, so a command can leave it unset, and equality and hashing treat that
    /// absent value as its own distinct state.
    /// </summary>
    public Vector3? Point { get; init; }
    public Int32 Speed { get; init; }
    public override string ToString() {
        StringBuilder builder = new StringBuilder();
        builder.Append("ActorLook");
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
        builder.Append(", Point = ");
        // A null Point appends nothing, while a set Point prints through Vector3.ToString in its
        // angle-bracket form, for example "<1, 2, 3>".
        builder.Append(Point);
        builder.Append(", Speed = ");
        builder.Append((object?)Speed);
        return true;
    }
    public override int GetHashCode() {
        return (((base.GetHashCode() * -1521134295 + EqualityComparer<String>.Default.GetHashCode(Actor)) * -1521134295 + 
        EqualityComparer<String>.Default.GetHashCode(Target)) * -1521134295 + 
        EqualityComparer<Vector3?>.Default.GetHashCode(Point)) * -1521134295 + 
        EqualityComparer<Int32>.Default.GetHashCode(Speed);
    }
    public bool Equals(ActorLook? other) {
        // Through EqualityComparer<Vector3?>, two absent Points are equal and an absent Point
        // never equals a present one. Two present vectors are compared component by component.
        return (object)this == other || (base.Equals(other) && 
        EqualityComparer<String>.Default.Equals(Actor, other.Actor) && 
        EqualityComparer<String>.Default.Equals(Target, other.Target) && 
        EqualityComparer<Vector3?>.Default.Equals(Point, other.Point) && 
        EqualityComparer<Int32>.Default.Equals(Speed, other.Speed));
    }
    private ActorLook(ActorLook original) : base(original) {
        Actor = original.Actor;
        Target = original.Target;
        Point = original.Point;
        Speed = original.Speed;
    }
    public void Deconstruct(out String Actor, out String Target, out Vector3? Point, out Int32 Speed) {
        Actor = this.Actor;
        Target = this.Target;
        Point = this.Point;
        Speed = this.Speed;
    }
}
}
