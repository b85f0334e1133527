/*
 * Copies disc contents into an installation folder and writes a JSON record, with a volume string
 * and a "sectors" object mapping each copied name to its start sector. Install builds everything
 * in a staging folder. It replaces the previous disc, cache, content, record and manifest only
 * after every copy has succeeded. InstallEndingMusic adds just the ending stream to an existing
 * installation, and EndingMusic rechecks that stream before returning its path. Both routes read
 * the ending from a fixed sector range and compare it with one SHA-256 digest.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalnoDex.Install;

namespace Solderen.Games.Vagrant.Installation;

/// <summary>Installs the files copied from the disc and records their sectors in <c>install.json</c>.</summary>
public sealed partial class RetailInstallation
{
    public const string RecordName = "install.json";
    public const string EndingStream = "ENDING/ENDING.XA";
    /// <summary>
    /// The ending covers sectors 270,000 through 303,263; at 2352 bytes each that is 78,236,928
    /// bytes, the exact length EndingMusic demands.
    /// </summary>
    public const int EndingSector = 270_000, EndingSectors = 33_264;
    public const int EndingInterleave = 4;
    const string EndingDigest = "288d0f48787290c10ae74a04555fd2becde2f03e609839abf40bcedd194ea6bd";
    public string Root { get; }

    public RetailInstallation(string root) => Root = Path.GetFullPath(root);
    public string RecordPath => Path.Combine(Root, RecordName);
    public string DiscPath => Path.Combine(Root, "disc");
    public string CachePath => Path.Combine(Root, "cache");

    public void Install(string discPath, Action<string> progress)
    {
        Directory.CreateDirectory(Root);
        string staging = Path.Combine(Root, "staging");
        // A staging folder left by an earlier run is cleared first, so no stale file ends up in
        // the new installation.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);
        try
        {
            var record = new JsonObject();
            progress("Verifying and copying your Vagrant Story disc…");
            using (var disc = PlayStationDisc.Open(discPath, RetailDisc.Catalog))
            {
                var sectors = disc.Sectors;
                foreach (var name in RetailDisc.Catalog.FileDigests.Keys)
                {
                    var destination = Path.Combine(staging, "disc", name);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    File.WriteAllBytes(destination, disc.ReadFile(name));
                    // Record keys match the relative path under the disc folder, so each copied
                    // file's start sector can be looked up by that path.
                    record[name] = sectors[name];
                }
                foreach (var name in RetailDisc.Catalog.StreamDigests.Keys)
                {
                    var destination = Path.Combine(staging, "disc", name);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    using (var output = File.Create(destination))
                        disc.CopyStream(name, output);
                    record[name] = sectors[name];
                }
                using (var output = File.Create(Path.Combine(staging, "disc", EndingStream)))
                    CopyEnding(disc, output);
                // The ending's entry comes from its fixed start sector rather than the disc's
                // sector table.
                record[EndingStream] = EndingSector;
            }
            File.WriteAllText(Path.Combine(staging, RecordName),
                new JsonObject { ["volume"] = "SLUS-01040", ["sectors"] = record }.ToJsonString());
            // Old content is removed only once the whole new copy exists in staging, so a failed
            // copy leaves the previous installation untouched.
            foreach (var stale in new[] { DiscPath, CachePath, Path.Combine(Root, "content") })
                if (Directory.Exists(stale)) Directory.Delete(stale, true);
            foreach (var stale in new[] { RecordPath, Path.Combine(Root, "manifest.json") })
                if (File.Exists(stale)) File.Delete(stale);
            Directory.Move(Path.Combine(staging, "disc"), DiscPath);
            File.Move(Path.Combine(staging, RecordName), RecordPath);
        }
        finally
        {
            // On success staging is empty by now; on failure this discards the partial copies.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    public void InstallEndingMusic(string discPath)
    {
        // A record must already exist, because the steps below edit that record rather than create
        // it.
        if (!File.Exists(RecordPath))
            throw new InvalidDataException("Install the game from your disc first.");
        var output = Path.Combine(DiscPath, EndingStream);
        var temporary = output + ".partial";
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        try
        {
            using (var disc = PlayStationDisc.Open(discPath, RetailDisc.Catalog))
            using (var stream = File.Create(temporary))
                CopyEnding(disc, stream);
            // This replaces any existing stream only after the digest matched, since CopyEnding
            // throws before reaching this move on a mismatch.
            File.Move(temporary, output, true);
            var record = JsonNode.Parse(File.ReadAllText(RecordPath))!.AsObject();
            record["sectors"]![EndingStream] = EndingSector;
            // The edited record is written beside the old one and moved over it, so a failed write
            // leaves the previous record readable.
            File.WriteAllText(RecordPath + ".partial", record.ToJsonString());
            File.Move(RecordPath + ".partial", RecordPath, true);
        }
        finally
        {
            // The file is only still here when copying or checking failed; on success it has
            // already been moved.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    static void CopyEnding(PlayStationDisc disc, Stream output)
    {
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        for (int sector = 0; sector < EndingSectors; ++sector)
        {
            var data = disc.ReadSector(EndingSector + sector);
            // The first 16 bytes of each raw sector (the CD sync pattern and the header carrying
            // its address) are left out of the digest, while the full sector is still written.
            digest.AppendData(data, 16, data.Length - 16);
            output.Write(data);
        }
        // The check runs after every sector is written, so callers must discard the output on
        // failure, as staging and the partial file do.
        if (!Convert.ToHexString(digest.GetHashAndReset()).Equals(EndingDigest,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The ending music does not match the retail US disc.");
    }

    public string EndingMusic()
    {
        var path = Path.Combine(DiscPath, EndingStream);
        if (!File.Exists(path))
            throw new InvalidDataException("This older installation omits the ending music. Install again from your US disc.");
        using var stream = File.OpenRead(path);
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Checking the exact length first keeps the read loop from running out of data, and it
        // also rejects a file that is too long.
        if (stream.Length != (long)EndingSectors * 2352)
            throw new InvalidDataException("The ending music is truncated.");
        var sector = new byte[2352];
        for (int i = 0; i < EndingSectors; ++i)
        {
            stream.ReadExactly(sector);
            digest.AppendData(sector, 16, sector.Length - 16);
        }
        if (!Convert.ToHexString(digest.GetHashAndReset()).Equals(EndingDigest,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The installed ending music does not match the retail US disc.");
        return path;
    }
}
