/*
 * Immutable command record, derived from EventActorCommand, that holds an Actor string, an Int32
 * Part and a Boolean On. Value equality, hashing, text form, copying and deconstruction run over
 * the base state and then these three members in declared order.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Text;
namespace Solderen.Games.Vagrant.Field {
public sealed record ActorTrail : EventActorCommand {
    public ActorTrail(String Actor, Int32 Part, Boolean On) {
        this.Actor = Actor;
        this.Part = Part;
        this.On = On;
    }
    public String Actor { get; init; }
    public Int32 Part { get; init; }
    public Boolean On { get; init; }
    public override string ToString() {
        StringBuilder builder = new StringBuilder();
        builder.Append("ActorTrail");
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
        builder.Append(", Part = ");
        builder.Append((object?)Part);
        builder.Append(", On = ");
        // The boxed Boolean prints as "True" or "False". When the base prints nothing, the output
        // looks like "ActorTrail { Actor = a, Part = 2, On = True }".
        builder.Append((object?)On);
        return true;
    }
    public override int GetHashCode() {
        // On adds its hash last, so two commands with the same Actor and Part but opposite On
        // values usually get different hashes.
        return ((base.GetHashCode() * -1521134295 + EqualityComparer<String>.Default.GetHashCode(Actor)) * -1521134295 + 
        EqualityComparer<Int32>.Default.GetHashCode(Part)) * -1521134295 + 
        EqualityComparer<Boolean>.Default.GetHashCode(On);
    }
    public bool Equals(ActorTrail? other) {
        return (object)this == other || (base.Equals(other) && 
        EqualityComparer<String>.Default.Equals(Actor, other.Actor) && 
        EqualityComparer<Int32>.Default.Equals(Part, other.Part) && 
        EqualityComparer<Boolean>.Default.Equals(On, other.On));
    }
    private ActorTrail(ActorTrail original) : base(original) {
        Actor = original.Actor;
        Part = original.Part;
        On = original.On;
    }
    /// <summary>
    /// The Deconstruct order mirrors the constructor: Actor, Part, On.
    /// </summary>
    public void Deconstruct(out String Actor, out Int32 Part, out Boolean On) {
        Actor = this.Actor;
        Part = this.Part;
        On = this.On;
    }
}
}
