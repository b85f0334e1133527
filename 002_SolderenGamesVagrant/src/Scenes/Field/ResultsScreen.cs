/*
 * Runs the post-battle results card: it counts up a score and a map percentage, reveals a rank
 * title, then spins a bonus reel until the player stops it. Configure loads the graphics and
 * stores the lookup tables, Open or OpenEnding resets the state, and the host calls Step once per
 * frame. Step moves a four-state machine forward, and Compose rebuilds every queued draw from
 * _timer, _state and _selection. When the closing state finishes, the stop under the reel's centre
 * becomes Result and the screen hides itself.
 */
using System;
using System.Globalization;
using Godot;
using Godot.Collections;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>Post-battle results screen.</summary>
public sealed partial class ResultsScreen : RetailScreen
{
    private const int Congratulations = 22;
    private const int Score = 18;
    private const int Map = 21;
    private const int Colon = 26;
    private const int Comma = 10;
    private const int Points = 20;
    private const int Percent = 19;
    private const int RankTitle = 12;
    private const int Bonus = 11;
    private const int Plus = 24;
    private const int CongratulationsShade = 0;
    private const int ScoreFade = 3;
    private const int ScoreWipe = 5;
    private const int MapFade = 7;
    private const int MapWipe = 9;
    private const int RankShade = 11;
    private const int WordsShade = 13;
    private const int BonusShade = 19;
    private const int ReelClut = 32754;
    private static readonly Color Prompt = Color.Color8(255, 128, 128, 255);
    private readonly RandomNumberGenerator _random = new();

    private Dictionary _tables = new();
    private Texture2D? _labels;
    private HudLettering? _lettering;
    private int _score;
    private int _percent;
    private int _shownScore;
    private int _shownPercent;
    private int _rank;
    private int _reel;
    private int _timer;
    private int _state;
    private int _stateTimer;
    private int _speed;
    private int _slide;
    private int _selection;
    private bool _ending;
    public bool Showing { get; private set; }
    public System.Action<int>? Sound;
    public System.Action<int>? StopSound;
    public (int TicketResultId, int Bonus) Result { get; private set; }

    /// <summary>Installs rank graphics and timing tables.</summary>
    public void Configure(byte[] rank, Dictionary tables, Texture2D? labels, HudLettering? lettering)
    {
        // Each of the three rank frames is 0x8220 bytes apart in the blob, and the int at offset 8
        // of each frame gives the relative position of its colour table.
        for (int frame = 0; frame < 3; ++frame)
        {
            int listOffset = frame * 0x8220;
            int clutOffset = listOffset + 8 + BitConverter.ToInt32(rank, listOffset + 8);
            if (frame == 0)
            {
                // Only the first frame also uploads a copy with four bytes cleared, so the
                // original blob is left unchanged for the later frames.
                byte[] black = (byte[])rank.Clone();
                System.Array.Clear(black, listOffset + 20, 4);
                LoadImage(768, 511, 128, 1, black, listOffset + 20);
            }
            LoadImage(832 + frame * 64, 256, BitConverter.ToUInt16(rank, clutOffset + 8), 0xff,
                rank, clutOffset + 12);
        }
        // A null table set becomes empty, so every later lookup falls back to its default.
        _tables = tables ?? new Dictionary();
        _labels = labels;
        _lettering = lettering;
        Visible = false;
    }

    /// <summary>Evaluates the card score from play statistics.</summary>
    public long Reckon(int[] kills, int[] attacks, int maxChain, int clears, int timeTrials,
                       long playMinutes, long streak, long other)
    {
        long score = 0;
        // Missing tables are empty arrays, so the loops below add nothing for them, and any counts
        // beyond the shorter of the two arrays are ignored.
        var killPoints = _tables.GetValueOrDefault("kill_points", new Godot.Collections.Array()).AsGodotArray();
        var attackPoints = _tables.GetValueOrDefault("attack_points", new Godot.Collections.Array()).AsGodotArray();
        for (int i = 0; i < kills.Length && i < killPoints.Count; ++i)
            score += (long)kills[i] * killPoints[i].AsInt32();
        for (int i = 0; i < attacks.Length && i < attackPoints.Count; ++i)
            score += (long)attacks[i] * attackPoints[i].AsInt32();
        // The chain bonus is maxChain times a tier value, so a chain of 12 gives 40 × 12 = 480.
        score += maxChain switch
        {
            <= 5 => 10, <= 10 => 20, <= 15 => 40, <= 20 => 80, <= 25 => 160, <= 30 => 320,
            <= 50 => 640, _ => 1280,
        } * maxChain;
        score += timeTrials * 20000L + clears * 100000L;
        // A fast clear scales the score before the streak and other points are added: under 300
        // minutes doubles it, under 540 adds half, and under 600 adds a quarter.
        if (clears > 0 && playMinutes < 600)
            score = playMinutes < 300 ? score * 2 : playMinutes < 540 ? score + score / 2
                : score + score / 4;
        // The total is capped so that it fits the nine digits drawn by Compose.
        return Math.Min(999_999_999, score + streak + other);
    }

