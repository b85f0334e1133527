/*
 * Turns one mesh into drifting shrapnel. A burst assigns each vertex of every non-indexed surface
 * to a fragment with an integer centre and direction. ModelFragments animates those fragments with
 * integer fixed-point physics. Start checks the burst against the mesh, stores each vertex as an
 * offset from its fragment centre, seeds a linear congruential generator and draws each fragment's
 * speed and spins from the burst's 256-entry tables. Each Advance call then integrates positions,
 * angles and gravity and rebuilds the ArrayMesh from the rotated and moved offsets until the
 * lifetime runs out.
 */
using System;
using Godot;

namespace CalnoDex.World;

/// <summary>Compiled drifting shrapnel of one source model, by triangle-sized whole-cell pieces.</summary>
public sealed class ModelFragmentBurst
{
    /// <summary>
    /// For each mesh surface, one fragment index per vertex; IsValid requires every index to fall
    /// inside Centres.
    /// </summary>
    public required int[][] Surfaces { get; init; }
    /// <summary>
    /// Fragment centres in integer units; multiplying by Unit gives mesh-space positions.
    /// </summary>
    public required Vector3I[] Centres { get; init; }
    public required Vector3I[] Directions { get; init; }
    public required Vector3 Unit { get; init; }
    public required Vector3 AngleScale { get; init; }
    public int Gravity { get; init; }
    public int Lifetime { get; init; }
    /// <summary>
    /// Speeds and Spins must hold exactly 256 entries, because each is indexed by one Draw result.
    /// </summary>
    public required int[] Speeds { get; init; }
    public required int[] Spins { get; init; }

    /// <summary>
    /// Null tables fail the pattern checks rather than throwing, so Start can reject them before
    /// indexing.
    /// </summary>
    public bool IsValid => Surfaces is { Length: > 0 }
        && Centres is { Length: > 0 }
        && Directions is not null && Directions.Length == Centres.Length
        && Unit.IsFinite() && AngleScale.IsFinite() && Lifetime >= 0
        && Speeds is { Length: 256 }
        && Spins is { Length: 256 }
        && Array.TrueForAll(Surfaces, surface => surface is not null
            && Array.TrueForAll(surface, fragment => (uint)fragment < (uint)Centres.Length));
}

/// <summary>Own mesh-surface shards of a removed/replaced model, sharing its imported materials.</summary>
public sealed partial class ModelFragments : MeshInstance3D
{
    /// <summary>
    /// Per surface and per vertex: the position relative to its fragment's scaled centre, and the
    /// source normals, UVs and colours reused on every rebuild.
    /// </summary>
    Vector3[][] _offsets = Array.Empty<Vector3[]>(), _normals = Array.Empty<Vector3[]>();
    Vector2[][] _uv = Array.Empty<Vector2[]>();
    Color[][] _colors = Array.Empty<Color[]>();
    Material[] _materials = Array.Empty<Material>();
    /// <summary>
    /// Per-fragment positions in Q16 fixed point (integer units shifted left by 16), and the
    /// velocities added to them each tick.
    /// </summary>
    long[] _x = Array.Empty<long>(), _y = Array.Empty<long>(), _z = Array.Empty<long>();
    long[] _vx = Array.Empty<long>(), _vy = Array.Empty<long>(), _vz = Array.Empty<long>();
    /// <summary>
    /// Per-fragment accumulated angles and the spin steps added to them each tick; AngleScale is
    /// applied only in Present.
    /// </summary>
    int[] _ax = Array.Empty<int>(), _ay = Array.Empty<int>(), _az = Array.Empty<int>();
    int[] _sx = Array.Empty<int>(), _sy = Array.Empty<int>(), _sz = Array.Empty<int>();
    ModelFragmentBurst? _burst;
    int _remaining;
    uint _random;

    public int Remaining => _remaining;

