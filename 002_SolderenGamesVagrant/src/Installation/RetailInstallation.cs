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

    const int IntroVideoFrames = 593;
    public const string EndingStream = "ENDING/ENDING.XA";
    public const int EndingSector = 270_000, EndingSectors = 33_264;

    const string EndingDigest =
        "288d0f48787290c10ae74a04555fd2becde2f03e609839abf40bcedd194ea6bd";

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
        // A leftover staging folder from an interrupted install is discarded, so stale files never
        // reach the new installation.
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
                    // The record maps each copied path to the value from disc.Sectors; the ending
                    // stream gets its fixed starting sector instead.
                    record[relative] = sectors[relative];
                }
                foreach (var stream in RetailDisc.Catalog.StreamDigests.Keys)
                {
                    string target = Path.Combine(staging, "disc", stream);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    using (var output = File.Create(target)) disc.CopyStream(stream, output);
                    record[stream] = sectors[stream];
                }
                // The ending stream is a fixed sector range outside the catalog, so it is copied
                // and checked against its own digest.
                using (var output = File.Create(Path.Combine(staging, "disc", EndingStream)))
                    CopyEnding(disc, output);
                record[EndingStream] = EndingSector;
            }
            File.WriteAllText(Path.Combine(staging, RecordName), new JsonObject
                { ["volume"] = "SLUS-01040", ["sectors"] = record }.ToJsonString());
            // Old player files are removed only after the staged disc copy and record are
            // complete, so a failed copy or verification leaves the earlier installation intact.
            foreach (string old in new[] { DiscPath, CachePath, Path.Combine(Root, "content") })
                if (Directory.Exists(old)) Directory.Delete(old, true);
            foreach (string old in new[] { RecordPath,
                Path.Combine(Root, "manifest.json")}) if (File.Exists(old)) File.Delete(old);
            // The disc folder moves before the record, so a record is never present without its
            // data.
            Directory.Move(Path.Combine(staging, "disc"), DiscPath);
            File.Move(Path.Combine(staging, RecordName), RecordPath);
        }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }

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
        Parallel.ForEach(rooms, new ParallelOptions
        { MaxDegreeOfParallelism = Environment.ProcessorCount },
            Content, (room, _, field) => { field.CacheRoom(room); return field; }, _ => { });
        // The character model is cached on the calling thread while the two decode tasks are still
        // running.
        new FieldContent(Root).Character("character_00");
        // Waiting on both tasks rethrows any decode failure, so Install never reports success
        // without both Ogg files.
        intro.GetAwaiter().GetResult(); ending.GetAwaiter().GetResult();
        progress($"Prepared {rooms.Count} rooms.");
    }

    public (string Video, string Audio) IntroMovie()
    {
        string video = Path.Combine(CachePath, "intro_video.ogv");
        string audio = Path.Combine(CachePath, "intro_music.ogg");
        // The finalized Ogg/Vorbis pair is the app-owned cache.
        if (File.Exists(video) && File.Exists(audio)) return (video, audio);
        string ffmpeg = Executable("ffmpeg"), ffprobe = Executable("ffprobe");
        string stream = Path.Combine(DiscPath, "MOV", "TITLE.STR");
        Directory.CreateDirectory(CachePath);
        string partVideo = video + ".partial.ogv";
        string partAudio = audio + ".partial.ogg";
        // The two streams of TITLE.STR are decoded by separate FFmpeg
        // processes that proceed on independent cores.
        var videoDecode = Task.Run(() => Run(ffmpeg, "-nostdin", "-hide_banner", "-loglevel", "error",
            "-y", "-f", "psxstr", "-i", stream, "-map", "0:v:0", "-an",
            "-c:v", "libtheora", "-q:v", "8", "-pix_fmt", "yuv420p", partVideo));
        Run(ffmpeg, "-nostdin", "-hide_banner", "-loglevel", "error", "-y", "-f", "psxstr",
            "-i", stream, "-map", "0:a:0", "-vn", "-c:a", "libvorbis", "-q:a", "6", partAudio);
        videoDecode.GetAwaiter().GetResult();
        var video_stream = JsonNode.Parse(Run(ffprobe, "-v", "error",
            "-count_frames", "-select_streams", "v:0", "-show_entries",
            "stream=width,height,nb_read_frames", "-of", "json", partVideo))!["streams"]![0]!;
        // The decoded movie must be 320×224 with exactly 593 frames, otherwise the decode is
        // rejected.
        if ((int)video_stream["width"]! != 320 || (int)video_stream["height"]! != 224 ||
            int.Parse((string)video_stream["nb_read_frames"]!) != IntroVideoFrames)
            throw new InvalidDataException("The opening movie could not be decoded as the retail picture.");
        var audio_stream = JsonNode.Parse(Run(ffprobe, "-v", "error",
            "-show_entries", "stream=channels", "-of", "json", partAudio))!["streams"]![0]!;
        if ((int)audio_stream["channels"]! != 2)
            throw new InvalidDataException("The title music could not be decoded in stereo.");
        File.Move(partVideo, video, true); File.Move(partAudio, audio, true);
        return (video, audio);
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
            using (var disc = PlayStationDisc.Open(discPath, RetailDisc.Catalog))
            using (var output = File.Create(partial)) CopyEnding(disc, output);
            // The ending stream is moved into place before the record is updated, so the record
            // names the ending only once the file exists. Rerunning the method overwrites both,
            // which keeps it idempotent.
            File.Move(partial, target, true);
            var record = JsonNode.Parse(File.ReadAllText(RecordPath))!.AsObject();
            record["sectors"]![EndingStream] = EndingSector;
            // The record is rewritten through a temporary file and replaced by a move, so an
            // interruption leaves the old record whole.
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
            // The first 16 bytes of each raw 2352-byte sector (sync pattern and header) are left
            // out of the digest, so it covers only the subheader and payload that the disc is
            // expected to reproduce exactly.
            hash.AppendData(raw, 16, raw.Length - 16);
            output.Write(raw);
        }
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
            // The file must hold exactly 33,264 raw sectors of 2352 bytes (78,236,928 bytes);
            // ReadExactly would otherwise throw partway through the loop.
            if (source.Length != EndingSectors * 2352L)
                throw new InvalidDataException("The ending music is truncated.");
            byte[] raw = new byte[2352];
            for (int i = 0; i < EndingSectors; i++)
            {
                source.ReadExactly(raw);
                hash.AppendData(raw, 16, raw.Length - 16);
                // Only every fourth sector goes into the container, for example sectors 3, 7, 11
                // and so on, so 33,264 sectors yield 8,316. The digest still covers all of them,
                // so a partial cache is never built from an unverified stream.
                if (i % 4 == 3) destination?.Write(raw);
            }
            if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(EndingDigest, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The installed ending music does not match the retail US disc.");
        }
        if (File.Exists(output)) return output;
        string partial = output + ".partial.ogg";
        // FFmpeg decodes the adpcm_xa audio of the extracted sectors into a
        // Vorbis Ogg for Godot playback; the temporary container is then removed.
        Run(Executable("ffmpeg"), "-nostdin", "-hide_banner", "-loglevel", "error",
            "-y", "-f", "psxstr", "-i", container, "-map", "0:a:0", "-vn", "-c:a", "libvorbis", "-q:a", "6", partial);
        var probe = JsonNode.Parse(Run(Executable("ffprobe"), "-v", "error", "-show_entries",
            "stream=channels,sample_rate,duration", "-of", "json", partial))!["streams"]![0]!;
        if ((int)probe["channels"]! != 2 ||
            int.Parse((string)probe["sample_rate"]!) != 37800 ||
            Math.Abs(double.Parse((string)probe["duration"]!,
                System.Globalization.CultureInfo.InvariantCulture) - EndingSectors / 75.0) > 0.05)
            throw new InvalidDataException("The ending music could not be decoded as the retail stereo stream.");
        File.Move(partial, output, true);
        File.Delete(container);
        return output;
    }

    static string Executable(string name)
    {
        string bundled = Path.Combine(Path.GetDirectoryName(OS.GetExecutablePath())!,
            "media", name + (OperatingSystem.IsWindows() ? ".exe" : ""));
        if (File.Exists(bundled)) return bundled;
        // Outside the editor only the bundled tool is accepted. A search of PATH happens only in
        // the editor.
        if (!OS.HasFeature("editor"))
            throw new FileNotFoundException("The player package is missing its bundled " + name +
                ". Extract the complete Project Vagrant archive again.");
        // Both the bare name and the .exe name are tried in every PATH entry, and the first
        // existing file wins. A missing PATH variable is treated as empty.
        foreach (string directory in (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator))
            foreach (string executable in new[] { name, name + ".exe" })
            {
                string candidate = Path.Combine(directory, executable);
                if (File.Exists(candidate)) return candidate;
            }
        throw new FileNotFoundException("Playing the opening movie requires " + name + " (FFmpeg) on PATH.");
    }

    /// Smoke-test that the located media tools can really decode the
    /// retail PlayStation XA audio and STR picture; a same-named non-FFmpeg or
    /// crippled binary must not defeat the preload's success promise.
    public static void VerifyMediaTools()
    {
        string ffmpeg = Executable("ffmpeg"), ffprobe = Executable("ffprobe");
        string decoders = Run(ffmpeg, "-hide_banner", "-decoders");
        // The spaces around each decoder name stop a longer name that merely contains it from
        // matching.
        if (!decoders.Contains(" mdec ", StringComparison.Ordinal) ||
            !decoders.Contains(" adpcm_xa ", StringComparison.Ordinal))
            throw new InvalidDataException("The bundled media tool cannot decode PlayStation video and XA audio.");
        string video = Path.Combine(Path.GetTempPath(),
            "project-vagrant-media-" + Guid.NewGuid().ToString("N") + ".ogv");
        string stream = video + ".str";
        string wav = video + ".wav";
        try
        {
            using (var output = File.Create(stream))
                for (int sector = 0; sector < 8; sector++)
                {
                    byte[] raw = new byte[2352];
                    for (int i = 1; i <= 10; i++) raw[i] = 0xFF;
                    raw[13] = 2; raw[14] = (byte)sector; raw[15] = 2;
                    // Sector 7 uses submode 0xE4 instead of 0x64 (the 0x80 end-of-file bit added),
                    // so the synthetic stream ends after eight audio sectors. The same byte
                    // repeats at offsets 18 and 22 because the subheader is stored twice.
                    raw[18] = raw[22] = sector == 7 ? (byte)0xE4 : (byte)0x64;
                    raw[19] = raw[23] = 1;
                    output.Write(raw);
                }
            var probe = JsonNode.Parse(Run(ffprobe, "-v", "error", "-show_entries",
                "format=format_name:stream=codec_name,channels,sample_rate",
                "-of", "json", stream))!;
            if ((string?)probe["format"]?["format_name"] != "psxstr" ||
                (string?)probe["streams"]?[0]?["codec_name"] != "adpcm_xa")
                throw new InvalidDataException("The bundled tools cannot recognize a PlayStation STR/XA stream.");
            Run(ffmpeg, "-nostdin", "-hide_banner", "-loglevel", "error", "-y",
                "-i", stream, "-map", "0:a:0", "-c:a", "pcm_s16le", wav);
            using (var input = new BinaryReader(File.OpenRead(wav)))
            {
                if (new string(input.ReadChars(4)) != "RIFF")
                    throw new InvalidDataException("XA decode did not produce PCM audio.");
                input.ReadUInt32();
                if (new string(input.ReadChars(4)) != "WAVE")
                    throw new InvalidDataException("XA decode did not produce a WAVE stream.");
                bool found = false;
                while (input.BaseStream.Position + 8 <= input.BaseStream.Length)
                {
                    string id = new string(input.ReadChars(4));
                    uint count = input.ReadUInt32();
                    if (id == "data")
                    {
                        // Eight all-zero XA sectors must decode to exactly 64,512 bytes of 16-bit
                        // PCM, all zero; any other count or a nonzero byte means the decoder is
                        // not a working adpcm_xa.
                        if (count != 64512u)
                            throw new InvalidDataException("XA decode produced an unexpected sample count.");
                        for (uint i = 0; i < count; i++)
                            if (input.ReadByte() != 0)
                                throw new InvalidDataException("The synthetic XA silence did not decode correctly.");
                        found = true;
                        break;
                    }
                    // RIFF chunks are padded to an even length, so an odd chunk size skips one
                    // extra byte.
                    input.BaseStream.Seek(count + (count & 1), SeekOrigin.Current);
                }
                if (!found) throw new InvalidDataException("The XA decoder produced no PCM samples.");
            }
            // A short Theora and stereo Vorbis encode confirms the tools can write the formats
            // used for the cached intro and ending.
            Run(ffmpeg, "-nostdin", "-hide_banner", "-loglevel", "error", "-y",
                "-f", "lavfi", "-i", "color=size=32x32:rate=15:duration=0.2",
                "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=37800:duration=0.2",
                "-c:v", "libtheora", "-pix_fmt", "yuv420p", "-c:a", "libvorbis", "-ac", "2", video);
            var streams = JsonNode.Parse(Run(ffprobe, "-v", "error",
                "-show_entries", "stream=codec_name,channels,width,height",
                "-of", "json", video))!["streams"]!.AsArray();
            bool hasVideo = false, hasAudio = false;
            foreach (JsonNode? item in streams)
            {
                if ((string?)item?["codec_name"] == "theora" &&
                    (int?)item["width"] == 32 && (int?)item["height"] == 32) hasVideo = true;
                if ((string?)item?["codec_name"] == "vorbis" && (int?)item["channels"] == 2) hasAudio = true;
            }
            if (!hasVideo || !hasAudio)
                throw new InvalidDataException("The bundled tools did not produce playable Theora video and stereo Vorbis audio.");
        }
        finally
        {
            // The temporary files are removed whether the checks pass or throw.
            foreach (string path in new[] { video, stream, wav })
                if (File.Exists(path)) File.Delete(path);
        }
    }

    static string Run(string executable, params string[] arguments)
    {
        var start = new ProcessStartInfo(executable)
        { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        // Outside the editor the child process gets an empty PATH, so a bundled tool cannot pick
        // up other executables from the user's search path.
        if (!OS.HasFeature("editor")) start.Environment["PATH"] = string.Empty;
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        using Process process = Process.Start(start) ?? throw new IOException("Could not start " + executable + ".");
        // Stderr is read asynchronously while stdout is read to the end; reading both in sequence
        // could deadlock once the unread pipe's buffer fills.
        var stderrTask = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // A nonzero exit code throws with the tool's trimmed stderr; stdout is returned only on
        // success.
        if (process.ExitCode != 0) throw new IOException(Path.GetFileName(executable) + " failed: " + stderrTask.Result.Trim());
        return output;
    }
}
