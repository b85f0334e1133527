/*
 * Opens a save screen on a fresh MemoryCardState and steps it with callbacks that answer only
 * false or null. It stays in Opening, with no second element, until it reaches Slots showing texts
 * 6, 0, 4 and 5.
 */
using System.Linq;
using Solderen.Games.Vagrant.Field;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

public class MemoryCardStateTests
{
    [Fact]
    public void OpenSave_WaitsForTheHeaderThenTheCardsToSlideIn_BeforeOfferingTheCards()
    {
        static string Text(int id) => $"text {id}";
        var state = new MemoryCardState();
        state.OpenSave(0, false, Text);
        state.Step(_ => false, Text, null, (_, _) => null, null);
        Assert.Equal("Opening*", state.Showing);
        Assert.Null(state.Elements[1]);

        int steps = 0;
        // The cap of 1000 steps ends the loop if Opening never finishes, so the next assert fails.
        while (state.Stage == MemoryCardStage.Opening && steps++ < 1000)
            state.Step(_ => false, Text, null, (_, _) => null, null);

        Assert.Equal(MemoryCardStage.Slots, state.Stage);
        Assert.Equal("text 6", state.Message);
        Assert.Equal(["text 0", "text 4", "text 5"], state.Elements.Take(3).Select(e => e.Text));
        Assert.True(state.Settled());
    }
}
