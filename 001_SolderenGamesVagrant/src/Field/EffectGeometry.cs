/*
 * Builds each frame's triangle list for emitter-driven visual effects. Create reads a kind string
 * and an emitter byte array into an EffectRendererState. It picks the texture program and frame
 * table and precomputes per-row factor or fade values. Step is then called once per frame with
 * that state: it clears the triangles, advances the texture program, dispatches on the text before
 * the first colon to a Render method, then ages the state. Renderers read emitter values through
 * At, Triple and Pair, keep motion in state fields between frames, and convert positions with
 * RetailToWorld only when emitting triangles.
 */
using System.Numerics;

namespace Solderen.Games.Vagrant.Field;

public static class EffectGeometry
{
    /// <summary>
    /// One retail unit is 1/128 of a world unit, with the Y and Z axes inverted.
    /// </summary>
    public static Vector3 RetailToWorld(Vector3 retail) => new(retail.X / 128f, -retail.Y / 128f, -retail.Z / 128f);

    /// <summary>
    /// Mode 0 keeps RGB and forces alpha to 0.5. Mode 3 scales all four channels, alpha included,
    /// so (1,1,1,1) becomes (0.25,0.25,0.25,0.25). Any other mode returns the colour unchanged.
    /// </summary>
    public static Vector4 Tint(int mode, Vector4 colour) => mode switch
    {
        0 => new Vector4(colour.X, colour.Y, colour.Z, 0.5f),
        3 => colour * 0.25f,
        _ => colour,
    };

    /// <summary>
    /// Only the low 8 bits of lifetime are kept, so 300 becomes 44 and 256 becomes 0, which Step
    /// treats as never expiring. The family is the text before the first colon, so "trail:5" has
    /// family "trail". The emitter must hold at least 204 entries for the indices read here.
    /// </summary>
    public static EffectRendererState Create(string kind, int[] emitter, int lifetime, int parameter, IReadOnlyList<int[]> curves)
    {
        var state = new EffectRendererState { Kind = kind, Emitter = emitter, Lifetime = lifetime & 0xFF, Param = parameter };
        var family = kind.Split(':')[0];
        int channelTable;
        int channelProgram;
        // Closed rings and the three surface families take program and table from emitter slots
        // 203 and 202. Every other family, including open rings, grids, meshes, trails and
        // strands, takes them from slots 0 and 1.
        if (family is "closed_ring" or "surface" or "mirrored_surface" or "rotating_surface")
        {
            channelProgram = emitter[203];
            channelTable = emitter[202];
        }
        else
        {
            channelTable = emitter[1];
            channelProgram = emitter[0];
        }
        state.Table = channelTable;
        state.Program = channelProgram;
        // Only surface families fill Factors, which RenderSurface and RenderRotating index by row.
        // A mirrored surface gets 9 rows and the others 5, matching the rows those renderers draw.
        if (family is "surface" or "mirrored_surface" or "rotating_surface")
        {
            int rows = family == "mirrored_surface" ? 9 : 5;
            int curve = emitter[199];
            state.Factors = new int[rows];
            // Samples the curve at evenly spaced entries and doubles them. For example, a 17-entry
            // curve with 5 rows reads entries 0, 4, 8, 12 and 16. Only a doubled value of exactly
            // 256 becomes 255, and without a curve (or with an empty one) each row gets 255.
            for (int row = 0; row < rows; row++)
                state.Factors[row] = curve > 0 && curve <= curves.Count && curves[curve - 1].Length != 0
                    ? (curves[curve - 1][Math.Min(curves[curve - 1].Length - 1, (curves[curve - 1].Length - 1) * row / (rows - 1))] * 2) switch { 256 => 255, var value => value }
                    : 255;
        }
        // A trail ending in ":5" gets 5 fade rows and any other trail 9; RenderTrail also uses
        // this count as its ring-buffer length. Values are not doubled and default to 128, which
        // RenderTrail divides by 128 for full brightness. The Math.Max guard keeps a one-entry
        // curve usable: every row then reads entry 0. With a 17-entry curve and 9 rows, row 3
        // reads entry 3*16/8 = 6.
        if (family == "trail")
        {
            int rows = kind.EndsWith(":5", StringComparison.Ordinal) ? 5 : 9;
            int curve = emitter[199];
            state.Fade = new int[rows];
            for (int row = 0; row < rows; row++)
                state.Fade[row] = curve > 0 && curve <= curves.Count && curves[curve - 1].Length != 0
                    ? curves[curve - 1][Math.Min(curves[curve - 1].Length - 1, row * Math.Max(1, curves[curve - 1].Length - 1) / (rows - 1))]
                    : 128;
        }
        return state;
    }

    /// <summary>
    /// targetPosition and anchorAt supply offsets added to centres and endpoints. The camera is
    /// used only by the ribbon kinds (trail and strands). fire receives an emitter-derived index, a
    /// position scaled by 4096 and the current age.
    /// </summary>
    public static void Step(
        EffectRendererState r, EffectRendererContext ctx,
        Func<Vector3> targetPosition, Func<int, Vector3> anchorAt,
        EffectCamera? camera, Action<int, EffectParticle, int> fire)
    {
        // Triangles are rebuilt every frame, so a renderer that returns early (no record, no page,
        // no camera) leaves the list empty for this frame.
        r.Triangles.Clear();
        // The texture program runs before drawing so the renderers see this frame's Record.
        StepTexture(r, ctx);
        // An unrecognised family draws nothing, but the state still ages and can still expire.
        switch (r.Kind.Split(':')[0])
        {
            case "closed_ring":
            case "ring":
                RenderRing(r, ctx, targetPosition, anchorAt, fire);
                break;
            case "grid":
                RenderGrid(r, ctx, targetPosition, anchorAt);
                break;
            case "surface":
            case "mirrored_surface":
                RenderSurface(r, ctx, targetPosition, anchorAt);
                break;
            case "rotating_surface":
                RenderRotating(r, ctx, targetPosition, anchorAt);
                break;
            case "mesh":
                RenderMesh(r, ctx, targetPosition, anchorAt, fire);
                break;
            case "trail":
                RenderTrail(r, ctx, targetPosition, anchorAt, camera, fire);
                break;
            case "strands":
                RenderStrands(r, ctx, targetPosition, anchorAt, camera);
                break;
        }
        // Age advances after drawing, so the first frame renders with Age 0; RenderTrail relies on
        // that to set up its trails.
        r.Age++;
        // A lifetime of 0 never expires. With a lifetime of 3, Alive stays set after two steps and
        // is cleared on the third.
        if (r.Lifetime > 0 && --r.Lifetime == 0) r.Alive = false;
    }

