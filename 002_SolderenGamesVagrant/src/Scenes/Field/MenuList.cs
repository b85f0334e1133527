using System;
using System.Collections.Generic;
using Godot;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>
/// The framed lists printed over the screen: command words, item and magic lists,
/// and the shop's choices. Each row is a gradient bar; the chosen row flips the two
/// colours of its bar. A prompt list has no frame or header and sits at a given
/// position; a sub-menu prints its name and icon above the entries.
/// </summary>
public sealed partial class MenuList : RetailScreen
{
    private IReadOnlyList<string> _entries = Array.Empty<string>();
    private Texture2D? _labels, _cursor;
    private Font? _system;
    private HudLettering? _lettering;
    private string? _header;
    private IReadOnlyList<int>? _icons, _buttons;
    private string _help = "";
    private bool _headerDimmed;
    private int _chosen;
    private bool _titled = true;
    private (float X, float Baseline)? _prompt;
    private (string Name, int Icon)? _sub;
    private IReadOnlyList<int>? _kinds;
    private (string Label, string Value)? _cost;
    private (string, string) _note = ("", "");

    // The rows' bars: a gradient from top to bottom each.
    internal static readonly Color BarDark = Color.Color8(0, 2, 46), BarLight = Color.Color8(0, 50, 97);
    internal static readonly Color ChosenLight = Color.Color8(8, 52, 92), ChosenDark = Color.Color8(0, 3, 46);
    // The header and sub-menu rows' two colours.
    internal static readonly Color HeaderLight = Color.Color8(6, 81, 80), HeaderDark = Color.Color8(0, 29, 34);
    // Atlas regions: the two title words, the information word and the pointer.
    internal static readonly Rect2 CommandWord = new(1, 65, 60, 8);
    internal static readonly Rect2 MenuWord = new(65, 65, 33, 8);
    internal static readonly Rect2 InformationWord = new(93, 151, 52, 7);
    internal static readonly Rect2 Pointer = new(31, 44, 17, 20);
    public static readonly Color[] ButtonTints =
    [
        new(0.7f, 1.5f, 0.9f), // triangle: green-shifted
        new(1.5f, 0.8f, 1.5f), // square: pink
        new(1.7f, 0.7f, 0.7f), // cross: red
        new(0.8f, 1f, 1.6f), // circle: blue
    ];
    // An unusable command's name is this grey.
    public static readonly Color Greyed = Color.Color8(104, 108, 176);
    private static readonly Color IconTint = new(0.92f, 2.8f, 2.6f);
    private static readonly Color OliveDark = Color.Color8(8, 7, 5), OliveLight = Color.Color8(54, 44, 27);
    private static readonly Color Dimmed = Color.Color8(112, 144, 144);
    private static readonly Color CostDark = Color.Color8(4, 3, 27), CostLight = Color.Color8(54, 37, 93);

    /// <summary>The atlas, the pointer and the fonts.</summary>
    public void Configure(Texture2D? labels, Texture2D? cursor, Font? system, HudLettering? lettering = null)
    {
        _labels = labels;
        _cursor = cursor;
        _system = system;
        _lettering = lettering;
    }

    /// <summary>
    /// Reprint the list: its strings and the highlighted row.
    /// <paramref name="help"/> is the read-out of up to four lines at (16,190).
    /// <paramref name="markList"/> are the controller button marks beside each row,
    /// tinted to the key, and <paramref name="descriptions"/> each entry's atlas icon; an
    /// icon pushes the word right. <paramref name="note"/> is a label and value pair
    /// printed below the rows.
    /// </summary>
    public void Set(IReadOnlyList<string> entries, int chosen, string? header = null,
                    string help = "", (string, string)? note = null, (float X, float Baseline)? prompt = null,
                    bool titled = true, (string Name, int Icon)? statusBar = null, IReadOnlyList<int>? unusable = null,
                    (string Label, string Value)? cost = null, IReadOnlyList<int>? descriptions = null,
                    bool? purple = null, IReadOnlyList<int>? markList = null)
    {
        _titled = titled;
        _icons = descriptions;
        _buttons = markList;
        // Left unset, the header is dimmed exactly when a sub-menu is shown.
        _headerDimmed = purple ?? statusBar.HasValue;
        _sub = statusBar;
        _kinds = unusable;
        _cost = cost;
        _prompt = prompt;
        _entries = entries;
        _chosen = chosen;
        _header = header;
        _help = help;
        _note = note ?? ("", "");
        QueueRedraw();
    }

