/*
 * Defines the typed instructions of a script and the presentation bindings they carry. A binding
 * holds either a presentation factory or a delay factory. A batch checks and copies 1 to 256
 * bindings and records its HighWater. Each instruction constructor accepts one kind of operation,
 * sets only the fields that operation reads and throws on a binding that does not fit it.
 */
using System;
using System.Runtime.CompilerServices;

namespace CalnoDex.Flow;

/// <summary>
/// A default instance has both Value and Delay null, so the batch constructor rejects it.
/// </summary>
public readonly struct FlowPresentationBinding<TWorld, TPresentation>
    where TWorld : class where TPresentation : struct
{
    public Func<TWorld, TPresentation>? Value { get; }
    public Func<TWorld, long>? Delay { get; }
    public bool Await { get; }
    public bool PauseWithOwner { get; }

    public FlowPresentationBinding(Func<TWorld, TPresentation> value, bool awaitCommand)
    {
        ArgumentNullException.ThrowIfNull(value);
        // A presentation always pauses with its owner; only awaitCommand decides whether the flow
        // waits for it.
        Value = value; Delay = null; Await = awaitCommand; PauseWithOwner = true;
    }

    public FlowPresentationBinding(Func<TWorld, long> delay,
        FlowDelayClock clock = FlowDelayClock.Owner)
    {
        ArgumentNullException.ThrowIfNull(delay);
        // A delay is always awaited, and the clock chooses only whether it pauses with its owner.
        Value = null; Delay = delay; Await = true;
        // An out-of-range enum value, such as one cast from an int, throws here instead of
        // silently choosing a clock.
        PauseWithOwner = clock switch
        {
            FlowDelayClock.Owner => true,
            FlowDelayClock.Independent => false,
            _ => throw new ArgumentOutOfRangeException(nameof(clock))
        };
    }
}

/// <summary>An immutable group compiled into one presentation command.</summary>
public sealed class FlowPresentationBatch<TWorld, TPresentation>
    where TWorld : class where TPresentation : struct
{
    private readonly FlowPresentationBinding<TWorld, TPresentation>[] _commands;
    public int Count => _commands.Length;
    public FlowPresentationBinding<TWorld, TPresentation> this[int index] => _commands[index];
    /// <summary>
    /// One past the last awaited presentation, so the receipt command indices of the batch stay
    /// below it; 0 when the batch awaits no presentation.
    /// </summary>
    public int HighWater { get; }

    public FlowPresentationBatch(ReadOnlySpan<FlowPresentationBinding<TWorld, TPresentation>> commands)
    {
        // An empty batch or one above 256 entries is rejected.
        if (commands.Length is < 1 or > 256)
            throw new ArgumentOutOfRangeException(nameof(commands));
        // Every entry needs exactly one of Value or Delay: both null, as in a default binding, or
        // both set is rejected.
        foreach (FlowPresentationBinding<TWorld, TPresentation> command in commands)
            if ((command.Value is null) == (command.Delay is null))
                throw new ArgumentException(
                    "A batch entry needs exactly one typed presentation or delay binding.", nameof(commands));
        _commands = commands.ToArray();
        // Delays do not raise HighWater even though their Await is true. For entries [awaited
        // value, delay, unawaited value], the final value is 1.
        for (var index = 0; index < _commands.Length; index++)
            if (_commands[index].Value is not null && _commands[index].Await) HighWater = index + 1;
    }
}

/// <summary>
/// One typed script instruction: an effect, a conditional branch, a presentation,
/// a presentation batch, a delay, a named ending or an operand-only operation.
/// </summary>
public readonly struct FlowInstruction<TWorld, TPresentation>
    where TWorld : class where TPresentation : struct
{
    public FlowOperation Operation { get; }
    /// <summary>
    /// Holds the false target of a branch, the target of a jump or call, or the plain operand of
    /// other operand-only operations.
    /// </summary>
    public int Operand { get; }
    public FlowEndReason Ending { get; }
    public Action<TWorld>? Effect { get; }
    public Func<TWorld, long>? Ticks { get; }
    public Predicate<TWorld>? Condition { get; }
    public Func<TWorld, TPresentation>? Presentation { get; }
    public FlowPresentationBatch<TWorld, TPresentation>? Presentations { get; }
    public bool PauseWithOwner { get; }
    /// <summary>The instruction a jump, branch or call moves to; -1 for every other operation.</summary>
    public int Destination => Operation is FlowOperation.Jump or FlowOperation.Branch or FlowOperation.Call ? Operand : -1;

    public FlowInstruction(Action<TWorld> effect)
    {
        // A default instance has PauseWithOwner false, so every constructor sets it to true
        // explicitly.
        PauseWithOwner = true;
        ArgumentNullException.ThrowIfNull(effect);
        Operation = FlowOperation.Effect; Effect = effect;
    }

    public FlowInstruction(Predicate<TWorld> condition, int whenFalse)
    {
        PauseWithOwner = true;
        ArgumentNullException.ThrowIfNull(condition);
        // The whenFalse target is not range-checked here and is exposed through Destination.
        Operation = FlowOperation.Branch; Condition = condition; Operand = whenFalse;
    }

    public FlowInstruction(Func<TWorld, TPresentation> presentation)
    {
        PauseWithOwner = true;
        ArgumentNullException.ThrowIfNull(presentation);
        Operation = FlowOperation.Present; Presentation = presentation;
    }

    public FlowInstruction(FlowPresentationBatch<TWorld, TPresentation> presentations)
    {
        PauseWithOwner = true;
        ArgumentNullException.ThrowIfNull(presentations);
        Operation = FlowOperation.PresentBatch; Presentations = presentations;
    }

    public FlowInstruction(FlowOperation operation, Func<TWorld, long> ticks, bool pauseWithOwner = true)
    {
        PauseWithOwner = true;
        // Only Delay is accepted, so a tick binding can never appear on another operation.
        if (operation != FlowOperation.Delay)
            throw new ArgumentException("Only a delay accepts a tick binding.", nameof(operation));
        ArgumentNullException.ThrowIfNull(ticks);
        // The caller's pauseWithOwner replaces the true assigned at the start.
        Operation = operation; Ticks = ticks; PauseWithOwner = pauseWithOwner;
    }

    public FlowInstruction(FlowEndReason ending)
    {
        PauseWithOwner = true;
        // A default FlowEndReason has a null Name and is rejected, so a named ending always has a
        // name.
        if (string.IsNullOrEmpty(ending.Name))
            throw new ArgumentException("An event ending needs a name.", nameof(ending));
        Operation = FlowOperation.End; Ending = ending;
    }

    public FlowInstruction(FlowOperation operation, int operand = 0)
    {
        PauseWithOwner = true;
        if (operation is not (FlowOperation.Jump or FlowOperation.Yield or FlowOperation.End
            or FlowOperation.Call or FlowOperation.Return or FlowOperation.Signal or FlowOperation.Meter))
            throw new ArgumentException("This operation requires a typed binding.", nameof(operation));
        if (operand < 0)
            throw new ArgumentOutOfRangeException(nameof(operand));
        // An End built here always carries Complete with operand 0. Other endings must use the
        // FlowEndReason constructor.
        if (operation == FlowOperation.End && operand != 0)
            throw new ArgumentOutOfRangeException(nameof(operand));
        Operation = operation; Operand = operand; Ending = FlowEndReason.Complete;
    }
}
