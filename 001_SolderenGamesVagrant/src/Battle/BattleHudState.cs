using System.Numerics;

namespace Solderen.Games.Vagrant.Battle;

/// <summary>The live battle HUD's model: the same latest-wanted-state shape as the field HUD, so
/// the per-frame pokes only ever land here, and Step30Hz advances the slides, banner pulse and
/// notice queue.</summary>
public sealed class BattleHudState
{
    /// <summary>Slide offsets by step for the part rows and the shortcut column.</summary>
    public static readonly int[] RowSteps = { 0, 1, 2, 4, 8, 16, 32, 56, 80, 104, 128, 152, 176, 200, 224, 248 };
    /// <summary>
    /// Indexed by frames into the entry, or by frames left before the end on exit; see TimingSlide.
    /// </summary>
    public static readonly int[] SlideIn = { 64, 16, 4, 1 };
    public static readonly string[] Grades = { "TOO   FAST!", "FAST!", "", "SLOW!", "TOO   SLOW!" };
    public static readonly string[] Praise = { "COOL!", "GOOD!", "EXCELLENT!", "RIGHT   ON!", "PERFECT!", "WELL   TIMED!", "NICE!", "GREAT!" };
    public static readonly IReadOnlyDictionary<int, int> StatusColumns = new Dictionary<int, int>
    {
        [1] = 16, [6] = 32, [2] = 48, [7] = 64, [3] = 80, [8] = 96,
    };
    /// <summary>
    /// Counts steps toward the queue's next tick at 21. It keeps its count while the queue is
    /// empty, so the first tick for a new box can come sooner.
    /// </summary>
    private int _noticeClock;

    /// <summary>The per-limb pip states, 0 (cut) through 4 (full); see <see cref="LimbState"/>.</summary>
    private readonly int[] _limbs = { 4, 4, 4, 4, 4 };
    private int[] _statuses = Array.Empty<int>();
    private readonly List<BattleHudNotice> _notices = new();

    /// <summary>Limb pips are five-state: 0 below two points, then 1 under a quarter, 2 under
    /// three quarters, 3 short of full and 4 at full.</summary>
    public static int LimbState(int hp, int most) =>
        hp < 2 ? 0 : 4 * hp < most ? 1 : 4 * hp < 3 * most ? 2 : hp < most ? 3 : 4;

    /// <summary>Body bars run against the 64px frame width.</summary>
    public static int BarLength(int value, int most) => most > 0 && value > 0 ? Math.Min(64, (value * 64 + most - 1) / most) : 0;

    public int Hp { get; private set; }
    public int MaxHp { get; private set; }
    public int Mp { get; private set; }
    public int MaxMp { get; private set; }
    public int Risk { get; private set; }

    /// <summary>The chosen entry of the target list.</summary>
    public int Chosen { get; private set; }

    public int LeftChosen { get; private set; } = -1;

    /// <summary>The screen is covered (HudOnOff 6): the whole battle HUD hides, notices included.</summary>
    public bool Covered { get; set; }

    public bool FigureHidden { get; set; }

    public bool Drawn { get; private set; }

    public IReadOnlyList<int> Limbs => _limbs;

    public bool BannerHidden { get; set; }

    /// <summary>Whether a character is currently acting.</summary>
    public bool Acting { get; set; }

    /// <summary>The timer column: (value, most, direction).</summary>
    public (int Value, int Most, int Direction)? Timer { get; set; }

    /// <summary>Slide/Pulse: how far the HUD line has climbed (4 is flush), and the banner's colour
    /// cycle which only runs from the first rise on.</summary>
    public int Slide { get; private set; }

    public int Pulse { get; private set; }

    /// <summary>Frames since the target lists appeared, counting up to 16.</summary>
    public int SlideFrames { get; private set; }
    public IReadOnlyList<string>? Parts { get; private set; }
    public IReadOnlyList<string>? LeftParts { get; private set; }

    /// <summary>The acting cue in canvas space; <see cref="CueDrawPosition"/> flips it below
    /// y 40. Held while <see cref="CueFrames"/> counts down.</summary>
    public (float X, float Y)? CueAt { get; private set; }

    public int CueFrames { get; private set; }

    /// <summary>Timing's grade line and word: grade 0-4, word for Perfect.</summary>
    public (int grade, int word, int shown)? Timing { get; private set; }

