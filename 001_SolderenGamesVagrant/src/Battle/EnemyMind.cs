using System;
using System.Collections.Generic;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Battle;

/// <summary>
/// An action figure's sense of itself and its quarry, carried from one frame to the next.
/// </summary>
public sealed class EnemyMind
{
    public int Height;
    public int Head;
    /// <summary>The squared range to which this figure sees.</summary>
    public uint SightSquared;

    /// <summary>
    /// The squared range to which it hears, never past its sight.
    /// </summary>
    public uint HearingSquared;

    public int Sightings;

    /// <summary>
    /// Bit 15 of the flags: a figure that sees its foe without sight.
    /// </summary>
    public bool BlindSight;

    /// <summary>Bit 13 of the flags: this figure answers losing its mark by searching the place it lost it.</summary>
    public bool SearchesLost;

    /// <summary>Bit 7 of the flags: this figure turns on the spot and holds its foe in sight instead of going after it.</summary>
    public bool KeepsFacing;

    /// <summary>Bit 23 of the flags: a figure that forgets where it was going and goes back to where it began.</summary>
    public bool Forgets;

    /// <summary>Bit 24 of the flags: a figure that stands and turns on the spot, and goes after a figure that shoots at it.</summary>
    public bool Defends;

    /// <summary>Bit 25 of the flags: a figure that turns on the one that shot it, and fires back, whatever it was doing then.</summary>
    public bool Retaliates;

    /// <summary>Bit 26 of the flags: a figure that runs to the one whose shooting killed something near it.</summary>
    public bool Avenges;

    /// <summary>Bit 27 of the flags: a figure that can be taken to the other side.</summary>
    public bool Convertible;

    /// <summary>Bits 28 and 29 of the flags: what to do when the mark is a flying one: stand and watch, or point up and shoot.</summary>
    public int FleeRule;

    public bool Retreating;

    /// <summary>Whether this figure has been taken and not yet let go.</summary>
    public bool Converted;

    public int Conversions;

    /// <summary>The behaviour this figure is carrying this pass, set where its state is read and read where it is implemented.</summary>
    public EnemyBehaviour Behaviour;

    /// <summary>What it was doing before it was taken, put back when it is let go.</summary>
    public EnemyBehaviour? Calmed;

    public int Group;

    public int Token;

    /// <summary>Frames of standing still after losing sight: how long it seeks before going back to where it began.</summary>
    public int Refractory;

    /// <summary>One frame's gap before a figure moves again, left at the end of a defence posture.</summary>
    public int AfterRelease;

    /// <summary>The behaviour that this pass's icon word was drawn for, rewritten only when it changes.</summary>
    public int Shown;

    /// <summary>The icon word that has been shown, reposted only when it changes.</summary>
    public int Icon;

    /// <summary>Frames of leftover animation on the shown icon before it may be switched off even when nothing has replaced it.</summary>
    public int IconTimer;

    /// <summary>Frames before this figure may speak again after one wave has begun.</summary>
    public int VoiceLockout;

    public int Cue;

    /// <summary>The body posture of the last command posted for this actor.</summary>
    public EnemyBodyCommand LastCommand;

    public int Moves;

    /// <summary>The faster of the two gaits' speeds.</summary>
    public int ReachBonus;

    /// <summary>The turn rate this figure curls at.</summary>
    public int TurnSpeed;

    public int FlagsA;
    public int FlagsB;
    public int SpeedA;
    public int SpeedB;

    /// <summary>The farthest ahead a single hop may land, kept inside this figure's own sight.</summary>
    public int HopReach;
    public int Stop;

    /// <summary>Whether the figure is holding off or closing in, between the matching stops.</summary>
    public int Band;

    public int LastStop;

    /// <summary>How many frames the target's position has stood still.</summary>
    public int Unchanged;

    /// <summary>Frames left to remember losing sight of the target before giving up.</summary>
    public int SearchTimer;

    public bool LastFlag;
    public bool FaceLatch;
    public bool Searching;
    public (int X, int Z) LastKnown;
    public (int X, int Z) TargetHalf;
    public int Cycle;
    public bool Stuck;
    public bool Still;
    public (int CellX, int CellZ)? Memory;
    public int MemoryTimer;
    public (int CellX, int CellZ) MemoryTargetTile;
    public int Unstick;
    public int FleeTimer;
    public (int CellX, int CellZ) Threat;
    public int RingIndex;
    public int RingFill;
    public int Pause;
    public int Mode;
    public bool TurnLatch;
    public float TurnAngle;
    public bool Protecting;
    public bool Lost;
    public int Intercept;
    public bool Held;
    public bool Skip;
    public bool Refreshed;
    public System.Numerics.Vector3? FacePoint;
    public (int CellX, int CellZ) Goal;
    /// <summary>
    /// GoalPoint lives in Course's x and z, so writing Course moves it, and setting it keeps
    /// Course's y.
    /// </summary>
    public (int X, int Z) GoalPoint
    {
        get => ((int)Course.X, (int)Course.Z);
        set => Course = new System.Numerics.Vector3(value.X, Course.Y, value.Z);
    }
    public bool Run;
    public float Heading;
    public float TurnTo;
    public EnemyOrder Order;
    public (int X, int Y, int Z) FlyTo;
    public bool NeverRemembers;
    public EnemyPlanEntry? Executing;
    public int Dormant;
    public (int CellX, int CellZ) Home;
    public int HomeRadius;
    public int MoveFrames;
    public int IdleFrames;
    public int Chance;
    public int WanderCount;
    public int WanderState;
    public int Stall;
    public int WalkSteps;
    public (int CellX, int CellZ) WalkTile;
    public bool UsesSpots;
    public (int CellX, int CellZ) Spot;
    public int Route;
    public int PatrolTurns;
    public int PatrolPoint;
    public int PatrolTimer;
    public EnemyPlanEntry? Fallback;
    public int StepHeight;
    public int Shuns;
    public bool Descends;
    public bool CrossesZones;
    public bool Wary;
    public bool Away;
    public bool Nearer;
    public bool Wades;
    public bool Grounded;
    public int Zone;
    public int Passage;
    public bool Closing;
    public uint Detour;
    public int DetourStarts;
    public int LeapHold;
    public bool DetourRun;
    public EnemyBodyCommand Command;
    public int Direction;
    public (int CellX, int CellZ) LeapTile;
    public System.Numerics.Vector3 Course;
    public System.Numerics.Vector3 Bound;
    public (int CellX, int CellZ)? Nudged;
    public int Riding;
    public (int ShareTile, int Side, int Board)? Dock;
    public const int FlyClearance = -256;
    public bool Airborne;
    public int Aground;
    public int Settling;
    public int SettleFrames;
    public int SettleFacing;
    public (int X, int Y, int Z) SettleLeft;
    public System.Numerics.Vector3 SettleTo;
    public bool Settled;
    public int Jump;
    public int JumpWait;
    public int JumpFrames;
    public int JumpMode;
    public int JumpX;
    public int JumpZ;
    public int JumpSet;
    public int JumpMarks;
    public (int X, int Y, int Z) JumpStep;
    public int Twist;
    public int Pitch;
    public int PitchTarget;
    public int TwistTarget;
    public int? Glance;
    public bool Twists;
    public int TurnFrames;
    public int TurnLeft;
    public bool BodyTurn;
    public int Code;
    public int CodeValue;
    public bool Posted;
    public bool TurningInPlace;

    /// <summary>The mind to borrow the behaviour from.</summary>
    public EnemyMind? Script;

    /// <summary>Where the borrowed script is aimed, in tiles, when no other tile has been chosen for the step.</summary>
    public (int CellX, int CellZ) ScriptPoint;

    /// <summary>Whether the tile the stop distance picked was this one's own tile, so the old goal was kept.</summary>
    public bool Beside;

    /// <summary>The goal before it was pulled in by the stop distance, put back once the figure is beside it.</summary>
    public (int CellX, int CellZ)? Aimed;

    /// <summary>Whether the last jump came down on a platform.</summary>
    public bool Raised;

    /// <summary>Whether this figure is never nudged off a wall it walks into.</summary>
    public bool Plain;

    /// <summary>Whether a figure's own routing goes by the zone links.</summary>
    public bool Routes;

    /// <summary>Reads the word the restart put under a figure and turns it into the figure's own: how far and how wide it sees,
    /// whether it hears, its behaviour flags, its wander pace and turn rate, its two gaits' speeds at ninety per cent, how far
    /// and how high it steps, what it shuns, its girth, and how far it may hop.</summary>
    /// <returns>The word's page option field, two bits at 21, which the caller keeps as its item kind.</returns>
    public int ConfigureFromAiWord(uint ai, int actorIndex, int girth, (int Flags, int Speed) profileA, (int Flags, int Speed) profileB, bool hasProfiles, FieldContent field)
    {
        var (sight, cone, turnScale) = field.Senses(ai);
        // Actor 0 always has radius 40. Others use their girth, capped at 62.
        Radius = actorIndex == 0 ? 40 : Math.Min(girth, 62);
        SightSquared = sight;
        // Hearing is capped at sight and at 48 * 48 * 1024, which is 2359296.
        HearingSquared = Math.Min(SightSquared, 48 * 48 * 1024u);
        // The cone is halved before the degrees become 4096ths of a circle: 90 gives 45 * 4096 /
        // 360 = 512. An odd cone loses half a degree.
        ConeCosine = field.Cos(cone / 2 * 4096 / 360);
        DefaultTurn = girth > 128 ? 32 : 128;
        KeepsFacing = ((ai >> 7) & 1) != 0;
        SearchesLost = ((ai >> 13) & 1) != 0;
        BlindSight = ((ai >> 15) & 1) != 0;
        Forgets = ((ai >> 23) & 1) != 0;
        Defends = ((ai >> 24) & 1) != 0;
        Retaliates = ((ai >> 25) & 1) != 0;
        Avenges = ((ai >> 26) & 1) != 0;
        Convertible = ((ai >> 27) & 1) != 0;
        FleeRule = (int)(ai >> 28) & 3;
        (MoveFrames, IdleFrames, Chance) = field.WanderPace(ai);
        // turnScale is in sixteenths: a DefaultTurn of 128 with scale 8 gives 64.
        TurnSpeed = DefaultTurn * turnScale >> 4;
        if (hasProfiles)
        {
            (FlagsA, SpeedA) = (profileA.Flags, profileA.Speed * 9 / 10);
            (FlagsB, SpeedB) = (profileB.Flags, profileB.Speed * 9 / 10);
        }
        // Without profiles, the flags and speeds keep their earlier values.
        Moves = FlagsA | FlagsB;
        // Bits 10-11 give one to four tiles.
        StepReach = ((int)(ai >> 10) & 3) + 1;
        StepHeight = ((ai >> 8) & 3) switch { 1 => 130, 2 => 258, 3 => 514, _ => 0 };
        // Figures with Moves bit 64 or 128 shun nothing. Otherwise bits 30-31 map 0 to 4, 1 and 2
        // to 5, and 3 to 7.
        Shuns = (Moves & (128 | 64)) != 0 ? 0 : ((int)(ai >> 30)) switch { 0 => 4, 2 => 5, 3 => 7, _ => 5 };
        Girth = girth > 128 ? girth : Radius;
        ReachBonus = Math.Max(SpeedA, SpeedB);
        // A hop gait's speed times 128 is its reach: 3 gives 384.
        HopReach = (FlagsA & 8) != 0 ? SpeedA << 7 : ((FlagsB & 8) != 0 ? SpeedB << 7 : 0);
        // long keeps the square from overflowing. Reach plus 64 must stay within sight: a
        // SightSquared of 102400 has root 320, giving 256.
        if ((long)(HopReach + 64) * (HopReach + 64) > SightSquared)
            HopReach = field.Root(SightSquared) - 64;
        return (int)(ai >> 21) & 3;
    }

    /// <summary>A copy of a figure's reasoning, carried into one planning pass; the figure this came from keeps following the
    /// scenario. The tables themselves are the ones the parent has now, and what a copy writes stays with the copy.</summary>
    public EnemyMind Walker()
    {
        // MemberwiseClone copies references, so each array is cloned for the copy's writes to stay
        // its own.
        var m = (EnemyMind)MemberwiseClone();
        m.Relations = (uint[])Relations.Clone();
        m.Distances = (uint[])Distances.Clone();
        m.UnstickDirections = (int[])UnstickDirections.Clone();
        m.RingX = (byte[])RingX.Clone();
        m.RingZ = (byte[])RingZ.Clone();
        m.Looks = (ValueTuple<int, int>[])Looks.Clone();
        // Planning copies get wide limits: a step height of 320, three tiles of reach, zone
        // routing, and no detour in progress.
        m.StepHeight = 320;
        m.StepReach = 3;
        m.Routes = true;
        m.Detour = 0;
        // The copy borrows its script from itself, not from the parent's script.
        m.Script = m;
        return m;
    }

