/*
 * Draws the results pages onto a PS1-style canvas. Configure uploads the three rank pictures and
 * stores the art tables, and Compose is then called once per frame with a ResultsState, queuing
 * textured quads whose timing comes from the state's timers. Each element takes its start time
 * through Step, so the title, score, map percentage, rank heading, rank words and bonus reel enter
 * one after another, and all of them fade together once the phase reaches 3. The helpers at the
 * bottom turn a glyph index and a brightness rule into canvas polygons. ComposePrompt is separate
 * and writes the continue prompt to an overlay layer.
 */
using System;
using System.Numerics;
using CalnoDex.Display;
using CalnoDex.PS1;

namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// Turns the clear-up sequence into display primitives: the title, the score and map counters,
/// the rank and the bonus all fade, pop or wipe in at 320x224.
/// </summary>
public sealed class ResultsRenderer
{
    /// <summary>
    /// The frame size; 160, the horizontal centre, is the anchor for every centred row below.
    /// </summary>
    private const int FrameWidth = 320, FrameHeight = 224;
    // Atlas glyph indices.
    private const int Congratulations = 22, Score = 18, Map = 21, Colon = 26, Comma = 10, Points = 20, Percent = 19;
    private const int RankTitle = 12, Bonus = 11, Plus = 24;
    // Shade pairs: the index of the first of two gradient colours.
    private const int CongratulationsShade = 0, ScoreFade = 3, ScoreWipe = 5, MapFade = 7, MapWipe = 9, RankShade = 11, WordsShade = 13, BonusShade = 19;
    /// <summary>
    /// Clut for reel rows inside the band; the dimmed rows and landing fade use 32755, the next
    /// clut, just as Quad adds 1 for its glow variant.
    /// </summary>
    private const int ReelClut = 32754;
    /// <summary>
    /// Tints are written as 0–255 channel values scaled to 0–1.
    /// </summary>
    private static readonly Vector4 PromptTint = new(1f, 128f / 255f, 128f / 255f, 1f);
    private static readonly Vector4 CircleTint = new(240f / 255f, 144f / 255f, 176f / 255f, 1f);
    private readonly Ps1GpuCanvas _canvas;
    /// <summary>
    /// Until Configure runs, the tables are empty, so every glyph measures 0 wide, every shade
    /// reads mid grey and the rank words are skipped.
    /// </summary>
    private ResultsArtTables _art = new(Array.Empty<ResultsSprite>(), Array.Empty<ResultsColour>(), Array.Empty<int[]>(), "PRESS", "BUTTON");
    /// <summary>The decoded sprite, palette and rank tables this renderer draws from.</summary>
    public ResultsArtTables Art => _art;
    public ResultsRenderer(Ps1GpuCanvas canvas) => _canvas = canvas;

    /// <summary>Uploads the three rank pictures and keeps the art tables the compositions below draw from.</summary>
    public void Configure(byte[] rank, ResultsArtTables art)
    {
        // The rank data holds three blocks of 33312 bytes each, and each block keeps a relative
        // pointer to its image at byte 8; a shorter array makes BitConverter throw.
        for (var seed = 0; seed < 3; seed++)
        {
            var offset = seed * 33312;
            var image = offset + 8 + BitConverter.ToInt32(rank, offset + 8);
            if (seed == 0)
            {
                // The palette row is patched in a clone, so the caller's array keeps its 4 bytes
                // at offset+20.
                var palette = (byte[])rank.Clone();
                Array.Clear(palette, offset + 20, 4);
                _canvas.LoadImage(768, 511, 128, 1, palette, offset + 20);
            }
            // Each picture goes into its own 64-pixel column: x is 832, 896 or 960.
            _canvas.LoadImage(832 + 64 * seed, 256, BitConverter.ToUInt16(rank, image + 8), 255, rank, image + 12);
        }
        _art = art;
    }

