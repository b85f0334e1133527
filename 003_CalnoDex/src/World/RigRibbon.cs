/*
 * Draws a fading ribbon trail behind a moving node as a pool of separate quads. Prepare builds the
 * pool and must succeed before Start, which checks the settings and begins emission. Advance is
 * then called once per tick: it ages and tints live quads, and on sampling ticks it stretches the
 * current quad from the previous sample of the anchor's two points to the new one. A new quad
 * opens every interval samples, and a quad's slot is freed once its age reaches its lifetime. In
 * screen-space mode the node copies the camera transform and samples are stored in camera space,
 * so the trail keeps its place on screen.
 */
using Godot;
using System;
using System.Buffers.Binary;
using CalnoDex.Display;

namespace CalnoDex.World;

public sealed partial class RigRibbon : Node3D
{
    private Node3D _anchor = null!;
    /// <summary>
    /// _start and _end are offsets in the anchor's local space; the previous pair is the last
    /// sample, in world space or camera space depending on the mode.
    /// </summary>
    private Vector3 _start, _end, _previousStart, _previousEnd;
    private Color _initialColor, _endColor;
    /// <summary>
    /// _current is the pool index of the quad being stretched, or -1 when none is open; _samples
    /// counts the samples already written into it.
    /// </summary>
    private int _period = 1, _interval = 1, _lifetime = 1, _samples, _current = -1;
    private Segment[] _segments = [];
    private bool _emitting, _previous, _screenSpace;
    private ShaderMaterial _material = null!, _screenMaterial = null!;
    private static readonly StringName TintParameter = "tint";
    /// <summary>
    /// A value of -1 for _colorFractionBits selects plain float interpolation instead of
    /// fixed-point color stepping.
    /// </summary>
    private int _colorFractionBits = -1, _fadePeriod = 1;
    private Camera3D _camera = null!;

    private sealed class Segment
    {
        /// <summary>
        /// An Age of -1 marks a free pool slot; the other settings are copied from the emitter when
        /// the slot is claimed.
        /// </summary>
        internal int Age = -1, Lifetime, Period, ColorFractionBits;
        internal Vector3I FixedColor, ColorStep;
        internal Color InitialColor, EndColor;
        internal Vector3 A, B, C, D;
        internal readonly ArrayMesh Mesh = new();
        internal readonly MeshInstance3D Drawing = new();
        /// <summary>
        /// 48 bytes holds 4 vertices of 3 little-endian floats each, which are uploaded together
        /// per update.
        /// </summary>
        internal readonly byte[] Vertices = new byte[48];
    }

    public bool Emitting => _emitting;
    public bool ScreenSpace => _screenSpace;
    public int LiveSegments { get; private set; }