    int Draw()
    {
        // Linear congruential step; the return keeps eight bits starting at bit 16, so it always
        // lies in 0 to 255.
        _random = _random * 1103515245u + 12345u;
        return (int)_random >>> 16 & 32767 & byte.MaxValue;
    }

    // Integer 2^-12 drift per tick for the high-precision Q16 position accumulator.
    internal static long Apply(int direction, int magnitude) =>
        (long)direction * (magnitude >> 15) * 8L + ((long)direction * (magnitude & 32767) >> 12);

    /// <summary>Spawn every shard of the burst as a top-level replica of its source frame.</summary>
    internal Error Start(ModelFragmentBurst burst, Mesh source, Func<int, Material> material,
        Transform3D frame, int seed)
    {
        // An invalid burst, a surface count that differs from the mappings, or a non-finite frame
        // rejects the call with InvalidParameter.
        if (!burst.IsValid || source.GetSurfaceCount() != burst.Surfaces.Length || !frame.IsFinite())
        {
            return Error.InvalidParameter;
        }
        int fragments = burst.Centres.Length;
        int surfaces = burst.Surfaces.Length;
        _offsets = new Vector3[surfaces][]; _normals = new Vector3[surfaces][];
        _uv = new Vector2[surfaces][]; _colors = new Color[surfaces][]; _materials = new Material[surfaces];
        for (int surface = 0; surface < surfaces; surface++)
        {
            using var arrays = source.SurfaceGetArrays(surface);
            var vertices = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            var mapping = burst.Surfaces[surface];
            // Each vertex maps to exactly one fragment, so the surface must be a plain vertex list
            // with no index array and one mapping entry per vertex.
            if (vertices.Length != mapping.Length || arrays[(int)Mesh.ArrayType.Index].VariantType != Variant.Type.Nil)
            {
                return Error.InvalidParameter;
            }
            _offsets[surface] = new Vector3[vertices.Length];
            for (int vertex = 0; vertex < vertices.Length; vertex++)
            {
                // Offsets are stored relative to the fragment centre so that Present can rotate
                // each vertex about its own fragment.
                _offsets[surface][vertex] = vertices[vertex] - (Vector3)burst.Centres[mapping[vertex]] * burst.Unit;
            }
            _normals[surface] = arrays[(int)Mesh.ArrayType.Normal].AsVector3Array();
            _uv[surface] = arrays[(int)Mesh.ArrayType.TexUV].AsVector2Array();
            _colors[surface] = arrays[(int)Mesh.ArrayType.Color].AsColorArray();
            // Normals, UVs and colours must each match the vertex count, because Present passes
            // them alongside the rebuilt vertices.
            if (_normals[surface].Length != vertices.Length || _uv[surface].Length != vertices.Length
                || _colors[surface].Length != vertices.Length)
            {
                return Error.InvalidParameter;
            }
            _materials[surface] = material(surface);
        }
        // The same seed reproduces the same burst, because the draws happen in a fixed order:
        // speed first, then the three spins, for each fragment in turn.
        _burst = burst; _random = unchecked((uint)seed); _remaining = burst.Lifetime;
        _x = new long[fragments]; _y = new long[fragments]; _z = new long[fragments];
        _vx = new long[fragments]; _vy = new long[fragments]; _vz = new long[fragments];
        _ax = new int[fragments]; _ay = new int[fragments]; _az = new int[fragments];
        _sx = new int[fragments]; _sy = new int[fragments]; _sz = new int[fragments];
        for (int fragment = 0; fragment < fragments; fragment++)
        {
            var origin = burst.Centres[fragment];
            var direction = burst.Directions[fragment];
            // Centres become Q16 positions. Angles start at zero in the freshly allocated arrays.
            _x[fragment] = (long)origin.X << 16;
            _y[fragment] = (long)origin.Y << 16;
            _z[fragment] = (long)origin.Z << 16;
            int speed = burst.Speeds[Draw()];
            _vx[fragment] = Apply(direction.X, speed);
            _vy[fragment] = Apply(direction.Y, speed);
            _vz[fragment] = Apply(direction.Z, speed);
            _sx[fragment] = burst.Spins[Draw()];
            _sy[fragment] = burst.Spins[Draw()];
            _sz[fragment] = burst.Spins[Draw()];
        }
        // TopLevel makes the node ignore its parent's transform, so the shards keep the given
        // frame.
        TopLevel = true;
        GlobalTransform = frame;
        Mesh = new ArrayMesh();
        Present();
        return Error.Ok;
    }

