/*
 * Builds the title screen's overlays, art atlases, sound driver and memory-card UI from installed
 * content, then lets a TitleFlow drive everything through the ITitleHost members at the end of the
 * class. Each physics tick turns the pressed host actions into TitlePad bits, ticks the flow, and
 * mirrors the flow's state into the overlay layers; Process only advances audio. The flow calls
 * back here for sounds, video, saves, the card UI and starting a field through _onLaunchField. A
 * shared _disposed flag stops all per-frame work once Dispose has run, and _demoActive links
 * StartDemo, NotifyDemoFinished and EndDemo.
 */
using System.Numerics;
using System.Text.Json.Nodes;
using CalnoDex.Audio;
using CalnoDex.Display;
using CalnoDex.Host;
using CalnoDex.Imaging;
using Solderen.Games.Vagrant.Audio;
using Solderen.Games.Vagrant.Field;
using static Solderen.Games.Vagrant.Installation.DialogueConversion;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Title;

/// <summary>Binds the retail title flow to the engine's host services.</summary>
public sealed class VagrantTitleController : ITitleHost, IDisposable
{
    /// <summary>Pixel aspect of the title backdrop and the boot logos.</summary>
    private const float PixelAspect = 0.8715452f;
    /// <summary>The title's input actions and their pad bits.</summary>
    private static readonly (string Action, TitlePad Bit)[] Buttons =
    {
        ("ps_up", TitlePad.Up), ("ps_down", TitlePad.Down), ("ps_left", TitlePad.Left),
        ("ps_right", TitlePad.Right), ("ps_circle", TitlePad.Circle),
        ("ps_cross", TitlePad.Cross), ("ps_start", TitlePad.Start),
        ("ps_select", TitlePad.Select), ("ps_l1", TitlePad.L1), ("ps_r1", TitlePad.R1),
        ("ps_l2", TitlePad.L2), ("ps_r2", TitlePad.R2)
    };
    /// <summary>Reads a two-number origin.</summary>
    internal static (float X, float Y) Read(JsonNode node)
        => ((int)node[0]!, (int)node[1]!);

    private readonly IGameHost _host;
    private readonly FieldContent _content;
    /// <summary>
    /// Root directory for every SaveCardStore read and write; it is fixed at construction.
    /// </summary>
    private readonly string _savesRoot;
    /// <summary>
    /// Receives zone, map, save data or null, and a demo flag: ResumeGame passes the loaded save,
    /// StartNewGame passes (1, 0, null, false) and StartDemo passes true.
    /// </summary>
    private readonly Action<int, int, JsonObject?, bool> _onLaunchField;
    /// <summary>
    /// The seven overlays are created once and live until Dispose; each overlay is given its layers
    /// by the same string id every time.
    /// </summary>
    private readonly IScreenOverlay _backdropOverlay;
    private readonly IScreenOverlay _glowOverlay;
    private readonly IScreenOverlay _opaqueOverlay;
    private readonly IScreenOverlay _additiveOverlay;
    private readonly IScreenOverlay _darkenOverlay;
    private readonly IScreenOverlay _cardsOverlay;
    private readonly IScreenOverlay _cardsGlowOverlay;
    /// <summary>
    /// Backdrop and darken layers use a 512x448 virtual screen, while the boot logos use a smaller
    /// 320x224 one with the same pixel aspect.
    /// </summary>
    private readonly OverlayLayer _backdropLayer = new()
    { VirtualWidth = 512f, VirtualHeight = 448f, PixelAspect = PixelAspect };
    private readonly OverlayLayer _bootLayer = new()
    { VirtualWidth = 320f, VirtualHeight = 224f, PixelAspect = PixelAspect };
    private readonly OverlayLayer _darkenLayer = new() { VirtualWidth = 512f, VirtualHeight = 448f, PixelAspect = 1f };
    private readonly VagrantSoundDriver _driver;
    private readonly TitleFlow _flow;
    private readonly TitleMenuPresenter _menuPresenter;
    private readonly MemoryCardController<JsonObject> _cards;
    /// <summary>
    /// Each rectangle is an origin from title_layout plus the matching image's size, in the virtual
    /// pixels of the layer that draws it.
    /// </summary>
    private readonly (float X, float Y, float W, float H) _publisherRect;
    private readonly (float X, float Y, float W, float H) _developerRect;
    private readonly (float X, float Y, float W, float H) _copyrightRect;
    private readonly (float X, float Y, float W, float H) _panelRect;
    private readonly (float W, float H) _bgSize;
    /// <summary>
    /// Set by StartDemo and cleared by NotifyDemoFinished or EndDemo; it decides DemoFinished only
    /// when DemoFinishedCheck is null.
    /// </summary>
    private bool _demoActive;
    private bool _disposed;

