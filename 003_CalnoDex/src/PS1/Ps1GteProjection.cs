using System;
using System.Numerics;

namespace CalnoDex.PS1;

/// <summary>The console's geometry unit projection, and the GPU's limit on how large a triangle it draws.</summary>
public static class Ps1GteProjection
{
	/// <summary>
	/// Projects a view-space point to the screen as the geometry unit does, and back to the
	/// view-space point that screen spot stands for at the nearest depth.
	/// </summary>
	public static (Vector2, Vector3) Project(Vector3 local, float projection, float least, float nearest)
	{
		// Depth is the distance in front of the camera, so view-space Z is negated; a point behind
		// the camera has negative depth before the clamps below.
		float depth = -local.Z;
		// Dividing by a depth below the floor would blow the screen point up, so the projection
		// uses at least the least depth.
		float clamped = Math.Max(depth, least);
		// Horizontal gets a 9/8 stretch before clamping; the clamp bounds are not symmetric about
		// zero, so a far-left point can reach -1184 but a far-right one only 863.
		var screen = new Vector2(Math.Clamp(projection * local.X * 9f / 8f / clamped, -1184f, 863f),
			Math.Clamp(projection * -local.Y / clamped, -1136f, 911f));
		// The back-projection uses its own floor, so the returned view point can sit at a
		// different depth from the one the screen point was computed with.
		float near = Math.Max(depth, nearest);
		// This inverts the 9/8 stretch and the Y flip, so for a point already past both floors and
		// inside the screen clamps the result is the input point again.
		return (screen, new Vector3(screen.X * 8f / 9f / projection * near, -screen.Y / projection * near, -near));
	}

	/// <summary>A triangle spanning more than the GPU's 1023x511 drawing limits is dropped.</summary>
	public static bool GpuDrops(Vector2 a, Vector2 b, Vector2 c) =>
		Math.Max(a.X, Math.Max(b.X, c.X)) - Math.Min(a.X, Math.Min(b.X, c.X)) > 1023f
		|| Math.Max(a.Y, Math.Max(b.Y, c.Y)) - Math.Min(a.Y, Math.Min(b.Y, c.Y)) > 511f;
}