    /// <summary>Uploads the ending picture whole to VRAM at {0,256}.</summary>
    public void LoadEndingPicture(byte[] picture)
    {
        var tim = Ps1Tim.Parse(picture, 0);
        _canvas.LoadImage(0, 256, tim.VramWidth, tim.Height, picture, tim.PixelDataOffset);
    }

    /// <summary>Orders the primitives of one frame of the results pages.</summary>
    public void Compose(ResultsState state)
    {
        // In phase 3 every element shares one fade-out countdown and shows the final Score and
        // Percent instead of the shown counters.
        var closing = state.Phase == 3;
        // Each element's local time starts counting once Timer passes its start and holds at 64;
        // for example, Timer 40 gives Step(32) = 8 and Step(112) = 0. While closing, it is 8 −
        // PhaseTimer for every element.
        int Step(int start) => closing ? 8 - state.PhaseTimer : Math.Clamp(state.Timer - start, 0, 64);
        if (state.Ending)
        {
            _canvas.BeginFrame(2, true, 32, false);
            // the ending picture brightens as five 64-pixel-wide page quads
            var recession = Math.Clamp(Step(0), 0, 64) * 2;
            for (var column = 0; column < 5; column++)
            {
                var corners = new Ps1Corner[]
                {
                    new(column * 64, 8, 0, 0, recession, recession, recession),
                    new(column * 64 + 64, 8, 64, 0, recession, recession, recession),
                    new(column * 64, 232, 0, 224, recession, recession, recession),
                    new(column * 64 + 64, 232, 64, 224, recession, recession, recession),
                };
                // Addition binds before |, so this is (column + 16) | 384, one texture page per
                // column.
                var page = column + 16 | 384;
                // Columns are skipped while brightness is still 0.
                if (recession > 0) _canvas.Order(1, () => _canvas.Polygon(corners, page, 0, false, false));
            }
        }
        else _canvas.BeginFrame(1, false, 10, true);

        // the title appears first
        var t = Step(0);
        if (t > 0)
        {
            // The title is two glyphs placed side by side and centred as a pair; glyph 23 uses
            // shade pair 1.
            var pw = Width(Congratulations) + Width(23);
            var px = 160 - (pw >> 1);
            Pop(Congratulations, px, 40, CongratulationsShade, t);
            Pop(23, px + Width(Congratulations), 40, 1, t);
        }
        t = Step(32);
        if (t > 0)
        {
            var groups = Width(Score) + Width(Colon) + 2 * Width(Comma) + Width(Points);
            // The 116 is the fixed spacing: nine 12-pixel digits (108), the 2-pixel gap after the
            // colon, and 3 pixels after each of the two commas. The + binds before >>, so the
            // whole row width is halved.
            var x = 160 - (groups + 116 >> 1);
            void Place(int index, int px, int py, ref int edge, int pair)
            {
                if (closing) Fade(index, px, py, pair, t);
                else Wipe(index, px, py, pair, edge);
            }
            // The wipe front moves 8 pixels per step from the centre, reaching 672 at t = 64, far
            // past the right edge.
            var edge = 160 + 8 * t;
            var pair = closing ? ScoreFade : ScoreWipe;
            // Clamping keeps the D9 text at exactly nine digit characters, with no minus sign.
            var total = Math.Clamp(closing ? state.Score : state.ShownScore, 0, 999999999);
            var digits = total.ToString("D9");
            Place(Score, x, 80, ref edge, pair);
            x += Width(Score);
            Place(Colon, x, 87, ref edge, pair);
            x += 2 + Width(Colon);
            for (var i = 0; i < 9; i++)
            {
                // Subtracting 48, the code of '0', maps each digit character to glyph indices 0–9.
                // RankTitle's value, 12, also serves as the fixed digit pitch.
                Place(digits[i] - 48, x, 83, ref edge, pair);
                x += RankTitle;
                // Commas follow the third and sixth digits, so 1234567 shows as 001,234,567.
                if (i is 2 or 5) { Place(Comma, x, 94, ref edge, pair); x += 3 + Width(Comma); }
            }
            Place(Points, x, 88, ref edge, pair);
        }
        t = Step(112);
        if (t > 0)
        {
            // Here 38 is three 12-pixel digits plus the 2-pixel colon gap.
            var x = 160 - ((Width(Map) + Width(Colon) + Width(Percent) + 38) >> 1);
            var edge = 160 + 8 * t;
            var pair = closing ? MapFade : MapWipe;
            void Place(int index, int px, int py, ref int edge, int pair)
            {
                if (closing) Fade(index, px, py, pair, t);
                else Wipe(index, px, py, pair, edge);
            }
            var total = Math.Clamp(closing ? state.Percent : state.ShownPercent, 0, 999);
            var digits = total.ToString("D3");
            Place(Map, x, 102, ref edge, pair);
            x += Width(Map);
            Place(Colon, x, 109, ref edge, pair);
            x += 2 + Width(Colon);
            for (var i = 0; i < 3; i++) { Place(digits[i] - 48, x, 105, ref edge, pair); x += RankTitle; }
            Place(Percent, x, 110, ref edge, pair);
        }

        // the rank heading fades in, then the rank words pop in below it
        Fade(RankTitle, 160 - (Width(RankTitle) >> 1), 138, RankShade, Step(192));
        t = Step(208);
        // Rank words are glyph indices in the rank table row picked by RankIndex; an index past
        // the table draws no words.
        if (t > 0 && state.RankIndex < _art.Ranks.Length)
        {
            var words = _art.Ranks[state.RankIndex];
            var total = 0;
            foreach (var word in words) total += Width(word);
            var x = 160 - total / 2;
            foreach (var word in words) { Pop(word, x, 154, WordsShade, t); x += Width(word); }
        }

        // The bonus row never appears on the ending page.
        t = state.Ending ? 0 : Step(272);
        if (t > 0)
        {
            // the bonus label, then the reel of stops scrolling through the middle or the landed stop
            var x = 130 - (Width(Bonus) + Width(Colon) + Width(14) + Width(Plus) + 14 >> 1);
            Fade(Bonus, x, 190, BonusShade, t);
            x += Width(Bonus);
            Fade(Colon, x, 190, BonusShade, t);
            x += 2 + Width(Colon);
            // open is the half-height of the band opened around the reel; Speed 64 gives 8, so the
            // later draw area covers rows 182..213.
            var open = state.Speed >> 3;
            _canvas.Order(0, () => _canvas.DrawArea(0, 0, FrameWidth, FrameHeight));
            // The upper bits of Selection pick the stop and the low 4 bits scroll it: 0x35 gives
            // stop 3 and py 203, so stops 2, 3 and 4 are drawn at 203, 187 and 171.
            var stop = state.Selection >> 4;
            if (state.Phase < 2 && !closing)
            {
                var py = 198 + (state.Selection & 0x0F);
                for (var i = 0; i < 3; i++, py -= 16)
                {
                    var (number, value) = state.Stop(stop + i - 1);
                    var px = x;
                    Lines(number, px, py - 1);
                    px += Width(number);
                    Lines(Plus, px, py + 4);
                    px += Width(Plus);
                    foreach (var ch in value.ToString()) { Lines(ch - 48, px, py - 1); px += RankTitle; }
                }
            }
            else
            {
                var (number, value) = state.Stop(stop);
                var px = x;
                Landed(number, px, 189, t);
                px += Width(number);
                Landed(Plus, px, 194, t);
                px += Width(Plus);
                foreach (var ch in value.ToString()) { Landed(ch - 48, px, 189, t); px += RankTitle; }
            }
            _canvas.Order(0, () => _canvas.DrawArea(0, 190 - open, FrameWidth, open * 2 + 16));
        }
    }

