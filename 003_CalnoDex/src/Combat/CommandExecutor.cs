/*
 * Runs combat commands through a staged lifecycle and compiles JSON decision graphs into
 * synchronous delegates. A caller stages a command, may interrupt it, commits it, executes it
 * against a world and then finishes it. Execution hands the command to the injected rules, which
 * receive the executor itself and can run nested commands through ExecuteChild under a shared step
 * budget. CompileSynchronous is static and does not touch that state: it validates a decision
 * document, turns each node into a label and each edge into a guarded jump, and compiles the whole
 * graph once.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CalnoDex.Flow;

namespace CalnoDex.Combat;

public sealed class CommandExecutor<TWorld, TCommand>
    where TWorld : class
    where TCommand : struct
{
    /// <summary>
    /// Caps node visits in a compiled decision and nested child commands per top-level execution.
    /// </summary>
    public const int MaximumSteps = 256;

    private readonly ICombatRules<TWorld, TCommand> _rules;
    private TCommand _command;
    public long Serial { get; private set; }
    public CommandPhase Phase { get; private set; }
    public string Error { get; private set; }
    /// <summary>
    /// _executing marks an ExecuteImmediate call in progress, so re-entry is refused and children
    /// draw on the budget; _cancelled records an interrupt that CommitPending and Finish turn into
    /// the Cancelled phase.
    /// </summary>
    private bool _executing, _cancelled;
    private int _remaining;

    public bool HasPending => Phase is CommandPhase.BeforeAction;
    /// <summary>
    /// Starts true so the first Stage is allowed; Stage sets it false and only Finish sets it true
    /// again.
    /// </summary>
    private bool _finished = true;

    public static Func<TWorld, CommandResult> CompileSynchronous(
        JsonElement source, IFlowBindings<TWorld, TCommand> bindings)
    {
        ArgumentNullException.ThrowIfNull(bindings);
        if (!RuntimeFeature.IsDynamicCodeSupported) throw new PlatformNotSupportedException(
            "Compiled synchronous combat decisions require native dynamic-code support.");

        // Keys outside this list are rejected; source, auto_start, repeatable and the journal keys
        // are accepted but not read here.
        foreach (var property in source.EnumerateObject()) switch (property.Name)
        {
            case "id" or "entry" or "nodes" or "enter" or "when" or "on_end"
                or "source" or "auto_start" or "repeatable"
                or "journal_transitions" or "journal_lifecycle": break;
            default: throw new ArgumentException(
                "Unsupported synchronous decision property: " + property.Name);
        }

        string id = source.GetProperty("id").GetString();
        var nodes = source.GetProperty("nodes");
        var labels = new Dictionary<string, LabelTarget>(StringComparer.Ordinal);
        // The first pass creates a label for every node, so edges can jump forward to nodes
        // declared later; names compare ordinally, so names differing only in case are distinct.
        foreach (var node in nodes.EnumerateObject())
        {
            if (!labels.TryAdd(node.Name, Expression.Label(node.Name)))
                throw new ArgumentException("A synchronous decision contains duplicate labels.");
            foreach (var detail in node.Value.EnumerateObject())
                if (detail.Name is not "transitions") throw new ArgumentException(
                    "Unsupported synchronous decision node property: " + detail.Name);
        }

        string entry = source.GetProperty("entry").GetString();
        if (!labels.TryGetValue(entry, out var entryLabel))
            throw new ArgumentException("The synchronous decision entry is missing.");

        var world = Expression.Parameter(typeof(TWorld), "world");
        var remaining = Expression.Variable(typeof(int), "remaining");
        var complete = Expression.Label("complete");
        var result = Expression.Label(typeof(CommandResult), "result");
        var body = new List<Expression>();
        var overBudget = new CommandResult(false,
            "Synchronous combat decision exceeded its execution budget: " + id);

        // The decision-wide guard runs before the budget is set and before any enter effect, so an
        // ineligible decision runs none of them.
        if (source.TryGetProperty("when", out var when)) body.Add(Expression.IfThen(
            Expression.Not(Expression.Invoke(Expression.Constant(
                bindings.BindCondition(when)), world)),
            Expression.Return(result, Expression.Constant(new CommandResult(false,
                "Synchronous combat decision is not eligible: " + id)))));
        body.Add(Expression.Assign(remaining, Expression.Constant(MaximumSteps)));
        if (source.TryGetProperty("enter", out var enter)) foreach (var effect in enter.EnumerateArray())
            body.Add(Expression.Invoke(Expression.Constant(
                bindings.BindEffect(effect)), world));
        body.Add(Expression.Goto(entryLabel));

        foreach (var node in nodes.EnumerateObject())
        {
            body.Add(Expression.Label(labels[node.Name]));
            // PostDecrementAssign compares the value before decrementing: from 256, visits see 256
            // down to 1 and proceed, and the 257th sees 0 and returns the over-budget result,
            // which bounds loops between nodes.
            body.Add(Expression.IfThen(Expression.LessThanOrEqual(
                Expression.PostDecrementAssign(remaining), Expression.Constant(0)),
                Expression.Return(result, Expression.Constant(overBudget))));
            var transitions = node.Value.GetProperty("transitions");
            // A node with no edges could only wait, which a synchronous delegate cannot express.
            if (transitions.GetArrayLength() is 0) throw new ArgumentException(
                "A synchronous combat decision cannot park or wait.");
            foreach (var edge in transitions.EnumerateArray())
            {
                foreach (var detail in edge.EnumerateObject()) switch (detail.Name)
                {
                    case "automatic" or "when" or "effects" or "to" or "end"
                        or "source": break;
                    default: throw new ArgumentException(
                        "Unsupported synchronous decision edge property: " + detail.Name);
                }
                // Every edge must carry automatic set to true.
                if (!edge.TryGetProperty("automatic", out var automatic) || !automatic.GetBoolean())
                    throw new ArgumentException("A synchronous combat decision cannot await an action.");
                bool hasTo = edge.TryGetProperty("to", out var targetProperty);
                bool hasEnd = edge.TryGetProperty("end", out var endProperty);
                // Exactly one of to and end is required; both or neither is rejected.
                if (hasTo == hasEnd) throw new ArgumentException(
                    "A synchronous decision edge requires exactly one destination or ending.");

                var block = new List<Expression>();
                if (edge.TryGetProperty("effects", out var effects)) foreach (var effect in effects.EnumerateArray())
                    block.Add(Expression.Invoke(Expression.Constant(
                        bindings.BindEffect(effect)), world));
                if (hasTo)
                {
                    if (!labels.TryGetValue(targetProperty.GetString(), out var target))
                        throw new ArgumentException("A synchronous decision targets a missing label.");
                    block.Add(Expression.Goto(target));
                }
                else
                {
                    // Only the ending "complete" is accepted; it jumps to the shared label where
                    // on_end effects run.
                    if (endProperty.ValueKind is not JsonValueKind.String
                        || endProperty.GetString() is not "complete") throw new ArgumentException(
                            "Unsupported synchronous decision ending.");
                    block.Add(Expression.Goto(complete));
                }

                var branch = Expression.Block(block);
                // Edges are tested in document order and the first whose when holds, or which has
                // none, jumps away, so edges after an unconditional one are never reached.
                body.Add(edge.TryGetProperty("when", out var edgeWhen)
                    ? Expression.IfThen(Expression.Invoke(Expression.Constant(
                        bindings.BindCondition(edgeWhen)), world), branch)
                    : branch);
            }
            // Reached only when no edge fired; it also stops control falling into the next node's
            // label.
            body.Add(Expression.Return(result, Expression.Constant(new CommandResult(false,
                "No synchronous combat decision clause matched: " + id))));
        }

        body.Add(Expression.Label(complete));
        if (source.TryGetProperty("on_end", out var end)) foreach (var effect in end.EnumerateArray())
            body.Add(Expression.Invoke(Expression.Constant(
                bindings.BindEffect(effect)), world));
        // Success is the label's default value for the path through complete; every early Return
        // supplies its own value to this label.
        body.Add(Expression.Label(result, Expression.Constant(CommandResult.Success)));

        return Expression.Lambda<Func<TWorld, CommandResult>>(
            Expression.Block([remaining], body), world).Compile();
    }

    public CommandExecutor(ICombatRules<TWorld, TCommand> rules)
        => _rules = rules ?? throw new ArgumentNullException(nameof(rules));

    /// <summary>
    /// Refused while a command runs or until Finish closes the previous one; Serial rises by one
    /// per staging and throws on overflow.
    /// </summary>
    public long Stage(in TCommand command)
    {
        if (_executing || !_finished) throw new InvalidOperationException(
            "The current command has not finished.");
        Serial = checked(Serial + 1);
        _command = command;
        _cancelled = false;
        _finished = false;
        Error = null;
        Phase = CommandPhase.BeforeAction;
        return Serial;
    }

    public void CommitPending()
    {
        if (Phase is not CommandPhase.BeforeAction) throw new InvalidOperationException(
            "No command awaits commitment.");
        // An interrupt received during BeforeAction decides here whether the command becomes
        // Committed or Cancelled.
        Phase = _cancelled ? CommandPhase.Cancelled : CommandPhase.Committed;
    }

    public bool InterruptPending()
    {
        // Only the first interrupt of a staging counts.
        if (Phase is not CommandPhase.BeforeAction || _cancelled) return false;
        _cancelled = true;
        return true;
    }

    public CommandResult Execute(TWorld world)
    {
        // A cancelled command reports success without reaching the rules and stays Cancelled for
        // Finish.
        if (Phase is CommandPhase.Cancelled) return CommandResult.Success;
        if (Phase is not CommandPhase.Committed) return new(false,
            "Combat execution requires a committed command.");
        Phase = CommandPhase.Executing;
        try
        {
            var result = ExecuteImmediate(world, _command);
            Error = result.Error;
            Phase = result.Succeeded ? CommandPhase.Executed : CommandPhase.Failed;
            return result;
        }
        catch
        {
            // The phase is left Failed so Finish can still close the command; the exception then
            // propagates unchanged.
            Phase = CommandPhase.Failed;
            throw;
        }
    }

    /// <summary>
    /// Runs a command without reading or changing Phase; Execute also goes through it. Resets the
    /// child budget and clears _executing in finally, even when the rules throw.
    /// </summary>
    public CommandResult ExecuteImmediate(TWorld world, in TCommand command)
    {
        ArgumentNullException.ThrowIfNull(world);
        if (_executing) return new(false, "A combat command is already executing.");
        _executing = true;
        _remaining = MaximumSteps;
        try
        {
            return _rules.Execute(world, in command, this);
        }
        finally
        {
            _executing = false;
        }
    }

    public CommandResult ExecuteChild(TWorld world, in TCommand command)
    {
        if (!_executing) return ExecuteImmediate(world, command);
        // The pre-decrement allows 256 children per top-level call: _remaining goes 255 down to 0,
        // and the 257th child sees -1 and fails without running.
        if (--_remaining < 0) return new(false, "Combat command sequence budget exceeded.");
        return _rules.Execute(world, in command, this);
    }

    public void Finish()
    {
        // Throws on a second Finish or while the command is BeforeAction, Committed or Executing.
        if (_finished || Phase is not CommandPhase.Executed and not CommandPhase.Cancelled and not CommandPhase.Failed)
            throw new InvalidOperationException(
                "Only an executed, cancelled or failed command can finish once.");
        if (Phase is not CommandPhase.Failed)
            Phase = _cancelled ? CommandPhase.Cancelled : CommandPhase.Resolved;
        _command = default;
        // Setting this is what lets Stage accept the next command.
        _finished = true;
    }
}

public readonly record struct CommandResult(bool Succeeded, string Error = null)
{
    public static readonly CommandResult Success = new(true);
}
