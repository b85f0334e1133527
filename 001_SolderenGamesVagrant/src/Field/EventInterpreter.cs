/*
 * Runs authored cutscene events. BindPresentation turns each JSON command into a typed record
 * once, when a flow compiles. Load compiles the room's flows, caches them by name and builds a
 * FlowRuntime that uses this object as both world and presentation. At run time Present receives
 * each command: it handles thread control, skip sections, flags, the timer, dialogue geometry and
 * music slots itself, and forwards everything else to the host. Step is called once per tick: it
 * settles polled waits, delivers completions, advances the runtime and restarts self-started
 * threads. The field picks up the pending chain and room transition through TakeChainedEvent and
 * TakeRoomTransition.
 */
using System.Numerics;
using System.Text.Json;
using CalnoDex.Data;
using CalnoDex.Flow;
using CalnoDex.World;
using Solderen.Games.Vagrant.Runtime;
using FlowCommand = CalnoDex.Data.FieldCommand;

namespace Solderen.Games.Vagrant.Field;

/// <summary>One validated authored presentation command. The raw command does not survive beyond its typed host filter.</summary>
/// <param name="Awaited">True when execution resumes only after the bound field command or host operation is complete.</param>
public readonly record struct EventCommand(string Type, JsonElement Args, bool Awaited)
{
    /// <summary>Cutscene movement/glide commands place actors on the current model floor after position settling.</summary>
    public bool PlaceActorOnFloor { get; init; }

    /// <summary>Typed field command (absent for commands the interpreter handles itself).</summary>
    public FlowCommand? Field { get; init; }

    /// <summary>Authored guide-frame pace for a Cinematic-owned camera target.</summary>
    public CameraGuidePace? Pace { get; init; }

    /// <summary>The skip section this command opens, if any.</summary>
    public int? SkipSection { get; init; }
}

/// <summary>
/// The cutscene VM: concurrent event flow threads over 1024 persistent EVT flags and 256 loop counters.
/// Each event flow is compiled once per name and runs as one slot of a shared flow runtime.
/// </summary>
public sealed class EventInterpreter : FlowStateSchema<EventInterpreter, EventCommand>, IFlowPresentationBindings<EventInterpreter, EventCommand>, IFlowPresentation<EventCommand>
{
    /// <summary>
    /// Also sizes the "flags" schema sequence registered in the constructor. Values written through
    /// SetFlag are kept to 0..255.
    /// </summary>
    public const int FlagCount = 1024;
    private readonly IFlowPresentation<EventCommand> _host;
    /// <summary>
    /// Compiled programs and flow ids keyed by the name given to Load. A cache hit ignores the
    /// events array passed in, so a name has to keep referring to the same flows.
    /// </summary>
    private readonly Dictionary<string, (FlowProgram<EventInterpreter, EventCommand>[] Programs, string[] Flows)> _programs = [];
    /// <summary>
    /// Null until Load and again after Unload; Start and Step throw while it is null.
    /// </summary>
    private FlowRuntime<EventInterpreter, EventCommand>? _runtime;
    /// <summary>
    /// Holds an "event_"-prefixed flow name set by event.chain. BeginRoom clears it unless the
    /// event continues, and TakeChainedEvent hands it out.
    /// </summary>
    private string? _pendingChain;
    /// <summary>
    /// The receipt is kept only when the transition command was awaited.
    /// </summary>
    private (RoomTransition Transition, PresentationReceipt? Receipt)? _pendingTransition;
    private string[] _flows = [];
    /// <summary>
    /// One entry per flow slot: the receipt sequence last presented in that slot and the skip
    /// section it opened, with -1 meaning none. Skip reads it to decide which slots to invalidate.
    /// </summary>
    private (long Sequence, int Skip)[] _sections = [];
    /// <summary>
    /// Slots whose thread.start named the presenting thread itself; Step restarts them after the
    /// tick.
    /// </summary>
    private readonly List<int> _restarts = [];
    /// <summary>
    /// Receipts paired with a predicate that Step polls once per tick; a satisfied entry moves to
    /// _completions.
    /// </summary>
    private readonly List<(PresentationReceipt Receipt, Func<bool> Done)> _waits = [];
    /// <summary>
    /// Receipts reported done, offered to the runtime on the next Step.
    /// </summary>
    private readonly List<PresentationReceipt> _completions = [];
    /// <summary>
    /// Awaited receipts that were forwarded to the host, each with a text label for Pending. Cancel
    /// forwards a cancellation to the host only for receipts found here.
    /// </summary>
    private readonly Dictionary<PresentationReceipt, string> _hostWaits = [];
    private readonly Dictionary<int, string> _musicSlots = [];
    private readonly Dictionary<int, DialogueBoxLayout> _dialogueBoxes = [];
    /// <summary>
    /// Ten values filled by text.integer and inserted into dialogue text by number tokens;
    /// ReadDialogueNumber wraps its slot modulo the array length.
    /// </summary>
    private readonly int[] _dialogueNumbers = new int[10];
    /// <summary>
    /// Readable and writable by flows as the "switch" schema integer; BeginScript resets it.
    /// </summary>
    private int _switch;
    private readonly int[] _loops = new int[256];
    /// <summary>
    /// The skip section being skipped while Skip runs, otherwise -1. Flows can read it as "skip".
    /// </summary>
    private int _skip;
    /// <summary>
    /// Camera-return gate state shared with AllowsCameraReturn; BeginScript clears both.
    /// </summary>
    private bool _returnSuppressed;
    private bool _skipReturn;
    /// <summary>
    /// The awaited text.choose receipt that CompleteDialogueChoice accepts.
    /// </summary>
    private PresentationReceipt? _dialogueChoice;
    /// <summary>
    /// Presses accumulate here by OR until ClearButtons removes them.
    /// </summary>
    private EventButtons _pressedButtons;
    /// <summary>
    /// A fixed seed makes the sequence of wipe patterns repeat from one interpreter instance to the
    /// next.
    /// </summary>
    private readonly Random _screenRandom = new(0x7012);
    public readonly int[] Flags = new int[FlagCount];

    /// <summary>
    /// BeginRoom resets it to 2; frame.step commands set it.
    /// </summary>
    public int FrameStep { get; set; } = 2;
    /// <summary>
    /// The timer mode saved while HoldTimer has paused it, or 0 when nothing is held.
    /// </summary>
    private int _heldTimer;
    /// <summary>
    /// _timer is 0 when stopped, 1 when counting up and 2 when counting down. Ticks run from 0 to
    /// 59 within a second.
    /// </summary>
    private int _timer, _timerTicks, _timerSeconds, _timerMinutes, _timerHours;
    /// <summary>
    /// An awaited results receipt, and whether flag 182 is cleared when it completes.
    /// </summary>
    private (PresentationReceipt Receipt, bool SetVictoryFlag)? _pendingResults;
    /// <summary>
    /// Shown only for a down-count. Ticks 0..59 are scaled by 5/3 onto 0..98, so 30 ticks shows 50.
    /// While any hours remain, the display stays pinned at 59:59:99.
    /// </summary>
    public (int Minutes, int Seconds, int Ticks)? CountdownDisplay =>
        _timer == 2 ? (_timerHours > 0 ? 59 : _timerMinutes, _timerHours > 0 ? 59 : _timerSeconds,
            _timerHours > 0 ? 99 : _timerTicks * 5 / 3) : null;
    /// <summary>
    /// Keeps only the low 8 bits: -2 stores 254 and 300 stores 44. The index is not range-checked
    /// beyond the array bounds.
    /// </summary>
    public void SetFlag(int index, int value) => Flags[index] = value & 255;

    /// <summary>
    /// Steps the running timer by two ticks. Up-count caps hours at 127; a down-count reaching zero
    /// stops the timer and reports the script's timer-complete result.
    /// </summary>
    public bool StepTimer()
    {
        // A stopped timer neither moves nor republishes flags 160..163.
        if (_timer == 0) return false;
        if (_timer == 1)
        {
            // Up-count carry: ticks 58 become 60, wrap to 0 and add a second, and so on upward.
            // Hours stop at 127, but minutes keep rolling over.
            if ((_timerTicks += 2) >= 60) { _timerTicks -= 60; if (++_timerSeconds >= 60) { _timerSeconds = 0; if (++_timerMinutes >= 60) { _timerMinutes = 0; _timerHours = Math.Min(127, _timerHours + 1); } } }
        }
        else if ((_timerTicks -= 2) < 0)
        {
            // Down-count borrow: ticks 0 become -2, then 58, and one second is taken.
            _timerTicks += 60;
            if (--_timerSeconds < 0)
            {
                _timerSeconds = 59;
                if (--_timerMinutes < 0)
                {
                    _timerMinutes = 59;
                    // Borrowing past zero hours clamps every field to zero instead of wrapping. A
                    // down-count set to 0:00:00 therefore ends on its first step.
                    if (--_timerHours < 0) _timerHours = _timerMinutes = _timerSeconds = _timerTicks = 0;
                }
            }
        }
        // Flags 160..163 mirror the running timer after every step. The ticks go through the same
        // 5/3 scale as CountdownDisplay.
        SetFlag(160, _timerTicks * 5 / 3); SetFlag(161, _timerSeconds); SetFlag(162, _timerMinutes); SetFlag(163, _timerHours);
        // Only a down-count ends itself. It returns true once, in the step where the timer
        // switches to stopped.
        if (_timer == 2 && _timerTicks == 0 && _timerSeconds == 0 && _timerMinutes == 0 && _timerHours == 0)
        { _timer = 0; return true; }
        return false;
    }
    /// <summary>
    /// Set by camera.gameplay and cleared by BeginScript.
    /// </summary>
    public bool GameplayCameraInEvent { get; private set; }