    public static int Apart((int X, int Z) a, (int X, int Z) b) => (a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z);

    /// <summary>Whether a step to the given tile is allowed: 0 for no, 1 for yes, and -1 for a tile that comes inside the stop
    /// distance of the chased figure.</summary>
    public int StepLegal((int CellX, int CellZ) from, (int CellX, int CellZ) to, int d, BattleNavGrid nav, Func<int, int> ahead, (int X, int Z)? chaseTargetPos)
    {
        // The unsigned compare also rejects negative coordinates.
        if (Grounded || (uint)to.CellX >= (uint)nav.Width || (uint)to.CellZ >= (uint)nav.Depth)
            return 0;
        int cell = nav.Cell(to);
        // Cell bits 16 and 32 always refuse. The low four bits are the zone, checked only when
        // zones may not be crossed.
        if ((cell & 48) != 0 || !CrossesZones && (cell & 15) != Zone)
            return 0;
        int dx = Math.Abs(to.CellX - from.CellX);
        int dz = Math.Abs(to.CellZ - from.CellZ);
        int rise = nav.FloorOf(to) - nav.FloorOf(from);
        bool checkReach = true;
        // A neighbouring step must pass ahead(d). A climb there by a figure that is not wary skips
        // the reach and height checks.
        if (dx < 2 && dz < 2)
        {
            if (ahead(d) != 0)
                return 0;
            if (!Wary && rise > 0)
                checkReach = false;
        }
        if (checkReach)
        {
            if (dx + dz > StepReach)
                return 0;
            // Any of Moves bits 8-128 raises the height limit to 8192.
            int limit = (Moves & 248) != 0 ? 8192 : StepHeight;
            // This reads as (Wary && rise > limit) || rise < -limit, so drops are limited for
            // every figure and climbs only for wary ones.
            if (Wary && rise > limit || rise < -limit)
                return 0;
        }
        if (!Nearer)
            return 1;
        if (Mode == 1 && chaseTargetPos is { } target)
        {
            // Only the low 16 bits of the target are used, measured from the tile centre. With
            // Stop 400, tiles within 304 give -1.
            long ox = to.CellX * 128 + 64 - (target.X & 65535);
            long oz = to.CellZ * 128 + 64 - (target.Z & 65535);
            long stop = Stop - 96;
            if (ox * ox + oz * oz < stop * stop)
                return -1;
        }
        // A step must be strictly nearer the goal; an equal distance is refused.
        return Apart(to, Goal) < Apart(Tile, Goal) ? 1 : 0;
    }

    /// <summary>Looks for a tile beyond a raised block ahead, along the given direction and within the given reach, whose floor
    /// is below the block's top and which can be stepped to and is free.</summary>
    public (int CellX, int CellZ)? LeapAcross((int CellX, int CellZ) ahead, int d, int n, BattleNavGrid nav,
        Func<(int CellX, int CellZ), (int CellX, int CellZ), int, int> legal, Func<(int CellX, int CellZ), int> tileFree)
    {
        if (nav.Walls == null)
            return null;
        int top = nav.RawFloor(ahead);
        if (top < 0)
            return null;
        // This sign-extends the low 15 bits.
        top = top << 17 >> 17;
        if (nav.FloorOf(Tile) >= top || n == 0)
            return null;
        // Tiles from 1 to max(n - 1, 1) beyond are scanned: n = 3 checks 1 and 2.
        for (int last = Math.Max(n - 1, 1), k = 1; k <= last; k++)
        {
            (int CellX, int CellZ) landing = (ahead.CellX + k * BattleNavGrid.Directions[d].Item1, ahead.CellZ + k * BattleNavGrid.Directions[d].Item2);
            // The first lower tile decides the result either way.
            if (nav.FloorOf(landing) < top)
            {
                if (legal(Tile, landing, d) <= 0 || tileFree(landing) <= 0)
                    return null;
                return landing;
            }
        }
        return null;
    }

    /// <summary>Carries a step over a run of pit tiles: the result is 0 for nothing to leap, 1 for a free landing and 2 for a
    /// landing that has to be waited for.</summary>
    public ((int CellX, int CellZ) Landing, int Result) LeapOverPit((int CellX, int CellZ) start, int dir, BattleNavGrid nav,
        Func<(int CellX, int CellZ), (int CellX, int CellZ), int, int> legal, Func<(int CellX, int CellZ), int> tileFree)
    {
        if ((nav.Cell(start) & 32) == 0)
            return (start, 0);
        int span = 0;
        var landing = start;
        // At least one tile is walked, so span is the length of the pit run starting at start.
        do
        {
            landing = BattleNavGrid.Step(landing, dir);
            span++;
        } while ((nav.Cell(landing) & 32) != 0);
        // A reach of 1 refuses any pit, 2 allows one tile, and 3 or more allows two.
        if (span >= Math.Min(StepReach, 3))
            return (landing, 0);
        int legality = legal(Tile, landing, dir);
        if (legality != 1)
            return (landing, legality < 0 ? 2 : 0);
        int free = tileFree(landing);
        return (landing, free > 0 ? 1 : free < 0 ? 2 : 0);
    }

    /// <summary>Tries the one or two directions of a blocked step for a tile to climb or leap to: 1 for a free landing, 2 for one
    /// to wait on, 0 for none.</summary>
    public ((int CellX, int CellZ) Landing, int Result) StepClimb(int a, int b, int h, BattleNavGrid nav,
        Func<(int CellX, int CellZ), (int CellX, int CellZ), int, int> legal, Func<(int CellX, int CellZ), int> tileFree)
    {
        if (Grounded)
            return (default, 0);
        int[] dirs;
        if (a == b)
        {
            dirs = new[] { h };
        }
        else
        {
            // h = 1600 gives quadrant 1, and 576 past it rounds up to 2, so direction 4.
            int quarter = (h & 4095) >> 10;
            if ((h & 1023) > 512)
                quarter = (quarter + 1) & 3;
            // The nearest cardinal is tried first, then whichever of a and b it is not.
            dirs = new[] { 2 * quarter, a == 2 * quarter ? b : a };
        }
        foreach (int dir in dirs)
        {
            var next = BattleNavGrid.Step(Tile, dir & 7);
            int legality = legal(Tile, next, dir & 7);
            if (legality > 0)
            {
                int free = tileFree(next);
                if (free > 0)
                    return (next, 1);
                if (free < 0)
                    return (next, 2);
                // A legal tile that is occupied with no wait stops all further tries.
                return (default, 0);
            }
            if (legality < 0)
                return (next, 2);
            var (over, result) = LeapOverPit(next, dir & 7, nav, legal, tileFree);
            if (result != 0)
                return (over, result);
        }
        return (default, 0);
    }

    /// <summary>Wraps an angle difference into the half circle either side of zero.</summary>
    public static int WrapAngle(int d)
    {
        // The short cast wraps first and one correction follows, so results lie within ±2048 only
        // for 16-bit inputs within ±6144. 3000 gives -1096.
        d = (short)d;
        if (d > 2048)
            d -= 4096;
        if (d < -2048)
            d += 4096;
        return d;
    }

    /// <summary>Sets what the twist and pitch are steered toward, for a figure that twists at all.</summary>
    public void SetTwist(int mode, int pitch, int twist, int rate)
    {
        if (!Twists)
            return;
        TwistMode = mode;
        PitchTarget = pitch;
        TwistTarget = twist;
        TwistRate = rate;
    }

    /// <summary>Moves the twist and pitch one frame toward their targets, which apply only in the poses that allow a twist.</summary>
    /// <returns>Whether the figure twists at all, and the twist to show, if any.</returns>
    public (bool Twists, int? Twist) StepTwist(int pose, float currentFacing)
    {
        static int Within(int v)
        {
            v = (short)v;
            v = v >= 2048 ? v - 4096 : v < -2048 ? v + 4096 : v;
            return Math.Clamp(v, -800, 800);
        }
        if (!Twists)
            return (false, null);
        int twist = 0, pitch = 0;
        // An unbound twist drifts back to zero, then returns early.
        if (TwistMode == -2 && Twist == 0 && Pitch == 0)
            return (true, null);
        if (TwistMode != -2)
        {
            int basePose = pose >= 100 ? pose - 100 : pose;
            // Poses from 100 up read as their base pose.
            bool holds = Airborne ? basePose >= 8 && basePose <= 34 : basePose is 0 or 1 or 6 or 13 or 14 or 17 or 18;
            if (holds)
            {
                // In mode -3 the target is an absolute heading, less the current facing.
                twist = TwistMode != -3 ? TwistTarget : TwistTarget - ((int)MathF.Round(currentFacing) & 4095);
                pitch = PitchTarget;
                twist = Within(twist);
                pitch = Within(pitch);
            }
        }
        // At rate 30, a target of 800 from 0 takes 27 frames.
        int rate = TwistRate;
        Twist += Math.Clamp(twist - Twist, -rate, rate);
        Pitch += Math.Clamp(pitch - Pitch, -rate, rate);
        return (true, Twist != 0 ? Twist : null);
    }

    /// <summary>Starts a turn by the given amount over the given frames, or over as many as the rate needs when frames is -1;
    /// a turn of no frames is done at once.</summary>
    public float AimTurn(float currentFacing, int delta, int frames, int rate)
    {
        TurnLeft = delta;
        if (frames == -1)
        {
            // This is a rounded-up frame count: a delta of 1024 at rate 8 gives 2.
            long work = (long)Math.Abs(delta) * rate;
            frames = (int)(work >> 12) + ((work & 4095) != 0 ? 1 : 0);
        }
        TurnFrames = frames;
        if (frames != 0)
            return currentFacing;
        // The angle wraps to 16 bits, then into 0 to 4095: 4000 + 200 gives 104.
        short turned = (short)((int)MathF.Round(currentFacing) + delta);
        int wrapped = turned % 4096;
        return wrapped < 0 ? wrapped + 4096 : wrapped;
    }

    /// <summary>Turns one frame's share of what is left of the turn.</summary>
    public float StepTurn(float currentFacing)
    {
        if (TurnFrames == 0)
            return currentFacing;
        // Each frame takes the remainder over the frames left: 100 over 3 goes 33, 33, 34.
        int part = (short)TurnLeft / TurnFrames;
        TurnLeft -= part;
        TurnFrames--;
        return ((int)MathF.Round(currentFacing) + part) & 4095;
    }

    /// <summary>The speed and movement code of the gait this figure uses, or none when it has no such gait.</summary>
    public (int Speed, int Code)? Pace()
    {
        if (Run)
        {
            if ((FlagsA & 32) != 0)
                return (SpeedA, 10);
            if ((FlagsB & 32) != 0)
                return (SpeedB, 10);
            if ((FlagsA & 16) != 0)
                return (SpeedA, 9);
            if ((FlagsB & 16) != 0)
                return (SpeedB, 9);
            return null;
        }
        if ((FlagsA & 16) != 0)
            return (SpeedA, 9);
        if ((FlagsB & 16) != 0)
            return (SpeedB, 9);
        if ((FlagsA & 32) != 0)
            return (SpeedA, 10);
        if ((FlagsB & 32) != 0)
            return (SpeedB, 10);
        return null;
    }

    /// <summary>Which way a detour keeps its hand on the wall.</summary>
    public static int DetourSide(uint w) => (w & 16) == 0 ? -1 : 1;

    /// <summary>The four cardinal directions' freedom, one bit each.</summary>
    public static int Around(Func<int, bool> isFree) =>
        (isFree(0) ? 8 : 0) | (isFree(2) ? 4 : 0) | (isFree(4) ? 2 : 0) | (isFree(6) ? 1 : 0);

