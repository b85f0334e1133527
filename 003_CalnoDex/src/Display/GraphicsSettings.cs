/*
 * Serves a grid of graphics controls that edit a shared DisplaySettings node, plus a small value
 * type that forwards image scaling to PixelArtScaler. Each control handler writes one or more
 * properties into DisplaySettings and then calls the matching apply or update method on it, so
 * changes take effect at once. Refresh and its helpers go the other way, copying settings back
 * into the controls with no-signal setters so that repainting the UI does not fire the handlers
 * again. Three DisplaySettings events are subscribed in _Ready and removed in _ExitTree, and they
 * rebuild the resolution, frame-rate and HDR widgets.
 */
using System;
using Godot;

namespace CalnoDex.Display;

/// <summary>
/// Scene-static Graphics tab adapter. It never mutates presentation scenes or
/// active rooms; all controls edit and publish DisplaySettings.
/// </summary>
[ScriptPath("res://addons/calnodex/runtime/display/GraphicsSettings.cs")]
public partial class GraphicsSettings : GridContainer
{
    /// <summary>
    /// Resolved once in _Ready. Every handler and refresh method dereferences it, so the node must
    /// exist at SettingsPath before this control is ready.
    /// </summary>
    private DisplaySettings _settings;

    [Export] public NodePath SettingsPath { get; set; } = new("/root/DisplaySettings");
    /// <summary>
    /// Only marks a frame-limit entry with " (Original)". With the default of 0 nothing is marked,
    /// because choice 0 is skipped when the list is built.
    /// </summary>
    [Export] public int OriginalFrameRate { get; set; }

    public override void _Ready()
    {
        // The handlers below capture _settings, so this assignment has to happen before any of
        // them can fire.
        _settings = GetNode<DisplaySettings>(SettingsPath);
        GetNode<CheckButton>("Interpolation").Toggled += value =>
        {
            _settings.InterpolateFrames = value;
            _settings.ApplyGraphics();
        };
        // ItemSelected passes the item index, and it is stored as the MSAA value directly. The
        // option order in the scene must therefore match the values DisplaySettings expects, and
        // Refresh relies on the same mapping.
        GetNode<OptionButton>("MSAA").ItemSelected += value =>
        {
            _settings.Msaa = (int)value;
            _settings.ApplyGraphics();
        };
        GetNode<OptionButton>("Anisotropy").ItemSelected += value =>
        {
            _settings.Anisotropy = (int)value;
            _settings.ApplyGraphics();
        };
        GetNode<CheckButton>("FXAA").Toggled += value =>
        {
            _settings.Fxaa = value;
            _settings.ApplyGraphics();
        };
        GetNode<OptionButton>("TextureFilter").ItemSelected += value =>
        {
            // Only index 1 turns SmoothField on. Any other index turns it off.
            _settings.SmoothField = value == 1;
            _settings.ApplyGraphics();
        };
        var renderScale = GetNode<Godot.Range>("RenderScale");
        renderScale.ValueChanged += value =>
        {
            // The slider works in percent. For example, 75 is stored as 0.75, and Refresh
            // multiplies by 100 again.
            _settings.RenderScale = (float)value / 100.0f;
            _settings.ApplyGraphics();
        };
        GetNode<CheckButton>("UISmoothing").Toggled += value =>
        {
            _settings.SmoothUi = value;
            _settings.ApplyGraphics();
        };
        GetNode<CheckButton>("RoundGeometry").Toggled += value =>
        {
            _settings.RoundGeometry = value;
            _settings.ApplyGraphics();
        };
        GetNode<CheckButton>("EnhanceSprites").Toggled += value =>
        {
            // SetAssetScaling takes all four values at once, so the current other three are read
            // back and passed unchanged. RefreshAssetScaling then re-syncs the checkboxes and
            // enables or disables the scale pickers.
            _settings.SetAssetScaling(value, _settings.SpriteScale, _settings.EnhanceText, _settings.FontScale);
            RefreshAssetScaling();
        };
        // The item id, not its index, is the scale factor. An item with id 2 at index 0 stores 2.
        GetNode<OptionButton>("SpriteScale").ItemSelected += index =>
            _settings.SetAssetScaling(_settings.EnhanceSprites, GetNode<OptionButton>("SpriteScale").GetItemId((int)index),
                _settings.EnhanceText, _settings.FontScale);
        GetNode<CheckButton>("EnhanceText").Toggled += value =>
        {
            _settings.SetAssetScaling(_settings.EnhanceSprites, _settings.SpriteScale, value, _settings.FontScale);
            RefreshAssetScaling();
        };
        GetNode<OptionButton>("FontScale").ItemSelected += index =>
            _settings.SetAssetScaling(_settings.EnhanceSprites, _settings.SpriteScale, _settings.EnhanceText,
                GetNode<OptionButton>("FontScale").GetItemId((int)index));
        // Id 0 is the "Match display" entry that RefreshFrameRates adds first.
        GetNode<OptionButton>("FrameLimit").ItemSelected += index =>
        {
            _settings.FrameLimit = GetNode<OptionButton>("FrameLimit").GetItemId((int)index);
            _settings.UpdateDisplayRate();
        };
        GetNode<CheckButton>("Fullscreen").Toggled += value =>
        {
            _settings.Fullscreen = value;
            _settings.ApplyDisplay();
            // Runs a full refresh because the resolution picker's disabled state and tooltip
            // depend on Fullscreen.
            Refresh();
        };
        GetNode<OptionButton>("Screen").ItemSelected += value =>
        {
            _settings.DisplayScreen = (int)value;
            _settings.ApplyDisplay();
            Refresh();
        };
        GetNode<OptionButton>("Resolution").ItemSelected += index =>
        {
            // Guards against stale indices. When no modes exist, the only item is the "Display
            // modes unavailable" placeholder, and this check rejects it.
            if (index < 0 || index >= _settings.AvailableResolutions.Count) return;
            _settings.WindowResolution = _settings.AvailableResolutions[(int)index];
            _settings.ApplyDisplay();
        };
        GetNode<CheckButton>("HDR").Toggled += value =>
        {
            _settings.HdrEnabled = value;
            _settings.UpdateHdrOutput();
            // Re-reads the HDR state after the update, so the toggle and status label show what
            // UpdateHdrOutput left.
            RefreshHdr();
        };
        // These subscriptions are removed in _ExitTree. Without that, the settings node would keep
        // calling into a freed control.
        _settings.DisplayResolutionsChanged += RefreshResolutions;
        _settings.DisplayRatesChanged += RefreshFrameRates;
        _settings.HdrOutputChanged += RefreshHdr;
        Refresh();
    }

