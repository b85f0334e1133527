/*
 * Declares the state that the FieldView scene node keeps across its partial class: where play
 * starts, the loaded rooms and events, camera angles, compiled flow programs with their pending
 * receipts and waits, fade and vibration output, the room's floor and collision tables, and the
 * player's items, spells, equipment and tallies. Most collections are readonly and created empty,
 * so code elsewhere in the class fills and clears the same instances rather than replacing them.
 * The only behaviour here is the vibration callback and the explicit interface method, which
 * forwards flow commands to the class's own Present.
 */
using System;
using System.Collections.Generic;
using Godot;
using CalnoDex;
using CalnoDex.Audio;
using CalnoDex.Flow;
using CalnoDex.World;
using Solderen.Games.Vagrant;
using Solderen.Games.Vagrant.Runtime;
using Crate = Solderen.Games.Vagrant.Field.RoomCrate;
using GroupScript = Solderen.Games.Vagrant.Field.RoomGroupScript;
using Swing = Solderen.Games.Vagrant.Field.RoomSwing;
using Platform = Solderen.Games.Vagrant.Field.MovingPlatform;
using Palette = Solderen.Games.Vagrant.Field.PaletteState;
using TrapPanel = Solderen.Games.Vagrant.Field.RoomTrap;
using EnemyState = Solderen.Games.Vagrant.Field.FieldSession.RememberedEnemy;

namespace Solderen.Games.Vagrant.Scenes.Field;

public partial class FieldView : Node3D, IScenePresentation, IFlowPresentation<EventCommand>
{
    /// <summary>
    /// Exported, so the Godot inspector can set it per scene instance; when it is left unset the
    /// value is 1.
    /// </summary>
    [Export]
    public int StartZone
    {
        get;
        set;
    } = 1;

    public readonly List<string> Rooms = [];
    public readonly List<string> Events = [];

    public string EndOfContent
    {
        get;
        private set;
    } = "";

    public Godot.Collections.Dictionary Document
    {
        get;
        private set;
    } = [];

    public string Failure
    {
        get;
        private set;
    } = "";

    private float _eventNear = 64f;
    private float _eventFar = 4096f;

    public readonly GameplayCamera Gameplay = new();

    public readonly Dictionary<string, EventActor> Actors = new();

    public readonly List<int> MissingCharacters = [];

    /// <summary>
    /// The heading is in radians, so PI / 4 starts the camera at 45 degrees.
    /// </summary>
    public float Heading = MathF.PI / 4f;
    public float Pitch = 0.6f;
    public float Distance = 1f;

    private readonly EventWorld _world = new();

    /// <summary>
    /// Each key holds two arrays together in one tuple value, so the programs and the names filed
    /// under that key are stored and replaced as a unit.
    /// </summary>
    private readonly Dictionary<string, (FlowProgram<EventWorld, EventCommand>[] Programs, string[] Names)> _programs = [];
    private string[] _flows = [];
    private string _mainEvent = "";
    private (long Word, int Script)[] _sections = [];

    private readonly List<int> _restarts = [];
    private readonly List<PresentationReceipt> _completions = [];

    private readonly Dictionary<int, Godot.Collections.Dictionary> _boxes = [];

    /// <summary>
    /// Each entry pairs a presentation receipt with a test delegate that can be polled for whether
    /// that presentation has finished.
    /// </summary>
    private readonly List<(PresentationReceipt Receipt, Func<bool> Done)> _waits = [];

    private readonly Random _random = new();

    /// <summary>
    /// The starting fade uses Subtract mode at level 1 with a rate of -4/255, about -0.0157.
    /// Applied once per step, that rate takes the level from 1 to 0 in 64 steps (255 / 4 = 63.75,
    /// rounded up). Blanked starts false.
    /// </summary>
    private (ScreenFadeMode Mode, float Level, float Rate, bool Blanked) _carriedFade =
        (ScreenFadeMode.Subtract, 1f, -4f / 255f, false);

    /// <summary>
    /// The callback gets the small and large motor strengths and applies them to every connected
    /// pad. When both are zero it stops vibration. Otherwise it starts vibration with a duration of
    /// 0, which in Godot means it keeps running until it is stopped.
    /// </summary>
    public readonly VibrationDriver Vibration = new((small, large) =>
    {
        foreach (var pad in Input.GetConnectedJoypads())
            if (small == 0 && large == 0) Input.StopJoyVibration(pad);
            else Input.StartJoyVibration(pad, small, large, 0f);
    });
    private readonly Dictionary<string, string> _sounds = [];
    private float _musicLevel = 1f;
    private bool _skyVisible = true;
    private Vector2 _skyParallax = new(4096, 4096);
    private string _pendingChain = "";
    private string _musicAsset = "";
    private bool _cutaway = true;
    private float _roomNear = -1f;

    private readonly Dictionary<string, string> _musicSlots = [];

    private readonly HashSet<int> _hiddenGroups = [];

    private int _playerHp = -1;

    private int _playerMp = -1;

    private readonly HashSet<string> _presses = [];

    private (int X, int Y) _tile = (-1, -1);
    private readonly int[] _integers = new int[10];
    private (int Frame, int Length) _transitionFade = (0, 8);
    private (int X, int Z, float Facing, int Level) _arrival = (4, 2, 2048f, 0);
    private readonly List<FieldEffect> _effects = [];

    private readonly List<Trail> _trails = [];

    private Rect2[] _trailStrips = [];

