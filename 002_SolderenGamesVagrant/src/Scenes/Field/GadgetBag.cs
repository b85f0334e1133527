/*
 * Draws the Check menu's gadget page from data handed in by its owner. Configure supplies the
 * textures, fonts and word table, and Set replaces the entries, chosen index and per-category
 * counts and then queues a redraw. _Draw works in fixed screen units scaled by the unit from
 * FieldView.Pin. It switches to the anchor-2 offset for the right-hand captions and back to anchor
 * 0 for the list and the help window. Nothing is drawn until labels, words and lettering are set,
 * and the word table must hold title, categories, slash, get, all and end.
 */
using System.Collections.Generic;
using Godot;
using Godot.Collections;
using Solderen.Games.Vagrant.Runtime;
namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>The Check menu's Gadget list: the entries with their icons and counts, the seven
/// categories with their carried/limit counts and the chosen entry's category marked, the
/// Get/All/End choices, and the Information window with the chosen entry's help text.</summary>
public sealed partial class GadgetBag : RetailScreen
{
    private Texture2D _labels;
    private Texture2D _cursor;
    private Font _system;
    private HudLettering _lettering;
    private Dictionary _words;
    /// <summary>
    /// Indexed in step with Limits and CategoryTops. After Set it holds the caller's array, which
    /// must cover every category that is drawn.
    /// </summary>
    private int[] _carried = new int[7];
    /// <summary>
    /// Index into the entries. A value outside the list marks no row, draws no cursor, highlights
    /// no category and leaves the help text empty.
    /// </summary>
    private int _chosen;
    private IReadOnlyList<Entry> _entries = System.Array.Empty<Entry>();

    /// <summary>Per-category count caps, in the screen's fixed order.</summary>
    public static readonly int[] Limits = { 8, 16, 16, 8, 16, 48, 64 };
    /// <summary>
    /// Top of each category's caption row, one per Limits entry.
    /// </summary>
    private static readonly int[] CategoryTops = { 25, 37, 49, 61, 73, 85, 97 };
    private static readonly Godot.Color IconTint = new(0.42f, 1.25f, 1.20f, 1.0f);
    private static readonly Godot.Color IconBox = Godot.Color.Color8(48, 156, 152);
    private static readonly Godot.Color Grey = new(0.55f, 0.55f, 0.55f, 1.0f);
    private static readonly Godot.Color Chosen = Godot.Color.Color8(0x50, 0x70, 0xFF);

    public void Configure(Texture2D labels, Texture2D cursor, HudLettering lettering, Font system, Dictionary words)
    {
        _labels = labels;
        _cursor = cursor;
        _system = system;
        _words = words;
        _lettering = lettering;
    }

    public void Set(IReadOnlyList<Entry> entries, int chosen, int[] carried)
    {
        _entries = entries;
        _chosen = chosen;
        _carried = carried;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_labels is null || _words is null || _lettering is null)
        {
            return;
        }

        (Vector2 unit, Vector2 offset) = FieldView.Pin(Size, 0);
        DrawSetTransform(offset, 0, default);

        for (int bar = 0; bar < _entries.Count; bar++)
        {
            Entry entry = _entries[bar];
            float top = 50 + (16 * bar);
            bool chosen = bar == _chosen;
            bool owned = entry.Count == 0;

            // Rows without a count show an icon, so their name starts further right.
            float nameX = owned ? 44 : 27;
            (Godot.Color light, Godot.Color dark) = chosen ? (MenuList.ChosenLight, MenuList.ChosenDark) : (MenuList.BarLight, MenuList.BarDark);
            FieldView.Band(this, new Vector2(nameX, top), new Vector2(175, top + 12), light, dark, unit);

            if (owned)
            {
                if (entry.Icon >= 0)
                {
                    // Icons sit in a grid 16 cells wide that starts at y 98 in the labels texture;
                    // icon 18 gives source x 32, y 114.
                    FieldView.Sprite(this, _labels, new Rect2(entry.Icon % 16 * 16, 98 + (entry.Icon / 16 * 16), 16, 16), new Vector2(22, top - 2), unit, IconTint);
                }
                else
                {
                    // A negative icon index draws a plain tinted box in the icon's place.
                    DrawRect(new Rect2(new Vector2(22, top - 2) * unit, new Vector2(16, 16) * unit), IconBox);
                }

                if (entry.Material is >= 1 and <= 7)
                {
                    // Materials 1 to 7 overlay a letter on the icon; other values draw none.
                    FieldView.Sprite(this, _labels, ItemMenu.MaterialLetters[entry.Material - 1], new Vector2(32, top), unit, ItemMenu.MaterialTint);
                }
            }

            Text(entry.Name, nameX + 2, top, false, unit);

            if (!owned)
            {
                // Right-aligned so the count ends at x 167.
                Text("" + entry.Count, 167, top, true, unit);
            }
        }

        if (_cursor is not null && _chosen >= 0 && _chosen < _entries.Count)
        {
            // The pointer sits 4 units above the chosen row's top, at x 7.
            FieldView.Sprite(this, _cursor, MenuList.Pointer, new Vector2(7, 50 + (16 * _chosen) - 4), unit);
        }

