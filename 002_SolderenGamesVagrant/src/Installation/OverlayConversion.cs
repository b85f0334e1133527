/*
 * Turns an overlay file into up to three RGBA layer images, stored in the caller's dictionary, and
 * returns JSON naming each image with its pixel size and fill word. Export reads the layer
 * headers, gathers the pixel words into 255-row columns, then draws each nonzero tile entry as a
 * 64x15 block through a palette chosen by the layer's mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using Godot;

namespace Solderen.Games.Vagrant.Installation;

/// <summary>
/// Converts an overlay: up to three tiled layers drawn from one file of
/// 16-bit words.
/// </summary>
public sealed class OverlayConversion
{
	/// <summary>
	/// The width and height in pixels of a tile.
	/// </summary>
	public const int TileWidth = 64, TileHeight = 15;
	
	/// <summary>
	/// Where the battle program's file table begins.
	/// </summary>
	public const int FileTableOffset = 0x82E08;
	
	private readonly string _name;
	private readonly ushort[] _words;
	
	public OverlayConversion(string name, byte[] gim)
	{
		_name = name;
		_words = new ushort[gim.Length / 2];
		Buffer.BlockCopy(gim, 0, _words, 0, _words.Length * 2);
	}
	
	public static string PathFor(System.Func<long, string> pathAt, byte[] battle, int id) => pathAt(System.BitConverter.ToUInt32(battle, FileTableOffset + id * 4) >> 8);
	
	public JsonObject Export(IDictionary<string, Image> images)
	{
		var layers = new List<(int Width, int Height, int Mode, int List)>();
		
		var at = 0;
		var count = _words[3];
		// Word 3 is the last layer index, capped at 2.
		for (var index = 0; index <= System.Math.Min(2, (int)count); index++)
		{
			// Header words: width and height bytes, then the mode at +2; tile entries start at +4.
			var width = _words[at] & 0xFF;
			var height = _words[at] >> 8;
			layers.Add((width, height, _words[at + 2], at + 4));
			at += width * height + 4;
		}
		at = (at + 1) & ~1;
		
		var pixelsAt = at;
		var fileCount = _words[1] & 0xFF;
		// Word 1: the high byte counts 16-word blocks before the pixel words, the low byte the
		// number of pixel files.
		var tabletAt = at + (_words[1] >> 8) * 16;
		var columns = (fileCount + 16) / 17;
		// Files stack seventeen to a column, 17*15 = 255 rows; 20 files make two columns.
		var pixels = new ushort[255, columns * 64];
		for (var index = 0; index < fileCount; index++)
		{
			var column = index / 17;
			var top = index % 17 * 15;
			for (var y = 0; y < 15; y++)
				for (var x = 0; x < 64; x++)
				{
					// Each column spans 0x3FC0 = 255*64 words.
					var word = tabletAt + column * 0x3FC0 + (index % 17 * 15 + y) * 64 + x;
					if (word < _words.Length)
						pixels[top + y, column * 64 + x] = _words[word];
				}
		}
		
		var array = new JsonArray();
		for (var layer = 0; layer < layers.Count; layer++)
		{
			var (width, height, mode, list) = layers[layer];
			// Mode 0 gives each layer 16 colours; other modes read 8-bit indices from 64 or, for
			// mode 2, 320 words in.
			var palette = mode == 0 ? pixelsAt + layer * 16 : pixelsAt + 64 + (mode == 2 ? 256 : 0);
			var rowBytes = width * 64;
			var data = new byte[rowBytes * height * 15 * 4];
			for (var y = 0; y < height; y++)
				for (var x = 0; x < width; x++)
				{
					var value = _words[list + y * width + x];
					// Empty tile: stays transparent, as the buffer starts zeroed.
					if (value == 0) continue;
					
					// Bits 8-10 minus 2 pick the file, bits 2-6 the 15-row band, bits 0-1 the
					// 64-pixel start; 0x0305 gives file 1, row 15, column 64.
					var file = ((value >> 8) & 7) - 2;
					var firstRow = ((value >> 2) & 31) * 15;
					var firstColumn = (value & 3) * 64;
					if (file < 0)
						throw new InvalidDataException(_name + " has a tile outside its pixels.");
					for (var row = 0; row < 15; row++)
						for (var column = 0; column < 64; column++)
						{
							var source = firstColumn + column;
							int index;
							if (mode == 0)
							{
								// Four 4-bit indices per word, lowest first.
								var px = source / 4;
								var file2 = file * 64 + px;
								index = file2 < pixels.GetLength(1) && firstRow + row < 255 ? (pixels[firstRow + row, file2] >> ((source & 3) * 4)) & 15 : 0;
							}
							else
							{
								var px = source / 2;
								var file2 = file * 64 + px;
								index = file2 < pixels.GetLength(1) && firstRow + row < 255 ? (pixels[firstRow + row, file2] >> ((source & 1) * 8)) & 255 : 0;
							}
							// Out-of-range reads yield 0 rather than throwing.
							var colour = palette + index < _words.Length ? _words[palette + index] : (ushort)0;
							var point = ((y * 15 + row) * rowBytes + x * 64 + column) * 4;
							var pixel = TitleConversion.ToColor(colour, true);
							data[point] = (byte)pixel.R8;
							data[point + 1] = (byte)pixel.G8;
							data[point + 2] = (byte)pixel.B8;
							data[point + 3] = (byte)pixel.A8;
						}
				}
			var name2 = $"{_name}.{layer}";
			images[name2] = Image.CreateFromData(rowBytes, height * 15, false, Image.Format.Rgba8, data);
			var fill = palette < _words.Length ? _words[palette] : (ushort)0;
			array.Add(new JsonObject
			{
				["image"] = name2,
				["width"] = width * 64,
				["height"] = height * 15,
				["fill"] = fill,
			});
		}
		
		return new JsonObject { ["layers"] = array };
	}
}
