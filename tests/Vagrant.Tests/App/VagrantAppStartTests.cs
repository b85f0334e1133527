using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using Solderen.Games.Vagrant.Runtime;
using VagrantHost.StandIns;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

public class VagrantAppStartTests
{
    // The installation passes IsInstalled, but its files are the test's own: Start reads each disc file through the
    // digest check, which refuses them, and nothing is shown.
    [Fact]
    public void Start_OnALaidOutInstallation_StopsAtTheDiscCheck()
    {
        using var install = new TestInstallation()
            .Record(sectors: new JsonObject { ["SLUS_010.40"] = 24, ["BATTLE/BATTLE.PRG"] = 30 })
            .DiscFile("SLUS_010.40", [0]).DiscFile("BATTLE/BATTLE.PRG", [0]);
        var host = new StandInGameHost(Path.Combine(install.Root, "user"), ["--capture=" + Path.Combine(install.Root, "shot.png")]);
        using var app = new VagrantApp();
        Assert.True(app.IsInstalled(install.Root, null, out _));

        var refusal = Assert.Throws<InvalidDataException>(() => app.Start(host, install.Root, null));
        app.Process(1.0 / 60);

        Assert.Equal("The installed BATTLE/BATTLE.PRG is damaged. Install from your disc again.", refusal.Message);
        Assert.Null(app.Title);
        Assert.Empty(host.Overlays);
        Assert.Null(host.QuitCode);
        Assert.False(File.Exists(Path.Combine(install.Root, "shot.png")));
    }
}
