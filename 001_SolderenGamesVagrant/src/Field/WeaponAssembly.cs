using System.Text.Json.Nodes;

namespace Solderen.Games.Vagrant.Field;

/// <summary>A two-part weapon assembly: a blade asset and a grip asset, with the name and
/// the table entry the model was built from.</summary>
public sealed class WeaponAssembly(JsonObject blade, JsonObject grip, string name, JsonObject entry, bool isShield = false)
{
    public JsonObject Blade { get; } = blade;
    public JsonObject Grip { get; } = grip;
    /// <summary>
    /// Name is the only mutable member.
    /// </summary>
    public string Name { get; set; } = name;
    /// <summary>The weapon table entry the model was parsed from.</summary>
    public JsonObject Entry { get; } = entry;
    /// <summary>Whether this assembly is a shield rather than a blade-and-grip weapon.</summary>
    public bool IsShield { get; } = isShield;
    /// <summary>
    /// A shield has empty blade and grip objects. IsShield, not their content, marks it.
    /// </summary>
    public static WeaponAssembly ForShield(JsonObject entry, string name) => new(new(), new(), name, entry, true);
}
