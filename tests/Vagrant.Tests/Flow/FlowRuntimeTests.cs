/*
 * Exercises FlowRuntime against a small World, whose effects write to Log, whose conditions read
 * Flags and whose Calls counts subroutine entries. Run wires programs, world and a recording Stage
 * into one runtime. Each test follows the same order: Start the flow (or let its lifecycle start
 * it), Drain it until it waits, then release it with AdvanceTick, Changed, Invalidate or Complete,
 * checking Status and the log after each step. Programs are either instruction arrays with an
 * entry index or authored JSON compiled through Bindings.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using CalnoDex.Flow;
using Xunit;

namespace CalnoDex.Tests;

public class FlowRuntimeTests
{
    /// <summary>
    /// Shared world state. Every instruction and condition in these tests reads or writes only Log,
    /// Flags and Calls.
    /// </summary>
    public sealed class World
    {
        public readonly List<string> Log = [];
        public readonly HashSet<string> Flags = [];
        public int Calls;
    }

    public readonly record struct Cue(string Name);

    /// <summary>
    /// Records each Present and Cancel in call order, so the tests can read receipts back from
    /// Shown and compare them with Cancelled.
    /// </summary>
    private sealed class Stage : IFlowPresentation<Cue>
    {
        public readonly List<(PresentationReceipt Receipt, Cue Cue)> Shown = [];
        public readonly List<PresentationReceipt> Cancelled = [];
        public void Present(in PresentationReceipt receipt, in Cue command) => Shown.Add((receipt, command));
        public void Cancel(in PresentationReceipt receipt) => Cancelled.Add(receipt);
    }

    /// <summary>
    /// Maps authored JSON to delegates: an effect {"log": text} appends text to Log, and a
    /// condition {"flag": name} holds while Flags contains name.
    /// </summary>
    private sealed class Bindings : IFlowBindings<World, Cue>
    {
        public Action<World> BindEffect(JsonElement effect) { var line = effect.GetProperty("log").GetString(); return w => w.Log.Add(line); }
        public Predicate<World> BindCondition(JsonElement condition) { var flag = condition.GetProperty("flag").GetString(); return w => w.Flags.Contains(flag); }
    }

    /// <summary>
    /// Builds a plain action instruction that appends one line, which keeps the program listings
    /// readable.
    /// </summary>
    private static FlowInstruction<World, Cue> Log(string line) => new(w => w.Log.Add(line));

    /// <summary>
    /// Every runtime in these tests starts from a fresh World and Stage, and the program's index in
    /// the array is its id for Start, Status and the other calls.
    /// </summary>
    private static (FlowRuntime<World, Cue> Runtime, World World, Stage Stage) Run(params FlowProgram<World, Cue>[] programs)
    {
        var world = new World();
        var stage = new Stage();
        return (new FlowRuntime<World, Cue>(world, programs, stage), world, stage);
    }

    [Fact]
    public void Program_WithBranchesJumpWaitCallAndReturn_RunsToCompletionInOrder()
    {
        // The expected log shows that a predicate instruction falls through when true and jumps
        // when false. With Calls 1, index 2 jumps back to the Call, so the subroutine runs again.
        // With Calls 2, index 3's test Calls == 3 is false, so control jumps to "two" and skips
        // "three".
        var program = new FlowProgram<World, Cue>([
            Log("start"),
            new(FlowOperation.Call, 10),
            new(w => w.Calls >= 2, 1),
            new(w => w.Calls == 3, 6),
            Log("three"),
            new(FlowOperation.Jump, 7),
            Log("two"),
            new(FlowOperation.Delay, w => 2),
            Log("after wait"),
            new(FlowOperation.End),
            new(w => w.Log.Add("sub" + ++w.Calls)),
            new(FlowOperation.Return),
        ], 0);
        var (runtime, world, _) = Run(program);

        Assert.True(runtime.Start(0));
        runtime.Drain();
        Assert.Equal(["start", "sub1", "sub2", "two"], world.Log);
        // Drain stops at the Delay of 2; the first tick is not enough, and only the second resumes
        // the flow to "after wait" and End.
        Assert.Equal(FlowStatus.Delayed, runtime.Status(0));
        runtime.AdvanceTick();
        Assert.Equal(FlowStatus.Delayed, runtime.Status(0));
        runtime.AdvanceTick();
        Assert.Equal(["start", "sub1", "sub2", "two", "after wait"], world.Log);
        Assert.Equal(FlowStatus.Complete, runtime.Status(0));
    }

    [Fact]
    public void AuthoredEvent_WaitsOnItsStateSignalUntilItsConditionHolds()
    {
        using var authored = JsonDocument.Parse("""
            {"id":"door","entry":"a","nodes":{
              "a":{"transitions":[{"automatic":true,"effects":[{"log":"enter"}],"to":"b"}]},
              "b":{"transitions":[{"automatic":true,"when":{"flag":"open"},"effects":[{"log":"opened"}],"end":"complete"}]}}}
            """);
        // waitSignal 0 makes a node whose guarded transition cannot fire wait on signal 0 rather
        // than finish.
        var (runtime, world, _) = Run(FlowProgram<World, Cue>.Compile(authored.RootElement, new Bindings(), waitSignal: 0));

        runtime.Start(0);
        runtime.Drain();
        Assert.Equal(FlowStatus.AwaitingSignal, runtime.Status(0));
        world.Flags.Add("open");
        // Adding the flag alone does nothing until Changed raises signal 0, and the next Drain
        // then re-tests the condition.
        runtime.Changed(0);
        runtime.Drain();
        Assert.Equal(["enter", "opened"], world.Log);
        Assert.Equal(FlowStatus.Complete, runtime.Status(0));
    }

    [Fact]
    public void AuthoredThreads_WithAStartActionOrSkipInterrupts_StartAgainAfterTheyEnd()
    {
        using var thread = JsonDocument.Parse("""
            {"id":"thread","start_action":"start_thread","entry":"a","nodes":{
              "a":{"transitions":[{"automatic":true,"effects":[{"log":"thread"}],"end":"complete"}]}}}
            """);
        using var skippable = JsonDocument.Parse("""
            {"id":"skippable","entry":"a","interrupts":[{"when":{"flag":"skip"},"to":"a"}],"nodes":{
              "a":{"transitions":[{"automatic":true,"effects":[{"log":"skippable"}],"end":"complete"}]}}}
            """);
        var (runtime, world, _) = Run(FlowProgram<World, Cue>.Compile(thread.RootElement, new Bindings()),
            FlowProgram<World, Cue>.Compile(skippable.RootElement, new Bindings()));

        // Two passes show that both programs can start again once they have completed.
        for (int pass = 0; pass < 2; pass++)
        {
            // StartAction starts the program that declares this start_action and returns 1 here.
            Assert.Equal(1, runtime.StartAction("start_thread"));
            Assert.True(runtime.Start(1));
            runtime.Drain();
        }
        Assert.Equal(["thread", "skippable", "thread", "skippable"], world.Log);
    }

    [Fact]
    public void AwaitedPresentation_HoldsTheFlowUntilItsReceiptCompletes()
    {
        // The first command is awaited and the second is not, so only the first holds the flow.
        var batch = new FlowPresentationBatch<World, Cue>([new(w => new Cue("walk"), true), new(w => new Cue("music"), false)]);
        var (runtime, world, stage) = Run(new FlowProgram<World, Cue>([new(batch), Log("arrived")], 0));

        runtime.Start(0);
        runtime.Drain();
        Assert.Equal(FlowStatus.AwaitingPresentation, runtime.Status(0));
        // The unawaited command's receipt carries Command -1, so it cannot be completed.
        Assert.Equal(-1, stage.Shown[1].Receipt.Command);
        var stale = stage.Shown[0].Receipt with { Sequence = 99 };
        // A receipt whose Sequence differs is refused as stale. The matching one is accepted
        // exactly once.
        Assert.False(runtime.Complete(stale));
        Assert.True(runtime.Complete(stage.Shown[0].Receipt));
        Assert.False(runtime.Complete(stage.Shown[0].Receipt));
        runtime.Drain();
        Assert.Equal(["arrived"], world.Log);
        Assert.Equal(FlowStatus.Complete, runtime.Status(0));
    }

    [Fact]
    public void Program_PastItsBudget_StopsWithBudgetExceeded()
    {
        // The loop increments Calls, meters, then jumps back. Under this budget it runs twice per
        // turn: 2 after the first Drain, 4 after one tick, after which it ends as BudgetExceeded.
        var metered = new FlowProgram<World, Cue>([
            new(w => w.Calls++),
            new(FlowOperation.Meter, 1),
            new(FlowOperation.Jump, 0),
        ], 0, budget: new FlowInstructionBudget(0, 2, 3));
        // With no budget given, an empty loop is still stopped, so one runaway flow cannot hang
        // Drain.
        var endless = new FlowProgram<World, Cue>([new(FlowOperation.Jump, 0)], 0);
        var (runtime, world, _) = Run(metered, endless);

        runtime.Start(0);
        runtime.Start(1);
        runtime.Drain();
        Assert.Equal(2, world.Calls);
        Assert.Equal(FlowStatus.Delayed, runtime.Status(0));
        Assert.Equal(FlowStatus.BudgetExceeded, runtime.Status(1));
        runtime.AdvanceTick();
        Assert.Equal(4, world.Calls);
        Assert.Equal(FlowStatus.BudgetExceeded, runtime.Status(0));
    }

    [Fact]
    public void Lifecycle_AutoStartsWhenEligible_PausesItsDelay_AndEndsOnItsCondition()
    {
        var ended = new List<FlowEndReason>();
        var lifecycle = new FlowLifecycle<World>
        {
            AutoStart = true,
            Eligible = w => w.Flags.Contains("go"),
            Paused = w => w.Flags.Contains("pause"),
            EndWhen = new[] { new FlowEndCondition<World>(w => w.Flags.Contains("stop"), new FlowEndReason("stopped")) },
            End = (w, reason) => ended.Add(reason),
        };
        // The lifecycle alone decides when this looping program starts, pauses and ends. No test
        // call starts it.
        var (runtime, world, _) = Run(new FlowProgram<World, Cue>([Log("tick"), new(FlowOperation.Delay, w => 1), new(FlowOperation.Jump, 0)], 0, lifecycle));

        runtime.Drain();
        // Without "go" the flow is not eligible and stays Idle.
        Assert.Equal(FlowStatus.Idle, runtime.Status(0));
        world.Flags.Add("go");
        // Invalidate asks the runtime to re-test the lifecycle predicates after a world change.
        runtime.Invalidate(0);
        runtime.Drain();
        Assert.Equal(FlowStatus.Delayed, runtime.Status(0));
        world.Flags.Add("pause");
        runtime.Invalidate(0);
        runtime.Drain();
        // While paused, these two ticks do not count down the delay, as the two-line log below
        // shows.
        runtime.AdvanceTick();
        runtime.AdvanceTick();
        Assert.True(runtime.IsSuspended(0));
        world.Flags.Remove("pause");
        runtime.Invalidate(0);
        runtime.Drain();
        runtime.AdvanceTick();
        // One tick after resuming releases the 1-tick delay, which logs the second "tick".
        Assert.Equal(["tick", "tick"], world.Log);
        world.Flags.Add("stop");
        runtime.Invalidate(0);
        runtime.Drain();
        // The end condition cancels the flow and passes its reason to End.
        Assert.Equal(FlowStatus.Cancelled, runtime.Status(0));
        Assert.Equal([new FlowEndReason("stopped")], ended);
    }

    [Fact]
    public void FailingFlows_FaultAndRethrow_AndCancelRetiresPendingPresentations()
    {
        var ended = new List<FlowEndReason>();
        var lifecycle = new FlowLifecycle<World> { Repeatable = true, End = (w, reason) => ended.Add(reason) };
        var unmatchedReturn = new FlowProgram<World, Cue>([new(FlowOperation.Return)], 0, lifecycle);
        var throwing = new FlowProgram<World, Cue>([new((Action<World>)(w => throw new FormatException()))], 0, lifecycle);
        var presenting = new FlowProgram<World, Cue>([new(w => new Cue("talk"))], 0, lifecycle);
        var (runtime, _, stage) = Run(unmatchedReturn, throwing, presenting);

        runtime.Start(0);
        // A Return with no matching Call faults the flow, and Drain rethrows the error.
        Assert.Throws<InvalidOperationException>(runtime.Drain);
        Assert.Equal(FlowStatus.Faulted, runtime.Status(0));
        runtime.Start(1);
        Assert.Throws<FormatException>(runtime.Drain);
        Assert.Equal(FlowStatus.Faulted, runtime.Status(1));
        // Even with Repeatable set, a faulted flow cannot be started again.
        Assert.False(runtime.Start(1));

        runtime.Start(2);
        runtime.Drain();
        // Cancel retires the pending presentation through the stage, so its receipt no longer
        // completes.
        Assert.True(runtime.Cancel(2));
        Assert.Equal([stage.Shown[0].Receipt], stage.Cancelled);
        Assert.False(runtime.Complete(stage.Shown[0].Receipt));
        // End is called for faults and for cancellation alike, in the order they happened.
        Assert.Equal([FlowEndReason.Faulted, FlowEndReason.Faulted, FlowEndReason.Cancelled], ended);
    }
}