    /// <summary>Prepares the detour word for a new detour, rolling a fresh side when the old one is spent.</summary>
    public uint BeginDetour(Func<int, bool> isFree, Func<int, int> roll, Action onLook)
    {
        DetourRun = Run;
        // The detour word packs the whole detour. Bit 0 marks a detour in progress and bits 1-3
        // hold its direction. Bit 4 is the wall hand read by DetourSide. Bits 5-11 hold a count
        // that is spent at zero, and bits 12-15 the cardinals already followed. Bit 16 asks for a
        // fresh hand at the next start, and bit 17 marks a detour that has already turned. Bits
        // 18-21 hold the free pattern from Around, bits 22-26 the x line and bits 27-31 the z
        // line. The lines are tile indices, so they must fit in five bits, and 0 reads as no line.
        uint w = Detour;
        // A new hand is rolled only when the count is spent, when bit 16 asks for it, or when the
        // figure is moving away. Otherwise the old hand is kept. roll(2) is shifted straight into
        // bit 4.
        if (((w >> 5) & 127) == 0 || (w & 0x10000) != 0 || Away)
        {
            w &= ~0x10000u;
            w = w & ~16u | (uint)(roll(2) << 4);
            onLook();
        }
        // Bits 18-21 are rewritten with the present free pattern so that FollowDetour can tell
        // later whether the surroundings have changed.
        w &= ~0x3C0000u;
        return w | (uint)(Around(isFree) << 18);
    }

    /// <summary>Commits a detour to the given direction, pausing a figure that keeps starting detours on the same tile.</summary>
    public uint CommitDetour(uint w, int d)
    {
        // This counts back-to-back starts on one tile. The first start on a new tile gives 0, so
        // the 120-frame pause comes on the sixth start in a row on the same tile.
        DetourStarts = Tile == DetourTile ? DetourStarts + 1 : 0;
        if (DetourStarts >= 5)
        {
            Pause = 120;
            DetourStarts = 0;
        }
        DetourTile = Tile;
        LeapHold = 0;
        // This clears the direction and the count, puts the direction in bits 1-3 and refills the
        // count to 126, since (0xFC0 >> 5) & 127 is 126.
        return w & ~0xFEEu | (uint)((d & 7) << 1) | 0xFC0u;
    }

    /// <summary>Lays the line the detour ends at, across the way it goes, and starts it.</summary>
    public void LayDetour(uint w, int way)
    {
        int x = 0, z = 0;
        // Directions 2, 3, 6 and 7 have bit 2 set and get a z line. The line is the tile edge on
        // the goal's side: tile z 4 with goal z 9 gives index 5, which FollowDetour reads as world
        // z 640.
        if ((way & 2) != 0)
            z = Tile.CellZ + (Tile.CellZ < Goal.CellZ ? 1 : 0);
        else
            x = Tile.CellX + (Tile.CellX < Goal.CellX ? 1 : 0);
        // Bits 0-21 are kept and bits 22-31 replaced. Only one of the two lines is nonzero here.
        Detour = w & 0x3FFFFFu | (uint)(((x | z << 5) & 1023) << 22) | 1u;
    }

    /// <summary>Ends the detour in progress.</summary>
    public void EndDetour()
    {
        // This clears bit 0 and the count, then sets the count to 30, so the ended detour is not
        // read as spent. The next BeginDetour keeps the hand unless bit 16 is set or the figure is
        // moving away.
        Detour = Detour & ~0xFE1u | 0x3C0u;
    }

    /// <summary>Starts a detour around a diagonal step whose two sides are both blocked.</summary>
    public bool DetourBoth(int c1, int c0, Func<int, bool> isFree, Func<int, int> roll, Action onLook)
    {
        uint w = BeginDetour(isFree, roll, onLook);
        int turn = 2 * DetourSide(w);
        // turn is ±2, a quarter turn. If turning c1 by the hand lands on c0, it goes one more
        // quarter past c0; otherwise it goes straight back from c0.
        int dir = ((c1 + turn) & 7) == c0 ? c0 + turn : c0 + 4;
        if (!isFree(dir & 7))
        {
            // This falls back to the stored direction turned by the hand.
            dir = ((int)(w >> 1) & 7) + turn;
            if (!isFree(dir & 7))
            {
                // A failed start stores the word without bit 0. The new hand and free pattern are
                // kept, but no detour runs.
                Detour = w;
                return false;
            }
        }
        w = CommitDetour(w, dir);
        // Both lines are laid. An axis already level with the goal gets 0, which means no line on
        // that axis.
        int z = Tile.CellZ != Goal.CellZ ? Tile.CellZ + (Tile.CellZ < Goal.CellZ ? 1 : 0) : 0;
        int x = Tile.CellX != Goal.CellX ? Tile.CellX + (Tile.CellX < Goal.CellX ? 1 : 0) : 0;
        Detour = w & 0x3FFFFFu | (uint)(z << 27) | (uint)(x << 22) | 1u;
        return true;
    }

    /// <summary>Starts a detour around a diagonal step with one side free.</summary>
    public bool DetourOne(int d, int side, Func<int, bool> isFree, Func<int, int> roll, Action onLook)
    {
        uint w = BeginDetour(isFree, roll, onLook);
        int turn = DetourSide(w);
        int dir = d;
        // side is 1 when c1 is the free cardinal, as Steer passes it. When the hand matches, it
        // follows the free direction; otherwise it tries straight back, then straight back turned
        // away from the hand.
        if (turn != side)
        {
            dir = (d + 4) & 7;
            if (!isFree(dir))
            {
                dir = (dir - 2 * turn) & 7;
                if (!isFree(dir))
                {
                    Detour = w;
                    return false;
                }
            }
        }
        LayDetour(CommitDetour(w, dir), dir);
        return true;
    }

    /// <summary>Starts a detour around a blocked cardinal step.</summary>
    public bool DetourExact(int cardinal, Func<int, bool> isFree, Func<int, int> roll, Action onLook)
    {
        uint w = BeginDetour(isFree, roll, onLook);
        int turn = DetourSide(w);
        // It tries the quarter turn away from the hand, then the opposite quarter, then straight
        // back.
        int dir = (cardinal - 2 * turn) & 7;
        if (!isFree(dir))
        {
            dir = (dir + 4) & 7;
            if (!isFree(dir))
            {
                dir = (cardinal + 4) & 7;
                if (!isFree(dir))
                {
                    Detour = w;
                    return false;
                }
            }
        }
        LayDetour(CommitDetour(w, dir), dir);
        return true;
    }

    /// <summary>Follows the detour in progress one step, keeping a hand on the wall; returns the movement code, or -1 when the
    /// detour is over.</summary>
    public int FollowDetour(int k, int posX, int posZ, BattleNavGrid nav, Func<int, bool> isFree, Func<int, EnemyMind?> aheadMind,
        Func<(int CellX, int CellZ), (int CellX, int CellZ), int, int> legal, Func<(int CellX, int CellZ), int> tileFree, Func<int, int> roll)
    {
        uint w = Detour;
        // Nearer is cleared so that StepLegal does not demand progress toward the goal while the
        // figure walks round. Run is put back to what it was when the detour began.
        Nearer = false;
        Run = DetourRun;
        // A spent count ends the detour with the word left as it is.
        if (((w >> 5) & 127) == 0)
        {
            Detour = w;
            return -1;
        }
        int dir = (int)(w >> 1) & 7;
        int turn = DetourSide(w);
        // The wall lies a quarter turn toward the hand side of the direction.
        int wall = (dir - 2 * turn) & 7;
        var ahead = aheadMind(wall);
        // A figure standing on the wall side that has neither gait bit (48) and is not already
        // paused is held for roll(4) + 4 frames.
        if (ahead != null && (ahead.Moves & 48) == 0 && ahead.Pause == 0)
            ahead.Pause = roll(4) + 4;
        // The flip happens at most once per detour. It sets bit 17, toggles the hand, clears the
        // tried cardinals and reverses the direction. Bit 17 then blocks any further flip.
        if (!Away && (w & 0x20000) == 0 && !isFree(dir))
        {
            var next = BattleNavGrid.Step(Tile, dir);
            if (legal(Tile, next, dir) == 0 || tileFree(next) <= 0)
            {
                w |= 0x20000;
                w ^= 16;
                w &= ~0xF000u;
                dir = (dir + 4) & 7;
                w = w & ~0xEu | (uint)(dir << 1);
                turn = DetourSide(w);
            }
        }
        // The mask 3968 turns the x index in bits 22-26 into index * 128. Index 5 gives a line at
        // world x 640. lineZ is built the same way from bits 27-31.
        int lineX = (int)(w >> 15) & 3968;
        int lineZ = (int)(w >> 27) << 7;
        // Positions are read as 16-bit values, the same as the jump and settle code.
        int px = (short)posX, pz = (short)posZ;
        int gx = Goal.CellX * 128 + 64, gz = Goal.CellZ * 128 + 64;
        if (!Away)
        {
            var beside = BattleNavGrid.Step(Tile, wall);
            // The cell bit tested is k, 11 or 12 as Steer passes it by mode. The tile off the grid
            // also ends the detour, and bit 16 then asks for a fresh hand.
            if (((nav.Cell(beside) >> k) & 1) != 0 || !nav.InBounds(beside))
            {
                FaceLatch = false;
                Searching = false;
                Detour = w | 0x10000;
                return -1;
            }
            // When not moving away, the detour ends once figure and goal are on the same side of a
            // line. Take line z 640 with the goal at z 960 (tile 7's centre): a figure at z 700
            // ends it, and one at z 600 does not.
            if (lineZ > 0 && (gz < lineZ && pz < lineZ || lineZ < gz && lineZ < pz))
            {
                Detour = w;
                return -1;
            }
            if (lineX > 0 && (gx < lineX && px < lineX || lineX < gx && lineX < px))
            {
                Detour = w;
                return -1;
            }
        }
        else
        {
            // When moving away the test is reversed: the detour ends once figure and goal are on
            // opposite sides of a line.
            if (lineZ > 0 && (lineZ < gz && pz < lineZ || gz < lineZ && lineZ < pz))
            {
                Detour = w;
                return -1;
            }
            if (lineX > 0 && (lineX < gx && px < lineX || gx < lineX && lineX < px))
            {
                Detour = w;
                return -1;
            }
        }
        int around = Around(isFree);
        // An unchanged free pattern keeps the same direction for another frame.
        if (around == (int)((w >> 18) & 15))
        {
            Detour = w;
            return 5;
        }
        w = w & ~0x3C0000u | (uint)(around << 18);
        turn = DetourSide(w);
        // Both eighths toward the wall hand (three and two eighths round) being free means the
        // wall has been rounded. The figure pauses itself for roll(4) + 4 frames if it has neither
        // gait bit, and the next start rolls a fresh hand.
        if (isFree((dir - 3 * turn) & 7) && isFree((dir - 2 * turn) & 7))
        {
            if ((Moves & 48) == 0 && Pause == 0)
                Pause = roll(4) + 4;
            Detour = w | 0x10000;
            return -1;
        }
        // (w >> 2) & 3 is the cardinal index of the current direction. Once all four cardinals
        // have been followed, the detour gives up.
        uint tried = ((w >> 12) | 1u << ((int)(w >> 2) & 3)) & 15;
        w = w & ~0xF000u | tried << 12;
        if (tried == 15)
        {
            Detour = w | 0x10000;
            return -1;
        }
        // This sweeps from the wall hand outward a quarter turn at a time, at most four probes.
        int probe = (dir - 2 * turn) & 7;
        for (int r = 0; r < 4; r++)
        {
            if (isFree(probe))
            {
                // Changing direction sets bit 17, so a later blocked step will not flip the
                // detour.
                if (probe != dir)
                    w |= 0x20000;
                Detour = w & ~0xEu | (uint)(probe << 1);
                return 5;
            }
            var step = BattleNavGrid.Step(Tile, probe);
            // A direction that is not free to walk but is legal to step to and free to occupy is
            // taken as a leap, code 14, to LeapTile.
            if (legal(Tile, step, probe) != 0 && tileFree(step) > 0)
            {
                LeapTile = step;
                if (probe != dir)
                    w |= 0x20000;
                Detour = w & ~0xEu | (uint)(probe << 1);
                return 14;
            }
            probe = (probe + 2 * turn) & 7;
        }
        Detour = w;
        return -1;
    }

    /// <summary>Enters a mode, resetting what that mode starts from.</summary>
    public void SetMode(int mode)
    {
        // Entering the mode already held resets nothing.
        if (mode == Mode)
            return;
        if (mode == 1)
        {
            Searching = false;
            ChaseTarget = 0;
            SearchTimer = 0;
            FaceLatch = false;
            Band = 0;
        }
        if (mode == 6)
        {
            TurnLatch = false;
            TurnGoal = (-1, -1);
        }
        Mode = mode;
        // Looks has 8 slots, so modes must stay below 8.
        Looks[mode] = (0, 0);
    }

