/*
 * Checks that RetailInstallation refuses a disc that passes the volume check but whose files
 * differ from the retail catalogue, and that it leaves the install root empty. Disc builds the
 * minimal raw image such a check reads: a volume descriptor, one root directory sector and one
 * sector per file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Solderen.Games.Vagrant.Installation;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

public class RetailInstallationTests
{
    /// <summary>
    /// Full raw Mode 2 sector, with user data at byte 24.
    /// </summary>
    const int Raw = 2352;

    // A raw Mode 2 image: the ISO 9660 volume descriptor at sector 16, the root directory at 18,
    // then one file per sector from 20, each with its user data at byte 24 of the sector.
    static byte[] Disc(string volume, params (string Name, string Text)[] files)
    {
        // Sector 19 stays blank. File i sits at sector 20 + i, so two files give 22 sectors.
        var image = new byte[(20 + files.Length) * Raw];
        Span<byte> Data(int sector) => image.AsSpan(sector * Raw + 24, 2048);
        void Put(Span<byte> at, string text) => Encoding.ASCII.GetBytes(text).CopyTo(at);
        var pvd = Data(16);
        pvd[0] = 1; Put(pvd[1..], "CD001");
        Put(pvd[8..], "PLAYSTATION".PadRight(32)); Put(pvd[40..], volume.PadRight(32));
        // Root extent 18 with size 2048, so the whole directory fits in one sector.
        BitConverter.TryWriteBytes(pvd[158..], 18u); BitConverter.TryWriteBytes(pvd[166..], 2048u);
        int offset = 0;
        void Entry(string name, uint sector, uint size)
        {
            var record = Data(18)[offset..];
            // For "SYSTEM.CNF;1", 34 + 12 + 1 = 47 bytes. The offset advances by this length for
            // the next record.
            record[0] = (byte)(34 + name.Length + (name.Length + 1) % 2);
            BitConverter.TryWriteBytes(record[2..], sector); BitConverter.TryWriteBytes(record[10..], size);
            record[32] = (byte)name.Length; Put(record[33..], name);
            offset += record[0];
        }
        Entry("\0", 18, 2048); Entry("\u0001", 18, 2048);
        for (int i = 0; i < files.Length; ++i)
        {
            Entry(files[i].Name + ";1", (uint)(20 + i), (uint)files[i].Text.Length);
            Put(Data(20 + i), files[i].Text);
        }
        return image;
    }

    [Fact]
    public void Install_RefusesADiscThatIsNotTheRetailOne_AndInstallsNothing()
    {
        // A unique temporary folder per run. The finally block deletes it even when an assertion
        // fails.
        string work = Path.Combine(Path.GetTempPath(), "vagrant-install-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(work);
            string image = Path.Combine(work, "disc.bin");
            // The volume identifier matches the retail disc, but the files do not, so the refusal
            // must come from the file digests.
            File.WriteAllBytes(image, Disc(RetailDisc.VolumeIdentifier,
                ("SYSTEM.CNF", "BOOT = cdrom:\\SLUS_010.40;1\r\nTCB = 4\r\n"), ("SLUS_010.40", "not the game")));
            var install = new RetailInstallation(Path.Combine(work, "install"));
            var progress = new List<string>();

            // Progress messages are collected, but only the thrown refusal is checked.
            var refusal = Assert.Throws<InvalidDataException>(() => install.Install(image, progress.Add));

            Assert.Equal("SYSTEM.CNF differs from the retail disc. Modified or patched discs cannot be installed.", refusal.Message);
            // No record, no disc folder and no other entry may remain under Root after a refused
            // install.
            Assert.False(File.Exists(install.RecordPath));
            Assert.False(Directory.Exists(install.DiscPath));
            Assert.Empty(Directory.GetFileSystemEntries(install.Root));
        }
        finally
        {
            Directory.Delete(work, true);
        }
    }
}
