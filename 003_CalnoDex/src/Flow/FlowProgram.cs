/*
 * Turns an authored JSON event into a flat instruction rail, plus its interrupts, lifecycle, end
 * presentations and optional instruction budget. Compile first checks top-level properties and
 * binds conditions, effects and presentations through the supplied bindings and the optional
 * binding interfaces it tests for. It then makes three passes over the nodes to check the
 * completion handshake rules. After that it lays out each node's transitions as instructions.
 * Jumps are emitted as placeholders and patched once every node label is known. The constructor
 * checks jump targets, sizes the widest presentation batch and copies the spans into arrays.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace CalnoDex.Flow;

/// <summary>
/// Compiles authored event nodes into a deterministic instruction rail. Game
/// code supplies typed meaning.
/// </summary>
public sealed class FlowProgram<TWorld, TPresentation>
    where TWorld : class
    where TPresentation : struct
{
    /// <summary>
    /// The compiled rail, copied from the constructor's span; each jump and guard destination is an
    /// index into this array.
    /// </summary>
    private readonly FlowInstruction<TWorld, TPresentation>[] _instructions;
    /// <summary>
    /// Interrupts checked against the rail's length at construction; each holds a bound condition,
    /// optional effects and the first instruction index of a node.
    /// </summary>
    private readonly FlowInterrupt<TWorld>[] _interrupts;

    /// <summary>
    /// Any structural rule broken by the JSON throws ArgumentException; missing required properties
    /// or wrong value kinds surface from the JsonElement accessors. waitSignal is the signal
    /// emitted by nodes that can stall, and SignalCount becomes waitSignal + 1, or 0 without one.
    /// </summary>
    public static FlowProgram<TWorld, TPresentation> Compile(
        JsonElement authored,
        IFlowBindings<TWorld, TPresentation> bindings,
        int? waitSignal = null,
        int? observerSlot = null)
    {
        ArgumentNullException.ThrowIfNull(bindings);
        // A null waitSignal makes the lifted comparison false, so only an explicit negative value
        // is rejected.
        if (waitSignal < 0) throw new ArgumentOutOfRangeException(nameof(waitSignal));
        IFlowDependencyBindings? observed = null;
        // If the bindings cannot observe dependencies, the throw happens before ObserveEvent, so
        // there is no observation to end.
        if (observerSlot is not null)
        {
            observed = bindings as IFlowDependencyBindings
                ?? throw new ArgumentException("The authoring bindings cannot collect field dependencies.");
            observed.ObserveEvent(observerSlot.Value);
        }
        // From here on, EndObservation runs in the finally block whether compilation succeeds or
        // throws.
        try
        {
        var instructions = new List<FlowInstruction<TWorld, TPresentation>>();
        // labels pairs each node id with the index of its first instruction; placeholders records
        // jump instructions whose target is resolved only after all nodes are laid out.
        var labels = new List<(string Id, int Index)>();
        var placeholders = new List<(int Index, string Id)>();

        // The entry id is needed both for the initial jump and for the handshake check on the
        // entry node.
        string entry = authored.GetProperty("entry").GetString()
            ?? throw new ArgumentException("An event has no entry node.", nameof(authored));
        // This is a strict whitelist: any unlisted top-level property rejects the whole event,
        // even if it would otherwise be ignored.
        foreach (JsonProperty property in authored.EnumerateObject())
        {
            switch (property.Name)
            {
                case "id": case "entry": case "nodes": case "enter": case "when": case "sustain": case "pause_when":
                case "auto_start": case "repeatable": case "interrupts": case "on_end": case "source": case "end_when":
                case "journal_transitions": case "enter_commands": case "end_commands": case "start_action":
                case "cancel_wait_on_end":
                case "instruction_budget":
                    break;
                default:
                    throw new ArgumentException($"Unbound event property: {property.Name}", nameof(authored));
            }
        }
        // journal_transitions set to false or left out is accepted; true is always rejected here.
        if (authored.TryGetProperty("journal_transitions", out var journalProperty) && journalProperty.GetBoolean())
            throw new ArgumentException("A journal requires a typed observer binding.", nameof(authored));
        // The value is only type-checked: GetBoolean throws unless it is true or false, and the
        // result is discarded.
        if (authored.TryGetProperty("cancel_wait_on_end", out var cancelWaitProperty))
            _ = cancelWaitProperty.GetBoolean();
        FlowInstructionBudget? budget = null;
        // The budget object may hold only group, per_tick and maximum, and all three are required;
        // no range check is made on them here.
        if (authored.TryGetProperty("instruction_budget", out var budgetProperty))
        {
            foreach (JsonProperty field in budgetProperty.EnumerateObject())
            {
                if (field.Name is not ("group" or "per_tick" or "maximum"))
                    throw new ArgumentException($"Unbound instruction budget property: {field.Name}", nameof(authored));
            }
            budget = new FlowInstructionBudget(
                budgetProperty.GetProperty("group").GetInt32(),
                budgetProperty.GetProperty("per_tick").GetInt32(),
                budgetProperty.GetProperty("maximum").GetInt32());
        }
        FlowPresentationBatch<TWorld, TPresentation>? endPresentations = null;
        // An empty end_commands array is treated like an absent one and needs no presentation
        // bindings.
        if (authored.TryGetProperty("end_commands", out var endCommands) && endCommands.GetArrayLength() != 0)
        {
            if (bindings is not IFlowPresentationBindings<TWorld, TPresentation> endPresentationBindings)
                throw new ArgumentException("Retirement commands need concrete presentation bindings.");
            var boundEndCommands = new FlowPresentationBinding<TWorld, TPresentation>[endCommands.GetArrayLength()];
            int endIndex = 0;
            // Every retirement command is bound as non-awaiting; a wait command or one flagged
            // await rejects the event.
            foreach (JsonElement command in endCommands.EnumerateArray())
            {
                string kind = command.GetProperty("type").GetString() ?? string.Empty;
                if (kind == "wait" || (command.TryGetProperty("await", out JsonElement await) && await.GetBoolean()))
                    throw new ArgumentException("Retirement commands cannot wait or own a receipt.");
                boundEndCommands[endIndex++] = new FlowPresentationBinding<TWorld, TPresentation>(
                    endPresentationBindings.BindPresentation(command),
                    false);
            }
            endPresentations = new FlowPresentationBatch<TWorld, TPresentation>(boundEndCommands);
        }
        FlowLifecycle<TWorld>? lifecycle = null;
        // A lifecycle is built only when at least one lifecycle property is present; otherwise the
        // constructor falls back to FlowLifecycle.Manual.
        if (authored.TryGetProperty("when", out _) || authored.TryGetProperty("sustain", out _) ||
            authored.TryGetProperty("pause_when", out _) || authored.TryGetProperty("auto_start", out _) ||
            authored.TryGetProperty("repeatable", out _) || authored.TryGetProperty("enter", out _) ||
            authored.TryGetProperty("on_end", out _) || authored.TryGetProperty("end_when", out _))
        {
            Action<TWorld>? enter = null;
            Action<TWorld, FlowEndReason>? end = null;
            if (authored.TryGetProperty("enter", out JsonElement enterEffects))
            {
                var effects = new Action<TWorld>[enterEffects.GetArrayLength()];
                int index = 0;
                foreach (JsonElement effect in enterEffects.EnumerateArray()) effects[index++] = bindings.BindEffect(effect);
                // The closure applies enter effects in authored order each time it is invoked.
                enter = world => { foreach (var apply in effects) apply(world); };
            }
            if (authored.TryGetProperty("on_end", out JsonElement endEffects))
            {
                var effects = new Action<TWorld>[endEffects.GetArrayLength()];
                int index = 0;
                foreach (JsonElement effect in endEffects.EnumerateArray()) effects[index++] = bindings.BindEffect(effect);
                // The end reason is ignored, so the same on_end effects run for every reason.
                end = (world, _) => { foreach (var apply in effects) apply(world); };
            }
            // Without end_when the lifecycle gets an empty array rather than null.
            FlowEndCondition<TWorld>[] endConditions = [];
            if (authored.TryGetProperty("end_when", out JsonElement endConditionsProperty))
            {
                endConditions = new FlowEndCondition<TWorld>[endConditionsProperty.GetArrayLength()];
                int index = 0;
                foreach (JsonElement condition in endConditionsProperty.EnumerateArray())
                {
                    // Each ending may carry only when and reason; the reason must be a non-empty
                    // string and becomes the FlowEndReason.
                    foreach (JsonProperty field in condition.EnumerateObject())
                    {
                        if (field.Name is not ("when" or "reason"))
                            throw new ArgumentException($"Unbound event ending property: {field.Name}");
                    }
                    string? reason = condition.GetProperty("reason").GetString();
                    if (string.IsNullOrEmpty(reason))
                        throw new ArgumentException("An event ending needs its concrete reason.");
                    endConditions[index++] = new FlowEndCondition<TWorld>(
                        bindings.BindCondition(condition.GetProperty("when")),
                        new FlowEndReason(reason));
                }
            }
            // auto_start and repeatable default to false when absent; the three conditions stay
            // null when their property is missing.
            lifecycle = new FlowLifecycle<TWorld>
            {
                AutoStart = authored.TryGetProperty("auto_start", out var auto) && auto.GetBoolean(),
                Repeatable = authored.TryGetProperty("repeatable", out var rep) && rep.GetBoolean(),
                Eligible = authored.TryGetProperty("when", out var when) ? bindings.BindCondition(when) : null,
                Sustain = authored.TryGetProperty("sustain", out var sustain) ? bindings.BindCondition(sustain) : null,
                Paused = authored.TryGetProperty("pause_when", out var paused) ? bindings.BindCondition(paused) : null,
                Enter = enter, End = end, EndWhen = endConditions
            };
        }

        // A completion is an unconditional handshake, never an ordinary branch.
        // Its instruction must issue the matching awaited presentation command;
        // guarding that command conditionally would permit a deadlocked receipt.
        var requiredResults = new Dictionary<string, bool>(StringComparer.Ordinal);
        // requiredResults holds every node with an event.complete transition, mapped to whether an
        // awaited instruction that issues it has been found. resultEffectsByDestination holds such
        // a node's effects array when it assigns at least one facts-scoped value.
        var resultEffectsByDestination = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // First pass: collect completion nodes and their result assignments.
        foreach (var sourceNode in authored.GetProperty("nodes").EnumerateObject())
        {
            foreach (JsonElement transition in sourceNode.Value.GetProperty("transitions").EnumerateArray())
            {
                if (!transition.TryGetProperty("action", out var action) ||
                    action.GetString() != "event.complete") continue;
                // TryAdd registers a node with several completion transitions only once.
                requiredResults.TryAdd(sourceNode.Name, false);
                if (!transition.TryGetProperty("effects", out var effects)) continue;

                // Only effects containing a facts-scoped entry count as result assignments. For
                // example, two completion transitions on node A with identical facts effects are
                // stored once; if they differ, the event is rejected.
                int facts = 0;
                foreach (JsonElement effect in effects.EnumerateArray())
                {
                    if (effect.TryGetProperty("scope", out var scope) && scope.GetString() == "facts") facts++;
                }
                if (facts == 0) continue;

                if (resultEffectsByDestination.TryGetValue(sourceNode.Name, out JsonElement previous))
                {
                    if (!JsonElement.DeepEquals(previous, effects))
                        throw new ArgumentException("Result branches require the same bound result assignments.");
                }
                else
                {
                    resultEffectsByDestination.Add(sourceNode.Name, effects);
                }
            }
        }
        // Second pass: once a node has result assignments, every one of its transitions must be
        // event.complete with deeply equal effects, including transitions that are not completions
        // at all.
        foreach (var sourceNode in authored.GetProperty("nodes").EnumerateObject())
        {
            if (!resultEffectsByDestination.TryGetValue(sourceNode.Name, out JsonElement requiredEffects)) continue;
            foreach (JsonElement transition in sourceNode.Value.GetProperty("transitions").EnumerateArray())
            {
                if (!transition.TryGetProperty("action", out var action) ||
                    action.GetString() != "event.complete" ||
                    !transition.TryGetProperty("effects", out var effects) ||
                    !JsonElement.DeepEquals(requiredEffects, effects))
                    throw new ArgumentException("Every result branch must bind the same result assignments.");
            }
        }
        // Scans enter_commands for any awaited command, which is what can issue a handshake at the
        // entry node.
        bool enterIssuesResult = authored.TryGetProperty("enter_commands", out JsonElement enterCommandsForResult);
        bool enterPresentationWaits = false;
        if (enterIssuesResult)
        {
            foreach (JsonElement command in enterCommandsForResult.EnumerateArray())
            {
                if (command.TryGetProperty("await", out var await) && await.GetBoolean())
                    enterPresentationWaits = true;
            }
        }
        // An entry node that is a completion can only be issued by an awaited enter command; with
        // one present, it is marked as issued.
        if (requiredResults.ContainsKey(entry))
        {
            if (!enterPresentationWaits)
                throw new ArgumentException("An event cannot enter at an unissued completion handshake.");
            requiredResults[entry] = true;
        }
        // Third pass: every edge into a completion node must carry at least one awaited command; a
        // single edge without one rejects the event.
        foreach (var sourceNode in authored.GetProperty("nodes").EnumerateObject())
        {
            foreach (JsonElement transition in sourceNode.Value.GetProperty("transitions").EnumerateArray())
            {
                if (!transition.TryGetProperty("to", out var destinationProperty) ||
                    !requiredResults.ContainsKey(destinationProperty.GetString()!)) continue;
                bool issuesResult = false;
                if (transition.TryGetProperty("commands", out var commands))
                {
                    foreach (JsonElement command in commands.EnumerateArray())
                    {
                        if (command.TryGetProperty("await", out var await) && await.GetBoolean()) issuesResult = true;
                    }
                }
                if (!issuesResult)
                    throw new ArgumentException("A completion handshake has an incoming edge without an owned awaited instruction.");
                requiredResults[destinationProperty.GetString()!] = true;
            }
        }
        // A completion node reached by neither the entry nor an awaited edge has nothing to issue
        // its receipt.
        foreach (var required in requiredResults)
            if (!required.Value) throw new ArgumentException("A completion handshake has no issuing instruction.");

        // Enter commands are compiled ahead of the entry jump so they come first on the rail. If
        // the entry is a result node, its assignments go to the awaited command; otherwise
        // TryGetValue leaves an Undefined element.
        if (enterIssuesResult && enterCommandsForResult.GetArrayLength() != 0)
        {
            resultEffectsByDestination.TryGetValue(entry, out JsonElement entryResultEffects);
            instructions.Add(CompilePresentations(enterCommandsForResult, bindings, entryResultEffects));
        }
        // The entry jump sits at index 0, or at 1 after an enter-command instruction; it is
        // patched to the entry node's label later.
        placeholders.Add((instructions.Count, entry));
        instructions.Add(new(FlowOperation.Jump, 0)); // runtime entry-node selector

        foreach (var node in authored.GetProperty("nodes").EnumerateObject())
        {
            // A node may hold only its transitions array.
            foreach (JsonProperty property in node.Value.EnumerateObject())
                if (property.Name != "transitions")
                    throw new ArgumentException($"A synchronous event contains an unsupported node property: {property.Name}", nameof(authored));
            // EnumerateObject yields repeated JSON keys, so duplicate node names are caught here
            // with a linear scan of the labels.
            foreach (var existingLabel in labels) if (existingLabel.Id == node.Name) throw new ArgumentException("Duplicate event node.", nameof(authored));
            // The label points at the first instruction of the node's first transition, which is
            // its guard if it has one.
            labels.Add((node.Name, instructions.Count));
            // Becomes true after an unguarded transition; any transition that follows it on the
            // same node can never be reached and is rejected.
            bool exhaustive = false;
            foreach (JsonElement transition in node.Value.GetProperty("transitions").EnumerateArray())
            {
                if (exhaustive) throw new ArgumentException("An event transition is unreachable.", nameof(authored));
                // Whitelist of transition members; anything else rejects the event.
                foreach (JsonProperty property in transition.EnumerateObject())
                {
                    switch (property.Name)
                    {
                        case "automatic": case "action": case "source": case "when": case "effects": case "commands":
                        case "to": case "end": case "meter":
                            break;
                        default:
                            throw new ArgumentException($"A synchronous event contains an unsupported transition property: {property.Name}", nameof(authored));
                    }
                }

                // Completion transitions follow the handshake rules below; all others must be
                // automatic.
                bool completesWithResult = transition.TryGetProperty("action", out var action) &&
                    action.GetString() == "event.complete";
                JsonElement resultCondition = default;
                if (completesWithResult)
                {
                    // A handshake never blocks on an ordinary predicate. Its
                    // behavior path is unconditional; the result condition is
                    // the owner-scoped predicate of a guarded outcome.
                    if (!requiredResults.ContainsKey(node.Name) ||
                        transition.TryGetProperty("automatic", out _))
                        throw new ArgumentException("A completion handshake contains unbound behavior.");
                    // when is required and is either the bare handshake predicate or an object
                    // holding only all, whose first entry is the handshake.
                    JsonElement handshake = transition.GetProperty("when");
                    if (handshake.TryGetProperty("all", out JsonElement predicates))
                    {
                        int receiptObjects = 0;
                        foreach (JsonProperty _ in handshake.EnumerateObject()) receiptObjects++;
                        // For example, all with two entries makes the second the result condition,
                        // while three entries rewrap the last two as a new {"all": [...]} element
                        // through serialization.
                        if (receiptObjects != 1 || predicates.GetArrayLength() < 2)
                            throw new ArgumentException("A guarded completion needs its receipt and a bound result condition.");
                        handshake = predicates[0];
                        if (predicates.GetArrayLength() == 2)
                        {
                            resultCondition = predicates[1];
                        }
                        else
                        {
                            var remainder = new JsonElement[predicates.GetArrayLength() - 1];
                            for (int index = 0; index < remainder.Length; index++)
                                remainder[index] = predicates[index + 1];
                            resultCondition = JsonSerializer.SerializeToElement(new { all = remainder });
                        }
                    }
                    // The handshake must have exactly scope, path and value_path: facts scope,
                    // path ["command_id"], and value_path ["_event_pending", this event's id].
                    int handshakeMembers = 0;
                    foreach (JsonProperty property in handshake.EnumerateObject())
                    {
                        handshakeMembers++;
                        if (property.Name is not ("scope" or "path" or "value_path"))
                            throw new ArgumentException("A completion handshake has an unbound result predicate.");
                    }
                    var path = handshake.GetProperty("path");
                    var valuePath = handshake.GetProperty("value_path");
                    if (handshakeMembers != 3 ||
                        handshake.GetProperty("scope").GetString() != "facts" ||
                        path.GetArrayLength() != 1 ||
                        path[0].GetString() != "command_id" ||
                        valuePath.GetArrayLength() != 2 ||
                        valuePath[0].GetString() != "_event_pending" ||
                        valuePath[1].GetString() != authored.GetProperty("id").GetString())
                        throw new ArgumentException("A completion handshake does not identify this event's owned instruction.");
                }
                else
                {
                    // An unconditional edge is a behavior path, but it is not a
                    // semantic wait. A durational or user-mediated wait remains
                    // explicit through its source or command declaration.
                    if (transition.TryGetProperty("action", out _) ||
                        !transition.TryGetProperty("automatic", out var automatic) ||
                        !automatic.GetBoolean())
                        throw new ArgumentException("An event cannot wait for an unbound action.", nameof(authored));
                }

                // conditional remembers where a guard instruction was emitted with a temporary
                // destination of 0; it is patched after the transition's body.
                int conditional = -1;
                Predicate<TWorld>? predicate = null;
                // A completion with a result condition is guarded by that condition; a completion
                // without one is unconditional and makes the node exhaustive.
                if (completesWithResult && resultCondition.ValueKind != JsonValueKind.Undefined)
                {
                    conditional = instructions.Count;
                    predicate = bindings.BindCondition(resultCondition);
                    instructions.Add(new(predicate, 0));
                }
                else if (!completesWithResult && transition.TryGetProperty("when", out var ordinaryCondition))
                {
                    conditional = instructions.Count;
                    predicate = bindings.BindCondition(ordinaryCondition);
                    instructions.Add(new(predicate, 0));
                }
                else
                {
                    exhaustive = true;
                }
                // On a result node, effects are not emitted here; they reach the awaited command
                // of each incoming edge through CompilePresentations instead.
                if (!resultEffectsByDestination.ContainsKey(node.Name) &&
                    transition.TryGetProperty("effects", out var effects) && effects.GetArrayLength() != 0)
                {
                    var bound = new Action<TWorld>[effects.GetArrayLength()];
                    int index = 0;
                    foreach (JsonElement effect in effects.EnumerateArray()) bound[index++] = bindings.BindEffect(effect);
                    instructions.Add(new(world => { foreach (var apply in bound) apply(world); }));
                }
                // All of a transition's commands compile into one instruction. If the destination
                // is a result node, its assignments are handed to that edge's awaited command.
                if (transition.TryGetProperty("commands", out var commands) && commands.GetArrayLength() != 0)
                {
                    JsonElement destinationResultEffects = default;
                    if (transition.TryGetProperty("to", out var transitionDestination))
                        resultEffectsByDestination.TryGetValue(transitionDestination.GetString()!, out destinationResultEffects);
                    instructions.Add(CompilePresentations(commands, bindings, destinationResultEffects));
                }
                // A meter needs the event budget, must be non-negative, and is not allowed on
                // completions; it is emitted after the commands and before the jump or ending.
                if (transition.TryGetProperty("meter", out var meter))
                {
                    if (budget is null)
                        throw new ArgumentException("A metered transition needs the event's instruction budget.", nameof(authored));
                    if (completesWithResult || meter.GetInt32() < 0)
                        throw new ArgumentException("An event has an invalid instruction meter.", nameof(authored));
                    instructions.Add(new(FlowOperation.Meter, meter.GetInt32()));
                }
                bool hasDestination = transition.TryGetProperty("to", out var destination);
                bool hasEnding = transition.TryGetProperty("end", out var ending);
                // Exactly one of to and end must be present; both or neither rejects the
                // transition.
                if (hasDestination == hasEnding)
                    throw new ArgumentException("An event transition requires one destination or end.", nameof(authored));
                if (hasDestination)
                {
                    string target = destination.GetString() ?? throw new ArgumentException("An event destination is missing.", nameof(authored));
                    // The jump's index and target id are recorded so it can be resolved once every
                    // node label exists.
                    placeholders.Add((instructions.Count, target));
                    instructions.Add(new(FlowOperation.Jump, 0));
                }
                else
                {
                    // end must be a non-empty string, which becomes the FlowEndReason of the
                    // ending instruction.
                    if (ending.ValueKind != JsonValueKind.String || string.IsNullOrEmpty(ending.GetString()))
                        throw new ArgumentException("An event has an invalid ending.", nameof(authored));
                    instructions.Add(new(new FlowEndReason(ending.GetString()!)));
                }
                // The guard's destination becomes the index just past this transition's body. For
                // example, with guarded T1 to X and automatic T2 to Y at label L, the layout is
                // guard at L, jump X at L+1, jump Y at L+2, and the guard is patched to L+2.
                if (conditional >= 0) instructions[conditional] = new(predicate!, instructions.Count);
            }
            // A node whose transitions are all guarded gets a tail: a Signal on waitSignal, then a
            // jump back to its own label so the guards are tried again.
            if (!exhaustive)
            {
                if (!waitSignal.HasValue)
                    throw new ArgumentException("A conditional event node needs its bound state-change signal.", nameof(authored));
                instructions.Add(new(FlowOperation.Signal, waitSignal.Value));
                placeholders.Add((instructions.Count, node.Name)); // a held durational wait retries its condition each step
                instructions.Add(new(FlowOperation.Jump, 0));
            }
        }

        // Resolves every placeholder, the entry jump included, by a linear search of the labels;
        // an unknown id throws.
        foreach (var placeholder in placeholders)
        {
            int destination = -1;
            foreach (var label in labels) if (label.Id == placeholder.Id) { destination = label.Index; break; }
            if (destination < 0) throw new ArgumentException($"An event destination does not exist: {placeholder.Id}", nameof(authored));
            instructions[placeholder.Index] = new(FlowOperation.Jump, destination);
        }
        // Each interrupt may hold only when, effects and to; when and to are required, and to must
        // name a node, whose label index becomes the destination.
        var interrupts = Array.Empty<FlowInterrupt<TWorld>>();
        if (authored.TryGetProperty("interrupts", out JsonElement interruptsProperty))
        {
            interrupts = new FlowInterrupt<TWorld>[interruptsProperty.GetArrayLength()];
            int index = 0;
            foreach (JsonElement interrupt in interruptsProperty.EnumerateArray())
            {
                foreach (JsonProperty property in interrupt.EnumerateObject())
                {
                    if (property.Name is not ("when" or "effects" or "to"))
                        throw new ArgumentException($"Unbound interrupt property: {property.Name}");
                }
                string destinationId = interrupt.GetProperty("to").GetString()!;
                int destination = -1;
                foreach (var label in labels) if (label.Id == destinationId) { destination = label.Index; break; }
                if (destination < 0)
                    throw new ArgumentException($"An interrupt destination does not exist: {destinationId}");
                Action<TWorld>? applyEffects = null;
                if (interrupt.TryGetProperty("effects", out JsonElement effects) && effects.GetArrayLength() != 0)
                {
                    var bound = new Action<TWorld>[effects.GetArrayLength()];
                    int boundIndex = 0;
                    foreach (JsonElement effect in effects.EnumerateArray()) bound[boundIndex++] = bindings.BindEffect(effect);
                    applyEffects = world => { foreach (var apply in bound) apply(world); };
                }
                interrupts[index++] = new FlowInterrupt<TWorld>(
                    bindings.BindCondition(interrupt.GetProperty("when")),
                    applyEffects, destination);
            }
        }

        // The span views the list's backing storage, and the constructor copies it. checked makes
        // waitSignal int.MaxValue throw OverflowException instead of wrapping. A present
        // start_action must be a non-null string.
        return new FlowProgram<TWorld, TPresentation>(
            CollectionsMarshal.AsSpan(instructions),
            waitSignal is null ? 0 : checked(waitSignal.Value + 1),
            lifecycle, waitSignal, authored.TryGetProperty("start_action", out var startAction)
                ? startAction.GetString()
                    ?? throw new ArgumentException("A start action is null.")
                : null,
            endPresentations, interrupts, budget);
        }
        finally
        {
            // Runs only when an observation was started above.
            observed?.EndObservation();
        }
    }

    /// <summary>
    /// Builds a single instruction from a command array. completionEffects is an Undefined element
    /// unless the commands lead into a result node.
    /// </summary>
    private static FlowInstruction<TWorld, TPresentation> CompilePresentations(
        JsonElement commands,
        IFlowBindings<TWorld, TPresentation> bindings,
        JsonElement completionEffects)
    {
        bool hasCompletionEffects = completionEffects.ValueKind != JsonValueKind.Undefined;
        if (hasCompletionEffects)
        {
            // A handshake may wrap exactly one owned presentation command that
            // supplies its typed result. It may not expose that receipt as an
            // ordinary wait.
            int awaited = 0;
            // Handshake commands must contain exactly one awaited command, and the bindings must
            // also implement IFlowCompletionBindings.
            foreach (JsonElement probe in commands.EnumerateArray())
                if (probe.TryGetProperty("await", out JsonElement declaredAwait) && declaredAwait.GetBoolean())
                    awaited++;
            if (awaited != 1 || bindings is not IFlowCompletionBindings<TWorld, TPresentation>)
                throw new ArgumentException("A result handshake needs one owned typed result producer.");
        }

        var composite = new FlowPresentationBinding<TWorld, TPresentation>[commands.GetArrayLength()];
        int index = 0;
        foreach (JsonElement command in commands.EnumerateArray())
        {
            bool awaits = command.TryGetProperty("await", out JsonElement await) && await.GetBoolean();
            // Wait commands bind through IFlowDelayBindings, must be awaited and need an args
            // object; they are rejected inside a result handshake.
            if (command.GetProperty("type").GetString() == "wait")
            {
                if (hasCompletionEffects)
                    throw new ArgumentException("A source delay produces no presentation result.");
                if (!awaits || bindings is not IFlowDelayBindings<TWorld> delay)
                    throw new ArgumentException("An authored wait needs an awaited source-clock binding.");
                // pause_clock absent or true gives the Owner clock, and false gives Independent.
                bool owner = !command.GetProperty("args").TryGetProperty("pause_clock", out JsonElement pauseClock) ||
                    pauseClock.GetBoolean();
                composite[index++] = new FlowPresentationBinding<TWorld, TPresentation>(
                    delay.BindDelay(command),
                    owner ? FlowDelayClock.Owner : FlowDelayClock.Independent);
            }
            else
            {
                if (bindings is not IFlowPresentationBindings<TWorld, TPresentation> typed)
                    throw new ArgumentException("An event has no typed presentation bindings.", nameof(bindings));
                // Only the awaited command of a handshake receives the result assignments; every
                // other command uses the plain presentation binding.
                Func<TWorld, TPresentation> projection = hasCompletionEffects && awaits
                    ? ((IFlowCompletionBindings<TWorld, TPresentation>)bindings)
                        .BindPresentation(command, completionEffects)
                    : typed.BindPresentation(command);
                composite[index++] = new FlowPresentationBinding<TWorld, TPresentation>(projection, awaits);
            }
        }
        // A list holding just one delay becomes a direct Delay instruction instead of a
        // one-element batch.
        return composite.Length == 1 && composite[0].Delay is { } delayOnly
            ? new FlowInstruction<TWorld, TPresentation>(
                FlowOperation.Delay, delayOnly, composite[0].PauseWithOwner)
            : new FlowInstruction<TWorld, TPresentation>(
                new FlowPresentationBatch<TWorld, TPresentation>(composite));
    }

    /// <summary>
    /// Read-only views over the arrays copied at construction.
    /// </summary>
    public ReadOnlySpan<FlowInterrupt<TWorld>> Interrupts => _interrupts;
    public ReadOnlySpan<FlowInstruction<TWorld, TPresentation>> Instructions => _instructions;

    /// <summary>
    /// Public as well, so the checks below apply to any rail and not only to compiled ones.
    /// </summary>
    public FlowProgram(
        ReadOnlySpan<FlowInstruction<TWorld, TPresentation>> instructions,
        int signalCount,
        FlowLifecycle<TWorld>? lifecycle = null,
        int? stateSignal = null,
        string? startAction = null,
        FlowPresentationBatch<TWorld, TPresentation>? endPresentations = null,
        ReadOnlySpan<FlowInterrupt<TWorld>> interrupts = default,
        FlowInstructionBudget? budget = null)
    {
        // Negative counts or state signals are rejected; a null stateSignal passes.
        if (signalCount < 0 || stateSignal is < 0) throw new ArgumentOutOfRangeException(null);
        // The pending presentations of a cursor are sized by the widest batch, the end batch included.
        var highWater = endPresentations?.HighWater ?? 0;
        foreach (var instruction in instructions)
        {
            // Rejects any instruction whose destination is at or past the end of the rail.
            if (instruction.Destination is < -1 or >= 0 && instruction.Destination >= instructions.Length)
                throw new ArgumentOutOfRangeException(nameof(instructions));
            // A Present operation counts as 1, and a batch counts as its HighWater. For example,
            // batches of 2 and 3 with an end batch of 4 give 4.
            highWater = Math.Max(highWater, instruction.Operation == FlowOperation.Present ? 1 : instruction.Presentations?.HighWater ?? 0);
        }
        // Interrupt destinations at or past the end of the rail are rejected the same way.
        foreach (var interrupt in interrupts)
            if (interrupt.Destination is < 0 or >= 0 && interrupt.Destination >= instructions.Length)
                throw new ArgumentOutOfRangeException(nameof(interrupts));
        // Copying detaches the program from the caller's storage, including the list behind the
        // span passed by Compile.
        _instructions = instructions.ToArray();
        _interrupts = interrupts.ToArray();
        SignalCount = signalCount;
        // A program without a lifecycle is given the Manual lifecycle.
        Lifecycle = lifecycle ?? FlowLifecycle<TWorld>.Manual;
        StateSignal = stateSignal;
        StartAction = startAction;
        EndPresentations = endPresentations;
        MaximumPresentationCount = highWater;
        Budget = budget;
    }

    public int Length => _instructions.Length;
    /// <summary>
    /// One more than the highest signal index used, or 0 when no signal is emitted.
    /// </summary>
    public int SignalCount { get; }
    /// <summary>
    /// The signal emitted by stalling nodes; Compile passes its waitSignal here.
    /// </summary>
    public int? StateSignal { get; }
    public FlowLifecycle<TWorld> Lifecycle { get; }
    public FlowPresentationBatch<TWorld, TPresentation>? EndPresentations { get; }
    public string? StartAction { get; }
    /// <summary>
    /// The widest presentation count of any instruction or of the end batch, used to size a
    /// cursor's pending presentations.
    /// </summary>
    public int MaximumPresentationCount { get; }
    public FlowInstructionBudget? Budget { get; }
}