    /// <summary>
    /// The top 4 bits of each instruction are the opcode. Opcode 0 picks a frame record by its low
    /// 16 bits, sets a hold time from bits 16-29, and ends the call. Opcode 2 jumps back to the
    /// start, opcode 3 ends the call without advancing, and any other opcode is skipped. At most 64
    /// instructions run per call, which bounds a program that loops through opcode 2 without
    /// reaching opcode 0.
    /// </summary>
    private static void StepTexture(EffectRendererState r, EffectRendererContext ctx)
    {
        // The hold counts down by 2 per frame. A hold of 5 returns early at 3 and again at 1, then
        // drops to -1 on the third call, and the next instruction runs on that call. A hold of 0
        // runs immediately.
        if (r.TimeLeft != 0)
        {
            r.TimeLeft -= 2;
            if (r.TimeLeft > 0) return;
        }
        // An out-of-range program index leaves Record unchanged.
        if (r.Program >= ctx.Programs.Length) return;
        var program = ctx.Programs[r.Program];
        for (int steps = 0; steps < 0x40 && r.Pc < program.Length; steps++)
        {
            uint instruction = program[r.Pc];
            switch (instruction >> 28)
            {
                case 0:
                    if (r.Table < ctx.Frames.Length)
                    {
                        var table = ctx.Frames[r.Table];
                        // Record is the second element of the chosen frame entry. An out-of-range
                        // frame index keeps the previous record but still sets the hold and
                        // advances.
                        if ((instruction & 0xFFFF) < table.Length) r.Record = table[instruction & 0xFFFF][1];
                    }
                    r.TimeLeft = (int)((instruction >> 16) & 0x3FFF);
                    r.Pc++;
                    return;
                // Jumping to 0 does not end the call, so execution continues from the first
                // instruction within the same step budget.
                case 2: r.Pc = 0; break;
                case 3: return;
                default: r.Pc++; break;
            }
        }
    }

    /// <summary>
    /// Reads a little-endian signed 16-bit value from two consecutive one-byte elements. For
    /// example, 0x34 then 0xFF gives 0xFF34, which the short cast turns into -204.
    /// </summary>
    private static int S16(int[] e, int at) => (short)(e[at] | (e[at + 1] << 8));
    /// <summary>
    /// Combines the two signed 16-bit values at at and at+2 through EffectCurves.Lerp. The weight
    /// is a sample of the curve named by the emitter byte at selector, taken at Age unless a
    /// non-negative time is given.
    /// </summary>
    private static int At(EffectRendererState r, EffectRendererContext ctx, int at, int selector, int time = -1)
        => EffectCurves.Lerp(S16(r.Emitter, at), S16(r.Emitter, at + 2),
            EffectCurves.Sample(ctx.Curves, r.Emitter[selector], time < 0 ? r.Age : time));
    /// <summary>
    /// Reads three At values spaced 4 bytes apart, all driven by the same selector curve, so offset
    /// 24 covers emitter bytes 24 to 35.
    /// </summary>
    private static Vector3 Triple(EffectRendererState r, EffectRendererContext ctx, int at, int selector, int time = -1)
        => new(At(r, ctx, at, selector, time), At(r, ctx, at + 4, selector, time), At(r, ctx, at + 8, selector, time));
    private static (int, int) Pair(EffectRendererState r, EffectRendererContext ctx, int at, int selector, int time = -1)
        => (At(r, ctx, at, selector, time), At(r, ctx, at + 4, selector, time));

    /// <summary>
    /// When both bounds match it returns a directly. Otherwise it orders the bounds, so a reversed
    /// pair such as (10, 2) is passed as (2, 10).
    /// </summary>
    private static int RandomBetween(EffectRendererContext ctx, int a, int b) => a == b ? a : ctx.RandomRange(Math.Min(a, b), Math.Max(a, b));
    private static float Rand(EffectRendererContext ctx, float low, float high) => low + (high - low) * ctx.RandomFloat();
    /// <summary>
    /// Angles use 4096 units per full turn, so 1024 is a quarter turn and Sin(1024) is 1.
    /// </summary>
    private static float Sin(float angle) => MathF.Sin(angle * MathF.PI * 2 / 4096);
    private static float Cos(float angle) => MathF.Cos(angle * MathF.PI * 2 / 4096);

    /// <summary>
    /// Adds the target position when the low three flag bits equal 1. Adds the anchor chosen by
    /// emitter byte 200 when they equal 2 or when bit 17 is set. With mode 1 and bit 17 set, both
    /// offsets are added.
    /// </summary>
    private static Vector3 Centre(EffectRendererState r, EffectRendererContext ctx, Func<Vector3> targetPosition, Func<int, Vector3> anchorAt, int time = -1)
    {
        var centre = Triple(r, ctx, 24, 8, time);
        int flags = r.Emitter[4] | (r.Emitter[5] << 8) | (r.Emitter[6] << 16);
        if ((flags & 0b111) == 1) centre += targetPosition();
        if ((flags & 0b111) == 2 || (flags & 0x20000) != 0) centre += anchorAt(r.Emitter[200]);
        return centre;
    }

    /// <summary>
    /// With a curve on channel c, the result is twice the sample, capped at 255: a sample of 100
    /// gives 200, and a sample of 200 gives 255. Without a curve it is 128, which callers divide by
    /// 128 to get 1.0.
    /// </summary>
    private static int Doubled(EffectRendererState r, EffectRendererContext ctx, int channel)
        => r.Emitter[196 + channel] != 0
            ? Math.Min(255, EffectCurves.Sample(ctx.Curves, r.Emitter[196 + channel], r.Age) * 2) : 128;

    /// <summary>A filament row: one factor byte, optionally scaled per channel by a curve.</summary>
    private static Vector4 RowColour(EffectRendererState r, EffectRendererContext ctx, int factor)
    {
        // Without a curve, a factor of 255 gives about 1.99. With a curve, the factor is first
        // scaled by sample/128 using integer division. So factor 255 with a sample of 64 becomes
        // 127, then about 0.99.
        float Channel(int c) => (r.Emitter[196 + c] == 0
            ? factor : factor * EffectCurves.Sample(ctx.Curves, r.Emitter[196 + c], r.Age) / 128) / 128f;
        return new Vector4(Channel(0), Channel(1), Channel(2), 1);
    }

    /// <summary>
    /// Maps fractions inside the current record's rectangle to atlas coordinates: the first two
    /// rect values are the pixel origin and the next two its size. With rect (64, 0, 32, 32), a
    /// 256-pixel atlas and fraction 0.5, U is (64+16)/256 = 0.3125. A negative record or a
    /// non-positive atlas width gives all-zero coordinates.
    /// </summary>
    private static Vector2[] Fractions(EffectRendererContext ctx, int record, Vector2[] fractions)
    {
        var result = new Vector2[fractions.Length];
        if (record < 0 || ctx.AtlasSize.X <= 0) return result;
        var rect = ctx.RecordRect(record);
        for (int i = 0; i < fractions.Length; i++)
            result[i] = new Vector2((rect[0] + rect[2] * fractions[i].X) / ctx.AtlasSize.X,
                (rect[1] + rect[3] * fractions[i].Y) / ctx.AtlasSize.Y);
        return result;
    }

