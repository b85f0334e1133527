namespace Solderen.Games.Vagrant.Field;

using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json.Nodes;
using CalnoDex.Display;
using CalnoDex.Imaging;
using static Solderen.Games.Vagrant.Installation.DialogueConversion;

/// <summary>
/// One entry in the Gadget Bag. It holds the gadget's name, how many are
/// carried, which category it belongs to, its icon index on the labels atlas
/// (column Icon % 16, row Icon / 16 from y 98), its help text and its
/// material letter (1 .. 7, 0 for none).
/// </summary>
public readonly record struct GadgetBagEntry(string Name, int Count, int Category, int Icon, string Help, int Material = 0);

/// <summary>
/// The Gadget Bag page's words: the caption, the category names, the slash
/// between carried and limit counts, and the Get / All / End cue labels.
/// </summary>
public sealed record GadgetBagWords(string Title, string[] Categories, string Slash,
    string Get, string All, string End)
{
    /// <summary>
    /// Reads the words from a JSON object. Returns null for a null object.
    /// Missing entries read as empty, and a missing slash reads as '/'.
    /// </summary>
    public static GadgetBagWords FromJson(JsonObject words)
    {
        if (words == null)
        {
            return null;
        }

        JsonArray categories = words["categories"] as JsonArray;
        // A missing or non-array "categories" yields no names, and so no category rows.
        string[] names = new string[categories?.Count ?? 0];
        for (int i = 0; i < names.Length; i++)
        {
            // A null entry reads as an empty name.
            names[i] = categories[i]?.GetValue<string>() ?? "";
        }

        return new GadgetBagWords(words["title"]?.GetValue<string>() ?? "", names,
            words["slash"]?.GetValue<string>() ?? "/",
            words["get"]?.GetValue<string>() ?? "", words["all"]?.GetValue<string>() ?? "",
            words["end"]?.GetValue<string>() ?? "");
    }
}

/// <summary>
/// Paints the Gadget Bag page. It draws the gadget rows, each a dark blue
/// panel with the name and, for carried gadgets, the count right-aligned; an
/// empty row also gets its icon and material letter. It then draws the
/// cursor on the hovered row, the caption, and the category names, each
/// beside its carried / limit pair with the hovered gadget's category
/// bright. After that come the Get / All / End cues, and finally the
/// hovered gadget's help text.
/// </summary>
public sealed class GadgetBagPresenter
{
    // The carry limit of each category.
    public static readonly int[] Limits = WorkshopRules.BagLimits;

    // The top of each category caption.
    private static readonly int[] CategoryTops = { 25, 37, 49, 61, 73, 85, 97 };

    // Each material's letter crop on the labels atlas, for materials 1 .. 7.
    private static readonly (int X, int Y, int W, int H)[] MaterialLetters =
    {
        (216, 200, 7, 7), (216, 208, 6, 7), (216, 216, 6, 7), (224, 200, 5, 7),
        (224, 208, 6, 7), (224, 216, 6, 7), (232, 200, 6, 7),
    };

    private static readonly System.Numerics.Vector4 IconTint = new(0.42f, 1.25f, 1.2f, 1.0f);
    private static readonly System.Numerics.Vector4 MaterialTint = new(1.9f, 1.1f, 0.35f, 1f);
    private static readonly System.Numerics.Vector4 GreyTint = new(0.55f, 0.55f, 0.55f, 1f);

    // The carried count of the current category: RGB 80 / 112 / 255.
    private static readonly System.Numerics.Vector4 ChosenTint = new(0x50 / 255f, 0x70 / 255f, 1f, 1f);

    // The fill of an icon box that holds no icon.
    private static readonly Rgba32 IconBox = new(48, 156, 152, 255);

    // The row panels' vertical fade: RGB 0/50/97 .. 0/2/46 on every row, and
    // 8/52/92 .. 0/3/46 on the hovered one.
    private static readonly Rgba32 BarLight = new(0, 50, 97, 255);
    private static readonly Rgba32 BarDark = new(0, 2, 46, 255);
    private static readonly Rgba32 ChosenLight = new(8, 52, 92, 255);
    private static readonly Rgba32 ChosenDark = new(0, 3, 46, 255);
    private static readonly Rgba32 White = new(255, 255, 255, 255);

