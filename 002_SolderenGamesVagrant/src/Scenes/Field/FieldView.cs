/*
 * Presents one field map as a Godot node: on entering the tree it boots the content with a new
 * sound driver, builds a HUD layer (minimap, system box, dim overlay, menu), and then either
 * resumes the static pending save or loads the starting room. It also holds the event-camera
 * helpers, the score and option counters that a save records, and the static layout helpers that
 * scale a 320x224 retail screen into any window size. SaveRecord snapshots the player and Ashley
 * state into a Godot Dictionary, and SaveGame writes it through WriteCardFile. A per-process saves
 * directory keeps concurrent runs from sharing card files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using CalnoDex;
using CalnoDex.Flow;
using CalnoDex.World;
using Solderen.Games.Vagrant.Runtime;
using Array = Godot.Collections.Array;
using Dictionary = Godot.Collections.Dictionary;
using File = System.IO.File;
using Crate = Solderen.Games.Vagrant.Field.RoomCrate;

namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>Draws one field map from a field header.</summary>
public partial class FieldView : Node3D, IScenePresentation, IFlowPresentation<EventCommand>
{
    /// <summary>Projection distance yielding 1:1 scale in pixel space.</summary>
    public const float DefaultProjection = 512f;
    /// <summary>
    /// FrameOverlay uses this twice: as the horizontal centre of its 320-pixel image, and as the
    /// 160/255 brightness its middle ramp reaches.
    /// </summary>
    const float EyeHeight = 160f;

    Texture2D _paper;

    bool _oddFrame;

    FieldScene _previousField;

    Vector3 _focus;

    public FieldScene Field { get; private set; }

    [Export]
    public int StartMap { get; set; }

    public (int Column, int Depth, float Heading, bool Where)? StartAt { get; set; }

    public int Zone { get; private set; }

    public int Map { get; private set; }

    EventRain _rain;
    RetailContent _content;
    SoundDriver _driver;
    FieldMenu _menu;
    FlowRuntime<EventWorld, EventCommand> _events;

    Vector2 _skyOffset;

    public RetailContent Content => _content;

    /// <summary>
    /// False whenever no field is loaded, so callers need no separate null check.
    /// </summary>
    bool _eventCamera => Field != null && Field.CameraScriptMode;
    /// <summary>
    /// 112 is half of the 224 visible lines, so the projection puts the edge of the vertical field
    /// of view at 112 pixels from centre. For example, Fov 90 gives tan 45° = 1 and a distance of
    /// 112.
    /// </summary>
    float EventProjection => 112 / Mathf.Tan(Mathf.DegToRad(Field.Camera.Fov) / 2);
    /// <summary>
    /// An empty anchor name, or a name with no matching actor, falls back to the origin.
    /// </summary>
    Vector3 Anchored => Field.CameraAnchor != "" && Field.Actors.TryGetValue(Field.CameraAnchor, out var anchored) ? anchored.Position : Vector3.Zero;
    /// <summary>
    /// Builds a bitmask. Bits 0 to 3 are set when tracks 1, 0, 7 and 6 are inactive, bits 4 to 6
    /// (112) are always set, and bit 7 is set when the camera is not waving. With every track
    /// active and waving the result is 112; with everything idle it is 255.
    /// </summary>
    public int CameraIdle => (Field.CameraTracks[1].Active ? 0 : 1)
        | (Field.CameraTracks[0].Active ? 0 : 2) | (Field.CameraTracks[7].Active ? 0 : 4)
        | (Field.CameraTracks[6].Active ? 0 : 8)
        | 112
        | (Field.CameraWaving ? 0 : 128);
    public CameraEase Ease(int curve) => Field.ScriptCurve(curve);
    /// <summary>
    /// Converts counts of 30 Hz frames to presentation ticks, with rounding. At a PresentationHz of
    /// 60, 3 frames become 6 ticks.
    /// </summary>
    int EventTicks(int frames) => (int)Math.Round(frames * Field.PresentationHz / 30);

    bool _hideFirstPerson;

    /// <summary>Returns the camera to gameplay with retail's entry constants.</summary>
    void ResetEventCamera()
    {
        // The clip planes are restored before the null check, so they reset even when no field is
        // loaded.
        _eventNear = 64f; _eventFar = 4096f;
        if (Field == null) return;
        Field.SetCameraScriptMode(false);
        Field.StopCameraPoints();
        Field.SetCameraAnchor("");
        // A local receipt is needed only because SetCameraScalar takes it by ref; it is discarded
        // afterwards.
        var receipt = default(PresentationReceipt);
        Field.SetCameraScalar(CameraPart.Focal, 0, 0, false, ref receipt, null, default);
        Field.ShakeCameraWave(0, 0, Vector3.Zero, Vector3.Zero, CameraShakeEnvelope.HorizontalTilt, 0);
    }

    public bool Controlled { get; private set; }

    public EventActor Player => Actors.GetValueOrDefault("slot:0");

    public int[] Flags => _world.Flags;

    int _pressedButtons;

    bool _gameOverEvent;
    bool _playerDrawn;
    bool _gameOverShown;

    public bool KeepScene;

    Dictionary _door;
    bool _walkIn;
    bool _arrivalHalf;
    Dictionary _pendingTransition;
    PresentationReceipt? _transitionReceipt;

    public static Dictionary PendingSave;
    public static Dictionary PendingClearSave;

    DirectionalLight3D _characterLight;
    Texture2D _trailAtlas;
    const string TrailKey = "trails";
    Texture2D _trapPanelTexture;
    int _trapPanelClock;
    const string TrapPanelKey = "trap_panels";
    const float TrapPanelPull = 0.25f;
    FieldEffect _eventEffect;
    bool _skippable;
    bool _skipRequested;
    string _litCrate;

    public const int MenuChange = 4;
    public const int MenuSelect = 5;
    public const int MenuLeave = 6;
    public const int MenuInvalid = 7;
    public const int MenuFileDone = 8;

    (int, int, Action)? _afterLid;
    bool _unmapped;
    bool _platformsFrozen;
    int _platformHold;
    Crate _carried;
    int _columns;
    int _rows;
    bool _jumpPressed;
    Dictionary<(int, int), List<(int level, Vector3 rgb)>> _floorLight;

    public bool Unarmed;

    ColorRect _dim;
    public const float ShortcutDim = 0.5f;
    const float ResultsDim = 0.65f;

    public int AbilityPoints;
    public int AbilitiesReclaimed;
    public int MaxChain;
    public int HealCount;
    public long StreakScore;
    public long OtherScore;
    public int Clears;
    public uint Titles;
    public long BestClearMinutes;
    public int BestMapPercent;

    int _streakKills;
    int _weaponStreak;
    bool _reclaimCheck;
    bool _inventoryLoaded;
    int _messageFrames;
    public const int AnnounceFrames = 87;

    public uint Options;

    public bool GameEnded { get; private set; }
    Tween _musicFade;
    bool _returnSuppressed;
    public bool MusicPlaying => _driver != null && _driver.MusicPlaying;

    public long EventFrame { get; private set; }

    public float Fade => Field?.ScreenFadeLevel ?? 1f;

    /// <summary>
    /// The rate is speed/255 per 30 Hz frame, spread over the ticks of one frame, and is positive
    /// for fading out. With speed 8 at 60 Hz, EventTicks(1) is 2, giving about 0.0157 per tick.
    /// White fades use additive mode, others subtractive.
    /// </summary>
    void FadeScreen(bool fadeOut, float speed, bool white) =>
        Field.SetScreenFade(white ? ScreenFadeMode.Add : ScreenFadeMode.Subtract, Field.ScreenFadeLevel, (fadeOut ? 1 : -1) * speed / 255f / EventTicks(1));

    ImageTexture _frameOverlay;
    bool _gameplayInEvent;
    bool _skipReturn;
    /// <summary>
    /// Builds a 320x224 grayscale mask centred on (160, 112). It is black inside a scalloped radius
    /// of 96, ramps to 160/255 by radius 128, then blends from 160/255 (0.627451) up to white where
    /// the ray from the centre meets the screen border.
    /// </summary>
    static ImageTexture FrameOverlay()
    {
        // A triangle wave with period 16. n = 0 gives (8&15) = 8, |8-8| = 0, so 64/64 = 1; n = 8
        // gives 0&15 = 0, |8| = 8, so 72/64 = 1.125.
        static float S(int n) => (64 + Math.Abs(8 - ((n + 8) & 15))) / 64f;

        // Wraps the angle into 64 steps and interpolates between neighbouring S values. The & 63
        // makes step 63 blend back into step 0.
        float Swell(float step)
        {
            var p = Mathf.PosMod(step, 64);
            var lo = (int)p;
            var frac = p - lo;

            return Mathf.Lerp(S(lo), S((lo + 1) & 63), frac);
        }

        var image = Image.CreateEmpty(320, 224, false, Image.Format.Rgb8);

        for (var y = 0; y < 224; y++)
        {
            for (var x = 0; x < 320; x++)
            {
                // The x pixel feeds yy and the y pixel feeds xx. Dividing by 1.375 widens the
                // shape horizontally, and the atan2 result is turned into 64ths of a turn so it
                // can index Swell.
                var yy = (x + 0.5f - EyeHeight) / 1.375f;
                var xx = y + 0.5f - 112;
                var angle = Mathf.Atan2(yy, xx) / Mathf.Tau * 64;
                var swell = Swell(angle);
                // Dividing by swell (1 to 1.125) makes the effective radius vary with angle, which
                // gives the ring its scalloped outline.
                var d = Mathf.Sqrt(yy * yy + xx * xx) / swell;

                var corner = new Vector2(x + 0.5f - 160, y + 0.5f - 112);
                // SEdge is the factor that stretches this pixel's offset from the centre to the
                // nearest screen border. An offset of (80, 10) gives min(2, 11.2) = 2.
                var SEdge = corner == Vector2.Zero ? 0 : Math.Min(System.Math.Abs(corner.X) != 0 ? 160 / System.Math.Abs(corner.X) : float.MaxValue, System.Math.Abs(corner.Y) != 0 ? 112 / System.Math.Abs(corner.Y) : float.MaxValue);
                // The swelled distance at that border along the same ray, so the outer blend
                // reaches exactly 1 at the screen edge.
                var DEdge = SEdge * Mathf.Sqrt(yy * yy + xx * xx) / swell;

                float value;
                // Three bands: d < 96 is black, 96 to 128 rises linearly to 160/255, and beyond
                // 128 it rises to 1. Math.Max(1, …) keeps the divisor positive when the border
                // lies within 129.
                if (d < 96) value = 0;
                else if (d < 128) value = (d - 96) / 32 * EyeHeight / 255;
                else value = Mathf.Lerp(0.627451f, 1, Math.Clamp((d - 128) / Math.Max(1, DEdge - 128), 0, 1));

                image.SetPixel(x, y, new Color(value, value, value, 1));
            }
        }

        return ImageTexture.CreateFromImage(image);
    }

    bool _zoomPressed;
    FieldPlayer _control;
    CanvasLayer _hud;
    Minimap _minimap;
    public FieldBattle Battle { get; private set; }

    /// <summary>The retail 320:224 display scaled into the visible window.</summary>
    public const float PixelAspect = 0.8715452f;

    public const int VisibleLines = 224;

    public const uint EffectLayer = 1u << 19;

    public Control Screen { get; private set; }

    /// <summary>
    /// 278.89447 is 320 × PixelAspect, so the narrower of width-fit and height-fit decides the
    /// scale. At 1920x1080, 1920/278.89 ≈ 6.88 and 1080/224 ≈ 4.82, so the unit is (4.20, 4.82).
    /// </summary>
    public static Vector2 Unit(Vector2 size)
    {
        var unit = Math.Min(size.X / 278.89447f, size.Y / 224);

        return new Vector2(unit * PixelAspect, unit);
    }

    /// <summary>
    /// Slack is the space left after scaling. A side of 0 pins the screen left, 1 centres it and 2
    /// pins it right, while the vertical position is always centred.
    /// </summary>
    public static (Vector2 Unit, Vector2 Edge) Pin(Vector2 size, int side)
    {
        var unit = Unit(size);
        var slack = size - new Vector2(320, 224) * unit;

        return (unit, new Vector2(slack.X * side / 2, slack.Y / 2));
    }

    /// <summary>
    /// Both position and source size are in retail pixels and scaled by unit. A null texture draws
    /// nothing.
    /// </summary>
    public static void Sprite(CanvasItem canvas, Texture2D texture, Rect2 source, Vector2 at, Vector2 unit, Color? tint = null)
    {
        if (texture != null)
            canvas.DrawTextureRectRegion(texture, new Rect2(at * unit, source.Size * unit), source, tint ?? Colors.White);
    }

    public static void Band(CanvasItem canvas, Vector2 from, Vector2 to, Color first, Color second, Vector2 unit, bool falling = false)
    {
        // The vertices go top-left, top-right, bottom-right, bottom-left. The default colours give
        // a left-to-right gradient; falling gives a top-to-bottom one.
        canvas.DrawPolygon([
            from * unit,
            new Vector2(to.X, from.Y) * unit,
            to * unit,
            new Vector2(from.X, to.Y) * unit,
        ], falling ? [first, first, second, second] : [first, second, second, first]);
    }

    static string OldSavePath => SavesRoot + "/game.json";

    /// <summary>
    /// Card 1, file 2 maps to SavesRoot/card1/file2.json.
    /// </summary>
    public static string CardFile(int card, int file) => $"{SavesRoot}/card{card}/file{file}.json";

    /// <summary>
    /// Deletes sibling directories named after process ids whose processes have exited, skipping
    /// non-numeric names and this process's own id. It then points SavesRoot at root/&lt;pid&gt;
    /// and clears that directory too, so each run starts with no saves.
    /// </summary>
    public static void IsolateSaves(string root)
    {
        var path = ProjectSettings.GlobalizePath(root);

        if (Directory.Exists(path))
        {
            foreach (var directory in Directory.GetDirectories(path))
            {
                if (!int.TryParse(System.IO.Path.GetFileName(directory), out var processId) || processId == OS.GetProcessId()) continue;

                bool running;

                // GetProcessById throws ArgumentException when no process has that id, which is
                // treated as not running.
                try { running = !System.Diagnostics.Process.GetProcessById(processId).HasExited; }
                catch (ArgumentException) { running = false; }

                if (running) continue;

                // A directory that cannot be deleted (IOException) is left in place without
                // failing.
                try { Directory.Delete(directory, true); }
                catch (IOException) { }
            }
        }

        SavesRoot = $"{root}/{OS.GetProcessId()}";
        ReleaseSaves();
    }

    public static void ReleaseSaves()
    {
        var path = ProjectSettings.GlobalizePath(SavesRoot);

        if (!Directory.Exists(path)) return;

        try { Directory.Delete(path, true); }
        catch (IOException) { }
    }

    public long PlayFrames { get; private set; }

    public int SaveCount { get; private set; }

    public int RunSaveCount { get; private set; }

    /// <summary>
    /// Character 127 is skipped. A missing head_bone entry passes -1.
    /// </summary>
    void RedrawCharacters()
    {
        foreach (var actor in Actors.Values)
        {
            if (actor.Character != 127)
                CharacterQuality.Apply(actor.Node, _content.Character(actor.Character).GetValueOrDefault("head_bone", -1).AsInt32());
        }
    }

    Dictionary _balloonShapes;

    public override void _Ready()
    {
        _content = GetNode<RetailContent>("/root/RetailContent");
        // Unsubscribed in _ExitTree so a freed view is not called back.
        CharacterQuality.Changed += RedrawCharacters;

        _driver = new SoundDriver { Name = nameof(SoundDriver) };
        AddChild(_driver);

        try
        {
            // The content is booted with the driver before any texture is read. An IO or data
            // failure is reported through Fail, and setup continues.
            _content.Boot(_driver);

            var effectAtlas = _content.Data("effect_000");

            if (effectAtlas.ContainsKey("atlas"))
                _content.Texture(effectAtlas["atlas"].AsString());
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException)
        {
            Fail(exception.Message);
        }

        _rain = new EventRain();
        _hud = new CanvasLayer { Layer = 7, Name = "Hud" };
        AddChild(_hud);
        Screen = new Control { Name = nameof(Screen), MouseFilter = Control.MouseFilterEnum.Ignore };
        Screen.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _hud.AddChild(Screen);

        _minimap = new Minimap { Name = nameof(Minimap) };
        Screen.AddChild(_minimap);
        // A missing cursor texture configures the minimap with null.
        _minimap.Configure(_content.Has("hud_cursor") ? _content.ScreenTexture("hud_cursor") : null);

        SystemBox = new SystemBox { Name = nameof(SystemBox) };
        Texture2D hudLabels = null;

        // A failed label load leaves hudLabels null instead of aborting the HUD.
        try { hudLabels = _content.ScreenTexture("hud_labels", true); }
        catch (Exception exception) when (exception is IOException or InvalidDataException) { }
        SystemBox.Configure(_content.Has("system_font") ? _content.BitmapFont("system_font") : null, hudLabels);
        Screen.AddChild(SystemBox);
        // Added after SystemBox, so the transparent-black dim draws over it once its alpha is
        // raised.
        _dim = new ColorRect { Name = "Dim", Color = new Color(0, 0, 0, 0), MouseFilter = Control.MouseFilterEnum.Ignore };
        _dim.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        Screen.AddChild(_dim);
        _menu = new FieldMenu { Name = "Menu" };
        _menu.Configure(this);
        _hud.AddChild(_menu);

        if (PendingSave is { } save)
        {
            // Cleared before Resume so a static pending save is consumed only once.
            PendingSave = null;
            Resume(save);
        }
        else
        {
            var start = StartZone;

            var firstMap = StartMap;

            // The HUD starts hidden only when starting at zone 1, map 0.
            HudShown = start != 1 || firstMap != 0;

            if (StartAt.HasValue)
            {
                var a = StartAt.Value;
                // A requested start position becomes the arrival with a fourth component of 0; its
                // flag becomes _arrivalHalf.
                _arrival = (a.Column, a.Depth, a.Heading, 0);
                _arrivalHalf = a.Where;
            }

            LoadRoom(StartZone, StartMap);
        }
    }

    int _heldTimer;

    int _timer;
    int _timerTicks;
    int _timerSeconds;
    int _timerMinutes;
    int _timerHours;

    public int BattleClock;
    public int Mending;
    public int ActClock;

    bool _lookAround;
    float _lookYaw;
    float _lookPitch;

    (PresentationReceipt, List<int>, int)? _choice;

    /// <inheritdoc/>
    public override void _ExitTree() { CharacterQuality.Changed -= RedrawCharacters; Vibration.Stop(0); }

    /// <summary>
    /// Returns Unavailable when no record can be built. The save counters are copied back only
    /// after a successful write, so a failed write leaves them unchanged.
    /// </summary>
    public Error SaveGame(int card, int slot, int location)
    {
        var record = SaveRecord();

        if (record == null) return Error.Unavailable;

        var error = WriteCardFile(card, slot, location, record);

        if (error == Error.Ok)
        {
            SaveCount = record["save_count"].AsInt32();
            RunSaveCount = record["run_save_count"].AsInt32();
        }

        return error;
    }

    Dictionary SaveRecord()
    {
        // Yields null unless the "slot:0" actor exists and the battle has an Ashley.
        if (Player is not { } player || Battle?.Ashley is not { } ashley) return null;

        var flags = new Array();

        for (var index = 0; index < EventWorld.FlagCount; index++) flags.Add(FlagValue(index));

        var items = new Dictionary();

        foreach (var (item, count) in Items) items[item.ToString()] = count;

        // The tile floors the position by 128, so X = -64 becomes -1. Visited rooms pack as zone ×
        // 256 + map, so (3, 5) becomes 773. Equipment and Stored are deep-duplicated so later
        // edits do not alter the record. The save counters are stored already incremented and
        // capped at 9999.
        return new Dictionary
        {
            ["version"] = 1,
            ["zone"] = Zone,
            ["map"] = Map,
            ["tile"] = new Array { (int)Mathf.Floor(player.Position.X / 128), (int)Mathf.Floor(player.Position.Z / 128) },
            ["facing"] = player.Facing,
            ["flags"] = flags,
            ["items"] = items,
            ["equipment"] = Equipment.Duplicate(true),
            ["stored"] = Stored.Duplicate(true),
            ["stored_items"] = StoredItemsRecord(),
            ["hp"] = ashley.Hp,
            ["mp"] = ashley.Mp,
            ["abilities"] = new Array(Abilities.Select(a => (Variant)a).ToArray()),
            ["chain_buttons"] = new Array(ChainButtons.Select(a => (Variant)a).ToArray()),
            ["defense_buttons"] = new Array(DefenseButtons.Select(a => (Variant)a).ToArray()),
            ["spells"] = new Array(Spells.Select(a => (Variant)a).ToArray()),
            ["visited"] = new Array(Visited.Select(room => (Variant)(room.Item1 * 256 + room.Item2)).ToArray()),
            ["arts"] = new Array(Arts.Select(a => (Variant)a).ToArray()),
            ["score"] = new Dictionary
            {
                ["kills"] = new Array(EnemyKills.Select(a => (Variant)a).ToArray()),
                ["attacks"] = new Array(WeaponAttacks.Select(a => (Variant)a).ToArray()),
                ["max_chain"] = MaxChain,
                ["heals"] = HealCount,
                ["streak"] = StreakScore,
                ["other"] = OtherScore,
                ["ability_kills"] = AbilityPoints,
                ["abilities_reclaimed"] = AbilitiesReclaimed,
                ["clears"] = Clears,
                ["titles"] = (long)Titles,
                ["best_minutes"] = BestClearMinutes,
                ["best_map_percent"] = BestMapPercent,
                ["time_trials"] = new Array(TimeTrials.Select(z => (Variant)z).ToArray()),
            },
            ["mastered"] = new Array(Mastered.Select(a => (Variant)a).ToArray()),
            ["weapon"] = EquippedWeapon ?? new Dictionary(),
            ["unarmed"] = Unarmed,
            ["armour"] = new Array(EquippedArmour.Select(a => (Variant)new Dictionary { ["limb"] = a.Key, ["record"] = a.Value }).ToArray()),
            ["gains"] = new Array(Gains.Select(a => (Variant)a).ToArray()),
            ["art_kills"] = new Array(ArtKills.Select(a => (Variant)a).ToArray()),
            ["drawn"] = Battle.Drawn,
            ["hud"] = HudShown,
            ["options"] = (long)Options,
            ["yaw"] = Gameplay.Yaw,
            ["distance"] = Gameplay.TargetDistance,
            ["clear_use_tracked"] = _clearUseTracked,
            ["map_percent"] = MapPercent(),
            ["save_count"] = Math.Min(9999, SaveCount + 1),
            ["run_save_count"] = Math.Min(9999, RunSaveCount + 1),
            ["clear_count"] = FlagValue(0),
            ["frames"] = PlayFrames,
            ["max_hp"] = ashley.MaxHp,
            ["max_mp"] = ashley.MaxMp,
        };
    }
}
