/*
 * Runs the game's field mode. The constructor builds the stage mount, the stacked screen overlays,
 * the menus, the sound driver and the event interpreter once, then resumes a save or loads a
 * starting room. On each host tick, Process advances the sound driver. PhysicsProcess gathers
 * button presses and, on every second tick, steps actors and room systems; on every tick it
 * projects the room, actors and effects with the chosen camera projection. LoadRoom tears down
 * per-room state, swaps in a fresh stage mount, reads the room document's collision, mechanics,
 * crates, traps and weather, enlists the player in a new battle controller, and decides whether an
 * event or the player takes control.
 */
using System.Runtime.CompilerServices;
using System.Numerics;
using System.Text.Json.Nodes;
using CalnoDex.Audio;
using CalnoDex.Host;
using CalnoDex.Flow;
using CalnoDex.World;
using CalnoDex.Display;
using CalnoDex.Imaging;
using CalnoDex.PS1;
using Solderen.Games.Vagrant.Battle;
using Solderen.Games.Vagrant.Ending;
using Solderen.Games.Vagrant.Installation;
using static Solderen.Games.Vagrant.Installation.DialogueConversion;
using Solderen.Games.Vagrant.Audio;
using Solderen.Games.Vagrant.Runtime;
namespace Solderen.Games.Vagrant.Field;

public sealed partial class VagrantFieldController : IFieldHost, IFieldEventHost, IFieldMenuHost, IFieldBattleHost<FieldActor>, IRoomConditionContext, IFlowPresentation<EventCommand>, IDisposable
{
    /// <summary>
    /// Height in virtual pixels that every overlay layer and presenter here lays out against,
    /// paired with a virtual width of 320.
    /// </summary>
    public const float VisibleLines = 224f;
    public const float PixelAspect = 0.8715452f;
    public const int AnnounceFrames = 120;
    /// <summary>
    /// Layer bit passed to the rain presentation and to SetScreenPicturesOverMask on each new stage
    /// mount, so LoadRoom applies it again whenever it swaps the stage.
    /// </summary>
    public const uint EffectLayer = 1u << 19;
    private readonly IGameHost _host;
    private readonly FieldContent _content;
    private readonly Action<Func<ResultsPresenter, long>, int, int,
        Func<JsonObject>, Action<int>>? _onEnding;
    private readonly Action? _onReturnToTitle;
    /// <summary>
    /// Assigned in the constructor and replaced by LoadRoom for every room after the first; _field
    /// always follows the current mount's Field.
    /// </summary>
    private PortableStageMount _stage = null!;
    private IPortableFieldPresentation _field = null!;

    /// <summary>
    /// Open dialogue boxes by id. StepChoice restores their shade, and LoadRoom clears them unless
    /// an event continues across the room change.
    /// </summary>
    private readonly Dictionary<int, ActiveBalloon> _balloons = new();
    // Boxes open as plain rectangles on the field presentation.
    private readonly HashSet<int> _rectangles = new();
    private readonly OverlayLayer _balloonLayer;
    private readonly OverlayLayer _dimLayer;
    private JsonObject? _scriptBalloons;
    private string? _litCrate;
    private RasterImage? _trailAtlas;
    private Vector4[]? _trailStrips;
    private RasterImage? _trapPanelImage;
    private Vector4[]? _trapPanelTiles;
    /// <summary>
    /// LoadRoom clears both registration flags along with the effects and trails, so the atlases
    /// are registered afresh for each room.
    /// </summary>
    private bool _trailAtlasRegistered;
    private bool _trapPanelRegistered;
    private const string TrailKey = "trails";
    private const string TrapPanelKey = "trap_panels";
    private const float TrapPanelPull = 0.25f;
    /// <summary>
    /// False only until the first LoadRoom; after that, every room load builds a new stage mount
    /// and disposes the old one.
    /// </summary>
    private bool _stageLoaded;
    private readonly IScreenOverlay _hudOverlay;
    private readonly IScreenOverlay _menuOverlay;
    private readonly IScreenOverlay _itemOverlay;
    private readonly IScreenOverlay _mapOverlay;
    private readonly IScreenOverlay _cardOverlay;
    private readonly IScreenOverlay _cardBannerOverlay;
    private readonly IScreenOverlay _systemOverlay;
    private readonly IScreenOverlay _minimapOverlay;
    private readonly IScreenOverlay _battleHudOverlay;
    private readonly IScreenOverlay _dialogueOverlay;
    private readonly IModelPreviewStage? _previewStage;
    private FieldSession _session;
    private readonly EventInterpreter _events;
    private readonly FieldEventPresenter _eventPresenter;
    private readonly FieldMenuController _menu;
    private readonly ItemMenuController _menuItems;
    private readonly MemoryCardController<JsonObject> _menuCards;
    private readonly SystemBoxPresenter _systemBox;
    private readonly MinimapPresenter _minimap;
    private readonly HudLetteringLayout _lettering;
    private readonly FontSheet _dialogueFont;
    private readonly VagrantSoundDriver _driver;
    private readonly VibrationDriver _vibration;

    /// <summary>
    /// Camera for player control. LoadRoom places it at the player, and PhysicsProcess uses its
    /// projection unless the field is in scripted camera mode while the player lacks control.
    /// </summary>
    public readonly GameplayCamera Gameplay;
    private readonly RoomCollision _collision;
    private readonly RoomMechanics _mechanics;
    private readonly RoomCrates _crates;
    private readonly RoomConditions _conditions;
    private readonly PaletteTransforms _palettes;
    private readonly WeatherState _rain;
    private readonly RoomTraps _traps;
    private readonly WeaponTrails _trails;
    /// <summary>
    /// PhysicsProcess copies PlayFrames into it on every tick.
    /// </summary>
    public PlayRecord Record;
    public FieldInventory Inventory;