    private GadgetBagWords _words;
    private HudLetteringLayout _lettering;
    private IReadOnlyList<GadgetBagEntry> _entries = Array.Empty<GadgetBagEntry>();
    /// <summary>
    /// This may lie outside the rows, so every read checks its range first.
    /// </summary>
    private int _chosen;
    private int[] _carried = new int[7];

    /// <summary>
    /// Binds the caption lettering layout and the page's words: the caption,
    /// the category names, the slash, and the Get / All / End cues.
    /// </summary>
    public void Configure(HudLetteringLayout lettering, GadgetBagWords words)
    {
        _lettering = lettering;
        _words = words;
    }

    /// <summary>Sets the rows, the hovered row and the carried tally per
    /// category.</summary>
    public void Set(IReadOnlyList<GadgetBagEntry> entries, int chosen, int[] carried)
    {
        _entries = entries;
        _chosen = chosen;
        // The list and the array are kept as given, not copied, so changes the caller makes to
        // them show on the next Compose.
        _carried = carried;
    }

    /// <summary>
    /// Clears the layer and composes the page. The rows, the cursor and the
    /// help text are drawn pinned absolute; the caption, the categories and
    /// the cues are drawn pinned to the centre. Nothing is drawn unless the
    /// words and the lettering are bound.
    /// </summary>
    public void Compose(OverlayLayer layer, string labelsAtlasId,
        string cursorAtlasId, string fontId, FontSheet fontSheet = null)
    {
        layer.Clear();
        // The layer is cleared before this check, so an unbound presenter leaves it empty.
        if (_words == null || _lettering == null)
        {
            return;
        }

        // The gadget rows: a panel from x 27 (x 44 for an empty row) to 175,
        // the icon and material letter on empty rows, the name 2px right of
        // the panel's start and the carried count right-aligned at x 167.
        layer.Pin(OverlayPin.Absolute);
        for (int i = 0; i < _entries.Count; i++)
        {
            GadgetBagEntry entry = _entries[i];
            // Rows are 16px apart and their panels 12px tall, leaving a 4px gap. Row 3 starts at y
            // 98.
            float y = 50 + (16 * i);
            bool chosen = i == _chosen;
            bool stamp = entry.Count == 0;
            // An empty row's panel starts at 44 to leave room for the icon at x 22 and the
            // material letter at x 32.
            float panel = stamp ? 44 : 27;
            (Rgba32 light, Rgba32 dark)
                = chosen ? (ChosenLight, ChosenDark) : (BarLight, BarDark);
            // The panel is only drawn when it is wider than half a pixel.
            if (175f - panel > 0.5f)
            {
                layer.Gradient(panel, y, 175f - panel, 12, light, dark,
                    blend: OverlayBlend.Opaque);
            }

            if (stamp)
            {
                if (entry.Icon < 0)
                {
                    // A row with no icon gets a plain filled box.
                    layer.Rect(22, y - 2, 16, 16, IconBox,
                        blend: OverlayBlend.Opaque);
                }
                else
                {
                    // Icons are 16px cells, 16 to a row, starting at y 98. Icon 18 reads column 2,
                    // row 1, which is the crop at x 32, y 114.
                    layer.Sprite(labelsAtlasId, (entry.Icon % 16) * 16,
                        98 + (((entry.Icon / 16) * 16)), 16, 16, 22, y - 2, 16, 16, IconTint,
                        blend: OverlayBlend.Opaque);
                }

                // Material 0, or any value outside 1 .. 7, draws no letter.
                if (entry.Material >= 1 && entry.Material <= 7)
                {
                    (int X, int Y, int W, int H) flag = MaterialLetters[entry.Material - 1];
                    layer.Sprite(labelsAtlasId, flag.X, flag.Y, flag.W, flag.H,
                        32, y, flag.W, flag.H, MaterialTint,
                        blend: OverlayBlend.Opaque);
                }
            }

            text(entry.Name, panel + 2, y + 12);
            if (!stamp)
            {
                text(entry.Count.ToString(), 167, y + 12, true);
            }
        }

        // The cursor is only drawn for an in-range hovered index. For row 0 its top is at y 46.
        if (_chosen >= 0 && _chosen < _entries.Count)
        {
            // The 17x20 cursor crop at x 7, 4px above the hovered row.
            layer.Sprite(cursorAtlasId, 31, 44, 17, 20, 7,
                50 + (16 * _chosen) - 4, 17, 20,
                blend: OverlayBlend.Opaque);
        }

        // The caption and the categories, drawn in the title lettering.
        layer.Pin(OverlayPin.Center);
        _lettering.DrawTo(layer, labelsAtlasId, _words.Title, 176, 13, Vector4.One);

        // With no valid hovered row, active is -1 and every category stays grey.
        int active = _chosen >= 0 && _chosen < _entries.Count
            ? _entries[_chosen].Category : -1;
        for (int i = 0; i < _words.Categories.Length && i < Limits.Length; i++)
        {
            bool chosen = i == active;
            Vector4 tint = chosen ? Vector4.One : GreyTint;
            // CategoryTops, _carried and the names share the index i, so each needs an entry for
            // every category drawn here.
            _lettering.DrawTo(layer, labelsAtlasId, _words.Categories[i], 192, CategoryTops[i], tint);
            string limit = Limits[i].ToString();
            string carried = _carried[i].ToString();
            // The slash sits where a two-digit limit would start, so it keeps one x on every row
            // whatever the limit's width. With a "0" 6px wide and a slash 4px wide, slashX is 295
            // - 12 - 4 = 279, and the carried count ends there.
            float slashX = 295 - (2 * _lettering.Width("0")) - _lettering.Width(_words.Slash);
            _lettering.DrawTo(layer, labelsAtlasId, limit, 295 - _lettering.Width(limit),
                CategoryTops[i], tint);
            _lettering.DrawTo(layer, labelsAtlasId, _words.Slash, slashX, CategoryTops[i],
                tint);
            _lettering.DrawTo(layer, labelsAtlasId, carried, slashX - _lettering.Width(carried),
                CategoryTops[i],
                chosen ? ChosenTint : GreyTint);
        }

        // The quick-action cues: each button glyph from the labels atlas's
        // row at y 130, tinted, with its label 3px below the glyph's top.
        (string Verb, int LabelX, int GlyphX, int GlyphY, int SourceX, Vector4 Tint)[] cues = {
            (_words.Get, 190, 175, 109, 32, new Vector4(240 / 255f, 144 / 255f, 176 / 255f, 1f)),
            (_words.All, 249, 233, 109, 16, new Vector4(192 / 255f, 144 / 255f, 224 / 255f, 1f)),
            (_words.End, 190, 175, 125, 48, new Vector4(144 / 255f, 176 / 255f, 208 / 255f, 1f)),
        };
        foreach ((string verb, int labelX, int glyphX, int glyphY, int sourceX, Vector4 glyphTint) in cues)
        {
            layer.Sprite(labelsAtlasId, sourceX, 130, 16, 16,
                glyphX, glyphY, 16, 16,
                glyphTint, blend: OverlayBlend.Opaque);
            _lettering.DrawTo(layer, labelsAtlasId, verb, labelX, glyphY + 3, Vector4.One);
        }

        // The preview block: a header crop and up to three lines of the
        // hovered gadget's help text, shown while the bag holds anything.
        layer.Pin(OverlayPin.Absolute);
        // The block shows whenever there is at least one row, since a valid active category
        // already needs one.
        if (active >= 0 || _entries.Count > 0)
        {
            layer.Sprite(labelsAtlasId, 93, 151, 52, 7, 8, 181, 52, 7,
                blend: OverlayBlend.Opaque);

            // With no hovered row the help reads empty, and a single empty line is drawn.
            string[] lines = (_chosen >= 0 && _chosen < _entries.Count
                ? _entries[_chosen].Help : "").Split('\n');
            // Lines past the third are dropped. The three baselines sit at 202, 215 and 228.
            for (int i = 0; i < lines.Length && i < 3; i++)
            {
                text(lines[i], 15, 190 + (13 * i) + 12);
            }
        }

        void text(string text, float x, float baselineY, bool rightAlign = false)
        {
            if (fontSheet != null)
            {
                // The font sheet is given the text's top, 12px above the baseline; the fallback
                // gets the baseline itself with a 12px size.
                fontSheet.Draw(layer, fontId, text, x, baselineY - 12f, rightAlign: rightAlign);
            }
            else
            {
                layer.Text(fontId, text, x, baselineY, 12f, White, rightAlign: rightAlign);
            }
        }
    }
}
