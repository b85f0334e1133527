/*
 * Reads a part's kind and record from its JSON entry, unless a WeaponAssembly is attached, which
 * makes it a blade.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Solderen.Games.Vagrant.Field;

public sealed record CombinePart(JsonObject Entry, WeaponAssembly? Assembly = null)
{
    /// <summary>
    /// A missing or null kind gives an empty string.
    /// </summary>
    public string Kind => Assembly is null ? Entry["kind"]?.GetValue<string>() ?? "" : "blade";

    /// <summary>
    /// A missing or non-object record gives a new detached object.
    /// </summary>
    public JsonObject Record => Assembly is null ? Entry["record"] as JsonObject ?? new() : Assembly.Blade;
}