    public override void _Draw()
    {
        // Nothing is drawn until Configure has supplied the atlas, since every title, icon and
        // mark comes from it.
        if (_labels is null) return;
        // Drawing works in a 320-wide screen grid: Pin gives the scale of one unit and the offset
        // that places the grid, pinned by its second argument.
        var (unit, offset) = FieldView.Pin(Size, 2);
        DrawSetTransform(offset);

        // A prompt list draws only its bars, words and pointer, then returns; header, sub-menu,
        // price box, note and help are never drawn for it.
        if (_prompt is { } p)
        {
            for (var i = 0; i < _entries.Count; i++)
            {
                var chosen = i == _chosen;
                var y = p.Baseline + 16 * i;
                FieldView.Band(this, new(p.X, y), new(320, y + 12), chosen ? ChosenLight : BarDark,
                              chosen ? ChosenDark : BarLight, unit);
                if (_system is not null)
                {
                    // The text is drawn under a scaled transform so that a 12-point font keeps its
                    // size in screen units; the scale is undone straight after so bars and
                    // sprites, which scale their own rectangles, are not scaled twice.
                    DrawSetTransform(offset, 0, unit);
                    DrawString(_system, new(p.X + 6, y + 1 + 12), _entries[i], fontSize: 12);
                    DrawSetTransform(offset, 0, Vector2.One);
                }
            }

            // The pointer is drawn only when the chosen index lies inside the list, so a negative
            // or too-large index shows every row unhighlighted and no pointer.
            if (_cursor is not null && _chosen is >= 0 and var cc && cc < _entries.Count)
                FieldView.Sprite(this, _cursor, Pointer, new(p.X - 14, p.Baseline + 16 * _chosen - 10), unit);
            DrawSetTransform(Vector2.Zero);
            return;
        }

        var (word, x) = _header is null ? (CommandWord, 313 - CommandWord.Size.X) : (MenuWord, 313 - MenuWord.Size.X);
        if (_titled) FieldView.Sprite(this, _labels, word, new(x, 6), unit);
        var row = 0;
        if (_header is not null)
        {
            // With a sub-menu the header bar's colours swap and its text moves left from 191 to
            // 186.
            Rack(0, 181, _sub is null ? HeaderLight : HeaderDark, _sub is null ? HeaderDark : HeaderLight, unit);
            Row(_header, _sub is null ? 191 : 186, 0, _headerDimmed ? Dimmed : null, unit, offset);
            row = 1;
        }

        var left = 200f;
        if (_sub is { } sub) // the sub-menu's bar one row down, its icon and its name
        {
            Rack(1, 181, HeaderLight, HeaderDark, unit);
            if (sub.Icon >= 0)
                DrawTextureRectRegion(_labels, new Rect2(new Vector2(181, 32) * unit, new Vector2(16, 16) * unit),
                                      new Rect2(sub.Icon % 16 * 16, 98 + sub.Icon / 16 * 16, 16, 16), IconTint);
            Row(sub.Name, 202, 1, null, unit, offset);
            row = 2;
            // A sub-menu shifts the entry bars five units left, from 200 to 195, and the pointer
            // with them.
            left = 195;
        }
        for (var i = 0; i < _entries.Count; i++)
        {
            var chosen = i == _chosen;
            var kind = _kinds is not null && i < _kinds.Count ? _kinds[i] : 0;
            var icon = _icons is not null && i < _icons.Count ? _icons[i] : -1;
            // An icon takes the bar's first sixteen pixels and pushes the word right.
            var gradient = icon >= 0 ? left + 16 : left;
            // A word starts 24 past the bar's left edge after an icon, at 218 when button marks
            // are shown, otherwise 2 past it, or 4 under a sub-menu.
            var name = icon >= 0 ? left + 24 : _buttons is not null ? 218 : left + 2 + (_sub is null ? 0 : 2);
            if (icon >= 0) // 16-wide icons, sixteen to a row from atlas 0,98
                DrawTextureRectRegion(_labels, new Rect2(new Vector2(left, 18 + 16 * (row + i) - 2) * unit, new Vector2(16, 16) * unit),
                                      new Rect2(icon % 16 * 16, 98 + icon / 16 * 16, 16, 16),
                                      chosen ? IconTint : IconTint * new Color(0.48f, 0.48f, 0.48f));
            // Kind 2 gives an olive bar, kind 1 a grey word, kind 3 the item menu's chosen colour;
            // any other kind, or a row beyond the kinds list, is a plain row.
            if (kind == 2)
                Rack(row + i, gradient, chosen ? OliveLight : OliveDark, chosen ? OliveDark : OliveLight, unit);
            else Rack(row + i, gradient, chosen ? ChosenLight : BarDark, chosen ? ChosenDark : BarLight, unit);
            // Only marks 0 to 3 have a tint, so any other value draws no mark.
            if (_buttons is not null && i < _buttons.Count && _buttons[i] is var b and >= 0 and < 4)
                // the button mark from atlas row 128, a column at 202
                DrawTextureRectRegion(_labels, new Rect2(new Vector2(202, 18 + 16 * (row + i) + 1) * unit, new Vector2(12, 12) * unit),
                                      new Rect2(16 * b, 128, 16, 16), ButtonTints[b]);
            Row(_entries[i], name, row + i, kind switch
            {
                3 => ItemMenu.ChosenName,
                1 => Greyed,
                _ => null,
            }, unit, offset);
        }

        if (_cursor is not null && _chosen is >= 0 and var c && c < _entries.Count)
            FieldView.Sprite(this, _cursor, Pointer, new(left - 20, 18 + 16 * (row + _chosen) - 7), unit);

        if (_cost is { } cost) // the price box at the bottom left
        {
            if (_lettering is not null)
            {
                // The price box and the help read-out are pinned by a different argument from the
                // list, so they keep to their own corner as the screen's shape changes.
                var origin = FieldView.Pin(Size, 0).Edge;
                DrawSetTransform(origin, 0, Vector2.One);
                FieldView.Band(this, new(0, 164), new(78, 176), CostDark, CostLight, unit);
                _lettering.Draw(this, cost.Label, new(6, 165), unit);
                var w = _lettering.Width(cost.Value);
                // The value is right-aligned to x 72 by subtracting its measured width.
                _lettering.Draw(this, cost.Value, new(72 - w, 165), unit);
                // The list's transform is restored for the note, which is placed in the list's own
                // grid.
                DrawSetTransform(offset, 0, Vector2.One);
            }
        }

        if (_note.Item1.Length + _note.Item2.Length > 0 && _lettering is not null) // the note pair below the rows
        {
            // The note sits one row below the last entry, counting the header and sub-menu rows.
            float y = 18 + 16 * (row + _entries.Count);
            _lettering.Draw(this, _note.Item1, new(206, y), unit);
            var w = _lettering.Width(_note.Item2);
            _lettering.Draw(this, _note.Item2, new(302 - w, y), unit);
        }

        if (_help.Length > 0)
        {
            offset = FieldView.Pin(Size, 0).Edge;
            DrawSetTransform(offset);
            FieldView.Sprite(this, _labels, InformationWord, new(10, 182), unit);
            if (_system is not null)
            {
                DrawSetTransform(offset, 0, unit);
                var lines = _help.Split('\n');
                // Only the first four lines of help are printed; later ones are dropped.
                for (var i = 0; i < lines.Length && i < 4; i++)
                    DrawString(_system, new(16, 190 + 13 * i + 12), lines[i], fontSize: 12);
            }
        }

        // The transform is reset so that nothing drawn after this inherits the offset.
        DrawSetTransform(Vector2.Zero);
    }

    /// <summary>One row's gradient bar, twelve high, from <paramref name="left"/> to the right edge;
    /// rows are sixteen apart from 18.</summary>
    private void Rack(int row, float left, Color from, Color to, Vector2 unit)
    {
        var top = 18 + 16 * row;
        FieldView.Band(this, new(left, top), new(320, top + 12), from, to, unit);
    }

    /// <summary>One row's text in the system font, white unless a colour is given.</summary>
    private void Row(string text, float x, int row, Color? colour, Vector2 unit, Vector2 offset)
    {
        if (_system is null) return;
        DrawSetTransform(offset, 0, unit);
        // The baseline is 13 below the bar's top: one unit of margin plus the 12-point font
        // height.
        DrawString(_system, new(x, 18 + 16 * row + 1 + 12), text, fontSize: 12, modulate: colour ?? Colors.White);
        DrawSetTransform(offset, 0, Vector2.One);
    }
}
