/*
 * Drives one field character per tick as a state machine over ground, crouch, air and climb,
 * moving an EventActor against a floor-height query and an optional stairs test. Step is the
 * single entry point: it takes a heading where 4096 is a full turn and, on the ground, turns,
 * moves with wall sliding, snaps to the floor in Settle and picks an animation. Jumps go through
 * Crouch or straight to Air, and StepAir lands or hands off to Climb. Y grows downward here, so a
 * floor with a smaller Y is higher.
 */
using System;
using Godot;

namespace Solderen.Games.Vagrant.Scenes.Field;

public sealed class FieldPlayer
{
    /// <summary>
    /// Distance from the centre to the points probed for walls in Move and for ledges in StepAir.
    /// </summary>
    public const float Radius = 53f;

    /// <summary>
    /// A floor more than this far above the feet is a wall, or a ledge that can be climbed.
    /// </summary>
    public const float StepHeight = 96f;

    /// <summary>
    /// A floor at least this far below starts a fall in Settle; it is also the height of one climb
    /// tier.
    /// </summary>
    public const float FallHeight = 64f;

    public const int Idle = 1;

    public const int Walk = 13;
    public const int Run = 19;
    public const int Stop = 6;
    public const int Crouch = 47;

    /// <summary>
    /// Rows are indexed by _jumpType (0 standing, 1 walking, 2 running); the columns are takeoff,
    /// apex (phase 1), descent (phase 2) and landing.
    /// </summary>
    private static readonly int[][] JumpAnimations =
    [
        [44, 49, 45, 46],
        [48, 49, 50, 51],
        [53, 54, 55, 56],
    ];

    private readonly EventActor _actor;
    /// <summary>
    /// Returns the floor Y under a point, or null where there is none; a null at a wall probe
    /// counts as a wall.
    /// </summary>
    private readonly Func<Vector3, float?> _floor;
    private readonly Func<Vector3, bool> _stairs;
    private State _state;
    private float _heading = -1f;
    /// <summary>
    /// -1 means no animation is recorded, so the next Animate call always restarts one.
    /// </summary>
    private int _animation = -1;
    private int _frames;
    private int _jumpType;
    /// <summary>
    /// _push counts frames spent pushing into a climbable ledge; _edge counts frames spent at a
    /// drop of 256 or more.
    /// </summary>
    private int _push;
    private int _edge;
    private Vector3 _velocity;
    private Vector3 _climbFrom;
    private Vector3 _climbTo;
    private int _climbFrames;
    private int _climbTotal;
    private int _airAnimation;
    /// <summary>
    /// Vertical speed per frame: it starts at -30 (upward) and gains 3 each air step.
    /// </summary>
    private float _airVertical;

    public float Pace = 1f;

    public float WalkSpeed = 9f;

    public float RunSpeed = 18f;

    public bool Climbs = true;

    public bool Animates = true;

    public bool Turns = true;

    private string _set = "base";

    public bool Moving { get; private set; }

    public string Set
    {
        get => _set;
        set
        {
            if (_set != value)
            {
                _set = value;
                _animation = -1;
            }
        }
    }

    public FieldPlayer(EventActor actor, Func<Vector3, float?> floor, Func<Vector3, bool>? stairs = null)
    {
        _actor = actor;
        _floor = floor;
        _stairs = stairs ?? (_ => false);
    }

    /// <summary>
    /// When set, reports whether the actor at the given point would overlap another actor.
    /// </summary>
    public Func<EventActor, Vector3, bool>? Crowded;

    public bool Busy => _state != State.Ground;

    /// <summary>
    /// Clears the heading and animation memos, so the next Step turns again and restarts its
    /// animation.
    /// </summary>
    public void Halt()
    {
        Moving = false;
        _actor.TurnOver(_actor.Facing, 0);
        _heading = -1f;
        _animation = -1;
        _push = _edge = 0;
    }

