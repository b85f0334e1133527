/*
 * Lays out HUD text glyph by glyph from three tables: widths and atlas columns indexed by
 * character code minus 0x20, and a 26 by 26 kerning table for pairs of capitals. Layout collects
 * glyph records, DrawTo draws sprites on an overlay layer, and Width only measures. All three
 * advance the pen in the same way, so measured widths match drawn ones.
 */
using CalnoDex.Display; using CalnoDex.Imaging;
using System.Numerics;
using System.Collections.Generic;

namespace Solderen.Games.Vagrant.Field
{
    // Per-glyph widths, atlas columns and pair kerning.
    public sealed class HudLetteringLayout(int[] widths, int[] columns, int[] kerning)
    {
        /// <summary>
        /// Cell 0 is the space character. A width of 0 marks a cell that draws nothing.
        /// </summary>
        private readonly int[] _widths = widths; private readonly int[] _columns = columns; private readonly int[] _kerning = kerning;

        // Same advances as DrawTo, for the renderer's own glyph path.
        public float Layout(string text, float x, float y, Rgba32 tint, ICollection<OverlayGlyph> destination)
        {
            for (int k = 0; k < text.Length; k++)
            {
                // Characters below space or past the table are skipped and do not move the pen.
                int cell = text[k] - 0x20;
                if (cell < 0 || cell >= _widths.Length) continue;
                int width = _widths[cell];
                // Zero-width cells draw nothing. Only a space advances, by SpaceAdvance.
                if (width == 0) { if (text[k] == ' ') x += SpaceAdvance; continue; }
                int column = _columns[cell];
                // Even and odd columns share a cell column; odd ones sit one row lower.
                destination.Add(new OverlayGlyph(column & ~1, 76 + (column & 1) * 10, width, 10, x, y, tint));
                // Example: width 7 with a kerning of 1 advances the pen by 6.
                x += width - Kerning(text, k);
            }
            return x;
        }

        public float DrawTo(OverlayLayer layer, string atlasId, string text, float x, float y, Vector4? tint = null)
        {
            // With no tint, glyphs are drawn in opaque white.
            var color = tint ?? Vector4.One;
            for (int k = 0; k < text.Length; k++)
            {
                int cell = text[k] - 0x20;
                if (cell < 0 || cell >= _widths.Length) continue;
                int width = _widths[cell];
                if (width == 0) { if (text[k] == ' ') x += SpaceAdvance; continue; }
                int column = _columns[cell];
                // The source and destination sizes are equal, so glyphs are drawn at 1:1 scale.
                layer.Sprite(atlasId, column & ~1, 76 + (column & 1) * 10, width, 10,
                             x, y, width, 10, color, OverlayBlend.Alpha);
                x += width - Kerning(text, k);
            }
            return x;
        }

        // Glyph advance, less the kerning of the pair.
        public float Width(string text)
        {
            float w = 0;
            for (int k = 0; k < text.Length; k++)
            {
                int cell = text[k] - 0x20;
                if (cell < 0 || cell >= _widths.Length) continue;
                if (_widths[cell] == 0) { if (text[k] == ' ') w += SpaceAdvance; continue; }
                w += _widths[cell] - Kerning(text, k);
            }
            return w;
        }

        // Kerning table over capital letters, indexed [first * 26 + next].
        private const int SpaceAdvance = 4;
        private int Kerning(string text, int k)
        {
            // Pairs outside A-Z subtract nothing.
            if (k + 1 >= text.Length || text[k] is < 'A' or > 'Z' || text[k + 1] is < 'A' or > 'Z') return 0;
            // Example: "AV" reads entry 0 * 26 + 21 = 21.
            return _kerning[(text[k] - 'A') * 26 + (text[k + 1] - 'A')];
        }
    }
}
