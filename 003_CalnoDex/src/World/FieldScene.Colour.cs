using System;
using System.Collections.Generic;
using Godot;
using CalnoDex.Flow;

namespace CalnoDex.World;

public partial class FieldScene : Node3D
{
    /// Sets an actor's compass direction, selecting the nearest prepared clip and
    /// mirrored bank. A clip change keeps its timeline time and advances once so the
    /// player's redraw becomes a timed clip; a static frame change is an immediate redraw.
    public void UpdateCharacterDirection(string id, bool walking = false, float? requestedHeading = null, string? locomotion = null, bool updatePose = true)
    {
        // Runs before any early return, so even an unknown id restores the poses.
        _presentation?.RestorePresentationPoses();
        if (!Actors.TryGetValue(id, out var actor)) { return; }
        // Stored even when a fixed facing wins, so it is the heading used whenever no fixed facing
        // is set.
        if (requestedHeading != null) { ActorHeadings[id] = requestedHeading.Value; }
        // A fixed facing overrides the stored heading without replacing it; an actor with no
        // stored heading faces 0.
        var heading = ActorPhysics.TryGetValue(id, out var fixedState) && fixedState.FixedFacing is { } fixedFacing
            ? fixedFacing
            : ActorHeadings.GetValueOrDefault(id);
        // The rig turns here only when neither its animation nor a turn rate owns the heading.
        if (Rigs.TryGetValue(id, out var turningRig) && !turningRig.AnimationOwnsHeading
            && !ActorTurnRates.ContainsKey(id))
        { turningRig.Rotation = turningRig.Rotation with { Y = heading }; }
        // Without a pose update only the heading and the rig follow; the sprite keeps its clip.
        if (!updatePose || !CharacterSprites.TryGetValue(id, out var sprite)) { return; }
        // Under a turn rate the sprite keeps its presented heading instead of snapping to the
        // target.
        if (ActorTurnRates.ContainsKey(id))
        { heading = SpriteStates[id].PresentedHeading; }
        else
        { SpriteStates[id].PresentedHeading = heading; }
        var worldDirection = new Vector3(Mathf.Sin(heading), 0, Mathf.Cos(heading));
        // Octant of the heading relative to the camera, -4..4: along the camera's X it is 2, along
        // its Z it is 0, and both 4 and -4 mean facing away.
        var aim = (int)Mathf.Round(Mathf.Atan2(worldDirection.Dot(Camera.Basis.X), worldDirection.Dot(Camera.Basis.Z)) / Mathf.Pi * 4);
        var axis = CharacterDefinitions[id].ViewAxis;
        var requested = ActorForcedAnimations.GetValueOrDefault(id, !walking ? "idle" : locomotion ?? "walk");
        // An empty idle name means nothing is changed for idle. A null name still uses "idle".
        if (requested == "idle" && SpriteStates[id].IdleAnimation == "") { return; }
        if (requested == "idle" && SpriteStates[id].IdleAnimation is { Length: > 0 } custom)
            requested = custom;
        // a variant's run is prepared run.0..run.4; without those clips it uses its walk
        if (requested == "run" && (!CharacterClips.TryGetValue(id, out var preparedClips)
                || !preparedClips.ContainsKey("run.0"))
            && !sprite.SpriteFrames.HasAnimation("run.0"))
        { requested = "walk"; }
        // With no prepared set the clip stays as it was and the failure is reported, not thrown.
        if (!_assignedCharacterAssets[id].Directions.TryGetValue(requested,
                out var directions))
        {
            PresentationFailed?.Invoke($"The installed character bank has no prepared animation directions: {requested}"); return;
        }
        // a prepared set's own angular grid maps this compass angle to a clip: the diagonal
        // camera sprite's eight octants, the object and world rigs' N/S/E/W quadrant (and a
        // world rig's four N/S/E/W diagonals), or the side camera's left/right pair
        if (axis == "world")
        {
            var clips = CharacterClips.TryGetValue(id, out var preparedWorldClips)
                && preparedWorldClips.TryGetValue(directions[0], out var first) ? first : default;
            // The tolerance lets a heading of π, whose sine is a tiny negative float, count as
            // positive.
            if (clips.Aim == 2)
            { aim = worldDirection.X < -0.000001f ? -2 : 2; }
            else if (clips.Aim == 4)
            {
                // Quadrant of the heading: 0 gives aim 4, π/2 aim 2, π aim 0, -π/2 aim -2. PosMod
                // keeps negative headings in 0..3.
                aim = Mathf.PosMod((int)Math.Floor((heading + MathF.PI / 4) / (MathF.PI / 2)), 4) switch
                {
                    2 => 0,
                    1 => 2,
                    0 => 4,
                    _ => -2,
                };
            }
            else
            { aim = 4 - Mathf.PosMod((int)Math.Floor((heading + MathF.PI / 8) / (MathF.PI / 4)), 8); }
        }
        else if (axis == "camera")
        { }
        else
        { aim = (axis == "x" ? worldDirection.X : worldDirection.Z) < -0.000001f ? -2 : 2; }
        // Only side aims 1..3 flip; front, back and the camera axis have no side to swap.
        if (MirrorView && axis != "camera")
        { var n = Math.Abs(aim); if (n > 0 && n < 4) { aim = -aim; } }
        // The set is indexed by 4 - |aim|, so it needs five entries; the sign survives only as the
        // mirror.
        var direction = directions[4 - Math.Abs(aim)];
        // A pinned mirror wins. Otherwise aim 0 is never mirrored, and 4 and -4 pick the same clip
        // but differ in mirror.
        var mirror = ActorSpriteMirrors.TryGetValue(id, out var pinned)
            ? pinned : CharacterDefinitions[id].MirrorPositive ? aim > 0 : aim < 0;
        var mirrorChanged = SpriteStates[id].DirectionMirror != mirror;
        if (mirrorChanged) { SpriteStates[id].DirectionMirror = mirror; }
        // the compass feeds only the HUD direction readout
        if (id == PlayerId) { FacingDirection = 4 - Math.Abs(aim); }
        var current = AnimationStates.TryGetValue(id, out var state)
            ? state.Clip : SpriteStates[id].Clip;
        var haveClip = CharacterClips.TryGetValue(id, out var clips2)
            && clips2.TryGetValue(direction, out _);
        // With neither a prepared clip nor a sprite animation of that name the current clip stays,
        // though a mirror change still redraws.
        if (current != direction && (haveClip || sprite.SpriteFrames.HasAnimation(direction)))
        {
            // the time of the clip being left, for the same-behaviour carry across aims
            mirrorChanged = true; var fromClip = current;
            var fromTime = AnimationStates.GetValueOrDefault(id);
            var fromBase = fromClip.LastIndexOf('.');
            // Same behaviour means the names agree up to their last '.', as "walk.1" and "walk.3",
            // and the stored timeline belongs to the clip being left; two names without a '.' both
            // compare as empty.
            var sameBehaviour = fromTime.Clip is { } f && f == fromClip
                && fromClip.AsSpan(0, Math.Max(0, fromBase)).SequenceEqual(direction.AsSpan(0, Math.Max(0, direction.LastIndexOf('.'))));
            var presentation = SpriteStates[id]; presentation.Clip = direction;
            // Marks this Play as a direction selection; finally clears it even when Play throws.
            presentation.SelectingClip = true;
            try
            { if (haveClip) { sprite.Play(clips2[direction].Name); } else { sprite.Play(direction); } }
            finally { presentation.SelectingClip = false; }
            current = direction;
            // preserve the gait step's stance, by its half: both bank clones share
            // their authored step tick, so continuity is within a bank ("4.3" -> "6.3"); a
            // crossing onto another bank's own half starts the next behaviour's step.
            if (sameBehaviour)
            {
                // Only the clip is renamed; the stored time carries over.
                state.Clip = direction; AnimationStates[id] = state;
                var ticks = CharacterClips[id][direction].Ticks;
                // Ticks must be ascending. The frame resumed is the first whose tick reaches Time
                // + 1: ticks [0, 4, 4, 8] at time 3 search 4 and land on frame 1; at time 5 the
                // miss gives frame 3.
                var i = Array.BinarySearch(ticks, (int)state.Tick + 1);
                if (i < 0) { i = ~i; }
                else
                {
                    // a sub-frame timeline's dwell repeats one prepared frame: resume at a frame's
                    // first preparation, so every banked angle holds the frame the walk cycle last drew
                    while (i > 0 && ticks[i - 1] == ticks[i]) { i--; }
                }
                // Past the last tick the frame Play chose stands.
                if (i < ticks.Length) { sprite.Frame = i; }
            }
        }
        // Redraws for a changed mirror or a changed clip.
        if (mirrorChanged) { CharacterFrameChanged(id); }
        // A prepared clip's cues start with their first entered frame when the direction
        // changes: never materialise the retired clip's current event tick as a duplicate.
        if (!AnimationStates.TryGetValue(id, out var pinnedState) || pinnedState.Clip != current)
        {
            // A zero advance enters the new clip's first frame; a failure is reported, not thrown.
            var error = AdvanceCharacterAnimation(id, 0);
            if (error != Error.Ok) { PresentationFailed?.Invoke($"Character timeline {id}: {error}"); }
        }
    }

