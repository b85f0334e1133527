using System;
using System.Collections.Generic;
using System.Numerics;

namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// One timeline: a list of scheduled events plus a cursor.
/// </summary>
public sealed class EffectTrack
{
    public int Type;
    public List<int[]> Events = new();

    /// <summary>Index of the next event to fire.</summary>
    public int Cursor;

    /// <summary>Index of an event in flight, or -1.</summary>
    public int Firing = -1;

    /// <summary>Frames the newest event has spent firing.</summary>
    public int Fired;

    /// <summary>
    /// True only when every event has started and none is still firing.
    /// </summary>
    public bool Done => Cursor >= Events.Count && Firing < 0;
}

/// <summary>
/// The active camera's animation state. It supplies the view while a move is playing and is dropped when a move
/// back home ends.
/// </summary>
public sealed class EffectCameraMove
{
    /// <summary>
    /// Null while no view is supplied. A move that is not returning home leaves its final view here
    /// after it ends.
    /// </summary>
    public (Vector3 Eye, Vector3 Target)? Current;
    public (Vector3 Eye, Vector3 Target) Home, From, To;
    public int Tick;
    public int Length;
    public bool ReturningHome;

    public void Start(Vector3 currentEye, Vector3 currentTarget, Vector3 toEye, Vector3 toTarget, int length, bool returningHome)
    {
        // Flooring lets the int casts in Ease see whole numbers, and negative coordinates round
        // down rather than toward zero.
        From = (Floor(currentEye), Floor(currentTarget));
        To = (Floor(toEye), Floor(toTarget));
        // At least 1 so the divide in Step never sees zero; a zero Length is kept to mean no move
        // is running.
        Length = Math.Max(1, length);
        Tick = 0;
        ReturningHome = returningHome;
    }

    /// <summary>One tick of motion. <paramref name="cos"/> is a fixed-point cosine.</summary>
    public void Step(Func<int, int> cos)
    {
        if (Length == 0)
        {
            return;
        }
        // (Tick << 11) / Length sweeps 0 to 2048, half of the 4096 circle. With a cosine where
        // 4096 is one, the weight goes from 0 to 8192, which is Ease's full scale. Length 10 and
        // Tick 5 give angle 1024, cos 0 and weight 4096, the midpoint.
        int weight = 4096 - cos((Tick << 11) / Length);
        Current = (Ease(From.Eye, To.Eye, weight), Ease(From.Target, To.Target, weight));
        // Tick runs 0 through Length, so there are Length + 1 steps and the last one lands exactly
        // on To. Zeroing Length makes Step a no-op until the next Start.
        if (++Tick > Length)
        {
            Length = Tick = 0;
            if (ReturningHome)
            {
                Current = null;
            }
        }
    }

    public static Vector3 Floor(Vector3 v) => new(MathF.Floor(v.X), MathF.Floor(v.Y), MathF.Floor(v.Z));

    private static Vector3 Ease(Vector3 from, Vector3 to, int w) => new(
        EffectCurves.Ease((int)from.X, (int)to.X, w), EffectCurves.Ease((int)from.Y, (int)to.Y, w), EffectCurves.Ease((int)from.Z, (int)to.Z, w));
}

/// <summary>
/// The effect script interpreter. Anything this interpreter does not recognise ends the script.
/// </summary>
public static class EffectScriptVm
{
    /// <summary>
    /// One operand word of four bytes, little-endian.
    /// </summary>
    public static uint PackWord(int[] e) => (uint)(e[0] | (e[1] << 8) | (e[2] << 16) | (e[3] << 24));

    /// <summary>
    /// When this event fires, read according to the track's type.
    /// </summary>
    public static int EventFrame(int trackType, int[] e)
    {
        switch (trackType)
        {
            case 1: return e[0];

            // The event needs at least eight entries.
            case 3: return e[7];

            // Nine bits, so frames run 0 to 511. Bytes 0x34, 0x12 read as 52 here but as 4660
            // under the default.
            case 2: case 4: case 5: case 12: return (e[0] | (e[1] << 8)) & 0x1ff;

            // Signed 16 bits: bytes 0xff, 0xff read as -1.
            default: return (short)(e[0] | (e[1] << 8));
        }
    }

