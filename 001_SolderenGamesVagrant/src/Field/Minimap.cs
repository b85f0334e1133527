using System.Numerics;
using System.Text.Json.Nodes;
using CalnoDex.Display;
using CalnoDex.Imaging;

namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// The minimap's room table. Vertices are stored as [x][y][z]. Lines and edges are pairs of
/// vertex indices, quads are quadruples and triangles are triples. Markers hold a vertex
/// index, a type flag and a gate flag.
/// </summary>
public sealed record MinimapRoomData(bool Current, Vector3[] Vertices,
	(int I, int J)[] Lines, (int I, int J)[] Edges,
	(int A, int B, int C, int D)[] Quads, (int A, int B, int C)[] Triangles,
	(int Vertex, int Flag, int Motility)[] Markers)
{
	public static void LoadRoomsFromJson(JsonArray rooms, ICollection<(int Zone, int Map)> visited,
		List<MinimapRoomData> output)
	{
		// The list is cleared first, so a null array leaves no rooms at all.
		output.Clear();
		if (rooms is null)
		{
			return;
		}

		for (int k = 0; k < rooms.Count; k++)
		{
			if (rooms[k] is not JsonObject o)
			{
				continue;
			}

			// Missing zone or map values count as 0 in the visited lookup.
			if (k != 0 && !visited.Contains(((int?)o["zone"] ?? 0, (int?)o["map"] ?? 0)))
			{
				continue;        // a room other than the first is drawn only when visited
			}

			JsonArray vertices = o["vertices"] as JsonArray;
			Vector3[] points = new Vector3[vertices?.Count ?? 0];
			for (int j = 0; j < points.Length; j++)
			{
				JsonArray p = vertices[j] as JsonArray;
				// Missing or non-numeric coordinates become 0, so a short vertex still yields a
				// point.
				points[j] = new Vector3{ X = Coord(p, 0), Y = Coord(p, 1), Z = Coord(p, 2) };
			}

			JsonArray quads = o["quads"] as JsonArray;
			(int, int, int, int)[] parsedQuads = new(int, int, int, int)[quads?.Count ?? 0];
			for (int j = 0; j < parsedQuads.Length; j++)
			{
				JsonArray q = quads[j] as JsonArray;
				parsedQuads[j] = ((int?)q?[0] ?? 0, (int?)q?[1] ?? 0, (int?)q?[2] ?? 0, (int?)q?[3] ?? 0);
			}

			JsonArray triangles = o["triangles"] as JsonArray;
			(int, int, int)[] parsedTriangles = new (int, int, int)[triangles?.Count ?? 0];
			for (int j = 0; j < parsedTriangles.Length; j++)
			{
				JsonArray t = triangles[j] as JsonArray;
				parsedTriangles[j] = ((int?)t?[0] ?? 0, (int?)t?[1] ?? 0, (int?)t?[2] ?? 0);
			}

			JsonArray markers = o["markers"] as JsonArray;
			(int, int, int)[] parsedMarkers = new (int, int, int)[markers?.Count ?? 0];
			for (int j = 0; j < parsedMarkers.Length; j++)
			{
				JsonArray m = markers[j] as JsonArray;
				// Element 1 of each marker array is never read; elements 0, 2 and 3 fill vertex,
				// flag and gate.
				parsedMarkers[j] = ((int?)m?[0] ?? 0, (int?)m?[2] ?? 0, (int?)m?[3] ?? 0);
			}

			// Only the entry at index 0 is marked current; if that entry is not an object, no room
			// is current.
			output.Add(new MinimapRoomData(k == 0, points, Pairs(o["lines"] as JsonArray),
				Pairs(o["edges"] as JsonArray), parsedQuads, parsedTriangles, parsedMarkers));
		}
	}

	internal static (int, int)[] Pairs(JsonArray arr)
	{
		(int, int)[] p = new (int, int)[arr?.Count ?? 0];
		for (int j = 0; j < p.Length; j++)
		{
			JsonArray pair = arr[j] as JsonArray;
			p[j] = ((int?)pair?[0] ?? 0, (int?)pair?[1] ?? 0);
		}
		return p;
	}

	private static float Coord(JsonArray p, int i)
	{
		return p is not null && i < p.Count && p[i] is JsonValue v && v.TryGetValue(out float f) ? f : 0;
	}
}