    /// <summary>Overrides the check for whether the running demo has finished.</summary>
    public Func<bool>? DemoFinishedCheck;
    /// <summary>Reports the running demo's failure text.</summary>
    public Func<string>? DemoFailureCheck;
    /// <summary>Runs when the demo ends.</summary>
    public Action? OnEndDemo;

    /// <summary>Creates the title overlays, loads the title art and boots the sound driver.</summary>
    public VagrantTitleController(IGameHost host, FieldContent content, JsonObject? pendingClearSave,
        Action<int, int, JsonObject?, bool> onLaunchField)
    {
        _host = host;
        _content = content;
        // A non-null SavesRootOverride wins over the host's user data folder.
        _savesRoot = VagrantApp.SavesRootOverride
            ?? Path.Combine(host.UserDataRoot, "saves");
        _onLaunchField = onLaunchField;
        // Title layers take order values 2 to 6 and the card overlays take 20 and 21, so the card
        // UI has a higher order than every title layer; glow and word-additive overlays add light,
        // and the darken overlay multiplies.
        _backdropOverlay = host.CreateScreenOverlay("TitleBackdrop", order: 2, OverlayBlend.Opaque);
        _glowOverlay = host.CreateScreenOverlay("TitleGlow", order: 3, OverlayBlend.Additive);
        _opaqueOverlay = host.CreateScreenOverlay("TitleOpaque", order: 4, OverlayBlend.Opaque);
        _additiveOverlay = host.CreateScreenOverlay("TitleAdditive", order: 5, OverlayBlend.Additive);
        _darkenOverlay = host.CreateScreenOverlay("TitleDarken", order: 6, OverlayBlend.Multiply);
        _cardsOverlay = host.CreateScreenOverlay("TitleCards", order: 20, OverlayBlend.Opaque);
        _cardsGlowOverlay = host.CreateScreenOverlay("TitleCardsGlow", order: 21, OverlayBlend.Additive);
        // title_layout is required, and a missing entry fails construction before any title art is
        // loaded.
        JsonObject layout = content.Data("title_layout")
            ?? throw new InvalidDataException("Missing title_layout.");
        RasterImage publisher = content.Image("publisher");
        RasterImage developer = content.Image("developer");
        RasterImage background = content.Image("title_background");
        RasterImage panel = content.Image("title_panel");
        RasterImage copyright = content.Image("title_copyright");
        // These atlas ids are the same strings SyncPresentation passes to Sprite.
        _backdropOverlay.RegisterAtlas("publisher", publisher);
        _backdropOverlay.RegisterAtlas("developer", developer);
        _backdropOverlay.RegisterAtlas("title_background", background);
        _backdropOverlay.RegisterAtlas("title_panel", panel);
        _backdropOverlay.RegisterAtlas("title_copyright", copyright);
        (float X, float Y) publisherOrigin = Read(layout["publisher_origin"]!);
        (float X, float Y) developerOrigin = Read(layout["developer_origin"]!);
        (float X, float Y) copyrightOrigin = Read(layout["copyright_origin"]!);
        (float X, float Y) panelOrigin = Read(layout["panel_origin"]!);
        _publisherRect = (publisherOrigin.X, publisherOrigin.Y, publisher.Width, publisher.Height);
        _developerRect = (developerOrigin.X, developerOrigin.Y, developer.Width, developer.Height);
        _copyrightRect = (copyrightOrigin.X, copyrightOrigin.Y - 16f,
            copyright.Width, copyright.Height);
        _panelRect = (panelOrigin.X, panelOrigin.Y - 16f, panel.Width, panel.Height);
        _bgSize = (background.Width, background.Height);
        // Palette entries are copied into plain ushort arrays for TitleFlow, one array per
        // palette.
        JsonArray palettes = layout["palettes"]!.AsArray();
        ushort[][] palettesCopy = new ushort[palettes.Count][];
        for (int p = 0; p < palettesCopy.Length; p++)
        {
            JsonArray entries = palettes[p]!.AsArray();
            palettesCopy[p] = new ushort[entries.Count];
            for (int i = 0; i < entries.Count; i++)
            {
                palettesCopy[p][i] = (ushort)(int)entries[i]!;
            }
        }
        // The length of the words array sets how many title_word_N and title_glow_N images and
        // glows entries must exist; the presenter's arrays then have the same length.
        int wordCount = layout["words"]!.AsArray().Count;
        RasterImage[] wordPlanes = new RasterImage[wordCount];
        (float X, float Y, float W, float H)[] glowRects = new (float, float, float, float)[wordCount];
        for (int w = 0; w < wordCount; w++)
        {
            RasterImage texture = content.Image($"title_word_{w}");
            // Word art is reduced to one byte per pixel, and each glow image is registered as
            // glow_N, the id TitleMenuPresenter uses when it draws that word's glow.
            wordPlanes[w] = ToLuminancePlane(texture);
            RasterImage glow = content.Image($"title_glow_{w}");
            _glowOverlay.RegisterAtlas($"glow_{w}", glow);
            JsonNode entry = layout["glows"]![w]!;
            // Glow position comes from the layout; its width and height come from the glow image
            // itself.
            glowRects[w] = ((int)entry["x"]!, (int)entry["y"]!, glow.Width, glow.Height);
        }
        _driver = new VagrantSoundDriver(host.CreatePs1AudioSandbox,
            host.CreatePcmAudioOutput(44100, 0.15f));
        // Only IOException and InvalidDataException from Boot are absorbed; any other exception
        // still fails construction.
        try
        {
            _driver.Boot(
                content.Read("SLUS_010.40"),
                content.Read("SOUND/WAVE0000.DAT"),
                content.Read("SOUND/WAVE0005.DAT"),
                content.Read("SOUND/WAVE0200.DAT"),
                content.Read("SE/EFFECT00.DAT"));
        }
        catch (Exception error) when (error is IOException or InvalidDataException)
        {
            // A partial install already warned at detection time; the menu still works.
        }
        // Each card atlas is bound only if its image exists, so missing card art is skipped
        // without an error.
        BindCardAtlas("pictures", "memory_card_pictures");
        BindCardAtlas("digits", "hud_digits");
        BindCardAtlas("words", "hud_page_848");
        BindCardAtlas("labels", "hud_labels");
        BindCardAtlas("cursor", "hud_cursor");
        // The result tells the card controller whether a backdrop atlas is present.
        bool cardBackdrop = BindCardAtlas("backdrop", "item_menu_backdrop");
        JsonObject? systemFont = content.Data("system_font");
        // A font sheet is made only when both the font data and its image are present; otherwise
        // the card UI receives null.
        FontSheet? font = systemFont is not null && BindCardAtlas("system_font", "system_font_image")
            ? new FontSheet(systemFont) : null;
        JsonArray? cardStrings = content.Data("memory_card")?["strings"] as JsonArray;
        // The write delegate reports failure when there is no save data or when WriteCard returns
        // zero or less.
        _cards = new MemoryCardController<JsonObject>(_cardsOverlay, _cardsGlowOverlay,
            cardStrings, cardBackdrop, (card, slot, text) => SaveCardStore.ReadSlot(_savesRoot, card, slot, text),
            (card, slot, location, saveData) =>
            {
                return saveData is not null
                    && SaveCardStore.WriteCard(_savesRoot, card, slot, location, saveData) > 0;
            }, font);
        // The pending save is both the data the card UI would write and, through the null check, a
        // flag for TitleFlow.
        _cards.SaveData = pendingClearSave;
        // _flow must exist before the card sound hook and the presenter, since the presenter is
        // built over _flow.Menu and redraws at once in its constructor.
        _flow = new TitleFlow(this, palettesCopy, pendingClearSave is not null);
        _cards.Sound = _flow.PlaySound;
        _menuPresenter = new TitleMenuPresenter(_flow.Menu, _glowOverlay, _opaqueOverlay,
            _additiveOverlay, wordPlanes, glowRects);
    }