    /// <summary>
    /// The actor slot to give a sound. A random slot avoids repeating the last one.
    /// </summary>
    public static int PickActorSound(int arg, ref int lastActorSound, Func<int, int> roll)
    {
        // Args 0 to 3 take slots 4 to 7 directly; from 4 up the slot is random.
        int slot = arg < 4 ? arg + 4 : 4 + roll(3);
        if (arg >= 4 && slot == lastActorSound)
        {
            // A roll(2) of 0 or 1 moves one or two slots on within 4 to 6, so the slot differs
            // from the last one: after slot 6 this gives 4 or 5.
            slot = 4 + (slot - 4 + 1 + roll(2)) % 3;
        }
        // Fixed picks are remembered too, so a random pick right after avoids them.
        return lastActorSound = slot;
    }

    public static void Run(byte[] script, ref int pc, ref bool ended, int[] vars, bool isRoot, int[] timelineRemap, IEffectScriptHost host)
    {
        int Byte(int at) => at < script.Length ? script[at] : 0x03; // Reading past the script ends it.
        int Word(int at) => Byte(at) | (Byte(at + 1) << 8);
        // Runs at most 256 instructions per call. A script that never yields returns here and
        // resumes from pc on the next call.
        for (int _ = 0; _ < 256; _++)
        {
            int bytecodePc = pc;
            int opcode = Byte(bytecodePc);
            switch (opcode)
            {
                // Jump and yield until the next pass.
                case 0x00:
                    // Unlike 0x01, this ends the call, so the jump target runs on the next pass.
                    pc = Word(bytecodePc + 1);
                    return;

                case 0x01:
                    pc = Word(bytecodePc + 1);
                    break;

                case 0x02:
                    host.SpawnSibling(Word(bytecodePc + 1));
                    pc += 3;
                    break;

                case 0x03:
                    ended = true;
                    return;

                // A two-byte instruction that is not acted on; its bytes are skipped.
                case 0x04:
                    pc += 2;
                    break;

                case 0x05:
                    pc += 6;
                    break;

                // Branch while no renderer has been queued.
                case 0x06:
                    if (host.RendererCount == 0)
                    {
                        pc = Word(bytecodePc + 1);
                    }
                    else
                    {
                        pc += 3;
                    }
                    break;

                case 0x07:
                    host.LoadTimeline(Byte(bytecodePc + 1));
                    // Continues at the fixed offset 0xb7 in this script, not after the operand.
                    pc = 0xb7;
                    break;

                case 0x08:
                    pc = host.Mode == 0 ? Word(bytecodePc + 1) : bytecodePc + 3;
                    break;

                case 0x0f:
                    // Modes 0 to 3 index ModeEmitters; higher modes leave variable 3 as it was.
                    if (host.Mode < 4)
                    {
                        vars[3] = ModeEmitters[host.Mode];
                    }

                    pc += 1;
                    break;

                case 0x23:
                    host.OnReleased();
                    pc += 1;
                    break;

                case 0x24:
                    host.Mode = 0;
                    pc += 1;
                    break;

                case 0x0b:
                    host.TickRenderers();
                    pc += 1;
                    break;

                // One-byte instructions that are not acted on.
                case 0x0d:
                case 0x28:
                case 0x2e:
                case 0x30:
                    pc += 1;
                    break;

                case 0x0c:
                    host.UpdateAnchors();
                    pc += 1;
                    break;

                case 0x0e:
                    host.InitAnchors();
                    pc += 1;
                    break;

                case 0x10:
                    // & 3 keeps the index within the four variables. The instruction takes four
                    // bytes, though only two operands are read.
                    vars[Byte(bytecodePc + 1) & 3] = Byte(bytecodePc + 2);
                    pc += 4;
                    break;

                case 0x11:
                    // The layout is opcode, variable, 16-bit value, 16-bit target: six bytes in
                    // all.
                    pc = vars[Byte(bytecodePc + 1) & 3] == Word(bytecodePc + 2) ? Word(bytecodePc + 4) : bytecodePc + 6;
                    break;

                case 0x16:
                    pc = host.ParticleCount == Byte(bytecodePc + 1) ? Word(bytecodePc + 2) : bytecodePc + 4;
                    break;

                case 0x20:
                    host.FireEmitter(vars[Byte(bytecodePc + 1) & 3]);
                    pc += 2;
                    break;

                case 0x21:
                    host.TickParticles();
                    pc += 1;
                    break;

                case 0x22:
                    host.UpdateForces();
                    pc += 1;
                    break;

                case 0x29:
                    {
                        int index = vars[Byte(bytecodePc + 1) & 3];
                        // Remap entries hold index + 1, so 0 means no remap. Only the root
                        // script's indices 0 to 3 are remapped: remap[2] = 5 loads timeline 4.
                        if (isRoot && index < 4 && timelineRemap[index] != 0)
                        {
                            index = timelineRemap[index] - 1;
                        }

                        host.LoadTimeline(index);
                        pc += 2;
                        break;
                    }

                case 0x2a:
                    host.RunTimeline(Word(bytecodePc + 1));
                    pc += 3;
                    break;

                case 0x2b:
                    pc = host.TimelineDone && host.PendingCount == 0 ? Word(bytecodePc + 1) : bytecodePc + 3;
                    break;

                case 0x2c:
                    host.ClearTimeline();
                    pc += 1;
                    break;

                // Four six-bit anchor indices packed into three bytes.
                case 0x2d:
                    {
                        int controls = Byte(bytecodePc + 1) | (Byte(bytecodePc + 2) << 8) | (Byte(bytecodePc + 3) << 16);
                        // Bits 0-5, 6-11, 12-17 and 18-23 of the three bytes: 0x41, 0x20, 0x08
                        // give 1, 1, 2, 2.
                        host.SetEmitterAnchors(controls & 0x3f, (controls >> 6) & 0x3f, (controls >> 12) & 0x3f,
                            (controls >> 18) & 0x3f);
                        pc += 4;
                        break;
                    }

                case 0x2f:
                    host.DecrementParentChildren();
                    pc += 1;
                    break;

                default:
                    ended = true;
                    return;
            }
        }
    }