    /// <summary>
    /// Applies the shared gate to this interpreter's pending chain and its own two gate flags.
    /// </summary>
    private bool AllowsCameraReturn(CameraReturn handoff)
        => AllowsCameraReturn(handoff.Automatic, ChainPending, ref _returnSuppressed, ref _skipReturn);

    /// <summary>The camera-return gate over the given state; the Godot field's events pass it too.</summary>
    internal static bool AllowsCameraReturn(bool automatic, bool chainPending, ref bool returnSuppressed, ref bool skipReturn)
    {
        // An automatic return changes no state. It is allowed only if no earlier manual return or
        // gameplay camera has suppressed returns and no chained event is waiting.
        if (automatic)
            return !returnSuppressed && !chainPending;
        // After camera.gameplay is switched on, the first manual return is swallowed and clears
        // the flag. The next manual return goes through.
        if (skipReturn) { skipReturn = false; return false; }
        // A manual return that goes through blocks later automatic returns until BeginScript.
        returnSuppressed = true;
        return true;
    }

    public bool Loaded => _runtime is not null;
    public bool MainActive => Active(0);
    public bool ChainPending => _pendingChain is not null;
    public bool TransitionPending => _pendingTransition is not null;
    /// <summary>
    /// Gives "i" plus the instruction index of slot 0 while the main flow runs, "complete" once it
    /// has ended, and an empty string before Load.
    /// </summary>
    public string MainInstruction => Loaded ? MainActive ? 'i' + _runtime!.Instruction(0).ToString() : "complete" : "";
    public bool Skippable { get; private set; }
    public bool SkipRequested { get; private set; }
    public int Skips { get; private set; }
    /// <summary>
    /// Diagnostic text listing the polled waits by flow and command, the labels of the host waits,
    /// and how many completions are queued.
    /// </summary>
    public string Pending => $"waits [{string.Join(", ", _waits.ConvertAll(w => $"{_flows[w.Receipt.Slot]}.{w.Receipt.Command}"))}]"
        + $" host [{string.Join(", ", _hostWaits.Values)}] completions {_completions.Count}";

    public EventInterpreter(IFlowPresentation<EventCommand> host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        // Flags 1 and 284 start at 1. None of the ranges cleared by BeginRoom, BeginZone or
        // BeginScript (16..31, 32..63, 64..127) include them.
        Flags[1] = Flags[284] = 1;
        // Registers the whole flag array and each "flags/i" element as schema integers for flows.
        // These setters write the array directly with an int cast and do not go through SetFlag.
        IntegerSequence("flags", _ => FlagCount, (world, i) => world.Flags[i], (world, i, v) => world.Flags[i] = (int)v);
        for (int i = 0; i < FlagCount; i++) IntegerElement($"flags/{i}", "flags", i);
        // The 256 loop counters are exposed the same way, as "loops" and "loops/i".
        IntegerSequence("loops", _ => 256, (world, i) => world._loops[i], (world, i, v) => world._loops[i] = (int)v);
        for (int i = 0; i < 256; i++) IntegerElement($"loops/{i}", "loops", i);
        Integer("switch", world => world._switch, (world, v) => world._switch = (int)v);
        // Read-only, so a flow can test which skip section is being skipped but cannot change it.
        ReadOnlyInteger("skip", world => world._skip);
    }

    /// <summary>Room-scope EVT flags reset on entry; zone-owned flags survive map changes within that zone.</summary>
    public void BeginRoom(bool resume, bool continueEvent = false)
    { FrameStep = 2; if (!continueEvent) _pendingChain = null; _dialogueBoxes.Clear(); _dialogueChoice = null; _pendingResults = null; Flags[169] = 0; if (!resume) Array.Clear(Flags, 32, 32); }
    /// <summary>
    /// Flags 64..127 belong to the zone and survive a resume; flags 32..63 are the room-scope ones
    /// that BeginRoom clears.
    /// </summary>
    public void BeginZone(bool resume) { if (!resume) Array.Clear(Flags, 64, 64); }

    private void BeginScript()
    {
        // Flags 16..31 are local to one script, including flags 16 and 17, which text.choose uses.
        Array.Clear(Flags, 16, 16);
        Flags[168] = 0; _switch = 0;
        Array.Clear(_loops);
        // A _skip of -1 means no skip is in progress; the skip and camera gate state also start
        // closed for each script.
        _skip = -1; Skippable = SkipRequested = GameplayCameraInEvent = _returnSuppressed = _skipReturn = false;
    }

    /// <summary>
    /// Called once per command while a flow compiles. The returned delegate hands back the same
    /// prebuilt EventCommand every time, so JSON is read only once.
    /// </summary>
    public Func<EventInterpreter, EventCommand> BindPresentation(JsonElement command)
    {
        // The type and args properties are required; await is optional and defaults to false.
        var type = command.GetProperty("type").GetString()!;
        var args = command.GetProperty("args");
        var awaited = command.TryGetProperty("await", out var wait) && wait.GetBoolean();
        CameraGuidePace? pace = null;
        // The prefix picks the first binder to try: camera.* goes to BindCamera, actor.* and
        // actors.shown to BindActor, field.transition to BindRoomTransition, and anything else to
        // BindScreen.
        FlowCommand? field = type.StartsWith("camera.", StringComparison.Ordinal) ? BindCamera(type, args, out pace)
            : type.StartsWith("actor.", StringComparison.Ordinal) || type == "actors.shown" ? BindActor(type, args)
            : type == "field.transition" ? BindRoomTransition(args) : BindScreen(type, args);
        // When the first binder returns null, the audio, dialogue, state and world binders are
        // tried in that order and the first non-null result wins. actor.sound and actor.mix reach
        // BindAudio this way.
        field ??= BindAudio(type, args) ?? BindDialogue(type, args) ?? BindState(type, args) ?? BindWorld(type, args);
        // Every typed command gets the await flag and frame_rate, which defaults to 0.
        if (field is not null)
            field = field with { Awaited = awaited, FrameRate = args.TryGetProperty("frame_rate", out var frameRate) ? frameRate.GetDouble() : 0 };
        // The raw args are cloned only for commands with no typed field, and Present reads them
        // through Args.
        EventCommand bound = new(type, field is null ? args.Clone() : default, awaited)
        {
            Field = field,
            Pace = pace,
            PlaceActorOnFloor = field is ActorGlide or ActorWalkTo && args.TryGetProperty("ground", out var grounded) && grounded.GetBoolean(),
            SkipSection = args.TryGetProperty("skip", out var skip) ? skip.GetInt32() : null };
        return world => bound;
    }

    private static RoomTransition BindRoomTransition(JsonElement args)
    {
        var tile = args.GetProperty("tile");
        // Bits 1 and 4 of flags become the transition's two booleans. A value of 5 sets both; a
        // value of 2 sets neither.
        int flags = args.TryGetProperty("flags", out var value) ? value.GetInt32() : 0;
        // Zone, map, tile and facing are required; level defaults to 0.
        return new(args.GetProperty("zone").GetInt32(), args.GetProperty("map").GetInt32(), tile[0].GetInt32(), tile[1].GetInt32(),
            args.TryGetProperty("level", out var level) ? level.GetInt32() : 0, args.GetProperty("facing").GetSingle(),
            (flags & 1) != 0, (flags & 4) != 0);
    }

