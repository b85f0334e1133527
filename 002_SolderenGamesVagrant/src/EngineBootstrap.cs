/*
 * Calls EngineRuntime.Initialize once, before this scene manager is first instantiated or its
 * static members accessed.
 */
using Godot;
using CalnoDex;
using CalnoDex.Host;

namespace Solderen.Games.Vagrant;

public partial class EngineBootstrap : SceneManager
{
    static EngineBootstrap()
    {
        EngineRuntime.Initialize();
    }
}
