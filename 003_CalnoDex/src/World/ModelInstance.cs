/*
 * A mesh node that duplicates its standard materials once, then applies validated sprite styles
 * that set mirroring, per-axis scale, XYZ Euler angles and a tint on its basis and materials.
 * PrepareAppearance must succeed first, since ApplyStyle, StartMotion and
 * PrepareTextureCoordinates refuse to run before it. It records the original albedo colors,
 * rotation and scale as the starting state. StartMotion stores one style that AdvanceMotion
 * reapplies every period ticks until its step count runs out. PrepareTextureCoordinates measures
 * each surface's UV bounds once, and TranslateTextureCoordinates then wraps a shared offset within
 * that period.
 */
using System;
using Godot;
using CalnoDex.Data;

namespace CalnoDex.World;

/// <summary>
/// Model sprite capability.
/// </summary>
public partial class ModelInstance : MeshInstance3D
{
    /// <summary>The sign of the logical X axis in the drawing model; actor rotation uses -1.</summary>
    public bool Mirrored { get; private set; }

    /// <summary>Calculated sprite angles before drawing-space mirroring.</summary>
    public Vector3 Angles { get; internal set; }

    /// <summary>The drawing scale, which may also have a per-axis delta.</summary>
    public Vector3 DrawingScale { get; private set; } = Vector3.One;

    /// <summary>Whether per-axis scale is applied before (true) or after (false) rotation.</summary>
    public bool ScaleBeforeRotation { get; private set; } = true;

    /// <summary>
    /// Duplicated units are deliberately disposable. Their GPU resources are collected when
    /// the underlying Godot object is destroyed.
    /// </summary>
    internal StandardMaterial3D[] AppearanceMaterials = Array.Empty<StandardMaterial3D>();
    /// <summary>
    /// Albedo colors captured at preparation; the tint always multiplies these, so repeated styles
    /// do not compound on already tinted colors.
    /// </summary>
    private Color[] _materialColors = Array.Empty<Color>();
    /// <summary>
    /// Per-surface UV bounds and base UV1 offsets, all indexed by surface and filled by
    /// PrepareTextureCoordinates.
    /// </summary>
    private Vector2[] _textureMinimum = Array.Empty<Vector2>();
    private Vector2[] _textureMaximum = Array.Empty<Vector2>();
    private Vector3[] _textureBase = Array.Empty<Vector3>();
    internal bool AppearancePrepared;
    /// <summary>
    /// Scratch offsets so every surface is checked before any material is written.
    /// </summary>
    private Vector3[] _texturePending = Array.Empty<Vector3>();

    private SpriteStyle? _motion;
    /// <summary>
    /// _motionNext is the earliest actor tick at which the stored style may be applied again.
    /// </summary>
    private int _motionRemaining, _motionPeriod, _motionNext;
    /// <summary>Additional steps remaining for prepared continuous movement.</summary>
    public int MotionRemaining => _motionRemaining;
    /// <summary>
    /// Rejects the same style flags ApplyStyle rejects, so a started motion should not fail later.
    /// Example: steps 3, period 2, started at tick 10 gives applications at ticks 11, 13 and 15.
    /// </summary>
    public Error StartMotion(SpriteStyle step, int steps, int period, int actorTick)
    {
        if (!AppearancePrepared || !step.IsValid || step.AlignVelocity || step.FacingFromHeading || steps < 1 || period < 1)
        {
            return Error.InvalidData;
        }
        _motion = step;
        _motionRemaining = checked(steps);
        _motionPeriod = period;
        // Throws OverflowException when actorTick is int.MaxValue instead of wrapping to a
        // negative tick.
        _motionNext = checked(actorTick + 1);
        return Error.Ok;
    }
    public void StopMotion() { _motion = null; _motionRemaining = 0; }
    /// <summary>
    /// A late call still applies only one step, and the next step is scheduled from the actual
    /// tick. Example: due at 11, called at 14 with period 2, next due at 16.
    /// </summary>
    internal void AdvanceMotion(int actorTick)
    {
        if (_motionRemaining == 0 || actorTick < _motionNext)
        {
            return;
        }
        // ApplyStyle can still return InvalidData here when accumulated deltas stop giving finite
        // values.
        if (ApplyStyle(_motion!) != Error.Ok)
        {
            throw new InvalidOperationException("Prepared model motion became invalid.");
        }
        _motionRemaining--;
        _motionNext = checked(actorTick + _motionPeriod);
    }

