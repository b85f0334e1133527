/*
 * Keeps ordered copies of scene materials in step with their source materials, and prepares and
 * configures the particle pool. SyncOrderedMaterial reuses one rewritten copy per source
 * ShaderMaterial shader, held in OrderedCopies. For a StandardMaterial3D it generates an
 * equivalent spatial shader, cached in OrderedShaders under a key built from the render settings.
 * WithOrdering passes each shader's code through WithOrderingCode, then WithAffineTextures.
 * WithOrderingCode adds per-instance ordering uniforms and vertex code that can replace depth with
 * a sort key or move a primitive out of clip space. PrepareParticles builds the particle materials
 * and the group-by-bank pool. ResetParticles and SelectParticleBank then configure the banks
 * against the capacities that preparation recorded.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Godot;
using Vector3I = Godot.Vector3I;

using CalnoDex.Audio;
using CalnoDex.Display;

namespace CalnoDex.World;

public partial class FieldScene
{
    /// <summary>
    /// The source must be a ShaderMaterial or a StandardMaterial3D, because any other type fails
    /// the cast below. Binding.Variant remembers the last generated key, so the shader is replaced
    /// only when the settings change.
    /// </summary>
    static void SyncOrderedMaterial(OrderBinding binding)
    {
        if (binding.Source is ShaderMaterial source)
        {
            ShaderMaterial ordered = binding.Ordered;
            // The shader is reassigned when the copy has none, when no rewritten copy exists yet,
            // or when the copy holds a different shader, for example after the source material
            // switched shaders.
            if (ordered.Shader == null || !OrderedCopies.TryGetValue(source.Shader, out Shader cached) || ordered.Shader != cached)
            {
                if (!OrderedCopies.TryGetValue(source.Shader, out cached))
                {
                    // Each source shader is rewritten once and then shared by every ordered
                    // material built from it.
                    cached = new Shader { Code = WithOrdering(source.Shader.Code) };
                    OrderedCopies.Add(source.Shader, cached);
                }
                ordered.Shader = cached;
            }
            // The uniform list is read from the source shader, so only its own parameters are
            // copied on each sync. The added solderen_ instance uniforms are left alone. Passing
            // false leaves group entries out of the list, and each remaining entry is a dictionary
            // whose "name" is the parameter.
            ordered.RenderPriority = source.RenderPriority;
            foreach (Variant uniform in source.Shader.GetShaderUniformList(false))
            {
                StringName name = uniform.AsGodotDictionary()["name"].AsStringName();
                ordered.SetShaderParameter(name, source.GetShaderParameter(name));
            }
            return;
        }
        var m = (StandardMaterial3D)binding.Source;
        var mat = binding.Ordered;
        // The blend mode counts only with Alpha transparency. Opaque and scissor materials always
        // get "mix".
        bool alpha = m.Transparency == BaseMaterial3D.TransparencyEnum.Alpha;
        bool scissor = m.Transparency == BaseMaterial3D.TransparencyEnum.AlphaScissor;
        string blend = !alpha ? "mix" : m.BlendMode == BaseMaterial3D.BlendModeEnum.Add ? "add" : m.BlendMode == BaseMaterial3D.BlendModeEnum.Sub ? "sub" : m.BlendMode == BaseMaterial3D.BlendModeEnum.Mul ? "mul" : "mix";
        // Back and Front map directly. Disabled, and any other value, become "disabled". For
        // depth, Always gives "always", Disabled gives "never", and everything else gives
        // "opaque".
        string cull = m.CullMode == BaseMaterial3D.CullModeEnum.Back ? "back" : m.CullMode == BaseMaterial3D.CullModeEnum.Front ? "front" : "disabled";
        string depth = m.DepthDrawMode == BaseMaterial3D.DepthDrawModeEnum.Always ? "always" : m.DepthDrawMode == BaseMaterial3D.DepthDrawModeEnum.Disabled ? "never" : "opaque";
        // Filter values outside the six listed, such as a parent-inherited setting, fall back to
        // nearest filtering.
        string filter = m.TextureFilter switch
        {
            BaseMaterial3D.TextureFilterEnum.Nearest => "filter_nearest",
            BaseMaterial3D.TextureFilterEnum.Linear => "filter_linear",
            BaseMaterial3D.TextureFilterEnum.NearestWithMipmaps => "filter_nearest_mipmap",
            BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps => "filter_linear_mipmap",
            BaseMaterial3D.TextureFilterEnum.NearestWithMipmapsAnisotropic => "filter_nearest_mipmap_anisotropic",
            BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic => "filter_linear_mipmap_anisotropic",
            _ => "filter_nearest"
        };
        string repeat = m.TextureRepeat ? "repeat_enable" : "repeat_disable";
        string amount = scissor ? "scissor" : (alpha ? "alpha" : "opaque");
        bool lit = m.ShadingMode != BaseMaterial3D.ShadingModeEnum.Unshaded;
        // A lit, opaque, back-culled, mipmapped, repeating material gives the key
        // "mix,back,opaque,filter_linear_mipmap,repeat_enable,opaque,lit".
        string variant = $"{blend},{cull},{depth},{filter},{repeat},{amount},{(lit ? "lit" : "unshaded")}";
        if (variant != binding.Variant)
        {
            // The cache is shared across all bindings, so materials with identical settings use
            // the same generated Shader.
            if (!OrderedShaders.TryGetValue(variant, out Shader cached))
            {
                // Opaque variants write no ALPHA. Alpha variants multiply the colour alpha by the
                // texture alpha, and scissor variants also set the threshold uniform.
                string transparency = amount == "opaque" ? "" : "ALPHA = albedo.a * albedo_tex.a;" + (amount == "scissor" ? " ALPHA_SCISSOR_THRESHOLD = alpha_scissor_threshold;" : "");
                // The generated shader already has a vertex(), so WithOrderingCode inserts its
                // ordering code into that body after the UV scale and offset. The fragment
                // multiplies the texture (white when untextured) by vertex COLOR. It clamps the
                // product to 1 and hands it to solderen_shown or solderen_out depending on the
                // output space. Only lit variants write roughness, metallic and specular.
                OrderedShaders[variant] = cached = new Shader
                {
                    Code = WithOrdering("shader_type spatial;\nrender_mode " + (lit ? "" : "unshaded, ") + "blend_" + blend + ", cull_" + cull + ", depth_draw_" + depth + ";\n" +
                        "uniform vec4 albedo = vec4(1.0);\nuniform sampler2D texture_albedo : " + filter + ", " + repeat + ";\nuniform bool textured = false;\n" +
                        "uniform vec3 uv1_scale = vec3(1.0);\nuniform vec3 uv1_offset = vec3(0.0);\nuniform float alpha_scissor_threshold = 0.5;\nuniform float roughness = 1.0;\nuniform float metallic = 0.0;\nuniform float specular = 0.5;\n" +
                        "void vertex() {\n    UV = UV * uv1_scale.xy + uv1_offset.xy;\n}\nvoid fragment() {\n    vec4 albedo_tex = textured ? texture(texture_albedo, UV) : vec4(1.0);\n    albedo_tex *= COLOR;\n    // Display values throughout (texture and colour as stored): the product is the colour shown,\n    // handed to the output space exactly (solderen_shown), as it is (display space) or decoded to linear.\n    vec3 shown = min(albedo.rgb * albedo_tex.rgb, vec3(1.0));\n    ALBEDO = OUTPUT_IS_SRGB ? solderen_shown(shown) : solderen_out(shown);\n    " +
                        (lit ? "ROUGHNESS = roughness; METALLIC = metallic; SPECULAR = specular;" : "") +
                        "\n    " + transparency + "\n}")
                };
            }
            // The shader and the recorded key change together, so the key always describes the
            // assigned shader.
            mat.Shader = cached;
            binding.Variant = variant;
        }
        // Parameters are pushed on every sync whether or not the shader changed. Edits to the
        // source material's values therefore reach the copy even when its key stays the same.
        mat.RenderPriority = m.RenderPriority;
        mat.SetShaderParameter("albedo", m.AlbedoColor);
        mat.SetShaderParameter("textured", m.AlbedoTexture != null);
        // When the texture is removed, the old texture_albedo value stays set. It is no longer
        // sampled because "textured" is now false.
        if (m.AlbedoTexture != null) mat.SetShaderParameter("texture_albedo", m.AlbedoTexture);
        mat.SetShaderParameter("uv1_scale", m.Uv1Scale);
        mat.SetShaderParameter("uv1_offset", m.Uv1Offset);
        mat.SetShaderParameter("alpha_scissor_threshold", m.AlphaScissorThreshold);
        mat.SetShaderParameter("roughness", m.Roughness);
        mat.SetShaderParameter("metallic", m.Metallic);
        // The shader's specular uniform is fed from MetallicSpecular.
        mat.SetShaderParameter("specular", m.MetallicSpecular);
    }
    // --- The backend ordering override (map-gfx-ordering-table) --------------------------
    internal static string WithOrdering(string code) => WithAffineTextures(WithOrderingCode(code));

    /// <summary>
    /// The instance uniforms go right after the semicolon that ends the first render_mode
    /// statement, or after the first line when there is none. With "shader_type
    /// spatial;\nrender_mode unshaded;", they land just after "unshaded;". With no newline and no
    /// render_mode, firstLineEnd is -1 and the insertion point is index 0.
    /// </summary>
    static string WithOrderingCode(string code)
    {
        int firstLineEnd = code.IndexOf('\n');
        int renderMode = code.IndexOf("render_mode", StringComparison.Ordinal);
        // The search finds the first "render_mode" anywhere in the code, including inside a
        // comment.
        int insertAt = renderMode >= 0 ? code.IndexOf(';', renderMode) + 1 : firstLineEnd + 1;
        // The defaults leave rule 0 in force, so the plain placement holds until an instance sets
        // its own values. solderen_order_last at 3.0e38 sets no limit on the entry.
        string instanceUniforms =
            "\ninstance uniform float solderen_order_rule = 0.0;\n" +
            "instance uniform vec4 solderen_order_table = vec4(1.0);\n" +
            "instance uniform vec4 solderen_order_entry = vec4(1.0, 1.0, 0.0, 1.0);\n" +
            "instance uniform vec4 solderen_order_screen = vec4(-1.0, 1.0, -1.0, 1.0);\n" +
            "instance uniform float solderen_order_lateral = 32767.0;\n" +
            "instance uniform float solderen_cull = 0.0;\n" +
            "instance uniform vec4 solderen_order_bound = vec4(0.0);\n" +
            "instance uniform vec4 solderen_order_frame = vec4(0.0);\n" +
            "instance uniform float solderen_order_last = 3.0e38;\n" +
            "instance uniform vec4 solderen_order_touch = vec4(0.0);\n";
        // solderen_shown is defined only when the code lacks it; a second definition would not compile.
        code = code.Insert(insertAt, instanceUniforms + (code.Contains("vec3 solderen_shown(", StringComparison.Ordinal) ? "" : DisplayFunction));
        // The display-space functions are added after the uniforms and solderen_shown. The vertex
        // search below then runs on the complete code.
        code = DisplaySpace.WithFunctions(code);
        // In the appended vertex(), take rule 1 with table.x = 1 and a quad whose view depths are
        // 10.2, 12, 14 and 16. The floors are 10, 12, 14 and 16, which sum to 52. With table.z =
        // 0.25 the key is 13 (a triangle is scaled by table.y instead). With entry = (1, 1, 0, 1),
        // the vertex with VERTEX_ID 6 adds min(2 × 0.0005, 0.45), giving depth 13.001. POSITION.z
        // then becomes the projected depth of a point 13.001 units in front of the camera.
        int vertexAt = code.IndexOf("void vertex()", StringComparison.Ordinal);
        // An existing vertex() keeps its own code. OrderVertex goes in at the position BodyEnd
        // returns for the body opened by that brace, so it runs after the shader's own vertex
        // steps.
        if (vertexAt >= 0) return code.Insert(BodyEnd(code, code.IndexOf('{', vertexAt)), OrderVertex);
        // No vertex() exists, so a whole one is appended. With solderen_order_rule at 0 the vertex is
        // placed as the renderer would place it. Otherwise the quad's four corners are read from
        // CUSTOM1 to CUSTOM3, and a triangle is recognised by corner 2 equalling corner 3. Depth
        // becomes a sort key: the average for rule 1, the farthest for rule 2, the nearest above
        // that. A refused primitive is moved to (2, 2, 2, 1), which lies outside clip space, so it
        // is not drawn.
        return code +
            "\nvoid vertex() {\n" +
            "// Writing POSITION anywhere makes the renderer take it for every vertex (its default is vec4(1.0), nothing drawn):\n" +
            "// rule 0 places the vertex as the renderer itself would.\n" +
            "POSITION = PROJECTION_MATRIX * (MODELVIEW_MATRIX * vec4(VERTEX, 1.0));\n" +
            "if (solderen_order_rule > 0.5) {\n" +
            "    vec3 solderen_c0 = CUSTOM1.xyz, solderen_c1 = vec3(CUSTOM1.w, CUSTOM2.xy), solderen_c2 = vec3(CUSTOM2.zw, CUSTOM3.x), solderen_c3 = CUSTOM3.yzw;\n" +
            "    bool solderen_tri = all(equal(solderen_c2, solderen_c3));\n" +
            "    vec4 solderen_v0 = MODELVIEW_MATRIX * vec4(solderen_c0, 1.0), solderen_v1 = MODELVIEW_MATRIX * vec4(solderen_c1, 1.0), solderen_v2 = MODELVIEW_MATRIX * vec4(solderen_c2, 1.0), solderen_v3 = MODELVIEW_MATRIX * vec4(solderen_c3, 1.0);\n" +
            "    mat4 solderen_z = mat4(solderen_v0, solderen_v1, solderen_v2, solderen_v3);\n" +
            "    bool solderen_refused = false, solderen_touch_x = false, solderen_touch_y = false;\n" +
            "    vec2 solderen_ndc[4];\n" +
            "    // NDC y points down the shown picture where the projection flips y (PROJECTION_MATRIX[1][1] < 0: Compatibility's\n" +
            "    // render target, Vulkan's clip space), up otherwise. The corners are kept as (x, screen-down y); the screen rectangle\n" +
            "    // is y up, the winding test screen-down.\n" +
            "    float solderen_down = PROJECTION_MATRIX[1][1] < 0.0 ? 1.0 : -1.0;\n" +
            "    for (int solderen_i = 0; solderen_i < 4; solderen_i++) {\n" +
            "        vec4 solderen_v = solderen_z[solderen_i];\n" +
            "        float solderen_sz = -solderen_v.z * solderen_order_table.x;\n" +
            "        if (solderen_sz < 0.0 || solderen_sz > 65535.0 || abs(solderen_v.x * solderen_order_table.x) > solderen_order_lateral || abs(solderen_v.y * solderen_order_table.x) > solderen_order_lateral) { solderen_refused = true; break; }\n" +
            "        vec4 solderen_p = PROJECTION_MATRIX * solderen_v;\n" +
            "        vec2 solderen_n = solderen_p.xy / solderen_p.w; solderen_n.y *= solderen_down;\n" +
            "        solderen_ndc[solderen_i] = solderen_n;\n" +
            "        if (solderen_p.w <= 0.0 || solderen_n.x < solderen_order_screen.x || solderen_n.x > solderen_order_screen.y || -solderen_n.y < solderen_order_screen.z || -solderen_n.y > solderen_order_screen.w) { solderen_refused = true; break; }\n" +
            "        // The touch area (x0, x1, y0, y1; screen-down y): some corner's x and some corner's y must fall inside it.\n" +
            "        if (solderen_n.x >= solderen_order_touch.x && solderen_n.x < solderen_order_touch.y) solderen_touch_x = true;\n" +
            "        if (solderen_n.y >= solderen_order_touch.z && solderen_n.y < solderen_order_touch.w) solderen_touch_y = true;\n" +
            "    }\n" +
            "    if (!solderen_refused && solderen_order_touch.x < solderen_order_touch.y && !(solderen_touch_x && solderen_touch_y)) solderen_refused = true;\n" +
            "    // Back faces: NCLIP of the first three corners on the shown picture (x right, y down) not positive.\n" +
            "    if (!solderen_refused && solderen_order_lateral > 0.0 && solderen_order_screen.x < solderen_order_screen.y) {\n" +
            "        vec2 solderen_d1 = solderen_ndc[1] - solderen_ndc[0], solderen_d2 = solderen_ndc[2] - solderen_ndc[0];\n" +
            "        if (solderen_order_rule > 0.5 && solderen_cull > 0.5 && solderen_d1.x * solderen_d2.y - solderen_d2.x * solderen_d1.y <= 0.0) solderen_refused = true;\n" +
            "    }\n" +
            "    float solderen_s0 = floor(-solderen_v0.z * solderen_order_table.x), solderen_s1 = floor(-solderen_v1.z * solderen_order_table.x), solderen_s2 = floor(-solderen_v2.z * solderen_order_table.x), solderen_s3 = floor(-solderen_v3.z * solderen_order_table.x);\n" +
            "    if (solderen_tri) solderen_s3 = solderen_s2;\n" +
            "    float solderen_order;\n" +
            "    if (solderen_order_rule < 1.5) solderen_order = solderen_tri ? floor((solderen_s0 + solderen_s1 + solderen_s2) * solderen_order_table.y) : floor((solderen_s0 + solderen_s1 + solderen_s2 + solderen_s3) * solderen_order_table.z);\n" +
            "    else if (solderen_order_rule < 2.5) solderen_order = floor(max(max(solderen_s0, solderen_s1), max(solderen_s2, solderen_s3)) * solderen_order_table.w);\n" +
            "    else solderen_order = floor(min(min(solderen_s0, solderen_s1), min(solderen_s2, solderen_s3)) * solderen_order_table.w);\n" +
            "    if (floor(solderen_order / solderen_order_entry.x) > solderen_order_last) solderen_refused = true;\n" +
            "    // Within an entry the table draws the primitive linked last first, so an earlier primitive of the surface stands nearer.\n" +
            "    float solderen_depth = (solderen_order_entry.z + (max(floor(solderen_order / solderen_order_entry.x), 0.0) + min(float(VERTEX_ID / 3) * 0.0005, 0.45)) * solderen_order_entry.w) * solderen_order_entry.y;\n" +
            "    vec4 solderen_at = PROJECTION_MATRIX * vec4(0.0, 0.0, -max(solderen_depth, 1e-4), 1.0);\n" +
            "    POSITION = PROJECTION_MATRIX * (MODELVIEW_MATRIX * vec4(VERTEX, 1.0));\n" +
            "    POSITION.z = solderen_at.z / solderen_at.w * POSITION.w;\n" +
            "    // The model's screen bound (frame.z 1 when set): the corners A = centre + (-h, +h) and B = centre + (h, -h) (view\n" +
            "    // axes, y up; h the half size) at the centre's view depth (no nearer than frame.w) projected; drawn only while A's x\n" +
            "    // and screen-down y lie before the far screen edges and B's beyond the near ones, each widened by the margin. For\n" +
            "    // h > 0 that is \"the square meets the screen\"; for h < 0 (A and B trade places) \"the square lies within it\".\n" +
            "    // Screen-down y is -NDC y, or NDC y where the projection flips y (Compatibility's render target).\n" +
            "    if (solderen_order_frame.z > 0.5) {\n" +
            "        vec4 solderen_b = MODELVIEW_MATRIX * vec4(solderen_order_bound.xyz, 1.0);\n" +
            "        float solderen_bz = -max(-solderen_b.z, solderen_order_frame.w);\n" +
            "        vec4 solderen_a = PROJECTION_MATRIX * vec4(solderen_b.x - solderen_order_bound.w, solderen_b.y + solderen_order_bound.w, solderen_bz, 1.0), solderen_e = PROJECTION_MATRIX * vec4(solderen_b.x + solderen_order_bound.w, solderen_b.y - solderen_order_bound.w, solderen_bz, 1.0);\n" +
            "        vec2 solderen_na = solderen_a.xy / solderen_a.w, solderen_ne = solderen_e.xy / solderen_e.w;\n" +
            "        if (!(solderen_na.x < 1.0 + solderen_order_frame.x && solderen_ne.x > -1.0 - solderen_order_frame.x && solderen_down * solderen_na.y < 1.0 + solderen_order_frame.y && solderen_down * solderen_ne.y > -1.0 - solderen_order_frame.y)) solderen_refused = true;\n" +
            "    }\n" +
            "    if (solderen_refused) POSITION = vec4(2.0, 2.0, 2.0, 1.0);\n" +
            "}\n" +
            "}\n";
    }
    // --- Prepared particles (map-gfx-particle-manager) ---------------------------------
    public ParticleBank CurrentParticleBank => _particleBanks[_particleBank];
    /// <summary>
    /// Returns the number of entries in ParticleEffects.
    /// </summary>
    public int ActiveParticleBanks => ParticleEffects.Count;
    /// <summary>
    /// Counts groups taken from the pool: the prepared group count minus those still on the free
    /// list.
    /// </summary>
    public int ActiveParticleGroups => _particleGroups.GetLength(0) - _freeParticleCount;
    /// <summary>
    /// Counts the sprites that PrepareParticles created. In on-demand mode preparation adds none.
    /// </summary>
    public int PreparedParticleCount { get; private set; }

    /// <summary>
    /// Exactly eight bank capacities of 0 to 32767 and a group count of 1 to 64 are required. The
    /// first successful call builds everything. Each later call only checks the request against
    /// what was built: larger groups or capacities give Unconfigured. A shape lacking its
    /// Normal-depth add, subtract or mix material, such as a shape registered since, gives
    /// FileMissingDependencies. Otherwise it returns Ok without changing anything.
    /// </summary>
    public Error PrepareParticles(ReadOnlySpan<int> bankCapacities, int groups = 64, bool onDemand = false)
    {
        if (bankCapacities.Length != 8 || groups < 1 || groups > 64) return Error.InvalidParameter;
        for(int bank=0; bank<8; bank++) if(bankCapacities[bank]<0 || bankCapacities[bank]>32767) return Error.InvalidParameter;
        if(_particleGroups.GetLength(0)!=0)
        {
            // Changing an upper bound between stages is allowed; already materialised effects remain bounded by
            // their prepared stage.
            if(groups>_particleGroups.GetLength(0)) return Error.Unconfigured;
            for(int bank=0; bank<8; bank++) if(bankCapacities[bank]>_particleCapacities[bank]) return Error.Unconfigured;
            foreach(ParticleShape shape in ParticleShapes.Values)
            if(!_particleMaterials.ContainsKey((shape.Texture,"add",shape.Linear,ParticleDepth.Normal))
              ||!_particleMaterials.ContainsKey((shape.Texture,"subtract",shape.Linear,ParticleDepth.Normal))
              ||!_particleMaterials.ContainsKey((shape.Texture,"mix",shape.Linear,ParticleDepth.Normal)))
              return Error.FileMissingDependencies;
            return Error.Ok;
        }
        // Shapes are validated one by one. An invalid shape returns InvalidData before the pool is
        // allocated, but materials already built for earlier shapes stay cached.
        foreach(ParticleShape shape in ParticleShapes.Values)
        {
            if(shape.Texture==null || shape.Texture.GetWidth()<=0 || !shape.Size.IsFinite() || shape.Size.X<=0f) return Error.InvalidData;
            // Each shape needs 3 blends times 4 depths, which is 12 materials. These are keyed by
            // texture, blend, linear flag and depth, so shapes sharing a texture and flag share
            // them.
            foreach(string blend in new[]{"add","subtract","mix"})
            foreach(ParticleDepth depth in new[]{ParticleDepth.Overlay,ParticleDepth.Forward,ParticleDepth.Normal,ParticleDepth.Backward})
            if(!_particleMaterials.ContainsKey((shape.Texture,blend,shape.Linear,depth)))
            {
                // A display-space picture's coverage normally leaves black texels as the empty part over
                // the backdrop; an explicit shape-profiled additive picture opts into the global limiter
                // instead. Normal depth keeps the map's opaque test and transparent composite sequence.
                bool normal=depth!=ParticleDepth.Overlay;
                // Shaders are keyed only by blend, linear flag and whether the depth is Overlay,
                // which gives at most 12 shaders. Forward, Normal and Backward differ only in the
                // depth_bias parameter.
                if(!_particleShaders.TryGetValue((blend,shape.Linear,normal),out Shader shader))
                {
                    // The vertex stage rebuilds the model-view matrix from the camera's inverse
                    // view axes, scaled by the lengths of the model's axes. This faces the quad to
                    // the camera while keeping its scale. POSITION.z is then replaced by the
                    // projected depth of the node's origin shifted by depth_bias, so the whole
                    // quad sorts at one depth. Additive and linear shapes sample with linear
                    // filtering, and all others sample with nearest filtering.
                    shader=new Shader { Code=DisplaySpace.WithFunctions(
                      $"shader_type spatial; render_mode unshaded,cull_disabled,depth_draw_never,{(normal?"":"depth_test_disabled,")}"+(blend=="subtract"?"blend_sub":blend=="mix"?"blend_mix":"blend_add")+"; "+
                      $"uniform sampler2D picture:source_color,repeat_disable,{(shape.Linear||blend=="add"?"filter_linear":"filter_nearest")}; {(blend=="add"?AdditiveHighlightUniform:"")}uniform float depth_bias=0.0; "+
                      $"void vertex(){{MODELVIEW_MATRIX=VIEW_MATRIX*mat4(INV_VIEW_MATRIX[0]*length(MODEL_MATRIX[0].xyz),INV_VIEW_MATRIX[1]*length(MODEL_MATRIX[1].xyz),"+
                      $"INV_VIEW_MATRIX[2]*length(MODEL_MATRIX[2].xyz),MODEL_MATRIX[3]);POSITION=PROJECTION_MATRIX*MODELVIEW_MATRIX*vec4(VERTEX,1.0);"+
                      $"vec4 anchor=MODELVIEW_MATRIX[3];anchor.z+=depth_bias;vec4 projected=PROJECTION_MATRIX*anchor;POSITION.z=projected.z/projected.w*POSITION.w;}} "+
                      $"void fragment(){{vec4 c=texture(picture,UV);c.rgb=solderen_in(c.rgb);c*=COLOR;{(blend=="add"?AdditiveHighlightFragment:"ALBEDO=c.rgb;")}ALPHA=c.a;}}") };
                    _particleShaders.Add((blend,shape.Linear,normal),shader);
                }
                // Overlay materials skip the depth test and take render priority 127, so they draw
                // after the priority-0 materials of the other depths.
                var direct=new ShaderMaterial { Shader=shader,RenderPriority=normal?0:127 };
                if(blend=="add") direct.SetShaderParameter(AdditiveHighlightParameter,_additiveHighlightGain);
                direct.SetShaderParameter(ParticlePicture,shape.Texture);
                // The bias moves the anchor along view z, where positive points toward the camera.
                // Forward therefore sorts one unit nearer and Backward one unit farther.
                direct.SetShaderParameter(ParticleDepthBias,depth switch{ParticleDepth.Backward=>-1f,ParticleDepth.Forward=>1f,_=>0f});
                _particleMaterials[(shape.Texture,blend,shape.Linear,depth)]=direct;
            }
        }
        // The pool is indexed [group, bank]. A cell stays null for a bank with capacity 0, or for
        // every bank in on-demand mode.
        _particleGroups=new ParticleEffect[groups,8];
        _freeParticleGroups=new int[groups];
        _particleGroupBanks=new int[groups];
        // Groups are an active pool, not a preparation that everyone must pay for. A stage's declared
        // upper bound becomes available on demand instead of importing its whole particle scene eagerly.
        _freeParticleCount=groups;
        // Reserves one entry per group and bank, so 64 groups reserve 512.
        ParticleEffects.EnsureCapacity(groups*8);
        for(int bank=0; bank<8; bank++)
        {
            int capacity=bankCapacities[bank];
            _particleCapacities[bank]=capacity;
            // Capacities are recorded even for skipped banks. Later calls and SelectParticleBank
            // check against them.
            if(capacity==0 || onDemand) continue;
            for(int group=0; group<groups; group++)
            {
                // Each effect owns a hidden Node3D added under this scene, with one hidden
                // billboard Sprite3D per particle beneath it. The presentation step runs only when
                // _presentation is set.
                var node=new Node3D { Visible=false };AddChild(node);
                var effect=new ParticleEffect { Node=node,Group=group,Particles=new Particle[capacity] };
                _particleGroups[group,bank]=effect;
                for(int i=0;i<capacity;i++)
                {
                    var sprite=new Sprite3D { Visible=false,Billboard=BaseMaterial3D.BillboardModeEnum.Enabled };
                    node.AddChild(sprite);_presentation?.PreparePresentationPose(sprite,true);effect.Particles[i]=new Particle { Sprite=sprite };PreparedParticleCount++;
                }
            }
        }
        // The free list is filled from groups-1 down to 0, so 3 groups give [2, 1, 0].
        for(int group=0; group<groups; group++) _freeParticleGroups[group]=groups-group-1;
        _particlesOnDemand=onDemand;
        return Error.Ok;
    }

    /// <summary>
    /// All checks run before anything is reset, so a failing call leaves the banks and the current
    /// lane unchanged. A null attachment is accepted for any space except Anchor.
    /// </summary>
    public Error ResetParticles(string attachment=null,ParticleSpace space=ParticleSpace.Heading,string anchor="",float headingOffset=0f,bool startOrigin=false)
    {
        if(!Enum.IsDefined(space) || !float.IsFinite(headingOffset) || (space==ParticleSpace.Anchor && (attachment==null || anchor==""))) return Error.InvalidParameter;
        if(attachment!=null && !Actors.ContainsKey(attachment)) return Error.DoesNotExist;
        if(space==ParticleSpace.Anchor)
        {
            // The anchor counts as present if any rig bound to the attachment actor declares it.
            bool found=false;
            foreach(RigInstance rig in _rigBanks.Values)
            if(rig.Actor==attachment && rig.Anchors.ContainsKey(anchor)) { found=true; break; }
            if(!found) return Error.Unconfigured;
        }
        // A second reset is a new lane declaration: particles from the previous lane are no longer valid
        // evidence for queued or previously emitted movement.
        foreach(ParticleBank bank in _particleBanks) bank.Reset();
        // After the reset bank 0 is selected. SelectParticleBank can then choose another bank.
        _particleBank=0;
        // Preparation only captures the lane. Movement is allowed to move that captured command while the
        // particles compute their displacement at the deferred frame's current time.
        _particleAttachment=attachment;_particleSpace=space;_particleAnchor=anchor;_particleHeadingOffset=headingOffset;_particleStartOrigin=startOrigin;
        return Error.Ok;
    }

    /// <summary>
    /// The bank index is checked before _particleCapacities is read, so an index outside 0 to 7
    /// returns InvalidParameter without indexing. The count may equal the bank's prepared capacity
    /// but not exceed it, so a bank prepared with capacity 0 accepts only count 0.
    /// </summary>
    public Error SelectParticleBank(int bank,int count,int delay,int emissionTicks)
    {
        if(bank<0 || bank>=8 || count<0 || count>_particleCapacities[bank] || delay<0 || emissionTicks<0) return Error.InvalidParameter;
        // Selecting a bank also restores speed scale 1, angle 0 and cleared view offsets. Settings
        // from an earlier selection do not carry over.
        _particleBank=bank;ParticleBank item=_particleBanks[bank];item.Count=count;item.Delay=delay;item.EmissionTicks=emissionTicks;item.SpeedScale=1f;item.Angle=0f;
        Array.Clear(item.ViewOffsets);
        return Error.Ok;
    }
}
