/*
 * Copies a verified disc into an install root and then builds playable caches from that copy.
 * Install checks for the two FFmpeg tools first. It then streams the catalog files, the catalog
 * streams and a fixed raw sector range into a staging folder and writes a JSON record of their
 * sectors. Next it swaps the staged tree in for the old disc, cache and content folders, and only
 * then runs Prepare. Prepare and EndingMusic read the installed copy, not the disc.
 * InstallEndingMusic adds only the ending range to an existing install and patches the same
 * record.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Solderen.Games.Vagrant.Runtime;
using CalnoDex.Install;
using OS = Godot.OS;

namespace Solderen.Games.Vagrant.Installation;

public sealed class RetailInstallation(string root)
{
    public const string RecordName = "install.json";

    public const string EndingStream = "ENDING/ENDING.XA";
    /// <summary>
    /// The ending range covers sectors 270,000 through 303,263 inclusive, each read as a raw
    /// 2352-byte sector.
    /// </summary>
    public const int EndingSector = 270_000, EndingSectors = 33_264;

    /// <summary>
    /// A SHA-256 hex string, compared case-insensitively against the hash computed over those
    /// sectors.
    /// </summary>
    const string EndingDigest =
        "288d0f48787290c10ae74a04555fd2becde2f03e609839abf40bcedd194ea6bd";

    /// <summary>
    /// The path is resolved once at construction, so later working-directory changes do not move
    /// the install.
    /// </summary>
    public string Root { get; } = Path.GetFullPath(root);
    public string RecordPath => Path.Combine(Root, RecordName);
    public string DiscPath => Path.Combine(Root, "disc");
    public string CachePath => Path.Combine(Root, "cache");

    public void Install(string discPath, Action<string> progress)
    {
        // Refuse to claim success without tools needed to decode PlayStation
        // XA audio and STR video. The disc is staged completely before the
        // previous player files are replaced; the asset-heavy preparation runs
        // afterwards on the installed copy.
        Executable("ffmpeg"); Executable("ffprobe");
        Directory.CreateDirectory(Root);
        string staging = Path.Combine(Root, "staging");
        // A staging folder left by an interrupted run is discarded, so no stale file gets moved
        // into place.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);
        try
        {
            var record = new JsonObject();
            progress("Verifying and copying your Vagrant Story disc…");
            using (var disc = PlayStationDisc.Open(discPath, RetailDisc.Catalog))
            {
                var sectors = disc.Sectors;
                foreach (var relative in RetailDisc.Catalog.FileDigests.Keys)
                {
                    string target = Path.Combine(staging, "disc", relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.WriteAllBytes(target, disc.ReadFile(relative));
                    // Each copied path maps to the value disc.Sectors reports for it. The ending
                    // range has no catalog entry, so its start sector is written directly below.
                    record[relative] = sectors[relative];
                }
                foreach (var stream in RetailDisc.Catalog.StreamDigests.Keys)
                {
                    string target = Path.Combine(staging, "disc", stream);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    using (var output = File.Create(target)) disc.CopyStream(stream, output);
                    record[stream] = sectors[stream];
                }
                using (var output = File.Create(Path.Combine(staging, "disc", EndingStream)))
                    CopyEnding(disc, output);
                record[EndingStream] = EndingSector;
            }
            File.WriteAllText(Path.Combine(staging, RecordName), new JsonObject
                { ["volume"] = "SLUS-01040", ["sectors"] = record }.ToJsonString());
            // Old folders and files are removed only after every copy and digest check has passed.
            // A failure above leaves the previous install as it was, and the finally block clears
            // staging.
            foreach (string old in new[] { DiscPath, CachePath, Path.Combine(Root, "content") })
                if (Directory.Exists(old)) Directory.Delete(old, true);
            foreach (string old in new[] { RecordPath,
                Path.Combine(Root, "manifest.json")}) if (File.Exists(old)) File.Delete(old);
            // Directory.Move throws if the destination exists, which is why the delete loops run
            // first.
            Directory.Move(Path.Combine(staging, "disc"), DiscPath);
            File.Move(Path.Combine(staging, RecordName), RecordPath);
        }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }

        // Preparation runs outside the try, on the installed copy, so a failure here keeps the
        // newly installed disc files.
        progress("Preparing the game…");
        Prepare(progress);
        progress("Installation complete.");
    }

    private void Prepare(Action<string> progress)
    {
        FieldContent Content() => new(Root);
        // These artifacts are independent: FFmpeg decode, all room assets, and
        // the character model can therefore use all cores.
        var intro = Task.Run(IntroMovie);
        var ending = Task.Run(EndingMusic);
        var rooms = Content().RoomNames();
        // Each worker gets its own FieldContent from localInit and reuses it for every room it
        // takes. The localFinally has nothing to release.
        Parallel.ForEach(rooms, new ParallelOptions
        { MaxDegreeOfParallelism = Environment.ProcessorCount },
            Content, (room, _, field) => { field.CacheRoom(room); return field; }, _ => { });
        new FieldContent(Root).Character("character_00");
        // GetResult rethrows a task's own exception rather than an AggregateException, and it is
        // reached only after the room work has finished.
        intro.GetAwaiter().GetResult(); ending.GetAwaiter().GetResult();
        progress($"Prepared {rooms.Count} rooms.");
    }

    /// Idempotently places the post-game track beside a pre-update
    /// installation. This command copies only the fixed ending range from the
    /// user's retail disc.
    public void InstallEndingMusic(string discPath)
    {
        if (!File.Exists(RecordPath))
            throw new InvalidDataException("Install the game from your disc first.");
        string target = Path.Combine(DiscPath, EndingStream);
        string partial = target + ".partial";
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        try
        {
            // The copy goes to a .partial file first. A digest mismatch throws before the move, so
            // an existing target is never replaced, and the finally block deletes the partial
            // file.
            using (var disc = PlayStationDisc.Open(discPath, RetailDisc.Catalog))
            using (var output = File.Create(partial)) CopyEnding(disc, output);
            File.Move(partial, target, true);
            // The record is rewritten through a temporary file and a replacing move, keeping its
            // other entries as read.
            var record = JsonNode.Parse(File.ReadAllText(RecordPath))!.AsObject();
            record["sectors"]![EndingStream] = EndingSector;
            File.WriteAllText(RecordPath + ".partial", record.ToJsonString());
            File.Move(RecordPath + ".partial", RecordPath, true);
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    private static void CopyEnding(PlayStationDisc disc, Stream output)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        for (int sector = 0; sector < EndingSectors; sector++)
        {
            byte[] raw = disc.ReadSector(EndingSector + sector);
            // The first 16 bytes of each raw sector, its sync and header area, are left out of the
            // hash, but the full sector is still written.
            hash.AppendData(raw, 16, raw.Length - 16);
            output.Write(raw);
        }
        // The hash is checked only after all sectors are written, so callers must write to a
        // location they can discard.
        if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(EndingDigest, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The ending music does not match the retail US disc.");
    }

    public string EndingMusic()
    {
        string stream = Path.Combine(DiscPath, EndingStream);
        if (!File.Exists(stream)) throw new InvalidDataException(
            "This older installation omits the ending music. Install again from your US disc.");
        string output = Path.Combine(CachePath, "ending_music.ogg");
        Directory.CreateDirectory(CachePath);
        string container = Path.Combine(CachePath, "ending_audio.partial.xa");
        using (var source = File.OpenRead(stream))
        using (var destination = File.Exists(output) ? null : File.Create(container))
        using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            // The expected length is 33,264 × 2352 = 78,236,928 bytes.
            if (source.Length != EndingSectors * 2352L)
                throw new InvalidDataException("The ending music is truncated.");
            byte[] raw = new byte[2352];
            for (int i = 0; i < EndingSectors; i++)
            {
                source.ReadExactly(raw);
                hash.AppendData(raw, 16, raw.Length - 16);
                // Only every fourth sector (i = 3, 7, 11, …) goes to the container, which makes
                // 8,316 of the 33,264.
                if (i % 4 == 3) destination?.Write(raw);
            }
            if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(EndingDigest, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The installed ending music does not match the retail US disc.");
        }
        // This point is reached only after the hash matched, so a cached Ogg is returned only for
        // a verified stream.
        if (File.Exists(output)) return output;
        string partial = output + ".partial.ogg";
        // FFmpeg decodes the adpcm_xa audio of the extracted sectors into a
        // Vorbis Ogg for Godot playback; the temporary container is then removed.
        Run(Executable("ffmpeg"), "-nostdin", "-hide_banner", "-loglevel", "error",
            "-y", "-f", "psxstr", "-i", container, "-map", "0:a:0", "-vn", "-c:a", "libvorbis", "-q:a", "6", partial);
        var probe = JsonNode.Parse(Run(Executable("ffprobe"), "-v", "error", "-show_entries",
            "stream=channels,sample_rate,duration", "-of", "json", partial))!["streams"]![0]!;
        // The decoded track must be stereo at 37,800 Hz and last within 0.05 s of 33,264 / 75 =
        // 443.52 s, counting 75 sectors per second.
        if ((int)probe["channels"]! != 2 ||
            int.Parse((string)probe["sample_rate"]!) != 37800 ||
            Math.Abs(double.Parse((string)probe["duration"]!,
                System.Globalization.CultureInfo.InvariantCulture) - EndingSectors / 75.0) > 0.05)
            throw new InvalidDataException("The ending music could not be decoded as the retail stereo stream.");
        // The Ogg is published by a replacing move only after the probe passed, so a failed decode
        // never overwrites an existing output.
        File.Move(partial, output, true);
        File.Delete(container);
        return output;
    }

}
