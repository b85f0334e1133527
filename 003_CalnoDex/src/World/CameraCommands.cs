/*
 * Declares immutable positional records for camera commands; each derives from FieldCommand and
 * holds only parameters, so two commands with equal values compare equal.
 */
using Godot;
using CalnoDex.Data;

namespace CalnoDex.World;

public sealed record CameraStage(
    CameraPart Part,
    Vector3 Position) : FieldCommand;

public sealed record CameraSnap(
    CameraPart Part) : FieldCommand;

public sealed record CameraGuide(
    CameraPart Part,
    CameraPathKind Path,
    int Ease,
    float Frames) : FieldCommand
{
    /// <summary>
    /// These optional settings are init-only and can be set with an object initializer or a
    /// with-expression; any left unset stay zero, null or empty, except DistanceScale, which starts
    /// at 1.
    /// </summary>
    public int HeadingEase { get; init; }
    public int DistanceEase { get; init; }
    public int HeightEase { get; init; }
    public int Direction { get; init; }
    public float Turn { get; init; }
    public float DistanceScale { get; init; } = 1f;
    public float EndHeight { get; init; }
    public string Actor { get; init; } = "";
    public Node3D? Anchor { get; init; }
    /// <summary>
    /// Bone is nullable, so leaving it unset (null) stays distinct from bone index zero.
    /// </summary>
    public int? Bone { get; init; }
    public Vector3 Offset { get; init; }
}

public sealed record CameraStillWait(int Mask) : FieldCommand;

public sealed record CameraRollTo(
    float Angle,
    int Direction,
    int Ease,
    float Frames) : FieldCommand;

public sealed record CameraProjectionTo(
    float Value,
    int Ease,
    float Frames) : FieldCommand;

public sealed record CameraShake(
    int Cycles,
    float Amplitude,
    Vector3 EyeAxes,
    Vector3 TargetAxes,
    CameraShakeEnvelope Envelope,
    float Frames) : FieldCommand;