    /// <summary>The flow orchestrator under this controller.</summary>
    public TitleFlow Flow => _flow;
    /// <summary>The retail menu-state machine.</summary>
    public TitleMenuState Menu => _flow.Menu;
    /// <summary>The current stage, for screenshot smokes.</summary>
    public string Screen => _flow.Stage switch
    {
        TitleStage.Publisher => "publisher",
        TitleStage.Developer => "developer",
        TitleStage.Intro => "intro",
        TitleStage.Menu => "menu",
        TitleStage.ClearSave => "clear_save",
        TitleStage.NewGame => "new_game",
        TitleStage.Field => "field",
        TitleStage.Continue => "continue",
        _ => "attract"
    };

    /// <summary>Cursor-sound count for the autoplay test's expectations.</summary>
    public int MenuSounds => _flow.MenuSounds;
    /// <summary>Whether audio output is mono.</summary>
    public bool MonoSound => _host.AudioMono;
    /// <summary>Whether controller vibration is enabled.</summary>
    public bool Vibration => VibrationDriver.Enabled;
    /// <summary>Whether the host's settings screen is open.</summary>
    public bool SettingsOpen => _host.SettingsOpen;
    /// <summary>The highlighted item, -1 outside the menu.</summary>
    public int SelectedItem => _flow.SelectedItem;
    /// <summary>The loading/saving sub-stage, or <see cref="string.Empty"/>.</summary>
    public string CardStage => _cards.Showing;
    /// <summary>The animation's 60Hz frame count.</summary>
    public long Frame => _flow.Frame;
    /// <summary>The runtime-failure notice, or empty.</summary>
    public string Failure => _flow.Failure;
    /// <summary>Whether the notice line is displayed.</summary>
    public bool NoticeVisible => _flow.Failure.Length > 0;
    /// <summary>Whether the title flow has its music playing.</summary>
    public bool MusicPlaying => _flow.MusicPlaying;
    /// <summary>The title music's current position, in seconds.</summary>
    public double MusicPosition => _host.VideoPosition;
    /// <summary>The zone and map of the running demo, if any.</summary>
    public (int Zone, int Map)? ActiveDemo { get; private set; }

