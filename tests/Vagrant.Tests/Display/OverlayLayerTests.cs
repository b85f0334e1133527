using System.Numerics;
using CalnoDex.Display;
using CalnoDex.Imaging;
using Xunit;

namespace CalnoDex.Tests;

public class OverlayLayerTests
{
    // A presenter clears the layer each frame and pins each section; every item keeps the pin it was drawn under.
    [Fact]
    public void ItemsKeepThePinInForceAndClearStartsOver()
    {
        var layer = new OverlayLayer { VirtualWidth = 320, VirtualHeight = 224, PixelAspect = 224f / 240f };
        layer.Pin(OverlayPin.World);
        layer.Rect(0, 0, 320, 224, new Rgba32(0, 0, 0));
        layer.Pin(OverlayPin.WorldPlate);
        layer.Sprite("labels", 64, 145, 33, 7, 10, 181, 33, 7);

        Assert.Collection(layer.Items,
            item => Assert.Equal(OverlayPin.World, Assert.IsType<OverlayRect>(item).Pin),
            item =>
            {
                var sprite = Assert.IsType<OverlaySprite>(item);
                Assert.Equal((OverlayPin.WorldPlate, Vector4.One), (sprite.Pin, sprite.Tint));
            });

        layer.Clear();
        layer.Text("system", "SAVE", 10, 20, 12, new Rgba32(255, 255, 255));

        Assert.Equal(OverlayPin.Screen, Assert.Single(layer.Items).Pin);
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
