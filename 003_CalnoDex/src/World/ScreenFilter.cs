using Godot;

namespace CalnoDex.World;

/// <summary>A full-screen pass over the finished frame: a cushion warp whose scale and falloff ease
/// over a number of ticks, darkened scanlines whose parity can alternate, and an added overlay picture.
/// The warp maps each output point back to the source point it takes, each point moving out from the
/// centre by Scale * Falloff^r. With everything off the rect hides itself, so the picture is unchanged.</summary>
public partial class ScreenFilter : ColorRect
{
    /// <summary>The frame's size in its own points, which the warp and the scanlines are worked in.</summary>
    public Vector2 Frame = new Vector2(320, 224);

    private ShaderMaterial _material;
    private float _scale = 1;
    private float _falloff = 1;
    private float _startScale = 1, _startFalloff = 1;
    private float _endScale = 1, _endFalloff = 1;
    private float _lines;
    private int _tick, _ticks;
    private int _parity;
    private int _period, _periodTick;
    private CameraEase _ease;
    private Texture2D _overlay;

    /// <summary>
    /// The warp is solved backwards per pixel: each output point takes the source point r whose
    /// warped radius equals its own, and points whose source falls outside the frame come out
    /// black.
    /// </summary>
    private const string Code = @"
shader_type canvas_item;
uniform sampler2D screen : hint_screen_texture, filter_linear;
uniform sampler2D overlay : filter_linear;
uniform bool overlaid = false;
uniform vec2 frame = vec2(320.0, 224.0);
uniform float warp_scale = 1.0;
uniform float warp_falloff = 1.0;
uniform float lines = 0.0;
uniform int parity = 0;
float warped(float r) { return r * warp_scale * pow(warp_falloff, r); }
void fragment() {
    vec2 point = (SCREEN_UV - 0.5) * frame;
    vec2 source = SCREEN_UV;
    if (warp_scale != 1.0 || warp_falloff != 1.0) {
        // The point that lands here: solve warped(r) = R by a few steps of Newton's method.
        float target = length(point), r = target;
        for (int i = 0; i < 6; i++) {
            float slope = warp_scale * pow(warp_falloff, r) * (1.0 + r * log(warp_falloff));
            r -= (warped(r) - target) / max(abs(slope), 0.0001) * sign(slope);
        }
        source = target > 0.0 ? point / target * r / frame + 0.5 : vec2(0.5);
    }
    vec3 colour = all(greaterThanEqual(source, vec2(0.0))) && all(lessThanEqual(source, vec2(1.0))) ? texture(screen, source).rgb : vec3(0.0);
    if (lines > 0.0 && (int(floor(SCREEN_UV.y * frame.y)) + parity) % 2 == 1) colour -= vec3(lines);
    if (overlaid) colour += texture(overlay, SCREEN_UV).rgb;
    COLOR = vec4(clamp(colour, 0.0, 1.0), 1.0);
}";

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        AnchorRight = 1;
        AnchorBottom = 1;
        _material = new ShaderMaterial { Shader = new Shader { Code = Code } };
        Material = _material;
        Show();
    }

    public void Warp(float scale, float falloff, CameraEase ease, int ticks)
    {
        _startScale = _scale; _startFalloff = _falloff;
        _endScale = scale; _endFalloff = falloff; _ease = ease;
        _tick = 0; _ticks = ticks;
        // With no ticks the end values land at once, and Warping is false straight away because
        // _tick already equals _ticks.
        if (ticks <= 0) { _scale = scale; _falloff = falloff; }
        Show();
    }

    public bool Warping => _tick < _ticks;

    public void Scanlines(float amount, int period)
    {
        _lines = amount; _period = period; _periodTick = 0;
        Show();
    }

    public void Overlay(Texture2D picture) { _overlay = picture; Show(); }

    public void Clear()
    {
        // Clear leaves _parity as it is, so scanlines switched on again start on whichever row set
        // was last dark.
        _scale = 1; _falloff = 1; _tick = 0; _ticks = 0;
        _lines = 0; _overlay = null;
        Show();
    }

    public void Step()
    {
        // Parity only flips while scanlines are on and the period is positive, so a zero period
        // holds one set of rows dark.
        if (_lines > 0 && _period > 0 && ++_periodTick >= _period)
        {
            _periodTick = 0;
            _parity ^= 1;
            _material?.SetShaderParameter("parity", _parity);
        }
        // Once the ease has reached its last tick the warp values stay at their end values until
        // the next Warp or Clear.
        if (_tick >= _ticks) return;
        _tick += 1;
        // For example, with ticks 4 the third step feeds 0.75 to the ease, and the fourth feeds
        // exactly 1, so the end values are reached.
        float u = _ease.Apply((float)_tick / _ticks);
        _scale = Mathf.Lerp(_startScale, _endScale, u);
        _falloff = Mathf.Lerp(_startFalloff, _endFalloff, u);
        Show();
    }

    private void Show()
    {
        // Before _Ready there is no material, so values set early are only pushed by the Show call
        // in _Ready.
        if (_material == null) return;
        // The rect stays visible for the whole of an ease, even one that starts and ends at 1, so
        // no tick of it is skipped.
        Visible = _scale != 1 || _falloff != 1 || _tick < _ticks || _lines > 0 || _overlay != null;
        _material.SetShaderParameter("frame", Frame);
        _material.SetShaderParameter("warp_scale", _scale);
        _material.SetShaderParameter("warp_falloff", _falloff);
        _material.SetShaderParameter("lines", _lines);
        _material.SetShaderParameter("parity", _parity);
        _material.SetShaderParameter("overlaid", _overlay != null);
        _material.SetShaderParameter("overlay", _overlay);
    }
}
