using System.Collections.Generic;
using System.Numerics;
using System.Text;
using System.Text.Json.Nodes;
using CalnoDex.Display;

namespace Solderen.Games.Vagrant.Installation;

public sealed partial class DialogueConversion
{
    /// <summary>
    /// Draws text with a bitmap font document ({"size", "ascent", "glyphs": {"code point":
    /// {"advance", "rect": [x, y, w, h]}}}, the one the Godot player loads as a font) as sprites
    /// from its atlas into an overlay layer. Positions are the glyph tops; a character the font
    /// lacks draws nothing and does not advance, except the hair space U+200A, which advances one
    /// pixel as the player's font gives it.
    /// </summary>
    public sealed class FontSheet
    {
        private readonly Dictionary<int, (float Advance, float X, float Y, float Width, float Height)> _glyphs = [];

        public FontSheet(JsonObject definition)
        {
            if (definition["glyphs"] is JsonObject glyphs)
                foreach (var (key, value) in glyphs)
                    if (int.TryParse(key, out int code) && value?["rect"] is JsonArray { Count: 4 } rect)
                        _glyphs[code] = ((float?)value["advance"] ?? 0f, (float)rect[0]!, (float)rect[1]!, (float)rect[2]!, (float)rect[3]!);
            _glyphs.TryAdd(0x200a, (1f, 0f, 0f, 0f, 0f));
        }

        /// <summary>The text's width in unscaled pixels: the sum of its advances.</summary>
        public float Measure(string text)
        {
            float width = 0f;
            foreach (Rune rune in text.EnumerateRunes())
                if (_glyphs.TryGetValue(rune.Value, out var glyph)) width += glyph.Advance;
            return width;
        }

        /// <summary>
        /// Draws the text from its top at (x, y), or centred on x, or ending at x; sizes and
        /// advances are multiplied by scale.
        /// </summary>
        public void Draw(OverlayLayer layer, string atlasId, string text, float x, float y, Vector4? tint = null, bool centre = false, bool rightAlign = false, float scale = 1f)
        {
            float width = Measure(text) * scale;
            if (centre) x -= width / 2f;
            else if (rightAlign) x -= width;
            foreach (Rune rune in text.EnumerateRunes())
            {
                if (!_glyphs.TryGetValue(rune.Value, out var glyph)) continue;
                if (glyph.Width > 0f && glyph.Height > 0f)
                    layer.Sprite(atlasId, glyph.X, glyph.Y, glyph.Width, glyph.Height, x, y, glyph.Width * scale, glyph.Height * scale, tint);
                x += glyph.Advance * scale;
            }
        }
    }
}
