/*
 * Screen-scale settings read from JSON, a polygon footprint with an optional height plane, and a
 * rig pose step record. Load rejects unknown keys and out-of-range values with ArgumentException,
 * and Intersects projects a 3D point onto X/Z before testing it with Contains.
 */
using System;
using System.Text.Json;
using Godot; using Godot.Collections;

namespace CalnoDex.World;

public readonly record struct ModelScreenScale(double PixelsPerUnit,
	Vector2 ReferenceSize, double DepthQuantum = 0, double FocalQuantum = 0,
	double InverseQuantum = 0, double ScaleQuantum = 0) {
	/// <summary>
	/// The scale and both reference dimensions must be positive; the four quanta may be zero. Every
	/// value must be finite and fit in a float.
	/// </summary>
	public bool IsValid =>
		double.IsFinite(PixelsPerUnit) && PixelsPerUnit > 0 &&
		PixelsPerUnit <= float.MaxValue && ReferenceSize.IsFinite() &&
		ReferenceSize.X > 0 && ReferenceSize.Y > 0 &&
		double.IsFinite(DepthQuantum) && DepthQuantum >= 0 &&
		DepthQuantum <= float.MaxValue && double.IsFinite(FocalQuantum) &&
		FocalQuantum >= 0 && FocalQuantum <= float.MaxValue &&
		double.IsFinite(InverseQuantum) && InverseQuantum >= 0 &&
		InverseQuantum <= float.MaxValue && double.IsFinite(ScaleQuantum) &&
		ScaleQuantum >= 0 && ScaleQuantum <= float.MaxValue;

	public static ModelScreenScale Load(JsonElement source) {
		// actor and enabled are allowed here but never read. reference_size and pixels_per_unit
		// are required, because GetProperty throws when they are absent; the quanta default to 0.
		foreach (var property in source.EnumerateObject())
			if (property.Name is not ("actor" or "enabled" or "pixels_per_unit" or
				"inverse_quantum" or "reference_size" or "depth_quantum" or
				"focal_quantum" or "scale_quantum"))
				throw new ArgumentException("Unknown model screen scale property: " +
					property.Name);
		var dimensions = source.GetProperty("reference_size");
		if (dimensions.GetArrayLength() != 2)
			throw new ArgumentException("A model screen scale needs two reference dimensions.");
		var result = new ModelScreenScale(source.GetProperty("pixels_per_unit").GetDouble(),
			new(dimensions[0].GetSingle(), dimensions[1].GetSingle()),
			source.TryGetProperty("depth_quantum", out var depth) ? depth.GetDouble() : 0,
			source.TryGetProperty("focal_quantum", out var focal) ? focal.GetDouble() : 0,
			source.TryGetProperty("inverse_quantum", out var inverse) ?
				inverse.GetDouble() : 0, source.TryGetProperty("scale_quantum", out var scale) ?
				scale.GetDouble() : 0);
		return result.IsValid ? result :
			throw new ArgumentException("Invalid model screen scale.");
	}
}

public sealed class PolygonRegion {
	private readonly Vector2[] _vertices;
	public float? PlaneHeight { get; }

	public PolygonRegion(ReadOnlySpan<Vector2> vertices,
		float? planeHeight = null) {
		if (vertices.Length < 3 || planeHeight is float plane &&
			!float.IsFinite(plane))
			throw new ArgumentException("Invalid polygon region.");
		foreach (var vertex in vertices)
			if (!vertex.IsFinite())
				throw new ArgumentException(
					"A polygon region has a nonfinite corner.");
		// The span is copied, so later changes to the caller's buffer leave the region unchanged.
		_vertices = vertices.ToArray();
		PlaneHeight = planeHeight;
	}

	public bool Contains(Vector2 point) {
		if (!point.IsFinite())
			return false;
		var inside = false;
		// Even-odd ray casting over each edge, starting with the closing edge from the last vertex
		// to the first.
		for (int index = 0, previous = _vertices.Length - 1;
			index < _vertices.Length; previous = index++) {
			var start = _vertices[previous];
			var end = _vertices[index];
			var cross = Math.Abs(((double)end.X - start.X) * (point.Y - start.Y) -
				((double)end.Y - start.Y) * (point.X - start.X));
			// Points on an edge count as inside. In the square (0,0),(2,0),(2,2),(0,2), the point
			// (1,0) gives cross 0 on the bottom edge and lies within that edge's bounds.
			if (cross <= 0.000001 && point.X >= Math.Min(start.X, end.X) &&
				point.X <= Math.Max(start.X, end.X) &&
				point.Y >= Math.Min(start.Y, end.Y) &&
				point.Y <= Math.Max(start.Y, end.Y))
				return true;
			// The straddle test rules out horizontal edges, so the division never divides by zero.
			// For point (1,1), edge (2,0)-(2,2) crosses at x=2>1 and toggles once, so the point is
			// inside.
			if (start.Y > point.Y != end.Y > point.Y && point.X <
				((double)end.X - start.X) * (point.Y - start.Y) / (end.Y - start.Y) +
				start.X) inside = !inside;
		}
		return inside;
	}

	/// <summary>
	/// With a plane, the span must strictly enclose it: plane 5, Y 4, height 2 gives 4&lt;5&lt;6.
	/// </summary>
	public bool Intersects(Vector3 point, float height) =>
		point.IsFinite() && float.IsFinite(height) && height >= 0 &&
		(PlaneHeight is not float plane || point.Y < plane && plane < point.Y + height) &&
		Contains(new(point.X, point.Z));
}

public readonly record struct RigPoseStep(string Target, float Ticks,
	float Limit, bool Relative, EulerOrder Order);