    /// <summary>Runs or starts a look round in the given slot, at the given chance out of 128; the figure stands and glances while
    /// it lasts.</summary>
    /// <returns>Whether the look is still going on.</returns>
    public bool LookAround(int chance, int kind, int slot, Func<int, int> roll)
    {
        var (counter, current) = Looks[slot];
        if (counter == 0)
        {
            // Kind 3 never starts a look. Other kinds start when roll(128) is at most chance.
            if (kind == 3 || chance < roll(128))
                return false;
            // Durations are 20, 70, 24 and 1 frames.
            counter = kind switch { 0 => 20, 1 => 70, 2 => 24, _ => 1 };
            current = kind;
        }
        Looks[slot] = (counter - 1, current);
        if (kind is not (1 or 2))
            return false;
        // Kind 1 glances 800 for its first 18 frames, then -800 down to counter 18, then 0. Kind 2
        // glances 1280 down to counter 11, then 0.
        Glance = kind == 2 ? (counter < 11 ? 0 : 1280) : counter >= 53 ? 800 : counter >= 18 ? -800 : 0;
        Order = EnemyOrder.Stand;
        Command = EnemyBodyCommand.Stand;
        // The last frame of a look already returns false.
        return counter >= 2;
    }

    /// <summary>Counts down the stall while the figure stands still, and refills it while it moves.</summary>
    public void StepStall()
    {
        if (!Still)
        {
            Stall = 60;
            return;
        }
        if (Stall != 0)
            Stall--;
    }

    /// <summary>Takes one random step of a walk from the given tile, avoiding a turn straight back where it can.</summary>
    /// <returns>-1 when no walk is possible, 1 once the walk has gone past the radius, 0 otherwise.</returns>
    public int RandomWalk((int CellX, int CellZ) from, int radius, Func<(int CellX, int CellZ), bool> walkable, Func<int, int> roll)
    {
        if (radius == 0)
            return -1;
        if (WalkSteps == 0)
            WalkTile = from;
        var open = new List<int>();
        for (int c = 0; c < 8; c += 2)
        {
            if (walkable(BattleNavGrid.Step(WalkTile, c)))
                open.Add(c);
        }
        if (open.Count == 0)
            return -1;
        int pick = roll(4096) % open.Count;
        // One re-roll comes when the pick is straight back. Here WanderHeading holds a direction
        // index, and 0 or a negative skips the check.
        if ((short)WanderHeading > 0 && open[pick] == ((WanderHeading + 4) & 7))
            pick = roll(4096) % open.Count;
        WalkTile = BattleNavGrid.Step(WalkTile, open[pick]);
        WalkSteps++;
        WanderHeading = open[pick];
        // With radius 3 this returns 1 after the fourth step.
        return radius < WalkSteps ? 1 : 0;
    }

    /// <summary>One frame of patrolling the marked points of a route, starting from the nearest one and now and then turning back.</summary>
    /// <returns>Whether the figure has nowhere to go this frame.</returns>
    public bool StepPatrol(int[] route, Func<int, int> roll)
    {
        if (Mode != 5)
        {
            int best = int.MaxValue;
            for (int i = 0; i < route.Length; i++)
            {
                // On entry the nearest marked point by tile steps is taken, with ties going to the
                // earliest.
                if ((route[i] & 0x8000) == 0)
                    continue;
                var point = TileOfWord(route[i]);
                int distance = Math.Abs(point.CellX - Tile.CellX) + Math.Abs(point.CellZ - Tile.CellZ);
                if (distance < best)
                {
                    best = distance;
                    PatrolPoint = i;
                }
            }
            PatrolTimer = 0;
        }
        SetMode(5);
        if (!Array.Exists(route, word => (word & 0x8000) != 0) || PatrolPoint >= route.Length)
            return true;
        bool arrived = TileOfWord(route[PatrolPoint]) == Tile;
        if (!arrived)
        {
            if (PatrolTimer != 0)
                PatrolTimer--;
            // The turn back has a chance of one in 2 to the power of PatrolTurns, held off for 10
            // frames after each advance.
            if (roll(1 << PatrolTurns) == 0 && PatrolTimer == 0)
            {
                PatrolStep = -PatrolStep;
                arrived = true;
            }
        }
        if (arrived)
        {
            do
            {
                // Adding 8 before masking keeps the index positive: point 0 with step -1 gives 7.
                // The route is read as eight slots.
                PatrolPoint = (PatrolPoint + PatrolStep + 8) & 7;
            } while ((route[PatrolPoint] & 0x8000) == 0);
            PatrolTimer = 10;
        }
        Goal = TileOfWord(route[PatrolPoint]);
        if (Goal == Tile)
            return true;
        Order = EnemyOrder.Path;
        return false;
    }

    /// <summary>Works a figure stuck on its remembered tile loose by trying the four directions around its goal in turn.</summary>
    /// <returns>Whether the figure is being unstuck this frame.</returns>
    public bool StepUnstick(bool blockedByFinalForm, float currentFacing, Func<(int CellX, int CellZ), float> facingTowardTile,
        Func<(int CellX, int CellZ), bool> walkable, Func<int, int> roll)
    {
        if (blockedByFinalForm)
            return false;
        if (Memory != Tile)
        {
            Unstick = 0;
            return false;
        }
        CrossesZones = true;
        if (Unstick == 0)
        {
            // The direction toward the goal is taken in eighths (512 units), and beside is a
            // quarter turn on from it.
            int toward = ((int)facingTowardTile(Goal) >> 9) & 7;
            int beside = (toward + 2) & 7;
            int facing = (int)currentFacing & 4095;
            // This is the nearest cardinal of the current facing, as an index.
            int facingDir = 2 * (((facing >> 10) + ((facing & 1023) > 512 ? 1 : 0)) & 3);
            if (facingDir != toward)
            {
                UnstickDirections[0] = beside;
                UnstickDirections[1] = toward;
            }
            else
            {
                UnstickDirections[0] = toward;
                UnstickDirections[1] = beside;
            }
            if (roll(2) == 0)
            {
                UnstickDirections[2] = (beside + 4) & 7;
                UnstickDirections[3] = (toward + 4) & 7;
            }
            else
            {
                UnstickDirections[2] = (toward + 4) & 7;
                UnstickDirections[3] = (beside + 4) & 7;
            }
            // Unstick becomes the 1-based slot of the first walkable direction. With none walkable
            // it becomes 1.
            for (int i = 0; i < 4; i++)
            {
                if (walkable(BattleNavGrid.Step(Tile, UnstickDirections[i])))
                {
                    Unstick = i;
                    break;
                }
            }
            Unstick++;
        }
        // After the fourth slot fails, the memory is dropped and the figure counts as not stuck.
        if (Unstick >= 5)
        {
            Memory = null;
            Stuck = false;
            Unstick = 0;
            return false;
        }
        Goal = BattleNavGrid.Step(Tile, UnstickDirections[Unstick - 1]);
        FaceTarget = UnstickFace;
        // A walkable step keeps the same slot, so it is retried until the figure leaves the
        // remembered tile.
        if (walkable(Goal))
            Order = EnemyOrder.Path;
        else
            Unstick++;
        return true;
    }

    /// <summary>Whether the tile is behind the figure's facing; a closing figure never counts anything as behind.</summary>
    public bool IsBehind((int X, int Z) t, int faceAngle, IBattlePlannerRules rules) =>
        !Closing && rules.Cos((3072 - faceAngle) & 4095) * (long)(t.X - Tile.CellX) + rules.Sin((3072 - faceAngle) & 4095) * (long)(t.Z - Tile.CellZ) < 0;

    /// <summary>Starts a detour in modes 0 and 2; in the others only when the goal is close and the figure is moving away, and then
    /// lays the detour's end lines past the goal.</summary>
    public bool StartDetour(int mode, Func<bool> starter)
    {
        if (mode is 0 or 2)
            return starter();
        long dx = Goal.CellX * 128 - Tile.CellX * 128, dz = Goal.CellZ * 128 - Tile.CellZ * 128;
        // 448 is three and a half tiles. Outside modes 0 and 2, a detour starts only that close to
        // the goal and only when moving away.
        if (dx * dx + dz * dz >= 448 * 448 || !Away)
            return false;
        var work = starter();
        // The lines are laid past the goal, replacing those the starter laid. An axis level with
        // the goal gets 0.
        int idx = Tile.CellX != Goal.CellX ? Goal.CellX + (Tile.CellX < Goal.CellX ? 1 : 0) : 0;
        int idz = Tile.CellZ != Goal.CellZ ? Goal.CellZ + (Tile.CellZ < Goal.CellZ ? 1 : 0) : 0;
        Detour = (Detour & 0x3FFFFFu) | ((uint)idx << 22) | ((uint)idz << 27);
        return work;
    }

    /// <summary>Steers action plans into position: returns the next movement code for the caller to post, following a detour in
    /// progress, leaping, climbing, stepping, or starting a detour.</summary>
    public int Steer(int h, int mode, int posX, int posZ, int faceAngle, BattleNavGrid nav, IBattlePlannerRules rules,
        Func<int, bool> isFree, Func<int, EnemyMind?> aheadMind, Func<(int CellX, int CellZ), (int CellX, int CellZ), int, int> legal,
        Func<(int CellX, int CellZ), int> tileFree, Func<int, int> roll, Func<int, int, bool> look)
    {
        // Climb gives 14 for a landing, -1 to wait (setting LeapHold to 254 if it was clear), -2
        // when the landing is behind and a look began, and 0 for nothing.
        int Climb(int a, int b, int heading)
        {
            var (landing, result) = StepClimb(a, b, heading, nav, legal, tileFree);
            if (result == 2)
            {
                if (LeapHold == 0)
                    LeapHold = 254;
                return -1;
            }
            if (result != 1)
                return 0;
            if (IsBehind(landing, faceAngle, rules) && look(128, 2))
                return -2;
            LeapTile = landing;
            return 14;
        }

        int Detoured()
        {
            Direction = (int)(Detour >> 1) & 7;
            return 5;
        }

        // Steer's codes are: 7 to step along h, 5 to step along Direction, 14 to leap to LeapTile,
        // -1 for nothing this frame, and -2 when a look behind was started.
        if ((Detour & 1) != 0)
        {
            // Modes 2 and above test cell bit 12 beside the wall; lower modes test bit 11.
            var code = FollowDetour(mode >= 2 ? 12 : 11, posX, posZ, nav, isFree, aheadMind, legal, tileFree, roll);
            if (code < 0)
            {
                EndDetour();
                return -1;
            }
            Direction = ((int)Detour >>> 1) & 7;
            return code;
        }
        // This rounds h to the nearest cardinal. h = 1600 gives quadrant 1, and 576 past it is
        // over 512, so m is 2 and axis is 4.
        int m = (h & 4095) >> 10;
        if ((h & 1023) > 512)
            m = (m + 1) & 3;
        int axis = 2 * m;
        // Axes 2 and 6 run along x, and 0 and 4 along z.
        int reach = Math.Abs((axis & 2) != 0 ? Goal.CellX - Tile.CellX : Goal.CellZ - Tile.CellZ);
        (int CellX, int CellZ)? abreast = LeapAcross(BattleNavGrid.Step(Tile, axis), axis, Math.Min(StepReach, reach), nav, legal, tileFree);
        if (abreast is { } across) { LeapTile = across; return 14; }
        int min = LeapHold;
        // A LeapHold of 1 to 126 skips the climb tries. The 254 that Climb sets does not.
        bool heldBack = min is >= 1 and <= 126;
        if ((h & 1023) == 0)
        {
            // On an exact cardinal, (h >> 9) & 6 turns 1024 into 2 and 2048 into 4. Direction then
            // holds the raw angle, not an index.
            int cardinal = (h >> 9) & 6;
            if (isFree(cardinal)) { Direction = (short)h; return 7; }
            if (!heldBack && Climb(0, 0, cardinal) is var code && code != 0)
                return code;
            // A chasing figure that is not moving away never detours round a blocked cardinal.
            if (mode == 1 && !Away) return -1;
            return StartDetour(mode, () => DetourExact(cardinal, isFree, roll, () => look(8, 1))) ? Detoured() : -1;
        }
        else
        {
            int block = h >> 10;
            // block is the quadrant of h. c0 is its starting cardinal, c1 the next, and cf the
            // diagonal between them. h = 1300 gives c0 2, cf 3 and c1 4.
            int c1 = (2 * block + 2) & 7, c0 = (2 * block) & 7, cf = (2 * block + 1) & 7;
            bool one = isFree(c1), zero = isFree(c0);
            if (one && zero)
            {
                if (isFree(cf)) { Direction = (short)h; return 7; }
                // When both sides are free but the diagonal is not, the figure slides along the
                // cardinal of the nearest axis.
                Direction = axis == c1 ? c1 : c0;
                return 5;
            }
            else if (!one && !zero)
            {
                if (!heldBack && Climb(c1, c0, h) is var code1 && code1 != 0)
                    return code1;
                return StartDetour(mode, () => DetourBoth(c1, c0, isFree, roll, () => look(8, 1))) ? Detoured() : -1;
            }
            else
            {
                // Direction is the free cardinal. The local named free holds the blocked one, and
                // the climb is tried toward it.
                Direction = one ? c1 : c0;
                int free = one ? c0 : c1;
                if (!heldBack && Climb(0, 0, free) is var code2 && code2 != 0)
                    return code2;
                // In modes 0 and 2 a detour starts only when the figure is already level with the
                // goal along the sliding axis. In other modes it starts only when moving away and
                // the cosine between the blocked cardinal and h is at least 0xF77 (3959 of 4096).
                // Anything else keeps sliding.
                if (!((mode is 0 or 2) ? ((Direction & 2) != 0 ? Tile.CellX == Goal.CellX : Tile.CellZ == Goal.CellZ) : Away && !(rules.Cos((free * 512 - h) & 4095) < 0xF77)))
                    return 5;
                int open = Direction, side = one ? 1 : -1;
                return StartDetour(mode, () => DetourOne(open, side, isFree, roll, () => look(8, 1))) ? Detoured() : -1;
            }
        }
    }

