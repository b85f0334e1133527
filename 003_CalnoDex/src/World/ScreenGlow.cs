using Godot;

namespace CalnoDex.World;

/// <summary>A highlight over the 3-D world, drawn as a full-screen quad: wherever a pixel, or the one
/// Shift points before it across or down, is nearer the camera than Depth, the pixel is dimmed to
/// 0.75, averaged with its neighbour across and given a quarter of its neighbour down. Pixels with
/// none of the three near are left alone.</summary>
public partial class ScreenGlow : MeshInstance3D
{
    /// <summary>
    /// The vertex stage writes the quad's corners straight into clip space, so the 2 by 2 quad
    /// covers the screen wherever the node sits.
    /// </summary>
    private const string Code = @"
shader_type spatial;
render_mode unshaded, depth_test_disabled, depth_draw_never, cull_disabled, shadows_disabled, blend_mix;
uniform sampler2D screen : hint_screen_texture, filter_nearest;
uniform sampler2D depth_texture : hint_depth_texture, filter_nearest;
uniform float depth_limit = 0.0;
uniform vec2 shift = vec2(2.0, 0.0);
uniform vec2 frame = vec2(320.0, 224.0);
void vertex() {
    POSITION = vec4(VERTEX.xy, 0.0, 1.0);
}
bool near(vec2 uv, mat4 inverse_projection) {
    if (any(lessThan(uv, vec2(0.0))) || any(greaterThan(uv, vec2(1.0)))) return false;
    vec4 view = inverse_projection * vec4(uv * 2.0 - 1.0, texture(depth_texture, uv).r, 1.0);
    return -view.z / view.w < depth_limit;
}
void fragment() {
    vec2 step_across = shift / frame, step_down = vec2(shift.y, shift.x) / frame;
    bool here = near(SCREEN_UV, INV_PROJECTION_MATRIX);
    bool across = near(SCREEN_UV - step_across, INV_PROJECTION_MATRIX);
    bool down = near(SCREEN_UV - step_down, INV_PROJECTION_MATRIX);
    if (!here && !across && !down) discard;
    vec3 colour = texture(screen, SCREEN_UV).rgb;
    if (here) colour *= 0.75;
    if (across) colour = (colour + texture(screen, SCREEN_UV - step_across).rgb) * 0.5;
    if (down) colour += texture(screen, SCREEN_UV - step_down).rgb * 0.25;
    ALBEDO = clamp(colour, 0.0, 1.0);
}";

    private ShaderMaterial _material;

    private float _depth;
    /// <summary>The depth limit; zero keeps the pass off.</summary>
    public float Depth { get => _depth; set { _depth = Mathf.Max(0, value); Visible = _depth > 0; _material?.SetShaderParameter("depth_limit", _depth); } }

    /// <summary>The offset, in frame points, of the neighbouring pixel whose nearness also lights a
    /// pixel; the down neighbour uses it with its parts swapped.</summary>
    public Vector2 Shift = new Vector2(2, 0);

    public override void _Ready()
    {
        Mesh = new QuadMesh { Size = new Vector2(2, 2) };
        CastShadow = ShadowCastingSetting.Off;
        ExtraCullMargin = 16384; // the quad is placed in clip space; culling would drop the whole pass
        IgnoreOcclusionCulling = true;
        // A high render priority draws this quad after the other transparent materials, so it
        // reads them back from the screen texture.
        _material = new ShaderMaterial { Shader = new Shader { Code = Code }, RenderPriority = 126 };
        // Shift is only sent here, so a change to it after _Ready does not reach the shader.
        _material.SetShaderParameter("shift", Shift);
        MaterialOverride = _material;
        Depth = _depth; // pushes a limit set before _Ready through the shader
    }
}
