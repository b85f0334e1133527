using System;
using System.IO;
using CalnoDex.Imaging;
using CalnoDex.PS1;
using Solderen.Games.Vagrant.Ending;
using VagrantHost.StandIns;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

public class EndingCaptureTests
{
    static void Put(byte[] data, int at, int value, int size)
    {
        for (int i = 0; i < size; i++) data[at + i] = (byte)(value >> 8 * i);
    }

    // The ending program as the test makes it: at its TIM offsets, one-texel TIMs at (0, 0) and, loaded last, a 4-bit
    // TIM whose CLUT is at (896, 83) and whose texels on page 46 are all index 1, red; at the script offset, a ripple
    // and a wait.
    static byte[] Program()
    {
        var program = new byte[0x73000];
        foreach (var address in EndingPlayer.Tims[..^1])
        {
            int at = (int)(address - EndingPlayer.Base);
            Put(program, at, 0x10, 4); Put(program, at + 8, 14, 4); Put(program, at + 16, 0x10001, 4);
        }
        int tim = (int)(EndingPlayer.Tims[^1] - EndingPlayer.Base);
        Put(program, tim, 0x10, 4); Put(program, tim + 4, 8, 4);
        Put(program, tim + 8, 12 + 32, 4); Put(program, tim + 12, 896, 2); Put(program, tim + 14, 83, 2);
        Put(program, tim + 16, 16, 2); Put(program, tim + 18, 1, 2); Put(program, tim + 22, 0x001F, 2);
        int image = tim + 52;
        Put(program, image, 12 + 64 * 17 * 2, 4); Put(program, image + 4, 896, 2); Put(program, image + 6, 180, 2);
        Put(program, image + 8, 64, 2); Put(program, image + 10, 17, 2);
        for (int i = 0; i < 64 * 17; i++) Put(program, image + 12 + i * 2, 0x1111, 2);
        new byte[] { 0x04, 0x03, 0x01, 0xFF }.CopyTo(program, (int)(EndingPlayer.Script - EndingPlayer.Base));
        return program;
    }

    // The ending's session draws each frame on the PS1 canvas and presents it to the host's screen; the host's
    // capture of it is written as a PNG, as VagrantApp's --capture does.
    [Fact]
    public void Ending_DrawnOnThePs1Canvas_IsCapturedToPng()
    {
        var work = Path.Combine(Path.GetTempPath(), "vagrant-ending-" + Guid.NewGuid().ToString("N"));
        var host = new StandInGameHost(work, []);
        var session = new EndingSession(new Ps1GpuCanvas(), host.CreatePs1Screen("Ending", 30));
        var executable = new byte[0x800 + 513 * 4];
        Put(executable, 0x18, unchecked((int)0x8004_0210), 4);
        session.Load(Program(), executable, _ => []);

        for (int frame = 0; frame < 256; frame++) session.Advance(EndingPlayer.FrameTime, false);
        var shot = Path.Combine(work, "ending.png");
        Directory.CreateDirectory(work);
        File.WriteAllBytes(shot, host.AssetBackend.EncodeImage(host.CaptureViewport()));

        var png = host.AssetBackend.DecodeImage(File.ReadAllBytes(shot));
        Directory.Delete(work, true);
        Assert.Equal(256, session.Frames);
        Assert.Equal((320, 224), (png.Width, png.Height));
        // The ripple's grid at height 64 shades red 31 to 15 of 31.
        Assert.Equal(new Rgba32(123, 0, 0), png.Pixel(160, 112));
        Assert.Equal(new Rgba32(0, 0, 0), png.Pixel(80, 112));
    }
}
