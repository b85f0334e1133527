namespace CalnoDex.Display;

using System;
using System.Runtime.InteropServices;
using Godot;
using Godot.Collections;

/// <summary>
/// Pixel art upscaling: either repeated Scale2x steps, which keep hard
/// pixel edges, or a contour-following render that redraws the edges of
/// the opaque areas as smooth contours while flat areas stay solid.
///
/// Only factors that are powers of two in [1, 8] are supported.
/// </summary>
public static class PixelArtScaler
{
    /// <summary>
    /// Listed in ascending order; every entry is a power of two in [1, 8], so repeated halving from
    /// it always reaches exactly 1.
    /// </summary>
    public static readonly int[] Factors = { 1, 2, 4, 8 };

    public static bool IsFactor(int factor)
    {
        return factor is 1 or 2 or 4 or 8;
    }

    /// <summary>
    /// Callers with a stored or user-supplied factor get the fallback instead of the exception
    /// Scale would throw.
    /// </summary>
    public static int ValidFactor(int factor, int fallback)
    {
        return IsFactor(factor) ? factor : fallback;
    }

    public static Image Scale(Image source, int factor)
    {
        if (!IsFactor(factor))
        {
            throw new ArgumentOutOfRangeException(nameof(factor), "Scale factors are 1, 2, 4 or 8.");
        }

        if (source.IsEmpty())
        {
            throw new ArgumentException("Cannot scale an empty image.", nameof(source));
        }

        var width = source.GetWidth();
        var height = source.GetHeight();
        // Pixels works on a duplicate, so the caller's image keeps its format and compression.
        var pixels = Pixels(source);
        // Plain repeated Scale2x, 1x1 => 2x2 => 4x4 => 8x8
        for (var step = factor; step > 1; step /= 2)
        {
            // Each pass doubles both sides, so factor 8 runs three passes: a 10x6 image becomes
            // 20x12, 40x24, then 80x48.
            pixels = Scale2x(pixels, width, height);
            width *= 2;
            height *= 2;
        }

        return FromPixels(pixels, width, height);
    }

    // Repeated Scale2x steps until the factor is reached; width and height
    // follow the result size.
    private static uint[] Crisp(uint[] pixels, ref int width, ref int height, int factor)
    {
        for (var step = factor; step > 1; step /= 2)
        {
            pixels = Scale2x(pixels, width, height);
            width *= 2;
            height *= 2;
        }

        return pixels;
    }

    /// <summary>
    /// Upscales raw RGBA8 texels, with the contour render when
    /// <paramref name="smooth" /> is set and with repeated Scale2x otherwise.
    ///
    /// Returns the bytes and, through <paramref name="scaledWidth" /> and
    /// <paramref name="scaledHeight" />, the result size: unchanged for
    /// factor 1 (the input array itself is returned) and factor times the
    /// size otherwise.
    /// </summary>
    public static byte[] ScaleRgba(byte[] rgba, int width, int height, int factor, bool smooth, out int scaledWidth, out int scaledHeight)
    {
        if (!IsFactor(factor))
        {
            throw new ArgumentOutOfRangeException(nameof(factor), "Scale factors are 1, 2, 4 or 8.");
        }

        // Catches a byte count that does not match the size before the reinterpretation as one
        // uint per texel.
        if (width <= 0 || height <= 0 || rgba.Length != width * height * 4)
        {
            throw new ArgumentException("RGBA8 texels do not match the size.", nameof(rgba));
        }

        scaledWidth = width;
        scaledHeight = height;
        if (factor == 1)
        {
            // The caller gets back its own array, so writing to the result also changes the input.
            return rgba;
        }

        // Reading four RGBA8 bytes as one uint puts the alpha in the top 8 bits on little-endian
        // hosts, which is what Contour's shift by 24 relies on.
        var pixels = MemoryMarshal.Cast<byte, uint>(rgba.AsSpan()).ToArray();
        if (smooth)
        {
            pixels = Contour(pixels, width, height, factor);
            scaledWidth = width * factor;
            scaledHeight = height * factor;
        }
        else
        {
            pixels = Crisp(pixels, ref scaledWidth, ref scaledHeight, factor);
        }

        return MemoryMarshal.AsBytes(pixels.AsSpan()).ToArray();
    }

    /// <summary>
    /// Upscales an image with the contour render; factor 1 returns a plain
    /// copy through <see cref="Scale" />.
    /// </summary>
    public static Image ScaleSmooth(Image source, int factor)
    {
        if (!IsFactor(factor))
        {
            throw new ArgumentOutOfRangeException(nameof(factor), "Scale factors are 1, 2, 4 or 8.");
        }

        if (factor == 1)
        {
            return Scale(source, 1);
        }

        // Factor 1 has already gone through Scale, which does its own empty check.
        if (source.IsEmpty())
        {
            throw new ArgumentException("Cannot scale an empty image.", nameof(source));
        }

        var width = source.GetWidth();
        var height = source.GetHeight();
        return FromPixels(Contour(Pixels(source), width, height, factor), width * factor, height * factor);
    }

