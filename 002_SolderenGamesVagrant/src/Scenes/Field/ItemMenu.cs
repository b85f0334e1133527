/*
 * Draws a fullscreen menu that switches among ten layouts: item lists, slots, plain lists,
 * container views, header prompts, data, setup, status and naming. Callers push a whole snapshot
 * through one of the Set methods. Each one enters the matching Mode, stores rows and cursor, keeps
 * the scroll top `_first` near the chosen row, and queues a redraw. _Draw picks the branch for the
 * current mode, then usually finishes with the description window built from Help. Frame counters
 * advanced in _PhysicsProcess drive the slide-in easing of rows and of the 3D stage camera that
 * PlaceEye aims at a body copied by ShowAshley.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Godot;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>The fullscreen Items menu.</summary>
public sealed partial class ItemMenu : RetailScreen
{
    /// <summary>
    /// Seven source rectangles in the labels sheet. DrawRow picks one as MaterialLetters[Material -
    /// 1], so Row.Material 1 to 7 draws a letter and any other value draws none.
    /// </summary>
    public static readonly Rect2[] MaterialLetters =
    [
        new(216, 200, 7, 7), new(216, 208, 6, 7), new(216, 216, 6, 7),
        new(224, 200, 5, 7), new(224, 208, 6, 7), new(224, 216, 6, 7),
        new(232, 200, 6, 7),
    ];
    /// <summary>
    /// Channels above 1 make the modulated sprite brighter than its source pixels.
    /// </summary>
    public static readonly Color MaterialTint = new(1.9f, 1.1f, 0.35f);

    /// <summary>
    /// Name tint for the row whose action sub-menu is open, which DrawRow receives as held = true.
    /// </summary>
    public static readonly Color ChosenName = new(0.84f, 0.86f, 0.45f);

    public const int Options = 7;

    /// <summary>
    /// Slide offsets indexed as Ease[10 - frames] with the index floored at 0. At frame 0 the
    /// offset is Ease[10] = 128, and it reaches Ease[0] = 0 from frame 10 on. For example, frame 7
    /// gives Ease[3] = 4.
    /// </summary>
    static readonly int[] Ease = [0, 1, 2, 4, 8, 16, 32, 56, 80, 104, 128, 152, 176, 200, 224, 248];
    /// <summary>
    /// Source rectangle of the menu word in the _menuPage sheet. It drops in from above while
    /// MenuWordShown is true.
    /// </summary>
    static readonly Rect2 MenuWord = new(64, 64, 36, 10);
    /// <summary>
    /// Source rectangle in the labels sheet that heads the description window when the text is a
    /// caution.
    /// </summary>
    static readonly Rect2 CautionWord = new(64, 145, 33, 7);
    /// <summary>
    /// Gradient ends for positive bars in DrawPage. The far colour is only fully reached at the
    /// 24-pixel clamp.
    /// </summary>
    static readonly Color PlusFrom = Color.Color8(24, 115, 129), PlusTo = Color.Color8(48, 224, 208);
    /// <summary>
    /// Gradient ends for negative bars in DrawPage, mirrored to the left of the zero line.
    /// </summary>
    static readonly Color MinusFrom = Color.Color8(110, 63, 105), MinusTo = Color.Color8(220, 120, 159);
    /// <summary>
    /// Lit marks the current page name in DrawPage. Higher and Lower tint a compared value in
    /// OrgEqp that is above or below its Shown value.
    /// </summary>
    static readonly Color Lit = Color.Color8(240, 200, 40), Higher = Color.Color8(96, 160, 255), Lower = Color.Color8(255, 144, 48);
    /// <summary>
    /// Leader-line colour in DrawStatus. The chosen limb gets each channel doubled, and other limbs
    /// get it at half alpha.
    /// </summary>
    static readonly Color Leader = Color.Color8(24, 112, 104);

    /// <summary>Status icons whose bit is set here draw from the idle arrow sheet.</summary>
    const uint SecondPalette = 252678250u;

    /// <summary>
    /// Sheets loaded by Configure. Any of them may stay null, and every draw helper checks the ones
    /// it needs before using them.
    /// </summary>
    Texture2D? _backdrop, _menuPage, _chosenIcons, _icons, _arrowsLive, _arrowsIdle, _button, _labels, _cursor, _rowIcons;
    Font? _system;
    HudLettering? _lettering;

    /// <summary>
    /// _count is a "count/limit" text that DrawHeaderNumber splits at the slash.
    /// </summary>
    string _header = "", _title = "", _count = "";
    IReadOnlyList<Row> _rows = [];
    /// <summary>
    /// _first is the top row of the scroll window. _frames counts half-rate frames since Enter().
    /// _ticks counts physics ticks so only every second tick advances the counters. Category 7
    /// selects the narrow row layout and greys the STATUS button.
    /// </summary>
    int _category = 7, _chosen, _first, _frames, _ticks;
    /// <summary>
    /// While true, the category arrows bob and every frame redraws.
    /// </summary>
    bool _browsing = true;

    /// <summary>
    /// Labels drawn right-aligned just left of each slot row. Rows beyond the array's length get no
    /// label.
    /// </summary>
    string[] _slotLabels = [];
    /// <summary>
    /// Cursor index into _actions. Helped only uses it while it is below the list's count.
    /// </summary>
    int _action;
    Texture2D? _digits;
    /// <summary>
    /// Offscreen viewport created once by ShowAshley. It holds the camera and at most one body
    /// copy.
    /// </summary>
    SubViewport? _stage;
    Camera3D? _eye;
    /// <summary>
    /// True while a body copy is on the stage. _Draw then blits the stage texture and keeps
    /// redrawing every frame.
    /// </summary>
    bool _shown;
    AnimationPlayer? _pose;
    /// <summary>
    /// Clip replayed by the finish handler in ShowAshley. It is read at each finish, so the latest
    /// ShowAshley clip wins.
    /// </summary>
    string _clip = "";
    public bool MenuWordShown { get; set; } = true;
    /// <summary>
    /// Texts drawn under the rows in Data mode.
    /// </summary>
    string _playLabel = "", _playTime = "";

    IReadOnlyList<string> _headers = [];
    /// <summary>
    /// A value of -1 places Setup rows directly below the headers. Any other value is their fixed
    /// top.
    /// </summary>
    int _setupRowTop = -1;
    /// <summary>
    /// When non-empty, this replaces the row help in Setup mode and shows as a caution.
    /// </summary>
    string _setupCaution = "";
    /// <summary>
    /// _iconRows and _assembly pick the left edge and width of Setup rows, and _assembly also
    /// widens the header bands.
    /// </summary>
    bool _iconRows, _assembly;

    /// <summary>
    /// Counts half-rate frames after the defences page opens or closes. At 99 it is idle and stops
    /// counting. PlaceEye eases the camera only while it is 11 or less.
    /// </summary>
    int _defencesFrames = 99;
    /// <summary>
    /// Slots mode draws the category strip only while this is true.
    /// </summary>
    bool _strip = true;
    /// <summary>
    /// Model rotation in units of 4096 per full turn, used only in Status mode.
    /// </summary>
    int _statusYaw, _statusPitch;
    Status? _status;
    /// <summary>
    /// Caution lines drawn under the prompt in Header mode, up to three lines.
    /// </summary>
    string _headerCaution = "";

    Texture2D? _elements, _greyCursor;
    /// <summary>
    /// Origin that Side last pinned. The text helpers scale around it and then return to it.
    /// </summary>
    Vector2 _pin;
    Naming? _naming;
    Container? _container;

    public IReadOnlyList<Row> Rows => _rows;

    /// <summary>
    /// Bag and box counts are parallel arrays indexed by category, and at most seven are drawn.
    /// While Confirm is non-null the list shows the view/exchange prompt instead of its cursor and
    /// counts. Buttons is read at indices 1 and 2, so it needs at least three entries.
    /// </summary>
    public sealed record Container(
        string[] Categories, int[] BagCounts, int[] BagLimits,
        int[] BoxCounts, int[] BoxLimits,
        string BagWord, string BoxWord, string Slash, string Ok,
        string[] Buttons,
        (string Caution, string View, string Exchange, int Cursor)? Confirm,
        string Empty);

    /// <summary>
    /// Condition indexes Status.Conditions and Status.ConditionColours. Bone is looked up on the
    /// stage skeleton as "b" plus the number, and a negative Bone draws no leader line.
    /// </summary>
    public sealed record StatusLimb(string Name, int Condition, int Bone);

    /// <summary>
    /// Chosen picks the cursor place in DrawStatus, where 0 to 5 are limbs and 6 to 8 are stat
    /// rows. A non-null Shown replaces the STATUS button with the defences page. When Known is
    /// false, numbers are masked.
    /// </summary>
    public sealed record Status(int Hp, int MaxHp, int Mp, int MaxMp, int Risk,
        IReadOnlyList<StatusLimb> Limbs, string[] Conditions, Color[] ConditionColours,
        IReadOnlyList<int> Icons, int[] IconCells, string OrgEqp, (string Label, int From, int To)[] Stats,
        int Chosen, int Icon, string Help, Defences? Shown = null, string Name = "", bool Known = true);

    // Page, Pages, Enabled, Labels, Values, Row
    public sealed record Defences(int Page, string[] Pages, bool[] Enabled, string[] Labels, int[] Values, int Row);

    /// <summary>
    /// Dp and MaxDp are shown in hundreds rounded up. The PP reading appears only if Pp or MaxPp is
    /// non-zero. Ranged moves the comparison rows 20 pixels up.
    /// </summary>
    public sealed record Stats(int Dp, int MaxDp, int Pp, int MaxPp, string DpWord, string PpWord,
        int Page, string[] Pages, string[] Labels, int[] Values,
        string OrgEqp, (string Label, int From, int To, int Shown)[] Rows, bool Ranged);

    /// <summary>
    /// Command 0 or more puts the cursor on the command column, and a negative Command puts it on
    /// the grid cell at Column and Row. Answer 0 or more opens the question box with its answers.
    /// </summary>
    public sealed record Naming(string Value, int Caret, string[] Grid, string[] Commands,
        int Column, int Row, int Command, string Question, string[] Answers, int Answer);

    /// <summary>
    /// A negative Count hides the digits, and a negative Icon hides both the icon and the material
    /// letter. Badge 1 and Badge 2 draw different marks left of the band.
    /// </summary>
    public record struct Row(string Name, int Count, int Icon, string Help, int Material = 0,
        bool Greyed = false, bool Caution = false, int Badge = 0)
    {
        /// <summary>A plain row of a name and its help, with no count and no icon.</summary>
        public Row(string name, string description = "") : this(name, -1, -1, description) { }
    }
    /// <summary>
    /// _stats feeds the stats panel in List and Setup modes. A non-null _actions is an open action
    /// sub-menu over the list.
    /// </summary>
    Stats? _stats; IReadOnlyList<Row>? _actions;
    /// <summary>
    /// The declaration order matters, because _Draw's `_mode &lt; Mode.Header` test limits the
    /// category strip to the first five modes.
    /// </summary>
    enum Mode { Items, Slots, List, ContainerTop, ContainerList, Header, Data, Setup, Status, Naming }
    /// <summary>
    /// PlaceEye reads _previous to ease the camera back out after leaving List.
    /// </summary>
    Mode _mode = Mode.Items, _previous = Mode.Items;
    /// <summary>
    /// Counts half-rate frames since the last real mode change. It drives the List camera easing.
    /// </summary>
    int _modeFrames;
    /// <summary>
    /// Clears rows, actions and stats, so Helped and the shared drawing find nothing left over from
    /// the previous layout.
    /// </summary>
    public void SetNaming(Naming naming)
    {
        Enter(Mode.Naming); _naming = naming;
        _rows = []; _actions = null; _stats = null;
        QueueRedraw();
    }
    /// <summary>
    /// Calling this with the current mode changes nothing. Repeated Set calls in one mode therefore
    /// keep _modeFrames running and do not restart the slide-in, and _previous keeps naming the
    /// last different mode.
    /// </summary>
    void Enter(Mode mode)
    {
        if (mode == _mode) return;
        _previous = _mode; _mode = mode; _modeFrames = 0;
    }

    /// <summary>
    /// The row whose <c>Help</c> <see cref="Help"/> shows: an open action sub-menu's row, or the
    /// list's chosen one.
    /// </summary>
    Row? Helped => _mode is Mode.Items or Mode.ContainerList && _actions is { } list && _action < list.Count
        ? list[_action] : _chosen >= 0 && _chosen < _rows.Count ? _rows[_chosen] : null;

    /// <summary>The description window's text, and whether it shows as a caution.</summary>
    public (string Text, bool Caution) Help => _mode == Mode.Naming ? _naming is { } n && n.Answer >= 0
            ? (n.Question, true) : ("", false)
        : _mode == Mode.Status ? (_status?.Help ?? "", false)
        : _mode == Mode.Setup && _setupCaution.Length > 0 ? (_setupCaution, true)
        : (Helped?.Help ?? "", Helped?.Caution == true);

    /// <summary>
    /// Texture keys that are absent leave their field null. The font is loaded only when present,
    /// and HudLettering is taken as given.
    /// </summary>
    public void Configure(RetailContent content)
    {
        _backdrop = content.ScreenTextureIfAny("item_menu_backdrop");
        _menuPage = content.ScreenTextureIfAny("hud_page_848");
        _chosenIcons = content.ScreenTextureIfAny("hud_page_976");
        _icons = content.ScreenTextureIfAny("hud_page_992");
        _arrowsLive = content.ScreenTextureIfAny("hud_page_896");
        _arrowsIdle = content.ScreenTextureIfAny("hud_page_912");
        _button = content.ScreenTextureIfAny("hud_page_944");
        // Two assignments share this line: the element markers and the grey status cursor.
        _elements = content.ScreenTextureIfAny("hud_page_1008");        _greyCursor = content.ScreenTextureIfAny("hud_page_928");
        _labels = content.ScreenTextureIfAny("hud_labels");
        _digits = content.ScreenTextureIfAny("hud_digits");
        _cursor = content.ScreenTextureIfAny("hud_cursor");
        _system = content.Has("system_font") ? content.BitmapFont("system_font") : null;
        _lettering = content.HudLettering;
    }

    /// <summary>
    /// Sets the mode fields directly instead of calling Enter(Mode), so _previous is Items as well.
    /// Zeroing _frames restarts the backdrop fade and all slide-ins.
    /// </summary>
    public void Enter()
    {
        _frames = 0;
        MenuWordShown = true;
        _mode = Mode.Items;
        _previous = Mode.Items;
        _modeFrames = 0;
        QueueRedraw();
    }

    /// <summary>
    /// Setup rows scroll in a window of eight. A caution given here replaces the row help.
    /// </summary>
    public void SetSetup(IReadOnlyList<string> headers, IReadOnlyList<Row> rows, int chosen, bool icons,
        int rowTop = -1, string caution = "", Stats? stats = null, bool assembly = false)
    {
        if (_mode != Mode.Setup) Enter(Mode.Setup);
        (_headers, _rows, _chosen, _browsing, _iconRows, _setupRowTop, _setupCaution, _assembly) =
            (headers, rows, chosen, false, icons, rowTop, caution, assembly);
        _stats = stats;
        // Keeps the chosen row inside the eight-row window. For example, with _chosen 10 and
        // _first 0, the next line sets _first to 3 so rows 3 to 10 show. The clamp after it keeps
        // the window full: with 5 rows, _first becomes 0.
        if (_chosen < _first) _first = Math.Max(0, _chosen);
        if (_chosen >= _first + 8) _first = _chosen - 7;
        if (_first > Math.Max(0, rows.Count - 8)) _first = Math.Max(0, rows.Count - 8);
        QueueRedraw();
    }

    /// <summary>
    /// Rotation resets only when arriving from another mode. Updates inside Status keep the current
    /// turn.
    /// </summary>
    public void SetStatus(Status status)
    {
        if (_mode != Mode.Status) { _statusYaw = 0; _statusPitch = 0; }
        // The test runs before Enter so that it sees whether the menu is already in Status.
        // Opening or closing the defences page there restarts the camera shift.
        if ((status.Shown is not null) != (_status?.Shown is not null) && _mode == Mode.Status)
            _defencesFrames = 0;
        Enter(Mode.Status);
        _status = status;
        // Re-aims the camera now, because the shift and rotation depend on the mode and status
        // that were just set.
        PlaceEye();
        QueueRedraw();
    }

    /// <summary>
    /// Yaw accumulates without bound, since only its sine and cosine are used. Pitch is clamped to
    /// 0 to 896 units, which is 78.75 degrees of a 4096-unit turn.
    /// </summary>
    public void TurnModel(int yaw, int pitch)
    {
        _statusYaw += yaw;
        _statusPitch = Math.Clamp(_statusPitch - pitch, 0, 896);
        PlaceEye();
    }
    /// <summary>
    /// A null answers list shows no rows. The chosen answer -1 draws no cursor.
    /// </summary>
    public void SetHeader(string header, string caution = "", IReadOnlyList<Row>? answers = null, int chosen = -1)
    {
        Enter(Mode.Header);
        (_header, _rows, _chosen, _browsing, _headerCaution) = (header, answers ?? [], chosen, false, caution);
        QueueRedraw();
    }
    /// <summary>
    /// Arrows bob only in plain browsing, meaning no confirm prompt and no action sub-menu.
    /// </summary>
    public void SetContainerList(string header, int category, string title, string count, IReadOnlyList<Row> rows,
        int chosen, Container container, IReadOnlyList<Row>? actions = null, int action = 0)
    {
        Enter(Mode.ContainerList);
        (_header, _category, _title, _count, _rows, _chosen,
         _browsing, _container, _actions, _action) =
            (header, category, title, count, rows, chosen, container.Confirm is null && actions is null, container, actions, action);
        if (_chosen < _first) _first = Math.Max(0, _chosen);
        if (_chosen >= _first + 8) _first = _chosen - 7;
        if (_first > Math.Max(0, rows.Count - 8)) _first = Math.Max(0, rows.Count - 8);
        QueueRedraw();
    }
    /// <summary>
    /// An open action sub-menu stops the arrows bobbing even when browsing is asked for.
    /// </summary>
    public void Set(string header, int category, string title, string count, IReadOnlyList<Row> rows, int chosen,
        bool browsing, IReadOnlyList<Row>? actions = null, int action = 0)
    {
        Enter(Mode.Items);
        (_header, _category, _title, _count, _rows, _chosen,
         _browsing, _actions, _action) =
            (header, category, title, count, rows, chosen, browsing && actions is null, actions, action);
        if (_chosen < _first) _first = Math.Max(0, _chosen);
        if (_chosen >= _first + 8) _first = _chosen - 7;
        if (_first > Math.Max(0, rows.Count - 8)) _first = Math.Max(0, rows.Count - 8);
        QueueRedraw();
    }

    /// <summary>
    /// Slot rows do not scroll. All of them are drawn from the top.
    /// </summary>
    public void SetSlots(string header, string[] labels, IReadOnlyList<Row> slots, int chosen, bool strip = true)
    {
        Enter(Mode.Slots);
        (_header, _slotLabels, _rows, _chosen, _browsing, _strip) = (header, labels, slots, chosen, false, strip);
        QueueRedraw();
    }

    /// <summary>
    /// Row 0 stays pinned on the header line, and rows from 1 onward scroll in a window of seven.
    /// </summary>
    public void SetList(string header, IReadOnlyList<Row> rows, int chosen, Stats? stats = null)
    {
        _stats = stats; Enter(Mode.List);
        (_header, _rows, _chosen, _browsing) = (header, rows, chosen, false);
        // For example, with _first at 1 and _chosen at 9, the next line sets _first to 3, so rows
        // 3 to 9 show. Moving up to _chosen 2 then sets _first to 1. Choosing row 0 resets the
        // window.
        if (_chosen >= 1 && _chosen < _first + 1) _first = _chosen - 1;
        if (_chosen >= _first + 7) _first = _chosen - 6;
        if (_chosen == 0) _first = 0;
        QueueRedraw();
    }

    /// <summary>
    /// The last row is drawn as plain text without a band, and the bag and box totals are drawn
    /// beside the rows.
    /// </summary>
    public void SetContainerTop(string header, IReadOnlyList<Row> rows, int chosen, Container container)
    {
        Enter(Mode.ContainerTop);
        (_header, _rows, _chosen, _browsing, _container) = (header, rows, chosen, false, container);
        QueueRedraw();
    }

    /// <summary>
    /// Rows do not scroll. label and time are drawn beneath them.
    /// </summary>
    public void SetData(string header, IReadOnlyList<Row> rows, int chosen, string label, string time)
    {
        if (_mode != Mode.Data) Enter(Mode.Data);
        (_header, _rows, _chosen, _browsing, _playLabel, _playTime) = (header, rows, chosen, false, label, time);
        QueueRedraw();
    }

    /// <summary>
    /// Shows one copy of the actor's body on the menu's stage, looping <paramref name="clip"/>.
    /// </summary>
    public void ShowAshley(EventActor? ashley, string clip)
    {
        // Built on first use. It has its own world, so the copy never joins the field scene, and a
        // transparent background, so the backdrop shows through where no body is drawn.
        if (_stage is null)
        {
            _stage = new SubViewport
            {
                Name = "Stage", OwnWorld3D = true, TransparentBg = true,
                Size = new Vector2I(640, 576), RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
            };
            // KeepAspect Height makes this the vertical field of view, 2·atan(0.25), which is
            // about 28.07 degrees.
            _eye = new Camera3D
            {
                KeepAspect = Camera3D.KeepAspectEnum.Height,
                Fov = Mathf.RadToDeg(2 * Mathf.Atan(0.25f)),
                Near = 0.05f, Far = 32, Current = true,
            };
            _stage.AddChild(_eye);
            AddChild(_stage);
        }
        // Free the last copy before taking the next.
        foreach (var old in _stage.GetChildren())
            if (old != _eye)
            {
                // The node is removed before being queued for freeing, so it leaves the stage at
                // once and DrawStatus's skeleton search cannot find it this frame.
                _stage.RemoveChild(old);
                old.QueueFree();
            }

        // A null actor leaves only the camera on the stage and stops the stage being blitted.
        _pose = null; _clip = clip; _shown = ashley is not null;
        if (ashley is null) return;
        // Resetting the transform places the copy at the stage origin, which is what PlaceEye aims
        // around.
        var body = (Node3D)ashley.Node.Duplicate();
        body.Transform = Transform3D.Identity;
        body.Visible = true;
        _stage.AddChild(body);
        // Held weapons and shields are shown too.
        static void Reveal(Node node, bool held)
        {
            // Once a node named Weapon or Shield is met, held stays true for its whole subtree, so
            // hidden pieces under it become visible.
            held |= node.Name.ToString() is "Weapon" or "Shield";
            if (held && node is Node3D visual) visual.Visible = true;
            foreach (Node child in node.GetChildren(false)) Reveal(child, held);
        }
        Reveal(body, false);
        // Each StandardMaterial3D surface gets a duplicate as an override on the copy's mesh
        // instance, which leaves the source material untouched.
        foreach (var mesh in body.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
            for (var surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++)
                if (mesh.Mesh.SurfaceGetMaterial(surface) is StandardMaterial3D source
                    && source.Duplicate() is StandardMaterial3D material)
                {
                    // Vertex-coloured materials get albedo (2,2,2) to brighten their colours. All
                    // copies are unshaded, since no light is added to the stage.
                    material.AlbedoColor = material.VertexColorUseAsAlbedo ? new(2, 2, 2) : Colors.White;
                    material.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
                    mesh.SetSurfaceOverrideMaterial(surface, material);
                }

        if (ashley.Player is not null)
        {
            // The path is taken on the original and resolved on the copy, which relies on
            // Duplicate keeping the same child hierarchy.
            var path = ashley.Node.GetPathTo(ashley.Player);
            if (body.GetNodeOrNull<AnimationPlayer>(path) is { } player)
            {
                // Idle callback mode and Active let the copy's player run on its own.
                player.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Idle;
                player.Active = true;
                if (player.HasAnimation(clip)) player.Play(clip, customSpeed: 1);
                // Replays _clip whenever a clip finishes, which makes it loop. If the clip is
                // missing, playback stops.
                player.AnimationFinished += _ =>
                {
                    if (player.HasAnimation(_clip)) player.Play(_clip, customSpeed: 1);
                };
                _pose = player;
            }
        }

        PlaceEye();
    }

    /// <summary>
    /// Angles use 4096 units per turn, and 2816 is the base yaw. shift moves the aim point sideways
    /// by shift/256 × 204 units, so 128 is the resting offset.
    /// </summary>
    void PlaceEye()
    {
        if (_eye is null) return;
        var yaw = (2816 + (_mode == Mode.Status ? _statusYaw : 0)) * Mathf.Tau / 4096;
        var pitch = _mode == Mode.Status ? _statusPitch * Mathf.Tau / 4096 : 0;
        // Traces: in Items mode at _frames 0, shift is 128 + Ease[10] = 256, settling to 128 by
        // frame 10. In List mode it eases to Ease[0] = 0, and after leaving List it climbs from 0
        // back to 128. In Status, an open defences page eases toward 0 and a closed one toward
        // 128.
        var shift = _mode == Mode.Status && _status is not null
            ? _status.Shown is not null ? Ease[Math.Max(0, 10 - _defencesFrames)]
                : _defencesFrames < 10 ? 128 - Ease[10 - _defencesFrames] : 128
            : _mode == Mode.List ? Ease[Math.Max(0, 10 - _modeFrames)]
                : _previous == Mode.List && _modeFrames < 10 ? 128 - Ease[10 - _modeFrames]
                : _frames >= 10 ? 128 : 128 + Ease[10 - _frames];
        // The aim point sits at height -108.5 and is offset along the yaw's perpendicular by the
        // shift.
        var centre = new Vector3(-MathF.Sin(yaw) * shift / 256 * 204, -108.5f,
            MathF.Cos(yaw) * shift / 256 * 204);
        // The eye sits 4 × 204 units from the aim point, along the yaw and lifted by pitch, and
        // looks back at the aim point.
        var target = centre + new Vector3(MathF.Cos(yaw) * MathF.Cos(pitch) * 4 * 204,
            -MathF.Sin(pitch) * 4 * 204, MathF.Sin(yaw) * MathF.Cos(pitch) * 4 * 204);
        _eye.LookAtFromPosition(Retail(target), Retail(centre), Vector3.Up);

        // Converts from the retail coordinate space into scene space through
        // EventActor.RetailSpace.
        static Vector3 Retail(Vector3 retail) => EventActor.RetailSpace * retail;
    }

    /// <summary>
    /// Counters advance on every second physics tick and only while visible, so a hidden menu
    /// resumes its animations where they stopped.
    /// </summary>
    public override void _PhysicsProcess(double delta)
    {
        if (!Visible || (++_ticks & 1) != 0) return;
        _frames++;
        _modeFrames++;
        // The camera is re-aimed only while one of the easing counters is still inside its
        // ten-step table plus one frame.
        if (_defencesFrames < 99) { _defencesFrames++; if (_defencesFrames <= 11) PlaceEye(); }
        if (_frames <= 11 || _modeFrames <= 11) PlaceEye();
        // After the first 16 frames, redraws continue only for bobbing arrows or a live stage.
        // Other changes go through the Set methods' QueueRedraw.
        if (_frames <= 16 || _browsing || _shown) QueueRedraw();
    }

    public override void _Draw()
    {
        // Virtual pixels are 320 by 256. unit is the size of one of them on screen, and Side pins
        // the origin for each screen edge.
        var unit = FieldView.Pin(Size, 1).Unit;
        DrawSetTransform(Vector2.Zero);
        DrawRect(new Rect2(Vector2.Zero, Size), Colors.Black);

        Side(1);
        // The backdrop fades in over 8 frames, with brightness going 0, 0.125 and so on up to 1.
        var brightness = Math.Min(8, _frames) / 8f;
        FieldView.Sprite(this, _backdrop, new Rect2(0, 0, 192, 240), new Vector2(64, 0), unit,
            new Color(brightness, brightness, brightness));
        if (_shown && _stage is not null)
            DrawTextureRect(_stage.GetTexture(), new Rect2(new Vector2(0, -16) * unit, new Vector2(320, 256) * unit), false);

        // The menu word drops in at y = columns - 6, going from -6 to 6 over six frames.
        var columns = Math.Min(12, _frames * 2);

        // Rows enter from 128 virtual pixels away and ease to rest by frame 10.
        float slide = Ease[Math.Max(0, 10 - Math.Min(10, _frames))];
        Side(2);
        if (MenuWordShown)
            FieldView.Sprite(this, _menuPage, MenuWord, new Vector2(276, columns - 6), unit);
        Side(0);
        // List mode shows only the chosen category's icon, in the corner.
        if (_mode == Mode.List)
        {
            FieldView.Sprite(this, _chosenIcons, new Rect2(120 + 16 * _category, 128, 16, 16), new Vector2(0, 14), unit);
        }
        else if (_mode != Mode.Slots || _strip)
        {
            // Per the Mode order, the strip is drawn in Items, ContainerList, and Slots when
            // _strip is set. ContainerTop is excluded here, and List is handled above.
            if (_mode != Mode.ContainerTop && _mode < Mode.Header)
            {
                // The strip drops from y -16 to 16 over four frames.
                var y = Math.Min(4, _frames) * 8 - 16;
                // Icons are shifted one slot right with wrap-around: icon 7 sits first at x 32,
                // and icon 0 sits at x 48.
                for (var icon = 0; icon < 8; icon++)
                    FieldView.Sprite(this, icon == _category ? _chosenIcons : _icons,
                        new Rect2(120 + 16 * icon, 128, 16, 16), new Vector2((icon + 1 & 7) * 16 + 32, y), unit);
                // While browsing, the arrows bob outward by 0, 1, 2, 1 pixels over each 12 frames.
                var nudge = _browsing ? _frames % 12 switch { < 3 => 0, < 6 => 1, < 9 => 2, _ => 1 } : 0;
                FieldView.Sprite(this, _browsing ? _arrowsLive : _arrowsIdle, new Rect2(0, 48, 16, 16), new Vector2(16 - nudge, y), unit);
                FieldView.Sprite(this, _browsing ? _arrowsLive : _arrowsIdle, new Rect2(16, 48, 16, 16), new Vector2(162 + nudge, y + 1), unit);

                // Button bands slide in from the left by the same eased amount that rows use.
                var width = -slide;
                for (var row = 0; row < 10; row++)
                {
                    // Ten one-pixel lines darken from top to bottom. Each line is one pixel
                    // shorter than the last, which gives the band a slanted right end.
                    var shade = Color.Color8(64, 56, 32).Lerp(Color.Color8(16, 16, 8), row / 9f);
                    DrawLine(new Vector2(width + 8, 38 + row + 0.5f) * unit, new Vector2(width + 96 - row, 38 + row + 0.5f) * unit, shade, unit.Y);
                }

                // Container lists add two more buttons and their bands, labelled with Buttons[1]
                // and Buttons[2].
                if (_mode == Mode.ContainerList && _container is not null && _labels is not null && _lettering is not null)
                {
                    for (var row = 0; row < 10; row++)
                    {
                        var shade = Color.Color8(64, 56, 32).Lerp(Color.Color8(16, 16, 8), row / 9f);
                        DrawLine(new Vector2(width + 8, 54 + row + 0.5f) * unit, new Vector2(width + 76 - row, 54 + row + 0.5f) * unit, shade, unit.Y);
                        DrawLine(new Vector2(width + 80, 38 + row + 0.5f) * unit, new Vector2(width + 150 - row, 38 + row + 0.5f) * unit, shade, unit.Y);
                    }
                    FieldView.Sprite(this, _button, new Rect2(0, 128, 16, 16), new Vector2(width + 80, 36), unit);
                    FieldView.Sprite(this, _button, new Rect2(48, 128, 16, 16), new Vector2(width + 8, 52), unit);
                    _lettering.Draw(this, _container.Buttons[1], new Vector2(width + 100, 38), unit);
                    // This button label is greyed while the confirm prompt is open.
                    _lettering.Draw(this, _container.Buttons[2], new Vector2(width + 28, 54), unit,
                        _container.Confirm is null ? null : new Color(0.5f, 0.5f, 0.5f));
                }
                FieldView.Sprite(this, _button, new Rect2(16, 128, 16, 16), new Vector2(width + 8, 36), unit);
                if (_labels is not null && _lettering is not null)
                {
                    // In a container list STATUS is usable only with no confirm, a non-empty list
                    // and a category below 6. Elsewhere it is greyed only for category 7.
                    var usable = _mode == Mode.ContainerList
                        ? (_container is null || _container.Confirm is null) && _rows.Count > 0 && _category < 6
                        : _category != 7;
                    _lettering.Draw(this, "STATUS", new Vector2(width + 28, 38), unit,
                        usable ? Colors.White : new Color(0.5f, 0.5f, 0.5f));
                }
            }
        }

        Side(2);
        if (_mode == Mode.Slots)
        {
            // Slot rows draw a chosen band but no scrolling.
            DrawHeader(_header, 18);
            for (var row = 0; row < _rows.Count; row++)
            {
                var y = 34 + 16 * row;
                DrawRow(_rows[row], 169 + slide, y, 151f, row == _chosen);
                if (row < _slotLabels.Length && _labels is not null && _lettering is not null)
                {
                    // Each slot label ends at x 159 + slide, just left of its row.
                    var w = _lettering.Width(_slotLabels[row]);
                    _lettering.Draw(this, _slotLabels[row], new Vector2(159 + slide - w, y + 1), unit);
                }
            }
            if (_chosen >= 0 && _chosen < _rows.Count)
                FieldView.Sprite(this, _cursor, MenuList.Pointer, new Vector2(155, 34 + 16 * _chosen - 10), unit);
        }
        else if (_mode == Mode.List)
        {
            // The header band is pinned to one side, while the rows are pinned to the other.
            Side(0);
            DrawBand(16, 18, 164, MenuList.HeaderLight, MenuList.HeaderDark);
            DrawText(_header, 20, 18);
            Side(2);
            // Row 0 is drawn on the header line, in a wider band than the scrolled rows.
            if (_rows.Count > 0) DrawRow(_rows[0], 155, 18, 165f, _chosen == 0);
            // Scrolled rows start at row 1 even when _first is 0, so row 0 never shows twice.
            for (var index = Math.Max(1, _first); index < _rows.Count && index < _first + 7; index++)
                DrawRow(_rows[index], 169, 34 + 16 * (index - Math.Max(1, _first)), 151f, index == _chosen);
            if (_chosen == 0)
                FieldView.Sprite(this, _cursor, MenuList.Pointer, new Vector2(141, 8), unit);
            else if (_chosen >= Math.Max(1, _first) && _chosen < _rows.Count)
                FieldView.Sprite(this, _cursor, MenuList.Pointer, new Vector2(155, 34 + 16 * (_chosen - Math.Max(1, _first)) - 10), unit);
            // The stats panel is drawn only when SetList received stats.
            if (_stats is { } gather)
            { Side(0); DrawStats(gather, unit, (text, x, y, right) => DrawText(text, x, y, right), DrawBand); }
        }
        else if (_mode == Mode.Header)
        {
            // An empty header draws no band, leaving just the answers.
            if (_header.Length > 0)
            {
                DrawBand(180, 18, 140, MenuList.HeaderLight, MenuList.HeaderDark);
                DrawText(_header, 186, 18);
            }
            for (var row = 0; row < _rows.Count; row++)
                DrawRow(_rows[row], 194, 148 + 16 * row, 126f, row == _chosen);
            if (_chosen >= 0 && _chosen < _rows.Count)
                FieldView.Sprite(this, _cursor, MenuList.Pointer, new Vector2(180, 148 + 16 * _chosen - 10), unit);
            // The caution is drawn here, and the return below skips the shared description window.
            if (_headerCaution.Length > 0)
            {
                Side(0);
                FieldView.Sprite(this, _labels, CautionWord, new Vector2(8, 181), unit);
                foreach (var (line, index) in _headerCaution.Split('\n').Select((text, index) => (text, index)))
                    if (index < 3) DrawText(line, 16, 192 + 13 * index);
            }
            DrawSetTransform(Vector2.Zero);
            return;
        }
        else if (_mode == Mode.Naming && _naming is { } name)
        {
            // Commands are drawn as a column, and the chosen one gets a highlighted band.
            Side(1);
            for (var command = 0; command < name.Commands.Length; command++)
            {
                if (name.Command == command)
                    DrawBand(24, 36 + command * 16, 72, MenuList.ChosenLight, MenuList.ChosenDark);
                DrawText(name.Commands[command], 40, 36 + command * 16);
            }
            DrawBand(156, 48, 164, MenuList.HeaderLight, MenuList.HeaderDark);
            // At most 20 characters are drawn, at 6 virtual pixels each. The caret outline below
            // uses the same step.
            for (var letter = 0; letter < name.Value.Length && letter < 20; letter++)
                DrawText(name.Value[letter].ToString(), 162 + letter * 6, 48);
            DrawRect(new Rect2(new Vector2(161 + name.Caret * 6, 48) * unit, new Vector2(8, 12) * unit),
                new Color(0.5f, 0.8f, 1f, 0.5f), false);
            // The grid cell is highlighted only while neither a command nor an answer holds the
            // cursor.
            if (name.Command < 0 && name.Answer < 0)
                DrawRect(new Rect2(new Vector2(128 + name.Column * 12, 76 + name.Row * 16) * unit, new Vector2(10, 18) * unit),
                    new Color(0.1f, 0.4f, 0.7f, 0.6f));
            for (var row = 0; row < name.Grid.Length; row++)
                for (var column = 0; column < name.Grid[row].Length; column++)
                    DrawText(name.Grid[row][column].ToString(), 130 + column * 12, 78 + row * 16);
            if (name.Answer < 0)
                FieldView.Sprite(this, _cursor, MenuList.Pointer, name.Command >= 0
                        ? new Vector2(24, 26 + name.Command * 16)
                        : new Vector2(112 + name.Column * 12, 66 + name.Row * 16), unit);
            else
            {
                // The question box blacks out its area, and the bottom strip is cleared before the
                // shared window draws Help's question on top.
                DrawRect(new Rect2(new Vector2(190, 120) * unit, new Vector2(130, 56) * unit), Colors.Black);
                for (var row = 0; row < name.Answers.Length; row++)
                {
                    DrawBand(194, 128 + row * 16, 126, row == name.Answer
                        ? MenuList.ChosenLight : MenuList.HeaderLight, row == name.Answer
                        ? MenuList.ChosenDark : MenuList.HeaderDark);
                    DrawText(name.Answers[row], 200, 128 + row * 16);
                }
                FieldView.Sprite(this, _cursor, MenuList.Pointer, new Vector2(180, 118 + name.Answer * 16), unit);
                DrawRect(new Rect2(new Vector2(0, 176) * unit, new Vector2(320, 48) * unit), Colors.Black);
            }
        }
        else if (_mode == Mode.Setup)
        {
            // Setup draws the stats panel first, so the header bands and rows paint over it.
            if (_stats is { } action)
            {
                Side(0);
                DrawStats(action, unit, (text, x, y, right) => DrawText(text, x, y, right), DrawBand);
            }
            for (var header = 0; header < _headers.Count; header++)
            {
                // In the assembly layout, headers and rows start further left and run wider.
                DrawBand((_assembly ? 155 : 180) + slide, 18 + 16 * header, _assembly ? 165 : 140,
                    MenuList.HeaderLight, MenuList.HeaderDark);
                DrawText(_headers[header], (_assembly ? 161 : 186) + slide, 18 + 16 * header);
            }
            // By default rows begin one 16-pixel line below the last header.
            var top = _setupRowTop >= 0 ? _setupRowTop : 18 + 16 * _headers.Count;
            var left = _assembly ? 162f : _iconRows ? 169f : 194f;
            // Only the eight rows from _first are drawn. The cursor is drawn only when the chosen
            // row is at or below _first.
            for (var row = _first; row < _rows.Count && row < _first + 8; row++)
                DrawRow(_rows[row], left + slide, top + 16 * (row - _first), _assembly ? 158f : _iconRows ? 151f : 126f, row == _chosen);
            if (_chosen >= _first && _chosen < _rows.Count)
                FieldView.Sprite(this, _cursor, MenuList.Pointer, new Vector2(left - 14, top + 16 * (_chosen - _first) - 10), unit);
        }
        else if (_mode == Mode.Data)
        {
            DrawHeader(_header, 18);
            for (var row = 0; row < _rows.Count; row++)
                DrawRow(_rows[row], 194 + slide, 34 + 16 * row, 126f, row == _chosen);
            if (_chosen >= 0 && _chosen < _rows.Count)
                FieldView.Sprite(this, _cursor, MenuList.Pointer, new Vector2(180, 34 + 16 * _chosen - 10), unit);
            if (_labels is not null && _lettering is not null)
            {
                _lettering.Draw(this, _playLabel, new Vector2(224, 188), unit);
                _lettering.Draw(this, _playTime, new Vector2(224, 200), unit);
            }
        }
        else if (_mode == Mode.Status && _status is { } status)
        {
            // Sprites are drawn through a callback that binds this node and unit to
            // FieldView.Sprite.
            DrawStatus(status, unit, (texture, source, at, tint) => FieldView.Sprite(this, texture, source, at, unit, tint));
        }
        else if (_mode == Mode.ContainerTop && _container is { } box)
        {
            DrawHeader(_header, 18);
            // The last row gets plain text and no band, so it never looks chosen.
            for (var row = 0; row < _rows.Count; row++)
                if (row < _rows.Count - 1) DrawRow(_rows[row], 194 + slide, 34 + 16 * row, 126f, row == _chosen);
                else DrawText(_rows[row].Name, 200 + slide, 34 + 16 * row);
            if (_chosen >= 0 && _chosen < _rows.Count)
                FieldView.Sprite(this, _cursor, MenuList.Pointer, new Vector2(180, 34 + 16 * _chosen - 10), unit);
            Side(1);
            DrawCounts(box, unit, true);
        }
        else if (_mode == Mode.ContainerList && _container is { } container)
        {
            DrawHeader(_header, 18);
            DrawHeader(_title, 34, _count);
            // The chosen row highlights only in plain browsing. When the action sub-menu is open,
            // the name takes the held tint instead.
            for (var row = _first; row < _rows.Count && row < _first + 8; row++)
                DrawRow(_rows[row], 169 + slide, 50 + 16 * (row - _first), 151f,
                    row == _chosen && container.Confirm is null && _actions is null, row == _chosen && _actions is not null);
            if (container.Confirm is null && _actions is null && _chosen >= _first && _chosen < _rows.Count)
                FieldView.Sprite(this, _cursor, MenuList.Pointer, new Vector2(155, 50 + 16 * (_chosen - _first) - 10), unit);
            Side(0);
            // The box counts are hidden while a sub-menu or the confirm prompt covers their area.
            if (container.Confirm is null && _actions is null)
                DrawCounts(container, unit, false);
            if (_actions is { } commands && container.Confirm is null)
            {
                for (var command = 0; command < commands.Count; command++)
                    DrawRow(commands[command], 0, 162 - 16 * (commands.Count - 1 - command), 125f, command == _action);
                FieldView.Sprite(this, _cursor, MenuList.Pointer, new Vector2(-2, 162 - 16 * (commands.Count - 1 - _action) - 10), unit);
            }
            // Confirm draws its own caution and returns early, so the row help never draws over
            // it.
            if (container.Confirm is { } confirm)
            {
                DrawRow(new Row(confirm.View, -1, -1, ""), 0, 146, 125f, confirm.Cursor == 0);
                DrawRow(new Row(confirm.Exchange, -1, -1, ""), 0, 162, 125f, confirm.Cursor == 1);
                FieldView.Sprite(this, _cursor, MenuList.Pointer, new Vector2(-2, 146 + 16 * confirm.Cursor - 10), unit);
                FieldView.Sprite(this, _labels, CautionWord, new Vector2(8, 181), unit);
                foreach (var (line, index) in confirm.Caution.Split('\n').Select((text, index) => (text, index)))
                    if (index < 3) DrawText(line, 16, 192 + 13 * index);
                DrawSetTransform(Vector2.Zero);
                return;
            }
            // An empty list with an empty-text shows that text as information and skips the row
            // help.
            if (_rows.Count == 0 && container.Empty.Length > 0)
            {
                FieldView.Sprite(this, _labels, MenuList.InformationWord, new Vector2(8, 181), unit);
                foreach (var (line, index) in container.Empty.Split('\n').Select((text, index) => (text, index)))
                    if (index < 3) DrawText(line, 16, 192 + 13 * index);
                DrawSetTransform(Vector2.Zero);
                return;
            }
        }
        else
        {
            DrawHeader(_header, 18);
            DrawHeader(_title, 34, _count);
            // Category 7 uses the narrow layout, whose rows start 25 pixels further right.
            var narrow = _category == 7;
            var left = narrow ? 194f : 169f;
            var width = narrow ? 126f : 151f;
            for (var row = _first; row < _rows.Count && row < _first + 8; row++)
                DrawRow(_rows[row], left + slide, 50 + 16 * (row - _first), width,
                    row == _chosen && _actions is null, row == _chosen && _actions is not null);
            if (_actions is null && _chosen >= _first && _chosen < _rows.Count)
                FieldView.Sprite(this, _cursor, MenuList.Pointer, new Vector2(narrow ? 180 : 155, 50 + 16 * (_chosen - _first) - 10), unit);
            if (_actions is { } commands)
            {
                Side(0);
                for (var command = 0; command < commands.Count; command++)
                    DrawRow(commands[command], 0, 162 - 16 * (commands.Count - 1 - command), 125f, command == _action);
                FieldView.Sprite(this, _cursor, MenuList.Pointer, new Vector2(-2, 162 - 16 * (commands.Count - 1 - _action) - 10), unit);
            }
        }

        Side(0);
        // The shared description window shows up to four lines, where the mode-specific messages
        // above stop at three.
        var (text, caution) = Help;
        if (text.Length > 0)
        {
            FieldView.Sprite(this, _labels, caution ? CautionWord : MenuList.InformationWord, new Vector2(8, 181), unit);
            foreach (var (line, index) in text.Split('\n').Select((line, index) => (line, index)))
                if (index < 4) DrawText(line, 16, 192 + 13 * index);
        }
        DrawSetTransform(Vector2.Zero);

        void DrawBand(float x, float y, float width, Color from, Color to)
            => FieldView.Band(this, new Vector2(x, y), new Vector2(x + width, y + 12), from, to, unit);

        // Text is drawn scaled by unit around _pin, with the baseline 12 pixels under y.
        // Afterwards the transform is reset to the pin at scale 1. Without a font nothing is
        // drawn. right = true subtracts the text width to align its end at x.
        void DrawText(string text, float x, float y, bool right = false, Color? tint = null, Font? font = null)
        {
            font ??= _system;
            if (font is null) return;
            DrawSetTransform(_pin, 0, unit);
            var offset = right ? font.GetStringSize(text, fontSize: 12).X : 0;
            DrawString(font, new Vector2(x - offset, y + 12), text, HorizontalAlignment.Left, -1, 12, tint ?? Colors.White);
            DrawSetTransform(_pin, 0, Vector2.One);
        }

        // A value of "12/40" splits into count "12/" and limit "40". The limit is right-aligned 6
        // pixels left of x, and the count is right-aligned a further 6 pixels left of the limit.
        // Text without a slash is drawn whole as the count.
        void DrawHeaderNumber(string text, float x, float y)
        {
            if (_labels is null || _lettering is null) return;
            var split = text.IndexOf('/');
            var count = split < 0 ? text : text[..(split + 1)];
            var limit = split < 0 ? "" : text[(split + 1)..].Trim();
            var right = x - 6;
            if (limit.Length > 0)
            {
                _lettering.Draw(this, limit, new Vector2(right - _lettering.Width(limit), y + 1), unit);
                right -= _lettering.Width(limit) + 6;
            }
            _lettering.Draw(this, count, new Vector2(right - _lettering.Width(count), y + 1), unit);
        }

        // Header bands slide with the rows. An optional count is right-aligned inside the band.
        void DrawHeader(string text, float y, string count = "")
        {
            DrawBand(180 + slide, y, 140, MenuList.HeaderLight, MenuList.HeaderDark);
            DrawText(text, 186 + slide, y);
            if (count.Length > 0) DrawHeaderNumber(count, 316 + slide, y);
        }

        // Unchosen bands run dark to light, and chosen bands use the chosen pair.
        void DrawRow(Row row, float x, float y, float width, bool chosen, bool held = false)
        {
            DrawBand(x, y, width, chosen ? MenuList.ChosenLight : MenuList.BarDark,
                chosen ? MenuList.ChosenDark : MenuList.BarLight);
            // Icons are cells of 16 in a 16-wide grid from y 98. For example, icon 18 reads (32,
            // 114).
            if (row.Icon >= 0 && _labels is not null)
                FieldView.Sprite(this, _labels,
                    new Rect2(row.Icon % 16 * 16, 98 + row.Icon / 16 * 16, 16, 16), new Vector2(x + 3, y - 5),
                    unit, new Color(0.42f, 1.25f, 1.2f));
            if (row.Icon >= 0 && row.Material is >= 1 and <= 7 && _labels is not null)
                FieldView.Sprite(this, _labels, ItemMenu.MaterialLetters[row.Material - 1],
                    new Vector2(x + 13, y - 3), unit, ItemMenu.MaterialTint);
            // Badges are drawn 21 pixels left of the band.
            if (row.Badge == 1)
                FieldView.Sprite(this, _chosenIcons, new Rect2(80, 129, 16, 13), new Vector2(x - 21, y - 4), unit);
            else if (row.Badge == 2)
                FieldView.Sprite(this, _chosenIcons, new Rect2(96, 128, 16, 16), new Vector2(x - 21, y - 5), unit);
            DrawText(row.Name, x + (row.Icon >= 0 ? 22 : 6), y,
                tint: held ? ItemMenu.ChosenName : row.Greyed ? MenuList.Greyed : null);
            // Each digit is a 6-pixel cell drawn 5 pixels apart, ending at x 304. For example,
            // count 25 puts "2" at 299 and "5" at 304. Negative counts never reach here, so no '-'
            // is indexed.
            if (row.Count >= 0 && _digits is not null)
            {
                var digits = row.Count.ToString();
                for (var index = 0; index < digits.Length; index++)
                    FieldView.Sprite(this, _digits, new Rect2((digits[index] - '0') * 6, 0, 6, 10),
                        new Vector2(309 - 5 * (digits.Length - index), y + 1), unit);
            }
        }
    }

    /// <summary>
    /// DP is shown in hundreds rounded up, so 250 of 1000 reads 3 of 10.
    /// </summary>
    void DrawStats(Stats stats, Vector2 unit, Action<string, float, float, bool>? text, Action<float, float, float, Color, Color>? bar)
    {
        if (_labels is null || _lettering is null) return;
        if (_digits is not null)
        {
            DrawWord(stats.DpWord, 10, 31);
            BattleHud.Reading(this, _digits, new Vector2I(10, 40), (stats.Dp + 99) / 100, (stats.MaxDp + 99) / 100, BattleHud.HpColour, unit);
            if (stats.MaxPp > 0 || stats.Pp > 0)
            {
                DrawWord(stats.PpWord, 80, 31);
                BattleHud.Reading(this, _digits, new Vector2I(80, 40), stats.Pp, stats.MaxPp, BattleHud.MpColour, unit);
            }
        }
        DrawPage(stats.Page, stats.Pages, null, stats.Labels, stats.Values, unit, bar);
        OrgEqp(stats.OrgEqp, stats.Rows, stats.Ranged, unit);

        void DrawWord(string word, float x, float y, bool right = false, Color? tint = null)
            => _lettering.Draw(this, word, new Vector2(right ? x - _lettering.Width(word) : x, y), unit, tint);
    }

    /// <summary>
    /// Page names are separated by "/". The current page is Lit, and pages marked false in enabled
    /// are greyed. Each label row gets a band, a slanted value box and a bar around the zero line
    /// at x 116.
    /// </summary>
    void DrawPage(int page, string[] pages, bool[]? enabled, string[] labels, int[] values, Vector2 unit,
        Action<float, float, float, Color, Color>? bar)
    {
        if (_labels is null || _lettering is null) return;
        bar?.Invoke(24, 49, 135, MenuList.ChosenLight, MenuList.ChosenDark);
        if (_button is not null)
            DrawTextureRectRegion(_button, new Rect2(new Vector2(16, 46) * unit, new Vector2(16, 16) * unit),
                new Rect2(16, 128, 16, 16));
        if (_system is not null)
        {
            var advance = 34f;
            for (var index = 0; index < pages.Length; index++)
            {
                void Word(string word, float at, Color colour)
                {
                    DrawSetTransform(_pin, 0, unit);
                    DrawString(_system, new Vector2(at, 58), word, HorizontalAlignment.Left, -1, 12, colour);
                    DrawSetTransform(_pin, 0, Vector2.One);
                }
                // advance starts at 34 and moves right by each drawn string's measured width.
                if (index > 0) { Word("/", advance, Colors.White); advance += _system.GetStringSize("/", fontSize: 12).X; }
                Word(pages[index], advance, index == page ? Lit : enabled is not null && index < enabled.Length && !enabled[index] ? MenuList.Greyed : Colors.White);
                advance += _system.GetStringSize(pages[index], fontSize: 12).X;
            }
        }
        for (var index = 0; index < labels.Length && index < values.Length; index++)
        {
            var y = 64 + 16 * index;
            bar?.Invoke(0, y, 84, MenuList.BarDark, MenuList.BarLight);
            DrawPolygon(new[] { new Vector2(90, y) * unit, new Vector2(144, y) * unit, new Vector2(140, y + 12) * unit, new Vector2(86, y + 12) * unit },
                new[] { MenuList.BarLight, MenuList.BarDark, MenuList.BarDark, MenuList.BarLight });
            DrawText(labels[index], 64, y + 1, right: true);
            DrawText(values[index].ToString(), 88, y + 1, right: true);
            // A value of 100 maps to the full 24 pixels. For example, 50 gives a bar from 116 to
            // 128 coloured halfway between the ends, and -150 clamps to -24.
            var delta = Math.Clamp(values[index] * 24 / 100, -24, 24);
            if (delta != 0)
            {
                var from = delta > 0 ? PlusFrom : MinusFrom;
                var to = delta > 0 ? PlusTo : MinusTo;
                var colour = from.Lerp(to, Math.Abs(delta) / 24f);
                var (low, high) = (116f, 116 + delta);
                // The gradient runs from the zero line outward in both directions.
                DrawPolygon(new[] { new Vector2(Math.Min(low, high), y + 2) * unit, new Vector2(Math.Max(low, high), y + 2) * unit, new Vector2(Math.Max(low, high), y + 6) * unit, new Vector2(Math.Min(low, high), y + 6) * unit },
                    delta > 0 ? new[] { from, colour, colour, from } : new[] { colour, from, from, colour });
            }
            // The zero line is drawn for every row, including rows whose value is 0 and so have no
            // bar.
            DrawLine(new Vector2(116.5f, y - 2) * unit, new Vector2(116.5f, y + 8) * unit, Color.Color8(128, 144, 192), unit.X);
        }

        void DrawText(string text, float x, float y, bool right = false)
            => _lettering.Draw(this, text, new Vector2(right ? x - _lettering.Width(text) : x, y), unit);
    }
    /// <summary>
    /// The ranged layout starts 20 pixels higher. When known is false, the numbers read "??" and
    /// take no tint.
    /// </summary>
    void OrgEqp(string word, (string Label, int From, int To, int Shown)[] rows, bool ranged, Vector2 unit, bool known = true)
    {
        if (_labels is null || _lettering is null) return;
        Side(2);
        // Left at 2, the side that this method pins.
        var top = ranged ? 126f : 146f;
        DrawText(word, 252, top);
        for (var row = 0; row < rows.Length; row++)
        {
            var (label, from, to, shown) = rows[row];
            var y = ranged ? 136 + 10 * row : 156 + 10 * row;
            DrawText(label, 248, y, right: true);
            DrawText(known ? from.ToString() : "??", 276, y, right: true);
            // The second value is coloured by comparison with Shown, and equal values take no
            // tint.
            DrawText(known ? to.ToString() : "??", 308, y, right: true, tint: known
                ? to > shown ? Higher : to < shown ? Lower : null : null);
        }

        void DrawText(string text, float x, float y, bool right = false, Color? tint = null)
            => _lettering.Draw(this, text, new Vector2(right ? x - _lettering.Width(text) : x, y), unit, tint);
    }

    /// <summary>
    /// All three readings and the condition labels need the labels and digits sheets, so if either
    /// is missing nothing is drawn.
    /// </summary>
    void DrawStatus(Status status, Vector2 unit, Action<Texture2D?, Rect2, Vector2, Color?> sprite)
    {
        if (_labels is null || _digits is null || _lettering is null) return;
        Side(0);
        // Risk is always shown against a maximum of 100.
        BattleHud.Block(this, _labels, _digits, 2, status.Risk, 100, unit, status.Known);
        BattleHud.Block(this, _labels, _digits, 1, status.Mp, status.MaxMp, unit, status.Known);
        BattleHud.Block(this, _labels, _digits, 0, status.Hp, status.MaxHp, unit, status.Known);
        for (var slot = 0; slot < status.Icons.Count; slot++)
        {
            var icon = status.Icons[slot];
            if (icon < 0 || icon >= status.IconCells.Length) continue;
            // Icons are laid out eight per row from y 144. For example, slot 9 is at (16, 160).
            var place = new Vector2((slot & 7) * 16, 144 + (slot >> 3) * 16);
            var cell = status.IconCells[icon];
            // The cell holds the x in its low byte and the y above it. The bit at the icon's index
            // in SecondPalette picks which arrow sheet it comes from.
            sprite((SecondPalette >> icon & 1) != 0 ? _arrowsIdle : _arrowsLive, new Rect2(cell & 0xff, cell >> 8, 16, 16), place, null);
            // Icons 16 and above also get an 8-pixel element marker chosen by their low two bits.
            if (icon >= 16)
                sprite(_elements, new Rect2((icon & 3) * 8 + 104, 48, 8, 8), place + new Vector2(8, 0), null);
        }

        var shown = status.Shown;
        // With no defences page, the STATUS button is drawn, greyed while the chosen row is not a
        // limb.
        if (shown is null)
        {
            for (var row = 0; row < 10; row++)
            {
                var shade = Color.Color8(64, 56, 32).Lerp(Color.Color8(16, 16, 8), row / 9f);
                DrawLine(new Vector2(8, 38 + row + 0.5f) * unit, new Vector2(96 - row, 38 + row + 0.5f) * unit, shade, unit.Y);
            }
            sprite(_button, new Rect2(16, 128, 16, 16), new Vector2(8, 36), null);
            _lettering.Draw(this, "STATUS", new Vector2(28, 38), unit,
                status.Chosen < status.Limbs.Count ? null : new Color(0.5f, 0.5f, 0.5f));
        }
        else
            DrawPage(shown.Page, shown.Pages, shown.Enabled, shown.Labels, shown.Values, unit,
                (x, y, width, from, to) => FieldView.Band(this, new Vector2(x, y), new Vector2(x + width, y + 12), from, to, unit));
        // A non-empty Name gets a header band at the top right.
        if (status.Name.Length > 0)
        {
            Side(2);
            FieldView.Band(this, new Vector2(180, 18), new Vector2(320, 30), MenuList.HeaderLight, MenuList.HeaderDark, unit);
            if (_system is not null)
            {
                DrawSetTransform(_pin, 0, unit);
                DrawString(_system, new Vector2(186, 30), status.Name, fontSize: 12);
                DrawSetTransform(_pin, 0, Vector2.One);
            }
        }

        Side(1);
        // This finds the first skeleton on the stage copy. With no stage or no body, it is null
        // and no leader lines are drawn.
        var actor = _stage?.FindChildren("*", nameof(Skeleton3D), recursive: true, owned: false).OfType<Skeleton3D>().FirstOrDefault();
        for (var row = 0; row < status.Limbs.Count; row++)
        {
            var limb = status.Limbs[row];
            var y = 34 + 16 * row;
            var bone = actor is null || limb.Bone < 0 ? -1 : actor.FindBone($"b{limb.Bone}");
            if (_eye is not null && actor is not null && bone >= 0)
            {
                // This is the bone's world position, projected below through the stage camera.
                var world = actor.GlobalTransform * actor.GetBoneGlobalPose(bone).Origin;
                if (shown is null && !_eye.IsPositionBehind(world))
                {
                    var onScreen = _eye.UnprojectPosition(world);
                    // Converts stage pixels (640×576) to virtual pixels (320×256), with the same
                    // 16-pixel lift used when the stage is blitted.
                    var window = new Vector2(onScreen.X * 320f / 640, onScreen.Y * 256f / 576 - 16);
                    var elbow = y + 8f;
                    // The line runs diagonally at 45 degrees to the row's height, then straight
                    // across to the limb name at x 216.
                    var knee = new Vector2(window.X + Math.Abs(elbow - window.Y), elbow);
                    var pointer = row == status.Chosen ? new Color(Leader.R * 2, Leader.G * 2, Leader.B * 2) : new Color(Leader, 0.5f);
                    DrawPolyline(new[] { window * unit, knee * unit, new Vector2(216, elbow) * unit }, pointer, unit.Y);
                }
            }

            // A leading '#' is dropped from the displayed name.
            var name = limb.Name.TrimStart('#');
            _lettering.Draw(this, name, new Vector2(216 - _lettering.Width(name), y), unit,
                shown is not null && row != status.Chosen ? new(0.5f, 0.5f, 0.5f) : null);
            // Out-of-range conditions use white. While the defences page is open, unchosen limbs
            // are dimmed to half.
            var icon = limb.Condition < status.ConditionColours.Length ? status.ConditionColours[limb.Condition] : Colors.White;
            if (shown is not null && row != status.Chosen)
                icon = new Color(icon.R / 2, icon.G / 2, icon.B / 2);
            // A 7-pixel square with a brighter 5-pixel centre, each channel doubled and capped at
            // 1.
            DrawRect(new Rect2(new Vector2(216, y + 2) * unit, new Vector2(7, 7) * unit), icon);
            DrawRect(new Rect2(new Vector2(217, y + 3) * unit, new Vector2(5, 5) * unit),
                new Color(Math.Min(1, icon.R * 2), Math.Min(1, icon.G * 2), Math.Min(1, icon.B * 2)));
            if (limb.Condition < status.Conditions.Length)
                _lettering.Draw(this, status.Conditions[limb.Condition], new Vector2(224, y), unit, shown is not null && row != status.Chosen ? new(0.5f, 0.5f, 0.5f) : null);
        }

        // Shown is set equal to To, so OrgEqp applies no Higher or Lower tint here.
        var ranges = new (string Label, int From, int To, int Shown)[status.Stats.Length];
        for (var index = 0; index < ranges.Length; index++)
            ranges[index] = (status.Stats[index].Label, status.Stats[index].From, status.Stats[index].To, status.Stats[index].To);
        OrgEqp(status.OrgEqp, ranges, false, unit, status.Known);

        // Chosen 0 to 5 points at limbs, 6 to 8 at stat rows, and 9 to 11 at fixed places. 13
        // points at the status icon slot. Any other value, negative included, draws no cursor.
        // With the defences page open, the cursor follows its Row instead.
        Vector2? at = shown is not null ? new Vector2(0, 50 + 16 * shown.Row)
            : status.Chosen < 0 ? null
            : status.Chosen < 6 ? new Vector2(160, 20 + 16 * status.Chosen)
            : status.Chosen < 9 ? new Vector2(152, 146 + 10 * (status.Chosen - 6))
                : status.Chosen switch { 9 => new Vector2(-4, 4), 10 => new Vector2(66, 4),
                    11 => new Vector2(-4, 12), 13 => new Vector2((status.Icon & 7) * 16, 144 + (status.Icon >> 3) * 16 - 8), _ => null };
        if (at is { } cursor)
        {
            // The cursor is pinned to the same side as whatever it points at.
            Side(shown is not null ? 0 : status.Chosen < 6 ? 1 : status.Chosen < 9 ? 2 : 0);
            sprite(shown is not null || status.Chosen < status.Limbs.Count ? _arrowsLive : _greyCursor, new Rect2(32, 48, 16, 16), cursor, null);
        }
    }

    /// <summary>
    /// Pins the origin to the edge that FieldView.Pin returns for this side. Every later draw and
    /// text call is relative to it.
    /// </summary>
    void Side(int side)
    {
        _pin = FieldView.Pin(Size, side).Edge;
        DrawSetTransform(_pin);
    }

    /// <summary>
    /// With both, bag and box counts are drawn side by side around the category names. Otherwise
    /// only the box column is drawn. At most seven categories are shown, and the count and limit
    /// arrays are indexed alongside.
    /// </summary>
    void DrawCounts(Container c, Vector2 unit, bool both)
    {
        if (_labels is null || _lettering is null) return;
        var blue = Color.Color8(80, 112, 255);
        if (both)
        {
            DrawWord(c.BagWord, 57, 85);
            DrawWord(c.BoxWord, 186, 85);
            for (var index = 0; index < c.Categories.Length && index < 7; index++)
            {
                var y = 98 + 12 * index;
                DrawCount(c.BagCounts[index], c.BagLimits[index], 77, 110, y);
                DrawWord(c.Categories[index], 159 - _lettering.Width(c.Categories[index]) / 2f, y);
                DrawCount(c.BoxCounts[index], c.BoxLimits[index], 207, 247, y);
            }
        }
        else
        {
            DrawWord(c.BoxWord, 15, 73);
            for (var index = 0; index < c.Categories.Length && index < 7; index++)
            {
                var y = 85 + 12 * index;
                DrawWord(c.Categories[index], 22, y);
                DrawCount(c.BoxCounts[index], c.BoxLimits[index], 96, 125, y);
            }
        }

        void DrawWord(string word, float x, float y, Color? tint = null)
            => _lettering.Draw(this, word, new Vector2(x, y), unit, tint);
        // The count is right-aligned before the slash. The limit is right-aligned at limitRight,
        // but pushed right when needed so it never overlaps the slash.
        void DrawCount(int count, int limit, float countRight, float limitRight, float y)
        {
            var number = count.ToString();
            var limitText = limit.ToString();
            DrawWord(number, countRight - _lettering.Width(number), y, tint: blue);
            DrawWord(c.Slash, countRight, y);
            DrawWord(limitText, Math.Max(limitRight - _lettering.Width(limitText), countRight + _lettering.Width(c.Slash)), y);
        }
    }
}