    private readonly List<TrapPanel> _trapPanels = [];
    private Rect2[] _trapPanelTiles = [];

    private Godot.Collections.Dictionary _scriptBalloons = [];

    private readonly Dictionary<string, Palette> _palettes = [];
    private readonly Palette _crateLight = new() { Scale = 0f, Grey = 1f };

    private readonly List<string> _heldAmbience = [];

    /// <summary>
    /// One entry per zone and map pair, each holding that map's remembered enemies keyed by an
    /// integer.
    /// </summary>
    private readonly List<(int Zone, int Map, Dictionary<int, EnemyState> Enemies)> _enemyMemory = [];

    private readonly Dictionary<string, int> _roomActorIndex = [];

    private readonly List<Godot.Collections.Dictionary> _dropped = [];

    /// <summary>
    /// Per-actor progress of a colour fade, giving the current step and the colour it is working
    /// with.
    /// </summary>
    private readonly Dictionary<EventActor, (int Step, Vector3 Colour)> _fading = [];

    /// <summary>
    /// Per-actor materialise progress: the stage, a tick count within it, a light flag and the
    /// resting vector to return to.
    /// </summary>
    private readonly Dictionary<EventActor, (int Stage, int Tick, bool Light, Vector3 Resting)> _materialising = [];

    private readonly List<GroupScript> _groupScripts = [];

    private readonly List<Swing> _swings = [];

    private readonly List<Platform> _platforms = [];

    private readonly List<Crate> _crates = [];

    private float[] _heights = [];
    // Path's per-tile sub-height indices, then their table of four heights. The map conversion
    // writes none, so ReadFloor leaves every entry 0 and each node reads its tile's height.
    private long[] TileMap = [];
    private long[] _attributes = [];
    private int[] _ceilings = [];
    private bool[] _marks = [];
    /// <summary>The collision rules over the tables above, shared with the hosted field.</summary>
    private readonly Solderen.Games.Vagrant.Field.RoomCollision _collision = new();
    /// <summary>The room's event conditions, shared with the hosted field.</summary>
    private readonly Solderen.Games.Vagrant.Field.RoomConditions _conditions = new();

    public readonly Dictionary<int, int> Items = [];

    public readonly List<int> Abilities = [];

    public readonly int[] ChainButtons = new int[3];
    public readonly int[] DefenseButtons = new int[3];

    /// <summary>
    /// As a HashSet, revisiting a zone and map pair adds nothing new.
    /// </summary>
    public readonly HashSet<(int Zone, int Map)> Visited = [];

    public readonly List<int> Spells = [];

    public readonly HashSet<int> Mastered = [];

    public readonly Dictionary<int, Godot.Collections.Dictionary> EquippedArmour = [];

    public int EnteredMarker
    {
        get;
        private set;
    } = -1;

    public readonly Godot.Collections.Array Stored = [];
    public readonly Dictionary<int, int> StoredItems = [];

    private int _shortcutFrames = -1;

    public readonly int[] Gains = new int[5];

    public readonly int[] EnemyKills = new int[6];

    public readonly int[] WeaponAttacks = new int[10];

    public readonly HashSet<int> TimeTrials = [];

    private bool _clearUseTracked = true;
    private int _streakClass = -1;
    private int _streakCategory = -1;

    public readonly List<int> Arts = [];
    public readonly int[] ArtKills = new int[10];
    public readonly Godot.Collections.Array Equipment = [];

    private int _scriptBox = -1;

    public int ContainerLocation
    {
        get;
        private set;
    } = 64;

    public int FrameStep = 2;

    private readonly Dictionary<int, Godot.Collections.Dictionary> _clipEvents = [];

    private readonly Dictionary<int, Godot.Collections.Dictionary> _clipMovement = [];
    private readonly List<RoomFaces> _roomFaces = [];

    /// <summary>
    /// Fourteen input action names: the eight face and direction buttons, then the shoulder
    /// buttons, start and select.
    /// </summary>
    private static readonly string[] BattleButtons =
    [
        "ps_circle", "ps_cross", "ps_left", "ps_right", "ps_triangle", "ps_square", "ps_up", "ps_down",
        "ps_l1", "ps_r1", "ps_l2", "ps_r2", "ps_start", "ps_select",
    ];

    public static string SavesRoot = "user://saves";

    public static readonly Vector3 AshleyGlow = new(0.3f, 1.3f, 2f);

    /// <summary>
    /// The static initializer runs BuildShadowDisc once, and all FieldView instances share the
    /// resulting texture.
    /// </summary>
    private static readonly ImageTexture ShadowDisc = BuildShadowDisc();

    /// <summary>
    /// Eight values that rise from 8 to a peak of 16 at the third entry and then fall back to 0.
    /// </summary>
    private static readonly int[] PlatformDip = [8, 14, 16, 11, 7, 3, 1, 0];

    /// <summary>
    /// Eight input action names: the four directions first, then the four face buttons.
    /// </summary>
    private static readonly string[] ShortcutButtons =
    [
        "ps_up", "ps_left", "ps_right", "ps_down", "ps_triangle", "ps_square", "ps_circle", "ps_cross",
    ];

    /// <summary>
    /// An explicit interface implementation, so calls made through IFlowPresentation land on the
    /// class's own Present overload with the receipt and command passed straight through.
    /// </summary>
    void IFlowPresentation<EventCommand>.Present(in PresentationReceipt receipt, in EventCommand command)
    {
        Present(in receipt, in command);
    }
}
