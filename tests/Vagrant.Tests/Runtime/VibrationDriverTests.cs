using System.Collections.Generic;
using Solderen.Games.Vagrant.Runtime;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

public class VibrationDriverTests
{
    // Byte 0 points at the large motor's track; each track is (span, level) pairs ended by a zero span.
    static readonly byte[] Envelope = [5, 2, 100, 0, 0, 10, 200, 0, 0];

    [Fact]
    public void Step_LargeMotorRampsToTheNextLevel_SmallMotorHoldsItsLevel()
    {
        var writes = new List<(float Small, float Large)>();
        var driver = new VibrationDriver((small, large) => writes.Add((small, large)));
        driver.Start(Envelope, 1);

        var levels = new List<(int, int)>();
        for (int tick = 0; tick < 3; tick++) { driver.Step(); levels.Add(driver.Levels); }

        Assert.Equal([(100, 180), (100, 160), (0, 140)], levels);
        Assert.Equal([(1f, 180 / 255f), (1f, 160 / 255f), (0f, 140 / 255f)], writes);
    }

    [Fact]
    public void Step_AnEndedTrackStopsItsMotorWhileTheOtherTrackPlays()
    {
        var driver = new VibrationDriver((_, _) => { });
        // The small motor's track ends on a zero span whose level byte is 50.
        driver.Start([5, 1, 100, 0, 50, 10, 200, 0, 0], 1);

        driver.Step();
        Assert.Equal((100, 180), driver.Levels);
        driver.Step();
        Assert.Equal((0, 160), driver.Levels);
    }

    [Fact]
    public void Step_TwoEnvelopesAddUpAndSaturate_AThirdIsDropped()
    {
        var driver = new VibrationDriver((_, _) => { });
        driver.Start(Envelope, 1);
        driver.Start(Envelope, 2);
        driver.Start([3, 9, 50, 0, 0], 3);

        driver.Step();

        Assert.Equal((200, 255), driver.Levels);
    }
}
