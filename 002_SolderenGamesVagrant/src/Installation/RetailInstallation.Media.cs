/*
 * Prepares the opening movie for the Godot player and checks the media tools. IntroMovie converts
 * TITLE.STR from the disc into a Theora video and a stereo Vorbis file in the cache. It validates
 * both with ffprobe and only then gives them their final names, so later calls return the cached
 * pair at once. Executable locates ffmpeg and ffprobe, and Run starts them, returns their standard
 * output and throws on a nonzero exit. VerifyMediaTools runs the same tools on a generated sector
 * stream and a generated clip.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using OS = Godot.OS;

namespace Solderen.Games.Vagrant.Installation;

/// <summary>
/// The Godot player's media: the opening movie decoded by FFmpeg for Godot's players, and the check
/// that the bundled tools can decode the console's streams. Moved here from 002's copy of this class,
/// which stays out of the build; the rest of the class is 001's.
/// </summary>
public sealed partial class RetailInstallation
{
    /// <summary>
    /// The exact frame count the decoded video must have; any other count rejects the decode.
    /// </summary>
    const int IntroVideoFrames = 593;

    public (string Video, string Audio) IntroMovie()
    {
        string video = Path.Combine(CachePath, "intro_video.ogv");
        string audio = Path.Combine(CachePath, "intro_music.ogg");
        // The finalized Ogg/Vorbis pair is the app-owned cache.
        if (File.Exists(video) && File.Exists(audio)) return (video, audio);
        // Both tools are resolved before any work, so a missing tool throws before the cache
        // directory is created.
        string ffmpeg = Executable("ffmpeg"), ffprobe = Executable("ffprobe");
        string stream = Path.Combine(DiscPath, "MOV", "TITLE.STR");
        Directory.CreateDirectory(CachePath);
        // Output goes to partial names first. After a failed check only these remain, and the
        // cache test above looks only at the final names, so the next call decodes again.
        string partVideo = video + ".partial.ogv";
        string partAudio = audio + ".partial.ogg";
        // The two streams of TITLE.STR are decoded by separate FFmpeg
        // processes that proceed on independent cores.
        var videoDecode = Task.Run(() => Run(ffmpeg, "-nostdin", "-hide_banner", "-loglevel", "error",
            "-y", "-f", "psxstr", "-i", stream, "-map", "0:v:0", "-an",
            "-c:v", "libtheora", "-q:v", "8", "-pix_fmt", "yuv420p", partVideo));
        // The audio decode runs on this thread while the video task runs; -map 0:a:0 with -vn
        // keeps only the first audio stream.
        Run(ffmpeg, "-nostdin", "-hide_banner", "-loglevel", "error", "-y", "-f", "psxstr",
            "-i", stream, "-map", "0:a:0", "-vn", "-c:a", "libvorbis", "-q:a", "6", partAudio);
        // Waiting here also rethrows any exception from the video decode, so a failed video stops
        // the method before probing.
        videoDecode.GetAwaiter().GetResult();
        // -count_frames makes ffprobe decode the whole stream to count its frames. It reports
        // nb_read_frames as a JSON string, hence the int.Parse below.
        var video_stream = JsonNode.Parse(Run(ffprobe, "-v", "error",
            "-count_frames", "-select_streams", "v:0", "-show_entries",
            "stream=width,height,nb_read_frames", "-of", "json", partVideo))!["streams"]![0]!;
        // The picture must be 320 by 224 with exactly IntroVideoFrames frames.
        if ((int)video_stream["width"]! != 320 || (int)video_stream["height"]! != 224 ||
            int.Parse((string)video_stream["nb_read_frames"]!) != IntroVideoFrames)
            throw new InvalidDataException("The opening movie could not be decoded as the retail picture.");
        var audio_stream = JsonNode.Parse(Run(ffprobe, "-v", "error",
            "-show_entries", "stream=channels", "-of", "json", partAudio))!["streams"]![0]!;
        if ((int)audio_stream["channels"]! != 2)
            throw new InvalidDataException("The title music could not be decoded in stereo.");
        // The files take their final names only after both checks pass, overwriting any earlier
        // pair.
        File.Move(partVideo, video, true); File.Move(partAudio, audio, true);
        return (video, audio);
    }

    static string Executable(string name)
    {
        // The bundled copy sits in a "media" folder beside the running executable, with ".exe"
        // appended on Windows.
        string bundled = Path.Combine(Path.GetDirectoryName(OS.GetExecutablePath())!,
            "media", name + (OperatingSystem.IsWindows() ? ".exe" : ""));
        if (File.Exists(bundled)) return bundled;
        // Outside the editor only the bundled copy is accepted.
        if (!OS.HasFeature("editor"))
            throw new FileNotFoundException("The player package is missing its bundled " + name +
                ". Extract the complete Project Vagrant archive again.");
        // In the editor each PATH directory is tried with the bare name and then with ".exe"; the
        // first existing file wins.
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
        // Uses the same lookup as IntroMovie, so a passing check covers the very tools it will
        // run.
        string ffmpeg = Executable("ffmpeg"), ffprobe = Executable("ffprobe");
        string decoders = Run(ffmpeg, "-hide_banner", "-decoders");
        // The names are matched with surrounding spaces, so a decoder whose name merely contains
        // "mdec" does not count.
        if (!decoders.Contains(" mdec ", StringComparison.Ordinal) ||
            !decoders.Contains(" adpcm_xa ", StringComparison.Ordinal))
            throw new InvalidDataException("The bundled media tool cannot decode PlayStation video and XA audio.");
        // A fresh GUID per call keeps runs apart. The stream and WAV names derive from it, and the
        // finally block deletes all three files.
        string video = Path.Combine(Path.GetTempPath(),
            "project-vagrant-media-" + Guid.NewGuid().ToString("N") + ".ogv");
        string stream = video + ".str";
        string wav = video + ".wav";
        try
        {
            using (var output = File.Create(stream))
                for (int sector = 0; sector < 8; sector++)
                {
                    // Eight raw 2352-byte sectors, zero except for header and subheader bytes set
                    // so that ffprobe reports psxstr with an adpcm_xa stream, as checked below.
                    // The last sector differs in bytes 18 and 22.
                    byte[] raw = new byte[2352];
                    for (int i = 1; i <= 10; i++) raw[i] = 0xFF;
                    raw[13] = 2; raw[14] = (byte)sector; raw[15] = 2;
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
                // The decoded file must start as RIFF/WAVE; the RIFF size field is skipped.
                if (new string(input.ReadChars(4)) != "RIFF")
                    throw new InvalidDataException("XA decode did not produce PCM audio.");
                input.ReadUInt32();
                if (new string(input.ReadChars(4)) != "WAVE")
                    throw new InvalidDataException("XA decode did not produce a WAVE stream.");
                bool found = false;
                // Walks the chunks, each an id of four bytes and a size of four bytes, until
                // "data" is found or fewer than eight bytes remain.
                while (input.BaseStream.Position + 8 <= input.BaseStream.Length)
                {
                    string id = new string(input.ReadChars(4));
                    uint count = input.ReadUInt32();
                    if (id == "data")
                    {
                        // The data chunk must hold exactly 64512 bytes, and every byte must be
                        // zero, since the zeroed sector payloads must decode to silence.
                        if (count != 64512u)
                            throw new InvalidDataException("XA decode produced an unexpected sample count.");
                        for (uint i = 0; i < count; i++)
                            if (input.ReadByte() != 0)
                                throw new InvalidDataException("The synthetic XA silence did not decode correctly.");
                        found = true;
                        break;
                    }
                    // Chunks are padded to an even length, so a 17-byte chunk skips 18 bytes.
                    input.BaseStream.Seek(count + (count & 1), SeekOrigin.Current);
                }
                if (!found) throw new InvalidDataException("The XA decoder produced no PCM samples.");
            }
            // Encodes 0.2 seconds of 32 by 32 colour and a 440 Hz sine into Theora with
            // two-channel Vorbis, checking the encoders IntroMovie uses.
            Run(ffmpeg, "-nostdin", "-hide_banner", "-loglevel", "error", "-y",
                "-f", "lavfi", "-i", "color=size=32x32:rate=15:duration=0.2",
                "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=37800:duration=0.2",
                "-c:v", "libtheora", "-pix_fmt", "yuv420p", "-c:a", "libvorbis", "-ac", "2", video);
            var streams = JsonNode.Parse(Run(ffprobe, "-v", "error",
                "-show_entries", "stream=codec_name,channels,width,height",
                "-of", "json", video))!["streams"]!.AsArray();
            bool hasVideo = false, hasAudio = false;
            // The streams may come in any order; both kinds must appear.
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
            // Runs on success and on failure; files never created are skipped.
            foreach (string path in new[] { video, stream, wav })
                if (File.Exists(path)) File.Delete(path);
        }
    }

    static string Run(string executable, params string[] arguments)
    {
        var start = new ProcessStartInfo(executable)
        { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        // Outside the editor the child process gets an empty PATH.
        if (!OS.HasFeature("editor")) start.Environment["PATH"] = string.Empty;
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        using Process process = Process.Start(start) ?? throw new IOException("Could not start " + executable + ".");
        // Standard error is read asynchronously while standard output is read to the end, so a
        // tool that fills one pipe cannot stall while the other is being read.
        var stderrTask = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // A nonzero exit throws with the trimmed error text; the output is returned only on
        // success.
        if (process.ExitCode != 0) throw new IOException(Path.GetFileName(executable) + " failed: " + stderrTask.Result.Trim());
        return output;
    }
}
