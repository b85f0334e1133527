/*
 * Holds the animated state of the eleven title words: row, motion, brightness, glow, warmth and a
 * 16-colour palette per word. Step advances every enabled word once per frame, sliding rows 4 at a
 * time toward a target and warming the word that rests on row 64. Recolour rebuilds a palette
 * whenever a blend changes. RasterizeWord and CollectWordSlices turn this state into RGBA pixels
 * and per-line slices, split into opaque and translucent layers.
 */
using CalnoDex.Imaging;
using CalnoDex.PS1;

namespace Solderen.Games.Vagrant.Title;

public readonly record struct TitleWordSlice(int DestX, int DestY, int SrcX, int SrcY, int Width, bool Opaque, float Scale);

public sealed class TitleMenuState
{
    public const int NewGame = 0, Continue = 1, Vibration = 2, Sound = 3, Mono = 4, VibrationOff = 5, VibrationOn = 6, Stereo = 7, Settings = 10;
    /// <summary>
    /// Dark, Lit, GlowBlue and Gold index the palettes array, and Selected is the row that warms.
    /// DisplayTop is the palette length used, the full warmth and the glow step.
    /// </summary>
    public const int Dark = 0, Lit = 1, GlowBlue = 2, Gold = 3, Selected = 64, DisplayTop = 16;
    public enum Motion { Resting, Rising, Falling, Opened }
    /// <summary>
    /// Rows and targets are kept within 0–255, and PaletteVersion rises on every palette change.
    /// </summary>
    public sealed class Word { public bool Enabled; public Motion State; public int Brightness, Glow, Row, Target, GlowRow, Warmth, PaletteVersion; public readonly ushort[] Palette = new ushort[16]; }
    readonly ushort[][] _palettes; readonly Word[] _words = new Word[11];
    public static readonly int[] Wheel = { NewGame, Continue, Vibration, Sound, Settings };
    public int Count => _words.Length;
    public Word this[int index] => _words[index];
    public TitleMenuState(ushort[][] palettes) { _palettes = palettes; for (int i = 0; i < _words.Length; i++) _words[i] = new(); Reset(); }
    /// <summary>
    /// Every word is disabled and gets the first 16 colours of palette 0.
    /// </summary>
    public void Reset() { for (int i = 0; i < _words.Length; i++) { _words[i].Enabled = false; Array.Copy(_palettes[0], _words[i].Palette, DisplayTop); _words[i].PaletteVersion++; } }
    /// <summary>
    /// Row, target and glow row are set together, so the word starts still.
    /// </summary>
    public void Show(int index, int row) { var word = _words[index]; word.Enabled = true; word.State = Motion.Resting; word.Brightness = word.Glow = 0; word.Row = word.Target = word.GlowRow = row & 0xff; word.Warmth = 0; }
    public void Recolour(int index, int sixteenths, int from, int to)
    {
        var target = _words[index].Palette;
        var source = _palettes[from]; var destination = _palettes[to]; target[0] = 0;
        // A linear blend of one 5-bit channel: with x = 0, y = 31 and 8 sixteenths, 248 >> 4 gives
        // 15; 16 sixteenths gives y.
        static int Channel(ushort a, ushort b, int shift, int sixteenths) { int x = a >> shift & 0x1f, y = b >> shift & 0x1f; return (x * 16 + (y - x) * sixteenths >> 4) & 0x1f; }
        // Entry 0 stays 0, so RasterizeWord leaves it transparent. The others get bit 0x8000, so a
        // blended black is not 0 and is still drawn.
        for (int i = 1; i < DisplayTop; i++) target[i] = (ushort)(Channel(source[i], destination[i], 0, sixteenths) | Channel(source[i], destination[i], 5, sixteenths) << 5 | Channel(source[i], destination[i], 10, sixteenths) << 10 | 0x8000);
        _words[index].PaletteVersion++;
    }
    public void Step()
    {
        for (int index = 0; index < _words.Length; index++)
        {
            var word = _words[index]; if (!word.Enabled) continue;
            // Brightness reaches its full 128 after 16 steps.
            word.Brightness = Math.Min(word.Brightness + 8, 128);
            switch (word.State)
            {
                // Warmth 0, 4, 8, 12 sets glow 0, 64, 128, 192, and then warmth holds at 16.
                case Motion.Resting: if (word.Brightness == 128 && word.Row == Selected) { word.GlowRow = word.Row; if (word.Warmth < DisplayTop) { word.Glow = word.Warmth * DisplayTop & 0xff; word.Warmth = Math.Min(word.Warmth + 4, DisplayTop); } } break;
                // Rows step by 4 with wrapping, so a target must differ by a multiple of 4 or the
                // word never rests.
                case Motion.Rising: word.Row = word.Row - 4 & 0xff; if (word.Row == word.Target) word.State = Motion.Resting; break;
                case Motion.Falling: word.Row = word.Row + 4 & 0xff; if (word.Row == word.Target) word.State = Motion.Resting; break;
            }
            if (word.State != Motion.Opened) Recolour(index, word.Warmth, Dark, Lit);
            // Away from row 64, warmth cools by one per step.
            if (word.Warmth != 0 && word.Row != Selected) word.Warmth--;
            // Glow left behind trails toward the word at 2 rows per step while fading by 16. Once
            // it reaches the row, a fully warm word's glow settles at 128.
            if (word.Glow != 0) { if (word.GlowRow != word.Row) { word.Glow = word.Glow - DisplayTop & 0xff; word.GlowRow = word.GlowRow + (word.GlowRow < word.Row ? 2 : -2) & 0xff; } else if (word.Warmth == DisplayTop && word.Glow > 128) word.Glow = word.Glow - DisplayTop & 0xff; }
        }
    }
    public RasterImage RasterizeWord(int index, RasterImage indices)
    {
        var palette = _words[index].Palette; var image = new RasterImage(indices.Width, indices.Height);
        for (int y = 0; y < indices.Height; y++) for (int x = 0; x < indices.Width; x++) { int value = indices.Pixels[y * indices.Width + x]; ushort color = palette[value]; image.SetPixel(x, y, value == 0 || color == 0 ? default : Ps1Color.ToRgba32(color)); }
        return image;
    }
    public void CollectWordSlices(int index, bool opaqueLayer, ICollection<TitleWordSlice> destination)
    {
        var word = _words[index]; if (!word.Enabled) return;
        CollectWordSlices(word.State, word.Row, word.Brightness, opaqueLayer, destination);
    }

