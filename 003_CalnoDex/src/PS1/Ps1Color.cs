using CalnoDex.Imaging;

namespace CalnoDex.PS1;

/// <summary>The console's 15-bit colour: red in bits 0-4, green in 5-9, blue in 10-14, bit 15 the blend flag.</summary>
public static class Ps1Color
{
	/// <summary>
	/// Widens each 5-bit channel to 8 bits by copying its top bits into the low ones (31 gives
	/// 255). The word 0 is the console's transparent texel and comes out clear.
	/// </summary>
	public static Rgba32 ToRgba32(ushort value)
	{
		int red = value & 31, green = (value >> 5) & 31, blue = (value >> 10) & 31;
		return new Rgba32((byte)(red << 3 | red >> 2), (byte)(green << 3 | green >> 2), (byte)(blue << 3 | blue >> 2), (byte)(value == 0 ? 0 : 255));
	}
}
