namespace Solderen.Games.Vagrant.Field;

using System.Numerics;
using System.Text.Json.Nodes;
using CalnoDex.Imaging;

/// <summary>
/// Deterministic field-geometry data builders: speech-balloon meshes, room light-map sampling,
/// overlay and shadow rasters, and ground-shadow parameters.
/// </summary>
public static class FieldGeometryHelpers {

    /// <summary>Builds a speech-balloon mesh from a dialogue shape block, or <see langword="null"/> for an empty shape.</summary>
    /// <param name="shape">Shape JSON with <c>parts</c>, <c>vertices</c> and <c>polygons</c>.</param>
    /// <param name="flags">
    /// Bits 4-5 pick the reveal table, bits 6-7 flip the shape horizontally (bit 7) and vertically (bit 6),
    /// bits 12-15 select the extra part.
    /// </param>
    public static DialogueBalloonMesh BuildBalloon(
        JsonObject? shape,
        int flags,
        float width,
        float height,
        int? openFramesOverride = null
    ) {
        // A fourth index of 0xFF marks a triangle, so only three indices are returned; any other
        // value makes a quad.
        int[] Indices(JsonArray polygon) {
            int z = polygon[3].GetValue<int>();
            return z == 0xFF
                ? new[] { polygon[0].GetValue<int>(), polygon[1].GetValue<int>(), polygon[2].GetValue<int>() }
                : new[] { polygon[0].GetValue<int>(), polygon[1].GetValue<int>(), polygon[2].GetValue<int>(), z };
        }

        // A missing or empty shape returns null, and so does one lacking any of the three arrays.
        if (shape is null || shape.Count == 0)
            return null;

        // (flags >> 4 & 3) * 4 selects one nibble of the reveal table; doubled, it is the opening frame count.
        int openFrames = openFramesOverride ?? (0x45A5 >> (flags >> 4 & 3) * 4 & 15) * 2;
        // Flip bit 1 (flags bit 7) mirrors x about 255 and bit 0 (flags bit 6) mirrors y.
        int flip = flags >> 6 & 3;
        int partFlags = flags >> 12 & 15;

        (int X, int Y) AdjustShapeVertex(int x, int y) =>
            ((flip & 2) != 0 ? 255 - x : x, (flip & 1) != 0 ? 255 - y : y);

        if (shape["parts"] is not JsonArray parts || shape["vertices"] is not JsonArray vertices || shape["polygons"] is not JsonArray polygons)
            return null;

        int vertexCount = vertices.Count;
        // parts[0][2] is the fixed-vertex count; when it is absent, every vertex is read as a
        // signed offset.
        int fixedCount = (parts[0] as JsonArray)?[2]?.GetValue<int>() ?? 0;

        // Fixed vertices are scaled out of the 0x100 grid.
        var positions = new List<Vector2>(vertexCount);
        for (int i = 0; i < fixedCount; i++) {
            var vertex = (JsonArray)vertices[i]!;
            var (ox, oy) = AdjustShapeVertex(vertex[0]!.GetValue<int>(), vertex[1]!.GetValue<int>());
            // A grid x of 128 with width 200 gives 100.
            positions.Add(new Vector2(ox * width / 256f, oy * height / 256f));
        }

        // Dynamic vertices are signed byte offsets added to the selected part's base vertex.
        bool hasPart = partFlags >= 1 && partFlags < parts.Count;
        int basePart = hasPart ? ((JsonArray)parts[partFlags]!)[0]!.GetValue<int>() : -1;
        JsonArray? basePartRecord = basePart >= 0 ? (JsonArray)vertices[basePart]! : null;
        for (int i = fixedCount; i < vertexCount; i++) {
            var vertex = (JsonArray)vertices[i]!;
            var (ox, oy) = AdjustShapeVertex(vertex[0]!.GetValue<int>(), vertex[1]!.GetValue<int>());
            // The flip runs before the signed reading, so a flipped offset of 16 becomes 239, read
            // as -17.
            int cx = (sbyte)(byte)ox, cy = (sbyte)(byte)oy;
            var (bx, by) = basePartRecord != null
                ? AdjustShapeVertex(basePartRecord[0]!.GetValue<int>(), basePartRecord[1]!.GetValue<int>())
                : (0, 0);
            positions.Add(new Vector2((cx + bx) * width / 256f, (cy + by) * height / 256f));
        }

        var draw = new List<int[]>();
        // Polygon set 0 is always drawn, and the selected part's set is appended after it.
        foreach (JsonNode? f in (JsonArray)polygons[0]!)
            draw.Add(Indices((JsonArray)f!));
        if (hasPart) {
            foreach (JsonNode? f in (JsonArray)polygons[partFlags]!)
                draw.Add(Indices((JsonArray)f!));
        }

        // Outline edges: the fixed ring, detouring through the selected part's vertices at its base vertex.
        var quads = new List<(int From, int To)>();
        // The dynamic vertices are stored part after part, so the selected part starts past the
        // counts of parts 1 to partFlags-1: with 10 fixed vertices and a part 1 of 3, part 2
        // starts at 13.
        int masterEnd = fixedCount;
        for (int part = 1; part < partFlags && hasPart; part++)
            masterEnd += ((JsonArray)parts[part]!)[2]!.GetValue<int>();
        int resumeVertex = hasPart ? ((JsonArray)parts[partFlags]!)[1]!.GetValue<int>() : -1;
        int pairCount = hasPart ? ((JsonArray)parts[partFlags]!)[2]!.GetValue<int>() : 0;
        for (int q = 0; q < fixedCount; q++) {
            var prev = q;
            // basePart is -1 without a part, so this never matches then; with one, the ring
            // detours through the part's pairCount vertices and rejoins at resumeVertex.
            if (q == basePart) {
                for (int k = 0; k < pairCount; k++) {
                    quads.Add((prev, masterEnd + k));
                    prev = masterEnd + k;
                }
                quads.Add((prev, resumeVertex));
                q = resumeVertex;
                // A detour that resumes at vertex 0 has closed the ring, and no wrap edge is
                // added.
                if (q == 0)
                    break;
                prev = q;
            }
            // The modulo sends the last fixed vertex back to 0, which closes the ring.
            quads.Add((prev, (q + 1) % fixedCount));
        }
        return new DialogueBalloonMesh(positions.ToArray(), draw.ToArray(), quads.ToArray(), openFrames);
    }