    public bool PartyFollowImmediate { get; private set; }

    public void SetPartyFollowMode(bool immediate)
    {
        PartyFollowImmediate = immediate;
        // Leaving immediate mode discards the trail, so the next follow starts with none.
        if (!immediate)
        { _trailActor = ""; _trailCursor = _trailCount = 0; }
    }

    // -- the whole screen at a reduced colour depth ------------------------------------
    // a fragment shader reading the drawn screen and quantising it as the VGA's DAC did,
    // dropping each byte's low bits.
    public Error SetColourDepth(int bits)
    {
        // Only 0..8; anything else is rejected before any state changes.
        if (bits is < 0 or > 8) { return Error.InvalidParameter; }
        // 0 and 8 are no quantise at all
        _colourDepthBits = bits is 0 or 8 ? 0 : bits;
        // the game-input path through the same pipeline learns the new depth, or its chrome
        // would keep the depth it was built with
        foreach (var material in _screenPolygonMaterials.Values)
        { material.SetShaderParameter(ColourStepParameter, ColourStep); }
        // Off hides the passes but keeps them for the next depth.
        if (_colourDepthBits == 0)
        {
            if (_colourDepthView != null)
            {
                _colourDepthView.Visible = false;
                _colourDepthCopy.Visible = false;
                _colourDepthFirst.Visible = false;
                _colourDepthFirstCopy.Visible = false;
                _colourDepthFirstAfter.Visible = false;
            }
            return Error.Ok;
        }
        if (ScreenLayer == null) { CreateScreenLayer(); }
        if (_colourDepthView == null)
        {
            // two quantising passes: one placed at the screen warp, one over the screen effect
            (_colourDepthFirstCopy, _colourDepthFirst) = Quantizer();
            (_colourDepthCopy, _colourDepthView) = Quantizer();
            // Copies the first pass's result back so later nodes reading the screen texture see
            // the quantised image.
            _colourDepthFirstAfter = new()
            {
                CopyMode = BackBufferCopy.CopyModeEnum.Viewport,
            };
            ScreenLayer.AddChild(_colourDepthFirstAfter);
            // The first pass takes the warp's slot and the warp shifts three places on, so all
            // three draw just before it.
            var first = ScreenWarp.GetIndex();
            ScreenLayer.MoveChild(_colourDepthFirstCopy, first);
            ScreenLayer.MoveChild(_colourDepthFirst, first + 1);
            ScreenLayer.MoveChild(_colourDepthFirstAfter, first + 2);
            // Read after the first moves, since they shift the effect's index.
            var at = ScreenEffect.GetIndex() + 1;
            ScreenLayer.MoveChild(_colourDepthCopy, at);
            ScreenLayer.MoveChild(_colourDepthView, at + 1);
        }
        foreach (var view in new[] { _colourDepthFirst, _colourDepthView })
        {
            // keep step 2^(8 - bits)
            var material = (ShaderMaterial)view.Material;
            // 3 bits give keep_step 32: byte 255 becomes 224.
            material.SetShaderParameter("keep_step", (float)(1 << (8 - _colourDepthBits)));
            // The view copies the presentation layer's finished output, which under an
            // HDR 2D canvas is LINEAR: the shader converts each value to its sRGB display
            // encoding, steps that, and converts back
            material.SetShaderParameter("linear_canvas", GetViewport()?.UseHdr2D ?? false);
        }
        _colourDepthFirstCopy.Visible = true;
        _colourDepthFirst.Visible = true;
        _colourDepthFirstAfter.Visible = true;
        _colourDepthCopy.Visible = true;
        _colourDepthView.Visible = true;
        return Error.Ok;
    }

