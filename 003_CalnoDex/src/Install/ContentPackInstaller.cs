/*
 * Installs a content pack from a zip archive into its own folder under packsRoot. The manifest
 * pack.json must have schema 1, a valid id, a name and a non-empty assets object. Each asset key
 * must be accepted by the caller's format callback, and each asset file is checked for path
 * safety, extension and content signature. Every file is held in memory, and its SHA-256 is
 * written back into the manifest. Only after every asset passes are the files written to a staging
 * folder, which is then renamed to packsRoot/id, so no half-written pack is left behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CalnoDex.Install;

public static partial class ContentPackInstaller
{
    /// <summary>
    /// Gives the extension an asset file must end with (compared case-insensitively at install). An
    /// undefined enum value throws.
    /// </summary>
    public static string Extension(ContentFormat format) => format switch
    {
        ContentFormat.Picture => "png",
        ContentFormat.Video => "ogv",
        ContentFormat.Audio => "ogg",
        ContentFormat.Replacements => "json",
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Unknown content format.")
    };

    /// An Ogg file whose declared stream must match the key: Theora for video, Vorbis otherwise.
    public static bool OggStream(ReadOnlySpan<byte> header, ContentFormat format)
    {
        // Requires the "OggS" capture pattern, then searches at most the first 8192 bytes for the
        // codec name. A 100-byte buffer is searched whole. Video needs "theora", and every other
        // format needs "vorbis".
        if (header.Length < 4 || !header[..4].SequenceEqual("OggS"u8)) return false;
        return header[..Math.Min(header.Length, 8192)]
            .IndexOf(format == ContentFormat.Video
                ? "theora"u8 : "vorbis"u8) >= 0;
    }

    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>
    /// An id is 1 to 64 characters and cannot begin with a dot, so it can never be "..", "." or one
    /// of the ".install-" staging folder names.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9_.-]{0,63}$")]
    private static partial Regex Identity();
    /// Validates every listed file through the supplied game-specific catalogue, then
    /// publishes atomically. Existing or unsafe paths are never partially installed.
    public static string Install(string zip, string packsRoot,
        Func<string, ContentFormat?> format, Func<byte[], bool> verifyPicture)
    {
        Directory.CreateDirectory(packsRoot);
        JsonObject manifest;
        string id;
        Dictionary<string, byte[]> files;
        using (var archive = ZipFile.OpenRead(zip))
        {
            using (var stream = (archive.GetEntry("pack.json")
                ?? throw new InvalidDataException("The pack has no pack.json.")).Open())
                manifest = JsonNode.Parse(stream) as JsonObject
                    ?? throw new InvalidDataException("Invalid content-pack manifest.");
            // A missing or non-string id becomes an empty string, which the Identity pattern then
            // rejects.
            id = manifest["id"]?.GetValueKind() is JsonValueKind.String
                ? (string)manifest["id"]! : "";
            if (manifest["schema"]?.GetValueKind() is not JsonValueKind.Number
                || (int)manifest["schema"]! != 1 || !Identity().IsMatch(id))
                throw new InvalidDataException("Invalid content-pack identity/schema.");
            if (manifest["name"]?.GetValueKind() is not JsonValueKind.String
                || manifest["assets"] is not JsonObject assets || assets.Count == 0)
                throw new InvalidDataException("A content pack needs a name and assets.");

            // Keyed by archive path with ordinal comparison. Two keys naming the same file store
            // its bytes once.
            files = new(StringComparer.Ordinal);
            foreach (var (key, node) in assets)
            {
                // The callback returns null for keys this game does not let a pack replace, and
                // that aborts the whole install.
                var declared = format(key) ?? throw new InvalidDataException(
                    "This game does not let a pack replace: " + key);
                string extension = Extension(declared);
                if (node is not JsonObject asset || asset["file"]?.GetValueKind() is not JsonValueKind.String)
                    throw new InvalidDataException("Invalid pack asset record.");
                string file = (string)asset["file"]!;
                // Paths must be relative, use only forward slashes, and have no ".." or empty
                // segment. "art/a.png" passes, while "../a.png", "art//a.png" and "art/" are
                // refused.
                if (file.Length == 0 || file.StartsWith('/') || file.Contains('\\')
                    || file.Split('/').Contains("..") || file.Split('/').Contains(""))
                    throw new InvalidDataException("Unsafe content-pack asset path.");
                if (!file.EndsWith("." + extension, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(key + " requires ." + extension + " content.");
                if (declared == ContentFormat.Audio && asset["loop_start"] is { } loopStart)
                {
                    // When sample_rate is absent, the rate defaults to 44100. A rate of 0 or
                    // below, or a negative loop_start, is refused.
                    double rate = asset["sample_rate"] is { } sample ? (double)sample : 44100;
                    if (loopStart.GetValueKind() is not JsonValueKind.Number
                        || !double.IsFinite((double)loopStart) || (double)loopStart < 0
                        || !double.IsFinite(rate) || rate <= 0)
                        throw new InvalidDataException("Invalid audio loop metadata.");
                }
                // The entry is read fully into memory, so the checks, the digest and the later
                // write all use the same bytes.
                using (var stream = (archive.GetEntry(file)
                    ?? throw new InvalidDataException("The pack lacks " + file)).Open())
                using (var bytes = new MemoryStream())
                {
                    stream.CopyTo(bytes);
                    files[file] = bytes.ToArray();
                }
                var contents = files[file];
                switch (declared)
                {
                    case ContentFormat.Picture:
                        // A picture needs the 8-byte PNG signature before the game-specific
                        // verifyPicture check runs.
                        if (contents.Length < 8
                            || !contents.AsSpan(0, 8).SequenceEqual(PngSignature)
                            || !verifyPicture(contents))
                            throw new InvalidDataException(
                                "A pack asset is not the format its key needs: " + key);
                        break;
                    case ContentFormat.Replacements:
                        // Decode it now so a pack whose text cannot load never installs.
                        try
                        {
                            // The object is built only so that its constructor validates the
                            // document, and is then discarded.
                            new ContentReplacements(contents);
                        }
                        catch (InvalidDataException bad)
                        {
                            // Say which asset is wrong, not just that one is; a pack can carry
                            // several and a bare decoder message is unhelpful.
                            throw new InvalidDataException(key + ": " + bad.Message);
                        }
                        break;
                    default:
                        if (!OggStream(contents, declared))
                            throw new InvalidDataException(
                                "A pack asset is not the format its key needs: " + key);
                        break;
                }
                // Lower-case hex, the same form the replacement documents use for their source
                // digests.
                string digest = Convert.ToHexStringLower(SHA256.HashData(contents));
                // A checksum, when declared, must match the shipped bytes; a mismatch
                // is refused.
                if (asset["sha256"] is { } declaredHash && (string?)declaredHash is { Length: > 0 } claimed
                    && claimed != digest)
                    throw new InvalidDataException("Content-pack checksum mismatch: " + key);
                // The computed digest always overwrites the field, so the installed manifest
                // carries a checksum for every asset.
                asset["sha256"] = digest;
            }
        }
        string destination = Path.Combine(packsRoot, id);
        // The check happens before anything is written, so an existing pack is never touched.
        if (Directory.Exists(destination))
            throw new InvalidDataException("A pack with this ID is already installed; remove it before replacing it.");
        // The staging folder sits inside packsRoot, so the final move is a rename within one
        // volume. The GUID keeps concurrent installs apart.
        string staging = Path.Combine(packsRoot, ".install-" + Guid.NewGuid().ToString("N"));
        try
        {
            foreach (var (file, contents) in files)
            {
                string target = Path.Combine(staging, file);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.WriteAllBytes(target, contents);
            }
            // The manifest is written as indented UTF-8 without a byte order mark, with a trailing
            // newline.
            File.WriteAllText(Path.Combine(staging, "pack.json"),
                manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n",
                new System.Text.UTF8Encoding(false));
            Directory.Move(staging, destination);
        }
        finally
        {
            // Runs whether or not the move succeeded. After a successful move the staging path no
            // longer exists, so only a failed install is cleaned up.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
        return destination;
    }
}