    /// <summary>
    /// Samples a baked per-vertex colour grid at a world position, or returns the passed default colour
    /// when no record's triangle contains the query x/z. One record holds xmin, zmin, xmax, zmax,
    /// three triangle vertices (x, z) and then three RGB colours.
    /// </summary>
    public static Vector3 SampleLightMap(int[][] records, Vector3 defaultColour, Vector3 position) {
        int x = (int)position.X, z = (int)position.Z;
        foreach (int[] r in records) {
            // The bounding box is inclusive on all four sides, and the first record whose triangle
            // holds the point wins.
            if (x < r[0] || x > r[2] || z < r[1] || z > r[3])
                continue;

            // This is twice the signed area, computed in long so that coordinate products do not
            // overflow int.
            static long Nclip(long ax, long ay, long bx, long by, long cx, long cy) =>
                ax * by + bx * cy + cx * ay - ax * cy - bx * ay - cx * by;

            // Vertices are taken in the order 0, 2, 1; a degenerate triangle or one wound the
            // other way gives zero or less and is skipped.
            long whole = Nclip(r[4], r[5], r[8], r[9], r[6], r[7]);
            if (whole <= 0)
                continue;
            long w0 = Nclip(x, z, r[8], r[9], r[6], r[7]);
            long w2 = Nclip(x, z, r[6], r[7], r[4], r[5]);
            // Each weight is the sub-area opposite its vertex, so w1 comes by subtraction; all
            // three are non-negative only inside the triangle or on its edges.
            long w1 = whole - w0 - w2;
            if (w0 < 0 || w2 < 0 || w1 < 0)
                continue;

            // At vertex 0, w0 equals whole, so its colour comes back exactly.
            float Mix(int ch) => (float)(r[10 + ch] * w0 + r[13 + ch] * w1 + r[16 + ch] * w2) / whole;
            return new(Mix(0), Mix(1), Mix(2));
        }

        return defaultColour;
    }