    /// <summary>
    /// Contour upscale by <paramref name="factor" />. Texels with an alpha of
    /// at least 128 count as covered; the coverage is interpolated bilinearly
    /// between the texel centres, and each destination pixel's alpha is that
    /// coverage sharpened by its local gradient into a ramp about one
    /// destination pixel wide across the edge. Where the field is flat the
    /// coverage is thresholded at 0.5, so flat areas stay solid. The colour
    /// comes from the nearest covered texel.
    /// </summary>
    internal static uint[] Contour(uint[] source, int width, int height, int factor)
    {
        // Binary coverage per texel, interpolated between the texel centres
        // by Field.
        var covered = new float[source.Length];
        for (var i = 0; i < source.Length; i++)
        {
            // Only the alpha byte matters: 127 counts as uncovered and 128 as covered, whatever
            // the colour.
            covered[i] = source[i] >> 24 >= 128 ? 1f : 0f;
        }

        var scaledWidth = width * factor;
        var scaledHeight = height * factor;
        var scaled = new uint[scaledWidth * scaledHeight];
        // Half a destination pixel in source units, so the central differences below span one
        // destination pixel; factor 4 gives 0.125.
        var offset = 0.5f / factor;

        for (var y = 0; y < scaledHeight; y++)
        {
            // Maps the destination pixel centre to source space with texel centres on integers; at
            // factor 2 row 0 gives v = -0.25, which Covered clamps at the border.
            var v = (y + 0.5f) / factor - 0.5f;
            for (var x = 0; x < scaledWidth; x++)
            {
                var u = (x + 0.5f) / factor - 0.5f;
                var coverage = Field(covered, width, height, u, v);
                var dx = Field(covered, width, height, u + offset, v) - Field(covered, width, height, u - offset, v);
                var dy = Field(covered, width, height, u, v + offset) - Field(covered, width, height, u, v - offset);
                var gradient = MathF.Sqrt((dx * dx) + (dy * dy));

                // The change of the field over one destination pixel turns the
                // coverage into a narrow ramp centred on the 0.5 contour; with
                // no change the coverage is simply thresholded.
                var alpha = gradient < 1e-6f
                    ? coverage >= 0.5f ? 1f : 0f
                    : Math.Clamp(0.5f + ((coverage - 0.5f) / gradient), 0f, 1f);
                // Fully transparent pixels keep the zero the new array starts with.
                if (alpha <= 0f)
                {
                    continue;
                }

                // Colour of the nearest covered texel, its alpha scaled by
                // the coverage.
                var sourceColor = NearestCovered(source, covered, width, height, u, v);
                // No covered texel within reach, so the pixel stays transparent even when alpha is
                // positive.
                if (sourceColor == 0)
                {
                    continue;
                }

                // Alpha is the texel's own alpha times the ramp; a covered texel at 200 with a
                // ramp of 0.5 gives 100.
                var scaledAlpha = (uint)MathF.Round(alpha * (sourceColor >> 24));
                scaled[(y * scaledWidth) + x] = (sourceColor & 0x00FFFFFF) | (scaledAlpha << 24);
            }
        }

        return scaled;
    }

    // Bilinear coverage at a continuous source position (u, v), with the
    // texel centres at integer coordinates and the borders clamped.
    private static float Field(float[] covered, int width, int height, float u, float v)
    {
        // Floor rather than a cast, so that small negative positions near the top and left borders
        // fall onto texel -1 and then clamp, instead of truncating toward 0.
        var x0 = (int)MathF.Floor(u);
        var y0 = (int)MathF.Floor(v);
        var fx = u - x0;
        var fy = v - y0;
        return (Covered(covered, width, height, x0, y0) * (1f - fx) * (1f - fy))
            + (Covered(covered, width, height, x0 + 1, y0) * fx * (1f - fy))
            + (Covered(covered, width, height, x0, y0 + 1) * (1f - fx) * fy)
            + (Covered(covered, width, height, x0 + 1, y0 + 1) * fx * fy);
    }

    private static float Covered(float[] covered, int width, int height, int x, int y)
    {
        // Out-of-range coordinates repeat the edge texel, so the image border counts as neither an
        // edge nor a gradient.
        return covered[(Math.Clamp(y, 0, height - 1) * width) + Math.Clamp(x, 0, width - 1)];
    }