    /// <summary>The last validated shared continuous offset, not unbounded accumulated time.</summary>
    public Vector2 TextureOffset => _textureOffset;
    private Vector2 _texturePeriod, _textureOffset;
    /// <summary>
    /// Runs only once, because a set period blocks later calls. A failure partway leaves the period
    /// at zero, so translation keeps reporting Unconfigured.
    /// </summary>
    public Error PrepareTextureCoordinates(Vector2 period)
    {
        if (!AppearancePrepared || !period.IsFinite() || period.X <= 0 || period.Y <= 0 ||
            _texturePeriod != Vector2.Zero)
        {
            return Error.InvalidParameter;
        }
        int count = Mesh!.GetSurfaceCount();
        _textureMinimum = new Vector2[count];
        _textureMaximum = new Vector2[count];
        _textureBase = new Vector3[count];
        _texturePending = new Vector3[count];
        for (int surface = 0; surface < count; surface++)
        {
            using Godot.Collections.Array arrays = Mesh.SurfaceGetArrays(surface);
            // Only the first UV set is measured, matching the UV1 offset written later.
            Vector2[] uvs = arrays[(int)Mesh.ArrayType.TexUV].AsVector2Array();
            Vector2 minimum = new(float.PositiveInfinity, float.PositiveInfinity);
            Vector2 maximum = -minimum;
            foreach (Vector2 uv in uvs)
            {
                if (!uv.IsFinite())
                {
                    return Error.InvalidData;
                }
                minimum = minimum.Min(uv);
                maximum = maximum.Max(uv);
            }
            // Uniform translation can wrap inside one period only when the selected UV set fits in one.
            if (uvs.Length == 0 || maximum.X - minimum.X >= period.X || maximum.Y - minimum.Y >= period.Y)
            {
                return Error.Unavailable;
            }
            _textureMinimum[surface] = minimum;
            _textureMaximum[surface] = maximum;
            // The material's existing UV1 offset is kept as the base that each translation adds
            // to.
            _textureBase[surface] = AppearanceMaterials[surface].Uv1Offset;
        }
        _texturePeriod = period;
        return Error.Ok;
    }

    /// <summary>Applies one absolute bounded offset to the already prepared subdivision. This does
    /// not move geometry or rebuild a mesh; it validates every surface before writing.</summary>
    public Error TranslateTextureCoordinates(Vector2 delta)
    {
        if (_texturePeriod == Vector2.Zero)
        {
            return Error.Unconfigured;
        }
        if (!delta.IsFinite())
        {
            return Error.InvalidParameter;
        }
        // PosMod keeps the offset in [0, period). Example: offset 0.9 plus delta 0.3 with period 1
        // gives 0.2.
        Vector2 next = (_textureOffset + delta).PosMod(_texturePeriod);
        for (int i = 0; i < _textureMinimum.Length; i++)
        {
            Vector2 start = (_textureMinimum[i] + next) / _texturePeriod;
            Vector2 end = (_textureMaximum[i] + next) / _texturePeriod;
            // Both shifted UV ends must fall in the same period cell. Example: min 0.2, max 0.7,
            // period 1: next 0.2 gives 0.4 to 0.9, one cell; next 0.5 gives 0.7 to 1.2, two cells,
            // so Unavailable with nothing written.
            Vector2 cell = new(Mathf.Floor(start.X), Mathf.Floor(start.Y));
            if (cell != new Vector2(Mathf.Floor(end.X), Mathf.Floor(end.Y)))
            {
                return Error.Unavailable;
            }
            // Subtracting whole periods puts the shifted UV range back inside [0, period).
            Vector2 local = next - cell * _texturePeriod;
            _texturePending[i] = _textureBase[i] + new Vector3(local.X, local.Y, 0);
        }
        // The offset is committed only after every surface passes.
        _textureOffset = next;
        for (int i = 0; i < _texturePending.Length; i++)
        {
            AppearanceMaterials[i].Uv1Offset = _texturePending[i];
        }
        return Error.Ok;
    }

    public SpriteColor Tint { get; private set; } = SpriteColor.White;
    /// <summary>
    /// Checks every surface before duplicating anything, so a rejection leaves the original
    /// materials in place; a second call returns Ok without duplicating again.
    /// </summary>
    internal Error PrepareAppearance()
    {
        if (AppearancePrepared)
        {
            return Error.Ok;
        }
        int surfaces = Mesh?.GetSurfaceCount() ?? 0;
        for (int i = 0; i < surfaces; i++)
        {
            // Only the ordinary SpriteModel formats have a validated duplicate -> restore cycle.
            // Off-specification custom materials are intentionally rejected rather than corrupted.
            if (GetActiveMaterial(i) is not StandardMaterial3D)
            {
                return Error.Unavailable;
            }
        }
        AppearanceMaterials = new StandardMaterial3D[surfaces];
        _materialColors = new Color[surfaces];
        for (int i = 0; i < surfaces; i++)
        {
            StandardMaterial3D material =
                (StandardMaterial3D)((StandardMaterial3D)GetActiveMaterial(i)).Duplicate(false);
            // The shallow duplicate is set as an override, so color and blend edits reach only
            // this node.
            SetSurfaceOverrideMaterial(i, material);
            AppearanceMaterials[i] = material;
            _materialColors[i] = material.AlbedoColor;
        }
        // Godot's default order is YXZ, while the drawing model uses XYZ.
        RotationOrder = EulerOrder.Xyz;
        // Read after the order change so the stored angles are expressed in XYZ order.
        Angles = Rotation;
        DrawingScale = Scale;
        AppearancePrepared = true;
        return Error.Ok;
    }

