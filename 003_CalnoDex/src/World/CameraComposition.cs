/*
 * Models camera motion as tick-driven pieces that callers advance by passing in the current tick.
 * CameraTrack moves a point or a scalar along an eased path or at constant speed.
 * CameraChannelTrack animates one scalar of a CameraFraming, whose Channel method hands out that
 * field by reference, the form the track's Advance writes into. CameraFraming.Begin clears any
 * earlier state, then records the eye, target and fitting; Moving reports whether any track or
 * binding in a group is still running. CameraResponse steps a position toward a goal in fixed
 * point, and CameraEase reshapes progress for the tracks.
 */
using Godot;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using CalnoDex.Flow;
using Environment = Godot.Environment;
using FileAccess = Godot.FileAccess;

namespace CalnoDex.World;

public sealed class CameraFitting {
	public Vector2 ReferenceSize { get; init; }

	public float ReferenceDistance { get; init; }

	public float MinimumDistance { get; init; }

	public string[] Actors { get; init; } = Array.Empty<string>();

	public bool VisibleOnly { get; init; } = true;

	public bool Snap;

	public float Radius { get; init; }

	public float Azimuth { get; init; }

	public float Elevation { get; init; }

	public float ProjectionQuantum { get; init; }

	public float Quantum { get; init; }

	public float Response { get; init; }

	public bool AllowEmpty { get; init; }

	public ulong? SelectionMask { get; set; }

	/// <summary>
	/// With no mask, every index inside Actors counts; with a mask, the bit at the index must also
	/// be set, and indices of 64 or more never count. For example, mask 0b101 includes 0 and 2 but
	/// not 1.
	/// </summary>
	public bool Includes(int index) {
		return index >= 0 && index < Actors.Length && (SelectionMask is not { } mask || index < 64 && (mask & 1UL << index) != 0);
	}
}

/// <summary>
/// One independently clocked channel of a camera reframe. A stepped follow advances once every <see cref="_period"/>
/// ticks by exactly the same per-step delta as an uninterrupted one, so it is the same transition, only spaced out.
/// </summary>
public struct CameraChannelTrack {
	private float _start;
	private float _end;
	private int _startTick;
	private CameraCurve _curve;
	private float _quantum;
	private int _group;
	private readonly int _duration;
	private readonly int _period;
	private readonly int _steps;
	private float _step;

	public bool Active;

	/// <summary>
	/// Duration and period are clamped to at least 1 so the divisions in Advance never hit zero.
	/// Steps is the whole number of periods in the duration: duration 4 with period 2 gives 2
	/// steps, and duration 0 still gives 1.
	/// </summary>
	public CameraChannelTrack(float start, float end, int tick, int duration, CameraCurve curve, float quantum, int period = 1, int group = 0) {
		_start = start;
		_end = end;
		_startTick = tick;
		_curve = curve;
		_quantum = quantum;
		_group = group;
		_step = 0.0f;
		_duration = Math.Max(1, duration);
		_period = Math.Max(1, period);
		_steps = Math.Max(1, duration / Math.Max(1, period));
		Active = true;
	}

	public readonly int Group => _group;

	/// <summary>A paused clock only keeps its tick abreast of the present, so the channel resumes where it left off.</summary>
	public void Advance(ref float current, int now, bool paused = false) {
		if (!Active)
			return;

		if (paused) {
			_startTick++;
			return;
		}

		// Approach recomputes its move at each period boundary as a fraction of the remaining gap,
		// so it slows as it closes in. Take start 0, end 10, steps 2, period 2: the first tick
		// takes delta 5 and moves 2.5, the next tick reaches 5, and the next boundary takes delta
		// 2.5 and moves 1.25 per tick.
		if (_curve == CameraCurve.Approach) {
			if ((now - _startTick - 1) % _period == 0) {
				float delta = (_end - current) / _steps;

				// The cast truncates toward zero: delta 0.7 with quantum 0.25 becomes 0.5. Once
				// the gap is smaller than one quantum, delta becomes zero and the branch below
				// snaps to the end.
				if (_quantum > 0.0f)
					delta = (int)(delta / _quantum) * _quantum;

				Active = !Mathf.IsZeroApprox(delta);
				_step = delta / _period;

				if (!Active) {
					current = _end;
					return;
				}
			}

			current += _step;

			// With one step, the whole gap is covered in a single period, so the track ends on the
			// first period boundary after its start.
			if (_steps == 1 && (now - _startTick) % _period == 0) {
				Active = false;
				return;
			}

			return;
		}

		// Linear lerps over the duration and Smoothstep eases in and out over it. They finish
		// when t reaches 1.
		float t = Math.Min(1.0f, (now - _startTick) / (float)_duration);

		current = Mathf.Lerp(_start, _end, _curve == CameraCurve.Smoothstep ? Mathf.SmoothStep(0.0f, 1.0f, t) : t);
		Active = t < 1.0f;
	}
}

