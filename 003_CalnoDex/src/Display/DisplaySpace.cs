namespace CalnoDex.Display;

using Godot;

/// <summary>
/// One output color model carried across real rendering and editor-only preview.
/// </summary>
public static class DisplaySpace
{
    /// <summary>
    /// Project Settings key through which the panel publishes its value. This is
    /// the only setting shared with the decode shader and the tone-mapping patch.
    /// </summary>
    public const string Setting = "rendering/solderen/display_space_blending";

    private static readonly StringName Parameter = new("solderen_display_space");
    private static bool? _enabled;
    private static ImageTexture _correction;
    private static bool _registered;

    /// <summary>
    /// Whether authored pixels should be blended in Godot's display space. Turning
    /// this off immediately reverts the current frame to physical-light blending.
    /// </summary>
    public static bool Enabled
    {
        // Read once from Project Settings and cached; a missing key counts as disabled, and later
        // project changes are ignored once the cache holds a value.
        get => _enabled ??= ProjectSettings.HasSetting(Setting) &&
                            ProjectSettings.GetSetting(Setting).AsBool();
        set
        {
            // Cache first, then publish, so Publish reads the new value through Active.
            _enabled = value;
            Publish();
        }
    }

    /// <summary>The renderer supports a custom tone-mapping post process.</summary>
    public static bool Modern =>
        RenderingServer.GetCurrentRenderingMethod() is "forward_plus" or "mobile";

    /// <summary>Whether display-space handling is active right now.</summary>
    public static bool Active => Enabled && Modern;

    /// <summary>
    /// Shader functions compiled around authored output and inputs. They are a
    /// transparent identity when disabled, so copied shaders need no control uniform.
    /// </summary>
    public static string Functions
    {
        get
        {
            // Registers the global uniform before any shader that declares it can compile.
            Register();
            return """

                   global uniform bool solderen_display_space;
                   vec3 solderen_encode(vec3 c) { c = max(c, vec3(0.0)); return mix(1.055 * pow(c, vec3(1.0 / 2.4)) - 0.055, c * 12.92, lessThan(c, vec3(0.0031308))); }
                   vec3 solderen_decode(vec3 c) { c = max(c, vec3(0.0)); return mix(pow((c + 0.055) / 1.055, vec3(2.4)), c / 12.92, lessThan(c, vec3(0.04045))); }
                   vec3 solderen_in(vec3 v) { return solderen_display_space ? solderen_encode(v) : v; }
                   vec3 solderen_out(vec3 shown) { return solderen_display_space ? shown : solderen_decode(shown); }

                   """;
        }
    }

    /// <summary>Inserts the Solderen functions once, immediately after the shader mode.</summary>
    public static string WithFunctions(string code)
    {
        // Checks for the uniform declaration so calling this twice on the same code adds the
        // functions only once.
        if (code.Contains("global uniform bool solderen_display_space;", System.StringComparison.Ordinal)) return code;
        var mode = code.IndexOf("render_mode", System.StringComparison.Ordinal);
        // Inserts after the first semicolon following render_mode, or after the first semicolon in
        // the file when there is none, so uniforms land after the mode line.
        var end = mode >= 0 ? code.IndexOf(';', mode) + 1 : code.IndexOf(';') + 1;
        return code.Insert(end, Functions);
    }

    /// <summary>
    /// Encodes authored ambient color for display-space blending.
    /// When disabled it is an identity and the color passes through unchanged.
    /// </summary>
    public static Color EnvironmentColor(Color shown) =>
        Active ? shown.LinearToSrgb() : shown;

    /// <summary>Immutable float lookup that inverts Godot's exact sRGB encoding.</summary>
    public static ImageTexture Correction
    {
        get
        {
            if (_correction is not null) return _correction;
            // Four channels of 32-bit float per texel across a 4096-texel strip, so the buffer is
            // 4096 * 4 * 4 = 65536 bytes, the size Rgbaf needs.
            var data = new byte[4096 * 4 * sizeof(float)];
            for (var i = 0; i < 4096; i++)
            {
                // Samples the texel centre, so texel 0 maps to 0.5/4096 and texel 4095 to
                // 4095.5/4096; the endpoints 0 and 1 are never sampled exactly.
                var encoded = (i + 0.5) / 4096.0;
                // Same piecewise decode as solderen_decode in Functions: below 0.04045 the curve is
                // linear, above it the 2.4 power applies.
                var linear = encoded < 0.04045
                    ? encoded / 12.92
                    : System.Math.Pow((encoded + 0.055) / 1.055, 2.4);
                for (var channel = 0; channel < 3; channel++)
                    System.BitConverter.TryWriteBytes(new System.Span<byte>(data, (i * 4 + channel) * 4, 4), (float)linear);
                // Alpha is written as 1 so the lookup never changes coverage.
                System.BitConverter.TryWriteBytes(new System.Span<byte>(data, (i * 4 + 3) * 4, 4), 1.0f);
            }
            using var image = Image.CreateFromData(4096, 1, false, Image.Format.Rgbaf, data);
            return _correction = ImageTexture.CreateFromImage(image);
        }
    }

    /// <summary>
    /// Applies the F3 Color Correction path to a scene environment. Details live
    /// in PanelColour.md: brightness 1, contrast 1 and saturation 1 are identities,
    /// the Godot 4.3+ path is Linear so it never re-encodes, and the correction
    /// image inverts the sRGB curve. When the mode is off any correction this
    /// installed is removed; anything authored by the scene is left alone.
    /// </summary>
    public static void PrepareEnvironment(Godot.Environment environment)
    {
        if (Active)
        {
            environment.AdjustmentEnabled = true;
            environment.AdjustmentBrightness = 1.0f;
            environment.AdjustmentContrast = 1.0f;
            environment.AdjustmentSaturation = 1.0f;
            environment.AdjustmentColorCorrection = Correction;
            environment.TonemapMode = Godot.Environment.ToneMapper.Linear;
            environment.TonemapExposure = 1.0f;
        }
        else if (_correction is not null &&
                 ReferenceEquals(environment.AdjustmentColorCorrection, _correction))
        {
            environment.AdjustmentColorCorrection = null;
            environment.AdjustmentEnabled = false;
        }
    }

    private static void Register()
    {
        // The flag is set before the add call so the parameter is registered at most once per
        // process; later changes go through GlobalShaderParameterSet.
        if (_registered) return;
        _registered = true;
        RenderingServer.GlobalShaderParameterAdd(
            Parameter, RenderingServer.GlobalShaderParameterType.Bool, Active);
    }

    private static void Publish()
    {
        Register();
        RenderingServer.GlobalShaderParameterSet(Parameter, Active);
    }
}