    /// <summary>
    /// Texcoords are in pixels, so divide by the page size.
    /// </summary>
    private static Vector2[] Page(EffectRendererContext ctx, int texture, Vector2[] texels)
    {
        var size = ctx.PageSize(texture);
        // A zero or negative page size falls back to 1, so texel coordinates pass through
        // undivided rather than dividing by zero.
        if (size.X <= 0 || size.Y <= 0) size = Vector2.One;
        var result = new Vector2[texels.Length];
        for (int i = 0; i < texels.Length; i++) result[i] = texels[i] / size;
        return result;
    }

    /// <summary>Triangles for a points-by-rows lattice.</summary>
    private static void Lattice(
        EffectRendererState r, EffectRendererContext ctx, Vector3[,] points, Vector4[] rows,
        Func<int, int, int, Vector2> uv, bool closed, int texture = 0, int mode = -1)
    {
        // The first dimension of points holds the rows and the second the points along each row;
        // adjacent rows and points form one quad of two triangles. When closed, the last point
        // joins back to point 0, so 16 points give 16 quads per band instead of 15. The uv
        // callback gets the row, the quad index and a 0/1 side flag. Row d's colour goes on the
        // near edge and row d+1's on the far edge.
        int depth = points.GetLength(0), side = points.GetLength(1);
        // A non-negative mode overrides the record's blend, which is how RenderGrid supplies its
        // own mode from emitter bits.
        int blend = mode >= 0 ? mode : ctx.RecordBlend(r.Record);
        // Atlas-textured lattices (texture 0) need a record; page-textured lattices draw even
        // without one.
        if (texture == 0 && r.Record < 0) return;
        for (int d = 0; d + 1 < depth; d++)
            for (int s = 0; s < (closed ? side : side - 1); s++)
            {
                int left = (s + 1) % side;
                var p00 = RetailToWorld(points[d, s]);
                var p01 = RetailToWorld(points[d, left]);
                var p10 = RetailToWorld(points[d + 1, s]);
                var p11 = RetailToWorld(points[d + 1, left]);
                var fractions = new[] { uv(d, s, 0), uv(d, s, 1), uv(d + 1, s, 0), uv(d + 1, s, 1) };
                var shared = texture == 0 ? Fractions(ctx, r.Record, fractions) : Page(ctx, texture, fractions);
                var nearRow = Tint(blend, rows[d]);
                var farRow = Tint(blend, rows[d + 1]);
                // The two triangles of a quad share the diagonal from point (d, left) to point
                // (d+1, s).
                r.Triangles.Add(new(texture, blend, p00, p01, p10, shared[0], shared[1], shared[2], nearRow, nearRow, farRow, 0, 0));
                r.Triangles.Add(new(texture, blend, p01, p11, p10, shared[1], shared[3], shared[2], nearRow, farRow, farRow, 0, 0));
            }
    }

    private static Vector4[] StandardRows(EffectRendererState r, EffectRendererContext ctx)
    {
        // Picks a standard colour triple by the low three bits of emitter byte 199, one factor per
        // ring row. With no standard colours loaded, every row uses factor 255.
        var factors = ctx.StandardColours.Count > 0 ? ctx.StandardColours[r.Emitter[199] & 7] : new[] { 255, 255, 255 };
        return [RowColour(r, ctx, factors[0]), RowColour(r, ctx, factors[1]), RowColour(r, ctx, factors[2])];
    }

    private static void RenderRing(EffectRendererState r, EffectRendererContext ctx, Func<Vector3> targetPosition, Func<int, Vector3> anchorAt, Action<int, EffectParticle, int> fire)
    {
        // The kind string sets the shape. A closed ring has 16 points, 256 units (a sixteenth of a
        // turn) apart. An open ring has 9 points spread by the spiral values. A ":4" suffix
        // narrows the texture to 4 columns.
        bool closed = r.Kind.StartsWith("closed", StringComparison.Ordinal);
        bool transposed = r.Kind.EndsWith("transposed", StringComparison.Ordinal);
        bool tiled = r.Kind.EndsWith("tiled", StringComparison.Ordinal);
        int textureColumns = r.Kind.EndsWith(":4", StringComparison.Ordinal) ? 4 : closed ? 16 : 8;
        int side = closed ? 16 : 9;
        float kappa = At(r, ctx, 48, 23) / 4096f;
        var centre = Centre(r, ctx, targetPosition, anchorAt);
        var origin = Triple(r, ctx, 36, 9);
        var growth = Triple(r, ctx, 76, 13);
        var acceleration = Triple(r, ctx, 100, 14);
        var angles = Triple(r, ctx, 52, 10);
        var texels = Pair(r, ctx, 164, 12);

        // Radius and height carry speed forward. With growth 10 and acceleration 2, the radius
        // grows by 12, 14 and 16 over the first three frames.
        r.RadiusSpeed += (int)acceleration.X;
        r.Radius += (int)growth.X + r.RadiusSpeed;
        r.HeightSpeed += (int)acceleration.Y;
        r.Height += (int)growth.Y + r.HeightSpeed;
        // Builds a three-row profile: row 0 at the inner radius, row 2 at the outer point tilted
        // by angles.X, and row 1 a kappa fraction of the way out. With inner 100, height 50, zero
        // tilt and kappa 0.5, the rows lie at radii 100, 125 and 150, all at height 0.
        float inner = r.Radius + origin.X, outer = r.Height + origin.Y;
        float ay = Sin(angles.X), ax = Cos(angles.X);
        float y = outer * ay, far = outer * kappa, farY = far * ay;
        far = far * ax + inner; outer = outer * ax + inner;
        float[] radius = [inner, far, outer], height = [0, farY, y];
        // Angle gains a random step each frame, so the ring keeps turning from frame to frame.
        r.Angle += RandomBetween(ctx, texels.Item1, texels.Item2);
        var spiral = closed ? Vector3.Zero : Triple(r, ctx, 64, 11);
        var points = new Vector3[3, side];
        for (int s = 0; s < side; s++)
        {
            // For an open ring, point s is offset by spiral.X*s/8, and spiral.Y is spread across
            // the 9 points centred on Angle. With spiral.Y 512 and zero spiral.X, the points run
            // from Angle-256 to Angle+256 in steps of 64.
            float angle = closed ? r.Angle + s * 256 : r.Angle + spiral.X * s / 8 - spiral.Y / 2 + spiral.Y * s / 8;
            for (int d = 0; d < 3; d++) points[d, s] = centre +
                new Vector3(radius[d] * Cos(angle), height[d], radius[d] * Sin(angle));
        }
        // V follows the profile, so the middle row sits at V = kappa.
        float[] rowV = [0, kappa, 1];
        int spread = closed ? 16 : 8;
        // Tiled uses the side flag as U, repeating the texture every quad. Transposed swaps the
        // axes and spreads the quads over V. Otherwise U wraps every textureColumns quads: with 8
        // columns, quad 9 starts at 1/8.
        Lattice(r, ctx, points, StandardRows(r, ctx),
            (row, quad, side) => tiled ? new Vector2(side, rowV[row])
                : transposed ? new Vector2(rowV[row], (float)(quad + side) / spread)
                : new Vector2((float)(quad % textureColumns + side) / textureColumns, rowV[row]), closed);
        // Emitter byte 3 minus one is the index passed to fire, so 0 disables it. The centre is
        // scaled by 4096 on the way out.
        if (r.Emitter[3] > 0) fire(r.Emitter[3] - 1, new EffectParticle { Position = centre * 4096 }, r.Age);
    }