    /// <summary>One tick of drift, spin and gravity, then present.
    /// Returns false without presenting once the lifetime has run out.</summary>
    public bool Advance()
    {
        for (int fragment = 0; fragment < _x.Length; fragment++)
        {
            _x[fragment] += _vx[fragment];
            _y[fragment] += _vy[fragment];
            _z[fragment] += _vz[fragment];
            _ax[fragment] += _sx[fragment];
            _ay[fragment] += _sy[fragment];
            _az[fragment] += _sz[fragment];
            // Gravity is added after the position step, so it first moves a fragment on the next
            // tick.
            _vy[fragment] += _burst!.Gravity;
        }
        // With Lifetime 2, successive calls return true, true, then false. The final call still
        // integrates state but does not rebuild the mesh.
        if (--_remaining < 0)
        {
            return false;
        }
        Present();
        return true;
    }

    /// <summary>
    /// The arithmetic shift floors, so -1.5 units (-98304) gives -2, and drawn shards move only in
    /// whole Unit steps.
    /// </summary>
    public Vector3I FragmentPosition(int fragment) =>
        new((int)(_x[fragment] >> 16),
            (int)(_y[fragment] >> 16),
            (int)(_z[fragment] >> 16));

    /// <summary>
    /// Raw integer angles, before AngleScale is applied.
    /// </summary>
    public Vector3I FragmentAngles(int fragment) => new(_ax[fragment], _ay[fragment], _az[fragment]);

    void Present()
    {
        var mesh = (ArrayMesh)Mesh;
        // The mesh is rebuilt from scratch each tick. Surfaces are re-added in source order, so
        // each index matches its stored material.
        mesh.ClearSurfaces();
        int fragments = _x.Length;
        var positions = new Vector3[fragments];
        var bases = new Basis[fragments];
        for (int fragment = 0; fragment < fragments; fragment++)
        {
            positions[fragment] = (Vector3)FragmentPosition(fragment) * _burst!.Unit;
            // Each fragment's basis is computed once and shared by all of its vertices.
            bases[fragment] = Basis.FromEuler(new Vector3(
                _ax[fragment] * _burst.AngleScale.X,
                _ay[fragment] * _burst.AngleScale.Y,
                _az[fragment] * _burst.AngleScale.Z), EulerOrder.Xyz);
        }
        for (int surface = 0; surface < _offsets.Length; surface++)
        {
            var indexes = _burst!.Surfaces[surface];
            var offsets = _offsets[surface];
            var vertices = new Vector3[offsets.Length];
            var normals = new Vector3[offsets.Length];
            for (int vertex = 0; vertex < offsets.Length; vertex++)
            {
                int fragment = indexes[vertex];
                vertices[vertex] = positions[fragment] + bases[fragment] * offsets[vertex];
                // Normals are rotated but not translated, which matches the fragment's rigid
                // motion.
                normals[vertex] = bases[fragment] * _normals[surface][vertex];
            }
            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Mesh.ArrayType.Max);
            arrays[(int)Mesh.ArrayType.Vertex] = vertices;
            arrays[(int)Mesh.ArrayType.Normal] = normals;
            arrays[(int)Mesh.ArrayType.TexUV] = _uv[surface];
            arrays[(int)Mesh.ArrayType.Color] = _colors[surface];
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            // No material is set on a surface whose callback returned null.
            if (_materials[surface] is not null)
            {
                mesh.SurfaceSetMaterial(surface, _materials[surface]);
            }
        }
    }
}
