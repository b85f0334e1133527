using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Buffers.Binary;
using Godot;

namespace CalnoDex.World;

public sealed class SpritePresentationState
{
    private readonly FieldScene vk;
    private readonly string vl;
    private readonly AnimatedSprite3D vm;
    /// <summary>The previous clip-local marker name emitted from a sprite animation frame.</summary>
    public string LastMarker;
    /// <summary>True only when direction mode explicitly flips this Actor's own transform, not a shared resource.</summary>
    public bool DirectionMirror;
    /// <summary>True only while the runtime intentionally crosses a retained clip boundary; SpriteFrames.SetAnimation remains solely the shared clip/frame reset.</summary>
    public bool SelectingClip;
    public bool TintBypass;
    /// <summary>True when the player appearance's prerendered shading belongs to the area rather than its lamp.</summary>
    public bool WorldSpace;
    /// <summary>True to apply the parent's quaternion rotation after its own scale; MapGnome pins such parents against lean and roll.</summary>
    public bool ScaleBeforeRotation;
    /// <summary>1 inherits Actor.RepeatX. Higher values draw copies separated by the parent Actor's RepeatX in one renderer.</summary>
    public int RepeatX;
    /// <summary>Renderer draw priority; one raises the sprite in a GridMap shell, two lifts it above the locked player.</summary>
    public int RenderPriority;
    /// <summary>Scroll origin: each advance recomputes from the phase rather than accumulating truncated steps.</summary>
    public Vector3 StripOrigin;
    /// <summary>Cumulative shader offset; mod by the width keeps long runs in float range.</summary>
    public double StripTravel;
    public float StripSpeed;
    public float StripWidth;
    /// <summary>World X of tile 0's column center, keeping the tile grid fixed in world space.</summary>
    public float StripCenter;
    /// <summary>When positive the shaders pin the wrap period to an exact multiple: travel quantised to the Billboard's TexelSnap and the width raised to the next multiple, so texels never drift frame to frame (StripPixels mode, e.g. Boss Ocean).</summary>
    public float StripQuantum;
    /// <summary>Per-tick visibility intent.
    /// Unity gates by the Drawing AND Illumination channel value — effectively the
    /// zero-elision gate: at 0, textured panels still rasterize 0,0,0 (Drawing is the
    /// reflect multiplier only), meshes draw an unshaded silhouette.
    /// Publications land tick-ordered before each capture;
    /// the Renderer gate reads the resulting node visibility.</summary>
    public bool Visible = true;
    /// <summary>Screen-space output policy; world-space is the presentation default.</summary>
    public bool ScreenDrawn;
    /// <summary>Time-separated ghost mesh for normal screen-space sprites.</summary>
    public ArrayMesh MotionLineMesh;
    public MeshInstance3D MotionLineDrawing;
    /// <summary>Persistent materials for the mix, add and subtract blend forms.</summary>
    public StandardMaterial3D[] MotionLineMaterials = System.Array.Empty<StandardMaterial3D>();
    private byte[] _lineVertices = System.Array.Empty<byte>();
    /// <summary>Trail length in seconds of current velocity; <see cref="MotionLineTarget"/> takes precedence.</summary>
    public float MotionLineSeconds;
    /// <summary>Screen height in pixels used to scale the line width; zero uses the viewport's visible height.</summary>
    public float MotionLineReferenceHeight;
    /// <summary>World endpoint quantum; zero leaves the endpoints continuous.</summary>
    public float MotionLineQuantum;
    /// <summary>Name of the actor the line reaches to; takes precedence over time length.</summary>
    public string MotionLineTarget;
    public bool DrawLayers;
    /// <summary>Current loop; the field file's clip name unless an actor intent or composite override is active.</summary>
    public string Clip = "";
    /// <summary>Destination clip when a theme intent requests switching to idle.</summary>
    public string IdleAnimation;
    /// <summary>Null follows DirectionMirror, otherwise an explicit mirrored-form transform policy.</summary>
    public bool? TransformMirror;
    /// <summary>"mix" alpha-blends the tint; "add" and "subtract" reinterpret color xyz brightness, both remaining over the opaque body.</summary>
    public string Blend = "mix";
    /// <summary>Zero is true 180-degree pitch for floor-facing art; otherwise a degree ramp settling to camera yaw + 180.</summary>
    public float Angle;
    /// <summary>Presentation heading captured at BeginAnimation.</summary>
    public float PresentedHeading;
    /// <summary>Off-center pitch offset in degrees.</summary>
    public Vector2 Tilt;
    /// <summary>Art-local rotation anchor in unmirrored art space. Unset uses the mesh-sprite default.</summary>
    public Vector2 Pivot;
    public Vector3 Scale = Vector3.One;
    public ShaderMaterial Material;