    /// <summary>Starts a jump toward the leap tile: works out the frames, the horizontal step a frame and the vertical speed, so
    /// that a climb clears the rise and a drop keeps each frame's step within the speed, and aims the turn at the given facing.</summary>
    public (bool ShouldRoll, bool ShouldWarp, float NextFacing) LaunchJump(int speed, int facing, int actorIndex, System.Numerics.Vector3 position, float currentFacing, int targetFloorY)
    {
        // This does nothing while a jump is already under way.
        if (Jump != 0) return (false, false, currentFacing);
        // The crouch is 2 frames when the speed reaches the faster gait, B if it is faster than A,
        // and 6 otherwise. With no faster B, the threshold is 255.
        int hop = SpeedB > SpeedA ? SpeedB : 255;
        JumpWait = speed >= hop ? 2 : 6;
        // The speed floor of 18 also bounds the frame count below.
        if (speed < 18) speed = 18;
        int ox = (short)(int)MathF.Round(position.X), oy = (short)(int)MathF.Round(position.Y), oz = (short)(int)MathF.Round(position.Z);
        int tx = LeapTile.CellX * 128 + 64, tz = LeapTile.CellZ * 128 + 64, ty = targetFloorY;
        JumpX = tx;
        JumpZ = tz;
        int dx = tx - ox, dz = tz - oz, dy = ty - oy;
        // This is the longer axis over the speed: a 640-unit leap at 40 gives 16 frames.
        int timeToReach = Math.Max(Math.Abs(dx), Math.Abs(dz)) / speed;
        bool warp = false;
        int stepX, stepZ, vertical, step;
        // Frames are counted for a speed growing by 6 a frame, half of it covered each frame,
        // until dy plus the lift is covered. With dy 0 the lift makes it 63: that is 6 frames (3,
        // 9, 18, 30, 45, 63), plus the hold of 5, giving 11.
        if (dy > 0)
        {
            int hold = JumpHoldFrames[2];
            dy += JumpLifts[2];
            int velocity = 0, climbed = 0;
            step = 0;
            if (dy > 0)
                do { velocity += 6; climbed += velocity >> 1; step++; } while (climbed < dy);
            step += hold;
            // When the horizontal needs more frames, the hold absorbs half the gap. With 11 frames
            // against 15 needed, hold becomes 5 + 1 + 2 = 8 and step becomes 15.
            if (step < timeToReach) { hold = hold + 1 + ((timeToReach - step) >> 1); step = timeToReach; }
            // With hold 8 the starting vertical is -(9 * 6 / 2) = -27, which StepJump's +3 a frame
            // then wears down.
            vertical = -((hold + 1) * 6 / 2);
            stepX = dx / step;
            stepZ = dz / step;
        }
        else
        {
            // Only figures other than actor 0 warp, and only with Y under 3000.
            warp = actorIndex != 0 && position.Y < 3000;
            // Entry 1 is for a dy of -64 or more, and entry 0 for larger drops. This branch reads
            // table entries 0 and 1; the other reads entry 2.
            int entry = dy >= -64 ? 1 : 0, hold = JumpHoldFrames[entry];
            int gap = dy - JumpLifts[entry];
            // The hold grows a frame at a time until each frame's horizontal step is within the
            // speed. Each extra frame also pushes the gap down by (hold + 1) * 3.
            while (true)
            {
                int velocity = 0, climbed = 0;
                step = 0;
                if (gap < 0)
                    do { velocity += 6; climbed -= velocity >> 1; step++; } while (gap < climbed);
                step += hold;
                stepX = dx / step;
                stepZ = dz / step;
                vertical = -velocity / 2;
                if (Math.Abs(stepX) <= speed && Math.Abs(stepZ) <= speed) break;
                hold++;
                gap -= ((hold + 1) * 6) / 2;
            }
        }
        JumpStep = (stepX, vertical, stepZ);
        JumpFrames = step;
        JumpMode = 2;
        Jump = 2;
        // A rate of 8 turns in ceil(|delta| * 8 / 4096) frames, so a half turn of 2048 takes 4.
        float turned = AimTurn(currentFacing, WrapAngle((facing & 4095) - ((int)MathF.Round(currentFacing) & 4095)), -1, 8);
        return (true, warp, turned);
    }

    /// <summary>Advances a figure in a jump by one frame: the crouch, the flight under gravity with a bounce off the ceiling,
    /// a landing on a platform or the floor, and the pause after it.</summary>
    public System.Numerics.Vector3 StepJump(int actorIndex, int girth, System.Numerics.Vector3 position, Func<int, int, float> ceilingAt,
        Func<int, int, int, int?> platformLandingAt, Func<int, int, int, int> airFloor, Action<int, int> setPose,
        Action<(int CellX, int CellZ), bool> reserve, (int CellX, int CellZ) currentTile)
    {
        // The pose variant is 5 while airborne. Otherwise JumpSet picks the column of the
        // seven-entry pose tables.
        int variant = Airborne ? 5 : JumpSet;
        switch (Jump)
        {
            case 2:
                // The crouch counts down. Below 2 it shows the crouch-end pose and zeroes, so the
                // next call moves into flight.
                if (JumpWait > 0)
                {
                    JumpWait--;
                    if (JumpWait < 2) { setPose(JumpCrouchEnds[variant], 8); JumpWait = 0; }
                    return position;
                }
                Jump = 3;
                return position;
            case 3:
                int bodyX = (short)(int)MathF.Round(position.X), bodyY = (short)(int)MathF.Round(position.Y), bodyZ = (short)(int)MathF.Round(position.Z);
                var (vx, vy, vz) = JumpStep;
                // Three is added to the vertical speed every flight frame, before the move.
                vy += 3;
                // Bumping a ceiling 192 above the body reverses the vertical speed. A figure other
                // than actor 0 also loses its horizontal speed, leaves aimed mode and releases its
                // hold on the leap tile.
                if (vy < 0 && bodyY + vy - 192 < ceilingAt(bodyX, bodyZ)) { vy = -vy; if (actorIndex != 0) { vx = vz = 0; JumpMode = 0; reserve(LeapTile, false); } }
                if (vy > 9) setPose(JumpFalls[variant], 8);
                else if (vy >= -9) setPose(JumpTops[variant], 16);
                JumpStep = (vx, vy, vz);
                int? platform = default;
                if (JumpMode == 2)
                {
                    JumpFrames--;
                    // Platforms are looked for only once the vertical speed is no longer negative.
                    if (vy >= 0) platform = platformLandingAt(bodyX + vx, bodyY + vy, bodyZ + vz);
                    if (platform != null) { Raised = true; reserve(LeapTile, false); }
                }
                // In aimed mode the flight goes on while frames remain or the speed is still
                // negative. In free mode it goes on only while the speed is negative.
                if (platform == null && (JumpMode != 2 ? vy < 0 : (JumpFrames > 0 || vy < 0)))
                    return new System.Numerics.Vector3((short)(bodyX + vx), (short)(bodyY + vy), (short)(bodyZ + vz));
                if (JumpMode == 2)
                {
                    // The horizontal speed is zeroed on any axis that would pass the aimed tile
                    // centre.
                    if (vx > 0 && JumpX < bodyX + vx || vx < 0 && bodyX + vx < JumpX) vx = 0;
                    if (vz > 0 && JumpZ < bodyZ + vz || vz < 0 && bodyZ + vz < JumpZ) vz = 0;
                    JumpStep = (vx, vy, vz);
                }
                int floor = platform ?? airFloor(bodyX + vx, bodyY, bodyZ + vz);
                // The wait after a landing is 15 frames for a girth of 128 or more and 7
                // otherwise.
                if (bodyY + vy >= floor) { JumpMode = 0; setPose(JumpLandings[variant], 8); Airborne = false; JumpWait = (girth >= 128 ? 16 : 8) - 1; Jump = 4; return new System.Numerics.Vector3((short)(bodyX + vx), floor, (short)(bodyZ + vz)); }
                return new System.Numerics.Vector3((short)(bodyX + vx), (short)(bodyY + vy), (short)(bodyZ + vz));
            case 4:
                // The wait is decremented before the test. On the last frame the current tile's
                // reservation is released and pose 1 is set.
                if (--JumpWait > 0) return position;
                setPose(1, 8); reserve(currentTile, false); Jump = 0; Settled = true;
                return position;
            default: return position;
        }
    }

    /// <summary>Points the goal at the farthest free tile along a heading within the given reach, pulling in an eighth of the
    /// reach at a time.</summary>
    public void PointAt((int CellX, int CellZ) from, int heading, int reach, BattleNavGrid nav, IBattlePlannerRules rules, Func<(int CellX, int CellZ), int> tileFree)
    {
        int angle = (3072 - heading) & 4095;
        // The reach drops by an eighth per try. 512 goes 512, 448, and so on down to 64. If none
        // is free the last try is kept.
        int step = reach >>> 3;
        (int, int) best = from;
        for (int tries = 0; tries < 8; tries++)
        {
            // Cos and sin are in 4096ths. Tile coordinates wrap at 256.
            best = ((from.CellX * 128 + 64 + (reach * rules.Cos(angle) >> 12)) >> 7 & 255,
                    (from.CellZ * 128 + 64 + (reach * rules.Sin(angle) >> 12)) >> 7 & 255);
            if (tileFree(best) > 0) break;
            reach -= step;
        }
        Goal = nav.ClampToBounds(best);
    }

    /// <summary>Picks between a hop along the heading and one the opposite way, whichever lands nearer the goal point, reusing PointAt.</summary>
    public void AimHopAlong(int h, BattleNavGrid nav, IBattlePlannerRules rules, Func<(int CellX, int CellZ), int> tileFree)
    {
        static uint Apart2(int dx, int dz) { long x = (short)dx, z = (short)dz; return (uint)(x * x + z * z); }
        PointAt(Tile, h, HopReach, nav, rules, tileFree);
        var left = Goal;
        PointAt(Tile, (h + 2048) & 4095, HopReach, nav, rules, tileFree);
        var p = GoalPoint; int ax = p.X, az = p.Z;
        // A tie goes to the reverse direction.
        if (Apart2(Goal.CellX * 128 + 64 - ax, Goal.CellZ * 128 + 64 - az) < Apart2(left.CellX * 128 + 64 - ax, left.CellZ * 128 + 64 - az)) Goal = left;
    }

