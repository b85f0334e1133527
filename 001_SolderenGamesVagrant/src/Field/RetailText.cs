/*
 * Inserts runtime strings and numbers into text at character offsets described by tokens. The JSON
 * overload builds tokens from an entry's "tokens" array and delegates to the core Fill. Entry
 * picks an entry by index and fills it with string values only.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Solderen.Games.Vagrant.Field;

/// <summary>Typed replacement for one AAB table layout's positional substitutions.</summary>
public readonly record struct RetailTextToken(int Offset, int Slot, string Kind);

/// <summary>Table-owned late replacement for Vagrant dialogue and menu text.</summary>
public static class RetailText
{
    public static string Fill(string text, IReadOnlyList<RetailTextToken> tokens, string[]? strings = null, int[]? numbers = null)
    {
        // Tokens are applied last to first, so with offsets in ascending order later insertions do
        // not shift earlier ones. Offsets are clamped to the text length. Unknown kinds, missing
        // arrays or out-of-range slots insert an empty string. For example, "HP: " with a number
        // token at offset 4, slot 0 and numbers [12] gives "HP: 12".
        for (int i = tokens.Count - 1; i >= 0; i--)
        {
            var token = tokens[i];
            int offset = Math.Clamp(token.Offset, 0, text.Length);
            string value = token.Kind == "string"
                ? strings is not null && (uint)token.Slot < (uint)strings.Length ? strings[token.Slot] : ""
                : token.Kind == "number" && numbers is not null && (uint)token.Slot < (uint)numbers.Length ? numbers[token.Slot].ToString() : "";
            text = text.Insert(offset, value);
        }
        return text;
    }

    public static string Fill(JsonObject? entry, string[]? strings = null, int[]? numbers = null)
    {
        if (entry is null) return "";
        string text = entry["text"]?.GetValue<string>() ?? "";
        if (entry["tokens"] is not JsonArray list || list.Count == 0) return text;
        var tokens = new RetailTextToken[list.Count];
        // Kind falls back to the "type" key. Non-object items stay default with a null Kind and
        // insert nothing at offset 0.
        for (int i = 0; i < list.Count; i++) if (list[i] is JsonObject token) tokens[i] = new((int?)token["offset"] ?? 0, (int?)token["slot"] ?? 0, (string?)(token["kind"] ?? token["type"]) ?? "");
        return Fill(text, tokens, strings, numbers);
    }

    /// <summary>
    /// Only strings are passed, so number tokens fill with empty strings, and an index outside the
    /// list returns "".
    /// </summary>
    public static string Entry(JsonArray? list, int index, params string[] values) => list is not null && (uint)index < (uint)list.Count ? Fill(list[index] as JsonObject, values) : "";
}