    /// <summary>Advances the sound driver.</summary>
    public void Process(double delta)
    {
        // After Dispose the driver has been disposed, so it is no longer advanced.
        if (_disposed)
        {
            return;
        }
        _driver.Advance(delta);
    }

    /// <summary>Steps the title at 60Hz.</summary>
    public void PhysicsProcess(double delta)
    {
        if (_disposed)
        {
            return;
        }
        // The pad mask is rebuilt from scratch each tick, so holding up and circle gives Up |
        // Circle and releasing both gives None.
        TitlePad pressed = TitlePad.None;
        foreach ((string action, TitlePad bit) in Buttons)
        {
            if (_host.IsActionPressed(action))
            {
                pressed |= bit;
            }
        }
        _flow.Tick(pressed);
        // The flag is read again after the tick, so if Dispose ran during it no layers are rebuilt
        // on released overlays.
        if (!_disposed)
        {
            SyncPresentation();
        }
    }

    /// <summary>
    /// Pushes the flow's current visibility, canvas, logo fade, alphas and darkening into the
    /// overlays and the host's stage layout, rebuilding the layers on every call.
    /// </summary>
    private void SyncPresentation()
    {
        if (_disposed)
        {
            return;
        }
        bool failed = _flow.Failure.Length > 0;
        // The notice text is set on every call, so an empty Failure also clears an earlier notice.
        _host.SetNoticeText(_flow.Failure);
        if (!_flow.Visible)
        {
            // A hidden title clears all five title layers but leaves the memory-card layers
            // untouched.
            _backdropOverlay.ClearLayer("title_backdrop");
            _glowOverlay.ClearLayer("title_glow");
            _opaqueOverlay.ClearLayer("title_opaque");
            _additiveOverlay.ClearLayer("title_additive");
            _darkenOverlay.ClearLayer("title_darken");
            _host.SetStageLayout(false, false, failed, false, false, false);
            return;
        }
        // Any canvas other than Boot falls through to the title drawing via default.
        switch (_flow.Canvas)
        {
            case TitleCanvas.Boot:
            {
                _glowOverlay.ClearLayer("title_glow");
                _opaqueOverlay.ClearLayer("title_opaque");
                _additiveOverlay.ClearLayer("title_additive");
                _darkenOverlay.ClearLayer("title_darken");
                // Video visibility is passed in both the first and fourth stage-layout slots; the
                // failure flag is passed in every branch.
                _host.SetStageLayout(_flow.VideoVisible, false, failed, _flow.VideoVisible, false, false);
                if (_flow.Logo != TitleLogo.None)
                {
                    _bootLayer.Clear();
                    _bootLayer.Pin(OverlayPin.Center);
                    (string id, (float X, float Y, float W, float H) rect) =
                        _flow.Logo == TitleLogo.Publisher
                            ? ("publisher", _publisherRect)
                            : ("developer", _developerRect);
                    // The logo level scales the colour, not the alpha, so 0.5 draws the logo at
                    // half brightness and fully opaque.
                    float a = _flow.LogoLevel;
                    _bootLayer.Sprite(id, 0f, 0f, rect.W, rect.H,
                        rect.X, rect.Y, rect.W, rect.H, new Vector4(a, a, a, 1f));
                    _backdropOverlay.SetLayer("title_backdrop", _bootLayer);
                }
                else
                {
                    _backdropOverlay.ClearLayer("title_backdrop");
                }
                return;
            }
            case TitleCanvas.Title:
            default:
                _host.SetStageLayout(false, false, failed, false, false, false);
                _backdropLayer.Clear();
                _backdropLayer.Pin(OverlayPin.Center);
                // The background is drawn at its own size from the origin, with no tint.
                _backdropLayer.Sprite("title_background", 0f, 0f, _bgSize.W, _bgSize.H, 0f, 0f, _bgSize.W, _bgSize.H);
                if (_flow.CopyrightAlpha > 0f)
                {
                    _backdropLayer.Sprite("title_copyright", 0f, 0f, _copyrightRect.W, _copyrightRect.H,
                        _copyrightRect.X, _copyrightRect.Y, _copyrightRect.W, _copyrightRect.H,
                        new Vector4(1f, 1f, 1f, _flow.CopyrightAlpha));
                }
                if (_flow.PanelAlpha > 0f)
                {
                    _backdropLayer.Sprite("title_panel", 0f, 0f, _panelRect.W, _panelRect.H,
                        _panelRect.X, _panelRect.Y, _panelRect.W, _panelRect.H,
                        new Vector4(1f, 1f, 1f, _flow.PanelAlpha));
                }
                _backdropOverlay.SetLayer("title_backdrop", _backdropLayer);
                // Word layers are rebuilt each title tick; the presenter rasterizes a word again
                // only when its palette version has changed.
                _menuPresenter.Redraw();
                // The darken layer is cleared and set every tick, so when Darkening drops to zero
                // an empty layer replaces the last dim.
                _darkenLayer.Clear();
                if (_flow.Darkening > 0f)
                {
                    // The scene is multiplied by what is left of the light, clamped to a byte,
                    // e.g. Darkening 0.5 gives round(127.5) = 128 per channel.
                    byte dim = (byte)Math.Clamp((int)MathF.Round((1f - _flow.Darkening) * 255f), 0, 255);
                    _darkenLayer.Pin(OverlayPin.TopLeft);
                    // The rectangle covers the whole 512x448 virtual screen; under the multiply
                    // overlay a dim of 255 leaves the scene unchanged.
                    _darkenLayer.Rect(0f, 0f, 512f, 448f, new Rgba32(dim, dim, dim, 255), OverlayBlend.Opaque);
                }
                _darkenOverlay.SetLayer("title_darken", _darkenLayer);
                return;
        }
    }

