using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json.Nodes;
using CalnoDex.Imaging;

namespace Solderen.Games.Vagrant.Installation;

/// <summary>
/// The game's own text encoding, and the documents built from SYSTEM.DAT's font, its dialogue
/// balloons and the battle text. Of the encoding, the program fixes this much: a string runs to
/// the byte 0xE7 (or the end of its data), and 0xFB is a control followed by one operand byte.
/// Which character or control every other byte stands for is fixed nowhere in the program, so
/// each of those bytes decodes as one U+FFFD; for the same reason no control token is produced.
/// </summary>
public sealed partial class DialogueConversion
{
    /// <summary>Ends a string; the equip labels append it to a copied label before decoding.</summary>
    private const byte End = 0xE7;
    /// <summary>A control that takes the next byte as its operand.</summary>
    private const byte Operand = 0xFB;
    /// <summary>Stands for a byte whose character the program does not fix.</summary>
    private const char Unfixed = '\uFFFD';

    private readonly byte[] _system, _battle;

    public DialogueConversion(byte[] system, byte[] battle)
    {
        _system = system ?? throw new ArgumentNullException(nameof(system));
        _battle = battle ?? throw new ArgumentNullException(nameof(battle));
    }

    /// <summary>
    /// The string at an offset: its text and its tokens ({"type", "offset", ...} as
    /// <c>RetailText.Fill</c> and the dialogue reader take them, offsets in characters).
    /// </summary>
    public static (string Text, JsonArray Tokens) Decode(byte[] data, int offset)
    {
        var text = new StringBuilder();
        var tokens = new JsonArray();
        for (int at = offset; at >= 0 && at < data.Length; at++)
        {
            byte code = data[at];
            if (code == End) break;
            // The operand's meaning is not fixed, so the pair adds nothing to the text.
            if (code == Operand) { at++; continue; }
            text.Append(Unfixed);
        }
        return (text.ToString(), tokens);
    }

    /// <summary>
    /// A dialogue balloon shape stored in a room's script ({"parts", "vertices", "polygons"} as
    /// the balloon builder reads it). The program fixes the shape's document but not its byte
    /// layout, so no shape is made: null, which the builder treats as no balloon.
    /// </summary>
    public static JsonObject Balloon(byte[] data, int offset) => null;

    /// <summary>
    /// The dialogue font document ({"schema", "texture", "size", "ascent", "descent", "glyphs"})
    /// and its atlas "dialogue_font_image". Where SYSTEM.DAT keeps the font's pixels and metrics
    /// is fixed nowhere in the program, so there is no document (null); the callers then draw
    /// with their own text.
    /// </summary>
    public JsonObject Export(IDictionary<string, RasterImage> images) => null;

    /// <summary>The system font document and "system_font_image"; null, for the reason Export gives.</summary>
    public JsonObject ExportPlain(IDictionary<string, RasterImage> images) => null;

    /// <summary>
    /// The balloon document ({"paper": "dialogue_paper", "shapes": [...]}). Neither the paper's nor
    /// the shapes' place in SYSTEM.DAT is fixed in the program, so null; callers fall back to the
    /// balloons the room scripts carry.
    /// </summary>
    public JsonObject Balloons(IDictionary<string, RasterImage> images) => null;

    /// <summary>
    /// The battle text ("messages", "announcements", "menu", "parts", "cube", "menu_refusal"). The
    /// tables' places in the executable are fixed nowhere in the program, so null; every caller
    /// reads it as absent.
    /// </summary>
    public JsonObject ExportBattleText(byte[] executable) => null;
}