public sealed class BackgroundLayer {
	public required ShaderMaterial Material;

	public string Resource = "";

	public MeshInstance3D View = null!;

	public float BaseTurns;

	public BackgroundMode Mode;

	public Curve? PitchTilt;

	public Vector2 UvVelocity;

	public Vector2 ReferenceSize;

	public float Distance;

	public float Height;

	public float Width;

	public float PixelHeight;

	public float Turns;

	public float DistanceScaleOffset;

	public float DistanceScaleStep;

	public float DistanceScaleLevels;

	public float DistanceScaleQuantum;

	public float GradientBandWidth = 64.0f;

	public int AngularSense = 1;

	public float? LowerAnchorScale;

	public Vector2? AngularPixels;

	public Vector2 AngularOffset;

	public float AngularOrigin;

	public bool AngularHidden;
}

/// <summary>One camera movement over a fixed tick count: an eased position or scalar, or a constant-speed piece.</summary>
public partial struct CameraTrack {
	public bool Active;

	public PresentationReceipt? Receipt;

	public CameraCompletion? Completed;

	/// <summary>
	/// The three constructors each set a different Kind, and each Advance overload accepts only the
	/// kinds it can drive, throwing on the rest.
	/// </summary>
	public readonly CameraTrackKind Kind;
	private readonly Vector3 _start;
	private readonly Vector3 _velocity;
	private Vector3 _end;

	public readonly bool FollowsStaged;
	private readonly float _scalarStart;
	private readonly float _scalarEnd;
	private readonly float _stopDistance;
	private readonly int _startTick;
	private readonly int _duration;
	private readonly bool _angle;
	private float _distance;
	private readonly CameraEase _ease;
	public readonly CameraPath Path;

	public CameraTrack(Vector3 start, Vector3 end, int tick, int duration, CameraEase ease = default, CameraPath path = default, bool followsStaged = false) {
		Kind = CameraTrackKind.Position;
		_start = start;
		_end = end;
		_startTick = tick;
		// Clamping the duration to at least 1 means progress is a plain division; a zero duration
		// reaches progress 1 one tick after the start.
		_duration = Math.Max(1, duration);
		_ease = ease;
		Path = path;
		FollowsStaged = followsStaged;
		Active = true;
	}

	/// <summary>Moves an in-flight destination.</summary>
	public void Retarget(Vector3 end) => _end = end;

	public CameraTrack(float start, float end, int tick, int duration, bool angle = false, CameraEase ease = default) {
		Kind = CameraTrackKind.Scalar;
		_scalarStart = start;
		_scalarEnd = end;
		_startTick = tick;
		_duration = Math.Max(1, duration);
		_angle = angle;
		_ease = ease;
		Active = true;
	}

	public float Progress(int tick) => Math.Min(1.0f, (tick - _startTick) / (float)_duration);

	/// <summary>A constant-speed piece that stops within the stop distance, once it moves away from the goal, or when its ticks run out.</summary>
	public CameraTrack(Vector3 goal, Vector3 velocity, float distance, float stopDistance, int tick, int duration) {
		Kind = CameraTrackKind.Motion;
		_end = goal;
		_velocity = velocity;
		_distance = distance;
		_stopDistance = Math.Max(0.0f, stopDistance);
		_startTick = tick;
		_duration = Math.Max(1, duration);
		Active = true;
	}