    /// <summary>The emitter written to variable 3 per mode.</summary>
    private static readonly int[] ModeEmitters = { 0, 43, 44, 45 };
}

/// <summary>
/// Fixed-point curves, easing, splines and spawn shapes shared by effects. Angles are on a 4096-to-a-turn circle.
/// </summary>
public static class EffectCurves
{
    /// <summary>A curve's value at <paramref name="t"/>, wrapping around; id 0 or an unknown id reads 0.</summary>
    public static int Sample(IReadOnlyList<int[]> curves, int id, int t)
    {
        // Ids are 1-based, so curve 1 is curves[0].
        if (id <= 0 || id > curves.Count)
        {
            return 0;
        }
        int[] curve = curves[id - 1];
        if (curve.Length == 0)
        {
            return 0;
        }
        int length = curve.Length;
        // Taking the modulo twice makes a negative t wrap from the end: t = -1 with length 4 reads
        // index 3.
        return curve[((t % length) + length) % length];
    }

    /// <summary>Blends with a weight of 128 to one.</summary>
    public static int Lerp(int start, int end, int value) => start + (((end - start) * value) >> 7);

    /// <summary>Blends with a weight of 8192 to one.</summary>
    public static int Ease(int from, int to, int w) => from + (to - from) * w / 8192;

    public static Vector3 Ease(Vector3 from, Vector3 to, int w) => new(
        Ease((int)from.X, (int)to.X, w), Ease((int)from.Y, (int)to.Y, w), Ease((int)from.Z, (int)to.Z, w));

