using System.Numerics;
using System.Runtime.InteropServices;
using CalnoDex.World;

namespace Solderen.Games.Vagrant.Field;

// Vol.1 #36  "battle effect data".  The weapon's own glint stroke
// — the arc a DRAW records as it swings — is not a tile: it is a
// band of translucent quads, 15 ESPMAIN.DAT records per channel at
// 13 ESPEFRAM.TIM cels, running along the blade.  The runtime side
// rides the slot's sprite-trail structures [SLOT-TRAIL], spawned
// when the new SPRT mode (#22 / #33) arrives at script exit and re-
// spawned on a repaint deadline of three regular frames [NEW-TRAIL],
// gated to a sp-mode slot also containing DRAWed tiles [WHOLE-DRAW].
//
// A strip point is the blade's base marker sampled at the tail's
// attachment part (placed by the mode-#32-style tail attachment
// [PART-LINES]), one metre down the base marker's outward direction
// [SLOT-TRAIL]; per geometry frame the kept base markers set at most
// 11 quads and the tip offset is one metre further (42 vertices each
// [TRAIL-GEOM]).  Colour is the spawn colour, a gradient tinted
// `source − output·recip/2` between base and tip [COLOUR].
public sealed class WeaponTrails
{
    // One trail: spawn parameters plus the polygon-step state.
    // Linked into a chain the drawer walks [LINKED-LIST].
    public sealed class Entry
    {
        public required string ActorId;
        public int Part;
        public int Count;
        public readonly Vector3[] Bases = new Vector3[8];
        public readonly Vector3[] Tips = new Vector3[8];
        public int Strip;
        public float Length;
        public Vector3 Colour;
        public bool Subtract;
        // The repaint deadline [NEW-TRAIL], not the drain-benefit
        // case: -1 alive; 8 set at shadow-erase, but no draw path
        // restarts the countdown [TRAIL-GEOM], so a mid-poll erase
        // retires the trail outright.
        public int Ending = -1;
    }

    private readonly List<Entry> _trails = [];
    private readonly List<TrailQuad> _quads = [];
    private readonly List<PortableTriangle> _triangles = [];

    public void Clear() => _trails.Clear();

    public void EndAll()
    {
        foreach (Entry trail in _trails)
        {
            // Only live trails get the countdown, so a repeat call never restarts one already
            // ending.
            if (trail.Ending < 0)
                trail.Ending = 8;
        }
    }

    public int ActiveCount => _trails.Count;

    /// <summary>
    /// The tens of style give the strip index and a units digit of 7 selects subtractive blending.
    /// Colour scales so 128 maps to 1.0 and 64 to 0.5.
    /// </summary>
    public void Add(string actorId, int part, float length, int style, (int R, int G, int B) rgb)
        => _trails.Add(new Entry
        {
            ActorId = actorId,
            Part = part,
            Strip = style / 10,
            Length = length,
            Colour = new Vector3(rgb.R / 128f, rgb.G / 128f, rgb.B / 128f),
            Subtract = style % 10 == 7,
        });

    public void PresentTo(
        IPortableFieldPresentation? field,
        string key,
        string atlasTextureId,
        Vector2 atlasSize,
        Vector4[] strips,
        Func<string, int, float, (Vector3 Base, Vector3 Tip)?> sampleBone,
        float unitsPerMetre,
        uint layerMask)
    {
        // With no field this returns before Step, so no trail samples or counts down that frame.
        if (field is null)
            return;

        _quads.Clear();
        Step(sampleBone, _quads);
        _triangles.Clear();
        float inv = 1f / unitsPerMetre;
        // A non-positive atlas dimension falls back to one so the UV division never divides by
        // zero.
        var size = atlasSize.X > 0f && atlasSize.Y > 0f ? atlasSize : Vector2.One;
        Vector3 Retail(Vector3 p) => new(p.X * inv, -p.Y * inv, -p.Z * inv);
        foreach (TrailQuad q in _quads)
        {
            // A strip index past the supplied table draws untextured with zero UVs.
            string? texId = q.Strip < strips.Length ? atlasTextureId : null;
            var strip = texId is not null ? strips[q.Strip] : new Vector4();
            Vector2 Uv(float across, float along) => texId is null
                ? default
                : new Vector2(
                    (strip.X + across * strip.Z) / size.X,
                    (strip.Y + along * strip.W) / size.Y);
            var blend = q.Subtract
                ? PortableFieldBlend.Subtractive
                : PortableFieldBlend.Additive;
            var baseA = Retail(q.BaseA);
            var tipA = Retail(q.TipA);
            var baseB = Retail(q.BaseB);
            var tipB = Retail(q.TipB);
            var colourBase = new Vector4(q.BaseColour.X, q.BaseColour.Y, q.BaseColour.Z, 1f);
            var colourTip = new Vector4(q.TipColour.X, q.TipColour.Y, q.TipColour.Z, 1f);
            // Each quad splits along the baseB–tipA diagonal; both base vertices take the base
            // colour and both tips the tip colour.
            _triangles.Add(new PortableTriangle(
                texId,
                blend,
                baseA, baseB, tipA,
                Uv(0, 0), Uv(0, 1), Uv(1, 0),
                colourBase, colourBase, colourTip));
            _triangles.Add(new PortableTriangle(
                texId,
                blend,
                baseB, tipB, tipA,
                Uv(0, 1), Uv(1, 1), Uv(1, 0),
                colourBase, colourTip, colourTip));
        }
        // The span aliases the list's storage, which the next call clears and refills.
        field.DrawTriangles(key, CollectionsMarshal.AsSpan(_triangles), layerMask);
    }