    /// <summary>
    /// The second and fourth entries read the same offsets (76 and 100) that RenderRing uses for
    /// growth and acceleration.
    /// </summary>
    private static (Vector3, Vector3, Vector3, Vector3, Vector3) Motion(EffectRendererState r, EffectRendererContext ctx)
        => (Triple(r, ctx, 36, 9), Triple(r, ctx, 76, 13), Triple(r, ctx, 88, 13), Triple(r, ctx, 100, 14), Triple(r, ctx, 112, 14));

    /// <summary>
    /// Same integration as RenderRing, with height updated first; the two axes do not depend on
    /// each other.
    /// </summary>
    private static void Grow(EffectRendererState r, Vector3 growth, Vector3 acceleration)
    {
        r.HeightSpeed += (int)acceleration.Y;
        r.Height += (int)growth.Y + r.HeightSpeed;
        r.RadiusSpeed += (int)acceleration.X;
        r.Radius += (int)growth.X + r.RadiusSpeed;
    }

    private static void RenderGrid(EffectRendererState r, EffectRendererContext ctx, Func<Vector3> targetPosition, Func<int, Vector3> anchorAt)
    {
        int[] e = r.Emitter;
        var centre = Centre(r, ctx, targetPosition, anchorAt);
        var (reset, xStep, zStep, xAcceleration, zAcceleration) = Motion(r, ctx);
        var sine = Triple(r, ctx, 52, 10);
        var cosine = Triple(r, ctx, 64, 11);
        var texels = Pair(r, ctx, 164, 12);
        var uStep = Pair(r, ctx, 156, 19);

        // Spacing carries speed forward like the ring radius. The phases advance by cosine.X and
        // cosine.Y each frame, which makes the waves travel.
        r.XSpeed += (int)xAcceleration.X;
        r.XSpacing += (int)xStep.X + r.XSpeed;
        r.ZSpeed += (int)xAcceleration.Y;
        r.ZSpacing += (int)xStep.Y + r.ZSpeed;
        r.XPhase += (int)cosine.X;
        r.ZPhase += (int)cosine.Y;
        // The 9-by-9 lattice is laid out symmetrically: index 4 is the centre, and each loop
        // iteration fills a mirrored pair further out.
        const int n = 9, half = n / 2;
        var xs = new float[n]; var zs = new float[n];
        float offset = 0, spacing = reset.X + r.XSpacing, step = 0;
        // Spacing also changes with distance from the centre. With spacing 10, zStep.X 2 and zero
        // zAcceleration, the offsets are 0, 10, 22, 36 and 52, so xs runs from centre-52 to
        // centre+52.
        for (int i = 0; i < half + 1; i++)
        {
            xs[half - i] = centre.X - offset; xs[half + i] = centre.X + offset;
            offset += spacing; spacing += step + zStep.X; step += zAcceleration.X;
        }
        offset = 0; spacing = reset.Y + r.ZSpacing; step = 0;
        for (int i = 0; i < half + 1; i++)
        {
            zs[half - i] = centre.Z - offset; zs[half + i] = centre.Z + offset;
            offset += spacing; spacing += step + zStep.Y; step += zAcceleration.Y;
        }
        var points = new Vector3[n, n];
        float xPhase = r.XPhase, zPhase = r.ZPhase;
        // Each point is shifted by a sine wave in X and a cosine wave in Z. Their phases step by
        // the texels pair from row to row and by cosine from column to column. Every point sits at
        // the centre's height.
        for (int row = 0; row < n; row++)
        {
            float xAngle = xPhase, zAngle = zPhase;
            xPhase += texels.Item1; zPhase += texels.Item2;
            for (int side = 0; side < n; side++)
            {
                points[row, side] = new Vector3(xs[side] + Sin(xAngle) * sine.X, centre.Y, zs[row] + Cos(zAngle) * sine.Y);
                xAngle += cosine.X; zAngle += cosine.Y;
            }
        }
        // Width and height are at least 1 so the modulo below never divides by zero. C# remainder
        // keeps the sign, so a negative scroll step gives negative offsets.
        int width = Math.Max(1, S16(e, 148)), height = Math.Max(1, S16(e, 152));
        // u0 and v0 use the scroll from before this frame's advance.
        int u0 = S16(e, 172) + r.UScroll, v0 = S16(e, 176) + r.VScroll;
        r.UScroll = (r.UScroll + uStep.Item1) % width;
        r.VScroll = (r.VScroll + uStep.Item2) % height;
        // The page key comes from three small emitter fields. If no page matches, nothing is
        // drawn, although the spacing, phase and scroll state have already advanced.
        string key = $"{e[202] & 7}_{e[203] & 7}_{(e[199] >> 2) & 1}";
        if (!ctx.Pages.TryGetValue(key, out int texture)) return;
        var shade = new Vector4((Doubled(r, ctx, 0) / 128f), (Doubled(r, ctx, 1) / 128f), (Doubled(r, ctx, 2) / 128f), 1);
        var rows = new Vector4[n]; Array.Fill(rows, shade);
        // Texels span width by height pixels over the 8 quads in each direction. The blend mode
        // comes from the low two bits of byte 199, not from the record.
        Lattice(r, ctx, points, rows,
            (row, quad, side) => new Vector2(u0 + width * (quad + side) / 8f, v0 + height * row / 8f), false, texture, e[199] & 3);
    }