    private (BackBufferCopy Copy, ColorRect Rect) Quantizer()
    {
        // A viewport copy gives the rect's screen texture everything drawn before it.
        var copy = new BackBufferCopy { CopyMode = BackBufferCopy.CopyModeEnum.Viewport };
        // Ignore keeps the full-screen rect from taking mouse input.
        var rect = new ColorRect
        { Color = Colors.White, MouseFilter = Control.MouseFilterEnum.Ignore };
        rect.Material = new ShaderMaterial { Shader = new Shader
        {
            Code = """
                shader_type canvas_item;
                render_mode unshaded, blend_disabled;
                uniform sampler2D drawn : hint_screen_texture, filter_nearest, repeat_disable;
                uniform float keep_step = 8.0;
                uniform bool linear_canvas = false;
                void fragment() {
                    vec3 c = clamp(texture(drawn, SCREEN_UV).rgb, 0.0, 1.0);
                    // An HDR 2D canvas holds linear values: the display value is their sRGB encoding.
                    if (linear_canvas) c = mix(c * 12.92, 1.055 * pow(c, vec3(1.0 / 2.4)) - 0.055, step(vec3(0.0031308), c));
                    vec3 q = floor(floor(c * 255.0 + 0.5) / keep_step) * keep_step / 255.0;
                    if (linear_canvas) q = mix(q / 12.92, pow((q + 0.055) / 1.055, vec3(2.4)), step(vec3(0.04045), q));
                    COLOR = vec4(q, 1.0);
                }
                """
        } };
        rect.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        ScreenLayer.AddChild(copy);
        ScreenLayer.AddChild(rect);
        return (copy, rect);
    }