/// <summary>
/// The minimap window's state. The slide is held in eighths: it advances by 1 per frame
/// while shown and drops by 2 per frame while hidden. The pulse counter advances by 1 per
/// frame while drawn, and the blink counter toggles every 16 frames.
/// </summary>
public sealed class MinimapState
{
	// A yaw rotation about the vertical axis, followed by a fixed pitch tilt (cosine and sine
	// in 4096ths). The depth offset is 256, the projection distance is 512, and the drawn area
	// spans x [216, 312] and y [156, 220].
	public const float TiltCos = 2633f / 4096;
	public const float TiltSin = 3138f / 4096;
	public const float Depth = 256f;
	public const float H = 512f;
	public const float AreaX = 216f;
	public const float AreaY = 156f;
	public const float AreaWidth = 96f;
	public const float AreaHeight = 64f;

	public float Yaw { get; private set; }
	public bool Shown { get; private set; }
	public bool Drawn { get; private set; }
	public int Slide { get; private set; }
	public int Pulse { get; private set; }
	public int Blink { get; private set; }
	/// <summary>
	/// Bit 16 of the counter flips every 16 frames, so the blink has a 32-frame period.
	/// </summary>
	public bool BlinkOn => (Blink & 16) != 0;

	public (bool Yaw, bool Status) Set(bool shown, float yaw, bool drawn)
	{
		// The presenter treats a yaw change as area-dirty and a drawn change as frame-dirty; a
		// shown change only takes effect through the next tick's slide step.
		bool a = yaw != Yaw;
		bool b = drawn != Drawn;
		Shown = shown;
		Yaw = yaw;
		Drawn = drawn;
		return (a, b);
	}

	// The 30 Hz tick, returning (area overlay dirty, frame overlay dirty).
	public (bool Area, bool Frame) Step30Hz()
	{
		int slide = Slide;
		bool blink = BlinkOn;
		// The slide runs from 0 to 8, taking eight frames to open fully and four frames to close
		// from 8.
		Slide = Shown ? Math.Min(8, Slide + 1) : Math.Max(0, Slide - 2);
		Pulse = Drawn ? Pulse + 1 : 0;
		Blink++;
		// While drawn, the frame is always dirty because the red shade changes every frame.
		bool area = slide != Slide || blink != BlinkOn, frame = slide != Slide || Drawn;
		return (area, frame);
	}

	// 128 - (sin(256 * pulse) >> 6), with angles in 4096ths of a turn.
	public int DrawnRedShade => 128 - (int)(Math.Sin(Pulse * 0x100 * 2 * Math.PI / 4096) * 4096) / 0x40;

	public Rgba32[] FrameColours()
	{
		static Rgba32 Red(int r) => new((byte)Math.Clamp(r, 0, 255), 0, 0, 200);
		if (Drawn)
		{
			int b = DrawnRedShade;
			// The brightest entry is b + 63, which clamps to 255 once b passes 192.
			return [ Red(b), Red(b + 32), Red(b + 63), Red(b + 32), Red(b) ];
		}
		else
		{
			return
			[
				new Rgba32(0, 96, 0, 200), new Rgba32(0, 144, 0, 200), new Rgba32(0, 192, 0, 200),
				new Rgba32(0, 144, 0, 200), new Rgba32(0, 96, 0, 200)
			];
		}
	}

	public Vector2 ProjectLocal(Vector3 v)
	{
		// The angle is in 4096ths of a turn, so yaw 0 gives a half turn.
		float n = (2048f - Yaw) * (float)(2 * Math.PI) / 4096f;
		float sin = MathF.Sin(n), cos = MathF.Cos(n);
		// Each slide step moves the centre left by 16, from 392 at slide 0 to 264 at slide 8,
		// which is the middle of the area's x range.
		Vector2 centre = new(392f - Slide * 16f, 196f);
		float rx = cos * v.X + sin * v.Z;
		float ry = sin * TiltSin * v.X + TiltCos * v.Y - cos * TiltSin * v.Z;
		float rz = -sin * TiltCos * v.X + TiltSin * v.Y + cos * TiltCos * v.Z + Depth;
		// The depth is held at 1 or more, so points at or behind the eye cannot divide by zero or
		// flip sides.
		Vector2 p = centre + new Vector2(rx, ry) * H / MathF.Max(1f, rz);
		// The result is local to the area origin, floored to a pixel and then offset by half a
		// pixel to its centre.
		return new(MathF.Floor(p.X) - AreaX + 0.5f, MathF.Floor(p.Y) - AreaY + 0.5f);
	}

