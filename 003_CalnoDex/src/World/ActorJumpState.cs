/*
 * Advances jump time in ticks, at Hz or the caller's default rate, and returns the height from a
 * discrete ballistic formula: origin 0, velocity 3, gravity 1 and 2 air ticks give 0 + 6 - 1 = 5.
 */
using System;

namespace CalnoDex.World;

public struct ActorJumpState
{
    public bool Active;
    public string? Animation;
    public double? Hz;
    public double Elapsed;
    public double Origin;
    public double TakeoffTicks;
    public double VelocityPerTick;
    public double GravityPerTick;

    public float Advance(double seconds, double defaultHz)
    {
        Elapsed += seconds * (Hz ?? defaultHz);
        var airTicks = Math.Max(0d, Elapsed - TakeoffTicks);
        return (float)(Origin + airTicks * VelocityPerTick - 0.5d * GravityPerTick * airTicks * (airTicks - 1d));
    }
}