    /// <summary>Returns the first threshold row reached by the score and titles.</summary>
    public int Rank(long score, int titles)
    {
        var titleThreshold = _tables.GetValueOrDefault("title_thresholds", new Godot.Collections.Array()).AsGodotArray();
        var scoreThreshold = _tables.GetValueOrDefault("score_thresholds", new Godot.Collections.Array()).AsGodotArray();
        // Returns the first of at most 16 rows whose title and score thresholds are both met, and
        // 15 when none is met.
        for (int i = 0; i < 16 && i < titleThreshold.Count && i < scoreThreshold.Count; ++i)
            if (titles >= titleThreshold[i].AsInt32() && score >= scoreThreshold[i].AsInt64()) return i;
        return 15;
    }

    /// <summary>Starts the card-score presentation.</summary>
    public void Open(int score, int percent, int titles, int strength, int intelligence, int agility)
    {
        _score = score;
        _percent = percent;
        _rank = Rank(score, titles);
        // Picks reel 0 when strength is the lowest stat, reel 1 when intelligence is, and reel 2
        // otherwise, so three equal stats choose reel 0.
        _reel = intelligence >= strength && agility >= strength ? 0
            : strength >= intelligence && agility >= intelligence ? 1 : 2;
        // The high nibble is a random reel stop from 0 to 15, and the low nibble starts at 8, the
        // offset where a stop sits in the window.
        _selection = (int)_random.Randi() & 0xf0 | 8;
        _timer = _state = _stateTimer = _speed = _slide = 0;
        _shownScore = _shownPercent = 0;
        Result = default;
        Showing = Visible = true;
        Compose();
    }

    /// <summary>Starts the ending-result presentation.</summary>
    public void OpenEnding(byte[] picture, int score, int percent, int titles)
    {
        // The picture's header flag bit decides whether the int at offset 8 adds a skip before its
        // palette block.
        int palette = 8 + ((BitConverter.ToInt32(picture, 4) & 8) != 0
            ? BitConverter.ToInt32(picture, 8) : 0);
        LoadImage(0, 256, BitConverter.ToUInt16(picture, palette + 8),
            BitConverter.ToUInt16(picture, palette + 10), picture, palette + 12);
        _ending = true;
        // Zero stats choose reel 0, but the ending path never shows the reel.
        Open(score, percent, titles, 0, 0, 0);
    }

    /// <summary>Advances one display frame.</summary>
    public bool Step(bool circle)
    {
        // Returns true while the screen still needs frames, and false once it has closed.
        if (!Showing) return false;
        switch (_state)
        {
            case 0:
                // The ending view only counts up and waits, and a press goes straight to closing.
                if (_ending)
                {
                    _timer = Math.Min(4096, _timer + 1);
                    Count();
                    Compose();
                    if (circle) { _state = 3; _stateTimer = 0; }
                    return true;
                }
                // An early press jumps to the full values, and the press is used up so it does not
                // also stop the reel on this frame.
                if (circle && _timer < 273)
                {
                    _timer = 272;
                    _shownScore = _score;
                    _shownPercent = _percent;
                    circle = false;
                }
                ++_timer;
                Count();
                // From frame 273 the reel advances by speed/8 sub-steps each frame, and & 255
                // wraps the high nibble across the 16 stops.
                if (_timer >= 273) _selection = (_selection + (_speed >> 3)) & 255;
                // After frame 288 the speed ramps by one per frame up to 48, and _slide follows it
                // so the prompt slides in.
                if (_timer > 288 && _speed < 48)
                {
                    _slide = ++_speed;
                    if (_speed == 8)
                    {
                        Sound?.Invoke(116);
                        Sound?.Invoke(117);
                    }
                }
                // A press, or an idle limit at frame 2072, starts the slowdown once the reel is at
                // full speed.
                if (_speed == 48 && (circle || _timer > 2072))
                {
                    if (circle) Sound?.Invoke(118);
                    _state = 1;
                }
                break;
            case 1:
                ++_timer;
                _selection = (_selection + (_speed >> 3)) & 255;
                if (_slide > 0) --_slide;
                // The reel slows to speed 8 and then keeps turning until the low nibble is 8, so
                // it settles with a stop exactly in the window.
                if (_speed > 8) --_speed;
                else if ((_selection & 15) == 8)
                {
                    _state = 2;
                    _stateTimer = 0;
                    StopSound?.Invoke(116);
                    StopSound?.Invoke(117);
                    Sound?.Invoke(119);
                    Sound?.Invoke(120);
                }
                break;
            case 2:
                ++_timer;
                // The result stays up until a press or 450 frames have passed.
                if (circle || ++_stateTimer > 450) { _state = 3; _stateTimer = 0; }
                break;
            case 3:
                // Eight closing frames let Compose fade everything out before Result is read from
                // the centred stop.
                if (++_stateTimer >= 8)
                {
                    var target = Stop(_selection >> 4);
                    Result = (target[0].AsInt32(), target[1].AsInt32());
                    Showing = Visible = false;
                    return false;
                }
                break;
        }
        Compose();
        return true;
    }