	// The area colours: the floor polygons, the lines, the edges and the marker crosses.
	private static readonly Rgba32 FloorColour = new(0, 127, 63, 0x80);
	private static readonly Rgba32 LineColour = new(0, 95, 47, 0x80);
	private static readonly Rgba32 EdgeColour = new(0, 127, 255, 0x80);
	private static readonly Rgba32 EntryColour = new(255, 0, 127, 255);
	private static readonly Rgba32 ExitColour = new(0, 127, 255, 255);
	private static readonly Rgba32 DoorColour = new(127, 127, 127, 255);

	public void ComposeArea(OverlayLayer layer, IReadOnlyList<MinimapRoomData> rooms, int entered,
		Func<int, bool> isFlagOpen, string cursorAtlasId)
	{
		layer.Clear();
		if (Slide <= 0 || rooms.Count == 0)
		{
			return;
		}

		layer.Pin(OverlayPin.Centre);
		Vector2 origin = new(AreaX, AreaY);
		// Rooms are drawn in reverse, so room 0 (the current one) is drawn last.
		for (int k = rooms.Count - 1; k >= 0; k--)
		{
			MinimapRoomData room = rooms[k];
			Vector2[] points = new Vector2[room.Vertices.Length];
			for (int j = 0; j < points.Length; j++)
			{
				points[j] = ProjectLocal(room.Vertices[j]) + origin;
			}

			if (room.Current)
			{
				DrawLines(room.Lines, LineColour, layer, points);
			}

			DrawLines(room.Edges, EdgeColour, layer, points);
			if (room.Current)
			{
				foreach ((int a, int b, int c, int d) in room.Quads)
				{
					// Quads that use an index past the vertex count are skipped.
					if (Math.Max(Math.Max(a, b), Math.Max(c, d)) >= points.Length)
					{
						continue;
					}
					// Each quad is split along a-c into a-b-c and a-c-d.
					Fill(layer, points[a], points[b], points[c], FloorColour);
					Fill(layer, points[a], points[c], points[d], FloorColour);
				}
				foreach ((int a, int b, int c) in room.Triangles)
				{
					if (a < points.Length && b < points.Length && c < points.Length)
					{
						Fill(layer, points[a], points[b], points[c], FloorColour);
					}
				}

				for (int j = 0; j < room.Markers.Length; j++)
				{
					(int vertex, int flag, int motility) = room.Markers[j];
					if (vertex >= points.Length)
					{
						continue;
					}

					// Bit 16 marks the marker whose index equals the entered index.
					int type = flag | (j == entered ? 16 : 0);
					// Removing the half-pixel offset gives the integer pixel the cross is centred
					// on.
					Vector2 queue = new(MathF.Round(points[vertex].X - 0.5f), MathF.Round(points[vertex].Y - 0.5f));
					if (queue.X < AreaX || queue.X > AreaX + AreaWidth || queue.Y < AreaY || queue.Y > AreaY + AreaHeight)
					{
						continue;
					}

					// A closed gate takes precedence over the entry blink and colour rules below.
					if (motility != 0 && !isFlagOpen(831 + motility))
					{
						// A closed gate: a small 8x8 sprite, drawn 3 left of and 4 above the marker.
						layer.Sprite(cursorAtlasId, 216f, 152f, 8f, 8f, queue.X - 3f, queue.Y - 4f, 8f, 8f);
						continue;
					}

					Rgba32 colour;
					// Precedence runs entered first, then bit 4, then a door only when none of the
					// low five bits are set; any other flag draws nothing.
					if ((type & 16) != 0)
					{
						// The entered marker blinks.
						if (!BlinkOn)
						{
							continue;
						}
						colour = EntryColour;
					}
					else if ((type & 4) != 0)
					{
						colour = ExitColour;
					}
					else if ((type & 31) == 0)
					{
						colour = DoorColour;
					}
					else
					{
						continue;
					}

					// Two rectangles form a 3x3 plus sign centred on the marker.
					layer.Rect(queue.X, queue.Y - 1f, 1f, 3f, colour);
					layer.Rect(queue.X - 1f, queue.Y, 3f, 1f, colour);
				}
			}
		}
	}

