/*
 * Immutable value type that holds a Godot Vector3 centre, half size, Vector2 margin and nearest
 * depth.
 */
using Godot;

namespace CalnoDex.World
{
    public readonly record struct ModelScreenBound(
        Vector3 Centre,
        float HalfSize,
        Vector2 Margin,
        float NearestDepth);
}
