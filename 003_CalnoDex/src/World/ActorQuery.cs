using Godot;
using CalnoDex.Flow;

namespace CalnoDex.World;

/// <summary>
/// A predicate over nearest actor distance.
/// </summary>
public readonly record struct ActorDistanceCondition(
    ThresholdCondition Threshold,
    string? Target = null,
    Vector3? Position = null,
    bool MotionDestination = false,
    int Period = 1,
    PositionAxes Axes = PositionAxes.Xyz,
    float Quantum = 0.0f,
    bool OrIncreasing = false);

/// <summary>
/// Facing angle in radians paired with a precomputed sector index; both are stored as given, with
/// no normalisation or range check here.
/// </summary>
public readonly record struct ActorFacing(float Radians, int Sector);

/// <summary>
/// Position and Target default to zero and empty, so which field applies is decided by Kind alone.
/// </summary>
public readonly record struct ActorAim(
    ActorAimKind Kind,
    Vector3 Position = default,
    string Target = "");

/// <summary>
/// A decoded request for a model or actor to rotate or turn towards a target.
/// </summary>
public readonly record struct ActorAimMotion(
    double? Rate = null,
    int Ticks = 0,
    double DistanceRate = 0.0,
    double DistanceGrowth = 0.0,
    double DistanceBias = 0.0,
    bool Away = false);

/// <summary>
/// Eye and look target for a camera.
/// </summary>
public readonly record struct CameraCapture(Vector3 Eye, Vector3 Target);
