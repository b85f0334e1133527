/*
 * Builds triangle data from mesh surfaces and, on request, a cached rounded version of one model's
 * mesh. Collect gathers the surfaces of an ArrayMesh and hands them to Weld. Weld validates each
 * surface, merges corners that share an identical position into one shared position index, and
 * emits one triangle plus one eligibility flag per three corners. BuildRounded skips all work when
 * the cached entry for the model already carries the requested key. Otherwise it collects, refines
 * and commits the result. Blend merges two directions, treating opposite-facing ones as the same
 * axis.
 */
using System.Collections.Generic;
using Godot;

namespace CalnoDex.World;

public partial class FieldScene : Node3D
{
    static Error Weld(SurfaceSource[] surfaces,
        out List<Vector3> positions, out List<ModelTriangle> triangles,
        out List<bool> eligible)
    {
        positions = [];
        triangles = [];
        eligible = [];
        // Maps each exact position to its index in positions. Only positions that compare exactly
        // equal are merged, even across surfaces.
        var cells = new Dictionary<Vector3, int>();
        for (var s = 0; s < surfaces.Length; s++)
        {
            var (srcPositions, srcUvs, srcColors, srcIndices, smooth,
                srcNormals, srcOrderCorners
            ) = surfaces[s];
            // Normals hold 3 floats per vertex and order corners hold 12, so 4 positions need
            // exactly 12 normal floats and 48 order-corner floats.
            if ((srcNormals != null &&
                    srcNormals.Length != srcPositions.Length * 3) ||
                    (srcOrderCorners != null &&
                    srcOrderCorners.Length != srcPositions.Length * 12))
                return Error.FileCorrupt;
            // Without an index array, the vertices are read in order as a flat triangle list.
            var count = srcIndices != null ?
                srcIndices.Length : srcPositions.Length;
            // Partial triangles are rejected; for example, 7 indices gives 7 % 3 = 1 and fails.
            if (count % 3 != 0 ||
                    srcUvs.Length != srcPositions.Length ||
                    srcColors != null &&
                    srcColors.Length != srcPositions.Length)
                return Error.FileCorrupt;
            var corners = new ModelCorner[3];
            for (var v = 0; v < count; v++)
            {
                var id = srcIndices != null ? srcIndices[v] : v;
                // The unsigned cast also sends negative indices out of range, so a single check
                // catches both ends.
                if ((uint)id >= srcPositions.Length ||
                        !srcPositions[id].IsFinite() ||
                        !srcUvs[id].IsFinite())
                    return Error.FileCorrupt;
                // The first corner at a new position gets the next index; later corners at that
                // exact point reuse it.
                if (!cells.TryGetValue(srcPositions[id], out var p))
                {
                    p = positions.Count;
                    cells[srcPositions[id]] = p;
                    positions.Add(srcPositions[id]);
                }
                var orderCorners = srcOrderCorners != null ?
                        new ModelOrderCorners(
                            new Vector4(
                                srcOrderCorners[id * 12],
                                srcOrderCorners[id * 12 + 1],
                                srcOrderCorners[id * 12 + 2],
                                srcOrderCorners[id * 12 + 3]),
                            new Vector4(
                                srcOrderCorners[id * 12 + 4],
                                srcOrderCorners[id * 12 + 5],
                                srcOrderCorners[id * 12 + 6],
                                srcOrderCorners[id * 12 + 7]),
                            new Vector4(
                                srcOrderCorners[id * 12 + 8],
                                srcOrderCorners[id * 12 + 9],
                                srcOrderCorners[id * 12 + 10],
                                srcOrderCorners[id * 12 + 11]))
                        : default;
                // The buffer is overwritten by slot v % 3, so each triangle uses only its own
                // three corners.
                corners[v % 3] = new ModelCorner(p, srcUvs[id],
                    srcColors != null ? srcColors[id] : Colors.White,
                    default,
                    srcNormals != null ?
                        new Vector3(srcNormals[id * 3],
                            srcNormals[id * 3 + 1],
                            srcNormals[id * 3 + 2]) : default,
                    orderCorners);
                if (v % 3 == 2)
                {
                    // The surface number s travels with the triangle, and the surface's smooth
                    // flag doubles as its eligibility.
                    triangles.Add(new ModelTriangle(corners[0],
                        corners[1], corners[2], s, smooth, -1, false));
                    eligible.Add(smooth);
                }
            }
        }
        return Error.Ok;
    }

    Error Collect(ArrayMesh source, out List<Vector3> positions,
        out List<ModelTriangle> triangles,
        out List<bool> eligible)
    {
        positions = [];
        triangles = [];
        eligible = [];
        // On failure the out lists stay empty rather than partly filled.
        var err = Gather(source, out var surfaces);
        if (err != Error.Ok) return err;
        return Weld(surfaces, out positions, out triangles, out eligible);
    }

    Error BuildRounded(int model, int subdivisions, float strength,
        float maxDisplacement, float creaseAngleDegrees,
        ModelCurvatureReport report, string key)
    {
        // A missing entry yields the default, whose null Mesh forces a rebuild.
        _roundedModels.TryGetValue(model, out var current);
        // A different key, such as changed refinement settings, invalidates the cache.
        if (current.Mesh != null && current.Key == key) return Error.Ok;
        var source = ModelMeshes[model];
        var err = Collect(source, out var positions, out var triangles,
            out var eligible);
        if (err != Error.Ok) return err;
        err = RefineRounded(positions, triangles,
            source.GetSurfaceCount(), subdivisions, strength,
            maxDisplacement, creaseAngleDegrees, report,
            out var mesh);
        return err == Error.Ok ?
            CommitRounded(model, key, mesh) : err;
    }

    static Vector3 Blend(Vector3 first, Vector3 second)
    {
        // Flipping an opposing direction keeps the two from cancelling. For example, (1,0,0) and
        // (-1,0,0) become (1,0,0) + (1,0,0) = (2,0,0), which normalizes to (1,0,0).
        var direction = first +
            (first.Dot(second) < 0f ? -second : second);
        // A near-zero sum cannot be normalized, so first is returned unchanged.
        return direction.IsZeroApprox() ?
            first : direction.Normalized();
    }
}