    /// <summary>
    /// Derives the counted-up values from _timer: the score starts at frame 64 and the percentage
    /// at frame 144.
    /// </summary>
    private void Count()
    {
        int wheel = _timer - 32;
        int map = _timer - 112;
        // The score rises by score/32 per frame over 32 frames and then snaps to the exact value,
        // so 3200 at wheel 40 shows 100 × 8 = 800.
        _shownScore = wheel < 32 ? 0
            : wheel < 64 ? Math.Min(_score, (_score >> 5) * (wheel - 32)) : _score;
        if (wheel == 32 || map == 32) Sound?.Invoke(114);
        if (wheel == 64 || map == 64) Sound?.Invoke(115);
        if (_timer == 208) { Sound?.Invoke(119); Sound?.Invoke(120); }
        // A percentage under 32 rises by one per frame and any larger one rises in proportion, so
        // both reach full by frame 176.
        if (map >= 64) _shownPercent = _percent;
        else if (map >= 32)
            _shownPercent = _percent < 32 ? Math.Min(_percent, _shownPercent + 1)
                : _percent * (map - 32) / 32;
    }

    private Godot.Collections.Array Stop(int index)
    {
        var reels = _tables.GetValueOrDefault("reels", new Godot.Collections.Array()).AsGodotArray();
        // With no reel table, every stop reads as the pair {13, 0}.
        if (reels.Count <= _reel) return new Godot.Collections.Array { 13, 0 };
        // Masking with 15 wraps indices, so a neighbour index of -1 reads stop 15.
        return reels[_reel].AsGodotArray()[index & 15].AsGodotArray();
    }

    private (int U, int V, int W, int H, int Page, int Clut) Sprite(int index)
    {
        var sprites = _tables.GetValueOrDefault("sprites", new Godot.Collections.Array()).AsGodotArray();
        // An index out of range gives an all-zero sprite, which draws with no size.
        if (index < 0 || index >= sprites.Count) return default;
        var sprite = sprites[index].AsGodotArray();
        return (sprite[0].AsInt32(), sprite[1].AsInt32(), sprite[2].AsInt32(), sprite[3].AsInt32(),
            sprite[4].AsInt32(), sprite[5].AsInt32());
    }

    private int Width(int index) => Sprite(index).W;

    private ((int R, int G, int B) Left, (int R, int G, int B) Right) Shade(int pair)
    {
        var colours = _tables.GetValueOrDefault("colours", new Godot.Collections.Array()).AsGodotArray();
        (int R, int G, int B) At(int i) => i < colours.Count
            ? (colours[i].AsGodotArray()[0].AsInt32(), colours[i].AsGodotArray()[1].AsInt32(),
                colours[i].AsGodotArray()[2].AsInt32()) : (128, 128, 128);
        return (At(pair), At(pair + 1));
    }