    /// <summary>Live actors by name.</summary>
    public readonly Dictionary<string, FieldActor> Actors;

    private FieldPlayer? _control;
    /// <summary>
    /// _oddFrame flips on every physics tick, and actor and room systems step only when it is true,
    /// so they run at half the tick rate.
    /// </summary>
    private bool _oddFrame, _lookAround, _hideFirstPerson, _cutaway;
    private float _roomNear;
    private float _eventNear, _eventFar;
    private (int X, int Z) _tile;
    /// <summary>
    /// Marker and Mode go to Spawn for slot:0. Facing sets the player's facing and picks the axis
    /// of the half-step offset. A Platform value of 2 or more boards platform index Platform minus
    /// 2.
    /// </summary>
    private (int Marker, int Mode, float Facing, int Platform) _arrival;
    /// <summary>
    /// One-shot: LoadRoom applies the offset once and clears the flag.
    /// </summary>
    private bool _arrivalHalf;
    private int[]? _swingSounds;
    private JsonObject? _door;
    private int _messageFrames;
    private bool _inventoryLoaded;
    private readonly HashSet<int> _hiddenGroups;
    private (string, bool, int)[]? _roomGroups;
    private readonly List<FieldEffect> _effects;
    private readonly HashSet<string> _manualAtlases;
    private readonly List<JsonObject> _dropped;
    private readonly Dictionary<FieldActor, (int Stage, Vector3 Tint)> _fading;
    private readonly Dictionary<FieldActor, (int, int, bool, Vector3)> _materialising;
    private readonly Dictionary<string, int> _roomActorIndex;
    private (int, Action)? _afterLid;
    private readonly List<TextureFrameAnim> _textureFrames;
    private ResultsPresenter? _results;
    private IPs1ScreenHost? _resultsScreen;
    private IScreenOverlay? _resultsOverlay;
    private bool _resultsActive;
    private int _resultsDimFrames;
    private float _dimAlpha;
    private const float ResultsDim = 0.72f;
    private bool _unmapped;
    private JsonObject? _menuChest;
    private FieldEffect? _eventEffect;
    private bool _reclaimCheck;
    private string? _musicAsset;
    private float _musicLevel;
    private bool _disposed;
    private (int[][], Vector3)? _lightMap;
    private Dictionary<(int, int), List<(int Y, Vector3 Colour)>>? _floorLight;
    /// <summary>
    /// Carried between rooms from the outgoing battle controller. A negative value makes the next
    /// room fill HP and MP to their maxima after equipment and gains are applied.
    /// </summary>
    private int _playerHp;
    private int _playerMp;
    private bool _playerDrawn;
    private readonly Dictionary<string, string> _sounds;
    private readonly List<string> _heldAmbience;

    private bool TrapsCleared => _events.Flags[32] != 0 || _events.Flags[64] != 0;

    /// <summary>
    /// Null when slot:0 has not been spawned, as after LoadRoom clears Actors.
    /// </summary>
    public FieldActor Player => Actors.GetValueOrDefault("slot:0");

    public FieldBattleController<FieldActor>? Battle { get; private set; }
    public int Zone { get; private set; }
    public int Map { get; private set; }
    public JsonObject? RoomDocument { get; private set; }
    public bool Controlled { get; private set; }
    public bool HudShown { get; private set; }
    public long PlayFrames { get; private set; }
    public int SavePoint { get; private set; }
    public int ContainerLocation { get; private set; }
    /// <summary>
    /// 0 when no room is loaded or the document has no workshop entry.
    /// </summary>
    public int WorkshopKind => RoomDocument?["workshop"]?.GetValue<int>() ?? 0;
    public bool Workshop => FieldSession.IsWorkshopRoom(_content, RoomDocument, Zone, Map);
    public int EnteredMarker { get; private set; }
    public uint Options { get; set; }
    public int FrameStep { get => _events.FrameStep; set => _events.FrameStep = value; }
    public int ActClock { get; set; }
    public int BattleClock { get; set; }
    public int Mending { get; set; }