	// Clip a segment to the drawn area (Liang-Barsky).
	internal static bool ClipToArea(ref Vector2 a, ref Vector2 b)
	{
		float t0 = 0f, t1 = 1f, dx = b.X - a.X, dy = b.Y - a.Y;
		// Each boundary gives a p/q pair, and t0 and t1 narrow the visible part of the segment
		// from 0 to 1.
		if (!(Clip(-dx, a.X - AreaX, ref t0, ref t1) && Clip(dx, AreaX + AreaWidth - a.X, ref t0, ref t1)
			&& Clip(-dy, a.Y - AreaY, ref t0, ref t1) && Clip(dy, AreaY + AreaHeight - a.Y, ref t0, ref t1)))
		{
			return false;
		}
		Vector2 start = new(a.X + t0 * dx, a.Y + t0 * dy);
		Vector2 end = new(a.X + t1 * dx, a.Y + t1 * dy);
		a = start;
		b = end;
		return true;
	}

	internal static bool Clip(float p, float q, ref float t0, ref float t1)
	{
		// A segment parallel to a boundary is kept only if it lies on the inside of it.
		if (MathF.Abs(p) < 1e-6f)
		{
			return q >= 0f;
		}
		float t = q / p;
		// A negative p enters the boundary and can only raise t0; a positive p leaves it and can
		// only lower t1.
		if (p < 0f)
		{
			if (t > t1) return false;
			if (t > t0) t0 = t;
		}
		else
		{
			if (t < t0) return false;
			if (t < t1) t1 = t;
		}
		return true;
	}

	internal static void Fill(OverlayLayer target, Vector2 p0, Vector2 p1, Vector2 p2, Rgba32 colour)
	{
		// Clip against each side of the drawn area, with the edges inclusive. A triangle that
		// lies entirely outside is dropped whole; the rest is fanned out, skipping slivers.
		List<Vector2> polygon = [ p0, p1, p2 ];
		polygon = Clip(polygon, p => p.X - AreaX);
		if (polygon.Count < 3)
		{
			return;
		}
		polygon = Clip(polygon, p => AreaX + AreaWidth - p.X);
		if (polygon.Count < 3)
		{
			return;
		}
		polygon = Clip(polygon, p => p.Y - AreaY);
		if (polygon.Count < 3)
		{
			return;
		}
		polygon = Clip(polygon, p => AreaY + AreaHeight - p.Y);
		if (polygon.Count < 3)
		{
			return;
		}

		// The convex clipped polygon is fanned out from vertex 0.
		for (int k = 1; k + 1 < polygon.Count; k++)
		{
			Vector2 a = polygon[0], b = polygon[k], c = polygon[k + 1];
			float area2 = MathF.Abs((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X));
			float d0 = Vector2.DistanceSquared(a, b), d1 = Vector2.DistanceSquared(b, c), d2 = Vector2.DistanceSquared(c, a);
			float longest = MathF.Max(d0, MathF.Max(d1, d2));
			// area2 is twice the area; the last test keeps a triangle only when its height over
			// its longest side exceeds half a pixel.
			if (float.IsFinite(area2) && area2 > 1f && d0 > 0.25f && d1 > 0.25f && d2 > 0.25f
				&& area2 * area2 > 0.25f * longest)
			{
				target.Polygon([ a, b, c ], colour);
			}
		}
	}

	internal static List<Vector2> Clip(List<Vector2> input, Func<Vector2, float> dist)
	{
		// A clip against one half-plane adds at most one vertex, and points where dist is at least
		// 0 are inside.
		List<Vector2> output = new(input.Count + 1);
		for (int k = 0; k < input.Count; k++)
		{
			Vector2 a = input[k], b = input[(k + 1) % input.Count];
			float da = dist(a), db = dist(b);
			if (da >= 0f)
			{
				output.Add(a);
			}
			if ((da >= 0f) != (db >= 0f))
			{
				// The crossing guarantees da and db differ, so the divisor is not zero.
				output.Add(a + (b - a) * (da / (da - db)));
			}
		}
		return output;
	}

