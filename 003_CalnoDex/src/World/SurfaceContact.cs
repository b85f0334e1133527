/*
 * Immutable value type that pairs an Intersects flag with a Height.
 */
using Godot;

namespace CalnoDex.World
{
    public readonly record struct SurfaceContact(
        bool Intersects,
        float Height);
}