    /// <summary>
    /// Compiles (and caches by name) every event flow for the room, then loads them into a fresh runtime.
    /// Returns the id of the main flow, which is always the first one.
    /// </summary>
    public string Load(string name, System.Text.Json.Nodes.JsonArray events)
    {
        // On a cache hit no flow is parsed again, and the events argument is not read.
        if (!_programs.TryGetValue(name, out var cached))
        {
            // An empty array is rejected only when the name is first compiled.
            if (events.Count == 0) throw new ArgumentException(name + ": no main event flow.");
            var programs = new FlowProgram<EventInterpreter, EventCommand>[events.Count];
            var flows = new string[events.Count];
            // Each flow compiles separately. A failure is rethrown with that flow's id, or with
            // the room name if the id could not be read.
            for (int f = 0; f < events.Count; f++) try
            {
                var flow = events[f] ?? throw new ArgumentException("Missing flow.");
                flows[f] = (string?)flow["id"] ?? throw new ArgumentException("Missing flow id.");
                // Each flow is reserialized and parsed into a JsonDocument that is disposed at the
                // end of the iteration. This is why BindPresentation clones any args it keeps.
                using var document = System.Text.Json.JsonDocument.Parse(flow.ToJsonString());
                programs[f] = FlowProgram<EventInterpreter, EventCommand>.Compile(document.RootElement, this);
            }
            catch (Exception exception) when (exception is ArgumentException or System.Collections.Generic.KeyNotFoundException or FormatException or InvalidOperationException)
            {
                throw new ArgumentException((flows[f] ?? name) + ": " + exception.Message, exception);
            }
            cached = _programs[name] = (programs, flows);
        }
        // The previous runtime's threads and waits are dropped before script state is reset for
        // the new flows.
        Unload();
        BeginScript();
        _flows = cached.Flows;
        // One section entry per flow, each starting at (-1, -1).
        _sections = new (long, int)[_flows.Length];
        Array.Fill(_sections, (-1L, -1));
        _runtime = new(this, cached.Programs, this);
        // The first flow in the array is the main flow, slot 0.
        return _flows[0];
    }

    public void Start()
    {
        var runtime = _runtime ?? throw new InvalidOperationException("Load an event before starting it.");
        // Starts the main flow's start action and drains the runtime immediately, without waiting
        // for Step.
        runtime.StartAction("start_" + _flows[0]);
        runtime.Drain();
    }

    public string? TakeChainedEvent()
    {
        // A chain is held back while the main flow is still active or a transition is pending. The
        // stored name survives until then.
        if (MainActive || TransitionPending) return null;
        var flow = _pendingChain;
        _pendingChain = null;
        return flow;
    }

    public (RoomTransition Transition, PresentationReceipt? Receipt)? TakeRoomTransition()
    {
        var transition = _pendingTransition;
        _pendingTransition = null;
        // The receipt is returned only when the transition continues the event; otherwise the
        // caller gets null.
        return transition is { } value ? (value.Transition, value.Transition.ContinueEvent ? value.Receipt : null) : null;
    }

    public void Unload()
    {
        // Cancels every flow slot of the old runtime before dropping it.
        if (_runtime is { } runtime) for (int i = 0; i < _flows.Length; i++) runtime.Cancel(i);
        ResetRoomWaits();
        _restarts.Clear(); _pendingTransition = null; _dialogueChoice = null; _pendingResults = null;
        _runtime = null;
    }

    public void ResetRoomWaits() { _waits.Clear(); _completions.Clear(); }
    /// <summary>
    /// The predicate is polled once per Step. ButtonWait uses this polling to count down its ticks.
    /// </summary>
    public void WaitFor(PresentationReceipt receipt, Func<bool> done) => _waits.Add((receipt, done));
    public void Complete(PresentationReceipt receipt) => _completions.Add(receipt);

    public void Step()
    {
        var runtime = _runtime ?? throw new InvalidOperationException("Load an event before advancing it.");
        // A host value is monotonic: a receipt may have been reported before its flow reached the wait instruction,
        // so it is retained until the flow performs that exact receipt’s completion operation.
        foreach (var (receipt, done) in _waits.ToArray()) if (done()) { _waits.Remove((receipt, done)); Complete(receipt); }
        // Each completion is offered to the runtime. When the runtime accepts it, any host wait,
        // dialogue choice or results entry with the same receipt is dropped. Results entries
        // flagged for it also clear flag 182.
        foreach (var completed in _completions)
        {
            var receipt = completed;
            if (runtime.Complete(ref receipt)) { _hostWaits.Remove(receipt); if (_dialogueChoice is { } c && c == receipt) _dialogueChoice = null; if (_pendingResults is { } r && r.Receipt == receipt) { _pendingResults = null; if (r.SetVictoryFlag) SetFlag(182, 0); } }
        }
        // Every queued completion is offered once per Step and then removed from the list.
        _completions.Clear();
        // Completions are delivered before the tick advances, so a finished wait is seen during
        // this same Step.
        runtime.AdvanceTick();
        // A thread that restarted itself is cancelled and started only after the tick, and the
        // runtime is then drained.
        if (_restarts.Count != 0)
        {
            var restarts = _restarts.ToArray();
            _restarts.Clear();
            foreach (int slot in restarts) { runtime.Cancel(slot); runtime.Start(slot); }
            runtime.Drain();
        }
    }

    public void Skip()
    {
        // Ignored unless an event is loaded and a skip section is open; a skip request alone is
        // not enough.
        if (_runtime is not { } runtime || !Skippable) return;
        Skippable = SkipRequested = false;
        Skips++;
        // Collects the distinct skip sections of all still-active slots, in ascending order.
        var sections = new SortedSet<int>();
        for (int slot = 0; slot < _flows.Length; slot++)
            if (_sections[slot].Skip >= 0 && Active(slot)) sections.Add(_sections[slot].Skip);
        // Sections are skipped in ascending order. If slots 0 and 2 are in section 3 and slot 1 is
        // in section 1, section 1 is skipped first. The finally block restores _skip to -1 even if
        // a drain throws.
        foreach (int skip in sections)
        {
            _skip = skip;
            try
            {
                for (int slot = 0; slot < _flows.Length; slot++)
                    if (_sections[slot].Skip == skip && Active(slot)) runtime.Invalidate(slot);
                runtime.Drain();
            }
            finally { _skip = -1; }
        }
    }

    /// <summary>
    /// The unsigned cast also rejects -1. A thread.join naming a missing flow therefore sees the
    /// slot as inactive and completes on the next Step.
    /// </summary>
    private bool Active(int slot) => _runtime is not null && (uint)slot < _flows.Length && _runtime.Status(slot) is
        not (FlowStatus.Complete or FlowStatus.Cancelled or FlowStatus.Faulted or FlowStatus.BudgetExceeded);