    /// <summary>Sets up the field for a host: its overlays and stage, the session, inventory,
    /// menus and event interpreter, then opens the saved room or the given one.</summary>
    public VagrantFieldController(IGameHost host, FieldContent content, int zone, int map, JsonObject? save,
        Action<Func<ResultsPresenter, long>, int, int, Func<JsonObject>, Action<int>>? onEnding,
        Action? onReturnToTitle)
    {
        _host = host;
        _content = content;
        _onEnding = onEnding;
        _onReturnToTitle = onReturnToTitle;
        // When set, the override replaces the user data folder's saves directory for both reading
        // and writing memory-card slots.
        string savesRoot = VagrantApp.SavesRootOverride ?? Path.Combine(host.UserDataRoot, "saves");
        // Per-room collections start empty here; LoadRoom clears most of them again for each room.
        Actors = new(); _hiddenGroups = new(); _effects = new(); _manualAtlases = new(); _dropped = new();
        _fading = new(); _materialising = new(); _roomActorIndex = new(); _textureFrames = new();
        _sounds = new(); _heldAmbience = new(); _musicAsset = "";
        Gameplay = new GameplayCamera();
        Record = new PlayRecord();
        Inventory = new FieldInventory();
        _session = new FieldSession();
        _collision = new RoomCollision();
        _mechanics = new RoomMechanics();
        _crates = new RoomCrates();
        _conditions = new RoomConditions();
        _palettes = new PaletteTransforms();
        _rain = new WeatherState();
        _traps = new RoomTraps();
        _trails = new WeaponTrails();
        // A negative HP tops the player up to full in the first room.
        _playerHp = -1;
        _events = new EventInterpreter(this);
        _eventPresenter = new FieldEventPresenter(this);
        // The first LoadRoom reuses this mount rather than creating another, because _stageLoaded
        // is still false.
        _stage = host.CreateStageMount("VagrantField", false);
        _field = _stage.Field;
        _stage.SetVisible(true);
        // Order sets stacking over the stage: the HUD, balloons and system box under the menus,
        // and the memory-card overlays at 20 and 21 above all of them.
        _minimapOverlay = host.CreateScreenOverlay("FieldMinimap", 7);
        _hudOverlay = host.CreateScreenOverlay("FieldHud", 8);
        _battleHudOverlay = host.CreateScreenOverlay("BattleHud", 9);
        _dialogueOverlay = host.CreateScreenOverlay("FieldDialogue", 10);
        _systemOverlay = host.CreateScreenOverlay("FieldSystemBox", 11);
        _menuOverlay = host.CreateScreenOverlay("FieldMenu", 12);
        _itemOverlay = host.CreateScreenOverlay("ItemMenu", 13);
        _mapOverlay = host.CreateScreenOverlay("MapScreen", 14);
        _cardOverlay = host.CreateScreenOverlay("FieldCards", 20, OverlayBlend.Opaque);
        _cardBannerOverlay = host.CreateScreenOverlay("FieldCardsGlow", 21, OverlayBlend.Additive);
        _previewStage = host.CreateModelPreviewStage("ItemPreview", 13);
        // Both layers share the 320 by VisibleLines virtual screen; the dim layer has Order 1,
        // while the balloon layer keeps its default.
        _balloonLayer = new OverlayLayer { VirtualWidth = 320f, VirtualHeight = VisibleLines, PixelAspect = PixelAspect };
        _dimLayer = new OverlayLayer { VirtualWidth = 320f, VirtualHeight = VisibleLines, PixelAspect = PixelAspect, Order = 1 };
        // The loop ignores BindOverlayAtlas's result for these atlases. The three bound next keep
        // theirs, because their presenters receive a flag saying whether the picture exists.
        foreach (var (overlay, id, asset) in new[]
        {
            (_minimapOverlay, "cursor", "hud_cursor"), (_systemOverlay, "labels", "hud_labels"),
            (_menuOverlay, "labels", "hud_labels"), (_menuOverlay, "cursor", "hud_cursor"),
            (_itemOverlay, "backdrop", "item_menu_backdrop"), (_itemOverlay, "menu_page", "hud_page_848"),
            (_itemOverlay, "chosen_icons", "hud_page_976"), (_itemOverlay, "icons", "hud_page_992"),
            (_itemOverlay, "button", "hud_page_944"), (_itemOverlay, "elements", "hud_page_1008"),
            (_itemOverlay, "labels", "hud_labels"), (_itemOverlay, "cursor", "hud_cursor"),
            (_itemOverlay, "arrows_live", "hud_page_896"), (_itemOverlay, "arrows_idle", "hud_page_912"),
            (_itemOverlay, "grey_cursor", "hud_page_928"),
            (_mapOverlay, "labels", "hud_labels"), (_mapOverlay, "buttons", "hud_page_944"),
            (_mapOverlay, "compass_rim", "hud_second_960_222"), (_mapOverlay, "compass_north", "hud_second_960_221"),
            (_mapOverlay, "compass_mark", "hud_second_1008_220"), (_mapOverlay, "compass_mark_lit", "hud_second_976_222"),
            (_mapOverlay, "compass_needle", "hud_second_992_222"),
            (_mapOverlay, "cursor", "hud_cursor"), (_mapOverlay, "icons", "hud_page_848"),
            (_mapOverlay, "ashley_icon", "hud_page_976"), (_cardOverlay, "pictures", "memory_card_pictures"),
            (_cardOverlay, "digits", "hud_digits"), (_cardOverlay, "words", "hud_page_848"),
            (_cardOverlay, "labels", "hud_labels"), (_cardOverlay, "cursor", "hud_cursor"),
        })
            BindOverlayAtlas(overlay, id, asset);
        bool itemDigits = BindOverlayAtlas(_itemOverlay, "digits", "hud_digits");
        bool cardBackdrop = BindOverlayAtlas(_cardOverlay, "backdrop", "item_menu_backdrop");
        bool mapBackdrop = BindOverlayAtlas(_mapOverlay, "backdrop", "map_backdrop");
        // Each font sheet is built only when its data and its image both exist; the overlays'
        // own text stands in otherwise.
        JsonObject? systemFontData = content.Data("system_font");
        FontSheet? systemFont = null;
        // The system font image is registered under one id on five overlays, so a single sheet
        // serves the system box, menus, item menu, map and cards.
        if (systemFontData is not null && content.Image("system_font_image") is { } systemFontImage)
        {
            foreach (var overlay in new[] { _systemOverlay, _menuOverlay, _itemOverlay, _mapOverlay, _cardOverlay })
                overlay.RegisterAtlas("system_font", systemFontImage);
            systemFont = new FontSheet(systemFontData);
        }
        JsonObject? dialogueFontData = content.Data("dialogue_font");
        if (dialogueFontData is not null && BindOverlayAtlas(_dialogueOverlay, "dialogue_font", "dialogue_font_image"))
            _dialogueFont = new FontSheet(dialogueFontData);
        // Widths, columns and kerning come from the hud document's font entry. Each lookup stays
        // null when the entry is absent and is passed to ReadIntArray as null.
        var lettering = content.Data("hud")?["font"];
        _lettering = new HudLetteringLayout(ReadIntArray(lettering?["widths"] as JsonArray),
            ReadIntArray(lettering?["columns"] as JsonArray), ReadIntArray(lettering?["kerning"] as JsonArray));
        // The driver receives a factory for the sound sandbox rather than an instance, plus a PCM
        // output at 44100 Hz.
        _driver = new VagrantSoundDriver(host.CreatePs1AudioSandbox, host.CreatePcmAudioOutput(44100, 0.15f));
        try
        {
            // Only IO and invalid-data failures are caught here; any other exception from reading
            // or booting still escapes the constructor.
            _driver.Boot(content.Read("SLUS_010.40"), content.Read("SOUND/WAVE0000.DAT"),
                content.Read("SOUND/WAVE0005.DAT"), content.Read("SOUND/WAVE0200.DAT"),
                content.Read("SE/EFFECT00.DAT"));
        }
        catch (Exception error) when (error is IOException or InvalidDataException)
        {
            // A partial install already warned at detection time; the field still runs silent.
        }
        _vibration = new VibrationDriver(VibrateJoypad);
        _systemBox = new SystemBoxPresenter(_systemOverlay, VisibleLines, PixelAspect, fontSheet: systemFont);
        _minimap = new MinimapPresenter(_minimapOverlay, _hudOverlay, VisibleLines, PixelAspect);
        // The map screen reads its legend, door and area names from the content, as the Godot map's Configure does.
        var mapCanvas = new MapCanvasController(_mapOverlay, VisibleLines, PixelAspect, HudOverlay);
        mapCanvas.Configure(content, mapBackdrop, _lettering, systemFont);
        _menu = new FieldMenuController(this, _menuOverlay, mapCanvas,
            _lettering, VisibleLines, PixelAspect, systemFont);
        // Text width falls back to six units per character when no system font sheet was built.
        _menuItems = new ItemMenuController(_itemOverlay, _previewStage, _lettering, itemDigits,
            text => systemFont?.Measure(text) ?? text.Length * 6f, systemFont);
        // Slot reads and saves both go under savesRoot, and the save delegate ignores its fourth
        // argument.
        _menuCards = new MemoryCardController<JsonObject>(_cardOverlay, _cardBannerOverlay,
            content.Data("memory_card")?["strings"] as JsonArray, cardBackdrop,
            (card, slot, text) => SaveCardStore.ReadSlot(savesRoot, card, slot, text),
            (card, slot, location, _) => SaveGame(savesRoot, card, slot, location), systemFont)
        { Sound = MenuSound };
        // With a save, Resume restores the room. Otherwise the HUD starts hidden only for zone 1,
        // map 0, and that room loads with _arrival still at its defaults.
        if (save is not null) Resume(save);
        else
        {
            HudShown = zone != 1 || map != 0;
            LoadRoom(zone, map);
        }
    }

