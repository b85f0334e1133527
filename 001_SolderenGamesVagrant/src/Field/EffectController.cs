/*
 * Runs one visual effect as a list of script instances, each with its own program counter,
 * timeline, anchors, particles and renderers. Each Tick steps the script VM once per instance
 * through a per-instance ScriptHost, which calls back into the controller's private helpers.
 * Timeline tracks fire emitters, queue child instances and start renderers. They also pass sound,
 * rumble, colour, camera and other cues to whichever optional callbacks the owner has set.
 * PresentTo ticks once per frame, then BuildTriangles turns particles and renderer geometry into
 * triangles, which are converted for the presentation together with a light averaged from the
 * additive triangles. A live effect finishes when its last instance is removed or after 900 ticks;
 * an armed effect with no instances only goes idle.
 */
using System.Numerics;

namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// Interprets a loaded effect: a root instance plus the instances its script spawns. Each frame
/// every instance runs its script (timing, branches, timelines, anchors, emitters, renderers),
/// its particles step and retire, and the controller builds the triangles the presentation draws.
/// </summary>
public sealed class EffectController
{
    /// <summary>
    /// Supplies the Sin and Cos tables that the camera move, the shake, the anchor paths and the
    /// spline controls sample.
    /// </summary>
    public required Solderen.Games.Vagrant.Runtime.FieldContent Content { get; init; }
    private readonly EffectDefinition _def;
    /// <summary>
    /// Instances added while a tick is running are appended, but they first run on the next tick,
    /// because Tick walks a snapshot.
    /// </summary>
    private readonly List<EffectController.Instance> _instances = [];
    /// <summary>
    /// Slots 1..32 hold every curve sampled at the counter of the most recent Fire. Slot 0 is never
    /// written and stays 0, so a curve selector of 0 always reads 0.
    /// </summary>
    private readonly int[] _curveTable = new int[0x21];
    /// <summary>
    /// Never empty: the constructor uses the source as the single target when none are given.
    /// </summary>
    private readonly List<EffectEntity> _targets;
    private readonly EffectEntity _source;
    private readonly EffectRendererContext _rendererContext;
    private readonly EffectShake _shake = new();
    private readonly EffectCameraMove _cameraMove = new();
    /// <summary>
    /// Every actor given a colour shift is kept here so Finish can send each one the packet-8,
    /// zero-colour reset.
    /// </summary>
    private readonly HashSet<IEffectActor> _shifted = [];
    /// <summary>
    /// Part numbers an armed effect has already started, so a repeated StartPart for the same part
    /// is ignored.
    /// </summary>
    private readonly HashSet<int> _startedParts = [];
    /// <summary>
    /// Called with a lower and an upper bound; callers that pick one of n items pass (0, n - 1).
    /// </summary>
    private readonly Func<int, int, int> _randomRange;
    private readonly Func<float> _randomFloat;
    private readonly Func<float> _randomNormal;
    /// <summary>
    /// Gravity and drag set by the latest UpdateForces; every particle step in TickParticles uses
    /// them until the next update.
    /// </summary>
    private Vector3 _gravityNow;
    private int _dragNow;
    /// <summary>
    /// Previous actor-sound row, passed by ref to PickActorSound; -1 until a mode-11 cue has
    /// played.
    /// </summary>
    private int _lastActorSound = -1;

    /// <summary>Cutscene-armed effects start paused at their entry and advance on the player's
    /// pace; live effects run the moment they are fired.</summary>
    public bool Armed { get; }
    public bool Finished { get; private set; }
    /// <summary>
    /// Tick returns false at once while idle, but an idle effect is not Finished, so a later
    /// StartPart can resume it.
    /// </summary>
    public bool Idle => Armed && _instances.Count == 0;
    public int Ticks => _ticks;

    /// <summary>Script-controlled mode shared by every instance.</summary>
    public int Mode;
    /// <summary>
    /// Counts ticks that got past the finished and idle checks; the 901st such tick finishes the
    /// effect.
    /// </summary>
    private int _ticks;
    /// <summary>The scene's camera; timeline cues 13 and 14 move it away and back.</summary>
    public Func<(Vector3 Eye, Vector3 Target, float Projection)>? Camera
    {
        get => _camera;
        // The camera's pose is read once, at initialisation, and kept as _home: mode-14 cues move
        // back to it, and View reports its projection.
        init { _camera = value; if (value is not null) _home = value(); }
    }
    private Func<(Vector3 Eye, Vector3 Target, float Projection)>? _camera;
    private (Vector3 Eye, Vector3 Target, float Projection) _home;

    /// <summary>How close to the eye a quad corner may come before it is re-projected
    /// (0 = no limit, the default).</summary>
    public float NearLimit;

    /// <summary>The placed camera's projection distance.</summary>
    public float Projection;

    /// <summary>Fires on a script's release cue.</summary>
    public Action? Released;

    /// <summary>Per-actor colour shift (actor, packet, colour, rate); packet 8 with a zero
    /// colour resets it.</summary>
    public Action<IEffectActor, int, Vector3, int>? ColourShift;

    /// <summary>Enqueues a rumble pattern.</summary>
    public Action<byte[]>? Rumble;

    /// <summary>Sound cues at a world position (null for areawide cues).</summary>
    public Action<string, Vector3?>? Sound;

    /// <summary>Hands the scripted sequence the effect's id.</summary>
    public Action<int> Sequence;
    public bool SequenceStarted { get; private set; }
    public bool Struck { get; private set; }

    /// <summary>Colour shifts on the scene (timeline type 10).</summary>
    public Action<int, Vector3, int>? SkyShift;

    /// <summary>Trail on an anchor's actor and bone (the body, bone 64, by default); a null
    /// actor clears the trail.</summary>
    public Action<IEffectActor, int, int, bool>? Trail;

    /// <summary>Reveal at the target's position.</summary>
    public Action<Vector3>? RevealTrap;

    /// <summary>Sets a weapon glow on an actor.</summary>
    public Action<IEffectActor, int> WeaponGlow;

    /// <summary>Keeps scripted platforms alive for N more frames.</summary>
    public Action<int>? HoldPlatforms;

    /// <summary>Plays an actor sound by table row.</summary>
    public Action<IEffectActor, int>? ActorSound;

    /// <summary>Resolves an anchor's actor slot to an actor.</summary>
    public Func<int, IEffectActor?>? Slot { get; init; }

    /// <summary>Every actor in the scene, for shifts on everyone but the source and targets.</summary>
    public Func<IEnumerable<IEffectActor>>? Bystanders { get; init; }

