/*
 * Draws a humanoid as three camera-facing painted layers (body, left arm, right arm) whose images,
 * canvas rectangles and joint sockets come from a manifest organised by view direction, clip and
 * frame. Configure must run first: it parses the manifest once into immutable records and creates
 * the layer sprites and the contact shadow. Until then _directions is empty and _Process returns
 * at once. Each physics tick, PoseGroundedLocomotion and _PhysicsProcess record travelled
 * distance, speed, position, velocity and acceleration. _Process picks a view from the camera,
 * cross-fades two adjacent frames in a shader, loads and evicts textures, rebuilds attachments
 * when the view changes, and steps accessory and cloth motion at a fixed 120 Hz.
 */
using System;
using System.Collections.Generic;
using Godot;
using Godot.Bridge;
using Dictionary = Godot.Collections.Dictionary;
using FileAccess = Godot.FileAccess;

namespace CalnoDex;

/// <summary>Manifest-driven per-frame gameplay humanoid.</summary>
[ScriptPath("res://addons/calnodex/runtime/PaintedFrameCharacter3D.cs")]
public partial class PaintedFrameCharacter3D : Node3D
{
    /// <summary>
    /// Alpha stays at full strength within 0.2 of the plane's normalised radius and fades to zero
    /// at its edge, so the 0.6 by 0.38 plane leaves an elliptical smudge. Only strength is written
    /// at runtime.
    /// </summary>
    static readonly Shader ContactShadowShader = new() { Code =
        "shader_type spatial;\nrender_mode unshaded, cull_disabled, depth_draw_never;\nuniform float strength = 0.16;\nvoid fragment() {\n float radius = length((UV-vec2(0.5))*2.0);\n ALBEDO = vec3(0.02,0.015,0.01);\n ALPHA = (1.0-smoothstep(0.2,1.0,radius))*strength;\n}" };
    /// <summary>
    /// The quad spans bounds, the union of both frames' rectangles in canvas pixels. Each UV is
    /// mapped to a canvas pixel and then into each frame's own rectangle, and samples outside a
    /// rectangle turn transparent. Colour is mixed premultiplied and divided back by the blended
    /// alpha, and pixels under 0.15 alpha are discarded.
    /// </summary>
    static readonly Shader FrameShader = new() { Code =
        "shader_type spatial;\nrender_mode unshaded, cull_disabled, depth_draw_opaque;\nuniform sampler2D frame_a : source_color, filter_linear_mipmap;\nuniform sampler2D frame_b : source_color, filter_linear_mipmap;\nuniform vec4 rect_a;\nuniform vec4 rect_b;\nuniform vec4 bounds;\nuniform float frame_blend : hint_range(0.0, 1.0);\nvoid fragment() {\n vec2 pixel = bounds.xy + UV * bounds.zw;\n vec2 a_uv = (pixel - rect_a.xy) / rect_a.zw;\n vec2 b_uv = (pixel - rect_b.xy) / rect_b.zw;\n vec4 a = texture(frame_a, a_uv);\n vec4 b = texture(frame_b, b_uv);\n if (any(lessThan(a_uv, vec2(0.0))) || any(greaterThan(a_uv, vec2(1.0)))) a = vec4(0.0);\n if (any(lessThan(b_uv, vec2(0.0))) || any(greaterThan(b_uv, vec2(1.0)))) b = vec4(0.0);\n float alpha = mix(a.a, b.a, frame_blend);\n if (alpha < 0.15) discard;\n ALBEDO = mix(a.rgb * a.a, b.rgb * b.a, frame_blend) / alpha;\n ALPHA = alpha;\n}" };
    static readonly StringName ShaderStrength = "strength";
    /// <summary>
    /// Cached names let the many SetShaderParameter calls in every _Process reuse one StringName
    /// each instead of converting a string per call.
    /// </summary>
    static readonly StringName ShaderFrameA = "frame_a", ShaderFrameB = "frame_b", ShaderRectA = "rect_a", ShaderRectB = "rect_b", ShaderBounds = "bounds", ShaderFrameBlend = "frame_blend";

