/*
 * Draws a full-screen quad that re-renders either the live screen image or a copy of the previous
 * frame, scaled, offset, rotated and tinted. One shader per blend mode is built by patching the
 * render mode into shared source and cached statically. After every frame is drawn, Keep copies
 * the viewport texture into a rendering-device texture, which the shader reads as the previous
 * frame. Step is called once per tick: it advances the eased channels, counts down a delayed hide
 * and pushes the current values to the shader.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace CalnoDex.World;

public partial class ScreenEcho : MeshInstance3D
{
    /// <summary>
    /// Shared by all instances, so each blend variant is compiled once.
    /// </summary>
    private static readonly Dictionary<ScreenEchoBlend, Shader> Shaders = new();
    /// <summary>
    /// The rotation is applied in frame-pixel units so it does not stretch a non-square frame.
    /// Sources outside 0..1 are discarded. With depth_limit above zero, pixels nearer than the
    /// limit are discarded; for the live screen, the sampled source point is also checked.
    /// </summary>
    private const string Code = """

shader_type spatial;
render_mode unshaded, depth_test_disabled, depth_draw_never, cull_disabled, shadows_disabled, BLEND;
uniform sampler2D screen : hint_screen_texture, filter_nearest;
uniform sampler2D depth_texture : hint_depth_texture, filter_nearest;
uniform sampler2D previous : filter_nearest;
uniform bool trail = false;
uniform vec2 scale = vec2(1.0);
uniform vec2 offset = vec2(0.0);
uniform vec3 tint = vec3(1.0);
uniform float turn = 0.0;
uniform float depth_limit = 0.0;
uniform vec2 frame = vec2(320.0, 224.0);
uniform float weight = 1.0;
uniform float coverage = 1.0;
void vertex() {
    POSITION = vec4(VERTEX.xy, 0.0, 1.0);
}
float distance_at(vec2 uv, mat4 inverse_projection) {
    vec4 view = inverse_projection * vec4(uv * 2.0 - 1.0, texture(depth_texture, uv).r, 1.0);
    return -view.z / view.w;
}
void fragment() {
    if (depth_limit > 0.0 && distance_at(SCREEN_UV, INV_PROJECTION_MATRIX) < depth_limit) discard;
    vec2 point = (SCREEN_UV - 0.5 - offset) * frame;
    point = mat2(vec2(cos(turn), -sin(turn)), vec2(sin(turn), cos(turn))) * point;
    vec2 source = point / frame / scale + 0.5;
    if (any(lessThan(source, vec2(0.0))) || any(greaterThan(source, vec2(1.0)))) discard;
    if (!trail && depth_limit > 0.0 && distance_at(source, INV_PROJECTION_MATRIX) < depth_limit) discard;
    ALBEDO = (trail ? texture(previous, source).rgb : texture(screen, source).rgb) * tint * weight;
    ALPHA = coverage;
}
""";
    /// <summary>
    /// A Vector3 eased from Start to End over Ticks calls to Step.
    /// </summary>
    private struct Channel
    {
        public Vector3 Value;
        public Vector3 Start;
        public Vector3 End;
        public int Tick;
        public int Ticks;
        public CameraEase Ease;
        /// <summary>
        /// Ticks of zero or less snap at once. Otherwise the ease starts from the current Value, so
        /// a retarget mid-ease continues smoothly. Example: Value 1 with Set(2, ease, 4) samples
        /// the ease at 0.25, 0.5, 0.75 and 1.
        /// </summary>
        public void Set(Vector3 value, CameraEase ease, int ticks)
        {
            if(ticks <= 0)
            {
                Value = End = value;
                Tick = Ticks = 0;
                return;
            }
            Start = Value;
            End = value;
            Ease = ease;
            Tick = 0;
            Ticks = ticks;
        }
        public void Step()
        {
            if(Tick >= Ticks)
                return;
            ++Tick;
            Value = Start.Lerp(End, Ease.Apply((float)Tick/Ticks));
        }
    }

    private Channel _offset;
    /// <summary>
    /// Scale and tint start at one, so an untouched echo draws the screen at full size and
    /// untinted.
    /// </summary>
    private Channel _scale = new() { Value = Vector3.One };
    private Channel _tint = new() { Value = Vector3.One };
    private Channel _turn;
    private float _depth;
    private ShaderMaterial _material;
    private ScreenEchoBlend _blend;
    /// <summary>
    /// -1 means no pending hide; a positive value counts Step calls until the quad is hidden.
    /// </summary>
    private int _stopping = -1;
    /// <summary>
    /// True samples the previous-frame copy; false samples the live screen.
    /// </summary>
    private bool _reads = true;
    private Texture2Drd _previous;
    private Rid _previousRd;
    public override void _Ready()
    {
        // A 2x2 quad spans clip space -1..1, and the vertex shader passes VERTEX.xy straight
        // through, so it covers the whole view.
        Mesh = new QuadMesh { Size = new(2, 2) };
        CastShadow = ShadowCastingSetting.Off;
        // The quad's world position is meaningless, so culling is kept from removing it.
        ExtraCullMargin = 16384;
        IgnoreOcclusionCulling = true;
        // Priority 127 sorts it after other transparent materials. Blend below swaps in the shader
        // for the stored mode.
        _material = new() { Shader = Shaded(ScreenEchoBlend.Half), RenderPriority = 127 };
        MaterialOverride = _material;
        Visible = false;
        RenderingServer.FramePostDraw += Keep;
        Blend(_blend);
    }
    private static Shader Shaded(ScreenEchoBlend blend)
    {
        if(!Shaders.TryGetValue(blend, out var shader))
        {
            var code = blend switch
            {
                ScreenEchoBlend.Add or ScreenEchoBlend.QuarterAdd => "blend_add",
                ScreenEchoBlend.Subtract => "blend_sub",
                _ => "blend_mix",
            };
            Shaders[blend] = shader = new() { Code = Code.Replace("BLEND", code) };
        }
        return shader;
    }
    public override void _ExitTree()
    {
        RenderingServer.FramePostDraw -= Keep;
        // The material's reference is cleared before the texture RID is freed.
        _material.SetShaderParameter("trail", false);
        _material.SetShaderParameter("previous", default);
        _previous = null;
        if(_previousRd.IsValid)
            RenderingServer.GetRenderingDevice().FreeRid(_previousRd);
        _previousRd = default;
    }
    /// <summary>
    /// Runs after each frame is drawn, so the next frame can sample this frame's image.
    /// </summary>
    private void Keep()
    {
        var rd = RenderingServer.GetRenderingDevice();
        if(!Visible || rd == null || !IsInsideTree())
            return;
        var source = RenderingServer.TextureGetRdTexture(GetViewport().GetTexture().GetRid());
        if(!source.IsValid)
            return;
        var format = rd.TextureGetFormat(source);
        // The texture is (re)created on first use or when the viewport size changes, using the
        // source's format so the copy matches.
        if(_previous == null || _previous.GetWidth() != format.Width || _previous.GetHeight() != format.Height)
        {
            if(_previousRd.IsValid)
                rd.FreeRid(_previousRd);
            _previousRd = rd.TextureCreate(new()
            {
                Width = format.Width, Height = format.Height, Format = format.Format,
                TextureType = RenderingDevice.TextureType.Type2D,
                UsageBits = RenderingDevice.TextureUsageBits.SamplingBit | RenderingDevice.TextureUsageBits.CanCopyToBit,
            }, new(), null);
            _previous = new() { TextureRdRid = _previousRd };
            _material.SetShaderParameter("previous", _previous);
            // The new texture holds no image yet, so trail is off for this frame.
            _material.SetShaderParameter("trail", false);
        }
        else _material.SetShaderParameter("trail", _reads || _turn.Value.X != 0 || _turn.End.X != 0);
        rd.TextureCopy(source, _previousRd, Vector3.Zero, Vector3.Zero,
            new(format.Width, format.Height, 1), 0, 0, 0, 0);
    }
    /// <summary>
    /// Turning on cancels any pending hide. If the quad was hidden, trail is reset so the first
    /// frame does not read an old copy. Turning off with stopTicks above zero hides after that many
    /// Step calls.
    /// </summary>
    public void Enable(bool on, bool trail = true, int stopTicks = 0)
    {
        if(on && !Visible)
            _material?.SetShaderParameter("trail", false);
        if(on)
        {
            Visible = true;
            _stopping = -1; _reads = trail;
        }
        else if(Visible)
        {
            if(stopTicks <= 0)
                Visible = false;
            else _stopping = stopTicks;
        }
    }
    /// <summary>
    /// Null arguments leave that channel alone. Given channels share one ease and duration, and
    /// Vector2 values use X and Y with Z at zero.
    /// </summary>
    public void Ease(Vector2? scale, Vector3? tint, Vector2? offset, CameraEase ease, int ticks)
    {
        if (scale is { } target) _scale.Set(new(target.X, target.Y, 0), ease, ticks);
        if (tint is { } target2) _tint.Set(target2, ease, ticks);
        if (offset is { } target3) _offset.Set(new(target3.X, target3.Y, 0), ease, ticks);
    }
    public void Blend(ScreenEchoBlend blend)
    {
        _blend = blend;
        if(_material == null)
            return;
        _material.Shader = Shaded(blend);
        // QuarterAdd scales color by 0.25; Half mixes at alpha 0.5.
        _material.SetShaderParameter("weight", blend == ScreenEchoBlend.QuarterAdd ? 0.25f : 1);
        _material.SetShaderParameter("coverage", blend == ScreenEchoBlend.Half ? 0.5f : 1);
    }
    public void Source(bool trail) => _reads = trail;
    /// <summary>
    /// Negative distances are clamped to zero, which turns off the shader's depth discard.
    /// </summary>
    public void Depth(float distance) => _depth = Mathf.Max(0, distance);
    public void Turn(float radians, CameraEase ease, int ticks) => _turn.Set(new(radians, 0, 0), ease, ticks);
    /// <summary>
    /// Every channel snaps back at once, since ticks of zero skip easing.
    /// </summary>
    public void Clear()
    {
        Visible = false;
        _material?.SetShaderParameter("trail", false);
        _stopping = -1;
        _blend = default;
        _scale.Set(Vector3.One, default, 0);
        _tint.Set(Vector3.One, default, 0);
        _offset.Set(Vector3.Zero, default, 0);
        _turn.Set(Vector3.Zero, default, 0);
        _depth = 0;
        Blend(default);
    }
    /// <summary>
    /// This uses _material without a null check, so it must run after _Ready.
    /// </summary>
    public void Step()
    {
        _scale.Step();
        _tint.Step();
        _offset.Step();
        _turn.Step();
        // Example: after Enable(false, stopTicks: 3), the third Step hides the quad.
        if(_stopping > 0 && --_stopping == 0)
        {
            Visible = false;
            _stopping = -1;
        }
        _material.SetShaderParameter("scale", new Vector2(_scale.Value.X, _scale.Value.Y));
        _material.SetShaderParameter("tint", _tint.Value);
        _material.SetShaderParameter("offset", new Vector2(_offset.Value.X, _offset.Value.Y));
        _material.SetShaderParameter("turn", _turn.Value.X);
        _material.SetShaderParameter("depth_limit", _depth);
    }
}
