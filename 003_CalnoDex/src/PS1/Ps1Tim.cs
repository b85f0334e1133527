using System;
using System.IO;

namespace CalnoDex.PS1;

/// <summary>
/// The header of a TIM picture: the word 0x10, a flag word (bits 0-2 the depth, bit 3 a CLUT
/// block), then the CLUT block if any and the image block. Each block is its byte length, its
/// VRAM x, y, width (in 16-bit words) and height, then its data.
/// </summary>
public readonly record struct Ps1Tim(bool HasClut, ushort ClutX, ushort ClutY, ushort ClutWidth, ushort ClutHeight, int ClutDataOffset,
	ushort VramX, ushort VramY, ushort VramWidth, ushort Height, int PixelDataOffset)
{
	public static Ps1Tim Parse(byte[] data, int at)
	{
		if (at < 0 || at + 8 > data.Length || BitConverter.ToUInt32(data, at) != 0x10)
			throw new InvalidDataException("Not a TIM picture.");
		int flags = BitConverter.ToInt32(data, at + 4);
		int block = at + 8;
		bool hasClut = (flags & 8) != 0;
		ushort clutX = 0, clutY = 0, clutWidth = 0, clutHeight = 0;
		int clutData = 0;
		if (hasClut)
		{
			if (block + 12 > data.Length) throw new InvalidDataException("A TIM's CLUT block is truncated.");
			(clutX, clutY, clutWidth, clutHeight) = (BitConverter.ToUInt16(data, block + 4), BitConverter.ToUInt16(data, block + 6),
				BitConverter.ToUInt16(data, block + 8), BitConverter.ToUInt16(data, block + 10));
			clutData = block + 12;
			// The block's own byte length skips it and reaches the image block.
			block += BitConverter.ToInt32(data, block);
		}
		if (block < at || block + 12 > data.Length) throw new InvalidDataException("A TIM's image block is truncated.");
		return new(hasClut, clutX, clutY, clutWidth, clutHeight, clutData,
			BitConverter.ToUInt16(data, block + 4), BitConverter.ToUInt16(data, block + 6),
			BitConverter.ToUInt16(data, block + 8), BitConverter.ToUInt16(data, block + 10), block + 12);
	}
}