    /// <summary>
    /// Returns the unit direction at ring*22.5 degrees of elevation and k*22.5 degrees of azimuth.
    /// Ring 0 lies on the equator, ring 4 at the pole, and 16 k values make a full turn.
    /// </summary>
    private static Vector3 Hemisphere(int ring, int k)
    {
        float a = ring * MathF.PI / 8, b = k * MathF.PI / 8;
        return new Vector3(MathF.Cos(a) * MathF.Cos(b), MathF.Sin(a), MathF.Cos(a) * MathF.Sin(b));
    }

    private static void RenderSurface(EffectRendererState r, EffectRendererContext ctx, Func<Vector3> targetPosition, Func<int, Vector3> anchorAt)
    {
        bool mirrored = r.Kind.StartsWith("mirrored", StringComparison.Ordinal);
        int rows = mirrored ? 9 : 5;
        int textureColumns = r.Kind.EndsWith(":4", StringComparison.Ordinal) ? 4 : 16;
        var centre = Centre(r, ctx, targetPosition, anchorAt);
        var (reset, growth, xAcceleration, zAcceleration, acceleration) = Motion(r, ctx);
        Grow(r, growth, zAcceleration);
        float height = r.Height + reset.Y, radius = r.Radius + reset.X;
        float xSpeed = 0, zSpeed = 0;
        var points = new Vector3[rows, 16];
        var shades = new Vector4[rows];
        for (int row = 0; row < rows; row++)
        {
            // A mirrored surface uses fractions 4 to 0 for rows 0-4, then 1 to 4 with Y negated
            // for rows 5-8. It therefore runs from one pole through the equator to the opposite
            // pole. A plain surface runs from the equator (row 0) to the pole (row 4).
            int fraction = mirrored ? row < 5 ? 4 - row : row - 4 : row;
            float sign = mirrored && row >= 5 ? -1 : 1;
            for (int k = 0; k < 16; k++)
            {
                var direction = Hemisphere(fraction, k);
                points[row, k] = centre + new Vector3(direction.X * radius, sign * direction.Y * height, direction.Z * radius);
            }
            // Radius and height keep growing from row to row, with a second-order term that lets
            // rows bulge or taper. These locals restart every frame from the state's Radius and
            // Height.
            xSpeed += acceleration.X; radius += xSpeed + xAcceleration.X;
            zSpeed += acceleration.Y; height += zSpeed + xAcceleration.Y;
            // Factors comes from Create and has one entry per row drawn here.
            shades[row] = RowColour(r, ctx, r.Factors[row]);
        }
        Lattice(r, ctx, points, shades,
            (row, quad, side) => new Vector2((float)(quad % textureColumns + side) / textureColumns, (float)row / (rows - 1)), true);
    }

    private static void RenderRotating(EffectRendererState r, EffectRendererContext ctx, Func<Vector3> targetPosition, Func<int, Vector3> anchorAt)
    {
        int textureColumns = r.Kind.EndsWith(":4", StringComparison.Ordinal) ? 4 : 16;
        var centre = Centre(r, ctx, targetPosition, anchorAt);
        var (reset, growth, xAcceleration, zAcceleration, acceleration) = Motion(r, ctx);
        var spin = Triple(r, ctx, 64, 11);
        var texels = Pair(r, ctx, 164, 12);
        Grow(r, growth, zAcceleration);
        float height = r.Height + reset.Y, radius = r.Radius + reset.X;
        r.Angle += RandomBetween(ctx, texels.Item1, texels.Item2);
        // Draws five closed 16-point circles whose height, radius and start angle build up row by
        // row. The first row sits at height 0 relative to the centre, because height2 grows only
        // after a row is placed. Each later row adds the current height, so the offsets stack.
        float angle = r.Angle, xDoubleStep = 0, zDoubleStep = 0, xStepStep = 0, zStepStep = 0, height2 = 0;
        var points = new Vector3[5, 16];
        var shades = new Vector4[5];
        const int n = 16;
        for (int row = 0; row < 5; row++)
        {
            for (int quad = 0; quad < n; quad++)
                points[row, quad] = centre + new Vector3(radius * Cos(angle + quad * 256), height2,
                    radius * Sin(angle + quad * 256));
            xStepStep += acceleration.Y; height += xStepStep + xAcceleration.Y;
            height2 += height;
            xDoubleStep += acceleration.X; radius += xDoubleStep + xAcceleration.X;
            // The angle gains zDoubleStep + spin.X per row. spin.Z and spin.Y feed the second and
            // first differences, so the twist can speed up along the rows.
            zStepStep += spin.Z; zDoubleStep += zStepStep + spin.Y;
            angle += zDoubleStep + spin.X;
            shades[row] = RowColour(r, ctx, r.Factors[row]);
        }
        Lattice(r, ctx, points, shades,
            (row, quad, side) => new Vector2((float)(quad % textureColumns + side) / textureColumns, row / 4f), true);
    }