    void IFlowPresentation<EventCommand>.Present(in PresentationReceipt receipt, in EventCommand command)
    {
        // A new receipt sequence in this slot resets the slot's section. Commands within the same
        // sequence keep the section already opened.
        ref var section = ref _sections[receipt.Slot];
        if (section.Sequence != receipt.Sequence) section = (receipt.Sequence, -1);
        if (command.SkipSection is { } skip) section.Skip = skip;
        var runtime = _runtime;
        switch (command.Type)
        {
            case "thread.start":
            {
                int slot = ThreadSlot(command, true);
                StartThread(runtime!, slot, receipt.Slot, _restarts);
                return;
            }
            case "thread.join":
            {
                int slot = ThreadSlot(command, false);
                // Polled each Step until the joined slot stops being active.
                WaitFor(receipt, () => !Active(slot));
                return;
            }
            case "thread.stop": { int slot = ThreadSlot(command, true); StopThread(runtime!, slot, _restarts); return; }
            case "skip.section":
            {
                // Closing a section also withdraws any pending skip request.
                if (!(Skippable = command.Args.GetProperty("open").GetBoolean())) SkipRequested = false;
                return;
            }
            case "skip.request":
                SkipRequested = true;
                return;
            case "event.chain":
                _pendingChain = "event_" + command.Args.GetProperty("event").GetString();
                return;
            case "field.transition":
                // An awaited transition keeps its receipt so the field can complete it after the
                // room change.
                var transition = (RoomTransition)command.Field!;
                _pendingTransition = (transition, receipt.Awaited ? receipt : null);
                return;
            // An event.section command only updates the section bookkeeping above.
            case "event.section":
                return;
        }
        // Switching the gameplay camera on arms both return-gate flags; switching it off leaves
        // them as they are.
        if (command.Field is CameraGameplay gameplay)
        {
            GameplayCameraInEvent = gameplay.Enabled;
            if (GameplayCameraInEvent) _returnSuppressed = _skipReturn = true;
            return;
        }
        // A camera return the gate refuses is dropped here and never reaches the host.
        if (command.Field is CameraReturn handoff && !AllowsCameraReturn(handoff)) return;
        // User-owned dialogue geometry is consumed here; ordinary screen and tile commands continue to the renderer.
        switch (command.Field)
        {
            // Box geometry is stored locally and never forwarded.
            case DefineDialogueBox box:
                _dialogueBoxes[box.Box] = box.Layout;
                return;
            // The duration updates a box only if the box was defined. Either way the command then
            // continues on to the host.
            case DialogueDuration duration when _dialogueBoxes.TryGetValue(duration.Box, out var layout):
                _dialogueBoxes[duration.Box] = layout with { OpenFrames = duration.Frames };
                break;
            case DialogueNumber number:
                ReadDialogueNumber(number);
                return;
            // Earlier presses are cleared first. The wait completes when a button in the mask is
            // pressed or after Ticks polls: with Ticks 3 it completes on the third Step. With
            // Ticks 0 only a press ends it.
            case ButtonWait wait:
            {
                ClearButtons();
                int remaining = wait.Ticks;
                WaitFor(receipt, () => IsButtonPressed(wait.Mask) || remaining > 0 && --remaining <= 0);
                return;
            }
            // The choice is recorded so CompleteDialogueChoice can match it, and the command then
            // continues to the host.
            case DialogueChoose when receipt.Awaited:
                _dialogueChoice = receipt;
                break;
            // State commands take effect at once. An awaited one completes immediately, so its
            // flow resumes on the next Step.
            case FlagSet set:
                SetFlag(set.Flag, set.Value);
                if (receipt.Awaited) Complete(receipt);
                return;
            case FlagCombine combine:
                CombineFlag(combine);
                if (receipt.Awaited) Complete(receipt);
                return;
            case TimerSet timerSet:
                SetTimer(timerSet);
                if (receipt.Awaited) Complete(receipt);
                return;
            case TimerHold hold:
                HoldTimer(hold.Held);
                if (receipt.Awaited) Complete(receipt);
                return;
            case FrameStepSet step:
                FrameStep = step.Blanks;
                if (receipt.Awaited) Complete(receipt);
                return;
            // While flag 172 is 0 a redraw does nothing; otherwise it goes to the host.
            case ActorRedraw when Flags[172] == 0:
                if (receipt.Awaited) Complete(receipt);
                return;
        }
        EventCommand hostCommand = command;
        if (command.Field is MusicSlotCommand musicSlot)
        {
            // Load, and Release of an empty slot, resolve to null, so nothing is forwarded,
            // awaited or not.
            if (ResolveMusicSlot(musicSlot) is not { } audio) return;
            hostCommand = command with { Field = audio with { Awaited = musicSlot.Awaited, FrameRate = musicSlot.FrameRate } };
        }
        else if (command.Field is ActorPath path) hostCommand = command with { Field = path with { Snap = SkipRequested } };
        else if (command.Field is ShowDialogueText dialogue) hostCommand = command with { Field = ResolveDialogue(dialogue) };
        else if (command.Field is DialogueChoose choice) hostCommand = command with { Field = choice with { InitialIndex = Flags[17] - 1 } };
        else if (command.Field is ResultsMenuRequest results)
        {
            // When a results request has nothing to show, an awaited one completes at once. A
            // non-awaited one clears flag 182 unless the op is 13 or 15.
            var result = ResolveResults(results, receipt);
            if (result is { ShowResults: false, RecordTimeTrial: false })
            {
                if (receipt.Awaited) Complete(receipt);
                else if (results.Op is not 13 and not 15) SetFlag(182, 0);
                return;
            }
            hostCommand = command with { Field = result };
        }
        else if (command.Field is PictureSet { Blend: ScreenPictureBlend.Wipe } picture) hostCommand = command with { Field = DrawWipe(picture) };
        // The label recorded here appears in Pending and lets Cancel reach the host.
        if (receipt.Awaited) _hostWaits[receipt] = $"{command.Type}({hostCommand.Field?.GetType().Name ?? "none"})";
        _host.Present(receipt, hostCommand);
    }
    /// <summary>
    /// Starts the thread in slot: the presenting thread itself is only suspended and restarted
    /// after the tick; any other is cancelled and started at once. The Godot field starts its
    /// threads by this rule too.
    /// </summary>
    internal static void StartThread<TWorld, TPresentation>(FlowRuntime<TWorld, TPresentation> runtime, int slot, int presenting,
        List<int> restarts) where TWorld : class where TPresentation : struct
    {
        if (slot == presenting) { runtime.Suspend(slot); restarts.Add(slot); }
        else { runtime.Cancel(slot); runtime.Start(slot); }
    }

    /// <summary>Stops the thread in slot, dropping a pending self-restart too.</summary>
    internal static void StopThread<TWorld, TPresentation>(FlowRuntime<TWorld, TPresentation> runtime, int slot, List<int> restarts)
        where TWorld : class where TPresentation : struct
    {
        // List.Remove drops only the first queued restart for the slot.
        restarts.Remove(slot);
        runtime.Cancel(slot);
    }

    /// <summary>Resolves the thread slot of the event flow named by the command's event argument.</summary>
    private int ThreadSlot(in EventCommand command, bool required)
    {
        // The event argument must be present and must match a flow id exactly.
        string flow = command.Args.GetProperty("event").GetString()!;
        int slot = Array.IndexOf(_flows, flow);
        // thread.join passes required as false and receives -1 for a missing flow.
        if (required && slot < 0) throw new InvalidOperationException($"{command.Type} refers to missing event thread {flow}.");
        return slot;
    }

    void IFlowPresentation<EventCommand>.Cancel(in PresentationReceipt receipt)
    {
        // Clears every local record of the receipt. The host hears of the cancellation only if the
        // receipt had been forwarded as awaited.
        var id = receipt;
        if (_pendingTransition is { Receipt: { } wait } && wait == id) _pendingTransition = null;
        if (_dialogueChoice is { } choice && choice == id) _dialogueChoice = null;
        if (_pendingResults is { } result && result.Receipt == id) _pendingResults = null;
        _waits.RemoveAll(wait => wait.Receipt == id);
        _completions.Remove(id);
        if (_hostWaits.Remove(id)) _host.Cancel(receipt);
    }

    public void PressButtons(EventButtons pressed) => _pressedButtons |= pressed;
    public void ClearButtons(EventButtons mask = EventButtons.All) => _pressedButtons &= ~mask;
    /// <summary>
    /// True when any bit of the mask has been pressed since it was last cleared.
    /// </summary>
    public bool IsButtonPressed(EventButtons mask) => (_pressedButtons & mask) != 0;

    /// <summary>
    /// An undefined box reports 0.
    /// </summary>
    public int DialogueBoxY(int box) => _dialogueBoxes.TryGetValue(box, out var layout) ? layout.Y : 0;

    public void PositionDialogueBox(int box, int x, int y)
    {
        // Positioning an undefined box is ignored.
        if (_dialogueBoxes.TryGetValue(box, out var layout)) _dialogueBoxes[box] = layout with { X = x, Y = y };
    }

    public void CompleteDialogueChoice(PresentationReceipt receipt, int? index)
    {
        // Only the recorded awaited choice is accepted; any other receipt is ignored.
        if (_dialogueChoice is not { } choice || choice != receipt) return;
        _dialogueChoice = null;
        // The chosen index is stored plus one, so index 0 sets flag 16 to 1. A null index leaves
        // flag 16 unchanged.
        if (index is { } value) SetFlag(16, value + 1);
        Complete(receipt);
    }

