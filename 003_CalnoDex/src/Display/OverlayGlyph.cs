using CalnoDex.Imaging;

namespace CalnoDex.Display;

/// <summary>One letter cut from a font atlas: the source cell, and where it is drawn in the layer's virtual space.</summary>
public readonly record struct OverlayGlyph(int SourceX, int SourceY, int Width, int Height, float X, float Y, Rgba32 Tint);