    public (int Count, int Shown)? Chains { get; private set; }

    public string[]? Shortcuts { get; private set; }

    public bool[] ShortcutUsable { get; private set; } = Array.Empty<bool>();
    /// <summary>
    /// For ShortcutSlide, 11 or more frames gives offset 0, and 0 frames gives RowSteps[11] = 152.
    /// </summary>
    public int ShortcutFrames { get; private set; }
    /// <summary>The shortcut column's x offset for its frame count.</summary>
    public float ShortcutSlide => RowSteps[Math.Clamp(11 - ShortcutFrames, 0, 15)];

    public IReadOnlyList<int> Statuses => _statuses;

    public IReadOnlyList<BattleHudNotice> Notices => _notices;

    public int NoticesShown => _notices.Count(n => n.Wait < 0);

    /// <summary>Returns whether any value or limb state changed.</summary>
    public bool SetValues(int hp, int maxHp, int mp, int maxMp, int risk, bool drawn,
        IReadOnlyList<(int Hp, int Most)> limbs)
    {
        // For limbs only a changed pip state counts, so limb hp moving within one state band does
        // not cause a redraw.
        var changed = hp != Hp || maxHp != MaxHp || mp != Mp || maxMp != MaxMp || risk != Risk || drawn != Drawn;
        (Hp, MaxHp, Mp, MaxMp, Risk, Drawn) = (hp, maxHp, mp, maxMp, risk, drawn);
        // Limbs past the fifth are ignored, and with fewer entries the remaining pips keep their
        // old state.
        for (var i = 0; i < _limbs.Length && i < limbs.Count; i++)
        {
            // With most 100, hp 1 gives 0, 20 gives 1, 50 gives 2, 99 gives 3, and 100 or more
            // gives 4.
            var state = LimbState(limbs[i].Hp, limbs[i].Most);
            changed |= state != _limbs[i];
            _limbs[i] = state;
        }

        return changed;
    }

    /// <summary>Sets the target lists; the slide restarts only when no list was showing.</summary>
    public void SetTargets(IReadOnlyList<string> parts, int chosen, IReadOnlyList<string>? left = null, int leftChosen = -1)
    {
        // Swapping lists while either one is showing keeps the slide going instead of replaying
        // it.
        if (Parts == null && LeftParts == null)
        {
            SlideFrames = 0;
        }

        Parts = parts;
        Chosen = chosen;
        LeftParts = left;
        LeftChosen = leftChosen;
    }

    /// <summary>A target row's x offset: each row starts two steps behind the one above.</summary>
    public static float RowSlide(int row, int frames) => RowSteps[Math.Clamp(7 + 2 * row - 2 * frames, 0, 15)];

    /// <summary>The first row's y, centring the longer of the two lists.</summary>
    public float PartsFirstRow() => MathF.Round(122f - 5.5f * Math.Max(Parts?.Count ?? 0, LeftParts?.Count ?? 0));

    /// <summary>Keeps the first position while a cue is held and adds the frames.</summary>
    public void SetCue(float x, float y, int frames)
    {
        // CueAt is cleared only by StepLabels, once CueFrames counts down to zero.
        CueAt ??= (x, y);
        CueFrames += frames;
    }

    /// <summary>The cue's drawn position: above y 40 it is mirrored below it and shifted
    /// sideways by the same amount, away from the right edge.</summary>
    public (float X, float Y)? CueDrawPosition()
    {
        if (CueAt is not { } cue) return null;
        var (x, y) = cue;
        if (y < 40)
        {
            // At (100, 30) the overshoot is 10, giving (110, 50). At x 280, 290 is not below 288,
            // so the result is (270, 50).
            var over = 40 - y;
            y = 40 + over;
            x += x + over < 288 ? over : -over;
        }

        return (x, y);
    }

    public void SetTiming(int grade, int word) => Timing = (grade, word, 0);

    public void SetChains(int count) => Chains = (count, 0);

