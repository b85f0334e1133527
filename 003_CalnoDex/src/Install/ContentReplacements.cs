using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace CalnoDex.Install;

/// Text a content pack put over the shipped art.
///
/// One document, schema 1, shaped thus:
///
/// {
///   "schema": 1,
///   "language": "BR",
///   "replacements": { "<id>": { "source_sha256": "<hex>", "data": "<base64>" } }
/// }
///
/// Entries are keyed by number, so lookup is a dictionary hit rather than a scan. Each
/// entry rests on a digest of the source it replaces: when that source changes, the
/// entry stops applying and the game falls back to the shipped art rather than
/// overwriting whatever that source has become.
public sealed class ContentReplacements
{
    /// <summary>
    /// Empty when the document has no string "language".
    /// </summary>
    public string Language { get; }

    /// <summary>
    /// Index to (lower-case hex SHA-256 of the source it replaces, replacement bytes).
    /// </summary>
    private readonly Dictionary<int, (string Source, byte[] Data)> _entries = new();

    public int Count => _entries.Count;

    public IReadOnlyCollection<int> Indices => _entries.Keys;

    public ContentReplacements(ReadOnlySpan<byte> json)
    {
        JsonDocument document;
        try
        {
            // Copied to an array so the parsed document does not depend on the caller's span.
            document = JsonDocument.Parse(json.ToArray());
        }
        catch (JsonException bad)
        {
            throw new InvalidDataException("A replacement document is not JSON: " + bad.Message);
        }
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("schema", out var schema)
                || schema.ValueKind != JsonValueKind.Number
                || !schema.TryGetInt32(out int version) || version != 1)
                throw new InvalidDataException("A replacement document needs schema 1.");
            Language = root.TryGetProperty("language", out var language)
                && language.ValueKind == JsonValueKind.String ? language.GetString()! : "";
            if (!root.TryGetProperty("replacements", out var replacements)
                || replacements.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("A replacement document needs its replacements.");
            foreach (var property in replacements.EnumerateObject())
            {
                // NumberStyles.None allows digits only: no sign, spaces or separators, so "-1" or
                // " 3" are refused; values past int.MaxValue fail to parse.
                if (!int.TryParse(property.Name, NumberStyles.None, CultureInfo.InvariantCulture,
                    out var index))
                    throw new InvalidDataException("Replacement '" + property.Name + "' is not numbered.");
                if (property.Value.ValueKind != JsonValueKind.Object
                    || !property.Value.TryGetProperty("source_sha256", out var digest)
                    || digest.ValueKind != JsonValueKind.String
                    || !property.Value.TryGetProperty("data", out var data)
                    || data.ValueKind != JsonValueKind.String)
                    throw new InvalidDataException(
                        $"Replacement {index} needs source_sha256 and data.");
                string hash = digest.GetString()!;
                // Must be exactly 64 lower-case hex characters, because For compares against
                // Convert.ToHexStringLower output as a string.
                if (hash.Length != 64 || hash.AsSpan().IndexOfAnyExcept("0123456789abcdef") >= 0)
                    throw new InvalidDataException(
                        $"Replacement {index}'s source_sha256 is not a lower-case SHA-256.");
                byte[] bytes;
                try
                {
                    bytes = Convert.FromBase64String(data.GetString()!);
                }
                catch (FormatException)
                {
                    throw new InvalidDataException(
                        $"Replacement {index}'s data is not base64.");
                }
                if (bytes.Length == 0)
                    throw new InvalidDataException($"Replacement {index} is empty.");
                // Add throws on a repeated index; two names that parse to the same number, such as
                // "7" and "07", cannot both load.
                _entries.Add(index, (hash, bytes));
            }
        }
        // A document with an empty replacements object is refused outright.
        if (_entries.Count == 0)
            throw new InvalidDataException("A replacement document replaces nothing.");
    }

    /// The bytes that replace `original`, or null when nothing applies to it: no entry at
    /// that index, or an entry made for different source than `original`.
    public byte[]? For(int index, ReadOnlySpan<byte> original)
    {
        if (!_entries.TryGetValue(index, out var entry)) return null;
        // The original is hashed on every call; a changed source yields null and the shipped art
        // stays.
        if (Convert.ToHexStringLower(SHA256.HashData(original)) != entry.Source) return null;
        return entry.Data;
    }
}