    /// <summary>
    /// Optional source values replace the stored state as the starting point. Mirroring falls back
    /// from the argument to the style's TransformMirror to the current value.
    /// </summary>
    public Error ApplyStyle(SpriteStyle style, bool? sourceMirror = null, Vector3? sourceScale = null, Vector3? sourceAngles = null)
    {
        if (!AppearancePrepared)
        {
            return Error.Unconfigured;
        }
        if (!style.IsValid || style.AlignVelocity || style.FacingFromHeading)
        {
            return Error.InvalidData;
        }
        bool mirror = sourceMirror ?? style.TransformMirror ?? Mirrored;
        // Angles and angle deltas are negated only when the style asks for it and the result is
        // mirrored.
        float transform = (style.MirrorAngle && mirror) ? -1f : 1f;
        Vector3 scale = sourceScale ?? DrawingScale;
        Vector3 angles = sourceAngles ?? Angles;
        if (style.Scale.HasValue)
        {
            // An absolute scale replaces all axes before deltas are added. Example: Scale 2 with
            // ScaleXDelta 0.5 gives (2.5, 2, 2).
            scale = Vector3.One * (float)style.Scale.Value;
        }
        scale += new Vector3((float)(style.ScaleXDelta ?? 0), (float)(style.ScaleYDelta ?? 0), (float)(style.ScaleZDelta ?? 0));
        // Example: AngleX 30 with AngleXDelta 10 while mirrored gives -40.
        angles.X = (style.AngleX.HasValue ? (float)style.AngleX.Value * transform : angles.X) + (float)(style.AngleXDelta ?? 0) * transform;
        angles.Y = (style.AngleY.HasValue ? (float)style.AngleY.Value * transform : angles.Y) + (float)(style.AngleYDelta ?? 0) * transform;
        angles.Z = (style.Angle.HasValue ? (float)style.Angle.Value * transform : angles.Z) + (float)(style.AngleDelta ?? 0) * transform;

        // Each channel comes from the style's own field, else its Color, else the current tint.
        SpriteColor baseColor = style.Color ?? Tint;
        double red = style.Red ?? baseColor.Red;
        double green = style.Green ?? baseColor.Green;
        double blue = style.Blue ?? baseColor.Blue;
        double alpha = style.Opacity ?? baseColor.Alpha;
        if (style.ColorDelta is SpriteColor delta)
        {
            // The delta drives the actor's current tint rather than replacing its last style.
            red = Math.Clamp(red + delta.Red, style.Minimum, style.Maximum);
            green = Math.Clamp(green + delta.Green, style.Minimum, style.Maximum);
            blue = Math.Clamp(blue + delta.Blue, style.Minimum, style.Maximum);
            alpha = Math.Clamp(alpha + delta.Alpha, style.Minimum, style.Maximum);
        }
        // Everything is checked before any state changes, so InvalidData leaves the node as it
        // was.
        if (!scale.IsFinite() || !angles.IsFinite() || !float.IsFinite((float)red) ||
            !float.IsFinite((float)green) || !float.IsFinite((float)blue) || !float.IsFinite((float)alpha))
        {
            return Error.InvalidData;
        }
        Mirrored = mirror;
        DrawingScale = scale;
        Angles = angles;
        ScaleBeforeRotation = style.ScaleBeforeRotation ?? ScaleBeforeRotation;
        Basis basis = Basis.FromEuler(angles, EulerOrder.Xyz);
        // ScaledLocal scales along the rotated local axes; Scaled scales along the parent axes
        // after rotation.
        Basis = ScaleBeforeRotation ? basis.ScaledLocal(scale) : basis.Scaled(scale);
        Tint = new SpriteColor(red, green, blue, alpha);
        // Materials are rewritten only when the style carries color or blend fields; Tint itself
        // is always stored.
        if (style.Color.HasValue || style.ColorDelta.HasValue || style.Red.HasValue ||
            style.Green.HasValue || style.Blue.HasValue || style.Opacity.HasValue || style.Blend is not null)
        {
            for (int i = 0; i < AppearanceMaterials.Length; i++)
            {
                StandardMaterial3D material = AppearanceMaterials[i];
                material.AlbedoColor = _materialColors[i] * Tint.Drawing;
                if (style.Blend is string blend)
                {
                    // Blending switches the material to alpha transparency without depth writes;
                    // names other than add and subtract fall back to Mix.
                    material.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
                    material.DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled;
                    material.BlendMode = blend switch
                    {
                        "add" => BaseMaterial3D.BlendModeEnum.Add,
                        "subtract" => BaseMaterial3D.BlendModeEnum.Sub,
                        _ => BaseMaterial3D.BlendModeEnum.Mix,
                    };
                }
            }
        }
        return Error.Ok;
    }
}