    private static FlowCommand? BindActor(string type, JsonElement args)
    {
        static Vector3 V(JsonElement v) => new(v[0].GetSingle(), v[1].GetSingle(), v[2].GetSingle());
        static Vector3? Point(JsonElement a, string key) => a.TryGetProperty(key, out var v) ? V(v) : null;
        static float? Single(JsonElement a, string key) => a.TryGetProperty(key, out var v) ? v.GetSingle() : null;
        static float Frames(JsonElement a, string key) => Single(a, key) ?? 0;
        // A non-integral JSON number is truncated, so 2.7 gives 2.
        static int Int(JsonElement a, string key, int fallback = 0) => a.TryGetProperty(key, out var v) ? v.TryGetInt32(out int i) ? i : (int)v.GetDouble() : fallback;
        static bool? Bool(JsonElement a, string key) => a.TryGetProperty(key, out var v) ? v.GetBoolean() : null;
        static bool Flag(JsonElement a, string key) => Bool(a, key) ?? false;
        static string Name(JsonElement a, string key) => a.TryGetProperty(key, out var v) ? v.GetString() ?? "" : "";
        static string? Reference(JsonElement a, string key) => a.TryGetProperty(key, out var v) ? v.GetString() : null;
        if (type == "actors.shown") return new ActorsShown(Flag(args, "shown"));
        // A missing actor name becomes an empty string.
        string actor = Name(args, "actor");
        switch (type)
        {
            case "actor.turn":
                return new ActorTurn(actor, Frames(args, "heading"), Int(args, "direction"), Single(args, "frames"), Frames(args, "frames_per_turn"));
            case "actor.glide":
                return new ActorGlide(actor, V(args.GetProperty("destination")).ToGodot(), Flag(args, "relative"), Frames(args, "frames_per_unit"));
            case "actor.walk":
                return new ActorWalkTo(actor, V(args.GetProperty("destination")).ToGodot(), Flag(args, "relative"), Single(args, "heading"), Frames(args, "frames_per_unit"), Frames(args, "frames_per_turn"));
            case "actor.play": case "actor.queue":
                return new ActorClip(actor, Name(args, "clip"), type == "actor.queue", Bool(args, "loop"), Frames(args, "blend_seconds"), Frames(args, "start_seconds"));
            case "actor.shape":
                return new ActorReshape(actor, Point(args, "angles")?.ToGodot(), Flag(args, "relative"), Frames(args, "frames_per_turn"), Point(args, "scale")?.ToGodot(), Frames(args, "frames"));
            case "actor.sway": return new ActorSway(actor, Int(args, "period"));
            case "actor.rim":
            {
                var tint = Point(args, "tint");
                // The tint takes an alpha of 1.
                return new ActorRimCommand(actor, (Point(args, "offset") ?? Vector3.Zero).ToGodot(), Frames(args, "push"), tint is { } t ? new Vector4(t, 1).ToGodotColor() : null);
            }
            case "actor.wait": return new ActorWait(actor, (ActorActivity)(byte)Int(args, "activity"));
            case "actor.spawn":
            {
                var tile = args.GetProperty("tile");
                return new ActorSpawn(actor, Int(args, "character"), tile[0].GetInt32(), tile[1].GetInt32(), Flag(args, "virtual"));
            }
            case "actor.delete": return new ActorDelete(actor);
            // The weapon defaults to 2 when omitted.
            case "actor.flags": return new ActorFlags(actor, Int(args, "flags"), Int(args, "weapon", 2));
            // A speed that is zero or missing becomes 4096.
            case "actor.look": return new ActorLook(actor, Reference(args, "target"), Point(args, "point"), Int(args, "speed") == 0 ? 4096 : Int(args, "speed"));
            case "actor.attach": return new ActorAttach(actor, Name(args, "target"), Int(args, "bone"));
            case "actor.tint": return new ActorTint(actor, V(args.GetProperty("color")));
            case "actor.trail": return new ActorTrail(actor, Int(args, "part"), Flag(args, "on"));
            case "actor.materialise": return new ActorMaterialise(actor, Int(args, "state"));
            case "actor.face_actor": return new ActorFaceActor(actor, Name(args, "target"), Frames(args, "speed"));
            case "actor.face_tile": { var tile = args.GetProperty("tile"); return new ActorFaceTile(actor, tile[0].GetInt32(), tile[1].GetInt32(), Frames(args, "speed")); }
            case "actor.path": { var position = args.GetProperty("position"); return new ActorPath(actor, position[0].GetInt32(), position[1].GetInt32(), false); }
            case "actor.tile_flags": return new ActorTileFlags(actor, Int(args, "flag"));
            case "actor.measure": return new ActorMeasure(actor, Name(args, "target"), Int(args, "unit"), Int(args, "flag"), Flag(args, "bearing"));
            case "actor.collapse": return new ActorCollapse(actor, Flag(args, "animate"));
            case "actor.weapon_model": return new ActorWeaponModel(actor, Flag(args, "own"), Name(args, "asset"));
            case "actor.weapon": return new ActorWeaponMode(actor, Int(args, "mode"));
            case "actor.redraw": return new ActorRedraw(Flag(args, "drawn"), Int(args, "set"));
            case "actor.restore": return new ActorRestore(actor);
            case "actor.defeated": return new ActorDefeated(actor, Flag(args, "defeated"));
            // Unknown actor types return null, so BindPresentation goes on to the later binders.
            default: return null;
        }
    }

    private enum MusicSlotOperation { Load, Play, Crossfade, Release, Stop }

    /// <summary>
    /// Never reaches the host in this form; Present resolves it against the slot table first.
    /// </summary>
    private sealed record MusicSlotCommand(int Slot, MusicSlotOperation Operation, string Asset = "", int Volume = 0, int Frames = 0) : FlowCommand;

    public void SetMusicSlot(int slot, string asset) => _musicSlots[slot] = asset;

    private static FlowCommand? BindAudio(string type, JsonElement args)
    {
        static int? Int(JsonElement a, string key) => a.TryGetProperty(key, out var v) ? v.TryGetInt32(out int i) ? i : (int)v.GetDouble() : null;
        static int Int0(JsonElement a, string key, int fallback = 0) => Int(a, key) ?? fallback;
        static bool FlagSet(JsonElement a, string key) => a.TryGetProperty(key, out var v) && v.GetBoolean();
        static string Name(JsonElement a, string key) => a.TryGetProperty(key, out var v) ? v.GetString() ?? "" : "";
        return type switch
        {
            "music.load" => new MusicSlotCommand(Int0(args, "slot"), MusicSlotOperation.Load, Asset: Name(args, "music")),
            "music.play" => new MusicSlotCommand(Int0(args, "slot"), MusicSlotOperation.Play, Volume: Int0(args, "volume")),
            "music.crossfade" => new MusicSlotCommand(Int0(args, "slot"), MusicSlotOperation.Crossfade, Volume: Int0(args, "volume"), Frames: Int0(args, "fade_in")),
            "music.release" => new MusicSlotCommand(Int0(args, "slot"), MusicSlotOperation.Release),
            "music.stop" => new MusicSlotCommand(Int0(args, "slot"), MusicSlotOperation.Stop),
            "music.volume" => new MusicVolume(Int0(args, "volume"), Int0(args, "frames")),
            "music.halt" => new MusicHalt(),
            "music.snapshot" => new MusicSnapshot(),
            "music.bar" => new MusicBarWait(Int0(args, "bar")),
            "sound.play" => new SoundPlay(Name(args, "sound"), Int0(args, "volume"), Int0(args, "group", -1)),
            "sound.stop" => new SoundStop(FlagSet(args, "all"), Int(args, "group"), FlagSet(args, "release"), Int(args, "id"), Name(args, "sound")),
            "sound.volume" => new SoundSlide(false, Int(args, "group"), Name(args, "sound"), Int0(args, "volume"), Int0(args, "frames")),
            "sound.pan" => new SoundSlide(true, Int(args, "group"), Name(args, "sound"), Int0(args, "pan"), Int0(args, "frames")),
            "sound.reverb" => new SoundReverb(Int0(args, "value")),
            "sound.ambient" => new SoundAmbient(FlagSet(args, "held")),
            "actor.sound" => new ActorSound(Name(args, "actor"), [.. args.GetProperty("sounds").EnumerateArray().Select(sound => sound.GetInt32())]),
            "actor.mix" => new ActorMix(Name(args, "actor"), Int0(args, "mode"), Int0(args, "pan"), Int0(args, "volume"), Int0(args, "frames")),
            _ => null,
        };
    }

    /// <summary>
    /// Music slot operations are resolved against _musicSlots here, when Present runs, not when the
    /// command is bound.
    /// </summary>
    private EventAudioCommand? ResolveMusicSlot(MusicSlotCommand command)
    {
        switch (command.Operation)
        {
            // Load only records the asset and forwards nothing.
            case MusicSlotOperation.Load:
                SetMusicSlot(command.Slot, command.Asset);
                return null;
            case MusicSlotOperation.Release:
                // Release stops the stored asset with false as the second argument. An empty slot
                // forwards nothing.
                return _musicSlots.Remove(command.Slot, out var old) ? new MusicStop(old, false) : null;
        }
        var asset = _musicSlots.GetValueOrDefault(command.Slot);
        // Stop is forwarded even when the slot holds no asset, in which case the asset is null.
        if (command.Operation == MusicSlotOperation.Stop) return new MusicStop(asset, true);
        if (asset is null) return null;
        // A crossfade's volume is raised to at least 1, so a volume of 0 becomes 1.
        return command.Operation == MusicSlotOperation.Crossfade ? new MusicStart(asset, Math.Max(command.Volume, 1), command.Frames)
            : new MusicStart(asset, command.Volume);
    }

