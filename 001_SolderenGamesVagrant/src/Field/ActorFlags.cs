/*
 * Immutable command record, derived from EventActorCommand, that pairs an Actor string with two
 * Int32 values, Flags and Weapon. Value equality, hashing, printing, copying and deconstruction
 * cover the base part and then these members in one fixed order.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Text;
namespace Solderen.Games.Vagrant.Field {
public sealed record ActorFlags : EventActorCommand {
    public ActorFlags(String Actor, Int32 Flags, Int32 Weapon) {
        this.Actor = Actor;
        this.Flags = Flags;
        this.Weapon = Weapon;
    }
    public String Actor { get; init; }
    public Int32 Flags { get; init; }
    public Int32 Weapon { get; init; }
    public override string ToString() {
        StringBuilder builder = new StringBuilder();
        builder.Append("ActorFlags");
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
        // Appending a null object writes nothing, so a null Actor prints as "Actor = , Flags =
        // ..." instead of throwing.
        builder.Append((object?)Actor);
        builder.Append(", Flags = ");
        builder.Append((object?)Flags);
        builder.Append(", Weapon = ");
        builder.Append((object?)Weapon);
        return true;
    }
    public override int GetHashCode() {
        return ((base.GetHashCode() * -1521134295 + EqualityComparer<String>.Default.GetHashCode(Actor)) * -1521134295 + 
        EqualityComparer<Int32>.Default.GetHashCode(Flags)) * -1521134295 + 
        EqualityComparer<Int32>.Default.GetHashCode(Weapon);
    }
    public bool Equals(ActorFlags? other) {
        // Flags and Weapon are compared as whole integers, so two commands that differ in a single
        // Flags bit are unequal.
        return (object)this == other || (base.Equals(other) && 
        EqualityComparer<String>.Default.Equals(Actor, other.Actor) && 
        EqualityComparer<Int32>.Default.Equals(Flags, other.Flags) && 
        EqualityComparer<Int32>.Default.Equals(Weapon, other.Weapon));
    }
    /// <summary>
    /// With-expressions use this constructor. After the base copy, all three members are carried
    /// over before any with initialisers overwrite them.
    /// </summary>
    private ActorFlags(ActorFlags original) : base(original) {
        Actor = original.Actor;
        Flags = original.Flags;
        Weapon = original.Weapon;
    }
    public void Deconstruct(out String Actor, out Int32 Flags, out Int32 Weapon) {
        Actor = this.Actor;
        Flags = this.Flags;
        Weapon = this.Weapon;
    }
}
}
