/*
 * Holds a bounded list of actions and plays it back one step at a time, with each step gated on an
 * acknowledgement. Begin takes over a producer's list, Preparation and AppendPrepared allow edits
 * while prepared, and each Advance issues a step that Acknowledge must confirm by receipt before
 * the next.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CalnoDex.Combat;

public readonly record struct CommandStep<TWorld, TCommand>(
    TCommand Command, Predicate<TWorld> When = null)
    where TWorld : class
    where TCommand : struct;

public sealed class CommandSequence<TAction> where TAction : struct
{
    private List<TAction> _actions;
    public SequencePhase Phase { get; private set; }
    public long Requested { get; private set; }
    public long Completed { get; private set; }
    public int Count => _actions.Count;
    public int Index => _index;
    /// <summary>
    /// True between an Advance that issued a step and the Acknowledge carrying its receipt.
    /// </summary>
    public bool AwaitingPlayback => Completed != Requested;
    /// <summary>
    /// Starts at -1 so the first Advance moves to index 0.
    /// </summary>
    private int _index = -1;

    public CommandSequence(int capacity = 32)
    {
        if (capacity is < 0 or > 256) throw new ArgumentOutOfRangeException(nameof(capacity));
        _actions = new(capacity);
    }

    public Span<TAction> Preparation
    {
        get
        {
            if (Phase is not SequencePhase.Prepared) throw new InvalidOperationException(
                "Only a prepared sequence can be calculated.");
            // The span aliases the list's storage; once AppendPrepared grows the list, an earlier
            // span may no longer reflect it.
            return CollectionsMarshal.AsSpan(_actions);
        }
    }

    public void Begin(ref List<TAction> producer)
    {
        ArgumentNullException.ThrowIfNull(producer);
        if (Phase is not (SequencePhase.Idle or SequencePhase.Complete) || AwaitingPlayback)
            throw new InvalidOperationException("A sequence is already active.");
        if (producer.Count > 256) throw new ArgumentException(
            "The plan exceeds its action limit.", nameof(producer));
        (producer, _actions) = (_actions, producer);
        producer.Clear();
        _index = -1;
        Phase = SequencePhase.Prepared;
    }

    public void AppendPrepared(in TAction action)
    {
        if (Phase is not SequencePhase.Prepared) throw new InvalidOperationException(
            "Only a prepared sequence accepts an additional operation.");
        if (_actions.Count == 256) throw new InvalidOperationException(
            "The plan exceeds its action limit.");
        _actions.Add(action);
    }

    public bool Advance()
    {
        if (Phase is SequencePhase.Complete || AwaitingPlayback) return false;
        if (Phase is not (SequencePhase.Prepared or SequencePhase.Playing))
            throw new InvalidOperationException("The sequence has not begun.");
        // With two actions: Advance gives index 0 and receipt 1, Acknowledge(1), Advance gives
        // index 1 and receipt 2, Acknowledge(2), then index 2 completes; an empty list completes
        // on the first Advance.
        if (++_index == _actions.Count) { Phase = SequencePhase.Complete; return false; }
        // Requested and Completed are never reset, so receipts keep rising across sequences.
        Requested = checked(Requested + 1);
        Phase = SequencePhase.Playing;
        return true;
    }

    public bool Acknowledge(long receipt)
    {
        // Stale, future or repeated receipts are rejected.
        if (!AwaitingPlayback || receipt != Requested) return false;
        Completed = receipt;
        return true;
    }
}
