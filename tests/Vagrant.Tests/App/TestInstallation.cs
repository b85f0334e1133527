using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Solderen.Games.Vagrant.Tests;

/// <summary>
/// A finished installation laid out by a test in a temporary folder: install.json and only the disc files a job
/// reads. Nothing here comes from a disc, so the digest check on each disc file still refuses them.
/// </summary>
public sealed class TestInstallation : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "vagrant-test-" + Guid.NewGuid().ToString("N"));
    public string Disc => Path.Combine(Root, "disc");

    public TestInstallation Record(string volume = "SLUS-01040", JsonNode sectors = null)
    {
        Directory.CreateDirectory(Disc);
        File.WriteAllText(Path.Combine(Root, "install.json"),
            new JsonObject { ["volume"] = volume, ["sectors"] = sectors ?? new JsonObject() }.ToJsonString());
        return this;
    }

    public TestInstallation DiscFile(string path, byte[] bytes)
    {
        var file = Path.Combine(Disc, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, bytes);
        return this;
    }

    public void Dispose()
    {
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }
}