    /// <summary>Returns whether any broadcast box changed (the caller reasserts the layer).</summary>
    public bool SetStatuses(uint statuses)
    {
        var wanted = new List<int>();
        // Keys are effect ids tested through BattleStatus.Bit. Mask 0x220 sets bits 5 and 9, which
        // gives ids 1 and 3.
        foreach (var column in StatusColumns.Keys)
        {
            if (((statuses >> BattleStatus.Bit(column)) & 1) != 0)
            {
                wanted.Add(column);
            }
        }

        // Sorting makes the comparison independent of the dictionary's key order.
        wanted.Sort();
        if (wanted.SequenceEqual(_statuses))
        {
            return false;
        }

        _statuses = wanted.ToArray();
        return true;
    }

    /// <summary>Queues one notice box. <paramref name="pieceX"/> and <paramref name="pieceY"/> are
    /// the piece's sheet cell, <paramref name="valueX"/> the value's screen column.</summary>
    public void AddNotice(
        float pieceX,
        float pieceY,
        float pieceW,
        float pieceH,
        float valueX,
        float valueY,
        float valueW,
        float valueH,
        bool raised,
        float r,
        float g,
        float b,
        float a = 1)
    {
        // Each box waits for every earlier one to show first
        _notices.Add(new BattleHudNotice
        {
            PieceX = pieceX,
            PieceY = pieceY,
            PieceW = pieceW,
            PieceH = pieceH,
            ValueX = valueX,
            ValueY = valueY,
            ValueW = valueW,
            ValueH = valueH,
            Raised = raised,
            R = r, G = g, B = b, A = a,
            Wait = _notices.Count,
        });
    }

    /// <summary>
    /// Every 21st step moves each waiting box one place. A box added with Wait n shows on the
    /// (n+1)th tick, and n counts boxes still on screen as well as waiting ones. Shown boxes age
    /// once per step and are removed when Age reaches 61.
    /// </summary>
    public bool StepNotices()
    {
        // Any non-empty queue reports a change, since shown boxes age on every step.
        if (_notices.Count == 0) return false;
        if (++_noticeClock >= 21)
        {
            _noticeClock = 0;
            for (var i = 0; i < _notices.Count; i++)
            {
                if (_notices[i].Wait < 0) continue;
                if (--_notices[i].Wait == -1)
                {
                    // A newly shown box lifts the ones shown before it
                    for (var j = 0; j < i; j++) _notices[j].Lift += 10;
                }
            }
        }

        // Walks backwards so that RemoveAt does not skip the next box.
        for (var i = _notices.Count - 1; i >= 0; i--)
        {
            if (_notices[i].Wait >= 0) continue;
            if (++_notices[i].Age >= 61) _notices.RemoveAt(i);
        }

        return true;
    }

    public bool Step30Hz()
    {
        var dirty = StepNotices();
        if ((Parts != null || LeftParts != null) && SlideFrames < 16)
        {
            SlideFrames++;
            dirty = true;
        }

        var was = Slide;
        // The line climbs one step per call while Drawn and drops one step while not. The pulse
        // resets during the climb and advances only while the line is flush at 4 with Drawn set.
        if (Drawn && Slide < 4)
        {
            Slide++;
            Pulse = 0;
        }
        else if (!Drawn && Slide > 0)
        {
            Slide--;
        }
        else if (Slide > 0)
        {
            Pulse += 128;
        }
        // Dirty on every step while Slide is above zero, and once more on the step it reaches
        // zero.
        if (Slide > 0 || was != Slide) dirty = true;
        return dirty;
    }

    /// <summary>The banner's y offset: -4 at rest, 3px lower per slide step.</summary>
    public float BannerY => Slide * 3 - 4;

    /// <summary>The banner's pulsing tint.</summary>
    /// <returns>The normalised multiply per channel (128 is 1.0).</returns>
    public (float X, float Y, float Z) BannerTint()
    {
        // Pulse & 0x7FF over 0x1000 covers only half a sine turn, so the sine stays within 0..1
        // and adds 0..128 to the low byte alone. X therefore runs 0.5..1.5 while Y and Z stay at
        // 0.5. Pulse 1024 gives sin 1, tint 0x4040C0 and X 1.5. At 128 per step, one rise and fall
        // takes 16 steps.
        var tint = 0x404040 + (int)(MathF.Sin((Pulse & 0x7FF) * MathF.PI * 2f / 0x1000) * 0x1000) / 32;
        return ((tint & 255) / 128f, ((tint >> 8) & 255) / 128f, ((tint >> 16) & 255) / 128f);
    }