    private void Quad(int index, int x, int y, (int R, int G, int B) left,
                      (int R, int G, int B) right, bool glow)
    {
        var s = Sprite(index);
        // Texture coordinates wrap inside a 256-pixel page.
        int u2 = (s.U + s.W) & 255, v2 = (s.V + s.H) & 255;
        var corners = new Corner[]
        {
            new(x, y, s.U, s.V, left.R, left.G, left.B),
            new(x + s.W, y, u2, s.V, right.R, right.G, right.B),
            new(x, y + s.H, s.U, v2, left.R, left.G, left.B),
            new(x + s.W, y + s.H, u2, v2, right.R, right.G, right.B),
        };
        // The glow variant changes the page and colour-table arguments used for fading pieces.
        Order(0, () => Polygon(corners, glow ? s.Page | 32 : s.Page, glow ? s.Clut + 1 : s.Clut, true, true));
    }

    private static (int R, int G, int B) Times((int R, int G, int B) c, Func<int, int> by)
        => (by(c.R), by(c.G), by(c.B));

    private void Fade(int index, int x, int y, int pair, int t)
    {
        if (t <= 0) return;
        var (left, right) = Shade(pair);
        // During its first eight frames a piece brightens by t/8, so t = 4 halves a channel of 128
        // to 64.
        if (t < 8)
            Quad(index, x, y, Times(left, c => c * t >> 3), Times(right, c => c * t >> 3), true);
        else Quad(index, x, y, left, right, false);
    }

    private void Pop(int index, int x, int y, int pair, int t)
    {
        if (t <= 0) return;
        var (left, right) = Shade(pair);
        // The curve rises over eight frames, flashes 192 and then 224, and then blends from 192
        // back to the table colour in quarter steps until frame 14.
        Func<int, int> f = t < 8 ? c => c * t >> 3
            : t == 8 ? _ => (1 << 8) - (1 << 6) : t == 9 ? _ => 7 << 5
            : t < 14 ? c => (c * (t - 10) + ((1 << 2) - (t - 10)) * 192) >> 2 : c => c;
        Quad(index, x, y, Times(left, f), Times(right, f), t < 10);
    }

    private void Wipe(int index, int x, int y, int pair, int edge)
    {
        var s = Sprite(index);
        var (left, right) = Shade(pair);
        // Pieces more than 64 pixels behind the wipe edge draw fully, pieces at or past the edge
        // are hidden, and pieces in between get a 64-pixel brightness ramp.
        if (x + s.W < edge - 64) { Quad(index, x, y, left, right, false); return; }
        if (x >= edge) return;
        // The ramp is applied per 12-pixel column, so a corner 30 pixels behind the edge gets
        // 30/64 of its colour.
        for (int tile = 0; tile < s.W; tile += 12)
        {
            int width = Math.Min(12, s.W - tile);
            int lp = Math.Clamp(edge - x, 0, 64), rp = Math.Clamp(edge - (x + width), 0, 64);
            int u = (s.U + tile) & 255, u2 = (s.U + tile + width) & 255, v2 = (s.V + s.H) & 255;
            var corners = new Corner[]
            {
                new(x, y, u, s.V, left.R * lp >> 6, left.G * lp >> 6, left.B * lp >> 6),
                new(x + width, y, u2, s.V, right.R * rp >> 6, right.G * rp >> 6, right.B * rp >> 6),
                new(x, y + s.H, u, v2, left.R * lp >> 6, left.G * lp >> 6, left.B * lp >> 6),
                new(x + width, y + s.H, u2, v2, right.R * rp >> 6, right.G * rp >> 6, right.B * rp >> 6),
            };
            Order(0, () => Polygon(corners, s.Page | 32, s.Clut + 1, true, true));
            x += 12;
        }
    }

    /// <summary>
    /// Draws a band of rows from a sprite at a single flat grey level.
    /// </summary>
    private void Flat(int index, int x, int y, int row, int rows, int page, int clut, int shade)
    {
        var s = Sprite(index);
        int u2 = (s.U + s.W) & 255, v = (s.V + row) & 255, v2 = (s.V + row + rows) & 255;
        var corners = new Corner[]
        {
            new(x, y, s.U, v, shade, shade, shade), new(x + s.W, y, u2, v, shade, shade, shade),
            new(x, y + rows, s.U, v2, shade, shade, shade), new(x + s.W, y + rows, u2, v2, shade, shade, shade),
        };
        Order(0, () => Polygon(corners, page, clut, false, true));
    }

