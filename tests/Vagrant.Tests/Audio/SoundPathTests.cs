using System.Collections.Generic;
using CalnoDex.Display;
using Solderen.Games.Vagrant.Field;
using VagrantHost.StandIns;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

// The sound path from the screens to the PS1 sound driver. The controllers that join the driver take FieldContent,
// whose disc check no test passes, so these start at the screens' own sound callbacks: what a screen hands there goes
// unchanged to VagrantSoundDriver.PlayResident (the title through TitleFlow.PlaySound, the field through MenuSound),
// whose resident table the title menu itself plays as 4 (cursor), 5 (confirm) and 6 (back).
public class SoundPathTests
{
    [Fact]
    public void MemoryCardScreen_AsksForTheResidentMenuSounds_TheTitleMenuPlays()
    {
        var heard = new List<int>();
        var cards = new MemoryCardController<object>(new StandInScreenOverlay("TitleCards", 20, OverlayBlend.Opaque),
            new StandInScreenOverlay("TitleCardsGlow", 21, OverlayBlend.Additive), null, false, (_, _, _) => null)
        { Sound = heard.Add };
        cards.OpenLoad(true);
        for (int step = 0; step < 1000 && cards.Showing != "Slots"; step++) cards.Step(_ => false);
        Assert.Equal("Slots", cards.Showing);

        cards.Step(button => button == "ps_down");
        cards.Step(button => button == "ps_cross");

        Assert.Equal([4, 6], heard);
    }
}