    /// <returns>Whether anything changed.</returns>
    public bool SetShortcuts(string[] names, bool[] usable, int frames)
    {
        // Only a null-to-null call reports no change; any other call redraws, even with equal
        // arrays.
        if (names == null && Shortcuts == null) return false;
        (Shortcuts, ShortcutUsable, ShortcutFrames) = (names, usable, frames);
        return true;
    }

    /// <summary>Ages the timing and chain labels and counts down the acting cue.</summary>
    public void StepLabels()
    {
        if (Timing is { } t)
        {
            // Timing labels last 46 steps (shown 0..45) and chain labels 91 steps before they
            // clear.
            Timing = t.shown + 1 < 46 ? (t.grade, t.word, t.shown + 1) : null;
        }

        if (Chains is { } c)
        {
            Chains = c.Shown + 1 < 91 ? (c.Count, c.Shown + 1) : null;
        }

        // The cue goes once its frame countdown runs out.
        if (CueFrames > 0 && --CueFrames == 0) CueAt = null;
    }

    /// <summary>The timing label's slide offset, in on entry and out near the end.</summary>
    public static float TimingSlide(int age, int end, bool enter) =>
        age < 4 & enter ? SlideIn[age] : age > end - 4 ? SlideIn[Math.Clamp(end - age, 0, 3)] : 0;
    /// <summary>The timing label: "TOO   FAST!" through "TOO   SLOW!", or the praise word for an
    /// on-time grade (the odd inner spacing is the string's own.)</summary>
    public static string TimingText(int grade, int word) => grade != 2 ? Grades[grade] : Praise[word];

    /// <summary>The count, plural run on for two or more.</summary>
    public static string ChainsText(int count) => count == 1 ? "1 CHAIN" : $"{count} CHAINS";

    /// <summary>The number's y drop for a digit's popup age (6, stepping down one per frame,
    /// each digit starting two frames after the one before, clamped at zero.)</summary>
    public static float DigitDrop(int age, int digitIndex) => Math.Clamp(6 - (age - digitIndex * 2), 0, 6);

    /// <summary>The hand's screen clamp for a sheet-space pointer position,
    /// returning whether it clipped and the direction the clipped edge lies in
    /// (0 to 7 clockwise from top through top-left, -1 when not clipped.)</summary>
    public static (bool Clipped, float X, float Y, int Wave) ClampEdgePointer(float x, float y)
    {
        // Side bits are 1 left, 2 right, 4 top and 8 bottom; the switch below turns them into the
        // wave direction.
        var side = 0;
        if (x < 16)
        {
            x = 16;
            side = 1;
        }

        if (x > 304)
        {
            x = 304;
            side |= 2;
        }

        // The top limit is 40 at the sides, but mid-screen only y below 8 counts as clipped, so a
        // pointer at y 8..39 between x 16 and 304 stays unclipped. (10, 20) gives (16, 40) with
        // wave 7; (100, 5) gives (100, 40) with wave 0.
        if (side != 0)
        {
            if (y < 40)
            {
                y = 40;
                side |= 4;
            }
        }
        else if (y < 8)
        {
            (y, side) = (40, 4);
        }

        if (y > 208)
        {
            y = 208;
            side |= 8;
        }

        if (side == 0)
        {
            return (false, x, y, -1);
        }

        var wave = side switch
        {
            0b0100 => 0,
            0b0110 => 1,
            0b0010 => 2,
            0b1010 => 3,
            0b1000 => 4,
            0b1001 => 5,
            0b0001 => 6,
            0b0101 => 7,
            _ => -1,
        };
        return (true, x, y, wave);
    }

    /// <summary>Fld_Message's pin offset packing: one 32-bit accumulation of the combined base and
    /// markup parts, split into truncated shorts by the GP0 offset instruction, so values past the
    /// signed range wrap rather than light up beyond canvas.</summary>
    public static (int X, int Y) PackedOffset(int baseX, int baseY, int markX, int markY, int dx, int dy)
    {
        // The low halves carry into the high half. Base (-1, 0) plus d (1, 0) packs 0xFFFF + 1 =
        // 0x10000, which gives (0, 1).
        var word = (baseY << 16 | (baseX & 0xFFFF)) + (markY << 16 | (markX & 0xFFFF)) + (dy << 16 | (dx & 0xFFFF));
        return ((short)word, (short)(word >> 16));
    }
}