        // The captions, and the right side's carried/limit counts, highlighted for the chosen entry's category.
        DrawSetTransform(FieldView.Pin(Size, 2).Item2, 0, default);
        _lettering.Draw(this, _words["title"].AsString(), new Vector2(176, 13), unit, Godot.Colors.White);
        Godot.Collections.Array categories = _words["categories"].AsGodotArray();
        // The chosen entry's category, or -1 when no valid entry is chosen, in which case no
        // caption is highlighted.
        int worn = _chosen >= 0 && _chosen < _entries.Count ? _entries[_chosen].Category : -1;
        string slash = _words["slash"].AsString();

        for (int at = 0; at < categories.Count && at < Limits.Length; at++)
        {
            bool current = at == worn;
            _lettering.Draw(this, categories[at].AsString(), new Vector2(192, CategoryTops[at]), unit, current ? Godot.Colors.White : Grey);

            string limit = Limits[at].ToString(), count = _carried[at].ToString();
            // The slash is placed as if the limit were two digits wide, so slashes line up across
            // rows whether a limit is 8 or 64. The limit is right-aligned at 295, and the count is
            // right-aligned against the slash.
            float slashX = 295 - (2 * _lettering.Width("0")) - _lettering.Width(slash);
            _lettering.Draw(this, limit, new Vector2(295 - _lettering.Width(limit), CategoryTops[at]), unit, current ? Godot.Colors.White : Grey);
            _lettering.Draw(this, slash, new Vector2(slashX, CategoryTops[at]), unit, current ? Godot.Colors.White : Grey);
            // Only the current category's count takes the blue chosen colour.
            _lettering.Draw(this, count, new Vector2(slashX - _lettering.Width(count), CategoryTops[at]), unit, current ? Chosen : Grey);
        }

        // The Get, All and End choices, each icon beside its word.
        FieldView.Sprite(this, _labels, new Rect2(32, 130, 16, 16), new Vector2(175, 109), unit, Godot.Color.Color8(0xF0, 0x90, 0xB0));
        _lettering.Draw(this, _words["get"].AsString(), new Vector2(190, 112), unit, Godot.Colors.White);
        FieldView.Sprite(this, _labels, new Rect2(16, 130, 16, 16), new Vector2(233, 109), unit, Godot.Color.Color8(0xC0, 0x90, 0xE0));
        _lettering.Draw(this, _words["all"].AsString(), new Vector2(249, 112), unit, Godot.Colors.White);
        FieldView.Sprite(this, _labels, new Rect2(48, 130, 16, 16), new Vector2(175, 125), unit, Godot.Color.Color8(0x90, 0xB0, 0xD0));
        _lettering.Draw(this, _words["end"].AsString(), new Vector2(190, 128), unit, Godot.Colors.White);

        // The Information window with the chosen entry's help text, up to three lines.
        DrawSetTransform(FieldView.Pin(Size, 0).Item2, 0, default);
        // worn can only be set when the list has entries, so the window shows whenever there are
        // entries; with an out-of-range choice the help is empty.
        if (worn >= 0 || _entries.Count > 0)
        {
            FieldView.Sprite(this, _labels, MenuList.InformationWord, new Vector2(8, 181), unit);
            // Split always returns at least one line; only the first three are drawn, 13 units
            // apart.
            string[] lines = (_chosen >= 0 && _chosen < _entries.Count ? _entries[_chosen].Help : "").Split('\n');

            for (int line = 0; line < lines.Length && line < 3; line++)
            {
                Text(lines[line], 15, 190 + (13 * line), unit: unit);
            }
        }

        // Resets the transform so later drawing runs without this control's offset or scale.
        DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }

    /// <summary>
    /// Draws system-font text at size 12, scaled by <paramref name="unit"/>; a right-aligned run
    /// ends at <paramref name="x"/>.
    /// </summary>
    private void Text(string text, float x, float top, bool right = false, Vector2 unit = default)
    {
        if (_system is null)
        {
            return;
        }

        // Scaling by unit puts x, top and the font width measured at size 12 in the same screen
        // units.
        DrawSetTransform(FieldView.Pin(Size, 0).Item2, 0, unit);

        float width = right ? _system.GetStringSize(text, fontSize: 12).X : 0;
        // The string's baseline is placed 12 units below top.
        DrawString(_system, new Vector2(x - width, top + 12), text, fontSize: 12);
        // Leaves the anchor-0 offset in place at unit scale, so Text suits only the anchor-0
        // sections of _Draw.
        DrawSetTransform(FieldView.Pin(Size, 0).Item2, 0, Vector2.One);
    }

    /// <summary>
    /// A negative Icon draws a plain box, and a Material of 0 draws no letter. A Count of 0 shows
    /// the icon instead of a number.
    /// </summary>
    public readonly record struct Entry(string Name, int Count, int Category, int Icon, string Help, int Material = 0);
}
