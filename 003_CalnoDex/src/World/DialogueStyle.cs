using System;
using Godot;

namespace CalnoDex.World;

public readonly record struct DialogueStyle(
	Vector2 Position,
	Vector2 Size,
	Vector2 TextPadding,
	bool Frameless = false,
	bool ShowPortrait = true,
	bool PortraitRight = false,
	string PortraitActor = null,
	bool DismissOnConfirm = true,
	bool Wrap = true,
	HorizontalAlignment Alignment = HorizontalAlignment.Left,
	DialogueShape Shape = null,
	int ShapeTicks = 1) {
	public static DialogueStyle Default => new(
		new Vector2(16, 136),
		new Vector2(288, 68),
		new Vector2(8, 8));
}

/// <summary>
/// A shape for the dialogue box: points, the polygons filled between them and the edges outlined.
/// </summary>
/// <remarks>
/// <c>Polygons</c> and <c>Edges</c> index into <c>Points</c>. A four-point polygon is filled in the
/// order <c>0 1 3 2</c>. <c>Paper</c> textures the panels, sampled at the point's position divided by
/// <c>PaperPeriod</c>; <c>Shadow</c> offsets the black shadow drawn under every panel, and
/// <c>Outline</c> colours the edges.
/// </remarks>
public sealed record DialogueShape(
	Vector2[] Points,
	int[][] Polygons,
	(int, int)[] Edges,
	Texture2D Paper,
	float PaperPeriod,
	Color Outline,
	Vector2 Shadow);

/// <summary>
/// Draws a <see cref="DialogueShape"/>, since plain controls are rectangles.
/// </summary>
/// <remarks>
/// The shape grows from nothing to full size over <c>Ticks</c> steps, or shrinks back while
/// <c>Closing</c>, scaled about the box's centre with an eased curve.
/// </remarks>
public partial class DialogueShapeView : Control {
	/// <summary>The selected box's shape.</summary>
	public required DialogueShape Shape;
	/// <summary>
	/// The box it was shaped for. The shape scales about the centre of its size, and its position
	/// offsets the paper texture.
	/// </summary>
	public Rect2 Box;
	/// <summary>
	/// Ticks out of how many; at <c>Ticks</c> the shape is full size.
	/// </summary>
	public int Ticks = 1, Tick;
	/// <summary>
	/// <see langword="true"/> while the shape is shrinking back; <see cref="Step"/> counts down and
	/// <see cref="Closed"/> reports the end.
	/// </summary>
	public bool Closing;
	/// <summary>Fully grown and not closing.</summary>
	public bool Open => !Closing && Tick >= Ticks;
	/// <summary>Closing and shrunk back to nothing.</summary>
	public bool Closed => Closing && Tick <= 0;
	/// <summary>
	/// Draws the shadows, then the paper-textured panels, then the outline edges, all scaled by the
	/// eased progress of <c>Tick</c> out of <c>Ticks</c>.
	/// </summary>
	public override void _Draw() {
		// Progress from 0 to 1; Ticks must be non-zero here, which Retime keeps by clamping to at
		// least 1. For example, tick 2 of 4 gives 0.5.
		float scale = (float) Tick / Ticks;
		// Quarter sine eases out, so growth is fast at first and slows near full size. For
		// example, 0.5 becomes about 0.707.
		scale = Mathf.Sin(scale * Mathf.Pi / 2);
		// At tick zero nothing is drawn, so a fully shrunk box leaves no stray shadow or outline.
		if (scale <= 0) return;
		Vector2 centre = Box.Size / 2;
		// Points are scaled about the box centre, so the shape grows outward from the middle
		// rather than from the corner.
		Vector2 Place(int index) => centre + (Shape.Points[index] - centre) * scale;
		foreach (var polygon in Shape.Polygons) { // shadows under, all of them
			var pts = new Vector2[polygon.Length];
			for (int q = 0; q < polygon.Length; q++) pts[q] = Place(polygon[q]) + Shape.Shadow;
			// Shadows are drawn in a pass of their own, before any panel, so no shadow can cover a
			// neighbouring panel.
			DrawColoredPolygon(Fan(pts), Colors.Black);
		}
		foreach (var polygon in Shape.Polygons) { // then panels, so each shadow shows only at its sides
			var pts = new Vector2[polygon.Length];
			var uvs = new Vector2[polygon.Length];
			for (int q = 0; q < polygon.Length; q++) {
				pts[q] = Place(polygon[q]);
				// Adding the box position keeps the paper grain fixed to the screen, so boxes at
				// different places sample different parts of the texture.
				uvs[q] = (pts[q] + Box.Position) / Shape.PaperPeriod;
			}
			DrawPolygon(Fan(pts), new[] { Colors.White }, Fan(uvs), Shape.Paper);
		}
		foreach (var (start, end) in Shape.Edges) // on top
			DrawLine(Place(start), Place(end), Shape.Outline, 1);
	}
	/// <summary>
	/// Changes the tick count, keeping the current tick in proportion to it.
	/// </summary>
	public void Retime(int ticks) {
		ticks = Math.Max(1, ticks);
		// Rounds up so a box that has started growing never drops back to tick zero. For example,
		// tick 1 of 4 retimed to 2 gives tick 1.
		Tick = (int) MathF.Ceiling((float) (Tick * ticks) / Ticks);
		Ticks = ticks;
	}
	/// <summary>
	/// One tick and a redraw, appearing or shrinking per <see cref="Closing"/>.
	/// </summary>
	public void Step() {
		// Clamped at both ends, so extra steps after Open or Closed leave the tick unchanged.
		Tick = Closing ? Math.Max(0, Tick - 1) : Math.Min(Ticks, Tick + 1);
		QueueRedraw();
	}
	/// <summary>
	/// The points run as two rows of two, so 0 1 3 2 walks the rim without the edges crossing.
	/// </summary>
	static Vector2[] Fan(Vector2[] points) => // four-point polygons are filled in 0 1 3 2 order
		points.Length == 4 ? new[] { points[0], points[1], points[3], points[2] } : points;
}
