using System.Runtime.CompilerServices;
using Godot;
using Solderen.Games.Vagrant.Field;

namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>
/// What the field shows of 001's engine-free crate: its model node, and where the model rests
/// before a repel or collapse moves it. Kept beside the crate, not in it.
/// </summary>
public static class RoomCrateShown
{
    private sealed class Shown
    {
        public Node3D Node;
        public Vector3 Rest;
    }

    private static readonly ConditionalWeakTable<RoomCrate, Shown> _shown = new();

    extension(RoomCrate crate)
    {
        public Node3D Node
        {
            get => _shown.GetOrCreateValue(crate).Node;
            set => _shown.GetOrCreateValue(crate).Node = value;
        }

        public Vector3 Rest
        {
            get => _shown.GetOrCreateValue(crate).Rest;
            set => _shown.GetOrCreateValue(crate).Rest = value;
        }
    }
}
