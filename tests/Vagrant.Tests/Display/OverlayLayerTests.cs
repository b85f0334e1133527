using System.Linq;
using System.Numerics;
using CalnoDex.Display;
using CalnoDex.Imaging;
using Solderen.Games.Vagrant.Field;
using Xunit;

namespace CalnoDex.Tests;

public class OverlayLayerTests
{
    // The system box fills its layer as a screen: a stretched dark band under centred lines, rebuilt from empty each time.
    [Fact]
    public void SystemBoxFillsTheLayerUnderItsPinsAndClearsIt()
    {
        var box = new SystemBoxState();
        box.Open(2, 0);
        box.Text = "Saved.\nContinue?";
        var layer = new OverlayLayer { VirtualWidth = 320, VirtualHeight = 240 };

        box.Compose(layer, "labels", "system");

        var bands = layer.Items.OfType<OverlayRect>().ToArray();
        Assert.All(bands, band => Assert.Equal(OverlayPin.Stretch, band.Pin));
        Assert.Equal(new byte[] { 191, 128, 64, 255 }, bands.Select(band => band.Colour.Alpha));
        var lines = layer.Items.OfType<OverlayText>().ToArray();
        Assert.Equal(["Saved.", "Continue?"], lines.Select(line => line.Text));
        Assert.All(lines, line => Assert.Equal((OverlayPin.Center, OverlayTextAlign.Centre, 160f), (line.Pin, line.Align, line.X)));

        box.Text = "";
        box.Compose(layer, "labels", "system");

        Assert.Empty(layer.Items);
    }

    // Callers reuse one colour array for many lines; the layer keeps its own copy, one colour a point.
    [Fact]
    public void PolylineKeepsItsOwnPointsAndColours()
    {
        var layer = new OverlayLayer();
        Vector2[] points = [new(0, 0), new(8, 0), new(8, 12)];
        Rgba32[] colours = [new(255, 0, 0), new(0, 255, 0)];

        layer.Polyline(points, colours, 1f);
        points[0] = new(99, 99);
        colours[0] = default;

        var line = Assert.IsType<OverlayPolyline>(Assert.Single(layer.Items));
        Assert.Equal(new Vector2(0, 0), line.Points[0]);
        Assert.Equal([new Rgba32(255, 0, 0), new Rgba32(0, 255, 0), new Rgba32(0, 255, 0)], line.Colours);
    }
}
