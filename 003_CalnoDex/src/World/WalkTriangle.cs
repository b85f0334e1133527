/*
 * Immutable value records for a triangle's vertex and neighbour indices, walk and jump flags,
 * regions and surface settings.
 */
using Godot;

namespace CalnoDex.World;

public readonly record struct SurfaceRegion(Vector2 Origin, Vector2 Normal, int Positive, int Negative);

public readonly record struct SurfacePush(float Speed, float Heading, bool Grounded, bool Airborne);

/// <summary>
/// Omitted trailing arguments give material 0, no slide, and a Push with zero speed and heading and
/// both flags false; the arrays' contents stay mutable despite readonly.
/// </summary>
public readonly record struct WalkTriangle(
    int[] Vertices,
    int[] Neighbours,
    bool Walkable,
    int BlockedClasses,
    bool JumpUpHill,
    int JumpBlockedClasses,
    SurfaceRegion[] Regions,
    int MaterialIndex = 0,
    float SlideSpeed = 0f,
    SurfacePush Push = default);
