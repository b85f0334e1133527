using System;

namespace CalnoDex.Flow;

public sealed partial class FlowRuntime<TWorld, TPresentation>
{
    /// <summary>
    /// Takes the changed slots through their lifecycle rules, then steps each runnable slot through
    /// its instructions until it ends or waits. A slot that runs more than InstructionsPerDrain
    /// instructions in one go stops with BudgetExceeded. A Drain called from inside a drain returns
    /// at once; the running drain picks up whatever the call queued.
    /// </summary>
    public void Drain()
    {
        if (_pumping) return;
        _pumping = true;
        try
        {
            while (_dirtyCount != 0 || _queueCount != 0)
            {
                // Lifecycle rules are settled before any instruction runs, so a flow that has been
                // ended or paused by a world change does not take another step.
                if (_dirtyCount != 0)
                {
                    var changed = _dirty[_dirtyRead];
                    _dirtyRead = (_dirtyRead + 1) % _dirty.Length;
                    _dirtyCount--;
                    _cursors[changed].Dirty = false;
                    Evaluate(changed);
                    continue;
                }
                var slot = _runnable[_queueRead];
                _queueRead = (_queueRead + 1) % _runnable.Length;
                _queueCount--;
                var cursor = _cursors[slot];
                cursor.Queued = false;
                if (cursor.Suspended || cursor.Status != FlowStatus.Running) continue;
                Run(slot);
            }
        }
        finally { _pumping = false; }
    }

    private void Evaluate(int slot)
    {
        var cursor = _cursors[slot];
        var lifecycle = cursor.Program.Lifecycle;
        if (cursor.Status is not (FlowStatus.Running or FlowStatus.Delayed or FlowStatus.AwaitingSignal or FlowStatus.AwaitingPresentation))
        {
            if (lifecycle.AutoStart) Start(slot);
            return;
        }
        if (lifecycle.Sustain?.Invoke(World) == false) { Cancel(slot); return; }
        foreach (var ending in lifecycle.EndWhen.Span)
            if (ending.When(World)) { Cancel(slot, ending.Reason); return; }
        foreach (var interrupt in cursor.Program.Interrupts)
            if (interrupt.When(World)) { Interrupt(slot, interrupt); break; }
        if (lifecycle.Paused is not { } paused) return;
        if (paused(World)) Suspend(slot);
        else Resume(slot);
    }

    private void Run(int slot)
    {
        var cursor = _cursors[slot];
        var instructions = cursor.Program.Instructions;
        try
        {
            for (var steps = 0; ; steps++)
            {
                // An effect may have cancelled, suspended or restarted the flow it runs in.
                if (cursor.Status != FlowStatus.Running || cursor.Suspended) return;
                if (steps == InstructionsPerDrain) { cursor.Status = FlowStatus.BudgetExceeded; Finish(slot, FlowEndReason.Faulted); return; }
                // Running past the last instruction ends the flow as if it had reached an End.
                if ((uint)cursor.Instruction >= instructions.Length) { cursor.Status = FlowStatus.Complete; Finish(slot, FlowEndReason.Complete); return; }
                ref readonly var instruction = ref instructions[cursor.Instruction];
                switch (instruction.Operation)
                {
                    case FlowOperation.Effect:
                        cursor.Instruction++;
                        instruction.Effect!(World);
                        break;
                    case FlowOperation.Branch:
                        cursor.Instruction = instruction.Condition!(World) ? cursor.Instruction + 1 : instruction.Operand;
                        break;
                    case FlowOperation.Jump:
                        cursor.Instruction = instruction.Operand;
                        break;
                    case FlowOperation.Call:
                        cursor.Calls.Push(cursor.Instruction + 1);
                        cursor.Instruction = instruction.Operand;
                        break;
                    case FlowOperation.Return:
                        if (!cursor.Calls.TryPop(out var back)) throw new InvalidOperationException("An event flow returned without a call.");
                        cursor.Instruction = back;
                        break;
                    case FlowOperation.Yield:
                        cursor.Instruction++;
                        Sleep(slot, 1, true);
                        return;
                    case FlowOperation.Delay:
                        var ticks = instruction.Ticks!(World);
                        cursor.Instruction++;
                        if (ticks > 0) { Sleep(slot, ticks, instruction.PauseWithOwner); return; }
                        break;
                    case FlowOperation.Signal:
                        cursor.Instruction++;
                        AddWaiter(slot, instruction.Operand);
                        cursor.Status = FlowStatus.AwaitingSignal;
                        return;
                    case FlowOperation.Meter:
                        cursor.Instruction++;
                        if (cursor.Meter < 0) break;
                        var meter = cursor.Meter;
                        var budget = cursor.Program.Budget!.Value;
                        // The first charge of a group opens its whole allowance; each new tick
                        // opens a fresh per-tick allowance.
                        if (_meterTick[meter] < 0) _meterLimit[meter] = budget.Maximum;
                        if (_meterTick[meter] != Tick) { _meterTick[meter] = Tick; _meterUsed[meter] = 0; }
                        _meterUsed[meter] += instruction.Operand;
                        _meterLimit[meter] -= instruction.Operand;
                        if (_meterLimit[meter] < 0) { cursor.Status = FlowStatus.BudgetExceeded; Finish(slot, FlowEndReason.Faulted); return; }
                        if (_meterUsed[meter] >= budget.PerTick) { Sleep(slot, 1, true); return; }
                        break;
                    case FlowOperation.Present:
                    case FlowOperation.PresentBatch:
                        cursor.Instruction++;
                        if (!Issue(slot, instruction)) return;
                        break;
                    case FlowOperation.End:
                        cursor.Status = instruction.Ending == FlowEndReason.Faulted ? FlowStatus.Faulted
                            : instruction.Ending == FlowEndReason.Cancelled ? FlowStatus.Cancelled : FlowStatus.Complete;
                        Finish(slot, instruction.Ending);
                        return;
                    default:
                        throw new InvalidOperationException($"An event flow holds an unknown operation: {instruction.Operation}");
                }
            }
        }
        catch
        {
            try { if (cursor.Status is not (FlowStatus.Complete or FlowStatus.Cancelled or FlowStatus.Faulted or FlowStatus.BudgetExceeded)) Finish(slot, FlowEndReason.Faulted); }
            finally { cursor.Status = FlowStatus.Faulted; }
            throw;
        }
    }