    private static void RenderMesh(EffectRendererState r, EffectRendererContext ctx, Func<Vector3> targetPosition, Func<int, Vector3> anchorAt, Action<int, EffectParticle, int> fire)
    {
        // Without a texture record nothing is drawn, and Rotation does not advance that frame.
        if (r.Record < 0) return;
        var centre = Centre(r, ctx, targetPosition, anchorAt);
        var corners = Triple(r, ctx, 36, 9);
        var middles = Triple(r, ctx, 136, 16);
        var spin = Triple(r, ctx, 64, 11);
        var spinRate = Triple(r, ctx, 52, 10);
        // Rotation keeps spin from frame to frame; spinRate is added on top for this frame only.
        r.Rotation += spin;
        var rotation = r.Rotation + spinRate;
        const float lateral = 0.7698f;
        // Four vertices: one straight down and three at height 1/3, a third of a turn (4096/3
        // units) apart. Corner then scales each of them per axis by corners.
        var tetra = new[] { new Vector3(0, -1, 0), new Vector3(lateral, 1f / 3, 0),
            new Vector3(lateral * Cos(1365.33f), 1f / 3, lateral * Sin(1365.33f)),
            new Vector3(lateral * Cos(2730.67f), 1f / 3, lateral * Sin(2730.67f)) };
        // Rotations apply about X, then Y, then negative Z, at 4096 units per turn. The centre is
        // added after rotating.
        var qx = Quaternion.CreateFromAxisAngle(Vector3.UnitX, rotation.X * MathF.PI * 2 / 4096);
        var qy = Quaternion.CreateFromAxisAngle(Vector3.UnitY, rotation.Y * MathF.PI * 2 / 4096);
        var qz = Quaternion.CreateFromAxisAngle(-Vector3.UnitZ, rotation.Z * MathF.PI * 2 / 4096);
        Vector3 Corner(int i) => tetra[i] * corners;
        // Edge midpoints are scaled by middles independently of the corners, so faces can bulge
        // out or pinch in.
        Vector3 Middle(int a, int b) => (tetra[a] + tetra[b]) / 2 * middles;
        Vector3 Place(Vector3 local)
        {
            var rotated = Vector3.Transform(Vector3.Transform(Vector3.Transform(local, qx), qy), qz);
            return RetailToWorld(centre + rotated);
        }
        // Works like Doubled, but the curve index is the signed 16-bit value at the given offset;
        // zero gives 1.0.
        float Middling(int at) => (S16(r.Emitter, at) == 0 ? 128 : Math.Min(255, EffectCurves.Sample(ctx.Curves, S16(r.Emitter, at), r.Age) * 2)) / 128f;
        var texture = new Vector4(Doubled(r, ctx, 0) / 128f, Doubled(r, ctx, 1) / 128f, Doubled(r, ctx, 2) / 128f, 1);
        // Corners take the channel-curve shade and edge midpoints the Middling colour, so colour
        // blends between the two across each face.
        var surface = new Vector4(Middling(76), Middling(80), Middling(84), 1);
        int blend = ctx.RecordBlend(r.Record);
        var shade = Tint(blend, texture);
        var edge = Tint(blend, surface);
        var fractions = Fractions(ctx, r.Record, new[] { new Vector2(0.5f, 0), new Vector2(0.25f, 0.5f),
            new Vector2(0.75f, 0.5f), new Vector2(0, 1), new Vector2(0.5f, 1), new Vector2(1, 1) });
        // Each of the four faces splits into three corner triangles and one middle triangle. All
        // of them map onto a fixed six-point triangle layout inside the record.
        foreach (var (a, b, c) in new[] { (0, 1, 2), (0, 2, 3), (0, 3, 1), (1, 3, 2) })
        {
            var p0 = Place(Corner(a)); var p1 = Place(Corner(b)); var p2 = Place(Corner(c));
            var m01 = Place(Middle(a, b)); var m12 = Place(Middle(b, c)); var m20 = Place(Middle(c, a));
            r.Triangles.Add(new(0, blend, p0, m01, m20, fractions[0], fractions[1], fractions[2], shade, edge, edge, 0, 0));
            r.Triangles.Add(new(0, blend, m01, m12, m20, fractions[1], fractions[4], fractions[2], edge, edge, edge, 0, 0));
            r.Triangles.Add(new(0, blend, m01, p1, m12, fractions[1], fractions[3], fractions[4], edge, shade, edge, 0, 0));
            r.Triangles.Add(new(0, blend, m20, m12, p2, fractions[2], fractions[4], fractions[5], edge, edge, shade, 0, 0));
        }
        if (r.Emitter[3] > 0) fire(r.Emitter[3] - 1, new EffectParticle { Position = centre * 4096 }, r.Age);
    }

    /// <summary>
    /// Rebuilds Splines with count entries. Each is a four-point array: a start near the centre and
    /// an end near the endpoint, with the two inner points left zero for PickControls. Bits 3-5 of
    /// the 24-bit flags pick the start shape, and bits 6-8 decide what the endpoint is offset by.
    /// </summary>
    private static void PickEnds(EffectRendererState r, EffectRendererContext ctx, Func<Vector3> targetPosition, Func<int, Vector3> anchorAt, int count, int time)
    {
        int e = r.Emitter[4] | (r.Emitter[5] << 8) | (r.Emitter[6] << 16);
        var centre = Centre(r, ctx, targetPosition, anchorAt, time);
        var extent = Triple(r, ctx, 36, 9, time);
        var endpoint = Triple(r, ctx, 124, 15, time);
        var endpointRandom = Triple(r, ctx, 136, 16, time);
        // Endpoint mode 3 adds the anchor chosen by byte 201 and mode 1 adds the target position;
        // any other mode leaves the endpoint as read.
        if ((e & 0b111_000_000) == 0b011_000_000) endpoint += anchorAt(r.Emitter[201]);
        else if ((e & 0b111_000_000) == 0b001_000_000) endpoint += targetPosition();
        r.Splines.Clear();
        for (int i = 0; i < count; i++)
        {
            Vector3 local;
            switch (e & 0b111_000)
            {
                // Shape 0 puts the start on an ellipsoid surface with radii from extent, using two
                // random angles that each cover a full turn.
                case 0:
                    float first = ctx.RandomFloat() * 4096, second = ctx.RandomFloat() * 4096;
                    local = new Vector3(extent.X * Cos(second) * Cos(first), extent.Y * Cos(second) * Sin(first), extent.Z * Sin(second));
                    break;
                // Shape 1 puts the start on a box surface: one coordinate is pinned to plus or
                // minus extent on the axis chosen by RandomRange, and the other two are random
                // within plus or minus extent.
                case 0b001_000:
                    float x = Rand(ctx, -extent.X, extent.X), y = Rand(ctx, -extent.Y, extent.Y), z = Rand(ctx, -extent.Z, extent.Z);
                    float sign = ctx.RandomFloat() < 0.5f ? -1 : 1;
                    local = ctx.RandomRange(0, 2) switch
                    {
                        0 => new Vector3(sign * extent.X, y, z),
                        1 => new Vector3(x, sign * extent.Y, z),
                        _ => new Vector3(x, y, sign * extent.Z),
                    };
                    break;
                // Any other shape puts the start on a horizontal ellipse at evenly spaced angles
                // offset by half a step. Shape 6 takes the count from byte 202 (at least 1) and
                // the rest use 4, giving possible angles 512, 1536, 2560 and 3584.
                default:
                    int sides = (e & 0b111_000) == 0b110_000 ? Math.Max(1, r.Emitter[202]) : 4;
                    float angle = ctx.RandomRange(0, sides - 1) * 4096f / sides + (2048f / sides);
                    local = new Vector3(Cos(angle) * extent.X, 0, Sin(angle) * extent.Z);
                    break;
            }
            // Each axis of the end is shifted by a random amount within plus or minus
            // endpointRandom.
            var middle = endpoint + new Vector3(Rand(ctx, -endpointRandom.X, endpointRandom.X),
                Rand(ctx, -endpointRandom.Y, endpointRandom.Y), Rand(ctx, -endpointRandom.Z, endpointRandom.Z));
            r.Splines.Add(new[] { centre + local, Vector3.Zero, Vector3.Zero, middle });
        }
    }

