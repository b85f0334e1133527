namespace CalnoDex.Imaging;

/// <summary>How a <see cref="RasterImage"/> lays its pixels out in bytes.</summary>
public enum RasterFormat
{
    /// <summary>Four bytes a pixel: red, green, blue, alpha.</summary>
    Rgba32,
    /// <summary>Four bytes a pixel: blue, green, red, alpha.</summary>
    Bgra,
    /// <summary>One byte a pixel, a single red channel.</summary>
    R8,
    /// <summary>One byte a pixel, a palette index (no palette is carried).</summary>
    Indexed8,
}