    /// <summary>The continue prompt as ordinary late overlay glyphs (not display primitives).</summary>
    public void ComposePrompt(OverlayLayer layer, ResultsState state, HudLetteringLayout lettering, string labelsAtlasId)
    {
        layer.Clear();
        // The layer is always cleared first, so the prompt disappears on the frames that return
        // here.
        if (lettering == null || state.Slide <= 0 || state.Phase == 3) return;
        layer.Pin(OverlayPin.Left);
        // The prompt slides in from the right, 6 pixels per Slide step: x is 496 at Slide 1 and
        // settles at 214 from 48 on.
        var cx = 502 - 6 * Math.Min(state.Slide, 48);
        var frame = state.Timer & 0x0F;
        // Over the 16-frame cycle the circle's y moves 193→197 and then back to 196, a small bob.
        var blink = frame < 9 ? 193 + (frame / 2) : 199 - (frame / 4);
        layer.Sprite(labelsAtlasId, 32f, 130f, 16f, 16f, cx, blink - 2f, 16f, 16f, CircleTint, OverlayBlend.Opaque);
        lettering.DrawTo(layer, labelsAtlasId, _art.PressText, cx + 18, 187, PromptTint);
        lettering.DrawTo(layer, labelsAtlasId, _art.ButtonText, cx + 18, 197, PromptTint);
    }

