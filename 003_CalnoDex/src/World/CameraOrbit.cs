/*
 * Immutable value type that holds Heading, Pitch and Distance floats and compares by value.
 */
namespace CalnoDex.World
{
    public readonly record struct CameraOrbit(
        float Heading,
        float Pitch,
        float Distance);
}
