/*
 * Mutable holder of an origin, target node, start and end colors, a range defaulting to 1, a
 * quantum and two flags; it has no behavior of its own.
 */
namespace CalnoDex.World;

using Godot;

internal sealed class DistanceLightColor
{
    public float                    Quantum;
    public Vector3                  Origin;
    public Node3D                   Target;
    public Color                    Start   = Colors.White;
    public Color                    End     = Colors.Black;
    public float                    Range   = 1;
    public bool                     Enabled;
    public bool                     LinearColor;
}
