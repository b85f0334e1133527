/*
 * Refines a model's flagged triangles by repeated four-way splitting and packs the result into
 * per-surface vertex arrays. RefineRounded first uses the optional curvature report to do three
 * things: snap profile edges onto their circles, find tube faces between coaxial profile pairs,
 * and, at strength zero, choose which faces to refine and compute smoothed band normals. Each pass
 * then builds edge and adjacency tables from the current refinable faces. It moves old vertices by
 * a scaled and capped Loop rule, places one new vertex per edge by projection, cubic or Loop rule,
 * and splits each refinable face in four. CommitRounded turns such surface arrays into a mesh that
 * carries the model's existing materials.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace CalnoDex.World;

public partial class FieldScene
{
    /// <summary>
    /// Subdivides the faces flagged for refinement.  Profile edges stay on
    /// their circles and tube edges on the tube between two coaxial profiles;
    /// the result is split into per-surface arrays.
    /// </summary>
    private static Error RefineRounded(
        List<Vector3> positions,
        List<ModelTriangle> triangles,
        int surfaces,
        int subdivisions,
        float strength,
        float maxDisplacement,
        float creaseAngleDegrees,
        ModelCurvatureReport? report,
        out SurfaceArrays[] output)
    {
        // The out value is null until every surface is built, and both error returns leave it
        // null.
        output = null!;
        // Indexes into this list identify profiles in projections, vertexProfiles and
        // tubeByBoundary.
        var profiles = new List<CurvedProfile>();
        // Maps an edge, keyed as (smaller vertex, larger vertex), to the profile whose circle it
        // must stay on; after each pass it holds the two halves of every split edge instead.
        var projections = new Dictionary<(int, int), int>();
        // Each tube is a pair of coaxial profiles; a face's Tube field indexes this list, and only
        // a value of zero or more marks a tube face.
        var tubes = new List<(CurvedProfile First, CurvedProfile Second)>();

        // Without a report nothing is snapped, no tubes exist and the incoming Refine flags are
        // used as given.
        if (report is not null)
        {
            profiles.AddRange(report.Profiles);
            for (int i = 0; i < profiles.Count; i++)
            {
                // Curve profiles register no edges, so their edges are neither snapped nor pinned;
                // their vertices still feed the band test further down.
                if (profiles[i].Kind == CurvedProfileKind.Curve)
                    continue;
                foreach (var edge in profiles[i].Edges)
                {
                    // Ordering the key makes both directions of an edge hit the same entry, and
                    // TryAdd keeps the first profile that claims it.
                    var key = edge.Item1 < edge.Item2 ? edge : (edge.Item2, edge.Item1);
                    projections.TryAdd(key, i);
                }
            }

            // Level 0 deliberately skips topology subdivision, but an
            // authored curved extent still must survive as a smooth mesh.
            if (strength == 0f)
            {
                // This overwrites every face's Refine flag: a face refines only when the component
                // of its A vertex is non-negative and the report records no exact reason for that
                // component.
                for (int i = 0; i < triangles.Count; i++)
                {
                    int component = report.Component[triangles[i].A.Vertex];
                    triangles[i] = triangles[i] with
                    {
                        Refine = component >= 0
                            && report.Components[component] == ExactReason.None
                    };
                }
            }

            // Snaps both ends of each profile edge onto the circle by dropping the offset's
            // component along the normal and rescaling it to the radius; center at origin, normal
            // (0,0,1), radius 2 and vertex (1,0,0.5) give (2,0,0).
            foreach (var projection in projections)
            {
                var profile = profiles[projection.Value];
                foreach (int vertex in new[]
                {
                    projection.Key.Item1,
                    projection.Key.Item2,
                })
                {
                    var offset = positions[vertex] - profile.Center;
                    offset -= profile.Normal * offset.Dot(profile.Normal);
                    positions[vertex] = profile.Center + offset.Normalized()
                        * profile.Radius;
                }
            }

            // Lists, for each snapped vertex, the distinct profiles whose edges reach it, so a
            // vertex where two profiles meet carries both.
            var vertexProfiles = new Dictionary<int, List<int>>();
            foreach (var projection in projections)
            {
                foreach (int vertex in new[]
                {
                    projection.Key.Item1,
                    projection.Key.Item2,
                })
                {
                    if (!vertexProfiles.TryGetValue(vertex, out var indexes))
                        vertexProfiles.Add(vertex, indexes = new List<int>());
                    if (!indexes.Contains(projection.Value))
                        indexes.Add(projection.Value);
                }
            }

            var tubeByBoundary = new Dictionary<(int, int), int>();
            // Only faces whose three corners all lie on some profile edge can become tube faces.
            for (int faceIndex = 0; faceIndex < triangles.Count; faceIndex++)
            {
                var face = triangles[faceIndex];
                if (!vertexProfiles.TryGetValue(face.A.Vertex, out var first)
                    || !vertexProfiles.TryGetValue(face.B.Vertex, out var second)
                    || !vertexProfiles.TryGetValue(face.C.Vertex, out var third))
                    continue;

                // The face lies on a tube when a pair of its vertices'
                // profiles covers all three corners.
                var candidates = new List<int>(first);
                foreach (var item in second)
                    if (!candidates.Contains(item))
                        candidates.Add(item);
                foreach (var item in third)
                    if (!candidates.Contains(item))
                        candidates.Add(item);

                // The nested loops stop at the first qualifying pair, so a face joins at most one
                // tube.
                int tubeIndex = -1;
                for (int i = 0; i < candidates.Count && tubeIndex < 0; i++)
                {
                    for (int j = i + 1; j < candidates.Count && tubeIndex < 0; j++)
                    {
                        int firstProfile = candidates[i];
                        int secondProfile = candidates[j];
                        // A pair qualifies when every corner touches at least one of the two
                        // profiles, for example two corners on one rim and one on the other.
                        bool covers(List<int> values)
                            => values.Contains(firstProfile) || values.Contains(secondProfile);
                        if (!covers(first) || !covers(second) || !covers(third))
                            continue;

                        var one = profiles[firstProfile];
                        var two = profiles[secondProfile];
                        var axis = two.Center - one.Center;
                        // Centers closer than 0.02 give no usable axis direction.
                        if (axis.LengthSquared() < 0.0004f)
                            continue;

                        // Only coaxial profiles bound a tube: parallel
                        // normals, and centers along that shared normal.
                        if (Mathf.Abs(one.Normal.Dot(two.Normal)) < 0.995f)
                            continue;
                        if (Mathf.Abs(axis.Normalized().Dot(one.Normal)) < 0.995f)
                            continue;

                        // Sorting the pair lets all faces between the same two profiles share one
                        // tube entry, whose First is the lower profile index.
                        var key = firstProfile < secondProfile
                            ? (firstProfile, secondProfile)
                            : (secondProfile, firstProfile);
                        if (!tubeByBoundary.TryGetValue(key, out tubeIndex))
                        {
                            tubeIndex = tubes.Count;
                            tubes.Add((profiles[key.Item1], profiles[key.Item2]));
                            tubeByBoundary.Add(key, tubeIndex);
                        }
                    }
                }

                if (tubeIndex >= 0)
                    triangles[faceIndex] = face with { Tube = tubeIndex };
            }
        }

        // At strength zero with a report, band faces get cubic midpoints from smoothed corner
        // normals, because both Loop rules run only when strength is above zero.
        bool level1Corners = report is not null && strength == 0f;
        if (level1Corners)
        {
            var projectedVertices = new HashSet<int>();
            // Every profile kind counts here, including curves that registered no projected edges.
            foreach (var profile in report!.Profiles)
                foreach (int vertex in profile.Vertices)
                    projectedVertices.Add(vertex);

            // Band faces touch a profile vertex.  Their corner normals are
            // area-weighted averages of neighbouring band faces within an
            // angle a little above the largest segment turn, signed so that
            // reversed faces still add up.
            float soft = Mathf.Cos(Mathf.DegToRad(Math.Min(
                75f, report.MaxSegmentTurn * 1.25f + 5f)));
            // For a largest segment turn of 20 degrees, soft is cos(min(75, 30)) ≈ 0.866.
            // faceNormals and areas are filled by the loop below before CornerNormal runs; each
            // area is the cross-product length, twice the triangle area, which weights
            // proportionally.
            var faceNormals = new Vector3[triangles.Count];
            var areas = new float[triangles.Count];
            var incident = new Dictionary<int, List<int>>();
            // For a band face, sums the band faces at the vertex whose normal lies within the soft
            // cone of this face's normal or of its reverse. A neighbour facing the other way is
            // flipped by Math.Sign before it is added, and the face itself is among those summed.
            Vector3 CornerNormal(int index, int vertex)
            {
                var normal = faceNormals[index];
                if (!triangles[index].Band)
                    return normal;

                Vector3 sum = Vector3.Zero;
                foreach (int other in incident[vertex])
                {
                    float same = faceNormals[other].Dot(normal);
                    if (Mathf.Abs(same) >= soft)
                        sum += faceNormals[other] * Math.Sign(same)
                            * areas[other];
                }
                return sum.IsZeroApprox() ? normal : sum.Normalized();
            }

            // Band faces are refinable, non-degenerate faces with a corner on a profile vertex,
            // and only they enter the incident lists.
            for (int i = 0; i < triangles.Count; i++)
            {
                var face = triangles[i];
                faceNormals[i] = (positions[face.B.Vertex]
                    - positions[face.A.Vertex])
                    .Cross(positions[face.C.Vertex] - positions[face.A.Vertex]);
                areas[i] = faceNormals[i].Length();
                faceNormals[i] = faceNormals[i].Normalized();
                bool band = face.Refine
                    && areas[i] > 1e-12f
                    && (projectedVertices.Contains(face.A.Vertex)
                        || projectedVertices.Contains(face.B.Vertex)
                        || projectedVertices.Contains(face.C.Vertex));
                triangles[i] = face with { Band = band };
                if (!band)
                    continue;
                foreach (int vertex in new[] {
                    face.A.Vertex, face.B.Vertex, face.C.Vertex })
                {
                    if (!incident.TryGetValue(vertex, out var values))
                        incident.Add(vertex, values = new List<int>());
                    values.Add(i);
                }
            }

            // This runs only after every face normal and incident list exists; non-band faces get
            // their flat normal at all three corners.
            for (int i = 0; i < triangles.Count; i++)
            {
                var face = triangles[i];
                triangles[i] = face with
                {
                    A = face.A with { Normal = CornerNormal(i, face.A.Vertex) },
                    B = face.B with { Normal = CornerNormal(i, face.B.Vertex) },
                    C = face.C with { Normal = CornerNormal(i, face.C.Vertex) },
                };
            }
        }

        int refinableTriangles = 0;
        foreach (var triangle in triangles)
            if (triangle.Refine)
                refinableTriangles++;
        // Each pass turns one face into four, so refinable faces after all passes are capped at
        // 50000. For example, 1000 faces at 4 subdivisions give 256000, then 64000, then 16000, so
        // two passes run, and each pass's displacement share grows accordingly.
        while (subdivisions > 1 && refinableTriangles * Math.Pow(4d, subdivisions)
            > 50000d)
            subdivisions--;
        // Reached when even a single pass exceeds the budget, as with 20000 refinable faces giving
        // 80000, or when subdivisions starts at zero with more than 50000 refinable faces.
        if (refinableTriangles * Math.Pow(4d, subdivisions) > 50000d)
            return Error.OutOfMemory;

        // Two faces sharing an edge form a crease when their normals' dot falls below this cosine,
        // meaning they differ by more than creaseAngleDegrees.
        float cosine = Mathf.Cos(Mathf.DegToRad(creaseAngleDegrees));
        for (int pass = 0; pass < subdivisions; pass++)
        {
            // Per undirected edge, this holds several items: the first face's opposite vertex, the
            // last later face's opposite vertex, and the count of refinable faces sharing it. It
            // also holds the first face's normal, and whether any later face bent away from that
            // normal past the crease angle.
            var edges = new Dictionary<(int, int), (
                int Opposite,
                int OtherOpposite,
                int Count,
                Vector3 Normal,
                bool Crease)>();
            // Edges of tube faces, mapped to the tube of the first such face seen.
            var boundaryProfiles = new Dictionary<(int, int), int>();
            // Corner normals at each edge end, stored lower vertex first; Valid becomes false
            // unless every face on the edge is a band face with matching normals at both ends,
            // within a dot of 0.999.
            var geometricControls = new Dictionary<(int, int), (
                Vector3 First,
                Vector3 Second,
                bool Valid)>();
            // Adjacency and valence come only from refinable faces, so a vertex used solely by
            // other faces keeps its position.
            var neighbors = new HashSet<int>[positions.Count];
            for (int i = 0; i < neighbors.Length; i++)
                neighbors[i] = new HashSet<int>();

            foreach (var face in triangles)
            {
                // Non-refinable faces add no edges, so their edges get no midpoints and the faces
                // are copied unchanged below.
                if (!face.Refine)
                    continue;

                var corners = new[] { face.A, face.B, face.C };
                var faceNormal = ((positions[face.B.Vertex] - positions[face.A.Vertex])
                    .Cross(positions[face.C.Vertex] - positions[face.A.Vertex]))
                    .Normalized();

                for (int i = 0; i < 3; i++)
                {
                    int a = corners[i].Vertex;
                    int b = corners[(i + 1) % 3].Vertex;
                    int opposite = corners[(i + 2) % 3].Vertex;
                    // Collapsed edges are skipped; such a face is later copied unsplit.
                    if (a == b)
                        continue;

                    neighbors[a].Add(b);
                    neighbors[b].Add(a);
                    var key = a < b ? (a, b) : (b, a);
                    if (face.Tube >= 0)
                        boundaryProfiles.TryAdd(key, face.Tube);
                    if (level1Corners)
                    {
                        var aNormal = corners[i].Normal;
                        var bNormal = corners[(i + 1) % 3].Normal;
                        // Swapping keeps First tied to the key's lower vertex whichever way the
                        // face winds.
                        if (a > b)
                            (aNormal, bNormal) = (bNormal, aNormal);
                        if (!geometricControls.TryGetValue(key, out var edgeData))
                            geometricControls.Add(key, (
                                aNormal, bNormal, face.Band));
                        else if (edgeData.Valid
                            && (!face.Band
                                || Mathf.Abs(edgeData.First.Dot(aNormal)) < 0.999f
                                || Mathf.Abs(edgeData.Second.Dot(bNormal)) < 0.999f))
                            geometricControls[key] = edgeData with { Valid = false };
                    }

                    if (edges.TryGetValue(key, out var edge))
                    {
                        edges[key] = (
                            edge.Opposite,
                            opposite,
                            edge.Count + 1,
                            edge.Normal,
                            edge.Crease || faceNormal.Dot(edge.Normal) < cosine);
                    }
                    else
                    {
                        // A first sighting has no second opposite yet and cannot be a crease; the
                        // edge counts as interior only once a second face arrives.
                        edges.Add(key, (opposite, -1, 1, faceNormal, false));
                    }
                }
            }

            // Corners on every boundary, fold and non-manifold edge remain
            // on their projection/crease.  Interior corners receive Loop's
            // even topological rule.
            var boundaryVertices = new bool[positions.Count];
            foreach (var edge in edges)
            {
                if (edge.Value.Count != 2 || edge.Value.Crease)
                {
                    boundaryVertices[edge.Key.Item1] = true;
                    boundaryVertices[edge.Key.Item2] = true;
                }
            }
            // Endpoints of profile edges are pinned too, so Loop smoothing never pulls them off
            // their circles.
            foreach (var projection in projections)
            {
                boundaryVertices[projection.Key.Item1] = true;
                boundaryVertices[projection.Key.Item2] = true;
            }

            // next keeps every old vertex at its old index, so unsplit faces stay valid, and it
            // appends one new vertex per edge.
            var next = new List<Vector3>(positions.Count + edges.Count);
            for (int i = 0; i < positions.Count; i++)
            {
                var point = positions[i];
                int valence = neighbors[i].Count;
                if (strength > 0f
                    && !boundaryVertices[i]
                    && valence >= 3)
                {
                    // For valence 6, beta = 3/48 = 1/16, so the vertex keeps 1 - 6/16 = 0.625 of
                    // itself and each neighbour adds 0.0625.
                    float beta = valence == 3
                        ? 3f / 16f
                        : 3f / (8f * valence);
                    var balance = Vector3.Zero;
                    foreach (int other in neighbors[i])
                        balance += positions[other];
                    var smooth = point * (1f - valence * beta)
                        + balance * beta;

                    // Strength scales the step toward the Loop target, and
                    // each pass moves at most its share of the displacement
                    // limit.
                    point += ((smooth - point) * strength).LimitLength(
                        maxDisplacement / subdivisions);
                }
                // At strength zero, for pinned vertices and for valence below three, the position
                // passes through unchanged.
                next.Add(point);
            }

            // Maps each edge to the index of its new vertex, so both faces on an edge share one
            // vertex.
            var midpoints = new Dictionary<(int, int), int>(edges.Count);
            // Collects both halves of every projected edge for the next pass, keyed (old endpoint,
            // new vertex); the key is already ascending because every new index exceeds all old
            // ones.
            var boundaryProjectionKeys = new Dictionary<(int, int), int>(
                projections.Count * 2);
            foreach (var edge in edges)
            {
                var key = edge.Key;
                var data = edge.Value;
                var position = (positions[key.Item1] + positions[key.Item2]) / 2f;
                var evenPosition = position;
                // The branches apply in priority order: profile circle, tube, cubic band curve,
                // then Loop edge rule. Creases, open edges and any edge at strength zero without a
                // valid band control keep the plain midpoint.
                if (projections.TryGetValue(key, out int projection))
                {
                    var sphere = profiles[projection];
                    var offset = position - sphere.Center;
                    offset -= sphere.Normal * offset.Dot(sphere.Normal);
                    evenPosition = sphere.Center + offset.Normalized()
                        * sphere.Radius;
                    // The new vertex will take index next.Count, because it is appended at the end
                    // of this iteration.
                    int newPosition = next.Count;
                    boundaryProjectionKeys.Add(
                        (key.Item1, newPosition), projection);
                    boundaryProjectionKeys.Add(
                        (key.Item2, newPosition), projection);
                }
                else if (boundaryProfiles.TryGetValue(key, out int tube))
                {
                    // Project the midpoint onto the tube between the two
                    // coaxial profiles: its circle at the axial parameter t
                    // has the interpolated radius.
                    var (first, second) = tubes[tube];
                    var axis = second.Center - first.Center;
                    // With a radius-1 circle at the origin, a radius-2 circle at (0,0,2) and
                    // midpoint (1.2,0,1), this gives t = 0.5, axis point (0,0,1), radius 1.5 and
                    // result (1.5,0,1); clamping keeps t between the two profiles.
                    float t = Mathf.Clamp(
                        (position - first.Center).Dot(axis)
                        / axis.LengthSquared(), 0f, 1f);
                    var projected = first.Center.Lerp(second.Center, t);
                    var offset = position - projected;
                    var normal = axis.Normalized();
                    offset -= normal * offset.Dot(normal);
                    evenPosition = projected + offset.Normalized()
                        * Mathf.Lerp(first.Radius, second.Radius, t);
                }
                else if (level1Corners
                    && geometricControls.TryGetValue(key, out var controls)
                    && controls.Valid)
                {
                    // Cubic midpoint from control points in the corners'
                    // tangent planes, capped by the arc height of the turn.
                    var a = positions[key.Item1];
                    var b = positions[key.Item2];
                    // Each control lies a third of the way along the chord from its end, with the
                    // chord's part along that end's normal removed, which puts it in that end's
                    // tangent plane.
                    var firstControl = (2f * a + b
                        - (b - a).Dot(controls.First) * controls.First) / 3f;
                    var secondControl = (2f * b + a
                        - (a - b).Dot(controls.Second) * controls.Second) / 3f;
                    // The absolute dot keeps turn within 0 to 90 degrees even when one normal is
                    // reversed.
                    float turn = Mathf.Acos(
                        Math.Clamp(Math.Abs(controls.First.Dot(controls.Second)),
                        0f, 1f));
                    // This is the cubic Bezier evaluated at one half.
                    var projected = ((a + 3f * firstControl
                        + 3f * secondControl + b) / 8f);
                    // A circular arc through a and b that turns by this angle rises
                    // (chord/2)·tan(turn/4) above its chord, so a 90-degree turn over a chord of 2
                    // allows about 0.414.
                    evenPosition = position + (projected - position)
                        .LimitLength(a.DistanceTo(b) / 2f
                            * Mathf.Tan(turn / 4f));
                }
                else if (strength > 0f
                    && data.Count == 2
                    && !data.Crease)
                {
                    // Loop's edge-point rule, scaled and capped like the
                    // vertex rule.
                    var loopPosition = (
                        positions[key.Item1] + positions[key.Item2]) * 0.375f
                        + (positions[data.Opposite] + positions[data.OtherOpposite]) * 0.125f;
                    // With strength 1, endpoints (0,0) and (2,0) and opposites (1,1) and (1,-1)
                    // give 0.75 + 0.25 = (1,0), the plain midpoint, so a flat neighbourhood stays
                    // flat.
                    evenPosition = position + ((loopPosition - position) * strength)
                        .LimitLength(maxDisplacement / subdivisions);
                }
                midpoints.Add(key, next.Count);
                next.Add(evenPosition);
            }

            var finer = new List<ModelTriangle>(triangles.Count * 4);
            foreach (var originalFace in triangles)
            {
                var face = originalFace;
                var a = face.A;
                var b = face.B;
                var c = face.C;
                // Unrefined and collapsed faces carry over with their old vertex indexes, which
                // still address the same slots in next.
                if (!face.Refine || a.Vertex == b.Vertex || b.Vertex == c.Vertex
                    || c.Vertex == a.Vertex)
                {
                    finer.Add(face);
                    continue;
                }

                // These lookups succeed because every refinable face registered its non-degenerate
                // edges earlier in this pass.
                var ab = midpoints[a.Vertex < b.Vertex
                    ? (a.Vertex, b.Vertex) : (b.Vertex, a.Vertex)];
                var bc = midpoints[b.Vertex < c.Vertex
                    ? (b.Vertex, c.Vertex) : (c.Vertex, b.Vertex)];
                var ca = midpoints[c.Vertex < a.Vertex
                    ? (c.Vertex, a.Vertex) : (a.Vertex, c.Vertex)];

                // Every auxiliary uses the same edge midpoint.  For a
                // color edge this is exactly a.Color.Lerp(b.Color, 0.5),
                // not a centroid corner value.
                var abCorner = new ModelCorner(
                    ab, (a.Uv + b.Uv) / 2f, a.Color.Lerp(b.Color, 0.5f),
                    Blend(a.Normal, b.Normal), (a.Light + b.Light) / 2f, a.Order);
                var bcCorner = new ModelCorner(
                    bc, (b.Uv + c.Uv) / 2f, b.Color.Lerp(c.Color, 0.5f),
                    Blend(b.Normal, c.Normal), (b.Light + c.Light) / 2f, a.Order);
                var caCorner = new ModelCorner(
                    ca, (c.Uv + a.Uv) / 2f, c.Color.Lerp(a.Color, 0.5f),
                    Blend(c.Normal, a.Normal), (c.Light + a.Light) / 2f, a.Order);

                // The three corner triangles keep the original winding, and the middle one reuses
                // the three edge vertices. Each child inherits flags such as Refine, Tube and
                // Band, so it is split again on the next pass.
                finer.Add(face with { A = a, B = abCorner, C = caCorner });
                finer.Add(face with { A = abCorner, B = b, C = bcCorner });
                finer.Add(face with { A = caCorner, B = bcCorner, C = c });
                finer.Add(face with
                {
                    A = abCorner,
                    B = bcCorner,
                    C = caCorner
                });
            }
            // Adopting the new lists makes the next pass work on the children.
            positions = next;
            triangles = finer;
            projections = boundaryProjectionKeys;
        }

        // Order and light channels are emitted for a surface only when one of its faces carries
        // such data; order is judged by each face's A corner alone.
        output = new SurfaceArrays[surfaces];
        var hasOrder = new bool[surfaces];
        foreach (var face in triangles)
            if (face.A.Order != default)
                hasOrder[face.Surface] = true;

        var hasLight = new bool[surfaces];
        foreach (var face in triangles)
            if (face.A.Light != Vector3.Zero || face.B.Light != Vector3.Zero
                || face.C.Light != Vector3.Zero)
                hasLight[face.Surface] = true;

        // Output is unindexed, with three vertices per face in face order.
        for (int surface = 0; surface < surfaces; surface++)
        {
            var surfacePositions = new List<Vector3>();
            var surfaceNormals = new List<Vector3>();
            var surfaceUvs = new List<Vector2>();
            var surfaceColors = new List<Color>();
            var surfaceLights = hasLight[surface] ? new List<float>() : null;
            var surfaceOrders = hasOrder[surface] ? new List<float>() : null;
            foreach (var face in triangles)
            {
                if (face.Surface != surface)
                    continue;
                var a = positions[face.A.Vertex];
                var b = positions[face.B.Vertex];
                var c = positions[face.C.Vertex];
                var geometric = ((b - a).Cross(c - a)).Normalized();
                surfacePositions.Add(a);
                surfacePositions.Add(b);
                surfacePositions.Add(c);
                // Band corners keep their smoothed normal, flipped to the face's side; all other
                // corners get the flat face normal, which shades them faceted.
                foreach (var corner in new[] { face.A, face.B, face.C })
                    surfaceNormals.Add(face.Band
                        && !corner.Normal.IsZeroApprox()
                        ? corner.Normal
                            * (corner.Normal.Dot(geometric) < 0 ? -1 : 1)
                        : geometric);
                surfaceUvs.Add(face.A.Uv);
                surfaceUvs.Add(face.B.Uv);
                surfaceUvs.Add(face.C.Uv);
                surfaceColors.Add(face.A.Color);
                surfaceColors.Add(face.B.Color);
                surfaceColors.Add(face.C.Color);
                // Light is written as three floats per vertex.
                if (surfaceLights is not null)
                    foreach (var corner in new[] { face.A, face.B, face.C })
                        surfaceLights.AddRange(new[]
                        {
                            corner.Light.X,
                            corner.Light.Y,
                            corner.Light.Z,
                        });
                // Order is written as twelve floats per vertex, all copied from the face's A
                // corner.
                if (surfaceOrders is not null)
                    for (int i = 0; i < 3; i++)
                        surfaceOrders.AddRange(new[]
                        {
                            face.A.Order.A.X,face.A.Order.A.Y,face.A.Order.A.Z,
                            face.A.Order.A.W,face.A.Order.B.X,face.A.Order.B.Y,
                            face.A.Order.B.Z,face.A.Order.B.W,
                            face.A.Order.C.X,face.A.Order.C.Y,face.A.Order.C.Z,
                            face.A.Order.C.W,
                        });
            }

            // A surface index with no faces fails the whole call and discards the arrays built so
            // far.
            if (surfacePositions.Count == 0)
            {
                output = null!;
                return Error.InvalidData;
            }

            output[surface] = new SurfaceArrays(
                surfacePositions.ToArray(),
                surfaceNormals.ToArray(),
                surfaceUvs.ToArray(),
                surfaceColors.ToArray(),
                surfaceLights?.ToArray(),
                surfaceOrders?.ToArray());
        }

        return Error.Ok;
    }

    /// <summary>
    /// Takes each surface's material from the model's existing mesh at the same index, builds the
    /// rounded mesh with them, and returns the Error from ShowRounded for that model and key.
    /// </summary>
    private Error CommitRounded(
        int model, string key, SurfaceArrays[] surfaces)
    {
        var original = ModelMeshes[model];
        var materials = new Material?[surfaces.Length];
        for (int surface = 0; surface < surfaces.Length; surface++)
            materials[surface] = original.SurfaceGetMaterial(surface);
        return ShowRounded(model, key, RoundedMesh(surfaces, materials));
    }

}
