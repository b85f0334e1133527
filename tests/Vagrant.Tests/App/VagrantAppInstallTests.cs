/*
 * Drives VagrantApp's install checks against empty or hand-made folders. IsInstalled is expected
 * to fail with a distinct message at each stage: no record, a record naming another volume, a
 * correct record with no disc files, and a truncated install.json. InstallFromDisc is handed a raw
 * image whose descriptor names another volume, and must refuse it. It must also report no
 * completion and leave neither install.json nor a staging folder behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Solderen.Games.Vagrant.Runtime;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

public class VagrantAppInstallTests
{
    [Fact]
    public void IsInstalled_NothingInstalled_SaysSo()
    {
        using var install = new TestInstallation();
        using var app = new VagrantApp();

        Assert.False(app.IsInstalled(install.Root, null, out var failure));
        Assert.EndsWith(" has not been installed from your disc yet.", failure);
    }

    [Fact]
    public void IsInstalled_IncompleteRecordOrFiles_AsksToInstallAgain()
    {
        using var install = new TestInstallation();
        using var app = new VagrantApp();

        install.Record(volume: "SLPS-00000");
        Assert.False(app.IsInstalled(install.Root, null, out var failure));
        Assert.Equal("The installation record is incomplete. Install again from your US disc.", failure);

        // The default volume gets past the record check, and since no DiscFile was added, the
        // failure moves on to the disc files.
        install.Record();
        Assert.False(app.IsInstalled(install.Root, null, out failure));
        Assert.Equal("The installed disc files are incomplete. Install again from your US disc.", failure);

        // install.json is cut off mid-object, so only a non-empty message is required.
        File.WriteAllText(Path.Combine(install.Root, "install.json"), "{\"volume\":");
        Assert.False(app.IsInstalled(install.Root, null, out failure));
        Assert.NotEmpty(failure);
    }

    // A raw image whose volume descriptor names another PlayStation disc.
    [Fact]
    public void InstallFromDisc_AnotherDisc_IsRefusedAndNothingIsInstalled()
    {
        using var install = new TestInstallation();
        Directory.CreateDirectory(install.Root);
        // The image holds 17 raw sectors of 2352 bytes each. The volume descriptor goes in sector
        // 16, 24 bytes in, past the raw sector header. It holds type 1 and "CD001", then the
        // system id at +8 and the volume id at +40, each padded to 32 bytes.
        var image = new byte[17 * 2352];
        int volume = 16 * 2352 + 24;
        image[volume] = 1;
        Encoding.ASCII.GetBytes("CD001").CopyTo(image, volume + 1);
        Encoding.ASCII.GetBytes("PLAYSTATION".PadRight(32)).CopyTo(image, volume + 8);
        Encoding.ASCII.GetBytes("SLPS-00000".PadRight(32)).CopyTo(image, volume + 40);
        var disc = Path.Combine(install.Root, "other.bin");
        File.WriteAllBytes(disc, image);
        var progress = new List<string>();
        using var app = new VagrantApp();

        var failure = app.InstallFromDisc(Path.Combine(install.Root, "vs"), disc, null, progress.Add);

        Assert.Contains("the disc reports \"SLPS-00000\"", failure);
        Assert.DoesNotContain("Installation complete.", progress);
        Assert.False(File.Exists(Path.Combine(install.Root, "vs", "install.json")));
        Assert.False(Directory.Exists(Path.Combine(install.Root, "vs", "staging")));
    }
}
