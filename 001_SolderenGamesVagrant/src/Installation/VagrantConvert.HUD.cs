/*
 * Turns the HUD graphics of the SYSTEM.DAT buffer into images and the font tables of the
 * BATTLE.PRG buffer into JSON. Page and SecondPage decode a page of 4-bit indexed pixels found
 * through header offsets, look up each pixel's 16-bit color in a palette block whose offset is
 * stored at byte 28, and convert it with TitleConversion.ToColor. Export decodes fixed pages,
 * crops some, stores them under keys it also writes into the JSON, then unpacks the width, column
 * and kerning tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using CalnoDex.Imaging;

namespace Solderen.Games.Vagrant.Installation;

public sealed class HudConversion
{
    const int Widths = 536500;
    const int Columns = 536532;
    const int Kerning = 536328;
    const int Characters = 59;

    readonly byte[] _system;
    readonly byte[] _battle;

    public HudConversion(byte[] system, byte[] battle)
    {
        if (system.Length < 32)
            throw new InvalidDataException("SYSTEM.DAT is truncated.");
        // The columns table ends highest (536532 + 59), above the widths (536500 + 30 bytes) and
        // kerning (536328 + 169 bytes) tables, so this one check covers all three reads in Export.
        if (battle.Length < Columns + Characters)
            throw new InvalidDataException("BATTLE.PRG is truncated.");
        _system = system;
        _battle = battle;
    }

    ushort Clut(int x, int index)
    {
        int tim = (int) BitConverter.ToUInt32(_system, 28);
        // Palettes sit in 64-entry-wide, 224-row blocks; columns 0 and 1 read row 223, later ones
        // row 157. For x 896 and index 3: column 1, lx 3, ly 223, so the offset is tim + 28672 +
        // (223 * 64 + 3) * 2.
        int column = (x - 832) / 64;
        int lx = x - 832 - column * 64 + index;
        int ly = column < 2 ? 223 : 157;
        return BitConverter.ToUInt16(_system, tim + column * 64 * 224 * 2 + (ly * 64 + lx) * 2);
    }

    /// <summary>One of SYSTEM.DAT's 256x224 HUD pages, under the palette at the given x.</summary>
    public RasterImage Page(int clut)
    {
        int raw = (int) BitConverter.ToUInt32(_system, 0) + 8;
        if (raw + 256 * 224 / 2 > _system.Length || clut < 832 || clut > 1008)
            throw new InvalidDataException("SYSTEM.DAT's HUD page is truncated.");
        var image = new RasterImage(256, 224);
        for (int y = 0; y < 224; y++)
            for (int x = 0; x < 256; x++)
            {
                // Each 16-bit word packs four pixels, lowest nibble first, and a row is 64 words;
                // x 6 reads word 1 shifted right by 8.
                int ix = BitConverter.ToUInt16(_system, raw + (y * 64 + x / 4) * 2) >> (x % 4 * 4) & 15;
                ushort c = Clut(clut, ix);
                image.SetPixel(x, y, TitleConversion.ToColor(c, true));
            }
        return image;
    }

    /// <summary>
    /// SYSTEM.DAT's second HUD page, 256x240, under the palette at the given x and y.
    /// </summary>
    public RasterImage SecondPage(int clutX, int clutY)
    {
        int raw = (int) BitConverter.ToUInt32(_system, 4) + 8;
        // 57344 is two 64x224 blocks of 16-bit entries, the block size Clut steps by.
        int tim = (int) BitConverter.ToUInt32(_system, 28) + 57344;
        if (raw + 256 * 240 / 2 > _system.Length || tim + 512 * 79 > _system.Length)
            throw new InvalidDataException("SYSTEM.DAT's second HUD page is truncated.");
        if (clutX < 960 || clutX > 1008 || clutY < 66 || clutY > 223)
            throw new InvalidDataException("No palette of the second HUD page is there.");
        var image = new RasterImage(256, 240);
        for (int y = 0; y < 240; y++)
            for (int x = 0; x < 256; x++)
            {
                int ix = BitConverter.ToUInt16(_system, raw + (y * 64 + x / 4) * 2) >> (x % 4 * 4) & 15;
                // The palette row is clutY - 66, 64 entries wide; (976, 220) reads entry 154 * 64
                // + 16 + ix.
                ushort c = BitConverter.ToUInt16(_system, tim + (((clutY - 66) * 64) + (clutX - 960) + ix) * 2);
                image.SetPixel(x, y, TitleConversion.ToColor(c, true));
            }
        return image;
    }

    /// <summary>
    /// The HUD pages and widgets, stored into <paramref name="images"/>, plus BATTLE.PRG's
    /// font widths, columns and kerning tables.
    /// </summary>
    public JsonObject Export(IDictionary<string, RasterImage> images)
    {
        var output = new JsonObject();
        foreach (var (name, clutX) in new (string, int)[] { ("digits", 832), ("labels", 864), ("cursor", 896) })
        {
            images["hud_" + name] = Page(clutX);
            output[name] = "hud_" + name;
        }

        // Each SecondPage call decodes the whole page again under its own palette before cropping.
        images["hud_battle_mode"] = SecondPage(976, 220).Region(64, 0, 73, 10);
        images["hud_chain_cue"] = SecondPage(960, 221).Region(192, 0, 22, 32);
        images["hud_emotes"] = SecondPage(992, 220).Region(0, 0, 256, 64);
        output["emotes"] = "hud_emotes";
        output["battle_mode"] = "hud_battle_mode";
        output["chain_cue"] = "hud_chain_cue";

        var widths = new JsonArray();
        var columns = new JsonArray();
        for (int index = 0; index < Characters; index++)
        {
            // Widths pack two per byte, even indexes in the low nibble; index 5 reads byte 2,
            // shifted by 4.
            int packed = _battle[Widths + index / 2];
            widths.Add((packed >> (index % 2 * 4)) & 15);
            columns.Add((int) _battle[Columns + index]);
        }

        var kerning = new JsonArray();
        for (int index = 0; index < 169 * 4; index++)
        {
            // Kerning packs four 2-bit values per byte, so 169 bytes yield 676 values; index 6
            // reads byte 1, shifted by 4.
            int packed = _battle[Kerning + index / 4];
            kerning.Add((packed >> (index % 4 * 2)) & 3);
        }
        output["font"] = new JsonObject { ["widths"] = widths, ["columns"] = columns, ["kerning"] = kerning };
        return output;
    }
}