    /// <summary>Issues the presentations of one instruction; true when nothing holds the flow.</summary>
    private bool Issue(int slot, in FlowInstruction<TWorld, TPresentation> instruction)
    {
        var cursor = _cursors[slot];
        var sequence = ++cursor.Sequence;
        // The status is set first, so a presentation that completes inside Present is accepted.
        cursor.Status = FlowStatus.AwaitingPresentation;
        cursor.Issuing = true;
        try
        {
            if (instruction.Presentations is not { } batch) Present(slot, sequence, 0, instruction.Presentation!, true);
            else
                for (var index = 0; index < batch.Count; index++)
                {
                    var command = batch[index];
                    if (command.Value is { } value) { Present(slot, sequence, index, value, command.Await); continue; }
                    // A delay in a batch holds the flow beside the presentations; the later
                    // deadline of each clock wins.
                    var ticks = command.Delay!(World);
                    if (ticks <= 0) continue;
                    var deadline = checked(Tick + ticks);
                    if (command.PauseWithOwner) cursor.OwnerDelayDeadline = Math.Max(cursor.OwnerDelayDeadline, deadline);
                    else cursor.IndependentDelayDeadline = Math.Max(cursor.IndependentDelayDeadline, deadline);
                }
        }
        finally { cursor.Issuing = false; }
        // A presentation may have ended or restarted the flow while it was issued.
        if (cursor.Status != FlowStatus.AwaitingPresentation || cursor.Sequence != sequence) return false;
        ScheduleSleeper(slot);
        if (cursor.PendingCount != 0) return false;
        if (cursor.HeapIndex >= 0) { cursor.Status = FlowStatus.Delayed; return false; }
        cursor.Status = FlowStatus.Running;
        return true;
    }

    private void Present(int slot, long sequence, int command, Func<TWorld, TPresentation> value, bool awaited)
    {
        var cursor = _cursors[slot];
        var presentation = value(World);
        if (awaited)
        {
            cursor.Pending[command >> 6] |= 1UL << (command & 63);
            cursor.PendingCount++;
        }
        _presentation.Present(new PresentationReceipt(_identity, slot, sequence, awaited ? command : -1), presentation);
    }

    private void Sleep(int slot, long ticks, bool withOwner)
    {
        var cursor = _cursors[slot];
        if (withOwner) cursor.OwnerDelayDeadline = checked(Tick + ticks);
        else cursor.IndependentDelayDeadline = checked(Tick + ticks);
        cursor.Status = FlowStatus.Delayed;
        ScheduleSleeper(slot);
    }

    private void AddWaiter(int slot, int signal)
    {
        var cursor = _cursors[slot];
        var tail = _signalTails[signal];
        cursor.WaitingSignal = signal;
        cursor.PreviousWaiter = tail;
        cursor.NextWaiter = -1;
        if (tail < 0) _signalHeads[signal] = slot;
        else _cursors[tail].NextWaiter = slot;
        _signalTails[signal] = slot;
    }

    /// <summary>
    /// Winds an ended flow down: the owner's End runs with the reason, then the retirement commands
    /// are issued with receipts nobody waits on. The status is the caller's to set.
    /// </summary>
    private void Finish(int slot, FlowEndReason reason)
    {
        var cursor = _cursors[slot];
        cursor.Calls.Clear();
        _bindingDepth++;
        // LifecycleBusy refuses a Start of this slot from inside its own wind-down.
        cursor.LifecycleBusy = true;
        try
        {
            cursor.Program.Lifecycle.End?.Invoke(World, reason);
            if (cursor.Program.EndPresentations is not { } batch) return;
            var sequence = ++cursor.Sequence;
            for (var index = 0; index < batch.Count; index++)
                Present(slot, sequence, index, batch[index].Value!, false);
        }
        finally { cursor.LifecycleBusy = false; _bindingDepth--; }
    }
}
