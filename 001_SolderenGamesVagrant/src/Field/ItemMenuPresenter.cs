/*
 * Builds a 320×240 overlay for an item, storage, setup, status and naming menu, and the camera
 * pose for the model behind it. Each Set… method picks one of ten modes and stores what that mode
 * shows. The caller runs Step once per tick and then Compose to redraw the whole layer. Step
 * advances the shared counters _frames and _modeFrames, and they drive the fades, slide-ins and
 * camera easing. _first is the first visible row of a scrolling list and lasts across Set calls.
 * Enter resets the counters so the opening animation plays again.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using CalnoDex.Display;
using CalnoDex.Imaging;
using Solderen.Games.Vagrant.Battle;
using static Solderen.Games.Vagrant.Installation.DialogueConversion;
using static System.MathF;

namespace Solderen.Games.Vagrant.Field;

/// <summary>Inventory/shop composition: tabs, item rows, storage counts, setup, status and naming panes,
/// and the camera that eases around the model behind them.</summary>
public sealed class ItemMenuPresenter {
    /// <summary>
    /// Compose branches on the current mode. _previous keeps the mode before the last change, and
    /// only ComputeCameraPose reads it, to ease the camera back out of List.
    /// </summary>
    private enum Mode { Items, Slots, List, ContainerTop, ContainerList, Header, Data, Setup, Status, Naming }

    public const int Options = 7;
    /// <summary>
    /// Bit n of this mask picks the "arrows_idle" sheet instead of "arrows_live" for a status icon
    /// whose media index is n (see ComposeStatus).
    /// </summary>
    private const uint SecondPalette = 252678250u;
    /// <summary>
    /// Easing offsets, read as Ease[10 - frames] so they fall from 128 at frame 0 to 0 at frame 10.
    /// At frame 3, for example, the index is 7 and the offset is 56. Only indices 0..10 are reached
    /// because callers clamp the frame count.
    /// </summary>
    private static readonly int[] Ease = { 0, 1, 2, 4, 8, 16, 32, 56, 80, 104, 128, 152, 176, 200, 224, 248 };
    /// <summary>
    /// Source rectangles on the "labels" sheet for material letters 1..7, read at index Material -
    /// 1. Window draws them only on rows that have an icon.
    /// </summary>
    private static readonly (float X, float Y, float Width, float Height)[] MaterialLetters = {
        (216, 200, 7, 7), (216, 208, 6, 7), (216, 216, 6, 7),
        (224, 200, 5, 7), (224, 208, 6, 7), (224, 216, 6, 7), (232, 200, 6, 7), };
    /// <summary>
    /// Vector4 tints multiply the sprite colour, so channels above 1 brighten it and channels below
    /// 1 darken it.
    /// </summary>
    private static readonly Vector4 MaterialTint = new(1.9f, 1.1f, 0.35f, 1), IconTint = new(0.42f, 1.25f, 1.2f, 1);
    /// <summary>
    /// HalfTint dims words that are unavailable. HigherTint and LowerTint colour a value in
    /// ComposeOrgEqp that is above or below its base.
    /// </summary>
    private static readonly Vector4 HalfTint = new(0.5f, 0.5f, 0.5f, 1), BlueTint = new(80 / 255f, 112 / 255f, 1, 1),
        HigherTint = new(96 / 255f, 160 / 255f, 1, 1), LowerTint = new(1, 144 / 255f, 48 / 255f, 1);
    private static readonly Rgba32 Black = new(0, 0, 0, 255), White = new(255, 255, 255, 255),
        ChosenName = new(214, 219, 115, 255), PlusFrom = new(24, 115, 129, 255),
        PlusTo = new(48, 224, 208, 255), MinusFrom = new(110, 63, 105, 255),
        MinusTo = new(220, 120, 159, 255), Lit = new(240, 200, 40, 255), GaugeCenter = new(128, 144, 192, 255),
        OliveStart = new(64, 56, 32, 255), OliveEnd = new(16, 16, 8, 255),
        LeaderBright = new(48, 224, 208, 255), LeaderDim = new(24, 112, 104, 128);
    private string _header = "", _title = "", _count = "";
    private IReadOnlyList<ItemMenuRow> _rows = Array.Empty<ItemMenuRow>();
    /// <summary>
    /// Category 7 puts the rows in the narrower right-hand column with the cursor at x 180, and
    /// dims the STATUS word outside ContainerList.
    /// </summary>
    private int _category = 7;
    /// <summary>
    /// Drives the animated tab arrows and keeps the stage visible in Step. Set turns it on only
    /// when no action list is open.
    /// </summary>
    private bool _browsing = true;
    private string[] _slotLabels = Array.Empty<string>();
    private string _playLabel = "", _playTime = "";
    private IReadOnlyList<string> _headers = Array.Empty<string>();
    private bool _strip = true;
    private int _setupRowTop = -1; // -1 = rows start right below the headers
    private string _setupCaution = "";
    private string _headerCaution = "";
    /// <summary>
    /// Frames since the status view switched between limbs and the defence page. SetStatus resets
    /// it to 0, Step counts it up to 99 and stops, and 99 means no transition is running.
    /// </summary>
    private int _defencesFrames = 99;
    private Mode _mode, _previous;
    /// <summary>
    /// _chosen indexes _rows, and -1 or any other out-of-range value draws no cursor. _first is the
    /// top of the scroll window. _frames counts since Enter, _modeFrames since the last mode
    /// change, and _ticks is the raw tick count that Step halves.
    /// </summary>
    private int _chosen, _first, _frames, _modeFrames, _ticks;
    public bool MenuWordShown { get; set; } = true;
    private bool _iconRows;

    private ItemMenuNaming? _naming;
    private ItemMenuContainer? _container;
    private ItemMenuStats? _stats;
    /// <summary>
    /// While non-null, the chosen row is drawn as held. The cursor and the HELP text then move to
    /// these actions, which are drawn above the HELP box.
    /// </summary>
    private IReadOnlyList<ItemMenuRow>? _actions;
    private int _action;
    private bool _assembly;
    private ItemMenuStatus? _status;
    /// <summary>
    /// Accumulated model rotation in 4096ths of a turn. SetStatus clears it each time Status is
    /// entered afresh.
    /// </summary>
    private int _statusYaw, _statusPitch;

    public IReadOnlyList<ItemMenuRow> Rows => _rows;
    /// <summary>The row whose HELP line speaks: the chosen action inside the list it opens.</summary>
    private ItemMenuRow? Helped =>
        _mode is Mode.Items or Mode.ContainerList && _actions is { } actions && _action < actions.Count
            ? actions[_action] : _chosen is >= 0 and var at && at < _rows.Count ? _rows[at] : null;
    /// <summary>The HELP box: its words and whether they are a caution.</summary>
    public (string Text, bool Caution) Help => _mode == Mode.Naming
        ? _naming is not { Answer: >= 0 } ? ("", false) : (_naming.Question, true)
        : _mode == Mode.Status ? (_status?.Help ?? "", false)
        : _mode == Mode.Setup && _setupCaution.Length > 0 ? (_setupCaution, true)
        : (Helped?.Help ?? "", Helped?.Caution ?? false);

    /// <summary>
    /// Repeated Set calls in the same mode do nothing here, so _modeFrames is not restarted and
    /// _previous is not overwritten. The right-hand tuple is read first, so _previous receives the
    /// old mode.
    /// </summary>
    private void EnterMode(Mode mode) { if (mode != _mode) (_mode, _previous, _modeFrames) = (mode, _mode, 0); }

    /// <summary>
    /// Setting both the mode and the previous mode to Items stops the camera from easing as though
    /// it had just left List. _first, _ticks and _defencesFrames are left as they are.
    /// </summary>
    public void Enter() { _frames = 0; MenuWordShown = true; _mode = _previous = Mode.Items; _modeFrames = 0; }
    public void Set(string header, int category, string title, string count, IReadOnlyList<ItemMenuRow> rows, int chosen, bool browsing,
        IReadOnlyList<ItemMenuRow>? actions = null, int action = 0) {
        EnterMode(Mode.Items);
        (_header, _category, _title, _count, _rows, _chosen, _browsing) = (header, category, title, count, rows, chosen, browsing && actions == null);
        (_actions, _action) = (actions, action);
        // These three steps keep the chosen row inside an 8-row window and keep the window from
        // running past the end. With _first 0 and chosen 10, _first becomes 3 and rows 3..10 show.
        // With 5 rows, _first is clamped to 0. A chosen value of -1 gives _first 0.
        if (_chosen < _first) _first = Math.Max(0, _chosen);
        if (_chosen >= _first + 8) _first = _chosen - 7;
        if (_first > Math.Max(0, rows.Count - 8)) _first = Math.Max(0, rows.Count - 8);
    }
    /// <summary>
    /// Slots draw every row with no scrolling. The strip flag decides whether the category tabs and
    /// arrows are drawn above them.
    /// </summary>
    public void SetSlots(string header, string[] labels, IReadOnlyList<ItemMenuRow> slots, int chosen, bool strip = true) {
        EnterMode(Mode.Slots);
        (_header, _slotLabels, _rows, _chosen, _browsing, _strip) = (header, labels, slots, chosen, false, strip);
    }
    /// <summary>
    /// Row 0 is an info row pinned at the top, and rows from 1 on scroll in a 7-row window under
    /// it. _stats is stored before EnterMode, so it belongs to this list.
    /// </summary>
    public void SetList(string header, IReadOnlyList<ItemMenuRow> rows, int chosen, ItemMenuStats? stats = null) {
        _stats = stats; EnterMode(Mode.List);
        (_header, _rows, _chosen, _browsing) = (header, rows, chosen, false);
        // With chosen 1 and _first 3, _first becomes 0. Compose then draws from row Math.Max(1,
        // _first), so row 1 sits directly under the info row.
        if (_chosen >= 1 && _chosen < _first + 1) _first = _chosen - 1; // the info row stays on top
        // With chosen 9 and _first 0, _first becomes 3 and rows 3..9 fill the seven slots.
        if (_chosen >= _first + 7) _first = _chosen - 6;
        if (_chosen == 0) _first = 0;
    }
    /// <summary>
    /// Shows a fixed list of rows above the bag and box counts of the given container.
    /// </summary>
    public void SetContainerTop(string header, IReadOnlyList<ItemMenuRow> rows, int chosen, ItemMenuContainer container) {
        EnterMode(Mode.ContainerTop); (_header, _rows, _chosen, _browsing, _container) = (header, rows, chosen, false, container);
    }
    /// <summary>
    /// Browsing, and with it the arrow animation, is on only while the container has no confirm
    /// question and no action list is open.
    /// </summary>
    public void SetContainerList(string header, int category, string title, string count, IReadOnlyList<ItemMenuRow> rows,
        int chosen, ItemMenuContainer container, IReadOnlyList<ItemMenuRow>? actions = null, int action = 0) {
        EnterMode(Mode.ContainerList);
        (_header, _category, _title, _count, _rows, _chosen, _browsing, _container) =
            (header, category, title, count, rows, chosen, container.Confirm == null && actions == null, container);
        (_actions, _action) = (actions, action);
        if (_chosen < _first) _first = Math.Max(0, _chosen);
        if (_chosen >= _first + 8) _first = _chosen - 7;
        if (_first > Math.Max(0, rows.Count - 8)) _first = Math.Max(0, rows.Count - 8);
    }
    /// <summary>
    /// The play label and time given here are drawn near the bottom right in Compose. The rows do
    /// not scroll.
    /// </summary>
    public void SetData(string header, IReadOnlyList<ItemMenuRow> rows, int chosen, string label, string time) {
        if (_mode != Mode.Data) EnterMode(Mode.Data);
        (_header, _rows, _chosen, _browsing, _playLabel, _playTime) = (header, rows, chosen, false, label, time);
    }
    /// <summary>
    /// A rowTop of -1 or any negative value places the rows right under the headers. The stats,
    /// when given, are drawn on the information plate. With assembly set, wider bands start further
    /// left.
    /// </summary>
    public void SetSetup(IReadOnlyList<string> headers, IReadOnlyList<ItemMenuRow> rows, int chosen, bool icons, int rowTop = -1,
        string caution = "", ItemMenuStats? stats = null, bool assembly = false) {
        if (_mode != Mode.Setup) EnterMode(Mode.Setup);
        (_headers, _rows, _chosen, _browsing, _iconRows) = (headers, rows, chosen, false, icons);
        (_setupRowTop, _setupCaution, _assembly, _stats) = (rowTop, caution, assembly, stats);
        if (_chosen < _first) _first = Math.Max(0, _chosen);
        if (_chosen >= _first + 8) _first = _chosen - 7;
        if (_first > Math.Max(0, rows.Count - 8)) _first = Math.Max(0, rows.Count - 8);
    }
    /// <summary>
    /// The model rotation resets only when Status is entered from another mode, so refreshing the
    /// status keeps the turn the player has made.
    /// </summary>
    public void SetStatus(ItemMenuStatus status) {
        if (_mode != Mode.Status) (_statusYaw, _statusPitch) = (0, 0);
        // Parsed as (status.Shown != null) != (previous Shown != null). When the view switches
        // between limbs and the defence page while already in Status, the camera ease restarts.
        if (status.Shown != null != (_status?.Shown != null) && _mode == Mode.Status) _defencesFrames = 0;
        EnterMode(Mode.Status); _status = status;
    }
    /// <summary>Turns and pitches the status model, in 4096ths of a turn rather than radians.</summary>
    public void TurnModel(int yaw, int pitch) { _statusYaw += yaw; _statusPitch = Math.Clamp(_statusPitch - pitch, 0, 896); }
    /// <summary>
    /// The answers, when given, become the rows, listed from y 148 on. The caution is drawn in
    /// place of the HELP box.
    /// </summary>
    public void SetHeader(string header, string caution = "", IReadOnlyList<ItemMenuRow>? answers = null, int chosen = -1) {
        EnterMode(Mode.Header); (_header, _rows, _chosen, _browsing, _headerCaution) = (header, answers ?? Array.Empty<ItemMenuRow>(), chosen, false, caution);
    }
    /// <summary>
    /// Clearing the rows, actions and stats keeps the rows, actions and stats of the previous mode
    /// out of the naming screen.
    /// </summary>
    public void SetNaming(ItemMenuNaming naming) { EnterMode(Mode.Naming); (_naming, _rows, _actions, _stats) = (naming, Array.Empty<ItemMenuRow>(), null, null); }

    /// <summary>Advances one frame on every second tick. Return: movement held (while the entry or a
    /// mode change is at most 11 frames old), stage visible (during the first 16 frames, while browsing
    /// or when the stage is shown).</summary>
    public (bool Movement, bool Stage) Step(bool stageShown) {
        // On odd ticks nothing advances and both flags come back false, so the animations run at
        // half the tick rate.
        if ((++_ticks & 1) != 0) return (false, false);
        _frames++; _modeFrames++;
        bool motion = false;
        // The defence transition holds movement for its first 11 frames and stops counting at 99.
        if (_defencesFrames < 99) { _defencesFrames++; if (_defencesFrames <= 11) motion = true; }
        if (_frames <= 11 || _modeFrames <= 11) motion = true;
        return (motion, _frames <= 16 || _browsing || stageShown);
    }
    /// <summary>
    /// The target orbits at a radius of base128/256 × 204 around the vertical axis, at a height of
    /// -108.5. The eye sits 4 × 204 units from the target along the yaw and pitch direction. The
    /// base yaw is 768/4096 of a turn, and the status yaw is added only in Status. Both points are
    /// then passed through EffectGeometry.RetailToWorld.
    /// </summary>
    public (Vector3 Eye, Vector3 Target) ComputeCameraPose() {
        float yaw = (768 + (_mode == Mode.Status ? _statusYaw : 0)) * Tau / 4096,
              pitch = _mode == Mode.Status ? _statusPitch * Tau / 4096 : 0;
        // 128 is the resting radius factor. Opening the defence page or entering List eases it
        // down to 0, and closing the page or leaving List eases it back to 128. After Enter it
        // starts at 256 and settles: at _frames 5 it is 128 + Ease[5] = 144. With _defencesFrames
        // at 99 and a page shown, the index clamps to 0 and the factor is 0.
        int base128 = _mode == Mode.Status && _status != null
            ? _status.Shown != null ? Ease[Math.Max(0, 10 - _defencesFrames)]
                : _defencesFrames < 10 ? 128 - Ease[10 - _defencesFrames] : 128
            : _mode == Mode.List ? Ease[Math.Max(0, 10 - _modeFrames)]
            : _previous == Mode.List && _modeFrames < 10 ? 128 - Ease[10 - _modeFrames]
            : _frames >= 10 ? 128 : 128 + Ease[10 - _frames];
        Vector3 fromFile = new(-Sin(yaw) * base128 / 256 * 204, -108.5f, Cos(yaw) * base128 / 256 * 204);
        return (
            EffectGeometry.RetailToWorld(fromFile + new Vector3(Cos(yaw) * Cos(pitch), -Sin(pitch), Sin(yaw) * Cos(pitch)) * 4 * 204),
            EffectGeometry.RetailToWorld(fromFile));
    }
    /// <summary>
    /// Interpolates each channel with rounding and clamps to 0..255, so a t outside 0..1 cannot
    /// overflow a byte. Between 24 and 48 at t 0.5 the channel is 36.
    /// </summary>
    private static Rgba32 Lerp(Rgba32 a, Rgba32 b, float t) => new(
        (byte)Math.Clamp(Round(a.Red + (b.Red - a.Red) * t), 0, 255), (byte)Math.Clamp(Round(a.Green + (b.Green - a.Green) * t), 0, 255),
        (byte)Math.Clamp(Round(a.Blue + (b.Blue - a.Blue) * t), 0, 255), (byte)Math.Clamp(Round(a.Alpha + (b.Alpha - a.Alpha) * t), 0, 255));
    /// <summary>
    /// Redraws the whole layer from scratch each call. Pin chooses the group for the draws that
    /// follow. The backdrop and tabs come first, then the branch for the current mode, then the
    /// HELP box, which Header, confirm and empty-container views skip by returning early. The local
    /// functions at the end capture layer, lettering, slide2 and systemFont.
    /// </summary>
    public void Compose(OverlayLayer layer, HudLetteringLayout? lettering, bool stageShown, bool hasDigits,
        Func<string, float> measureSystemText, Func<int, Vector2?> projectBone, FontSheet? systemFont = null) {
        layer.Clear(); layer.VirtualWidth = 320; layer.VirtualHeight = 240;
        layer.Pin(OverlayPin.BackgroundStage); layer.Rect(0, 0, 320, 240, Black);
        layer.Pin(OverlayPin.ItemMenuBackdrop);
        // The backdrop fades in over the first 8 frames, reaching half brightness at frame 4.
        float fade = Math.Min(8, _frames) / 8f;
        layer.Sprite("backdrop", 0, 0, 192, 240, 64, 0, 192, 240, new Vector4(fade, fade, fade, 1));
        if (stageShown)
            layer.Sprite("stage", 0, 0, 640, 576, 0, -16, 320, 256);
        layer.Pin(OverlayPin.ItemMenuPane);
        // The menu word drops 2 pixels a frame until frame 6, moving from y -6 to y 6.
        int drop = Math.Min(12, _frames * 2);
        if (MenuWordShown) layer.Sprite("menu_page", 64, 64, 36, 10, 276, drop - 6, 36, 10);
        layer.Pin(OverlayPin.MenuInformationPlate);
        // List shows only the chosen category's icon. Items, ContainerList and stripped Slots get
        // the full tab row.
        if (_mode == Mode.List) {
            layer.Sprite("chosen_icons", 120 + 16 * _category, 128, 16, 16, 0, 14, 16, 16);
        } else if (_mode != Mode.Slots || _strip) {
            if (_mode is not (Mode.ContainerTop or Mode.Header or Mode.Data or Mode.Setup or Mode.Status or Mode.Naming)) { // their sheets give no tabs
                // The tabs drop in from y -16 and reach y 16 at frame 4, moving 8 pixels a frame.
                float tab = Math.Min(4, _frames) * 8 - 16;
                for (int i = 0; i < 8; i++)
                    layer.Sprite(i == _category ? "chosen_icons" : "icons", 120 + 16 * i, 128, 16, 16, (i + 1 & 7) * 16 + 32, tab, 16, 16);
                // the arrows only shift while browsing
                int shift = _browsing ? (_frames % 12) switch { < 3 => 0, < 6 => 1, < 9 => 2, _ => 1 } : 0;
                string arrows = _browsing ? "arrows_live" : "arrows_idle";
                layer.Sprite(arrows, 0, 48, 16, 16, 16 - shift, tab, 16, 16);
                layer.Sprite(arrows, 16, 48, 16, 16, 162 + shift, tab + 1, 16, 16);
                // The olive band and its buttons slide in from the left, starting at -128 at frame
                // 0 and reaching -4 at frame 7 and 0 at frame 10.
                float slide = -Ease[Math.Max(0, 10 - Math.Min(10, _frames))];
                DrawOliveBand(layer, slide + 8, 38, 88);
                // The container view adds two more bands and two buttons, labelled with Buttons[1]
                // and Buttons[2]. The second label is dimmed while a confirm question is open.
                if (_mode == Mode.ContainerList && _container != null && lettering != null) {
                    DrawOliveBand(layer, slide + 8, 54, 68);
                    DrawOliveBand(layer, slide + 80, 38, 70);
                    layer.Sprite("button", 0, 128, 16, 16, slide + 80, 36, 16, 16);
                    layer.Sprite("button", 48, 128, 16, 16, slide + 8, 52, 16, 16);
                    lettering.DrawTo(layer, "labels", _container.Buttons[1], slide + 100, 38);
                    lettering.DrawTo(layer, "labels", _container.Buttons[2], slide + 28, 54, _container.Confirm == null ? null : HalfTint);
                }
                layer.Sprite("button", 16, 128, 16, 16, slide + 8, 36, 16, 16);
                if (lettering != null) {
                    // Outside ContainerList, STATUS is bright unless the category is 7. In
                    // ContainerList it is bright only with no confirm question, at least one row
                    // and a category below 6.
                    bool statusWord = _mode != Mode.ContainerList ? _category != 7
                        : _container is not { Confirm: not null } && _rows.Count > 0 && _category < 6;
                    lettering.DrawTo(layer, "labels", "STATUS", slide + 28, 38, statusWord ? null : HalfTint);
                }
            }
        }
        // The panes slide in from the right, mirroring slide: +128 at frame 0 and 0 at frame 10.
        float slide2 = Ease[Math.Max(0, 10 - Math.Min(10, _frames))];
        layer.Pin(OverlayPin.ItemMenuPane);
        if (_mode == Mode.Slots) {
            // Each slot label is right-aligned to end at x 159 + slide2, just left of its band.
            Header(_header, 18); for (int i = 0; i < _rows.Count; i++) { float y = 34 + 16 * i;
                Window(_rows[i], 169 + slide2, y, 151, i == _chosen);
                if (i < _slotLabels.Length && lettering != null) lettering.DrawTo(layer, "labels", _slotLabels[i],
                    159 + slide2 - lettering.Width(_slotLabels[i]), y + 1); }
            // The cursor is drawn 14 pixels left of the band and 10 pixels above the band's top,
            // so the 20-pixel sprite is centred on the row.
            if (_chosen >= 0 && _chosen < _rows.Count) Cursor(155, 34 + 16 * _chosen - 10);
        } else if (_mode == Mode.List) {
            // The list pane ignores slide2, so its rows do not slide in.
            layer.Pin(OverlayPin.MenuInformationPlate); HeaderBand(layer, 16, 18, 164, MenuListPresenter.HeaderLight, MenuListPresenter.HeaderDark); Bracketed(layer, _header, 20, 18);
            layer.Pin(OverlayPin.ItemMenuPane);
            if (_rows.Count > 0) Window(_rows[0], 155, 18, 165, _chosen == 0); // info row always on top
            // Rows from Math.Max(1, _first) fill at most 7 slots under the info row. With _first
            // 3, row 5 is drawn at y 66 and its cursor at y 56.
            for (int i = Math.Max(1, _first); i < _rows.Count && i < _first + 7; i++) Window(_rows[i], 169, 34 + 16 * (i - Math.Max(1, _first)), 151, i == _chosen);
            if (_chosen == 0) Cursor(141, 8); else if (_chosen >= Math.Max(1, _first) && _chosen < _rows.Count) Cursor(155, 34 + 16 * (_chosen - Math.Max(1, _first)) - 10);
            if (_stats is { } stats) { layer.Pin(OverlayPin.MenuInformationPlate); ComposeStats(layer, stats, lettering, hasDigits, measureSystemText, systemFont); }
        } else if (_mode == Mode.Header) {
            // Header mode returns before the HELP box, so its caution, at most three lines, takes
            // the place of the help text.
            if (_header.Length > 0) { HeaderBand(layer, 180, 18, 140, MenuListPresenter.HeaderLight, MenuListPresenter.HeaderDark); Bracketed(layer, _header, 186, 18); }
            for (int i = 0; i < _rows.Count; i++) Window(_rows[i], 194, 148 + 16 * i, 126, i == _chosen);
            if (_chosen >= 0 && _chosen < _rows.Count) Cursor(180, 148 + 16 * _chosen - 10);
            if (_headerCaution.Length > 0) {
                layer.Pin(OverlayPin.MenuInformationPlate);
                // This is the same label cell the HELP box uses for a caution.
                layer.Sprite("labels", 64, 145, 33, 7, 8, 181, 33, 7);
                string[] lines = _headerCaution.Split('\n');
                for (int i = 0; i < lines.Length && i < 3; i++) Bracketed(layer, lines[i], 16, 192 + 13 * i);
            }
            return;
        } else if (_mode == Mode.Naming && _naming is { } nam) {
            layer.Pin(OverlayPin.ItemMenuBackdrop);
            for (int i = 0; i < nam.Commands.Length; i++) {
                if (nam.Command == i) HeaderBand(layer, 24, 36 + i * 16, 72, MenuListPresenter.ChosenLight, MenuListPresenter.ChosenDark);
                Bracketed(layer, nam.Commands[i], 40, 36 + i * 16);
            }
            HeaderBand(layer, 156, 48, 164, MenuListPresenter.HeaderLight, MenuListPresenter.HeaderDark);
            // At most 20 characters are drawn, 6 pixels apart. The caret is an 8×12 outline at x
            // 161 + 6 × Caret, just behind the character it marks.
            for (int i = 0; i < nam.Value.Length && i < 20; i++) Bracketed(layer, nam.Value[i].ToString(), 162 + i * 6, 48);
            float caret = 161 + nam.Caret * 6;
            layer.Polyline(new Vector2[] { new(caret, 48), new(caret + 8, 48), new(caret + 8, 60), new(caret, 60), new(caret, 48) },
                new[] { NamingCaret, NamingCaret, NamingCaret, NamingCaret, NamingCaret }, 1);
            // The grid cell is highlighted only while neither a command nor an answer is active.
            if (nam.Command < 0 && nam.Answer < 0)
                layer.Rect(128 + nam.Column * 12, 76 + nam.Row * 16, 10, 18, NamingHighlight);
            for (int i = 0; i < nam.Grid.Length; i++) for (int j = 0; j < nam.Grid[i].Length; j++)
                Bracketed(layer, nam.Grid[i][j].ToString(), 130 + j * 12, 78 + i * 16);
            // The cursor points to the active command, or else to the grid cell at its column and
            // row.
            if (nam.Answer < 0) Cursor(nam.Command >= 0 ? 24 : 112 + nam.Column * 12, nam.Command >= 0 ? 26 + nam.Command * 16 : 66 + nam.Row * 16);
            else {
                // The answer box blanks an area for the choices. The bottom black strip is drawn
                // before the HELP box, which then shows the naming question.
                layer.Rect(190, 120, 130, 56, Black);
                for (int i = 0; i < nam.Answers.Length; i++) {
                    HeaderBand(layer, 194, 128 + i * 16, 126, i == nam.Answer ? MenuListPresenter.ChosenLight : MenuListPresenter.HeaderLight,
                        i == nam.Answer ? MenuListPresenter.ChosenDark : MenuListPresenter.HeaderDark);
                    Bracketed(layer, nam.Answers[i], 200, 128 + i * 16);
                }
                Cursor(180, 118 + nam.Answer * 16);
                layer.Rect(0, 176, 320, 48, Black);
            }
        } else if (_mode == Mode.Setup) {
            if (_stats != null) {
                layer.Pin(OverlayPin.MenuInformationPlate);
                ComposeStats(layer, _stats, lettering, hasDigits, measureSystemText, systemFont);
            }
            layer.Pin(OverlayPin.ItemMenuPane);
            for (int i = 0; i < _headers.Count; i++) {
                // Assembly setup uses wider bands starting at x 155. Otherwise the bands start at
                // x 180, as Header draws them.
                HeaderBand(layer, (_assembly ? 155 : 180) + slide2, 18 + 16 * i, _assembly ? 165 : 140, MenuListPresenter.HeaderLight, MenuListPresenter.HeaderDark);
                Bracketed(layer, _headers[i], (_assembly ? 161 : 186) + slide2, 18 + 16 * i);
            }
            // A negative _setupRowTop places the rows under the last header band.
            float top = _setupRowTop >= 0 ? _setupRowTop : 18 + 16 * _headers.Count;
            // There are three row layouts: assembly rows at x 162, width 158; icon rows at x 169,
            // width 151; plain rows at x 194, width 126.
            float rowX = _assembly ? 162 : _iconRows ? 169 : 194, rowW = _assembly ? 158 : _iconRows ? 151 : 126;
            for (int i = _first; i < _rows.Count && i < _first + 8; i++)
                Window(_rows[i], rowX + slide2, top + 16 * (i - _first), rowW, i == _chosen);
            if (_chosen >= _first && _chosen < _rows.Count) Cursor(rowX - 14, top + 16 * (_chosen - _first) - 10);
        } else if (_mode == Mode.Data) {
            Header(_header, 18);
            for (int i = 0; i < _rows.Count; i++) Window(_rows[i], 194 + slide2, 34 + 16 * i, 126, i == _chosen);
            if (_chosen >= 0 && _chosen < _rows.Count) Cursor(180, 34 + 16 * _chosen - 10);
            if (lettering != null) {
                lettering.DrawTo(layer, "labels", _playLabel, 224, 188);
                lettering.DrawTo(layer, "labels", _playTime, 224, 200);
            }
        } else if (_mode == Mode.Status && _status is { } status) {
            ComposeStatus(layer, status, lettering, hasDigits, measureSystemText, projectBone, systemFont);
        } else if (_mode == Mode.ContainerTop && _container is { } box0) {
            Header(_header, 18);
            // The last row is drawn as bare text with no band. The cursor can still be placed on
            // it.
            for (int i = 0; i < _rows.Count; i++)
                if (i < _rows.Count - 1) Window(_rows[i], 194 + slide2, 34 + 16 * i, 126, i == _chosen);
                else Bracketed(layer, _rows[i].Name, 200 + slide2, 34 + 16 * i); // the last row has no band
            if (_chosen >= 0 && _chosen < _rows.Count) Cursor(180, 34 + 16 * _chosen - 10);
            layer.Pin(OverlayPin.ItemMenuBackdrop);
            // Shows the bag and box counts side by side, drawn on the backdrop group.
            ComposeCounts(layer, box0, lettering, both: true);
        } else if (_mode == Mode.ContainerList && _container is { } box) {
            // The second header carries the right-aligned count, such as "12/99".
            Header(_header, 18); Header(_title, 34, _count);
            for (int i = _first; i < _rows.Count && i < _first + 8; i++) {
                var row = _rows[i];
                // The row is highlighted as chosen only when nothing else has focus. While actions
                // are open, the row is marked as held and its name is drawn in ChosenName.
                Window(row, 169 + slide2, 50 + 16 * (i - _first), 151, i == _chosen && box.Confirm == null && _actions == null,
                    held: i == _chosen && _actions != null);
            }
            if (box.Confirm == null && _actions == null && _chosen >= _first && _chosen < _rows.Count)
                Cursor(155, 50 + 16 * (_chosen - _first) - 10);
            layer.Pin(OverlayPin.MenuInformationPlate);
            if (box.Confirm == null && _actions == null)
                ComposeCounts(layer, box, lettering, both: false);
            // Actions stack upward so the last one sits at y 162. With 3 actions they are drawn at
            // y 130, 146 and 162.
            if (_actions != null && box.Confirm == null) {
                for (int i = 0; i < _actions.Count; i++)
                    Window(_actions[i], 0, 162 - 16 * (_actions.Count - 1 - i), 125, i == _action);
                Cursor(-2, 162 - 16 * (_actions.Count - 1 - _action) - 10);
            }
            // A confirm question replaces the action list. Yes and No are drawn as plain rows
            // built on the spot, the question uses the caution label, and the early return skips
            // the HELP box.
            if (box.Confirm is (string question, string yes, string no, int choice)) {
                Window(new ItemMenuRow(yes, -1, -1, "", 0, false, false, 0), 0, 146, 125, choice == 0);
                Window(new ItemMenuRow(no, -1, -1, "", 0, false, false, 0), 0, 162, 125, choice == 1);
                Cursor(-2, 146 + 16 * choice - 10);
                layer.Sprite("labels", 64, 145, 33, 7, 8, 181, 33, 7);
                string[] lines = question.Split('\n');
                for (int i = 0; i < lines.Length && i < 3; i++) Bracketed(layer, lines[i], 16, 192 + 13 * i);
                return;
            }
            // An empty container shows its message under the plain HELP label instead of the HELP
            // text.
            if (_rows.Count == 0 && box.Empty.Length > 0) {
                layer.Sprite("labels", 93, 151, 52, 7, 8, 181, 52, 7);
                string[] lines = box.Empty.Split('\n');
                for (int i = 0; i < lines.Length && i < 3; i++) Bracketed(layer, lines[i], 16, 192 + 13 * i);
                return;
            }
        } else {
            Header(_header, 18); Header(_title, 34, _count);
            // In category 7 the rows use the narrow column at x 194, width 126, and the cursor
            // moves from x 155 to x 180 to match.
            bool options = _category == 7;
            float limbX = options ? 194 : 169, limbW = options ? 126 : 151;
            for (int i = _first; i < _rows.Count && i < _first + 8; i++)
                Window(_rows[i], limbX + slide2, 50 + 16 * (i - _first), limbW, i == _chosen && _actions == null,
                    held: i == _chosen && _actions != null);
            if (_actions == null && _chosen >= _first && _chosen < _rows.Count)
                Cursor(options ? 180 : 155, 50 + 16 * (_chosen - _first) - 10);
            if (_actions != null) {
                layer.Pin(OverlayPin.MenuInformationPlate);
                for (int i = 0; i < _actions.Count; i++)
                    Window(_actions[i], 0, 162 - 16 * (_actions.Count - 1 - i), 125, i == _action);
                Cursor(-2, 162 - 16 * (_actions.Count - 1 - _action) - 10);
            }
        }
        // HELP box
        layer.Pin(OverlayPin.MenuInformationPlate);
        // The HELP box draws at most 4 lines, 13 pixels apart. A caution uses the shorter label
        // cell at 64,145, and plain help uses the one at 93,151.
        var (text, caution) = Help;
        if (text.Length > 0) {
            layer.Sprite("labels", caution ? 64 : 93, caution ? 145 : 151, caution ? 33 : 52, 7, 8, 181, caution ? 33 : 52, 7);
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length && i < 4; i++) Bracketed(layer, lines[i], 16, 192 + 13 * i);
        }

        // Uses the bitmap font sheet when one is given. Otherwise it falls back to 12-pixel text,
        // shifted down 12 because that call positions text 12 pixels lower than the font sheet
        // does.
        void Bracketed(OverlayLayer l, string text, float x, float y, Rgba32? colour = null) {
            Rgba32 c = colour ?? White;
            if (systemFont != null) systemFont.Draw(l, "system_font", text, x, y, new Vector4(c.Red / 255f, c.Green / 255f, c.Blue / 255f, c.Alpha / 255f));
            else l.Text("system", text, x, y + 12, 12, c);
        }
        // A "held/limit" count right-aligned: the limit first, then the held part with its slash.
        void Counted(string text, float right, float y) {
            if (lettering == null) return;
            int slash = text.IndexOf('/');
            string held = slash < 0 ? text : text.Substring(0, slash + 1);
            string limit = slash < 0 ? "" : text.Substring(slash + 1).Trim();
            float x = right - 6;
            if (limit.Length > 0) {
                lettering.DrawTo(layer, "labels", limit, x - lettering.Width(limit), y + 1);
                x -= lettering.Width(limit) + 6;
            }
            lettering.DrawTo(layer, "labels", held, x - lettering.Width(held), y + 1);
        }
        // The band's x follows slide2, so every header slides in with its pane.
        void Header(string text, float y, string count = "") {
            HeaderBand(layer, 180 + slide2, y, 140, MenuListPresenter.HeaderLight, MenuListPresenter.HeaderDark);
            Bracketed(layer, text, 186 + slide2, y);
            if (count.Length > 0) Counted(count, 316 + slide2, y);
        }
        // An unchosen band runs from BarDark to BarLight, and a chosen one runs from ChosenLight
        // to ChosenDark. Icons come from a 16-per-row grid, so icon 20 reads source x 64 and y
        // 114. A held row's name colour beats the greyed colour.
        void Window(ItemMenuRow row, float x, float y, float width, bool chosen, bool held = false) {
            HeaderBand(layer, x, y, width, chosen ? MenuListPresenter.ChosenLight : MenuListPresenter.BarDark, chosen ? MenuListPresenter.ChosenDark : MenuListPresenter.BarLight);
            if (row.Icon >= 0) layer.Sprite("labels", row.Icon % 16 * 16, 98 + row.Icon / 16 * 16, 16, 16, x + 3, y - 5, 16, 16, IconTint);
            if (row.Icon >= 0 && row.Material is >= 1 and <= 7) {
                var (u, v, w, h) = MaterialLetters[row.Material - 1];
                layer.Sprite("labels", u, v, w, h, x + 13, y - 3, w, h, MaterialTint);
            }
            // Badges 1 and 2 draw a marker 21 pixels left of the band, where other modes put the
            // cursor.
            if (row.Badge == 1) layer.Sprite("chosen_icons", 80, 129, 16, 13, x - 21, y - 4, 16, 13);
            else if (row.Badge == 2) layer.Sprite("chosen_icons", 96, 128, 16, 16, x - 21, y - 5, 16, 16);
            Bracketed(layer, row.Name, x + (row.Icon >= 0 ? 22 : 6), y, held ? ChosenName : row.Greyed ? MenuListPresenter.Greyed : null);
            if (row.Count >= 0 && hasDigits) {
                string text = row.Count.ToString();
                // Digits are right-aligned 5 pixels apart. Count 42 puts "4" at x 299 and "2" at x
                // 304. A count of -1 or lower draws nothing.
                for (int i = 0; i < text.Length; i++) layer.Sprite("digits", (text[i] - '0') * 6, 0, 6, 10, 309 - 5 * (text.Length - i), y + 1, 6, 10);
            }
        }
        // Every cursor is the same 17×20 cell. Callers subtract 10 from the row y so it lines up
        // with the band.
        void Cursor(float x, float y) => layer.Sprite("cursor", 31, 44, 17, 20, x, y, 17, 20);
    }
    /// <summary>
    /// Every band and window is 12 pixels tall.
    /// </summary>
    internal static void HeaderBand(OverlayLayer l, float x, float y, float width, Rgba32 from, Rgba32 to) =>
        l.Gradient(x, y, width, 12, from, to);
    private static void DrawOliveBand(OverlayLayer layer, float x, float y, float width) {
        for (int i = 0; i < 10; i++) layer.Rect(x, y + i, width - i, 1, Lerp(OliveStart, OliveEnd, i / 9f));
    }
    /// <summary>
    /// The readings need both lettering and digits. DP is shown in hundreds, rounded up, so 250
    /// reads 3 and 0 reads 0. PP is shown only when either PP value is above 0.
    /// </summary>
    private static void ComposeStats(OverlayLayer layer, ItemMenuStats stats, HudLetteringLayout? lettering, bool hasDigits,
        Func<string, float> measureSystemText, FontSheet? systemFont) {
        if (lettering == null) return;
        if (hasDigits) {
            lettering.DrawTo(layer, "labels", stats.DpWord, 10, 31);
            BattleHudPresenter.ComposeReading(layer, 10, 40, (stats.Dp + 99) / 100, (stats.MaxDp + 99) / 100, BattleHudPresenter.HpColour);
            if (stats.MaxPp > 0 || stats.Pp > 0) {
                lettering.DrawTo(layer, "labels", stats.PpWord, 80, 31);
                BattleHudPresenter.ComposeReading(layer, 80, 40, stats.Pp, stats.MaxPp, BattleHudPresenter.MpColour);
            }
        }
        ComposePage(layer, stats.Page, stats.Pages, null, stats.Labels, stats.Values, lettering, measureSystemText, systemFont);
        ComposeOrgEqp(layer, stats.OrgEqp, stats.Rows, stats.Ranged, lettering);
    }
    /// <summary>
    /// Page names are separated by "/" and advanced by their measured widths. The current page is
    /// Lit, and disabled pages are greyed. Each label and value row gets a signed gauge centred at
    /// x 116.
    /// </summary>
    private static void ComposePage(OverlayLayer layer, int page, string[] pages, bool[]? enabled, string[] labels, int[] values,
        HudLetteringLayout lettering, Func<string, float> measureSystemText, FontSheet? systemFont) {
        if (lettering == null) return;
        layer.Gradient(24, 49, 135, 12, MenuListPresenter.ChosenLight, MenuListPresenter.ChosenDark);
        layer.Sprite("button", 16, 128, 16, 16, 16, 46, 16, 16);
        float x = 34;
        for (int i = 0; i < pages.Length; i++) {
            if (i > 0) { if (systemFont != null) systemFont.Draw(layer, "system_font", "/", x, 46); else layer.Text("system", "/", x, 58, 12, White); x += measureSystemText("/"); }
            Rgba32 colour = i == page ? Lit : enabled != null && i < enabled.Length && !enabled[i] ? MenuListPresenter.Greyed : White;
            if (systemFont != null) systemFont.Draw(layer, "system_font", pages[i], x, 46, new Vector4(colour.Red / 255f, colour.Green / 255f, colour.Blue / 255f, colour.Alpha / 255f));
            else layer.Text("system", pages[i], x, 58, 12, colour);
            x += measureSystemText(pages[i]);
        }
        for (int i = 0; i < labels.Length && i < values.Length; i++) {
            float y = 64 + 16 * i;
            layer.Gradient(0, y, 84, 12, MenuListPresenter.BarDark, MenuListPresenter.BarLight);
            layer.Polygon(new[] { new Vector2(90, y), new Vector2(90 + 54, y), new Vector2(86 + 54, y + 12), new Vector2(86, y + 12) }, MenuListPresenter.BarDark);
            lettering.DrawTo(layer, "labels", labels[i], 64 - lettering.Width(labels[i]), y + 1);
            string number = values[i].ToString();
            lettering.DrawTo(layer, "labels", number, 88 - lettering.Width(number), y + 1);
            // 24 pixels stand for 100. A value of 50 gives a 12-pixel bar to the right, and -150
            // clamps to a 24-pixel bar to the left.
            int delta = Math.Clamp(values[i] * 24 / 100, -24, 24);
            if (delta != 0) {
                (Rgba32 from, Rgba32 tip) = delta > 0 ? (PlusFrom, PlusTo) : (MinusFrom, MinusTo);
                Rgba32 other = Lerp(from, tip, Math.Abs(delta) / 24f);
                float left = 116, right = 116 + delta;
                // For a negative value the colours are swapped, so the base colour always sits at
                // the centre line and the brighter tip at the far end.
                layer.Gradient(Math.Min(left, right), y + 2, Math.Abs(delta), 4, delta > 0 ? from : other, delta > 0 ? other : from);
            }
            layer.Rect(116, y - 2, 1, 10, GaugeCenter);
        }
    }
    /// <summary>
    /// The tuple deconstructs in order, so "them" is Effective and "baseValue" is WornEffective.
    /// The third column is tinted higher or lower than the base and left untinted when equal or
    /// unknown. Unknown values read "??", and a null Effective prints as empty. The ranged layout
    /// moves the block up 20 pixels.
    /// </summary>
    private static void ComposeOrgEqp(OverlayLayer layer, string word, (string Label, int Value, int? Effective, int? WornEffective)[] rows, bool ranged, HudLetteringLayout lettering, bool known = true) {
        if (lettering == null) return;
        layer.Pin(OverlayPin.ItemMenuPane);
        float top = ranged ? 126 : 146;
        lettering.DrawTo(layer, "labels", word, 252, top);
        for (int i = 0; i < rows.Length; i++) {
            var (label, our, them, baseValue) = rows[i];
            float y = (ranged ? 136 : 156) + 10 * i;
            lettering.DrawTo(layer, "labels", label, 248 - lettering.Width(label), y);
            string us = known ? our.ToString() : "??";
            string them2 = known ? them.ToString() : "??";
            lettering.DrawTo(layer, "labels", us, 276 - lettering.Width(us), y);
            Vector4? tint = !known || them == baseValue ? null
                : them > baseValue ? HigherTint : LowerTint;
            lettering.DrawTo(layer, "labels", them2, 308 - lettering.Width(them2), y, tint);
        }
    }
    /// <summary>
    /// Draws nothing unless both lettering and digits are available. It draws the RISK, MP and HP
    /// blocks, the status icons, either the STATUS band or the defence page, the limb rows, and the
    /// stat columns, then places one cursor.
    /// </summary>
    private static void ComposeStatus(OverlayLayer layer, ItemMenuStatus status, HudLetteringLayout? lettering, bool hasDigits,
        Func<string, float> measureSystemText, Func<int, Vector2?> projectBone, FontSheet? systemFont) {
        if (lettering == null || !hasDigits) return;
        layer.Pin(OverlayPin.MenuInformationPlate);
        BattleHudPresenter.ComposeBlock(layer, 2, status.Risk, 100, status.Known); // RISK 100 max
        BattleHudPresenter.ComposeBlock(layer, 1, status.Mp, status.MaxMp, status.Known);
        BattleHudPresenter.ComposeBlock(layer, 0, status.Hp, status.MaxHp, status.Known);
        for (int i = 0; i < status.Icons.Count; i++) {
            int media = status.Icons[i]; if (media < 0 || media >= status.IconCells.Length) continue;
            // Icons run 8 per row from y 144. A cell packs the source x in its low byte and y
            // above it, so 0x1020 reads x 32 and y 16.
            float x = (i & 7) * 16, y = 144 + (i >> 3) * 16;
            int cell = status.IconCells[media];
            layer.Sprite((SecondPalette >> media & 1) != 0 ? "arrows_idle" : "arrows_live", cell & 255, cell >> 8, 16, 16, x, y, 16, 16);
            if (media >= 16) layer.Sprite("elements", (media & 3) * 8 + 104, 48, 8, 8, x + 8, y, 8, 8);
        }
        ItemMenuDefences? shown = status.Shown;
        if (shown == null) {
            DrawOliveBand(layer, 8, 38, 88);
            layer.Sprite("button", 16, 128, 16, 16, 8, 36, 16, 16);
            // STATUS is dimmed when the chosen index is past the limb rows.
            lettering.DrawTo(layer, "labels", "STATUS", 28, 38, status.Chosen >= status.Limbs.Count ? HalfTint : null);
        } else ComposePage(layer, shown.Page, shown.Pages, shown.Enabled, shown.Labels, shown.Values, lettering, measureSystemText, systemFont);
        if (status.Name.Length > 0) {
            layer.Pin(OverlayPin.ItemMenuPane);
            layer.Gradient(180, 18, 140, 12, MenuListPresenter.HeaderLight, MenuListPresenter.HeaderDark);
            if (systemFont != null) systemFont.Draw(layer, "system_font", status.Name, 186, 18);
            else layer.Text("system", status.Name, 186, 30, 12, White);
        }
        layer.Pin(OverlayPin.ItemMenuBackdrop);
        for (int i = 0; i < status.Limbs.Count; i++) {
            var limb = status.Limbs[i];
            float y = 34 + 16 * i;
            // The leader line rises or falls at 45 degrees to the middle of the row, then runs
            // flat to x 216. A bone at (100,60) with row y 34 bends at (118,42). It is not drawn
            // when the bone does not project.
            if (shown == null && projectBone(limb.Bone) is Vector2 socket) { // leader line from the bone to the limb's row
                float cornerY = y + 8;
                var corner = new Vector2(socket.X + MathF.Abs(cornerY - socket.Y), cornerY);
                Rgba32 leader = i == status.Chosen ? LeaderBright : LeaderDim;
                layer.Polyline(new[] { socket, corner, new Vector2(216, cornerY) }, new[] { leader, leader, leader }, 1);
            }
            string label = limb.Name.TrimStart('#');
            bool dimmed = shown != null && i != status.Chosen;
            Vector4? tint = dimmed ? HalfTint : null;
            lettering.DrawTo(layer, "labels", label, 216 - lettering.Width(label), y, tint);
            // A condition index past the colour table falls back to White. The highlight doubles
            // each channel, capped at 255, so (100,60,200) becomes (200,120,255).
            Rgba32 condition = limb.Condition < status.ConditionColours.Length ? status.ConditionColours[limb.Condition] : White;
            if (dimmed) condition = new((byte)(condition.Red / 2), (byte)(condition.Green / 2), (byte)(condition.Blue / 2), 255);
            layer.Rect(216, y + 2, 7, 7, condition);
            Rgba32 highlight = new((byte)Math.Min(255, condition.Red * 2), (byte)Math.Min(255, condition.Green * 2), (byte)Math.Min(255, condition.Blue * 2), 255);
            layer.Rect(217, y + 3, 5, 5, highlight);
            if (limb.Condition < status.Conditions.Length) lettering.DrawTo(layer, "labels", status.Conditions[limb.Condition], 224, y, tint);
        }
        // Item3 is copied into both effective columns, so the third column here is never tinted.
        var orgEqp = new (string, int, int?, int?)[status.Stats.Length];
        for (int i = 0; i < orgEqp.Length; i++) orgEqp[i] = (status.Stats[i].Item1, status.Stats[i].Item2, status.Stats[i].Item3, status.Stats[i].Item3);
        ComposeOrgEqp(layer, status.OrgEqp, orgEqp, false, lettering, status.Known);
        // The cursor goes to a defence-page row; a limb row (0..5); a stat row (6..8); fixed spots
        // for 9, 10 and 11; or, for 13, the chosen icon cell. Any other value shows no cursor.
        Vector2? chosenPoint = shown != null ? new Vector2(0, 50 + 16 * shown.Row)
            : status.Chosen is >= 0 and < 6 ? new Vector2(160, 28 + 16 * status.Chosen)
            : status.Chosen is >= 6 and < 9 ? new Vector2(152, 146 + 10 * (status.Chosen - 6))
            : status.Chosen switch { 9 => new Vector2(-4, 4), 10 => new Vector2(66, 4), 11 => new Vector2(-4, 12),
              13 => new Vector2((status.Icon & 7) * 16, 144 + (status.Icon >> 3) * 16 - 8), _ => null };
        if (chosenPoint is Vector2 at) {
            layer.Pin(shown != null ? OverlayPin.MenuInformationPlate : status.Chosen < 6 ? OverlayPin.ItemMenuBackdrop
                : status.Chosen < 9 ? OverlayPin.ItemMenuPane : OverlayPin.MenuInformationPlate);
            // The live arrow is used on the defence page and on limb rows, and the grey cursor
            // everywhere else.
            layer.Sprite(shown != null || status.Chosen < status.Limbs.Count ? "arrows_live" : "grey_cursor", 32, 48, 16, 16, at.X, at.Y, 16, 16);
        }
    }
    /// <summary>
    /// With both set, bag and box counts sit in two columns with the category names centred at x
    /// 159. Otherwise only the box counts are shown, with left-aligned names. At most 7 categories
    /// are drawn, and the count and limit arrays are read at the same indices.
    /// </summary>
    private static void ComposeCounts(OverlayLayer l, ItemMenuContainer c, HudLetteringLayout? lettering, bool both) {
        if (lettering == null) return;
        void Totals(string w, float x, float y, Vector4? tint = null) => lettering.DrawTo(l, "labels", w, x, y, tint);
        // The count is drawn in blue, right-aligned to the slash. The limit is right-aligned to
        // limitRight but never starts before the slash ends.
        void Count(int count, int limit, float countRight, float limitRight, float y) {
            string a = count.ToString(), b = limit.ToString();
            Totals(a, countRight - lettering.Width(a), y, BlueTint);
            Totals(c.Slash, countRight, y);
            Totals(b, Math.Max(limitRight - lettering.Width(b), countRight + lettering.Width(c.Slash)), y);
        }
        if (both) {
            Totals(c.BagWord, 57, 85);
            Totals(c.BoxWord, 186, 85);
            for (int i = 0; i < c.Categories.Length && i < 7; i++) {
                float y = 98 + 12 * i;
                Count(c.BagCounts[i], c.BagLimits[i], 77, 110, y);
                Totals(c.Categories[i], 159 - lettering.Width(c.Categories[i]) / 2, y);
                Count(c.BoxCounts[i], c.BoxLimits[i], 207, 247, y);
            }
        } else {
            Totals(c.BoxWord, 15, 73);
            for (int i = 0; i < c.Categories.Length && i < 7; i++) {
                float y = 85 + 12 * i;
                Totals(c.Categories[i], 22, y);
                Count(c.BoxCounts[i], c.BoxLimits[i], 96, 125, y);
            }
        }
    }

    /// <summary>
    /// Both colours are half-transparent, so the grid characters stay readable under the caret and
    /// the highlight.
    /// </summary>
    private static readonly Rgba32 NamingCaret = new(128, 204, 255, 128), NamingHighlight = new(26, 102, 179, 153);
}
