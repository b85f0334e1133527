/*
 * Declares mutable per-actor state for motion, physics, bounds, steering, travel, heading and
 * transform playback, plus a polar placement that turns a radius and step-counted angles into an
 * offset. Most types are plain field bags changed directly by callers. Move, FollowActor, Track
 * and Interpolate reset related fields so a new command does not carry leftovers from the previous
 * one. FixedPointOne chooses between a floating-point path and an integer fixed-point path for
 * polar offsets.
 */
using System;
using Godot;

namespace CalnoDex.World;

public sealed class ActorMotionState
{
    public Vector3 Velocity;
    public Vector3 Acceleration;
    public Vector3 AngularVelocity;
    public Vector3 AngularAcceleration;
    public Vector3? Destination;
    public float HeadingOffset;
    public bool Local;
    public MotionIntegration Integration;
    public ActorPolarPlacement? Polar;

    /// <summary>
    /// Returns every motion field to zero or null, with semi-implicit integration as the default.
    /// </summary>
    public void Reset()
    {
        Velocity = Acceleration = AngularVelocity = AngularAcceleration = Vector3.Zero;
        Destination = null;
        HeadingOffset = 0;
        Local = false;
        Integration = MotionIntegration.SemiImplicit;
        Polar = null;
    }
}

public readonly record struct MovementClassSet(int Player, int Actor);

public class ActorPhysicsState
{
    public bool Elevation = true;
    public bool Walkmesh = true;
    public virtual bool? Collision { get; set; }
    public virtual bool FollowPlayer { get; set; }
    public int FollowSpacing = 10;
    public ActorJumpState Jump;
    public bool Ground;
    public int? MovementClass;
    public virtual float? FixedFacing { get; set; }
    public virtual bool SurfacePushed => true;
    public virtual bool SurfaceEnabled => true;
    public float Restitution;
}

public sealed record ActorBoundsState
{
    public ActorBoundsShape Shape;
    public float Width = 0.25f;
    public float Depth = 0.25f;
    public float Height = 1.5f;
    public float? Radius;
}

public sealed class ActorSteeringState
{
    public int Calls;
    public bool Walking;
    public int Triangle = -1;
}

public readonly record struct ActorPolarPlacement(
    double Radius,
    double Yaw,
    double Roll,
    int Steps,
    int FixedPointOne,
    Vector3 AxisScale)
{
    /// <summary>
    /// A nonzero FixedPointOne requires integral radius and angles, because SourceOffset casts
    /// Radius to long and works in integer arithmetic. The radius bound limits the size of the long
    /// products it forms.
    /// </summary>
    public bool IsValid =>
        double.IsFinite(Radius) && double.IsFinite(Yaw) && double.IsFinite(Roll) &&
        Steps > 0 && FixedPointOne >= 0 && AxisScale.IsFinite() &&
        (FixedPointOne == 0 || (Radius == Math.Floor(Radius) && Yaw == Math.Floor(Yaw) &&
            Roll == Math.Floor(Roll) && Math.Abs(Radius) < 1 << 30));

    public (double X, double Y, double Z) SourceOffset()
    {
        if (FixedPointOne == 0)
        {
            // Angles are fractions of Steps per turn. For example, Steps 4, Yaw 1, Roll 0 and
            // Radius 2 give a yaw of pi/2 and the result (about 0, 0, -2).
            var yaw = Yaw * Math.PI * 2 / Steps; var roll = Roll * Math.PI * 2 / Steps;
            return (Math.Cos(yaw)*Math.Cos(roll)*Radius, Math.Sin(roll)*Radius, -Math.Sin(yaw)*Math.Cos(roll)*Radius);
        }
        long fps=FixedPointOne, R=(long)Radius;
        long yc=Trig(fps,Yaw,Steps,false), ys=Trig(fps,Yaw,Steps,true), rc=Trig(fps,Roll,Steps,false), rs=Trig(fps,Roll,Steps,true);
        // Each product is floor-divided by the fixed-point one to stay in those units. For
        // example, one 4096, Steps 4, Yaw 1, Roll 1 and R 10 give ys = rs = 4096 and yc = rc = 0,
        // so x = 4096, z = 0 and the result is (10, 0, 0).
        var x=FloorDiv(ys*rs,fps); var z=FloorDiv(-yc*rs,fps);
        return (FloorDiv(x*R,fps), FloorDiv(rc*R,fps), FloorDiv(z*R,fps));
    }
    static long Trig(long one,double step,int steps,bool cosine)
    {
        // Wraps step into 0..steps even when it is negative, so step -1 of 4 acts as 3. The scaled
        // value is then rounded away from zero.
        var angle=2*Math.PI*(((step%steps)+steps)%steps)/steps;
        return (long)Math.Round(one*(cosine?Math.Cos(angle):Math.Sin(angle)),MidpointRounding.AwayFromZero);
    }
    /// <summary>
    /// Rounds toward negative infinity instead of truncating: FloorDiv(-7, 2) is -4, not -3.
    /// </summary>
    static long FloorDiv(long value,long divisor)=>value/divisor-(value%divisor!=0&&((value<0)!=(divisor<0))?1:0);
}

