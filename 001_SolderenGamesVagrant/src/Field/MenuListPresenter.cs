/*
 * Draws a menu list panel onto an overlay layer. Set stores the rows and options, and each Compose
 * call clears the layer and redraws everything from that stored state. With a prompt position,
 * Compose draws a plain list of ribbons, words and a pointer at that spot and returns. Otherwise
 * it builds a right-hand panel from a title sprite, header and sub rows, entry rows with optional
 * icons, button glyphs and colour kinds, and the pointer, followed by a cost line, a note pair and
 * help text. Configure supplies the lettering for the cost line and the note, and both are skipped
 * without it.
 */
using System.Numerics;
using CalnoDex.Display;
using CalnoDex.Imaging;
using static Solderen.Games.Vagrant.Installation.DialogueConversion;

namespace Solderen.Games.Vagrant.Field;

public sealed class MenuListPresenter
{
    // Ribbon gradients: navy rows, a brighter chosen row, teal header.
    public static readonly Rgba32 BarDark = new(0, 2, 46, 255);
    public static readonly Rgba32 BarLight = new(0, 50, 97, 255);
    public static readonly Rgba32 ChosenLight = new(8, 52, 92, 255);
    public static readonly Rgba32 ChosenDark = new(0, 3, 46, 255);
    public static readonly Rgba32 HeaderLight = new(6, 81, 80, 255);
    public static readonly Rgba32 HeaderDark = new(0, 29, 34, 255);
    public static readonly Rgba32 Greyed = new(104, 108, 176, 255);

    // The chosen name's yellow.
    public static readonly Rgba32 ChosenName = new(214, 219, 115, 255);
    public static readonly Rgba32 White = new(255, 255, 255, 255);

    /// <summary>
    /// Row n's ribbon top is at 18 + 16n, 12 high, reaching to x 320; row text baselines sit 13
    /// below the top.
    /// </summary>
    private const float Row0 = 18;
    private const float RowSpacing = 16;
    private const float RibbonHeight = 12;
    private const float ScreenWidth = 320;
    private const float GlyphHeight = 12;

    /// <summary>
    /// The pointer's source rectangle in the cursor atlas, drawn at the same 17×20 size.
    /// </summary>
    private const float CursorU = 31;
    private const float CursorV = 44;
    private const float CursorW = 17;
    private const float CursorH = 20;

    // Olive ribbon for kind-2 rows.
    private static readonly Rgba32 OliveDark = new(8, 7, 5, 255);
    private static readonly Rgba32 OliveLight = new(54, 44, 27, 255);

    private static readonly Rgba32 Dimmed = new(112, 144, 144, 255);

    // The cost line's backing gradient.
    private static readonly Rgba32 CostDark = new(4, 3, 27, 255);
    private static readonly Rgba32 CostLight = new(54, 37, 93, 255);

    /// <summary>
    /// Icon tints: IconTint for the chosen row and the sub-row icon, DimIconTint for the other
    /// rows.
    /// </summary>
    private static readonly Vector4 IconTint = new(0.92f, 2.8f, 2.6f, 1f);
    private static readonly Vector4 DimIconTint = new(0.4416f, 1.344f, 1.2479999f, 1f);
    /// <summary>
    /// Tints for button glyphs 0 to 3, indexed by the row's button value.
    /// </summary>
    private static readonly Vector4[] ButtonTints =
    [
        new(0.7f, 1.5f, 0.9f, 1f),
        new(1.5f, 0.8f, 1.5f, 1f),
        new(1.7f, 0.7f, 0.7f, 1f),
        new(0.8f, 1f, 1.6f, 1f),
    ];

    // The help bar's sprite and its lines.
    private const float HelpBarY = 182;
    private const float HelpBarU = 93;
    private const float HelpBarV = 151;
    private const float HelpBarW = 52;
    private const float HelpBarH = 7;
    private const int HelpBarLines = 4;

    /// <summary>
    /// A null header means no header row, and Compose picks the other title sprite.
    /// </summary>
    private string _header;
    private IReadOnlyList<string> _entries = Array.Empty<string>();
    private IReadOnlyList<int> _icons;
    private IReadOnlyList<int> _buttons;
    private string _help = "";
    private IReadOnlyList<int>? _kinds;
    private bool _titled = true;
    private bool _headerDimmed;
    private int _chosen;
    /// <summary>
    /// When set, Compose switches to the plain list layout at this top-left.
    /// </summary>
    private (float Left, float Top)? _prompt;
    private (string Machine, int Icon)? _sub;
    private (string Label, string Value) _note = ("", "");
    private (string Left, string Right)? _cost;
    private HudLetteringLayout? _lettering;

    public void Configure(HudLetteringLayout lettering) => _lettering = lettering;