    /// <summary>
    /// A live effect (armed false) gets a root instance at the entry pc straight away; an armed one
    /// gets none and waits for StartPart.
    /// </summary>
    public EffectController(EffectDefinition def, EffectEntity source,
        List<EffectEntity> targets, int entry, bool armed, Func<int, Vector2> pageSize,
        Func<int, int, int> randomRange, Func<float> randomFloat, Func<float> randomNormal)
    {
        _def = def;
        Armed = armed;
        _source = source;
        // Falling back to the source keeps _targets[0] valid for the root instance, StartPart and
        // type-3 timeline tracks.
        _targets = targets.Count > 0 ? targets : [source];
        _randomRange = randomRange;
        _randomFloat = randomFloat;
        _randomNormal = randomNormal;
        // The renderer context is shared by every renderer this controller steps. RecordBlend
        // returns 1 for an out-of-range record, but RecordRect indexes directly.
        _rendererContext = new EffectRendererContext
        {
            Curves = _def.Curves,
            Frames = _def.Frames,
            Programs = _def.Programs,
            RecordBlend = i => i >= 0 && i < _def.Records.Length ? _def.Records[i].Blend : 1,
            RecordRect = i => _def.Records[i].Rect,
            AtlasSize = _def.AtlasSize,
            StandardColours = _def.StandardColours,
            Pages = _def.Pages,
            PageSize = pageSize,
            RandomRange = _randomRange,
            RandomFloat = _randomFloat,
        };
        if (!armed)
            _instances.Add(new Instance
            {
                Pc = entry,
                Root = true,
                Source = source,
                Secondary = source,
                Target = _targets[0],
            });
    }

    /// <summary>A cutscene record spawns a further effect part.</summary>
    public void StartPart(int part)
    {
        // Does nothing once finished. For a live effect whose instances have all been removed,
        // only part 0 can start again: part 2 on an empty live effect returns here.
        if (Finished || (!Armed && _instances.Count == 0 && part > 0))
            return;
        if (Armed && !_startedParts.Add(part))
            return; // each part plays once
        // A new part inherits source and target from the oldest instance still listed. Otherwise
        // an armed effect uses the constructor's source, and a live one an empty EffectEntity.
        var last = _instances.Count > 0 ? _instances[0] : null;
        var source = last?.Source ?? (Armed ? _source : new EffectEntity());
        var target = last?.Target ?? _targets[0];
        // Parts are three script slots apart, so part 2 starts at pc 6.
        _instances.Add(new Instance { Pc = part * 3, Root = true, Source = source, Secondary = source, Target = target });
    }

    /// <summary>Between sequence parts everything fired by the previous part is cut.</summary>
    public void Clear()
    {
        // Drops every instance along with its particles and renderers, and stops the shake. Actor
        // colour shifts are reset only when Finish runs.
        _instances.Clear();
        _shake.Reset();
        // An armed effect stays open for the next part; a live one is over.
        if (!Armed) Finish();
    }

