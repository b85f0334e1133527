/*
 * Draws per-step field effects into the scene's triangle batches: trap floor panels that fade in
 * and out, and ribbon trails that follow actor bones. It also creates effect nodes and connects
 * their callbacks to actors, sounds, the camera and the trail list. The rest serves the flow
 * runtime, presenting, cancelling and skipping event commands. The Trail callback adds to and
 * removes from _trails, which StepTrails consumes each step. Present records each slot's sequence
 * and skip section in _sections, and Skip reads them back to invalidate and drain whole sections.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using CalnoDex;
using CalnoDex.Flow;
using CalnoDex.World;
using Solderen.Games.Vagrant.Runtime;
using TrapPanel = Solderen.Games.Vagrant.Field.RoomTrap;

namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>
/// Presentation surface for room event flows: it presents the engine's commands and reports
/// their completions back to the engine's FlowRuntime.
/// </summary>
public partial class FieldView : Node3D, IScenePresentation, IFlowPresentation<EventCommand>
{
    /// <summary>
    /// Draws the revealed trap panels, stepping through the panel tiles every four steps.
    /// Only panel types below 16 render.
    /// </summary>
    void StepTrapPanels()
    {
        // With no panels, nothing is submitted under TrapPanelKey.
        if (_trapPanels.Count == 0)
        {
            return;
        }
        List<FieldTriangle> triangles = [];
        bool advanced = false;
        foreach (TrapPanel trap in _trapPanels)
        {
            // Revealed panels fade in; cleared or hidden ones fade out.
            trap.Fade = trap.Revealed && !TrapsCleared ? Mathf.Min(128, trap.Fade + 4) : Mathf.Max(0, trap.Fade - 2);
            // Fade is updated before this check, so hidden panels keep fading out while skipped. A
            // revealed panel rises 4 per step and reaches 128 after 32 steps; it falls 2 per step,
            // taking 64 steps back to 0.
            if (trap.Fade == 0 || trap.Type >= 16)
            {
                continue;
            }
            // The clock moves at most once per step, and only when at least one panel is drawn.
            if (!advanced)
            {
                advanced = true;
                _trapPanelClock++;
            }
            // The height comes from the floor at the panel's corner; with no floor found the panel
            // sits at 0.
            float floor = FloorAt(new Vector3(trap.X * 128f, 0f, trap.Z * 128f)) ?? 0f;
            // Frame 0 shows for the first clock ticks, then frames 1 to 5 cycle every four ticks.
            // Clock 8 gives 1 + (2 % 5) = 3, and clock 20 gives 1 + (5 % 5) = 1. With fewer than
            // six tiles, frame 0 is always used.
            int frame = (_trapPanelClock >= 4 && _trapPanelTiles.Length >= 6) ? 1 + ((_trapPanelClock / 4) % 5) : 0;
            // If there are no tiles, the rect is empty and every UV collapses to the origin.
            Rect2 tile = frame < _trapPanelTiles.Length ? _trapPanelTiles[frame] : default;
            // A missing texture uses size one, so the UV division never divides by zero.
            Vector2 size = _trapPanelTexture?.GetSize() ?? Vector2.One;
            // Each panel covers one 128-unit tile, with its corners built in retail units and then
            // mapped by RetailSpace.
            Vector3 Corner(int dx, int dz) => EventActor.RetailSpace * new Vector3(
                trap.X * 128 + dx,
                floor,
                trap.Z * 128 + dz);
            Vector2 Uv(float u, float v) => (tile.Position + new Vector2(u, v) * tile.Size) / size;
            // Grey level is Fade / 128, so a Fade of 64 gives 0.5 on every channel.
            Color colour = new(trap.Fade / 128f, trap.Fade / 128f, trap.Fade / 128f);
            Vector3 farCorner = Corner(128, 128), nearZ = Corner(0, 128);
            Vector3 nearX = Corner(128, 0), origin = Corner(0, 0);
            // The tile is split along its nearZ–nearX diagonal into two triangles with matching
            // UVs.
            triangles.Add(new FieldTriangle(
                _trapPanelTexture,
                FieldBlend.Subtract,
                farCorner,
                nearZ,
                nearX,
                Uv(1, 1), Uv(0, 1), Uv(1, 0),
                colour, colour, colour,
                TrapPanelPull));
            triangles.Add(new FieldTriangle(
                _trapPanelTexture,
                FieldBlend.Subtract,
                nearZ,
                origin,
                nearX,
                Uv(0, 1), Uv(0, 0), Uv(1, 0),
                colour, colour, colour,
                TrapPanelPull));
        }
        Field?.DrawTriangles(
            TrapPanelKey,
            System.Runtime.InteropServices.CollectionsMarshal.AsSpan(triangles),
            EffectLayer,
            1f);
    }

    /// <summary>
    /// Draws the bone trails: each ribbon is cubic-splined from the kept base and tip history,
    /// textured from its atlas strip and brighter toward the newest samples.
    /// </summary>
    void StepTrails()
    {
        // Trails whose counter has run out are retired before the step.
        List<FieldTriangle> triangles = [];
        // Retirement runs before the countdown, so a trail whose Ending drops to 0 this step still
        // draws once. A negative Ending is never counted down.
        _trails.RemoveAll(trail => trail.Ending == 0);
        // The spline point q over the kept history, by 001's weapon-trail rule.
        static Vector3 At(System.Numerics.Vector3[] kept, int q)
            => Solderen.Games.Vagrant.Field.WeaponTrails.CubicAt(kept, q).ToGodot();
        foreach (Trail trail in _trails)
        {
            if (trail.Ending > 0)
            {
                trail.Ending--;
            }
            // History entries 0..6 move to 1..7 and the new sample lands in entry 0.
            Array.Copy(trail.Bases, 0, trail.Bases, 1, 7);
            Array.Copy(trail.Tips, 0, trail.Tips, 1, 7);
            // The base is the bone itself; the tip lies the trail's length back along the bone.
            trail.Bases[0] = trail.Actor.BonePosition(trail.Part);
            // The tip offset is given in bone space along the bone's negative X axis.
            trail.Tips[0] = trail.Actor.BonePoint(trail.Part, new Vector3(-trail.Length, 0f, 0f));
            trail.Count++;
            // Four samples are needed before the first spline segment can be built.
            if (trail.Count >= 4)
            {
                // Each spline point blends four history entries.
                int kept = Math.Min(trail.Count - 3, 5);
                int rings = 2 * kept + 1;
                // CubicAt works on System.Numerics vectors, so the Godot history is converted on
                // every step.
                System.Numerics.Vector3[] bases = Array.ConvertAll(trail.Bases, GodotCrossing.ToNumerics),
                    tips = Array.ConvertAll(trail.Tips, GodotCrossing.ToNumerics);
                // If the strip index lies outside the atlas, the trail draws untextured with zero
                // UVs.
                Texture2D texture = trail.Strip < _trailStrips.Length ? _trailAtlas : null;
                Rect2 strip = texture != null ? _trailStrips[trail.Strip] : default;
                Vector2 size = texture?.GetSize() ?? Vector2.One;
                Vector2 Uv(float across, float along) => texture != null
                    ? (strip.Position + new Vector2(across, along) * strip.Size) / size
                    : Vector2.Zero;
                // Each ring joins spline point q to q + 1 on both the base and tip curves.
                for (int q = 0; q < rings; q++)
                {
                    // The colour brightens in eighth-steps with the rank; the tip edge uses the rank below.
                    Vector3 a = EventActor.RetailSpace * At(bases, q);
                    Vector3 tipA = EventActor.RetailSpace * At(tips, q);
                    Vector3 c = EventActor.RetailSpace * At(bases, q + 1);
                    Vector3 tipC = EventActor.RetailSpace * At(tips, q + 1);
                    // Integer division halves the rank before dividing by 8. With kept 5, q 0
                    // gives rank 12: colour 6/8 and fade 5/8. q 10 gives rank 2: colour 1/8 and
                    // fade 0. The newest end is therefore the brightest.
                    int rank = 2 * kept + 2 - q;
                    Color colour = trail.Colour * (rank / 2 / 8f), fade = trail.Colour * ((rank - 1) / 2 / 8f);
                    // Only RGB is scaled; alpha stays opaque.
                    colour.A = fade.A = 1f;
                    // Base vertices take the ring colour and tip vertices take the dimmer fade.
                    triangles.Add(new FieldTriangle(
                        texture,
                        trail.Blend,
                        a,
                        c,
                        tipA,
                        Uv(0, 0),
                        Uv(0, 1),
                        Uv(1, 0),
                        colour,
                        colour,
                        fade));
                    // This second half closes the quad between base point c and both tips.
                    triangles.Add(new FieldTriangle(
                        texture,
                        trail.Blend,
                        c,
                        tipC,
                        tipA,
                        Uv(0, 1),
                        Uv(1, 1),
                        Uv(1, 0),
                        colour,
                        fade,
                        fade));
                }
            }
        }
        // Every step submits the list, even when it is empty, so the TrailKey batch is replaced
        // each time.
        Field?.DrawTriangles(
            TrailKey,
            System.Runtime.InteropServices.CollectionsMarshal.AsSpan(triangles),
            EffectLayer,
            1f);
    }

    /// <summary>Effects that are not idle yet.</summary>
    public int EffectsPlaying => _effects.FindAll(effect => !effect.Idle).Count;

    /// <summary>Plays one effect animation against a scripted caster.</summary>
    public FieldEffect PlayEffect(int id, EventActor caster, EventActor target, bool fromOrigin = false)
        => PlayEffect(id, caster, target, fromOrigin, -1);

    /// <summary>
    /// A resident effect; some of them play from the struck target back toward the caster.
    /// </summary>
    public FieldEffect PlayResident(int number, EventActor caster, EventActor target,
        int bone = -1, int mode = 0)
    {
        // 23, 25, 40-41 and 44-53 swap caster and target; the rest fly caster to target.
        bool swapped = number is 23 or 25 or 40 or 41 or (>= 44 and <= 53);
        // For example, number 45 plays from the target back toward the caster. Either way the
        // effect id is 0, so it loads effect_000.
        return swapped
            ? PlayEffect(0, target, caster, false, number, bone, mode)
            : PlayEffect(0, caster, target, false, number, bone, mode);
    }

    FieldEffect PlayEffect(
        int id,
        EventActor caster,
        EventActor target,
        bool fromOrigin,
        int resident,
        int bone = -1,
        int mode = 0,
        Vector3? point = null)
    {
        // The id is formatted with three digits, so id 7 looks up effect_007. Id 0 is allowed only
        // for resident effects.
        if ((id <= 0 && resident < 0) || Field == null || !_content.Has($"effect_{id:d3}"))
        {
            return null;
        }
        Godot.Collections.Dictionary data = _content.Data($"effect_{id:d3}");
        Texture2D atlas = data.ContainsKey("atlas") ? _content.Texture(data["atlas"].AsString()) : null;
        // With fromOrigin set, the source is the world origin instead of the caster. The single
        // target is the given point, or else the target actor (falling back to the caster) at the
        // chosen bone. A resident number is multiplied by 3, so resident 12 passes 36.
        FieldEffect effect = new(data, atlas, fromOrigin ? new() { Point = Vector3.Zero }
                : new() { Actor = caster },
            [
                point.HasValue
                    ? new() { Point = point.Value }
                    : new() { Actor = target ?? caster, Bone = bone }
            ],
            resident >= 0 ? resident * 3 : 0,
            path => _content.Texture(path),
            fromOrigin)
        {
            // Slot -5 resolves to the target when there is one, and the caster's own slot resolves
            // to the caster. Any other slot is looked up as "slot:N" among the actors.
            Content = _content.Field,
            Mode = mode,
            Slot = slot => slot == -5 && target != null ? target : slot == caster.Slot ? caster : Actors.GetValueOrDefault($"slot:{slot}"),
            Bystanders = () => Actors.Values,
            ColourShift = (actor, part, colour, mode) =>
            {
                if (actor != null)
                {
                    actor.ColourShift = part;
                    actor.ColourTarget = colour;
                    // The step is at least 1, and a negative mode means an absolute shift, so mode
                    // -3 gives step 3, absolute.
                    actor.ColourStep = Mathf.Max(1, Mathf.Abs(mode));
                    actor.ColourAbsolute = mode < 0;
                    // A relative shift on an actor still returning from a tint also starts
                    // brightening toward the same colour.
                    if (actor.ReturningTint && mode >= 0)
                    {
                        // No attack state of an event actor exists to hold the brightening back.
                        actor.Brightening = true;
                        actor.BrightenTarget = colour;
                    }
                }
            },
            Sound = (name, origin) => PlaySound(name, 127,
                origin is { } at ? PlacedPan(Field.Geometry.ToGlobal(EventActor.RetailSpace * at)) : -1),
            Camera = () => (EventEye, EventLookAt, Gameplay.Projection),
            Sequence = id => _driver.PlaySequence(_content.Field.EffectSequence(id)),
            SequenceEnded = () =>
            {
                // Each ended sequence starts at most one queued camera motion, and only when the
                // world holds a queue of that exact type.
                if (_world.Sequences is Queue<((Vector3 Camera, Vector3 Focus, float Angle) Motion, int Ticks)> queue
                    && queue.Count > 0)
                {
                    ((Vector3 Camera, Vector3 Focus, float Angle) motion, int ticks) = queue.Dequeue();
                    Field?.StartHwCamera(motion.Camera, motion.Focus, motion.Angle, ticks);
                }
            },
            SkyShift = (background, colour, alpha) => TransformPalette("sky", background, colour, alpha),
            // Trails ride the source actor's moving bone.
            Trail = (actor, part, strip, on) =>
            {
                // Trails are keyed by actor, bone part and strip, so a second "on" for the same
                // key is ignored. Blend, length and colour are read from the actor when the trail
                // is created.
                if (!on) _trails.RemoveAll(trail => trail.Actor == actor && trail.Part == part && trail.Strip == strip);
                else if (!_trails.Exists(trail => trail.Actor == actor && trail.Part == part && trail.Strip == strip))
                    _trails.Add(new(actor, part, strip)
                    {
                        Blend = actor.TrailBlend,
                        Length = actor.TrailLength,
                        Colour = actor.TrailColour
                    });
            },
            RevealTrap = TrapSeen,
            WeaponGlow = static (actor, grey) => actor.GlowWeapon(grey),
            HoldPlatforms = frames => _platformHold = frames,
            ActorSound = (actor, sound) => PlayActorSound(actor, $"c{actor.Character:X2}_{sound}_p128"),
            Rumble = envelope => Vibration.Start(envelope, 1)
        };
        // The node joins the scene geometry and is tracked in _effects, where EffectsPlaying
        // counts it until it goes idle.
        effect.Scene = Field;
        Field.Geometry.AddChild(effect);
        _effects.Add(effect);
        return effect;
    }

    /// <summary>
    /// This is cleared by each accepted Skip.
    /// </summary>
    public bool Skippable => _skippable;

    /// <summary>
    /// Counts each Skip call that passed its guard, not each section skipped.
    /// </summary>
    public int Skips { get; private set; }

    /// <summary>Skips every active flow section, one section at a time.</summary>
    public void Skip()
    {
        FlowRuntime<EventWorld, EventCommand> events = _events;
        if (events == null || !_skippable)
        {
            return;
        }
        // Clearing both flags means further calls do nothing until something sets _skippable
        // again.
        _skippable = false;
        _skipRequested = false;
        Skips++;
        // A sorted set gathers each section once and handles sections in ascending order.
        SortedSet<int> sections = [];
        for (int slot = 0; slot < _flows.Length; slot++)
        {
            // Item2 of -1 marks a slot with no skip section.
            if (_sections[slot].Item2 >= 0 && Active(slot))
            {
                sections.Add(_sections[slot].Item2);
            }
        }
        foreach (int section in sections)
        {
            // _world.Skip names the section only while its slots are invalidated and drained, and
            // is reset afterwards.
            _world.Skip = section;
            for (int slot = 0; slot < _flows.Length; slot++)
            {
                if (_sections[slot].Item2 == section && Active(slot))
                {
                    events.Invalidate(slot);
                }
            }
            Drive(events.Drain);
            _world.Skip = -1;
            // After a failure, any remaining sections are left unskipped.
            if (Failure.Length != 0)
            {
                return;
            }
        }
    }

    public void Present(in PresentationReceipt receipt, in EventCommand command)
    {
        if (Failure.Length != 0)
        {
            return;
        }
        // The tuple is taken by reference, so the writes below stay in _sections.
        ref var section = ref _sections[receipt.Slot];
        // A new sequence on the slot clears its skip marker. For example, moving from sequence 4
        // to 5 gives (5, -1), and a "skip" argument of 3 then makes it (5, 3).
        if (section.Item1 != receipt.Sequence)
        {
            section = (receipt.Sequence, -1);
        }
        if (command.Args.TryGetValue("skip", out Variant skip))
        {
            section.Item2 = skip.AsInt32();
        }
        Error error = Present(receipt, command.Type, command.Args, command.Awaited);
        // Only the first failure message is kept.
        if (error != Error.Ok && Failure.Length == 0)
        {
            Fail($"The room event's {command.Type} could not be presented ({error}).");
        }
    }

    public void Cancel(in PresentationReceipt receipt)
    {
        // Lambdas cannot capture an in parameter, so the receipt is copied first.
        PresentationReceipt id = receipt;
        _waits.RemoveAll(wait => wait.Item1 == id);
        _completions.Remove(id);
        // A pending transition is dropped only when it belongs to this receipt.
        if (_transitionReceipt == id)
        {
            _transitionReceipt = null;
            _pendingTransition = null;
        }
        Field.CancelDialogueWait(in receipt);
        Field.CancelCommand(in receipt);
    }

    /// <summary>
    /// Only the first three elements are read, as X, Y and Z.
    /// </summary>
    static Vector3 Retail(Godot.Collections.Array point)
        => new(point[0].AsSingle(), point[1].AsSingle(), point[2].AsSingle());

    /// <summary>Finds the actor named by a command argument, by key or by character id.</summary>
    EventActor Actor(Godot.Collections.Dictionary args, string key = "actor")
    {
        // A missing argument looks up the empty name.
        string name = args.TryGetValue(key, out Variant value) ? value.AsString() : "";
        if (Actors.TryGetValue(name, out EventActor actor))
        {
            return actor;
        }
        // An "id:" name matches when "id:" plus the actor's Character value equals it. With no
        // match, the actor under "slot:1" is returned, or null if there is none.
        if (name.StartsWith("id:", StringComparison.Ordinal))
        {
            foreach (EventActor candidate in Actors.Values)
            {
                if ("id:" + candidate.Character == name)
                {
                    return candidate;
                }
            }
            return Actors.GetValueOrDefault("slot:1");
        }
        // Any other unknown name yields null.
        return null;
    }
}
