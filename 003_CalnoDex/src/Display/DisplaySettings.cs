/*
 * Holds the window and rendering preferences as public fields, loads them from the user settings
 * file when the node is ready, and pushes them to the root viewport, the display server and the
 * engine frame cap. _Ready reads the saved values with clamping and then applies the display
 * device (screen, mode and size), unless the command line overrides it. It then applies graphics.
 * ApplyGraphics, ApplyDisplay and the half-second poll in _Process all end in UpdateDisplayRate
 * and UpdateHdrOutput, which recompute the refresh rate, resolution list and HDR state and emit a
 * signal only when a tracked value changed. SavePreferences and SetPreference load the file before
 * writing, so keys they do not set stay in place.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace CalnoDex.Display;

/// Window presentation and rendering preferences.
[ScriptPath("res://addons/calnodex/runtime/display/DisplaySettings.cs")]
public partial class DisplaySettings : Node
{
    /// Preferences written to the launcher's `settings.cfg`.
    public const string Preferences = "user://settings.cfg";

    /// Display and presentation modes.
    public bool InterpolateFrames = true;
    public bool Fullscreen;
    public bool SmoothUi;
    public bool Fxaa;
    /// <summary>
    /// Set in _Ready from the rendering method, not from the file; ApplyGraphics only touches
    /// screen-space antialiasing when this is true.
    /// </summary>
    public bool SupportsFxaa;
    public bool SmoothField;

    /// Additional rendering quality controls.
    public int Msaa = 2;
    /// <summary>
    /// Clamped to 0..4 on load and passed straight to the root viewport's
    /// anisotropic_filtering_level.
    /// </summary>
    public int Anisotropy = 3;
    /// <summary>
    /// Zero means uncapped; UpdateDisplayRate resets any value not offered by AvailableFrameRates
    /// for the current refresh back to zero.
    /// </summary>
    public int FrameLimit;
    /// <summary>
    /// Negative means keep whatever screen the window is on; ApplyDisplay only switches when the
    /// index is below the screen count.
    /// </summary>
    public int DisplayScreen = -1;
    /// <summary>
    /// Clamped to 0.5..2 on load and used as the root viewport's Scaling3DScale.
    /// </summary>
    public float RenderScale = 1.0f;
    public bool EnhanceSprites = true;
    public bool EnhanceText = true;
    public bool RoundGeometry = true;
    public const int DefaultSpriteScale = 2;
    public const int DefaultFontScale = 4;
    public int SpriteScale = DefaultSpriteScale;
    public int FontScale = DefaultFontScale;
    /// <summary>
    /// Stays -1 while the refresh is unknown, for example under the headless display server.
    /// </summary>
    public double DisplayRefresh = -1.0;
    public Vector2I WindowResolution = new(1280, 720);
    public Godot.Collections.Array<Vector2I> AvailableResolutions = new();
    /// <summary>
    /// Taken from the enumerator's "enumerated" entry; false whenever the NativeDisplayModes class
    /// is absent or the display server is headless.
    /// </summary>
    public bool ModesEnumerated;
    public bool HdrEnabled = true;
    public bool HdrSupported;
    public bool HdrActive;
    /// <summary>
    /// Falls back to 1.0 whenever HDR output is inactive or the root viewport has 2D HDR off.
    /// </summary>
    public double HdrHeadroom = 1.0;
    /// <summary>
    /// Screen index, position and size captured by RefreshResolutions; UpdateDisplayRate compares a
    /// fresh copy to notice a move to another monitor or a screen resize.
    /// </summary>
    Godot.Collections.Array _resolutionSignature = new();
    /// <summary>
    /// Starts at -2, which no screen index equals, so the first non-headless UpdateDisplayRate
    /// always sets the vsync mode.
    /// </summary>
    int _synchronizedScreen = -2;

    /// Poll tracks display changes.
    double _pollElapsed;

    /// World HDR capability changed.
    [Signal] public delegate void HdrOutputChangedEventHandler();

    /// Available window resolutions changed.
    [Signal] public delegate void DisplayResolutionsChangedEventHandler();

    /// Display rate options changed.
    [Signal] public delegate void DisplayRatesChangedEventHandler();

    /// Texture scaling preferences changed.
    [Signal] public delegate void AssetScalingChangedEventHandler();

    /// Reads one value from the launcher's display preferences.
    public static T Preference<[MustBeVariant] T>(string section, string key, T fallback)
    {
        // A missing or unreadable file returns the fallback without reading; a missing key also
        // yields it through GetValue's default.
        using var configuration = new ConfigFile();

        return configuration.Load(Preferences) != Error.Ok ? fallback : configuration.GetValue(section, key, Variant.From(fallback)).As<T>();
    }

    /// Updates one graphics preference while leaving the launcher's other sections untouched.
    public static Error SetPreference<[MustBeVariant] T>(string section, string key, T value)
    {
        using var configuration = new ConfigFile();
        // The load result is not checked: on failure the fresh configuration stays empty and the
        // save writes a file holding only this key, while on success every other section is kept.
        configuration.Load(Preferences);
        configuration.SetValue(section, key, Variant.From(value));

        // The error is returned as well as logged so callers can react to a failed write.
        var error = configuration.Save(Preferences);
        if (error != Error.Ok) GD.PushWarning($"Could not save the {section} preferences: {error}");
        return error;
    }

    /// The upscaling that the current settings ask of textured backgrounds and sprites.
    public TextureScaling SpriteScaling => !EnhanceSprites ? TextureScaling.Original : new TextureScaling(SpriteScale, false);

    /// The upscaling that the current settings ask of the typefaces.
    public TextureScaling FontScaling => !EnhanceText ? TextureScaling.Original : new TextureScaling(FontScale, true);

    public override void _Ready()
    {
        // FXAA counts as available only for the forward_plus and mobile renderers; other renderers
        // leave ScreenSpaceAA untouched.
        var rendering = RenderingServer.GetCurrentRenderingMethod().ToString();
        SupportsFxaa = rendering == "forward_plus" || rendering == "mobile";

        using var configuration = new ConfigFile();
        if (configuration.Load(Preferences) == Error.Ok)
        {
            Fullscreen = configuration.GetValue("display", "fullscreen", false).AsBool();
            // When graphics/smooth_ui is absent, the display section's smooth_menu key supplies
            // the value, defaulting to false.
            SmoothUi = configuration.GetValue("graphics", "smooth_ui", configuration.GetValue("display", "smooth_menu", false)).AsBool();
            // Clamping to the Msaa8X enum value keeps the later cast to Viewport.Msaa within the
            // defined members.
            Msaa = Math.Clamp(configuration.GetValue("graphics", "msaa", 2).AsInt32(), 0, (int)Viewport.Msaa.Msaa8X);
            Anisotropy = Math.Clamp(configuration.GetValue("graphics", "anisotropy", 3).AsInt32(), 0, 4);
            Fxaa = configuration.GetValue("graphics", "fxaa", false).AsBool();
            InterpolateFrames = configuration.GetValue("graphics", "interpolate_frames", true).AsBool();
            SmoothField = configuration.GetValue("graphics", "smooth_field", false).AsBool();
            RenderScale = Math.Clamp(configuration.GetValue("graphics", "render_scale", 1.0).AsSingle(), 0.5f, 2f);
            EnhanceSprites = configuration.GetValue("graphics", "enhance_sprites", true).AsBool();
            EnhanceText = configuration.GetValue("graphics", "enhance_text", true).AsBool();
            RoundGeometry = configuration.GetValue("graphics", "round_geometry", true).AsBool();
            // EnhancedFactor keeps only 2, 4 or 8, so a saved 3 becomes the default 2 while a
            // saved 8 is kept.
            SpriteScale = EnhancedFactor(configuration.GetValue("graphics", "sprite_scale", DefaultSpriteScale).AsInt32(), DefaultSpriteScale);
            FontScale = EnhancedFactor(configuration.GetValue("graphics", "font_scale", DefaultFontScale).AsInt32(), DefaultFontScale);
            // Negative saved caps become 0, meaning no limit.
            FrameLimit = Math.Max(0, configuration.GetValue("display", "frame_limit", 0).AsInt32());
            // Only a Vector2I with both sides positive replaces the default 1280x720; a value
            // stored as any other type is ignored.
            if (configuration.GetValue("display", "resolution", WindowResolution) is { VariantType: Variant.Type.Vector2I } resolutionValue)
            {
                var resolution = resolutionValue.AsVector2I();
                if (resolution.X > 0 && resolution.Y > 0) WindowResolution = resolution;
            }
            DisplayScreen = configuration.GetValue("display", "screen", -1).AsInt32();
            HdrEnabled = configuration.GetValue("graphics", "hdr_enabled", true).AsBool();
        }
        // A --resolution or --fullscreen argument skips ApplyDisplay so the saved screen, mode and
        // size do not override it; graphics are still applied.
        if (Array.IndexOf(OS.GetCmdlineArgs(), "--resolution") < 0 && Array.IndexOf(OS.GetCmdlineArgs(), "--fullscreen") < 0)
            ApplyDisplay();
        // Graphics come after the saved screen, so the saved frame cap and size are checked
        // against that screen's modes rather than reset by the start screen's.
        ApplyGraphics();
    }

    /// Accepts a preference only when it names a real enlargement step.
    static int EnhancedFactor(int factor, int fallback) => factor is 2 or 4 or 8 ? factor : fallback;

    /// Stores both texture-scaling axes and tells the running world to rebuild the assets that the density bakes in.
    public void SetAssetScaling(bool enhanceSprites, int spriteScale, bool enhanceText, int fontScale)
    {
        // Both factors are checked before any field changes, so a rejected call leaves the state
        // untouched.
        if (spriteScale is not (2 or 4 or 8) || fontScale is not (2 or 4 or 8))
            throw new ArgumentOutOfRangeException(nameof(spriteScale), "Enhanced scale factors are 2, 4 or 8.");
        // An identical request returns early, so listeners only rebuild assets on a real change.
        if (enhanceSprites == EnhanceSprites && spriteScale == SpriteScale && enhanceText == EnhanceText && fontScale == FontScale) return;
        EnhanceSprites = enhanceSprites;
        SpriteScale = spriteScale;
        EnhanceText = enhanceText;
        FontScale = fontScale;
        // Only stores and signals; persisting these values needs a separate SavePreferences call.
        EmitSignal(SignalName.AssetScalingChanged);
    }

    /// Updates the live viewport, UI filtering and render resolution.
    public void ApplyGraphics()
    {
        // The SceneManager autoload is optional here, and its property is only written when it
        // differs.
        var scenes = GetNodeOrNull<SceneManager>("/root/SceneManager");
        if (scenes is not null && scenes.PresentationInterpolation != InterpolateFrames) scenes.PresentationInterpolation = InterpolateFrames;

        var window = GetTree().Root;
        window.Msaa3D = (Viewport.Msaa)Msaa;
        if (SupportsFxaa) window.ScreenSpaceAA = Fxaa ? Viewport.ScreenSpaceAAEnum.Fxaa : Viewport.ScreenSpaceAAEnum.Disabled;
        window.Scaling3DScale = RenderScale;
        window.Set("anisotropic_filtering_level", Anisotropy);
        UpdateDisplayRate();
        UpdateHdrOutput();
        // SetGroup sets texture_filter on every node in the solderen_ui group, while field nodes
        // are visited one by one because only FieldScene instances take the material filter and
        // RoundCurvedModels.
        GetTree().SetGroup("solderen_ui", "texture_filter", SmoothUi ? (int)CanvasItem.TextureFilterEnum.Linear : (int)CanvasItem.TextureFilterEnum.Nearest);
        foreach (var node in GetTree().GetNodesInGroup("solderen_fields"))
            if (node is CalnoDex.World.FieldScene field)
            {
                field.TextureFilter = SmoothField ? BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic : BaseMaterial3D.TextureFilterEnum.NearestWithMipmapsAnisotropic;
                field.RoundCurvedModels = RoundGeometry;
            }
    }

    /// Frame-cap candidates offered for the active display rate; `0` means "no limit".
    public Godot.Collections.Array<int> AvailableFrameRates(double refresh)
    {
        // Zero is always offered; for 59.94 Hz the ceiling 60 gives [0, 30, 60], for 144 Hz [0,
        // 30, 60, 120], and an unknown refresh gives only [0].
        var rates = new Godot.Collections.Array<int> { 0 };
        if (refresh > 0)
            foreach (var rate in new[] { 30, 60, 120, 240 })
                if (rate <= (int)Math.Ceiling(refresh))
                    rates.Add(rate);
        return rates;
    }

    /// Synchronizes the window with the monitor's own refresh interval and keeps the world's animation clock matched to the frames actually displayed.
    public void UpdateDisplayRate()
    {
        var refresh = -1.0;
        // Headless runs skip every display query and leave the refresh at -1.
        if (DisplayServer.GetName() != "headless")
        {
            var monitor = DisplayServer.WindowGetCurrentScreen();
            refresh = DisplayServer.ScreenGetRefreshRate(monitor);
            var signature = new Godot.Collections.Array { monitor, DisplayServer.ScreenGetPosition(monitor), DisplayServer.ScreenGetSize(monitor) };
            // A different monitor, position or size rebuilds the resolution list before the frame
            // cap is checked.
            if (!signature.RecursiveEqual(_resolutionSignature)) RefreshResolutions();
            // Mailbox is forced after a screen change or when vsync is Disabled or Adaptive;
            // Enabled and Mailbox are otherwise left alone.
            if (_synchronizedScreen != monitor || DisplayServer.WindowGetVsyncMode() is DisplayServer.VSyncMode.Disabled or DisplayServer.VSyncMode.Adaptive)
            {
                // The hardware refresh is the display clock; software waiting would insert another beat and can depend on queries that some backends leave unimplemented.
                DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Mailbox);
                _synchronizedScreen = monitor;
            }
        }
        var changed = !Mathf.IsEqualApprox(refresh, DisplayRefresh);
        DisplayRefresh = refresh;
        // For example a 120 cap carried onto a 60 Hz display is no longer offered and falls back
        // to 0.
        if (!AvailableFrameRates(refresh).Contains(FrameLimit)) FrameLimit = 0;
        // An explicit cap wins; otherwise MaxFps follows the rounded-up refresh (59.94 gives 60,
        // at least 1), and 0 leaves it unlimited when the refresh is unknown.
        Godot.Engine.MaxFps = FrameLimit > 0 ? FrameLimit : refresh > 0 ? Math.Max(1, (int)Math.Ceiling(refresh)) : 0;
        if (changed) EmitSignal(SignalName.DisplayRatesChanged);
    }

    public override void _Process(double delta)
    {
        _pollElapsed += delta;
        // Elapsed frame time accumulates, so the checks run about twice a second whatever the
        // frame rate.
        if (_pollElapsed < 0.5) return;
        _pollElapsed = 0;

        UpdateDisplayRate();
        UpdateHdrOutput();
    }

    /// Queries the selected display for concrete window dimensions.
    public void RefreshResolutions()
    {
        var resolutions = new Godot.Collections.Array<Vector2I>();
        // Cleared first so a failed or absent enumeration never leaves a stale true.
        ModesEnumerated = false;
        if (DisplayServer.GetName() != "headless")
        {
            var screen = DisplayServer.WindowGetCurrentScreen();
            var position = DisplayServer.ScreenGetPosition(screen);
            var size = DisplayServer.ScreenGetSize(screen);
            _resolutionSignature = new() { screen, position, size };
            // NativeDisplayModes is used only when registered; without it the list holds just the
            // current screen size.
            if (ClassDB.ClassExists(new("NativeDisplayModes")))
            {
                using var enumerator = ClassDB.Instantiate(new("NativeDisplayModes")).AsGodotObject();
                var supported = enumerator.Call("supported_resolutions", DisplayServer.GetName(), position, size).AsGodotDictionary();
                foreach (var modeValue in supported.GetValueOrDefault("resolutions", new Godot.Collections.Array()).AsGodotArray())
                {
                    // Entries that are not Vector2I, have a non-positive side or repeat an earlier
                    // one are dropped.
                    if (modeValue.VariantType != Variant.Type.Vector2I) continue;
                    var resolution = modeValue.AsVector2I();
                    if (resolution.X > 0 && resolution.Y > 0 && !resolutions.Contains(resolution)) resolutions.Add(resolution);
                }
                ModesEnumerated = supported.GetValueOrDefault("enumerated", false).AsBool();
            }
            // The screen's own size is appended when positive and new, so a non-headless list has
            // at least that entry.
            if (size.X > 0 && size.Y > 0 && !resolutions.Contains(size)) resolutions.Add(size);
            // A saved size the screen cannot offer is replaced, e.g. 2560x1440 on a 1920x1080
            // screen without the enumerator becomes 1920x1080.
            if (!resolutions.Contains(WindowResolution)) WindowResolution = size;
        }

        // Listeners hear DisplayResolutionsChanged only when the list content differs, not on
        // every refresh.
        var changed = !resolutions.RecursiveEqual(AvailableResolutions);
        AvailableResolutions = resolutions;
        if (changed) EmitSignal(SignalName.DisplayResolutionsChanged);
    }

    /// Applies both display-device choices immediately.
    public void ApplyDisplay()
    {
        if (DisplayServer.GetName() == "headless") return;
        // The screen is chosen before RefreshResolutions so the list and any size correction come
        // from the target monitor.
        if (DisplayScreen >= 0 && DisplayScreen < DisplayServer.GetScreenCount()) DisplayServer.WindowSetCurrentScreen(DisplayScreen);
        RefreshResolutions();
        DisplayServer.WindowSetMode(Fullscreen ? DisplayServer.WindowMode.Fullscreen : DisplayServer.WindowMode.Windowed);
        if (!Fullscreen)
        {
            // Windowed mode must be visibly usable on large displays; release fullscreen first so this size cannot be clamped away.
            var window = GetTree().Root;
            window.Size = WindowResolution;
            var usable = DisplayServer.ScreenGetUsableRect(DisplayServer.WindowGetCurrentScreen());
            // Centres the window in the usable area: a 1280x720 window in a 1920x1040 rect at the
            // origin lands at (320, 160).
            window.Position = usable.Position + (usable.Size - window.Size) / 2;
        }
        UpdateDisplayRate();
        UpdateHdrOutput();
    }

    /// Mirrors the engine capability reported by DisplayServer without presuming a platform API.
    public void UpdateHdrOutput()
    {
        var window = GetTree().Root;
        var rendering = RenderingServer.GetCurrentRenderingMethod().ToString();
        var supportsHdr = rendering == "forward_plus" || rendering == "mobile";

        // 2D HDR stays off whenever DisplaySpace.Enabled is true, even on a renderer that could
        // use it.
        var matchedDisplay = DisplaySpace.Enabled;
        var useHdr2D = supportsHdr && !matchedDisplay;
        if (window.UseHdr2D != useHdr2D) window.UseHdr2D = useHdr2D;

        // Support needs a non-headless server, a forward_plus or mobile renderer and the window's
        // own HDR capability.
        var supported = DisplayServer.GetName() != "headless" && supportsHdr && DisplayServer.WindowIsHdrOutputSupported();
        var requested = HdrEnabled && supported;
        if (window.HdrOutputRequested != requested) window.HdrOutputRequested = requested;
        if (supported)
        {
            // Both luminance values are written back as -1 whenever the display server reports
            // anything else.
            if (DisplayServer.WindowGetHdrOutputReferenceLuminance() != -1) DisplayServer.WindowSetHdrOutputReferenceLuminance(-1);
            if (DisplayServer.WindowGetHdrOutputMaxLuminance() != -1) DisplayServer.WindowSetHdrOutputMaxLuminance(-1);
        }
        var active = supported && DisplayServer.WindowIsHdrOutputEnabled();
        // Headroom is read from the viewport only when HDR output is active and 2D HDR is on.
        var headroom = active && window.UseHdr2D ? window.GetOutputMaxLinearValue() : 1.0;
        // The signal fires only when support, activity or headroom differs from the stored values.
        if (supported == HdrSupported && active == HdrActive && Mathf.IsEqualApprox(headroom, HdrHeadroom)) return;
        HdrSupported = supported;
        HdrActive = active;
        HdrHeadroom = headroom;
        EmitSignal(SignalName.HdrOutputChanged);
    }

    public void SavePreferences()
    {
        using (var configuration = new ConfigFile())
        {
            configuration.Load(Preferences);
            configuration.SetValue("display", "fullscreen", Fullscreen);
            configuration.SetValue("graphics", "smooth_ui", SmoothUi);
            configuration.SetValue("graphics", "interpolate_frames", InterpolateFrames);
            configuration.SetValue("display", "resolution", WindowResolution);
            configuration.SetValue("display", "screen", DisplayScreen);
            // Vsync is stored as true; no field of this class holds it.
            configuration.SetValue("display", "vsync", true);
            configuration.SetValue("display", "frame_limit", FrameLimit);
            configuration.SetValue("graphics", "msaa", Msaa);
            configuration.SetValue("graphics", "anisotropy", Anisotropy);
            configuration.SetValue("graphics", "fxaa", Fxaa);
            configuration.SetValue("graphics", "smooth_field", SmoothField);
            configuration.SetValue("graphics", "render_scale", RenderScale);
            configuration.SetValue("graphics", "enhance_sprites", EnhanceSprites);
            configuration.SetValue("graphics", "enhance_text", EnhanceText);
            configuration.SetValue("graphics", "round_geometry", RoundGeometry);
            configuration.SetValue("graphics", "sprite_scale", SpriteScale);
            configuration.SetValue("graphics", "font_scale", FontScale);
            configuration.SetValue("graphics", "hdr_enabled", HdrEnabled);
            // These two keys are removed rather than written; nothing in this class reads them.
            if (configuration.HasSectionKey("graphics", "hdr_paper_white")) configuration.EraseSectionKey("graphics", "hdr_paper_white");
            if (configuration.HasSectionKey("graphics", "hdr_peak")) configuration.EraseSectionKey("graphics", "hdr_peak");
            var error = configuration.Save(Preferences);
            // Unlike SetPreference, the save error is only logged and not returned.
            if (error != Error.Ok) GD.PushWarning("Could not save graphics settings: " + error);
        }
    }
}