public readonly record struct ActorTravelOptions(
    Vector3 Destination,
    bool HasHeight = true,
    float? Speed = null,
    int? Ticks = null,
    int? GroundLayer = null,
    int? MaxTicks = null,
    bool? FollowSurface = null,
    bool Jump = false,
    double? GravityPerTick = null,
    float? ArrivalFacing = null,
    bool ShowOnStart = false,
    bool HideOnArrival = false,
    bool KeepFacing = false);

public sealed class ActorTravelState(string actor)
{
    public string Actor { get; } = actor;
    public string? Follow;
    public Flow.PresentationReceipt? Receipt;
    public ActorTravelCompletion Completion;
    public Vector3 Start, End, PreviousPosition;
    public int Tick, Ticks, Triangle = -1, BlockedTicks, BlockedLimit;
    public bool FollowSurface, HideOnArrival;
    public float Arc;
    public float? ArrivalFacing;
    public bool Approach;
    public float Speed, StopRadius, PositionQuantum;

    /// <summary>
    /// Speed, StopRadius, the blocked counters, Receipt and Completion are left as they were.
    /// </summary>
    public void Move(Vector3 start, Vector3 end, int tick, int ticks)
    { Start=start; End=end; Tick=tick; Ticks=ticks; Follow=null; FollowSurface=false; Triangle=-1; Arc=0; ArrivalFacing=null; Approach=false; HideOnArrival=false; }

    public void FollowActor(string target, int tick, int ticks)
    { Follow=target; Tick=tick; Ticks=ticks; FollowSurface=false; Triangle=-1; Arc=0; ArrivalFacing=null; Approach=false; HideOnArrival=false; }
}

public sealed class ActorHeadingState
{
    public bool Tracking, Settled;
    public string Target = "";
    public Vector3 Position;
    public double Rate, DistanceRate, Growth, Bias, InitialDistance, Elapsed;
    public float HeadingOffset, Start, End;
    public int Tick, Ticks;

    /// <summary>
    /// Tracking clears Settled and restarts Elapsed. Interpolate below turns tracking off and
    /// empties Target instead.
    /// </summary>
    public void Track(string target, Vector3 position, double rate, double distanceRate, double growth, double bias, float offset, double initialDistance)
    { Tracking=true; Settled=false; Target=target; Position=position; Rate=rate; DistanceRate=distanceRate; Growth=growth;
      Bias=bias; HeadingOffset=offset; InitialDistance=initialDistance; Elapsed=0; }

    public void Interpolate(float start,float end,int tick,int ticks)
    { Tracking=false; Settled=false; Target=""; Start=start; End=end; Tick=tick; Ticks=ticks; }
}

public sealed class ActorTransformPlayback
{
    public double Elapsed;
    public float Rate;
    public string Track = "", HeadingActor = "";
}
