/*
 * Runs a fixed set of flow programs, one cursor per slot, against a shared world object and a
 * presentation sink. A program becomes runnable through Start, StartAction, a signal, a finished
 * presentation or an expired delay. Each of these paths marks the cursor Running and puts its slot
 * on a circular run queue, which Enqueue skips while the slot is suspended. Delays live in a
 * binary min-heap keyed by deadline, signal waits in per-signal doubly linked lists threaded
 * through the cursors, and outstanding presentation commands in a bitset on each cursor.
 * AdvanceTick moves the clock, wakes expired sleepers and then calls Drain, but refuses to run
 * while a lifecycle or result callback is on the stack.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace CalnoDex.Flow;

public sealed partial class FlowRuntime<TWorld, TPresentation> : IFlowControl<TWorld>
    where TWorld : class
    where TPresentation : struct
{
    /// <summary>
    /// Taken from a counter shared by every runtime in the process, so each receipt names the
    /// runtime that issued it and Complete rejects receipts from any other runtime.
    /// </summary>
    private readonly long _identity = Interlocked.Increment(ref PresentationReceipt.IssuerSequence);
    private readonly Cursor[] _cursors;
    /// <summary>
    /// Circular run queue of slots; the Queued flag keeps a slot in at most once while set, so
    /// programs.Length entries suffice.
    /// </summary>
    private readonly int[] _runnable;
    /// <summary>
    /// Binary min-heap of sleeping slots ordered by Earlier; each cursor's HeapIndex records its
    /// position, -1 when absent.
    /// </summary>
    private readonly int[] _sleepers;
    /// <summary>
    /// Circular queue of lifecycle slots marked by Invalidate; the Dirty flag keeps a slot in at
    /// most once while set.
    /// </summary>
    private readonly int[] _dirty;
    private readonly int[] _clockObservers;
    /// <summary>
    /// Head and tail, per signal, of a waiter list linked through Cursor.PreviousWaiter and
    /// NextWaiter; -1 means empty. Sized by the largest SignalCount of any program.
    /// </summary>
    private readonly int[] _signalHeads;
    private readonly int[] _signalTails;
    private readonly IFlowPresentation<TPresentation> _presentation;
    private readonly Dictionary<string, int[]> _actionStarts = new(StringComparer.Ordinal);
    /// <summary>
    /// One entry per budget group, indexed by Cursor.Meter.
    /// </summary>
    private readonly long[] _meterTick;
    private readonly int[] _meterUsed;
    private readonly int[] _meterLimit;
    private int _queueRead;
    private int _queueWrite;
    private int _queueCount;
    private int _sleepCount;
    private int _dirtyRead;
    private int _dirtyWrite;
    private int _dirtyCount;
    private bool _pumping;
    /// <summary>
    /// Counts lifecycle and result callbacks in progress; AdvanceTick throws while it is nonzero.
    /// </summary>
    private int _bindingDepth;
    public const int InstructionsPerDrain = 65536;

    public FlowRuntime(TWorld world, ReadOnlySpan<FlowProgram<TWorld, TPresentation>> programs, IFlowPresentation<TPresentation> presentation,
        ReadOnlySpan<int> clockObservers = default)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(presentation);
        // Clock observers must be valid slots and distinct; the pairwise check is quadratic in
        // their count.
        for (int index = 0; index < clockObservers.Length; index++)
        {
            if ((uint)clockObservers[index] >= programs.Length) throw new ArgumentOutOfRangeException(nameof(clockObservers));
            for (int previous = 0; previous < index; previous++)
                if (clockObservers[previous] == clockObservers[index]) throw new ArgumentException("A clock observer is registered twice.", nameof(clockObservers));
        }
        _clockObservers = clockObservers.ToArray();
        World = world;
        _presentation = presentation;
        _cursors = new Cursor[programs.Length];
        _runnable = new int[programs.Length];
        _sleepers = new int[programs.Length];
        _dirty = new int[programs.Length];
        var maximumSignal = 0;
        for (var index = 0; index < programs.Length; index++)
        {
            _cursors[index] = new Cursor(programs[index] ?? throw new ArgumentException("A program is missing.", nameof(programs)));
            maximumSignal = Math.Max(maximumSignal, programs[index].SignalCount);
        }
        // Maps each budget group to a dense meter slot in first-seen order; every program in a
        // group must carry a budget equal to the first one seen.
        var meters = new Dictionary<int, (int Slot, FlowInstructionBudget Budget)>();
        for (var index = 0; index < programs.Length; index++)
            if (programs[index].Budget is { } budget)
            {
                if (!meters.TryGetValue(budget.Group, out var meter)) { meter = (meters.Count, budget); meters.Add(budget.Group, meter); }
                else if (meter.Budget != budget) throw new ArgumentException("Programs of one instruction budget group disagree on its limits.", nameof(programs));
                _cursors[index].Meter = meter.Slot;
            }
        _meterTick = new long[meters.Count];
        _meterUsed = new int[meters.Count];
        _meterLimit = new int[meters.Count];
        // -1 is below any Tick, which starts at 0 and only rises.
        Array.Fill(_meterTick, -1L);
        _signalHeads = new int[maximumSignal];
        _signalTails = new int[maximumSignal];
        Array.Fill(_signalHeads, -1);
        Array.Fill(_signalTails, -1);
        // AutoStart programs are only marked dirty here, not started.
        for (var slot = 0; slot < _cursors.Length; slot++) if (_cursors[slot].Program.Lifecycle?.AutoStart == true) Invalidate(slot);
        // Groups slots by start action name in ascending slot order, so StartAction tries them
        // lowest slot first.
        var starts = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        for (var slot = 0; slot < programs.Length; slot++)
            if (programs[slot].StartAction is { } action)
            {
                if (!starts.TryGetValue(action, out var slots)) { slots = new(); starts.Add(action, slots); }
                slots.Add(slot);
            }
        foreach (var entry in starts) _actionStarts.Add(entry.Key, entry.Value.ToArray());
    }

    public TWorld World { get; }
    public int ProgramCount => _cursors.Length;
    public long Tick { get; private set; }

    public FlowStatus Status(int slot) => _cursors[slot].Status;
    public int Instruction(int slot) => _cursors[slot].Instruction;
    public bool IsSuspended(int slot) => _cursors[slot].Suspended;

    // A user command and a phase command may ask for the same slot; the second ask finds it live.
    public int StartAction(string action)                                                        {
        // An unknown action returns 0; the result counts only slots whose Start succeeded.
        if (!_actionStarts.TryGetValue(action, out var slots)) return 0;
        var started = 0;
        foreach (var slot in slots) if (Start(slot)) started++;
        return started;
    }

    public bool Suspend(int slot)
    {
        var cursor = _cursors[slot];
        // Only a live cursor that is not already suspended can be suspended; Idle and every end
        // state return false.
        if (cursor.Suspended || cursor.Status is FlowStatus.Idle or FlowStatus.Complete or FlowStatus.Cancelled or FlowStatus.Faulted or FlowStatus.BudgetExceeded) return false;
        cursor.Suspended = true;
        // The owner delay stops while suspended: its remaining ticks are saved and its deadline
        // dropped, so only the independent deadline stays in the heap. A deadline of 15 at Tick 10
        // saves 5; a deadline already passed saves 0.
        if (cursor.OwnerDelayDeadline >= 0)
        {
            cursor.RemainingDelay = Math.Max(0, cursor.OwnerDelayDeadline - Tick);
            cursor.OwnerDelayDeadline = -1;
            ScheduleSleeper(slot);
        }
        return true;
    }

    public bool Resume(int slot)
    {
        var cursor = _cursors[slot];
        if (!cursor.Suspended) return false;
        cursor.Suspended = false;
        // A saved 5 at Tick 20 re-arms the owner delay for 25; a saved 0 arms nothing. The cursor
        // runs at once only when no presentation is pending and no deadline is left in the heap.
        if (cursor.RemainingDelay >= 0)
        {
            if (cursor.RemainingDelay > 0) cursor.OwnerDelayDeadline = checked(Tick + cursor.RemainingDelay);
            cursor.RemainingDelay = -1;
            ScheduleSleeper(slot);
            if (cursor.PendingCount == 0 && cursor.HeapIndex < 0) { cursor.Status = FlowStatus.Running; Enqueue(slot); }
        }
        else if (cursor.Status == FlowStatus.Running) Enqueue(slot);
        return true;
    }

    public void Changed(int slot)
    {
        Invalidate(slot);
        if (_cursors[slot].Program.StateSignal is { } signal) Signal(signal);
    }

    public void Invalidate(int slot)
    {
        var cursor = _cursors[slot];
        // Programs without a lifecycle are never queued, and a slot that is already dirty is not
        // added again.
        if (cursor.Program.Lifecycle is null || cursor.Dirty) return;
        cursor.Dirty = true;
        _dirty[_dirtyWrite] = slot;
        _dirtyWrite = (_dirtyWrite + 1) % _dirty.Length;
        _dirtyCount++;
    }

    public bool Start(int slot)
    {
        var cursor = _cursors[slot];
        var lifecycle = cursor.Program.Lifecycle;
        if (cursor.Retiring || cursor.Issuing || cursor.LifecycleBusy || cursor.Status is not (FlowStatus.Idle or FlowStatus.Complete or FlowStatus.Cancelled))
            return false;
        // While the depth is nonzero AdvanceTick throws, so Eligible, Enter and Paused cannot move
        // the clock.
        _bindingDepth++;
        try
        {
            // && binds tighter than ||: this refuses a non-repeatable program that has already
            // run, or one whose Eligible returns false; a null Eligible allows the start.
            if (lifecycle is not null && cursor.HasRun && !lifecycle.Repeatable || lifecycle?.Eligible?.Invoke(World) == false) return false;
            cursor.Instruction = 0;
            cursor.Status = FlowStatus.Running;
            cursor.Suspended = false;
            cursor.RemainingDelay = cursor.OwnerDelayDeadline = cursor.IndependentDelayDeadline = -1;
            cursor.HasRun = true;
            // LifecycleBusy makes a Start of this slot from inside Enter return false; if Enter
            // throws, the cursor is left Faulted and the exception propagates.
            cursor.LifecycleBusy = true;
            try { lifecycle?.Enter?.Invoke(World); }
            catch { cursor.Status = FlowStatus.Faulted; throw; }
            finally { cursor.LifecycleBusy = false; }
            // A Paused program is suspended before Enqueue, which then skips it; Resume queues it
            // later because its status is Running.
            if (lifecycle?.Paused?.Invoke(World) == true) Suspend(slot);
            Enqueue(slot);
            return true;
        }
        finally { _bindingDepth--; }
    }

    public bool Complete(in PresentationReceipt receipt)
    {
        // A receipt from another runtime or for an unknown slot returns false without throwing.
        if (receipt.Runtime != _identity || (uint)receipt.Slot >= _cursors.Length) return false;
        var cursor = _cursors[receipt.Slot];
        // Refuses a receipt while this slot's result callback runs, when the cursor is not
        // awaiting presentation, when the Sequence belongs to another run, or when the command is
        // past the program's maximum.
        if (cursor.Completing || cursor.Status != FlowStatus.AwaitingPresentation || cursor.Sequence != receipt.Sequence ||
            (uint)receipt.Command >= cursor.Program.MaximumPresentationCount) return false;
        // One bit per command: command 70 is bit 6 of word 1. A clear bit means the command was
        // already completed or cancelled, so a repeated receipt returns false.
        var word = receipt.Command >> 6;
        var bit = 1UL << (receipt.Command & 63);
        if ((cursor.Pending[word] & bit) == 0) return false;
        cursor.Pending[word] &= ~bit;
        cursor.PendingCount--;
        // The cursor runs again only after its last pending command, and only if nothing still
        // holds it: no issuing, no deadline in the heap and no saved delay.
        if (cursor.PendingCount == 0 && !cursor.Issuing && cursor.HeapIndex < 0 && cursor.RemainingDelay < 0)
        { cursor.Status = FlowStatus.Running; Enqueue(receipt.Slot); }
        return true;
    }

    public bool Complete<TResult>(in PresentationReceipt receipt, in TResult result, FlowResultEffect<TWorld, TResult> apply)
        where TResult : struct
    {
        ArgumentNullException.ThrowIfNull(apply);
        if (receipt.Runtime != _identity || (uint)receipt.Slot >= _cursors.Length) return false;
        var cursor = _cursors[receipt.Slot];
        if (cursor.Completing || cursor.Status != FlowStatus.AwaitingPresentation || cursor.Sequence != receipt.Sequence ||
            (uint)receipt.Command >= cursor.Program.MaximumPresentationCount) return false;
        var word = receipt.Command >> 6;
        var bit = 1UL << (receipt.Command & 63);
        if ((cursor.Pending[word] & bit) == 0) return false;
        // Completing makes any Complete on this slot return false while apply runs.
        _bindingDepth++;
        cursor.Completing = true;
        // If apply throws, the run is finished as Faulted unless it has already ended, the status
        // is forced to Faulted even if Finish throws, and the exception propagates.
        try { apply(World, result); }
        catch { try { if (cursor.Status is not (FlowStatus.Complete or FlowStatus.Cancelled or FlowStatus.Faulted)) Finish(receipt.Slot, FlowEndReason.Faulted); } finally { cursor.Status = FlowStatus.Faulted; } throw; }
        finally { cursor.Completing = false; _bindingDepth--; }
        // Every check runs again, since apply may have cancelled or restarted the cursor; only
        // then is the bit cleared.
        return Complete(receipt);
    }

    public bool Cancel(int slot, FlowEndReason reason = default)
    {
        // A default reason has a null Name and becomes FlowEndReason.Cancelled.
        reason = reason.Name is null ? FlowEndReason.Cancelled : reason;
        var cursor = _cursors[slot];
        if (cursor.Status is FlowStatus.Idle or FlowStatus.Complete or FlowStatus.Cancelled or FlowStatus.Faulted or FlowStatus.BudgetExceeded) return false;
        // A retirement re-entering a running retirement is refused whole: nothing moves and nothing comes.
        if (cursor.Retiring) return false;
        _bindingDepth++;
        try
        {
            // The status becomes Cancelled and Retiring is set before the presentation is told, so
            // a Complete or Start made from inside its Cancel returns false.
            cursor.Status = FlowStatus.Cancelled;
            cursor.Suspended = false;
            cursor.RemainingDelay = -1;
            cursor.Retiring = true;
            Exception? failure = null;
            try { RetireWaits(slot); }
            catch (Exception exception) { failure = exception; }
            finally { cursor.Retiring = false; }
            // A throwing presentation cancellation cannot stop its siblings, nor the owner's wind-down.
            try { Finish(slot, reason); } catch (Exception exception) { failure ??= exception; }
            // Both RetireWaits and Finish run; the first failure is then rethrown with its
            // original stack.
            if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
            return true;
        }
        finally { _bindingDepth--; }
    }

    private void RetireWaits(int slot)
    {
        var cursor = _cursors[slot];
        // Takes the cursor out of the delay heap and any signal list and drops all delays, then
        // cancels every pending presentation.
        if (cursor.HeapIndex >= 0) RemoveSleeper(cursor.HeapIndex);
        if (cursor.WaitingSignal >= 0) RemoveWaiter(slot);
        cursor.RemainingDelay = -1;
        cursor.OwnerDelayDeadline = cursor.IndependentDelayDeadline = -1;
        Exception? failure = null;
        for (var word = 0; word < cursor.Pending.Length; word++)
        {
            var waiting = cursor.Pending[word];
            // Each word is cleared before the presentation is called, so a Complete for these
            // commands made during the cancellation returns false.
            cursor.Pending[word] = 0;
            while (waiting != 0)
            {
                // Visits set bits lowest first: waiting 0b1010 in word 1 cancels commands 65 then
                // 67, and waiting &= waiting - 1 clears the lowest set bit.
                var bit = BitOperations.TrailingZeroCount(waiting);
                waiting &= waiting - 1;
                // Every cancellation is attempted even after one throws; the first exception is
                // kept and rethrown once PendingCount is reset.
                try { _presentation.Cancel(new PresentationReceipt(_identity, slot, cursor.Sequence, word * 64 + bit)); }
                catch (Exception exception) { failure ??= exception; }
            }
        }
        cursor.PendingCount = 0;
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    private void Interrupt(int slot, in FlowInterrupt<TWorld> interrupt)
    {
        // Drops whatever the cursor waits on, applies the interrupt's effect to the world, jumps
        // to its destination and queues the slot. Retiring stays set meanwhile so Cancel refuses;
        // any failure finishes the run as Faulted and propagates.
        var cursor = _cursors[slot];
        cursor.Status = FlowStatus.Running;
        cursor.Retiring = true;
        try
        {
            RetireWaits(slot);
            interrupt.Apply?.Invoke(World);
            cursor.Instruction = interrupt.Destination;
            cursor.Suspended = false;
        }
        catch { cursor.Retiring = false; try { Finish(slot, FlowEndReason.Faulted); } finally { cursor.Status = FlowStatus.Faulted; } throw; }
        finally { cursor.Retiring = false; }
        Enqueue(slot);
    }

    public int Signal(int signal)
    {
        if (signal < 0) throw new ArgumentOutOfRangeException(nameof(signal));
        // A signal beyond every program's SignalCount has no waiters, so 0 is returned.
        if (signal >= _signalHeads.Length) return 0;
        var awakened = 0;
        // Wakes every waiter, head first, unlinking each before queuing it; a suspended waiter is
        // marked Running and left for Resume to queue.
        while (_signalHeads[signal] >= 0)
        {
            var slot = _signalHeads[signal];
            var cursor = _cursors[slot];
            RemoveWaiter(slot);
            cursor.Status = FlowStatus.Running;
            Enqueue(slot);
            awakened++;
        }
        return awakened;
    }

    public void AdvanceTick()
    {
        if (_pumping || _bindingDepth != 0) throw new InvalidOperationException("The event clock cannot advance inside an event binding.");
        Tick = checked(Tick + 1);
        // Clock observers are invalidated and their state signals raised before any sleeper wakes.
        foreach (var slot in _clockObservers) Changed(slot);
        // The heap root has the earliest deadline, with ties going to the lower slot.
        while (_sleepCount != 0 && _cursors[_sleepers[0]].Deadline <= Tick)
        {
            var slot = _sleepers[0];
            RemoveSleeper(0);
            var cursor = _cursors[slot];
            // Clears only the delays that have expired and reschedules the rest. With owner 12 and
            // independent 15 at Tick 12, the owner delay clears and the slot goes back into the
            // heap at 15 without waking.
            if (cursor.OwnerDelayDeadline <= Tick) cursor.OwnerDelayDeadline = -1;
            if (cursor.IndependentDelayDeadline <= Tick) cursor.IndependentDelayDeadline = -1;
            ScheduleSleeper(slot);
            // The cursor wakes only when no deadline, saved delay or pending presentation still
            // holds it.
            if (cursor.HeapIndex < 0 && cursor.RemainingDelay < 0 && cursor.PendingCount == 0)
            { cursor.Status = FlowStatus.Running; Enqueue(slot); }
        }
        Drain();
    }

    private void Enqueue(int slot)
    {
        var cursor = _cursors[slot];
        if (cursor.Queued || cursor.Suspended) return;
        _runnable[_queueWrite] = slot;
        _queueWrite = (_queueWrite + 1) % _runnable.Length;
        _queueCount++;
        cursor.Queued = true;
    }

    /// <summary>
    /// Requires the cursor to be on a signal list, with WaitingSignal of 0 or more.
    /// </summary>
    private void RemoveWaiter(int slot)
    {
        var cursor = _cursors[slot];
        var signal = cursor.WaitingSignal;
        if (cursor.PreviousWaiter < 0) _signalHeads[signal] = cursor.NextWaiter;
        else _cursors[cursor.PreviousWaiter].NextWaiter = cursor.NextWaiter;
        if (cursor.NextWaiter < 0) _signalTails[signal] = cursor.PreviousWaiter;
        else _cursors[cursor.NextWaiter].PreviousWaiter = cursor.PreviousWaiter;
        cursor.WaitingSignal = cursor.PreviousWaiter = cursor.NextWaiter = -1;
    }

    // A wake of an armed delay finds it fired at the earlier deadline; one arm still lies behind.
    private void ScheduleSleeper(int slot)
    {
        // Removing the old entry first keeps a slot in the heap at most once, keyed by the earlier
        // of its armed deadlines; with neither armed, the slot stays out.
        var cursor = _cursors[slot];
        if (cursor.HeapIndex >= 0) RemoveSleeper(cursor.HeapIndex);
        var owner = cursor.OwnerDelayDeadline;
        var independent = cursor.IndependentDelayDeadline;
        if (owner < 0 && independent < 0) return;
        cursor.Deadline = owner < 0 ? independent : independent < 0 ? owner : Math.Min(owner, independent);
        cursor.HeapIndex = _sleepCount;
        _sleepers[_sleepCount++] = slot;
        SiftUp(cursor.HeapIndex);
    }

    private void RemoveSleeper(int index)
    {
        // The last entry fills the hole and then sifts up or down as needed.
        _cursors[_sleepers[index]].HeapIndex = -1;
        var last = --_sleepCount;
        if (last == index) return;
        var moved = _sleepers[last];
        _sleepers[index] = moved;
        _cursors[moved].HeapIndex = index;
        index = SiftUp(index);
        while (index * 2 + 1 < _sleepCount)
        {
            var child = index * 2 + 1;
            if (child + 1 < _sleepCount && Earlier(_sleepers[child + 1], _sleepers[child])) child++;
            // Sifting down compares children against moved and writes it only at its final place.
            if (!Earlier(_sleepers[child], moved)) break;
            _sleepers[index] = _sleepers[child];
            _cursors[_sleepers[index]].HeapIndex = index;
            index = child;
        }
        _sleepers[index] = moved;
        _cursors[moved].HeapIndex = index;
    }

    /// <summary>
    /// Returns the final index so RemoveSleeper can sift down from there.
    /// </summary>
    private int SiftUp(int index)
    {
        var slot = _sleepers[index];
        while (index != 0)
        {
            var parent = (index - 1) / 2;
            if (!Earlier(slot, _sleepers[parent])) break;
            _sleepers[index] = _sleepers[parent];
            _cursors[_sleepers[index]].HeapIndex = index;
            index = parent;
        }
        _sleepers[index] = slot;
        _cursors[slot].HeapIndex = index;
        return index;
    }

    private bool Earlier(int first, int second)
    {
        var firstCursor = _cursors[first];
        var secondCursor = _cursors[second];
        // Orders by deadline, then by slot, so sleepers due on the same tick wake lowest slot
        // first.
        return firstCursor.Deadline < secondCursor.Deadline || firstCursor.Deadline == secondCursor.Deadline && first < second;
    }

    /// <summary>
    /// The interface members forward to the public overloads.
    /// </summary>
    bool IFlowControl<TWorld>.Complete(in PresentationReceipt receipt) => Complete(receipt);

    bool IFlowControl<TWorld>.Complete<TResult>(in PresentationReceipt receipt, in TResult result, FlowResultEffect<TWorld, TResult> apply) =>
        Complete(in receipt, in result, apply);

    /// <summary>
    /// Mutable run state for one slot; the runtime's arrays and lists refer to cursors by slot
    /// index.
    /// </summary>
    private sealed class Cursor
    {
        public readonly FlowProgram<TWorld, TPresentation> Program;
        /// <summary>
        /// Bitset of outstanding presentation commands, one bit each; 65 commands take 2 words.
        /// </summary>
        public readonly ulong[] Pending;
        public FlowStatus Status;
        public int Instruction;
        public int HeapIndex;
        /// <summary>
        /// Stamped into receipts; a receipt whose Sequence differs is refused.
        /// </summary>
        public long Sequence;
        /// <summary>
        /// The heap key, the earlier of the armed deadlines.
        /// </summary>
        public long Deadline;
        /// <summary>
        /// Stops while suspended, with what is left moved into RemainingDelay.
        /// </summary>
        public long OwnerDelayDeadline;
        /// <summary>
        /// Suspend leaves this deadline running.
        /// </summary>
        public long IndependentDelayDeadline;
        /// <summary>
        /// -1 when nothing is saved by Suspend; 0 means no ticks were left.
        /// </summary>
        public long RemainingDelay;
        public bool Queued;
        public bool Issuing;
        public bool Retiring;
        public bool Suspended;
        public bool LifecycleBusy;
        public bool HasRun;
        public bool Dirty;
        public bool Completing;
        public int PendingCount;
        public int WaitingSignal;
        public int PreviousWaiter;
        public int NextWaiter;
        /// <summary>
        /// -1 when the program has no budget group.
        /// </summary>
        public int Meter;
        /// <summary>Return addresses of the calls in progress, innermost on top.</summary>
        public readonly Stack<int> Calls = new();

        public Cursor(FlowProgram<TWorld, TPresentation> program)
        {
            Program = program;
            HeapIndex = -1;
            OwnerDelayDeadline = IndependentDelayDeadline = RemainingDelay = -1;
            Pending = new ulong[(program.MaximumPresentationCount + 63) / 64];
            WaitingSignal = PreviousWaiter = NextWaiter = -1;
            Meter = -1;
        }
    }
}