    /// <summary>Steps a hopping figure toward its goal, pulling the goal in to the hop reach; after six calls it hops to the goal,
    /// or to a free tile beside it, and gives up when none is free.</summary>
    public int StepHop(BattleFighter fighter, int posX, int posZ, BattleNavGrid nav, IBattlePlannerRules rules, Func<(int CellX, int CellZ), int> tileFree)
    {
        if (Goal == Tile) return 0;
        int rel = rules.Angle(posX - Goal.CellX * 128 - 64, posZ - Goal.CellZ * 128 - 64);
        long dx = (short)(Goal.CellX * 128 + 64 - posX), dz = (short)(Goal.CellZ * 128 + 64 - posZ);
        // A goal beyond the hop reach is pulled in along the angle between goal and figure.
        if ((uint)(HopReach * HopReach) < (uint)(dx * dx + dz * dz)) PointAt(Tile, rel, HopReach, nav, rules, tileFree);
        // A walking figure beside its goal, or under four tiles away (squared 16), goes back to
        // the aimed goal.
        if ((Moves & (2 | 4)) != 0 && (Beside || (uint)Apart(Goal, Tile) < 16))
        {
            if (Aimed is { } pair) Goal = pair;
            return 1;
        }
        fighter.HopCount++;
        // Only every sixth call hops. HopCount resets only on a hop.
        if (fighter.HopCount < 6) return 0;
        var at = Goal;
        if (tileFree(at) <= 0)
        {
            (int, int)? other = null;
            // Only the four cardinal neighbours are tried.
            for (int k = 0; k < 8 && other == null; k += 2)
            {
                var t = ((at.CellX + BattleNavGrid.Directions[k].Item1) & 255, (at.CellZ + BattleNavGrid.Directions[k].Item2) & 255);
                if (tileFree(t) > 0) other = t;
            }
            if (other == null) return 0;
            Goal = other.Value;
        }
        LeapTile = Goal;
        fighter.HopCount = 0;
        return 13;
    }

    /// <summary>Works out the flying path of a figure the flags carry into the air: still climbing while it is below the lesser
    /// of the two tiles' ceiling heights, and headed for the greater one's otherwise; a bound toward the destination when it is
    /// already too high, unless the floor comes up into the one path sooner; a descent at the route's own floor, even aimed
    /// straight down when the destination is underground, until it lands; and a hover at the pace frame for good measure.</summary>
    public int ComputeFlyArc(int x, int y, int z, int gx, int gz, int toward, int spd, int paceCode, int stepFloor, BattleNavGrid nav, IBattlePlannerRules rules)
    {
        // FlyClearance is -256, added to the route floor.
        int gCeil = nav.FloorOf(Goal) - 128, tCeil = nav.RouteFloor(x, z, gx, gz) + FlyClearance;
        // A nonzero grid Ceiling takes the larger of the two.
        if (nav.Ceiling != 0) tCeil = Math.Max(tCeil, nav.Ceiling);
        // The limit never passes the step floor less 128.
        int fCeil = stepFloor - 128; tCeil = Math.Min(tCeil, fCeil);
        int d = rules.Root((long)(gx - x) * (gx - x) + (long)(gz - z) * (gz - z));
        // Course holds a direction on the paceCode returns. On return 8 it holds an absolute
        // point. GoalPoint reads Course, so either overwrites it.
        if (y + spd < tCeil) { Course = new System.Numerics.Vector3(gx - x, spd < gCeil - y ? gCeil - y : 0, gz - z); Aground = 0; return paceCode; }
        // A destination within one step's speed gives up.
        if (spd >= d) return -1;
        // The ratio is in 4096ths. A zero denominator sets it to 0.
        long ratio = gCeil + tCeil == 0 ? 0 : rules.Root(((long)gCeil << 12) / (gCeil + tCeil) << 12);
        if (ratio + 4096 == 0) return -1;
        long nu = ((long)d << 12) / (ratio + 4096);
                if (nu <= 0) return -1;
                long half = spd - nu;
        int height = (int)(Math.Abs(y - tCeil) * half * half / (nu * nu)) + tCeil;
        int ta = (3072 - toward) & 4095;
        int sx = (x << 12) + spd * rules.Cos(ta), sz = (z << 12) + spd * rules.Sin(ta);
        if (height < tCeil) height = tCeil;
        else if (fCeil < height)
        {
            if (tCeil < y) { Course = new System.Numerics.Vector3(0, -(1 << 12), 0); return paceCode; }
            height = fCeil;
        }
        Aground = 0;
        int lift = height - y;
        if (spd < Math.Abs(lift)) { Course = new System.Numerics.Vector3((sx >> 12) - x, lift, (sz >> 12) - z); return paceCode; }
        Course = new System.Numerics.Vector3(sx / 4096, height, sz / 4096);
        return 8;
    }

    /// <summary>Works out the turn and the glide onto the leap tile a figure comes down onto or is bound toward: the heading is aimed at the facing target when there is one, otherwise away from the origin or the leap tile; a glide of no frames is placed at once.</summary>
    public (System.Numerics.Vector3 Position, bool Clean, int Code, int? Glance, bool Landing) StartSettling(
        System.Numerics.Vector3 position, float facing, bool landing, int targetY, System.Numerics.Vector3? faceTargetPos, IBattlePlannerRules rules)
    {
        int ox = (short)(int)MathF.Round(position.X), oy = (short)(int)MathF.Round(position.Y), oz = (short)(int)MathF.Round(position.Z);
        int tx = LeapTile.CellX * 128 + 64, tz = LeapTile.CellZ * 128 + 64;
        SettleTo = new System.Numerics.Vector3(tx, targetY, tz);
        SettleFacing = faceTargetPos is { } t ? rules.Angle((int)t.X - ox, (int)t.Z - oz) + 2048
            : landing ? rules.Angle(-LeapTile.CellX, -LeapTile.CellZ) + 2048 : rules.Angle(-ox, -oz) + 2048;
        int dx = (short)(tx - ox), dy = (short)(targetY - oy), dz = (short)(tz - oz);
        long reach = rules.Root(Math.Abs((long)dx * dx) + Math.Abs((long)dz * dz) + Math.Abs((long)dy * dy)) * 8;
        // Frames are the distance over 16, rounded up: 200 gives 13.
        int frames = (int)(reach >> 7) + ((reach & 127) != 0 ? 1 : 0);
        _ = AimTurn(facing, WrapAngle((SettleFacing & 4095) - ((int)MathF.Round(facing) & 4095)), -1, 8);
        SettleLeft = (dx, dy, dz);
        SettleFrames = frames;
        if (!landing) Airborne = true;
        if (frames == 0)
        {
            var placed = new System.Numerics.Vector3((short)(ox + dx), (short)(oy + dy), (short)(oz + dz));
            if (landing) { Airborne = false; Settling = 0; }
            Settled = true;
            return (placed, true, 1, null, landing);
        }
        // State 2 comes down and state 5 is bound up. Both need SettleFrames above zero, so
        // StepSettle never divides by zero.
        Settling = landing ? 2 : 5;
        return (position, false, landing ? 9 : 7, landing ? null : 37, false);
    }

    /// <summary>One frame of settling: each vector divides itself down by the frames still owed, a figure coming down lands on
    /// any active platform it reaches, and a landing ends with its landing code and waits for that animation to end.</summary>
    public (bool Handled, System.Numerics.Vector3 Position, int? Code, bool ClimberLands) StepSettle(System.Numerics.Vector3 position, IEnumerable<System.Numerics.Vector3> activePlatforms, bool anim10Ended)
    {
        switch (Settling)
        {
            case 2 or 5:
                int owed = SettleFrames;
                var (lx, ly, lz) = SettleLeft;
                // Each frame takes the remainder over the frames owed, as StepTurn does.
                int sx = (short)lx / owed, sy = (short)ly / owed, sz = (short)lz / owed;
                SettleFrames = owed - 1;
                SettleLeft = ((short)(lx - sx), (short)(ly - sy), (short)(lz - sz));
                var at = new System.Numerics.Vector3((short)((int)MathF.Round(position.X) + sx), (short)((int)MathF.Round(position.Y) + sy), (short)((int)MathF.Round(position.Z) + sz));
                if (Settling == 2)
                {
                    int ax = (int)MathF.Round(at.X), ay = (int)MathF.Round(at.Y), az = (int)MathF.Round(at.Z);
                    foreach (var cap in activePlatforms)
                    {
                        int cx = (int)cap.X, cz = (int)cap.Z, cap2 = (int)cap.Y;
                        // A platform counts when within 64 either way on x and z, and its Y lies
                        // in the 128 below the figure's.
                        if (cx - 64 <= ax && ax < cx + 64 && cz - 64 <= az && az < cz + 64 && ay - 128 <= cap2 && cap2 < ay)
                        { Airborne = true; Settling = 0; Settled = true; return (true, at, 8, false); }
                    }
                    // A finished landing posts 10, then waits in state 3 for that animation before
                    // posting 1.
                    if (SettleFrames == 0) { Airborne = false; Settling = 3; return (true, at, 10, false); }
                }
                else if (SettleFrames == 0) { Settling = 0; Settled = true; return (true, at, 1, false); }
                return (true, at, null, false);
            case 3:
                if (!anim10Ended) return (true, position, null, false);
                Airborne = false; Settling = 0; Settled = true;
                return (true, position, 1, true);
            default:
                return (false, position, null, false);
        }
    }

    /// <summary>Holds a figure on the lower side of a route link until its partner arrives or is let go, letting it through first and
    /// stopping anything that is behind it, and claims a platform way system's last junction hands back when the waypoint that
    /// gave the route notices there is one.</summary>
    /// <returns>The settled waypoint and whether it still has to be given attention before the least-progress winner is taken.</returns>
    public (System.Numerics.Vector3 Position, bool Held) ResolveWaypoint(System.Numerics.Vector3 position, System.Numerics.Vector3 point, bool claimPlatform,
        ref int claimed, Func<int, int, int> tileZone, Func<int, int, uint> zoneLink, Func<(int CellX, int CellZ), int> dockedAccess, Func<int, bool> platformWaiting, Func<(int CellX, int CellZ), (int ShareTile, int Side, int Board)> partner)
    {
        // Tiles are 128 units, taken by floor division so negative positions round down.
        int ox = (int)MathF.Floor(position.X / 128f), oz = (int)MathF.Floor(position.Z / 128f);
        int px = (int)MathF.Floor(point.X / 128f), pz = (int)MathF.Floor(point.Z / 128f);
        int zone = tileZone(ox, oz), target = tileZone(px, pz);
        if (!Routes || zone == target) return (point, false);
        uint link = zoneLink(target, zone);
        // A link with none of the bits in 7136 set leaves the point alone.
        if ((link & 7136) == 0) return (point, false);
        Passage = target;
        int waypoint = -1, best = int.MaxValue;
        // The second junction sits in the upper 16 bits and is read only when the size bits are
        // set.
        int size = (link & 0x1BE00000) != 0 ? 2 : 1;
        for (int junction = 0; junction < size; junction++)
        {
            int way = (int)(junction == 0 ? link : link >> 16) & 0xFFFF;
            if ((way & 0x8000) != 0) continue;
            // Junction words hold x in bits 5-9 and z in bits 0-4, the opposite order to
            // TileOfWord. Bit 15 skips the junction.
            int wx = (way >> 5) & 31, wz = way & 31;
            int score = (wx - px) * (wx - px) + (wz - pz) * (wz - pz);
            if (score < best) { best = score; waypoint = way; }
        }
        if (waypoint < 0) return (point, false);
        int ex = (waypoint >> 5) & 31, ez = waypoint & 31;
        if (ox == ex && oz == ez && (waypoint & 1 << 10) != 0)
        {
            var entry = dockedAccess((ox, oz));
            // The platform's claim bit is (entry >> 1) + 2. A platform already claimed, or not
            // waiting, leaves the figure held at the junction centre.
            if (entry >= 0 && platformWaiting(entry >> 1) && (((claimed >> ((entry >> 1) + 2)) & 1) == 0))
            {
                Riding = (entry >> 1) + 2;
                if (claimPlatform) claimed |= 1 << Riding;
                Dock = partner((ox, oz));
                return (position, true);
            }
            /* no waiting platform, or already claimed: hold at the junction tile's centre */
            return (new System.Numerics.Vector3(ex * 128 + 64, position.Y, ez * 128 + 64), false);
        }
        if (ox == ex && oz == ez)
        {
            /* at a one-way junction: go one to four tiles along its heading */
            int way = waypoint >> 11 & 3;
            // Heading bits 11-12 map 0, 1, 2 and 3 to directions 2, 6, 4 and 0. Bits 13-14 give
            // one to four tiles, so 3 means four.
            int facing = way == 0 ? 2 : way == 1 ? 6 : way == 2 ? 4 : 0;
            int steps = (waypoint >> 13 & 3) + 1;
            var (gx, gz) = BattleNavGrid.Directions[facing];
            return (new System.Numerics.Vector3((ox + gx * steps) * 128 + 64, position.Y, (oz + gz * steps) * 128 + 64), false);
        }
        /* align z first, then walk x */
        return (oz != ez ? new System.Numerics.Vector3(position.X, position.Y, ez * 128 + 64) : new System.Numerics.Vector3(ex * 128 + 64, position.Y, position.Z), false);
    }