    private void Lines(int index, int x, int y)
    {
        var s = Sprite(index);
        for (int row = 0; row < s.H; ++row, ++y)
        {
            // Rows inside the 16-pixel window at y 190 draw at full shade, and rows outside it
            // lose 16 of shade per row of distance, so y = 186 gets 128 − 48 = 80.
            if (y is >= 190 and < 206) Flat(index, x, y, row, 1, s.Page, ReelClut, 128);
            else
            {
                int shade = Math.Max(0, 128 - ((y < 190 ? 189 - y : y - 206) << 4));
                Flat(index, x, y, row, 1, s.Page | 32, 32755, shade);
                Flat(index, x, y, row, 1, s.Page | 64, 32755, shade);
            }
        }
    }

    private void Landed(int index, int x, int y, int t)
    {
        if (t <= 0) return;
        var s = Sprite(index);
        // A reel stop fades in at 16 per frame after landing and then draws with the reel colour
        // table.
        if (t < 8) Flat(index, x, y, 0, s.H, s.Page | 32, 32755, t << 4);
        else Flat(index, x, y, 0, s.H, s.Page, ReelClut, 128);
    }

    private void Compose()
    {
        bool closing = _state == 3;
        // While closing, every element shares an 8-to-1 countdown and fades together, and
        // otherwise each element's phase is frames since its start, clamped to 0 to 64.
        int Target(int start) => closing ? 8 - _stateTimer : Math.Clamp(_timer - start, 0, 64);
        if (_ending)
        {
            BeginFrame(2, true, 32, false);
            // The ending picture brightens to 128 over its first 64 frames and is drawn as five
            // 64-pixel-wide strips.
            int dim = Math.Clamp(Target(0), 0, 64) * 2;
            for (int strip = 0; strip < 5; ++strip)
            {
                var corners = new[]
                {
                    new Corner(strip * 64, 8, 0, 0, dim, dim, dim),
                    new Corner(strip * 64 + 64, 8, 64, 0, dim, dim, dim),
                    new Corner(strip * 64, 232, 0, 224, dim, dim, dim),
                    new Corner(strip * 64 + 64, 232, 64, 224, dim, dim, dim),
                };
                int page = strip + 16 | 384;
                if (dim > 0) Order(1, () => Polygon(corners, page, 0, false, false));
            }
        }
        else BeginFrame(1, false, 10, true);
        int t = Target(0);
        if (t > 0)
        {
            // Halving the combined width centres the line on x = 160.
            int x = 160 - (Width(Congratulations) + Width(23) >> 1);
            Pop(Congratulations, x, 40, CongratulationsShade, t);
            Pop(23, x + Width(Congratulations), 40, CongratulationsShade + 1, t);
        }
        t = Target(32);
        if (t > 0)
        {
            int x = 160 - (Width(Score) + Width(Colon) + 2 * Width(Comma) + Width(Points) + 116 >> 1);
            // The wipe edge starts at the centre and moves right 8 pixels per frame.
            int edge = 160 + 8 * t, pair = closing ? ScoreFade : ScoreWipe;
            int score = Math.Clamp(closing ? _score : _shownScore, 0, 999_999_999);
            string text = score.ToString("D9", CultureInfo.InvariantCulture);
            void Piece(int i, int px, int py)
            {
                if (closing) Fade(i, px, py, pair, t);
                else Wipe(i, px, py, pair, edge);
            }
            Piece(Score, x, 80); x += Width(Score);
            Piece(Colon, x, 87); x += 2 + Width(Colon);
            for (int i = 0; i < 9; ++i)
            {
                // Digit values 0 to 9 are also their sprite indices, and each digit advances 12
                // pixels, with commas after the third and sixth digits.
                Piece(text[i] - '0', x, 83); x += RankTitle;
                if (i is 2 or 5) { Piece(Comma, x, 94); x += 3 + Width(Comma); }
            }
            Piece(Points, x, 88);
        }
        t = Target(112);
        if (t > 0)
        {
            int x = 160 - (Width(Map) + Width(Colon) + Width(Percent) + 38 >> 1);
            int edge = 160 + 8 * t, pair = closing ? MapFade : MapWipe;
            int percent = Math.Clamp(closing ? _percent : _shownPercent, 0, 999);
            string text = percent.ToString("D3", CultureInfo.InvariantCulture);
            void Piece(int i, int px, int py)
            {
                if (closing) Fade(i, px, py, pair, t);
                else Wipe(i, px, py, pair, edge);
            }
            Piece(Map, x, 102); x += Width(Map);
            Piece(Colon, x, 109); x += 2 + Width(Colon);
            for (int i = 0; i < 3; ++i, x += RankTitle) Piece(text[i] - '0', x, 105);
            Piece(Percent, x, 110);
        }
        Fade(RankTitle, 160 - (Width(RankTitle) >> 1), 138, RankShade, Target(192));
        var ranks = _tables.GetValueOrDefault("ranks", new Godot.Collections.Array()).AsGodotArray();
        t = Target(208);
        // A rank beyond the table skips the rank word, which is made of sprite pieces whose total
        // width is used to centre it.
        if (t > 0 && _rank < ranks.Count)
        {
            var word = ranks[_rank].AsGodotArray();
            int width = 0;
            foreach (var piece in word) width += Width(piece.AsInt32());
            int x = 160 - (width >> 1);
            foreach (var piece in word) { Pop(piece.AsInt32(), x, 154, WordsShade, t); x += Width(piece.AsInt32()); }
        }
        t = _ending ? 0 : Target(272);
        if (t > 0)
        {
            int width = Width(Bonus) + Width(Colon) + Width(14) + Width(Plus) + 14;
            int x = 130 - (width >> 1);
            Fade(Bonus, x, 190, BonusShade, t); x += Width(Bonus);
            Fade(Colon, x, 190, BonusShade, t); x += 2 + Width(Colon);
            // The band drawn around the reel window is widened by speed/8 on each side.
            int open = _speed >> 3;
            Order(0, () => DrawArea(0, 0, 320, 224));
            if (_state < 2 && !closing)
            {
                // The low nibble scrolls the three visible stops downward, and at 8 the centre
                // stop lands at y 190, inside the window.
                int y = 198 + (_selection & 15);
                for (int row = 0; row < 3; ++row)
                {
                    var target = Stop((_selection >> 4) + row - 1);
                    // Each stop pairs a ticket sprite with a bonus amount that is drawn as digits
                    // after a plus sign.
                    int index = target[0].AsInt32(), bonus = index, bx = x;
                    Lines(bonus, bx, y - 1); bx += Width(bonus);
                    Lines(Plus, bx, y + 4); bx += Width(Plus);
                    string digits = target[1].AsInt32().ToString(CultureInfo.InvariantCulture);
                    foreach (char digit in digits) { Lines(digit - '0', bx, y - 1); bx += RankTitle; }
                    y -= 16;
                }
            }
            else
            {
                // After the reel stops, or while closing, only the chosen stop is drawn, fading in
                // with the shared phase.
                var target = Stop(_selection >> 4);
                int index = target[0].AsInt32(), bonus = index, bx = x;
                Landed(bonus, bx, 189, t); bx += Width(bonus);
                Landed(Plus, bx, 194, t); bx += Width(Plus);
                string digits = target[1].AsInt32().ToString(CultureInfo.InvariantCulture);
                foreach (char digit in digits) { Landed(digit - '0', bx, 189, t); bx += RankTitle; }
            }
            Order(0, () => DrawArea(0, 190 - open, 320, open * 2 + 16));
        }
        EndFrame();
    }