    /// <summary>The slices of a word in the given motion, at the given row and brightness.</summary>
    public static void CollectWordSlices(Motion motion, int wordRow, int brightness, bool opaqueLayer, ICollection<TitleWordSlice> destination)
    {
        // Placement is row + 128, or 192 when opened, clipped to 176–336. For example, row 32
        // gives center 160, so y0 = 16, height = 112 and center = 176; row 128 gives center 256
        // and height 80.
        int center = motion == Motion.Opened ? 192 : wordRow + 128; int y0 = 0, height = 128;
        if (center < 176) { y0 = 176 - center; height = center - 48; center = 176; }
        if (center + height > 336) height = 336 - center;
        if (height <= 0) return;
        for (int i = 0; i < 32; i++)
        {
            // Lines fall into 32-row bands by (row >> 5) & 3. Band 0 is not drawn, band 2 uses
            // full brightness, and bands 1 and 3 ramp up and down.
            int row = i + wordRow, state = row >> 5 & 3; if (state == 0) continue;
            bool opaque; int scale;
            if (motion == Motion.Opened || state == 2) { opaque = brightness == 128; scale = brightness; }
            else { opaque = false; scale = state == 1 ? brightness * (row - 32) >> 5 : brightness * (127 - row) >> 5; }
            // The caller collects each layer in a separate pass; opaque lines only occur at full
            // brightness.
            if (opaqueLayer != opaque) continue;
            // The clipped center, row + 224, y0, the line index i and the clipped height fill the
            // first five fields.
            destination.Add(new(center, row + 240 - DisplayTop, y0, i, height, opaque, opaque ? 1.0f : scale / 128.0f));
        }
    }
}
