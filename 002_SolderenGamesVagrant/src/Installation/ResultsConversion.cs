/*
 * Reads fixed-offset tables from one of two programs, picked by the ending flag through a Layout
 * of offsets, into one JSON object of sprites, colours, ranks, reels, thresholds and points, plus
 * press and button text when present.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;

namespace Solderen.Games.Vagrant.Installation;

/// <summary>
/// Converts the results screens' programs.
/// </summary>
public static class ResultsConversion
{
	/// <summary>
	/// Byte offsets into the program, with counts for sprites and colours; -1 marks a table this
	/// program lacks.
	/// </summary>
	private readonly record struct Layout(int Sprites, int SpriteCount, int Ranks, int Reels, int TitleThresholds, int ScoreThresholds, int KillPoints, int AttackPoints, int Colours, int ColourCount, int Press, int Button);
	
	private static readonly Layout Menu = new(0x69D8, 0x7F, 0x6DD0, 0x6E10, 0x6FEC, 0x700C, 0x398, 0x3A4, 0x6F38, 0x16, 0x388, 0x390);
	private static readonly Layout Ending = new(0x73014, 0x45, 0x7323C, -1, 0x732B8, 0x732D8, 0xB4, 0xC0, 0x7327C, 0x0F, -1, -1);
	
	/// <summary>
	/// Converts one program's pictures, rank programs, reel programs, colour
	/// transitions, totals, and triggers.
	/// </summary>
	public static JsonObject Export(byte[] menu, bool ending = false)
	{
		var (sprites, spriteCount, ranks, reels, titleThresholds, scoreThresholds, killPoints, attackPoints, colours, colourCount, press, button) = ending ? Ending : Menu;
		// The check covers the sprite table and the 64 bytes of score thresholds.
		if (menu.Length < System.Math.Max(sprites + spriteCount * 8, scoreThresholds + 64))
			throw new InvalidDataException("The results' program is truncated.");
		var sprite = new JsonArray();
		for (var index = 0; index < spriteCount; index++)
		{
			var at = sprites + index * 8;
			// Eight bytes per sprite: four single bytes then two 16-bit values.
			sprite.Add(new JsonArray(menu[at], menu[at + 1], menu[at + 2], menu[at + 3], System.BitConverter.ToUInt16(menu, at + 4), System.BitConverter.ToUInt16(menu, at + 6)));
		}
		var rank = new JsonArray();
		for (var index = 0; index < 16; index++)
		{
			var forms = new JsonArray();
			// Each rank is four bytes, a count then up to three values; counts above 3 are capped.
			for (var action = 0; action < menu[ranks + index * 4] && action < 3; action++)
				forms.Add(menu[ranks + index * 4 + 1 + action]);
			rank.Add(forms);
		}
		var reel = new JsonArray();
		// Sixteen frames for each of three methods, two signed 16-bit values per frame, 192 bytes
		// in all; skipped when reels is -1.
		for (var method = 0; method < 3 && reels >= 0; method++)
		{
			var frames = new JsonArray();
			for (var frame = 0; frame < 16; frame++)
			{
				var at = reels + (method * 16 + frame) * 4;
				frames.Add(new JsonArray(System.BitConverter.ToInt16(menu, at), System.BitConverter.ToInt16(menu, at + 2)));
			}
			reel.Add(frames);
		}
		var palette = new JsonArray();
		for (var index = 0; index < colourCount; index++)
			palette.Add(new JsonArray(menu[colours + index * 4], menu[colours + index * 4 + 1], menu[colours + index * 4 + 2]));
		var totals = new JsonObject
		{
			["sprites"] = sprite,
			["colours"] = palette,
			["ranks"] = rank,
			["reels"] = reel,
			["title_thresholds"] = Numbers(titleThresholds, 16, ref menu),
			["score_thresholds"] = new JsonArray(),
			["kill_points"] = Numbers(killPoints, 6, ref menu),
			["attack_points"] = Numbers(attackPoints, 10, ref menu),
		};
		// Sixteen unsigned 32-bit thresholds, filled into the array placed above.
		for (var index = 0; index < 16; index++)
			((JsonArray)totals["score_thresholds"]).Add(System.BitConverter.ToUInt32(menu, scoreThresholds + index * 4));
		if (press >= 0)
		{
			totals["press"] = Ascii(menu, press);
			totals["button"] = Ascii(menu, button);
		}
		return totals;
	}
	
	/// <summary>
	/// Reads count signed 16-bit values starting at at.
	/// </summary>
	private static JsonArray Numbers(int at, int count, ref byte[] menu)
	{
		var array = new JsonArray();
		for (var index = 0; index < count; index++)
			array.Add(System.BitConverter.ToInt16(menu, at + index * 2));
		return array;
	}
	
	private static string Ascii(byte[] data, int at)
	{
		var end = System.Array.IndexOf(data, (byte)0, at);
		// Runs to the first zero byte, or to the end of data if there is none.
		return Encoding.ASCII.GetString(data, at, (end < 0 ? data.Length : end) - at);
	}
}
