using CalnoDex.Imaging;
using Xunit;

namespace CalnoDex.Tests;

public class RasterImageTests
{
    // The HUD's second page is cut into its parts by Region: each part starts at the rectangle's corner.
    [Fact]
    public void RegionHoldsTheRectangleFromItsCorner()
    {
        var page = new RasterImage(8, 4);
        page.SetPixel(5, 2, new Rgba32(10, 20, 30, 40));

        var part = page.Region(4, 1, 3, 2);

        Assert.Equal((3, 2), (part.Width, part.Height));
        Assert.Equal(new Rgba32(10, 20, 30, 40), part.Pixel(1, 1));
        Assert.Equal(default, part.Pixel(0, 0));
    }

    // A texture animation copies a strip frame into its base image; a rectangle past the edge is clipped, not thrown.
    [Fact]
    public void CopyFromClipsAtTheDestinationEdgeAndConvertsFormats()
    {
        var strip = new RasterImage(2, 2, RasterFormat.Bgra, [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16]);
        var target = new RasterImage(3, 3);

        target.CopyFrom(strip, 0, 0, 2, 2, 2, 2);

        Assert.Equal(new Rgba32(3, 2, 1, 4), target.Pixel(2, 2));
        Assert.Equal(default, target.Pixel(1, 1));
    }
}
