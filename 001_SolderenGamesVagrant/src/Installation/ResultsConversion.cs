/*
 * Extracts results-screen tables from a program image into JSON. Two fixed offset layouts exist,
 * one for the menu program and one for the ending, picked by the ending flag. Export reads sprite
 * shapes, rank frames, reel positions, colours and several threshold and point lists, with Numbers
 * and Ascii as helpers. A layout offset of -1 marks a table that is absent and gets skipped.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace Solderen.Games.Vagrant.Installation
{
	public static class ResultsConversion
	{
		readonly record struct Layout(int Sprites, int SpriteCount, int Ranks, int Reels, int TitleThresholds, int ScoreThresholds,
			int KillPoints, int AttackPoints, int Colours, int ColourCount, int Press, int Button);
		/// <summary>
		/// In both layouts the sprite table ends exactly where the rank table starts, for instance
		/// 0x69d8 + 127*8 = 0x6dd0.
		/// </summary>
		static readonly Layout Menu = new(0x69d8, 127, 0x6dd0, 0x6e10, 0x6fec, 0x700c, 0x398, 0x3a4, 0x6f38, 22, 0x388, 0x390);
		static readonly Layout Ending = new(0x73014, 69, 0x7323c, -1, 0x732b8, 0x732d8, 0x0b4, 0x0c0, 0x7327c, 15, -1, -1);

		public static JsonObject Export(byte[] menu, bool ending = false)
		{
			var (sprites, spriteCount, ranks, reels, titleThresholds, scoreThresholds, killPoints, attackPoints, colours, colourCount, press, button) = ending ? Ending : Menu;
			// The length check covers only the sprite table and the 16 four-byte score thresholds.
			if (menu.Length < Math.Max(sprites + spriteCount*8, scoreThresholds + 64)) { throw new InvalidDataException("The results' program is truncated."); }
			var shapes = new JsonArray();
			for (int sprite = 0; sprite < spriteCount; sprite++) {
				int offset = sprites + sprite*8; var shape = new JsonArray();
				// Each 8-byte sprite is four single bytes followed by two unsigned 16-bit values.
				shape.Add(menu[offset]); shape.Add(menu[offset+1]); shape.Add(menu[offset+2]); shape.Add(menu[offset+3]);
				shape.Add(BitConverter.ToUInt16(menu, offset+4)); shape.Add(BitConverter.ToUInt16(menu, offset+6));
				shapes.Add(shape);
			}
			var rankFrames = new JsonArray();
			for (int rank = 0; rank < 16; rank++) {
				var frame = new JsonArray();
				// Each 4-byte rank record holds a count byte and up to three sprite indices, and
				// counts above 3 get clamped.
				for (int s = 0; s < menu[ranks+rank*4] && s < 3; s++) { frame.Add(menu[ranks+rank*4+1+s]); }
				rankFrames.Add(frame);
			}
			var reelRows = new JsonArray();
			// The Ending layout has reels at -1, so its reels array stays empty; otherwise there
			// are 3 rows of 16 signed x,y pairs.
			for (int text = 0; text < 3 && reels >= 0; text++) {
				var row = new JsonArray();
				for (int reel = 0; reel < 16; reel++) {
					int offset = reels + (text*16+reel)*4;
					var position = new JsonArray(); position.Add(BitConverter.ToInt16(menu, offset)); position.Add(BitConverter.ToInt16(menu, offset+2));
					row.Add(position);
				}
				reelRows.Add(row);
			}
			var cells = new JsonArray();
			for (int colour = 0; colour < colourCount; colour++) {
				// Colour entries span 4 bytes, and only the first three get exported.
				var rgb = new JsonArray(); rgb.Add(menu[colours+colour*4]); rgb.Add(menu[colours+colour*4+1]); rgb.Add(menu[colours+colour*4+2]); cells.Add(rgb);
			}
			var scores = new JsonArray();
			for (int i = 0; i < 16; i++) { scores.Add(BitConverter.ToUInt32(menu, scoreThresholds+i*4)); }
			var export = new JsonObject { ["sprites"] = shapes, ["colours"] = cells, ["ranks"] = rankFrames, ["reels"] = reelRows, ["title_thresholds"] = Numbers(titleThresholds, 16, menu), ["score_thresholds"] = scores, ["kill_points"] = Numbers(killPoints, 6, menu), ["attack_points"] = Numbers(attackPoints, 10, menu) };
			// Only the menu layout carries the press and button labels.
			if (press >= 0) { export["press"] = Ascii(menu, press); export["button"] = Ascii(menu, button); }
			return export;
		}

		/// <summary>
		/// Reads up to the next zero byte, or to the end of the array if there is none.
		/// </summary>
		static string Ascii(byte[] data, int at) { int end = Array.IndexOf(data, (byte)0, at); return Encoding.ASCII.GetString(data, at, (end < 0 ? data.Length : end) - at); }

		static JsonArray Numbers(int at, int count, byte[] menu)
		{
			var export = new JsonArray();
			for (int i = 0; i < count; i++) { export.Add(System.BitConverter.ToInt16(menu, at+i*2)); }
			return export;
		}
	}
}
