using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalnoDex.Imaging;

namespace Solderen.Games.Vagrant.Installation;

/// <summary>Conversion helpers for the published executable's static menu resources.</summary>
public sealed class TitleConversion
{
    /// <summary>
    /// Offsets are byte positions in the overlay, except LoadingOffset, which Loading reads from
    /// the executable it is given.
    /// </summary>
    public const int MenuEntries = 10, NewGameEntry = 0, SettingsEntry = 10; const int PublisherOffset = 42764, DeveloperOffset = 48940, PaletteTableOffset = 49844, TextUvOffset = 49972, TextPageOffset = 50012, GlowUvOffset = 50052, GlowPageOffset = 50092, GlowSizeOffset = 50132, GlowOriginOffset = 50172, BackgroundOffset = 58068, CopyrightOffset = 281000; const int LoadingOffset = 235856;
    public const int MenuWordWidth = 128;
    public const int MenuWordHeight = 32;
    readonly byte[] _overlay;
    readonly ushort[] _vram = new ushort[1024 * 512];
    public TitleConversion(byte[] overlay) { if (overlay.Length < CopyrightOffset + 180 * 24 * 2) throw new InvalidDataException("The title overlay is truncated."); _overlay = overlay; int rows = 55733, position = 0, count = 0; var pixels = new ushort[576 * 544]; while (count < rows) { uint first = BitConverter.ToUInt32(_overlay, BackgroundOffset + count++ * 4); position += (int)(first & 0xffff) * 2; for (uint edits = first >> 16; edits != 0; edits--) { if (count >= rows || position + 2 > pixels.Length) throw new InvalidDataException("The title background stream is malformed."); uint edit = BitConverter.ToUInt32(_overlay, BackgroundOffset + count++ * 4); pixels[position++] = (ushort)edit; pixels[position++] = (ushort)(edit >> 16); } } if (position != pixels.Length) throw new InvalidDataException("The title background stream decoded to an unexpected size."); for (int r = 0; r < 512; r++) Array.Copy(pixels, r * 544, _vram, r * 1024 + 480, 544); for (int r = 0; r < 64; r++) Array.Copy(pixels, (512 + r) * 544, _vram, (448 + r) * 1024, 544); }
    /// <summary>
    /// Only a zero value without transparentBlack is replaced, by opaque black; every other value
    /// goes through the console colour conversion.
    /// </summary>
    public static Rgba32 ToColor(ushort value, bool transparentBlack) => value != 0 || transparentBlack ? CalnoDex.PS1.Ps1Color.ToRgba32(value) : new Rgba32(0, 0, 0, 255);
    /// <summary>
    /// Colour channels are scaled by gain. Alpha is 0 for a zero colour; otherwise mask and bit 15
    /// of the colour choose it, so mask 1 gives 128 with that bit set and 255 without.
    /// </summary>
    public static void WriteTexel(byte[] data, int at, ushort colour, int mask, float gain) { bool cge = (colour & 0x8000) != 0; var c = ToColor(colour, false); data[at] = (byte)(c.Red * gain); data[at + 1] = (byte)(c.Green * gain); data[at + 2] = (byte)(c.Blue * gain); data[at + 3] = colour == 0 ? (byte)0 : mask switch { 1 => cge ? (byte)MenuWordWidth : (byte)255, 2 => cge ? (byte)0 : (byte)255, 3 => cge ? (byte)255 : (byte)0, _ => (byte)255 }; }
    RasterImage DirectImage(int x, int y, int width, int height)
    {
        var image = new RasterImage(width, height);
        for (int row = 0; row < height; row++) for (int column = 0; column < width; column++) image.SetPixel(column, row, ToColor(_vram[(y + row) * 1024 + x + column], false));
        return image;
    }
    RasterImage IndexedImage(int offset, int width, int height, int paletteOffset)
    {
        var image = new RasterImage(width, height);
        // Two 4-bit indices share each byte, with the even column in the low nibble, and each
        // index selects one of 16 little-endian palette entries.
        for (int row = 0; row < height; row++) for (int column = 0; column < width; column++) { int packed = _overlay[offset + (row * width + column) / 2], index = (column & 1) == 0 ? packed & 0xf : packed >> 4; image.SetPixel(column, row, ToColor(BitConverter.ToUInt16(_overlay, paletteOffset + index * 2), true)); }
        return image;
    }
    /// <summary>
    /// Each grid word packs four 4-bit texels, so u = 6 reads word pageX + 1 shifted right by 8.
    /// </summary>
    int Texel(int pageX, int pageY, int u, int v) => _vram[(pageY + v) * 1024 + pageX + u / 4] >> ((u & 3) * 4) & 0xf;
    static (int X, int Y) Page(uint command)
    {
        // Only a command with top byte 0xe1 and zero in bits 7 and 8 passes. Bits 0 to 3 give X in
        // 64-word steps and bit 4 gives Y as 0 or 256, so 0xe1000013 yields (192, 256).
        if (command >> 24 != 0xe1 || (command >> 7 & 3) != 0) throw new InvalidDataException("A title texture page is not a 4-bit page.");
        return (((int)command & 0xf) * 64, ((int)(command >> 4) & 1) * 256);
    }
    /// <summary>
    /// The CLUT column is bits 16 to 21 times 16, so the 480 that Export requires means a field
    /// value of 30; the CLUT row is bits 22 to 30.
    /// </summary>
    static (int U, int V, int Clut, int Row) Uv(uint word) => ((int)word & 0xff, (int)(word >> 8) & 0xff, ((int)(word >> 16) & 0x3f) * 16, (int)(word >> 22) & 0x1ff);
    /// <summary>
    /// Needs at least four words and reads columns of words 0, 1 and 3. The six cut glyphs keep
    /// their own height. The last two are shrunk to the ink rows of columns 93 to 103 of word 1 and
    /// set one column apart. The row is centred across 128 columns, and overlapping ink keeps the
    /// brighter value.
    /// </summary>
    static RasterImage ComposeSettings(List<RasterImage> words)
    {
        var body = words[0]; var small = words[1];
        var word = (words[3], 38, 50);
        var caps = (body, 60, 72);
        var smallS = (small, 60, 68);
        var lowerL = (small, 68, 73);
        var lowerG = (small, 73, 83);
        var smallS2 = (small, 93, 103);
        var baseline = InkRows(small, smallS2.Item2, smallS2.Item3);
        var glyphs = new[] { (CutGlyph(word), 0), (CutGlyph(smallS2), 0), (CutGlyph(smallS), 0), (CutGlyph(smallS), 0), (CutGlyph(lowerL), 0), (CutGlyph(lowerG), 0), (ScaleGlyph(caps, ref baseline), 1), (ScaleGlyph(word, ref baseline), 1) };
        int width = 0; foreach (var (bits, gap) in glyphs) width += bits.GetLength(0) + gap;
        var image = new RasterImage(MenuWordWidth, MenuWordHeight, RasterFormat.R8);
        int x = (MenuWordWidth - width) / 2;
        foreach (var (bits, gap) in glyphs) { x += gap; for (int c = 0; c < bits.GetLength(0); c++) for (int r = 0; r < MenuWordHeight; r++) if (bits[c, r] != 0) { int current = image.Pixel(x + c, r).Red; image.SetPixel(x + c, r, new Rgba32((byte)Math.Max(current, bits[c, r]), 0, 0, 255)); } x += bits.GetLength(0); }
        return image;
    }
    /// <summary>
    /// Decodes the loading picture stored in the executable: a width and height
    /// followed by 15-bit pixels.
    /// </summary>
    public static RasterImage Loading(byte[] executable)
    {
        int width = BitConverter.ToUInt16(executable, LoadingOffset), height = BitConverter.ToUInt16(executable, LoadingOffset + 2);
        // A zero dimension, or a pixel block that runs past the end of the executable, is rejected
        // before any pixel is read.
        if (width == 0 || height == 0 || LoadingOffset + 4 + width * height * 2 > executable.Length) throw new InvalidDataException("The loading picture is missing from the executable.");
        var image = new RasterImage(width, height);
        for (int row = 0; row < height; row++) for (int column = 0; column < width; column++) image.SetPixel(column, row, ToColor(BitConverter.ToUInt16(executable, LoadingOffset + 4 + (row * width + column) * 2), true));
        return image;
    }
    public JsonObject Export(IDictionary<string, RasterImage> images)
    {
        void Save(RasterImage image, string name) => images[name.Replace(".png", "")] = image;
        Save(IndexedImage(PublisherOffset + 32, 256, 48, PublisherOffset), "publisher.png");
        Save(IndexedImage(DeveloperOffset, 128, 13, 49772), "developer.png");
        Save(DirectImage(512, 16, 512, 448), "title_background.png");
        var panel = new RasterImage(160, MenuWordWidth);
        // Two 160 by 64 grid areas are stacked into one 160 by 128 panel.
        panel.CopyFrom(DirectImage(192, 448, 160, 64), 0, 0, 160, 64, 0, 0);
        panel.CopyFrom(DirectImage(352, 448, 160, 64), 0, 0, 160, 64, 0, 64);
        Save(panel, "title_panel.png");
        var copyright = new RasterImage(180, 24);
        for (int i = 0; i < 4320; i++) copyright.SetPixel(i % 180, i / 180, ToColor(BitConverter.ToUInt16(_overlay, CopyrightOffset + i * 2), false));
        Save(copyright, "title_copyright.png");
        var palettes = new JsonArray(); for (int p = 0; p < 4; p++) { var row = new JsonArray(); for (int i = 0; i < 16; i++) row.Add((int)BitConverter.ToUInt16(_overlay, PaletteTableOffset + (p * 16 + i) * 2)); palettes.Add(row); }
        var words = new JsonArray(); var glows = new JsonArray(); var textures = new List<RasterImage>();
        for (int option = 0; option < MenuEntries; option++)
        {
            var page = Page(BitConverter.ToUInt32(_overlay, TextPageOffset + option * 4));
            int px = page.X, py = page.Y;
            var uv = Uv(BitConverter.ToUInt32(_overlay, TextUvOffset + option * 4));
            int u = uv.U, v = uv.V, clut = uv.Clut, row = uv.Row;
            // Word n must use CLUT column 480 and row 384 + n, so word 3 needs row 387; any other
            // layout stops the export.
            if (clut != 480 || row != 384 + option) throw new InvalidDataException("A menu word does not use its own CLUT row.");
            var word = new RasterImage(MenuWordWidth, MenuWordHeight, RasterFormat.R8);
            // Word images keep the raw 4-bit index, 0 to 15, in the red channel rather than a
            // colour.
            for (int r = 0; r < MenuWordHeight; r++) for (int c = 0; c < MenuWordWidth; c++) word.SetPixel(c, r, new Rgba32((byte)Texel(px, py, u + c, v + r), 0, 0, 255));
            Save(word, $"title_word_{option}.png"); textures.Add(word);
            words.Add(new JsonObject { ["file"] = $"title_word_{option}.png" });
            page = Page(BitConverter.ToUInt32(_overlay, GlowPageOffset + option * 4));
            px = page.X; py = page.Y;
            uv = Uv(BitConverter.ToUInt32(_overlay, GlowUvOffset + option * 4));
            u = uv.U; v = uv.V; clut = uv.Clut; row = uv.Row;
            if (clut != 480 || row != 394) throw new InvalidDataException("A menu glow does not use the glow CLUT row.");
            uint size = BitConverter.ToUInt32(_overlay, GlowSizeOffset + option * 4), origin = BitConverter.ToUInt32(_overlay, GlowOriginOffset + option * 4);
            int width = (int)(size & 0xffff), height = (int)(size >> 16); var glow = new RasterImage(width, height);
            // Glow texels are coloured here through the 16 entries at 49908, with transparentBlack
            // set so that a zero palette entry is not forced to opaque black.
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) glow.SetPixel(x, y, ToColor(BitConverter.ToUInt16(_overlay, 49908 + Texel(px, py, u + x, v + y) * 2), true));
            Save(glow, $"title_glow_{option}.png");
            // The first glow is saved a second time under the Settings index, to match the JSON
            // entry added after the loop.
            if (option == 0) Save(glow, $"title_glow_{MenuEntries}.png");
            glows.Add(new JsonObject { ["file"] = $"title_glow_{option}.png", ["x"] = (int)(origin & 0xffff), ["y"] = (int)(origin >> 16) });
        }
        // The Settings entry has no word of its own; it is composed from the
        // menu lettering and reuses the first entry's glow.
        Save(ComposeSettings(textures), $"title_word_{MenuEntries}.png");
        words.Add(new JsonObject { ["file"] = $"title_word_{MenuEntries}.png", ["authored"] = "Settings, composed from the disc's menu lettering" });
        { var g = glows[0]!.AsObject(); glows.Add(new JsonObject { ["file"] = $"title_glow_{MenuEntries}.png", ["x"] = (int)g["x"]!, ["y"] = (int)g["y"]! }); }
        return new JsonObject { ["display_origin"] = new JsonArray(512, 16), ["display_size"] = new JsonArray(512, 448), ["panel_origin"] = new JsonArray(176, 256), ["copyright_origin"] = new JsonArray(166, 376), ["publisher_origin"] = new JsonArray(MenuWordHeight, 88), ["developer_origin"] = new JsonArray(96, 104), ["palettes"] = palettes, ["words"] = words, ["glows"] = glows };
    }
    /// <summary>
    /// The first and last rows holding ink within a column range of a sample.
    /// </summary>
    internal static (int Top, int Bottom) InkRows(RasterImage source, int start, int end)
    {
        // With no ink in the range, the result stays (32, -1), with top below bottom.
        int top = MenuWordHeight, bottom = -1;
        for (int row = 0; row < MenuWordHeight; row++) for (int column = start; column < end; column++)
        {
            if (source.Pixel(column, row).Red <= 0) continue;
            top = Math.Min(top, row); bottom = Math.Max(bottom, row);
        }
        return (top, bottom);
    }
    /// <summary>
    /// Cuts a glyph's column range out of its sample as intensity.
    /// </summary>
    internal static int[,] CutGlyph((RasterImage, int Start, int End) glyph)
    {
        var bits = new int[glyph.End - glyph.Start, MenuWordHeight];
        for (int x = glyph.Start; x < glyph.End; x++) for (int y = 0; y < MenuWordHeight; y++) bits[x - glyph.Start, y] = glyph.Item1.Pixel(x, y).Red;
        return bits;
    }
    /// <summary>
    /// Shrinks a glyph onto the rows of the given baseline, by area coverage.
    /// </summary>
    static int[,] ScaleGlyph((RasterImage, int Start, int End) glyph, ref (int Top, int Bottom) baseline)
    {
        var (gt, gb) = InkRows(glyph.Item1, glyph.Start, glyph.End);
        // The scale maps the glyph's ink height onto the baseline's height. Ink rows 5 to 24
        // mapped onto rows 10 to 19 give 0.5, so a 12-column glyph becomes 6 columns wide and each
        // target pixel averages a 2 by 2 source box.
        double scale = (double)(baseline.Bottom - baseline.Top + 1) / (gb - gt + 1);
        int width = Math.Max(1, (int)Math.Round((glyph.End - glyph.Start) * scale));
        var bits = new int[width, MenuWordHeight];
        for (int column = 0; column < width; column++)
            for (int row = baseline.Top; row <= baseline.Bottom; row++)
            {
                double x0 = glyph.Start + column / scale, x1 = glyph.Start + (column + 1) / scale;
                double y0 = gt + (row - baseline.Top) / scale, y1 = gt + (row - baseline.Top + 1) / scale;
                double ink = 0, weight = 0;
                for (int x = (int)Math.Floor(x0); x < Math.Ceiling(x1); x++)
                    for (int y = (int)Math.Floor(y0); y < Math.Ceiling(y1); y++)
                    {
                        // Each source pixel counts by the area it shares with the target box;
                        // pixels past the glyph's end or below the last row add nothing.
                        double w = (Math.Min(x + 1.0, x1) - Math.Max(x, x0)) * (Math.Min(y + 1.0, y1) - Math.Max(y, y0));
                        if (w <= 0 || x >= glyph.End || y >= MenuWordHeight) continue;
                        ink += glyph.Item1.Pixel(x, y).Red * w; weight += w;
                    }
                // Rows outside the baseline stay 0, and results are clamped to the 4-bit range 0
                // to 15.
                bits[column, row] = weight > 0 ? Math.Clamp((int)Math.Round(ink / weight), 0, 15) : 0;
            }
        return bits;
    }
}