    public override void _Draw()
    {
        // The prompt is shown only while the reel has speed, and it is hidden during closing.
        if (_labels != null && _lettering != null && _slide > 0 && _state != 3)
        {
            var (scale, origin) = FieldView.Pin(Size, 1);
            DrawSetTransform(origin, 0, null);
            // The prompt slides left 6 pixels per speed step and comes to rest at x = 214 at speed
            // 48.
            float x = 502 - 6 * Math.Min(_slide, 48);
            int phase = _timer & 15;
            // A 16-frame bob moves down to y 197 over nine frames and then back up to 196.
            float y = phase < 9 ? 193 + phase / 2 : 199 - phase / 4;
            DrawTextureRectRegion(_labels, new Rect2(new Vector2(x, y - 2) * scale, new Vector2(16, 16) * scale),
                new Rect2(32, 130, 16, 16), Color.Color8(240, 144, 176, 255));
            _lettering.Draw(this, _tables.GetValueOrDefault("press", "PRESS").AsString(),
                new Vector2(x + 18, 187), scale, Prompt);
            _lettering.Draw(this, _tables.GetValueOrDefault("button", "BUTTON").AsString(),
                new Vector2(x + 18, 197), scale, Prompt);
            DrawSetTransform(Vector2.Zero, 0, null);
        }
        base._Draw();
    }
}
