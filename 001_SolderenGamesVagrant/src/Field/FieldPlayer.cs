/*
 * Drives one field actor body frame by frame as a small state machine: on the ground it walks or
 * runs with wall, step and crowd checks, and it can also crouch, jump, fall and climb onto ledges.
 * Step is meant to be called once per frame; it dispatches on the current state and, only when
 * grounded, moves the body, settles it onto the floor and picks a looping animation. Floor heights
 * come from the supplied floor function, where a larger Y is lower, so a ledge above the actor has
 * a smaller Y. Jumps and falls share the air step, which can hand over to a climb, and both end
 * back on the ground.
 */
using System;
using System.Numerics;

namespace Solderen.Games.Vagrant.Field;

public sealed class FieldPlayer
{
	/// <summary>
	/// Rows are indexed by jump type (0 standing, 1 walking, 2 running); column 0 plays at launch,
	/// 1 near the apex, 2 while descending and 3 on landing.
	/// </summary>
	private static readonly int[][] JumpAnimations = [[44, 49, 45, 46], [48, 49, 50, 51], [53, 54, 55, 56]];

	public const float Radius = 53;
	/// <summary>
	/// A floor more than this far above the actor counts as a wall; smaller rises are eased up by
	/// Settle.
	/// </summary>
	public const float StepHeight = 96;
	/// <summary>
	/// Drops of at least this start a fall, and Climb divides the ledge height by it to count
	/// steps.
	/// </summary>
	public const float FallHeight = 64;
	public const int Idle = 1, Walk = 13, Run = 19, Stop = 6, Crouch = 47;
	private readonly IFieldActorBody _actor;
	private readonly Func<Vector3, float?> _floor;
	private readonly Func<Vector3, bool> _stairs;
	private State _state;
	private int _frames;
	private int _jumpType;
	/// <summary>
	/// Consecutive frames spent pushing toward a climbable ledge; a climb is tried from the eighth.
	/// </summary>
	private int _push;
	/// <summary>
	/// Consecutive frames spent facing a drop of 256 or more; the move is held back for the first
	/// seven.
	/// </summary>
	private int _edge;
	private Vector3 _velocity;
	private Vector3 _climbFrom;
	private Vector3 _climbTo;
	private int _climbFrames;
	private int _climbTotal;
	private int _airAnimation;
	/// <summary>
	/// Vertical speed per frame, where negative rises; it grows by 3 each frame, so a jump starting
	/// at -30 peaks after ten frames.
	/// </summary>
	private float _airVertical;
	/// <summary>
	/// Last known floor under the airborne actor, used where the floor function returns null.
	/// </summary>
	private float _airFloor;
	private float _heading = -1;
	/// <summary>
	/// -1 means nothing is cached, so Animate restarts the looping animation on the next grounded
	/// frame.
	/// </summary>
	private int _animation = -1;
	private string _set = "base";
	public bool Moving { get; private set; }
	public bool Busy => _state != State.Ground;
	public float Pace = 1;
	public float WalkSpeed = 9;
	public float RunSpeed = 18;
	public bool Climbs = true;
	public bool Animates = true;
	/// <summary>Tells whether the actor would be crowded at the given position.</summary>
	public Func<IFieldActorBody, Vector3, bool>? Crowded;
	/// <summary>Ceiling height at the given field coordinate.</summary>
	public Func<int, int, int>? Ceiling;
	public bool Turns = true;
	public string Set
	{
		get => _set;
		set
		{
			if (_set != value)
			{
				_set = value;
				// Clearing the cached animation makes the next grounded frame replay it from the
				// new set.
				_animation = -1;
			}
		}
	}
	public FieldPlayer(IFieldActorBody actor, Func<Vector3, float?> floor, Func<Vector3, bool>? stairs = null)
	{
		_actor = actor;
		_floor = floor;
		_stairs = stairs ?? (_ => false);
	}

	public void Halt()
	{
		Moving = false;
		// Turning over zero frames stops any turn in progress at the current facing.
		_actor.TurnOver(_actor.Facing, 0);
		_heading = -1;
		_animation = -1;
		_push = _edge = 0;
	}

