/*
 * Builds a font sheet from JSON glyph metrics, then checks that Measure sums the advances and that
 * Draw emits one overlay sprite per known glyph, placed by scaled advances and centred on the
 * given x.
 */
using System.Linq;
using System.Numerics;
using System.Text.Json.Nodes;
using CalnoDex.Display;
using Solderen.Games.Vagrant.Installation;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

public class FontSheetTests
{
    [Fact]
    public void Draw_PlacesEachGlyphByItsAdvanceCentredAndScaled()
    {
        var font = new DialogueConversion.FontSheet((JsonObject)JsonNode.Parse("""
            {"schema":1,"texture":"system_font_image","size":12,"ascent":10,"descent":2,"glyphs":{
             "65":{"advance":7,"rect":[0,0,8,12]},"66":{"advance":6,"rect":[8,0,8,12]}}}
            """)!);
        // "C" is not in the font: nothing drawn, no advance. The hair space advances one pixel.
        const string text = "AB\u200aCA";
        // 7 + 6 + 1 + 7 = 21, and C adds nothing.
        Assert.Equal(21f, font.Measure(text));
        var layer = new OverlayLayer();
        var tint = new Vector4(1f, .5f, .5f, 1f);
        font.Draw(layer, "system_font", text, 100f, 20f, tint, centre: true, scale: 2f);
        var sprites = layer.Items.Cast<OverlaySprite>().ToArray();
        Assert.Equal(3, sprites.Length);
        // Centred: 100 - 42 / 2 = 79; then 79 + 14, and 93 + 12 + 2 for the second A.
        Assert.Equal([79f, 93f, 107f], sprites.Select(s => s.X));
        // Each sprite is its 8 by 12 glyph rect doubled to 16 by 24.
        Assert.All(sprites, s => Assert.Equal((20f, 16f, 24f, "system_font", tint), (s.Y, s.Width, s.Height, s.Atlas, s.Tint)));
        // The second sprite is B, sampled from its rect at x 8.
        Assert.Equal((8f, 0f, 8f, 12f), (sprites[1].SourceX, sprites[1].SourceY, sprites[1].SourceWidth, sprites[1].SourceHeight));
    }
}
