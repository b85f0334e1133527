using Godot.Bridge;

namespace CalnoDex.Host;

/// <summary>
/// The engine's one-time start inside a Godot player. The engine is an assembly of its own beside
/// the game's, and Godot looks up script classes only in the game's; the engine's (the autoloads
/// and nodes that scenes name by path) are made known to the script bridge here.
/// </summary>
public static class EngineRuntime
{
    public static void Initialize() => ScriptManagerBridge.LookupScriptsInAssembly(typeof(EngineRuntime).Assembly);
}
