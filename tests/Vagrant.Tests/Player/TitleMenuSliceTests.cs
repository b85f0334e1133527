using System.Collections.Generic;
using System.Linq;
using Solderen.Games.Vagrant.Title;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

public class TitleMenuSliceTests
{
    // The title menu draws each word as one-row slices: rows in band 2 at full brightness go to the
    // opaque layer, the fading bands to the additive one at a scale linear in the row, and a word
    // low on the wheel is clipped to the panel's top.
    [Fact]
    public void AWordRisingIntoViewFadesInAboveTheSelectedBand()
    {
        var opaque = new List<TitleWordSlice>();
        var fading = new List<TitleWordSlice>();
        TitleMenuState.CollectWordSlices(TitleMenuState.Motion.Resting, 40, 128, true, opaque);
        TitleMenuState.CollectWordSlices(TitleMenuState.Motion.Resting, 40, 128, false, fading);

        Assert.Equal(8, opaque.Count);
        Assert.All(opaque, slice => Assert.Equal(1f, slice.Scale));
        Assert.Equal(24, fading.Count);
        Assert.Equal(0.5f, fading.Single(slice => slice.DestY == 48 + 240 - TitleMenuState.DisplayTop).Scale);
        // Centre 168 is clipped to 176: 8 rows are cut from the top and 120 remain.
        Assert.All(opaque.Concat(fading), slice => Assert.Equal((176, 8, 120), (slice.DestX, slice.SrcX, slice.Width)));
    }
}