    /// <summary>
    /// Indices outside the table give a default sprite, which has zero width and draws nothing
    /// useful.
    /// </summary>
    private ResultsSprite Sprite(int index) => index >= 0 && index < _art.Sprites.Length ? _art.Sprites[index] : default;
    private int Width(int index) => Sprite(index).Width;
    private (ResultsColour, ResultsColour) Shade(int pair)
    {
        // A missing colour reads as mid grey 128.
        ResultsColour At(int i) => i >= 0 && i < _art.Colours.Length ? _art.Colours[i] : new ResultsColour(128, 128, 128);
        return (At(pair), At(pair + 1));
    }
    private void Quad(int index, int x, int y, ResultsColour left, ResultsColour right, bool glow)
    {
        var sprite = Sprite(index);
        // Texture coordinates are 8-bit and wrap: U 240 with width 16 gives right_u 0.
        int right_u = (sprite.U + sprite.Width) & 0xFF, lower = (sprite.V + sprite.Height) & 0xFF;
        var corners = new Ps1Corner[]
        {
            new(x, y, sprite.U, sprite.V, left.R, left.G, left.B),
            new(x + sprite.Width, y, right_u, sprite.V, right.R, right.G, right.B),
            new(x, y + sprite.Height, sprite.U, lower, left.R, left.G, left.B),
            new(x + sprite.Width, y + sprite.Height, right_u, lower, right.R, right.G, right.B),
        };
        _canvas.Order(0, () => _canvas.Polygon(corners, glow ? sprite.Page | 32 : sprite.Page, glow ? sprite.Clut + 1 : sprite.Clut, true, true));
    }
    private static ResultsColour Times(ResultsColour c, Func<int, int> by) => new(by(c.R), by(c.G), by(c.B));
    private void Fade(int index, int x, int y, int pair, int t)
    {
        if (t <= 0) return;
        var (left, right) = Shade(pair);
        // Below step 8 the glow variant is drawn at t/8 brightness (t = 4 halves each channel);
        // from 8 on, it is drawn plain at full colour.
        if (t < 8) Quad(index, x, y, Times(left, c => c * t >> 3), Times(right, c => c * t >> 3), true); else Quad(index, x, y, left, right, false);
    }
    private void Pop(int index, int x, int y, int pair, int t)
    {
        if (t <= 0) return;
        var (left, right) = Shade(pair);
        // Brightness ramps up over steps 1–7, flashes to flat 192 then 224, drops back to 192 at
        // step 10 and blends toward the real colour until step 14. For example, c = 128 at t = 12
        // gives (256 + 384) >> 2 = 160.
        Func<int, int> by = t switch { < 8 => c => c * t >> 3, 8 => _ => 192, 9 => _ => 224, < 14 => c => (c * (t - 10) + ((4 - (t - 10)) * 192)) >> 2, _ => c => c };
        Quad(index, x, y, Times(left, by), Times(right, by), t < 10);
    }
    private void Wipe(int index, int x, int y, int pair, int edge)
    {
        var sprite = Sprite(index);
        var (left, right) = Shade(pair);
        // Glyphs more than 64 pixels behind the wipe front are drawn whole, and glyphs at or past
        // the front are not drawn.
        if (x + sprite.Width < edge - 64) { Quad(index, x, y, left, right, false); return; }
        if (x >= edge) return;
        // Inside the 64-pixel ramp, the glyph is cut into 12-pixel strips whose edge brightness is
        // the distance to the front out of 64; edge 224 with a strip at x 200 gives 24/64 on the
        // left and 12/64 on the right.
        for (var i = 0; i < sprite.Width; i += RankTitle)
        {
            var width = Math.Min(RankTitle, sprite.Width - i);
            var l = Math.Clamp(edge - x, 0, 64);
            var r = Math.Clamp(edge - (x + width), 0, 64);
            var a = (sprite.U + i) & 0xFF;
            var b = (sprite.U + i + width) & 0xFF;
            var lower = (sprite.V + sprite.Height) & 0xFF;
            var corners = new Ps1Corner[]
            {
                new(x, y, a, sprite.V, left.R * l >> 6, left.G * l >> 6, left.B * l >> 6),
                new(x + width, y, b, sprite.V, right.R * r >> 6, right.G * r >> 6, right.B * r >> 6),
                new(x, y + sprite.Height, a, lower, left.R * l >> 6, left.G * l >> 6, left.B * l >> 6),
                new(x + width, y + sprite.Height, b, lower, right.R * r >> 6, right.G * r >> 6, right.B * r >> 6),
            };
            _canvas.Order(0, () => _canvas.Polygon(corners, sprite.Page | 32, sprite.Clut + 1, true, true));
            x += RankTitle;
        }
    }
    private void Flat(int index, int x, int y, int row, int rows, int page, int clut, int shade)
    {
        var sprite = Sprite(index);
        // One band of rows is taken from the sprite, starting at row, with the V coordinates
        // wrapping at 8 bits like Quad.
        int right = (sprite.U + sprite.Width) & 0xFF, top = (sprite.V + row) & 0xFF, lower = (sprite.V + row + rows) & 0xFF;
        var corners = new Ps1Corner[] { new(x, y, sprite.U, top, shade, shade, shade), new(x + sprite.Width, y, right, top, shade, shade, shade), new(x, y + rows, sprite.U, lower, shade, shade, shade), new(x + sprite.Width, y + rows, right, lower, shade, shade, shade) };
        _canvas.Order(0, () => _canvas.Polygon(corners, page, clut, false, true));
    }
    // Rows 190..205 draw at full level with the reel clut; rows outside dim by 16 per row of distance.
    private void Lines(int index, int x, int y)
    {
        var sprite = Sprite(index);
        for (var row = 0; row < sprite.Height; row++, y++)
        {
            // Each sprite row is drawn as its own one-pixel quad, so brightness can change per
            // screen row.
            if (y is >= 190 and < 206) Flat(index, x, y, row, 1, sprite.Page, ReelClut, 128);
            else
            {
                // Rows 189 and 206 still get 128, and the shade reaches 0 eight rows out; y = 187
                // gives 128 − 2·16 = 96.
                var shade = Math.Max(0, 128 - ((y < 190 ? 189 - y : y - 206) * 16));
                Flat(index, x, y, row, 1, sprite.Page | 0x20, 32755, shade);
                Flat(index, x, y, row, 1, sprite.Page | 0x40, 32755, shade);
            }
        }
    }
    private void Landed(int index, int x, int y, int t)
    {
        if (t <= 0) return;
        var sprite = Sprite(index);
        // While landing, the stop brightens 16 per step up to 112, then switches to the reel clut
        // at full level from step 8.
        if (t < 8) Flat(index, x, y, 0, sprite.Height, sprite.Page | 0x20, 32755, t * 16);
        else Flat(index, x, y, 0, sprite.Height, sprite.Page, ReelClut, 128);
    }
}
