/*
 * Turns one Quick Manual topic's raw bytes into JSON for Godot. The four-argument Export first
 * takes the title and text lines from the one-argument Export. It then rebuilds each placed
 * picture as an RGBA image from the tiles and palette bands in the pictures blob, and last reads
 * the coloured rule lines. Images go into the caller's dictionary while the JSON refers to them
 * only by key, so the two must be kept together.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Installation;

/// <summary>
/// Converts the Quick Manual's topics, with their pictures and rules.
/// </summary>
public static class ManualConversion
{
    /// <summary>
    /// How many Quick Manual topics there are.
    /// </summary>
    public const int Topics = 14;

    /// <summary>
    /// Size of the topic's fixed header, reused as the tile height in pixels, the packed tile
    /// width, the palette band size and offset 16 within picture and rule records.
    /// </summary>
    const int Table = 16;

    /// <summary><paramref name="help"/> with the images it keeps in <paramref name="pictures"/> added, for Godot to load. The images themselves are put in <paramref name="images"/> under the names they're keyed by.</summary>
    public static JsonObject Export(byte[] help, byte[] pictures, string name, IDictionary<string, Image> images)
    {
        var topic = Export(help);
        var placed = new JsonArray();
        var count = (int)BitConverter.ToUInt32(help, 0);
        // The placement table follows the header and the byte count stored at offset 0, rounded up
        // to four: a count of 10 gives 16 + 12 = 28.
        var lines = Table + (count + 3) / 4 * 4;
        // Without an 8-byte pictures header or room for the placement count, the topic gets an
        // empty pictures array rather than an error.
        if (pictures.Length >= 8 && lines + 2 <= help.Length)
        {
            var total = (int)BitConverter.ToUInt32(pictures, 0);
            var bands = (int)BitConverter.ToUInt32(pictures, 4);
            // Each tile is 16 rows of 8 bytes, so the palette follows all tile data: with 3 tiles
            // it starts at 8 + 384 = 392.
            var palette = 8 + total * 128;
            var placements = BitConverter.ToUInt16(help, lines);
            for (var placement = 0; placement < placements && lines + 2 + placement * 2 + 2 <= help.Length; placement++)
            {
                // Table entries are offsets in 16-bit words from the table's start; a record that
                // leaves fewer than 32 bytes is skipped.
                var appears = lines + 2 * BitConverter.ToUInt16(help, lines + 2 + placement * 2);
                if (appears + 32 > help.Length)
                    continue;
                var x = BitConverter.ToInt16(help, appears + Table);
                var y = BitConverter.ToInt16(help, appears + 18);
                var width = BitConverter.ToInt16(help, appears + 20);
                var height = BitConverter.ToInt16(help, appears + 22);
                // A format word of 16 means 16 pixels per tile row packed as 4-bit indices; any
                // other value means 8 pixels of one byte each.
                var planar = BitConverter.ToInt16(help, appears + 26) != Table;
                var band = BitConverter.ToInt16(help, appears + 28);
                var pixels = planar ? 8 : Table;
                // Sizes outside 1 to 512 skip the placement, leaving a gap in the numbered keys.
                if (width <= 0 || height <= 0 || width > 512 || height > 512)
                    continue;
                // Rounded up to whole tiles: width 40 with 16-pixel tiles gives 3 columns, and
                // height 20 gives 2 rows.
                var columns = (width + pixels - 1) / pixels;
                var rows = (height + 15) / Table;
                var image = Image.CreateEmpty(width, height, false, Image.Format.Rgba8);
                for (var row = 0; row < rows; row++)
                {
                    for (var column = 0; column < columns; column++)
                    {
                        // Tile numbers follow the 30-byte record head row by row; a number outside
                        // the tile count leaves that block as created.
                        var offset = appears + 30 + (row * columns + column) * 2;
                        if (offset + 2 > help.Length)
                            break;
                        var tile = BitConverter.ToInt16(help, offset);
                        if (tile < 0 || tile >= total)
                            continue;
                        for (var pixel = 0; pixel < Table && row * Table + pixel < height; pixel++)
                        {
                            for (var column2 = 0; column2 < pixels && column * pixels + column2 < width; column2++)
                            {
                                var at = 8 + tile * 128 + pixel * 8;
                                // In packed mode the low nibble is the even pixel, so byte 0xA3
                                // gives 3 and then 10.
                                var index = planar
                                    ? pictures[at + column2]
                                    : pictures[at + column2 / 2] >> (column2 & 1) * 4 & 15;
                                // The index picks from the placement's band of 16 two-byte palette
                                // entries; an entry past the last band leaves the pixel as
                                // created.
                                var entry = band * Table + index;
                                if (entry >= bands * Table)
                                    continue;
                                image.SetPixel(column * pixels + column2, row * Table + pixel,
                                    TitleConversion.ToColor(BitConverter.ToUInt16(pictures, palette + entry * 2), true).ToGodot());
                            }
                        }
                    }
                }
                // A repeated topic name overwrites the earlier images under the same keys.
                var key = $"{name}_picture{placement}";
                images[key] = image;
                placed.Add(new JsonObject { ["image"] = key, ["x"] = x, ["y"] = y, ["width"] = width, ["height"] = height });
            }
        }
        topic["pictures"] = placed;
        var rules = new JsonArray();
        var frames = (int)BitConverter.ToUInt32(help, 4);
        var second = BitConverter.ToUInt32(help, 8);
        // The rule table follows the header and the counts at offsets 0 and 4, each rounded down
        // to a multiple of four here.
        var highlights = Table + count / 4 * 4 + frames / 4 * 4;
        // The word at offset 8 only decides whether rules are read; as a signed value, 0x80000000
        // and above count as none.
        if ((int)second > 0 && highlights + 2 <= help.Length)
        {
            var total = BitConverter.ToUInt16(help, highlights);
            // Each rule takes 28 bytes, and reading stops at the first one that does not fit
            // whole.
            for (var index = 0; index < total && highlights + 2 + (index + 1) * 28 <= help.Length; index++)
            {
                var at = highlights + 2 + index * 28;
                rules.Add(new JsonObject
                {
                    ["from"] = new JsonArray(BitConverter.ToInt16(help, at + Table), BitConverter.ToInt16(help, at + 18)),
                    ["to"] = new JsonArray(BitConverter.ToInt16(help, at + 20), BitConverter.ToInt16(help, at + 22)),
                    ["colour"] = new JsonArray(help[at + 24], help[at + 25], help[at + 26]),
                });
            }
        }
        topic["rules"] = rules;
        return topic;
    }

    /// <summary>One Quick Manual topic's title and lines of text.</summary>
    public static JsonObject Export(byte[] help)
    {
        if (help.Length < Table + 2)
            throw new InvalidDataException("A Quick Manual topic is truncated.");
        // The first table entry, in words from offset 16, also gives the entry count, so entry 0
        // is not itself a line of text.
        var lines = BitConverter.ToUInt16(help, Table);
        if (Table + lines * 2 > help.Length)
            throw new InvalidDataException("A Quick Manual topic's line table is malformed.");
        var text = new JsonArray();
        for (var line = 1; line < lines; line++)
            text.Add(DialogueConversion.Decode(help, Table + 2 * BitConverter.ToUInt16(help, Table + line * 2)).Text.TrimEnd());
        // The title is decoded two bytes past the end of the line table.
        var title = DialogueConversion.Decode(help, Table + 2 * BitConverter.ToUInt16(help, Table) + 2).Text.Trim();
        // A title without a full stop takes in the lines from text[1] on, joined by spaces, until
        // it ends in '.' or meets a blank line: "Using" and "items." give "Using items.".
        for (var line = 1; !title.EndsWith('.') && line < text.Count; line++)
        {
            var next = text[line]!.GetValue<string>().Trim();
            if (next is not { Length: 0 })
                title += " " + next;
            else
                break;
        }
        return new JsonObject { ["title"] = title, ["lines"] = text };
    }
}