    public override void _ExitTree()
    {
        // Skips unsubscribing when the settings node has already been freed, for example during
        // shutdown.
        if (!GodotObject.IsInstanceValid(_settings)) return;
        _settings.DisplayResolutionsChanged -= RefreshResolutions;
        _settings.DisplayRatesChanged -= RefreshFrameRates;
        _settings.HdrOutputChanged -= RefreshHdr;
    }

    private void RefreshAssetScaling()
    {
        // The no-signal setters keep this sync from re-entering the Toggled handlers above.
        GetNode<CheckButton>("EnhanceSprites").SetPressedNoSignal(_settings.EnhanceSprites);
        GetNode<CheckButton>("EnhanceText").SetPressedNoSignal(_settings.EnhanceText);
        GetNode<CheckButton>("RoundGeometry").SetPressedNoSignal(_settings.RoundGeometry);
        var sprites = GetNode<OptionButton>("SpriteScale");
        // Looks up the stored scale by item id, the same id the ItemSelected handler reads.
        sprites.Select(sprites.GetItemIndex(_settings.SpriteScale));
        sprites.Disabled = !_settings.EnhanceSprites;
        var fonts = GetNode<OptionButton>("FontScale");
        fonts.Select(fonts.GetItemIndex(_settings.FontScale));
        fonts.Disabled = !_settings.EnhanceText;
    }

    public void Refresh()
    {
        GetNode<CheckButton>("Interpolation").SetPressedNoSignal(_settings.InterpolateFrames);
        GetNode<CheckButton>("Fullscreen").SetPressedNoSignal(_settings.Fullscreen);
        // Selects by the raw stored value, the inverse of the handler storing the index.
        GetNode<OptionButton>("MSAA").Select(_settings.Msaa);
        GetNode<OptionButton>("Anisotropy").Select(_settings.Anisotropy);
        var fxaa = GetNode<CheckButton>("FXAA");
        fxaa.SetPressedNoSignal(_settings.Fxaa);
        // When FXAA is unsupported, the toggle and its label are hidden and disabled rather than
        // left inert.
        fxaa.Disabled = !_settings.SupportsFxaa;
        fxaa.Visible = _settings.SupportsFxaa;
        GetNode<Control>("FXAALabel").Visible = _settings.SupportsFxaa;
        GetNode<OptionButton>("TextureFilter").Select(_settings.SmoothField ? 1 : 0);
        GetNode<CheckButton>("UISmoothing").SetPressedNoSignal(_settings.SmoothUi);
        RefreshAssetScaling();
        GetNode<Godot.Range>("RenderScale").SetValueNoSignal(_settings.RenderScale * 100.0);
        // Asks DisplaySettings to rebuild its mode list before this control repopulates from it.
        _settings.RefreshResolutions();
        RefreshResolutions();
        var screen = GetNode<OptionButton>("Screen");
        screen.Clear();
        // A headless display server reports no usable screens, so the picker stays empty.
        if (DisplayServer.GetName() != "headless")
        {
            for (var i = 0; i < DisplayServer.GetScreenCount(); i++)
            {
                var size = DisplayServer.ScreenGetSize(i);
                screen.AddItem($"Display {i + 1} — {size.X} × {size.Y}");
            }
            if (screen.ItemCount > 0)
                screen.Select(DisplayServer.WindowGetCurrentScreen());
        }
        RefreshFrameRates();
        RefreshHdr();
    }