    public Error Prepare(int capacity)
    {
        // Capacity must be between 2 and 1024, and the pool can only change while nothing is
        // emitting or visible.
        if (capacity < 2 || capacity > 1024 || _emitting || LiveSegments != 0) return Error.InvalidParameter;
        // The pool only grows, so a smaller request keeps the existing quads.
        if (capacity <= _segments.Length) return Error.Ok;
        _material ??= new ShaderMaterial { Shader = new Shader { Code = DisplaySpace.WithFunctions("shader_type spatial; render_mode unshaded, cull_disabled, blend_add, depth_draw_never; instance uniform vec4 tint : source_color = vec4(1.0); void fragment() { ALBEDO = solderen_in(tint.rgb); ALPHA = tint.a; }") } };
        // This shader matches the world one except for depth_test_disabled, so screen-space trails
        // draw over scene geometry.
        _screenMaterial ??= new ShaderMaterial { Shader = new Shader { Code = DisplaySpace.WithFunctions("shader_type spatial; render_mode unshaded, cull_disabled, blend_add, depth_draw_never, depth_test_disabled; instance uniform vec4 tint : source_color = vec4(1.0); void fragment() { ALBEDO = solderen_in(tint.rgb); ALPHA = tint.a; }") } };
        int old = _segments.Length;
        Array.Resize(ref _segments, capacity);
        for (int i = old; i < capacity; i++)
        {
            var segment = new Segment();
            using var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Mesh.ArrayType.Max);
            // A and C hold the previous start and end points, while B and D hold the current ones.
            arrays[(int)Mesh.ArrayType.Vertex] = new[] { segment.A, segment.B, segment.C, segment.D };
            // The two triangles share the B–C edge and together cover the quad.
            arrays[(int)Mesh.ArrayType.Index] = new[] { 0, 1, 2, 2, 1, 3 };
            segment.Mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays,
                flags: Mesh.ArrayFormat.FlagUseDynamicUpdate);
            segment.Drawing.Mesh = segment.Mesh;
            segment.Drawing.MaterialOverride = _material;
            segment.Drawing.Visible = false;
            AddChild(segment.Drawing);
            _segments[i] = segment;
        }
        // TopLevel with an identity transform means the stored world-space vertices are not moved
        // by a parent node.
        TopLevel = true;
        GlobalTransform = Transform3D.Identity;
        return Error.Ok;
    }

    public Error Start(Node3D anchor, Vector3 start, Vector3 end,
        Color initialColor, Color endColor, int interval, int lifetime, int period,
        int colorFractionBits = -1, int fadePeriod = 0, bool screenSpace = false)
    {
        if (screenSpace != _screenSpace && LiveSegments != 0) return Error.Busy;
        Camera3D? camera = screenSpace ? GetViewport()?.GetCamera3D() : null;
        if (screenSpace && camera == null) return Error.Unconfigured;
        // A fadePeriod of 0 means quads age at the sampling period.
        int effectiveFade = fadePeriod == 0 ? period : fadePeriod;
        // The final test checks for enough slots. Example: lifetime 10, fade 1, period 2 needs 1 +
        // ceil(10·1/2) = 6 quads, because each quad lives lifetime·fade ticks and at most one quad
        // opens per period.
        if (!GodotObject.IsInstanceValid(anchor) || !start.IsFinite() || !end.IsFinite()
            || !float.IsFinite(initialColor.R) || !float.IsFinite(initialColor.G)
            || !float.IsFinite(initialColor.B) || !float.IsFinite(initialColor.A)
            || !float.IsFinite(endColor.R) || !float.IsFinite(endColor.G)
            || !float.IsFinite(endColor.B) || !float.IsFinite(endColor.A)
            || colorFractionBits < -1 || colorFractionBits > 16 || interval < 1 || interval > lifetime
            || lifetime < 1 || period < 1 || effectiveFade < 1 || fadePeriod < 0
            || 1L + ((long)lifetime * effectiveFade + period - 1) / period > _segments.Length)
            return Error.InvalidData;
        // Fixed-point stepping needs every RGB channel of both colors in 0..1.
        if (colorFractionBits >= 0 && (initialColor.R < 0f || initialColor.R > 1f || initialColor.G < 0f || initialColor.G > 1f || initialColor.B < 0f || initialColor.B > 1f || endColor.R < 0f || endColor.R > 1f || endColor.G < 0f || endColor.G > 1f || endColor.B < 0f || endColor.B > 1f))
            return Error.InvalidData;
        _colorFractionBits = colorFractionBits;
        _fadePeriod = effectiveFade;
        _anchor = anchor; _start = start; _end = end; _initialColor = initialColor;
        _endColor = endColor; _interval = interval; _lifetime = lifetime; _period = period;
        _samples = 0; _current = -1; _previous = false; _emitting = true;
        // Swapping materials here is allowed because the Busy check above ensures no quad is live
        // when the mode changes.
        if (screenSpace != _screenSpace)
            foreach (var segment in _segments)
                segment.Drawing.MaterialOverride = screenSpace ? _screenMaterial : _material;
        _screenSpace = screenSpace;
        _camera = camera!;
        if (!screenSpace) GlobalTransform = Transform3D.Identity;
        return Error.Ok;
    }

    /// <summary>
    /// Quads that are already live keep fading. Clearing _previous makes the next emission start a
    /// fresh strip instead of joining the old one.
    /// </summary>
    public void Stop() { _emitting = false; _current = -1; _previous = false; }

    public void Clear()
    {
        Stop();
        LiveSegments = 0;
        foreach (var segment in _segments)
        {
            segment.Age = -1;
            segment.Drawing.Visible = false;
        }
    }

    public void Advance(int actorTick)
    {
        // The live count is rebuilt on every call from the quads that survive this tick.
        LiveSegments = 0;
        if (_screenSpace)
        {
            // The camera is fetched again if it was freed or left the tree; it may stay null until
            // a viewport camera exists.
            if (!GodotObject.IsInstanceValid(_camera) || !_camera.IsInsideTree())
                _camera = GetViewport()?.GetCamera3D()!;
            if (_camera != null) GlobalTransform = _camera.GlobalTransform;
        }
        foreach (var segment in _segments)
        {
            if (segment.Age < 0) continue;
            if (segment.Age >= segment.Lifetime)
            {
                segment.Age = -1;
                segment.Drawing.Visible = false;
                continue;
            }
            // Alpha always follows this interpolation and never reaches EndColor exactly, because
            // the quad is hidden once Age equals Lifetime.
            Color currentColor = segment.InitialColor.Lerp(segment.EndColor, (float)segment.Age / segment.Lifetime);
            if (segment.ColorFractionBits >= 0)
            {
                // Example: bits 4, R from 1 to 0, lifetime 10 gives FixedColor 4080 and step 408;
                // at age 3 this yields (4080−1224)/16 = 178, or 178/255.
                Vector3I currentFixed = (segment.FixedColor - segment.ColorStep * segment.Age) / (1 << segment.ColorFractionBits);
                currentColor = new Color(currentFixed.X / 255f, currentFixed.Y / 255f, currentFixed.Z / 255f, currentColor.A);
            }
            segment.Drawing.SetInstanceShaderParameter(TintParameter, currentColor);
            // Each quad ages on multiples of the fade period captured when it was opened.
            if (actorTick % segment.Period == 0) segment.Age++;
            LiveSegments++;
        }
        // New samples are taken only on multiples of the emitter period, while the anchor is still
        // valid.
        if (actorTick % _period != 0 || !_emitting || !GodotObject.IsInstanceValid(_anchor)) return;
        Vector3 start = _anchor.ToGlobal(_start), end = _anchor.ToGlobal(_end);
        if (_screenSpace)
        {
            if (_camera == null) return;
            Transform3D cameraTransform = _camera.GlobalTransform.AffineInverse();
            start = cameraTransform * start; end = cameraTransform * end;
        }
        // The first sample only records a starting edge, because a quad needs two edges.
        if (!_previous) { _previousStart = start; _previousEnd = end; _previous = true; return; }
        // A new quad opens when none is open or the current one has received interval samples.
        if (_current < 0 || _samples >= _interval)
        {
            int slot = -1;
            for (int i = 0; i < _segments.Length; i++)
                if (_segments[i].Age < 0) { slot = i; break; }
            // The capacity check in Start is meant to prevent this; reaching it means Start's slot
            // estimate was exceeded.
            if (slot < 0) throw new InvalidOperationException("Prepared ribbon capacity was exhausted.");
            _current = slot; _samples = 0;
            Segment next = _segments[slot];
            // The aging loop has already run for this tick, so a quad opened on a fade tick starts
            // at age 1 to stay in step with the others.
            next.Age = actorTick % _fadePeriod == 0 ? 1 : 0;
            next.Lifetime = _lifetime; next.Period = _fadePeriod; next.InitialColor = _initialColor; next.EndColor = _endColor;
            next.ColorFractionBits = _colorFractionBits;
            if (_colorFractionBits >= 0)
            {
                int scale = 255 << _colorFractionBits;
                next.FixedColor = QuantizeColor(_initialColor, scale);
                // Integer division truncates the per-age step toward zero, so the last step may
                // not reach the quantized end color.
                next.ColorStep = (next.FixedColor - QuantizeColor(_endColor, scale)) / _lifetime;
            }
            // The new quad starts at the previous edge, so consecutive quads join without a gap.
            next.A = _previousStart; next.C = _previousEnd; next.Drawing.SetInstanceShaderParameter(TintParameter, _initialColor);
            next.Drawing.Visible = true;
            LiveSegments++;
        }
        var active = _segments[_current];
        active.B = start; active.D = end; _samples++;
        WriteVertex(active.Vertices, 0, active.A); WriteVertex(active.Vertices, 12, active.B);
        WriteVertex(active.Vertices, 24, active.C); WriteVertex(active.Vertices, 36, active.D);
        // Only the vertex positions change; the index buffer built in Prepare is reused.
        active.Mesh.SurfaceUpdateVertexRegion(0, 0, active.Vertices);
        Vector3 minimum = active.A.Min(active.B).Min(active.C).Min(active.D);
        Vector3 maximum = active.A.Max(active.B).Max(active.C).Max(active.D);
        // The small padding keeps the box from having zero size when the quad is flat or
        // collapsed.
        active.Drawing.CustomAabb = new Aabb(minimum, maximum - minimum + Vector3.One * 0.0001f);
        _previousStart = start; _previousEnd = end;
    }

    public override void _Notification(int what)
    {
        if (what != NotificationPredelete) return;
        // The meshes and the materials with their shaders are owned by this node and are released
        // when it is deleted.
        foreach (var segment in _segments) segment.Mesh.Dispose();
        if (_material != null) { _material.Shader?.Dispose(); _material.Dispose(); }
        if (_screenMaterial != null) { _screenMaterial.Shader?.Dispose(); _screenMaterial.Dispose(); }
    }

    /// <summary>
    /// Example: with scale 4080, a channel of 0.5 becomes 2040.
    /// </summary>
    private static Vector3I QuantizeColor(Color color, int scale) =>
        new(
            (int)MathF.Round(color.R * scale),
            (int)MathF.Round(color.G * scale),
            (int)MathF.Round(color.B * scale));

    /// <summary>
    /// Writes one vertex as three 4-byte little-endian floats at the given byte offset.
    /// </summary>
    private static void WriteVertex(byte[] bytes, int offset, Vector3 vertex)
    {
        BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(offset, 4), vertex.X);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(offset + 4, 4), vertex.Y);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(offset + 8, 4), vertex.Z);
    }
}