	/// <summary>
	/// The position-path branch passes zero vectors as the other point and the actor. A Motion
	/// track moves velocity divided by hz on each call, so velocity is in units per second when hz
	/// is the call rate.
	/// </summary>
	public bool Advance(ref Vector3 point, int tick, double hz) {
		if (!Active)
			return false;

		if (Kind == CameraTrackKind.Scalar)
			throw new InvalidOperationException("A scalar camera track cannot change a position.");

		bool done;

		if (Kind == CameraTrackKind.Motion) {
			if (!double.IsFinite(hz) || hz <= 0.0)
				throw new ArgumentOutOfRangeException(nameof(hz));

			// A piece already within its stop distance stops without moving.
			done = _distance <= _stopDistance;

			if (!done)
				point += _velocity / (float)hz;

				float remaining = point.DistanceTo(_end);

				// Growing distance means the step overshot or the goal moved away, so the piece
				// stops rather than chase it.
				done |= remaining <= _stopDistance || remaining > _distance || tick - _startTick >= _duration;
				_distance = remaining;
		} else {
			float progress = Math.Min(1.0f, (tick - _startTick) / (float)_duration);
			point = Place(progress, point, default, default);
			done = progress >= 1.0f;
		}

		if (done)
			Active = false;

		return done;
	}

	/// <summary>
	/// The point at a progress along the path. Line eases straight from start to end. Radius swings
	/// around the live other point and Orbit around the one copied at the start (the way Direction
	/// gives, 0 the short way), easing heading, horizontal distance and height apart. Turn swings
	/// around the other point by Turn radians, scaling its distance to DistanceScale and raising it
	/// by EndHeight; ActorFromStart does the same around the actor and ActorReverse turns back.
	/// Follow and Actor ease to the other point or the actor, plus Offset. Parabola arcs through
	/// the copied other point, Bend swings around it, and Scroll slides along as the other point
	/// moves away from it.
	/// </summary>
	private readonly Vector3 Place(float progress, Vector3 point, Vector3 other, Vector3 actor) {
		// The path's own Heading, Distance and Height eases are applied to this already-eased t,
		// so the two easings compound.
		float t = _ease.Apply(progress);
		switch (Path.Kind) {
			case CameraPathKind.Radius:
				return Around(other, t, 0);
			case CameraPathKind.Orbit:
				return Around(Path.Other, t, Path.Direction);
			case CameraPathKind.Turn:
				return Swing(other, t, Path.Turn);
			case CameraPathKind.ActorFromStart:
				return Swing(actor, t, Path.Turn);
			case CameraPathKind.ActorReverse:
				return Swing(actor, t, -Path.Turn);
			case CameraPathKind.Follow:
				return _start.Lerp(other + Path.Offset, t);
			case CameraPathKind.Actor:
				return _start.Lerp(actor + Path.Offset, t);
			case CameraPathKind.Parabola:
				// Quadratic Bézier weights: (1-t)², 2t(1-t) and t². At t = 0.5 the result is a
				// quarter of start, half of Other and a quarter of end.
				return _start * ((1.0f - t) * (1.0f - t)) + Path.Other * (2.0f * t * (1.0f - t)) + _end * (t * t);
			case CameraPathKind.Bend: {
				Vector3 from = _start - Path.Other, to = _end - Path.Other;
				// When either end sits on the pivot it has no direction to slerp from, so the
				// piece falls back to a straight line.
				if (from.IsZeroApprox() || to.IsZeroApprox())
					return _start.Lerp(_end, t);
				return Path.Other + from.Normalized().Slerp(to.Normalized(), t) * Mathf.Lerp(from.Length(), to.Length(), t);
			}
			case CameraPathKind.Scroll:
				// The straight line is shifted by how far the live other point has moved from the
				// copied one.
				return _start.Lerp(_end, t) + other - Path.Other;
			default:
				return _start.Lerp(_end, t);
		}
	}

	private readonly Vector3 Around(Vector3 pivot, float t, int direction) {
		Vector3 from = _start - pivot, to = _end - pivot;
		// Heading is measured from +Z toward +X, matching Cylinder, which puts sin(heading) on X
		// and cos(heading) on Z.
		float heading = Mathf.Atan2(from.X, from.Z);
		float turn = Mathf.Wrap(Mathf.Atan2(to.X, to.Z) - heading, -Mathf.Pi, Mathf.Pi);
		// Direction forces the sense of the swing. A quarter turn clockwise (-π/2) becomes 3π/2
		// when direction is positive, so the camera goes the long way round.
		if (direction > 0 && turn < 0.0f)
			turn += Mathf.Tau;
		else if (direction < 0 && turn > 0.0f)
			turn -= Mathf.Tau;
		float distance = Mathf.Lerp(new Vector2(from.X, from.Z).Length(), new Vector2(to.X, to.Z).Length(), Path.Distance.Apply(t));
		return Cylinder(pivot, heading + turn * Path.Heading.Apply(t), distance, Mathf.Lerp(from.Y, to.Y, Path.Height.Apply(t)));
	}

