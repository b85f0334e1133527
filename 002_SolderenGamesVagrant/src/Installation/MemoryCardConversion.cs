using System.IO;
using System.Text.Json.Nodes;
using Godot;

namespace Solderen.Games.Vagrant.Installation;

/// <summary>
/// Converts the memory-card tables.
/// </summary>
public static class MemoryCardConversion
{
	/// <summary>
	/// The room table: two bytes for each of 512 rooms.
	/// </summary>
	private const int Locations = 0x3F8CC;
	
	/// <summary>
	/// The sixteen 32-bit counters.
	/// </summary>
	private const int Completion = 0x7FD08;
	
	/// <summary>
	/// The play-time label.
	/// </summary>
	private const int PlayTime = 0x21C;
	
	/// <summary>
	/// The container-check strings.
	/// </summary>
	private const int ContainerCheck = 0x81B0;
	
	/// <summary>
	/// Converts the memory-card menus, pictures, and palettes.
	/// </summary>
	public static JsonObject Export(byte[] mcman, byte[] executable, byte[] battle, byte[] menu7)
	{
		// Both tables are read at fixed offsets, so one length check up front covers every index
		// used below.
		if (executable.Length < Locations + 512 * 2 || battle.Length < Completion + 16 * 4)
			throw new InvalidDataException("The memory card tables are truncated.");
		var rooms = new JsonArray();
		for (var room = 0; room < 512; room++)
			rooms.Add(new JsonArray(executable[Locations + room * 2], executable[Locations + room * 2 + 1]));
		var counted = new JsonArray();
		for (var index = 0; index < 16; index++)
			counted.Add(System.BitConverter.ToUInt32(battle, Completion + index * 4));
		// IndexOf returns -1 when no terminator follows, which fails the greater-than test and
		// leaves the label empty, as does a terminator at the label's first byte.
		var stop = System.Array.IndexOf(menu7, (byte)0, PlayTime);
		var playTime = stop > PlayTime ? System.Text.Encoding.ASCII.GetString(menu7, PlayTime, stop - PlayTime) : "";
		return new JsonObject
		{
			["strings"] = InventoryConversion.MenuStrings(mcman, 0),
			["rooms"] = rooms,
			["counted"] = counted,
			["pictures"] = "memory_card_pictures",
			["play_time"] = playTime,
			["container_check"] = InventoryConversion.MenuStrings(menu7, ContainerCheck),
		};
	}
	
	/// <summary>
	/// Converts the grid of 256 save pictures: sixteen rows of sixteen
	/// 28x16-pixel pictures, one byte per pixel.
	/// </summary>
	public static Image? Pictures(byte[] pictures, byte[] palettes)
	{
		// One byte per pixel over 448 columns and 256 rows, and two 256-colour palettes of 16-bit
		// entries.
		if (pictures.Length < 256 * 448 || palettes.Length < 512 * 2)
			throw new InvalidDataException("The save pictures are truncated.");
		var data = new byte[448 * 256 * 4];
		for (var y = 0; y < 256; y++)
		{
			for (var x = 0; x < 448; x++)
			{
				// Columns 64 to 319 take the first palette block, the rest
				// the second.
				var half = x / 64;
				// Eight columns per picture band of 64 pixels: bands 1 to 4 (x 64 to 319) read
				// from offset 0, bands 0, 5 and 6 from offset 512, the second block.
				var offset = half is >= 1 and <= 4 ? 0 : 512;
				var colour = System.BitConverter.ToUInt16(palettes, offset + pictures[y * 448 + x] * 2);
				var index = (y * 448 + x) * 4;
				var pixel = TitleConversion.ToColor(colour, false);
				data[index] = (byte)pixel.R8;
				data[index + 1] = (byte)pixel.G8;
				data[index + 2] = (byte)pixel.B8;
				// Save pictures are always drawn opaque, whatever the palette's transparency bit.
				data[index + 3] = 255;
			}
		}
		return Image.CreateFromData(448, 256, false, Image.Format.Rgba8, data);
	}
}
