using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace CalnoDex.Install;

/// A retail PlayStation data disc, read as one: an ISO 9660 volume in raw (.bin) Mode 2
/// sectors. Files are read straight from the user's image at install time and checked
/// against the catalogue's recorded digests, so nothing unfaithful is ever installed.
public sealed class PlayStationDisc : IDisposable
{
    /// <summary>
    /// A raw Mode 2 sector: 12 sync bytes, 4 header bytes, 8 subheader bytes, then 2048 bytes of
    /// Form 1 user data from offset 24.
    /// </summary>
    public const int RawSectorSize = 2352;
    public const int UserDataSize = 2048;

    /// One game's verified view of the disc: its printed title, its ISO volume
    /// identifier, its boot line, and the retail digest of each file it is allowed to read.
    public sealed record Catalog(string Title, string VolumeIdentifier,
        string BootLine,
        IReadOnlyDictionary<string, string> FileDigests,
        IReadOnlyDictionary<string, string> StreamDigests);

    private readonly FileStream _image;
    private readonly long _sectorCount;
    private readonly Dictionary<string, (long Lba, long Size)> _files = new(StringComparer.Ordinal);
    private readonly HashSet<string> _verified = new(StringComparer.Ordinal);
    private readonly Catalog _catalog;

    public string ImagePath { get; }
    public string SystemIdentifier { get; private set; } = "";
    public string VolumeIdentifier { get; private set; } = "";

    private PlayStationDisc(string imagePath, Catalog catalog)
    {
        ImagePath = imagePath;
        _catalog = catalog;
        _image = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
        // A zero-length or non-2352-multiple file cannot be a raw image; a 2048-byte-per-sector
        // ISO fails here.
        if (_image.Length == 0 || _image.Length % RawSectorSize != 0)
            throw new InvalidDataException("This is not a raw 2352-byte disc image. " +
                "Choose the BIN (or CUE) of your " + catalog.Title + " disc.");
        _sectorCount = _image.Length / RawSectorSize;
    }

