using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using Godot;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Installation;

/// <summary>
/// Area rooms (ARM.BIN) as portable JSON, the map menu's captions and area
/// names, and MAPBG.BIN as the map backdrop image.
/// </summary>
public static class AreaMapConversion
{
	private const int AreaNames = 0x5BFC;
	/// <summary>
	/// <c>ARM.BIN</c> starts with a 32-bit room count and a twelve-byte header
	/// per room; the rooms' geometry follows, then each room's name and links.
	/// </summary>
	public static JsonObject Export(byte[] arm)
	{
		if (arm.Length < 4) throw new InvalidDataException("An area map is truncated.");
		var count = BitConverter.ToInt32(arm);
		var rooms = new JsonArray();
		// The room headers end at 4 + count * 12; each room's data follows from there. For
		// example, three rooms put the first room's data at 40.
		var list = 4 + count * 12;
		if (count < 0 || list > arm.Length)
			throw new InvalidDataException("An area map's room list is malformed.");
		for (var i = 0; i < count; i++)
		{
			var header = 4 + i * 12;
			// Each header holds the room's data length at +4, with zone and map at +8 and +10. The
			// list advances by that stored length, not by the bytes the parser reads.
			var length = BitConverter.ToInt32(arm, header + 4);
			if (list + length > arm.Length)
				throw new InvalidDataException("An area map's room data is truncated.");
			var position = list;
			// Reads a count followed by four-byte records and keeps the first width bytes of each
			// record; the padding bytes are skipped.
			JsonArray List(int width)
			{
				int count = BitConverter.ToInt32(arm, position);
				var items = new JsonArray();
				for (var item = 0; item < count; item++)
				{
					var values = new JsonArray();
					for (var field = 0; field < width; field++)
						values.Add((int)arm[position + 4 + item * 4 + field]);
					items.Add(values);
				}
				position += 4 + count * 4;
				return items;
			}
			// The vertex count, then eight bytes per vertex holding three
			// signed 16-bit coordinates.
			var vertexCount = BitConverter.ToInt32(arm, position);
			var vertices = new JsonArray();
			for (var vertex = 0; vertex < vertexCount; vertex++)
				vertices.Add(new JsonArray
				{
					(int)BitConverter.ToInt16(arm, position + 4 + vertex * 8),
					(int)BitConverter.ToInt16(arm, position + 6 + vertex * 8),
					(int)BitConverter.ToInt16(arm, position + 8 + vertex * 8),
				});
			position += 4 + vertexCount * 8;
			var triangles = List(3);
			var quads = List(4);
			var edges = List(2);
			var lines = List(2);
			var markers = List(4);

			rooms.Add(new JsonObject
			{
				["zone"] = (int)BitConverter.ToInt16(arm, header + 8),
				["map"] = BitConverter.ToInt16(arm, header + 10) - 1,
				["vertices"] = vertices, ["triangles"] = triangles, ["quads"] = quads,
				["edges"] = edges, ["lines"] = lines, ["markers"] = markers,
			});
			list += length;
		}
		// The name records of 36 bytes follow the last room: a 32-byte name, then the prev and
		// next room numbers. Rooms past the end of the file keep no name.
		for (var i = 0; i < count && list + (i + 1) * 36 <= arm.Length; i++)
		{
			rooms[i]!["name"] = DialogueConversion.Decode(arm, list + i * 36).Text.Trim();
			rooms[i]!["prev"] = (int)BitConverter.ToUInt16(arm, list + i * 36 + 32);
			rooms[i]!["next"] = (int)BitConverter.ToUInt16(arm, list + i * 36 + 34);
		}
		return new JsonObject { ["rooms"] = rooms };
	}

	/// <summary>Page 5's legend captions and its door and connection strings.</summary>
	public static JsonObject Menu(byte[] menu5) {
		string Ascii(int at) {
			var end = Array.IndexOf(menu5, (byte)0, at);
			return Encoding.ASCII.GetString(menu5, at, (end < 0 ? menu5.Length : end) - at);
		}
		var legend = new JsonArray();
		foreach (var at in new[] { 1144, 1152, 1160, 1172, 1180, 1188 })
			legend.Add(Ascii(at));
		return new JsonObject
		{
			["legend"] = legend,
			["doors"] = InventoryConversion.MenuStrings(menu5, 24752),
			["connecting"] = InventoryConversion.MenuStrings(menu5, 24112),
			["backdrop"] = "map_backdrop",
		};
	}

	/// <summary>MAPBG.BIN as an image: a 256-colour palette, then one palette index per pixel.</summary>
	public static Image Backdrop(byte[] file)
	{
		if (file.Length < 512 + 320 * 240)
			throw new InvalidDataException("MAPBG.BIN is truncated.");
		var atlas = Image.CreateEmpty(320, 240, false, Image.Format.Rgba8);
		for (var pixel = 0; pixel < 320 * 240; pixel++)
		{
			// Each pixel byte picks a 16-bit palette entry from the 512-byte table at the start of
			// the file.
			var entry = BitConverter.ToUInt16(file, file[512 + pixel] * 2);
			atlas.SetPixel(pixel % 320, pixel / 320, TitleConversion.ToColor(entry, false).ToGodot());
		}
		return atlas;
	}

	public static JsonArray Names(byte[] menu)
	{
		var names = new JsonArray();
		// A count is followed by word offsets, counted in 16-bit units from the table start. For
		// example, offset 3 points to AreaNames + 6.
		var count = BinaryPrimitives.ReadUInt16LittleEndian(menu.AsSpan(AreaNames));
		for (var i = 0; i < count; i++)
			names.Add(DialogueConversion.Decode(menu,
				AreaNames + 2 * BinaryPrimitives.ReadUInt16LittleEndian(menu.AsSpan(AreaNames + i * 2))).Text.Trim());
		return names;
	}
}
