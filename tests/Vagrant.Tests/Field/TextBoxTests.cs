using System.Linq;
using System.Text.Json.Nodes;
using CalnoDex.Display;
using Solderen.Games.Vagrant.Field;
using Solderen.Games.Vagrant.Installation;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

public class TextBoxTests
{
    // With the font sheet, a centred system box line starts at LineX, floored: a 5px line at 157, not 157.5.
    [Fact]
    public void SystemBoxCentresFontSheetLinesOnWholePixels()
    {
        var font = new DialogueConversion.FontSheet((JsonObject)JsonNode.Parse("""
            {"glyphs":{"65":{"advance":5,"rect":[0,0,5,12]}}}
            """)!);
        var box = new SystemBoxState();
        box.Open(1, 0);
        box.Text = "A";
        var layer = new OverlayLayer { VirtualWidth = 320, VirtualHeight = 240 };

        box.Compose(layer, "labels", "system_font", font);

        var glyph = Assert.Single(layer.Items.OfType<OverlaySprite>());
        Assert.Equal(157f, glyph.X);
    }
}
