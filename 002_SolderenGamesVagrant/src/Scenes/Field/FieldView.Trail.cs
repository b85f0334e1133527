using Godot;
using CalnoDex.World;

namespace Solderen.Games.Vagrant.Scenes.Field;

public partial class FieldView
{
    /// <summary>
    /// A weapon or bone trail: the actor and bone it rides, the strip of the aura atlas it draws,
    /// its length back along the bone, colour and blend, and the last eight base and tip samples
    /// (entry 0 the newest). Ending counts down once the trail is switched off; while negative it
    /// never does.
    /// </summary>
    public sealed class Trail
    {
        public EventActor Actor;
        public int Part;
        public int Strip;
        public float Length;
        public Color Colour;
        public FieldBlend Blend;
        public int Ending = -1;
        public int Count;
        public readonly Vector3[] Bases = new Vector3[8];
        public readonly Vector3[] Tips = new Vector3[8];

        public Trail() { }

        public Trail(EventActor actor, int part, int strip)
        {
            Actor = actor;
            Part = part;
            Strip = strip;
        }
    }

    /// <summary>
    /// A room model whose triangles can be dropped by depth: its view and mesh, the source arrays
    /// and materials of each surface, the triangle counts of each surface's face groups, and which
    /// triangles are dropped now.
    /// </summary>
    public sealed class RoomFaces
    {
        public MeshInstance3D View;
        public ArrayMesh Mesh;
        public Godot.Collections.Array[] Arrays;
        public Material[] Materials;
        public int[][] Faces;
        public bool[][] Dropped;
    }
}