    /// <summary>
    /// Path is already joined onto FrameRoot. Rectangle is x, y, width and height in canvas pixels,
    /// fed to the shader's rect uniforms.
    /// </summary>
    sealed record Layer(string Path, Rect2 Rectangle);
    /// <summary>
    /// Layers follow body, left_arm, right_arm order; Joints follows the socket order fixed in
    /// Configure, in world units relative to the ground origin.
    /// </summary>
    sealed record Frame(Layer[] Layers, Vector3[] Joints);
    /// <summary>
    /// Idle plays one loop per Duration seconds; every other motion plays one loop per Stride of
    /// travelled distance.
    /// </summary>
    sealed record Clip(double Duration, double Stride, Frame[] Frames);
    /// <summary>
    /// State indexes the per-name accessory state shared by all directions; Root and Tip are joint
    /// indices.
    /// </summary>
    sealed record Attachment(int State, string Image, Rect2 Rectangle, int Root, int Tip, Vector3 RestAnchor, bool Cloth, double Depth, double CollisionRadius);
    sealed record Direction(Dictionary<string, Clip> Clips, float[] ArmDepths, Attachment[] Attachments);
    /// <summary>
    /// Swing angle in radians, clamped to plus or minus 0.22, and angular velocity of one rigid
    /// accessory, kept across frames and views.
    /// </summary>
    sealed class Accessory { public double Angle, Velocity; }

    /// <summary>
    /// Entry k covers the camera angle band centred on k/N of a full turn around the character, as
    /// chosen in _Process.
    /// </summary>
    Direction[] _directions = [];
    readonly Sprite3D[] _bodySprites = new Sprite3D[3];
    readonly ShaderMaterial[] _bodyMaterials = new ShaderMaterial[3];
    /// <summary>
    /// Refilled every frame with the paths the two current frames and this view's attachments use;
    /// those entries are protected from eviction.
    /// </summary>
    readonly List<string> _needed = [];
    ShaderMaterial _shadowMaterial;
    string[] _evictions = [];
    Accessory[] _accessoryStates = [];
    /// <summary>
    /// Capsules handed to cloth: a start stores position in xyz and radius in w. The first seven
    /// are body segments, followed by attachment colliders.
    /// </summary>
    readonly Godot.Collections.Array<Vector4> _colliderStarts = []; readonly Godot.Collections.Array<Vector3> _colliderEnds = [];
    /// <summary>
    /// Canvas pixel that sits at the node's ground origin.
    /// </summary>
    Vector2 _pivot;
    int[] _bodyStarts = [], _bodyEnds = [];
    int _leftToe, _rightToe;
    /// <summary>
    /// Radii, in world units, for the segments pelvis-neck, left upper and lower arm, right upper
    /// and lower arm, and left and right thigh.
    /// </summary>
    readonly float[] _bodyRadii = [.13f, .055f, .042f, .055f, .042f, .09f, .09f];
    string[] _attachmentNames = [];
    /// <summary>
    /// Minimum depth for cloth sockets when the manifest omits cloth_surface_depth.
    /// </summary>
    double _clothSurfaceDepth = .16;

    /// <summary>The global animation intent used by grounded locomotion and Studio.</summary>
    public PaintedCharacter3D.Joint[] Joints { get; private set; } = [];
    /// <summary>The authoritative manifest-relative directory.</summary>
    public string FrameRoot = "", Motion = "idle";
    /// <summary>Scaled travel and idle playback distance.</summary>
    public double Distance, PreviousDistance, Speed, IdleTime, FrameBlend, ClothAccumulator;
    /// <summary>
    /// World units per canvas pixel.
    /// </summary>
    public double PixelSize;
    /// <summary>Grounded locomotion publishes this after the physics body advances.</summary>
    public bool DistanceUpdated;
    /// <summary>Debugging freezes playback and cloth simulation at the active pose.</summary>
    public bool FreezeBody, FreezeCloth;
    /// <summary>Render interpolation is enabled by default; Studio can inspect discrete physics frames.</summary>
    public bool Interpolate = true;
    /// <summary>
    /// Sprites is keyed by layer name. Accessories and Fabrics are keyed by attachment name and
    /// created lazily on the first view that shows them.
    /// </summary>
    public readonly Dictionary<string, Sprite3D> Sprites = [], Accessories = [];
    public readonly Dictionary<string, PaintedCloth3D> Fabrics = [];
    public readonly Dictionary<string, PaintedCharacter3D.PaintTexture> TextureCache = [];
    public int ViewIndex = -1, FrameIndex;
    /// <summary>
    /// Starts at -1 so the first _Process always builds the attachments.
    /// </summary>
    public int SecondaryView = -1;
    public Vector3 Wind = Vector3.Zero, CurrentPosition = Vector3.Zero, PreviousPosition = Vector3.Zero, CurrentVelocity = Vector3.Zero, CurrentAcceleration = Vector3.Zero;
    public MeshInstance3D ContactShadow;
    SceneManager _presentation;

