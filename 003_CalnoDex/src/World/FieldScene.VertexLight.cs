using Godot;
using CalnoDex.Display;

namespace CalnoDex.World;

/// <summary>
/// A loaded field's instance of the built scene, as Godot nodes.
/// </summary>
public partial class FieldScene : Node3D
{
    /// <summary>
    /// The shader that gives one of these materials its face: the texel, vertex colour, base colour
    /// and tint times the vertex lighting, drawn unshaded. One shader is shared by every material
    /// with the same cull, blend, depth, filter and alpha-cutout settings.
    /// <para>
    /// The light comes from the <c>light_back</c>, <c>light_directions</c> and <c>light_colours</c>
    /// uniforms, with a per-instance back light through the <c>solderen_light_back</c> instance uniform
    /// and a per-instance tint through <c>solderen_tint</c>. <c>normal_steps</c> and <c>shade_steps</c>
    /// floor each face's intensity and the accumulated colour to whole steps, and
    /// <c>shade_limit</c> clamps the result. The output is then brought into the scene's display
    /// space.
    /// </para>
    /// </summary>
    private static Shader VertexLightShader(StandardMaterial3D material)
    {
        var cull = material.CullMode switch
        {
            BaseMaterial3D.CullModeEnum.Back => "cull_back",
            BaseMaterial3D.CullModeEnum.Front => "cull_front",
            _ => "cull_disabled",
        };
        // Only Alpha counts as translucent and only AlphaScissor as cutout. Any other transparency
        // mode is drawn opaque.
        bool translucent = material.Transparency == BaseMaterial3D.TransparencyEnum.Alpha;
        bool cutout = material.Transparency == BaseMaterial3D.TransparencyEnum.AlphaScissor;
        // Blend and depth entries start with a comma because they follow the cull entry in
        // render_mode.
        string blend = translucent
            ? material.BlendMode switch
            {
                BaseMaterial3D.BlendModeEnum.Add => ", blend_add",
                BaseMaterial3D.BlendModeEnum.Sub => ", blend_sub",
                _ => ", blend_mix",
            }
            : "";
        string depth = translucent && material.DepthDrawMode == BaseMaterial3D.DepthDrawModeEnum.Disabled
            ? ", depth_draw_never"
            : "";
        bool linear = material.TextureFilter is BaseMaterial3D.TextureFilterEnum.Linear
            or BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps;
        string filter = linear ? "filter_linear" : "filter_nearest";
        // The key holds every setting that changes the generated code, for example "cull_back,
        // blend_mix|filter_nearest|False|" followed by the threshold.
        var key = $"{cull}{blend}{depth}|{filter}|{cutout}|{material.AlphaScissorThreshold}";
        if (VertexLightShaders.TryGetValue(key, out var shared))
            return shared;
        // Invariant culture keeps the threshold a valid shader literal in cultures that write a
        // decimal comma.
        var alpha = material.AlphaScissorThreshold
            .ToString("0.0########", System.Globalization.CultureInfo.InvariantCulture);

        // Each column of light_directions is one light, so n * light_directions gives the normal's
        // dot with each light, floored at zero. The normal comes from CUSTOM0 and is divided by
        // the first basis column's length, which undoes only uniform scale. With normal_steps 4,
        // an intensity of 0.6 becomes 0.5. A solderen_light_back with w above zero replaces light_back.
        var result = new Shader
        {
            Code = $$"""
                shader_type spatial;
                render_mode unshaded, {{cull}}{{blend}}{{depth}};
                uniform sampler2D albedo_texture : {{filter}}, repeat_disable;
                uniform bool textured = false;
                uniform vec4 albedo_color = vec4(1.0);
                uniform vec3 light_back = vec3(0.0);
                uniform mat3 light_directions = mat3(0.0);
                uniform mat3 light_colours = mat3(0.0);
                uniform float normal_steps = 0.0;
                uniform float shade_steps = 0.0;
                uniform float shade_limit = 1e30;
                instance uniform vec4 solderen_light_back = vec4(0.0);
                instance uniform vec3 solderen_tint = vec3(1.0);
                varying vec3 shade;
                void vertex() {
                    mat3 turn = mat3(MODEL_MATRIX);
                    vec3 n = turn * CUSTOM0.xyz / max(length(turn[0]), 1e-12);
                    vec3 ir = max(n * light_directions, vec3(0.0));
                    if (normal_steps > 0.0) ir = floor(ir * normal_steps) / normal_steps;
                    vec3 c = (solderen_light_back.w > 0.0 ? solderen_light_back.xyz : light_back) + light_colours * ir;
                    if (shade_steps > 0.0) c = floor(c * shade_steps) / shade_steps;
                    shade = clamp(c, vec3(0.0), vec3(shade_limit));
                }
                void fragment() {
                    vec4 texel = textured ? texture(albedo_texture, UV) : vec4(1.0);
                    vec4 c = texel * COLOR * albedo_color * vec4(solderen_tint, 1.0);
                    vec3 g = min(c.rgb * shade, vec3(1.0));
                    // The output space: sRGB itself (Compatibility), display values (display space), else linear.
                    ALBEDO = OUTPUT_IS_SRGB ? solderen_shown(g) : solderen_out(g);
                    {{(translucent ? "ALPHA = c.a;"
                        : cutout ? "ALPHA = c.a; ALPHA_SCISSOR_THRESHOLD = " + alpha + ";"
                        : "")}}
                }
                """,
        };
        // The sRGB decode is inverted by five Newton steps on a cubic in y, starting from a 1/2.2
        // power guess. d is the cubic's derivative (3 × 0.305306011 = 0.915918033, 2 × 0.682171111
        // = 1.364342222). The function is inserted just after the render_mode statement so it is
        // declared before fragment() calls it.
        result.Code = result.Code.Insert(
            result.Code.IndexOf(';', result.Code.IndexOf("render_mode", System.StringComparison.Ordinal)) + 1,
            "\nvec3 solderen_shown(vec3 v) {\n"
            + "    vec3 lo = pow((clamp(v, 0.0, 1.0) + vec3(0.055)) / 1.055, vec3(2.4));\n"
            + "    vec3 y = pow(lo, vec3(1.0 / 2.2));\n"
            + "    for (int i = 0; i < 5; i++) {\n"
            + "        vec3 err = y * (y * (y * 0.305306011 + 0.682171111) + 0.012522878) - lo;\n"
            + "        vec3 d = y * (y * 0.915918033 + 1.364342222) + 0.012522878;\n"
            + "        y = max(y - err / d, vec3(0.0));\n"
            + "    }\n"
            + "    return y;\n"
            + "}\n");
        result.Code = DisplaySpace.WithFunctions(result.Code);
        VertexLightShaders.Add(key, result);
        return result;
    }
}