    /// <summary>
    /// Replaces all list state at once, so any optional argument left out clears that feature
    /// rather than keeping its earlier value.
    /// </summary>
    public void Set(IReadOnlyList<string> entries, int chosen
        , string? header = null, string help = "", (string Label, string Value)? note = null, (float Left, float Top)? prompt = null, bool titled = true, (string Machine, int Icon)? sub = null
        , IReadOnlyList<int>? kinds = null, (string Left, string Right)? cost = null, IReadOnlyList<int>? icons = null, bool? headerDimmed = null, IReadOnlyList<int>? buttons = null)
    {
        _titled = titled;
        _icons = icons;
        _buttons = buttons;
        // Header dimming: from the caller when given, else whenever a sub
        // line is shown.
        _headerDimmed = headerDimmed ?? sub is not null;
        _sub = sub;
        // Per-row kinds: 1 greyed, 2 olive ribbon, 3 the chosen-name colour.
        _kinds = kinds;
        _cost = cost;
        _prompt = prompt;
        _entries = entries;
        _chosen = chosen;
        _header = header;
        _help = help;
        _note = note ?? ("", "");
    }

    public void Compose(OverlayLayer layer, string labelsAtlasId, string cursorAtlasId, string fontId, FontSheet? fontSheet = null)
    {
        // Fixed screen plates: the whole panel — ribbons, letters, cursor.
        layer.Clear();
        layer.Pin(OverlayPin.Screen);

        if (_prompt is { } at)
        {
            // Generic list pane: the same ribbon pitch and lettering, taken
            // flat at the prompt's top-left.
            for (int i = 0; i < _entries.Count; i++)
            {
                bool on = i == _chosen;
                // Prompt rows put the ribbon top at Top + 16i and the text 6 in from the left, on
                // a baseline 13 below the top.
                float y = at.Top + RowSpacing * i;
                if (ScreenWidth - at.Left > 0.5f)
                    layer.Gradient(at.Left, y, ScreenWidth - at.Left, RibbonHeight,
                        on ? ChosenLight : BarDark, on ? ChosenDark : BarLight);
                Lettering(_entries[i], at.Left + 6, y + 13, fontSheet, fontId, layer);
            }

            // A chosen index outside the list, such as -1, draws no pointer. Otherwise the
            // pointer's middle sits on the chosen ribbon's top edge, 14 left of the list.
            if (_chosen is >= 0 && _chosen < _entries.Count)
                layer.Sprite(cursorAtlasId, CursorU, CursorV, CursorW, CursorH
                    , at.Left - 14, at.Top + RowSpacing * _chosen - CursorH / 2f
                    , CursorW, CursorH);
            return;
        }

        if (_titled)
        {
            // The window's one-line title word.
            if (_header is null)
                layer.Sprite(labelsAtlasId, 1, 65, 60, 8, 253, 6, 60, 8);
            else
                layer.Sprite(labelsAtlasId, 65, 65, 33, 8, 280, 6, 33, 8);
        }

        int row = 0;
        if (_header is not null)
        {
            // Without a sub-row the header runs light to dark with its word at x 191. With one,
            // the header gradient is reversed, its word moves to 186, and the sub-row takes the
            // light-to-dark ribbon.
            if (_sub is null)
                Ribbon(0, 181, HeaderLight, HeaderDark, layer);
            else
                Ribbon(0, 181, HeaderDark, HeaderLight, layer);

            RowLettering(_header, _sub is null ? 191 : 186, 0, fontSheet, fontId, layer, _headerDimmed ? Dimmed : null);
            // Entries start after the header and sub-row, on row 0, 1 or 2.
            row = 1;
        }

        // The sub-row: its word and optional icon over a second header ribbon.
        const float IconSlotX = 181;
        float textLeft = 200;
        if (_sub is { } sub)
        {
            Ribbon(1, 181, HeaderLight, HeaderDark, layer);
            // Icon n is cell n mod 16 across and n / 16 down in a 16×16 grid starting at v 98, so
            // icon 17 reads u 16, v 114.
            if (sub.Icon >= 0)
                layer.Sprite(labelsAtlasId, 16 * (sub.Icon % 16), 98 + 16 * (sub.Icon / 16), 16, 16, IconSlotX, 32, 16, 16, IconTint);
            RowLettering(sub.Machine, 202, 1, fontSheet, fontId, layer);
            row = 2;
            // A sub-row moves the entry column from x 200 to 195.
            textLeft = 195;
        }

        for (int i = 0; i < _entries.Count; i++)
        {
            bool on = i == _chosen;
            // Kinds and icons past the end of their lists fall back to 0 and -1.
            int kind = _kinds is not null && i < _kinds.Count ? _kinds[i] : 0;
            // The row's 16×16 icon at the left, tinted brighter when chosen.
            int icon = _icons is not null && i < _icons.Count ? _icons[i] : -1;
            // An icon takes the column's first 16 pixels, so the ribbon starts after it and the
            // word starts 24 in. Without an icon, any buttons list puts every word at 218, clear
            // of the glyphs at 202.
            float left = icon >= 0 ? textLeft + 16 : textLeft;
            float wordLeft = icon >= 0 ? textLeft + 24 : _buttons is not null ? 218 : textLeft + 2 + (_sub is null ? 0 : 2);
            if (icon >= 0)
                layer.Sprite(labelsAtlasId, icon % 16 * 16, 98 + icon / 16 * 16, 16, 16, textLeft, Row0 + RowSpacing * (row + i) - 2, 16, 16, on ? IconTint : DimIconTint);
            if (kind == 2)
                Ribbon(row + i, left, on ? OliveLight : OliveDark, on ? OliveDark : OliveLight, layer);
            else
                Ribbon(row + i, left, on ? ChosenLight : BarDark, on ? ChosenDark : BarLight, layer);

            if (_buttons is not null && i < _buttons.Count && _buttons[i] is >= 0 and < 4)
                // The button glyphs: one 16×16 cell each on row 128, drawn at 12×12.
                layer.Sprite(labelsAtlasId, 16 * _buttons[i], 128, 16, 16, 202, Row0 + RowSpacing * (row + i) + 1, 12, 12, ButtonTints[_buttons[i]]);

            // With a header and sub-row, entry 0 is on row 2: ribbon top at 50, baseline at 63.
            RowLettering(_entries[i], wordLeft, row + i, fontSheet, fontId, layer
                , kind switch { 3 => ChosenName, 1 => Greyed, _ => null });
        }

        // The pointer, left of the chosen row.
        if (_chosen is >= 0 && _chosen < _entries.Count)
            layer.Sprite(cursorAtlasId, CursorU, CursorV, CursorW, CursorH
                , textLeft - 20, Row0 + RowSpacing * (row + _chosen) - 7
                , CursorW, CursorH);

        // The cost line: a gradient backing, the label at the left and the
        // amount right-aligned.
        if (_cost is { } cost)
        {
            if (_lettering is not null)
            {
                // Drawn under the Centre320 pin, which is switched back to Screen afterwards. The
                // amount ends at x 72 on a 78-wide backing.
                layer.Pin(OverlayPin.Centre320);
                layer.Gradient(0, 164, 78, 12, CostDark, CostLight);
                _lettering.DrawTo(layer, labelsAtlasId, cost.Left, 6, 165);
                _lettering.DrawTo(layer, labelsAtlasId, cost.Right, 72 - _lettering.Width(cost.Right), 165);
                layer.Pin(OverlayPin.Screen);
            }
        }

        // The note pair below the list: label left, value right-aligned.
        if (_note.Label.Length + _note.Value.Length > 0 && _lettering is not null)
        {
            // The note sits on the row after the last entry, with its value ending at x 302.
            float y = Row0 + RowSpacing * (row + _entries.Count);
            _lettering.DrawTo(layer, labelsAtlasId, _note.Label, 206, y);
            _lettering.DrawTo(layer, labelsAtlasId, _note.Value, 302 - _lettering.Width(_note.Value), y);
        }

        // The help bar and up to four lines of help text.
        if (_help.Length > 0)
        {
            layer.Pin(OverlayPin.Centre320);
            layer.Sprite(labelsAtlasId, HelpBarU, HelpBarV, HelpBarW, HelpBarH, 10, HelpBarY, HelpBarW, HelpBarH);
            // Lines beyond the fourth are dropped. Baselines fall at 202, 215, 228 and 241, and
            // the layer is left pinned to Centre320.
            var lines = _help.Split('\n');
            for (int i = 0; i < lines.Length && i < HelpBarLines; i++)
                Lettering(lines[i], 16, HelpBarY + 8 + 13 * i + GlyphHeight, fontSheet, fontId, layer, White);
        }
    }

