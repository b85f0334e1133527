/*
 * Immutable command record, built on EventActorCommand, that names an Actor and holds two Int32
 * tile coordinates, TileX and TileZ, plus a Single Speed. Its equality, hash, text form, copy and
 * deconstruction all take the base state first and then these four members in declared order.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Text;
namespace Solderen.Games.Vagrant.Field {
public sealed record ActorFaceTile : EventActorCommand {
    public ActorFaceTile(String Actor, Int32 TileX, Int32 TileZ, Single Speed) {
        this.Actor = Actor;
        this.TileX = TileX;
        this.TileZ = TileZ;
        this.Speed = Speed;
    }
    public String Actor { get; init; }
    public Int32 TileX { get; init; }
    public Int32 TileZ { get; init; }
    public Single Speed { get; init; }
    public override string ToString() {
        StringBuilder builder = new StringBuilder();
        builder.Append("ActorFaceTile");
        builder.Append(" { ");
        if (PrintMembers(builder)) {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }
    protected override bool PrintMembers(StringBuilder builder) {
        // The base's members are printed first. The comma is written only when the base reports
        // that it printed something, so no leading separator appears otherwise.
        if (base.PrintMembers(builder)) {
            builder.Append(", ");
        }
        builder.Append("Actor = ");
        builder.Append((object?)Actor);
        builder.Append(", TileX = ");
        builder.Append((object?)TileX);
        builder.Append(", TileZ = ");
        builder.Append((object?)TileZ);
        builder.Append(", Speed = ");
        builder.Append((object?)Speed);
        return true;
    }
    public override int GetHashCode() {
        // Four rounds of multiplying by -1521134295 and then adding fold Actor, TileX, TileZ and
        // Speed onto the base hash. As a result, tiles (1, 2) and (2, 1) normally produce
        // different hashes.
        return (((base.GetHashCode() * -1521134295 + EqualityComparer<String>.Default.GetHashCode(Actor)) * -1521134295 + 
        EqualityComparer<Int32>.Default.GetHashCode(TileX)) * -1521134295 + 
        EqualityComparer<Int32>.Default.GetHashCode(TileZ)) * -1521134295 + 
        EqualityComparer<Single>.Default.GetHashCode(Speed);
    }
    public bool Equals(ActorFaceTile? other) {
        return (object)this == other || (base.Equals(other) && 
        EqualityComparer<String>.Default.Equals(Actor, other.Actor) && 
        EqualityComparer<Int32>.Default.Equals(TileX, other.TileX) && 
        EqualityComparer<Int32>.Default.Equals(TileZ, other.TileZ) && 
        EqualityComparer<Single>.Default.Equals(Speed, other.Speed));
    }
    private ActorFaceTile(ActorFaceTile original) : base(original) {
        Actor = original.Actor;
        TileX = original.TileX;
        TileZ = original.TileZ;
        Speed = original.Speed;
    }
    /// <summary>
    /// The output order matches the constructor, so var (a, x, z, s) = cmd yields the actor, TileX,
    /// TileZ and Speed in that order.
    /// </summary>
    public void Deconstruct(out String Actor, out Int32 TileX, out Int32 TileZ, out Single Speed) {
        Actor = this.Actor;
        TileX = this.TileX;
        TileZ = this.TileZ;
        Speed = this.Speed;
    }
}
}