	public void Step(float? heading, bool walk, bool jump = false, float? facing = null)
	{
		Moving = heading != null;
		float speed = (walk ? WalkSpeed : RunSpeed) * Pace;
		switch (_state)
		{
			case State.Climb:
				StepClimb();
				return;
			case State.Crouch:
				// A standing jump launches once the five crouch frames count down.
				if (--_frames <= 0) Launch(0, Vector3.Zero);
				return;
			case State.Air:
				if (heading is { } airDirection)
				{
					Face(airDirection);
					// Air steering is capped at 31 per frame and a walking jump keeps walk speed,
					// so a running jump at default settings moves 18 per frame.
					_velocity = Motion(airDirection, Math.Min(31, _jumpType == 1 ? WalkSpeed * Pace : speed));
				}
				else _velocity = Vector3.Zero;
				StepAir();
				return;
		}
		if (heading != null)
		{
			if (Turns) Face(facing ?? heading.Value);
		}
		if (jump)
		{
			// A moving jump launches at once as type 1 or 2; a standing jump crouches first.
			if (heading != null) Launch(walk ? 1 : 2, Motion(heading.Value, speed));
			else
			{
				_state = State.Crouch;
				_frames = 5;
				if (Animates)
					_actor.Animate($"{_set}_{Crouch}", 4);
				_animation = -1;
			}
			return;
		}
		if (heading != null) Move(Motion(heading.Value, speed));
		else _edge = _push = 0;
		if (_state != State.Ground) return;
		Settle();
		Animate(walk);

		// Heading uses 4096 units per full turn: 0 moves along -Z and 1024 along -X, scaled by
		// pace.
		static Vector3 Motion(float direction, float pace)
		{
			float angle = direction * MathF.PI * 2 / 4096;
			return new Vector3(-MathF.Sin(angle), 0, -MathF.Cos(angle)) * pace;
		}
	}

	private void Launch(int type, Vector3 velocity)
	{
		_state = State.Air;
		_jumpType = type;
		_velocity = velocity;
		_frames = 0;
		_airVertical = -30;
		_airFloor = _actor.Position.Y;
		_airAnimation = 0;
		if (Animates)
			_actor.Animate($"{_set}_{JumpAnimations[type][0]}", 4);
		_animation = -1;
	}

	private static Vector3 Normalize(Vector3 v)
	{
		float length = v.Length();
		return length > 0 ? v / length : Vector3.Zero;
	}

	/// <summary>One frame of a jump.</summary>
	private void StepAir()
	{
		_airVertical += 3;
		Vector3 before = _actor.Position;
		// While rising, if the head, 192 above the feet, would pass the ceiling, the vertical
		// speed is reversed so the actor falls back.
		if (_airVertical < 0 && Ceiling != null
			&& before.Y + _airVertical - 192 < Ceiling((int)before.X, (int)before.Z))
			_airVertical = -_airVertical;
		Vector3 at = before + _velocity;
		if (_velocity != Vector3.Zero)
		{
			Vector3 direction = Normalize(_velocity);
			float? ahead = _floor(at + direction * Radius);
			// Horizontal motion is cancelled when the floor one radius ahead is missing or more
			// than 32 higher, unless the landing point is stairs; a ledge 33 to 255 higher is
			// first offered to Climb.
			if (ahead is not { } airHigh || before.Y - airHigh > 32 && !_stairs(at))
			{
				if (ahead is { } airLow && before.Y - airLow is > 32 and <= 255 && Climb(at, airLow, direction))
					return;
				at = before;
			}
		}
		at.Y = before.Y + _airVertical;
		// Without floor under the new spot the actor keeps its old X and Z and moves only
		// vertically.
		if (_floor(at) == null) at = before with { Y = at.Y };
		float airY = _floor(at) ?? _airFloor;
		_airFloor = airY;
		float surface = airY;
		// Speeds within 9 of zero count as the apex and faster falling as descent; index 0 never
		// replays since Launch already started it.
		int animation = Math.Abs(_airVertical) <= 9 ? 1 : _airVertical > 9 ? 2 : 0;
		if (animation != _airAnimation && animation > 0)
		{
			_airAnimation = animation;
			if (Animates)
				_actor.Animate($"{_set}_{JumpAnimations[_jumpType][animation]}", animation == 1 ? 16 : 8);
		}
		// Landing needs downward speed, so a rising actor passing a floor level is not snapped
		// onto it.
		if (_airVertical > 0 && at.Y >= surface)
		{
			_actor.Position = at with { Y = surface };
			_state = State.Ground;
			if (Animates)
				_actor.Animate($"{_set}_{JumpAnimations[_jumpType][3]}", 8);
			if (Animates)
				_actor.Queue($"{_set}_{Idle}", 8);
			_animation = Idle;
		}
		else _actor.Position = at;
	}