    private void RefreshFrameRates()
    {
        var rates = GetNode<OptionButton>("FrameLimit");
        rates.Clear();
        var refresh = _settings.DisplayRefresh;
        // Formats the refresh rate with two decimals, for example "Match display (59.94 Hz)". A
        // rate of 0 or below drops the figure.
        rates.AddItem(refresh > 0 ? $"Match display ({refresh:F2} Hz)" : "Match display", 0);
        foreach (var choice in _settings.AvailableFrameRates(refresh))
        {
            // Skips 0 so it does not duplicate the "Match display" entry.
            if (choice == 0) continue;
            rates.AddItem($"{choice} FPS{(choice == OriginalFrameRate ? " (Original)" : "")}", choice);
        }
        // GetItemIndex returns -1 for a limit not in the list. Mathf.Max then falls back to index
        // 0, "Match display".
        rates.Select(Mathf.Max(0, rates.GetItemIndex(_settings.FrameLimit)));
    }

    private void RefreshHdr()
    {
        var hdr = GetNode<CheckButton>("HDR");
        hdr.SetPressedNoSignal(_settings.HdrEnabled);
        hdr.Disabled = !_settings.HdrSupported;
        // Three labels: HDR active, supported but off, or unsupported.
        GetNode<Label>("HDRStatus").Text = _settings.HdrActive ? "HDR active · Automatic" :
            _settings.HdrSupported ? "SDR" : "SDR · HDR unavailable";
    }

    private void RefreshResolutions()
    {
        var resolution = GetNode<OptionButton>("Resolution");
        resolution.Clear();
        // In headless mode desktop is zero, so no listed mode gets the "(Desktop)" tag.
        Vector2I desktop = DisplayServer.GetName() != "headless" ?
            DisplayServer.ScreenGetSize(DisplayServer.WindowGetCurrentScreen()) : Vector2I.Zero;
        foreach (var item in _settings.AvailableResolutions)
            resolution.AddItem($"{item.X} × {item.Y}{(item == desktop ? " (Desktop)" : "")}");
        if (resolution.ItemCount == 0)
            resolution.AddItem("Display modes unavailable");
        else
            resolution.Select(Mathf.Max(0, _settings.AvailableResolutions.IndexOf(_settings.WindowResolution)));
        // Fullscreen uses the desktop mode, so choosing a resolution is disabled there and also
        // when no modes are listed.
        resolution.Disabled = _settings.Fullscreen || _settings.AvailableResolutions.Count == 0;
        resolution.TooltipText = _settings.Fullscreen
            ? "Fullscreen uses the desktop mode."
            : _settings.ModesEnumerated ? "Modes reported by the active monitor."
                : "Only the current desktop mode could be verified.";
    }
}

/// <summary>
/// Integer nearest-neighbor magnification for authored pixel data. A factor of 1 is
/// an exact identity with no reallocation, so it is safe to invoke at every creation.
/// </summary>
public readonly record struct TextureScaling(int Factor, bool Smooth)
{
    /// <summary>No scaling: the source Image or RGBA buffer is the returned value itself.</summary>
    public static readonly TextureScaling Original = new(1, false);

    /// <summary>True when this request genuinely enlarges its input.</summary>
    public bool Enlarges => Factor > 1;

    /// <summary>Copies an Image at Factor, using Eagle2X or Scale2X where appropriate.</summary>
    public Image Apply(Image source) =>
        Smooth ? PixelArtScaler.ScaleSmooth(source, Factor) : PixelArtScaler.Scale(source, Factor);

    /// <summary>Scales tightly packed RGBA8. When Smooth, image content is Eagle2X/Scale2X.</summary>
    public byte[] ApplyRgba(byte[] rgba, int width, int height,
        out int scaledWidth, out int scaledHeight) =>
        PixelArtScaler.ScaleRgba(rgba, width, height, Factor, Smooth, out scaledWidth, out scaledHeight);
}