    /// <summary>Runs the chase state machine against one target mark: engaging from sight, holding the range, closing in or
    /// backing away between the stops, searching a lost mark at the place it was last seen, and looking round when it is lost.</summary>
    /// <returns>Whether this target took the mark this frame; a false leaves the caller to try the next one.</returns>
    public bool StepChase(bool isSelf, int targetIndex, System.Numerics.Vector3 selfPos, System.Numerics.Vector3 targetPos, bool flag, bool isWalking,
        BattleNavGrid nav, IBattlePlannerRules rules, Func<(int CellX, int CellZ), int> tileFree, Func<int, int> roll, Action face, Action<int, int> flash)
    {
        long Square(int v) => (long)v * v;
        int stop = Stop;
        if (isSelf) { Order = EnemyOrder.Stand; return true; }
        // Positions shifted right by 6 are half tiles.
        var half = ((int)targetPos.X >> 6, (int)targetPos.Z >> 6);
        if (half == TargetHalf && stop == LastStop && targetIndex == LastChaseTarget && flag == LastFlag)
        {
            // FaceLatch is dropped on the 182nd frame that target, half tile, stop and flag all
            // stay the same, and at once when any of them changes.
            if (Unchanged++ > 180) { Unchanged = 0; FaceLatch = false; }
        }
        else { Unchanged = 0; FaceLatch = false; }
        LastFlag = flag;
        LastChaseTarget = targetIndex;
        LastStop = stop;
        uint rel = Relations[targetIndex];
        uint dist = Distances[targetIndex];
        if ((rel & 1) != 0)
        {
            Searching = false;
            if ((rel & 4) == 0) Band = 0;
            // The bands keep gaps so the figure does not flicker between them. With Stop 400 it
            // holds from 304 in and falls back out past 400. It closes from 272 in and returns to
            // holding past 368. The distances are squared, so they are compared with squares.
            switch (Band)
            {
                case 0: if (dist <= Square(stop - 96)) Band = 1; break;
                case 1: if (dist > Square(stop)) Band = 0; else if (dist <= Square(stop - 128)) Band = 2; break;
                case 2: if (dist > Square(stop - 32)) Band = 1; break;
            }
            bool holding = Band != 2 && FaceLatch;
            // Without the flag, band 2 is never acted on.
            if (!flag && Band == 2) Band = 1;
            if (holding || Band == 1) { FaceTarget = targetIndex; face(); }
            else if (Band == 0)
            {
                // With Stop 400 a figure runs beyond 400. One that is walking and already running
                // keeps running only beyond 528.
                long near = stop + (isWalking && Run ? 128 : 0);
                Run = near * near < dist;
                FaceTarget = targetIndex;
                Closing = true;
                Descends |= flag;
                Order = EnemyOrder.Path;
                if ((Moves & 8) != 0)
                {
                    var short_ = Goal;
                    int px = (int)selfPos.X, pz = (int)selfPos.Z;
                    int sx = short_.CellX * 128 + 64, sz = short_.CellZ * 128 + 64;
                    long dx = (short)(px - sx), dz = (short)(pz - sz);
                    Aimed = short_;
                    // A hopping figure's goal is pulled in along the line to it by |Stop - 96|. If
                    // that lands on its own tile, Beside is set and the goal kept.
                    PointAt(Tile, rules.Angle(px - sx, pz - sz) & 4095, rules.Root(dx * dx + dz * dz) - Math.Abs(stop - 96), nav, rules, tileFree);
                    if (Goal == Tile) { Beside = true; Goal = short_; }
                }
            }
            else
            {
                if (KeepsFacing) { Run = true; FacePoint = targetPos; }
                else FaceTarget = targetIndex;
                Heading = (rules.Angle((int)selfPos.X - (int)targetPos.X, (int)selfPos.Z - (int)targetPos.Z) & 4095) + 2048;
                GoalPoint = ((int)targetPos.X, (int)targetPos.Z);
                Wary = Away = true;
                Order = EnemyOrder.Away;
                if (isWalking) FaceLatch = true;
            }
        }
        else
        {
            if (!Searching && (rel & 2) != 0)
            {
                // LastKnown is the previous TargetHalf halved to tiles: half tile 13 becomes tile
                // 6. TargetHalf only advances on the final return, so early returns keep the older
                // value.
                if (SearchesLost) { Searching = true; SearchTimer = 255; LastKnown = (TargetHalf.X >> 1, TargetHalf.Z >> 1); }
                else if ((rel & 32) != 0) return false;
                else { flash(7, 40); return LookAround(128, 1, 1, roll); }
            }
            if (FaceLatch) { FaceTarget = targetIndex; face(); }
            else
            {
                if (!Searching) return false;
                if (SearchTimer != 0) SearchTimer--;
                if (LastKnown == Tile)
                {
                    if ((rel & 32) != 0) return false;
                    flash(7, 40);
                    // On reaching the last known tile the figure looks round, and the search ends
                    // when that look does.
                    if (!LookAround(128, 1, 1, roll)) Searching = false;
                    return Searching;
                }
                if (SearchTimer == 0) { Searching = false; return false; }
                Run = true;
                Closing = true;
                Goal = LastKnown;
                Order = EnemyOrder.Path;
            }
        }
        TargetHalf = half;
        return true;
    }

    /// <summary>Holds a turn toward the target once it is latched, until the facing lines up with the latched angle; then looks
    /// round when the target is gone, or follows it when it is still there.</summary>
    public bool StepTurnHold(bool isSelf, int targetIndex, float selfFacing, float angleToward, Func<int, int> roll)
    {
        if (isSelf) { Order = EnemyOrder.Stand; return true; }
        if (TurnSpeed == 0) return false;
        uint rel = Relations[targetIndex];
        // A latch begins only when the goal has moved since the last latch, the relation has bit
        // 32 and no latch is held.
        if (Goal != TurnGoal && (rel & 32) != 0 && !TurnLatch)
        {
            TurnLatch = true;
            TurnAngle = angleToward;
            TurnGoal = Goal;
        }
        if (!TurnLatch) return false;
        TurnRate = TurnSpeed;
        // Facing plus twist must equal the latched angle exactly, after truncation to whole units.
        if ((((int)selfFacing + Twist) & 4095) != ((int)TurnAngle & 4095))
        {
            TurnTo = TurnAngle;
            Order = EnemyOrder.Turn;
            return true;
        }
        if ((rel & 32) == 0)
        {
            if (LookAround(128, 1, 6, roll)) return true;
            TurnLatch = false;
            return false;
        }
        else { TurnAngle = angleToward; TurnGoal = Goal; TurnTo = angleToward; Order = EnemyOrder.Turn; }
        return true;
    }

    /// <summary>Runs a flee: averages the positions of the figures it fears into one threat, and holds the aim for the flee timer
    /// once they are gone; the figure faces the threat and backs away from it.</summary>
    public bool StepFlee(bool run, System.Numerics.Vector3 selfPos, IEnumerable<(int Tile, System.Numerics.Vector3 Position)> fighters, Func<int, int, int> angle)
    {
        int ax = 0, az = 0; bool caught = false;
        foreach (var (f, fpos) in fighters)
        {
            // Only indices below 16, the size of Relations, with bits 5-7 all set count as
            // threats.
            if (f >= 16 || ((Relations[f] >> 5) & 7) != 7) continue;
            int tx = (int)fpos.X & 65535, tz = (int)fpos.Z & 65535;
            if (!caught) { ax = tx; az = tz; }
            else { ax = (ax + tx) >> 1; az = (az + tz) >> 1; }
            caught = true;
        }
        // The threat is held for 90 frames after the last sighting, and then only in mode 4.
        if (caught) { FleeTimer = 90; Threat = (ax / 128, az / 128); }
        else { if (FleeTimer != 0) FleeTimer--; if (FleeTimer == 0 || Mode != 4) return false; }
        System.Numerics.Vector3 p = new(Threat.CellX * 128 + 64, selfPos.Y, Threat.CellZ * 128 + 64);
        Goal = Threat;
        Run = run;
        FacePoint = p;
        GoalPoint = (Threat.CellX * 128 + 64, Threat.CellZ * 128 + 64);
        Heading = (angle((int)selfPos.X - (int)p.X, (int)selfPos.Z - (int)p.Z) & 4095) + 2048;
        Away = true;
        Order = EnemyOrder.Away;
        SetMode(4);
        return true;
    }

    /// <summary>One frame of wandering: resets the run when the mode is entered, wakes a dormant figure at random, and alternates
    /// moving and idling. A wide radius roams along a free heading until it stalls or meets a missing floor; a narrow one takes
    /// a random walk from home and paths to where it ends.</summary>
    public void StepWander((int CellX, int CellZ) home, int radius, BattleNavGrid nav, Func<int, bool> isFree,
        Func<(int CellX, int CellZ), bool> walkable, Func<(int CellX, int CellZ), bool> hasFloor, Func<int, int> roll, Action face)
    {
        if (Mode != 3) { WanderState = 0; Stall = 0; }
        SetMode(3);
        WanderCount = (WanderCount + 1) & 65535;
        // A dormant figure waits until the count reaches 31, then rolls 44 in 128 to wake. A
        // failed roll resets the count, so each try costs another 31 frames.
        if (Dormant == 1)
        {
            if (WanderCount < 31) return;
            if (roll(128) < 44) Dormant = 2;
            else { WanderCount = 0; return; }
        }
        // The cycle moves while the count is below MoveFrames and idles after that. At MoveFrames,
        // 44 in 128 goes back to moving. At the end, 44 in 128 idles again and the rest moves.
        if (WanderCount == MoveFrames) { if (roll(128) < 44) WanderCount = 0; }
        else if (WanderCount >= IdleFrames + MoveFrames) WanderCount = roll(128) < 44 ? MoveFrames : 0;
        CrossesZones = true;
        nav.ResetProbe(this);
        if (WanderCount >= MoveFrames) { face(); return; }
        // The heading is rerolled with a chance of one in 2 to the power of the low five bits of
        // Chance.
        int roller = 1 << (Chance & 31);
        if (radius >= 63)
        {
            if (WanderState == 0 || roll(roller) == 0 || Stall == 0)
            {
                WanderState = 1;
                Stall = 60;
                int turn = 2 * roll(4);
                WanderHeading = -1;
                for (int k = 0; k < 4; k++)
                {
                    int c = (turn + 2 * k) & 7;
                    // The first free cardinal from a random start is taken, jittered within half
                    // an eighth either side: c * 512 - 256 + roll(512).
                    if (isFree(c)) { WanderHeading = (c * 512 - 256 + roll(512)) & 65535; break; }
                }
                if (WanderHeading < 0) WanderHeading = roll(4096);
            }
            StepStall();
            // The eighth index of the heading, then the one a quarter turn on, must both have
            // floor. Without it Stall is zeroed so the next frame rerolls.
            int start = (short)WanderHeading >> 9;
            for (int k = 0; k < 2; k++)
            {
                int h = k == 0 ? start : start + 2 & 7;
                if (!hasFloor(h < 0 ? Tile : BattleNavGrid.Step(Tile, h))) { Stall = 0; break; }
            }
            Heading = (short)WanderHeading;
            Order = EnemyOrder.Away;
            return;
        }
        Wary = true;
        if (roll(roller) == 0) WanderState = 0;
        switch (WanderState)
        {
            case 0:
                // The -1 keeps RandomWalk from refusing a turn back on its first step.
                WanderHeading = -1;
                WalkSteps = 0;
                Stall = 60;
                WanderState = 1;
                face();
                break;
            case 1:
                int q = RandomWalk(home, radius, walkable, roll);
                if (q < 0) WanderState = 0;
                else if (q > 0) { WanderState = 2; Goal = WalkTile; }
                face();
                break;
            case 2:
                Goal = WalkTile;
                Order = Goal == Tile ? EnemyOrder.Stand : EnemyOrder.Path;
                StepStall();
                if (Goal == Tile || Stall == 0) WanderState = 0;
                break;
            default:
                WanderState = 0;
                face();
                break;
        }
    }