    private static void Ribbon(int row, float left, Rgba32 from, Rgba32 to, OverlayLayer layer)
    {
        // A ribbon narrower than half a pixel, such as one starting at 320, is skipped.
        if (ScreenWidth - left > 0.5f)
            layer.Gradient(left, Row0 + RowSpacing * row, ScreenWidth - left, RibbonHeight, from, to);
    }

    // Text through the font sheet when there is one, else the layer's own text.
    private static void Lettering(string text, float x, float baselineY, FontSheet? fontSheet, string fontId, OverlayLayer layer, Rgba32? colour = null)
    {
        var c = colour ?? White;
        // The font sheet gets a top 12 above the baseline and the colour scaled from 0–255 to 0–1;
        // the layer fallback takes the baseline and a 12-pixel height instead.
        if (fontSheet is not null)
            // The sheet draws from the glyph top.
            fontSheet.Draw(layer, fontId, text, x, baselineY - GlyphHeight,
                new Vector4(c.Red / 255f, c.Green / 255f, c.Blue / 255f, c.Alpha / 255f));
        else
            layer.Text(fontId, text, x, baselineY, GlyphHeight, c);
    }

    // Text on a list row, its baseline 13 below the row's top.
    private static void RowLettering(string text, float x, int row, FontSheet? fontSheet, string fontId, OverlayLayer layer, Rgba32? colour = null)
        => Lettering(text, x, Row0 + RowSpacing * row + 13, fontSheet, fontId, layer, colour);
}
