using System.Linq;
using Solderen.Games.Vagrant.Field;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

public class PlayRecordTests
{
    [Fact]
    public void RecordClearKeepsTheBestTimeAndGrantsTitles()
    {
        var flags = new int[1024];
        flags[183] = 1; flags[205] = 1; flags[903] = 1;
        var record = new PlayRecord { Clears = 1, RunSaveCount = 2 };
        // A first clear takes its time as the best; 590 minutes is under the 600-minute title.
        record.RecordClear(590 * 3600, 37, flags, Enumerable.Range(184, 40).ToList(), [22]);
        Assert.Equal((590L, 37), (record.BestClearMinutes, record.BestMapPercent));
        // Every art, flags 184 and 185 still clear, flag 205 and flag 903; no ability set, saves made.
        Assert.Equal(0x2u | 0x4000 | 0x40000 | 0x80000 | 0x20 | 0x2000, record.Titles);
        // A later, slower second clear keeps the best time.
        record.Clears = 2;
        record.RecordClear(700 * 3600, 40, flags, [], []);
        Assert.Equal(590L, record.BestClearMinutes);
    }
}