    private static FlowCommand? BindCamera(string type, JsonElement args, out CameraGuidePace? pace)
    {
        static float V(JsonElement a, string key, float fallback = 0) => a.TryGetProperty(key, out var v) ? v.GetSingle() : fallback;
        static int Coord(JsonElement v) => v.TryGetInt32(out int i) ? i : (int)v.GetDouble();
        static int I(JsonElement a, string key, int fallback = 0) => a.TryGetProperty(key, out var v) ? Coord(v) : fallback;
        static Vector3 Point(JsonElement v) => new(v[0].GetSingle(), v[1].GetSingle(), v[2].GetSingle());
        static bool Flag(JsonElement a, string key) => a.TryGetProperty(key, out var v) && v.GetBoolean();
        static string Name(JsonElement a, string key) => a.TryGetProperty(key, out var v) ? v.GetString() ?? "" : "";
        // Any part other than "eye" means the target.
        var part = Name(args, "part") == "eye" ? CameraPart.Eye : CameraPart.Target;
        FlowCommand? bound = type switch
        {
            "camera.stage" => new CameraStage(part, Point(args.GetProperty("position")).ToGodot()),
            "camera.snap" => new CameraSnap(part),
            "camera.guide" => new CameraGuide(part, Name(args, "path") switch { "radius" => CameraPathKind.Radius,
                "orbit" => CameraPathKind.Orbit, "turn" => CameraPathKind.Turn, "follow" => CameraPathKind.Follow, "actor" => CameraPathKind.Actor, _ => CameraPathKind.Line },
                I(args, "ease"), V(args, "frames", 1))
            {
                HeadingEase = I(args, "heading_ease"), DistanceEase = I(args, "distance_ease"), HeightEase = I(args, "height_ease"),
                Direction = I(args, "direction"), Turn = V(args, "turn"), DistanceScale = V(args, "distance_scale", 1), EndHeight = V(args, "end_height"),
                Actor = Name(args, "actor"),
                Bone = args.TryGetProperty("bone", out var bone) ? Coord(bone) : null,
                Offset = (args.TryGetProperty("offset", out var offset) ? Point(offset) : Vector3.Zero).ToGodot()
            },
            "camera.wait" => new CameraStillWait(I(args, "mask")),
            "camera.roll" => new CameraRollTo(V(args, "angle"), I(args, "direction"), I(args, "ease"), V(args, "frames")),
            "camera.projection" => new CameraProjectionTo(V(args, "value"), I(args, "ease"), V(args, "frames")),
            "camera.shake" => new CameraShake(I(args, "cycles"), V(args, "amplitude"), Point(args.GetProperty("eye_axes")).ToGodot(), Point(args.GetProperty("target_axes")).ToGodot(), (CameraShakeEnvelope)(byte)(I(args, "envelope") & 3), V(args, "frames")),
            "camera.anchor" => new CameraAnchorTo(Name(args, "actor")),
            "camera.momentum" => new CameraMomentumOf(Flag(args, "eye"), Flag(args, "target")),
            "camera.stop" => new CameraStop(),
            "camera.curve" => new CameraCurveSet(I(args, "slot"), (CameraEaseShape)(byte)(I(args, "shape") & 3), I(args, "power")),
            "camera.stage_bone" => new CameraStageBone(Name(args, "channel") == "eye" ? CameraPart.Eye : CameraPart.Target, Name(args, "actor"), I(args, "bone"), Point(args.GetProperty("offset")), Flag(args, "local")),
            "camera.lens" => Name(args, "property") == "near" ? new CameraLens(true, I(args, "value", 64) is var near && near != 0 ? near : 64) : new CameraLens(false, I(args, "value", 32) is var far && far != 0 ? far * 128 : 4096),
            "camera.pitch" => new CameraPitch(V(args, "pitch")),
            "camera.gameplay" => new CameraGameplay(Flag(args, "on")),
            "camera.return" => new CameraReturn(Flag(args, "automatic"), Flag(args, "immediate"), I(args, "yaw", -1), I(args, "distance")),
            _ => null,
        };
        pace = null;
        // A pace exists only for guide commands that carry "pace", and such commands must also
        // supply pace_frames. Only the string "both" sets the shared flag.
        if (bound is CameraGuide && args.TryGetProperty("pace", out var paced))
        {
            var frames = args.GetProperty("pace_frames");
            pace = new CameraGuidePace(part,
                frames.TryGetProperty("eye", out var eye) ? Coord(eye) : null,
                frames.TryGetProperty("target", out var target) ? Coord(target) : null,
                paced.GetString() == "both", I(args, "frames"));
        }
        return bound;
    }

    /// <summary>Builds a wipe picture's 240 row offsets from a randomly wandering sine phase.</summary>
    private PictureSet DrawWipe(PictureSet picture)
    {
        // One offset for each of 240 rows.
        var rows = new int[240];
        int value = _screenRandom.Next(512), target = _screenRandom.Next(1024);
        for (int row = 0; row < rows.Length; row++)
        {
            // The value is a phase out of 4096 per full turn, with a peak amplitude of 512 around
            // 320. A value of 0 gives 320, and 1024 gives 320 + 512 = 832.
            rows[row] = (int)(Math.Sin(value * Math.Tau / 4096) * 4096) / 8 + 320;
            // Each step moves the value by -64 to 191.
            int delta = _screenRandom.Next(256) - 64;
            int nextTarget = _screenRandom.Next(1024);
            // The value moves toward the target from whichever side it is on. A new target is
            // drawn whenever the stepped value is at or above the current one.
            if (target < value) { if ((value -= delta) >= target) target = nextTarget; }
            else { if ((value += delta) >= target) target = nextTarget; }
            // A negative value restarts at 128 with a fresh target.
            if (value < 0) { (value, target) = (128, _screenRandom.Next(1024)); }
        }
        return picture with { Rows = rows };
    }

    private DialogueOpen ResolveDialogue(ShowDialogueText command)
    {
        // An undefined box uses a default layout.
        var layout = _dialogueBoxes.GetValueOrDefault(command.Box, new(16, 136, 288, 56, 0, null, null));
        // A non-awaited show with no text and no controls opens the box with no message and one
        // row.
        if (!command.Awaited && command.Text.Length == 0 && command.Controls.Length == 0)
            return new(command.Box, layout, null, false, 1, command.FitWidth, command.FitHeight) { FrameRate = command.FrameRate };
        var centre = false;
        // A box counts as fitted when the low four bits of its flags equal 4: 0x14 is fitted, 0x05
        // is not.
        var fitted = (layout.Flags & 0xf) == 4;
        var text = command.Text;
        var shift = 0;
        var tokens = new List<DialogueToken>();
        var textMarks = new List<int> { 0 };
        foreach (var control in command.Controls)
        {
            // The shift carries the lengths of numbers already inserted. Inserting "123" at offset
            // 5 moves a token authored at 10 to 13.
            int offset = control.Token.Offset + shift;
            switch (control.Mark)
            {
                case DialogueMark.Number:
                    int number = _dialogueNumbers[control.Slot];
                    string replacement = control.Hex ? number.ToString("X") : number.ToString();
                    text = text.Insert(Math.Min(offset, text.Length), replacement);
                    shift += replacement.Length;
                    break;
                case DialogueMark.Centre: centre = true; break;
                case DialogueMark.String:
                    // String slots are allowed only in fitted boxes.
                    if (!fitted) throw new ArgumentException("A dialogue balloon has an unbound string slot.");
                    break;
                case DialogueMark.Control:
                    // Fitted boxes drop control tokens, and with them any page splits.
                    if (!fitted)
                    {
                        // Page tokens split the message into segments.
                        if (control.Token.Kind is DialogueTokenKind.Page) textMarks.Add(offset);
                        tokens.Add(control.Token with { Offset = offset });
                    }
                    break;
            }
        }
        // Rows is the largest line count of any page, ignoring trailing newlines. Pages "a\nb" and
        // "c" give 2.
        textMarks.Add(text.Length);
        int rows = 1;
        for (int line = 0; line + 1 < textMarks.Count; line++)
        {
            int start = Math.Min(textMarks[line], text.Length), end = Math.Clamp(textMarks[line + 1], start, text.Length);
            rows = Math.Max(rows, text[start..end].TrimEnd('\n').Split('\n').Length);
        }
        return new(command.Box, layout, new(text, tokens.ToArray(), 0, 68, 4), centre, rows, command.FitWidth, command.FitHeight)
        { Awaited = command.Awaited, FrameRate = command.FrameRate };
    }

    private void ReadDialogueNumber(DialogueNumber number)
    {
        // Reads the flag and the one after it. Mode 1 is a signed byte, so 200 gives -56. Mode 2
        // is 16-bit with the second flag high, so 0x34 and 0x12 give 4660. Mode 3 is the signed
        // form, so 0xFE and 0xFF give -2.
        int low = Flags[number.Flag], high = Flags[number.Flag + 1];
        _dialogueNumbers[number.Slot % _dialogueNumbers.Length] = number.Mode switch
        {
            1 => (sbyte)low,
            2 => low | high << 8,
            3 => (short)(low | high << 8),
            _ => low,
        };
    }

