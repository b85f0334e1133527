using System;
using CalnoDex.PS1;
using Solderen.Games.Vagrant.Ending;
using Xunit;

namespace CalnoDex.Tests;

public class EndingRippleTests
{
    // A 4-bit TIM: CLUT at (896, 83), where the ripple's CLUT word 0x14F8 points, and an image on
    // page 46 (x 896) covering texture rows 180-196, every texel index 1.
    static byte[] Tim(ushort colour)
    {
        var tim = new byte[8 + 12 + 32 + 12 + 64 * 17 * 2];
        void Put(int at, int value, int size) { for (int i = 0; i < size; i++) tim[at + i] = (byte)(value >> 8 * i); }
        Put(0, 0x10, 4); Put(4, 8, 4);
        Put(8, 12 + 32, 4); Put(12, 896, 2); Put(14, 83, 2); Put(16, 16, 2); Put(18, 1, 2);
        Put(20 + 2, colour, 2);
        int image = 8 + 12 + 32;
        Put(image, 12 + 64 * 17 * 2, 4); Put(image + 4, 896, 2); Put(image + 6, 180, 2); Put(image + 8, 64, 2); Put(image + 10, 17, 2);
        for (int i = 0; i < 64 * 17; i++) Put(image + 12 + i * 2, 0x1111, 2);
        return tim;
    }

    [Fact]
    public void Ripple_DrawsTheTimTexturedAndShadedIntoTheCanvas()
    {
        var canvas = new Ps1GpuCanvas();
        var player = new EndingPlayer(canvas);
        canvas.LoadTim(Tim(0x001F), 0);
        // Script: start the ripple (0x04 0x03), then wait.
        player.LoadSynthetic([0x04, 0x03, 0x01, 0xFF], 0, new ushort[513 * 2]);
        // 90 frames rising, 120 held, then falling: on frame 256 the flat grid is at height 64.
        for (int frame = 0; frame < 256; frame++) player.Step(false);
        canvas.EndFrame();
        Assert.Equal(1, canvas.Levels);
        (int R, int G, int B) At(int x, int y) { int i = (y * 320 + x) * 4; return (canvas.Pixels[i], canvas.Pixels[i + 1], canvas.Pixels[i + 2]); }
        // The 144x16 grid sits at (88..232, 104..120): red 31 at shade 64 gives 15, under any dither.
        for (int y = 106; y < 119; y++)
            for (int x = 90; x < 230; x++)
                Assert.Equal((15, 0, 0), At(x, y));
        Assert.Equal((0, 0, 0), At(80, 112));
        Assert.Equal((0, 0, 0), At(160, 100));
    }
}
