/*
 * Declares the data an effect renderer works with: immutable triangle and camera values, a mutable
 * per-effect state object, and a context of lookup tables and callbacks. Nothing here has
 * behaviour; state is changed in place while the context's delegates supply record lookups, page
 * sizes and random numbers.
 */
using System.Numerics;
using System.Text.Json;

namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// Each corner, suffixed a, b or c, has a position, a texture coordinate and a four-component
/// colour; Pull and Layer may be omitted and default to zero.
/// </summary>
public readonly record struct EffectTriangle(
    int Texture,
    int Mode,
    Vector3 A,
    Vector3 B,
    Vector3 C,
    Vector2 Ua,
    Vector2 Ub,
    Vector2 Uc,
    Vector4 Ca,
    Vector4 Cb,
    Vector4 Cc,
    float Pull = 0f,
    int Layer = 0);

public readonly record struct EffectCamera(Vector3 Position, Vector3 Forward, float FovDegrees,
    float VisibleLines);

/// <summary>
/// A mutable reference type whose public fields are written directly, so nothing here keeps them
/// consistent.
/// </summary>
public sealed class EffectRendererState
{
    public string Kind = "";
    public int[] Emitter = [];
    public bool Alive = true;
    public int Lifetime;
    public int Age;
    /// <summary>
    /// Record starts at -1, unlike the integer fields that default to 0.
    /// </summary>
    public int Record = -1;
    public int Param;
    public int Table;
    public int[] Factors = [];
    /// <summary>
    /// These lists are readonly references that can be filled or cleared but not replaced.
    /// </summary>
    public readonly List<Vector3[]> Splines = [];
    public readonly List<EffectTrailState> Trails = [];
    public int[] Fade = [];
    public readonly List<EffectTriangle> Triangles = [];
    public int Program;
    public int Pc;
    public int TimeLeft;
    public int Radius;
    public int RadiusSpeed;
    public int Height;
    public int HeightSpeed;
    public int Angle;
    public int XSpacing;
    public int XSpeed;
    public int ZSpacing;
    public int ZSpeed;
    public int XPhase;
    public int ZPhase;
    public int UScroll;
    public int VScroll;
    public Vector3 Rotation;
    public int Repick;
}

/// <summary>
/// Every property is required and init-only, so each must be set in the object initializer and
/// stays fixed afterwards.
/// </summary>
public sealed class EffectRendererContext
{
    public required IReadOnlyList<int[]> Curves { get; init; }
    public required int[][][] Frames { get; init; }
    public required uint[][] Programs { get; init; }
    public required Func<int, int> RecordBlend { get; init; }
    public required Func<int, int[]> RecordRect { get; init; }
    public required Vector2 AtlasSize { get; init; }
    public required IReadOnlyList<int[]> StandardColours { get; init; }
    public required IReadOnlyDictionary<string, int> Pages { get; init; }
    public required Func<int, Vector2> PageSize { get; init; }
    public required Func<int, int, int> RandomRange { get; init; }
    public required Func<float> RandomFloat { get; init; }
}