    /// <summary>
    /// The 320x224 frame overlay as an opaque BGRA luma mask: black inside a wavy ellipse,
    /// ramping up toward the screen edge.
    /// </summary>
    public static RasterImage BuildFrameOverlayRaster() {
        const float width = 320, height = 224, cx = width / 2, cy = height / 2;

        byte[] argb = new byte[(int)(width * height) * 4];
        for (int dy = 0; dy < height; dy++) {
            for (int dx = 0; dx < width; dx++) {
                // Dividing x by 1.375 makes the ellipse 1.375 times wider than it is tall.
                float x = (dx + 0.5f - cx) / 1.375f, y = dy + 0.5f - cy;
                // The angle maps to -32..32 steps; Swell repeats every 16 steps, giving four
                // bulges of up to 12.5% around the ring.
                float s = Swell(MathF.Atan2(x, y) / MathF.Tau * 64);
                float radius = MathF.Sqrt(x * x + y * y);
                // Below 96 the pixel is black, from 96 to 128 it rises to 160/255 (0.627451), and
                // beyond that it ramps to white at the screen border.
                float thirds = radius / s;
                float px = dx + 0.5f - cx, py = dy + 0.5f - cy;
                float edgeScale = px == 0 && py == 0 ? 0
                    : MathF.Min(px != 0 ? cx / MathF.Abs(px) : float.MaxValue, py != 0 ? cy / MathF.Abs(py) : float.MaxValue);
                // edge is the normalised radius at which this pixel's ray from the centre meets
                // the screen rectangle.
                float edge = edgeScale * radius / s;
                float luma = thirds < 96 ? 0
                    : thirds < 128 ? (thirds - 96) / 32 * 160f / 255f
                    : 0.627451f + 0.372549f * Math.Clamp((thirds - 128) / MathF.Max(1, edge - 128), 0, 1);
                byte b = (byte)Math.Clamp((int)MathF.Round(luma * 255), 0, 255);
                int i = (dy * (int)width + dx) * 4;
                argb[i] = argb[i + 1] = argb[i + 2] = b;
                argb[i + 3] = 255;
            }
        }

        return new RasterImage((int)width, (int)height, RasterFormat.Bgra, argb);
    }

    private static float Swell(float step) {
        // Atan2 gives negative steps, and the double modulo wraps them into 0..64.
        float p = (step % 64 + 64) % 64;
        int n = (int)p;
        float f = p - n, a = s(n), b = s((n + 1) % 64);
        return a + (b - a) * f;

        // (n + 8) & 15 lies in 0..15, so s runs from 1.0 at n = 0 to 1.125 at n = 8.
        float s(int n) => (64 + Math.Abs(8 - (n + 8 & 15))) / 64f;
    }

    /// <summary>The 128x128 BGRA soft-shadow disc: RGB luma falling linearly from full at the centre to zero at the rim, alpha opaque only inside the disc.</summary>
    public static RasterImage BuildShadowDiscRaster() {
        const int size = 128, radius = size / 2;
        byte[] argb = new byte[size * size * 4];
        for (int dy = 0; dy < size; dy++) for (int dx = 0; dx < size; dx++) {
            float x = dx + 0.5f - radius, y = dy + 0.5f - radius;
            float wrap = MathF.Sqrt(x * x + y * y) / radius;
            byte luma = (byte)Math.Clamp(MathF.Round(Math.Clamp(1 - wrap, 0, 1) * 255), 0, 255);
            int blue = (dy * size + dx) * 4;
            argb[blue] = argb[blue + 1] = argb[blue + 2] = luma;
            // Luma is already 0 at the rim, and alpha cuts the square corners outside the disc.
            argb[blue + 3] = wrap <= 1 ? (byte)255 : (byte)0;
        }
        return new RasterImage(
            size,
            size,
            RasterFormat.Bgra,
            argb);
    }

    /// <summary>
    /// The ground shadow under a model: texture scale from the shadow radius (grown with height above the floor),
    /// floor slopes along X and Z, the floor height just below the model, and an ambient factor from the light colour.
    /// </summary>
    public static (float ShadowRadius, float RedX, float GreenX, float FloorY, float Ambient)
        ComputeShadow(Vector3 position, int shadowRadius, Vector3 light, Func<Vector3, float> floorHeight) {
        // floor is never below position.Y, so the next term is zero or negative: each 8 units of
        // gap take 1 off the radius, down to a minimum of 20.
        float floor = Math.Max(floorHeight(position), position.Y);
        float radius = Math.Max(20, shadowRadius + (position.Y - floor) / 8);

        // The smaller of the two neighbouring height steps, dropped when it is too steep.
        float Slope(Vector3 step) {
            float delta = floor - floorHeight(position - step), beyond = floorHeight(position + step) - floor;
            // On a tie, the step beyond the model is used.
            float elevation = MathF.Abs(delta) < MathF.Abs(beyond) ? delta : beyond;
            // 0.98174775 is 5π/16; steeper slopes (elevation/radius above about 1.5) give 0.
            return MathF.Abs(MathF.Atan2(elevation, radius)) < 0.98174775f ? elevation / radius : 0;
        }
        float redX = Slope(new(radius, 0, 0));
        float greenX = Slope(new(0, 0, radius));
        // The disc raster has radius 64, so a radius of 64 gives scale 1.
        float texScale = radius / 64;
        // A negative light X falls back to mid-grey.
        Vector3 eye = light.X < 0 ? new(128f, 128f, 128f) : light;
        // For grey 128 this gives (128 + 256 + 128) / 4 + 64 = 192, or about 0.753.
        float ambient = Math.Clamp((eye.X + 2 * eye.Y + eye.Z) / 4 + 64, 0, 255) / 255;
        return (texScale, redX, greenX, floor - 1, ambient);
    }
}
