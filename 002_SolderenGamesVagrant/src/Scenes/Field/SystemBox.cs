/*
 * Draws a black text box anchored to the bottom of a 320x240 space. Setting Text splits it into
 * lines, moves the node to the last child slot when the text is non-empty, and queues a redraw.
 * _Draw then paints faded bands, a black plane, an optional header strip cut from the labels
 * texture, and each line. Configure must supply a font first, or nothing is drawn. Fill and Entry
 * build text from an entry's "text" and "tokens", inserting strings or numbers at token offsets.
 */
using System;
using Godot;

namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>
/// Retail system window base: black plane with faded edge bands, 24-column text lines
/// (centred or left-aligned), optional header strip (0 none, 1/2/3), 12px font. Drawn in 320x240 logical space.
/// </summary>
public sealed partial class SystemBox : RetailScreen
{
    private string[] _lines = [];
    public int Lines { get; set; } = 3;
    // 0 none
    public int Header { get; set; }
    public bool Centred { get; private set; } = true;

    const int Left = 16, Columns = 24, Cell = 12, LineHeight = 13;
    /// <summary>
    /// Index 0 is an empty rect, so Header values 1 to 3 index the table directly.
    /// </summary>
    private static readonly Rect2[] Headers = [new(), new(64, 145, 33, 7), new(93, 151, 52, 7), new(64, 153, 27, 7)];
    private Font? _font;
    private Texture2D? _labels;

    public void Open(int lines, int header, bool centred = true)
    {
        Centred = centred;
        Lines = Math.Clamp(lines, 1, 4);
        // Headers outside 0 to 3 fall back to 0 instead of being clamped.
        Header = header is >= 0 and <= 3 ? header : 0;
        QueueRedraw();
    }

    public void Configure(Font font, Texture2D? labels = null) { _font = font; _labels = labels; }
    /// <summary>
    /// Unchanged text returns early with no reorder or redraw. An empty string gives zero lines.
    /// Moving to index -1 makes this the last child, drawn above its siblings.
    /// </summary>
    public string Text { get => string.Join('\n', _lines); set { var l = value.Length == 0 ? [] : value.Split('\n'); if (string.Join('\n', l) == string.Join('\n', _lines)) return; _lines = l; if (l.Length != 0) GetParent()?.MoveChild(this, -1); QueueRedraw(); } }
    /// <summary>
    /// The uint cast makes negative indexes fail the range check as well, giving "".
    /// </summary>
    public static string Entry(Godot.Collections.Array table, int index, params string[] strings) =>
        (uint)index >= table.Count ? "" : Fill(table[index].AsGodotDictionary(), strings);
    public static string Fill(Godot.Collections.Dictionary entry, string[]? strings = null, int[]? numbers = null)
    {
        var text = entry["text"].AsString();
        var tokens = entry.GetValueOrDefault("tokens", new Godot.Collections.Array()).AsGodotArray();
        for (var i = tokens.Count - 1; i >= 0; i--) // descending keeps earlier offsets valid
        {
            var token = tokens[i].AsGodotDictionary();
            // A bad offset is clamped, so it inserts at the start or end of the text.
            var at = Math.Clamp(token["offset"].AsInt32(), 0, text.Length);
            var slot = token.GetValueOrDefault("slot", 0).AsInt32();
            var type = token["type"].AsString();
            // A slot that is missing or out of range, or an unknown type, inserts "".
            var value = type == "string"
                ? strings is not null && slot < strings.Length ? strings[slot] : ""
                : type == "number"
                    ? numbers is not null && slot < numbers.Length ? numbers[slot].ToString() : ""
                    : "";
            text = text.Insert(at, value);
        }
        return text;
    }

    public override void _Draw()
    {
        if (_font is null || _lines.Length == 0) return;
        var (scale, off) = FieldView.Pin(Size, 1);
        var footprintTop = 242 - LineHeight * Lines;
        var top = footprintTop - 3;
        // X stretches 320 units across the full width, while Y uses the pinned scale and offset.
        DrawSetTransform(new Vector2(0f, off.Y), 0f, new Vector2(Size.X / 320f, scale.Y));
        // The bands sit at top-1 to top-3 with alpha 0.75, 0.5 and 0.25, fading upward.
        for (var band = 1; band < 4; band++)
            DrawRect(new Rect2(0f, top - band, 320f, 1f), new Color(0f, 0f, 0f, 1f - band * 0.25f));
        DrawRect(new Rect2(0f, top, 320f, 240 - top + 8), Colors.Black); // +8: offset drops exact fit
        if (Header != 0 && _labels is not null)
        {
            DrawSetTransform(FieldView.Pin(Size, 0).Item2, 0f, scale);
            var source = Headers[Header];
            DrawTextureRectRegion(_labels, new Rect2(new Vector2(10f, footprintTop - 9), source.Size), source);
        }
        DrawSetTransform(off, 0f, scale);
        float center = 160f;
        // A single line under a header is pushed down 7 units so it clears the strip.
        float firstOffset = footprintTop + (Header != 0 && _lines.Length == 1 ? 7 : 0);
        for (var i = 0; i < _lines.Length; i++)
        {
            var width = _font.GetStringSize(_lines[i], HorizontalAlignment.Left, -1, Cell).X;
            // Centred lines start at floor(160 - width/2). The +12 puts the baseline below each
            // line's top.
            DrawString(_font, new Vector2(Centred ? Mathf.Floor(center - width / 2) : Left, firstOffset + LineHeight * i + 12), _lines[i],
                HorizontalAlignment.Left, -1, Cell);
        }
        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }
}
