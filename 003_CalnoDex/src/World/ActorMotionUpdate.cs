using Godot;

namespace CalnoDex.World;

/// <summary>
/// Immutable bag of optional mutations to apply to an
/// <see cref="ActorMotionController"/>.
/// </summary>
public readonly record struct ActorMotionUpdate(
    MotionComponents Velocity = default,
    MotionComponents Acceleration = default,
    MotionComponents AngularVelocity = default,
    MotionComponents AngularAcceleration = default,
    string VelocityFromActor = null,
    Vector3? VelocityRotation = null,
    bool? Local = null,
    MotionIntegration? Integration = null,
    float? HeadingOffset = null,
    Vector3? Destination = null,
    string DestinationFromActor = null,
    float? DestinationY = null,
    Vector3? DestinationOffset = null,
    bool MirrorDestinationX = false,
    bool CaptureDestination = false,
    int Ticks = 1,
    bool Ballistic = false,
    float PositionQuantum = 0.0f,
    bool GroundDestination = false,
    bool InitialVerticalStep = false,
    MotionComponents VelocityDelta = default,
    float? SpeedTowardDestination = null,
    float? VelocityScale = null,
    MotionComponents AccelerationDelta = default,
    float? SteeringRadians = null,
    float SteeringVelocityQuantum = 0.0f,
    float SteeringAngleQuantum = 0.0f,
    float? BallisticSpeed = null);
