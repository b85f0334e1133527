/*
 * Builds a 26-sector raw image in memory and writes it into a temporary folder to test what
 * PlayStationDisc reports and what it refuses. Helpers lay out ISO 9660 records inside each
 * sector's 2048-byte user area. Catalog pairs the image with SHA-256 digests of its files and of
 * its Form 2 stream, which the reader checks against. Each test writes the image to disk before
 * opening it, and Dispose deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CalnoDex.Install;
using Xunit;

namespace CalnoDex.Tests;

/// <summary>
/// The disc reader as RetailInstallation uses it (Open, Sectors, ReadFile, CopyStream), over a small raw Mode 2
/// image the test makes. The catalogue is the test's own, for this image only; the retail one stays refusing.
/// </summary>
public class DiscImageTests : IDisposable
{
    /// <summary>
    /// Full raw sector size. User data starts at byte 24, after the 12-byte sync, 4-byte header and
    /// 8-byte sub-header.
    /// </summary>
    const int Raw = 2352;
    const string Boot = "BOOT = cdrom:\\TEST_000.01;1";
    static readonly byte[] SystemCnf = Encoding.ASCII.GetBytes(Boot + "\r\nTCB = 4\r\n");
    /// <summary>
    /// 3000 bytes fill one 2048-byte sector and 952 bytes of the next.
    /// </summary>
    static readonly byte[] Long = Pattern(3000);

    /// <summary>
    /// Every test instance gets its own folder, so files written by one test never meet another's.
    /// </summary>
    readonly string _work = Directory.CreateTempSubdirectory("calnodex-disc-").FullName;
    readonly byte[] _image = new byte[26 * Raw];

    // Sector 16 the volume descriptor; 18-19 the root directory (its first sector ends in padding, so
    // DATA's record stands in the second); 20 the DATA folder; 21 SYSTEM.CNF; 22-23 DATA/LONG.BIN (3000
    // bytes, Form 1); 24-25 DATA/MOVIE.STR (Form 2 sectors).
    public DiscImageTests()
    {
        // Primary volume descriptor: type 1, "CD001", system and volume identifiers, and the root
        // record's extent at 158 and size at 166.
        var pvd = Data(16);
        pvd[0] = 1; Put(pvd[1..], "CD001");
        Put(pvd[8..], "PLAYSTATION".PadRight(32)); Put(pvd[40..], "TEST-00001".PadRight(32));
        BitConverter.TryWriteBytes(pvd[158..], 18u); BitConverter.TryWriteBytes(pvd[166..], 4096u);
        int root = Entry(18, 0, "\0", 18, 4096, true);
        root = Entry(18, root, "\u0001", 18, 4096, true);
        Entry(18, root, "SYSTEM.CNF;1", 21, (uint)SystemCnf.Length, false);
        Entry(19, 0, "DATA", 20, 2048, true);
        int data = Entry(20, 0, "\0", 20, 2048, true);
        data = Entry(20, data, "\u0001", 18, 4096, true);
        data = Entry(20, data, "LONG.BIN;1", 22, (uint)Long.Length, false);
        Entry(20, data, "MOVIE.STR;1", 24, 4096, false);
        SystemCnf.CopyTo(Data(21));
        Long.AsSpan(0, 2048).CopyTo(Data(22)); Long.AsSpan(2048).CopyTo(Data(23));
        for (int sector = 24; sector < 26; ++sector)
        {
            // Sets the sub-header submode byte and its copy, marking these sectors as Form 2,
            // which ReadFile later refuses.
            _image[sector * Raw + 18] = _image[sector * Raw + 22] = 0x64;
            // Form 2 user data runs 2328 bytes from byte 24 to the end of the sector.
            Pattern(2328).CopyTo(_image, sector * Raw + 24);
        }
    }

    public void Dispose() => Directory.Delete(_work, true);

    static byte[] Pattern(int length)
    {
        var bytes = new byte[length];
        // Byte i is (i * 7 + i / 256) truncated: for i = 300, 2100 + 1 = 2101, stored as 53. The
        // varying bytes make misplaced reads show up in digests.
        for (int i = 0; i < length; ++i) bytes[i] = (byte)(i * 7 + i / 256);
        return bytes;
    }

    static string Digest(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// The Form 1 user area of a sector, as the reader returns it for files.
    /// </summary>
    Span<byte> Data(int sector) => _image.AsSpan(sector * Raw + 24, 2048);

    static void Put(Span<byte> at, string text) => Encoding.ASCII.GetBytes(text).CopyTo(at);

    int Entry(int sector, int offset, string name, uint extent, uint size, bool folder)
    {
        var record = Data(sector)[offset..];
        // Record length is 34 + name length + 1 if the length is even. For "SYSTEM.CNF;1", 34 + 12
        // + 1 = 47. The result also advances the offset for the next record.
        record[0] = (byte)(34 + name.Length + (name.Length + 1) % 2);
        BitConverter.TryWriteBytes(record[2..], extent); BitConverter.TryWriteBytes(record[10..], size);
        // Flag 2 marks a directory, so the reader descends into DATA.
        record[25] = folder ? (byte)2 : (byte)0;
        record[32] = (byte)name.Length; Put(record[33..], name);
        return offset + record[0];
    }

    /// <summary>
    /// The default digests match the image. Tests override files or stream digests to make a check
    /// fail.
    /// </summary>
    PlayStationDisc.Catalog Catalog(Dictionary<string, string> files = null, string stream = null) =>
        new("Test disc", "TEST-00001", Boot,
            files ?? new() { ["SYSTEM.CNF"] = Digest(SystemCnf), ["DATA/LONG.BIN"] = Digest(Long) },
            new Dictionary<string, string> { ["DATA/MOVIE.STR"] = stream ?? StreamDigest() });

    string StreamDigest()
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Stream digests cover each raw sector from byte 16 onward (sub-header and data, 2336
        // bytes), matching the whole sectors CopyStream writes.
        for (int sector = 24; sector < 26; ++sector) hash.AppendData(_image, sector * Raw + 16, Raw - 16);
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(_work, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void Open_RawImage_ReadsVolumeAndFilesInFolders_DirectlyOrThroughACue()
    {
        Write("disc.bin", _image);
        var cue = Path.Combine(_work, "disc.cue");
        File.WriteAllText(cue, "FILE \"disc.bin\" BINARY\r\n  TRACK 01 MODE2/2352\r\n    INDEX 01 00:00:00\r\n");

        // Opening the .bin directly and opening the CUE that names it must give identical results.
        foreach (var path in new[] { Path.Combine(_work, "disc.bin"), cue })
        {
            using var disc = PlayStationDisc.Open(path, Catalog());

            Assert.Equal(("PLAYSTATION", "TEST-00001"), (disc.SystemIdentifier, disc.VolumeIdentifier));
            // Through a CUE, ImagePath still resolves to the .bin beside it.
            Assert.Equal(Path.Combine(_work, "disc.bin"), disc.ImagePath);
            Assert.Equal(new Dictionary<string, long> { ["SYSTEM.CNF"] = 21, ["DATA/LONG.BIN"] = 22, ["DATA/MOVIE.STR"] = 24 },
                disc.Sectors);
            Assert.Equal(Long, disc.ReadFile("DATA/LONG.BIN"));
        }
    }

    // The reader takes only raw 2352-byte sectors: a 2048-byte ISO, a CUE of another track kind, a CUE of two
    // files, a disc of another volume or another boot line are refused on opening.
    [Fact]
    public void Open_RefusesWhatIsNotTheCataloguedRawDataTrack()
    {
        var iso = new byte[26 * 2048];
        // Copies only the user areas, giving a 2048-byte-per-sector ISO of the same volume.
        for (int sector = 0; sector < 26; ++sector) Array.Copy(_image, sector * Raw + 24, iso, sector * 2048, 2048);
        var cue = Path.Combine(_work, "disc.cue");
        Write("disc.bin", _image);

        Assert.StartsWith("This is not a raw 2352-byte disc image.",
            Assert.Throws<InvalidDataException>(() => PlayStationDisc.Open(Write("disc.iso", iso), Catalog())).Message);
        // The second refusal is a CUE whose track mode is not MODE2/2352.
        File.WriteAllText(cue, "FILE \"disc.bin\" BINARY\n TRACK 01 MODE1/2048\n");
        Assert.Equal("Test disc's data track must be MODE2/2352.",
            Assert.Throws<InvalidDataException>(() => PlayStationDisc.Open(cue, Catalog())).Message);
        File.WriteAllText(cue, "FILE \"disc.bin\" BINARY\n TRACK 01 MODE2/2352\nFILE \"two.bin\" BINARY\n TRACK 02 MODE2/2352\n");
        Assert.Equal("Test disc is a single-file disc; this CUE sheet names several files.",
            Assert.Throws<InvalidDataException>(() => PlayStationDisc.Open(cue, Catalog())).Message);
        // Volume and boot line are compared with the catalogue using its display name, so each
        // refusal message names the expected disc.
        Assert.Equal("This is not Test disc (OTHER-0001); the disc reports \"TEST-00001\".",
            Assert.Throws<InvalidDataException>(() => PlayStationDisc.Open(Path.Combine(_work, "disc.bin"),
                Catalog() with { VolumeIdentifier = "OTHER-0001" })).Message);
        Assert.Equal("The disc's boot configuration does not match Test disc.",
            Assert.Throws<InvalidDataException>(() => PlayStationDisc.Open(Path.Combine(_work, "disc.bin"),
                Catalog() with { BootLine = "BOOT = cdrom:\\OTHER.EXE;1" })).Message);
    }

    // A file is read only when catalogued, only as Form 1 sectors, and only when its bytes match the digest.
    [Fact]
    public void ReadFile_RefusesUncataloguedChangedOrForm2Files()
    {
        var image = Write("disc.bin", _image);
        // LONG.BIN's digest covers one byte too few, so its 3000 bytes no longer match. MOVIE.STR
        // is listed as a file to reach the Form 2 check.
        var files = new Dictionary<string, string>
        {
            ["SYSTEM.CNF"] = Digest(SystemCnf), ["DATA/LONG.BIN"] = Digest(Pattern(3000)[..2999]), ["DATA/MOVIE.STR"] = "",
        };
        using var disc = PlayStationDisc.Open(image, Catalog(files));

        // A path missing from the catalogue is refused outright, not read.
        Assert.Throws<InvalidOperationException>(() => disc.ReadFile("DATA/OTHER.BIN"));
        Assert.Equal("DATA/LONG.BIN differs from the retail disc. Modified or patched discs cannot be installed.",
            Assert.Throws<InvalidDataException>(() => disc.ReadFile("DATA/LONG.BIN")).Message);
        // The Form 2 sectors are refused before any digest is compared.
        Assert.Equal("A Form 1 file unexpectedly contains a Form 2 sector.",
            Assert.Throws<InvalidDataException>(() => disc.ReadFile("DATA/MOVIE.STR")).Message);
        // Only SYSTEM.CNF ends up verified, even though this test never calls ReadFile for it.
        // Failed reads add nothing.
        Assert.Equal(new[] { "SYSTEM.CNF" }, disc.VerifiedFiles);
    }

    // A stream is copied as whole raw sectors; one that does not match is cut back to where its copy began.
    [Fact]
    public void CopyStream_CopiesRawSectors_AndCutsBackAMismatch()
    {
        var image = Write("disc.bin", _image);
        using (var disc = PlayStationDisc.Open(image, Catalog()))
        using (var copy = new MemoryStream())
        {
            disc.CopyStream("DATA/MOVIE.STR", copy);
            // The copy equals sectors 24 and 25 byte for byte, headers included.
            Assert.Equal(_image.AsSpan(24 * Raw, 2 * Raw).ToArray(), copy.ToArray());
        }
        using (var disc = PlayStationDisc.Open(image, Catalog(stream: new string('0', 64))))
        using (var copy = new MemoryStream())
        {
            // The three bytes already in the stream survive the failed copy, showing that only
            // what the copy added is cut back.
            copy.Write(new byte[] { 1, 2, 3 });
            Assert.Throws<InvalidDataException>(() => disc.CopyStream("DATA/MOVIE.STR", copy));
            Assert.Equal(new byte[] { 1, 2, 3 }, copy.ToArray());
        }
    }
}
