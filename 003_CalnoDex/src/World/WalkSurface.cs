/*
 * Holds a triangle mesh of walkable ground and answers two questions about it. The first is which
 * triangle supports a point, and at what height. The second is how far a horizontal move can go
 * before it leaves passable ground. Load turns a Godot dictionary layer into vertices and
 * triangles, and the constructor checks them and indexes each triangle into 4-unit cells on the XZ
 * plane. Project either searches every triangle in the point's cell or, given a start triangle,
 * walks across neighbour links toward the point; Constrain calls Project once to find its starting
 * triangle and then steps from edge to edge along the move. Project reuses one candidate queue and
 * visited array on every call, so calls on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using Godot;
using Array = Godot.Collections.Array;
using Dictionary = Godot.Collections.Dictionary;

namespace CalnoDex.World;

/// <summary>Imported triangle collision with grid-cell and neighbour-linked support lookup.</summary>
public sealed class WalkSurface
{
    public Vector3[] Vertices { get; }
    public WalkTriangle[] Triangles { get; }

    /// <summary>
    /// A triangle is passable when it is marked walkable; once BlocksUnwalkable is false, every
    /// triangle is passable.
    /// </summary>
    public bool Passable(int index) => Triangles[index].Walkable || !BlocksUnwalkable;
    public bool BlocksUnwalkable { get; set; } = true;

    /// <summary>
    /// Maps each 4-by-4 cell of the XZ plane, keyed by floored X/4 and Z/4, to every triangle whose
    /// padded bounding box touches that cell.
    /// </summary>
    private readonly Dictionary<Vector2I, List<int>> _cells = [];
    private readonly Queue<int> _candidates;
    /// <summary>
    /// Holds, for each triangle, the stamp of the last Project call that visited it. A triangle
    /// counts as visited only when its stamp equals _generation, so the array need not be cleared
    /// on each call.
    /// </summary>
    private readonly uint[] _visited;
    private uint _generation;
    public WalkSurface(Vector3[] vertices, WalkTriangle[] triangles)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        ArgumentNullException.ThrowIfNull(triangles);
        Vertices = vertices;
        Triangles = triangles;
        _candidates = new(triangles.Length);
        _visited = new uint[triangles.Length];
        for (int i = 0; i < triangles.Length; i++)
        {
            ref WalkTriangle triangle = ref triangles[i];
            // Every triangle needs exactly three corner indices and three neighbour slots, and
            // each corner index must fall inside the vertex array; the uint cast makes negative
            // indices fail the same check.
            if (triangle.Vertices.Length != 3 || triangle.Neighbours.Length != 3)
                throw new ArgumentException("Walk triangles need three corners and neighbours.", nameof(triangles));
            foreach (int vertex in triangle.Vertices)
                if ((uint)vertex >= vertices.Length)
                    throw new ArgumentException("Walk triangle references a missing vertex.", nameof(triangles));
            Vector3 a = vertices[triangle.Vertices[0]];
            Vector3 b = vertices[triangle.Vertices[1]];
            Vector3 c = vertices[triangle.Vertices[2]];
            // The bounding box is widened by a margin scaled to the longest edge, so points on a
            // cell border still find the triangle; for a longest edge of 10 the margin is 10 ×
            // 1e-5 + 1e-6 ≈ 0.000101.
            float margin = Math.Max(a.DistanceTo(b), Math.Max(a.DistanceTo(c), b.DistanceTo(c))) * 1e-5f + 1e-6f;
            // A triangle spanning X 3.9 to 8.1 lands in cell columns 0 through 2. It is added to
            // every cell in its box, even cells the triangle itself does not reach.
            Vector2I min = new(Mathf.FloorToInt((Math.Min(a.X, Math.Min(b.X, c.X)) - margin) / 4f), Mathf.FloorToInt((Math.Min(a.Z, Math.Min(b.Z, c.Z)) - margin) / 4f));
            Vector2I max = new(Mathf.FloorToInt((Math.Max(a.X, Math.Max(b.X, c.X)) + margin) / 4f), Mathf.FloorToInt((Math.Max(a.Z, Math.Max(b.Z, c.Z)) + margin) / 4f));
            for (int z = min.Y; z <= max.Y; z++)
                for (int x = min.X; x <= max.X; x++)
                {
                    Vector2I cell = new(x, z);
                    if (!_cells.TryGetValue(cell, out List<int> indices)) _cells[cell] = indices = [];
                    indices.Add(i);
                }
        }
    }

    /// <summary>Reads a reusable wall/floor layer.</summary>
    public static WalkSurface Load(Dictionary layer)
    {
        using Array sourceVertices = layer["vertices"].AsGodotArray();
        // Vertices are read as three-number arrays; each Godot array is disposed by its using
        // declaration when its scope ends.
        Vector3[] vertices = new Vector3[sourceVertices.Count];
        for (int i = 0; i < vertices.Length; i++)
        {
            Variant value = sourceVertices[i];
            using Array vertex = value.AsGodotArray();
            vertices[i] = new(vertex[0].AsSingle(), vertex[1].AsSingle(), vertex[2].AsSingle());
        }
        using Array sourceTriangles = layer["triangles"].AsGodotArray();
        WalkTriangle[] triangles = new WalkTriangle[sourceTriangles.Count];
        for (int i = 0; i < triangles.Length; i++)
        {
            Variant value = sourceTriangles[i];
            using Dictionary data = value.AsGodotDictionary();
            value = data["vertices"];
            using Array jointArray = value.AsGodotArray();
            // Missing keys fall back to defaults: -1 for each neighbour slot, no regions,
            // walkable, no blocked classes, no push and zero slide speed.
            value = data.GetValueOrDefault("neighbours", new Array { -1, -1, -1 });
            using Array neighbourArray = value.AsGodotArray();
            value = data.GetValueOrDefault("regions", new Array());
            using Array sourceRegions = value.AsGodotArray();
            SurfaceRegion[] regions = new SurfaceRegion[sourceRegions.Count];
            for (int s = 0; s < sourceRegions.Count; s++)
            {
                value = sourceRegions[s];
                using Dictionary region = value.AsGodotDictionary();
                value = region["origin"];
                using Array originArray = value.AsGodotArray();
                value = region["normal"];
                using Array normalArray = value.AsGodotArray();
                // Each region is a 2D origin and normal in XZ, with a class mask for each side;
                // Project uses it to split a triangle into two half-planes.
                regions[s] = new(
                    new(originArray[0].AsSingle(), originArray[1].AsSingle()),
                    new(normalArray[0].AsSingle(), normalArray[1].AsSingle()),
                    region.GetValueOrDefault("positive_blocked", 0).AsInt32(),
                    region.GetValueOrDefault("negative_blocked", 0).AsInt32());
            }
            // The push stays at its default unless "surface_push" is present. When it is present,
            // speed and heading are required, grounded defaults to true and airborne defaults to
            // false.
            SurfacePush push = default;
            if (data.TryGetValue("surface_push", out Variant pushValue))
            {
                using Dictionary source = pushValue.AsGodotDictionary();
                push = new(
                    source["speed"].AsSingle(),
                    source["heading"].AsSingle(),
                    source.GetValueOrDefault("grounded", true).AsBool(),
                    source.GetValueOrDefault("airborne", false).AsBool());
            }
            triangles[i] = new(
                new[] { jointArray[0].AsInt32(), jointArray[1].AsInt32(), jointArray[2].AsInt32() },
                new[] { neighbourArray[0].AsInt32(), neighbourArray[1].AsInt32(), neighbourArray[2].AsInt32() },
                data.GetValueOrDefault("walkable", true).AsBool(),
                data.GetValueOrDefault("blocked_classes", 0).AsInt32(),
                data.GetValueOrDefault("jump_uphill", false).AsBool(),
                data.GetValueOrDefault("jump_blocked_classes", 0).AsInt32(),
                regions,
                data.GetValueOrDefault("material_index", 0).AsInt32(),
                data.GetValueOrDefault("slide_speed", 0f).AsSingle(),
                push);
        }
        // Unwalkable triangles block movement unless the layer sets "unwalkable_blocks" to false.
        return new(vertices, triangles) { BlocksUnwalkable = layer.GetValueOrDefault("unwalkable_blocks", true).AsBool() };
    }

    /// <summary>Finds the supporting triangle whose height is nearest the given point.</summary>
    public SurfaceHit Project(Vector3 point, int startTriangle = -1, SurfaceConstraints? movement = null)
    {
        _candidates.Clear();
        // Bumping the generation marks every triangle unvisited at once. When the counter wraps to
        // zero, the array is cleared and counting restarts at 1, so old stamps cannot match.
        _generation++;
        if (_generation == 0)
        {
            System.Array.Clear(_visited);
            _generation = 1;
        }
        // A start index past the end returns Missing at once, while any negative start means a
        // full search of the point's cell.
        if (startTriangle >= Triangles.Length)
            return SurfaceHit.Missing;
        if (startTriangle < 0)
        {
            // Reading only the point's own cell is enough, because the constructor put each
            // triangle in every cell its padded box overlaps. An absent cell gives no candidates
            // and a Missing result.
            Vector2I cell = new(Mathf.FloorToInt(point.X / 4f), Mathf.FloorToInt(point.Z / 4f));
            if (_cells.TryGetValue(cell, out List<int> candidates))
                foreach (int candidate in candidates)
                    _candidates.Enqueue(candidate);
        }
        else _candidates.Enqueue(startTriangle);
        SurfaceHit best = SurfaceHit.Missing;
        float bestVertical = float.PositiveInfinity;
        // Class is a bit mask tested against triangle and region masks; with no constraints it is
        // 0, so no mask can block.
        int blocked = movement?.Class ?? 0;
        bool ignoreMaterial = movement?.IgnoreMaterial ?? false;
        while (_candidates.Count > 0)
        {
            int current = _candidates.Dequeue();
            // Neighbour links of -1 or past the array are dropped here, and each triangle is
            // tested at most once per call.
            if ((uint)current >= Triangles.Length || _visited[current] == _generation) continue;
            _visited[current] = _generation;
            ref WalkTriangle triangle = ref Triangles[current];
            bool invert = movement?.InvertWalkable ?? false;
            // Unless material is ignored, a triangle is skipped when it is not passable (or, when
            // inverted, when it is walkable), or when its blocked classes share a bit with the
            // movement class. A skipped triangle also ends a neighbour walk, since nothing further
            // is queued.
            if (!ignoreMaterial && ((invert ? triangle.Walkable : !Passable(current)) || (triangle.BlockedClasses & blocked) != 0)) continue;
            Vector3 a = Vertices[triangle.Vertices[0]];
            Vector3 b = Vertices[triangle.Vertices[1]];
            Vector3 c = Vertices[triangle.Vertices[2]];
            // Barycentric coordinates are taken in the XZ plane only, so triangles with near-zero
            // projected area are skipped.
            float denominator = (b.Z - c.Z) * (a.X - c.X) + (c.X - b.X) * (a.Z - c.Z);
            if (Mathf.Abs(denominator) < .000001f) continue;
            // u is the weight of corner a and v the weight of corner b; at point a, u is 1 and v
            // is 0.
            float u = ((b.Z - c.Z) * (point.X - c.X) + (c.X - b.X) * (point.Z - c.Z)) / denominator;
            float v = ((c.Z - a.Z) * (point.X - c.X) + (a.X - c.X) * (point.Z - c.Z)) / denominator;
            Vector3 weights = new(u, v, 1 - u - v);
            float height = a.Y * weights.X + b.Y * weights.Y + c.Y * weights.Z;
            // When uphill is not allowed, a triangle flagged JumpUpHill is rejected if the surface
            // there is higher than the point.
            if (!ignoreMaterial && movement is SurfaceConstraints constraints && !constraints.AllowUphill && triangle.JumpUpHill && height > point.Y + .00001f) continue;
            // A small negative tolerance lets points on edges or corners count as inside.
            if (Math.Min(weights.X, Math.Min(weights.Y, weights.Z)) >= -.00001f)
            {
                bool regionBlocked = false;
                if (!ignoreMaterial)
                    foreach (ref readonly SurfaceRegion region in triangle.Regions.AsSpan())
                    {
                        Vector2 relative = new Vector2(point.X, point.Z) - region.Origin;
                        // The sign of the dot product with the normal picks which side's mask
                        // applies, and the point is rejected if that mask shares a bit with the
                        // movement class.
                        if ((relative.Dot(region.Normal) > 0 ? region.Positive : region.Negative) is int reverseBlocked && (reverseBlocked & blocked) != 0)
                        {
                            regionBlocked = true;
                            break;
                        }
                    }
                if (!regionBlocked)
                {
                    // In a full search, the candidate with the smallest height gap wins; a point
                    // at Y 5 over floors at 0 and 4.5 picks the floor at 4.5.
                    if (Mathf.Abs(point.Y - height) is float vertical && vertical < bestVertical)
                    {
                        bestVertical = vertical;
                        best = new(true, new(point.X, height, point.Z), current);
                    }
                    // A walk from a start triangle stops at the first accepted triangle that
                    // contains the point.
                    if (startTriangle >= 0) return best;
                }
            }
            else if (startTriangle >= 0)
            {
                // Cross the edge opposite the corner with the smallest barycentric weight.
                int away = u <= v && u <= weights.Z ? 0 : v <= weights.Z ? 1 : 2;
                // Neighbour slot i is the edge from corner i to corner i+1, so the edge opposite
                // corner k is slot (k + 1) % 3; when u is smallest, the walk leaves through edge
                // b–c, which is slot 1.
                int neighbour = triangle.Neighbours[(away + 1) % 3];
                if (neighbour >= 0) _candidates.Enqueue(neighbour);
            }
        }
        return best;
    }

    /// <summary>Moves horizontally toward a destination, stopping at the first edge without a passable neighbour.</summary>
    public SurfaceHit Constrain(Vector3 origin, Vector3 destination, bool invertWalkable = false)
    {
        // A full-search projection of the origin supplies the starting triangle; without one the
        // move fails.
        SurfaceHit hit = Project(origin, movement: new(0, false, true, invertWalkable));
        if (!hit.Ok) return SurfaceHit.Missing;
        int triangleIndex = hit.Triangle;
        Vector3 position = origin;
        // Each pass crosses at most one edge. The cap of three passes per triangle plus one bounds
        // the walk, and running out returns Missing.
        for (int i = 0; i < Triangles.Length * 3 + 1; i++)
        {
            ref WalkTriangle triangle = ref Triangles[triangleIndex];
            Vector3 a = Vertices[triangle.Vertices[0]];
            Vector3 b = Vertices[triangle.Vertices[1]];
            Vector3 c = Vertices[triangle.Vertices[2]];
            // This is twice the signed XZ area, and its sign gives the winding; multiplying by it
            // makes the edge tests below positive on the inside whichever order the corners are
            // in.
            float denominator = (b.X - a.X) * (c.Z - a.Z) - (b.Z - a.Z) * (c.X - a.X);
            if (Mathf.Abs(denominator) < .000001f) return SurfaceHit.Missing;
            float winding = denominator > 0 ? 1f : -1f;
            float transition = 2f; int edge = -1;
            for (int pair = 0; pair < 3; pair++)
            {
                Vector3 from = Vertices[triangle.Vertices[pair]], to = Vertices[triangle.Vertices[(pair + 1) % 3]];
                float current = ((to.X - from.X) * (position.Z - from.Z) - (to.Z - from.Z) * (position.X - from.X)) * winding;
                float destinationSide = ((to.X - from.X) * (destination.Z - from.Z) - (to.Z - from.Z) * (destination.X - from.X)) * winding;
                // An edge the destination lies inside of, within tolerance, cannot be where the
                // segment leaves.
                if (destinationSide >= -.00001f) continue;
                // This is the fraction along the move where it crosses this edge line; a start
                // value of 2 means no crossing yet. Current is clamped to 0 so that a position
                // just outside counts as on the edge. With current 2 and destination side -6, the
                // crossing is at 2 / 8 = 0.25.
                float amount = Mathf.Max(0, current) / (Mathf.Max(0, current) - destinationSide);
                if (amount < transition) { transition = amount; edge = pair; }
            }
            // If no edge is crossed, the destination lies in this triangle and is returned
            // unchanged.
            if (edge < 0) return new(true, destination, triangleIndex);
            Vector3 crossing = position.Lerp(destination, transition);
            // The crossing keeps the destination's height rather than the surface height.
            crossing.Y = destination.Y;
            int neighbour = triangle.Neighbours[edge];
            // A missing neighbour, or one that is not passable (or walkable, when inverted), stops
            // the move at the crossing point, which is reported on the current triangle.
            if ((uint)neighbour >= Triangles.Length || (invertWalkable ? Triangles[neighbour].Walkable : !Passable(neighbour))) return new(true, crossing, triangleIndex);
            triangleIndex = neighbour;
            position = crossing;
        }
        return SurfaceHit.Missing;
    }
}