    /// <summary>Cubic interpolation through four points, with <paramref name="u"/> in 4096ths from -1 to 2.</summary>
    public static int Cubic(int p0, int p1, int p2, int p3, int u)
    {
        // The four points sit at u = -4096, 0, 4096 and 8192, so u = 0 returns p1 exactly and u =
        // 4096 returns p2. 2730/16384 stands in for one sixth, so the outer weights peak at 4095
        // rather than 4096 and p0 and p3 come out a hair short.
        int negU = -u;
        int uLess1 = u - 4096;
        int uPlus1 = u + 4096;
        int uLess2 = u - 8192;
        int weight0 = (((((negU * uLess1) >> 12) * uLess2) >> 12) * 2730) >> 14;
        int weight1 = (((uPlus1 * uLess1) >> 12) * uLess2) >> 13;
        int weight2 = (((uPlus1 * negU) >> 12) * uLess2) >> 13;
        int weight3 = (((((uPlus1 * u) >> 12) * uLess1) >> 12) * 2730) >> 14;
        // Each point is cut to 16 bits before weighting, so coordinates outside the short range
        // wrap.
        return ((short)p0 * weight0 + (short)p1 * weight1 + (short)p2 * weight2 + (short)p3 * weight3) >> 12;
    }

    /// <summary>
    /// An envelope's value at <paramref name="time"/>. Envelopes are (length, value) pairs; a zero length holds
    /// for one tick. Returns -1 once the envelope is over, and 0 for an unknown index.
    /// </summary>
    public static int Envelope(IReadOnlyList<int[]> envelopes, int index, int time)
    {
        if (index < 0 || index >= envelopes.Count)
        {
            return 0;
        }
        int[] envelope = envelopes[index];
        int step = 0;
        // Walks the (length, value) pairs, taking each full length off time, and stops at a zero
        // length. With {10, 0, 20, 100, 0, 50}, time 5 gives 50, time 15 gives 88 on the way from
        // 100 to 50, time 30 gives 50 and time 31 gives -1.
        while (step + 1 < envelope.Length && envelope[step] != 0 && time - envelope[step] >= 0)
        {
            time -= envelope[step];
            step += 2;
        }
        if (step + 1 >= envelope.Length)
        {
            return -1;
        }
        if (envelope[step] != 0)
        {
            if (step + 3 >= envelope.Length)
            {
                // A segment with no pair after it holds its value until its length runs out; after
                // that the check above returns -1.
                return envelope[step + 1];
            }
            return (envelope[step + 3] - envelope[step + 1]) * time / envelope[step] + envelope[step + 1];
        }
        return time != 0 ? -1 : envelope[step + 1];
    }

    /// <summary>Rotates about z, then y, then x.</summary>
    public static Vector3 Rotate(Vector3 v, Vector3 angles)
    {
        static float Unit(float a) => a * MathF.Tau / 4096f;
        Vector3 rotated = Vector3.Transform(v, Quaternion.CreateFromAxisAngle(Vector3.UnitZ, Unit(angles.Z)));
        rotated = Vector3.Transform(rotated, Quaternion.CreateFromAxisAngle(Vector3.UnitY, Unit(angles.Y)));
        return Vector3.Transform(rotated, Quaternion.CreateFromAxisAngle(Vector3.UnitX, Unit(angles.X)));
    }

