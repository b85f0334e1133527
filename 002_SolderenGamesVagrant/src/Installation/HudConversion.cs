/*
 * Turns two 4-bit pixel pages held in a SYSTEM.DAT buffer into RGBA Godot images, and unpacks font
 * tables from a BATTLE.PRG buffer. Export drives everything. It renders the first page three times
 * with palettes picked by x through Page and Clut, renders the second page with palettes picked by
 * x and y, and crops regions from it. It stores each image in the caller's dictionary and returns
 * JSON that names those keys alongside the font arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using Godot;

namespace Solderen.Games.Vagrant.Installation;

/// <summary>
/// The HUD sheets (digits, labels, cursor, emotes, battle mode and chain cue)
/// from SYSTEM.DAT's two 4-bit pages, and the battle font's metrics from
/// BATTLE.PRG.
/// </summary>
public sealed class HudConversion
{
    private const int Widths = 0x82FB4;
    private const int Columns = 0x82FD4;
    private const int Kerning = 0x82F08;
    private const int Characters = 59;

    private readonly byte[] _system, _battle;

    public HudConversion(byte[] system, byte[] battle)
    {
        if (system.Length < 32)
            throw new InvalidDataException("SYSTEM.DAT is truncated.");

        // The furthest byte Export reads is Columns + 58 (0x8300E), so 0x8300F is the smallest
        // length that holds every font table.
        if (battle.Length < 0x8300F)
            throw new InvalidDataException("BATTLE.PRG is truncated.");

        _system = system;
        _battle = battle;
    }

    private ushort Clut(int x, int index)
    {
        // The header's word at offset 28 locates the palette area. That area is split into bands
        // of 64 by 224 colours, and x selects both the band and the column inside it. For example,
        // x=864 with index 5 gives band 0 and column 37, read at row 223.
        var palettes = (int)BitConverter.ToUInt32(_system, 28);
        var band = (x - 832) / 64;
        var column = x - 832 - band * 64 + index;
        var row = band < 2 ? 223 : 157;

        return BitConverter.ToUInt16(_system, palettes + band * 64 * 224 * 2 + (row * 64 + column) * 2);
    }

    /// <param name="clut">the palette's x, from 832 to 1008.</param>
    public Image Page(int clut)
    {
        // The header's word at offset 0 points to the pixel data, which begins 8 bytes past that
        // offset.
        var pixels = (int)BitConverter.ToUInt32(_system, 0) + 8;

        if (pixels + 256 * 224 / 2 > _system.Length || clut < 832 || clut > 1008)
            throw new InvalidDataException("SYSTEM.DAT's HUD page is truncated.");

        var image = Image.CreateEmpty(256, 224, false, Image.Format.Rgba8);

        for (var row = 0; row < 224; row++)
        for (var x = 0; x < 256; x++)
        {
            // Each 16-bit word packs four pixels with the lowest nibble first, so x=6 reads the
            // row's second word shifted right by 8.
            var word = BitConverter.ToUInt16(_system, pixels + (row * 64 + x / 4) * 2);
            var index = word >> x % 4 * 4 & 15;
            var rgb = Clut(clut, index);

            image.SetPixel(x, row, TitleConversion.ToColor(rgb, true));
        }

        return image;
    }

    /// <param name="clutX">the palette's x, from 960 to 1008.</param>
    /// <param name="clutY">the palette's y, from 66 to 223.</param>
    public Image SecondPage(int clutX, int clutY)
    {
        var pixels = (int)BitConverter.ToUInt32(_system, 4) + 8;
        // The second page's palettes start two bands, or 64*224*2 colours, into the palette area
        // that Clut indexes.
        var palettes = (int)BitConverter.ToUInt32(_system, 28) + 64 * 224 * 4;

        if (pixels + 256 * 240 / 2 > _system.Length || palettes + 20224 > _system.Length)
            throw new InvalidDataException("SYSTEM.DAT's second HUD page is truncated.");

        if (clutX < 960 || clutX > 1008 || clutY < 66 || clutY > 223)
            throw new InvalidDataException("No palette of the second HUD page is there.");

        var image = Image.CreateEmpty(256, 240, false, Image.Format.Rgba8);

        for (var row = 0; row < 240; row++)
        for (var x = 0; x < 256; x++)
        {
            var word = BitConverter.ToUInt16(_system, pixels + (row * 64 + x / 4) * 2);
            var index = word >> x % 4 * 4 & 15;
            // Palette rows count from clutY 66, and every row holds 64 colours.
            var rgb = BitConverter.ToUInt16(_system, palettes + ((clutY - 66) * 64 + clutX - 960 + index) * 2);

            image.SetPixel(x, row, TitleConversion.ToColor(rgb, true));
        }

        return image;
    }

    public JsonObject Export(IDictionary<string, Image> images)
    {
        var root = new JsonObject();

        foreach (var (name, x) in new[] { ("digits", 832), ("labels", 864), ("cursor", 896) })
        {
            // Each key in the returned JSON names the dictionary entry that holds its image.
            images["hud_" + name] = Page(x);
            root[name] = "hud_" + name;
        }

        images["hud_battle_mode"] = SecondPage(976, 220).GetRegion(new Rect2I(64, 0, 73, 10));
        images["hud_chain_cue"] = SecondPage(960, 221).GetRegion(new Rect2I(192, 0, 22, 32));
        images["hud_emotes"] = SecondPage(992, 220).GetRegion(new Rect2I(0, 0, 256, 64));
        root["emotes"] = "hud_emotes";
        root["battle_mode"] = "hud_battle_mode";
        root["chain_cue"] = "hud_chain_cue";

        var widths = new JsonArray();
        var columns = new JsonArray();

        for (var i = 0; i < Characters; i++)
        {
            // Widths are packed two per byte with the low nibble first, so i=3 reads the high
            // nibble of the second byte.
            widths.Add(_battle[Widths + i / 2] >> i % 2 * 4 & 15);
            columns.Add((int)_battle[Columns + i]);
        }

        var kerning = new JsonArray();

        // Kerning holds a 2-bit value for each of the 26*26 pairs, packed four per byte from the
        // low bits up. For example, i=5 reads bits 2 and 3 of the second byte.
        for (var i = 0; i < 26 * 26; i++)
            kerning.Add(_battle[Kerning + i / 4] >> i % 4 * 2 & 3);

        root["font"] = new JsonObject
        {
            ["widths"] = widths,
            ["columns"] = columns,
            ["kerning"] = kerning,
        };

        return root;
    }
}
