/*
 * Immutable value type that holds a single Facing flag and compares by value.
 */
namespace CalnoDex.World
{
    public readonly record struct ActorAlignment(
        bool Facing);
}
