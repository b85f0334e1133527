/*
 * Reads save-screen data out of raw game files and turns it into JSON and an image. Export takes
 * 512 two-byte room entries from the executable, 16 completion counters from the battle file, a
 * play-time label and two menu string blocks; menu text decoding goes to InventoryConversion.
 * Pictures maps one-byte pixels through 16-bit palette colours, converted by TitleConversion, into
 * an RGBA bitmap.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using CalnoDex.Imaging;

namespace Solderen.Games.Vagrant.Installation
{
	public static class MemoryCardConversion
	{
		const int Locations = 0x3f8cc, Completion = 0x7fd08, PlayTime = 0x21c, ContainerCheck = 0x81b0;

		public static JsonObject Export(byte[] mcman, byte[] executable, byte[] battle, byte[] menu7)
		{
			// Each bound is the table's start plus its span, so 0x3f8cc + 512*2 = 0x3fccc and
			// 0x7fd08 + 16*4 = 0x7fd48.
			if (executable.Length < 0x3fccc || battle.Length < 0x7fd48) { throw new InvalidDataException("The memory card tables are truncated."); }
			var rooms = new JsonArray();
			for (int room = 0; room < 512; room++) { var pair = new JsonArray(); pair.Add(executable[Locations+room*2]); pair.Add(executable[Locations+room*2+1]); rooms.Add(pair); }
			var counted = new JsonArray();
			for (int region = 0; region < 16; region++) { counted.Add(System.BitConverter.ToUInt32(battle, Completion+region*4)); }
			// With no terminating zero, IndexOf returns -1, and a zero right at PlayTime gives
			// zero length; both yield an empty string.
			int end = Array.IndexOf(menu7, (byte)0, PlayTime), length = end > PlayTime ? end - PlayTime : 0;
			string playTime = length > 0 ? Encoding.ASCII.GetString(menu7, PlayTime, length) : "";
			return new JsonObject {
				["strings"] = InventoryConversion.MenuStrings(mcman, 0),
				["rooms"] = rooms,
				["counted"] = counted,
				["pictures"] = "memory_card_pictures",
				["play_time"] = playTime,
				["container_check"] = InventoryConversion.MenuStrings(menu7, ContainerCheck)
			};
		}

		public static RasterImage Pictures(byte[] pictures, byte[] palettes)
		{
			if (pictures.Length < 0x1c000 || palettes.Length < 0x400) { throw new InvalidDataException("The save pictures are truncated."); }
			var data = new byte[448*256*4];
			for (int row = 0; row < 256; row++) { for (int column = 0; column < 448; column++) {
				// Columns 64 to 319 (tiles 1 to 4) use the palette at byte 0, and the rest use the
				// one at 0x200; each holds 256 two-byte colours, which is why 0x400 bytes are
				// required.
				int tile = column/64, clut = tile >= 1 && tile <= 4 ? 0 : 0x200;
				ushort colour = System.BitConverter.ToUInt16(palettes, clut+pictures[row*448+column]*2);
				int offset = (row*448+column)*4; var pixel = TitleConversion.ToColor(colour, false);
				data[offset] = pixel.Red; data[offset+1] = pixel.Green; data[offset+2] = pixel.Blue; data[offset+3] = 255;
			} }
			return new RasterImage(448, 256, RasterFormat.Rgba32, data);
		}
	}
}