    /// <summary>Marks the running demo as finished.</summary>
    public void NotifyDemoFinished()
    {
        // Only the flag is cleared; ActiveDemo keeps its value until EndDemo.
        _demoActive = false;
    }

    /// <summary>Stops the video plane and releases title-owned overlays.</summary>
    public void Dispose()
    {
        // Repeated calls return here; the flag is set first so Process and PhysicsProcess stop on
        // their next call.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _host.StopVideo();
        _driver.Dispose();
        _backdropOverlay.ClearLayer("title_backdrop");
        _glowOverlay.ClearLayer("title_glow");
        _opaqueOverlay.ClearLayer("title_opaque");
        _additiveOverlay.ClearLayer("title_additive");
        _darkenOverlay.ClearLayer("title_darken");
        // Card layers are cleared here as well, although a hidden title leaves them alone.
        _cardsOverlay.ClearLayer("memory_card");
        _cardsGlowOverlay.ClearLayer("memory_card_glow");
    }

    private bool BindCardAtlas(string id, string name)
    {
        RasterImage? image = _content.Image(name);
        if (image is null)
        {
            // False lets callers know the atlas is absent, as the backdrop and font checks in the
            // constructor require.
            return false;
        }
        _cardsOverlay.RegisterAtlas(id, image);
        return true;
    }