	private readonly Vector3 Swing(Vector3 pivot, float t, float turn) {
		Vector3 from = _start - pivot;
		// The horizontal distance scales from 1 toward DistanceScale, so the default of 1 keeps
		// the distance. Height starts at the start's offset and gains EndHeight by the end.
		float distance = new Vector2(from.X, from.Z).Length() * Mathf.Lerp(1.0f, Path.DistanceScale, Path.Distance.Apply(t));
		return Cylinder(pivot, Mathf.Atan2(from.X, from.Z) + turn * Path.Heading.Apply(t), distance, from.Y + Path.EndHeight * Path.Height.Apply(t));
	}

	private static Vector3 Cylinder(Vector3 pivot, float heading, float distance, float height) =>
		pivot + new Vector3(Mathf.Sin(heading) * distance, height, Mathf.Cos(heading) * distance);

	/// <summary>Advances a position track along its path; true once it arrives.</summary>
	public bool Advance(ref Vector3 point, int tick, Vector3 other, Vector3 actor) {
		if (!Active)
			return false;

		if (Kind != CameraTrackKind.Position)
			throw new InvalidOperationException("Only a position camera track has a path.");

		float progress = Math.Min(1.0f, (tick - _startTick) / (float)_duration);
		point = Place(progress, point, other, actor);

		if (progress >= 1.0f) {
			Active = false;
			return true;
		}

		return false;
	}

	public bool Advance(ref float value, int tick) {
		if (!Active)
			return false;

		if (Kind != CameraTrackKind.Scalar)
			throw new InvalidOperationException("A position camera track cannot change a scalar.");

		float progress = Math.Min(1.0f, (tick - _startTick) / (float)_duration);
		float eased = _ease.Apply(progress);
		// An angle track uses LerpAngle, which takes the shorter way around. From 350° to 10° it
		// passes through 0°, not 180°.
		value = _angle ? Mathf.LerpAngle(_scalarStart, _scalarEnd, eased) : Mathf.Lerp(_scalarStart, _scalarEnd, eased);

		if (progress >= 1.0f) {
			Active = false;
			return true;
		}

		return false;
	}
}

public sealed class CameraFraming {
	public bool Active;
	public bool HoldChannelsOnce;
	public Vector3 SavedEye;
	public Vector3 SavedTarget;
	public CameraFitting SavedFit = null!;
	public float Heading;
	public float TargetHeading;
	public float Pitch;
	public float Distance;
	public float TargetDistance;
	public float TargetHeight;
	public float EyeHeight;
	/// <summary>
	/// Holds one track per CameraChannel value, each driving the field that Channel returns for it.
	/// </summary>
	public CameraChannelTrack[] Tracks { get; } = new CameraChannelTrack[7];
	public CameraBinding[] Bindings { get; } = new CameraBinding[2];

	/// <summary>
	/// A group counts as moving while any of its tracks is active or any of its bindings is active
	/// and unsettled. An inactive framing never reports motion.
	/// </summary>
	public bool Moving(int group) {
		if (!Active)
			return false;

		foreach (CameraChannelTrack track in Tracks)
			if (track.Active && track.Group == group)
				return true;

		foreach (CameraBinding binding in Bindings)
			if (binding.Active && !binding.Settled && binding.Group == group)
				return true;

		return false;
	}

	public ref float Channel(CameraChannel channel) {
		switch (channel) {
			case CameraChannel.Heading:
				return ref Heading;
			case CameraChannel.TargetHeading:
				return ref TargetHeading;
			case CameraChannel.Pitch:
				return ref Pitch;
			case CameraChannel.Distance:
				return ref Distance;
			case CameraChannel.TargetDistance:
				return ref TargetDistance;
			case CameraChannel.TargetHeight:
				return ref TargetHeight;
			case CameraChannel.EyeHeight:
				return ref EyeHeight;
			default:
				throw new ArgumentOutOfRangeException(nameof(channel));
		}
	}

	/// <summary>
	/// Reset runs first so tracks and bindings from an earlier framing cannot keep running. Heading
	/// and its target start at the eye-to-target direction, measured the same way as in
	/// CameraTrack.
	/// </summary>
	public void Begin(Vector3 eye, Vector3 target, CameraFitting fitting) {
		Reset();
		Active = true;
		SavedEye = eye;
		SavedTarget = target;
		SavedFit = fitting;

		Vector3 view = target - eye;
		Heading = TargetHeading = Mathf.Atan2(view.X, view.Z);
	}

