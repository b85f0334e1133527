/*
 * Classifies a mesh, given as positions and index triangles, into ground components, curved
 * profiles and enclosures. Eligible faces are deduplicated and cleaned, their vertices are grouped
 * into connected components with a union–find, and broad components that are mostly level are
 * marked as ground. The remaining faces feed an edge adjacency map and a per-edge list of face
 * normals. FindArcs walks that graph for rings and bows of steady bend, and FindOutlines looks for
 * circular rims inside groups of coplanar faces; both rely on FitCircle, with EvenRing and
 * AddOutline vetting and building outline rings. Classify then filters every candidate against
 * edge sharpness, flatness and the caller's enclosure test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// Finds curved rings, arcs and flat circular outlines on a mesh's existing triangles, and marks broad level components as ground.
/// Only the final triangles are used: a profile must run along existing edges and stop at hard creases.
/// </summary>
public static class ModelCurvature
{
    /// <summary>
    /// MinimumTurn and MaximumTurn are in degrees: every bend FindArcs records as a corner,
    /// including the seed bend and the closing bend, must fall inside this range.
    /// </summary>
    public const float MinimumTurn = 4f, MaximumTurn = 75f, TargetSegmentTurn = 7.5f;
    /// <summary>
    /// GroundSlope is compared with the absolute Y of a unit normal, so 0.866 admits faces tilted
    /// up to about 30 degrees from horizontal, whether they face up or down; GroundShare requires
    /// at least half of a component's area to be such faces.
    /// </summary>
    private const float GroundSlope = 0.866f; private const float GroundShare = 0.5f;

    /// <summary>Classifies curved rings and connected unprofiled ground pans: existing topology, no group normals.</summary>
    public static ModelCurvatureReport Classify(IReadOnlyList<Vector3> positions,
        IReadOnlyList<(int A, int B, int C)> faces, IReadOnlyList<bool> eligible, float groundSize,
        Func<CurvedProfile, bool> enclosure)
    {
        // The surface list keeps each face's original winding; firstFace only serves as a
        // winding-free duplicate key.
        int count = positions.Count; var report = new ModelCurvatureReport();
        var surface = new List<(int A, int B, int C)>(); var firstFace = new HashSet<(int, int, int)>();
        for (int i = 0; i < faces.Count; i++)
        {
            // eligible is indexed in step with faces, so it needs at least as many entries.
            if (!eligible[i]) continue; var (a, b, c) = faces[i];
            if (a == b || b == c || a == c) continue; // Degenerate faces never join either surface.
            // The three indices are sorted ascending, so a triangle and its reversed-winding twin
            // produce the same key and only the first one met is kept.
            var key = a; var mid = b; var last = c; if (key > mid) (key, mid) = (mid, key);
            if (mid > last) (mid, last) = (last, mid); if (key > mid) (key, mid) = (mid, key);
            var drawn = (key, mid, last); if (!firstFace.Add(drawn)) continue; // One twin convention.
            // The cross product's length is twice the triangle area; near-zero results (collinear
            // corners) are dropped here, so later normalisation of face normals never sees a zero
            // vector.
            var face = positions[b] - positions[a]; face = face.Cross(positions[c] - positions[a]);
            if (face.LengthSquared() < 1e-14f) continue; surface.Add((a, b, c));
        }
        report.EligibleFaces = surface.Count;
        // Union–find over vertex indices: Find halves paths as it climbs, and Join attaches one
        // root under the other without ranking.
        var parent = new int[count]; for (int v = 0; v < count; v++) parent[v] = v;
        int Find(int v)
        {
            while (parent[v] != v) { parent[v] = parent[parent[v]]; v = parent[v]; } return v;
        }
        void Join(int p, int q) { p = Find(p); q = Find(q); if (p != q) parent[p] = q; }
        var used = new bool[count];
        // Joining A–B and B–C puts all three corners in one set; used marks vertices that belong
        // to at least one surviving face.
        foreach (var face in surface) { Join(face.A, face.B); Join(face.B, face.C); used[face.A] = used[face.B] = used[face.C] = true; }
        report.Component = new int[count]; var ordinal = new Dictionary<int, int>();
        // Components are numbered 0, 1, … in the order their lowest-index vertex is reached;
        // unused vertices get -1. Every new component also appends NoProfile, keeping
        // report.Components in step with the ordinals.
        for (int v = 0; v < count; v++) if (!used[v]) report.Component[v] = -1; else
        {
            int root = Find(v); if (!ordinal.TryGetValue(root, out int index)) { index = ordinal.Count; ordinal.Add(root, index); report.Components.Add(ExactReason.NoProfile); }
            report.Component[v] = index;
        }
        int components = report.Components.Count;
        var area = new double[components]; var groundArea = new double[components];
        foreach (var face in surface)
        {
            // All three corners share one component after joining, so face.A decides the face's
            // component. Half the cross length is the face area; only faces steep enough to pass
            // GroundSlope add to groundArea.
            int c = report.Component[face.A]; var normal = positions[face.B] - positions[face.A];
            normal = normal.Cross(positions[face.C] - positions[face.A]); area[c] += normal.Length() / 2f;
            if (Math.Abs(normal.Normalized().Y) >= GroundSlope) groundArea[c] += normal.Length() / 2f;
        }
        var faceByComponent = new List<(int A, int B, int C)>[components]; for (int i = 0; i < components; i++) faceByComponent[i] = new List<(int, int, int)>();
        foreach (var face in surface) faceByComponent[report.Component[face.A]].Add(face);
        var ground = new bool[components];
        // Example: area 10 with 6 of it level gives a share of 0.6; if X spans 4 and Z spans 2,
        // HorizontalSize is 4, so the component is ground whenever groundSize is 4 or less.
        for (int i = 0; i < components; i++)
            if (area[i] > 0 && groundArea[i] / area[i] >= GroundShare && HorizontalSize(positions, faceByComponent[i]) >= groundSize)
            { ground[i] = true; report.Components[i] = ExactReason.Ground; report.GroundFaces += faceByComponent[i].Count; }

        // Do not reward crossing edges, but keep curved bodies separate when unrelated shells touch.
        var curved = new List<(int A, int B, int C)>(); foreach (var face in surface) if (!ground[report.Component[face.A]]) curved.Add(face);
        // neighbours lists each undirected curved edge once in both directions, with meshEdges
        // guarding against repeats; edgeNormals collects one unit normal per curved face on the
        // edge, so an interior edge usually holds two.
        var neighbours = new Dictionary<int, List<int>>(); var meshEdges = new HashSet<(int, int)>(); var edgeNormals = new Dictionary<(int, int), List<Vector3>>();
        void AddNeighbour(int p, int q)
        {
            var key = p < q ? (p, q) : (q, p); if (!meshEdges.Add(key)) return;
            if (!neighbours.TryGetValue(p, out var list)) neighbours.Add(p, list = new List<int>()); list.Add(q);
            if (!neighbours.TryGetValue(q, out list)) neighbours.Add(q, list = new List<int>()); list.Add(p);
        }
        foreach (var face in curved)
        {
            AddNeighbour(face.A, face.B); AddNeighbour(face.B, face.C); AddNeighbour(face.C, face.A);
            var normal = positions[face.B] - positions[face.A]; normal = normal.Cross(positions[face.C] - positions[face.A]);
            var n = normal.Normalized();
            foreach (var edge in new[] { (face.A, face.B), (face.B, face.C), (face.C, face.A) })
            {
                var key = edge.Item1 < edge.Item2 ? (edge.Item1, edge.Item2) : (edge.Item2, edge.Item1);
                if (!edgeNormals.TryGetValue(key, out var list)) edgeNormals.Add(key, list = new List<Vector3>());
                list.Add(n);
            }
        }
        // As soon as one adjacent face normal is less than about 26 degrees from perpendicular to
        // the plane normal (|dot| below 0.9), the result is 2. Otherwise an edge with a single
        // face gives 1, and an edge whose faces all lie nearly in the plane gives 0.
        int Relation(int p, int q, Vector3 plane) // 1 unknown or single-sided edge; 0 hard edge; 2 owns an existing roll.
        {
            if (!edgeNormals.TryGetValue(p < q ? (p, q) : (q, p), out var normals)) return 1;
            foreach (var n in normals) if (Math.Abs(n.Dot(plane)) < .9f) return 2; return normals.Count == 1 ? 1 : 0;
        }
        // True when the edge borders at least one face steeper than GroundSlope; edges missing
        // from edgeNormals count as false.
        bool GroundBoundary(int p, int q) => edgeNormals.TryGetValue(p < q ? (p, q) : (q, p), out var ns) && ns.Any(n => Math.Abs(n.Y) < GroundSlope);

        // Arcs are gathered before outlines, so in the signature check below an arc wins over an
        // outline with exactly the same vertex set.
        var profiles = new List<CurvedProfile>(); FindArcs(positions, neighbours, Relation, profiles);
        FindOutlines(positions, curved, meshEdges, profiles);
        var seen = new HashSet<string>(); var shared = new HashSet<(int, int)>();
        foreach (var profile in profiles)
        {
            // The signature is the sorted vertex list, so a later candidate with the same vertices
            // is skipped regardless of its kind or edges.
            var signature = (int[])profile.Vertices.Clone(); Array.Sort(signature); if (!seen.Add(string.Join(',', signature))) continue;
            // The enclosure callback sees candidates before any filter below; candidates it
            // accepts go only to Enclosures and neither clear their component's reason nor mark
            // edges as shared.
            if (enclosure(profile)) { report.Enclosures.Add(profile); continue; }
            // Only arcs and outlines qualify, and only when every edge is absent from edgeNormals
            // or borders a single face lying nearly in the profile plane.
            bool continuousBoundary = profile.Kind != CurvedProfileKind.Curve && profile.Edges.All(edge => Relation(edge.A, edge.B, profile.Normal) == 1);
            // A candidate lying in a near-horizontal plane that is not a continuous boundary
            // survives only if each of its edges touches a face steeper than GroundSlope.
            if (!continuousBoundary && Math.Abs(profile.Normal.Y) >= GroundSlope && !profile.Edges.All(edge => GroundBoundary(edge.A, edge.B))) continue; // Flat slope, not pan.
            if (continuousBoundary)
            {
                // A continuous boundary counts only when its whole component projects inside the
                // circle. Example: radius 0.5 allows 0.533 from the centre, so a vertex 0.6 out
                // clears flat. The break exits only the inner loop, but flat stays false.
                int component = report.Component[profile.Vertices[0]]; bool flat = true;
                foreach (var face in faceByComponent[component]) foreach (int v in new[] { face.A, face.B, face.C })
                {
                    var offset = positions[v] - profile.Center; var delta = offset - profile.Normal * offset.Dot(profile.Normal);
                    if (delta.Length() > profile.Radius * 1.06f + .003f) { flat = false; break; }
                }
                if (!flat) continue;
            }
            // Accepting a profile raises MaxSegmentTurn, clears the component's NoProfile reason
            // to None, and records its edges as ascending pairs for the face count below.
            report.Profiles.Add(profile);
            report.MaxSegmentTurn = Math.Max(report.MaxSegmentTurn, profile.SegmentTurn);
            report.Components[report.Component[profile.Vertices[0]]] = ExactReason.None;
            foreach (var edge in profile.Edges) shared.Add(edge.A < edge.B ? edge : (edge.B, edge.A));
        }
        // Each non-ground face is counted once if any of its three edges belongs to an accepted
        // profile; profile chords that are not mesh edges match no face.
        foreach (var face in curved) if (shared.Contains(face.A < face.B ? (face.A, face.B) : (face.B, face.A))
            || shared.Contains(face.B < face.C ? (face.B, face.C) : (face.C, face.B))
            || shared.Contains(face.C < face.A ? (face.C, face.A) : (face.A, face.C))) report.CurvedFaces++;
        return report;
    }
    /// <summary>
    /// Returns the larger of the X and Z spans over all face vertices and ignores Y; every
    /// component has at least one face, so the infinite seeds are always replaced.
    /// </summary>
    private static float HorizontalSize(IReadOnlyList<Vector3> positions, List<(int A, int B, int C)> faces)
    {
        float xSmall = float.PositiveInfinity, zSmall = float.PositiveInfinity;
        float xLarge = float.NegativeInfinity, zLarge = float.NegativeInfinity;
        foreach (var face in faces) foreach (int v in new[] { face.A, face.B, face.C })
        {
            var p = positions[v]; xSmall = Math.Min(xSmall, p.X); xLarge = Math.Max(xLarge, p.X);
            zSmall = Math.Min(zSmall, p.Z); zLarge = Math.Max(zLarge, p.Z);
        }
        return Math.Max(xLarge - xSmall, zLarge - zSmall);
    }

    /// <summary>
    /// Seeds a walk from every two-edge path, follows the curved-edge graph while the bend stays
    /// steady, then fits circles and checks edge relations through shapeEdge before adding Arc or
    /// Curve profiles.
    /// </summary>
    private static void FindArcs(IReadOnlyList<Vector3> positions, Dictionary<int, List<int>> neighbours,
        Func<int, int, Vector3, int> shapeEdge, List<CurvedProfile> profiles)
    {
        // Follow the boundary by cumulative bend; a ring is closed by geometry, not by the welded index alone.
        var seenRuns = new HashSet<string>();
        // Ring holds every walked vertex in order, Visible holds the vertices where a bend was
        // taken, Bends holds those bends in degrees, and Plane is the unit normal of the seed
        // turn.
        var basic = new List<(List<int> Ring, List<int> Visible, List<float> Bends, bool Closed, Vector3 Plane)>();
        // Each directed path center→first→second is a seed, so one ring can be walked from many
        // starts and in both directions; seenRuns removes the repeats.
        foreach (var (center, neighbourIds) in neighbours)
        foreach (int first in neighbourIds)
        foreach (int second in neighbours[first])
        {
            if (second == center) continue;
            var before = positions[first] - positions[center]; var after = positions[second] - positions[first];
            float beforeLength = before.Length(), afterLength = after.Length(); if (beforeLength < 1e-5f || afterLength < 1e-5f) continue;
            // Because plane is the normalised cross of the two seed edges, the seed angle computed
            // next is always positive, between 0 and 180 degrees.
            var plane = before.Cross(after); if (plane.LengthSquared() < 1e-14f) continue; plane = plane.Normalized();
            float initial = Mathf.RadToDeg(Mathf.Atan2(before.Cross(after).Dot(plane), before.Dot(after)));
            // Example: a 90-degree box corner exceeds 75 and is rejected, while a 30-degree facet
            // turn starts a walk.
            if (initial < MinimumTurn || initial > MaximumTurn) continue;
            // The seed bend is taken at first, so first is the first visible corner; center stays
            // ring[0] and is the only vertex the walk may return to.
            var ring = new List<int> { center, first, second }; var visible = new List<int> { first }; var bends = new List<float> { initial };
            var seen = new HashSet<int> { center, first, second }; bool closed = false;
            // maximumEdge stays fixed from the seed and sets the off-plane tolerance; lastEdge of
            // -1 means no corner chord has been measured yet.
            float maximumEdge = Math.Max(beforeLength, afterLength), lastEdge = -1;
            // The 160-vertex cap bounds each walk.
            while (ring.Count < 160)
            {
                int a = ring[^2], b = ring[^1]; var incoming = positions[b] - positions[a];
                int best = -1; float bestError = float.PositiveInfinity, curveBend = 0; bool curve = false;
                // Allowed drift from the previous bend: with a previous bend of 10 the limit is
                // 3.5, so 6.5 to 13.5 degrees qualify; below about 7 degrees the 2.5 floor
                // applies.
                float previousBend = bends[^1], allowed = Math.Max(2.5f, previousBend * .35f);
                // boundaryEdge is the chord from b back to the last corner, spanning any straight
                // steps; a curve step needs it between half and double the previous corner chord,
                // e.g. 0.1 to 0.4 after a chord of 0.2.
                float boundaryEdge = positions[b].DistanceTo(positions[visible[^1]]);
                bool sameEdge = lastEdge < 0 || boundaryEdge >= lastEdge * .5f && boundaryEdge <= lastEdge * 2;
                foreach (int next in neighbours[b])
                {
                    if (next == a) continue;
                    if (next != ring[0] && seen.Contains(next)) continue; // Allow only the closing edge to revisit.
                    var outgoing = positions[next] - positions[b]; if (outgoing.LengthSquared() < 1e-10f) continue;
                    // Candidates more than 5% of maximumEdge off the seed plane, measured from
                    // ring[0], are ignored.
                    var side = positions[next] - positions[ring[0]]; if (Math.Abs(side.Dot(plane)) > .05f * maximumEdge) continue;
                    // The angle is signed about the seed plane, so turning the opposite way comes
                    // out negative and can only count as a straight step.
                    var turn = incoming.Cross(outgoing); float angle = Mathf.RadToDeg(Mathf.Atan2(turn.Dot(plane), incoming.Dot(outgoing)));
                    float error = Math.Abs(angle - previousBend), absolute = Math.Abs(angle);
                    if (sameEdge && angle >= MinimumTurn && angle <= MaximumTurn && error <= allowed && error < bestError)
                    {
                        bestError = error; best = next; curve = true; curveBend = angle;
                    }
                    // A nearly straight step wins over any curve step it undercuts.
                    if (absolute <= 1.5f && absolute < bestError) { bestError = absolute; best = next; curve = false; }
                }
                // With no acceptable candidate the walk ends as an open run.
                if (best < 0) break;
                // Straight steps still extend ring but add no corner and leave lastEdge alone, so
                // in-line split vertices neither count as bends nor shorten the chord reference.
                if (curve)
                {
                    lastEdge = boundaryEdge;
                    visible.Add(b); bends.Add(curveBend);
                }
                // Reaching ring[0] closes the cycle; if that step was a curve, its bend at b has
                // already been recorded.
                if (best == ring[0]) { closed = true; break; }
                ring.Add(best); seen.Add(best);
            }
            // Close on the centre without spending a topological vertex.
            if (closed)
            {
                // The turn at the centre runs from the last ring vertex through center to first.
                var beforeClose = positions[center] - positions[ring[^1]]; var afterClose = positions[first] - positions[center];
                var turn = beforeClose.Cross(afterClose); float angle = Mathf.RadToDeg(Mathf.Atan2(turn.Dot(plane), beforeClose.Dot(afterClose)));
                if (angle >= MinimumTurn && angle <= MaximumTurn) { visible.Add(center); bends.Add(angle); }
            }
            if (closed ? visible.Count < 5 : visible.Count < 3) continue; // Curve clearly, not any hard-edge chain.
            // Example: an open run with three bends of 10 degrees totals 30 and is dropped, while
            // four of 12 reach 48 and stay.
            float accumulated = 0; foreach (var bend in bends) accumulated += bend;
            if (!closed && accumulated < 45) continue; // An open, vaguely bent edge run may be smooth shading, not a profile.
            // Sorting the ring makes the key independent of start vertex and direction.
            var key = ring.ToArray(); Array.Sort(key); if (!seenRuns.Add(string.Join(',', key))) continue;
            basic.Add((ring, visible, bends, closed, plane));
        }
        // Start from the most complete cycle so adjacent chords partition the cylinder, not duplicate it.
        basic.Sort((x, y) => y.Ring.Count.CompareTo(x.Ring.Count));
        // accepted holds the vertex sets of profiles already emitted; a new candidate whose set is
        // wholly inside one of them is dropped, while partial overlaps are kept.
        var accepted = new List<HashSet<int>>();
        foreach (var (ring, visible, bends, closed, plane) in basic)
        {
            // spread is the smallest bend and extent the largest. Example: bends 10 to 16 pass
            // since 16 ≤ 17, but 5 to 20 fail since 20 > 9.5.
            float spread = float.PositiveInfinity, extent = 0;
            foreach (float bend in bends) { spread = Math.Min(spread, bend); extent = Math.Max(extent, bend); }
            // One-bend and bend-accelerating pseudo-circles get no circle fit.
            var fit = extent <= spread * 1.5f + 2 ? FitCircle(positions, visible) : null;
            // profileRing starts as the whole walk and is narrowed or widened below for open runs.
            var profileRing = ring;
            if (fit != null)
            {
                var (center, normal, radius) = fit.Value;
                if (closed)
                {
                    // A closed fit is dropped unless every ring vertex, straight steps included,
                    // lies within radius×1.06+0.003 of the 3D centre; only the outer bound is
                    // checked.
                    if (!ring.TrueForAll(vertex => (positions[vertex] - center).Length() <= radius * 1.06f + .003f)) fit = null;
                }
                else
                {
                    // A bow extends over neighbouring ring vertices that still lie on its circle.
                    int start = ring.IndexOf(visible[0]), end = ring.IndexOf(visible[^1]);
                    while (start > 0 && (positions[ring[start - 1]] - center).Length() <= radius * 1.06f + .003f) start--;
                    while (end < ring.Count - 1 && (positions[ring[end + 1]] - center).Length() <= radius * 1.06f + .003f) end++;
                    // Starting from the first and last corners, the range grows outward over ring
                    // vertices that still lie inside the same bound.
                    profileRing = ring.GetRange(start, end - start + 1);
                }
            }
            // Without a circle, an open run needs four bends and keeps one vertex beyond them on each side.
            if (fit == null)
            {
                // Closed rings without a fit go on unchanged.
                if (!closed && visible.Count < 4) continue;
                if (!closed)
                {
                    // visible[0] is ring[1], so the range always includes the starting vertex.
                    int start = Math.Max(0, ring.IndexOf(visible[0]) - 1), end = Math.Min(ring.Count - 1, ring.IndexOf(visible[^1]) + 1);
                    profileRing = ring.GetRange(start, end - start + 1);
                }
            }
            // Open profiles need at least five vertices; closed rings have already passed the
            // five-corner rule.
            if (!closed && profileRing.Count < 5) continue;
            var membership = new HashSet<int>(profileRing); bool duplicate = false;
            foreach (var existing in accepted) if (membership.IsSubsetOf(existing)) { duplicate = true; break; }
            if (duplicate) continue;
            // Open runs get count−1 consecutive edges with no wrap; closed rings add the edge from
            // the last vertex back to the first.
            var edges = new (int A, int B)[profileRing.Count - 1 + (closed ? 1 : 0)];
            for (int i = 0; i < edges.Length; i++) edges[i] = (profileRing[i], profileRing[(i + 1) % profileRing.Count]);
            // Edges are judged against the fitted normal when there is one, otherwise against the
            // seed plane. Any edge scored 0 rejects the candidate, and an open run also needs at
            // least one edge scored 2.
            var sampledNormal = fit?.Normal ?? plane; int relationCount = 0, hardRelationCount = 0;
            foreach (var (a, b) in edges) { int kind = shapeEdge(a, b, sampledNormal); if (kind > 0) relationCount++; if (kind > 1) hardRelationCount++; }
            if (relationCount < edges.Length || hardRelationCount == 0 && !closed) continue;
            accepted.Add(membership);
            // The largest bend is passed as the fourth argument, the slot where AddOutline passes
            // 360 divided by the ring size.
            if (fit != null) profiles.Add(new CurvedProfile(fit.Value.Center, fit.Value.Normal, fit.Value.Radius,
                extent, CurvedProfileKind.Arc, closed, profileRing.ToArray(), edges));
            else
            {
                // Without a fit, the centre is the vertex mean and the radius is half the
                // bounding-box diagonal; a ring spanning 2×2×0 gets about 1.41.
                var min = positions[profileRing[0]]; var max = min; var center = Vector3.Zero;
                foreach (int vertex in profileRing) { min = min.Min(positions[vertex]); max = max.Max(positions[vertex]); center += positions[vertex] / profileRing.Count; }
                profiles.Add(new CurvedProfile(center, plane, (max - min).Length() / 2, extent, CurvedProfileKind.Curve, closed, profileRing.ToArray(), edges));
            }
        }
    }
    /// <summary>
    /// Builds a plane basis from the first points, then solves a linear least-squares fit for a²+b²
    /// = D·a + E·b + F in plane coordinates, and rejects the circle if any point strays from the
    /// plane or the rim.
    /// </summary>
    private static (Vector3 Center, Vector3 Normal, float Radius)? FitCircle(IReadOnlyList<Vector3> positions, IReadOnlyList<int> ring)
    {
        // The normal comes from the first later point that is not collinear with the first two; if
        // there is none, the fit fails.
        var origin = positions[ring[0]]; var basisA = (positions[ring[1]] - origin).Normalized();
        var normal = Vector3.Zero; for (int i = 2; i < ring.Count && normal.IsZeroApprox(); i++) normal = basisA.Cross(positions[ring[i]] - origin).Normalized();
        if (normal.IsZeroApprox()) return null; var basisB = normal.Cross(basisA);
        // The sums as named: sa=Σa², sab=Σab, sb=Σb², sa3=Σa, ab2=Σb, sb3=Σq, saa=Σa·q, sbb=Σb·q,
        // where q=a²+b².
        double sa = 0, sab = 0, sb = 0, sa3 = 0, ab2 = 0, sb3 = 0, saa = 0, sbb = 0;
        foreach (int vertex in ring)
        {
            var p = positions[vertex] - origin; double a = p.Dot(basisA), b = p.Dot(basisB), q = a * a + b * b;
            sa += a * a; sab += a * b; sb += b * b; sa3 += a; ab2 += b; sb3 += q;
            saa += a * q; sbb += b * q;
        }
        // The normal-equation matrix is symmetric, so passing the sums as columns or rows gives
        // the same system; a near-zero determinant fails the fit.
        var matrix = new Basis(new Vector3((float)sa, (float)sab, (float)sa3), new Vector3((float)sab, (float)sb, (float)ab2), new Vector3((float)sa3, (float)ab2, ring.Count));
        if (Math.Abs(matrix.Determinant()) < 1e-10f) return null;
        var solution = matrix.Inverse() * new Vector3((float)saa, (float)sbb, (float)sb3);
        // The solution is (D, E, F), so the centre is (D/2, E/2) and r² = F+a0²+b0². Example:
        // points on the unit circle about (1,0) give D=2, E=0, F=0, so r=1.
        float a0 = solution.X / 2, b0 = solution.Y / 2; float radius = Mathf.Sqrt(Math.Max(0, solution.Z + a0 * a0 + b0 * b0));
        // Circles smaller than 0.03 or with a non-finite radius are rejected.
        if (radius < .03f || !float.IsFinite(radius)) return null;
        var center = origin + basisA * a0 + basisB * b0;
        foreach (int vertex in ring)
        {
            var offset = positions[vertex] - center;
            // Example: with radius 1 a point may sit 0.053 off the plane and 0.063 off the rim.
            if (Math.Abs(offset.Dot(normal)) > radius * .05f + .003f || Math.Abs(offset.Length() - radius) > radius * .06f + .003f) return null;
        }
        return (center, normal, radius);
    }

    /// <summary>
    /// Groups faces into near-coplanar sets, splits each set's edge graph into connected pieces,
    /// and tries circles through unclaimed rim vertices plus a circle over each piece's convex
    /// hull.
    /// </summary>
    private static void FindOutlines(IReadOnlyList<Vector3> positions, List<(int A, int B, int C)> faces,
        HashSet<(int, int)> meshEdges, List<CurvedProfile> profiles)
    {
        // Each plane keeps its unit normal, its offset from the first face, the vertices of its
        // faces, and a per-edge count of how many of its faces use that edge.
        var planes = new List<(Vector3 Normal, float Offset, HashSet<int> Vertices, Dictionary<(int, int), int> Incidence)>();
        // unused maps the fine key (normal and offset at 1/1024 steps) straight to a plane index;
        // indexByBucket uses coarse 1/32 normal and 1/8 offset steps, so only planes in the same
        // coarse bucket are compared.
        var unused = new Dictionary<(Vector3I P, int Q), int>(); var indexByBucket = new Dictionary<(Vector3I, int), List<int>>();
        foreach (var face in faces)
        {
            var normal = (positions[face.B] - positions[face.A]).Cross(positions[face.C] - positions[face.A]);
            var n = normal.Normalized(); var unit = new Vector3I((int)Mathf.Round(n.X * 1024), (int)Mathf.Round(n.Y * 1024), (int)Mathf.Round(n.Z * 1024));
            // The first non-zero quantised component is made positive, so opposite-facing coplanar
            // faces share one key and one plane.
            if (unit.X < 0 || unit.X == 0 && unit.Y < 0 || unit.X == 0 && unit.Y == 0 && unit.Z < 0) { unit = -unit; n = -n; }
            var key = (unit, (int)Mathf.Round(n.Dot(positions[face.A]) * 1024)); if (!unused.TryGetValue(key, out int plane))
            {
                plane = -1; var bucket = (new Vector3I((int)Mathf.Round(n.X * 32), (int)Mathf.Round(n.Y * 32), (int)Mathf.Round(n.Z * 32)),
                    (int)Mathf.Round(n.Dot(positions[face.A]) * 8));
                if (!indexByBucket.TryGetValue(bucket, out var sameBucket)) indexByBucket.Add(bucket, sameBucket = []);
                foreach (int existing in sameBucket)
                {
                    if (plane >= 0) break; var candidate = planes[existing];
                    // A plane matches when its normal is within about 5 degrees (dot above 0.996)
                    // and all three face corners lie within 0.02 of it.
                    if (candidate.Normal.Dot(n) > .996f && Math.Abs(candidate.Normal.Dot(positions[face.A]) - candidate.Offset) < .02f
                        && Math.Abs(candidate.Normal.Dot(positions[face.B]) - candidate.Offset) < .02f
                        && Math.Abs(candidate.Normal.Dot(positions[face.C]) - candidate.Offset) < .02f) plane = existing;
                }
                if (plane < 0) { plane = planes.Count; planes.Add((n, n.Dot(positions[face.A]), new(), new())); sameBucket.Add(plane); }
                unused.Add(key, plane);
            }
            // An edge with incidence 1 borders only one face of this plane, so it lies on the
            // patch's rim.
            var coplanar = planes[plane]; coplanar.Vertices.Add(face.A); coplanar.Vertices.Add(face.B); coplanar.Vertices.Add(face.C);
            foreach (var edge in new[] { (face.A, face.B), (face.B, face.C), (face.C, face.A) })
            {
                var ordered = edge.Item1 < edge.Item2 ? edge : (edge.Item2, edge.Item1);
                coplanar.Incidence[ordered] = coplanar.Incidence.GetValueOrDefault(ordered) + 1;
            }
        }
        foreach (var coplanar in planes)
        {
            var graph = new Dictionary<int, List<int>>(); foreach (var (a, b) in coplanar.Incidence.Keys)
            { if (!graph.TryGetValue(a, out var list)) graph.Add(a, list = new()); list.Add(b);
              if (!graph.TryGetValue(b, out list)) graph.Add(b, list = new()); list.Add(a); }
            var handled = new HashSet<int>(); foreach (int start in graph.Keys)
            {
                // Iterative depth-first search; handled is filled as vertices are pushed, so no
                // vertex enters two pieces.
                if (!handled.Add(start)) continue; var component = new List<int>(); var stack = new Stack<int>(); stack.Push(start);
                while (stack.TryPop(out int vertex)) { component.Add(vertex); foreach (int next in graph[vertex]) if (handled.Add(next)) stack.Push(next); }
                if (component.Count < 5) continue;
                // u and v form a 2D frame in the plane; Right replaces Up when the normal is
                // nearly vertical, to avoid a near-zero cross product.
                var pr = positions[component[0]]; var normal = coplanar.Normal; var axis = normal.Cross(Math.Abs(normal.Y) < .9f ? Vector3.Up : Vector3.Right);
                var u = axis.Normalized(); var v = normal.Cross(u); var ordered = new List<(Vector2 P, int V)>();
                foreach (int vertex in component) { var d = positions[vertex] - pr; ordered.Add((new Vector2(d.Dot(u), d.Dot(v)), vertex)); }
                // Lexicographic order by X then Y is what the monotone-chain hull below needs.
                ordered.Sort((x, y) => x.P.X == y.P.X ? x.P.Y.CompareTo(y.P.Y) : x.P.X.CompareTo(y.P.X));
                var vertices = new HashSet<int>(component); var outline = new HashSet<(int, int)>();
                // Both ends of an edge belong to the same connected piece, so testing Item1 is
                // enough.
                foreach (var edge in coplanar.Incidence) if (edge.Value == 1 && vertices.Contains(edge.Key.Item1)) outline.Add(edge.Key);
                // The triple search is cubic and restarts after each ring, so it runs only for
                // pieces of at most 48 vertices.
                if (ordered.Count <= 48)
                {
                    // Circles through any three outline vertices; each accepted ring claims its vertices.
                    var claimed = new HashSet<int>(); bool found = true;
                    // Each pass stops at the first accepted ring and starts again with that ring's
                    // vertices claimed; the loop ends after a pass that finds none.
                    while (found)
                    {
                        found = false;
                        for (int i = 0; i < ordered.Count - 2 && !found; i++)
                        for (int j = i + 1; j < ordered.Count - 1 && !found; j++)
                        for (int k = j + 1; k < ordered.Count && !found; k++)
                        {
                            if (claimed.Contains(ordered[i].V) || claimed.Contains(ordered[j].V) || claimed.Contains(ordered[k].V)) continue;
                            var ab = ordered[j].P - ordered[i].P; var ac = ordered[k].P - ordered[i].P;
                            // Collinear triples have no circumcircle and are skipped.
                            float denominator = 2 * ab.Cross(ac); if (Math.Abs(denominator) < 1e-7f) continue;
                            // Circumcentre relative to point i from the standard 2D formula, with
                            // the denominator twice the signed area of the triangle.
                            var centre = ordered[i].P + new Vector2((ac.Y * ab.LengthSquared() - ab.Y * ac.LengthSquared()) / denominator,
                                (ab.X * ac.LengthSquared() - ac.X * ab.LengthSquared()) / denominator);
                            float radius = centre.DistanceTo(ordered[i].P); if (radius < .03f) continue;
                            var ring = new List<(int Index, float Angle)>();
                            // Example: with radius 1 a point counts when its distance is within
                            // 0.038 of the radius.
                            foreach (var point in ordered)
                                if (!claimed.Contains(point.V) && Math.Abs(point.P.DistanceTo(centre) - radius) < radius * .035f + .003f)
                                    ring.Add((point.V, Mathf.Atan2(point.P.Y - centre.Y, point.P.X - centre.X)));
                            if (ring.Count < 6) continue;
                            // Angle order gives the neighbour sequence that EvenRing and
                            // AddOutline need.
                            ring.Sort((x, y) => x.Angle.CompareTo(y.Angle));
                            if (!EvenRing(positions, ring, outline, component, radius)) continue;
                            var members = new int[ring.Count];
                            for (int m = 0; m < ring.Count; m++) { members[m] = ring[m].Index; claimed.Add(ring[m].Index); }
                            AddOutline(positions, members, outline, profiles);
                            found = true;
                        }
                    }
                }
                // Andrew's monotone chain: this pass builds the lower hull as indices into
                // ordered.
                var mixedConvex = new List<int>();
                for (int i = 0; i < ordered.Count; i++)
                {
                    while (mixedConvex.Count >= 2)
                    {
                        var edge = ordered[mixedConvex[^1]].P - ordered[mixedConvex[^2]].P;
                        // Only strict left turns above 1e-7 keep the middle point, so collinear
                        // and right-turn points are popped.
                        if (edge.Cross(ordered[i].P - ordered[mixedConvex[^1]].P) > 1e-7f) break;
                        mixedConvex.RemoveAt(mixedConvex.Count - 1);
                    }
                    mixedConvex.Add(i);
                }
                int lower = mixedConvex.Count; // Upper hull; collinear points are dropped.
                for (int i = ordered.Count - 2; i >= 0; i--)
                {
                    while (mixedConvex.Count > lower)
                    {
                        var edge = ordered[mixedConvex[^1]].P - ordered[mixedConvex[^2]].P;
                        if (edge.Cross(ordered[i].P - ordered[mixedConvex[^1]].P) > 1e-7f) break;
                        mixedConvex.RemoveAt(mixedConvex.Count - 1);
                    }
                    mixedConvex.Add(i);
                }
                // The upper pass ends on the first point again, so that duplicate is removed.
                if (mixedConvex.Count > 1) mixedConvex.RemoveAt(mixedConvex.Count - 1);
                if (mixedConvex.Count >= 5)
                {
                    var arcVertices = new int[mixedConvex.Count]; for (int i = 0; i < mixedConvex.Count; i++) arcVertices[i] = ordered[mixedConvex[i]].V;
                    var fit = FitCircle(positions, arcVertices);
                    if (fit != null)
                    {
                        var value = fit.Value;
                        float spread = float.PositiveInfinity, extent = 0;
                        // Gaps are angles at the 3D fitted centre between consecutive hull
                        // vertices, wrapping last to first. Example: a gap pattern of 0.5 and 0.8
                        // radians passes, since 0.8 ≤ 0.9.
                        for (int i = 0; i < arcVertices.Length; i++)
                        {
                            var a = positions[arcVertices[i]] - value.Center; var b = positions[arcVertices[(i + 1) % arcVertices.Length]] - value.Center;
                            u = a.Normalized(); float angle = Mathf.Acos(Math.Clamp(u.Dot(b.Normalized()), -1, 1));
                            spread = Math.Min(spread, angle); extent = Math.Max(extent, angle);
                        }
                        if (spread >= .05f && extent <= spread * 1.8f) AddOutline(positions, arcVertices, outline, profiles);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Accepts a ring only if each chord between angle-neighbours is an outline edge or is split by
    /// one in-line vertex, and the angular gaps are evenly spread.
    /// </summary>
    private static bool EvenRing(IReadOnlyList<Vector3> positions, List<(int Index, float Angle)> ring,
        HashSet<(int, int)> open, List<int> component, float radius)
    {
        float spread = float.PositiveInfinity, extent = 0;
        for (int i = 0; i < ring.Count; i++)
        {
            int a = ring[i].Index, b = ring[(i + 1) % ring.Count].Index;
            if (!open.Contains(a < b ? (a, b) : (b, a)))
            {
                // A missing chord must be split by one in-line vertex with open edges to both ends.
                bool split = false; var origin = positions[a]; var direction = positions[b] - origin; var length = direction.LengthSquared();
                // Example: radius 0.2 gives 0.007; radius 1 hits the 0.015625 cap.
                float tolerance = Math.Min(.015625f, radius * .025f + .002f);
                foreach (int splitter in component)
                {
                    if (splitter == a || splitter == b
                        || !open.Contains(a < splitter ? (a, splitter) : (splitter, a))
                        || !open.Contains(splitter < b ? (splitter, b) : (b, splitter))) continue;
                    // along is the projection parameter on the chord; only splitters strictly
                    // between the ends and closer than the tolerance to the line count.
                    var offset = positions[splitter] - origin; float along = offset.Dot(direction) / length;
                    if (along <= 0 || along >= 1) continue; if ((offset - direction * along).LengthSquared() >= tolerance * tolerance)
                        continue; // A distant owner of the split, not this primitive's restored facet.
                    split = true; break;
                }
                if (!split) return false;
            }
            // PosMod keeps the wrap-around gap positive: angles 2.9 then -3.0 give -5.9+2π ≈ 0.38.
            float delta = Mathf.PosMod(ring[(i + 1) % ring.Count].Angle - ring[i].Angle, Mathf.Tau);
            spread = Math.Min(spread, delta); extent = Math.Max(extent, delta);
        }
        // Example: eight evenly spaced points give gaps of π/4 and pass; gaps mixing 0.5 and 1.0
        // fail since 1.0 > 0.9.
        return spread >= .05f && extent <= spread * 1.8f;
    }

    private static void AddOutline(IReadOnlyList<Vector3> positions, int[] ring,
        HashSet<(int, int)> open, List<CurvedProfile> profiles)
    {
        // Open edges lying along a rim chord join the profile together with their vertices.
        var fit = FitCircle(positions, ring); if (fit == null) return; var (center, normal, radius) = fit.Value;
        // members starts as the ring itself; split-edge vertices found below are appended once
        // each.
        var edges = new List<(int A, int B)>(); var members = new List<int>(ring);
        // Example: with radius 0.2 an open edge must lie within 0.007 of the chord line.
        float boundaryTolerance = Math.Min(.015625f, radius * .025f + .002f);
        for (int i = 0; i < ring.Length; i++)
        {
            int a = ring[i], b = ring[(i + 1) % ring.Length]; edges.Add((a, b));
            var origin = positions[a]; var direction = positions[b] - origin; float length = direction.LengthSquared();
            foreach (var (p, q) in open)
            {
                if (p == a && q == b || p == b && q == a) continue;
                var start = positions[p] - origin; var end = positions[q] - origin;
                float first = start.Dot(direction) / length, second = end.Dot(direction) / length;
                // Both ends must project onto the chord, with 1e-5 of slack at either end, and lie
                // within the tolerance of its line.
                if (first < -1e-5f || first > 1 + 1e-5f || second < -1e-5f || second > 1 + 1e-5f) continue;
                if ((start - direction * first).LengthSquared() >= boundaryTolerance * boundaryTolerance) continue;
                if ((end - direction * second).LengthSquared() >= boundaryTolerance * boundaryTolerance) continue;
                edges.Add((p, q)); if (!members.Contains(p)) members.Add(p); if (!members.Contains(q)) members.Add(q);
            }
        }
        // Outlines are always closed, and the fourth argument is 360 divided by the ring size,
        // e.g. 30 for twelve ring vertices.
        profiles.Add(new CurvedProfile(center, normal, radius, 360f / ring.Length,
            CurvedProfileKind.Outline, true, members.ToArray(), edges.ToArray()));
    }
}