    /// <summary>Enough frames for the longest cutscene fx part (and its just-fired emitters) to
    /// finish; above that an effect is wedged and is finished by the watchdog.</summary>
    public bool Tick(EffectCamera? rendererCamera)
    {
        // Returns true while anything is left to run or draw; false once finished, idle, timed out
        // or emptied.
        if (Finished || Idle) return false;
        if (++_ticks > 900)
        {
            Finish();
            return false;
        }
        // Snapshot first, since a fire can start new instances — children only run next frame.
        var snapshot = _instances.ToArray();
        foreach (var inst in snapshot)
        {
            // An ended instance runs no more script and loses its renderers at once. Its particles
            // keep stepping until the last one retires, and only then is it removed.
            if (inst.Ended)
            {
                inst.Renderers.Clear();
                if (inst.Particles.Count > 0) TickParticles(inst);
                continue;
            }
            // A fresh host is built per instance per frame; it binds this controller, the instance
            // and the renderer camera for the VM's callbacks.
            var host = new ScriptHost(this, inst, rendererCamera);
            // The VM advances Pc in place and can set Ended; Vars, the root flag and the remap
            // table are per instance or per definition.
            EffectScriptVm.Run(_def.Script, ref inst.Pc, ref inst.Ended, inst.Vars, inst.Root,
                _def.Remap, host);
            // Frame counts script runs. Emitter chance tests and anchor offset curves read it.
            inst.Frame++;
        }
        // The camera move and the shake step once per tick, after every instance, so cues issued
        // this tick already count.
        _cameraMove.Step(Content.Cos);
        _shake.Step(_def.Envelopes, _def.Curves, Content.Sin, n => _randomRange(0, n - 1));
        // An instance stays listed while any particle or renderer is left, even after its script
        // has ended.
        _instances.RemoveAll(i => i.Ended && i.Particles.Count == 0 && i.Renderers.Count == 0);
        if (_instances.Count == 0)
        {
            // Only a live effect finishes here; an armed one becomes Idle, with Finished still
            // false.
            if (!Armed) Finish();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Marks the effect finished, stops the shake and resets each shifted actor's colour with
    /// packet 8 and a zero colour.
    /// </summary>
    private void Finish()
    {
        Finished = true;
        _shake.Reset();
        foreach (var actor in _shifted) ColourShift?.Invoke(actor, 8, Vector3.Zero, 0);
        _shifted.Clear();
    }

    /// <summary>
    /// Copies each raw track into a new EffectTrack, so every instance keeps its own cursor and
    /// firing state. An out-of-range index leaves Timeline null, which ScriptHost.TimelineDone
    /// counts as done.
    /// </summary>
    private void LoadTimeline(Instance instance, int index)
    {
        instance.Timeline = null;
        instance.TimelineFrame = 0;
        if (index < 0 || index >= _def.Timelines.Count) return;
        instance.Timeline = [];
        foreach (var raw in _def.Timelines[index])
        {
            var track = new EffectTrack { Type = raw.Type };
            track.Events.AddRange(raw.Events);
            instance.Timeline.Add(track);
        }
    }

    private void StartRenderer(Instance instance, int index, int lifetime, int emitter, int parameter)
    {
        // An unknown or empty renderer kind, or an emitter index past the list, starts nothing,
        // without an error.
        if (index >= _def.RendererKinds.Count || _def.RendererKinds[index].Length == 0
            || emitter >= _def.Emitters.Count) return;
        instance.Renderers.Add(EffectGeometry.Create(
            _def.RendererKinds[index], _def.Emitters[emitter], lifetime, parameter, _def.Curves));
    }

    private void TickRenderers(Instance instance, EffectCamera? cam)
    {
        // Walks a copy, since dead renderers are removed inside the loop. The fire callback fires
        // with scale 0, with the given particle as parent and its age as the curve counter.
        foreach (var renderer in instance.Renderers.ToArray())
        {
            EffectGeometry.Step(renderer, _rendererContext,
                () => instance.Target.Position(-1),
                a => AnchorAt(instance, a),
                cam,
                (emitter, particle, age) => Fire(instance, emitter, 0, particle, age));
            if (!renderer.Alive) instance.Renderers.Remove(renderer);
        }
    }

    /// <summary>
    /// Each track either repeats a pending multi-shot fire or consumes events in list order while
    /// their time is at or before TimelineFrame.
    /// </summary>
    private void RunTimeline(Instance instance)
    {
        if (instance.Timeline is null) return;
        var frame = instance.TimelineFrame;
        foreach (var track in instance.Timeline)
        {
            if (track.Firing >= 0)
            {
                // A multi-shot fire repeats once a frame until its count is reached.
                uint firing = EffectScriptVm.PackWord(track.Events[track.Firing]);
                // Packed fire word: bits 8-15 shot count (0 counts as 1), 16-19 depth, 20-25
                // emitter, 26-31 scale. For 0x0C4A0300 that is 3 shots, depth 10, emitter 4, scale
                // 3. The shot number is the curve counter.
                int shots = Math.Max(1, (int)((firing >> 8) & 0xff));
                Fire(instance, (int)((firing >> 20) & 0x3f), (int)((firing >> 26) & 0x3f),
                    null, track.Fired, (int)((firing >> 16) & 0xf));
                // While the instance is paused the same shot fires every frame without being
                // counted, and the track moves to no other event.
                if (instance.Paused) continue;
                if (++track.Fired >= shots)
                    track.Firing = -1;
                continue;
            }
            while (track.Cursor < track.Events.Count)
            {
                var evt = track.Events[track.Cursor];
                // The time field depends on the track type. Types 2, 4, 5 and 12 use the low 9
                // bits of the little-endian word in bytes 0–1, because the upper 7 bits carry other
                // fields: bytes 0x2C, 0x0B give 0x0B2C, which is time 300, and for type 12 that word
                // is mode 5. Other types read a signed 16-bit time, so a negative time fires on the
                // first frame.
                int time = EffectScriptVm.EventFrame(track.Type, evt);
                // This track's remaining events wait for a later frame; other tracks still run.
                if (time > frame) break;
                track.Cursor++;
                // The first shot fires now. If more shots remain, Firing holds this event for
                // later frames. The break keeps the track's next events from starting this frame
                // even for a single shot.
                if (track.Type == 1)
                {
                    uint word = EffectScriptVm.PackWord(evt);
                    track.Firing = track.Cursor - 1;
                    track.Fired = 0;
                    Fire(instance, (int)((word >> 20) & 0x3f), (int)((word >> 26) & 0x3f),
                        null, 0, (int)((word >> 16) & 0xf));
                    if (++track.Fired >= Math.Max(1, (int)((word >> 8) & 0xff)))
                        track.Firing = -1;
                    break;
                }
                // Queues one child per target, staggered by byte 8 frames, then one more for this
                // instance's own target. With byte 8 = 4 and three targets, timeline evt[0] starts
                // at delays 0, 4 and 8, and evt[6] at 12.
                if (track.Type == 3)
                {
                    int extra = evt[8];
                    for (int k = 0; k < _targets.Count; k++)
                        instance.Pending.Add((k * extra, _targets[k], evt[0]));
                    instance.Pending.Add((_targets.Count * extra, instance.Target, evt[6]));
                }
                if (track.Type == 5 && Rumble is not null)
                {
                    // The recipient: the source, the target, any target, or everyone.
                    int word16 = evt[0] | (evt[1] << 8);
                    int recipient = word16 >> 14, which = (word16 >> 9) & 31;
                    bool felt = recipient switch
                    {
                        1 => instance.Source.Actor?.Id == "slot:0",
                        2 => instance.Target.Actor?.Id == "slot:0",
                        3 => _targets.Exists(t => t.Actor?.Id == "slot:0"),
                        _ => true,
                    };
                    if (felt && which < _def.Rumbles.Count) Rumble(_def.Rumbles[which]);
                    continue;
                }
                if (track.Type == 4)
                {
                    // Bits 9-17 are the lifetime, 18-20 the renderer kind, 21-26 the emitter;
                    // bytes 4-5 are the renderer's parameter.
                    uint word = EffectScriptVm.PackWord(evt);
                    int index = (int)((word >> 18) & 7), lifetime = (int)((word >> 9) & 511);
                    StartRenderer(instance, index, lifetime,
                        (int)((word >> 21) & 63), evt[4] | (evt[5] << 8));
                    continue;
                }
                if (track.Type == 13)
                {
                    // Bytes 4-7 are read as one little-endian shake description.
                    uint packed = (uint)(evt[4] | (evt[5] << 8) | (evt[6] << 16) | (evt[7] << 24));
                    _shake.Trigger(packed, _def.Curves, n => _randomRange(0, n - 1));
                    continue;
                }
                if (track.Type == 2)
                {
                    // Bits 9-17 are the cue, 18-19 the scope, 20-21 whether the sound is placed,
                    // 22-27 the anchor. Scope 0 uses a shared name, 1 or 3 an effect-specific name
                    // (id 7, cue 12 gives "fx007_12_p128"), and 2 starts the scripted sequence.
                    uint word = EffectScriptVm.PackWord(evt);
                    int cue = (int)((word >> 9) & 511), scope = (int)((word >> 18) & 3);
                    Vector3? at = ((word >> 20) & 3) == 0 ? null : AnchorAt(instance, (int)((word >> 22) & 63));
                    if (scope == 0) Sound?.Invoke($"effect_{cue}_p128", at);
                    if (scope == 1 || scope == 3) Sound?.Invoke($"fx{_def.Id:d3}_{cue}_p128", at);
                    if (scope == 2 && Sequence is not null) { Sequence(_def.Id); SequenceStarted = true; }
                    continue;
                }
                if (track.Type == 10 && SkyShift is not null)
                {
                    // Colour bytes are biased by 128 and scaled by 255, so byte 192 gives 64/255.
                    // Bytes 2-3 are the rate and byte 7 the packet.
                    SkyShift(evt[7],
                        new Vector3(evt[4] - 128, evt[5] - 128, evt[6] - 128) / 255f,
                        evt[2] | (evt[3] << 8));
                    continue;
                }
                if (track.Type is >= 6 and <= 9 && ColourShift is not null)
                {
                    // Here the colour is scaled by 31, so byte 159 gives 1.0. Type 6 shifts the
                    // secondary, 7 the targets, 8 the bystanders, and 9 passes a single null
                    // actor.
                    int rate = evt[2] | (evt[3] << 8), packet = evt[7];
                    var rgb = new Vector3(evt[4] - 128, evt[5] - 128, evt[6] - 128) / 31f;
                    var affected = new List<IEffectActor?>();
                    if (track.Type == 6) affected.Add(instance.Secondary.Actor);
                    if (track.Type == 7)
                    {
                        // When the instance has a type-3 track, which spawns a child per target,
                        // every target is shifted, not only this instance's own.
                        if (instance.Timeline.Exists(t => t.Type == 3))
                            foreach (var t in _targets) affected.Add(t.Actor);
                        else affected.Add(instance.Target.Actor);
                    }
                    if (track.Type == 9) affected.Add(null);
                    if (track.Type == 8 && Bystanders is not null)
                    {
                        // Everyone but the source and the targets.
                        foreach (var other in Bystanders())
                            if (!ReferenceEquals(other, instance.Source.Actor)
                                && !_targets.Exists(t => ReferenceEquals(t.Actor, other)))
                                affected.Add(other);
                    }
                    // Null actors are skipped except for type 9. Each actor shifted is recorded so
                    // Finish can reset it.
                    foreach (var actor in affected)
                        if (track.Type == 9 || actor is not null)
                        {
                            ColourShift(actor!, packet, rgb, rate);
                            _shifted.Add(actor!);
                        }
                    continue;
                }
                if (track.Type == 12)
                {
                    // The mode is the upper 7 bits of the little-endian word in bytes 0-1; 0x0B2C
                    // gives mode 5. Byte 2 names an anchor for modes 3, 5, 9 and 13.
                    int mode = ((evt[0] | (evt[1] << 8)) >> 9);
                    if (mode == 5 && evt[2] < 16)
                    {
                        var anchor = instance.Anchors[evt[2]];
                        // A started anchor is no longer re-placed each frame; its path runs from
                        // tick 0.
                        if (anchor is not null) { anchor.Started = true; anchor.Tick = 0; }
                    }
                    if (mode == 6) instance.Paused = true;
                    if (mode is 0 or 1) Struck = true;
                    if (mode == 9 && evt[2] < 16)
                    {
                        var anchor = instance.Anchors[evt[2]];
                        // Clearing Aimed makes the next Aim read the destination again.
                        if (anchor is not null) anchor.Aimed = false;
                    }
                    if (mode == 3 && evt[2] < 16)
                    {
                        var anchor = instance.Anchors[evt[2]];
                        if (anchor?.Actor is { } subject)
                            Trail?.Invoke(subject, (anchor.Bone >= 0 ? anchor.Bone : 64), evt[3], true);
                    }
                    if (mode == 4) Trail?.Invoke(null, 0, 0, false);
                    if (mode == 2) RevealTrap?.Invoke(instance.Target.Position(-1));
                    if (mode == 7) HoldPlatforms?.Invoke(180);
                    if (mode == 8 && instance.Source.Actor is not null)
                        Released?.Invoke();
                    if (mode == 10) WeaponGlow?.Invoke(instance.Secondary.Actor, evt[2]);
                    if (mode == 11 && ActorSound is not null)
                        ActorSound(instance.Secondary.Actor,
                            EffectScriptVm.PickActorSound(evt[2], ref _lastActorSound, n => _randomRange(0, n - 1)));
                    // The camera moves from the running move's pose, or from the live camera when
                    // none is running. Mode 13 keeps the eye and turns toward the anchor in byte
                    // 2; mode 14 goes back to the stored home pose.
                    if ((mode is 13 or 14) && _camera is not null)
                    {
                        (Vector3 Eye, Vector3 Target) from = _cameraMove.Current ?? (_camera().Eye, _camera().Target);
                        var aimedTo = mode == 13 ? from.Eye : _home.Eye;
                        var lookTo = mode == 13 ? AnchorAt(instance, evt[2]) : _home.Target;
                        _cameraMove.Start(from.Eye, from.Target,
                            aimedTo, lookTo, evt[3], mode == 14);
                        // Ends only this event; the track's loop goes on to the next one.
                        continue;
                    }
                }
            }
        }
        // Duplicates fire a moment apart.
        for (int k = instance.Pending.Count - 1; k >= 0; k--)
        {
            // The list is walked backwards so RemoveAt skips nothing. Each frame the delay drops
            // by one; an entry whose delay is already 0 spawns.
            var (t, who, index) = instance.Pending[k];
            if (t > 0) { instance.Pending[k] = (t - 1, who, index); continue; }
            instance.Pending.RemoveAt(k);
            // An entry naming a timeline past the list is dropped without spawning.
            if (index >= _def.Timelines.Count) continue;
            // The child starts at the pc the script passed to RunTimeline, with Vars[1] set to its
            // timeline index. Its secondary is the parent's source, and it raises the parent's
            // Children count until DecrementParentChildren lowers it.
            var child = new Instance
            {
                Pc = instance.ChildAt,
                Parent = instance,
                Source = instance.Source,
                Secondary = instance.Source,
                Target = who,
            };
            child.Vars[1] = index;
            instance.Children++;
            _instances.Add(child);
        }
        // Pausing freezes the timeline clock, so no further event comes due.
        if (!instance.Paused) instance.TimelineFrame++;
    }

    /// <summary>
    /// Creates and places anchors up to the smaller of AnchorCount and the anchor list. Slots past
    /// that stay null, and AnchorAt falls back to the source position for them.
    /// </summary>
    private void InitAnchors(Instance instance)
    {
        for (int i = 0; i < _def.AnchorCount && i < _def.Anchors.Count; i++)
        {
            instance.Anchors[i] = new Anchor();
            PlaceAnchor(instance, i);
        }
    }

    /// <summary>Selector bytes: 0 caster, 1 second, 2 target.</summary>
    private static EffectEntity Pick(Instance instance, int choice) => choice switch
    {
        1 => instance.Secondary,
        2 => instance.Target,
        _ => instance.Source,
    };

    /// <summary>
    /// Flag bits: 0 applies an offset, 1 follows the subject's position and basis (otherwise the
    /// source's root), 2 uses the subject's own bone, 3-4 pick the subject, 7 moves toward a
    /// destination, 8 re-aims every frame, 9 aims at the root, 10-11 pick the destination, 12-13
    /// set the path (2 = spline), 14-15 = 1 marks a joint.
    /// </summary>
    private void PlaceAnchor(Instance instance, int i)
    {
        var raw = _def.Anchors[i];
        var anchor = instance.Anchors[i];
        int flags = raw.Flags;
        int rawBone = raw.Bone;
        var transform = raw.Transform;
        var subject = (flags >> 3) & 3;
        EffectEntity who;
        // A subject of 0 with a Slot resolver picks the actor by raw.Actor. If there is no
        // resolver or it returns null, Pick falls back to the source.
        if (subject == 0 && Slot?.Invoke(raw.Actor) is { } actorAt)
            // A slot picks its actor by index.
            who = new EffectEntity { Actor = actorAt };
        else
            who = Pick(instance, subject);
        var origin = (flags & 2) != 0 ? who.Position((flags & 4) != 0 ? -1 : rawBone) : instance.Source.Position(-1);
        int resolvedBone = (flags & 4) != 0 ? who.Bone : rawBone;
        anchor.Actor = who.Actor;
        anchor.Bone = resolvedBone;
        bool joint = (flags & 0xc000) == 0x4000;
        // Facing runs 4096 units per turn, so a facing of 1024 turns the basis by -π/2 about Y. A
        // joint, or an unresolved bone, uses facing alone.
        anchor.Basis = ((flags & 2) != 0 && who.Actor is not null)
            ? (joint || resolvedBone < 0
                ? Matrix4x4.CreateRotationY(-who.Actor.Facing * (MathF.PI * 2f) / 4096f)
                : who.Actor.BoneBasis(resolvedBone))
            : Matrix4x4.Identity;
        if ((flags & 1) != 0)
        {
            // The offset curve, sampled at the instance frame, gives an amount on a 0-128 scale
            // between each axis's two bounds. Bounds 0 and 256 with amount 64 give 128; curve 0
            // keeps the first bound.
            int amount = raw.Curves[0] > 0 ? EffectCurves.Sample(_def.Curves, raw.Curves[0], instance.Frame) : 0;
            var local = new Vector3(
                transform[6] + (((transform[7] - transform[6]) * amount) >> 7),
                transform[8] + (((transform[9] - transform[8]) * amount) >> 7),
                transform[10] + (((transform[11] - transform[10]) * amount) >> 7));
            // A resolved, non-joint bone places the offset through the actor's bone; otherwise the
            // offset is rotated by the basis and added to the origin.
            origin = ((flags & 2) != 0 && who.Actor is not null && resolvedBone >= 0 && !joint)
                ? who.Actor.BonePoint(resolvedBone, local)
                : origin + Vector3.Transform(local, anchor.Basis);
        }
        anchor.From = origin;
        anchor.Translation = origin;
        // Aim runs before the spline is built, because the control points need To.
        Aim(instance, i);
        anchor.Path = ((flags >> 12) & 3) != 0;
        // Low byte plus one gives a path length of 1 to 256 ticks. Mode bits 5-6 are the ease and
        // bit 7 reverses the path.
        anchor.Limit = (raw.Packed & 255) + 1;
        anchor.Ease = (raw.Mode >> 5) & 3;
        anchor.Curve = raw.Curves[1];
        anchor.Reversed = (raw.Mode & 0x80) != 0;
        anchor.Spline = ((flags >> 12) & 3) == 2;
        // Spline controls are built once per anchor, so the random control points stay fixed while
        // an unstarted anchor is re-placed each frame.
        if (anchor.Spline && !anchor.Shaped)
        {
            var (cp0, cp1) = EffectCurves.BuildSplineControls(anchor.From, anchor.To, anchor.Reversed,
                raw.Packed, raw.Shape, Content.Cos, Content.Sin, () => _randomRange(0, 32767));
            anchor.Control1 = cp0;
            anchor.Control2 = cp1;
            anchor.Shaped = true;
        }
        // A moving path anchor starts at its path point for the current tick, not at From.
        if (anchor.Path && (flags & 0x80) != 0) anchor.Translation = PathPoint(anchor);
    }

    private void Aim(Instance instance, int i)
    {
        var anchor = instance.Anchors[i];
        var raw = _def.Anchors[i];
        // Without bit 7 there is no destination. Once aimed, the anchor re-aims only if bit 8 is
        // set or Aimed has been cleared.
        if ((raw.Flags & 0x80) == 0 || (anchor.Aimed && (raw.Flags & 0x100) == 0)) return;
        int who = (raw.Flags >> 10) & 3;
        anchor.To = Pick(instance, who).Position((raw.Flags & 0x200) != 0 ? -1 : raw.Bone);
        anchor.Aimed = true;
    }

    private Vector3 PathPoint(Anchor anchor) => EffectCurves.EvaluatePath(
        anchor.From, anchor.To, anchor.Reversed, anchor.Spline, anchor.Ease, anchor.Curve,
        anchor.Tick, anchor.Limit, anchor.Control1, anchor.Control2, _def.Curves, Content.Cos);

    /// <summary>
    /// Started path anchors advance one tick per call until Tick reaches Limit, then hold the end
    /// point.
    /// </summary>
    private void UpdateAnchors(Instance instance)
    {
        for (int i = 0; i < _def.AnchorCount && i < _def.Anchors.Count; i++)
        {
            var anchor = instance.Anchors[i];
            if (anchor is null) continue;
            if (!anchor.Started)
            {
                // Unstarted anchors are placed afresh every frame.
                PlaceAnchor(instance, i);
                continue;
            }
            Aim(instance, i);
            // No move flag means the anchor stays where it is (path tick does not advance).
            if (anchor.Path && (_def.Anchors[i].Flags & 0x80) != 0)
            {
                anchor.Translation = PathPoint(anchor);
                if (anchor.Tick < anchor.Limit) anchor.Tick++;
            }
        }
    }

    /// <summary>
    /// An index outside 0-15 or an empty slot gives the source's root position.
    /// </summary>
    private Vector3 AnchorAt(Instance instance, int index)
        => index >= 0 && index < 16
            && instance.Anchors[index] is { } anchor
            ? anchor.Translation : instance.Source.Position(-1);

    /// <summary>Places a particle offset in an anchor's coordinate frame, as a world point.</summary>
    private Vector3 ToAnchorWorld(Instance instance, int index, Vector3 local)
    {
        if (index >= 0 && index < 16
            && instance.Anchors[index] is { } anchor)
            // The anchor's own joint frame (same basis the renderers use).
            return anchor.Translation + Vector3.Transform(local, anchor.Basis);
        return instance.Source.Position(-1) + local;
    }

    /// <summary>A world point as an anchor frame's local offset.</summary>
    private Vector3 FromAnchorWorld(Instance instance, int index, Vector3 world)
    {
        if (index >= 0 && index < 16
            && instance.Anchors[index] is { } anchor
            && Matrix4x4.Invert(anchor.Basis, out var inverse))
            return Vector3.Transform(world - anchor.Translation, inverse);
        return world - instance.Source.Position(-1);
    }

    /// <summary>A uniform value between two bounds; equal bounds return the bound.</summary>
    private float RandRange(float a, float b) => a != b ? MathF.Min(a, b) + MathF.Abs(b - a) * _randomFloat() : a;

    /// <summary>
    /// Emitter layout: byte 0 program, 1 frame table, 2 death emitter + 1, 3 periodic emitter + 1,
    /// 4-7 flags, 8 onward curve selectors, then signed 16-bit bound pairs. The curve table is
    /// refilled at the given counter first, so every ranged field follows it.
    /// </summary>
    private void Fire(Instance instance, int index, int scale, EffectParticle? parent, int counter, int depth = 0)
    {
        if (index < 0 || index >= _def.Emitters.Count) return;
        for (int ci = 1; ci <= 32; ci++)
            _curveTable[ci] = EffectCurves.Sample(_def.Curves, ci, counter);
        var e = _def.Emitters[index];
        // Reads a signed little-endian 16-bit value: bytes 0xFF, 0xFF give -1.
        int S16(int at) => unchecked((short)(e[at] | (e[at + 1] << 8)));
        int Sel(int field) => Math.Min(32, e[8 + field]);
        // Blends the bound pair at this offset by the selected curve's current sample; the
        // selector is clamped to slot 32.
        int Range(int at, int field) => EffectCurves.Lerp(S16(at), S16(at + 2), _curveTable[Sel(field)]);
        Vector3 Triple(int at, int field) => new(Range(at, field), Range(at + 4, field), Range(at + 8, field));
        // Picks a random integer between two ranged values, or returns the value when both are
        // equal.
        int Between(int at, int field)
        {
            int a = Range(at, field), b = Range(at + 4, field);
            return a != b ? _randomRange(Math.Min(a, b), Math.Max(a, b)) : a;
        }
        // Each axis is sampled between the two sampled bounds.
        Vector3 Random3(int at, int field)
        {
            var band = Triple(at, field);
            var width = Triple(at + 12, field);
            return new Vector3(
                RandRange(band.X, width.X),
                RandRange(band.Y, width.Y),
                RandRange(band.Z, width.Z));
        }
        // The launch pitch is a symmetric spread (set + random in [-spread, spread]).
        Vector3 Sym(Vector3 v) => new(RandRange(-v.X, v.X), RandRange(-v.Y, v.Y), RandRange(-v.Z, v.Z));

        // Flag bits: 0-2 origin, 3-5 spawn shape, 11-12 handle, 13-15 velocity rule, 16
        // motion-blurred quad, 17 anchor-relative, 26-31 default scale.
        int flags = e[4] | (e[5] << 8) | (e[6] << 16) | (e[7] << 24);
        int chance = Range(192, 14);
        // A chance of 3 fires only on instance frames 0, 3, 6 and so on; 0 or 1 fires on every
        // call.
        if (chance > 1 && instance.Frame % chance != 0) return;
        // At most 64 particles per fire, and no more once the instance holds 255.
        int count = Math.Clamp(Range(188, 13), 0, 64);
        var origin = (flags & 7) switch
        {
            1 => instance.Target.Position(-1),
            2 => AnchorAt(instance, e[200]),
            4 => parent is null
                ? instance.Source.Position(-1)
                : parent.Anchor >= 0
                    ? ToAnchorWorld(instance, parent.Anchor, parent.Position / 4096f)
                    : parent.Position / 4096f,
            _ => Vector3.Zero,
        };
        // Anchor-relative particles store positions in the frame of anchor e[200]: origin type 2
        // becomes that anchor's own origin, and a parent's world point is converted into that
        // frame.
        bool asOffset = (flags & 131072) != 0;
        if (asOffset && (flags & 7) == 2)
            origin = Vector3.Zero;
        else if (asOffset && (flags & 7) == 4 && parent is not null)
            origin = FromAnchorWorld(instance, e[200], origin);
        origin += Triple(24, 0);
        var spread = Triple(36, 1);
        // The spawn range is stored in 1/4096 units.
        float range = Range(48, 15) / 4096f;
        bool fromHandle = ((flags >> 11) & 3) != 0;
        for (int n = 0; n < count && instance.Particles.Count < byte.MaxValue; n++)
        {
            var offset = EffectCurves.SampleSpawnShape((flags >> 3) & 7, spread, range,
                fromHandle, e[202], _randomFloat, _randomNormal, _randomRange);
            var position = origin + offset;
            var force = Triple(52, 2);
            var spin = Triple(64, 3);
            // The spawn point before velocity is set; rules 2 and 3 aim from it.
            var zero = position;
            // The pitch is the set rotation plus a symmetric random spread.
            var pitch = force + Sym(spin);
            var direction = EffectCurves.Rotate(Vector3.UnitZ, pitch);
            int velocityRule = (flags >> 13) & 7;
            if (velocityRule == 1)
            {
                // Velocity leaves aligned with the offset.
                direction = offset.LengthSquared() > 0f ? Vector3.Normalize(offset) : new Vector3(0, -1, 0);
            }
            else if (velocityRule is 2 or 3)
            {
                // Rules 2 and 3 aim at the secondary or the target. Anchor-relative points get the
                // anchor's position added back first, and the set pitch is removed so only the
                // spread bends the aim.
                var to = (velocityRule == 2 ? instance.Secondary : instance.Target).Position(-1)
                    - ((flags & 131072) != 0 ? AnchorAt(instance, e[200]) + zero : zero);
                if (to.LengthSquared() > 0f)
                    direction = EffectCurves.Rotate(Vector3.Normalize(to), pitch - force);
            }
            var velocity = Between(164, 4) * 32;
            // Positions are kept at 4096 per world unit: 1.5 is stored as 6144.
            var particle = new EffectParticle
            {
                Position = position * 4096f,
                Velocity = direction * velocity,
                Force = Random3(76, 5),
                Acceleration = Random3(100, 6),
                Homing = Triple(124, 7) + Sym(Triple(136, 8)),
                HomingStrength = Between(172, 9),
                Mass = Math.Max(1, Between(148, 10)),
                GravityScale = Between(156, 11),
                Lifetime = Between(180, 12),
                Program = e[0],
                Table = e[1],
                Death = e[2],
                Every = e[3],
                Flags = flags,
                Scale = scale != 0 ? scale : (flags >> 26) != 0 ? (flags >> 26) & 63 : parent?.Scale ?? 4,
                Anchor = asOffset ? e[200] : -1,
                Depth = depth != 0 ? depth : parent?.Depth ?? 0,
            };
            // Colour curve slots come from bytes 196-198, which SetEmitterAnchors can rewrite.
            for (int ch = 0; ch < 3; ch++) particle.Colours[ch] = e[196 + ch];
            particle.ColourPhase = e[199];
            instance.Particles.Add(particle);
        }
    }

    /// <summary>
    /// Walks a copy because fires add particles and dead ones are removed during the loop.
    /// </summary>
    private void TickParticles(Instance instance)
    {
        foreach (var particle in instance.Particles.ToArray())
        {
            particle.StepPhysics(_gravityNow, _dragNow);
            particle.StepProgram(_def.Programs);
            particle.Age++;
            // Every holds a periodic emitter number plus one (0 is none). It fires on each step
            // with the particle as parent and its age as the curve counter.
            if (particle.Every > 0) Fire(instance, particle.Every - 1, 0, particle, particle.Age);
            // A lifetime of -1 lasts until the particle's program sets Stopped; otherwise it
            // counts down, so a lifetime of 1 or 0 dies on its first step.
            if (particle.Lifetime != -1 ? --particle.Lifetime <= 0 : particle.Stopped)
            {
                // The death emitter fires with counter 0 from the particle's last position.
                if (particle.Death > 0) Fire(instance, particle.Death - 1, 0, particle, 0);
                instance.Particles.Remove(particle);
            }
        }
    }

    /// <summary>
    /// Slot 0 gives full intensity. Otherwise the curve is sampled at ((phase + age) &amp; 255) +
    /// 1, so at 1..256, and a key k becomes (2k - 1) / 128: 64 gives 127/128 and 0 gives 0.
    /// </summary>
    private float Channel(EffectParticle p, int channel)
    {
        int curveSlot = p.Colours[channel];
        if (curveSlot == 0) return 1f;
        int key = EffectCurves.Sample(_def.Curves, curveSlot, ((p.ColourPhase + p.Age) & 255) + 1);
        return key != 0 ? unchecked(key * 2 - 1) / 128f : 0f;
    }

    /// <summary>
    /// Per-instance state. ChildAt is the pc that queued children start at, and Pending holds
    /// (delay frames, target, timeline index).
    /// </summary>
    private sealed class Instance
    {
        public Instance? Parent;
        public bool Root, Ended;
        public int Pc, Frame, Children;
        public EffectEntity Source, Secondary, Target;
        public List<EffectTrack>? Timeline;
        public int TimelineFrame, ChildAt;
        public bool Paused;
        public readonly List<EffectParticle> Particles = [];
        public readonly int[] Vars = new int[4];
        public readonly Anchor?[] Anchors = new Anchor?[16];
        public readonly List<(int Frames, EffectEntity Target, int Index)> Pending = [];
        public readonly List<EffectRendererState> Renderers = [];
    }

    /// <summary>
    /// A placed point with its frame. From and To bound its path, and Tick runs up to Limit along
    /// it.
    /// </summary>
    private sealed class Anchor
    {
        public Vector3 Translation;
        public Vector3 From;
        public Vector3 To;
        public Vector3 Control1, Control2;
        public bool Path, Spline, Started, Aimed, Shaped, Reversed;
        public int Tick, Limit, Ease, Curve;
        public IEffectActor? Actor;
        public Matrix4x4 Basis = Matrix4x4.Identity;
        public int Bone = -1;
    }

    /// <summary>
    /// Exposes the shake's MostShake value.
    /// </summary>
    public float MostShake => _shake.MostShake;
    /// <summary>The effect's present record shake.</summary>
    public Vector4 Shake => _shake.Current;

    /// <summary>The camera a cutscene's moved-camera beat leaves behind (see EffectCameraMove).</summary>
    public (Vector3 Eye, Vector3 Target, float Projection)? View
        => _cameraMove.Current is { } moved && !Finished ? (moved.Item1, moved.Item2, _home.Projection) : null;

    /// <summary>
    /// VM callbacks bound to one instance; a new one is built each time an instance runs.
    /// </summary>
    private readonly struct ScriptHost(EffectController owner, Instance instance, EffectCamera? rendererCamera) : IEffectScriptHost
    {
        public int Mode { get => owner.Mode; set => owner.Mode = value; }
        public int ParticleCount => instance.Particles.Count;
        public int RendererCount => instance.Renderers.Count;
        /// <summary>
        /// True when there is no timeline or every track reports Done.
        /// </summary>
        public bool TimelineDone => instance.Timeline?.TrueForAll(t => t.Done) != false;
        public int PendingCount => instance.Pending.Count;

        /// <summary>
        /// A sibling is not a root and has no parent. It shares this instance's entities and first
        /// runs on the next tick.
        /// </summary>
        public void SpawnSibling(int pc) => owner._instances.Add(new Instance
        {
            Pc = pc,
            Source = instance.Source,
            Secondary = instance.Secondary,
            Target = instance.Target,
        });

        public void LoadTimeline(int index) => owner.LoadTimeline(instance, index);
        public void ClearTimeline() => instance.Timeline = null;
        public void RunTimeline(int childAt)
        {
            // ChildAt is stored before the timeline runs, so children that come due during this
            // call start at the pc given here.
            instance.ChildAt = childAt;
            owner.RunTimeline(instance);
        }

        public void InitAnchors() => owner.InitAnchors(instance);
        public void UpdateAnchors() => owner.UpdateAnchors(instance);
        public void TickRenderers() => owner.TickRenderers(instance, rendererCamera);
        public void FireEmitter(int emitter) => owner.Fire(instance, emitter, 0, null, 0);
        public void TickParticles() => owner.TickParticles(instance);

        /// <summary>
        /// Reads the curve table the latest Fire filled, so gravity and drag follow that fire's
        /// counter. A selector of 0 reads the empty slot 0 and uses each pair's 0 blend.
        /// </summary>
        public void UpdateForces()
        {
            owner._gravityNow = new Vector3(
                EffectCurves.Lerp(
                    owner._def.Gravity[0],
                    owner._def.Gravity[1],
                    owner._curveTable[Math.Min(32, owner._def.GravityCurve)]),
                EffectCurves.Lerp(
                    owner._def.Gravity[2],
                    owner._def.Gravity[3],
                    owner._curveTable[Math.Min(32, owner._def.GravityCurve)]),
                EffectCurves.Lerp(
                    owner._def.Gravity[4],
                    owner._def.Gravity[5],
                    owner._curveTable[Math.Min(32, owner._def.GravityCurve)]));
            owner._dragNow = EffectCurves.Lerp(
                owner._def.Drag[0],
                owner._def.Drag[1],
                owner._curveTable[Math.Min(32, owner._def.DragCurve)]);
        }

        /// <summary>
        /// Writes colour slots 196-198 into the shared definition, so every instance's later fires
        /// of that emitter use them; an index past the list is ignored.
        /// </summary>
        public void SetEmitterAnchors(int emitter, int a, int b, int c)
        {
            if (emitter < owner._def.Emitters.Count)
            {
                owner._def.Emitters[emitter][196] = a;
                owner._def.Emitters[emitter][197] = b;
                owner._def.Emitters[emitter][198] = c;
            }
        }

        public void OnReleased() => owner.Released?.Invoke();
        /// <summary>
        /// Never lowers the parent's count below 0.
        /// </summary>
        public void DecrementParentChildren()
        {
            if (instance.Parent is not null)
                instance.Parent.Children = Math.Max(0, instance.Parent.Children - 1);
        }
    }

    // ---- presentation ---------------------------------------------------------------------

    /// <summary>Builds two triangles per particle record (corners around the particle, atlas UVs
    /// from the record's rectangle), followed by every renderer's triangles.</summary>
    public void BuildTriangles(EffectViewCamera cam, List<EffectTriangle> output)
    {
        // Clears the output list and refills it: particle quads first, then every renderer's
        // stored triangles.
        output.Clear();
        const float unit = 1f / 128f; // one retail unit in world units
        // The clamp keeps the projection off the camera plane.
        float front = MathF.Max(cam.Near * 1.05f, unit);
        // With a near limit, a corner closer to the eye than the limit is moved to where the
        // retail projection places it.
        Vector3 Placed(Vector3 world)
        {
            if (NearLimit <= 0f) return world;
            // Converts to eye space in units of 1/128; -Z is the distance in front of the eye.
            var eye = Vector3.Transform(world, cam.WorldToEye) / unit;
            if (-eye.Z >= NearLimit) return world;
            return Vector3.Transform(
                CalnoDex.PS1.Ps1GteProjection.Project(eye, Projection, NearLimit, front / unit).Item2 * unit,
                cam.EyeToWorld);
        }
        foreach (var inst in _instances)
        {
            foreach (var p in inst.Particles)
            {
                // A particle whose frame table or frame is missing, or an effect whose atlas has
                // no width, draws nothing.
                if (p.Table >= _def.Frames.Length || _def.AtlasSize.X <= 0f) continue;
                var table = _def.Frames[p.Table];
                if (p.Frame >= table.Length) continue;
                (int count, int start) = (table[p.Frame][0], table[p.Frame][1]);
                var position = (p.Anchor >= 0 ? ToAnchorWorld(inst, p.Anchor, p.Position / 4096f)
                        : p.Position / 4096f);
                var center = EffectGeometry.RetailToWorld(position);
                var body = new Vector4(
                    Channel(p, 0),
                    Channel(p, 1),
                    Channel(p, 2),
                    1f);
                // A scale of 4 gives corners at one 1/128 unit per corner value; a scale of 8
                // doubles it.
                float scale = p.Scale / 4f * unit;
                var right = cam.Right;
                var up = -cam.Up;
                // Motion-blurred particles turn their quad along the projected velocity.
                if ((p.Flags & 0x10000) != 0 && p.Velocity.LengthSquared() > 0f)
                {
                    // Projects the particle and a point 128 velocity-steps ahead to the screen,
                    // and turns the quad's axes by the angle between them.
                    float motionNear = MathF.Max(NearLimit, front / unit);
                    float distance = MathF.Max(1f, Projection);
                    var to = CalnoDex.PS1.Ps1GteProjection.Project(
                        Vector3.Transform(EffectGeometry.RetailToWorld(position + p.Velocity / 4096f * 128f), cam.WorldToEye) / unit,
                        distance, motionNear, front / unit).Item1;
                    var from = CalnoDex.PS1.Ps1GteProjection.Project(
                        Vector3.Transform(center, cam.WorldToEye) / unit,
                        distance, motionNear, front / unit).Item1;
                    var screen = to - from;
                    if (screen.LengthSquared() > 0f)
                    {
                        float theta = MathF.Atan2(screen.Y, screen.X);
                        right = cam.Right * MathF.Cos(theta) - cam.Up * MathF.Sin(theta);
                        up = cam.Right * -MathF.Sin(theta) - cam.Up * MathF.Cos(theta);
                    }
                }
                for (int k = 0; k < count && start + k < _def.Records.Length; k++)
                {
                    var record = _def.Records[start + k];
                    var gc = center;
                    var corners = record.Corners;
                    var c0 = Placed(gc + (right * corners[0] + up * corners[1]) * scale);
                    var c1 = Placed(gc + (right * corners[2] + up * corners[3]) * scale);
                    var c2 = Placed(gc + (right * corners[4] + up * corners[5]) * scale);
                    var c3 = Placed(gc + (right * corners[6] + up * corners[7]) * scale);
                    // Records without the semi flag use mode 4, which PresentTo maps to alpha
                    // blending.
                    int mode = record.Semi ? record.Blend : 4;
                    var tint = EffectGeometry.Tint(mode, body);
                    // Depth, when set, overrides Layer. Styles 1-4 shift the detach distance by
                    // ±32 or ±64 units, and styles 5-8 set the half bit.
                    var style = p.Depth != 0 ? p.Depth : p.Layer;
                    int detBits = style switch { 1 => 32, 2 => 64, 3 => -32, 4 => -64, _ => 0 };
                    float bandBias = detBits * unit;
                    var (tl, tr, bl, br) = RecordUv(start + k);
                    // The base detach is one world unit; style 3 makes it 0.75.
                    float detach = 128f * unit + bandBias;
                    int halfBit = style is >= 5 and <= 8 ? 1 : 0;
                    // The quad is split along the c1-c2 diagonal, with UVs top-left, top-right and
                    // bottom-left on the first triangle.
                    output.Add(new EffectTriangle(0, mode, c0, c1, c2,
                        tl,
                        tr,
                        bl,
                        tint,
                        tint,
                        tint,
                        detach,
                        halfBit));
                    output.Add(new EffectTriangle(0, mode, c1, c3, c2,
                        tr,
                        br,
                        bl,
                        tint,
                        tint,
                        tint,
                        detach,
                        halfBit));
                }
            }
        }
        // Renderer triangles come after every particle quad.
        foreach (var instance in _instances)
        {
            foreach (var renderer in instance.Renderers)
            {
                output.AddRange(renderer.Triangles);
            }
        }
    }

    private (Vector2 TL, Vector2 TR, Vector2 BL, Vector2 BR) RecordUv(int index)
    {
        // Returns all-zero UVs for a bad index or an atlas with no width.
        if (index < 0 || index >= _def.Records.Length || _def.AtlasSize.X <= 0f) return default;
        int[] rect = _def.Records[index].Rect;
        // A rectangle is x, y, width, height in atlas pixels: (64, 0, 32, 32) on a 256-wide atlas
        // spans u 0.25 to 0.375.
        Vector2 At(float u, float v) => new((rect[0] + rect[2] * u) / _def.AtlasSize.X,
            (rect[1] + rect[3] * v) / _def.AtlasSize.Y);
        return (At(0f, 0f), At(1f, 0f), At(0f, 1f), At(1f, 1f));
    }

    /// <summary>Ticks the effect and hands its triangles and light to the presentation; a
    /// finished effect draws nothing.</summary>
    public void PresentTo(
        CalnoDex.World.IPortableFieldPresentation? presentation,
        string key,
        string atlasId,
        IReadOnlyList<string> pageTextureIds,
        Func<float, float, Vector3>? sampleAtlasRgb,
        float visibleLines,
        uint effectLayerMask,
        List<EffectTriangle> buffer,
        ref int mostQuads)
    {
        // The effect still ticks with a null renderer camera when the presentation gives no view.
        var cameraView = presentation?.GetCameraView();
        EffectCamera? cam = cameraView is { } cv
            ? new EffectCamera(cv.Position, cv.Forward, cv.FovDegrees, visibleLines)
            : null;
        // When Tick reports nothing left, an empty span is drawn under the key so the
        // presentation's last triangles are replaced.
        if (!Tick(cam))
        {
            presentation?.DrawTriangles(key, ReadOnlySpan<CalnoDex.World.PortableTriangle>.Empty, effectLayerMask, 0f);
            return;
        }
        // Without a presentation or a camera view the effect ticks but draws nothing.
        if (presentation is null || cameraView is null) return;
        var view = new EffectViewCamera(cameraView.Value.Position, cameraView.Value.Right, cameraView.Value.Up,
            cameraView.Value.Forward, cameraView.Value.ViewMatrix, cameraView.Value.WorldMatrix,
            cameraView.Value.FovDegrees, cameraView.Value.Near, visibleLines);
        BuildTriangles(view, buffer);
        // Keeps the largest quad count seen, at two triangles per quad.
        mostQuads = Math.Max(mostQuads, buffer.Count / 2);
        var portable = new CalnoDex.World.PortableTriangle[buffer.Count];
        Vector3 lightPosition = Vector3.Zero, lightColour = Vector3.Zero;
        int lightSamples = 0;
        for (int i = 0; i < buffer.Count; i++)
        {
            var triangle = buffer[i];
            // Texture 0 is the atlas and n > 0 is page n - 1; anything else has no texture.
            string? texture = triangle.Texture == 0 ? atlasId
                : triangle.Texture > 0 && triangle.Texture - 1 < pageTextureIds.Count ? pageTextureIds[triangle.Texture - 1] : null;
            // Modes 1 and 3 are additive, 2 subtractive, and every other mode alpha-blended.
            var blend = triangle.Mode is 1 or 3 ? CalnoDex.World.PortableFieldBlend.SourcePlusDestination
                : triangle.Mode == 2 ? CalnoDex.World.PortableFieldBlend.SourceMinusDestination
                : CalnoDex.World.PortableFieldBlend.AlphaBlend;
            portable[i] = new CalnoDex.World.PortableTriangle(texture, blend, triangle.A, triangle.B, triangle.C,
                triangle.Ua, triangle.Ub, triangle.Uc, triangle.Ca, triangle.Cb, triangle.Cc,
                triangle.Pull, triangle.Layer > 0);
            // Only additive triangles feed the light. The colour sums the atlas sample at the UV
            // centroid times the first vertex colour, and the position averages the centroids:
            // centroids (0,0,0) and (2,0,0) place it at (1,0,0).
            if (triangle.Mode is 1 or 3)
            {
                var sampled = triangle.Texture == 0 && sampleAtlasRgb is not null
                    ? sampleAtlasRgb((triangle.Ua.X + triangle.Ub.X + triangle.Uc.X) / 3f,
                        (triangle.Ua.Y + triangle.Ub.Y + triangle.Uc.Y) / 3f)
                    : Vector3.One;
                lightColour += new Vector3(
                    sampled.X * triangle.Ca.X,
                    sampled.Y * triangle.Ca.Y,
                    sampled.Z * triangle.Ca.Z);
                lightPosition += (triangle.A + triangle.B + triangle.C) / 3f;
                lightSamples++;
            }
        }
        if (lightSamples > 0) lightPosition /= lightSamples;
        presentation.SetEffectLight(key, lightPosition, lightColour, lightSamples, 8f);
        presentation.DrawTriangles(key, portable, effectLayerMask,
            presentation.EffectEmissionBoost);
    }
}