	public void Reset() {
		Active = false;
		HoldChannelsOnce = false;
		SavedFit = null!;
		Heading = TargetHeading = Pitch = Distance = TargetDistance = TargetHeight = EyeHeight = 0.0f;
		Array.Clear(Tracks);
		Array.Clear(Bindings);
	}
}

public readonly struct CameraResponse {
	public readonly int Rate;

	public readonly double Quantum;
	public readonly int FractionBits;
	public readonly bool InvertY;

	public bool Enabled => Rate != 0;

	public CameraResponse(int rate, double quantum, int fractionBits = 16, bool invertY = false) {
		// A zero rate is rejected because Enabled treats zero as "off", and Advance divides by the
		// rate. Every invalid argument is reported against rate.
		if (rate == 0 || rate < short.MinValue || rate > ushort.MaxValue || !double.IsFinite(quantum) || quantum <= 0.0 || fractionBits < 0 || fractionBits > 24)
			throw new ArgumentOutOfRangeException(nameof(rate));

		Rate = rate;
		Quantum = quantum;
		FractionBits = fractionBits;
		InvertY = invertY;
	}

	/// <summary>
	/// When disabled, the position jumps straight to the goal. Otherwise each axis is scaled to
	/// fixed point with FractionBits fraction bits per quantum and moves by 1/Rate of its gap. Take
	/// quantum 1, 16 bits and rate 4: from 0 toward 10 it moves to 2.5, then to 4.375.
	/// </summary>
	public void Advance(ref Vector3 position, Vector3 goal) {
		if (!Enabled) {
			position = goal;
			return;
		}

		double scale = 1L << FractionBits;

		for (int axis = 0; axis < 3; axis++) {
			// With InvertY, the Y axis is negated before the integer arithmetic and negated back
			// afterwards, so rounding and the shift work on the flipped value.
			double sign = axis == 1 && InvertY ? -1.0 : 1.0;
			int actual = (int)(long)Math.Round(position[axis] * sign / Quantum * scale, MidpointRounding.AwayFromZero);
			int target = (int)(long)Math.Round(goal[axis] * sign / Quantum * scale, MidpointRounding.AwayFromZero);
			int delta = target - actual;
			int step = delta >> FractionBits;

			// An axis moves only while its whole-quantum parts differ and the whole-quantum gap is
			// at least the rate in magnitude. The shift floors negative gaps, so a gap under the
			// rate leaves that axis where it is.
			if (actual >> FractionBits != target >> FractionBits && step * step >= Rate * Rate) {
				actual += (int)((long)delta / Rate);
				position[axis] = (float)(actual / scale * Quantum * sign);
			}
		}
	}
}

/// <summary>An easing selector: a shape, applied after a positive power sharpens or a negative power softens the progress once per step.</summary>
public readonly record struct CameraEase(CameraEaseShape Shape = CameraEaseShape.Linear, int Power = 0) {
	/// <summary>
	/// A positive power squares t once per step, so power 2 gives t⁴. A negative power uses
	/// 1-(1-t)², which eases out instead. Every branch keeps 0 at 0 and 1 at 1. Example: t = 0.5
	/// with power 1 gives 0.25, and InOut then gives about 0.146.
	/// </summary>
	public float Apply(float t) {
		for (int step = 0; step < Math.Abs(Power); step++)
			t = Power > 0 ? t * t : 1.0f - (1.0f - t) * (1.0f - t);

		return Shape switch {
			CameraEaseShape.Out => Mathf.Sin(t * Mathf.Pi / 2.0f),
			CameraEaseShape.InOut => (1.0f - Mathf.Cos(t * Mathf.Pi)) / 2.0f,
			CameraEaseShape.In => 1.0f - Mathf.Cos(t * Mathf.Pi / 2.0f),
			_ => t,
		};
	}
}

/// <summary>
/// The defaults describe a straight line with linear easing. DistanceScale 1 and EndHeight 0 leave
/// a Turn path's distance and height unchanged.
/// </summary>
public readonly record struct CameraPath(CameraPathKind Kind = CameraPathKind.Line, Vector3 Other = default, CameraEase Heading = default, CameraEase Distance = default, CameraEase Height = default, int Direction = 0, float Turn = 0.0f, float DistanceScale = 1.0f, float EndHeight = 0.0f, string Actor = "", Node3D Anchor = null!, Vector3 Offset = default);

public record struct CameraPoint(Vector3 Start, Vector3 End);