    /// <summary>Moves the dialogue choice cursor; a confirm button hands the chosen row to the
    /// event and returns every option box to full tone.</summary>
    private void StepChoice()
    {
        // Returns early on every tick where no choice completes; ShowChoice is handed to the
        // session for it to call.
        if (_session.StepChoice(_host.IsActionJustPressed, ShowChoice) is not { } choice) return;
        // Ids in Bits that no longer have an open box are skipped.
        foreach (int id in choice.Bits)
            if (_balloons.TryGetValue(id, out var box)) box.Shade = 1f;
        // All boxes are redrawn once after every shade has changed, and only then does the event
        // receive the choice id and the selected row.
        RedrawBalloons();
        _events.CompleteDialogueChoice(choice.Id, choice.Selected);
    }

    /// <summary>
    /// Returns whether the atlas was registered. It returns false when the content has no image
    /// under asset or when loading or registering throws, so a damaged asset is treated the same as
    /// a missing one and setup continues.
    /// </summary>
    private bool BindOverlayAtlas(IScreenOverlay overlay, string id, string asset)
    {
        try
        {
            var image = _content.Image(asset);
            if (image == null) return false;
            overlay.RegisterAtlas(id, image);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Projection distance for scripted cameras, taken from the field's reported field of view. 112
    /// is half of the 224 visible lines, so a 90-degree view gives 112 / tan(45°) = 112. With no
    /// view, or one of 0.1 degrees or less, it falls back to the gameplay camera's projection.
    /// </summary>
    private float EventProjection
    {
        get
        {
            if (_field.GetCameraView() is { FovDegrees: > 0.1f } cam)
                return 112f / MathF.Tan(cam.FovDegrees * MathF.PI / 360f);
            return Gameplay.Projection;
        }
    }

    /// <summary>
    /// Sound advances by the delta passed to Process, separately from the fixed physics tick.
    /// </summary>
    public void Process(double delta)
    {
        if (_disposed || RoomDocument == null) return;
        _driver.Advance(delta);
    }

    /// <summary>
    /// Does nothing until a room document is loaded, or after disposal. On each tick it records
    /// input, steps actors and room systems on odd ticks only, and re-projects the room, actors and
    /// effects every time.
    /// </summary>
    public void PhysicsProcess(double delta)
    {
        if (_disposed || RoomDocument == null) return;
        _menuItems.Step();
        PlayFrames++;
        Record.PlayFrames = PlayFrames;
        _oddFrame = !_oddFrame;
        // Select latches a zoom request into the session, and battle buttons pressed this tick are
        // queued for the battle side.
        if (_host.IsActionJustPressed("ps_select")) _session.ZoomPressed = true;
        foreach (var action in BattleButtons)
            if (_host.IsActionJustPressed(action)) _session.Presses.Add(action);
        // Event buttons are gathered into one flag set and passed only when at least one was
        // pressed this tick.
        var buttons = EventButtons.None;
        if (_host.IsActionJustPressed("ps_circle")) buttons |= EventButtons.Circle;
        if (_host.IsActionJustPressed("ps_cross")) buttons |= EventButtons.Cross;
        if (_host.IsActionJustPressed("ps_triangle")) buttons |= EventButtons.Triangle;
        if (_host.IsActionJustPressed("ps_square")) buttons |= EventButtons.Square;
        if (_host.IsActionJustPressed("ps_l1")) buttons |= EventButtons.L1;
        if (_host.IsActionJustPressed("ps_r1")) buttons |= EventButtons.R1;
        if (_host.IsActionJustPressed("ps_l2")) buttons |= EventButtons.L2;
        if (_host.IsActionJustPressed("ps_r2")) buttons |= EventButtons.R2;
        if (buttons != EventButtons.None) _events.PressButtons(buttons);
        StepChoice();
        // A skip needs a loaded, skippable event while the player lacks control, plus either the
        // event's own request or Start. The event is stepped once right away, so the skip takes
        // effect this tick rather than on the next odd tick.
        if (_events.Loaded && _events.Skippable && !Controlled
            && (_events.SkipRequested || _host.IsActionJustPressed("ps_start")))
        {
            _events.Skip();
            _events.Step();
        }
        if (_oddFrame)
        {
            // Per actor, the clip script runs before movement and sounds. Tinted actors keep their
            // tint and are not relit. An actor with a parent takes the parent's light instead of
            // the floor's.
            foreach (var actor in Actors.Values)
            {
                RunClipScript(actor);
                RunClipMovement(actor);
                RunClipSounds(actor);
                actor.StepSounds();
                if (!actor.Tinted)
                    Light(actor, actor.ParentActor != null ? actor.ParentActor.Light : FloorLight(actor));
                actor.Apply();
                PlaceShadow(actor);
            }
            // Damage numbers and scripted battle actions only step while the player is not in
            // control.
            if (!Controlled)
            {
                Battle?.StepNumbers();
                Battle?.StepScripted();
            }
            FadeTheDead();
            StepMaterialising();
            if (_events.Loaded) StepEvent();
            // Rain is stepped and then presented, on odd ticks only.
            _rain.Step();
            _rain.PresentTo(_field, 128f, EffectLayer);
            _vibration.Step();
            // Platform group positions are converted to retail space before the field places them.
            // Living combatants standing on a platform ride it along with the player.
            _mechanics.StepPlatforms(Player, index => Battle?.Combatants.Values.Where(c => c.Actor != Player && !c.Dead
                && _mechanics.PlatformUnder(c.Actor.MapPosition) == index).Select(c => (IFieldActorBody)c.Actor) ?? [], (group, position) =>
                _field.SetActorPosition(group.ToString(), Vector3.Transform(position, FieldActor.RetailSpaceMatrix), false));
            StepSwings();
            StepGroupScripts();
            // StepControl steps the message timer itself, once a tick.
            _session.StepControl(this);
            StepCrates();
            StepEffects();
            if (_trails.ActiveCount > 0) StepTrails();
            StepTrapPanels();
            StepTextureFrames();
            _palettes.Step(ShowPalette);
            StepResults();
            StepBalloons();
            _minimap.Step30Hz();
            // With no battle, Paused != true and Acting != true both hold, so a missing battle
            // never hides the minimap.
            var minimapShown = Controlled && HudShown && !_menu.Open && !_session.ShortcutOpen
                && Battle?.Paused != true && Battle?.Hud?.Acting != true && !_lookAround;
            _minimap.Set(minimapShown, Gameplay.Yaw, Battle?.Drawn ?? false);
        }
        // Everything from here on runs on every tick, odd or even.
        _field.AdvancePresentation();
        ApplyCamera();
        ShowRoomGroups();
        // A scripted camera uses the event's near and far planes and the projection derived from
        // the field of view; gameplay uses fixed planes of 64 and 4096.
        var scripted = _field.CameraScriptMode && !Controlled;
        var projection = scripted ? EventProjection : Gameplay.Projection;
        var far = scripted ? _eventFar : 4096f;
        var near = scripted ? _eventNear : 64f;
        _field.UpdateRoomNearFaces(projection, far, near, 128f, _hideFirstPerson,
            Ps1GteProjection.Project, Ps1GteProjection.GpuDrops);
        // Actors with a parent are applied again on every tick, not only odd ones. Every actor is
        // then projected with the same projection and far plane as the room.
        foreach (var actor in Actors.Values)
        {
            if (actor.ParentActor != null) actor.Apply();
            actor.ProjectAsRetail(projection, far);
        }
        // Effects place their near corners with the same projection, under a near limit scaled to
        // the far plane: 256 over a far plane of 4096 gives 128.
        foreach (var effect in _effects) { effect.Projection = projection; effect.NearLimit = projection / 2 * 4096f / far; }
    }

    /// <summary>
    /// Prefers the clip the field reports as playing and remembers it as AssignedClip; when none is
    /// reported, the last assigned clip is used, and with neither nothing moves. The character
    /// document name is built in hex, so character 10 reads character_0A. MoveClip and MoveFrame
    /// carry the step's progress between ticks.
    /// </summary>
    private void RunClipMovement(FieldActor actor)
    {
        var clip = _field.ActorCurrentAnimation(actor.Id);
        if (clip.Length > 0) actor.AssignedClip = clip;
        else clip = actor.AssignedClip;
        if (clip.Length == 0) return;
        var character = _content.Character($"character_{actor.Character:X2}");
        var step = ActorClipScript.StepMovementFromJson(character?.Item1, clip, actor.ClipFrame(clip),
            ref actor.MoveClip, ref actor.MoveFrame);
        if (step != Vector3.Zero) actor.MapPosition += step;
    }

    /// <summary>
    /// Invisible actors make no sounds. Unlike RunClipMovement, this does not update AssignedClip.
    /// Each collected sound becomes an asset name between the prefix c plus two hex digits (c0A_
    /// for character 10) and the suffix _p128. Random choices go through the shared generator.
    /// </summary>
    private void RunClipSounds(FieldActor actor)
    {
        if (!actor.Visible) return;
        var clip = _field.ActorCurrentAnimation(actor.Id);
        if (clip.Length == 0) clip = actor.AssignedClip;
        if (clip.Length == 0) return;
        var character = _content.Character($"character_{actor.Character:X2}");
        ActorClipScript.CollectSoundsFromJson(character?.Item1, clip, actor.ClipFrame(clip), actor.MapPosition.Y,
            ref actor.SoundClip, ref actor.SoundFrame,
            n => Random.Shared.Next(n),
            sound => PlayActorSound(actor, $"c{actor.Character:X2}_{sound}_p128"));
    }

    /// <summary>
    /// The step gets whether the player is in control. A weapon state it reports overwrites
    /// WeaponOut, and an animation it names starts from frame 0 straight away.
    /// </summary>
    private void RunClipScript(FieldActor actor)
    {
        var clip = _field.ActorCurrentAnimation(actor.Id);
        if (clip.Length == 0) clip = actor.AssignedClip;
        if (clip.Length == 0) return;
        var character = _content.Character($"character_{actor.Character:X2}");
        var (animation, weaponOut) = ActorClipScript.StepScriptFromJson(character?.Item1, clip, actor.ClipFrame(clip),
            Controlled, ref actor.ScriptClip, ref actor.ScriptFrame);
        if (weaponOut is { } drawn) actor.WeaponOut = drawn;
        if (animation != null) actor.Animate(animation, 0, 0, false);
    }

    /// <summary>
    /// Both read an array from the character document; a missing character or entry reaches
    /// ReadIntArray as null.
    /// </summary>
    private int[] LimbBones(int character) =>
        ReadIntArray(_content.Character($"character_{character:X2}")?.Item1["limb_bones"] as JsonArray);

    private int[] LimbParts(int character) =>
        ReadIntArray(_content.Character($"character_{character:X2}")?.Item1["limb_parts"] as JsonArray);

    /// <summary>Loads a room: the field document and stage, the room's collision, mechanics,
    /// crates and weather, the player with equipment, then the room's event.</summary>
    public void LoadRoom(int zone, int map, bool resume = false, bool continueEvent = false, bool reloadZone = false)
    {
        // Zone event state is begun only on entering a different zone or when reloadZone asks for
        // it; room event state is begun on every call.
        if (reloadZone || zone != Zone) _events.BeginZone(resume);
        _events.BeginRoom(resume, continueEvent);
        // HP, MP and the drawn state must be captured here, before Battle is cleared below, so the
        // player carries them into the new room. A resume keeps the save's, which Resume set.
        var ashley0 = Battle?.Ashley;
        if (ashley0 != null)
        {
            // Enemies are remembered from the outgoing battle before it is cleared below.
            RememberEnemies();
            if (!resume) { _playerHp = ashley0.Hp; _playerMp = ashley0.Mp; _playerDrawn = Battle!.Drawn; }
        }
        Zone = zone; Map = map;
        // For example, zone 9 and map 3 give field_z009_m03.
        var documentId = $"field_z{zone:d3}_m{map:d2}";
        RoomDocument = _content.Data(documentId);
        // With no document, RoomDocument becomes null, which stops both tick methods. Zone and Map
        // are already set, while the previous battle, actors and stage are left as they were.
        if (RoomDocument == null) return;
        Battle?.Clear();
        Battle = null;
        foreach (var e in _effects) e.Dispose();
        _effects.Clear();
        _trails.Clear();
        _palettes.Clear();
        _mechanics.Clear();
        _textureFrames.Clear();
        _trailAtlasRegistered = false;
        _trapPanelRegistered = false;
        _eventEffect = null;
        _fading.Clear();
        _materialising.Clear();
        _heldAmbience.Clear();
        _afterLid = null;
        // An open results screen is hidden and the field dim is lifted, so nothing of it carries
        // into the new room.
        if (_resultsActive)
        {
            _resultsActive = false;
            if (_resultsScreen != null) { _resultsScreen.Clear(); _resultsScreen.Visible = false; }
            _resultsOverlay?.ClearLayer("results_prompt");
            ((IFieldMenuHost)this).DimField(0f);
        }
        _unmapped = false;
        _cutaway = true;
        _lookAround = _hideFirstPerson = false;
        _roomNear = -1;
        // The event near and far planes return to the same 64 and 4096 that gameplay uses.
        _eventNear = 64f;
        _eventFar = 4096f;

        _rain.Clear();
        EnteredMarker = -1;
        Actors.Clear();
        _hiddenGroups.Clear();
        _roomGroups = null;
        _lightMap = null;
        _floorLight = null;
        _session.ResetRoom();
        // After the first room, the new mount is created and prepared before the old one is
        // disposed. Screen pictures carry over from the old field except when resuming.
        if (_stageLoaded)
        {
            var oldStage = _stage;
            var oldField = _field;
            _stage = _host.CreateStageMount($"VagrantField", false);
            _field = _stage.Field;
            _field.SetScreenPicturesOverMask(EffectLayer);
            if (!resume)
                _field.CarryScreenPicturesFrom(oldField);
            _stage.SetVisible(true);
            oldStage.Dispose();
        }
        else
        {
            _stageLoaded = true;
            _field.SetScreenPicturesOverMask(EffectLayer);
        }
        var (field, textures, roomNear) = BuildPortableField(RoomDocument);
        _field.LoadField(field, textures);
        _field.SetScreenBackground(new(0, 0, 0, 255));
        LoadTextureFrames(RoomDocument, textures);
        // Without continueEvent, every balloon, rectangle box and pending choice is dropped along
        // with the drawn balloon layer.
        if (!continueEvent) { _balloons.Clear(); _rectangles.Clear(); _dialogueOverlay.ClearLayer("balloons"); _session.ClearChoice(); }
        _litCrate = null;
        _field.PrepareEnvironment();
        _field.SetRoomNearFaces(roomNear);
        _field.CameraScriptMode = true;

        _collision.LoadFromJson(RoomDocument);
        // Chests are loaded with the swings, and Flag is passed so event flags can be read during
        // loading.
        _mechanics.LoadSwingsFromJson(RoomDocument["swings"] as JsonArray, RoomDocument["chests"] as JsonArray, Flag);
        _mechanics.LoadGroupScriptsFromJson(RoomDocument["group_scripts"] as JsonArray, SourcePosition);
        // The arrival platform is passed in. Platforms that load switched off have their groups
        // hidden from the start.
        _mechanics.LoadPlatformsFromJson(RoomDocument["platforms"] as JsonArray, _arrival.Platform);
        foreach (var pf in _mechanics.Platforms)
            if (pf.Off) _hiddenGroups.Add(pf.Group);
        _crates.LoadFromJson(RoomDocument["crates"] as JsonArray, HasActor,
            ReadFlag, SetActorVisibility, GetTileFloor, SyncCrate);
        _conditions.LoadFromJson(RoomDocument["conditions"] as JsonArray);
        _rain.LoadRoomFromJson(RoomDocument["weather"] as JsonObject);
        FieldSession.LoadRoomMetadata(RoomDocument, Gameplay, _events);

        // The trap panel image is looked up only among this room's textures, and it stays null
        // when the room names none.
        _traps.LoadFromJson(RoomDocument, out var panelAsset, out _trapPanelTiles);
        _trapPanelImage = panelAsset != null && textures.TryGetValue(panelAsset, out var panelAtlas) ? panelAtlas : null;
        LoadInventory();
        Inventory.Visited.Add((zone, map));
        // The new battle controller's HUD follows HudShown and is given the inventory's abilities
        // and button assignments before the player is enlisted.
        Battle = new(this, BuildBattleHud());
        Battle.ShowHud(HudShown);
        Battle.Assign(Inventory.Abilities, Inventory.ChainButtons, Inventory.DefenseButtons);
        // A fallen enemy is recorded as a kill, every defeat rolls its drop, and an act of
        // Ashley's makes the reclaim check due.
        Battle.Felled += OnEnemyDefeated;
        Battle.Defeated += OnEnemyDefeated;
        Battle.AshleyActed += OnLevelUp;
        // The player is spawned at the arrival marker. The steps below run only if that spawn
        // produced a slot:0 actor.
        Spawn("slot:0", 0, _arrival.Marker, _arrival.Mode);

        if (Player != null)
        {
            // For example, Platform 2 boards index 0. The player stands at the platform's top, and
            // its group is placed in retail space.
            if (_arrival.Platform >= 2 && _arrival.Platform - 2 < _mechanics.Platforms.Count)
            {
                var boarded = _mechanics.Platforms[_arrival.Platform - 2];
                Player.MapPosition = boarded.Position + new Vector3(0f, boarded.Top, 0f);
                _field.SetActorPosition(boarded.Group.ToString(), Vector3.Transform(boarded.Position, FieldActor.RetailSpaceMatrix));
            }
            if (_arrivalHalf)
            {
                // The facing divided by 1024 and truncated picks the axis: an even quotient shifts
                // 64 along X, an odd one 64 along Z. For example, facing 1024 gives 1 and a Z
                // shift. The new height comes from the floor there.
                var offset = (int)(_arrival.Facing / 1024f) % 2 == 0 ? new Vector3(64f, 0f, 0f) : new Vector3(0f, 0f, 64f);
                var position = Player.MapPosition + offset;
                position.Y = FloorHeight(position);
                Player.MapPosition = position;
                _arrivalHalf = false;
            }
            Player.Facing = _arrival.Facing;
            // The player starts hidden; handing control to the player shows it again.
            Player.Visible = false;
            Player.Animate("base_1", 0, 0, false);
            Player.Apply();
            // Without a player document, an empty object stands as the cast, so the weapon lookup
            // below yields an empty asset.
            var cast = _content.Data("player")
                ?? new JsonObject();
            var ashley = Battle.Enlist(Player, cast, false, false, false, limbBones: LimbBones(0), limbParts: LimbParts(0), stance: 2) !;
            // Unarmed leaves no weapon asset. Otherwise the equipped blade's asset is used, or the
            // player document's weapon asset when nothing is equipped.
            ashley.OwnWeapon = Inventory is { Unarmed: false } ?
                Inventory.EquippedWeapon is { } weapon ? weapon.Blade["asset"]?.GetValue<string>() ?? "" :
                cast["weapon"]?["asset"]?.GetValue<string>() ?? "" : "";
            Arm(ashley, ashley.OwnWeapon, false);
            // Armour slot -3 is drawn as a cloak model alongside the weapon.
            if (Inventory.EquippedArmour.TryGetValue(-3, out var cloak))
                Arm(ashley, cloak["asset"]?.GetValue<string>() ?? "", true);
            // Carried HP, MP and the drawn weapon are restored only when a value was captured; -1
            // skips this.
            if (_playerHp >= 0) { ashley.Hp = _playerHp; ashley.Mp = _playerMp; }
            if (_playerDrawn) Battle.SetWeapon(Player.Id, 1);
            if (Inventory.EquippedWeapon is { } equippedWeapon)
                Battle.EquipWeapon(ashley, equippedWeapon.Blade, equippedWeapon.Grip,
                    equippedWeapon.Entry.Count > 0 ? FieldInventory.GemsOf(equippedWeapon) : null);
            // Bare hands, as Unequip gives them, rather than the player record's weapon.
            else if (Inventory.Unarmed) Battle.EquipWeapon(ashley, new JsonObject { ["category"] = 10, ["damage_type"] = 1 }, new JsonObject());
            foreach (var (slot, item) in Inventory.EquippedArmour) FieldBattleController<FieldActor>.EquipArmour(ashley, slot, item);
            // The growth Grow recorded rides on the body the player record gives.
            ashley.Strength += Inventory.Gains[0]; ashley.Intelligence += Inventory.Gains[1]; ashley.Agility += Inventory.Gains[2];
            ashley.MaxHp += Inventory.Gains[3]; ashley.MaxMp += Inventory.Gains[4];
            // Filling happens after the gains are added, so a fresh player starts at the raised
            // maxima.
            if (_playerHp < 0) { ashley.Hp = ashley.MaxHp; ashley.Mp = ashley.MaxMp; }
            // The controller gets the floor and stair lookups plus the battle's crowding and the
            // collision ceiling, and uses them to move the player.
            _control = new FieldPlayer(Player, FloorAt, Stairs) { Crowded = Battle.Crowded,
                Ceiling = _collision.CeilingAt };
            Gameplay.Place(Player.MapPosition);
            // The field camera takes the gameplay eye and target converted to retail space.
            _field.CameraEye = Vector3.Transform(Gameplay.Eye, FieldActor.RetailSpaceMatrix);
            _field.CameraTarget = Vector3.Transform(Gameplay.LookAt, FieldActor.RetailSpaceMatrix);
            // The vertical field of view is 2·atan(28/128) in degrees, about 24.6, with near 0.05
            // and far 100.
            _field.SetCameraPerspective(MathF.Atan(28f / 128f) * 360f / MathF.PI, 0.05f, 100f);
        }
        // Room actors spawn after the player, so they join a battle controller that already holds
        // the player.
        SpawnRoomActors();

        // Built like the document id, for example event_z009_m03.
        var eventId = $"event_z{zone:d3}_m{map:d2}";
        // Resuming drops the room event and hands control to the player. Continuing leaves the
        // running event in charge. Otherwise the player gets control only when no event starts.
        // With no event to settle, FieldSession never hands control over, so the hand-over (the
        // player shown again, the minimap's rooms) is made here.
        if (resume) { _events.Unload(); Controlled = true; ((IFieldHost)this).EnterPlayerControl(); return; }
        if (continueEvent) { Controlled = false; return; }
        // Control stays with the event only if StartEvent reports that one began.
        if (StartEvent(eventId)) Controlled = false;
        else { Controlled = true; ((IFieldHost)this).EnterPlayerControl(); }
    }

    /// <summary>
    /// Returns null when there is no hud document, leaving the battle without a HUD. Optional
    /// pictures are bound only when the document has a matching key. Each flag tells the HUD
    /// controller whether its atlas was registered, while the results for digits and labels are not
    /// kept.
    /// </summary>
    private BattleHudController? BuildBattleHud()
    {
        var conductor = _content.Data("hud");
        if (conductor == null) return null;
        BindOverlayAtlas(_battleHudOverlay, "digits", "hud_digits");
        BindOverlayAtlas(_battleHudOverlay, "labels", "hud_labels");
        var banner = conductor.ContainsKey("battle_mode") && BindOverlayAtlas(_battleHudOverlay, "banner", "hud_battle_mode");
        var emotes = conductor.ContainsKey("emotes") && BindOverlayAtlas(_battleHudOverlay, "emotes", "hud_emotes");
        var pointer = BindOverlayAtlas(_battleHudOverlay, "pointer", "hud_page_976");
        var cue = conductor.ContainsKey("chain_cue") && BindOverlayAtlas(_battleHudOverlay, "cue", "hud_chain_cue");
        var cursor = BindOverlayAtlas(_battleHudOverlay, "statuses", "hud_cursor");
        var notices = BindOverlayAtlas(_battleHudOverlay, "notices", "hud_page_848");
        return new BattleHudController(_battleHudOverlay, () => _host.ViewportSize, _lettering,
            banner, emotes, pointer, cue, cursor, notices);
    }
}