    // Polygon-step points, per live trail, every frame.
    public void Step(
        Func<string, int, float, (Vector3 Base, Vector3 Tip)?> sampleBone,
        ICollection<TrailQuad> destination)
    {
        // Removal runs before the decrement, so a trail still draws on the frame its countdown
        // reaches zero.
        _trails.RemoveAll(static trail => trail.Ending == 0);
        foreach (Entry trail in _trails)
        {
            if (trail.Ending > 0)
                --trail.Ending;
            var sample = sampleBone(trail.ActorId, trail.Part, trail.Length);
            // A missed sample neither shifts the history nor raises Count.
            if (sample is not { } point)
                continue;

            // Keep the newest points; the rest shift down.
            Array.Copy(trail.Bases, 0, trail.Bases, 1, 7);
            Array.Copy(trail.Tips, 0, trail.Tips, 1, 7);
            trail.Bases[0] = point.Base;
            trail.Tips[0] = point.Tip;
            ++trail.Count;
            // The cubic needs four filled samples before the first quad.
            if (trail.Count < 4)
                continue;

            // Half-steps over the kept positions interpolate the
            // crossed polygon edges — a cubic through four
            // neighbouring points, not a quadratic ribbon [QUAD-COUNT].
            int kept = Math.Min(trail.Count - 3, 5);
            // Four samples give kept 1 and 3 quads; eight or more give kept 5 and 11 quads.
            int steps = 2 * kept + 1;
            for (int i = 0; i < steps; ++i)
            {
                // Bases to the base line, tips to the tip line,
                // each bending as its own curve [QUAD-GEOM].
                var baseA = CubicAt(trail.Bases, i);
                var tipA = CubicAt(trail.Tips, i);
                var baseB = CubicAt(trail.Bases, i + 1);
                var tipB = CubicAt(trail.Tips, i + 1);
                // Gradient endpoints: two half-steps after the
                // second kept marker, newest first
                // [NEWEST-ALPHA].
                int denom = 2 * kept + 2 - i;
                var colourB = trail.Colour * (denom / 2 / 8f);
                var colourT = trail.Colour * ((denom - 1) / 2 / 8f);
                destination.Add(new TrailQuad(
                    trail.Strip, trail.Subtract,
                    baseA, tipA, baseB, tipB, colourB, colourT));
            }
        }
    }

    // The polygon-step interpolation at one stage and one
    // offsetting, verbatim.
    public static Vector3 CubicAt(Vector3[] kept, int halfStep)
    {
        // The largest half-step, 2·kept+1, gives stage kept−1, so stage+3 = kept+2 stays within
        // the filled samples and below index 8.
        int stage = Math.Max(0, (halfStep - 2) / 2);
        // t runs −1..2 across p0..p3, so even half-steps land exactly on sample h/2. For h = 3, t
        // = 0.5 weights the four points −1/16, 9/16, 9/16, −1/16.
        float t = halfStep / 2f - stage - 1f;
        var p0 = kept[stage];
        var p1 = kept[stage + 1];
        var p2 = kept[stage + 2];
        var p3 = kept[stage + 3];
        return
            -t * (t - 1) * (t - 2) / 6 * p0 +
            (t + 1) * (t - 1) * (t - 2) / 2 * p1 -
            (t + 1) * t * (t - 2) / 2 * p2 +
            (t + 1) * t * (t - 1) / 6 * p3;
    }
}
