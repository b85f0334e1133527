/*
 * Immutable command record, derived from EventActorCommand, that carries a single Boolean Shown.
 * Value equality, hashing, printing, copying and deconstruction cover the base state and that one
 * flag.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Text;
namespace Solderen.Games.Vagrant.Field {
public sealed record ActorsShown : EventActorCommand {
    public ActorsShown(Boolean Shown) {
        this.Shown = Shown;
    }
    public Boolean Shown { get; init; }
    public override string ToString() {
        StringBuilder builder = new StringBuilder();
        builder.Append("ActorsShown");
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
        builder.Append("Shown = ");
        builder.Append((object?)Shown);
        return true;
    }
    public override int GetHashCode() {
        // There is only one round here: the base hash multiplied by -1521134295, plus the hash of
        // Shown.
        return base.GetHashCode() * -1521134295 + 
        EqualityComparer<Boolean>.Default.GetHashCode(Shown);
    }
    public bool Equals(ActorsShown? other) {
        // Two commands are equal only when the base agrees and both Shown flags match.
        return (object)this == other || (base.Equals(other) && 
        EqualityComparer<Boolean>.Default.Equals(Shown, other.Shown));
    }
    private ActorsShown(ActorsShown original) : base(original) {
        Shown = original.Shown;
    }
    /// <summary>
    /// This single-member Deconstruct is what positional patterns such as cmd is ActorsShown(true)
    /// rely on.
    /// </summary>
    public void Deconstruct(out Boolean Shown) {
        Shown = this.Shown;
    }
}
}