    /// <summary>
    /// Sets each spline's two inner points around the start, using axes built from the start-to-end
    /// direction. Each point lies its radius away from that axis at its angle, then moves along
    /// forward by a bias in 256ths of the span length. With first.Item1 64 and no jitter, point 1
    /// is a quarter of the span ahead. endBias adds the full length, so first.Item2 0 puts point 2
    /// level with the end.
    /// </summary>
    private static void PickControls(EffectRendererState r, EffectRendererContext ctx, int time)
    {
        foreach (var spline in r.Splines)
        {
            var span = spline[3] - spline[0];
            float length = span.Length();
            var first = Pair(r, ctx, 164, 12, time);
            var rings = Pair(r, ctx, 148, 18, time);
            var increments = Pair(r, ctx, 156, 19, time);
            var angles = Triple(r, ctx, 52, 10, time);
            var angleOffset = Triple(r, ctx, 64, 11, time);
            var controlContinuation = Triple(r, ctx, 76, 13, time);
            float centreBias = length * (first.Item1 + (controlContinuation.X != 0
                ? Rand(ctx, 0, controlContinuation.X) - controlContinuation.X / 2 : 0)) / 256;
            float endBias = length + length * (first.Item2 + (controlContinuation.Y != 0
                ? Rand(ctx, 0, controlContinuation.Y) - controlContinuation.Y / 2 : 0)) / 256;
            float angle0 = angles.X + (angleOffset.X != 0 ? Rand(ctx, -angleOffset.X, angleOffset.X) : 0);
            float angle1 = angles.Y + (angleOffset.Y != 0 ? Rand(ctx, -angleOffset.Y, angleOffset.Y) : 0);
            float radius0 = rings.Item1 + (increments.Item1 != 0 ? Rand(ctx, 0, increments.Item1) : 0);
            float radius1 = rings.Item2 + (increments.Item2 != 0 ? Rand(ctx, 0, increments.Item2) : 0);
            // A zero-length span falls back to -Z. The helper axis switches to X when forward is
            // nearly vertical, so the cross product does not vanish.
            var forward = length > 0 ? span / length : -Vector3.UnitZ;
            var side = Vector3.Cross(forward, MathF.Abs(forward.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX);
            var right = side.LengthSquared() > 0 ? Vector3.Normalize(side) : Vector3.UnitX;
            var up = Vector3.Cross(right, forward);
            spline[1] = spline[0] + right * (Cos(angle0) * radius0) + up * (Sin(angle0) * radius0) + forward * centreBias;
            spline[2] = spline[0] + right * (Cos(angle1) * radius1) + up * (Sin(angle1) * radius1) + forward * endBias;
        }
    }

    /// <summary>
    /// Cubic Lagrange interpolation through the four points at parameters -1, 0, 1 and 2, so t = -1
    /// returns p[0] and t = 2 returns p[3]. Callers subtract 1 from their own parameter, so 0 maps
    /// to the start and 3 to the end.
    /// </summary>
    public static Vector3 Spline(Vector3[] p, float t)
    {
        float before = -t * (t - 1) * (t - 2) / 6;
        float inside = (t + 1) * (t - 1) * (t - 2) / 2;
        float outside = -(t + 1) * t * (t - 2) / 2;
        float after = (t + 1) * t * (t - 1) / 6;
        return p[0] * before + p[1] * inside + p[2] * outside + p[3] * after;
    }

    /// <summary>
    /// Turns a polyline into a camera-facing strip. Each point is pushed sideways, perpendicular to
    /// both its tangent and the view direction, by its half-width in pixels converted to world size
    /// at its distance.
    /// </summary>
    private static void Ribbon(
        EffectRendererState r, EffectRendererContext ctx, EffectCamera? camera,
        IList<Vector3> retailPoints, IList<float> halfWidths, IList<float> texture,
        IList<Vector4> colours, int mode, bool textured = true)
    {
        // Nothing is drawn without a camera, with fewer than two points, or when a textured ribbon
        // has no record.
        if (camera is not EffectCamera cam || retailPoints.Count < 2 || (textured && r.Record < 0)) return;
        var points = new Vector3[retailPoints.Count];
        for (int i = 0; i < points.Length; i++) points[i] = RetailToWorld(retailPoints[i]);
        float tanHalf = MathF.Tan(cam.FovDegrees * MathF.PI / 360);
        var view = cam.Forward;
        // Gives the world size of one pixel: 2*distance*tan(fov/2) divided by VisibleLines, with
        // the distance floored at 0.01. With a 90-degree fov and 480 lines, a point 10 units away
        // gives 20/480, about 0.042.
        float Pixel(Vector3 p) => 2 * MathF.Max(0.01f, Vector3.Distance(cam.Position, p)) * tanHalf / cam.VisibleLines;
        Vector3 Side(int i)
        {
            // Tangents span both neighbours, clamped at the ends, so the end points use a
            // one-sided difference. A tangent parallel to the view gives zero width at that point.
            var tangent = points[Math.Min(points.Length - 1, i + 1)] - points[Math.Max(0, i - 1)];
            var across = Vector3.Cross(tangent, view);
            return across.LengthSquared() > 0 ? Vector3.Normalize(across) * halfWidths[i] * Pixel(points[i]) : Vector3.Zero;
        }
        for (int i = 0; i + 1 < points.Length; i++)
        {
            var s0 = Side(i); var s1 = Side(i + 1);
            var d0 = points[i] + s0; var d1 = points[i + 1] + s1;
            var t0 = points[i] - s0; var t1 = points[i + 1] - s1;
            // U is the per-point texture value; V is 0 on the plus side and 1 on the minus side.
            // Untextured strips use zero coordinates and texture -1.
            var uvs = new[] { new Vector2(texture[i], 0), new Vector2(texture[i + 1], 0), new Vector2(texture[i], 1), new Vector2(texture[i + 1], 1) };
            var shared = textured ? Fractions(ctx, r.Record, uvs) : new Vector2[4];
            var c0 = Tint(mode, colours[i]); var c1 = Tint(mode, colours[i + 1]);
            int tex = textured ? 0 : -1;
            r.Triangles.Add(new(tex, mode, d0, d1, t0, shared[0], shared[1], shared[2], c0, c1, c0, 0, 0));
            r.Triangles.Add(new(tex, mode, d1, t1, t0, shared[1], shared[3], shared[2], c1, c1, c0, 0, 0));
        }
    }

    private static void RenderTrail(EffectRendererState r, EffectRendererContext ctx, Func<Vector3> targetPosition, Func<int, Vector3> anchorAt, EffectCamera? camera, Action<int, EffectParticle, int> fire)
    {
        // The Fade array from Create gives both each trail's ring-buffer length and its fade
        // profile.
        int length = r.Fade.Length;
        // Trails are set up only on the first frame, one per spline, 1 to 8 of them. Each gets a
        // random step count of at least 1 between two bounds, and all share the same starting
        // speed.
        if (r.Trails.Count == 0 && r.Age == 0)
        {
            int trails = Math.Clamp(S16(r.Emitter, 192), 1, 8);
            PickEnds(r, ctx, targetPosition, anchorAt, trails, 0);
            PickControls(r, ctx, 0);
            int minimum0 = EffectCurves.Lerp(S16(r.Emitter, 180), S16(r.Emitter, 182), 0);
            int minimum1 = EffectCurves.Lerp(S16(r.Emitter, 184), S16(r.Emitter, 186), 0);
            long speed = EffectCurves.Lerp(S16(r.Emitter, 48), S16(r.Emitter, 50), 0) * 4096L;
            foreach (var spline in r.Splines)
            {
                int steps = Math.Max(1, RandomBetween(ctx, minimum0, minimum1));
                var points = new Vector3[length]; points[0] = spline[0];
                // Collapse starts at length-1 and counts down once the trail has stopped
                // travelling. A trail whose Collapse reaches 0 is skipped from then on.
                r.Trails.Add(new() { Steps = steps, Samples = 1, Collapse = length - 1, Current = 0,
                    Points = points, Progress = 0, Speed = speed });
            }
        }
        for (int trail = 0; trail < r.Trails.Count; trail++)
        {
            var state = r.Trails[trail];
            if (state.Collapse == 0) continue;
            // After Steps frames the trail stops moving and Collapse falls each frame. Once
            // Collapse is below Steps, the visible sample count also drops by one each frame.
            if (r.Age >= state.Steps)
            {
                state.Collapse--;
                if (state.Collapse < state.Steps) state.Samples = Math.Max(0, state.Samples - 1);
            }
            else
            {
                // remaining is at least 1 here. Speed changes by 2*(target-Progress)/remaining
                // squared minus 2*Speed/remaining. The target is 3072<<14, that is 3*4096*4096,
                // the Progress at which the Spline parameter reaches 2 and returns the end point.
                long remaining = state.Steps - r.Age;
                state.Speed += ((3072L << 15) - (state.Progress << 1)) / (remaining * remaining) - (state.Speed << 1) / remaining;
                state.Progress += state.Speed;
                // The newest point goes into the ring buffer after Current, overwriting the oldest
                // once length points exist.
                state.Current = (state.Current + 1) % length;
                state.Points[state.Current] = Spline(r.Splines[trail], state.Progress / 4096f / 4096 - 1);
                if (state.Samples < length) state.Samples++;
            }
            r.Trails[trail] = state;
        }
        // Half of this emitter value becomes the ribbon half-width, which Ribbon treats as pixels.
        float growth = Triple(r, ctx, 100, 14).X / 2;
        var shade = new Vector4(Doubled(r, ctx, 0) / 128f, Doubled(r, ctx, 1) / 128f, Doubled(r, ctx, 2) / 128f, 1);
        int mode = ctx.RecordBlend(r.Record);
        foreach (var state in r.Trails)
        {
            if (state.Samples < 2) continue;
            var points = new List<Vector3>(state.Samples); var widths = new List<float>(state.Samples);
            var fractions = new List<float>(state.Samples); var colours = new List<Vector4>(state.Samples);
            // Walks the ring buffer backwards from the newest point. Each point's U and fade index
            // come from its delay: Collapse minus its position, floored at 0. With length 9 and
            // Collapse 8, the newest point gets U 1 and the eighth newest U 1/8. The fade also
            // scales alpha.
            for (int i = 0, current = state.Current; i < state.Samples; i++, current = (current + length - 1) % length)
            {
                points.Add(state.Points[current]); widths.Add(growth);
                int delay = Math.Max(0, state.Collapse - i);
                fractions.Add((float)delay / (length - 1));
                float fade = r.Fade[Math.Min(length - 1, delay)] / 128f;
                colours.Add(new Vector4(shade.X * fade, shade.Y * fade, shade.Z * fade, shade.W * fade));
            }
            Ribbon(r, ctx, camera, points, widths, fractions, colours, mode);
            // fire runs once for each drawn trail, at its newest point.
            if (r.Emitter[3] > 0) fire(r.Emitter[3] - 1, new EffectParticle { Position = state.Points[state.Current] * 4096 }, r.Age);
        }
    }

    private static void RenderStrands(EffectRendererState r, EffectRendererContext ctx, Func<Vector3> targetPosition, Func<int, Vector3> anchorAt, EffectCamera? camera)
    {
        bool lines = r.Kind.EndsWith("lines", StringComparison.Ordinal);
        // The strand count is clamped to 0-8. Ends are repicked when the Repick countdown runs out
        // or the count changes; a repick interval of 0 or less repicks every frame. Control points
        // are re-randomised every frame, so strands jitter while their ends persist.
        int count = Math.Clamp(At(r, ctx, 192, 22), 0, 8);
        if (r.Repick <= 0 || r.Splines.Count != count)
        {
            PickEnds(r, ctx, targetPosition, anchorAt, count, r.Age);
            r.Repick = S16(r.Emitter, 116);
        }
        r.Repick--;
        PickControls(r, ctx, r.Age);
        // segmentRange sets how far each sample is jittered; it is at least 1 so RandomRange gets
        // a non-empty range.
        int segmentRange = Math.Max(1, At(r, ctx, 48, 23));
        var dimensions = Triple(r, ctx, 100, 14);
        var shade = new Vector4(Doubled(r, ctx, 0) / 128f, Doubled(r, ctx, 1) / 128f, Doubled(r, ctx, 2) / 128f, 1);
        int mode = lines ? 1 : ctx.RecordBlend(r.Record);
        foreach (var spline in r.Splines)
        {
            var samples = new List<Vector3> { spline[0] };
            var texture = new List<float> { 0 };
            // Seven inner samples sit at 3i/8 before subtracting 1, each jittered by roughly half
            // of segmentRange either way, in 4096ths. For i = 4 with no jitter, t is 1.5, giving
            // Spline parameter 0.5 and texture 0.5.
            for (int i = 1; i < 8; i++)
            {
                float t = i * 3f / 8 + (ctx.RandomRange(0, segmentRange - 1) - segmentRange / 2) / 4096f;
                samples.Add(Spline(spline, t - 1));
                texture.Add(t / 3);
            }
            // The exact start and end are kept as the first and last samples, giving nine points
            // per strand.
            samples.Add(spline[3]); texture.Add(1);
            var width = new List<float>(samples.Count);
            var colours = new List<Vector4>(samples.Count);
            for (int i = 0; i < samples.Count; i++)
            {
                // Line strands use a fixed half-width of 0.5 pixels, blend mode 1 and no texture.
                // Other strands use half of dimensions.X plus a random amount up to half of
                // dimensions.Y at each point.
                width.Add(lines ? 0.5f : dimensions.X / 2 + (dimensions.Y != 0 ? Rand(ctx, 0, dimensions.Y) / 2 : 0));
                colours.Add(shade);
            }
            Ribbon(r, ctx, camera, samples, width, texture, colours, mode, !lines);
        }
    }
}
