/*
 * Holds the per-rig state of a Godot 3D node: its identity, drawing height, animation player and
 * program table, plus bookkeeping for queued programs, clip sequences, root motion, pose
 * transitions and procedural node tracks. RigNodeTrack drives one Vector3 channel of a node.
 * Advance produces the next discrete state along a curve, and Apply writes a blend between the
 * Current and Next states, weighted by Phase over Period, so the two act as consecutive keys.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace CalnoDex.World;

public partial class RigInstance : Node3D
{

	public string Actor { get; internal set; } = "";
	public string Bank { get; internal set; } = "";
	public float DrawingHeight { get; set; }
	public Node3D? DrawingScale { get; set; }
	/// <summary>
	/// With DrawingHeight 2 and a DrawingScale node scaled 1.5 on Y this gives 3; without a scale
	/// node the factor is 1.
	/// </summary>
	public float CurrentDrawingHeight => DrawingHeight * (DrawingScale?.Scale.Y ?? 1);
	public bool FollowTerrain { get; internal set; } = false;
	public AnimationPlayer? Player { get; internal set; }
	public IReadOnlyDictionary<string, RigAnimation> Programs { get; internal set; } = new Dictionary<string, RigAnimation>();

	internal Node3D? HeadingNode;
	internal float HeadingOffset;
	internal bool AnimationOwnsHeading;

	internal readonly Dictionary<string, Node3D> Anchors = [];
	internal readonly List<StandardMaterial3D> Materials = [];
	internal readonly HashSet<RigAnimation> Animations = [];
	internal readonly Dictionary<StringName, Animation> Clips = [];
	internal readonly Dictionary<string, Node3D[]> PoseNodes = [];
	internal RigRibbon[] Ribbons = [];
	internal Node3D? Model;
	// A single pending slot, not a queue: only the latest bind survives.
	internal RigAnimation? Queued;
	internal readonly RigSequence Sequence = new() { Clips = [] };
	internal readonly RigRootMotionState Motion = new() { Deltas = [] };
	internal readonly RigPoseTransition Pose = new();
	internal Transform3D ModelRest;
	internal readonly List<RigNodeTrack> NodeTracks = [];
}

// Timed transition between two captured poses.
sealed class RigPoseTransition
{
	public Node3D[] Nodes = [];
	public Transform3D[] Start = [];
	public Transform3D[] Target = [];
	public float Elapsed;
	public float Duration;
	public float Limit;
	public EulerOrder Order;
	public Vector3[] Angles = [];
	public Vector3[] Destination = [];
	public bool Relative;
	public bool ResumeClip;
}

public readonly record struct RigNodeTrackRequest(
	string Node,
	RigNodeChannel Channel,
	RigNodeCurve Curve,
	Vector3 Start,
	Vector3 End,
	int Steps,
	int Period = 1,
	bool RelativeStart = false,
	bool RelativeEnd = false,
	bool Continue = false,
	EulerOrder Order = default,
	float Quantum = 0);

sealed class RigNodeTrack
{
	public Node3D Node = null!;
	public RigNodeChannel Channel;
	public RigNodeCurve Curve;
	public EulerOrder Order;
	public Vector3 Start, End;
	public int Steps;
	public float Period;
	public float Phase;
	public float Quantum;
	// Restart-at-start loop
	public bool Continue;
	public RigNodeTrackState Current;
	public RigNodeTrackState Next;

	/// <summary>
	/// Rounds toward zero to a multiple of Quantum, and a Quantum of 0 or less disables it. The
	/// 0.001 nudge away from zero stops float error from losing a step; with Quantum 0.5, 1.4999
	/// becomes 3.0009 quanta, so it truncates to 3 and yields 1.5.
	/// </summary>
	float Truncate(float value) => Quantum > 0
		? (float)Math.Truncate(value / Quantum + Math.Sign(value) * 0.001) * Quantum
		: value;

	Vector3 Truncate(Vector3 value) => new(
		Truncate(value.X),
		Truncate(value.Y),
		Truncate(value.Z));

	public RigNodeTrackState Advance(RigNodeTrackState state)
	{
		// Restarted is cleared on every call, so it flags only the single step on which a loop
		// wrapped.
		state.Restarted = false;
		if (state.Held)
			return state;
		switch (Curve)
		{
			case RigNodeCurve.Linear:
			case RigNodeCurve.Decelerate:
				// Once Steps is reached, the track either freezes (Held) or, if Continue is set,
				// jumps back to Start.
				if (state.Step == Steps)
				{
					if (!Continue)
					{
						state.Held = true;
						return state;
					}
					state.Step = 0;
					state.Value = Start;
					state.Restarted = true;
					return state;
				}
				state.Step++;
				// Computed from Start each step rather than accumulated, so truncation error never
				// builds up; e.g. Start 0, End 10, Steps 4 gives 2.5, 5, 7.5, 10. Decelerate covers
				// 1 - (1 - step / Steps)² of the way instead: 4.375, 7.5, 9.375, 10.
				state.Value = Start + Truncate(Curve == RigNodeCurve.Decelerate
					? (End - Start) * (state.Step * (2f * Steps - state.Step) / ((float)Steps * Steps))
					: (End - Start) * state.Step / Steps);
				return state;
			case RigNodeCurve.Approach:
				// Moves a fixed 1/Steps fraction of the remaining distance, so progress shrinks
				// geometrically: Start 0, End 10, Steps 4 gives 2.5, then 4.375. When the
				// truncated step becomes zero, it snaps to End and holds.
				Vector3 delta = Truncate((End - state.Value) / Steps);
				if (delta == Vector3.Zero)
				{
					state.Value = End;
					state.Held = true;
				}
				else
					state.Value += delta;
				return state;
			// Change acts as acceleration and Rate as velocity. After Steps steps a continuing
			// track zeroes Change, so it keeps moving at a constant Rate.
			default:
				if (state.Step == Steps)
				{
					if (!Continue)
					{
						state.Held = true;
						return state;
					}
					state.Change = Vector3.Zero;
				}
				else
					state.Step++;
				state.Rate += state.Change;
				state.Value += state.Rate;
				return state;
		}
	}

	// Write the phase-mixed value through the authored representation.
	public void Apply()
	{
		// A restarted state is discontinuous: present state wins
		// instead of joining it backward toward its predecessor.
		Vector3 value = Next.Restarted || Current.Held
			? Current.Value
			: Current.Value.Lerp(Next.Value, Math.Clamp(Phase / Period, 0f, 1f));
		switch (Channel)
		{
			case RigNodeChannel.Position:
				Node.Position = value;
				break;
			case RigNodeChannel.Scale:
				Node.Scale = value;
				break;
			// FromEuler yields an unscaled basis, so the node's existing per-axis scale is
			// reapplied to each column to keep the rotation from resetting the scale.
			default:
				Vector3 scale = Node.Basis.Scale;
				Basis basis = Basis.FromEuler(value, Order);
				basis.X *= scale.X;
				basis.Y *= scale.Y;
				basis.Z *= scale.Z;
				Node.Basis = basis;
				break;
		}
	}
}