    public void Step(float? heading, bool walk, bool jump = false, float? facing = null)
    {
        // Converts a heading to a ground vector: 0 gives (0,0,-1) and 1024 gives (-1,0,0), scaled
        // by pace.
        Vector3 Motion(float direction, float pace)
        {
            float h = direction * MathF.Tau / 4096f;
            return new Vector3(-Mathf.Sin(h), 0f, -Mathf.Cos(h)) * pace;
        }

        Moving = heading.HasValue;
        float pace = (walk ? WalkSpeed : RunSpeed) * Pace;

        // Any state other than Ground uses up the whole frame.
        switch (_state)
        {
            case State.Climb:
                StepClimb();
                return;
            case State.Crouch:
                // After 5 frames of crouching, a standing jump (type 0) starts with no horizontal
                // speed.
                if (--_frames <= 0) Launch(0, Vector3.Zero);
                return;
            case State.Air:
            {
                if (heading is float h)
                {
                    Face(h);
                    // Steering in the air is capped at 31, and a walking jump keeps walking speed
                    // even if run is held.
                    _velocity = Motion(h, Math.Min(31f, _jumpType == 1 ? WalkSpeed * Pace : pace));
                }
                else
                    _velocity = Vector3.Zero;
                StepAir();
                return;
            }
        }

        // An explicit facing lets the character face one way while moving another.
        if (heading is float turn && Turns)
            Face(facing ?? turn);

        if (jump)
        {
            if (heading is float leap)
            {
                Launch(walk ? 1 : 2, Motion(leap, pace));
                return;
            }

            // A jump with no heading crouches first; Launch happens later from the Crouch case.
            _state = State.Crouch;
            _frames = 5;
            if (Animates) _actor.Animate($"{_set}_{Crouch}", 4, 0, true);
            _animation = -1;
            return;
        }

        if (heading is float d)
        {
            Move(Motion(d, pace), d);
        }
        else
        {
            _edge = _push = 0;
        }

        // Move may have switched to Climb, and then Settle and Animate must not run.
        if (_state != State.Ground)
            return;

        Settle();
        Animate(walk);
    }

    private void Launch(int type, Vector3 velocity)
    {
        _state = State.Air;
        _jumpType = type;
        _velocity = velocity;
        _frames = 0;
        _airVertical = -30f;
        _airAnimation = 0;
        if (Animates) _actor.Animate($"{_set}_{JumpAnimations[type][0]}", 4, 0, true);
        _animation = -1;
    }

    private void StepAir()
    {
        _airVertical += 3f;
        var from = _actor.Position;
        var target = from + _velocity;
        if (_velocity != Vector3.Zero)
        {
            // Probes one radius past the target; the way is clear if that floor is at most 32
            // above the feet, or if it is stairs.
            var probeFloor = _floor(target + _velocity.Normalized() * Radius);
            bool clear = probeFloor is float floor && (!(from.Y - floor > 32f) || _stairs(target));
            if (!clear)
            {
                // A ledge between 32 and 255 above is grabbed; otherwise horizontal motion is
                // cancelled for this frame.
                if (probeFloor is float rim && from.Y - rim is var gap && gap > 32f && gap <= 255f && Climb(target, rim, _velocity.Normalized()))
                    return;
                target = from;
            }
        }
        target.Y = from.Y + _airVertical;
        // With no floor below, the start height is used, so the jump lands back at that height.
        float below = _floor(target) ?? from.Y;
        // From -30 the speed reaches -9 on the 7th step (apex, phase 1) and 12 on the 14th
        // (descent, phase 2); phase 0 never replays the takeoff.
        int phase = Math.Abs(_airVertical) <= 9 ? 1 : _airVertical > 9 ? 2 : 0;
        if (phase != _airAnimation && phase > 0)
        {
            _airAnimation = phase;
            if (Animates) _actor.Animate($"{_set}_{JumpAnimations[_jumpType][phase]}", phase == 1 ? 16 : 8, 0, true);
        }

        // Landing is only checked while falling, so the rise cannot land early.
        if (_airVertical > 0 && target.Y >= below)
        {
            _actor.Position = target with { Y = below };
            _state = State.Ground;
            if (Animates) _actor.Animate($"{_set}_{JumpAnimations[_jumpType][3]}", 8, 0, true);
            if (Animates) _actor.Queue($"{_set}_{Idle}", 8);
            _animation = Idle;
        }
        else
        {
            _actor.Position = target;
        }
    }

    private bool Climb(Vector3 at, float ledge, Vector3 direction)
    {
        float height = _actor.Position.Y - ledge;
        if (height > 4 * FallHeight || !Climbs) return false;
        // Example: a height of 100 gives ceil(1.5625) = 2 tiers and 16 frames; 4 tiers are capped
        // at 28 frames.
        int floors = (int)Math.Ceiling(height / FallHeight);
        _climbFrom = _actor.Position;
        // The end point is radius + 8 past the edge, at ledge height.
        _climbTo = (at + direction * (Radius + 8)) with { Y = ledge };
        _climbTotal = _climbFrames = floors >= 4 ? 28 : floors * 8;
        _state = State.Climb;
        if (Animates) _actor.Animate($"{_set}_{(floors >= 4 ? 41 : floors == 3 ? 39 : 36)}", 4, 0, true);
        if (floors >= 4 && Animates)
            _actor.Queue(_set + "_39", 4);
        _animation = -1;
        return true;
    }

    private void StepClimb()
    {
        _climbFrames--;
        // Height is gained in the first half and horizontal travel in the second; with 16 frames,
        // Y reaches the ledge after 8.
        float done = 1 - (float)_climbFrames / _climbTotal;
        var position = _climbFrom.Lerp(_climbTo, Math.Clamp(done * 2 - 1, 0, 1));
        position.Y = Mathf.Lerp(_climbFrom.Y, _climbTo.Y, Math.Min(1f, done * 2));
        _actor.Position = position;
        if (_climbFrames > 0) return;
        _actor.Position = _climbTo;
        _state = State.Ground;
        _push = 0;
        if (Animates) _actor.Animate($"{_set}_{Idle}", 8, 0, false);
        _animation = Idle;
    }