    /// Open a BIN, or a single-track CUE that points at one. The disc must verify as
    /// this game's retail data track.
    public static PlayStationDisc Open(string path, Catalog catalog)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("The chosen disc image does not exist.", path);
        string extension = Path.GetExtension(path).ToLowerInvariant();
        // The CHD container is compressed, so random access to a sector is not possible.
        // Refuse it cleanly and say how to convert it, rather than misreading garbage.
        if (extension == ".chd")
            throw new InvalidDataException("CHD images are compressed. Convert it with " +
                "`chdman extractcd -i disc.chd -o disc.cue` and choose the CUE.");
        string image = path;
        if (extension == ".cue")
        {
            string? data = null;
            int dataTracks = 0;
            // Only FILE and TRACK lines matter; INDEX and other lines are ignored.
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("FILE ", StringComparison.OrdinalIgnoreCase))
                {
                    int open = line.IndexOf('"');
                    int close = line.LastIndexOf('"');
                    if (open < 0 || close <= open) throw new InvalidDataException("The CUE sheet's FILE line is not quoted.");
                    // A two-data-file CUE has no PlayStation meaning; it must not be
                    // silently reduced to whichever file happens to be listed last.
                    if (data != null)
                        throw new InvalidDataException(catalog.Title + " is a single-file disc; " +
                            "this CUE sheet names several files.");
                    data = line[(open + 1)..close];
                }
                else if (line.StartsWith("TRACK ", StringComparison.OrdinalIgnoreCase))
                {
                    dataTracks++;
                    if (!line.EndsWith("MODE2/2352", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(catalog.Title +
                            "'s data track must be MODE2/2352.");
                }
            }
            if (data is null || dataTracks != 1) throw new InvalidDataException("The CUE sheet must describe " +
                catalog.Title + "'s single MODE2/2352 data track.");
            // A relative FILE name resolves against the CUE's own directory, not the working
            // directory.
            image = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".", data);
            if (!File.Exists(image)) throw new FileNotFoundException("The CUE sheet's BIN file is missing.", image);
        }
        var disc = new PlayStationDisc(image, catalog);
        try
        {
            disc.VerifyIdentity();
            return disc;
        }
        catch
        {
            disc.Dispose();
            throw;
        }
    }

    /// A whole raw sector, sync and header included.
    public byte[] ReadSector(long lba)
    {
        if (lba < 0 || lba >= _sectorCount) throw new InvalidDataException("The disc image ends before a required sector.");
        var sector = new byte[RawSectorSize];
        // Cast to long so offsets past 2 GiB do not overflow; e.g. sector 1,000,000 begins at byte
        // 2,352,000,000.
        _image.Position = lba * (long)RawSectorSize;
        _image.ReadExactly(sector);
        return sector;
    }

    private byte[] ReadUserData(long lba, long size)
    {
        var data = new byte[size];
        long copied = 0;
        long sector = lba;
        while (copied < size)
        {
            var raw = ReadSector(sector);
            // Subheader byte 18 carries the Form 2 flag; a Form 2 sector's data does not sit at
            // 24..2071, so copying it as Form 1 would misread the file.
            if ((raw[18] & 0x20) != 0) throw new InvalidDataException("A Form 1 file unexpectedly contains a Form 2 sector.");
            // The last sector copies only the remainder: a 5000-byte file takes 2048, 2048, then
            // 904 bytes.
            Array.Copy(raw, 24, data, copied, (int)Math.Min((long)UserDataSize, size - copied));
            copied += UserDataSize;
            sector++;
        }
        return data;
    }

    private void VerifyIdentity()
    {
        // The primary volume descriptor is always at sector 16 of an ISO 9660 volume.
        var volume = ReadUserData(16, UserDataSize);
        if (volume[0] != 1 || Encoding.ASCII.GetString(volume, 1, 5) != "CD001")
            throw new InvalidDataException("This image has no ISO 9660 volume. It is not a PlayStation data disc.");
        SystemIdentifier = Encoding.ASCII.GetString(volume, 8, 32).Trim();
        VolumeIdentifier = Encoding.ASCII.GetString(volume, 40, 32).Trim();
        if (SystemIdentifier != "PLAYSTATION" || VolumeIdentifier != _catalog.VolumeIdentifier)
            throw new InvalidDataException($"This is not {_catalog.Title} ({_catalog.VolumeIdentifier}); the disc reports \"{VolumeIdentifier}\".");
        // Offsets 158 and 166 are the little-endian extent and size of the root directory record.
        ReadDirectory(BitConverter.ToUInt32(volume, 158), BitConverter.ToUInt32(volume, 166), "", 0);
        if (!Encoding.ASCII.GetString(ReadFile("SYSTEM.CNF")).StartsWith(_catalog.BootLine, StringComparison.Ordinal))
            throw new InvalidDataException("The disc's boot configuration does not match " + _catalog.Title + ".");
    }

    private void ReadDirectory(long lba, long size, string prefix, int depth)
    {
        // An adversarial image can name itself as a subdirectory; bound the walk so
        // such an image cannot hang an install.
        if (depth > 8) throw new InvalidDataException("The disc's directory tree is malformed.");
        var directory = ReadUserData(lba, size);
        int offset = 0;
        while (offset < directory.Length)
        {
            int recordLength = directory[offset];
            // Records never span a sector; a zero length means the rest of this 2048-byte sector
            // is padding, so skip to the next boundary.
            if (recordLength == 0) { offset = offset / UserDataSize * UserDataSize + UserDataSize; continue; }
            if (recordLength < 34 || offset + recordLength > directory.Length)
                throw new InvalidDataException("The disc's directory records are malformed.");
            long extent = BitConverter.ToUInt32(directory, offset + 2);
            long extentSize = BitConverter.ToUInt32(directory, offset + 10);
            bool subdirectory = (directory[offset + 25] & 0x02) != 0;
            int nameLength = directory[offset + 32];
            string name = Encoding.ASCII.GetString(directory, offset + 33, nameLength);
            offset += recordLength;
            // Names 0x00 and 0x01 are the "." and ".." entries; following them would recurse
            // forever.
            if (nameLength == 1 && (name[0] == 0 || name[0] == 1)) continue;
            int version = name.IndexOf(';');
            // Drops the ";1" version suffix so lookups use plain names like "SYSTEM.CNF".
            if (version >= 0) name = name[..version];
            if (subdirectory) ReadDirectory(extent, extentSize, prefix + name + "/", depth + 1);
            else _files[prefix + name] = (extent, extentSize);
        }
    }

    private (long Lba, long Size) Locate(string path)
    {
        if (!_files.TryGetValue(path, out var file))
            throw new InvalidDataException("The disc is missing " + path + "; it is not a complete retail disc.");
        return file;
    }

    /// Where every file begins, for a tool that needs to compile against this disc.
    public IReadOnlyDictionary<string, long> Sectors
    {
        get
        {
            var sectors = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var (path, file) in _files) sectors[path] = file.Lba;
            return sectors;
        }
    }

    /// The name of the file whose data begins at this sector, for the callers that refer
    /// to a stream by where it is rather than by what it is called.
    public string PathAt(long lba)
    {
        // Linear scan; if two files share a start sector, whichever the dictionary yields first is
        // returned.
        foreach (var (path, file) in _files)
            if (file.Lba == lba) return path;
        throw new InvalidDataException($"No file on the disc starts at sector {lba}.");
    }

    public byte[] ReadFile(string path)
    {
        // Only catalogued files can be read, so every byte returned has matched a recorded retail
        // digest.
        if (!_catalog.FileDigests.TryGetValue(path, out var expected))
            throw new InvalidOperationException(path + " has no recorded retail digest; " +
                "the installer must not consume it unverified.");
        var (lba, size) = Locate(path);
        byte[] data = ReadUserData(lba, size);
        if (Convert.ToHexStringLower(SHA256.HashData(data)) != expected)
            throw new InvalidDataException(path + " differs from the retail disc. Modified or patched discs cannot be installed.");
        _verified.Add(path);
        return data;
    }

    /// Copy a file's raw sectors to a stream, verifying them as they are written.
    public void CopyStream(string path, Stream destination)
    {
        if (!_catalog.StreamDigests.TryGetValue(path, out var expected))
            throw new InvalidOperationException(path + " has no recorded retail digest; " +
                "the installer must not consume it unverified.");
        var (lba, size) = Locate(path);
        // Rounds up to whole sectors: 4097 bytes needs 3.
        long sectors = (size + UserDataSize - 1) / UserDataSize;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long start = destination.Position;
        for (long index = 0; index < sectors; index++)
        {
            var sector = ReadSector(lba + index);
            // The hash skips the 12 sync and 4 header bytes, covering subheader and data, so the
            // digest does not depend on sector addresses.
            hash.AppendData(sector, 16, RawSectorSize - 16);
            destination.Write(sector);
        }
        if (Convert.ToHexStringLower(hash.GetHashAndReset()) != expected)
        {
            // On mismatch the destination is truncated back to where this copy began, leaving
            // earlier content intact; the stream must be seekable.
            destination.SetLength(start);
            throw new InvalidDataException(path + " differs from the retail disc. Modified or patched discs cannot be installed.");
        }
        _verified.Add(path);
    }

    public IReadOnlyCollection<string> VerifiedFiles => _verified;

    public void Dispose() => _image.Dispose();
}