    private static readonly StringName StripPhaseParameter = "strip_phase";

    /// <summary>Advance the strip phase for the current tick and write it to the shared world material; called once per TickChars so every viewer and the shader sample agree.</summary>
    public void AdvanceStrip(double hz)
    {
        if (RepeatX == 1)
            return;
        // RepeatX of 1 marks a sprite with no scrolling strip, so the actor position and shader
        // phase stay untouched.
        vk.Actors[vl].Position = StripOrigin;
        // The actor is reset to StripOrigin each tick and only the shader phase moves, so
        // truncated position steps never accumulate.
        StripTravel -= StripSpeed / hz;
        if (Material != null && StripWidth > 0f)
            Material.SetShaderParameter(StripPhaseParameter, StripQuantum > 0f
                ? (float)(System.Math.Truncate(StripTravel / StripQuantum)
                    % System.Math.Max(1.0, System.Math.Round(StripWidth / StripQuantum))) * StripQuantum
                : (float)(StripTravel % StripWidth));
    }

    public bool MotionLineActive => MotionLineSeconds != 0f || MotionLineTarget != null;
    public void PrepareMotionLine()
    {
        // Idempotent: the mesh, node and materials are created once per sprite and then reused.
        if (MotionLineMesh != null)
            return;
        MotionLineMesh = new ArrayMesh();
        // Four vertices of three little-endian floats each, 48 bytes, matching the dynamic vertex
        // region rewritten every tick.
        _lineVertices = new byte[4 * 3 * sizeof(float)];
        using var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = new Vector3[4];
        // Two triangles over vertices 0/1 at the actor and 2/3 at the far end, with the even and
        // odd indices on opposite sides of the line.
        arrays[(int)Mesh.ArrayType.Index] = new int[] { 0, 1, 2, 2, 1, 3 };
        MotionLineMesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays,
            flags: Mesh.ArrayFormat.FlagUseDynamicUpdate);
        MotionLineDrawing = new MeshInstance3D { Mesh = MotionLineMesh, Visible = false };
        vk.Geometry.AddChild(MotionLineDrawing, false, Node.InternalMode.Disabled);
        // Top-level with an identity transform, so the vertices written each tick are in world
        // space regardless of the parent node.
        MotionLineDrawing.TopLevel = true;
        MotionLineDrawing.GlobalTransform = Transform3D.Identity;
        MotionLineMaterials = new StandardMaterial3D[3];
        for (int form = 0; form < 3; form++)
            MotionLineMaterials[form] = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BlendMode = form switch
                {
                    2 => BaseMaterial3D.BlendModeEnum.Sub,
                    1 => BaseMaterial3D.BlendModeEnum.Add,
                    _ => BaseMaterial3D.BlendModeEnum.Mix,
                },
                DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled,
            };
    }
    public void AdvanceMotionLine()
    {
        if (MotionLineDrawing == null)
            return;
        // Hidden first, so every early return below leaves no stale line from an earlier tick.
        MotionLineDrawing.Visible = false;
        if (!MotionLineActive || !Visible || !vk.Actors[vl].Visible)
            return;
        Vector3 skeleton = vk.Actors[vl].GlobalPosition;
        Vector3 retained;
        if (MotionLineTarget != null)
        {
            // An unresolved target name draws nothing this tick; a later tick draws again once the
            // actor exists.
            if (!vk.Actors.TryGetValue(MotionLineTarget, out Node3D target))
                return;
            retained = target.GlobalPosition;
        }
        else
        {
            if (!vk.ActorMotion.TryGetValue(vl, out ActorMotionState motion))
                return;
            // Local velocity is rotated by the actor's heading plus the motion's heading offset
            // before use; a missing heading counts as zero.
            Vector3 movement = motion.Local
                ? motion.Velocity.Rotated(Vector3.Up, vk.ActorHeadings.GetValueOrDefault(vl) + motion.HeadingOffset)
                : motion.Velocity;
            // The tail sits where the actor was MotionLineSeconds ago at its current velocity;
            // e.g. velocity (2,0,0) with 0.5 s puts it 1 unit behind on X.
            retained = skeleton - movement * MotionLineSeconds;
        }
        if (MotionLineQuantum > 0f)
            for (int axis = 0; axis < 3; axis++)
            {
                // Both ends are floored to the quantum grid, so a quantum of 0.25 maps 1.3 to 1.25
                // and -0.1 to -0.25.
                skeleton[axis] = Mathf.Floor(skeleton[axis] / MotionLineQuantum) * MotionLineQuantum;
                retained[axis] = Mathf.Floor(retained[axis] / MotionLineQuantum) * MotionLineQuantum;
            }
        Vector3 movementWorld = retained - skeleton;
        float depth = -vk.Camera.ToLocal(skeleton).Z;
        // A near-zero span has no usable cross-product direction, and an actor at or behind the
        // near plane gives no positive depth to scale by.
        if (movementWorld.LengthSquared() < 1e-8f || depth <= vk.Camera.Near)
            return;
        float height = MotionLineReferenceHeight > 0f
            ? MotionLineReferenceHeight
            : vk.Camera.GetViewport().GetVisibleRect().Size.Y;
        // The width is kept to one screen pixel either side: in perspective the world size of a
        // pixel grows with depth over the projection's Y.Y scale times the pixel height;
        // orthographic uses half the camera size over the height.
        float worldPerPixel = vk.Camera.Projection == Camera3D.ProjectionType.Perspective
            ? depth / (vk.Camera.GetCameraProjection().Y.Y * height)
            : vk.Camera.Size / (2f * height);
        // The offset is perpendicular to both the line and the view direction, so the strip faces
        // the camera.
        Vector3 halfWidth = movementWorld.Cross(vk.Camera.GlobalPosition - skeleton).Normalized() * worldPerPixel;
        for (int vertex = 0; vertex < 4; vertex++)
        {
            Vector3 spanPosition = (vertex >= 2 ? retained : skeleton) + (vertex % 2 == 0 ? halfWidth : -halfWidth);
            for (int component = 0; component < 3; component++)
                BinaryPrimitives.WriteSingleLittleEndian(_lineVertices.AsSpan(
                    vertex * 12 + component * 4, sizeof(float)), spanPosition[component]);
        }
        // The surface is created with FlagUseDynamicUpdate, so the vertex buffer is rewritten in
        // place without rebuilding the mesh.
        MotionLineMesh.SurfaceUpdateVertexRegion(0, 0, _lineVertices);
        StandardMaterial3D material = MotionLineMaterials[Blend switch { "add" => 1, "subtract" => 2, _ => 0 }];
        // Assumes the actor has an entry in SpriteTints with a value; a missing key or null value
        // throws here.
        material.AlbedoColor = vk.SpriteTints[vl].Value.Drawing;
        MotionLineDrawing.MaterialOverride = material;
        MotionLineDrawing.Visible = true;
        Vector3 minimum = skeleton.Min(retained) - halfWidth.Abs(), maximum = skeleton.Max(retained) + halfWidth.Abs();
        // The bounds are padded by the half width and a small epsilon, so a line flat along an
        // axis still gets a non-zero box and is not culled.
        MotionLineDrawing.CustomAabb = new Aabb(minimum, maximum - minimum + Vector3.One * 0.0001f);
    }

    public bool MirroredTransform => TransformMirror ?? DirectionMirror;

    /// <summary>
    /// RepeatX starts at 1 (no strip) and Scale takes the sprite's own scale.
    /// </summary>
    public SpritePresentationState(FieldScene scene, string actor, AnimatedSprite3D sprite) =>
        (vk, vl, vm, LastMarker, RepeatX, Scale) =
            (scene, actor, sprite, "", 1, sprite.Scale);
    public void FrameChanged() => vk.CharacterFrameChanged(vl);
    /// <summary>Animation change is the frame-clock reset too: marker deltas must not span clip restarts or loops.</summary>
    public void AnimationChanged()
    {
        // While SelectingClip is set, the runtime has already chosen Clip, so the engine's
        // animation name does not overwrite it.
        if (!SelectingClip)
        {
            using StringName currentAnimation = vm.Animation;
            Clip = currentAnimation.ToString();
        }
        // Called even during clip selection, so marker tracking restarts on every animation
        // change.
        vk.CharacterFrameChanged(vl);
    }
}