    private static FlowCommand? BindDialogue(string type, JsonElement args)
    {
        // Missing keys read as 0; GetInt32 throws on non-integral values.
        static int Int(JsonElement a, string key) => a.TryGetProperty(key, out var v) ? v.GetInt32() : 0;
        return type switch
        {
            "text.box" => new DefineDialogueBox(Int(args, "box"), new(Int(args, "x"), Int(args, "y"), Int(args, "width"), Int(args, "height"), Int(args, "flags"),
                args.TryGetProperty("anchor", out var anchor) ? anchor.GetString() : null,
                args.TryGetProperty("open_frames", out var open) ? open.GetInt32() : null)),
            "text.show" => BindDialogueText(Int(args, "box"), args.GetProperty("message")),
            "text.close" => new DialogueClose(Int(args, "box")),
            "text.duration" => new DialogueDuration(Int(args, "box"), Int(args, "frames")),
            "text.integer" => new DialogueNumber(Int(args, "slot"), Int(args, "flag"), Int(args, "mode")),
            "text.choose" => new DialogueChoose(Int(args, "mask"), 0),
            "wait.button" => new ButtonWait((EventButtons)(byte)Int(args, "mask"), Int(args, "ticks")),
            "event.skipped" => new DialogueSkipped(args.GetProperty("stop_music").GetBoolean()),
            _ => null,
        };
    }

    private static ShowDialogueText BindDialogueText(int box, JsonElement message)
    {
        var text = message.GetProperty("text").GetString()!;
        var controls = new List<AuthoredControl>();
        if (message.TryGetProperty("tokens", out var tokens)) foreach (var token in tokens.EnumerateArray())
        {
            static int Int(JsonElement element, string key) => element.TryGetProperty(key, out var value) ? value.GetInt32() : 0;
            int offset = Int(token, "offset");
            switch (token.GetProperty("type").GetString())
            {
                // A number token must carry hex.
                case "number": controls.Add(new(DialogueMark.Number, new DialogueToken(DialogueTokenKind.Text, offset), Int(token, "slot"), token.GetProperty("hex").GetBoolean())); break;
                case "centre": controls.Add(new(DialogueMark.Centre, new DialogueToken(DialogueTokenKind.Text, offset))); break;
                case "string": controls.Add(new(DialogueMark.String, new DialogueToken(DialogueTokenKind.Text, offset))); break;
                // Any other token type is loaded as a control token by DialogueToken.Load.
                default: controls.Add(new(DialogueMark.Control, DialogueToken.Load(token))); break;
            }
        }
        var lines = text.Split('\n');
        int widest = 1;
        foreach (string line in lines) widest = Math.Max(widest, line.Length);
        // The fit width is 12 per character of the widest line plus 10, capped at 304. The height
        // is 13 per line plus 4. "ab\ncdef" gives 58 by 30; empty text gives 22 by 17.
        return new(box, text, [.. controls], Math.Min(304, widest * 12 + 10), lines.Length * 13 + 4);
    }

    private enum DialogueMark { Control, Number, Centre, String }
    private readonly record struct AuthoredControl(DialogueMark Mark, DialogueToken Token, int Slot = 0, bool Hex = false);

    /// <summary>
    /// Each of these private records is consumed or rewritten inside Present and never reaches the
    /// host in this form.
    /// </summary>
    private sealed record DefineDialogueBox(int Box, DialogueBoxLayout Layout) : FlowCommand;
    private sealed record ShowDialogueText(int Box, string Text, AuthoredControl[] Controls, int FitWidth, int FitHeight) : FlowCommand;
    private sealed record DialogueNumber(int Slot, int Flag, int Mode) : FlowCommand;
    private sealed record ButtonWait(EventButtons Mask, int Ticks) : FlowCommand;

    private sealed record FlagSet(int Flag, int Value) : FlowCommand;
    private sealed record FlagCombine(int Flag, int Other, int Operation) : FlowCommand;
    private sealed record TimerSet(bool Running, bool CountUp, int Hours, int Minutes, int Seconds) : FlowCommand;
    private sealed record TimerHold(bool Held) : FlowCommand;
    private sealed record FrameStepSet(int Blanks) : FlowCommand;
    private sealed record ResultsMenuRequest(int Op) : FlowCommand;

    /// <summary>
    /// Writes go through SetFlag, so results are masked.
    /// </summary>
    private void CombineFlag(FlagCombine combine) => CombineFlag(Flags, SetFlag, combine.Flag, combine.Other, combine.Operation);

    /// <summary>The flag arithmetic of a combine over the given flags; the Godot field's events combine by it too.</summary>
    internal static void CombineFlag(int[] flags, Action<int, int> setFlag, int flag, int other, int operation)
    {
        // Every result is masked through setFlag, so 3 - 5 stores 254.
        int value = flags[flag], operand = flags[other];
        switch (operation)
        {
            // Opening on the case list: 0..2 are add, subtract and multiply.
            case 0: setFlag(flag, value + operand); break;
            case 1: setFlag(flag, value - operand); break;
            case 2: setFlag(flag, value * operand); break;
            // Division and remainder by zero leave the flag unchanged.
            case 3: if (operand != 0) setFlag(flag, value / operand); break;
            case 4: if (operand != 0) setFlag(flag, value % operand); break;
            case 5: setFlag(flag, value & operand); break;
            case 6: setFlag(flag, value | operand); break;
            // Op 7 copies the other flag and op 8 stores the absolute difference.
            case 7: setFlag(flag, operand); break;
            case 8: setFlag(flag, Math.Abs(value - operand)); break;
            // Op 9 swaps the two flags. Unknown ops change nothing.
            case 9: setFlag(flag, operand); setFlag(other, value); break;
        }
    }

    private void SetTimer(TimerSet set)
    {
        // Running and count_up choose mode 1 or 2; not running stops the timer.
        _timer = set.Running ? set.CountUp ? 1 : 2 : 0;
        // Only a down-count takes the authored start time; an up-count or stopped timer starts at
        // zero. A 0:01:30 down-count reads 0:01:29 with 58 ticks after its first step.
        if (_timer == 2)
        {
            int hours = set.Hours,
                minutes = set.Minutes,
                seconds = set.Seconds;
            _timerHours = hours;
            _timerMinutes = minutes;
            _timerSeconds = seconds;
            _timerTicks = 0;
        }
        else { _timerHours = _timerMinutes = _timerSeconds = _timerTicks = 0; }
    }

    private void HoldTimer(bool held)
    {
        // A second hold while already paused does nothing, and a release with nothing held does
        // nothing.
        if (held && _timer != 0) { _heldTimer = _timer; _timer = 0; }
        else if (!held && _heldTimer != 0) { _timer = _heldTimer; _heldTimer = 0; }
    }

    private ResultsMenu ResolveResults(ResultsMenuRequest request, PresentationReceipt receipt)
    {
        int op = request.Op;
        (bool showTime, bool victory) = ResultsFlag(op, Flags);
        // Clears the Circle button so an earlier press cannot dismiss the menu.
        ClearButtons(EventButtons.Circle);
        // Ops 13 and 15 keep flag 182 when their receipt completes; other ops clear it.
        if (receipt.Awaited) _pendingResults = (receipt, op is not (13 or 15));
        return new(op, showTime, victory) { Awaited = request.Awaited, FrameRate = request.FrameRate };
    }

    /// <summary>
    /// A results request's rule on flag 182: whether the time shows and whether a victory is
    /// marked. The Godot field's results requests follow it too.
    /// </summary>
    internal static (bool ShowTime, bool Victory) ResultsFlag(int op, int[] flags)
    {
        bool victory = false;
        // Ops 10, 11 and 12 store 6, 4 and 5 in flag 182.
        if (op is >= 10 and <= 12) flags[182] = new[] { 6, 4, 5 }[op - 10];
        else if (op == 13) flags[182] = 1;
        else if (op == 14 && flags[182] == 1) { flags[182] = 2; victory = true; }
        // The time shows only when flag 171 is at least 3 and flag 182 is still 0, so ops 10..12
        // never show it. Op 14 shows it only if flag 182 was 0 beforehand.
        return (op is not (13 or 15) && flags[171] >= 3 && flags[182] == 0, victory);
    }

