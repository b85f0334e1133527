/*
 * Parses dialogue text and its timed controls from JSON or a Godot dictionary, checks them, and
 * lays the text out into display pages. Control offsets count Unicode scalars, so the constructor
 * builds a scalar-to-UTF-16 table that every later slice of Text goes through. Layout splits the
 * text at Page controls, wraps each source page with a Godot TextParagraph, cuts the rows into
 * chunks that fit the area, and gives each chunk the controls inside it with offsets rebased to
 * the chunk. Results are cached per font, area and wrap mode.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// One timed dialogue control at a text offset.
/// </summary>
public readonly record struct DialogueToken(
	DialogueTokenKind Kind,
	int Offset,
	int Ticks = 0,
	int ConfirmedTicks = 0,
	int TimeoutChoice = 0)
{
	/// <summary>One authored control, read as <see cref="DialogueMessage.Load(JsonElement)"/> reads each of its tokens.</summary>
	public static DialogueToken Load(JsonElement control)
	{
		// GetProperty throws KeyNotFoundException when type or offset is missing; an unrecognised
		// type throws ArgumentException.
		string type = control.GetProperty("type").GetString()!;
		DialogueTokenKind kind = type switch {
			"page" => DialogueTokenKind.Page,
			"pause" => DialogueTokenKind.Pause,
			"confirm_window" => DialogueTokenKind.ConfirmWindow,
			"auto_close" => DialogueTokenKind.AutoClose,
			"confirm_pause" => DialogueTokenKind.ConfirmPause,
			"rate" => DialogueTokenKind.Rate,
			"character_delay" => DialogueTokenKind.CharacterDelay,
			_ => throw new ArgumentException($"Unbound dialogue control: {type}"),
		};
		// Rate and CharacterDelay carry their amount under value rather than ticks, but both land
		// in Ticks; absent optional fields become 0.
		return new(
			kind,
			control.GetProperty("offset").GetInt32(),
			control.TryGetProperty(kind is DialogueTokenKind.Rate or DialogueTokenKind.CharacterDelay ? "value" : "ticks", out JsonElement ticks) ? ticks.GetInt32() : 0,
			control.TryGetProperty("confirmed_ticks", out JsonElement confirmed) ? confirmed.GetInt32() : 0,
			control.TryGetProperty("timeout_choice", out JsonElement timeout) ? timeout.GetInt32() : 0);
	}
}

/// <summary>
/// Dialogue text with its timed controls and cached page layouts.
/// </summary>
public sealed class DialogueMessage
{
	/// <summary>
	/// Kept in authored order; the constructor requires nondecreasing offsets, which Layout relies
	/// on when it counts Page controls to find each control's source page.
	/// </summary>
	private readonly DialogueToken[] _tokens;
	/// <summary>
	/// _utf16[i] is the UTF-16 index where scalar i starts, with one extra entry equal to
	/// Text.Length; for "a😀b" it is [0, 1, 3, 4].
	/// </summary>
	private readonly int[] _utf16;
	public string Text { get; }
	public int AutoCloseTicks { get; }
	public int Columns { get; }
	public int Lines { get; }
	/// <summary>
	/// Keyed by font instance ID, exact area size and wrap flag; entries are never removed.
	/// </summary>
	private readonly Dictionary<(ulong, Vector2, bool), DialoguePage[]> _layouts = new();

	public DialogueMessage(
		string text,
		ReadOnlySpan<DialogueToken> tokens = default,
		int autoCloseTicks = 0,
		int columns = 68,
		int lines = 4)
	{
		ArgumentNullException.ThrowIfNull(text);
		if (autoCloseTicks < 0 || columns < 0 || lines < 0) throw new ArgumentException("Invalid dialogue timing or dimensions.");
		Text = text;
		AutoCloseTicks = autoCloseTicks;
		Columns = columns;
		Lines = lines;
		List<int> offsets = new() { 0 };
		int utf16 = 0;
		foreach (Rune rune in text.EnumerateRunes()) {
			utf16 += rune.Utf16SequenceLength;
			offsets.Add(utf16);
		}
		_utf16 = offsets.ToArray();
		_tokens = tokens.ToArray();
		int previousOffset = 0;
		foreach (DialogueToken token in _tokens) {
			// Offsets may repeat but never go backwards, and may equal the scalar count so a
			// control can sit after the last character.
			if (token.Offset < previousOffset || token.Offset >= _utf16.Length || token.Ticks < 0) throw new ArgumentException("A dialogue control lies outside its text or source clock.");
			previousOffset = token.Offset;
			switch (token.Kind) {
				case DialogueTokenKind.Page:
				case DialogueTokenKind.Pause:
				case DialogueTokenKind.AutoClose:
				case DialogueTokenKind.ConfirmPause:
					break;
				case DialogueTokenKind.ConfirmWindow:
					if (token.Ticks < 1 || token.ConfirmedTicks < 1) throw new ArgumentException("A confirmable window needs positive source durations.");
					break;
				case DialogueTokenKind.Rate:
				case DialogueTokenKind.CharacterDelay:
					// For these kinds Ticks holds the authored value, which must fit in 0 to 255.
					if (token.Ticks > byte.MaxValue) throw new ArgumentException("A text rate or character delay exceeds its source range.");
					break;
				default:
					throw new ArgumentException("Unknown dialogue control.");
			}
		}
	}

	public static DialogueMessage Load(JsonElement source)
	{
		// When tokens is absent, controls stays default with ValueKind Undefined, so the fill loop
		// below is skipped and the array stays empty.
		DialogueToken[] tokens = source.TryGetProperty("tokens", out JsonElement controls) ? new DialogueToken[controls.GetArrayLength()] : Array.Empty<DialogueToken>();
		int index = 0;
		if (controls.ValueKind != JsonValueKind.Undefined) {
			foreach (JsonElement control in controls.EnumerateArray()) {
				tokens[index++] = DialogueToken.Load(control);
			}
		}
		// Width and height default to 68 and 4 separately, so a dimensions object with only one of
		// them keeps the other default.
		bool hasDimensions = source.TryGetProperty("dimensions", out JsonElement dimensions);
		return new DialogueMessage(
			source.GetProperty("text").GetString()!,
			tokens,
			source.TryGetProperty("auto_close_ticks", out JsonElement timer) ? timer.GetInt32() : 0,
			hasDimensions && dimensions.TryGetProperty("width", out JsonElement width) ? width.GetInt32() : 68,
			hasDimensions && dimensions.TryGetProperty("height", out JsonElement height) ? height.GetInt32() : 4);
	}

	/// <summary>
	/// Loads a message from a Godot dictionary, reporting malformed input as invalid data.
	/// </summary>
	public static Error Load(Godot.Collections.Dictionary source, out DialogueMessage? message)
	{
		// message stays null on every failure path, including the early InvalidData return inside
		// the loop.
		message = null;
		try {
			using Godot.Collections.Array controls = source.GetValueOrDefault("tokens", new Godot.Collections.Array()).AsGodotArray();
			DialogueToken[] tokens = new DialogueToken[controls.Count];
			int index = 0;
			foreach (Variant element in controls) {
				using Godot.Collections.Dictionary control = element.AsGodotDictionary();
				// Each numeric field present must be an Int or Float Variant holding a finite
				// whole number within Int32 range, so 3.0 passes while 3.5 or 1e10 is rejected
				// before AsInt32 converts it.
				foreach (string key in new[] { "offset", "ticks", "confirmed_ticks", "timeout_choice", "value" })
					if (control.TryGetValue(key, out Variant number) && (number.VariantType is not (Variant.Type.Int or Variant.Type.Float) || !double.IsFinite(number.AsDouble()) || number.AsDouble() != Math.Truncate(number.AsDouble()) || number.AsDouble() < int.MinValue || number.AsDouble() > int.MaxValue))
						return Error.InvalidData;
				// A missing type reads as the empty string, which reaches the throwing arm and is
				// caught below as invalid data.
				string type = control.GetValueOrDefault("type", "").AsString();
				DialogueTokenKind kind = type switch {
					"page" => DialogueTokenKind.Page,
					"pause" => DialogueTokenKind.Pause,
					"confirm_window" => DialogueTokenKind.ConfirmWindow,
					"auto_close" => DialogueTokenKind.AutoClose,
					"confirm_pause" => DialogueTokenKind.ConfirmPause,
					"rate" => DialogueTokenKind.Rate,
					"character_delay" => DialogueTokenKind.CharacterDelay,
					_ => throw new ArgumentException("Unbound dialogue control."),
				};
				// Indexing offset directly makes it required; the KeyNotFoundException catch below
				// turns its absence into InvalidData.
				tokens[index++] = new(
					kind,
					control["offset"].AsInt32(),
					control.GetValueOrDefault(kind is DialogueTokenKind.Rate or DialogueTokenKind.CharacterDelay ? "value" : "ticks", 0).AsInt32(),
					control.GetValueOrDefault("confirmed_ticks", 0).AsInt32(),
					control.GetValueOrDefault("timeout_choice", 0).AsInt32());
			}
			using Godot.Collections.Dictionary dimensions = source.GetValueOrDefault("dimensions", new Godot.Collections.Dictionary()).AsGodotDictionary();
			// Range and order checks in the constructor throw ArgumentException, which the catch
			// also maps to InvalidData.
			message = new DialogueMessage(
				source["text"].AsString(),
				tokens,
				source.GetValueOrDefault("auto_close_ticks", 0).AsInt32(),
				dimensions.GetValueOrDefault("width", 68).AsInt32(),
				dimensions.GetValueOrDefault("height", 4).AsInt32());
			return Error.Ok;
		} catch (Exception e) when (e is ArgumentException or KeyNotFoundException) { return Error.InvalidData; }
	}

	/// <summary>
	/// Splits the text into pages of at most as many rows as fit the area, maps
	/// the controls onto each page, and caches the result per font, size and wrap mode.
	/// </summary>
	public DialoguePage[] Layout(Font font, Vector2 size, bool wrap = true)
	{
		// The cache is read before the size is checked; an invalid size throws before reaching the
		// Add at the end, so it is never cached.
		ulong fontId = font.GetInstanceId();
		if (_layouts.TryGetValue((fontId, size, wrap), out DialoguePage[]? cached)) return cached;
		if (!size.IsFinite() || size.X <= 0f || size.Y <= 0f) throw new ArgumentException("Invalid dialogue text area.");
		// Source page bounds in scalars: 0, each Page control's offset, then the scalar count, so
		// n Page controls give n + 1 source pages.
		List<int> pageStarts = new() { 0 };
		foreach (DialogueToken token in _tokens)
			if (token.Kind == DialogueTokenKind.Page) pageStarts.Add(token.Offset);
		pageStarts.Add(_utf16.Length - 1);
		List<DialoguePage> pages = new();
		List<(int Start, int End, int Page, bool LeadingCommand)> mapping = new();
		// Rows are measured at size 11, the size the text is added with, plus 1; a font height of
		// 13 and an area height of 60 give lineHeight 14 and rowLimit 4.
		float lineHeight = font.GetHeight(11) + 1f;
		int rowLimit = Math.Max(1, (int)Math.Floor(size.Y / lineHeight));
		for (int page = 0; page < pageStarts.Count - 1; page++) {
			int start = pageStarts[page];
			int end = pageStarts[page + 1];
			// A source page that ends in a blank line before the next Page control drops those two
			// newlines, so the break adds no empty rows; the final page is left as is.
			if (page < pageStarts.Count - 2 && Text[_utf16[start].._utf16[end]].EndsWith("\n\n", StringComparison.Ordinal)) end -= 2;
			// An empty source page, such as two Page controls at one offset, still yields one
			// empty page so controls at that offset have a page to go to.
			if (end <= start) {
				pages.Add(new DialoguePage { Text = "" });
				mapping.Add((start, start, page, true));
				continue;
			}
			using var paragraph = new TextParagraph { Width = Math.Max(1f, size.X) };
			// With wrap off, only mandatory breaks split rows, so each hard line stays on one row
			// however wide it is.
			paragraph.BreakFlags = wrap ? TextServer.LineBreakFlag.WordBound | TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.Adaptive : TextServer.LineBreakFlag.Mandatory;
			paragraph.AddString(Text[_utf16[start].._utf16[end]], font, 11);
			// Rows are taken rowLimit at a time; Math.Max keeps one pass even if the paragraph
			// reports no lines.
			for (int line = 0; line < Math.Max(1, paragraph.GetLineCount()); line += rowLimit) {
				int localStart = paragraph.GetLineRange(line).X;
				// Row ranges are used as scalar offsets local to the source page, so adding start
				// and mapping through _utf16 gives the UTF-16 slice; the last chunk's end comes
				// from the paragraph's final row.
				int localEnd = paragraph.GetLineRange(Math.Min(paragraph.GetLineCount() - 1, line + rowLimit - 1)).Y;
				string block = Text[_utf16[start + localStart].._utf16[start + localEnd]];
				// A chunk ending at a hard break drops that newline, so ScalarCount below leaves
				// it out.
				if (block.EndsWith('\n')) block = block[..^1];
				// Scalar offsets within block where each hard line begins.
				List<int> virtualStarts = new() { 0 };
				int scalarCount = 0;
				foreach (Rune rune in block.EnumerateRunes()) {
					scalarCount++;
					if (rune.Value == '\n') virtualStarts.Add(scalarCount);
				}
				// For each hard line, the chunk row on which it begins: rows are skipped while
				// their end is at or before the line's start, stopping at the chunk's last row.
				// With row ends 10, 15 and 30 and a hard line starting at 15, the result is 2.
				int[] lineCounts = new int[virtualStarts.Count];
				int lineCount = Math.Min(rowLimit, paragraph.GetLineCount() - line);
				for (int virtualLine = 0; virtualLine < lineCounts.Length; virtualLine++)
					while (lineCounts[virtualLine] + 1 < lineCount && paragraph.GetLineRange(line + lineCounts[virtualLine]).Y <= localStart + virtualStarts[virtualLine]) lineCounts[virtualLine]++;
				// Text of each hard line in the chunk without its newline, sliced from Text with
				// the same scalar offsets.
				string[] physicalTexts = new string[lineCounts.Length];
				for (int virtualLine = 0; virtualLine < physicalTexts.Length; virtualLine++) {
					int localVizStart = localStart + virtualStarts[virtualLine];
					int localVizEnd = localStart + (virtualLine + 1 < virtualStarts.Count ? virtualStarts[virtualLine + 1] : scalarCount);
					string physical = Text[_utf16[start + localVizStart].._utf16[start + localVizEnd]];
					if (physical.EndsWith('\n')) physical = physical[..^1];
					physicalTexts[virtualLine] = physical;
				}
				var output = new DialoguePage {
					Text = block,
					ScalarCount = scalarCount,
					LineRows = lineCounts,
					LineOffsets = virtualStarts.ToArray(),
					LineTexts = physicalTexts,
					LineHeight = lineHeight,
				};
				// Records the chunk's absolute scalar range, its source page, and whether it is
				// that page's first chunk, for the control assignment below.
				mapping.Add((start + localStart, start + localEnd, page, line == 0));
				pages.Add(output);
			}
		}
		if (pages.Count == 0) {
			pages.Add(new DialoguePage { Text = "" });
			mapping.Add((0, 0, 0, true));
		}
		for (int i = 0; i < pages.Count; i++) {
			DialoguePage output = pages[i];
			var mapped = mapping[i];
			List<DialogueToken> localControls = new();
			int sourcePage = 0;
			foreach (DialogueToken control in _tokens) {
				// Page controls are not copied to pages; counting them in list order gives every
				// other control's source page.
				if (control.Kind == DialogueTokenKind.Page) { sourcePage++; continue; }
				if (sourcePage != mapped.Page || control.Offset < mapped.Start) continue;
				// A control exactly on the boundary between two chunks of one page goes to the
				// earlier chunk, whose End equals it; only a page's first chunk takes controls at
				// its own Start.
				if (control.Offset == mapped.Start && !mapped.LeadingCommand) continue;
				// Controls past End belong to a later chunk or to none.
				if (control.Offset > mapped.End) continue;
				// A confirm window becomes a page property rather than a control; if a chunk holds
				// several, the last one wins.
				if (control.Kind == DialogueTokenKind.ConfirmWindow) {
					output.ConfirmWindow = new DialogueConfirmWindow(control.Ticks, control.ConfirmedTicks, control.TimeoutChoice);
					continue;
				}
				// Offsets are rebased to the chunk and clamped to its scalar count; a control at
				// 52 in a chunk starting at 40 gets 12.
				localControls.Add(control with { Offset = Math.Min(output.ScalarCount, control.Offset - mapped.Start) });
			}
			// A page with a confirm window loses its AutoClose controls.
			if (output.ConfirmWindow != null) localControls.RemoveAll(control => control.Kind == DialogueTokenKind.AutoClose);
			output.Controls = localControls.ToArray();
		}
		DialoguePage[] result = pages.ToArray();
		// Later calls with the same font, size and wrap get this same array and page objects, so
		// changes made to them persist.
		_layouts.Add((fontId, size, wrap), result);
		return result;
	}
}
