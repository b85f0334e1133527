namespace CalnoDex.Imaging;

/// <summary>One 8-bit-per-channel colour. Alpha defaults to opaque; <c>default</c> is transparent black.</summary>
public readonly record struct Rgba32(byte Red, byte Green, byte Blue, byte Alpha = 255);