    /// <summary>Collapses an RGBA title rectangle's colour channels to one index plane.</summary>
    private static RasterImage ToLuminancePlane(RasterImage src)
    {
        // One-byte images (indexed, or the conversion's R8 index planes) are passed through unchanged.
        if (src.Format is RasterFormat.Indexed8 or RasterFormat.R8)
        {
            return src;
        }
        // Every other format is read as four bytes per pixel, and only the first byte of each
        // pixel is kept, so pixel 3 takes Pixels[12].
        byte[] plane = new byte[src.Width * src.Height];
        for (int i = 0; i < plane.Length; i++)
        {
            plane[i] = src.Pixels[i * 4];
        }
        return new RasterImage(src.Width, src.Height, RasterFormat.Indexed8, plane);
    }

    /// <summary>
    /// Each query reads the newest save from the saves folder again; nothing is cached.
    /// </summary>
    bool ITitleHost.HasSave => SaveCardStore.ReadNewest(_savesRoot) is not null;

    bool ITitleHost.MonoSound
    {
        get => _host.AudioMono;
        set => _host.AudioMono = value;
    }

    bool ITitleHost.Vibration
    {
        get => VibrationDriver.Enabled;
        set => VibrationDriver.Enabled = value;
    }

    /// <summary>
    /// Music state is the host's video state, as PlayIntro starts a video and StopMusic stops it.
    /// </summary>
    bool ITitleHost.MusicPlaying => _host.VideoPlaying;

    bool ITitleHost.SettingsOpen => _host.SettingsOpen;

    void ITitleHost.OpenSettings() => _host.OpenSettings();

    void ITitleHost.PlayIntro() => _host.PlayPs1StrVideo(_content.DiscFile("MOV/TITLE.STR"));

    void ITitleHost.StopMusic() => _host.StopVideo();

    void ITitleHost.PlaySound(int id, int voice, int pan, int volume)
        => _driver.PlayResident(id, voice, pan, volume);

    void ITitleHost.PreviewVibration(float weak, float strong, float seconds)
        => _host.SetJoyVibration(weak, strong, seconds);

    void ITitleHost.OpenLoad() => _cards.OpenLoad(true);

    void ITitleHost.OpenClearSave(int location) => _cards.OpenSave(location, false);

    TitleCardResult ITitleHost.StepCards(TitlePad pressed)
    {
        int result = _cards.Step(action =>
        {
            // Array.Find returns a default entry for an unknown action, whose bit is None, so
            // unknown actions always read as not pressed.
            TitlePad bit = Array.Find(Buttons, button => button.Action == action).Bit;
            return bit != TitlePad.None && (pressed & bit) != 0;
        });
        // Zero from Step means the card UI is still running, and a negative value means it was
        // cancelled.
        if (result == 0)
        {
            return TitleCardResult.Pending;
        }
        if (result < 0)
        {
            return TitleCardResult.Cancelled;
        }
        // With a positive result, a loaded save means a load finished; otherwise the step is
        // reported as a save.
        return _cards.Loaded is null ? TitleCardResult.Saved : TitleCardResult.Loaded;
    }

    void ITitleHost.CloseClearSave()
    {
        // With no save data the write delegate refuses every later write.
        _cards.SaveData = null;
    }

    void ITitleHost.ResumeGame()
    {
        // A load result without a save is treated as an error rather than launching an empty game.
        JsonObject loaded = _cards.Loaded
            ?? throw new InvalidOperationException("The card UI reported a load without a saved game.");
        // Missing zone or map fall back to 1 and 0, the same start StartNewGame uses, so a save
        // holding only zone 3 resumes at (3, 0).
        _onLaunchField(loaded["zone"]?.GetValue<int>() ?? 1, loaded["map"]?.GetValue<int>() ?? 0, loaded, false);
    }

    void ITitleHost.StartNewGame()
    {
        _onLaunchField(1, 0, null, false);
    }

    void ITitleHost.StartDemo(int zone, int map)
    {
        // The flag is set before the launch callback, so DemoFinished already reads false while
        // the field starts.
        _demoActive = true;
        ActiveDemo = (zone, map);
        _onLaunchField(zone, map, null, true);
    }

    /// <summary>
    /// A set DemoFinishedCheck always wins; otherwise the demo counts as finished once _demoActive
    /// is false.
    /// </summary>
    bool ITitleHost.DemoFinished => DemoFinishedCheck?.Invoke() ?? !_demoActive;

    string ITitleHost.DemoFailure => DemoFailureCheck?.Invoke() ?? "";

    void ITitleHost.EndDemo()
    {
        _demoActive = false;
        ActiveDemo = null;
        // The end callback runs after the demo state is cleared, so it sees ActiveDemo as null.
        OnEndDemo?.Invoke();
    }
}