    public int ColourDepth => _colourDepthBits;

    /// <summary>
    /// The same step the views get as keep_step; 0 means no quantise.
    /// </summary>
    private float ColourStep => _colourDepthBits == 0 ? 0 : 1 << (8 - _colourDepthBits);

    public void SetColourTransform(IEnumerable<string> actorIds, ColourTransform transform)
    {
        // grey scale, then the signed offset, then the floor clamp. Geometry and texels are
        // untouched; an identity transform clears the overrides exactly.
        foreach (var actorId in actorIds)
        {
            if (!Actors.TryGetValue(actorId, out var actor)) { continue; }
            foreach (var mesh in actor.FindChildren("*", nameof(MeshInstance3D), true, false))
            {
                if (((MeshInstance3D)mesh).Mesh == null) { continue; }
                for (var s = 0; s < ((MeshInstance3D)mesh).Mesh.GetSurfaceCount(); s++)
                {
                    // Surfaces with other material types are left unchanged.
                    if (((MeshInstance3D)mesh).Mesh.SurfaceGetMaterial(s) is not StandardMaterial3D material) { continue; }
                    // Identity removes any override on the surface, not only one set here.
                    if (transform.Identity)
                    { ((MeshInstance3D)mesh).SetSurfaceOverrideMaterial(s, null); continue; }
                    // The cached material is shared by every surface with the same source material
                    // and Add flag, so its palette parameters are always those of the latest call
                    // that set them.
                    if (!_transformShaders.TryGetValue((material, transform.Add), out var shader))
                    {
                        var built = TransformShader(material, transform.Add);
                        // Billboards and untextured surfaces keep their own material; nothing is
                        // cached, so they are retried on each call.
                        if (built == null) { continue; }
                        _transformShaders[(material, transform.Add)] = shader = built;
                    }
                    // Copied on every call so edits to the source material since the build reach
                    // the override.
                    shader.SetShaderParameter("albedo", material.AlbedoColor);
                    shader.SetShaderParameter("uv1_offset", material.Uv1Offset);
                    shader.SetShaderParameter("distance_fade_min", material.DistanceFadeMinDistance);
                    shader.SetShaderParameter("palette_scale", transform.Scale);
                    shader.SetShaderParameter("palette_grey", transform.Grey);
                    shader.SetShaderParameter("palette_offset", transform.Offset);
                    shader.SetShaderParameter("palette_floor", transform.Floor);
                    ((MeshInstance3D)mesh).SetSurfaceOverrideMaterial(s, shader);
                }
            }
        }
    }