    /// <summary>
    /// The two inner control points of a path, placed around the line between its ends by the packed radius and
    /// the shape's angle and distance along it, each optionally randomised.
    /// </summary>
    public static (Vector3, Vector3) BuildSplineControls(Vector3 from, Vector3 to, bool reversed, int packed, int shape,
        Func<int, int> cos, Func<int, int> sin, Func<int> rand15)
    {
        static Vector3 Trunc(Vector3 p) => new((int)p.X, (int)p.Y, (int)p.Z);
        Vector3 start = Trunc(reversed ? to : from);
        Vector3 delta = Trunc(reversed ? from : to) - start;
        int distance = (int)Math.Sqrt((double)delta.X * delta.X + (double)delta.Y * delta.Y + (double)delta.Z * delta.Z);
        // A nibble of 8 means no offset. along1 counts from the start and along2 from the end,
        // each moved by (nibble - 8) eighths of the distance. With distance 800, a nibble of 12
        // moves 400 further along.
        int along1 = (short)((((shape >> 8) & 15) - 8) * distance / 8);
        int along2 = (short)((distance & 0xffff) + (((shape >> 12) & 15) - 8) * distance / 8);

        // Bits 8 to 11 of packed, times 32: packed 0x0300 gives a radius of 96.
        int radius1 = (packed >> 3) & 0x1e0;
        int radius2 = radius1;
        int radiusSpread = (packed >> 12) << 5;
        // Only bits 12 to 15 are tested, and when any is set the modulo divisor is non-zero.
        if ((packed & 0xf000) != 0)
        {
            radius1 += rand15() % radiusSpread;
            radius2 += rand15() % radiusSpread;
        }

        int angle1 = (shape & 15) << 8;
        int angle2 = angle1;
        int angleSpread = (shape << 4) & 0xf00;
        // The low nibble picks one of 16 angles 256 apart. Bits 4 to 7 set the spread and are
        // tested first, so the modulo never divides by zero.
        if ((shape & 0xf0) != 0)
        {
            angle1 += rand15() % angleSpread;
            angle2 += rand15() % angleSpread;
        }

        // When the path is vertical or has zero length, both side axes collapse to zero and the
        // controls fall on the line itself.
        Vector3 axisZ = delta.LengthSquared() > 0f ? Vector3.Normalize(delta) : Vector3.Zero;
        Vector3 axisX = Vector3.Cross(axisZ, new Vector3(0f, -1f, 0f));
        axisX = axisX.LengthSquared() > 0f ? Vector3.Normalize(axisX) : Vector3.Zero;
        Vector3 axisY = Vector3.Cross(axisX, axisZ);
        axisY = axisY.LengthSquared() > 0f ? Vector3.Normalize(axisY) : Vector3.Zero;

        Vector3 Placed(int angle, int radius, int along)
        {
            // The short cast wraps offsets that are too large.
            int side = (short)((cos(angle) * radius) >> 12);
            int up = (short)((sin(angle) * radius) >> 12);
            Vector3 point = start + axisX * side + axisY * up + axisZ * along;
            return new Vector3(MathF.Floor(point.X), MathF.Floor(point.Y), MathF.Floor(point.Z));
        }

        return (Placed(angle1, radius1, along1), Placed(angle2, radius2, along2));
    }

    /// <summary>
    /// A point on a path at <paramref name="tick"/> of <paramref name="limit"/>: a cubic through the two controls
    /// when <paramref name="spline"/> is set, else a blend between the ends. Ease mode 1 is a cosine, 2 reads a
    /// curve, 3 (straight paths only) stays at the start, and anything else is linear.
    /// </summary>
    public static Vector3 EvaluatePath(Vector3 from, Vector3 to, bool reversed, bool spline, int easeMode, int curveId,
        int tick, int limit, Vector3 control1, Vector3 control2, IReadOnlyList<int[]> curves, Func<int, int> cos)
    {
        static Vector3 Trunc(Vector3 p) => new((int)p.X, (int)p.Y, (int)p.Z);
        Vector3 start = Trunc(reversed ? to : from);
        Vector3 end = Trunc(reversed ? from : to);
        if (spline)
        {
            // u runs from -4096 at tick 0 to 8192 at tick = limit, so the path leaves start,
            // passes control1 and control2, and ends on end. Linear with limit 30 puts tick 10 on
            // control1 (u 0) and tick 20 on control2. The cosine form maps cos 4096 to -4096 and
            // cos -4096 to 8192, and a curve value of 0 or 128 maps to -4096 or 8192. limit must
            // be non-zero except in mode 2.
            int u = easeMode switch
            {
                1 => -cos((tick << 11) / limit) * 3 / 2 + 2048,
                2 => Sample(curves, curveId + 1, tick) * 96 - 4096,
                _ => ((3 * tick) << 12) / limit - 4096,
            };
            return new Vector3(
                Cubic((int)start.X, (int)control1.X, (int)control2.X, (int)end.X, u),
                Cubic((int)start.Y, (int)control1.Y, (int)control2.Y, (int)end.Y, u),
                Cubic((int)start.Z, (int)control1.Z, (int)control2.Z, (int)end.Z, u));
        }
        // Ease weights are 8192ths. The linear form reaches 8192 at tick = limit, the cosine form
        // goes 0 to 8192 over half a turn, and a curve value of 128 shifted by 6 is also 8192.
        int weight = easeMode switch
        {
            1 => 4096 - cos((tick << 11) / limit),
            2 => Sample(curves, curveId + 1, tick) << 6,
            3 => 0,
            _ => (tick << 13) / limit,
        };
        return Ease(start, end, weight);
    }

