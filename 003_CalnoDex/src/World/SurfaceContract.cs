using Godot;

namespace CalnoDex.World;

/// <summary>Actor traction constraints shared by settlement and Godot rules.</summary>
public readonly record struct SurfaceConstraints(
    int Class = 0,
    bool IgnoreMaterial = false,
    bool AllowUphill = false,
    bool InvertWalkable = false);

/// <summary>Ray result without allocating a Variant dictionary for every testimony.</summary>
public readonly record struct SurfaceHit(bool Ok, Vector3 Position, int Triangle)
{
    /// <summary>
    /// Triangle index -1 marks no hit, since a real index is never negative.
    /// </summary>
    public static readonly SurfaceHit Missing = new(false, default, -1);
}