    private static ShaderMaterial? TransformShader(StandardMaterial3D material, bool add)
    {
        if (material.BillboardMode != BaseMaterial3D.BillboardModeEnum.Disabled
            || material.AlbedoTexture == null) { return null; }
        // An additive transform always blends add, whatever the material's own mode.
        List<string> render = [add ? "blend_add" : material.BlendMode switch
        {
            BaseMaterial3D.BlendModeEnum.Add => "blend_add",
            BaseMaterial3D.BlendModeEnum.Sub => "blend_sub",
            _ => "blend_mix",
        }];
        render.Add(material.CullMode switch
        {
            BaseMaterial3D.CullModeEnum.Back => "cull_back",
            BaseMaterial3D.CullModeEnum.Front => "cull_front",
            _ => "cull_disabled",
        });
        render.Add(material.DepthDrawMode == BaseMaterial3D.DepthDrawModeEnum.Disabled
            ? "depth_draw_never" : "depth_draw_opaque");
        if (material.ShadingMode == BaseMaterial3D.ShadingModeEnum.Unshaded) { render.Add("unshaded"); }
        var filter = material.TextureFilter switch
        {
            BaseMaterial3D.TextureFilterEnum.Linear => "filter_linear",
            BaseMaterial3D.TextureFilterEnum.NearestWithMipmaps => "filter_nearest_mipmap",
            BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps => "filter_linear_mipmap",
            _ => "filter_nearest",
        };
        var transparency = material.Transparency switch
        {
            BaseMaterial3D.TransparencyEnum.AlphaScissor => "\tALPHA = albedo.a * texel.a;\n\tALPHA_SCISSOR_THRESHOLD = 0.5;\n",
            BaseMaterial3D.TransparencyEnum.Alpha => "\tALPHA = albedo.a * texel.a;\n",
            _ => "",
        };
        // palette_apply works in sRGB. Grey weights red, green and blue as 2:3:1, so (0.6, 0.3,
        // 0.0) with scale 0 and grey 1 becomes 0.35 in every channel; after the clamp the floor
        // only raises channels.
        var code = $$"""
            shader_type spatial;
            render_mode {{string.Join(", ", render)}};
            uniform vec4 albedo : source_color = vec4(1.0);
            uniform sampler2D texture_albedo : source_color, {{filter}}, repeat_enable;
            uniform vec3 uv1_offset = vec3(0.0);
            uniform float distance_fade_min = 0.0;
            uniform float palette_scale = 1.0;
            uniform float palette_grey = 0.0;
            uniform vec3 palette_offset = vec3(0.0);
            uniform vec3 palette_floor = vec3(0.0);

            vec3 palette_apply(vec3 linear_colour) {
                vec3 c = mix(1.055 * pow(linear_colour, vec3(1.0 / 2.4)) - 0.055, linear_colour * 12.92, lessThan(linear_colour, vec3(0.0031308)));
                c = max(clamp(c * palette_scale + vec3(dot(c, vec3(2.0, 3.0, 1.0) / 6.0)) * palette_grey + palette_offset, 0.0, 1.0), palette_floor);
                return mix(pow((c + 0.055) / 1.055, vec3(2.4)), c / 12.92, lessThan(c, vec3(0.04045)));
            }

            void vertex() {
                UV = UV + uv1_offset.xy;
            {{(material.VertexColorIsSrgb
                    ? "\tif (!OUTPUT_IS_SRGB) { COLOR.rgb = mix(pow((COLOR.rgb + vec3(0.055)) * (1.0 / (1.0 + 0.055)), vec3(2.4)), COLOR.rgb * (1.0 / 12.92), lessThan(COLOR.rgb, vec3(0.04045))); }\n"
                    : "")}}
            }

            void fragment() {
            {{(material.DistanceFadeMode != BaseMaterial3D.DistanceFadeModeEnum.Disabled
                    ? "\tif (-VERTEX.z < distance_fade_min) { discard; }\n" : "")}}    vec4 texel = texture(texture_albedo, UV);
                texel.rgb = palette_apply(texel.rgb);
                texel *= COLOR;
                ALBEDO = albedo.rgb * texel.rgb;
                ROUGHNESS = 1.0;
            {{transparency}}}
            """;
        var shader = new ShaderMaterial { Shader = new Shader { Code = code } };
        // The texture is bound once at build; the cache key ties it to its material.
        shader.SetShaderParameter("texture_albedo", material.AlbedoTexture);
        return shader;
    }

