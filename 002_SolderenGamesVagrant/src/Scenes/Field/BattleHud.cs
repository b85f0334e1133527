/*
 * Draws the field battle's heads-up layer with Godot's `_Draw`. The owner pushes state through
 * public setters and methods; each stores what it is given and queues a redraw. `_PhysicsProcess`
 * advances on every second physics frame: it ages notices, slides target rows in, and moves and
 * pulses the banner. The owner calls `StepLabels` to age the praise and chain lines and the cue.
 * `_Draw` paints the world-anchored layers first (balloons, floating numbers, cue), then the
 * labels, the clock and the main panel, switching `FieldView.Pin` transforms between groups. The
 * static `Block`, `Reading` and `Bar` draw the same blocks on any canvas.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Solderen.Games.Vagrant;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Scenes.Field;

// The field battle's screen panel: the hp, mp and risk blocks, the body figure, the target
// rows, the shortcuts, statuses and notices, with FieldBattle driving the values through Set.
public sealed partial class BattleHud : RetailScreen
{
    /// <summary>
    /// Holds the small digits (x = 6 * d), the large digits (x = 64 + 8 * d), the slash, the dash
    /// shapes and the body figure's pieces; the figure and notices also read from it.
    /// </summary>
    private Texture2D _digits;
    private Texture2D _labels;
    private Texture2D _banner;
    private HudLettering _lettering;

    /// <summary>
    /// These are normally written through `Set`; assigning them directly does not queue a redraw. A
    /// `MaxHp` of 0 keeps `_Draw` from painting the whole lower panel.
    /// </summary>
    public int Hp;
    public int MaxHp;
    public int Mp;
    public int MaxMp;
    public int Risk;
    /// <summary>
    /// Picks the second set of figure pieces (index + 5) and makes the banner slide down; clearing
    /// it slides the banner back up.
    /// </summary>
    private bool _drawn;

    // Each limb's state, an index into LimbColours.
    private readonly int[] _limbs = new int[] { 4, 4, 4, 4, 4 };

    // The hp, mp and risk blocks: the bars' origins and their labels'.
    private static readonly Vector2I[] Blocks = [new(10, 18), new(80, 18), new(10, 22)];
    /// <summary>
    /// `Labels`, `LabelWidths` and `LabelColumns` share the block index. Each label is cut from row
    /// 0 of the labels texture, 9 high, at its column and width.
    /// </summary>
    private static readonly Vector2I[] Labels = [new(10, 10), new(80, 10), new(10, 26)];
    private static readonly int[] LabelWidths = [16, 18, 26];
    private static readonly int[] LabelColumns = [144, 160, 180];

    /// <summary>
    /// Indexed by block (hp, mp, risk). `Bar` fades each one toward `Light` as the bar fills.
    /// </summary>
    private static readonly Color[] BarColours =
        [Color.Color8(45, 224, 207), Color.Color8(220, 120, 159), Color.Color8(66, 207, 52)];
    /// <summary>
    /// The 66x5 background behind every bar, drawn even when the bar is empty.
    /// </summary>
    private static readonly Color Track = Color.Color8(0, 40, 64);
    private static readonly Color Light = Color.Color8(255, 240, 158);

    // The body figure's pieces: five at rest, five drawn.
    private static readonly Vector2I[] PieceAt = [
        new(8, 8), new(24, 8), new(16, 0), new(16, 8), new(8, 16), new(0, 8),
        new(24, 8), new(16, 0), new(16, 8), new(8, 16),
    ];
    /// <summary>
    /// `PieceAt`, `PieceSize` and `PieceSource` share indexes 0–9. Limb i uses index i at rest and
    /// i + 5 when drawn, so one limb colour serves both shapes.
    /// </summary>
    private static readonly Vector2I[] PieceSize = [
        new(12, 20), new(12, 18), new(12, 12), new(12, 14), new(28, 24),
        new(18, 20), new(16, 22), new(12, 12), new(12, 14), new(28, 24),
    ];
    private static readonly Vector2I[] PieceSource = [
        new(16, 184), new(32, 160), new(0, 160), new(0, 172), new(44, 160),
        new(12, 160), new(32, 184), new(0, 160), new(0, 172), new(44, 160),
    ];
    /// <summary>
    /// Indexed by `LimbState` 0–4. `_Draw` doubles each channel, so the last entry, Color8(24, 112,
    /// 104), is drawn at about (0.19, 0.88, 0.82).
    /// </summary>
    private static readonly Color[] LimbColours =
        [Color.Color8(88, 0, 24), Color.Color8(112, 64, 0), Color.Color8(120, 112, 8),
         Color.Color8(32, 104, 24), Color.Color8(24, 112, 104)];

    // The off-screen pointer's eight corners, clockwise from the top left.
    private static readonly Vector2[] PointerPoints = [
        new(-8, -8), new(0, -11), new(7, -8), new(10, 0),
        new(7, 7), new(0, 10), new(-8, 7), new(-11, 0),
    ];

    /// <summary>
    /// Indexed by grade 0–4. Entry 2 is never shown, because grade 2 prints `Praise[word]` instead.
    /// </summary>
    private static readonly string[] Grades = ["TOO   FAST!", "FAST!", "", "SLOW!", "TOO   SLOW!"];
    private static readonly string[] Praise =
        ["COOL!", "GOOD!", "EXCELLENT!", "RIGHT   ON!", "PERFECT!", "WELL   TIMED!", "NICE!", "GREAT!"];

    /// <summary>
    /// `BalloonCorners` gives a balloon's offset and size from its projected point, and
    /// `BalloonTexels` gives its source in the emotes texture. Both use the same index: side for
    /// plain kinds, 2 + side for kind 4, 4 + side for kind 6. Each pair shares a texel region,
    /// because side 1 is mirrored.
    /// </summary>
    private static readonly Rect2[] BalloonCorners = [
        new(-6, -22, 24, 23), new(-17, -22, 24, 23), new(-10, -29, 30, 30),
        new(-19, -29, 28, 30), new(-9, -16, 20, 13), new(-10, -16, 20, 13),
    ];
    private static readonly Rect2[] BalloonTexels = [
        new(64, 16, 24, 23), new(64, 16, 24, 23), new(121, 17, 30, 30),
        new(121, 17, 30, 30), new(160, 17, 20, 13), new(160, 17, 20, 13),
    ];
    /// <summary>
    /// Chosen by side for kinds 0–3 and 5, and by balloon index (2 or 3) for kind 4.
    /// </summary>
    private static readonly Vector2[] MarkOffsets = [new(-2, -16), new(-14, -16), new(0, -21), new(-7, -21)];

    /// <summary>
    /// Easing offsets in panel units: 0 means in place. The steps double up to 16, then grow by 24
    /// per step. `RowSlide` and `DrawShortcuts` index it from 15 down to 0.
    /// </summary>
    private static readonly int[] RowSteps = [0, 1, 2, 4, 8, 16, 32, 56, 80, 104, 128, 152, 176, 200, 224, 248];
    /// <summary>
    /// Unchosen right-hand rows run `BarDark` to `BarLight` from left to right; left-hand rows
    /// reverse that. A chosen row in either list runs `ChosenLight` to `ChosenDark`.
    /// </summary>
    private static readonly Color BarDark = Color.Color8(0, 4, 44);
    private static readonly Color BarLight = Color.Color8(0, 60, 102);
    private static readonly Color ChosenLight = Color.Color8(24, 84, 124);
    private static readonly Color ChosenDark = Color.Color8(4, 10, 48);
    private static readonly Color Pointer = Color.Color8(120, 116, 126);

    /// <summary>
    /// The first four entries are the left group and the last four the right. Entries with i % 4 of
    /// 0 or 2 have their text starting at the point with a square before it. Entries 1 and 3 are
    /// right-aligned to the point with a square after it.
    /// </summary>
    private static readonly Vector2[] ShortcutAt = [
        new(96, 109), new(70, 122), new(105, 122), new(80, 136),
        new(245, 109), new(213, 122), new(256, 122), new(222, 136),
    ];
    /// <summary>
    /// The four button icons, drawn with `MenuList`'s tints, slide right as the panel enters.
    /// </summary>
    private static readonly Vector2[] ShortcutButtons = [new(225, 108), new(216, 117), new(235, 117), new(225, 127)];
    private static readonly Color ShortcutGrey = Color.Color8(128, 128, 128);

    // A status's column on the status page.
    private static readonly Dictionary<int, int> StatusColumns = new()
        { [1] = 16, [6] = 32, [2] = 48, [7] = 64, [3] = 80, [8] = 96 };

    /// <summary>
    /// `_slide` runs 0–4 and sets the banner's y as `_slide` * 3 − 4 (−4 up to 8). `_pulse` grows
    /// by 128 each step once the banner rests. `_ticks` halves the physics rate.
    /// </summary>
    private int _slide;
    private int _pulse;
    private int _ticks;
    private bool _covered;
    /// <summary>
    /// Hides only the banner. The blocks and figure stay.
    /// </summary>
    public bool Covered
    {
        get => _covered;
        set { _covered = value; QueueRedraw(); }
    }
    private bool _figureHidden;
    private bool _bannerHidden;
    public bool BannerHidden { get => _bannerHidden; set { _bannerHidden = value; QueueRedraw(); } }

    /// <summary>The body figure goes for the screen.</summary>
    public bool FigureHidden { get => _figureHidden; set { _figureHidden = value; QueueRedraw(); } }
    private bool _acting;

    /// <summary>While acting, the panel's blocks, figure and banner are not drawn.</summary>
    public bool Acting
    {
        get => _acting;
        // Queues a redraw only on a real change, since the owner may set it every frame.
        set { if (_acting != value) { _acting = value; QueueRedraw(); } }
    }

    /// <summary>
    /// When both row lists are null, the body figure shows. The next `Targets` call then restarts
    /// the slide-in.
    /// </summary>
    private List<string> _parts;
    private int _chosen;
    private List<string> _leftParts;
    private int _leftChosen = -1;
    /// <summary>
    /// Counts up to 16 in `_PhysicsProcess` while any rows show. It resets only when rows appear
    /// from none, so calling `Targets` again with new choices does not replay the slide.
    /// </summary>
    private int _slideFrames;
    /// <summary>
    /// Projected again on every draw, so the pointer line follows a moving point.
    /// </summary>
    private Vector3? _aimedAt;
    private Func<Vector3, Vector2?> _aimProject;

    private Texture2D _emotes;
    private Texture2D _pointer;
    private Func<Vector3, Vector2?> _project;
    private List<(Vector3 Point, int Kind, int Side)> _balloons = new();

    private string[] _shortcuts;
    /// <summary>
    /// Starts empty, so any shortcut without a matching entry is drawn grey.
    /// </summary>
    private bool[] _shortcutUsable = [];
    private int _shortcutFrames;

    public Texture2D StatusPage;
    /// <summary>
    /// Sorted keys of `StatusColumns`, compared against new sets so unchanged statuses skip a
    /// redraw.
    /// </summary>
    private int[] _statuses = [];

    public Texture2D NoticePage;
    /// <summary>
    /// Counts panel steps; every 21st step, the queued notices move one place nearer to showing.
    /// </summary>
    private int _noticeClock;
    private readonly List<Notice> _notices = new();

    /// <summary>
    /// `Piece` and `Value` are regions of `NoticePage`. `Raised` picks the arrow tile. `Wait` is
    /// the number of reveal rounds left (≥ 0 queued, &lt; 0 shown). `Age` counts steps since
    /// showing, and the notice is removed at 61. `Lift` raises it from y 172.
    /// </summary>
    private sealed class Notice
    {
        public Rect2 Piece;
        public Rect2 Value;
        public bool Raised;
        public Color Colour;
        public int Wait;
        public int Age;
        public int Lift;
    }

    public void Configure(Texture2D digits, Texture2D labels, Texture2D banner,
        Texture2D emotes, HudLettering lettering, Texture2D pointer = null)
    {
        // `pointer` may be null; off-screen kind-4 balloons are then skipped rather than drawn as
        // pointers.
        _emotes = emotes;
        _pointer = pointer;
        _digits = digits; _labels = labels; _banner = banner; _lettering = lettering;
    }

    /// <summary>FieldBattle pushes its state here.</summary>
    public void Set(int hp, int maxHp, int mp, int maxMp, int risk, bool drawn,
        IReadOnlyList<(int Hp, int Most)> limbs)
    {
        // Limbs are compared after bucketing by `LimbState`. For example, with a most of 100, hp
        // falling from 60 to 30 stays in state 2 and by itself triggers no redraw.
        var changed = hp != Hp || maxHp != MaxHp || mp != Mp || maxMp != MaxMp || risk != Risk
            || drawn != _drawn;
        (Hp, MaxHp, Mp, MaxMp, Risk, _drawn) = (hp, maxHp, mp, maxMp, risk, drawn);
        // Only the first min(5, limbs.Count) limbs are updated; the rest keep their previous
        // state, which starts at 4 (full).
        for (var i = 0; i < _limbs.Length && i < limbs.Count; i++)
        {
            var state = LimbState(limbs[i].Hp, limbs[i].Most);
            changed |= state != _limbs[i];
            _limbs[i] = state;
        }
        if (changed) QueueRedraw();
    }

    /// <summary>The target rows: the right-hand list and, optionally, a left-hand one.</summary>
    public void Targets(List<string> parts, int chosen, List<string> left = null, int leftChosen = -1)
    {
        // Resets the slide only when entering from no rows at all.
        if (_parts == null && _leftParts == null) _slideFrames = 0;
        _parts = parts;
        _chosen = chosen;
        _leftParts = left;
        _leftChosen = leftChosen;
        QueueRedraw();
    }

    /// <summary>The point the chosen row's pointer line runs to.</summary>
    public void AimedAt(Vector3? point, Func<Vector3, Vector2?> project = null)
    {
        _aimedAt = point;
        _aimProject = project;
        QueueRedraw();
    }

    /// <summary>The praise or grade line: Praise[word] when the grade is 2, else Grades[grade].</summary>
    public void Timing(int grade, int word)
    {
        // `At` starts at 0, so a new grade restarts the runout even while an older line is
        // showing.
        _timing = (grade, word, 0);
        QueueRedraw();
    }

    /// <summary>A chain's count, printed under the praise line.</summary>
    public void Chains(int count)
    {
        _chains = (count, 0);
        QueueRedraw();
    }

    /// <summary>One frame of the praise and count lines' runout and the cue's countdown.</summary>
    public void StepLabels()
    {
        // The grade line lives for 46 steps (`At` 0–45) and the chain line for 91 (0–90). Each is
        // cleared to null after its last step.
        if (_timing is { } timing)
            _timing = timing.At + 1 < 46 ? (timing.Grade, timing.Word, timing.At + 1) : null;
        if (_chains is { } chains)
            _chains = chains.At + 1 < 91 ? (chains.Count, chains.At + 1) : null;
        // The cue is cleared on the step its frames reach 0. At 0 already, nothing changes.
        if (_cueFrames > 0 && --_cueFrames == 0) _cueAt = null;
        QueueRedraw();
    }

    private (int Grade, int Word, int At)? _timing;
    private (int Count, int At)? _chains;

    /// <summary>
    /// `Slide` returns these for ages 0–3 entering, and by remaining age when leaving. For example,
    /// with end 45: age 0 gives 64, age 42 gives 1, and age 45 gives 64 again.
    /// </summary>
    private static readonly int[] SlideIn = [64, 16, 4, 1];
    private static readonly Color[] GradeColours =
        [new(0, 1, 1), new(.25f, 1, .75f), new(.5f, 1, .5f), new(.75f, 1, .25f), new(1, 1, 0)];

    private void DrawTimingLabels()
    {
        // The lines slide in over their first frames and out over their last.
        static float Slide(int age, int end, bool enter)
            => age < 4 && enter ? SlideIn[age] : age > end - 4 ? SlideIn[Math.Clamp(end - age, 0, 3)] : 0;
        // Needs the labels texture loaded, even though the lines are drawn with `_lettering`.
        if (_labels == null) return;
        DrawSetTransform(FieldView.Pin(Size, 0).Item2, 0, null);
        if (_timing is { } timing)
        {
            var text = timing.Grade == 2 ? Praise[timing.Word] : Grades[timing.Grade];
            // Centred on x 44 in panel units. The slide is subtracted, so the line enters from the
            // left and leaves the same way.
            var x = 44 - Slide(timing.At, 45, true) - _lettering.Width(text) / 2f;
            _lettering.Draw(this, text, new Vector2(x, 48), Unit, GradeColours[timing.Grade]);
        }
        if (_chains is { } chains)
        {
            var text = chains.Count == 1 ? "1 CHAIN" : chains.Count + " CHAINS";
            // Only a count of 1 slides in. Higher counts appear in place and slide only on the way
            // out.
            var x = 44 - Slide(chains.At, 90, chains.Count == 1) - _lettering.Width(text) / 2f;
            // Channels above 1 in a modulate colour brighten the lettering past its texture
            // colours.
            _lettering.Draw(this, text, new Vector2(x, 64), Unit,
                new Color(1.25f, .5f, .125f));
        }
        DrawSetTransform(Vector2.Zero, 0, null);
    }

    // The chain cue drawn over the landing point until its frames run out.
    public Texture2D ChainCue { get; set; }
    private Vector2? _cueAt;
    private int _cueFrames;

    /// <summary>Rests the cue over the head's projected point for the given frames.</summary>
    public void Cue(Vector3 head, int frames, Func<Vector3, Vector2?> project)
    {
        // A point the projector cannot place (null) gives no cue.
        if (project(head) is not { } screen) return;
        var (unit, pin) = FieldView.Pin(GetViewportRect().Size, 1);
        // Converts screen pixels to panel units. `??=` keeps the first landing point while a cue
        // is active, and later calls only add frames.
        _cueAt ??= ((screen - pin) / unit).Round();
        _cueFrames += frames;
        QueueRedraw();
    }

    private void DrawCue()
    {
        if (ChainCue == null || _cueAt is not { } uiPos) return;
        var (unit, pin) = FieldView.Pin(GetViewportRect().Size, 1);
        // Too near the top, the cue moves down and aside to stay onscreen.
        if (uiPos.Y < 40)
        {
            // Mirrors the point about y 40 and shifts it sideways by the same amount. For example,
            // Y 30 becomes 50, and X grows by 10 unless X + 10 reaches 288, in which case it
            // shrinks by 10.
            var below = 40 - uiPos.Y;
            uiPos.Y = 40 + below;
            uiPos.X += uiPos.X + below < 288 ? below : -below;
        }
        DrawSetTransform(pin, 0, unit);
        // The 22x32 cue is anchored by its bottom centre at the point.
        DrawTextureRect(ChainCue, new Rect2(uiPos.X - 11, uiPos.Y - 32, 22, 32), false,
            new Color(1.875f, .5f, .25f));
        DrawSetTransform(Vector2.Zero, 0, null);
    }

    /// <summary>The floating numbers: a point, its value and how far its digits have risen.</summary>
    public void Numbers(List<(Vector3, int, int)> numbers, Func<Vector3, Vector2?> project)
    {
        _numbers = numbers;
        _numberProject = project;
        QueueRedraw();
    }

    private List<(Vector3 Point, int Number, int Rise)> _numbers = new();
    private Func<Vector3, Vector2?> _numberProject;

    private void DrawNumbers()
    {
        // Nothing is drawn until `Numbers` has supplied a projector and at least one entry.
        if (_digits == null || _numberProject == null || _numbers.Count == 0) return;
        var (unit, pin) = FieldView.Pin(GetViewportRect().Size, 1);
        DrawSetTransform(pin, 0, unit);
        foreach (var (point, number, rise) in _numbers)
            if (_numberProject(point) is { } screen)
            {
                var at = ((screen - pin) / unit).Round();
                var digits = number.ToString();
                // Centres the digits at 6 units each. For example, "123" gives (18 + 1) / 2 = 9,
                // so the first digit starts 9 left of the point.
                var left = at.X - (digits.Length * 6 + 1) / 2;
                // Each digit rises two frames behind the one before it.
                for (var i = 0; i < digits.Length; i++)
                {
                    var digit = digits[i] - '0';
                    // Lift falls from 6 to 0 as rise grows, so each digit settles at at.Y − 6. For
                    // example, with rise 4, digit 0 is lifted 2 and digit 1 is lifted 4.
                    var lift = Math.Clamp(6 - (rise - i * 2), 0, 6);
                    DrawTextureRectRegion(_digits, new Rect2(new Vector2(left + i * 6, at.Y - 6 - lift), new Vector2(7, 12)),
                        new Rect2(64 + 8 * digit, 0, 7, 12), null, false, true);
                }
            }
        DrawSetTransform(Vector2.Zero, 0, null);
    }

    /// <summary>The speech balloons: a point, the balloon's kind and its side.</summary>
    public void Balloons(List<(Vector3, int, int)> balloons, Func<Vector3, Vector2?> project)
    {
        _balloons = balloons;
        _project = project;
        QueueRedraw();
    }

    private void DrawBalloons()
    {
        if (_emotes == null || _project == null || _balloons.Count == 0) return;
        var (unit, pin) = FieldView.Pin(GetViewportRect().Size, 1);
        DrawSetTransform(pin, 0, unit);
        foreach (var (point, kind, side) in _balloons)
        {
            if (_project(point) is not { } screen) continue;
            var at = ((screen - pin) / unit).Round();
            // Kinds other than 4 skip the clamping. A kind-4 point that stays on screen falls
            // through to a normal balloon.
            if (kind == 4)
            {
                // Off screen, kind 4 becomes a pointer clamped to the edge it left by.
                var edges = 0;
                // Edge bits: 1 left, 2 right, 4 top, 8 bottom. Top is clamped to 40 only beside a
                // side edge. A point above y 8 elsewhere is moved to 40, while one between 8 and
                // 40 counts as on screen.
                if (at.X < 16) { at.X = 16; edges = 1; }
                if (at.X > 304) { at.X = 304; edges |= 2; }
                if (edges != 0)
                {
                    if (at.Y < 40) { at.Y = 40; edges |= 4; }
                }
                else if (at.Y < 8) { at.Y = 40; edges = 4; }
                if (at.Y > 208) { at.Y = 208; edges |= 8; }
                if (edges != 0)
                {
                    // Maps each edge combination to one of the eight pointer directions, clockwise
                    // from the top. Combinations that cannot occur fall to −1.
                    var direction = edges switch
                    {
                        4 => 0, 6 => 1, 2 => 2, 10 => 3, 8 => 4, 9 => 5, 1 => 6, 5 => 7, _ => -1,
                    };
                    if (direction < 0 || _pointer == null) continue;
                    var size = _pointer.GetSize();
                    Vector2 Uv(float x, float y) => new(x / size.X, y / size.Y);
                    // `+` binds tighter than `&`, so the corners are (direction + 2k) mod 8. Even
                    // directions give the axis-aligned square (−8,−8)…(7,7). Odd ones give the
                    // diamond (0,−11),(10,0),(0,10),(−11,0). The texture's (48,48) corner lands on
                    // the pointed-to side.
                    DrawPrimitive([at + PointerPoints[direction], at + PointerPoints[direction + 2 & 7],
                        at + PointerPoints[direction + 4 & 7], at + PointerPoints[direction + 6 & 7]],
                        [Colors.White, Colors.White, Colors.White, Colors.White],
                        [Uv(48, 48), Uv(64, 48), Uv(64, 64), Uv(48, 64)], _pointer);
                    continue;
                }
            }
            if (kind == 7)
            {
                // Kind 7 is a single 7x12 glyph above the point, with no balloon.
                DrawTextureRectRegion(_emotes, new Rect2(at + new Vector2(0, -22), new Vector2(7, 12)),
                    new Rect2(183, 17, 7, 12), null, false, true);
                continue;
            }
            // For example, kind 6 on side 1 uses index 5, kind 4 on side 0 uses index 2, and kinds
            // 0–3 and 5 use index 0 or 1.
            var index = kind == 6 ? 4 + side : kind == 4 ? 2 + side : side;
            var corner = BalloonCorners[index];
            var source = BalloonTexels[index];
            var rect = new Rect2(at + corner.Position, corner.Size);
            // Side 1 flips the balloon horizontally.
            if (side == 1)
                rect = new Rect2(rect.Position + new Vector2(rect.Size.X, 0), new Vector2(-rect.Size.X, rect.Size.Y));
            DrawTextureRectRegion(_emotes, rect, source, null, false, true);
            // Kinds 6 and above have no marks.
            if (kind > 5) continue;
            // The marks inside: kind dots for kinds up to 3, one glyph for 4 and 5, placed with
            // packed 16-bit coordinate sums.
            var mark = MarkOffsets[kind == 4 ? index : side];
            var tile = kind <= 3 ? new Rect2(90, 18, 5, 5)
                : kind == 4 ? new Rect2(152, 17, 7, 12) : new Rect2(152, 32, 16, 16);
            // Kinds 1–3 draw that many dots (kind 0 draws none), and kinds 4 and 5 one glyph each.
            for (var i = 0; i < (kind <= 3 ? kind : 1); i++)
            {
                // Dots sit 6 apart in x. The kind-5 glyph is nudged 2 right and 3 up.
                var x = kind <= 3 ? i * 6 : kind == 5 ? 2 : 0;
                var y = kind == 5 ? -3 : 0;
                var packed = ((int)at.Y << 16 | (int)at.X & 0xffff)
                    + ((int)mark.Y << 16 | (int)mark.X & 0xffff)
                    + (y << 16 | x & 0xffff);
                DrawTextureRectRegion(_emotes, new Rect2(new Vector2((short)packed, (short)(packed >> 16)), tile.Size),
                    tile, null, false, true);
            }
        }
        DrawSetTransform(Vector2.Zero, 0, null);
    }

    /// <summary>
    /// Row 0 at frame 0 uses index 7 (56 units). Each frame lowers the index by 2, so row r settles
    /// once frames reach r + 4, each row one frame behind the one above. For example, row 3 starts
    /// at index 13 (200 units).
    /// </summary>
    private static float RowSlide(int row, int frames)
        => RowSteps[Math.Clamp(7 + 2 * row - 2 * frames, 0, 15)];

    private void Parts()
    {
        var unit = Unit;
        // Both lists share a top centred on y 122 by the longer list. For example, 4 rows give a
        // top of 100, with rows 11 apart and 8 high.
        var top = MathF.Round(122 - 5.5f * Math.Max(_parts?.Count ?? 0, _leftParts?.Count ?? 0));
        for (var i = 0; _parts != null && i < _parts.Count; i++)
        {
            var y = top + 11 * i;
            var chosen = i == _chosen;
            var slide = RowSlide(i, _slideFrames);
            var (left, right) = chosen ? (ChosenLight, ChosenDark) : (BarDark, BarLight);
            // Right-hand rows fill x 248–320 and slide in from the right.
            DrawPolygon([new Vector2(248 + slide, y) * unit, new Vector2(320 + slide, y) * unit,
                new Vector2(320 + slide, y + 8) * unit, new Vector2(248 + slide, y + 8) * unit],
                [left, right, right, left]);
            // Pointer lines wait until the chosen row has settled, so they never trail a moving
            // row.
            if (chosen && slide == 0)
            {
                DrawLine(new Vector2(226, y + 4) * unit, new Vector2(248, y + 4) * unit, Pointer, Math.Max(1, unit.Y));
                // The projected screen point is shifted by the same `Pin` offset as the current
                // transform, so both ends share one pixel space.
                if (_aimedAt is { } aimed && _aimProject?.Invoke(aimed) is { } screen)
                    DrawLine(new Vector2(226, y + 4) * unit, screen - FieldView.Pin(Size, 2).Item2,
                        Pointer, Math.Max(1, unit.Y));
            }
            Letter(_parts[i], new Vector2(256 + slide, y - 1));
        }
        // The left-hand list also needs the labels texture.
        if (_leftParts == null || _labels == null) return;
        // Left-hand rows use `Pin(…, 0)`'s offset, where the right-hand ones use the `Pin(…, 2)`
        // transform that `_Draw` set.
        DrawSetTransform(FieldView.Pin(Size, 0).Item2, 0, null);
        for (var i = 0; i < _leftParts.Count; i++)
        {
            var y = top + 11 * i;
            var chosen = i == _leftChosen;
            // A negative offset slides these rows in from the left.
            var slide = -RowSlide(i, _slideFrames);
            var (left, right) = chosen ? (ChosenLight, ChosenDark) : (BarLight, BarDark);
            DrawPolygon([new Vector2(0 + slide, y) * unit, new Vector2(72 + slide, y) * unit,
                new Vector2(72 + slide, y + 8) * unit, new Vector2(0 + slide, y + 8) * unit],
                [left, right, right, left]);
            if (chosen && slide == 0)
            {
                DrawLine(new Vector2(72, y + 4) * unit, new Vector2(94, y + 4) * unit, Pointer, Math.Max(1, unit.Y));
                if (_aimedAt is { } aimed && _aimProject?.Invoke(aimed) is { } screen)
                    DrawLine(new Vector2(94, y + 4) * unit, screen - FieldView.Pin(Size, 0).Item2,
                        Pointer, Math.Max(1, unit.Y));
            }
            var width = _lettering.Width(_leftParts[i]);
            // Right-aligned so each name ends at x 64 inside its 72-wide strip.
            _lettering.Draw(this, _leftParts[i], new Vector2(64 - width + slide, y - 1), unit, null);
        }
    }

    /// <summary>The shortcut names by button, left group first, and whether each can be used.</summary>
    public void Shortcuts(string[] names, bool[] usable, int frames)
    {
        // Clearing an already clear set does nothing. A null `names` with shortcuts showing clears
        // them.
        if (names == null && _shortcuts == null) return;
        (_shortcuts, _shortcutUsable, _shortcutFrames) = (names, usable, frames);
        QueueRedraw();
    }

    private void DrawShortcuts()
    {
        if (_shortcuts == null || _labels == null) return;
        var unit = Unit;
        // The slide is driven by the caller's frames, since nothing here advances
        // `_shortcutFrames`. For example, frames 0 uses index 11 (152 units), and frames 11 or
        // more places the panel.
        float slide = RowSteps[Math.Clamp(11 - _shortcutFrames, 0, 15)];
        DrawSetTransform(FieldView.Pin(Size, 1).Item2, 0, null);
        // The frame slides in from the left and the buttons from the right, matching the left and
        // right name groups.
        FieldView.Sprite(this, _labels, new Rect2(184, 160, 31, 30), new Vector2(72 - slide, 110), Unit, null);
        for (var i = 0; i < 4; i++)
            FieldView.Sprite(this, _labels, new Rect2(16 * i, 128, 16, 16), ShortcutButtons[i] + new Vector2(slide, 0),
                Unit, MenuList.ButtonTints[i]);
        for (var i = 0; i < 8 && i < _shortcuts.Length; i++)
        {
            var name = _shortcuts[i];
            // An empty name leaves its slot blank.
            if (name.Length == 0) continue;
            var shift = i < 4 ? -slide : slide;
            var colour = i < _shortcutUsable.Length && _shortcutUsable[i] ? Colors.White : ShortcutGrey;
            var at = ShortcutAt[i] + new Vector2(shift, 0);
            if (i % 4 is 0 or 2)
            {
                DrawRect(new Rect2(new Vector2(at.X - 4, at.Y + 4) * unit, unit * 1.5f), colour);
                _lettering.Draw(this, name, at, unit, colour);
            }
            else
            {
                var width = _lettering.Width(name);
                _lettering.Draw(this, name, new Vector2(at.X - width, at.Y), unit, colour);
                DrawRect(new Rect2(new Vector2(at.X + 2, at.Y + 4) * unit, unit * 1.5f), colour);
            }
        }
    }

    /// <summary>The status icons for the set bits, in status order.</summary>
    public void ShowStatuses(uint statuses)
    {
        var shown = new List<int>();
        // Tests each known status's bit through `FieldBattle.StatusBit`. Sorting gives the order
        // 1, 2, 3, 6, 7, 8 however the keys enumerate.
        foreach (var status in StatusColumns.Keys)
            if ((statuses >> FieldBattle.StatusBit(status) & 1) != 0) shown.Add(status);
        shown.Sort();
        if (shown.SequenceEqual(_statuses)) return;
        _statuses = shown.ToArray();
        QueueRedraw();
    }

    private void DrawStatuses()
    {
        if (StatusPage == null) return;
        for (var i = 0; i < _statuses.Length; i++)
            FieldView.Sprite(this, StatusPage, new Rect2(StatusColumns[_statuses[i]], 16, 16, 16),
                new Vector2(169 + 16 * i, 8), Unit, null);
    }

    // A limb's state from its hp against its most: 0 under 2 hp, then by quarters up to full.
    private static int LimbState(int hp, int most)
    {
        // For example, with a most of 100: hp 1 gives 0, hp 24 gives 1, hp 25–74 gives 2, hp 75–99
        // gives 3, and hp 100 gives 4. A most of 0 with hp ≥ 2 gives 4.
        if (hp < 2) return 0;
        if (4 * hp < most) return 1;
        if (4 * hp < 3 * most) return 2;
        return hp < most ? 3 : 4;
    }

    /// <summary>Queues a notice; each waits its turn before it shows.</summary>
    public void AddNotice(Rect2 piece, Rect2 value, bool raised, Color colour)
        => _notices.Add(new Notice
            { Piece = piece, Value = value, Raised = raised, Colour = colour, Wait = _notices.Count });

    /// <summary>
    /// Counts notices that have shown and not yet aged out.
    /// </summary>
    public int NoticesShown => _notices.FindAll(n => n.Wait < 0).Count;

    private void StepNotices()
    {
        if (_notices.Count == 0) return;
        // For example, three notices added together get `Wait` 0, 1 and 2. They show after 21, 42
        // and 63 steps.
        if (++_noticeClock >= 21)
        {
            _noticeClock = 0;
            for (var i = 0; i < _notices.Count; i++)
                if (_notices[i].Wait >= 0 && --_notices[i].Wait == -1)
                    // A new notice shows: the ones before it move up.
                    for (var j = 0; j < i; j++) _notices[j].Lift += 10;
        }
        // Walks backwards, so `RemoveAt` does not skip the next notice.
        for (var i = _notices.Count - 1; i >= 0; i--)
            if (_notices[i].Wait < 0 && ++_notices[i].Age >= 61) _notices.RemoveAt(i);
        QueueRedraw();
    }

    private void DrawNotices()
    {
        // Runs under the `Pin(…, 0)` transform that `_Draw` sets before calling it.
        if (NoticePage == null || _digits == null) return;
        var unit = Unit;
        foreach (var notice in _notices)
        {
            if (notice.Wait >= 0) continue;
            float y = 172 - notice.Lift;
            var x = 8f;
            FieldView.Sprite(this, NoticePage, notice.Piece, new Vector2(x, y), unit, notice.Colour);
            // Lays the parts out left to right: the piece, a 2-unit gap, the value, another gap,
            // the arrow tile, then 7 units on the small-digit region that `Reading` uses for 1.
            x += 2 + notice.Piece.Size.X;
            FieldView.Sprite(this, NoticePage, notice.Value, new Vector2(x, y), unit, notice.Colour);
            x += 2 + notice.Value.Size.X;
            FieldView.Sprite(this, NoticePage, new Rect2(notice.Raised ? 128 : 120, 208, 8, 8),
                new Vector2(x, y - 1), unit, notice.Colour);
            x += 7;
            FieldView.Sprite(this, _digits, new Rect2(6, 0, 6, 10), new Vector2(x, y - 1), unit, notice.Colour);
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        // The panel steps every second physics frame.
        if ((++_ticks & 1) != 0) return;
        StepNotices();
        // Stops at 16, past the point where any index `RowSlide` needs can still be above 0.
        if ((_parts != null || _leftParts != null) && _slideFrames < 16)
        {
            _slideFrames++;
            QueueRedraw();
        }
        var was = _slide;
        // While drawn, the banner takes four steps to slide down, with the pulse reset, then
        // pulses. Once no longer drawn, it slides back up. It keeps redrawing while shown, so the
        // pulse animates.
        if (_drawn && _slide < 4)
        {
            _slide++;
            _pulse = 0;
        }
        else if (!_drawn && _slide > 0) _slide--;
        else if (_slide > 0) _pulse += 128;
        if (_slide > 0 || was != _slide) QueueRedraw();
    }

    /// <summary>
    /// The panel's unit scale, taken from `Pin(…, 0)` for every group.
    /// </summary>
    private Vector2 Unit => FieldView.Pin(Size, 0).Item1;

    /// <summary>The clock's hours, minutes and seconds; null hides it.</summary>
    public (int M, int S, int H)? Timer
    {
        get => _timer;
        set
        {
            // Setting the same time each frame does not queue a redraw.
            if (_timer == value) return;
            _timer = value;
            QueueRedraw();
        }
    }
    private (int M, int S, int H)? _timer;

    public override void _Draw()
    {
        // The world-anchored layers and the timing lines are drawn before the early return below,
        // so they show even while `Acting`.
        DrawBalloons();
        DrawNumbers();
        DrawCue();
        DrawTimingLabels();
        if (_timer is { } timer && _labels != null)
        {
            DrawSetTransform(FieldView.Pin(Size, 1).Item2, 0, null);
            // Printed in field order M, S, H, two digits each.
            Letter($"{timer.M:d2}:{timer.S:d2}:{timer.H:d2}", new Vector2(128, 200));
        }
        // Everything below needs both textures and a nonzero `MaxHp`, and is hidden while
        // `Acting`.
        if (_digits == null || _labels == null || MaxHp == 0 || Acting) return;
        DrawSetTransform(FieldView.Pin(Size, 0).Item2, 0, null);
        DrawNotices();
        // Risk is shown against a most of 100. At 0, a text line replaces its block.
        if (Risk != 0) Block(2, Risk, 100);
        else Letter("RISK  ZERO", new Vector2(12, 22));
        Block(1, Mp, MaxMp);
        Block(0, Hp, MaxHp);
        DrawStatuses();
        // Target rows use `Pin(…, 2)`. `DrawShortcuts` then sets its own `Pin(…, 1)`.
        DrawSetTransform(FieldView.Pin(Size, 2).Item2, 0, null);
        if (_parts != null || _leftParts != null) Parts();
        DrawShortcuts();
        DrawSetTransform(FieldView.Pin(Size, 0).Item2, 0, null);
        // The body figure, hidden while target rows show.
        for (var i = 4; i >= 0 && _parts == null && _leftParts == null && !FigureHidden; i--)
        {
            var piece = i + (_drawn ? 5 : 0);
            var colour = LimbColours[_limbs[i]];
            FieldView.Sprite(this, _digits, new Rect2(PieceSource[piece], PieceSize[piece]),
                new Vector2(8, 184) + PieceAt[piece], Unit, new Color(colour.R * 2, colour.G * 2, colour.B * 2));
        }
        // The banner slides down while drawn and pulses once in place.
        if (_slide > 0 && _banner != null && !Covered && !BannerHidden)
        {
            // `_pulse` & 2047 covers half a sine period: the value rises from 0 to 128 and back,
            // then wraps every 16 steps. Adding it to the whole int changes only the red byte,
            // since 64 + 128 stays below 256. For example, `_pulse` 1024 gives red 192/128 = 1.5,
            // while green and blue stay at 0.5.
            var glow = 0x404040 + (int)(Mathf.Sin((_pulse & 2047) * Mathf.Tau / 4096) * 4096) / 32;
            var r = (glow & 255) / 128f;
            var g = (glow >> 8 & 255) / 128f;
            var b = (glow >> 16 & 255) / 128f;
            DrawSetTransform(FieldView.Pin(Size, 2).Item2, 0, null);
            FieldView.Sprite(this, _banner, new Rect2(0, 0, 73, 10), new Vector2(236, _slide * 3 - 4), Unit,
                new Color(r, g, b));
        }
        DrawSetTransform(Vector2.Zero, 0, null);
    }

    /// <summary>
    /// Draws on this panel with its own textures and unit.
    /// </summary>
    private void Block(int i, int value, int most) => Block(this, _labels, _digits, i, value, most, Unit);

    /// <summary>One of the hp (0), mp (1) and risk (2) blocks: its label, digits and bar; an
    /// unknown value shows dashes and a full bar.</summary>
    public static void Block(CanvasItem canvas, Texture2D labels, Texture2D digits, int i, int value, int most,
        Vector2 unit, bool known = true)
    {
        // The label is always drawn, known value or not.
        canvas.DrawTextureRectRegion(labels, new Rect2(Labels[i] * unit, new Vector2(LabelWidths[i], 9) * unit),
            new Rect2(LabelColumns[i], 0, LabelWidths[i], 9), null, false, true);
        if (!known)
        {
            // For hp and mp, three 6x9 small dash regions run left from x + 56, then the slash.
            // For risk, and after the slash, three 7x10 large regions run left, one unit higher.
            // All are drawn over a full bar.
            var at = i == 2 ? new Vector2(Blocks[i].X + 54, Blocks[i].Y + 3)
                : new Vector2(Blocks[i].X + 56, Blocks[i].Y - 8);
            if (i != 2)
            {
                for (var c = 0; c < 3; c++)
                {
                    canvas.DrawTextureRectRegion(digits, new Rect2(at * unit, new Vector2(6, 9) * unit),
                        new Rect2(228, 0, 6, 9), null, false, true);
                    at.X -= 5;
                }
                canvas.DrawTextureRectRegion(digits, new Rect2((at + new Vector2(0, 2)) * unit, new Vector2(5, 10) * unit),
                    new Rect2(32, 11, 5, 10), null, false, true);
                at.X -= 7;
            }
            at.Y--;
            for (var c = 0; c < 3; c++)
            {
                canvas.DrawTextureRectRegion(digits, new Rect2(at * unit, new Vector2(7, 10) * unit),
                    new Rect2(234, 0, 7, 10), null, false, true);
                at.X -= 6;
            }
            Bar(canvas, Blocks[i], 1, 1, BarColours[i], unit);
            return;
        }
        if (i == 2)
        {
            var at = new Vector2(Blocks[i].X + 54, Blocks[i].Y + 3);
            // Digits are drawn right to left from x + 54, with negatives shown as 0. The do-while
            // still prints a single 0. For example, 47 puts 7 at x + 54 and 4 at x + 48.
            var rest = Math.Max(0, value);
            do
            {
                canvas.DrawTextureRectRegion(digits, new Rect2(at * unit, new Vector2(7, 12) * unit),
                    new Rect2(64 + 8 * (rest % 10), 0, 7, 12), null, false, true);
                at.X -= 6;
                rest /= 10;
            } while (rest != 0);
            Bar(canvas, Blocks[i], value, most, BarColours[i], unit);
            return;
        }
        Reading(canvas, digits, Blocks[i], value, most, BarColours[i], unit);
    }

    /// <summary>A value over its most, right-aligned, with its bar.</summary>
    public static void Reading(CanvasItem canvas, Texture2D digits, Vector2I at, int value, int most, Color colour,
        Vector2 unit)
    {
        // Right to left: kind 0 the small digits, kind 1 the large.
        void Number(int kind, Vector2 to, int number)
        {
            number = Math.Max(0, number);
            do
            {
                var d = number % 10;
                FieldView.Sprite(canvas, digits, kind == 0 ? new Rect2(6 * d, 0, 6, 10) : new Rect2(64 + 8 * d, 0, 7, 12),
                    to, unit, null);
                to.X -= 5 + kind;
                number /= 10;
            } while (number != 0);
        }
        // The slash sits left of the most's digits. For example, a most of 250 has 3 digits, so
        // the slash is at x + 41. The most's small digits end at x + 56, and the value's large
        // digits end at the slash − 7.
        float slash = at.X + 56 - 5 * Math.Max(1, Math.Max(0, most).ToString().Length);
        // The value is drawn 2 units above the most, and the slash 2 below the most's top.
        Number(1, new Vector2(slash - 7, at.Y - 10), value);
        FieldView.Sprite(canvas, digits, new Rect2(32, 11, 5, 10), new Vector2(slash, at.Y - 8 + 2), unit, null);
        Number(0, new Vector2(at.X + 56, at.Y - 8), most);
        Bar(canvas, at, value, most, colour, unit);
    }

    private static void Bar(CanvasItem canvas, Vector2I at, int value, int most, Color colour, Vector2 unit)
    {
        canvas.DrawRect(new Rect2(at * unit, new Vector2(66, 5) * unit), Track);
        if (most <= 0 || value <= 0) return;
        // Rounds the fill up and caps it at 64. For example, 1 of 100 fills 1, and 50 of 100 fills
        // (3200 + 99) / 100 = 32.
        var fill = Math.Min(64, (value * 64 + most - 1) / most);
        var lit = colour.Lerp(Light, fill / 64f);
        var from = new Vector2(at.X + 1, at.Y + 1);
        // The gradient runs from the lit colour at the left edge to the base colour at the fill's
        // end, so a fuller bar starts brighter.
        canvas.DrawPolygon([from * unit, (from + new Vector2(fill, 0)) * unit,
            (from + new Vector2(fill, 3)) * unit, (from + new Vector2(0, 3)) * unit],
            [lit, colour, colour, lit]);
    }

    /// <summary>
    /// Lets other screens tint hp and mp like these bars.
    /// </summary>
    public static Color HpColour => BarColours[0];
    public static Color MpColour => BarColours[1];

    /// <summary>
    /// Draws untinted at the panel scale, under whatever transform is current.
    /// </summary>
    private void Letter(string text, Vector2 at) => _lettering.Draw(this, text, at, Unit, null);
}
