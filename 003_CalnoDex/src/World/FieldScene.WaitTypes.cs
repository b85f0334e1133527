/*
 * Holds the nested state types FieldScene keeps for pending waits on actor conditions, screen
 * distortions and rigs; each of them carries a PresentationReceipt, a completion value and
 * Previous/Next integers. It also declares three event-handler delegate signatures and a public
 * result record for actor conditions.
 */
using Godot;
using CalnoDex.Flow;

namespace CalnoDex.World;

public partial class FieldScene : Node3D
{
    /// <summary>
    /// This is a mutable struct with public fields. A copy read from a collection or a local has to
    /// be stored back, or changes to its fields are lost.
    /// </summary>
    private struct ActorConditionWait
    {
        public PresentationReceipt Receipt;
        public ActorConditionCompletion Completed;
        public string Actor;
        public string Target;
        public Node3D Source;
        public Node3D Destination;
        public bool Distance;
        public bool OrIncreasing;
        public bool OutsideSurfaceContact;
        public MotionMeasure Measure;
        public ThresholdCondition Threshold;
        public int Layer;
        public int Period;
        public int Previous;
        public int Next;
        public PositionAxes Axes;
        public Vector3 Position;
        public float Quantum;
        public float PreviousDistance;
    }

    public delegate void AnimationMarkerEventHandler(string actor, string marker);

    private struct DistortionWait
    {
        public PresentationReceipt Receipt;
        public ScreenDistortionCompletion Completed;
        public int Previous;
        public int Next;
    }

    public delegate void InteractionRequestedEventHandler(string actor, bool contact);

    public delegate void PresentationFailedEventHandler(string detail);

    private struct RigWait
    {
        public RigInstance Rig;
        public RigWaitMode Mode;
        public PresentationReceipt Receipt;
        public RigCompletion Completed;
        public int Previous;
        public int Next;
        public ulong Sequence;
    }
}

/// <summary>
/// As a readonly record struct, it cannot be changed after it is built, and two instances are equal
/// when their Value, ActorTick and End match.
/// </summary>
public readonly record struct ActorConditionResult(
    float Value,
    int ActorTick,
    ActorConditionEnd End
);
