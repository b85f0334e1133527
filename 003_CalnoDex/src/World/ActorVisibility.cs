/*
 * Immutable value type that holds a single Visible flag and compares by value.
 */
namespace CalnoDex.World
{
    public readonly record struct ActorVisibility(
        bool Visible);
}