    /// <summary>Posts a move or stand request for its actor: a glance is a stand with an override, and a turn is either finished
    /// at once, taken up by the twist while it has room, or turned one rate step toward the target.</summary>
    public void PostCommand(float actorFacing, int issued)
    {
        int own = (int)MathF.Round(actorFacing) & 4095;
        int v;
        switch (Command)
        {
            case EnemyBodyCommand.Stand: if (Glance is { } pose) { v = pose; Code = 6; CodeValue = v; } else Code = 2; break;
            case EnemyBodyCommand.Turn:
                if (BodyTurn) { v = (int)TurnTo & 4095; Code = 3; CodeValue = v; break; }
                else
                {
                    // facing 100, twist 0, target 300 and rate 128 give a gap of 200. A twisting
                    // figure with room posts 7 with 128; otherwise it posts 3 with 228.
                    int fro = (short)own + (short)Twist, to = (int)TurnTo & 4095, rate = (int)TurnRate & 65535;
                    int gap = (to - fro) & 4095, sign = gap < 2048 ? 1 : -1;
                    bool pulling = sign > 0 ? Twist < 800 : Twist > -800;
                    // A gap of 0, or one within a rate step either way, finishes the turn at once.
                    if (gap < 1 || gap < rate || 4096 - gap < rate) { v = to; Code = 4; CodeValue = v; }
                    else if (Twists && pulling) { v = (sign * rate + Twist) & 65535; Code = 7; CodeValue = v; }
                    else { v = (sign * rate + own) & 65535; Code = 3; CodeValue = v; }
                }
                break;
            case EnemyBodyCommand.Leap: break;
            default: Code = issued; break;
        }
        // A glance lasts a single post.
        Glance = null;
        Posted = true;
    }

    /// <summary>Tells whether a hovering figure that walks and flies should land this frame: it has been aloft long enough and
    /// its tile is free.</summary>
    public bool ShouldLandHover(bool currentTileFree) =>
        Airborne && Aground++ >= 121 && (Moves & (2 | 4)) != 0 && (Moves & (16 | 32)) != 0 && currentTileFree;

    /// <summary>Aims a leap at the leap tile: picks the body code from the drop and the figure's movement kinds, and the speed
    /// from its gaits, and sets the bound to the tile's floor.</summary>
    /// <returns>Whether the leap tile may be reserved.</returns>
    public bool AimLeap14(BattleNavGrid nav, bool reserveAllowed)
    {
        int drop = nav.FloorOf(LeapTile) - nav.FloorOf(Tile);
        // A drop within the step height is always 11. Moves bit 8 warps and reserves nothing.
        int body = Math.Abs(drop) < StepHeight ? 11 : (Moves & 8) != 0 ? 23 : (Moves & (16 | 32)) != 0 ? 18 : (Moves & (64 | 128)) != 0 ? 14 : 11;
        if (body == 23) { Command = EnemyBodyCommand.Warp; return false; }
        // Running takes a gait with bits 128 or 4, and walking one with 64 or 2, the same order as
        // ComputeStride.
        int speed = Run && (FlagsA & (128 | 4)) != 0 ? SpeedA : (Run && (FlagsB & (128 | 4)) != 0 ? SpeedB : ((FlagsA & (64 | 2)) != 0 ? SpeedA : ((FlagsB & (64 | 2)) != 0 ? SpeedB : -1)));
        if (speed < 0) { Command = EnemyBodyCommand.Stand; return false; }
        Bound = new System.Numerics.Vector3(LeapTile.CellX * 128 + 64, nav.FloorOf(LeapTile), LeapTile.CellZ * 128 + 64);
        Code = body;
        CodeValue = speed;
        return reserveAllowed;
    }

    /// <summary>Tells whether a figure on the usual legs goes on foot this frame: 1 to walk, 2 to land and walk, 0 for neither.</summary>
    public int CheckOnFoot(bool toGoal, BattleNavGrid nav, bool currentTileFree)
    {
        if ((Moves & (2 | 4)) == 0) return 0;
        // Within four tiles of the goal (squared 16), only a grounded figure walks.
        if (toGoal && Apart(Goal, Tile) < 16) return !Airborne ? 1 : 0;
        if (nav.Ceiling == 0 || nav.FloorOf(Tile) - 128 >= nav.Ceiling) return 0;
        if (Airborne) return currentTileFree ? 2 : 0;
        return 1;
    }

    /// <summary>Aims a flying figure along the indexed heading, or straight up when the step's floor does not read below its head.</summary>
    public System.Numerics.Vector3 ComputeAscendCourse(int heading, int stepFloor, int currentY, FieldContent rules)
    {
        int angle = (3072 - heading) & 4095;
        return stepFloor - 128 >= currentY
            ? new System.Numerics.Vector3(rules.Cos(angle), 0, rules.Sin(angle))
            : new System.Numerics.Vector3(0, -4096, 0);
    }

    /// <summary>Plans an auto figure's stride; composes the speed profile selection, the slide nudge off a wall, and the aim turn
    /// the caller seeds its turn from.</summary>
    public EnemyMind.StridePlan ComputeStride(int heading, int x, int z, float currentFacing, int girth,
        int? faceTargetHeading, BattleNavGrid nav, FieldContent rules)
    {
        bool run;
        int speed;
        if (Run && (FlagsA & (128 | 4)) != 0) { speed = SpeedA; run = true; }
        else if (Run && (FlagsB & (128 | 4)) != 0) { speed = SpeedB; run = true; }
        else if ((FlagsA & (64 | 2)) != 0) { speed = SpeedA; run = false; }
        else if ((FlagsB & (64 | 2)) != 0) { speed = SpeedB; run = false; }
        else return default;
        int ah = (3072 - heading) & 4095;
        // The point one frame ahead is in 4096ths times speed.
        int nx = x + (rules.Cos(ah) * speed >> 12), nz = z + (rules.Sin(ah) * speed >> 12);
        int r = Radius;
        int tx = Tile.CellX, tz = Tile.CellZ;
        // These are the corners of the body box around that point, as tile offsets. nx 700 with r
        // 63 from tile 5 gives -1 and 0.
        int lx = ((nx - r) >> 7) - tx, hx = ((nx + r) >> 7) - tx, lz = ((nz - r) >> 7) - tz, hz = ((nz + r) >> 7) - tz;
        bool blocked = false;
        foreach (var (wz, wx) in new[] { (lz, lx), (hz, lx), (lz, hx), (hz, hx) })
        {
            int ddir = BattleNavGrid.Toward(wx, wz);
            if (ddir < 0) continue;
            if (nav.Walls != null)
                blocked |= (nav.WallsOf(Tile) >> ddir & 1) != 0 || nav.CrateCount((tx + wx, tz + wz)) > nav.CrateCount((tx, tz));
            else blocked |= nav.Walled(Tile, ddir);
        }
        if (blocked && !Plain)
        {
            int cx = tx * 128 + 64, cz = tz * 128 + 64;
            int dx = nx < cx ? (cx - 64 + r) - x : (cx + 63 - r) - x;
            int dz = nz < cz ? (cz - 64 + r) - z : (cz + 63 - r) - z;
            if (dx != 0 || dz != 0)
            {
                // The nudge is at most 8 units on each axis, toward the inner edge, and once per
                // tile.
                if (Nudged != Tile) { Nudged = Tile; return new(true, true, Math.Clamp(dx, -8, 8), Math.Clamp(dz, -8, 8), run, 0, false, 0, 0); }
            }
        }
        int pflags = run ? FlagsB : FlagsB;
        int selected = run
            ? (pflags is (1 << 2) or (1 << 7) ? SpeedB : SpeedA)
            : (pflags is (1 << 1) or (1 << 6) ? SpeedB : SpeedA);
        if (selected <= 0) return default;
        int targetHeading = !run && faceTargetHeading.HasValue ? faceTargetHeading.Value & 4095 : heading & 4095;
        int turn = (int)MathF.Round(currentFacing) & 4095;
        bool needsTurn = false;
        int turnDelta = 0, turnFrames = 12;
        if (targetHeading != turn)
        {
            // With no turn under way, the caller is asked for a 12-frame aim turn. A turn under
            // way is retargeted in place.
            if (TurnFrames == 0) { needsTurn = true; turnDelta = WrapAngle(targetHeading - turn); }
            else { int d2 = (short)(targetHeading - turn); TurnLeft = d2 >= 2048 ? d2 - 4096 : d2 < -2048 ? d2 + 4096 : d2; TurnFrames = 12; }
            // A bulky figure takes at least |TurnLeft| / 32 frames: 2048 takes 64.
            if (girth >= 129) { int y = Math.Abs((short)TurnLeft / 32); if (TurnFrames < y) TurnFrames = y; }
        }
        return new(true, false, 0, 0, run, selected, needsTurn, turnDelta, turnFrames);
    }

    /// <summary>Groups the stride's outcome: either a move with its speed and the deferred aim turn the caller seeds, or a nudge off a wall, or nothing.</summary>
    public readonly record struct StridePlan(bool Valid, bool Nudge, int NudgeX, int NudgeZ, bool Run, int Speed,
        bool AimTurnNeeded, int TurnDelta, int TurnFrames);

    /// <summary>A figure's relations with every other figure, one word each.</summary>
    public uint[] Relations = new uint[16];

    /// <summary>How far away each other figure stands, squared.</summary>
    public uint[] Distances = new uint[16];

    /// <summary>The figure's radius.</summary>
    public int Radius = 63;

    /// <summary>The cosine of half the sight cone.</summary>
    public int ConeCosine = -4096;

    /// <summary>The group this figure follows.</summary>
    public int LeaderGroup = -1;

    /// <summary>The figure it follows; sixteen is nobody.</summary>
    public int Leader = 16;

    public int State = 7;

    public int Phase = 3;

    /// <summary>The base turning rate, slower for a bulky figure.</summary>
    public int DefaultTurn = 128;

    /// <summary>Whose mark this figure is after; sixteen is nobody.</summary>
    public int ChaseTarget = 16;

    public int LastChaseTarget = 16;

    /// <summary>The tile this figure is standing on; a figure whose body has not yet been read stands nowhere.</summary>
    public (int CellX, int CellZ) Tile = (-1, -1);

    public int SameTile = 2700;

    public int MemoryTarget = 16;

    /// <summary>The figure to face while working loose.</summary>
    public int UnstickFace = 16;

    public int[] UnstickDirections = new int[4];

    /// <summary>
    /// X is in bits 0-4 and z in bits 5-9: 0x8000 | 3 &lt;&lt; 5 | 7 gives (7, 3).
    /// </summary>
    internal static (int CellX, int CellZ) TileOfWord(int word) => (word & 31, (word >> 5) & 31);
    public byte[] RingX = new byte[8];
    public byte[] RingZ = new byte[8];

    /// <summary>The goal the figure had when a latched turn began.</summary>
    public (int CellX, int CellZ) TurnGoal = (-1, -1);

    /// <summary>The look-round counters and kinds, one slot per mode; LookAround runs a figure through whichever of these is
    /// active, and entering a mode zeroes its own slot.</summary>
    public (int counter, int kind)[] Looks = new (int, int)[8];

    /// <summary>The figure this one faces, sixteen when it is not facing one.</summary>
    public int FaceTarget = 16;

    /// <summary>The rate a latched turn is taken at, separate from DefaultTurn.</summary>
    public float TurnRate = 128f;

    /// <summary>The last animation number posted for this figure.</summary>
    public int Saved = -1;

    /// <summary>The heading a wander follows, or negative before it has rolled one.</summary>
    public int WanderHeading = -1;

    public int PatrolStep = 1;

    /// <summary>How far one step of this figure may reach, in tiles.</summary>
    public int StepReach = 1;

    /// <summary>The figure's bulk: its radius unless it is a large one.</summary>
    public int Girth = 63;

    /// <summary>The tile the last detour was started on, so that repeated starts there make the figure pause.</summary>
    public (int CellX, int CellZ) DetourTile = (-1, -1);

    /// <summary>The body pose currently posted for this figure, negative before the first one has been written into the mind.</summary>
    public int Pose = -1;

    /// <summary>Which twist handler runs for this figure; -2 when none is bound.</summary>
    public int TwistMode = -2;

    public int TwistRate = 30;

    public EnemyMind() { }

    /// <summary>
    /// Entries 0 and 1 serve drops and entry 2 serves rises.
    /// </summary>
    private static readonly int[] JumpHoldFrames = { 5, 5, 5, 10, 12, 12 };
    private static readonly int[] JumpLifts = { 63, 63, 63, 30, 42, 42 };
    private static readonly int[] JumpCrouchEnds = { 44, 48, 53, 0, 35, 32, 92 };
    private static readonly int[] JumpTops = { 49, 49, 54, 0, 36, 33, 92 };
    private static readonly int[] JumpFalls = { 45, 50, 55, 0, 38, 34, 92 };
    private static readonly int[] JumpLandings = { 46, 51, 56, 0, 31, 36, 93 };
}
