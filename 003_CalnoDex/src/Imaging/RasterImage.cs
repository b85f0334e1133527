using System;

namespace CalnoDex.Imaging;

/// <summary>
/// A width x height pixel buffer in one <see cref="RasterFormat"/>, rows top to bottom with no
/// padding. Engine-free: converters fill it, the host's asset backend encodes or uploads it.
/// </summary>
public sealed class RasterImage
{
    public int Width { get; }
    public int Height { get; }
    public RasterFormat Format { get; }

    /// <summary>The raw bytes, <see cref="BytesPerPixel"/> per pixel.</summary>
    public byte[] Pixels { get; }

    /// <summary>A transparent RGBA image.</summary>
    public RasterImage(int width, int height) : this(width, height, RasterFormat.Rgba32, null) { }

    public RasterImage(int width, int height, RasterFormat format) : this(width, height, format, null) { }

    /// <summary>Wraps <paramref name="pixels"/> as they are; null allocates a cleared buffer.</summary>
    public RasterImage(int width, int height, RasterFormat format, byte[] pixels)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(width);
        ArgumentOutOfRangeException.ThrowIfNegative(height);
        Width = width;
        Height = height;
        Format = format;
        Pixels = pixels ?? new byte[width * height * BytesPerPixel(format)];
    }

    public static int BytesPerPixel(RasterFormat format) => format is RasterFormat.R8 or RasterFormat.Indexed8 ? 1 : 4;

    /// <summary>
    /// The pixel at (x, y) as a colour. A one-channel R8 pixel reads as red only; an Indexed8 index
    /// reads as a grey level.
    /// </summary>
    public Rgba32 Pixel(int x, int y)
    {
        int i = Offset(x, y);
        return Format switch
        {
            RasterFormat.Rgba32 => new Rgba32(Pixels[i], Pixels[i + 1], Pixels[i + 2], Pixels[i + 3]),
            RasterFormat.Bgra => new Rgba32(Pixels[i + 2], Pixels[i + 1], Pixels[i], Pixels[i + 3]),
            RasterFormat.R8 => new Rgba32(Pixels[i], 0, 0),
            _ => new Rgba32(Pixels[i], Pixels[i], Pixels[i]),
        };
    }

    /// <summary>Writes a colour at (x, y). One-channel formats keep the red channel.</summary>
    public void SetPixel(int x, int y, Rgba32 colour)
    {
        int i = Offset(x, y);
        switch (Format)
        {
            case RasterFormat.Rgba32:
                Pixels[i] = colour.Red; Pixels[i + 1] = colour.Green; Pixels[i + 2] = colour.Blue; Pixels[i + 3] = colour.Alpha;
                break;
            case RasterFormat.Bgra:
                Pixels[i] = colour.Blue; Pixels[i + 1] = colour.Green; Pixels[i + 2] = colour.Red; Pixels[i + 3] = colour.Alpha;
                break;
            default:
                Pixels[i] = colour.Red;
                break;
        }
    }

    /// <summary>A new image, in this image's format, holding the width x height rectangle at (x, y).</summary>
    public RasterImage Region(int x, int y, int width, int height)
    {
        var region = new RasterImage(width, height, Format);
        region.CopyFrom(this, x, y, width, height, 0, 0);
        return region;
    }

    /// <summary>
    /// Copies the width x height rectangle of <paramref name="source"/> at (sourceX, sourceY) to
    /// (x, y) here, replacing what was there (alpha included). The rectangle is clipped to both
    /// images; pixels of another format are converted through <see cref="Rgba32"/>.
    /// </summary>
    public void CopyFrom(RasterImage source, int sourceX, int sourceY, int width, int height, int x, int y)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Clip the left/top edges of either image, moving both origins together.
        int skipX = Math.Max(0, Math.Max(-sourceX, -x)), skipY = Math.Max(0, Math.Max(-sourceY, -y));
        sourceX += skipX; x += skipX; width -= skipX;
        sourceY += skipY; y += skipY; height -= skipY;
        width = Math.Min(width, Math.Min(source.Width - sourceX, Width - x));
        height = Math.Min(height, Math.Min(source.Height - sourceY, Height - y));
        if (width <= 0 || height <= 0) return;
        if (source.Format == Format)
        {
            int bpp = BytesPerPixel(Format), span = width * bpp;
            for (int row = 0; row < height; row++)
                Buffer.BlockCopy(source.Pixels, source.Offset(sourceX, sourceY + row), Pixels, Offset(x, y + row), span);
            return;
        }
        for (int row = 0; row < height; row++)
            for (int column = 0; column < width; column++)
                SetPixel(x + column, y + row, source.Pixel(sourceX + column, sourceY + row));
    }

    private int Offset(int x, int y)
    {
        if ((uint)x >= (uint)Width || (uint)y >= (uint)Height)
            throw new ArgumentOutOfRangeException(x < 0 || x >= Width ? nameof(x) : nameof(y), $"({x}, {y}) is outside {Width}x{Height}.");
        return (y * Width + x) * BytesPerPixel(Format);
    }
}
