using System;

namespace CalnoDex.Flow;

/// <summary>Closed world name for one script outcome.</summary>
public readonly record struct FlowEndReason(string Name)
{
    /// <summary>
    /// Outcome names are compared by value, so any record built with the same string equals these.
    /// </summary>
    public static readonly FlowEndReason Complete = new("complete");
    public static readonly FlowEndReason Cancelled = new("cancelled");
    public static readonly FlowEndReason Faulted = new("faulted");
}

/// <summary>Ordered world predicate with a name of the way the script ended. First truth wins.</summary>
public readonly record struct FlowEndCondition<TWorld>(Predicate<TWorld> When,
    FlowEndReason Reason) where TWorld : class;

/// <summary>Closed owner rules. Presentation stays with the owner's command.</summary>
public sealed record FlowLifecycle<TWorld> where TWorld : class
{
    public bool AutoStart { get; init; }
    public bool Repeatable { get; init; }
    public Predicate<TWorld>? Eligible { get; init; }
    /// <summary>The script ends when false.</summary>
    public Predicate<TWorld>? Sustain { get; init; }
    /// <summary>
    /// Separate from Sustain: a paused predicate holds progress without ending the script.
    /// </summary>
    public Predicate<TWorld>? Paused { get; init; }

    /// <summary>Before-script world setup and any stable event-local resource.</summary>
    public Action<TWorld>? Enter { get; init; }
    /// <summary>After progress stops and before slot release.</summary>
    public Action<TWorld, FlowEndReason>? End { get; init; }
    /// <summary>First matching world condition wins.</summary>
    public ReadOnlyMemory<FlowEndCondition<TWorld>> EndWhen { get; init; }

    /// <summary>The owner starts the script, and may start it again, through Start or a start action.</summary>
    public static FlowLifecycle<TWorld> Manual { get; } = new() { Repeatable = true };
}

/// <summary>
/// Group, per-tick and maximum step counts are plain integers; no range is enforced here.
/// </summary>
public readonly record struct FlowInstructionBudget(int Group, int PerTick, int Maximum);

/// <summary>Reusable jump with a predicate and an effect applied before moving to the destination.</summary>
public readonly record struct FlowInterrupt<TWorld>(Predicate<TWorld> When, Action<TWorld> Apply,
    int Destination) where TWorld : class;

/// <summary>
/// Equality covers all four fields, so two receipts for the same slot and sequence but different
/// commands never compare equal.
/// </summary>
public readonly record struct PresentationReceipt(long Runtime, int Slot, long Sequence, int Command = 0)
    : IEquatable<PresentationReceipt>
{
    internal static long IssuerSequence;

    /// <summary>
    /// Any command index of zero or more counts as awaited, including the default of zero; only a
    /// negative index marks a receipt nobody waits on.
    /// </summary>
    public bool Awaited => Command >= 0;

    public bool Equals(PresentationReceipt other) =>
        Runtime == other.Runtime && Slot == other.Slot && Sequence == other.Sequence && Command == other.Command;
    public override int GetHashCode() =>
        ((Runtime.GetHashCode() * 397 ^ Slot) * 397 ^ Sequence.GetHashCode()) * 397 ^ Command;
}
