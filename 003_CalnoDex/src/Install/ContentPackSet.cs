using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CalnoDex.Install;

/// <summary>One asset a content pack puts in place of a shipped one: its installed file and digest.</summary>
public sealed record ContentPackAsset(string Path, string Sha256);

/// <summary>
/// The content packs in force, read from the folders <see cref="ContentPackInstaller.Install"/>
/// published under a packs root. Where two packs replace one key, the earlier pack in the order
/// given wins.
/// </summary>
public sealed class ContentPackSet
{
    private readonly Dictionary<string, ContentPackAsset> _assets = new(StringComparer.Ordinal);

    /// <summary>
    /// Names the packs and the digests of what they replace, so anything built from their assets
    /// can be cached apart; "" when no pack is in force.
    /// </summary>
    public string Fingerprint { get; }

    /// <summary>Reads the installed packs <paramref name="ids"/>, highest priority first.</summary>
    public ContentPackSet(string packsRoot, IEnumerable<string> ids)
    {
        var identity = new StringBuilder();
        foreach (var id in ids)
        {
            string folder = System.IO.Path.Combine(packsRoot, id);
            var manifest = JsonNode.Parse(File.ReadAllText(System.IO.Path.Combine(folder, "pack.json"))) as JsonObject;
            if (manifest?["assets"] is not JsonObject assets)
                throw new InvalidDataException("The installed content pack " + id + " has no assets.");
            identity.Append(id).Append('\n');
            foreach (var (key, node) in assets)
            {
                string file = (string)node?["file"] ?? throw new InvalidDataException("Invalid pack asset record: " + key);
                string digest = (string)node["sha256"] ?? "";
                identity.Append(key).Append('=').Append(digest).Append('\n');
                _assets.TryAdd(key, new ContentPackAsset(System.IO.Path.Combine(folder, file), digest));
            }
        }
        Fingerprint = _assets.Count == 0 ? "" : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(identity.ToString())));
    }

    /// <summary>The asset that replaces <paramref name="key"/>, or null when no pack replaces it.</summary>
    public ContentPackAsset Replacement(string key) => _assets.GetValueOrDefault(key);
}
