using System;
using CalnoDex.PS1;
using Solderen.Games.Vagrant.Field;
using Xunit;

namespace CalnoDex.Tests;

public class ResultsEndingPictureTests
{
    sealed class Screen : IPs1ScreenHost
    {
        public bool Visible { get; set; }
        public (int Width, int Height, int Levels, byte[] Pixels) Shown;
        public void Present(int width, int height, int levels, byte[] pixels) => Shown = (width, height, levels, (byte[])pixels.Clone());
        public void Clear() { }
    }

    [Fact]
    public void OpenEnding_DrawsThe15BitTimAsPageQuadsShadedByTheStep()
    {
        // A 15-bit TIM (no CLUT), 320x224, red from the column, green from the row, blue 20.
        var tim = new byte[8 + 12 + 320 * 224 * 2];
        tim[0] = 0x10; tim[4] = 2;
        BitConverter.TryWriteBytes(tim.AsSpan(8), 12 + 320 * 224 * 2);
        BitConverter.TryWriteBytes(tim.AsSpan(16), (ushort)320);
        BitConverter.TryWriteBytes(tim.AsSpan(18), (ushort)224);
        for (int row = 0; row < 224; row++)
            for (int column = 0; column < 320; column++)
                BitConverter.TryWriteBytes(tim.AsSpan(20 + (row * 320 + column) * 2), (ushort)(column & 31 | (row & 31) << 5 | 20 << 10));
        var screen = new Screen();
        var results = new ResultsPresenter(screen);
        results.OpenEnding(tim, 0, 0, 0);
        // 32 steps give the picture a shade of 64: each 5-bit channel halves.
        for (int step = 0; step < 32; step++) results.Step(false);
        Assert.Equal((320, 224, 1), (screen.Shown.Width, screen.Shown.Height, screen.Shown.Levels));
        for (int y = 0; y < 224; y++)
            for (int x = 0; x < 320; x++)
            {
                int at = (y * 320 + x) * 4;
                // The quads start 8 rows down, so row y shows picture row y - 8.
                var expected = y < 8 ? (0, 0, 0) : ((x & 31) >> 1, ((y - 8) & 31) >> 1, 10);
                Assert.Equal(expected, (screen.Shown.Pixels[at], screen.Shown.Pixels[at + 1], screen.Shown.Pixels[at + 2]));
            }
    }
}