    private void Face(float heading)
    {
        if (heading == _heading) return;
        _heading = heading;
        _actor.TurnOver(heading, 12);
    }

    private void Move(Vector3 motion, float heading)
    {
        var at = _actor.Position;
        // Looks 57 units beyond the next position.
        var ahead = at + motion + motion.Normalized() * 57f;
        if (_floor(ahead) is float ledge)
        {
            float drop = at.Y - ledge;
            // A ledge above StepHeight but within 256, and not stairs, is climbed after 8 frames
            // of steady pushing.
            if (drop > StepHeight && drop <= 256f && !_stairs(ahead))
            {
                if (++_push >= 8 && Climb(at, ledge, motion.Normalized()))
                    return;
            }
            else
            {
                _push = 0;
            }

            float rise = ledge - at.Y;
            // At a drop of 256 or more, the character holds for 7 frames, then walks off and
            // Settle starts the fall.
            if (rise >= 256f && ++_edge < 8)
                return;
            if (rise < 256f)
                _edge = 0;
        }

        // The first pass tries the full motion; the second retries with blocked axes zeroed, so
        // the character slides along walls.
        for (int turn = 0; turn < 2 && motion != Vector3.Zero; turn++)
        {
            var target = at + motion;
            bool blockX = false, blockZ = false;
            // Eight probes sit 45° apart around the target; only a probe on the side the motion
            // heads toward blocks that axis.
            for (int step = 0; step < 8; step++)
            {
                float angle = step * MathF.PI / 4f;
                var offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * Radius;
                if (Wall(target + offset, target))
                {
                    if (Math.Abs(offset.X) > 1f && Math.Sign(offset.X) == Math.Sign(motion.X))
                        blockX = true;
                    if (Math.Abs(offset.Z) > 1f && Math.Sign(offset.Z) == Math.Sign(motion.Z))
                        blockZ = true;
                }
            }

            if (Crowded != null && Crowded(_actor, target))
            {
                // Each axis is tested alone; if neither alone is crowded, both are blocked so the
                // diagonal is refused.
                blockX |= motion.X != 0f && Crowded(_actor, at + new Vector3(motion.X, 0f, 0f));
                blockZ |= motion.Z != 0f && Crowded(_actor, at + new Vector3(0f, 0f, motion.Z));
                if (!blockX && !blockZ)
                    blockX = blockZ = true;
            }

            if (!blockX && !blockZ)
            {
                // Y is kept here; Settle fits it to the floor afterwards.
                _actor.Position = target with { Y = at.Y };
                return;
            }

            if (blockX) motion.X = 0f;
            if (blockZ) motion.Z = 0f;
        }
    }

    private bool Wall(Vector3 point, Vector3 centre)
    {
        if (_floor(point) is float floor)
            return _actor.Position.Y - floor > StepHeight && (!_stairs(point) || !_stairs(centre));
        return true;
    }

    private void Settle()
    {
        if (_floor(_actor.Position) is not float floor)
            return;

        float drop = floor - _actor.Position.Y;
        if (drop >= FallHeight && !_stairs(_actor.Position))
        {
            _state = State.Air;
            _jumpType = Moving ? 2 : 0;
            _airVertical = 0f;
            _airAnimation = 2;
            if (Animates) _actor.Animate($"{_set}_{Crouch}", 4, 0, true);
            _animation = -1;
            return;
        }

        if (drop < 0f)
        {
            float rise = -drop;
            // Rising onto higher floor is eased: the step is max(8, rise/4), capped at rise. A
            // rise of 40 climbs 10, and a rise of 20 climbs 8.
            _actor.Position = _actor.Position with { Y = _actor.Position.Y - Math.Min(rise, Math.Max(8f, rise / 4f)) };
            return;
        }

        _actor.Position = _actor.Position with { Y = floor };
    }

    private void Animate(bool walk)
    {
        // Stopping from Walk plays Stop and then queues Idle; stopping from Run goes straight to
        // Idle.
        int animation = Moving
            ? (walk ? Walk : Run)
            : _animation == Walk ? Stop : _animation is Idle or Stop ? _animation : Idle;
        if (animation == _animation) return;
        if (Animates) _actor.Animate($"{_set}_{animation}", animation == Idle ? 10 : 4, 0, false);
        if (animation == Stop && Animates)
            _actor.Queue($"{_set}_{Idle}", 10);
        _animation = animation;
    }

    private enum State
    {
        Ground,
        Crouch,
        Air,
        Climb,
    }
}