    /// <summary>
    /// A spawn offset inside (or, with <paramref name="surface"/>, on) a shape scaled by <paramref name="extent"/>:
    /// 0 sphere, 1 box, 2 cone, 3 cylinder, 5 flat rectangle, 6 ring of <paramref name="sides"/> points, and a
    /// flat disc for anything else.
    /// </summary>
    public static Vector3 SampleSpawnShape(int shape, Vector3 extent, float inner, bool surface, int sides,
        Func<float> randUnit, Func<float> randNormal, Func<int, int, int> randIntRange)
    {
        // Equal bounds return without drawing, so an inner of 1 consumes no random number.
        float RandRange(float a, float b) => a != b ? Math.Min(a, b) + randUnit() * Math.Abs(b - a) : a;
        float Radius() => surface ? 1f : RandRange(inner, 1f);

        switch (shape)
        {
            case 0:
                {
                    var direction = new Vector3(randNormal(), randNormal(), randNormal());
                    // A zero draw falls back to straight up rather than normalising a zero vector.
                    direction = direction.LengthSquared() > 0f ? Vector3.Normalize(direction) : Vector3.UnitY;
                    return direction * extent * Radius();
                }

            case 1:
                {
                    float x = RandRange(-1f, 1f);
                    float y = RandRange(-1f, 1f);
                    float z = RandRange(-1f, 1f);
                    if (surface)
                    {
                        // One axis is pinned to ±1 after all three are drawn; any face value other
                        // than 0 or 1 pins z.
                        int face = randIntRange(0, 2);
                        float side = randUnit() < 0.5f ? -1f : 1f;
                        if (face == 0)
                        {
                            x = side;
                        }
                        else if (face == 1)
                        {
                            y = side;
                        }
                        else
                        {
                            z = side;
                        }
                    }
                    return new Vector3(x, y, z) * extent;
                }

            case 2:
                {
                    // The apex is at the origin and the shape widens with height up to extent.Y.
                    // The square root pulls heights toward the wide end.
                    float height = MathF.Sqrt(randUnit());
                    float angle = randUnit() * MathF.Tau;
                    float radius = height * Radius();
                    return new Vector3(MathF.Cos(angle) * radius * extent.X, height * extent.Y, MathF.Sin(angle) * radius * extent.Z);
                }

            case 3:
                {
                    float angle = randUnit() * MathF.Tau;
                    float radius = Radius();
                    return new Vector3(MathF.Cos(angle) * radius * extent.X, randUnit() * extent.Y, MathF.Sin(angle) * radius * extent.Z);
                }

            case 5:
                // The flat rectangle ignores surface and inner.
                return new Vector3(RandRange(-extent.X, extent.X), 0f, RandRange(-extent.Z, extent.Z));

            default:
                {
                    // Ring points are evenly spaced, so 4 sides give quarter turns. With no sides,
                    // and for shape 4, any angle is used.
                    float angle = shape == 6 && sides > 0
                        ? randIntRange(0, sides - 1) * MathF.Tau / sides
                        : randUnit() * MathF.Tau;
                    float radius = Radius();
                    return new Vector3(MathF.Cos(angle) * radius * extent.X, 0f, MathF.Sin(angle) * radius * extent.Z);
                }
        }
    }
}

/// <summary>The shake driver's per-tick state.</summary>
public sealed class EffectShake
{
    private sealed class Channel
    {
        public bool On, SpeedCurve, JitterCurve;
        public int Envelope, Gain, Speed, Jitter, Time, Phase;
    }

    private readonly Channel[] _channels =
        { new(), new(), new(), new() };
    private readonly int[] _values = new int[4];

    /// <summary>The offsets this tick adds, one per channel.</summary>
    public System.Numerics.Vector4 Current { get; private set; }
    /// <summary>The largest x or y offset seen.</summary>
    public float MostShake { get; private set; }

