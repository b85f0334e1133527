/*
 * Immutable segment between two 3D points, each end with its own color.
 */
namespace CalnoDex.World;

using Godot;

public readonly record struct FieldLine
(
    Vector3 From,
    Vector3 To,
    Color   FromColor,
    Color   ToColor
);