    // Colour of the covered texel with the largest bilinear weight around
    // (u, v); failing that, the covered texel nearest the point in the
    // surrounding 4x4 block, or 0 when none of them is covered.
    private static uint NearestCovered(uint[] source, float[] covered, int width, int height, float u, float v)
    {
        var x0 = (int)MathF.Floor(u);
        var y0 = (int)MathF.Floor(v);
        var fx = u - x0;
        var fy = v - y0;
        var best = 0u;
        // Starts below every real weight, so a covered corner with weight 0 still wins and the
        // check after the four corners can tell a hit from none.
        var weight = -1f;

        void consider(int x, int y, float candidateWeight)
        {
            var cx = Math.Clamp(x, 0, width - 1);
            var cy = Math.Clamp(y, 0, height - 1);
            // Strictly greater: on a tie the corner considered first keeps the colour.
            if (covered[(cy * width) + cx] != 0f && candidateWeight > weight)
            {
                weight = candidateWeight;
                best = source[(cy * width) + cx];
            }
        }

        consider(x0, y0, (1f - fx) * (1f - fy));
        consider(x0 + 1, y0, fx * (1f - fy));
        consider(x0, y0 + 1, (1f - fx) * fy);
        consider(x0 + 1, y0 + 1, fx * fy);
        if (weight >= 0f)
        {
            return best;
        }

        // No covered corner: search the surrounding 4x4 texels.
        var bestDistance = float.MaxValue;
        // Offsets -1..2 cover the 4x4 block around the cell between (x0, y0) and (x0 + 1, y0 + 1).
        for (var dy = -1; dy <= 2; dy++)
        {
            for (var dx = -1; dx <= 2; dx++)
            {
                var cx = Math.Clamp(x0 + dx, 0, width - 1);
                var cy = Math.Clamp(y0 + dy, 0, height - 1);
                if (covered[(cy * width) + cx] == 0f)
                {
                    continue;
                }

                // Distance is measured from the clamped texel, so a clamped texel can appear more
                // than once with the same distance without changing the result.
                var ox = cx - u;
                var oy = cy - v;
                var distance = (ox * ox) + (oy * oy);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = source[(cy * width) + cx];
                }
            }
        }

        return best;
    }

    private static uint[] Pixels(Image source)
    {
        using var image = (Image)source.Duplicate(false);
        // A compressed image has to be decompressed before Convert and GetData give plain texels.
        if (image.IsCompressed() && image.Decompress() != Error.Ok)
        {
            throw new ArgumentException("Cannot decompress image for scaling.");
        }

        if (image.GetFormat() != Image.Format.Rgba8)
        {
            image.Convert(Image.Format.Rgba8);
        }

        var data = image.GetData();
        var pixels = MemoryMarshal.Cast<byte, uint>((ReadOnlySpan<byte>)data);
        return pixels.ToArray();
    }

    private static Image FromPixels(uint[] pixels, int width, int height)
    {
        var bytes = MemoryMarshal.AsBytes(pixels.AsSpan()).ToArray();
        // The byte count equals width * height * 4 because every pixel array here comes from that
        // size.
        return Image.CreateFromData(width, height, false, Image.Format.Rgba8, bytes);
    }

    // Scale2x: every source pixel becomes a 2x2 block whose corners take the
    // colour of two matching neighbours where an edge runs diagonally.
    internal static uint[] Scale2x(uint[] source, int width, int height)
    {
        // Checked, so an oversized image throws instead of wrapping into a too-small array.
        var result = new uint[checked(width * height * 4)];
        var scaledWidth = width * 2;

        // clamped row offsets (the border pixels stand in for the missing
        // neighbours at the edges)
        for (var y = 0; y < height; y++)
        {
            var top = Math.Max(0, y - 1) * width;
            var middle = y * width;
            var bottom = Math.Min(height - 1, y + 1) * width;

            for (var x = 0; x < width; x++)
            {
                var center = source[middle + x];
                var upper = source[top + x];
                var lower = source[bottom + x];
                var left = source[middle + Math.Max(0, x - 1)];
                var right = source[middle + Math.Min(width - 1, x + 1)];

                var topLeft = center;
                var topRight = center;
                var bottomLeft = center;
                var bottomRight = center;

                // Corners change only where neither the vertical pair nor the horizontal pair
                // match; otherwise the block stays solid and flat areas and straight edges do not
                // grow corners.
                if (upper != lower && left != right)
                {
                    if (left == upper)
                    {
                        topLeft = left;
                    }

                    if (upper == right)
                    {
                        topRight = right;
                    }

                    if (left == lower)
                    {
                        bottomLeft = left;
                    }

                    if (lower == right)
                    {
                        bottomRight = right;
                    }
                }

                // destination 2x2 block at (2x, 2y)
                var destination = (y * 2 * scaledWidth) + (x * 2);
                result[destination] = topLeft;
                result[destination + 1] = topRight;
                result[destination + scaledWidth] = bottomLeft;
                result[destination + scaledWidth + 1] = bottomRight;
            }
        }

        return result;
    }
}