    public void Reset()
    {
        foreach (Channel channel in _channels)
        {
            channel.On = false;
        }
        Array.Clear(_values);
        Current = System.Numerics.Vector4.Zero;
    }

    /// <summary>Starts a channel for each of the word's low four bits that is set, with the envelope, gain,
    /// speed and jitter packed in the rest of the word.</summary>
    public void Trigger(uint word, IReadOnlyList<int[]> curves, Func<int, int> random)
    {
        for (int channel = 0; channel < 4; channel++)
        {
            if ((word & (1U << channel)) != 0)
            {
                Channel c = _channels[channel];
                c.On = true;
                // Bits 4-8 are the envelope, 9-15 the gain, 16 speed-from-curve, 17-23 the speed,
                // 24 jitter-from-curve and 25-31 the jitter. Retriggering a live channel restarts
                // its time.
                c.Envelope = (int)((word >> 4) & 0x1F);
                c.Gain = (int)((word >> 9) & 0x7F);
                c.SpeedCurve = ((word >> 16) & 1) != 0;
                c.Speed = (int)((word >> 17) & 0x7F);
                c.JitterCurve = ((word >> 24) & 1) != 0;
                c.Jitter = (int)((word >> 25) & 0x7f);
                c.Time = 0;
                c.Phase = JitterOf(c, curves, random);
            }
        }
    }

    /// <summary>One tick: each live channel samples a sine at its phase, scaled by its envelope and gain.</summary>
    public void Step(IReadOnlyList<int[]> envelopes, IReadOnlyList<int[]> curves, Func<int, int> sin, Func<int, int> random)
    {
        for (int channel = 0; channel < 4; channel++)
        {
            Channel c = _channels[channel];
            if (!c.On)
            {
                continue;
            }
            int envelope = EffectCurves.Envelope(envelopes, c.Envelope, c.Time);
            // Any negative envelope value stops the channel, not only the end marker.
            if (envelope < 0)
            {
                c.On = false;
                continue;
            }
            // Phase 0 to 255 shifted by 5 spans 0 to 8160, two turns of the 4096 circle.
            int raw = sin(((c.Phase & 255) << 5)) * envelope * c.Gain;
            // Channel 3 drops 12 more bits because it is not divided by 4096 below. Sin 4096,
            // envelope 64 and gain 64 give 16 on every channel, with channel 3 losing the
            // fraction.
            _values[channel] = channel == 3 ? raw >> 20 : raw >> 8;
            // Speed and jitter both advance the phase.
            c.Phase = (c.Phase + (c.SpeedCurve ? EffectCurves.Sample(curves, c.Speed, c.Time) : c.Speed) + JitterOf(c, curves, random)) & 255;
            // Time wraps at 256, and it also indexes the speed and jitter curves.
            c.Time = (c.Time + 1) & 255;
        }
        // Once no channel is live, all offsets return to zero.
        if (!Array.Exists(_channels, ch => ch.On))
        {
            Array.Clear(_values);
        }
        var shake = new System.Numerics.Vector4(_values[0] / 4096f, _values[1] / 4096f, _values[2] / 4096f, _values[3]);
            Current = shake;
        // Reset does not clear this, so it holds the peak across triggers.
        MostShake = Math.Max(MostShake, Math.Max(Math.Abs(shake.X), Math.Abs(shake.Y)));
    }

    private static int JitterOf(Channel ch, IReadOnlyList<int[]> curves, Func<int, int> random)
    {
        int jitter = ch.JitterCurve ? EffectCurves.Sample(curves, ch.Jitter, ch.Time) : ch.Jitter;
        // A zero jitter draws no random number.
        return jitter != 0 ? random(jitter) : 0;
    }
}


/// <summary>
/// One live particle: a point at a game-space position with a velocity, its own colour slots and a frame program.
/// </summary>
public sealed class EffectParticle
{
    public System.Numerics.Vector3 Position, Velocity;

    /// <summary>Per-axis force added into velocity each tick.</summary>
    public System.Numerics.Vector3 Force;

    /// <summary>Per-axis acceleration added onto the force each tick.</summary>
    public System.Numerics.Vector3 Acceleration;

