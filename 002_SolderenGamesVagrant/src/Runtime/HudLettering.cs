using Godot;
using Godot.Collections;

namespace Solderen.Games.Vagrant.Runtime;

/// <summary>Bitmap lettering for the menu chrome: characters from a sheet, 10 pixels high, with per-character widths and sheet columns and an A..Z kerning table that takes pixels off the advance between two capitals.</summary>
public sealed class HudLettering
{
    private readonly Texture2D _labels;
    private readonly int[] _widths, _columns, _kerning;

    /// <summary>The sheet and the font's metrics: widths, sheet columns and the 26x26 kerning table; zero-width characters are skipped.</summary>
    public HudLettering(Texture2D labels, Godot.Collections.Dictionary font)
    {
        _labels = labels;
        _widths = [.. font["widths"].AsInt32Array()];
        _columns = [.. font["columns"].AsInt32Array()];
        _kerning = [.. font["kerning"].AsInt32Array()];
    }

    /// <summary>Draw the sentence top-left at the virtual point, scaled by <paramref name="unit"/>; returns where the advance ended so a follow-up line can continue.</summary>
    public float Draw(CanvasItem canvas, string text, Vector2 at, Vector2 unit, Color? tint = null)
    {
        for (int k = 0; k < text.Length; k++)
        {
            // Glyph tables start at the space character; anything below it or past the table is
            // skipped.
            int index = text[k] - 32;
            if (index < 0 || index >= _widths.Length) continue;
            int width = _widths[index];
            if (width == 0) continue;
            int column = _columns[index];
            // Even and odd columns share an x position: the low bit picks the upper or lower
            // 10-pixel row starting at y 76.
            var source = new Rect2(column & 0xFE, 76 + (column & 1) * 10, width, 10);
            canvas.DrawTextureRectRegion(_labels, new Rect2(at * unit, source.Size * unit), source, tint ?? Colors.White);
            // Advance stays in virtual units; only the draw rectangle is scaled by unit.
            at.X += width - Kerning(text, k);
        }
        return at.X;
    }

    /// <summary>The sentence's drawn width, as Draw measures it — a centring pass can measure before drawing.</summary>
    public float Width(string text)
    {
        float width = 0f;
        for (int k = 0; k < text.Length; k++)
        {
            int index = text[k] - 32;
            // Must keep the same skip and kerning rules as Draw, or centred text drifts.
            if (index >= 0 && index < _widths.Length && _widths[index] != 0) width += _widths[index] - Kerning(text, k);
        }
        return width;
    }
    /// <summary>
    /// Kerning applies only between two adjacent capitals; the last character and any other pair
    /// advance by the full width.
    /// </summary>
    private int Kerning(string text, int k) => k + 1 < text.Length
        && text[k] is >= 'A' and <= 'Z' && text[k + 1] is >= 'A' and <= 'Z'
        ? _kerning[(text[k] - 'A') * 26 + text[k + 1] - 'A'] : 0;
}
