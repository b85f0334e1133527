/*
 * Plays a data-driven visual effect in a Godot field scene. The constructor unpacks a dictionary
 * of script bytes, emitters, curves, timelines, anchors, frame tables, quad records and texture
 * programs into arrays. Unless the effect is armed, it also creates one root instance. Each Tick
 * runs every live instance through the shared effect-script interpreter, which calls back through
 * ScriptHost to load and advance timelines, place anchors, fire emitters, step particles and step
 * renderers. Timeline events raise the public callbacks for sound, rumble, colour shifts, camera
 * moves and shake. Draw then turns particles into camera-facing quads, merges in renderer
 * triangles, and hands one triangle list to the scene under a key unique to this effect.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Threading;
using CalnoDex.World;
using Solderen.Games.Vagrant.Runtime;
using EffectCurves = Solderen.Games.Vagrant.Field.EffectCurves;

namespace Solderen.Games.Vagrant.Scenes.Field;

public sealed partial class FieldEffect : Node3D
{
    /// <summary>
    /// The raw effect dictionary is kept after construction so timeline sound and sequence events
    /// can read its "id" entry.
    /// </summary>
    private readonly Godot.Collections.Dictionary _data;
    /// <summary>
    /// Interpreter bytecode. Each script entry is truncated to a byte, so values above 255 keep
    /// only their low eight bits.
    /// </summary>
    private readonly byte[] _script;
    /// <summary>
    /// Each emitter is a flat int array read at fixed offsets: byte pairs become signed 16-bit
    /// bounds through S16, and entries from 8 upward are curve selectors. Fires, renderers and
    /// SetEmitterAnchors all share the same arrays, so a write to one emitter is seen by every
    /// later use.
    /// </summary>
    private readonly List<int[]> _emitters = [];
    /// <summary>
    /// Curve tables. Curve samples them through EffectCurves.Sample by id, and StartRenderer also
    /// indexes them directly as id minus one.
    /// </summary>
    private readonly List<int[]> _curves = [];
    private readonly Godot.Collections.Array _timelines;
    private readonly Godot.Collections.Array _anchors;
    /// <summary>
    /// Indexed by table, then by frame. Each frame row holds the quad count at [0] and the first
    /// index into _records at [1].
    /// </summary>
    private readonly int[][][] _frames;
    /// <summary>
    /// One sprite quad per record. Corners holds four (across, down) pairs, and Rect holds x, y,
    /// width and height in atlas pixels. When Semi is false, Draw ignores Blend and uses mode 4.
    /// </summary>
    private readonly (int[] Corners, int[] Rect, bool Semi, int Blend)[] _records;
    /// <summary>
    /// Texture animation programs. The top four bits of each word are the opcode that StepProgram
    /// and StepTexture switch on. Words are read as Int64 so a set top bit survives the cast to
    /// uint.
    /// </summary>
    private readonly uint[][] _programs;
    /// <summary>
    /// Three start/end pairs, one per axis, that UpdateForces lerps into _gravityNow. All zero when
    /// the data has no header.
    /// </summary>
    private readonly int[] _gravity = new int[6];
    private readonly int[] _drag = new int[2];
    private readonly int[] _remap = new int[4];
    private readonly int _gravityCurve;
    private readonly int _dragCurve;
    /// <summary>
    /// Capped at 16 because Instance.Anchors has 16 slots. It stays zero without a header, so
    /// InitAnchors and UpdateAnchors then touch no anchor.
    /// </summary>
    private readonly int _anchorCount;
    /// <summary>
    /// Stays zero when "atlas_size" is missing. In that case Draw skips every particle and RecordUv
    /// returns zeroed coordinates.
    /// </summary>
    private readonly Vector2 _atlasSize;
    private readonly List<Texture2D> _pageTextures = [];
    /// <summary>
    /// Maps a page name to a 1-based index into _pageTextures. Triangle.Texture can then use 0 for
    /// the atlas, a positive value for a page, and a negative value for no texture.
    /// </summary>
    private readonly Dictionary<string, int> _pages = [];
    private readonly List<string> _rendererKinds = [];
    /// <summary>
    /// Triples of row brightness factors. StandardRows picks one by the low three bits of emitter
    /// byte 199.
    /// </summary>
    private readonly List<int[]> _standardColours = [];
    private readonly List<int[]> _envelopes = [];
    private readonly List<byte[]> _rumbles = [];
    /// <summary>
    /// Instances are added while Tick is iterating, by SpawnSibling, StartPart and pending timeline
    /// children. For that reason Tick walks a snapshot, and new instances first run on the
    /// following tick.
    /// </summary>
    private readonly List<Instance> _instances = [];
    /// <summary>
    /// Never empty: when no targets are passed, the source entity stands in as the only target.
    /// </summary>
    private readonly List<Entity> _targets;
    /// <summary>
    /// Entries 1 to 32 hold each curve sampled at the counter of the latest Fire. Entry 0 is never
    /// filled and stays zero, so selector 0 always lerps to the start bound.
    /// </summary>
    private readonly int[] _curveTable = new int[33];
    private readonly RandomNumberGenerator _random = new();
    /// <summary>
    /// The static counter is bumped atomically, so every effect gets its own scene key. Its
    /// triangles can then be replaced or removed without touching other effects.
    /// </summary>
    private readonly string _key = "effect" + Interlocked.Increment(ref _effectCount);
    private static int _effectCount;
    public FieldScene Scene;

    private readonly Godot.Texture2D _atlas;
    /// <summary>
    /// Set only by UpdateForces and read by TickParticles. Both stay zero until the script asks for
    /// a force update.
    /// </summary>
    private Vector3 _gravityNow;
    private int _dragNow;

    /// <summary>
    /// Shared with the script: ScriptHost.Mode reads and writes this field directly.
    /// </summary>
    public int Mode;

    /// <summary>Modes 1 to 3 pick a flank emitter (43 to 45) for the script; None picks none, and ends a held mode such as a chant's.</summary>
    public static class Flank
    {
        public const int None = 0;
    }

    /// <summary>
    /// When positive, Draw reprojects particle corners whose view depth (in 1/128-unit steps) is
    /// nearer than this limit. Zero or below disables the correction.
    /// </summary>
    public float NearLimit;

    public float Projection;
    public Action Released;
    public Action<EventActor, int, Vector3, int> ColourShift;

    /// <summary>
    /// _camera is a live provider of the camera view. _home is its view captured once, when Camera
    /// is initialised, and is the view that verb 14 returns to.
    /// </summary>
    private readonly Func<(Vector3 Eye, Vector3 Target, float Zoom)> _camera;
    private (Vector3 Eye, Vector3 Target, float Zoom) _home;
    // The camera move of timeline cues 13 and 14 is 001's EffectCameraMove.
    private readonly Solderen.Games.Vagrant.Field.EffectCameraMove _cameraMove = new();

    public Action<byte[]> Rumble;

    public Action<string, Vector3?> Sound;

    public Action<int> Sequence;

    public Action SequenceEnded;
    public Action<int, Vector3, int> SkyShift;

    public Action<EventActor, int, int, bool> Trail;

    public Action<Vector3> RevealTrap;
    public Action<EventActor, int> WeaponGlow;
    public Action<int> HoldPlatforms;
    public Action<EventActor, int> ActorSound;
    /// <summary>
    /// The previous actor-sound pick, passed by reference so PickActorSound can compare against it.
    /// It starts at -1, before any pick.
    /// </summary>
    private int _lastActorSound = -1;

    /// <summary>
    /// Used as the source of parts started on an armed effect before any instance exists.
    /// </summary>
    private readonly Entity _source;
    /// <summary>
    /// Rebuilt from scratch on each Draw, and also read by CastLight for the glow light.
    /// </summary>
    private readonly List<Triangle> _triangles = [];
    private OmniLight3D _light;
    /// <summary>
    /// Fetched from the atlas on first use and decompressed if needed, because CastLight reads
    /// pixels from it.
    /// </summary>
    private Image _atlasImage;
    // The screen shake of timeline type 13 is 001's EffectShake.
    private readonly Solderen.Games.Vagrant.Field.EffectShake _shake = new();

    /// <summary>
    /// Set only by Finish. Once true, Tick and StartPart do nothing more.
    /// </summary>
    public bool Finished { get; private set; }

    public required FieldContent Content
    {
        get;
        init;
    }

    /// <summary>
    /// Resolves an anchor's "actor" number to an actor. It is consulted only for anchors whose
    /// entity choice is 0.
    /// </summary>
    public Func<int, EventActor> Slot { get; init; }

    /// <summary>
    /// Supplies candidate actors for colour-shift track type 8. The source and all targets are
    /// filtered out of it.
    /// </summary>
    public Func<IEnumerable<EventActor>> Bystanders { get; init; }

    public Func<(Vector3 Eye, Vector3 Target, float Zoom)> Camera
    {
        get => _camera;
        // The home view is sampled at the moment the initializer assigns Camera. Later camera
        // changes do not move the home view.
        init
        {
            _camera = value;
            if (value is not null)
            {
                _home = value();
            }
        }
    }

    /// <summary>
    /// Non-null only while the camera move has a current view and the effect is not finished. Eye
    /// and target come from the move, but zoom always stays the home zoom.
    /// </summary>
    public (Vector3 Eye, Vector3 Target, float Zoom)? View => _cameraMove.Current is { } view && !Finished ? (view.Eye.ToGodot(), view.Target.ToGodot(), _home.Zoom) : null;
    /// <summary>
    /// Set when a sound event of kind 2 starts a sequence. _ExitTree checks it to raise
    /// SequenceEnded exactly when a sequence was started.
    /// </summary>
    public bool SequenceStarted
    {
        get;
        private set;
    }

    /// <summary>
    /// Set by timeline verb 0 or 1 and never cleared within this class.
    /// </summary>
    public bool Struck
    {
        get;
        private set;
    }
    /// <summary>
    /// Copied from the shake helper on every tick, and reset to zero by Clear and Finish.
    /// </summary>
    public Vector4 Shake
    {
        get;
        private set;
    }

    /// <summary>
    /// Running peak, updated on each Draw, of the triangle list size halved.
    /// </summary>
    public int MostQuads
    {
        get;
        private set;
    }

    public float MostShake
    {
        get;
        private set;
    }

    private int _ticks;

    /// <summary>
    /// Counts ticks taken while neither finished nor idle. Tick finishes the effect once the count
    /// passes 900.
    /// </summary>
    public int Ticks => _ticks;

    /// <summary>
    /// An armed effect creates no root instance. Its instances come only from StartPart, and when
    /// none remain it becomes Idle instead of Finished.
    /// </summary>
    public bool Armed
    {
        get;
    }

    public bool Idle => Armed && _instances.Count == 0;

    /// <summary>
    /// Reads the required keys script, emitters, curves, frames, records, programs, timelines and
    /// anchors. The keys envelopes, rumbles, header, atlas_size, renderers, colours and pages are
    /// optional. A non-armed effect gets one root instance starting at byte offset entry, with the
    /// first target as its target.
    /// </summary>
    public FieldEffect(Godot.Collections.Dictionary data, Godot.Texture2D atlas, Entity source, List<Entity> targets, int entry = 0, Func<string, Texture2D> texture = null, bool armed = false)
    {
        Armed = armed;
        _source = source;
        _data = data;
        var script = data["script"].AsGodotArray();
        _script = new byte[script.Count];
        for (int i = 0; i < script.Count; i++)
        {
            _script[i] = (byte)script[i].AsInt32();
        }

        foreach (var e in data["emitters"].AsGodotArray())
        {
            _emitters.Add(Ints(e.AsGodotArray()));
        }

        foreach (var curve in data["curves"].AsGodotArray())
        {
            _curves.Add(Ints(curve.AsGodotArray()));
        }

        // The default of an empty array lets a missing optional list load as empty rather than
        // failing.
        foreach (var envelope in data.GetValueOrDefault("envelopes", new Godot.Collections.Array()).AsGodotArray())
        {
            _envelopes.Add(Ints(envelope.AsGodotArray()));
        }

        foreach (var rumble in data.GetValueOrDefault("rumbles", new Godot.Collections.Array()).AsGodotArray())
        {
            _rumbles.Add(Array.ConvertAll(Ints(rumble.AsGodotArray()), b => (byte)b));
        }

        {
            var frames = data["frames"].AsGodotArray();
            _frames = new int[frames.Count][][];
            for (int i = 0; i < frames.Count; i++)
            {
                var rows = frames[i].AsGodotArray();
                _frames[i] = new int[rows.Count][];
                for (int j = 0; j < rows.Count; j++)
                {
                    _frames[i][j] = Ints(rows[j].AsGodotArray());
                }
            }
        }

        {
            var records = data["records"].AsGodotArray();
            _records = new (int[], int[], bool, int)[records.Count];
            for (int i = 0; i < records.Count; i++)
            {
                var item = records[i].AsGodotDictionary();
                // Each record's corners and rect become int arrays, and semi and blend are
                // converted from the stored Variants.
                _records[i] = (Ints(item["corners"].AsGodotArray()), Ints(item["rect"].AsGodotArray()), (bool)item["semi"], (int)item["blend"]);
            }
        }

        {
            var programs = data["programs"].AsGodotArray();
            _programs = new uint[programs.Count][];
            for (int i = 0; i < programs.Count; i++)
            {
                var program = programs[i].AsGodotArray();
                _programs[i] = new uint[program.Count];
                for (int j = 0; j < program.Count; j++)
                {
                    _programs[i][j] = (uint)program[j].AsInt64();
                }
            }
        }

        _timelines = data["timelines"].AsGodotArray();
        _anchors = data["anchors"].AsGodotArray();
        // Without a header, gravity, drag and remap stay zero, both force curve selectors are 0,
        // and no anchors are placed.
        if (data.TryGetValue("header", out var header))
        {
            var h = header.AsGodotDictionary();
            Array.Copy(Ints(h["gravity"].AsGodotArray()), _gravity, 6);
            Array.Copy(Ints(h["drag"].AsGodotArray()), _drag, 2);
            Array.Copy(Ints(h["remap"].AsGodotArray()), _remap, 4);
            _gravityCurve = h["gravity_curve"].AsInt32();
            _dragCurve = h["drag_curve"].AsInt32();
            // Example: a header that declares 20 anchors still yields 16, the number of slots in
            // Instance.Anchors.
            _anchorCount = Math.Min(16, h["anchors"].AsInt32());
        }

        // Falls back to the source so _targets[0] and per-target timeline spawns always have an
        // entity to use.
        _targets = targets.Count > 0 ? targets : [source];
        if (data.TryGetValue("atlas_size", out var atlasSize))
        {
            _atlasSize = new Vector2(atlasSize.AsGodotArray()[0].AsSingle(), atlasSize.AsGodotArray()[1].AsSingle());
        }

        _atlas = atlas;
        foreach (var kind in data.GetValueOrDefault("renderers", new Godot.Collections.Array()).AsGodotArray())
        {
            _rendererKinds.Add(kind.AsString());
        }

        // Colours load only when the value really is an array; any other type leaves
        // _standardColours empty.
        if (data.GetValueOrDefault("colours").VariantType == Variant.Type.Array)
            foreach (var colour in data["colours"].AsGodotArray())
            {
                _standardColours.Add(Ints(colour.AsGodotArray()));
            }

        // Pages need both a dictionary and a texture loader. The first page gets index 1, so 0
        // stays reserved for the atlas.
        if (data.GetValueOrDefault("pages").VariantType == Variant.Type.Dictionary && texture is not null)
            foreach (var (name, index) in data["pages"].AsGodotDictionary())
            {
                _pages[name.AsString()] = _pageTextures.Count + 1;
                _pageTextures.Add(texture(index.AsString()));
            }

        if (!armed)
        {
            _instances.Add(new() { Pc = entry, Root = true, Source = source, Secondary = source, Target = _targets[0] });
        }
    }

    /// <summary>
    /// Starts the script at byte part × 3, so part 2 begins at offset 6. On a non-armed effect a
    /// part above 0 is ignored once its instances have run out. On an armed effect each part number
    /// starts only once.
    /// </summary>
    public void StartPart(int part)
    {
        if (Finished || !Armed && _instances.Count == 0 && part > 0)
        {
            return;
        }

        if (Armed && !_startedParts.Add(part))
        {
            return;
        }

        var previous = _instances.Count > 0 ? _instances[0] : null;
        // The new part inherits source and target from the oldest live instance. With none live,
        // an armed effect uses the constructor source, and a non-armed one uses a blank entity
        // whose position is its zero Point.
        var source = previous?.Source ?? (Armed ? _source : new());
        var target = previous?.Target ?? _targets[0];
        _instances.Add(new() { Pc = part * 3, Root = true, Source = source, Secondary = source, Target = target });
    }

    /// <summary>
    /// Part numbers already started on an armed effect, so a repeated StartPart for the same part
    /// is ignored.
    /// </summary>
    private readonly HashSet<int> _startedParts = [];

    /// <summary>
    /// Every actor a colour-shift track touched, including null for track 9. Finish resets exactly
    /// these.
    /// </summary>
    private readonly HashSet<EventActor> _shifted = [];

    /// <summary>
    /// Drops all instances and blanks this effect's triangles in the scene. An armed effect stays
    /// usable for later StartPart calls; any other effect finishes.
    /// </summary>
    public void Clear()
    {
        _instances.Clear();
        Shake = Vector4.Zero;
        // Drawing the default (empty) triangle set under the key replaces whatever this effect
        // drew last.
        Scene?.DrawTriangles(_key, default, 0x8_0000, 1f);
        if (!Armed)
        {
            Finish();
        }
    }

    private static int[] Ints(Godot.Collections.Array array)
    {
        var values = new int[array.Count];
        for (var i = 0; i < values.Length; i++)
        {
            values[i] = array[i].AsInt32();
        }

        return values;
    }

    /// <summary>
    /// The id selects a curve and t is the sample position; the sampling itself happens in
    /// EffectCurves.Sample.
    /// </summary>
    private int Curve(int id, int t) => EffectCurves.Sample(_curves, id, t);

    private static int Lerp(int start, int end, int value) => EffectCurves.Lerp(start, end, value);

    /// <summary>
    /// Order per tick: run or drain each instance, step the camera move and the shake, prune dead
    /// instances, then draw. The frame counter rises after Run, so an instance's first script run
    /// sees Frame 0.
    /// </summary>
    public void Tick()
    {
        if (Finished || Idle)
        {
            return;
        }

        // A hard cap: after 900 ticks the effect finishes whatever its instances are doing.
        if (++_ticks > 900)
        {
            Finish();
            return;
        }

        foreach (var instance in _instances.ToArray())
        {
            if (instance.Ended)
            {
                // An ended instance stops rendering at once, but its particles keep moving and
                // dying until none are left.
                instance.Renderers.Clear();
                if (instance.Particles.Count > 0)
                {
                    TickParticles(instance);
                }
            }
            else
            {
                Run(instance);
                instance.Frame++;
            }
        }

        StepCamera();
        StepShake();
        // An instance survives until it has ended and owns no particles and no renderers.
        _instances.RemoveAll(i => i.Ended && i.Particles.Count == 0 && i.Renderers.Count == 0);
        if (_instances.Count == 0)
        {
            // With nothing live, an armed effect blanks its triangles but stays unfinished, so
            // StartPart can start more parts later.
            if (Armed)
            {
                Scene?.DrawTriangles(_key, default, 0x8_0000, 1f);
                return;
            }

            Finish();
            return;
        }

        Draw();
    }

    /// <summary>
    /// Finish also undoes every colour shift this effect applied. It calls ColourShift with mode 8,
    /// a zero shift and zero length for each recorded actor.
    /// </summary>
    private void Finish()
    {
        Finished = true;
        Shake = Vector4.Zero;
        Scene?.DrawTriangles(_key, default, 0x8_0000, 1f);
        foreach (var actor in _shifted)
        {
            ColourShift?.Invoke(actor, 8, Vector3.Zero, 0);
        }

        _shifted.Clear();
    }

    // The effect script is 001's interpreter (EffectScriptVm); this instance answers its calls.
    private void Run(Instance instance) => Solderen.Games.Vagrant.Field.EffectScriptVm.Run(_script, ref instance.Pc, ref instance.Ended,
        instance.Vars, instance.Root, _remap, new ScriptHost(this, instance));

    /// <summary>
    /// Binds one instance to the interpreter's callback interface. The instance's state and the
    /// effect's shared state are exposed through it; a new host is built for each Run.
    /// </summary>
    private sealed class ScriptHost(FieldEffect effect, Instance instance) : Solderen.Games.Vagrant.Field.IEffectScriptHost
    {
        public int Mode { get => effect.Mode; set => effect.Mode = value; }
        public int ParticleCount => instance.Particles.Count;
        public int RendererCount => instance.Renderers.Count;
        // No timeline loaded counts as done.
        public bool TimelineDone => instance.Timeline is null || instance.Timeline.TrueForAll(t => t.Done);
        // Pending spawns run only while a timeline is loaded, so with none loaded none is waited for.
        public int PendingCount => instance.Timeline is null ? 0 : instance.Pending.Count;
        /// <summary>
        /// A sibling is neither root nor a child: it has no Parent and shares the spawning
        /// instance's three entities.
        /// </summary>
        public void SpawnSibling(int pc) => effect._instances.Add(new() { Pc = pc, Source = instance.Source, Secondary = instance.Secondary, Target = instance.Target });
        public void LoadTimeline(int index) => effect.LoadTimeline(instance, index);
        public void ClearTimeline() => instance.Timeline = null;
        public void RunTimeline(int childAt)
        {
            // ChildAt is stored before running the timeline because pending spawns it releases
            // start their children at this byte offset.
            instance.ChildAt = childAt;
            effect.RunTimeline(instance);
        }
        public void InitAnchors() => effect.InitAnchors(instance);
        public void UpdateAnchors() => effect.UpdateAnchors(instance);
        public void TickRenderers() => effect.TickRenderers(instance);
        public void FireEmitter(int emitter) => effect.Fire(instance, emitter, 0, null, 0);
        public void TickParticles() => effect.TickParticles(instance);
        /// <summary>
        /// The curve values come from _curveTable, so forces follow whatever counter the most
        /// recent Fire sampled. Selectors are clamped to 32, the last filled entry.
        /// </summary>
        public void UpdateForces()
        {
            // Example: with gravity pairs (0, 100) on each axis and a curve value at the midpoint
            // of Lerp's range, every axis of _gravityNow lands halfway.
            var gravity = effect._curveTable[Math.Min(32, effect._gravityCurve)];
            effect._gravityNow = new Vector3(Lerp(effect._gravity[0], effect._gravity[1], gravity), Lerp(effect._gravity[2], effect._gravity[3], gravity), Lerp(effect._gravity[4], effect._gravity[5], gravity));
            effect._dragNow = Lerp(effect._drag[0], effect._drag[1], effect._curveTable[Math.Min(32, effect._dragCurve)]);
        }
        // Three 6-bit colour curve selectors for an emitter. Changing them overwrites the shared
        // emitter data, which affects every later Fire from that emitter.
        public void SetEmitterAnchors(int emitter, int a, int b, int c)
        {
            // Out-of-range emitters are ignored. Writes go to offsets 196 to 198, which Fire
            // copies into each new particle's Colours.
            if (emitter >= effect._emitters.Count) return;
            effect._emitters[emitter][196] = a;
            effect._emitters[emitter][197] = b;
            effect._emitters[emitter][198] = c;
        }
        public void OnReleased() => effect.Released?.Invoke();
        public void DecrementParentChildren()
        {
            // Never lets the parent's child count go below zero.
            if (instance.Parent is not null) instance.Parent.Children = Math.Max(0, instance.Parent.Children - 1);
        }
    }

    /// <summary>
    /// Resets the timeline frame, then copies each track's events into fresh int arrays. An index
    /// out of range leaves Timeline null, which the host reports as done.
    /// </summary>
    private void LoadTimeline(Instance instance, int index)
    {
        instance.Timeline = null;
        instance.TimelineFrame = 0;
        if (index < 0 || index >= _timelines.Count)
        {
            return;
        }

        // Each load builds new EffectTrack objects, so cursors and burst counters start fresh.
        instance.Timeline = [];
        foreach (var entry in _timelines[index].AsGodotArray())
        {
            var track = entry.AsGodotDictionary();
            var loaded = new Solderen.Games.Vagrant.Field.EffectTrack { Type = track["type"].AsInt32() };
            foreach (var e in track["events"].AsGodotArray())
            {
                loaded.Events.Add(Ints(e.AsGodotArray()));
            }

            instance.Timeline.Add(loaded);
        }
    }

    /// <summary>
    /// Plays one frame of the loaded timeline. A track in the middle of a burst fires its next
    /// shot. Any other track consumes every event whose frame is at or before TimelineFrame. Queued
    /// child spawns are then counted down, and the frame advances unless the instance is paused.
    /// </summary>
    private void RunTimeline(Instance instance)
    {
        if (instance.Timeline is null)
        {
            return;
        }

        var frame = instance.TimelineFrame;
        foreach (var track in instance.Timeline)
        {
            // Bits 8–15 of the event word give the shot count, at least 1; Fired is passed as the
            // curve counter. Example: a count of 3 fires with counter 0 on the event's frame, then
            // 1 and 2 on the next two frames, and then the burst ends.
            if (track.Firing >= 0)
            {
                var word = Word(track.Events[track.Firing]);
                var count = Math.Max(1, (int)(word >> 8 & 255));
                Fire(instance, (int)(word >> 20 & 63), (int)(word >> 26 & 63), null, track.Fired, (int)(word >> 16 & 15));
                // While paused, Fired does not advance, so the same shot repeats on every frame.
                if (instance.Paused)
                {
                    continue;
                }

                if (++track.Fired >= count)
                {
                    track.Firing = -1;
                }

                continue;
            }

            // Events are taken in order; the first event that lies in the future stops the scan
            // for this track.
            while (track.Cursor < track.Events.Count)
            {
                var e = track.Events[track.Cursor];
                var time = Solderen.Games.Vagrant.Field.EffectScriptVm.EventFrame(track.Type, e);
                if (time > frame)
                {
                    break;
                }

                track.Cursor++;
                // Type 1 starts a burst and fires its first shot at once. The break leaves later
                // events on the track for following frames, so at most one burst starts per track
                // per frame.
                if (track.Type == 1)
                {
                    var word = Word(e);
                    track.Firing = track.Cursor - 1;
                    track.Fired = 0;
                    Fire(instance, (int)(word >> 20 & 63), (int)(word >> 26 & 63), null, 0, (int)(word >> 16 & 15));
                    if (++track.Fired >= Math.Max(1, (int)(word >> 8 & 255)))
                    {
                        track.Firing = -1;
                    }

                    break;
                }

                // Type 3 queues one child per target, with target k delayed k × spacing frames and
                // using table e[0]. A final child for the instance's own target follows with table
                // e[6]. Example: spacing 4 and three targets give delays 0, 4 and 8, then 12.
                if (track.Type == 3)
                {
                    var spacing = e[8];
                    for (var k = 0; k < _targets.Count; k++)
                    {
                        instance.Pending.Add((k * spacing, _targets[k], e[0]));
                    }

                    instance.Pending.Add((_targets.Count * spacing, instance.Target, e[6]));
                }

                if (track.Type == 5 && Rumble is not null)
                {
                    // The rumble word is little-endian from e[0] and e[1]. Its top two bits choose
                    // whose involvement is required, and bits 9–13 index the rumble pattern.
                    var word = e[0] | e[1] << 8;
                    var who = word >> 14;
                    var index = word >> 9 & 31;
                    // Rumble plays only when the chosen party is the actor whose id is "slot:0". A
                    // selector of 0 always plays.
                    var player = who switch
                    {
                        1 => instance.Source.Actor?.Id == "slot:0",
                        2 => instance.Target.Actor?.Id == "slot:0",
                        3 => _targets.Exists(t => t.Actor?.Id == "slot:0"),
                        _ => true
                    };
                    if (player && index < _rumbles.Count)
                    {
                        Rumble(_rumbles[index]);
                    }
                }

                if (track.Type == 4)
                {
                    // Renderer slot, lifetime and emitter come from bit fields of the packed word;
                    // e[4] and e[5] form a little-endian 16-bit parameter.
                    var word = Word(e);
                    StartRenderer(instance, (int)(word >> 18 & 7), (int)(word >> 9 & 511), (int)(word >> 21 & 63), e[4] | e[5] << 8);
                }

                if (track.Type == 13)
                {
                    // Bytes e[4] to e[7] form one little-endian 32-bit word that configures the
                    // shake.
                    _shake.Trigger((uint)(e[4] | e[5] << 8 | e[6] << 16 | e[7] << 24), _curves, Jitter);
                }

                if (track.Type == 2)
                {
                    var word = Word(e);
                    // Bits 9–17 give the sound number and bits 18–19 its kind. When bits 20–21 are
                    // non-zero, the sound is positioned at the anchor named by bits 22–27;
                    // otherwise it plays with no position.
                    var sound = (int)(word >> 9 & 511);
                    var kind = (int)(word >> 18 & 3);
                    Vector3? position = (word >> 20 & 3) == 0 ? null : AnchorAt(instance, (int)(word >> 22 & 63));
                    if (kind == 0)
                    {
                        Sound?.Invoke($"effect_{sound}_p128", position);
                    }

                    if (kind is 1 or 3)
                    {
                        Sound?.Invoke($"fx{_data["id"].AsInt32():d3}_{sound}_p128", position);
                    }

                    // Kind 2 plays no sound; it starts the sequence numbered by the effect id and
                    // marks it started.
                    if (kind == 2 && Sequence is not null)
                    {
                        Sequence(_data["id"].AsInt32());
                        SequenceStarted = true;
                    }
                }

                if (track.Type == 10 && SkyShift is not null)
                {
                    // The colour bytes are centred on 128, so 128 means no change and each channel
                    // lies between about −0.5 and +0.5. Length is a little-endian 16-bit value
                    // from e[2] and e[3].
                    SkyShift(e[7], new Vector3(e[4] - 128, e[5] - 128, e[6] - 128) / 255f, e[2] | e[3] << 8);
                }

                if (track.Type is >= 6 and <= 9 && ColourShift is not null)
                {
                    var length = e[2] | e[3] << 8;
                    var mode = e[7];
                    // The same centring as the sky shift, but scaled by 1/31. Example: a byte of
                    // 159 gives a shift of +1 on that channel.
                    var shift = new Vector3(e[4] - 128, e[5] - 128, e[6] - 128) / 31f;
                    var actors = new List<EventActor>();
                    if (track.Type == 6)
                    {
                        actors.Add(instance.Secondary.Actor);
                    }

                    if (track.Type == 7)
                    {
                        // Track 7 shifts every target when the timeline also has a type-3 spawn
                        // track, and only the instance's own target otherwise.
                        if (instance.Timeline.Exists(t => t.Type == 3))
                        {
                            foreach (var target in _targets)
                            {
                                actors.Add(target.Actor);
                            }
                        }
                        else
                        {
                            actors.Add(instance.Target.Actor);
                        }
                    }

                    if (track.Type == 9)
                    {
                        // Track 9 passes a null actor, which the loop below lets through; tracks 6
                        // to 8 skip actors that are null.
                        actors.Add(null);
                    }

                    if (track.Type == 8 && Bystanders is not null)
                    {
                        foreach (var other in Bystanders())
                        {
                            // Bystanders exclude the source actor and any actor already targeted,
                            // compared by reference.
                            if (!ReferenceEquals(other, instance.Source.Actor) && !_targets.Exists(t => ReferenceEquals(t.Actor, other)))
                            {
                                actors.Add(other);
                            }
                        }
                    }

                    foreach (var actor in actors)
                    {
                        if (track.Type == 9 || actor is not null)
                        {
                            ColourShift(actor, mode, shift, length);
                            // Recorded so Finish can reset the shift when the effect ends.
                            _shifted.Add(actor);
                        }
                    }
                }

                if (track.Type == 12)
                {
                    // The verb is the little-endian word from e[0] and e[1] shifted right by 9.
                    // The anchor verbs check e[2] against 16 before indexing the anchor array.
                    var verb = (e[0] | e[1] << 8) >> 9;
                    if (verb == 5 && e[2] < 16 && instance.Anchors[e[2]] is { } started)
                    {
                        // Marks the anchor as started, so UpdateAnchors stops re-placing it and
                        // begins advancing its path from tick 0.
                        started.Started = true;
                        started.Tick = 0;
                    }

                    if (verb == 6)
                    {
                        // Pausing freezes TimelineFrame and holds any burst on its current shot.
                        // Nothing in this method unpauses the instance.
                        instance.Paused = true;
                    }

                    if (verb is 0 or 1)
                    {
                        Struck = true;
                    }

                    if (verb == 9 && e[2] < 16 && instance.Anchors[e[2]] is { } aimed)
                    {
                        // Clearing Aimed lets the next Aim call pick a fresh end point, as long as
                        // the anchor's flags enable aiming.
                        aimed.Aimed = false;
                    }

                    if (verb == 3 && e[2] < 16 && instance.Anchors[e[2]] is { Actor: { } trailed } trailAnchor)
                    {
                        // The anchor's own bone is passed when it has one, and 64 is passed when
                        // its bone is negative.
                        Trail?.Invoke(trailed, trailAnchor.Bone >= 0 ? trailAnchor.Bone : 64, e[3], true);
                    }

                    if (verb == 4)
                    {
                        Trail?.Invoke(null, 0, 0, false);
                    }

                    if (verb == 2)
                    {
                        RevealTrap?.Invoke(instance.Target.Position());
                    }

                    if (verb == 7)
                    {
                        HoldPlatforms?.Invoke(180);
                    }

                    if (verb == 8 && instance.Source.Actor is not null)
                    {
                        Released?.Invoke();
                    }

                    if (verb == 10)
                    {
                        WeaponGlow?.Invoke(instance.Secondary.Actor, e[2]);
                    }

                    if (verb == 11 && ActorSound is not null)
                    {
                        ActorSound(instance.Secondary.Actor, Solderen.Games.Vagrant.Field.EffectScriptVm.PickActorSound(e[2], ref _lastActorSound, n => _random.RandiRange(0, n - 1)));
                    }

                    if ((verb is 13 or 14) && _camera is not null)
                    {
                        // A move already under way continues from its current view; otherwise it
                        // starts from the live camera. Verb 13 keeps the eye and turns toward
                        // anchor e[2]. Verb 14 returns to the home eye and target. e[3] is passed
                        // to Start alongside the two views.
                        var (eye, target) = _cameraMove.Current is { } view ? (view.Eye.ToGodot(), view.Target.ToGodot()) : (_camera().Eye, _camera().Target);
                        var to = verb == 13 ? (Eye: eye, Target: AnchorAt(instance, e[2])) : (_home.Eye, _home.Target);
                        _cameraMove.Start(eye.ToNumerics(), target.ToNumerics(), to.Eye.ToNumerics(), to.Target.ToNumerics(), e[3], verb == 14);
                    }
                }
            }
        }

        // Walked backwards so RemoveAt does not skip entries. A spawn waits while its frame count
        // is above zero and is released on the frame it reaches zero.
        for (var i = instance.Pending.Count - 1; i >= 0; i--)
        {
            var (frames, target, table) = instance.Pending[i];
            if (frames > 0)
            {
                instance.Pending[i] = (frames - 1, target, table);
                continue;
            }

            instance.Pending.RemoveAt(i);
            // Spawns whose table index is outside the timeline list are dropped without creating a
            // child.
            if (table < _timelines.Count)
            {
                // A child starts at the ChildAt offset, uses the parent's source as both source
                // and secondary, and receives its table number in Vars[1].
                var child = new Instance { Pc = instance.ChildAt, Parent = instance, Source = instance.Source, Secondary = instance.Source, Target = target };
                child.Vars[1] = table;
                instance.Children++;
                _instances.Add(child);
            }
        }

        if (!instance.Paused)
        {
            instance.TimelineFrame++;
        }
    }

    /// <summary>
    /// Returns a value from 0 to jitter − 1. The upper bound of RandiRange is inclusive, hence the
    /// minus one.
    /// </summary>
    private int Jitter(int jitter) => _random.RandiRange(0, jitter - 1);


    /// <summary>
    /// Advances the shake helper with the envelopes and curves, then publishes its current offset
    /// and its peak.
    /// </summary>
    private void StepShake()
    {
        _shake.Step(_envelopes, _curves, Content.Sin, Jitter);
        Shake = _shake.Current.ToGodot();
        MostShake = _shake.MostShake;
    }

    private void StepCamera() => _cameraMove.Step(Content.Cos);

    /// <summary>
    /// Packs an event's bytes into one 32-bit word for the bit-field reads above.
    /// </summary>
    private static uint Word(int[] e) => Solderen.Games.Vagrant.Field.EffectScriptVm.PackWord(e);

    /// <summary>
    /// Creates fresh Anchor objects, which discards any Started, Aimed or Shaped state left from
    /// before.
    /// </summary>
    private void InitAnchors(Instance instance)
    {
        for (var i = 0; i < _anchorCount && i < _anchors.Count; i++)
        {
            instance.Anchors[i] = new Anchor();
            PlaceAnchor(instance, i);
        }
    }

    /// <summary>
    /// Choice 1 is the secondary, choice 2 is the target, and anything else is the source.
    /// </summary>
    private Entity Pick(Instance instance, int choice) => choice switch
    {
        1 => instance.Secondary,
        2 => instance.Target,
        _ => instance.Source
    };

    /// <summary>
    /// Places anchor i from its data. Flags bits 3–4 choose the entity. Bit 2 follows the entity's
    /// position, and bit 4 uses the entity's own bone instead of the data bone. Bit 1 adds a
    /// curve-driven offset, and bits 12–13 and bit 7 set up a path.
    /// </summary>
    private void PlaceAnchor(Instance instance, int i)
    {
        var data = _anchors[i].AsGodotDictionary();
        var anchor = instance.Anchors[i];
        var flags = data["flags"].AsInt32();
        var bone = data["bone"].AsInt32();
        var transform = Ints(data["transform"].AsGodotArray());
        var choice = flags >> 3 & 3;
        Entity entity = null;
        // For choice 0, Slot can supply the actor directly from the anchor's "actor" number; if it
        // returns none, Pick falls back to the source.
        if (choice == 0 && Slot?.Invoke(data["actor"].AsInt32()) is { } slotted)
        {
            entity = new Entity { Actor = slotted };
        }

        entity ??= Pick(instance, choice);
        // Without bit 2, the anchor sits at the source position whatever entity was chosen.
        var position = (flags & 2) != 0 ? entity.Position((flags & 4) != 0 ? -1 : bone) : instance.Source.Position();
        var used = (flags & 4) != 0 ? entity.Bone : bone;
        anchor.Actor = entity.Actor;
        anchor.Bone = used;
        var upright = (flags & 0xC000) == 0x4000;
        // An upright anchor, or one with no bone, turns only by the actor's facing; facing uses
        // 4096 units per full turn and is negated. Otherwise the anchor takes the bone's own
        // basis. Anchors not following an actor keep the identity basis.
        anchor.Basis = (flags & 2) != 0 && entity.Actor is not null
            ? upright || used < 0 ? new Basis(Vector3.Up, -entity.Actor.Facing * Mathf.Tau / 4096f) : entity.Actor.BoneBasis(used)
            : Basis.Identity;
        if ((flags & 1) != 0)
        {
            var curves = Ints(data["curves"].AsGodotArray());
            // The offset lerps transform entries 6 to 11 (start/end pairs for x, y and z) by curve
            // curves[0], sampled at the instance frame. Curve 0 means t = 0, so the start values
            // are used.
            var t = curves[0] > 0 ? Curve(curves[0], instance.Frame) : 0;
            var offset = new Vector3(Lerp(transform[6], transform[7], t), Lerp(transform[8], transform[9], t), Lerp(transform[10], transform[11], t));
            // Bone-attached, non-upright anchors map the offset through the bone. All other
            // anchors rotate the offset by their basis and add it to their position.
            position = (flags & 2) != 0 && entity.Actor is not null && used >= 0 && !upright ? entity.Actor.BonePoint(used, offset) : position + anchor.Basis * offset;
        }

        anchor.From = position;
        anchor.Translation = position;
        Aim(instance, i);
        anchor.Path = (flags >> 12 & 3) != 0;
        var packed = data["packed"].AsInt32();
        var mode = data["mode"].AsInt32();
        // The path limit is the low byte of "packed" plus one, so 0 gives a one-tick path and 255
        // gives 256 ticks.
        anchor.Limit = (packed & 255) + 1;
        anchor.Ease = mode >> 5 & 3;
        anchor.Curve = Ints(data["curves"].AsGodotArray())[1];
        anchor.Reversed = (mode & 128) != 0;
        anchor.Spline = (flags >> 12 & 3) == 2;
        // Spline controls are built only once per Anchor object. Re-placing an unstarted anchor
        // moves From but keeps the first control points.
        if (anchor.Spline && !anchor.Shaped)
        {
            Shape(anchor, packed, data["shape"].AsInt32());
            anchor.Shaped = true;
        }

        // A path anchor with aiming enabled jumps straight to its path point at the current Tick.
        if (anchor.Path && (flags & 128) != 0)
        {
            anchor.Translation = PathPoint(anchor);
        }
    }

    /// <summary>
    /// Sets the anchor's end point. Nothing happens unless flag 128 is set, and an anchor already
    /// aimed is re-aimed only when flag 256 is set. Bits 10–11 pick the entity; flag 512 uses that
    /// entity's own bone instead of the data bone.
    /// </summary>
    private void Aim(Instance instance, int i)
    {
        var anchor = instance.Anchors[i];
        var flags = _anchors[i].AsGodotDictionary()["flags"].AsInt32();
        if ((flags & 128) == 0 || anchor.Aimed && (flags & 256) == 0)
        {
            return;
        }

        var entity = Pick(instance, flags >> 10 & 3);
        anchor.To = entity.Position((flags & 512) == 0 ? _anchors[i].AsGodotDictionary()["bone"].AsInt32() : -1);
        anchor.Aimed = true;
    }

    /// <summary>
    /// Builds both spline control points with EffectCurves from the anchor's From, To and
    /// direction, plus the packed and shape values and the random source.
    /// </summary>
    private void Shape(Anchor anchor, int packed, int shape)
    {
        var (control1, control2) = EffectCurves.BuildSplineControls(anchor.From.ToNumerics(), anchor.To.ToNumerics(), anchor.Reversed,
            packed, shape, Content.Cos, Content.Sin, Rand);
        anchor.Control1 = control1.ToGodot();
        anchor.Control2 = control2.ToGodot();
    }

    /// <summary>
    /// A random int from 0 to 32767 inclusive.
    /// </summary>
    private int Rand() => _random.RandiRange(0, 32767);

    /// <summary>
    /// Evaluates the anchor's path at its Tick out of Limit, using its ease, curve, direction and
    /// spline controls.
    /// </summary>
    private Vector3 PathPoint(Anchor anchor) => EffectCurves.EvaluatePath(anchor.From.ToNumerics(), anchor.To.ToNumerics(), anchor.Reversed,
        anchor.Spline, anchor.Ease, anchor.Curve, anchor.Tick, anchor.Limit, anchor.Control1.ToNumerics(), anchor.Control2.ToNumerics(),
        _curves, Content.Cos).ToGodot();

    /// <summary>
    /// Anchors not yet started are re-placed on every call, so they track moving entities. Started
    /// anchors re-aim and advance along their path. Tick stops at Limit, so the anchor holds at the
    /// end of its path.
    /// </summary>
    private void UpdateAnchors(Instance instance)
    {
        for (var i = 0; i < _anchorCount && i < _anchors.Count; i++)
        {
            var anchor = instance.Anchors[i];
            if (anchor is null)
            {
                continue;
            }

            if (!anchor.Started)
            {
                PlaceAnchor(instance, i);
                continue;
            }

            Aim(instance, i);
            if (anchor.Path && (_anchors[i].AsGodotDictionary()["flags"].AsInt32() & 128) != 0)
            {
                anchor.Translation = PathPoint(anchor);
                if (anchor.Tick < anchor.Limit)
                {
                    anchor.Tick++;
                }
            }
        }
    }

    /// <summary>
    /// When the index is out of range or the slot is empty, falls back to the source position with
    /// no rotation.
    /// </summary>
    private Transform3D AnchorFrame(Instance instance, int index) =>
        index is >= 0 and < 16 && instance.Anchors[index] is { } anchor
            ? new Transform3D(anchor.Basis, anchor.Translation)
            : new Transform3D(Basis.Identity, instance.Source.Position());

    private Vector3 AnchorAt(Instance instance, int index) =>
        index is >= 0 and < 16 && instance.Anchors[index] is { } anchor ? anchor.Translation : instance.Source.Position();

    /// <summary>
    /// Spawns particles from one emitter. Every curve is first resampled at counter, which the
    /// callers pass as the burst shot index, a particle's age, 0 for death bursts, or a renderer's
    /// age. All ranges below are then lerped from those samples.
    /// </summary>
    private void Fire(Instance instance, int index, int scale, Particle parent, int counter, int depth = 0)
    {
        if (index < 0 || index >= _emitters.Count)
        {
            return;
        }

        for (var i = 1; i <= 32; i++)
        {
            _curveTable[i] = Curve(i, counter);
        }

        var e = _emitters[index];
        // Reads two emitter entries as one little-endian signed 16-bit value. Example: 0x34 and
        // 0xFF give −204.
        int S16(int at) => (short)(e[at] | e[at + 1] << 8);
        int Sel(int selector) => Math.Min(32, e[8 + selector]);
        // Example: bounds 4 and 12 at offsets 188 and 190 give 4 at the curve's start value, 12 at
        // its end value, and in between otherwise.
        int Range(int at, int selector) => Lerp(S16(at), S16(at + 2), _curveTable[Sel(selector)]);
        Vector3 Triple(int at, int selector) => new(Range(at, selector), Range(at + 4, selector), Range(at + 8, selector));

        // Picks a random integer between the two lerped bounds, in either order, and returns the
        // bound itself when they match.
        int Between(int at, int selector)
        {
            var low = Range(at, selector);
            var high = Range(at + 4, selector);
            return low != high ? _random.RandiRange(Math.Min(low, high), Math.Max(low, high)) : low;
        }

        Vector3 Random3(int at, int selector)
        {
            var low = Triple(at, selector);
            var high = Triple(at + 12, selector);
            return new Vector3(Rand(low.X, high.X), Rand(low.Y, high.Y), Rand(low.Z, high.Z));
        }

        // The emitter's 32-bit flags come from bytes 4 to 7, low byte first.
        var flags = e[4] | e[5] << 8 | e[6] << 16 | e[7] << 24;
        var every = Range(192, 14);
        // Rate limit on the instance frame. Example: every = 3 fires only on frames 0, 3, 6 and so
        // on; values of 0 or 1 fire every time.
        if (every > 1 && instance.Frame % every != 0)
        {
            return;
        }

        // At most 64 particles per call, and the loop below also stops once the instance holds
        // 255.
        var count = Math.Clamp(Range(188, 13), 0, 64);
        // Origin by the low three flag bits: 1 is the target, 2 is anchor e[200], and 4 is the
        // parent particle (mapped through its anchor when it has one) or the source when there is
        // no parent. Any other value gives the world origin.
        var origin = (flags & 7) switch
        {
            1 => instance.Target.Position(),
            2 => AnchorAt(instance, e[200]),
            4 => parent is not null
                ? parent.Anchor >= 0 ? AnchorFrame(instance, parent.Anchor) * (parent.Position / 4096f) : parent.Position / 4096f
                : instance.Source.Position(),
            _ => Vector3.Zero
        };
        // Attached particles (flag 0x20000) are stored relative to anchor e[200], and Draw maps
        // them back through AnchorFrame each frame. Anchor origins therefore reduce to zero, and
        // parent positions are moved into the anchor's local space.
        var attached = (flags & 0x20000) != 0;
        if (attached && (flags & 7) == 2)
        {
            origin = Vector3.Zero;
        }
        else if (attached && (flags & 7) == 4 && parent is not null)
        {
            origin = AnchorFrame(instance, e[200]).AffineInverse() * origin;
        }

        origin += Triple(24, 0);
        var extent = Triple(36, 1);
        var inner = Range(48, 15) / 4096f;
        var surface = (flags >> 11 & 3) != 0;
        for (var n = 0; n < count && instance.Particles.Count < 255; n++)
        {
            // The spawn shape is chosen by flag bits 3–5, sized by the extent and the inner
            // fraction. Bits 11–12 request the surface only.
            var offset = Shape(flags >> 3 & 7, extent, inner, surface, e[202], e[203]);
            var position = origin + offset;
            var angle = Triple(52, 2);
            var spread = Triple(64, 3);
            var angles = angle + new Vector3(Rand(-spread.X, spread.X), Rand(-spread.Y, spread.Y), Rand(-spread.Z, spread.Z));
            var direction = Rotate(new Vector3(0, 0, 1), angles);
            // Aim mode 1 points outward from the spawn offset, or straight down when the offset is
            // zero. Modes 2 and 3 point at the secondary or the target and apply only the random
            // spread, not the base angle.
            var aim = flags >> 13 & 7;
            if (aim == 1)
            {
                direction = offset.LengthSquared() > 0 ? offset.Normalized() : new Vector3(0, -1, 0);
            }
            else if (aim is 2 or 3)
            {
                // For attached particles the position is local, so the anchor is added back before
                // measuring the direction to the entity.
                var towards = (aim == 2 ? instance.Secondary : instance.Target).Position() - (attached ? AnchorAt(instance, e[200]) + position : position);
                if (towards.LengthSquared() > 0)
                {
                    direction = Rotate(towards.Normalized(), angles - angle);
                }
            }

            // Example: a speed range of 2 to 2 gives a velocity length of 64 in the 4096-scaled
            // particle space.
            float speed = Between(164, 4) * 32;
            // Position is stored ×4096 to match velocity and force units. Scale takes, in order,
            // an explicit scale, then flag bits 26–31, then the parent's scale, then 4. Depth
            // prefers the caller's value, then the parent's.
            var particle = new Particle
            {
                Position = position * 4096f,
                Velocity = direction * speed,
                Force = Random3(76, 5),
                Acceleration = Random3(100, 6),
                Homing = Triple(124, 7) + Random3Symmetric(Triple(136, 8)),
                HomingStrength = Between(172, 9),
                Mass = Math.Max(1, Between(148, 10)),
                GravityScale = Between(156, 11),
                Lifetime = Between(180, 12),
                Program = e[0],
                Table = e[1],
                Death = e[2],
                Every = e[3],
                Flags = flags,
                Scale = scale != 0 ? scale : flags >> 26 != 0 ? flags >> 26 & 63 : parent?.Scale ?? 4,
                Anchor = attached ? e[200] : -1,
                Depth = depth != 0 ? depth : parent?.Depth ?? 0
            };
            // Each particle copies the emitter's three colour curve selectors. SetEmitterAnchors
            // rewrites these same emitter entries.
            for (var c = 0; c < 3; c++)
            {
                particle.Colours[c] = e[196 + c];
            }

            particle.ColourPhase = e[199];
            instance.Particles.Add(particle);
        }
    }

    /// <summary>
    /// Draws a random float between a and b in either order, and skips the draw when they match.
    /// </summary>
    private float Rand(float a, float b) => a != b ? _random.RandfRange(Math.Min(a, b), Math.Max(a, b)) : a;

    private Vector3 Random3Symmetric(Vector3 jitter) =>
        new(Rand(-jitter.X, jitter.X), Rand(-jitter.Y, jitter.Y), Rand(-jitter.Z, jitter.Z));

    private static Vector3 Rotate(Vector3 v, Vector3 angles) => EffectCurves.Rotate(v.ToNumerics(), angles.ToNumerics()).ToGodot();

    private Vector3 Shape(int shape, Vector3 extent, float inner, bool surface, int sides, int points) =>
        EffectCurves.SampleSpawnShape(shape, extent.ToNumerics(), inner, surface, sides, _random.Randf, () => _random.Randfn(0f, 1f),
            (low, high) => _random.RandiRange(low, high)).ToGodot();

    /// <summary>
    /// Integrates each particle in fixed point: velocity = (velocity × (mass − drag) + force ×
    /// 4096) / mass + gravity × gravity scale / 4096. Example: mass 4096 and drag 0 simply add the
    /// force to the velocity each tick. The loop walks a snapshot because child fires add particles
    /// and deaths remove them.
    /// </summary>
    private void TickParticles(Instance instance)
    {
        foreach (var particle in instance.Particles.ToArray())
        {
            float mass = particle.Mass;
            particle.Velocity = (particle.Velocity * (mass - _dragNow) + particle.Force * 4096f) / mass + _gravityNow * particle.GravityScale / 4096f;
            particle.Position += particle.Velocity;
            particle.Force += particle.Acceleration;
            // Homing adds a unit pull toward the homing point, scaled by the strength, to the
            // force. The pull takes effect through velocity on the next tick.
            if (particle.HomingStrength != 0)
            {
                var pull = particle.Homing * 4096f - particle.Position;
                if (pull.LengthSquared() > 0)
                {
                    particle.Force += pull.Normalized() * particle.HomingStrength;
                }
            }

            StepProgram(particle);
            particle.Age++;
            // Every and Death store an emitter index plus one, so 0 means no child emitter. Every
            // fires each tick with the particle's age as the counter.
            if (particle.Every > 0)
            {
                Fire(instance, particle.Every - 1, 0, particle, particle.Age);
            }

            // A lifetime of −1 means the particle lives until its texture program stops. Any other
            // lifetime counts down and dies at zero.
            var dead = particle.Lifetime != -1 ? --particle.Lifetime <= 0 : particle.Stopped;
            if (dead)
            {
                if (particle.Death > 0)
                {
                    Fire(instance, particle.Death - 1, 0, particle, 0);
                }

                instance.Particles.Remove(particle);
            }
        }
    }

    /// <summary>
    /// Advances a particle's texture program. A program index out of range stops the particle at
    /// once. When the current hold has expired, up to 64 words run: opcode 0 sets frame, hold and
    /// layer and yields; 2 loops back to the start; 3 stops; any other opcode is skipped.
    /// </summary>
    private void StepProgram(Particle p)
    {
        if (p.Program >= _programs.Length)
        {
            p.Stopped = true;
            return;
        }

        var program = _programs[p.Program];
        if (p.TimeLeft <= 0 && !p.Stopped)
        {
            for (var step = 0; step < 64 && p.Pc < program.Length; step++)
            {
                var word = program[p.Pc];
                var op = word >> 28;
                if (op == 0)
                {
                    p.Frame = (int)(word & 65535);
                    p.TimeLeft = (int)(word >> 16 & 255);
                    p.Layer = (int)(word >> 24 & 63);
                    p.Pc++;
                    break;
                }

                if (op == 2)
                {
                    p.Pc = 0;
                }
                else if (op == 3)
                {
                    p.Stopped = true;
                    break;
                }
                else
                {
                    p.Pc++;
                }
            }
        }

        // The hold drops by 2 per tick, so a hold of 10 lasts five ticks.
        p.TimeLeft -= 2;
    }

    /// <summary>
    /// With enhanced lighting on, places one shared glow light at the average centre of the
    /// additive triangles (modes 1 and 3). Its colour sums the atlas texel under each triangle's UV
    /// centre, times its first vertex colour. Page and untextured triangles count as white. With
    /// enhanced lighting off, any existing light is hidden.
    /// </summary>
    private void CastLight()
    {
        if (!FieldLighting.Enhanced)
        {
            if (_light is not null)
            {
                _light.Visible = false;
            }

            return;
        }

        if (_light is null)
        {
            _light = new OmniLight3D { Name = "Glow", OmniRange = 8f, OmniAttenuation = 1.5f, ShadowEnabled = false, LightSpecular = 0f };
            AddChild(_light);
            // The light is made top-level so its placement ignores this node's transform.
            _light.TopLevel = true;
        }

        if (_atlasImage is null && _atlas is not null)
        {
            _atlasImage = _atlas.GetImage();
            if (_atlasImage?.IsCompressed() ?? false)
            {
                _atlasImage.Decompress();
            }
        }

        var centre = Vector3.Zero;
        var colour = new Color(0, 0, 0, 0);
        var count = 0;
        foreach (var triangle in _triangles)
        {
            if (triangle.Mode is not (1 or 3))
            {
                continue;
            }

            var texel = Colors.White;
            if (triangle.Texture == 0 && _atlasImage is { } image)
            {
                var uv = (triangle.Ua + triangle.Ub + triangle.Uc) / 3f;
                texel = image.GetPixel(Math.Clamp((int)(uv.X * image.GetWidth()), 0, image.GetWidth() - 1), Math.Clamp((int)(uv.Y * image.GetHeight()), 0, image.GetHeight() - 1));
            }

            var lit = texel * triangle.Ca;
            colour += new Color(lit.R, lit.G, lit.B, 0f);
            centre += (triangle.A + triangle.B + triangle.C) / 3f;
            count++;
        }

        if (count > 0)
        {
            centre /= count;
        }

        FieldLighting.Cast(_light, centre, colour, count);
    }

    /// <summary>
    /// Corners come in the order top-left, top-right, bottom-left, bottom-right, as RecordUv
    /// returns them. The quad is split into triangles 0-1-2 and 1-3-2.
    /// </summary>
    private void Quad(int texture, int mode, Vector3[] p, Vector2[] uv, Color[] c, float pull = 0, int layer = 0)
    {
        _triangles.Add(new(texture, mode, p[0], p[1], p[2], uv[0], uv[1], uv[2], c[0], c[1], c[2], pull, layer));
        _triangles.Add(new(texture, mode, p[1], p[3], p[2], uv[1], uv[3], uv[2], c[1], c[3], c[2], pull, layer));
    }

    /// <summary>
    /// Mode 0 draws at half alpha. Mode 3 scales all four channels, alpha included, by a quarter.
    /// Other modes keep the colour unchanged.
    /// </summary>
    private static Color Tint(int mode, Color colour) => mode switch
    {
        0 => colour with { A = 0.5f },
        3 => colour * 0.25f,
        _ => colour
    };

    private void Draw()
    {
        // The previous frame's triangles are blanked first, so an early return leaves nothing
        // stale on screen.
        Scene?.DrawTriangles(_key, default, 0x8_0000, 1f);
        _triangles.Clear();
        var camera = GetViewport()?.GetCamera3D();
        if (camera is null)
        {
            return;
        }

        var right = camera.GlobalBasis.X;
        var up = camera.GlobalBasis.Y;
        // One effect unit is 1/128 of a world unit; particle positions are additionally scaled by
        // 4096.
        const float unit = 1f / 128f;
        var eye = camera.GlobalTransform.AffineInverse();
        var front = Math.Max(camera.Near * 1.05f, unit);

        // Moves a corner that lies nearer than NearLimit in view space onto the projection's near
        // handling, then converts it back to world space. Corners at or beyond the limit are left
        // unchanged.
        Vector3 Placed(Vector3 world)
        {
            if (NearLimit <= 0)
            {
                return world;
            }

            var view = eye * world / unit;
            if (-view.Z >= NearLimit)
            {
                return world;
            }

            return camera.GlobalTransform * (EventActor.GteProjection(view, Projection, NearLimit, front / unit).Item2 * unit);
        }

        var quads = 0;
        foreach (var instance in _instances)
        {
            foreach (var particle in instance.Particles)
            {
                // A table out of range or a missing atlas size hides the particle. So does a
                // program frame past the table's end.
                if (particle.Table >= _frames.Length || _atlasSize.X <= 0)
                {
                    continue;
                }

                var frames = _frames[particle.Table];
                if (particle.Frame >= frames.Length)
                {
                    continue;
                }

                var count = frames[particle.Frame][0];
                var first = frames[particle.Frame][1];
                var local = particle.Anchor >= 0 ? AnchorFrame(instance, particle.Anchor) * (particle.Position / 4096f) : particle.Position / 4096f;
                var centre = EventActor.RetailSpace * local;
                var colour = new Color(Channel(particle, 0), Channel(particle, 1), Channel(particle, 2), 1f);
                // Example: the default scale 4 makes size one effect unit, so a corner value of 16
                // lies 16/128 world units from the centre.
                var size = particle.Scale / 4f * unit;
                var across = right;
                var down = -up;
                // Flag 0x10000 turns the sprite to follow its motion on screen. The centre and a
                // point 128 velocity steps ahead are both projected, and the sprite axes are
                // rotated by the angle of the difference.
                if ((particle.Flags & 0x10000) != 0 && particle.Velocity.LengthSquared() > 0)
                {
                    var near = Math.Max(NearLimit, front / unit);
                    var heading = EventActor.GteProjection(eye * (EventActor.RetailSpace * (local + particle.Velocity / 4096f * 128f)) / unit, Math.Max(1f, Projection), near, front / unit).Item1
                        - EventActor.GteProjection(eye * centre / unit, Math.Max(1f, Projection), near, front / unit).Item1;
                    if (heading.LengthSquared() > 0)
                    {
                        var angle = Mathf.Atan2(heading.Y, heading.X);
                        across = right * Mathf.Cos(angle) - up * Mathf.Sin(angle);
                        down = right * -Mathf.Sin(angle) - up * Mathf.Cos(angle);
                    }
                }

                for (var i = 0; i < count && first + i < _records.Length; i++)
                {
                    var quad = _records[first + i];
                    var corners = new Vector3[4];
                    for (var k = 0; k < 4; k++)
                    {
                        corners[k] = Placed(centre + (across * quad.Corners[k * 2] + down * quad.Corners[k * 2 + 1]) * size);
                    }

                    // Records that are not semi-transparent use mode 4, which the final pass draws
                    // with Mix blending.
                    var mode = quad.Semi ? quad.Blend : 4;
                    var tint = Tint(mode, colour);
                    // An explicit depth overrides the layer chosen by the texture program.
                    var layer = particle.Depth != 0 ? particle.Depth : particle.Layer;
                    // Layers 1 and 2 pull the quad by +32 and +64 units, and layers 3 and 4 by −32
                    // and −64. The result is added to a base of 128 units.
                    var pull = (layer switch
                    {
                        1 => 32,
                        2 => 64,
                        3 => -32,
                        4 => -64,
                        _ => 0
                    }) * unit;
                    // Layers 5 to 8 set the triangle's layer flag; all other layers clear it.
                    Quad(0, mode, corners, RecordUv(first + i, 0, 0, 1, 1), [tint, tint, tint, tint], 128f * unit + pull, layer is < 5 or > 8 ? 0 : 1);
                    quads++;
                }
            }
        }

        // Renderer triangles are copied after all particle quads and keep their own texture and
        // mode.
        foreach (var instance in _instances)
        {
            foreach (var renderer in instance.Renderers)
            {
                _triangles.AddRange(renderer.Triangles);
            }
        }

        CastLight();
        MostQuads = Math.Max(MostQuads, quads + _triangles.Count / 2 - quads);
        var triangles = new FieldTriangle[_triangles.Count];
        for (var i = 0; i < triangles.Length; i++)
        {
            var t = _triangles[i];
            // Texture 0 is the atlas, positive values select a 1-based page, and negative values
            // draw untextured.
            var texture = t.Texture == 0 ? _atlas : t.Texture > 0 ? _pageTextures[t.Texture - 1] : null;
            // Modes 1 and 3 add, mode 2 subtracts, and every other mode, including 0 and 4, mixes.
            var blend = t.Mode is 1 or 3 ? FieldBlend.Add : t.Mode == 2 ? FieldBlend.Subtract : FieldBlend.Mix;
            triangles[i] = new FieldTriangle(texture, blend, t.A, t.B, t.C, t.Ua, t.Ub, t.Uc, t.Ca, t.Cb, t.Cc, t.Pull, t.Layer > 0);
        }

        // Enhanced lighting passes 3 instead of 1 as the final draw argument.
        Scene?.DrawTriangles(_key, triangles, 0x8_0000, FieldLighting.Enhanced ? 3f : 1f);
    }

    /// <summary>
    /// Removes this effect's triangles from the scene, and closes a sequence only if one was
    /// started.
    /// </summary>
    public override void _ExitTree()
    {
        Scene?.RemoveTriangles(_key);
        if (SequenceStarted)
        {
            SequenceEnded?.Invoke();
        }
    }

    /// <summary>
    /// Maps fractional coordinates inside a record's atlas rectangle to normalised UVs, in the
    /// corner order that Quad expects. Example: rect (64, 32, 16, 16) on a 256×256 atlas gives
    /// (0.25, 0.125) at (0, 0) and (0.3125, 0.1875) at (1, 1).
    /// </summary>
    private Vector2[] RecordUv(int index, float u0, float v0, float u1, float v1)
    {
        if (index < 0 || index >= _records.Length || _atlasSize.X <= 0)
        {
            return new Vector2[4];
        }

        var rect = _records[index].Rect;
        Vector2 At(float u, float v) => new((rect[0] + rect[2] * u) / _atlasSize.X, (rect[1] + rect[3] * v) / _atlasSize.Y);
        return [At(u0, v0), At(u1, v0), At(u0, v1), At(u1, v1)];
    }

    /// <summary>
    /// Selector 0 gives full brightness. Otherwise the curve is sampled at (phase + age) wrapped to
    /// 0–255, plus one, and a value v becomes (2v − 1)/128. Example: 64 gives 127/128, and 0 gives
    /// black.
    /// </summary>
    private float Channel(Particle p, int channel)
    {
        var selector = p.Colours[channel];
        if (selector == 0)
        {
            return 1f;
        }

        var value = Curve(selector, (p.ColourPhase + p.Age & 255) + 1);
        return value != 0 ? (value * 2 - 1) / 128f : 0f;
    }

    /// <summary>
    /// Adds a renderer of the named kind, bound to one emitter. Only the low byte of the lifetime
    /// is kept, and 0 means the renderer never expires on its own. Missing or empty kinds and
    /// out-of-range emitters are ignored.
    /// </summary>
    private void StartRenderer(Instance instance, int index, int lifetime, int emitter, int parameter)
    {
        if (index >= _rendererKinds.Count || _rendererKinds[index].Length == 0 || emitter >= _emitters.Count)
        {
            return;
        }

        var e = _emitters[emitter];
        var kind = _rendererKinds[index];
        var renderer = new Renderer { Kind = kind, E = e, Lifetime = lifetime & 255, Param = parameter };
        // The family is the text before any colon; suffixes such as ":4", ":5", "tiled" or
        // "transposed" select variants later.
        var family = kind.Split(':')[0];
        if (family is "closed_ring" or "surface" or "mirrored_surface" or "rotating_surface")
        {
            renderer.Table = e[202];
            renderer.Program = e[203];
        }
        else
        {
            renderer.Table = e[1];
            renderer.Program = e[0];
        }

        // Row factors sample curve e[199] at evenly spaced indexes, doubled, with 256 clamped to
        // 255. Example: a 9-entry curve and 5 rows read indexes 0, 2, 4, 6 and 8. Without a usable
        // curve, every row gets 255.
        if (family is "surface" or "mirrored_surface" or "rotating_surface")
        {
            var rows = family == "mirrored_surface" ? 9 : 5;
            var curve = e[199];
            renderer.Factors = new int[rows];
            for (var row = 0; row < rows; row++)
            {
                if (curve > 0 && curve <= _curves.Count && _curves[curve - 1].Length != 0)
                {
                    var length = _curves[curve - 1].Length;
                    var last = length >= 2 ? length - 1 : length;
                    var factor = _curves[curve - 1][Math.Min(_curves[curve - 1].Length - 1, last * row / (rows - 1))] * 2;
                    renderer.Factors[row] = factor == 256 ? 255 : factor;
                }
                else
                {
                    renderer.Factors[row] = 255;
                }
            }
        }

        if (family == "trail")
        {
            // The fade has 5 steps for ":5" kinds and 9 otherwise, sampled across curve e[199],
            // with a default of 128 (neutral once divided by 128).
            var steps = kind.EndsWith(":5") ? 5 : 9;
            var curve = e[199];
            renderer.Fade = new int[steps];
            for (var step = 0; step < steps; step++)
            {
                renderer.Fade[step] = curve > 0 && curve <= _curves.Count && _curves[curve - 1].Length != 0
                    ? _curves[curve - 1][Math.Min(_curves[curve - 1].Length - 1, step * Math.Max(1, _curves[curve - 1].Length - 1) / (steps - 1))]
                    : 128;
            }
        }

        instance.Renderers.Add(renderer);
    }

    /// <summary>
    /// Each renderer rebuilds its triangles from scratch, advances its texture program, then draws
    /// by family. Its age and lifetime move afterwards. The loop walks a snapshot because dead
    /// renderers are removed inside it.
    /// </summary>
    private void TickRenderers(Instance instance)
    {
        var camera = GetViewport()?.GetCamera3D();
        foreach (var renderer in instance.Renderers.ToArray())
        {
            renderer.Triangles.Clear();
            StepTexture(renderer);
            switch (renderer.Kind.Split(':')[0])
            {
                case "closed_ring":
                case "ring":
                    RenderRing(instance, renderer);
                    break;
                case "grid":
                    RenderGrid(instance, renderer);
                    break;
                case "surface":
                case "mirrored_surface":
                    RenderSurface(instance, renderer);
                    break;
                case "rotating_surface":
                    RenderRotating(instance, renderer);
                    break;
                case "mesh":
                    RenderMesh(instance, renderer);
                    break;
                case "trail":
                    RenderTrail(instance, renderer, camera);
                    break;
                case "strands":
                    RenderStrands(instance, renderer, camera);
                    break;
            }

            renderer.Age++;
            if (renderer.Lifetime > 0 && --renderer.Lifetime == 0)
            {
                renderer.Alive = false;
            }

            if (!renderer.Alive)
            {
                instance.Renderers.Remove(renderer);
            }
        }
    }

    /// <summary>
    /// Like StepProgram, except that opcode 0 sets the renderer's record to the first record of the
    /// chosen frame, with a 14-bit hold. Opcode 3 returns without moving the program counter, so
    /// the last frame stays until the renderer dies.
    /// </summary>
    private void StepTexture(Renderer r)
    {
        if (r.TimeLeft != 0)
        {
            r.TimeLeft -= 2;
            if (r.TimeLeft > 0)
            {
                return;
            }
        }

        if (r.Program >= _programs.Length)
        {
            return;
        }

        var program = _programs[r.Program];
        for (var step = 0; step < 64 && r.Pc < program.Length; step++)
        {
            var word = program[r.Pc];
            switch (word >> 28)
            {
                case 0:
                    if (r.Table < _frames.Length)
                    {
                        var frames = _frames[r.Table];
                        if ((word & 65535) < frames.Length)
                        {
                            r.Record = frames[(int)(word & 65535)][1];
                        }
                    }

                    r.TimeLeft = (int)(word >> 16 & 16383);
                    r.Pc++;
                    return;
                case 2:
                    r.Pc = 0;
                    break;
                case 3:
                    return;
                default:
                    r.Pc++;
                    break;
            }
        }
    }

    private static int S16(int[] e, int at) => (short)(e[at] | e[at + 1] << 8);

    /// <summary>
    /// Lerps two signed 16-bit bounds by curve E[selector], sampled at the renderer's age unless a
    /// time is given. The selector is used as stored, with no clamping.
    /// </summary>
    private int At(Renderer r, int at, int selector, int time = -1) =>
        Lerp(S16(r.E, at), S16(r.E, at + 2), Curve(r.E[selector], time < 0 ? r.Age : time));

    private Vector3 Triple(Renderer r, int at, int selector, int time = -1) =>
        new(At(r, at, selector, time), At(r, at + 4, selector, time), At(r, at + 8, selector, time));

    private (int, int) Pair(Renderer r, int at, int selector, int time = -1) =>
        (At(r, at, selector, time), At(r, at + 4, selector, time));

    private int RandomBetween(int a, int b) => a != b ? _random.RandiRange(Math.Min(a, b), Math.Max(a, b)) : a;

    /// <summary>
    /// Angles use 4096 units per full turn, so 1024 is a quarter turn.
    /// </summary>
    private static float Sin(float angle) => Mathf.Sin(angle * Mathf.Tau / 4096f);

    private static float Cos(float angle) => Mathf.Cos(angle * Mathf.Tau / 4096f);

    /// <summary>
    /// The base offset at entry 24, plus the target position for origin mode 1, or plus anchor
    /// e[200] for mode 2 or for attached emitters.
    /// </summary>
    private Vector3 Centre(Instance instance, Renderer r, int time = -1)
    {
        var centre = Triple(r, 24, 8, time);
        var flags = r.E[4] | r.E[5] << 8 | r.E[6] << 16;
        if ((flags & 7) == 1)
        {
            centre += instance.Target.Position();
        }

        if ((flags & 7) == 2 || (flags & 0x20000) != 0)
        {
            centre += AnchorAt(instance, r.E[200]);
        }

        return centre;
    }

    /// <summary>
    /// A curve value doubled and capped at 255. With no selector it returns 128, which is 1.0 once
    /// divided by 128.
    /// </summary>
    private int Doubled(Renderer r, int channel) =>
        r.E[196 + channel] != 0 ? Math.Min(255, Curve(r.E[196 + channel], r.Age) * 2) : 128;

    private Color RowColour(Renderer r, int factor)
    {
        // Example: factor 255 with a curve value of 64 gives 255 × 64 / 128 = 127, so about 0.99
        // after the final /128.
        float Channel(int c) => (r.E[196 + c] == 0 ? factor : factor * Curve(r.E[196 + c], r.Age) / 128) / 128f;
        return new Color(Channel(0), Channel(1), Channel(2), 1f);
    }

    /// <summary>
    /// A missing or out-of-range record falls back to blend mode 1, which is additive.
    /// </summary>
    private int RecordBlend(int record) => record < 0 || record >= _records.Length ? 1 : _records[record].Blend;

    /// <summary>
    /// Turns a grid of retail-space points into quads between neighbouring rows and columns. When
    /// closed is set, the last column wraps to the first. The uv callback gets row, column and side
    /// (0 or 1). Atlas-textured lattices draw nothing until StepTexture has chosen a record.
    /// </summary>
    private void Lattice(Renderer r, Vector3[,] points, Color[] rows, Func<int, int, int, Vector2> uv, bool closed, int texture = 0, int mode = -1)
    {
        var height = points.GetLength(0);
        var width = points.GetLength(1);
        var blend = mode >= 0 ? mode : RecordBlend(r.Record);
        if (texture == 0 && r.Record < 0)
        {
            return;
        }

        for (var row = 0; row + 1 < height; row++)
        {
            for (var quad = 0; quad < (closed ? width : width - 1); quad++)
            {
                var next = (quad + 1) % width;
                Vector3[] p =
                [
                    EventActor.RetailSpace * points[row, quad],
                    EventActor.RetailSpace * points[row, next],
                    EventActor.RetailSpace * points[row + 1, quad],
                    EventActor.RetailSpace * points[row + 1, next]
                ];
                Vector2[] texels = [uv(row, quad, 0), uv(row, quad, 1), uv(row + 1, quad, 0), uv(row + 1, quad, 1)];
                // Atlas coordinates are fractions inside the record's rectangle; page coordinates
                // are in page pixels.
                var fractions = texture == 0 ? Fractions(r.Record, texels) : Page(texture, texels);
                var top = Tint(blend, rows[row]);
                var bottom = Tint(blend, rows[row + 1]);
                // The upper row's colour goes on the first two vertices and the lower row's colour
                // below, so colour blends vertically.
                r.Triangles.Add(new(texture, blend, p[0], p[1], p[2], fractions[0], fractions[1], fractions[2], top, top, bottom));
                r.Triangles.Add(new(texture, blend, p[1], p[3], p[2], fractions[1], fractions[3], fractions[2], top, bottom, bottom));
            }
        }
    }

    private Vector2[] Fractions(int record, Vector2[] f)
    {
        var result = new Vector2[f.Length];
        for (var i = 0; i < f.Length; i++)
        {
            // With equal start and end fractions, the first corner from RecordUv is the mapped
            // point itself.
            result[i] = RecordUv(record, f[i].X, f[i].Y, f[i].X, f[i].Y)[0];
        }

        return result;
    }

    private Vector2[] Page(int texture, Vector2[] texels)
    {
        // A null page texture falls back to a size of one, leaving the coordinates unchanged.
        var size = _pageTextures[texture - 1]?.GetSize() ?? Vector2.One;
        var result = new Vector2[texels.Length];
        for (var i = 0; i < texels.Length; i++)
        {
            result[i] = texels[i] / size;
        }

        return result;
    }

    private Color[] StandardRows(Renderer r)
    {
        // Without standard colours, all three rows use full brightness.
        var factors = _standardColours.Count > 0 ? _standardColours[r.E[199] & 7] : [255, 255, 255];
        return [RowColour(r, factors[0]), RowColour(r, factors[1]), RowColour(r, factors[2])];
    }

    /// <summary>
    /// Draws three concentric rings at the inner radius, at a middle fraction, and at the outer
    /// edge. Tilt rotates the height into radius and rise. Closed rings use 16 columns 256 units
    /// apart, which is one full turn. Open rings use 9 columns across an arc.
    /// </summary>
    private void RenderRing(Instance instance, Renderer r)
    {
        var closed = r.Kind.StartsWith("closed", StringComparison.Ordinal);
        var transposed = r.Kind.EndsWith("transposed");
        var tiled = r.Kind.EndsWith("tiled");
        var textureColumns = r.Kind.EndsWith(":4") ? 4 : closed ? 16 : 8;
        var columns = closed ? 16 : 9;
        var middle = At(r, 48, 23) / 4096f;
        var centre = Centre(instance, r);
        var size = Triple(r, 36, 9);
        var growth = Triple(r, 76, 13);
        var acceleration = Triple(r, 100, 14);
        var tilt = Triple(r, 52, 10);
        var (spinLow, spinHigh) = Pair(r, 164, 12);
        // Radius and height grow each tick by their growth plus a speed that itself gains the
        // acceleration, so growth compounds over time.
        r.RadiusSpeed += (int)acceleration.X;
        r.Radius += (int)growth.X + r.RadiusSpeed;
        r.HeightSpeed += (int)acceleration.Y;
        r.Height += (int)growth.Y + r.HeightSpeed;
        var inner = r.Radius + size.X;
        var height = r.Height + size.Y;
        var sin = Sin(tilt.X);
        var cos = Cos(tilt.X);
        var outerY = height * sin;
        var middleReach = height * middle;
        var middleY = middleReach * sin;
        middleReach = middleReach * cos + inner;
        height = height * cos + inner;
        float[] radii = [inner, middleReach, height];
        float[] heights = [0f, middleY, outerY];
        r.Angle += RandomBetween(spinLow, spinHigh);
        var arc = closed ? Vector3.Zero : Triple(r, 64, 11);
        var points = new Vector3[3, columns];
        for (var column = 0; column < columns; column++)
        {
            // For open rings, arc.Y sets the width, centred on the current angle, and arc.X adds a
            // per-column twist. Example: arc.Y = 1024 and arc.X = 0 run from 512 before the angle
            // to 512 after it.
            float angle = closed ? r.Angle + column * 256 : r.Angle + arc.X * column / 8f - arc.Y / 2f + arc.Y * column / 8f;
            for (var ring = 0; ring < 3; ring++)
            {
                points[ring, column] = centre + new Vector3(radii[ring] * Cos(angle), heights[ring], radii[ring] * Sin(angle));
            }
        }

        float[] rowV = [0f, middle, 1f];
        var spread = closed ? 16 : 8;
        Lattice(r, points, StandardRows(r), (row, quad, side) =>
            tiled ? new Vector2(side, rowV[row])
            : transposed ? new Vector2(rowV[row], (float)(quad + side) / spread)
            : new Vector2((float)(quad % textureColumns + side) / textureColumns, rowV[row]), closed);
        // E[3] stores an emitter index plus one. When set, particles are fired at the ring centre
        // on every tick, with the renderer's age as the counter.
        if (r.E[3] > 0)
        {
            Fire(instance, r.E[3] - 1, 0, new Particle { Position = centre * 4096f }, r.Age);
        }
    }

    /// <summary>
    /// Returns size, growth, growth step, acceleration and acceleration step, read from fixed
    /// emitter offsets.
    /// </summary>
    private (Vector3 Size, Vector3 Growth, Vector3 GrowthStep, Vector3 Acceleration, Vector3 AccelerationStep) Motion(Renderer r) =>
        (Triple(r, 36, 9), Triple(r, 76, 13), Triple(r, 88, 13), Triple(r, 100, 14), Triple(r, 112, 14));

    private static void Grow(Renderer r, Vector3 growth, Vector3 acceleration)
    {
        r.HeightSpeed += (int)acceleration.Y;
        r.Height += (int)growth.Y + r.HeightSpeed;
        r.RadiusSpeed += (int)acceleration.X;
        r.Radius += (int)growth.X + r.RadiusSpeed;
    }

    /// <summary>
    /// Draws a 9×9 rippling grid on a texture page. Line spacing starts at size plus the
    /// accumulated spacing and widens outward from the centre by the growth step and a rising step.
    /// Sine and cosine waves offset each point. Texture scroll wraps at the page's width and
    /// height.
    /// </summary>
    private void RenderGrid(Instance instance, Renderer r)
    {
        var e = r.E;
        var centre = Centre(instance, r);
        var (size, growth, growthStep, acceleration, accelerationStep) = Motion(r);
        var wave = Triple(r, 52, 10);
        var phase = Triple(r, 64, 11);
        var (rowPhaseX, rowPhaseZ) = Pair(r, 164, 12);
        var (scrollU, scrollV) = Pair(r, 156, 19);
        r.XSpeed += (int)acceleration.X;
        r.XSpacing += (int)growth.X + r.XSpeed;
        r.ZSpeed += (int)acceleration.Y;
        r.ZSpacing += (int)growth.Y + r.ZSpeed;
        r.XPhase += (int)phase.X;
        r.ZPhase += (int)phase.Y;
        var xs = new float[9];
        var zs = new float[9];
        float offset = 0;
        var spacing = size.X + r.XSpacing;
        float step = 0;
        for (var i = 0; i < 5; i++)
        {
            // Example: spacing 10 with no growth gives x offsets of 0, ±10, ±20, ±30 and ±40
            // around the centre.
            xs[4 - i] = centre.X - offset;
            xs[4 + i] = centre.X + offset;
            offset += spacing;
            spacing += step + growthStep.X;
            step += accelerationStep.X;
        }

        offset = 0;
        spacing = size.Y + r.ZSpacing;
        step = 0;
        for (var i = 0; i < 5; i++)
        {
            zs[4 - i] = centre.Z - offset;
            zs[4 + i] = centre.Z + offset;
            offset += spacing;
            spacing += step + growthStep.Y;
            step += accelerationStep.Y;
        }

        var points = new Vector3[9, 9];
        float rowX = r.XPhase;
        float rowZ = r.ZPhase;
        for (var line = 0; line < 9; line++)
        {
            var x = rowX;
            var z = rowZ;
            rowX += rowPhaseX;
            rowZ += rowPhaseZ;
            for (var column = 0; column < 9; column++)
            {
                points[line, column] = new Vector3(xs[column] + Sin(x) * wave.X, centre.Y, zs[line] + Cos(z) * wave.Y);
                x += phase.X;
                z += phase.Y;
            }
        }

        var width = Math.Max(1, S16(e, 148));
        var height = Math.Max(1, S16(e, 152));
        var u = S16(e, 172) + r.UScroll;
        var v = S16(e, 176) + r.VScroll;
        r.UScroll = (r.UScroll + scrollU) % width;
        r.VScroll = (r.VScroll + scrollV) % height;
        // The page name is built from bits of emitter bytes 202, 203 and 199. When no page has
        // that name, the grid is not drawn.
        if (!_pages.TryGetValue($"{e[202] & 7}_{e[203] & 7}_{e[199] >> 2 & 1}", out var page))
        {
            return;
        }

        var colour = new Color(Doubled(r, 0) / 128f, Doubled(r, 1) / 128f, Doubled(r, 2) / 128f, 1f);
        var rows = new Color[9];
        Array.Fill(rows, colour);
        // UVs are in page pixels, spanning the configured width and height across 8 cells, offset
        // by the current scroll.
        Lattice(r, points, rows, (row, quad, side) => new Vector2(u + width * (quad + side) / 8f, v + height * row / 8f), false, page, e[199] & 3);
    }

    /// <summary>
    /// Ring 0 is the equator and ring 4 the pole; k steps by an eighth of π, so 16 values go once
    /// around the circle.
    /// </summary>
    private static Vector3 Hemisphere(int ring, int k)
    {
        var a = ring * Mathf.Pi / 8f;
        var b = k * Mathf.Pi / 8f;
        return new Vector3(Mathf.Cos(a) * Mathf.Cos(b), Mathf.Sin(a), Mathf.Cos(a) * Mathf.Sin(b));
    }

    /// <summary>
    /// Draws a dome of 5 rings, from the equator to the pole. The mirrored kind uses 9 rings, from
    /// the top pole through the equator to a flipped bottom pole. The radius and height used for
    /// each row grow outward by the step terms, and each row takes its colour from the renderer's
    /// precomputed factors.
    /// </summary>
    private void RenderSurface(Instance instance, Renderer r)
    {
        var mirrored = r.Kind.StartsWith("mirrored", StringComparison.Ordinal);
        var rows = mirrored ? 9 : 5;
        var textureColumns = r.Kind.EndsWith(":4") ? 4 : 16;
        var centre = Centre(instance, r);
        var (size, growth, growthStep, acceleration, accelerationStep) = Motion(r);
        Grow(r, growth, acceleration);
        var height = r.Height + size.Y;
        var radius = r.Radius + size.X;
        float radiusStep = 0;
        float heightStep = 0;
        var points = new Vector3[rows, 16];
        var colours = new Color[rows];
        for (var line = 0; line < rows; line++)
        {
            var ring = mirrored ? line < 5 ? 4 - line : line - 4 : line;
            float sign = mirrored && line >= 5 ? -1 : 1;
            for (var k = 0; k < 16; k++)
            {
                var point = Hemisphere(ring, k);
                points[line, k] = centre + new Vector3(point.X * radius, sign * point.Y * height, point.Z * radius);
            }

            radiusStep += accelerationStep.X;
            radius += radiusStep + growthStep.X;
            heightStep += accelerationStep.Y;
            height += heightStep + growthStep.Y;
            colours[line] = RowColour(r, r.Factors[line]);
        }

        Lattice(r, points, colours, (row, quad, side) => new Vector2((float)(quad % textureColumns + side) / textureColumns, (float)row / (rows - 1)), true);
    }

    /// <summary>
    /// Draws a column of five stacked 16-point rings. Each ring rises by the accumulated height,
    /// widens by the radius steps, and turns by a twist that accelerates from ring to ring. The
    /// whole column spins by a random amount each tick.
    /// </summary>
    private void RenderRotating(Instance instance, Renderer r)
    {
        var textureColumns = r.Kind.EndsWith(":4") ? 4 : 16;
        var centre = Centre(instance, r);
        var (size, growth, growthStep, acceleration, accelerationStep) = Motion(r);
        var twist = Triple(r, 64, 11);
        var (spinLow, spinHigh) = Pair(r, 164, 12);
        Grow(r, growth, acceleration);
        var height = r.Height + size.Y;
        var radius = r.Radius + size.X;
        r.Angle += RandomBetween(spinLow, spinHigh);
        float angle = r.Angle;
        float turn = 0;
        float turnStep = 0;
        float heightStep = 0;
        float radiusStep = 0;
        float y = 0;
        var points = new Vector3[5, 16];
        var colours = new Color[5];
        for (var line = 0; line < 5; line++)
        {
            for (var k = 0; k < 16; k++)
            {
                points[line, k] = centre + new Vector3(radius * Cos(angle + k * 256), y, radius * Sin(angle + k * 256));
            }

            heightStep += accelerationStep.Y;
            height += heightStep + growthStep.Y;
            y += height;
            radiusStep += accelerationStep.X;
            radius += radiusStep + growthStep.X;
            turnStep += twist.Z;
            turn += turnStep + twist.Y;
            angle += turn + twist.X;
            colours[line] = RowColour(r, r.Factors[line]);
        }

        Lattice(r, points, colours, (row, quad, side) => new Vector2((float)(quad % textureColumns + side) / textureColumns, row / 4f), true);
    }

    /// <summary>
    /// Draws a tetrahedron scaled per axis by the corner size, with its first vertex pointing down.
    /// Each face is split into four triangles through the edge midpoints, which have their own
    /// scale. Tips take one colour and midpoints another. Nothing is drawn until a record is set.
    /// </summary>
    private void RenderMesh(Instance instance, Renderer r)
    {
        if (r.Record < 0)
        {
            return;
        }

        var centre = Centre(instance, r);
        var corners = Triple(r, 36, 9);
        var middles = Triple(r, 136, 16);
        var tilt = Triple(r, 52, 10);
        r.Rotation += Triple(r, 64, 11);
        var angles = r.Rotation + tilt;
        var spread = 0.7698f;
        Vector3[] tetra =
        [
            new(0, -1, 0),
            new(spread, 1f / 3f, 0),
            new(spread * Cos(1365.33f), 1f / 3f, spread * Sin(1365.33f)),
            new(spread * Cos(2730.67f), 1f / 3f, spread * Sin(2730.67f))
        ];
        // Applied to a vector, the rotations act about X first, then Y, then Z.
        var basis = new Basis(Vector3.Forward, angles.Z * Mathf.Tau / 4096f) * new Basis(Vector3.Up, angles.Y * Mathf.Tau / 4096f) * new Basis(Vector3.Right, angles.X * Mathf.Tau / 4096f);
        Vector3 Corner(int index) => tetra[index] * corners;
        Vector3 Middle(int from, int to) => (tetra[from] + tetra[to]) / 2f * middles;
        Vector3 Place(Vector3 local) => EventActor.RetailSpace * (centre + basis * local);
        // Midpoint colours take their curve ids from the 16-bit values at 76, 80 and 84. An id of
        // 0 gives 1.0.
        float Middling(int at) => (S16(r.E, at) == 0 ? 128 : Math.Min(255, Curve(S16(r.E, at), r.Age) * 2)) / 128f;

        var tip = new Color(Doubled(r, 0) / 128f, Doubled(r, 1) / 128f, Doubled(r, 2) / 128f, 1f);
        var edge = new Color(Middling(76), Middling(80), Middling(84), 1f);
        var mode = RecordBlend(r.Record);
        var tipColour = Tint(mode, tip);
        var edgeColour = Tint(mode, edge);
        var uv = Fractions(r.Record, [new(0.5f, 0), new(0.25f, 0.5f), new(0.75f, 0.5f), new(0, 1), new(0.5f, 1), new(1, 1)]);
        foreach (var (first, second, third) in new[] { (0, 1, 2), (0, 2, 3), (0, 3, 1), (1, 3, 2) })
        {
            var pa = Place(Corner(first));
            var pb = Place(Corner(second));
            var pc = Place(Corner(third));
            var ab = Place(Middle(first, second));
            var bc = Place(Middle(second, third));
            var ca = Place(Middle(third, first));
            r.Triangles.Add(new(0, mode, pa, ab, ca, uv[0], uv[1], uv[2], tipColour, edgeColour, edgeColour));
            r.Triangles.Add(new(0, mode, ab, bc, ca, uv[1], uv[4], uv[2], edgeColour, edgeColour, edgeColour));
            r.Triangles.Add(new(0, mode, ab, pb, bc, uv[1], uv[3], uv[4], edgeColour, tipColour, edgeColour));
            r.Triangles.Add(new(0, mode, ca, bc, pc, uv[2], uv[4], uv[5], edgeColour, edgeColour, tipColour));
        }

        if (r.E[3] > 0)
        {
            Fire(instance, r.E[3] - 1, 0, new Particle { Position = centre * 4096f }, r.Age);
        }
    }

    /// <summary>
    /// Builds one four-point spline per strand. Each starts at the renderer centre plus an offset
    /// on the spawn shape and ends at a spread point near the goal. The two inner control points
    /// stay zero until PickControls fills them.
    /// </summary>
    private void PickEnds(Instance instance, Renderer r, int count, int time)
    {
        var flags = r.E[4] | r.E[5] << 8 | r.E[6] << 16;
        var start = Centre(instance, r, time);
        var extent = Triple(r, 36, 9, time);
        var end = Triple(r, 124, 15, time);
        var spread = Triple(r, 136, 16, time);
        // Flag bits 6–8 choose the goal: 192 adds anchor e[201], 128 adds the target position, and
        // any other value keeps the raw offset.
        if ((flags & 448) == 192)
        {
            end += AnchorAt(instance, r.E[201]);
        }
        else if ((flags & 448) == 128)
        {
            end += instance.Target.Position();
        }

        r.Splines.Clear();
        for (var i = 0; i < count; i++)
        {
            Vector3 from;
            // Flag bits 3–5 choose the start shape: 0 is an ellipsoid direction, and 8 is a point
            // on a box face. Any other value is one of several evenly spaced points on a ring; 48
            // takes the count from e[202], anything else uses 4. Ring points are offset by 512
            // units, an eighth of a turn.
            switch (flags & 56)
            {
                case 0:
                {
                    var yaw = _random.Randf() * 4096f;
                    var pitch = _random.Randf() * 4096f;
                    from = new Vector3(extent.X * Cos(pitch) * Cos(yaw), extent.Y * Cos(pitch) * Sin(yaw), extent.Z * Sin(pitch));
                    break;
                }
                case 8:
                {
                    from = new Vector3(Rand(-extent.X, extent.X), Rand(-extent.Y, extent.Y), Rand(-extent.Z, extent.Z));
                    var axis = _random.RandiRange(0, 2);
                    from[axis] = (_random.Randf() < 0.5f ? -1 : 1) * extent[axis];
                    break;
                }
                default:
                {
                    var sides = (flags & 56) == 48 ? Math.Max(1, r.E[202]) : 4;
                    var angle = _random.RandiRange(0, sides - 1) * 4096f / sides + 512f;
                    from = new Vector3(Cos(angle) * extent.X, 0, Sin(angle) * extent.Z);
                    break;
                }
            }

            var to = end + new Vector3(Rand(-spread.X, spread.X), Rand(-spread.Y, spread.Y), Rand(-spread.Z, spread.Z));
            r.Splines.Add([start + from, Vector3.Zero, Vector3.Zero, to]);
        }
    }

    /// <summary>
    /// Sets both inner control points of each spline. Each sits a fraction of the way along the
    /// span (near and far, in 256ths of its length) and reaches sideways at an angle around the
    /// span. Example: near 64 puts the first control a quarter of the way along.
    /// </summary>
    private void PickControls(Renderer r, int time)
    {
        foreach (var spline in r.Splines)
        {
            var span = spline[3] - spline[0];
            var length = span.Length();
            var (near, far) = Pair(r, 164, 12, time);
            var (radius1, radius2) = Pair(r, 148, 18, time);
            var (radius1Spread, radius2Spread) = Pair(r, 156, 19, time);
            var angle = Triple(r, 52, 10, time);
            var angleSpread = Triple(r, 64, 11, time);
            var alongSpread = Triple(r, 76, 13, time);
            var along1 = length * (near + (alongSpread.X != 0 ? Rand(0, alongSpread.X) - alongSpread.X / 2f : 0)) / 256f;
            var along2 = length + length * (far + (alongSpread.Y != 0 ? Rand(0, alongSpread.Y) - alongSpread.Y / 2f : 0)) / 256f;
            var angle1 = angle.X + (angleSpread.X != 0 ? Rand(-angleSpread.X, angleSpread.X) : 0);
            var angle2 = angle.Y + (angleSpread.Y != 0 ? Rand(-angleSpread.Y, angleSpread.Y) : 0);
            var reach1 = radius1 + (radius1Spread != 0 ? Rand(0, radius1Spread) : 0);
            var reach2 = radius2 + (radius2Spread != 0 ? Rand(0, radius2Spread) : 0);
            var forward = length > 0 ? span / length : Vector3.Forward;
            // The side axis is built against Up, or against Right when the span is nearly
            // vertical, so the cross product does not vanish.
            var side = forward.Cross(Mathf.Abs(forward.Y) < 0.9f ? Vector3.Up : Vector3.Right).Normalized();
            var lift = side.Cross(forward);
            spline[1] = spline[0] + side * (Cos(angle1) * reach1) + lift * (Sin(angle1) * reach1) + forward * along1;
            spline[2] = spline[0] + side * (Cos(angle2) * reach2) + lift * (Sin(angle2) * reach2) + forward * along2;
        }
    }

    /// <summary>
    /// Cubic interpolation that passes through p[0] at t = −1, p[1] at 0, p[2] at 1 and p[3] at 2.
    /// Callers subtract one from a 0-to-3 parameter to cover the whole curve.
    /// </summary>
    private static Vector3 Spline(Vector3[] p, float t)
    {
        var a = -t * (t - 1f) * (t - 2f) / 6f;
        var b = (t + 1f) * (t - 1f) * (t - 2f) / 2f;
        var c = -(t + 1f) * t * (t - 2f) / 2f;
        var d = (t + 1f) * t * (t - 1f) / 6f;
        return p[0] * a + p[1] * b + p[2] * c + p[3] * d;
    }

    /// <summary>
    /// Builds a camera-facing strip along the points. Half widths are in screen pixels against a
    /// 224-pixel view height, converted to world size at each point's distance. Untextured ribbons
    /// use texture index −1 and zero UVs.
    /// </summary>
    private void Ribbon(Renderer r, Camera3D camera, IList<Vector3> retailPoints, IList<float> halfWidths, IList<float> texture, IList<Color> colours, int mode, bool textured = true)
    {
        if (camera is null || retailPoints.Count < 2 || textured && r.Record < 0)
        {
            return;
        }

        var points = new Vector3[retailPoints.Count];
        for (var i = 0; i < points.Length; i++)
        {
            points[i] = EventActor.RetailSpace * retailPoints[i];
        }

        var view = camera.GlobalBasis.Z;
        float Pixel(Vector3 p) => 2f * Mathf.Max(0.01f, camera.GlobalPosition.DistanceTo(p)) * Mathf.Tan(Mathf.DegToRad(camera.Fov) / 2f) / 224f;

        Vector3 Side(int n)
        {
            var tangent = points[Math.Min(points.Length - 1, n + 1)] - points[Math.Max(0, n - 1)];
            var side = tangent.Cross(view);
            return side.LengthSquared() > 0 ? side.Normalized() * halfWidths[n] * Pixel(points[n]) : Vector3.Zero;
        }

        for (var i = 0; i + 1 < points.Length; i++)
        {
            var a = Side(i);
            var b = Side(i + 1);
            Vector3[] quad = [points[i] + a, points[i + 1] + b, points[i] - a, points[i + 1] - b];
            Vector2[] texels = [new(texture[i], 0), new(texture[i + 1], 0), new(texture[i], 1), new(texture[i + 1], 1)];
            var uv = textured ? Fractions(r.Record, texels) : new Vector2[4];
            var near = Tint(mode, colours[i]);
            var far = Tint(mode, colours[i + 1]);
            var page = textured ? 0 : -1;
            r.Triangles.Add(new(page, mode, quad[0], quad[1], quad[2], uv[0], uv[1], uv[2], near, far, near));
            r.Triangles.Add(new(page, mode, quad[1], quad[3], quad[2], uv[1], uv[3], uv[2], far, far, near));
        }
    }

    /// <summary>
    /// On the first tick, each trail is given a random duration and a ring buffer of points, with
    /// its head seeded at the spline's start. Until the duration runs out, progress eases along the
    /// spline and a new head point is added each tick. Afterwards the tail shrinks until the trail
    /// is frozen.
    /// </summary>
    private void RenderTrail(Instance instance, Renderer r, Camera3D camera)
    {
        var length = r.Fade.Length;
        if (r.Trails.Count == 0 && r.Age == 0)
        {
            var count = Math.Clamp(S16(r.E, 192), 1, 8);
            PickEnds(instance, r, count, 0);
            PickControls(r, 0);
            var shortest = Lerp(S16(r.E, 180), S16(r.E, 182), 0);
            var longest = Lerp(S16(r.E, 184), S16(r.E, 186), 0);
            var step = Lerp(S16(r.E, 48), S16(r.E, 50), 0) * 4096L;
            foreach (var spline in r.Splines)
            {
                var duration = Math.Max(1, RandomBetween(shortest, longest));
                var points = new Vector3[length];
                points[0] = spline[0];
                // The tuple fields are duration, visible count 1, tail (buffer size − 1), head
                // slot 0, the buffer, progress 0, and the initial step.
                r.Trails.Add((duration, 1, length - 1, 0, points, 0L, step));
            }
        }

        for (var i = 0; i < r.Trails.Count; i++)
        {
            var trail = r.Trails[i];
            if (trail.Tail == 0)
            {
                continue;
            }

            if (r.Age >= trail.Length)
            {
                trail.Tail--;
                if (trail.Tail < trail.Length)
                {
                    trail.Count = Math.Max(0, trail.Count - 1);
                }
            }
            else
            {
                long left = trail.Length - r.Age;
                // The adjustment term is zero when Progress is half of 100663296. The Spline call
                // below maps that progress to t = 2, the last control point, so the head settles
                // on the spline's end as the remaining time runs out.
                trail.Step += (100663296L - trail.Progress * 2L) / (left * left) - trail.Step * 2L / left;
                trail.Progress += trail.Step;
                trail.Head = (trail.Head + 1) % length;
                trail.Points[trail.Head] = Spline(r.Splines[i], trail.Progress / 4096f / 4096f - 1f);
                if (trail.Count < length)
                {
                    trail.Count++;
                }
            }

            r.Trails[i] = trail;
        }

        var halfWidth = Triple(r, 100, 14).X / 2f;
        var colour = new Color(Doubled(r, 0) / 128f, Doubled(r, 1) / 128f, Doubled(r, 2) / 128f, 1f);
        var mode = RecordBlend(r.Record);
        foreach (var trail in r.Trails)
        {
            if (trail.Count < 2)
            {
                continue;
            }

            var points = new List<Vector3>();
            var widths = new List<float>();
            var texture = new List<float>();
            var colours = new List<Color>();
            // Walks the ring buffer backwards from the head, newest point first. Each point's
            // texture coordinate and fade step come from how many steps back it is.
            for (int n = 0, at = trail.Head; n < trail.Count; n++, at = (at + length - 1) % length)
            {
                points.Add(trail.Points[at]);
                widths.Add(halfWidth);
                var age = Math.Max(0, trail.Tail - n);
                texture.Add((float)age / (length - 1));
                colours.Add(colour * (r.Fade[Math.Min(length - 1, age)] / 128f));
            }

            Ribbon(r, camera, points, widths, texture, colours, mode);
            if (r.E[3] > 0)
            {
                Fire(instance, r.E[3] - 1, 0, new Particle { Position = trail.Points[trail.Head] * 4096f }, r.Age);
            }
        }
    }

    /// <summary>
    /// Draws up to 8 ribbons, or thin lines for "lines" kinds, along splines. The end points are
    /// re-picked when the Repick countdown expires or the strand count changes. Control points are
    /// re-picked every tick, and each of the 9 samples per strand is jittered by the wobble.
    /// </summary>
    private void RenderStrands(Instance instance, Renderer r, Camera3D camera)
    {
        var lines = r.Kind.EndsWith("lines");
        var count = Math.Clamp(At(r, 192, 22), 0, 8);
        if (r.Repick <= 0 || r.Splines.Count != count)
        {
            PickEnds(instance, r, count, r.Age);
            r.Repick = S16(r.E, 116);
        }

        r.Repick--;
        PickControls(r, r.Age);
        var wobble = Math.Max(1, At(r, 48, 23));
        var width = Triple(r, 100, 14);
        var colour = new Color(Doubled(r, 0) / 128f, Doubled(r, 1) / 128f, Doubled(r, 2) / 128f, 1f);
        var mode = lines ? 1 : RecordBlend(r.Record);
        foreach (var spline in r.Splines)
        {
            List<Vector3> points = [spline[0]];
            List<float> texture = [0f];
            for (var i = 1; i < 8; i++)
            {
                // Samples the 0-to-3 range in eighths, plus a random offset of up to half the
                // wobble, measured in 4096ths.
                var t = i * 3f / 8f + (_random.RandiRange(0, wobble - 1) - wobble / 2) / 4096f;
                points.Add(Spline(spline, t - 1f));
                texture.Add(t / 3f);
            }

            points.Add(spline[3]);
            texture.Add(1f);
            var widths = new List<float>();
            var colours = new List<Color>();
            for (var i = 0; i < points.Count; i++)
            {
                // Line kinds use a fixed half width of 0.5. Otherwise the width is half the base
                // plus a random half of the extra.
                widths.Add(lines ? 0.5f : width.X / 2f + (width.Y != 0 ? Rand(0, width.Y) / 2f : 0));
                colours.Add(colour);
            }

            Ribbon(r, camera, points, widths, texture, colours, mode, !lines);
        }
    }

    /// <summary>
    /// An actor-bound point, or a fixed point when Actor is null. Bone −1 means the actor's default
    /// position.
    /// </summary>
    public sealed class Entity
    {
        public EventActor Actor;
        public Vector3 Point;
        public int Bone = -1;
        private readonly Dictionary<int, Vector3> _lastSeen = [];

        /// <summary>
        /// Uses the requested bone, or the entity's own bone when the request is negative. Each
        /// live lookup is cached per bone. Once the actor's node is gone, the cached value for that
        /// bone is returned, or Point when none was cached.
        /// </summary>
        public Vector3 Position(int bone = -1)
        {
            var index = bone >= 0 ? bone : Bone;
            if (Actor is null)
            {
                return Point;
            }

            if (!GodotObject.IsInstanceValid(Actor.Node))
            {
                return _lastSeen.TryGetValue(index, out var seen) ? seen : Point;
            }

            // With no bone, an actor that has a skeleton uses bone 0. An actor without one uses
            // its position 150 units down on Y.
            return _lastSeen[index] = index >= 0
                ? Actor.BonePosition(index)
                : Actor.Skeleton is not null ? Actor.BonePosition(0) : Actor.Position + new Vector3(0, -150, 0);
        }
    }

    /// <summary>
    /// One running thread of the effect script. It has its own program counter, frame, variables,
    /// entities, particles, 16 anchor slots, timeline, queued child spawns and renderers. Children
    /// link to their parent only for the child count.
    /// </summary>
    private sealed class Instance
    {
        public int Pc, Frame, Children;
        public Instance Parent;
        public bool Root, Ended;
        public readonly int[] Vars = new int[4];
        public FieldEffect.Entity Source, Secondary, Target;
        public readonly List<FieldEffect.Particle> Particles = [];
        public readonly FieldEffect.Anchor[] Anchors = new FieldEffect.Anchor[16];
        public List<Solderen.Games.Vagrant.Field.EffectTrack> Timeline;
        public readonly List<(int Frames, FieldEffect.Entity Target, int Table)> Pending = [];
        public int TimelineFrame, ChildAt;
        public bool Paused;
        public readonly List<Renderer> Renderers = [];
    }

    /// <summary>
    /// Position, velocity and force are in effect units ×4096. Lifetime −1 ties the particle's life
    /// to its texture program, and Anchor −1 means world space.
    /// </summary>
    private sealed class Particle
    {
        public Vector3 Position, Velocity, Force, Acceleration, Homing;
        public int HomingStrength, Age, Flags;
        public int Program, Table, Pc, TimeLeft, Frame, Death, Every;
        public bool Stopped;
        public int ColourPhase;
        public int Mass = 4096, GravityScale = 4096, Lifetime = -1;
        public int Scale = 4, Anchor = -1;
        public int[] Colours = new int[3];
        public int Depth, Layer;
    }

    /// <summary>
    /// Texture 0 is the atlas, positive values are 1-based pages, and negative values are
    /// untextured. Mode maps to a blend in Draw. A non-zero Layer sets the drawn triangle's layer
    /// flag.
    /// </summary>
    private readonly record struct Triangle(int Texture, int Mode, Vector3 A, Vector3 B, Vector3 C, Vector2 Ua, Vector2 Ub, Vector2 Uc, Color Ca, Color Cb, Color Cc, float Pull = 0, int Layer = 0);

    /// <summary>
    /// Translation is the point other code reads. From and To, with the two spline controls, define
    /// the path that Tick walks up to Limit. Shaped keeps the controls from being rebuilt.
    /// </summary>
    private sealed class Anchor
    {
        public Vector3 Translation, From, To, Control1, Control2;
        public Basis Basis = Basis.Identity;
        public int Bone = -1;
        public bool Path, Spline, Started, Aimed, Shaped, Reversed;
        public int Tick, Limit, Ease, Curve;
        public EventActor Actor;
    }

    /// <summary>
    /// Per-renderer state, reset to these defaults when StartRenderer creates one. Radius, height,
    /// angle, spacing and scroll accumulate from tick to tick. Record is −1 until the texture
    /// program picks a frame. Triangles are rebuilt on every TickRenderers pass.
    /// </summary>
    private sealed class Renderer
    {
        public string Kind = "";
        public int Lifetime, Age, Param, Table, Program, Pc, TimeLeft,
            Radius, RadiusSpeed, Height, HeightSpeed, Angle,
            XSpacing, XSpeed, ZSpacing, ZSpeed, XPhase, ZPhase,
            UScroll, VScroll;
        public Godot.Vector3 Rotation;
        public int[] E = [];
        public bool Alive = true;
        public int Record = -1;
        public int Repick;
        public int[] Factors = [];
        public List<Godot.Vector3[]> Splines = [];
        /// <summary>
        /// Each trail holds its duration, visible point count, tail, head slot, point ring buffer,
        /// and fixed-point progress and step.
        /// </summary>
        public List<(int Length, int Count, int Tail, int Head, Godot.Vector3[] Points, long Progress, long Step)> Trails = [];
        public int[] Fade = [];
        public readonly List<Triangle> Triangles = [];
    }
}
