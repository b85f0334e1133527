/*
 * Holds a vertex-lighting setup: a back vector, directions with matching colours, and step and
 * limit settings.
 */
using Godot;
using System;

namespace CalnoDex.World;

public sealed record VertexLight(
    Vector3 Back,
    Vector3[] Directions,
    Vector3[] Colours,
    float NormalSteps = default,
    float ShadeSteps = default,
    float ShadeLimit = float.MaxValue)
{
    /// <summary>
    /// Accepts at most three directions with one colour each, finite vectors, finite non-negative
    /// step counts and a positive ShadeLimit.
    /// </summary>
    public bool IsValid => Directions is { } directions && Colours is not null
        && directions.Length <= 3 && Colours.Length == directions.Length && Back.IsFinite()
        && Array.TrueForAll(directions, direction => direction.IsFinite()) && Array.TrueForAll(Colours, colour => colour.IsFinite())
        && float.IsFinite(NormalSteps) && NormalSteps >= 0 && float.IsFinite(ShadeSteps) && ShadeSteps >= 0
        && !float.IsNaN(ShadeLimit) && ShadeLimit > 0;
}