	private bool Climb(Vector3 at, float ledge, Vector3 direction)
	{
		float height = _actor.Position.Y - ledge;
		if (height > FallHeight * 4 || !Climbs) return false;
		float progress = 0;
		// Candidate distances fan out from 61 in steps of 4 (61, 57, 65, 53, 69, ...), limited to
		// 1..93, and the first spot whose floor equals the ledge height exactly becomes the
		// target.
		for (float step = 0; step <= 57 && progress == 0; step += 4)
			foreach (float distance in (float[])[61 - step, 61 + step])
				if (distance > 0 && distance <= 93 && _floor((at + direction * distance) with { Y = ledge }) == ledge)
				{
					progress = distance;
					break;
				}
		if (progress == 0) return false;
		int steps = (int)Math.Ceiling(height / FallHeight);
		_climbFrom = _actor.Position;
		_climbTo = (at + direction * progress) with { Y = ledge };
		// Duration is 8 frames per 64 of height, capped at 28: a 100-high ledge gives 2 steps and
		// 16 frames, while 200 gives 4 steps, 28 frames and a queued follow-up animation.
		_climbFrames = _climbTotal = steps >= 4 ? 28 : steps * 8;
		_state = State.Climb;
		if (Animates)
			_actor.Animate($"{_set}_{(steps >= 4 ? 41 : steps == 3 ? 39 : 36)}", 4);
		if (steps >= 4 && Animates)
			_actor.Queue($"{_set}_39", 4);
		_animation = -1;
		return true;
	}

	private void StepClimb()
	{
		_climbFrames--;
		// The first half of the frames lifts the actor to the ledge height and the second half
		// carries it across; with 16 frames, frame 8 is fully raised but not yet moved forward.
		float raw = 1 - (float)_climbFrames / _climbTotal;
		Vector3 p = Vector3.Lerp(_climbFrom, _climbTo, Math.Clamp(raw * 2 - 1, 0, 1));
		p.Y = _climbFrom.Y + (_climbTo.Y - _climbFrom.Y) * Math.Min(1, raw * 2);
		_actor.Position = p;
		if (_climbFrames > 0) return;
		_actor.Position = _climbTo;
		_state = State.Ground;
		_push = 0;
		if (Animates)
			_actor.Animate($"{_set}_{Idle}", 8, once: false);
		_animation = Idle;
	}

	private void Face(float heading)
	{
		// Repeating the same heading does not restart the 12-frame turn.
		if (heading == _heading) return;
		_heading = heading;
		_actor.TurnOver(heading, 12);
	}