    /// <summary>Target for homing.</summary>
    public System.Numerics.Vector3 Homing;

    /// <summary>How strongly the force is pushed toward <see cref="Homing"/>; 0 disables homing.</summary>
    public int HomingStrength;

    /// <summary>Particle age in ticks.</summary>
    public int Age;

    public int Flags;

    /// <summary>Index of the frame program this particle runs.</summary>
    public int Program;

    public int Table;

    /// <summary>Position in the frame program.</summary>
    public int Pc;

    /// <summary>Time left on the current frame.</summary>
    public int TimeLeft;

    public int Frame;

    public int Death;

    public int Every;

    public int Depth;

    public int Layer;

    /// <summary>Set once the frame program has ended.</summary>
    public bool Stopped;

    /// <summary>The colour phase last drawn.</summary>
    public int ColourPhase;

    /// <summary>Mass for drag, 4096 by default.</summary>
    public int Mass = 4096;

    /// <summary>Per-particle gravity weight: 4096 is full gravity.</summary>
    public int GravityScale = 4096;

    public int Lifetime = -1;

    public int Scale = 4;

    /// <summary>When >=0, the slot of <see cref="Colours"/> this particle takes its colour from.</summary>
    public int Anchor = -1;

    public int[] Colours = new int[3];

    /// <summary>
    /// Applies this tick's physics. Velocity blends toward the drag over mass and takes the force and gravity,
    /// the position moves by it, acceleration adds onto the force, and homing pushes the force toward the target.
    /// </summary>
    public void StepPhysics(System.Numerics.Vector3 gravityNow, int dragNow)
    {
        float mass = Mass;
        // Velocity keeps (mass - drag)/mass of itself: mass 4096 and drag 512 keep seven eighths.
        // The force used here is this tick's; the acceleration and homing changes below act from
        // the next tick.
        Velocity = (Velocity * (mass - dragNow) + Force * 4096f) / mass + gravityNow * GravityScale / 4096f;
        Position += Velocity;
        Force += Acceleration;
        if (HomingStrength != 0)
        {
            // Homing is scaled by 4096 before comparing with Position. The push has length
            // HomingStrength along the unit direction, and there is none once the particle is on
            // the target.
            System.Numerics.Vector3 error = Homing * 4096f - Position;
            float offset = error.LengthSquared();
            if (offset > 0f)
            {
                Force += error / MathF.Sqrt(offset) * HomingStrength;
            }
        }
    }

    /// <summary>
    /// Runs the frame program once the current frame's time is up. Time runs down by two each call.
    /// </summary>
    public void StepProgram(uint[][] programs)
    {
        if (Program >= programs.Length)
        {
            Stopped = true;
            return;
        }
        uint[] words = programs[Program];
        if (TimeLeft <= 0 && !Stopped)
        {
            // Capped at 64 words, so a program that jumps back to 0 cannot spin forever. Past the
            // last word nothing loads and Stopped stays unset.
            for (int _ = 0; _ < 64 && Pc < words.Length; _++)
            {
                uint word = words[Pc];
                int opcode = (int)(word >> 28);
                if (opcode == 0) // Show a frame for a while.
                {
                    Frame = (int)(word & 0xffff);
                    TimeLeft = (int)((word >> 16) & 0xff);
                    // Opcode 0 leaves bits 28 and up clear, so the layer is at most 15.
                    Layer = (int)((word >> 24) & 0x3F);
                    Pc += 1;
                    break;
                }
                if (opcode == 2)
                {
                    Pc = 0;
                }
                else if (opcode == 3)
                {
                    Stopped = true;
                    break;
                }
                else // Any other word is stepped over.
                {
                    Pc += 1;
                }
            }
        }
        // Runs on every call, including the one that loads a frame. A time of 6 shows the frame
        // for three calls; a time of 0 shows it for one.
        TimeLeft -= 2;
    }
}

public abstract record EventActorCommand : CalnoDex.Data.FieldCommand;

public sealed record ActorSpawn(string Actor, int Character, int TileX, int TileZ, bool Virtual = false) : EventActorCommand;

public sealed record ActorDelete(string Actor) : EventActorCommand;