    /// <summary>
    /// The lookup may return null; then captures are skipped and sampling falls back to the live
    /// transform.
    /// </summary>
    public override void _EnterTree() => _presentation = GetNodeOrNull<SceneManager>("/root/SceneManager");

    public void Configure(Dictionary index, string variant, string rootDirectory)
    {
        FrameRoot = rootDirectory;
        // The rate only has to be positive here; it is not read anywhere else in this class.
        if (index["fps"].AsInt64() <= 0) throw new InvalidOperationException("Body animation requires a positive authored rate");
        using var canvas = index["canvas"].AsGodotArray();
        using var pivot = index["pivot"].AsGodotArray();
        // For example, a world_height of 1.8 over a 900-pixel canvas height gives 0.002 world
        // units per pixel.
        PixelSize = (double)index["world_height"] / (double)canvas[1];
        _pivot = new((float)pivot[0], (float)pivot[1]);
        _clothSurfaceDepth = (double)index.GetValueOrDefault("cloth_surface_depth", .16);
        using var variants = index["variants"].AsGodotDictionary();
        using var definition = variants[variant].AsGodotDictionary();
        using var directions = definition["directions"].AsGodotArray();
        _directions = new Direction[directions.Count];
        string[] layerNames = ["body", "left_arm", "right_arm"];
        var indices = new Dictionary<string, int>(StringComparer.Ordinal);
        var accessoryIndices = new Dictionary<string, int>(StringComparer.Ordinal);
        // The joint names and order come from the sockets of direction 0's first idle frame. Every
        // frame must then carry each of those names, or the socket lookups below throw.
        using (var sockets = directions[0].AsGodotDictionary()["clips"].AsGodotDictionary()["idle"].AsGodotDictionary()["frames"].AsGodotArray()[0].AsGodotDictionary()["sockets"].AsGodotDictionary())
            foreach (var name in sockets.Keys) indices.Add(name.AsString(), indices.Count);
        Joints = new PaintedCharacter3D.Joint[indices.Count]; foreach (var pair in indices) Joints[pair.Value] = new(pair.Key);
        // Both toe sockets are required; the contact shadow reads them every frame.
        _leftToe = indices["left_toe"]; _rightToe = indices["right_toe"];
        string[] starts = ["pelvis", "left_shoulder", "left_elbow", "right_shoulder", "right_elbow", "left_hip", "right_hip"], ends = ["neck", "left_elbow", "left_wrist", "right_elbow", "right_wrist", "left_knee", "right_knee"];
        _bodyStarts = new int[7]; _bodyEnds = new int[7];
        for (int i = 0; i < 7; i++) { _bodyStarts[i] = indices[starts[i]]; _bodyEnds[i] = indices[ends[i]]; }
        int attachments = 0;
        for (int i = 0; i < directions.Count; i++)
        {
            using var direction = directions[i].AsGodotDictionary();
            using (var clips = direction["clips"].AsGodotDictionary())
            {
                var convertedClips = new Dictionary<string, Clip>(StringComparer.Ordinal);
                foreach (var item in clips)
                {
                    using var definitionClip = item.Value.AsGodotDictionary();
                    using var frames = definitionClip["frames"].AsGodotArray();
                    var convertedFrames = new Frame[frames.Count];
                    for (int frameIndex = 0; frameIndex < convertedFrames.Length; frameIndex++)
                    {
                        using var frame = frames[frameIndex].AsGodotDictionary();
                        using var rects = frame["rects"].AsGodotDictionary();
                        using var socketRecords = frame["sockets"].AsGodotDictionary();
                        var layers = new Layer[3];
                        // Each frame names one image and one canvas rectangle per layer.
                        for (int n = 0; n < 3; n++) { using var r = rects[layerNames[n]].AsGodotArray(); layers[n] = new(FrameRoot.PathJoin((string)frame[layerNames[n]]), new((float)r[0], (float)r[1], (float)r[2], (float)r[3])); }
                        var values = new Vector3[indices.Count];
                        foreach (var pair in indices) { using var s = socketRecords[pair.Key].AsGodotArray(); values[pair.Value] = new((float)s[0], (float)s[1], (float)s[2]); }
                        convertedFrames[frameIndex] = new(layers, values);
                    }
                    // A clip without a stride defaults to one world unit per loop.
                    convertedClips.Add(item.Key.AsString(), new((double)definitionClip["duration"], (double)definitionClip.GetValueOrDefault("stride", 1.0), convertedFrames));
                }
                using var secondaryDefinition = direction["secondary"].AsGodotDictionary();
                var convertedSecondary = new Attachment[secondaryDefinition.Count];
                int record = 0;
                foreach (var item in secondaryDefinition)
                {
                    string name = item.Key.AsString();
                    // An accessory keeps a single state index across directions, so its swing
                    // carries over when the view changes.
                    if (!accessoryIndices.TryGetValue(name, out int state)) { state = accessoryIndices.Count; accessoryIndices.Add(name, state); }
                    using var a = item.Value.AsGodotDictionary();
                    // A missing tip reuses the root, which turns a collider into a sphere.
                    int root = indices[a["root"].AsString()], tip = indices[a.GetValueOrDefault("tip", a["root"]).AsString()];
                    // This needs an idle clip in every direction that has secondary attachments.
                    var anchor = convertedClips["idle"].Frames[0].Joints[root];
                    if (a.TryGetValue("rest_anchor", out Variant authored)) using (var values = authored.AsGodotArray()) anchor = new((float)values[0], (float)values[1], (float)values[2]);
                    using var rect = a["rect"].AsGodotArray();
                    convertedSecondary[record++] = new(state, FrameRoot.PathJoin((string)a["image"]), new((float)rect[0], (float)rect[1], (float)rect[2], (float)rect[3]), root, tip, anchor, (bool)a["cloth"], (double)a["depth"], (double)a.GetValueOrDefault("collision_radius", 0.0));
                }
                var depths = new float[3];
                using var armDepths = direction.GetValueOrDefault("arm_depths", new Dictionary()).AsGodotDictionary();
                // Layers missing from arm_depths sit at depth 0.
                for (int arm = 0; arm < 3; arm++) depths[arm] = (float)(double)armDepths.GetValueOrDefault(layerNames[arm], 0.0);
                _directions[i] = new(convertedClips, depths, convertedSecondary);
                attachments = Math.Max(attachments, convertedSecondary.Length);
            }
        }
        _attachmentNames = new string[accessoryIndices.Count];
        _accessoryStates = new Accessory[accessoryIndices.Count];
        foreach (var item in accessoryIndices) { _attachmentNames[item.Value] = item.Key; _accessoryStates[item.Value] = new(); }
        // Each frame needs six layer paths plus at most this many attachment images.
        _needed.EnsureCapacity(6 + attachments);
        // The cache only grows by one frame's needs before eviction runs at more than 1024
        // entries, so it holds at most 1024 + 6 + attachments keys; the buffer is sized 1030 +
        // attachments. Colliders are seven body capsules plus at most one per attachment.
        _evictions = new string[1030 + attachments]; _colliderStarts.Resize(7 + attachments); _colliderEnds.Resize(7 + attachments);
        int body = 0;
        foreach (var layer in layerNames)
        {
            // The sprite's alpha cut uses the same 0.15 threshold as the frame shader's discard.
            var sprite = new Sprite3D { PixelSize = (float)PixelSize, AlphaCut = SpriteBase3D.AlphaCutMode.Discard, AlphaScissorThreshold = .15f, TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, MaterialOverride = new ShaderMaterial { Shader = FrameShader } };
            AddChild(sprite);
            Sprites.Add(layer, sprite);
            _bodySprites[body] = sprite;
            _bodyMaterials[body++] = (ShaderMaterial)sprite.MaterialOverride;
        }
        // Matching positions make the first physics tick report zero velocity unless the node has
        // moved since configuration.
        PreviousPosition = CurrentPosition = GlobalPosition;
        ContactShadow = new() { Mesh = new PlaneMesh { Size = new(.6f, .38f) }, MaterialOverride = new ShaderMaterial { Shader = ContactShadowShader }, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        AddChild(ContactShadow);
        _shadowMaterial = (ShaderMaterial)ContactShadow.MaterialOverride;
    }

    public override void _Notification(int what)
    {
        if (what != NotificationPredelete) return;
        // Cached textures are owned here and released when the node is deleted.
        foreach (var texture in TextureCache.Values) texture.Dispose();
        ((Godot.Collections.Array)_colliderStarts).Dispose(); ((Godot.Collections.Array)_colliderEnds).Dispose();
    }

    public void PoseGroundedLocomotion(double traveled, double actualSpeed)
    {
        // Thresholds: a speed of 0.02 selects idle, 2 selects walk and 4 selects run. While
        // FreezeBody is set, Motion stays unchanged.
        PreviousDistance = Distance; Distance = traveled; Speed = actualSpeed; DistanceUpdated = true;
        if (!FreezeBody) Motion = Speed < .05 ? "idle" : Speed > 3 ? "run" : "walk";
    }

    public override void _PhysicsProcess(double delta)
    {
        // Without a new distance this tick, PreviousDistance catches up so the render lerp shows
        // no travel. The flag reset runs on every tick, so locomotion must publish again.
        if (!DistanceUpdated) PreviousDistance = Distance; DistanceUpdated = false;
        PreviousPosition = CurrentPosition; CurrentPosition = GlobalPosition;
        // A jump of more than 2 units in one tick counts as a teleport; velocity is then zero
        // instead of a spike.
        bool teleport = PreviousPosition.DistanceTo(CurrentPosition) > 2f;
        if (teleport) PreviousPosition = CurrentPosition;
        // Clamping delta to 1e-6 avoids division by zero.
        var velocity = (CurrentPosition - PreviousPosition) / (float)Math.Max(delta, 1e-6);
        CurrentAcceleration = (velocity - CurrentVelocity) / (float)Math.Max(delta, 1e-6);
        CurrentVelocity = velocity;
        if (delta > 0) _presentation?.CapturePresentationPose(this, delta, Godot.Engine.GetPhysicsFrames(), "physics", teleport, false);
    }

    public override void _Process(double delta)
    {
        if (_directions.Length == 0) return;
        var camera = GetViewport().GetCamera3D();
        if (camera is null) return;
        // The fallback uses the live transform with a blend of 1, meaning the latest distance.
        var sample = _presentation?.SamplePresentationPose(this) ?? (GlobalTransform, 1f);
        double blend = Interpolate ? sample.Item2 : 1;
        var position = Interpolate ? sample.Item1.Origin : GlobalPosition;
        // The layers use the camera's horizontal right axis and world up, so they face the camera
        // but stay upright.
        Vector3 right = new(camera.GlobalBasis.X.X, 0, camera.GlobalBasis.X.Z); right = right.Normalized();
        var up = Vector3.Up; var depth = right.Cross(up).Normalized(); var basis = new Basis(right, up, depth);
        Vector3 toCamera = new(camera.GlobalPosition.X - position.X, 0, camera.GlobalPosition.Z - position.Z); toCamera = toCamera.Normalized();
        Vector3 relative = (Interpolate ? sample.Item1.Basis : GlobalBasis).Inverse() * toCamera;
        // The angle is measured in the body's frame from its -Z side. With 8 directions, 100
        // degrees gives 2.22 and rounds to view 2, and 355 degrees gives 7.89, rounds to 8 and
        // wraps to view 0. The double modulo keeps the index in range.
        double angle = Mathf.PosMod(Math.Atan2(relative.X, -relative.Z), Math.Tau); ViewIndex = (int)(Math.Round(angle * _directions.Length / Math.Tau, MidpointRounding.AwayFromZero) % _directions.Length + _directions.Length) % _directions.Length;
        var direction = _directions[ViewIndex];
        // Motion must name a clip present in this direction, or the lookup throws.
        var clip = direction.Clips[Motion]; var clipFrames = clip.Frames;
        if (!FreezeBody)
        {
            IdleTime += delta;
            double distance = Mathf.Lerp(PreviousDistance, Distance, blend);
            // Example: a walk with stride 1.2 and an interpolated distance of 3.0 is at 2.5 loops.
            // The fraction 0.5 times 8 frames gives progress 4.0, so frame 4 with blend 0.
            double progress = (Motion == "idle" ? Mathf.PosMod(IdleTime / clip.Duration, 1) : Mathf.PosMod(distance / clip.Stride, 1)) * clipFrames.Length;
            FrameIndex = (int)Math.Floor(progress) % clipFrames.Length;
            // Without interpolation the blend is 0, so only whole frames show.
            FrameBlend = Interpolate ? progress - Math.Floor(progress) : 0;
        }
        // While frozen, FrameIndex can come from a longer clip after Motion changes, so it is
        // clamped to the current clip.
        FrameIndex = Math.Min(FrameIndex, clipFrames.Length - 1);
        var first = clipFrames[FrameIndex]; var second = clipFrames[(FrameIndex + 1) % clipFrames.Length];
        for (int i = 0; i < Joints.Length; i++)
        {
            var joint = Joints[i];
            joint.Position = first.Joints[i].Lerp(second.Joints[i], (float)FrameBlend);
            // EquipmentSocket is the world position of the blended joint in the camera-facing
            // basis.
            joint.EquipmentSocket = position + basis * joint.Position;
        }
        // The soft silhouette is sampled under the paint billboard; the billboard itself casts no shadow.
        ContactShadow.GlobalTransform = new(Basis.Identity, position + Vector3.Up * .012f);
        // Toes on the ground give 0.18, clamped to 0.17. Lifting the lower toe 0.2 units gives
        // 0.08, so the shadow fades while both feet are airborne.
        _shadowMaterial.SetShaderParameter(ShaderStrength, Math.Clamp(.18 - Math.Min(Joints[_leftToe].Position.Y, Joints[_rightToe].Position.Y) * .5, .04, .17));
        _needed.Clear();
        for (int i = 0; i < 3; i++) { _needed.Add(first.Layers[i].Path); _needed.Add(second.Layers[i].Path); }
        // Attachment images are needed every frame, since their sprites and fabrics keep showing
        // them between the view changes that rebuild them.
        foreach (var attachment in direction.Attachments) _needed.Add(attachment.Image);
        foreach (string path in _needed)
        {
            if (TextureCache.ContainsKey(path)) continue;
            if (path.StartsWith("res://", StringComparison.Ordinal) && ResourceLoader.Exists(path) && (FileAccess.FileExists(path + ".import") || !OS.HasFeature("editor")))
            {
                TextureCache.Add(path, new(ResourceLoader.Load<Texture2D>(path, "Texture2D", ResourceLoader.CacheMode.Ignore)));
                continue;
            }
            // Any other path is read from disk as a raw image and gets mipmaps for the shader's
            // mipmap filter.
            using var image = Image.LoadFromFile(ProjectSettings.GlobalizePath(path));
            if (image is null || image.IsEmpty()) throw new InvalidOperationException("Missing individual animation image: " + path);
            image.GenerateMipmaps();
            TextureCache.Add(path, new(ImageTexture.CreateFromImage(image)));
        }
        for (int i = 0; i < 3; i++)
        {
            var sprite = _bodySprites[i];
            // The sprite texture only sizes the quad at frame A's rectangle. A transform scaled by
            // bounds over a stretches it to cover both frames, and the offset is divided by that
            // scale because the transform multiplies it back. Example: a is 100 pixels wide and
            // the union is 120, so the dilation is 1.2.
            sprite.Texture = TextureCache[first.Layers[i].Path].Image; var a = first.Layers[i].Rectangle; var b = second.Layers[i].Rectangle; var bounds = a.Merge(b);
            var dilation = bounds.Size / a.Size; sprite.Offset = new Vector2(bounds.GetCenter().X - _pivot.X, _pivot.Y - bounds.GetCenter().Y) / dilation;
            var material = _bodyMaterials[i];
            material.SetShaderParameter(ShaderFrameA, TextureCache[first.Layers[i].Path].Uniform); material.SetShaderParameter(ShaderFrameB, TextureCache[second.Layers[i].Path].Uniform);
            material.SetShaderParameter(ShaderRectA, new Vector4(a.Position.X, a.Position.Y, a.Size.X, a.Size.Y)); material.SetShaderParameter(ShaderRectB, new Vector4(b.Position.X, b.Position.Y, b.Size.X, b.Size.Y));
            material.SetShaderParameter(ShaderBounds, new Vector4(bounds.Position.X, bounds.Position.Y, bounds.Size.X, bounds.Size.Y));
            material.SetShaderParameter(ShaderFrameBlend, FrameBlend);
            // Each layer is pushed along the view depth axis by its arm depth so the arms sort in
            // front of or behind the body.
            sprite.GlobalTransform = new(basis.ScaledLocal(new Vector3(dilation.X, dilation.Y, 1f)), position + depth * direction.ArmDepths[i]);
        }
        if (TextureCache.Count > 1024)
        {
            // Keys are copied into the buffer first so the cache is not changed while its key
            // collection is enumerated.
            int evicted = 0; foreach (string path in TextureCache.Keys) _evictions[evicted++] = path;
            // Entries needed this frame are kept; others go in enumeration order until 896 remain.
            // Clearing each slot drops the buffer's references.
            for (int i = 0; i < evicted; i++) { var path = _evictions[i]; if (!_needed.Contains(path) && TextureCache.Count > 896) { TextureCache[path].Dispose(); TextureCache.Remove(path); } _evictions[i] = null; }
        }
        // Attachments are rebuilt only when the view changes: every existing one is hidden, then
        // this direction's attachments are reconfigured and shown.
        if (SecondaryView != ViewIndex)
        {
            foreach (var fabric in Fabrics.Values) fabric.Visible = false; foreach (var accessory in Accessories.Values) accessory.Visible = false;
            foreach (var attachment in direction.Attachments)
            {
                var name = _attachmentNames[attachment.State]; var texture = TextureCache[attachment.Image].Image; var anchor = attachment.RestAnchor;
                // The rest anchor is turned from world units into pixels relative to the
                // attachment rectangle's top-left corner, with y flipped because canvas y runs
                // downward.
                var pivotPoint = new Vector2((float)(_pivot.X + anchor.X / PixelSize - attachment.Rectangle.Position.X), (float)(_pivot.Y - anchor.Y / PixelSize - attachment.Rectangle.Position.Y));
                if (attachment.Cloth)
                {
                    if (!Fabrics.TryGetValue(name, out var fabric)) { fabric = new(); AddChild(fabric); Fabrics.Add(name, fabric); }
                    // The fabric receives the collider arrays themselves, which are refilled below
                    // on every frame.
                    fabric.Configure(texture, PixelSize, pivotPoint, _colliderStarts, _colliderEnds); fabric.Visible = true;
                }
                else
                {
                    if (!Accessories.TryGetValue(name, out var accessory)) { accessory = new(); AddChild(accessory); Accessories.Add(name, accessory); }
                    // The offset places the pivot at the sprite origin, so the accessory swings
                    // about its socket.
                    accessory.Texture = texture; accessory.PixelSize = (float)PixelSize; accessory.Offset = new(attachment.Rectangle.Size.X * .5f - pivotPoint.X, pivotPoint.Y - attachment.Rectangle.Size.Y * .5f);
                    accessory.AlphaCut = SpriteBase3D.AlphaCutMode.Discard; accessory.AlphaScissorThreshold = .15f; accessory.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off; accessory.Visible = true;
                }
            }
            SecondaryView = ViewIndex;
        }
        // Fixed 120 Hz stepping with at most 0.1 s taken per frame and at most 12 steps. An
        // accumulator of 0.025 gives 3 steps; a leftover of 0.004 becomes a 0.48 fraction for
        // cloth.
        ClothAccumulator += Math.Min(delta, .1); int steps = Math.Min(12, (int)Math.Floor(ClothAccumulator * 120)); ClothAccumulator -= steps / 120d;
        int activeColliders = 7;
        // Body capsules follow the blended joints' world sockets.
        for (int i = 0; i < 7; i++) { _colliderStarts[i] = new(Joints[_bodyStarts[i]].EquipmentSocket.X, Joints[_bodyStarts[i]].EquipmentSocket.Y, Joints[_bodyStarts[i]].EquipmentSocket.Z, _bodyRadii[i]); _colliderEnds[i] = Joints[_bodyEnds[i]].EquipmentSocket; }
        foreach (var attachment in direction.Attachments)
        {
            // Only rigid attachments with a positive radius collide; each capsule is pushed back
            // by its radius so its surface sits at the attachment's depth.
            double radius = attachment.CollisionRadius; if (attachment.Cloth || radius <= 0) continue;
            var localStart = Joints[attachment.Root].Position; var localEnd = Joints[attachment.Tip].Position;
            double collisionDepth = attachment.Depth + radius;
            Vector3 start = position + right * localStart.X + up * localStart.Y + depth * (float)collisionDepth;
            Vector3 end = position + right * localEnd.X + up * localEnd.Y + depth * (float)collisionDepth;
            _colliderStarts[activeColliders] = new(start.X, start.Y, start.Z, (float)radius); _colliderEnds[activeColliders++] = end;
        }
        foreach (var attachment in direction.Attachments)
        {
            string name = _attachmentNames[attachment.State]; var local = Joints[attachment.Root].Position;
            // Cloth hangs at least at the configured surface depth.
            double surfaceDepth = attachment.Cloth ? Math.Max(attachment.Depth, _clothSurfaceDepth) : attachment.Depth;
            Vector3 socket = position + right * local.X + up * local.Y + depth * (float)surfaceDepth;
            if (attachment.Cloth)
            {
                Fabrics[name].Frozen = FreezeCloth;
                // Only the first activeColliders entries hold this frame's capsules.
                Fabrics[name].Advance(socket, basis, steps, Math.Clamp(ClothAccumulator * 120, 0, 1), Wind, activeColliders);
            }
            else
            {
                // Moving into still air acts like a headwind, so the character's velocity is
                // subtracted.
                var localWind = Wind - CurrentVelocity;
                var state = _accessoryStates[attachment.State];
                if (!FreezeCloth) for (int i = 0; i < steps; i++)
                {
                    // A damped spring with stiffness 45 and damping 4, driven by sideways wind and
                    // opposed to sideways acceleration. With no wind or acceleration, an angle of
                    // 0.1 at rest gives -4.5.
                    double acceleration = localWind.Dot(right) * .45 - CurrentAcceleration.Dot(right) * .04 - state.Angle * 45 - state.Velocity * 4;
                    // Velocity is updated before the angle (semi-implicit Euler at 1/120 s), and
                    // the angle is clamped.
                    state.Velocity += acceleration / 120; state.Angle = Math.Clamp(state.Angle + state.Velocity / 120, -.22, .22);
                }
                // The swing rotates about the forward axis, so it stays within the camera-facing
                // plane.
                Accessories[name].GlobalTransform = new(basis * new Basis(Vector3.Forward, (float)state.Angle), socket);
            }
        }
    }
}