    public bool TryGetActorShape(string actor, out ActorShape shape)
        => _shapes.TryGetValue(actor, out shape!);

    /// <summary>
    /// Creates and stores a shape on first use; TryGetActorShape never creates one.
    /// </summary>
    private ActorShape Shape(string actor)
        => _shapes.TryGetValue(actor, out var shape)
            ? shape : _shapes[actor] = new ActorShape();

    /// The wait's curves: an ease below 4 is a plain shape; from 4 up it picks one of the
    /// four script curves.
    public CameraEase ScriptCurve(int ease)
        => ease < 4
            ? new CameraEase((CameraEaseShape)(ease & 3), 0)
            : CameraCurves[ease - 4 & 3];

    /// What the resident operations are blocking on: the activity waits, the camera
    /// stills, the fades and the pictures.
    public string CommandWaits =>
        $"activity [{string.Join(", ", _activityWaits.ConvertAll(
            w => $"{w.Actor}:{w.Activity}={Activity(w.Actor)}"))}] "
        + $"camera [{string.Join(", ", _cameraStillWaits.ConvertAll(
            w => $"{w.Mask:x}/{CameraStill:x}"))}] fade {_fadeWaits.Count} "
        + $"pictures {_pictureWaits.Count}";

    /// The actor's unfinished jobs as activity flags.
    public ActorActivity Activity(string actor)
        => (ActorActivity)((ActorJobs.ContainsKey(actor) ? 1 : 0)
            | (ActorHeadingJobs.ContainsKey(actor) ? 2 : 0)
            | (IsRigAnimating(actor) ? 4 : 0)
            | (_walks.TryGetValue(actor, out var walk)
                ? walk.Phase < 3 ? 8 : 16 : 0)
            | (_routes.ContainsKey(actor) ? 32 : 0)
            | (_shapes.TryGetValue(actor, out var shape)
                ? (shape.ScaleTick < shape.ScaleTicks ? 64 : 0)
                  | (shape.AnglesTick < shape.AnglesTicks ? 128 : 0) : 0));

    /// <summary>
    /// Partial frames round up, with 0.0001 of slack for float noise: 2.3 frames at 1.5 ticks is 3
    /// × 1.5 = 4.5, which Math.Round's default to-even rounding makes 4.
    /// </summary>
    private static int Ticks(float frames, float ticksPerFrame)
        => (int)Math.Round(Math.Ceiling(frames - 0.0001) * ticksPerFrame);
}
