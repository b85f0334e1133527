/*
 * Rebuilds the title screen's assets from raw overlay bytes and from an executable. The
 * constructor run-length decodes a 544×576 background into a 1024×512 grid of 16-bit pixels.
 * Export then cuts direct-colour images out of that grid, decodes packed 4-bit images and 4-bit
 * texels, and stores each result in the caller's dictionary. Menu words and glows are found
 * through paired page and UV words, and an eleventh word is assembled from glyph columns of three
 * decoded word images. Export returns JSON with fixed screen origins, raw palettes and per-entry
 * lists, while the static Loading reads only the executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Solderen.Games.Vagrant.Installation;

/// <summary>
/// Converts the title overlay's graphics and menu layout, together with the executable's loading picture.
/// </summary>
public sealed class TitleConversion
{
    private const int BackgroundOffset = 0x0E2D4;
    private const int CopyrightOffset = 0x449A8;
    private const int PublisherOffset = 0x0A70C;
    private const int DeveloperOffset = 0x0BF2C;
    private const int PaletteTableOffset = 0x0C2B4;
    private const int TextUvOffset = 0x0C334;
    private const int TextPageOffset = 0x0C35C;
    private const int GlowUvOffset = 0x0C384;
    private const int GlowPageOffset = 0x0C3AC;
    private const int GlowSizeOffset = 0x0C3D4;
    private const int GlowOriginOffset = 0x0C3FC;
    /// <summary>
    /// The overlay supplies entries 0 through 9, and SettingsEntry takes index 10, one past them,
    /// for the composed entry that Export appends after its loop.
    /// </summary>
    public const int MenuEntries = 10;
    public const int NewGameEntry = 0;
    public const int SettingsEntry = 10;
    public const int MenuWordWidth = 128;
    public const int MenuWordHeight = 32;
    private readonly byte[] _overlay;
    /// <summary>
    /// This offset is into the executable, not the overlay: a 16-bit width and height, then
    /// width×height 16-bit pixels.
    /// </summary>
    private const int LoadingOffset = 0x39950;
    /// <summary>
    /// A grid of 16-bit words with a row stride of 1024, filled once by the constructor and read by
    /// DirectImage and Texel; cells the stream skips stay zero.
    /// </summary>
    private readonly ushort[] _vram = new ushort[1024 * 512];

    public TitleConversion(byte[] overlay)
    {
        if (overlay.Length < 0x46B68)
        {
            throw new InvalidDataException("The title overlay is truncated.");
        }
        _overlay = overlay;
        const int totalBlocks = 55733;
        var background = new ushort[544 * 576];
        int target = 0;
        int source = 0;
        while (source < totalBlocks)
        {
            // A control word's low half counts pixel pairs to skip and its high half counts the
            // literal words that follow, each holding two pixels with the low half first. For
            // example, 0x00030002 advances target by 4, then copies 6 pixels from 3 words.
            uint control = BitConverter.ToUInt32(_overlay, BackgroundOffset + source++ * 4);
            target += (int)(control & 0xFFFF) * 2;
            for (uint repeat = control >>> 16; repeat != 0; repeat--)
            {
                // Guards against running past the stream and past the 313344-pixel buffer; a skip
                // alone is not checked here, so overshoot surfaces in the size check below.
                if (source >= totalBlocks || target + 2 > background.Length)
                {
                    throw new InvalidDataException("The title background stream is malformed.");
                }
                uint pair = BitConverter.ToUInt32(_overlay, BackgroundOffset + source++ * 4);
                background[target++] = (ushort)pair;
                background[target++] = (ushort)(pair >>> 16);
            }
        }
        // The stream must end exactly on the last pixel, so a short or overlong final skip is
        // rejected.
        if (target != background.Length)
        {
            throw new InvalidDataException("The title background stream decoded to an unexpected size.");
        }
        // The first 512 rows land in columns 480–1023. The last 64 rows land in columns 0–543 of
        // rows 448–511, and because they are written second, they take precedence in columns
        // 480–543 of those rows.
        for (int row = 0; row < 512; row++)
        {
            Array.Copy(background, row * 544, _vram, row * 1024 + 480, 544);
        }
        for (int row = 0; row < 64; row++)
        {
            Array.Copy(background, (512 + row) * 544, _vram, (448 + row) * 1024, 544);
        }
    }

    /// <summary>
    /// Red occupies bits 0–4, green bits 5–9 and blue bits 10–14, and each is widened as (c
    /// &lt;&lt; 3) | (c &gt;&gt; 2), so 31 becomes 255 and 16 becomes 132. Only the exact value 0
    /// turns transparent, and only when transparentBlack is set, so 0x8000 stays opaque black.
    /// </summary>
    public static Godot.Color ToColor(ushort value, bool transparentBlack)
    {
        int red = value & 31;
        int green = (value >> 5) & 31;
        int blue = (value >> 10) & 31;
        float alpha = transparentBlack && value == 0 ? 0f : 1f;
        return Godot.Color.Color8((byte)((red << 3) | (red >> 2)), (byte)((green << 3) | (green >> 2)),
            (byte)((blue << 3) | (blue >> 2)), (byte)(alpha * 255f));
    }

    /// <summary>
    /// Both callers keep x + width within 1024 and y + height within 512: 512 + 512 for the
    /// background, and 352 + 160 with 448 + 64 for the panel.
    /// </summary>
    private Godot.Image DirectImage(int x, int y, int width, int height)
    {
        var image = Godot.Image.CreateEmpty(width, height, false, Godot.Image.Format.Rgba8);
        for (int row = 0; row < height; row++)
        {
            for (int column = 0; column < width; column++)
            {
                image.SetPixel(column, row, ToColor(_vram[(y + row) * 1024 + x + column], false));
            }
        }
        return image;
    }

    private Godot.Image IndexedImage(int offset, int width, int height, int paletteOffset)
    {
        var image = Godot.Image.CreateEmpty(width, height, false, Godot.Image.Format.Rgba8);
        for (int row = 0; row < height; row++)
        {
            for (int column = 0; column < width; column++)
            {
                // Two pixels share a byte, with the even column in the low nibble; column 5 of row
                // 0 reads the high nibble of byte 2. Each row is byte-aligned only when width is
                // even, which holds for 256 and 128.
                int packed = _overlay[offset + (row * width + column) / 2];
                int index = (column & 1) == 0 ? packed & 15 : packed >> 4;
                image.SetPixel(column, row, ToColor(BitConverter.ToUInt16(_overlay, paletteOffset + index * 2), true));
            }
        }
        return image;
    }

    private int Texel(int pageX, int pageY, int u, int v)
    {
        // pageX counts 16-bit words, so u / 4 selects the word and (u & 3) × 4 selects the nibble;
        // u = 6 reads bits 8–11 of word pageX + 1.
        return (_vram[(pageY + v) * 1024 + pageX + u / 4] >> ((u & 3) * 4)) & 15;
    }

    private static (int X, int Y) Page(uint command)
    {
        // Only words with top byte 0xE1 and bits 7–8 zero pass, which is the 4-bit layout that
        // Texel assumes. Bits 0–3 give the column in 64-word steps and bit 4 chooses row 0 or 256,
        // so 0xE1000017 yields (448, 256).
        if ((command >> 24) != 0xE1 || ((command >> 7) & 3) != 0)
        {
            throw new InvalidDataException("A title texture page is not a 4-bit page.");
        }
        return (((int)command & 15) * 64, (int)((command >>> 4) & 1) * 256);
    }

    private static (int U, int V, int ClutX, int ClutY) Uv(uint word)
    {
        // U and V are the low two bytes. Bits 16–21 times 16 give the CLUT column and bits 22–30
        // give its row, and Export checks both against expected positions.
        return ((int)word & 0xFF, (int)(word >>> 8) & 0xFF, (int)((word >>> 16) & 63) * 16, (int)(word >>> 22) & 511);
    }

    /// <summary>The first and last rows holding ink between two columns of a word image.</summary>
    internal static (int, int) InkExtent(Godot.Image source, int start, int end)
    {
        // If the strip has no ink, the result stays (32, -1), so top > bottom marks an empty
        // strip; any nonzero red counts as ink.
        int top = MenuWordHeight;
        int bottom = -1;
        for (int row = 0; row < MenuWordHeight; row++)
        {
            for (int column = start; column < end; column++)
            {
                if (source.GetPixel(column, row).R > 0)
                {
                    top = Math.Min(top, row);
                    bottom = Math.Max(bottom, row);
                }
            }
        }
        return (top, bottom);
    }

    /// <summary>Pixel values of one glyph block, by column and row.</summary>
    internal static int[,] GlyphPixels((Godot.Image, int, int) glyph)
    {
        // Word images store a 4-bit value v as v / 255 in L8, so scaling back and rounding
        // restores 0–15, indexed by [column − start, row].
        var result = new int[glyph.Item3 - glyph.Item2, MenuWordHeight];
        for (int column = glyph.Item2; column < glyph.Item3; column++)
        {
            for (int row = 0; row < MenuWordHeight; row++)
            {
                result[column - glyph.Item2, row] = (int)Math.Round(glyph.Item1.GetPixel(column, row).R * 255f);
            }
        }
        return result;
    }

    /// <summary>Resamples a glyph so that its ink fills the rows of the given extent.</summary>
    private static int[,] ScaledGlyph((Godot.Image, int, int) glyph, ref InkMetrics metrics)
    {
        var (top, bottom) = InkExtent(glyph.Item1, glyph.Item2, glyph.Item3);
        // Maps the source ink height onto the target extent. An extent of (10, 21) over source ink
        // rows 8–23 gives 12 / 16 = 0.75, which turns a 12-column glyph into 9 columns.
        double scale = (double)(metrics.Extent.Item2 - metrics.Extent.Item1 + 1) / (bottom - top + 1);
        int width = Math.Max(1, (int)Math.Round((glyph.Item3 - glyph.Item2) * scale));
        var result = new int[width, MenuWordHeight];
        for (int column = 0; column < width; column++)
        {
            // Only rows inside the target extent are filled; every other row stays 0.
            for (int row = metrics.Extent.Item1; row <= metrics.Extent.Item2; row++)
            {
                // Each output cell covers a source box 1 / scale on a side, anchored at the
                // glyph's first column and first ink row. At scale 0.75, output row 10 covers
                // source rows 8 to 9.333.
                double left = glyph.Item2 + column / scale;
                double right = glyph.Item2 + (column + 1) / scale;
                double upper = top + (row - metrics.Extent.Item1) / scale;
                double lower = top + (row - metrics.Extent.Item1 + 1) / scale;
                double sum = 0;
                double weight = 0;
                for (int x = (int)Math.Floor(left); x < Math.Ceiling(right); x++)
                {
                    for (int y = (int)Math.Floor(upper); y < Math.Ceiling(lower); y++)
                    {
                        // Each source pixel is weighted by how much of it lies inside the box;
                        // pixels past the glyph's end column or below row 31 add to neither sum
                        // nor weight.
                        double overlap = (Math.Min(x + 1, right) - Math.Max(x, left)) * (Math.Min(y + 1, lower) - Math.Max(y, upper));
                        if (overlap > 0 && x < glyph.Item3 && y < MenuWordHeight)
                        {
                            sum += glyph.Item1.GetPixel(x, y).R * 255f * overlap;
                            weight += overlap;
                        }
                    }
                }
                // Clamping keeps the resampled values inside the 4-bit range of the copied glyphs,
                // and a box with zero weight yields 0.
                result[column, row] = weight > 0 ? Math.Clamp((int)Math.Round(sum / weight), 0, 15) : 0;
            }
        }
        return result;
    }

    /// <summary>Composes the settings entry from glyphs cut out of the disc's menu words.</summary>
    private static Godot.Image ComposeSettings(List<Godot.Image> words)
    {
        var tile = words[0];
        // Assigning the only field counts as full assignment of the struct, which passing it by
        // ref requires.
        InkMetrics metrics;
        var combo = words[1];
        // Each glyph is (image, first column, end column exclusive) within a 128×32 word image, so
        // comboGlyphA is 8 columns wide.
        var thirdWordGlyph = (words[3], 38, 50);
        var tileGlyph = (tile, 60, 72);
        var comboGlyphA = (combo, 60, 68);
        var comboGlyphB = (combo, 68, 73);
        var comboGlyphC = (combo, 73, 83);
        var comboGlyphD = (combo, 93, 103);
        metrics.Extent = InkExtent(combo, comboGlyphD.Item2, comboGlyphD.Item3);
        // Each unit pairs its pixel columns with the number of blank columns placed before it: the
        // six copied glyphs abut, and each resampled glyph gets one column of gap.
        var units = new (int[,], int)[]
        {
            (GlyphPixels(thirdWordGlyph), 0), (GlyphPixels(comboGlyphD), 0), (GlyphPixels(comboGlyphA), 0),
            (GlyphPixels(comboGlyphA), 0), (GlyphPixels(comboGlyphB), 0), (GlyphPixels(comboGlyphC), 0),
            (ScaledGlyph(tileGlyph, ref metrics), 1), (ScaledGlyph(thirdWordGlyph, ref metrics), 1)
        };
        int wordWidth = units.Sum(pair => pair.Item1.GetLength(0) + pair.Item2);
        var composed = Godot.Image.CreateEmpty(MenuWordWidth, MenuWordHeight, false, Godot.Image.Format.L8);
        // Centres the word: a total of 100 columns starts drawing at (128 − 100) / 2 = 14.
        int column = (MenuWordWidth - wordWidth) / 2;
        foreach ((int[,] pixels, int space) in units)
        {
            column += space;
            for (int local = 0; local < pixels.GetLength(0); local++)
            {
                for (int row = 0; row < MenuWordHeight; row++)
                {
                    // Zero pixels are skipped and overlapping values keep the larger one, so a
                    // unit never erases ink that is already drawn.
                    if (pixels[local, row] != 0)
                    {
                        int existing = (int)Math.Round(composed.GetPixel(column + local, row).R * 255f);
                        composed.SetPixel(column + local, row,
                            new Godot.Color(Math.Max(existing, pixels[local, row]) / 255f, 0, 0, 1));
                    }
                }
            }
            column += pixels.GetLength(0);
        }
        return composed;
    }

    public static Godot.Image Loading(byte[] executable)
    {
        // If the header lies beyond the array, BitConverter throws before this method's own
        // InvalidDataException can be reached.
        int width = BitConverter.ToUInt16(executable, LoadingOffset);
        int height = BitConverter.ToUInt16(executable, LoadingOffset + 2);
        if (width == 0 || height == 0 || LoadingOffset + 4 + width * height * 2 > executable.Length)
        {
            throw new InvalidDataException("The loading picture is missing from the executable.");
        }
        var image = Godot.Image.CreateEmpty(width, height, false, Godot.Image.Format.Rgba8);
        for (int row = 0; row < height; row++)
        {
            for (int column = 0; column < width; column++)
            {
                image.SetPixel(column, row, ToColor(BitConverter.ToUInt16(executable, LoadingOffset + 4 + (row * width + column) * 2), true));
            }
        }
        return image;
    }

    public JsonObject Export(IDictionary<string, Godot.Image> images)
    {
        // Keys drop ".png", and a repeated name replaces the earlier image.
        void Save(Godot.Image image, string name) => images[name.Replace(".png", "")] = image;
        // The publisher block opens with its own 16-entry, 32-byte palette, and its 256×48 packed
        // pixels follow; the developer image reads its palette from a separate offset.
        Save(IndexedImage(PublisherOffset + 32, 256, 48, PublisherOffset), "publisher.png");
        Save(IndexedImage(DeveloperOffset, MenuWordWidth, 13, 0xC26C), "developer.png");
        Save(DirectImage(512, 16, 512, 448), "title_background.png");
        // Stacks two 160×64 strips from grid rows 448–511, taken at columns 192 and 352, into one
        // 160×128 panel.
        var panel = Godot.Image.CreateEmpty(16 * 10, MenuWordWidth, false, Godot.Image.Format.Rgba8);
        panel.BlitRect(DirectImage(192, 448, 16 * 10, 64), new Godot.Rect2I(0, 0, 16 * 10, 64), Godot.Vector2I.Zero);
        panel.BlitRect(DirectImage(352, 448, 16 * 10, 64), new Godot.Rect2I(0, 0, 16 * 10, 64), new Godot.Vector2I(0, 64));
        Save(panel, "title_panel.png");
        var copyright = Godot.Image.CreateEmpty(180, 24, false, Godot.Image.Format.Rgba8);
        for (int index = 0; index < 180 * 24; index++)
        {
            copyright.SetPixel(index % 180, index / 180, ToColor(BitConverter.ToUInt16(_overlay, CopyrightOffset + index * 2), false));
        }
        Save(copyright, "title_copyright.png");

        var palettes = new JsonArray();
        // Four palettes of 16 raw values are written out unconverted, spanning 0xC2B4 up to
        // 0xC2F4.
        for (int palette = 0; palette < 4; palette++)
        {
            var colours = new JsonArray();
            for (int index = 0; index < 16; index++)
            {
                colours.Add((int)BitConverter.ToUInt16(_overlay, PaletteTableOffset + (palette * 16 + index) * 2));
            }
            palettes.Add(colours);
        }
        var words = new JsonArray();
        var glows = new JsonArray();
        var assembled = new List<Godot.Image>();
        for (int index = 0; index < MenuEntries; index++)
        {
            var (pageX, pageY) = Page(BitConverter.ToUInt32(_overlay, TextPageOffset + index * 4));
            var (u, v, x, y) = Uv(BitConverter.ToUInt32(_overlay, TextUvOffset + index * 4));
            // Word i must point at CLUT column 480 and row 384 + i. The image below keeps raw
            // 4-bit indices as index / 255, so no colour lookup happens here.
            if (x != 480 || y != 384 + index)
            {
                throw new InvalidDataException("A menu word does not use its own CLUT row.");
            }
            var image = Godot.Image.CreateEmpty(MenuWordWidth, MenuWordHeight, false, Godot.Image.Format.L8);
            for (int row = 0; row < MenuWordHeight; row++)
            {
                for (int column = 0; column < MenuWordWidth; column++)
                {
                    image.SetPixel(column, row, new Godot.Color(Texel(pageX, pageY, u + column, v + row) / 255f, 0, 0, 1));
                }
            }
            Save(image, $"title_word_{index}.png");
            assembled.Add(image);
            words.Add(new JsonObject { ["file"] = $"title_word_{index}.png" });

            (pageX, pageY) = Page(BitConverter.ToUInt32(_overlay, GlowPageOffset + index * 4));
            (u, v, x, y) = Uv(BitConverter.ToUInt32(_overlay, GlowUvOffset + index * 4));
            // Every glow must point at CLUT row 394, but its colours are read from the overlay at
            // 0xC2F4, directly after the four-palette table.
            if (x != 480 || y != 394)
            {
                throw new InvalidDataException("A menu glow does not use the glow CLUT row.");
            }
            uint size = BitConverter.ToUInt32(_overlay, GlowSizeOffset + index * 4);
            uint origin = BitConverter.ToUInt32(_overlay, GlowOriginOffset + index * 4);
            // The size and origin words each pack width or x in the low half and height or y in
            // the high half.
            int glowWidth = (int)size & 0xFFFF;
            int glowHeight = (int)size >>> 16;
            var glow = Godot.Image.CreateEmpty(glowWidth, glowHeight, false, Godot.Image.Format.Rgba8);
            for (int row = 0; row < glowHeight; row++)
            {
                for (int column = 0; column < glowWidth; column++)
                {
                    glow.SetPixel(column, row, ToColor(BitConverter.ToUInt16(_overlay, 0xC2F4 + Texel(pageX, pageY, u + column, v + row) * 2), true));
                }
            }
            Save(glow, $"title_glow_{index}.png");
            if (index == NewGameEntry)
            {
                // The settings entry reuses the new-game glow.
                Save(glow, $"title_glow_{SettingsEntry}.png");
            }
            glows.Add(new JsonObject { ["file"] = $"title_glow_{index}.png", ["x"] = (int)origin & 0xFFFF, ["y"] = (int)origin >>> 16 });
        }
        // This has to run after the loop because composition needs word images 0, 1 and 3; the
        // result becomes the eleventh entry, at index SettingsEntry.
        Save(ComposeSettings(assembled), $"title_word_{SettingsEntry}.png");
        words.Add(new JsonObject { ["file"] = $"title_word_{SettingsEntry}.png", ["authored"] = "Settings, composed from the disc's menu lettering" });
        var newGameGlow = glows[NewGameEntry];
        // Copying the new-game position keeps the words and glows lists aligned at 11 entries
        // each.
        glows.Add(new JsonObject { ["file"] = $"title_glow_{SettingsEntry}.png", ["x"] = (int)newGameGlow!["x"]!, ["y"] = (int)newGameGlow!["y"]! });
        // These origins and sizes are constants; display_origin and display_size match the
        // rectangle cut for the background.
        return new JsonObject
        {
            ["display_origin"] = new JsonArray { 512, 16 },
            ["display_size"] = new JsonArray { 512, 448 },
            ["panel_origin"] = new JsonArray { 176, 256 },
            ["copyright_origin"] = new JsonArray { 166, 376 },
            ["publisher_origin"] = new JsonArray { 32, 88 },
            ["developer_origin"] = new JsonArray { 96, 104 },
            ["palettes"] = palettes,
            ["words"] = words,
            ["glows"] = glows
        };
    }

    /// <summary>
    /// Carries the target ink rows (top, bottom) that ScaledGlyph fills; it is passed by ref but
    /// only read.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct InkMetrics
    {
        public (int, int) Extent;
    }
}