    private static FlowCommand? BindState(string type, JsonElement args)
    {
        static int Int(JsonElement a, string key) => a.TryGetProperty(key, out var v) ? v.GetInt32() : 0;
        static bool Bool(JsonElement a, string key) => a.TryGetProperty(key, out var v) && v.GetBoolean();
        return type switch
        {
            "flag.set" => new FlagSet(Int(args, "flag"), Int(args, "value")),
            "flag.combine" => new FlagCombine(Int(args, "flag"), Int(args, "other"), Int(args, "operation")),
            "flag.item" => new FlagItemCount(Int(args, "item"), Int(args, "flag")),
            "timer" => args.GetProperty("time") is var time
                ? new TimerSet(Bool(args, "running"), Bool(args, "count_up"), time[0].GetInt32(), time[1].GetInt32(), time[2].GetInt32()) : null,
            "timer.hold" => new TimerHold(Bool(args, "held")),
            "frame.step" => new FrameStepSet(Int(args, "blanks")),
            "pad.vibrate" => new PadVibrate(Int(args, "pattern") < 0 ? null : [.. args.GetProperty("envelope").EnumerateArray().Select(v => (byte)v.GetInt32())]),
            "hud.show" => new HudVisibility(Bool(args, "visible")),
            "battle.count" => new BattleEnemyCount(),
            "battle.suspend" => new BattleSuspend(Bool(args, "suspended")),
            "ability.learn" => new AbilityLearn(Int(args, "action"), Bool(args, "learn")),
            "enemies.forget" => new EnemiesForget(Int(args, "zone"), Int(args, "map")),
            "map.entered" => new MapEntered(Int(args, "marker")),
            "map.unvisited" => new MapUnvisited(),
            "overlay.load" => new OverlayLoad(Int(args, "overlay")),
            "menu.results" => new ResultsMenuRequest(Int(args, "op")),
            "game.ending" => new GameEnding(),
            _ => null,
        };
    }

    private static FlowCommand? BindWorld(string type, JsonElement args)
    {
        static int Int(JsonElement a, string key, int fallback = 0) => a.TryGetProperty(key, out var v) ? v.TryGetInt32(out int i) ? i : (int)v.GetDouble() : fallback;
        static int? IntOrNull(JsonElement a, string key) => a.TryGetProperty(key, out var v) ? v.TryGetInt32(out int i) ? i : (int)v.GetDouble() : null;
        static float Single(JsonElement a, string key, float fallback = 0) => a.TryGetProperty(key, out var v) ? v.GetSingle() : fallback;
        static bool Flag(JsonElement a, string key) => a.TryGetProperty(key, out var v) && v.GetBoolean();
        static string Name(JsonElement a, string key) => a.TryGetProperty(key, out var v) ? v.GetString() ?? "" : "";
        switch (type)
        {
            case "room.cutaway": return new RoomCutaway(Flag(args, "enabled"));
            case "room.first_person": return new RoomFirstPerson(Flag(args, "enabled"));
            case "room.animation": return new RoomAnimation(Int(args, "index"), Flag(args, "start"));
            // For frozen, 0 gives false, any other value true, and a missing key null.
            case "room.platforms": return new RoomPlatforms(IntOrNull(args, "frozen") is { } frozen ? frozen != 0 : default(bool?), IntOrNull(args, "hold"));
            case "room.platform": return new RoomPlatform(Int(args, "platform"), Flag(args, "on"));
            case "room.group": return new RoomGroup(Int(args, "group"), Flag(args, "hidden"));
            case "room.swap_groups": return new RoomSwapGroups(Int(args, "first"), Int(args, "second"));
            case "tile.block": { var tile = args.GetProperty("tile"); return new TileBlock(tile[0].GetInt32(), tile[1].GetInt32(), Flag(args, "blocked")); }
            case "palette.transform":
            {
                var delta = args.GetProperty("delta");
                float unit = Single(args, "unit", 31);
                // The delta is divided by the unit, which defaults to 31, so [31, 0, -31] becomes
                // (1, 0, -1).
                var change = new Vector3(delta[0].GetSingle(), delta[1].GetSingle(), delta[2].GetSingle()) / unit;
                return new PaletteTransform(Name(args, "scope"), Name(args, "actor"), Int(args, "op"), change, Int(args, "fade"));
            }
            case "weather.drift": return new WeatherDrift(Flag(args, "on"));
            // The strength defaults to 1024.
            case "weather.set": return new WeatherSet(Int(args, "type"), Int(args, "intensity"), Int(args, "direction"), Int(args, "strength", 1024), Int(args, "frames"));
            case "sky.show": return new SkyShow(Flag(args, "visible"));
            case "sky.offset": return new SkyOffset(new Vector2(Single(args, "x"), Single(args, "y")));
            case "sky.parallax": return new SkyParallax(new Vector2(Single(args, "x"), Single(args, "y")));
            case "effect.play": return new EffectPlay(Name(args, "actor"), Int(args, "effect"));
            case "effect.part": return new EffectPart(Int(args, "part"));
            case "effect.wait": return new EffectWait();
            case "effect.stop": return new EffectStop();
            default: return null;
        }
    }

    private static FlowCommand? BindScreen(string type, JsonElement args)
    {
        static Vector2 V(JsonElement v) => new(v[0].GetSingle(), v[1].GetSingle());
        static bool B(JsonElement a, string key, bool fallback = false) => a.TryGetProperty(key, out var v) ? v.GetBoolean() : fallback;
        static bool? BN(JsonElement a, string key) => a.TryGetProperty(key, out var v) ? v.GetBoolean() : null;
        static int I(JsonElement a, string key, int fallback = 0) => a.TryGetProperty(key, out var v) ? v.TryGetInt32(out int i) ? i : (int)v.GetDouble() : fallback;
        static float F(JsonElement a, string key) => a.TryGetProperty(key, out var v) ? v.GetSingle() : 0;
        static float? FN(JsonElement a, string key) => a.TryGetProperty(key, out var v) ? v.GetSingle() : null;
        static string? S(JsonElement a, string key) => a.TryGetProperty(key, out var v) ? v.GetString() : null;
        return type switch
        {
            "screen.fade" => new ScreenFade((S(args, "mode")) switch { "subtract" => ScreenFadeMode.Subtract, "add" => ScreenFadeMode.Add, _ => ScreenFadeMode.Mix }, B(args, "out", true), F(args, "rate")),
            "screen.blank" => new ScreenBlank(B(args, "blank")),
            "screen.wait" => new ScreenFadeWait(),
            "screen.echo" => new ScreenEchoCommand
            {
                Reset = B(args, "reset"), Preset = B(args, "preset"), Enabled = BN(args, "enabled"), StopFrames = F(args, "stop_frames"),
                Blend = (S(args, "blend")) switch { null => null, "add" => ScreenEchoBlend.Add, "subtract" => ScreenEchoBlend.Subtract, "quarter_add" => ScreenEchoBlend.QuarterAdd, _ => ScreenEchoBlend.Half },
                Scale = args.TryGetProperty("scale", out var sc) ? V(sc).ToGodot() : null,
                Tint = args.TryGetProperty("tint", out var tn) ? new Vector3(tn[0].GetSingle(), tn[1].GetSingle(), tn[2].GetSingle()).ToGodot() : null,
                Offset = args.TryGetProperty("offset", out var ov) ? V(ov).ToGodot() : null, Trail = BN(args, "trail"), Depth = FN(args, "depth"), Turn = FN(args, "turn"), Ease = I(args, "ease"), Frames = F(args, "frames")
            },
            "screen.warp" => new ScreenWarp(F(args, "scale"), F(args, "falloff"), I(args, "ease"), F(args, "frames"), B(args, "unless_busy")),
            "screen.scanlines" => new ScreenScanlines(F(args, "amount"), F(args, "period_frames")),
            "screen.glow" => new ScreenGlowTo(F(args, "depth")),
            "screen.filters_off" => new ScreenFiltersOff(),
            "screen.transition" => new ScreenTransition(I(args, "effect"), I(args, "speed")),
            "screen.frame" => new ScreenFrame(B(args, "on")),
            "picture.set" => new PictureSet(I(args, "layer"), (S(args, "blend")) switch { "add_until_full" => ScreenPictureBlend.AddUntilFull, "quarter_add" => ScreenPictureBlend.QuarterAdd, "wipe" => ScreenPictureBlend.Wipe, _ => ScreenPictureBlend.Over }
                , V(args.GetProperty("position")).ToGodot(), F(args, "scale"), F(args, "brightness"), B(args, "behind"), args.TryGetProperty("rows", out var rows) ? [.. rows.EnumerateArray().Select(row => row.GetInt32())] : []),
            "picture.ease" => new PictureEase(I(args, "layer"), V(args.GetProperty("position")).ToGodot(), F(args, "scale"), F(args, "brightness"), I(args, "ease"), F(args, "frames")),
            "picture.wait" => new PictureWait(),
            "picture.clear" => new PictureClear(),
            _ => null,
        };
    }
}