	private void Move(Vector3 motion)
	{
		Vector3 at = _actor.Position;
		Vector3 h = Normalize(motion);
		// Probes 57 beyond the step's end to spot ledges and drops before reaching them.
		Vector3 aheadtest = at + motion + h * 57;
		if (_floor(aheadtest) is { } high)
		{
			if (at.Y - high is > StepHeight and <= 256 && !_stairs(aheadtest))
			{
				// Only after eight frames of pushing into a ledge 97 to 256 higher does the actor
				// try to climb; stairs there never count.
				if (++_push >= 8 && Climb(at, high, h)) return;
			}
			else _push = 0;
			float height = high - at.Y;
			// A floor 256 or more below holds the actor back for seven frames; on the eighth it
			// may step off.
			if (height >= 256 && ++_edge < 8) return;
			if (height < 256) _edge = 0;
		}
		// The second pass retries with blocked axes zeroed so the actor slides along walls; if
		// both are blocked the motion becomes zero and the loop ends.
		for (int pass = 0; pass < 2 && motion != Vector3.Zero; pass++)
		{
			Vector3 end = at + motion;
			bool blockedX = false;
			bool blockedZ = false;

			// Sample the actor's whole disc, not only its centre and velocity direction.
			for (int side = 0; side < 8; side++)
			{
				float angle = side * MathF.PI / 4;
				Vector3 offset = new Vector3(MathF.Cos(angle), 0, MathF.Sin(angle)) * Radius;
				if (!Wall(end + offset, end))
					continue;

				// A hit point blocks an axis only when it lies on the side the motion heads
				// toward; offsets under 1 count as neither side, and a zero motion component never
				// blocks.
				if (Math.Abs(offset.X) > 1f && Math.Sign(offset.X) == Math.Sign(motion.X))
					blockedX = true;

				if (Math.Abs(offset.Z) > 1f && Math.Sign(offset.Z) == Math.Sign(motion.Z))
					blockedZ = true;
			}

			// When the destination is crowded, each axis is tested alone; if neither alone is
			// crowded, both are blocked so the actor stays put.
			if (Crowded != null && Crowded(_actor, end))
			{
				blockedX |= motion.X != 0 && Crowded(_actor, at + new Vector3(motion.X, 0, 0));
				blockedZ |= motion.Z != 0 && Crowded(_actor, at + new Vector3(0, 0, motion.Z));
				if (!blockedX && !blockedZ)
					blockedX = blockedZ = true;
			}

			if (!blockedX && !blockedZ)
			{
				_actor.Position = end with { Y = at.Y };
				return;
			}

			// A blocked axis slides.
			if (blockedX) motion.X = 0;
			if (blockedZ) motion.Z = 0;
		}
	}
	private bool Wall(Vector3 point, Vector3 centre)
	{
		if (_floor(point) is { } floor)
			return _actor.Position.Y - floor > StepHeight && (!_stairs(point) || !_stairs(centre));

		return true;
	}

	private void Settle()
	{
		if (_floor(_actor.Position) is not { } low) return;
		float drop = low - _actor.Position.Y;
		if (-drop > StepHeight) return;
		// A drop of 64 or more off stairs starts a fall with zero vertical speed; a moving actor
		// uses the running jump animations.
		if (drop >= FallHeight && !_stairs(_actor.Position))
		{
			_state = State.Air;
			_jumpType = Moving ? 2 : 0;
			_airVertical = 0;
			_airFloor = low;
			_airAnimation = 2;
			if (Animates)
				_actor.Animate($"{_set}_{Crouch}", 4);
			_animation = -1;
		}
		else
		{
			// Smaller drops snap straight down, while a higher floor is approached gradually.
			if (drop < 0)
			{
				float fall = -drop;
				// Each frame rises by a quarter of the gap, at least 8, never past it: a 40 rise
				// moves 10, 20 moves 8 and 5 moves 5.
				_actor.Position = _actor.Position with { Y = _actor.Position.Y - Math.Min(fall, Math.Max(8, fall / 4)) };
			}
			else _actor.Position = _actor.Position with { Y = low };
		}
	}

	private void Animate(bool walk)
	{
		// Stopping from a walk goes through Stop, which queues Idle; stopping from a run or
		// anything else goes straight to Idle, and Idle or Stop are kept.
		int wanted = Moving ? (walk ? Walk : Run) : _animation == Walk ? Stop : _animation is Idle or Stop ? _animation : Idle;
		if (wanted == _animation) return;
		if (Animates)
			_actor.Animate($"{_set}_{wanted}", wanted == Idle ? 10 : 4, once: false);
		if (wanted == Stop && Animates)
			_actor.Queue($"{_set}_{Idle}", 10);
		_animation = wanted;
	}

	private enum State
	{
		Ground,
		Crouch,
		Air,
		Climb,
	}
}