	private static void DrawLines(IReadOnlyList<(int I, int J)> list, Rgba32 colour, OverlayLayer layer, Vector2[] points)
	{
		Rgba32[] colours = [ colour, colour ];
		foreach ((int i, int j) in list)
		{
			if (i >= points.Length || j >= points.Length)
			{
				continue;
			}
			Vector2 a = points[i], b = points[j];
			if (!ClipToArea(ref a, ref b))
			{
				continue;
			}
			layer.Polyline([ a, b ], colours, 1f);
		}
	}

	// The frame around the drawn area: green, or a pulsing red while drawn. It is shown
	// only while room data is loaded.
	public void ComposeFrame(OverlayLayer layer, bool hasRooms = true)
	{
		layer.Clear();
		if (Slide <= 0 || !hasRooms)
		{
			return;
		}

		layer.Pin(OverlayPin.Centre);
		Vector2[] rect =
		[
			new(AreaX - 0.5f, AreaY - 0.5f),
			new(AreaX + AreaWidth + 1.5f, AreaY - 0.5f),
			new(AreaX + AreaWidth + 1.5f, AreaY + AreaHeight + 0.5f),
			new(AreaX - 0.5f, AreaY + AreaHeight + 0.5f),
			new(AreaX - 0.5f, AreaY - 0.5f)
		];
		// There is one colour per vertex, and the brightest falls on the bottom-right corner.
		layer.Polyline(rect, FrameColours(), 1f);
	}
}

/// <summary>
/// The minimap presentation. It keeps two overlay layers, one for the room area and one
/// for the frame, and recomposes each when the state's change flags say so.
/// </summary>
public sealed class MinimapPresenter
{
	private readonly IScreenOverlay _areaOverlay, _frameOverlay;
	private readonly OverlayLayer _areaLayer, _frameLayer;
	private readonly MinimapState _state = new();
	private readonly List<MinimapRoomData> _rooms = [];
	/// <summary>
	/// Until rooms are set, every gate counts as open.
	/// </summary>
	private Func<int, bool> _open = _ => true;
	/// <summary>
	/// -1 matches no marker index, so no marker blinks.
	/// </summary>
	private int _entered = -1;

	public MinimapPresenter(IScreenOverlay areaOverlay, IScreenOverlay frameOverlay, float visibleLines, float pixelAspect)
	{
		_areaOverlay = areaOverlay;
		_frameOverlay = frameOverlay;
		_areaLayer = new() { VirtualWidth = 320, VirtualHeight = visibleLines, PixelAspect = pixelAspect };
		_frameLayer = new() { VirtualWidth = 320, VirtualHeight = visibleLines, PixelAspect = pixelAspect };
	}

	// Room data for a room change.
	public void SetRooms(JsonArray rooms, ICollection<(int Zone, int Map)> visited, Func<int, bool> open, int entered)
	{
		_open = open;
		_entered = entered;
		MinimapRoomData.LoadRoomsFromJson(rooms, visited, _rooms);
		// New room data changes both layers, so both are recomposed without checking flags.
		RedrawArea();
		RedrawFrame();
	}

	public void Set(bool shown, float yaw, bool drawn)
	{
		var (area, frame) = _state.Set(shown, yaw, drawn);
		if (area)
		{
			RedrawArea();
		}
		if (frame)
		{
			RedrawFrame();
		}
	}

	public void Step30Hz()
	{
		var (area, frame) = _state.Step30Hz();
		if (area)
		{
			RedrawArea();
		}
		if (frame)
		{
			RedrawFrame();
		}
	}

	private void RedrawArea()
	{
		_state.ComposeArea(_areaLayer, _rooms, _entered, _open, "cursor");
		_areaOverlay.SetLayer("minimap", _areaLayer);
	}

	private void RedrawFrame()
	{
		_state.ComposeFrame(_frameLayer, hasRooms: _rooms.Count > 0);
		_frameOverlay.SetLayer("minimap_frame", _frameLayer);
	}
}
