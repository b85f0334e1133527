/*
 * Decodes a packed overlay into one RGBA layer per tile-map table and returns their sizes and fill
 * colours as JSON. The constructor copies the bytes into 16-bit words, and every later offset
 * counts in words. Export first walks the table headers, then copies tile pixels into a strip of
 * sheets, then draws each table's cells from that strip through a palette.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using CalnoDex.Imaging;

namespace Solderen.Games.Vagrant.Installation
{
	public sealed class OverlayConversion
	{
		public const int TileWidth = 64, TileHeight = 15;

		public const int FileTableOffset = 0x82E08;
		readonly string _name; readonly ushort[] _words;

		public OverlayConversion(string name, byte[] gim)
		{
			_name = name; _words = new ushort[gim.Length/2];
			System.Buffer.BlockCopy(gim, 0, _words, 0, _words.Length*2);
		}

		/// <summary>
		/// The low 8 bits of the table entry are dropped and the rest is handed to pathAt.
		/// </summary>
		public static string PathFor(System.Func<long, string> pathAt, byte[] battle, int id)
		{
			uint entry = System.BitConverter.ToUInt32(battle, FileTableOffset+id*4);
			return pathAt(entry >> 8);
		}

		public JsonObject Export(IDictionary<string, RasterImage> images)
		{
			var tables = new List<(int columns,int rows,int version,int data)>();
			int index = 0, count = _words[3];
			// Reads Min(2, word 3) + 1 tables, so one to three. Each has a header of columns in
			// the low byte and rows in the high byte, a version in word 2, and cells after four
			// words; 5 columns by 3 rows moves index on by 19.
			for (int t = 0; t <= System.Math.Min(2, count); t++) {
				int columns = _words[index] & 0xff, rows = _words[index] >> 8;
				tables.Add((columns, rows, _words[index+2], index+4));
				index += columns*rows+4;
			}
			// Rounds index up to an even word.
			index = (index+1) & ~1;
			int tileTable = index, tiles = _words[1] & 0xff, pixels = index + (_words[1] >> 8)*16;
			// Holds 17 tiles of 15 rows, 255 rows in all, so 18 tiles need 2 sheets; 16320 is
			// 255*64 words per sheet.
			int sheets = (tiles+16)/17;
			var strip = new ushort[255, sheets*TileWidth];
			for (int tile = 0; tile < tiles; tile++) {
				int sheet = tile/17, collection = tile%17*TileHeight;
				for (int row = 0; row < TileHeight; row++) { for (int column = 0; column < TileWidth; column++) {
					int source = pixels + sheet*16320 + (tile%17*TileHeight+row)*TileWidth + column;
					// Source words past the end leave the strip at zero.
					if (source < _words.Length) { strip[collection+row, sheet*TileWidth+column] = _words[source]; }
				} }
			}
			var layers = new JsonArray();
			for (int t = 0; t < tables.Count; t++) {
				var (columns, rows, version, data) = tables[t];
				// Version 0 uses a 16-entry palette per table; other versions use palettes past
				// the first 64 words, with version 2 a further 256 words on.
				int clut = version == 0 ? tileTable + t*16 : tileTable+TileWidth + (version == 2 ? 256 : 0);
				int width = columns*TileWidth;
				var image = new byte[width*rows*TileHeight*4];
				for (int row = 0; row < rows; row++) { for (int column = 0; column < columns; column++) {
					int cell = _words[data+row*columns+column];
					if (cell == 0) { continue; }
					// Cell 0x0305 gives collection 1, vertical 15 and horizontal 64. Zero cells
					// stay transparent black.
					int collection = (cell >> 8 & 7)-2, vertical = (cell >> 2 & 31)*TileHeight, horizontal = (cell & 3)*TileWidth;
					if (collection < 0) { throw new InvalidDataException($"{_name} has a tile outside its pixels."); }
					for (int y = 0; y < TileHeight; y++) { for (int x = 0; x < TileWidth; x++) {
						int hue = horizontal+x, texel;
						if (version == 0) {
							int pair = collection*TileWidth + hue/4;
							// Four 4-bit texels per word, so hue 70 reads word 17 shifted by 8;
							// reads beyond the strip give texel 0.
							texel = pair < strip.GetLength(1) && vertical+y < 255 ? strip[vertical+y, pair] >> (hue & 3)*4 & 0xf : 0;
						} else {
							int pair = collection*TileWidth + hue/2;
							// Two 8-bit texels per word.
							texel = pair < strip.GetLength(1) && vertical+y < 255 ? strip[vertical+y, pair] >> (hue & 1)*8 & 0xff : 0;
						}
						ushort colour = clut+texel < _words.Length ? _words[clut+texel] : (ushort)0;
						int destination = ((row*TileHeight+y)*width + column*TileWidth + x)*4; var pixel = TitleConversion.ToColor(colour, true);
						image[destination] = pixel.Red; image[destination+1] = pixel.Green; image[destination+2] = pixel.Blue; image[destination+3] = pixel.Alpha;
					} }
				} }
				// Setting through the indexer replaces any image already stored under this name.
				images[$"{_name}.{t}"] = new RasterImage(width, rows*TileHeight, RasterFormat.Rgba32, image);
				ushort backdrop = clut < _words.Length ? _words[clut] : (ushort)0;
				layers.Add(new JsonObject { ["image"] = $"{_name}.{t}", ["width"] = columns*TileWidth, ["height"] = rows*TileHeight, ["fill"] = backdrop });
			}
			return new JsonObject { ["layers"] = layers };
		}
	}
}
