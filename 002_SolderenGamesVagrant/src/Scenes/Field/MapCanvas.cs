/*
 * Shows an interactive 3D map of the visited rooms of one area, with a legend, a compass and an
 * area picker. Configure fetches textures and tables once, Open resets the camera and calls Load,
 * which reads an area's rooms into the parallel lists _rooms, _visited and _points. Step runs once
 * a frame, handles input and eases _centre toward the chosen room, then queues a redraw. _Draw
 * projects every visited room through View and draws the shapes back to front by depth, then draws
 * the legend, compass and area rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GC = Godot.Collections;

namespace Solderen.Games.Vagrant.Scenes.Field;

// Map menu. The visited rooms of one area are projected at perspective 512 about the screen centre (144,136),
// shaded with a per-vertex depth cue and drawn back to front; the chosen room also shows its markers and the
// areas its doors lead to.
public sealed partial class MapCanvas : RetailScreen
{
	/// <summary>
	/// Projected screen offset is camera-space x or y times 512 over depth, so a point 96 across at
	/// depth 768 lands 64 pixels from the centre.
	/// </summary>
	private const float Projection = 512f;
	private const float CentreX = 144f;
	private const float CentreY = 136f;
	/// <summary>
	/// Depth where fog starts, and also the starting and reset camera distance, so the room centre
	/// begins unshaded.
	/// </summary>
	private const float FogNear = 768f;

	/// <summary>
	/// _rooms, _visited and _points share indices: entry i of each describes the same room of the
	/// loaded area.
	/// </summary>
	private readonly List<Godot.Collections.Dictionary> _rooms = [];
	private readonly List<bool> _visited = [];
	private readonly List<Godot.Vector3[]> _points = [];
	/// <summary>
	/// Index into _rooms of the room the player is in, or -1 when that room is not in the loaded
	/// area.
	/// </summary>
	private int _ashleyRoom = -1;
	// The marker the player entered the room by; -1 when there is none.
	private int _entered = -1;
	private int _chosen;
	/// <summary>
	/// Frame counter that drives marker blinking, icon cycling and the pulse brightness.
	/// </summary>
	private int _frames;
	// The rooms and the legend slide in from the left, 64 and 16 a frame, until both offsets reach 0.
	private int _slide = -384;
	private int _ui = -128;
	private Godot.Vector3 _centre;
	private float _yaw;
	/// <summary>
	/// Angles are in units of 4096 per turn, so 568 is about 50 degrees; Step keeps pitch within 0
	/// to 1024 in steps of 64.
	/// </summary>
	private float _pitch = 568;
	/// <summary>
	/// Kept within 512 to 1024 by Step in steps of 16.
	/// </summary>
	private float _distance = FogNear;
	private float _panX;
	private float _panY;
	private bool _hidden;
	/// <summary>
	/// Camera yaw at opening; the compass needle shows the turn made since then.
	/// </summary>
	private float _openedYaw;
	/// <summary>
	/// Input mode that picks which legend entries are lit: 0 free, 2 zoom, 3 rotate, 5 opening or
	/// picking; 5 also hides the door labels.
	/// </summary>
	private int _commands = 5;

	private Godot.Texture2D _backdrop, _buttons, _icons, _ashleyIcon, _labels, _compassRim, _compassNorth;
	private Godot.Texture2D _compassMark, _compassMarkLit, _compassRing, _compassNeedle;
	private Godot.Font _system;
	private Runtime.HudLettering _lettering;
	private string[] _legend = [];
	private Godot.Collections.Array _connecting = [];

	// The area names come from the area table; circle opens an area picker and the map then shows
	// that area's rooms.
	private List<int> _areasVisited = [];
	private GC.Array _areaNames = [];
	private bool _picking;
	private int _pick;
	private Godot.Texture2D _cursor;
	// The area the map is showing.
	public int Scene { get; private set; }
	// The chosen room's title; empty when there is none.
	public string RoomName => _chosen >= 0 && _chosen < _rooms.Count ? _rooms[_chosen].GetValueOrDefault("name", "").AsString() : "";

	/// <summary>
	/// Source rectangles in the marker icon sheet; index 0 is drawn for doors and 1 to 3 for marker
	/// flags.
	/// </summary>
	private static readonly Godot.Rect2[] Icons =
	[
		new(104, 144, 18, 8), new(144, 216, 44, 7), new(128, 56, 22, 8), new(218, 144, 36, 8),
	];

	/// <summary>
	/// Brightness over a 16-frame cycle, divided by 128 to give a tint between 0.5 and 1.
	/// </summary>
	private static readonly int[] Pulse = [64, 80, 96, 112, 128, 128, 128, 128, 128, 128, 128, 128, 112, 96, 80, 64];

	/// <summary>
	/// Textures and tables are optional; every draw step that uses one skips itself when it is
	/// null, and the legend is skipped unless it has at least five entries.
	/// </summary>
	public void Configure(Runtime.RetailContent content)
	{
		Godot.Texture2D Screen(string name) => content.ScreenTextureIfAny(name);

		if (content.Has("map_menu"))
		{
			var menu = content.Data("map_menu");
			_legend = menu["legend"].AsStringArray();
			_connecting = menu["connecting"].AsGodotArray();
			_backdrop = Screen("map_backdrop");
		}
		_buttons = Screen("hud_page_944");
		_cursor = Screen("hud_cursor");
		if (content.Has("area_names"))
			_areaNames = content.Data("area_names")["list"].AsGodotArray();
		_icons = Screen("hud_page_848");
		_ashleyIcon = Screen("hud_page_976");
		_labels = Screen("hud_labels");
		_compassRim = Screen("hud_second_960_222");
		_compassNorth = Screen("hud_second_960_221");
		_compassMark = Screen("hud_second_1008_220");
		_compassMarkLit = Screen("hud_second_976_222");
		_compassNeedle = Screen("hud_second_992_222");
		// The ring markers reuse the rim texture with their own source rectangle.
		_compassRing = _compassRim;
		_system = content.Has("system_font") ? content.BitmapFont("system_font") : null;
		_lettering = content.HudLettering;
	}

	// The areas the map can show: the player's own, and every other area with a visited room.
	public static List<int> Areas(FieldView view)
	{
		List<int> found = [];
		// Area numbers run 1 to 31 and match two-digit table names such as area_07.
		int area = view.Document.GetValueOrDefault("scene", -1).AsInt32();
		for (int scene = 1; scene < 32; scene++)
		{
			if (!view.Content.Has($"area_{scene:d2}"))
				continue;
			var rooms = view.Content.Data($"area_{scene:d2}")["rooms"].AsGodotArray();
			foreach (var entry in rooms)
			{
				var room = entry.AsGodotDictionary();
				// An area with an empty rooms list is never added, not even the player's own.
				if (scene != area && !view.Visited.Contains((room["zone"].AsInt32(), room["map"].AsInt32())))
					continue;
				found.Add(scene);
				break;
			}
		}
		return found;
	}

	public void Open(FieldView view, int area, float yaw)
	{
		// Yaw is stored as half a turn minus the field yaw, so the map faces the same way as the
		// field camera.
		_yaw = _openedYaw = 2048 - yaw;
		_pitch = 568;
		_distance = FogNear;
		_panX = _panY = 0;
		_slide = -384; _ui = -128;
		_frames = 0;
		_hidden = false;
		_picking = false;
		_commands = 5;
		Load(view, area);
	}

	private void Load(FieldView view, int area)
	{
		_rooms.Clear();
		_visited.Clear();
		_points.Clear();
		int own = view.Document.GetValueOrDefault("scene", -1).AsInt32();
		// An area of 0 or less means the player's own area.
		Scene = area > 0 ? area : own;
		_areasVisited = Areas(view);
		_ashleyRoom = -1;
		_chosen = 0;
		// With no area table, the lists stay empty and the map draws only its backdrop, legend and
		// header.
		if (Scene <= 0 || !view.Content.Has($"area_{Scene:d2}"))
		{
			QueueRedraw();
			return;
		}
		foreach (var entry in view.Content.Data($"area_{Scene:d2}")["rooms"].AsGodotArray())
		{
			var room = entry.AsGodotDictionary();
			var key = (room["zone"].AsInt32(), room["map"].AsInt32());
			// The player's current room always counts as visited even if the visited set lacks it.
			bool here = key.Item1 == view.Zone && key.Item2 == view.Map;
			if (here)
				_ashleyRoom = _rooms.Count;
			_rooms.Add(room);
			_visited.Add(here || view.Visited.Contains(key));
			List<Godot.Vector3> points = [];
			foreach (var vertex in room["vertices"].AsGodotArray())
			{
				var xyz = vertex.AsGodotArray();
				// Vertex coordinates are multiplied by 4 into map units before projection.
				points.Add(new Godot.Vector3(xyz[0].AsInt32(), xyz[1].AsInt32(), xyz[2].AsInt32()) * 4f);
			}
			_points.Add(points.ToArray());
		}
		// Falls back to the first visited room, or to room 0 when none is visited, since IndexOf
		// returns -1.
		_chosen = _ashleyRoom >= 0 ? _ashleyRoom : Math.Max(0, _visited.IndexOf(true));
		// The entered marker only applies in the player's own area; other areas get -1, so no
		// marker there blinks as the entry point.
		_entered = Scene == own ? view.EnteredMarker : -1;
		// Snaps the camera onto the chosen room; Step eases it afterwards.
		_centre = Middle(_chosen);
		QueueRedraw();
	}

	// The middle of a room's footprint at the height of its highest coordinate.
	private Godot.Vector3 Middle(int room)
	{
		if (room < 0 || room >= _points.Count || _points[room].Length == 0)
			return Godot.Vector3.Zero;
		var low = new Godot.Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
		var high = new Godot.Vector3(float.MinValue, float.MinValue, float.MinValue);
		foreach (var point in _points[room])
		{
			low = low.Min(point);
			high = high.Max(point);
		}
		// X and Z are truncated so easing in Step settles on whole units.
		return new Godot.Vector3(MathF.Truncate((low.X + high.X) / 2f), high.Y, MathF.Truncate((low.Z + high.Z) / 2f));
	}

	// One frame of input; returns 1 when the map closes.
	public int Step(FieldView view, Func<string, bool> pressed, float fieldYaw)
	{
		bool Held(string action) => Godot.Input.IsActionPressed(action);

		// Moves at most 8 units a frame near the target and an eighth of the gap far away: a gap
		// of 5 moves 5, 20 moves 8, 200 moves 25.
		float Ease(float delta)
		{
			if (Math.Abs(delta) < 8f)
				return delta;
			if (Math.Abs(delta) > 128f)
				return MathF.Truncate(delta / 8f);
			return Math.Sign(delta) * 8;
		}

		_frames++;
		// The rooms slide in over 6 frames (-384 by 64) and the legend over 8 frames (-128 by 16).
		if (_slide < 0)
			_slide = Math.Min(0, _slide + 64);
		if (_ui < 0)
			_ui = Math.Min(0, _ui + 16);

		// While the picker is open, only up, down, circle and cross or triangle act, and the map
		// never closes.
		if (_picking)
		{
			_commands = 5;
			// The area list is rebuilt every frame, so _pick is bounds-checked before use.
			var areas = Areas(view);
			int move = (pressed("ps_down") ? 1 : 0) - (pressed("ps_up") ? 1 : 0);
			if (move != 0 && areas.Count > 1)
			{
				// Wraps round: moving up from the first area selects the last.
				_pick = (_pick + move + areas.Count) % areas.Count;
				view.MenuSound(4);
			}
			if (pressed("ps_circle") && _pick < areas.Count)
			{
				view.MenuSound(5);
				_picking = false;
				if (areas[_pick] != Scene)
				{
					// Load resets the rooms and chosen room, and the slide restarts so the new
					// area animates in; picking the current area changes nothing.
					Load(view, areas[_pick]);
					_slide = -384;
				}
			}
			else if (pressed("ps_cross") || pressed("ps_triangle"))
			{
				view.MenuSound(6);
				_picking = false;
			}
			QueueRedraw();
			return 0;
		}

		if (pressed("ps_cross") || pressed("ps_triangle"))
		{
			view.MenuSound(6);
			return 1;
		}
		if (pressed("ps_circle"))
		{
			view.MenuSound(5);
			_picking = true;
			// Starts the cursor on the area being shown, or on the first row if it is not listed.
			_pick = Math.Max(0, Areas(view).IndexOf(Scene));
			QueueRedraw();
			return 0;
		}
		if (pressed("ps_select"))
			_hidden = !_hidden;

		// Remembered so the selection sound plays only when the chosen room really changes.
		int before = _chosen;
		_commands = 0;
		// L2 rotates, R2 zooms and start resets the view; only with none of them do the directions
		// pan and the shoulders change rooms.
		if (Held("ps_l2"))
		{
			_commands = 3;
			if (Held("ps_left"))
				_yaw -= 64f;
			else if (Held("ps_right"))
				_yaw += 64f;
			if (Held("ps_down") && _pitch > 0f)
				_pitch -= 64f;
			else if (Held("ps_up") && _pitch < 1024f)
				_pitch += 64f;
		}
		else if (Held("ps_r2"))
		{
			_commands = 2;
			if (Held("ps_up") && _distance > Projection)
				_distance -= 16f;
			else if (Held("ps_down") && _distance < 1024f)
				_distance += 16f;
		}
		else if (pressed("ps_start"))
		{
			_panX = _panY = 0f;
			_distance = FogNear;
			_pitch = 568f;
			_yaw = 2048f - fieldYaw;
			// Returns to the player's room only when it is in this area; otherwise the chosen room
			// stays.
			_chosen = _ashleyRoom >= 0 ? _ashleyRoom : _chosen;
			_centre = Middle(_chosen);
		}
		else
		{
			if (Held("ps_up") && _panY > -80f)
				_panY -= 4f;
			else if (Held("ps_down") && _panY < 80f)
				_panY += 4f;
			if (Held("ps_left") && _panX > -96f)
				_panX -= 4f;
			else if (Held("ps_right") && _panX < 96f)
				_panX += 4f;
			// Room stepping is skipped while both L1 and R1 are held.
			if ((!Held("ps_l1") || !Held("ps_r1")) && _rooms.Count > 0)
			{
				int step = pressed("ps_r1") ? 1 : pressed("ps_l1") ? -1 : 0;
				if (step != 0)
				{
					int next = _chosen;
					// Follows the next or prev links at most once per room, so a ring of links
					// cannot loop forever, and stops at the first visited room.
					for (int n = 0; n < _rooms.Count; n++)
					{
						next = _rooms[next].GetValueOrDefault(step > 0 ? "next" : "prev", next).AsInt32();
						// A link outside the room list cancels the move and keeps the current
						// room.
						if (next < 0 || next >= _rooms.Count)
						{
							next = _chosen;
							break;
						}
						if (_visited[next])
							break;
					}
					_chosen = next;
					if (_chosen != before)
						view.MenuSound(11);
				}
			}
		}

		// Eases each axis of the camera centre toward the chosen room's middle, so a new selection
		// glides rather than jumps.
		var offset = Middle(_chosen) - _centre;
		_centre += new Godot.Vector3(Ease(offset.X), Ease(offset.Y), Ease(offset.Z));
		QueueRedraw();
		return 0;
	}

	// A point in camera space: orbit the room centre at the current yaw, pitch and distance.
	private Godot.Vector3 View(Godot.Vector3 point)
	{
		// Angles convert from 4096 units per turn to radians.
		float yaw = _yaw * Godot.Mathf.Tau / 4096f;
		float pitch = _pitch * Godot.Mathf.Tau / 4096f;
		// The eye orbits the centre at _distance; pitch lifts it and yaw swings it around the
		// vertical axis.
		var eye = new Godot.Vector3(
			Godot.Mathf.Sin(yaw) * _distance * Godot.Mathf.Cos(pitch),
			-Godot.Mathf.Sin(pitch) * _distance,
			-Godot.Mathf.Cos(yaw) * _distance * Godot.Mathf.Cos(pitch));
		var d = point - _centre - eye;
		// Rotates the offset by yaw around Y, then by pitch around X, leaving Z as depth away from
		// the eye.
		var turned = new Godot.Vector3(
			Godot.Mathf.Cos(yaw) * d.X + Godot.Mathf.Sin(yaw) * d.Z,
			d.Y,
			-Godot.Mathf.Sin(yaw) * d.X + Godot.Mathf.Cos(yaw) * d.Z);
		return new Godot.Vector3(
			turned.X,
			Godot.Mathf.Cos(pitch) * turned.Y - Godot.Mathf.Sin(pitch) * turned.Z,
			Godot.Mathf.Sin(pitch) * turned.Y + Godot.Mathf.Cos(pitch) * turned.Z);
	}

	// Darkens a colour with depth past the near fog distance.
	private static Godot.Color Cue(Godot.Color colour, float z)
	{
		// No darkening up to 768; at depth 1536 fog is 0.625 and the colour keeps 37.5 percent;
		// from depth 3840 it is fully black.
		float fog = Math.Clamp(1.25f * (1f - FogNear / Math.Max(1f, z)), 0f, 1f);
		return new Godot.Color(colour.R * (1f - fog), colour.G * (1f - fog), colour.B * (1f - fog), colour.A);
	}

	public override void _Draw()
	{
		var (unit, offset) = FieldView.Pin(Size, 1);
		DrawRect(new Godot.Rect2(Godot.Vector2.Zero, Size), Godot.Colors.Black);
		DrawSetTransform(offset);
		// Dims the backdrop from full brightness at the start of the slide to 0.625 once the slide
		// ends; halfway, at -192, it is 0.8125.
		float shade = _slide < 0 ? 1f - 0.375f * (1f + _slide / 384f) : 0.625f;
		if (_backdrop != null)
			DrawTextureRect(_backdrop, new Godot.Rect2(Godot.Vector2.Zero, new Godot.Vector2(320f, 240f) * unit), false, new Godot.Color(shade, shade, shade, 1f));
		DrawRooms(unit);
		DrawLegend(unit);
		DrawAreas(unit);
		DrawSetTransform(Godot.Vector2.Zero);
	}

	private void DrawRooms(Godot.Vector2 unit)
	{
		// Every piece is queued with a depth and drawn after sorting, so nearer rooms cover
		// farther ones across all rooms.
		List<(float Depth, Action Draw)> shapes = [];
		// The slide offset moves the whole projection, so rooms enter from the left.
		var centre = new Godot.Vector2(CentreX + _panX + _slide, CentreY + _panY);
		for (int index = 0; index < _rooms.Count; index++)
		{
			if (!_visited[index])
				continue;
			var room = _rooms[index];
			var points = _points[index];

			// Skips a shape whose first count indices name a vertex the room lacks.
			bool Fits(GC.Array shape, int count)
			{
				for (int n = 0; n < count; n++)
				{
					if (shape[n].AsInt32() >= points.Length)
						return false;
				}
				return true;
			}

			var screen = new Godot.Vector2[points.Length];
			var depth = new float[points.Length];
			bool inView = true;
			// A whole room is dropped if any vertex is nearer than 256 or at 8188 and beyond in
			// depth; the loop stops at the first such vertex.
			for (int n = 0; n < points.Length && inView; n++)
			{
				var seen = View(points[n]);
				if (seen.Z / 4f < 64f || seen.Z / 4f - 64f >= 1983f)
					inView = false;
				depth[n] = seen.Z;
				// Points at or behind the eye fall back to the centre to avoid dividing by zero.
				screen[n] = seen.Z > 0f ? centre + new Godot.Vector2(seen.X, seen.Y) * Projection / seen.Z : centre;
			}
			if (!inView)
				continue;

			bool chosen = index == _chosen;
			// The chosen room is green and the others blue.
			var fill = chosen ? Godot.Color.Color8(0, 128, 64) : Godot.Color.Color8(0, 64, 128);

			foreach (var entry in room["triangles"].AsGodotArray())
			{
				var triangle = entry.AsGodotArray();
				if (!Fits(triangle, 3))
					continue;
				int p0 = triangle[0].AsInt32();
				int p1 = triangle[1].AsInt32();
				int p2 = triangle[2].AsInt32();
				Godot.Vector2[] corners = [screen[p0] * unit, screen[p1] * unit, screen[p2] * unit];
				Godot.Color[] colours = [Cue(fill, depth[p0]), Cue(fill, depth[p1]), Cue(fill, depth[p2])];
				// A face is sorted by its farthest corner.
				shapes.Add((Math.Max(depth[p0], Math.Max(depth[p1], depth[p2])), () => DrawPrimitive(corners, colours, null)));
			}

			foreach (var entry in room["quads"].AsGodotArray())
			{
				var quad = entry.AsGodotArray();
				if (!Fits(quad, 4))
					continue;
				int p0 = quad[0].AsInt32();
				int p1 = quad[1].AsInt32();
				int p2 = quad[2].AsInt32();
				int p3 = quad[3].AsInt32();
				Godot.Vector2[] corners = [screen[p0] * unit, screen[p1] * unit, screen[p2] * unit, screen[p3] * unit];
				Godot.Color[] colours = [Cue(fill, depth[p0]), Cue(fill, depth[p1]), Cue(fill, depth[p2]), Cue(fill, depth[p3])];
				shapes.Add((Math.Max(Math.Max(depth[p0], depth[p1]), Math.Max(depth[p2], depth[p3])), () =>
				{
					// Each quad is drawn as the two triangles 0-1-2 and 0-2-3, keeping the
					// per-corner fog colours.
					DrawPrimitive([corners[0], corners[1], corners[2]], [colours[0], colours[1], colours[2]], null);
					DrawPrimitive([corners[0], corners[2], corners[3]], [colours[0], colours[2], colours[3]], null);
				}));
			}

			foreach (var entry in room["edges"].AsGodotArray())
			{
				var edge = entry.AsGodotArray();
				if (!Fits(edge, 2))
					continue;
				int a = edge[0].AsInt32();
				int b = edge[1].AsInt32();
				var blue = Godot.Color.Color8(0, 128, 255);
				var line = chosen ? Godot.Color.Color8(0, 255, 128) : blue;
				var outline = Cue(blue, depth[a]);
				var near = Cue(line, depth[a]);
				var far = Cue(line, depth[b]);
				var from = screen[a];
				var to = screen[b];
				// Lines and edges sort 4 units nearer than their far end, so they draw over faces
				// at the same depth.
				shapes.Add((Math.Max(depth[a], depth[b]) - 4f, () =>
				{
					// Four half-transparent copies, one unit off in each direction, give the edge
					// a blue outline under the main line.
					foreach (var nudge in new Godot.Vector2[] { new(-1f, 0f), new(0f, -1f), new(1f, 0f), new(0f, 1f) })
						DrawPolyline([(from + nudge) * unit, (to + nudge) * unit], new Godot.Color(outline, 0.5f), unit.Y);
					// The main line takes the colour halfway between its two fogged ends.
					DrawLine(from * unit, to * unit, near.Lerp(far, 0.5f), unit.Y);
				}));
			}

			foreach (var entry in room["lines"].AsGodotArray())
			{
				var pair = entry.AsGodotArray();
				if (!Fits(pair, 2))
					continue;
				int a = pair[0].AsInt32();
				int b = pair[1].AsInt32();
				var tone = chosen ? Godot.Color.Color8(0, 255, 128) : Godot.Color.Color8(0, 64, 128);
				var from = screen[a] * unit;
				var to = screen[b] * unit;
				var colour = Cue(tone, (depth[a] + depth[b]) / 2f);
				shapes.Add((Math.Max(depth[a], depth[b]) - 4f, () => DrawLine(from, to, new Godot.Color(colour, 0.5f), unit.Y)));
			}

			// Markers are queued only for the chosen room.
			if (chosen)
				Markers(index, room, screen, depth, shapes, unit);
		}

		// Sorted descending, so the deepest shape draws first; markers at depth 0 and labels at -1
		// draw after every room shape, since visible depths are at least 256.
		shapes.Sort((x, y) => y.Depth.CompareTo(x.Depth));
		foreach (var shape in shapes)
			shape.Draw();
	}

	// The chosen room's markers (doors, points of interest, the player) and the labels of the areas its doors lead to.
	private void Markers(int r, GC.Dictionary room, Godot.Vector2[] screen, float[] depth, List<(float Depth, Action Draw)> shapes, Godot.Vector2 unit)
	{
		var markers = room["markers"].AsGodotArray();
		List<(Godot.Vector2 At, int Area)> doors = [];
		for (int n = 0; n < markers.Count; n++)
		{
			var marker = markers[n].AsGodotArray();
			int vertex = marker[0].AsInt32();
			int area = marker[1].AsInt32();
			int flags = marker[2].AsInt32();
			if (vertex >= screen.Length)
				continue;
			var at = screen[vertex];
			Godot.Color? cross = null;
			// Marks the marker the player entered by, which blinks in place of its usual cross.
			bool standing = r == _ashleyRoom && n == _entered;

			// Flag bit 4 marks a door: it gets the door icon and a label line to the area it leads
			// to.
			if ((flags & 4) != 0)
			{
				shapes.Add((0f, () => Icon(0, at, unit)));
				doors.Add((at, area));
				if (!standing)
					cross = Godot.Color.Color8(0, 192, 192);
				else if ((_frames & 16) == 0)
					cross = null;
				else
					cross = Godot.Color.Color8(255, 0, 128);
			}
			if (flags == 0)
			{
				if (!standing)
					cross = Godot.Color.Color8(192, 192, 192);
				else if ((_frames & 16) == 0)
					cross = null;
				else
					cross = Godot.Color.Color8(255, 0, 128);
			}

			List<int> shown = [];
			// Several icons can apply to one marker; they rotate one per 32 frames. With flags 8
			// in the player's room the list is 0, 2, 1, 3.
			if ((flags & 11) != 0 && r == _ashleyRoom)
				shown.Add(0);
			if ((flags & 2) != 0)
				shown.Add(1);
			if ((flags & 8) != 0)
			{
				shown.Add(2);
				shown.Add(1);
				shown.Add(3);
			}
			if ((flags & 16) != 0)
				shown.Add(3);
			if (shown.Count > 0)
			{
				// Any shown icon overrides the cross colour, including the blinking entry cross.
				cross = Godot.Color.Color8(160, 160, 0);
				int icon = shown[(_frames >> 5) % shown.Count];
				if (icon == 0 && _ashleyIcon != null)
				{
					float bright = Pulse[_frames & 15] / 128f;
					shapes.Add((0f, () => DrawTextureRectRegion(_ashleyIcon,
						new Godot.Rect2((at - new Godot.Vector2(8f, 8f)) * unit, new Godot.Vector2(16f, 16f) * unit),
						new Godot.Rect2(64f, 128f, 16f, 16f), new Godot.Color(bright, bright, bright, 1f))));
				}
				else if (icon > 0)
				{
					// Maps the shown value to an Icons index: 1 uses 2, 2 uses 1, and 3 uses 3.
					shapes.Add((0f, () => Icon(icon switch { 1 => 2, 2 => 1, _ => 3 }, at, unit)));
				}
			}

			if (cross.HasValue)
			{
				var colour = cross.Value;
				float z = depth[vertex] - 4f;
				shapes.Add((z, () =>
				{
					DrawRect(new Godot.Rect2((at + new Godot.Vector2(-1f, 0f)) * unit, new Godot.Vector2(3f, 1f) * unit), colour);
					DrawRect(new Godot.Rect2((at + new Godot.Vector2(0f, -1f)) * unit, new Godot.Vector2(1f, 3f) * unit), colour);
				}));
			}
		}

		// Door labels are not drawn while the legend is hidden, at opening, or while picking.
		if (_hidden || _commands == 5)
			return;
		// The first label sits lowest at 188, and each further door is 16 higher.
		float row = 188f;
		foreach (var (from, area) in doors)
		{
			// The elbow moves a quarter of the way toward doors left of 170: a door at x 90 gives
			// a pivot at 150.
			float pivot = 170f - Math.Max(0f, (170f - from.X) / 4f);
			float top = row;
			// Doors to unvisited areas use the last connecting text.
			int index = _areasVisited.Contains(area) ? area : _connecting.Count - 1;
			string text = index < 0 || index >= _connecting.Count ? "" : _connecting[index].AsGodotDictionary()["text"].AsString();
			shapes.Add((-1f, () =>
			{
				DrawLine(from * unit, new Godot.Vector2(pivot, top + 8f) * unit, Godot.Colors.White, unit.Y);
				DrawLine(new Godot.Vector2(pivot, top + 8f) * unit, new Godot.Vector2(194f, top + 8f) * unit, Godot.Colors.White, unit.Y);
				FieldView.Band(this, new Godot.Vector2(178f, top), new Godot.Vector2(322f, top + 12f), MenuList.BarDark, MenuList.BarLight, unit, false);
				if (_system != null)
				{
					// Text is drawn with the unit scale in the transform so size 12 scales with
					// the screen; the transform is then restored.
					DrawSetTransform(FieldView.Pin(Size, 1).Item2, 0f, unit);
					DrawString(_system, new Godot.Vector2(184f, top + 13f), text, Godot.HorizontalAlignment.Left, -1f, 12);
					DrawSetTransform(FieldView.Pin(Size, 1).Item2);
				}
			}));
			row -= 16f;
		}
	}

	private void DrawAreas(Godot.Vector2 unit)
	{
		// Area rows use a second pin offset and put the usual one back after each row.
		var pin = FieldView.Pin(Size, 2).Item2;

		// Indices outside the area name table give an empty name.
		string Name(int scene) => scene < 0 || scene >= _areaNames.Count ? "" : _areaNames[scene].AsString();

		void Row(float x, float y, float width, Godot.Color from, Godot.Color to, string text)
		{
			DrawSetTransform(pin);
			FieldView.Band(this, new Godot.Vector2(x, y), new Godot.Vector2(x + width, y + 12f), from, to, unit, false);
			if (_system != null)
			{
				DrawSetTransform(pin, 0f, unit);
				DrawString(_system, new Godot.Vector2(x + 6f, y + 13f), text, Godot.HorizontalAlignment.Left, -1f, 12);
			}
			DrawSetTransform(FieldView.Pin(Size, 1).Item2);
		}

		if (Scene > 0)
			Row(180f, 34f, 140f, MenuList.HeaderLight, MenuList.HeaderDark, Name(Scene));
		if (!_picking)
			return;
		for (int n = 0; n < _areasVisited.Count; n++)
		{
			bool picked = n == _pick;
			// Rows stack down 16 apart from y 50, and the cursor draws on the same row 10 higher.
			Row(194f, 50 + 16 * n, 126f, picked ? MenuList.ChosenLight : MenuList.BarDark, picked ? MenuList.ChosenDark : MenuList.BarLight, Name(_areasVisited[n]));
		}
		if (_cursor != null)
		{
			DrawSetTransform(pin);
			DrawTextureRectRegion(_cursor, new Godot.Rect2(new Godot.Vector2(180f, 50 + 16 * _pick - 10) * unit, new Godot.Vector2(17f, 20f) * unit), new Godot.Rect2(31f, 44f, 17f, 20f));
			DrawSetTransform(FieldView.Pin(Size, 1).Item2);
		}
	}

	private void Icon(int id, Godot.Vector2 at, Godot.Vector2 unit)
	{
		if (_icons == null)
			return;
		var source = Icons[id];
		// Centres the icon horizontally on the point and puts its top 14 above it.
		DrawTextureRectRegion(_icons, new Godot.Rect2(new Godot.Vector2(at.X - MathF.Floor(source.Size.X / 2f), at.Y - 14f) * unit, source.Size * unit), source);
	}

	private void DrawLegend(Godot.Vector2 unit)
	{
		void Button(int id, float x, float y)
		{
			if (_buttons != null)
				DrawTextureRectRegion(_buttons, new Godot.Rect2(new Godot.Vector2(x, y) * unit, new Godot.Vector2(16f, 16f) * unit), new Godot.Rect2((id & 3) * 16, (id & 4) * 4 + 128, 16f, 16f));
		}

		if (_hidden)
			return;
		float left = _ui;
		// Four black banners, each shorter than the last, follow the five legend buttons.
		foreach (var (top, width) in new (float, int)[] { (18f, 114), (36f, 96), (54f, 78), (72f, 60) })
		{
			DrawPolygon(
				[
					new Godot.Vector2(left + 18f, top + 2f) * unit,
					new Godot.Vector2(left + 18f + width - 1f, top + 2f) * unit,
					new Godot.Vector2(left + 18f + width - 12f, top + 13f) * unit,
					new Godot.Vector2(left + 18f, top + 13f) * unit,
				],
				[Godot.Colors.Black, Godot.Colors.Black, Godot.Colors.Black, Godot.Colors.Black]);
			// Eleven rows, each one shorter than the last, shade the banner and give it a slanted
			// right end.
			for (int line = 0; line < 11; line++)
			{
				var light = Godot.Color.Color8(64, 56, 32);
				var dark = Godot.Color.Color8(16, 16, 8);
				DrawPolyline(
					[new Godot.Vector2(left + 16f, top + line + 0.5f) * unit, new Godot.Vector2(left + 16f + width - 1f - line, top + line + 0.5f) * unit],
					light.Lerp(dark, 0.5f), unit.Y);
			}
		}
		Button(4, left + 8f, 15f);
		Button(5, left + 64f, 15f);
		Button(6, left + 8f, 33f);
		Button(7, left + 8f, 52f);
		Button(2, left + 8f, 70f);

		// Lit entries: all when free, the last two while zooming, the third and fifth while
		// rotating, none when the mode is 5.
		bool[] lit = _commands switch
		{
			0 => new[] { true, true, true, true, true },
			2 => new[] { false, false, false, true, true },
			3 => new[] { false, false, true, false, true },
			_ => new bool[5],
		};
		if (_labels != null && _lettering != null && _legend.Length >= 5)
		{
			Godot.Color? dim = new Godot.Color(0.25f, 0.25f, 0.25f, 1f);
			_lettering.Draw(this, _legend[0], new Godot.Vector2(left + 28f, 18f), unit, lit[0] ? null : dim);
			_lettering.Draw(this, _legend[1], new Godot.Vector2(left + 84f, 18f), unit, lit[1] ? null : dim);
			_lettering.Draw(this, _legend[2], new Godot.Vector2(left + 28f, 36f), unit, lit[2] ? null : dim);
			_lettering.Draw(this, _legend[3], new Godot.Vector2(left + 28f, 54f), unit, lit[3] ? null : dim);
			_lettering.Draw(this, _legend[4], new Godot.Vector2(left + 28f, 72f), unit, lit[4] ? null : dim);
		}
		DrawCompass(new Godot.Vector2(left + 62f, 184f), unit);
		if (_system != null && RoomName.Length > 0)
		{
			// The room name slides from 224 up to 160 as the legend slides in.
			float nameY = 160f - _ui / 2f;
			DrawSetTransform(FieldView.Pin(Size, 1).Item2, 0f, unit);
			DrawString(_system, new Godot.Vector2(65f, nameY + 3f + 12f), RoomName, Godot.HorizontalAlignment.Left, -1f, 12);
			DrawSetTransform(FieldView.Pin(Size, 1).Item2);
		}
	}

	private void DrawCompass(Godot.Vector2 at, Godot.Vector2 unit)
	{
		void Sprite(Godot.Texture2D texture, Godot.Vector2 centre, float halfW, float halfH, float turn, Godot.Rect2 source, Godot.Color? tint = null)
		{
			if (texture == null)
				return;
			// Builds a rotated quad around centre and maps it to the source rectangle through
			// normalised UVs.
			var across = new Godot.Vector2(Godot.Mathf.Cos(turn), Godot.Mathf.Sin(turn));
			var down = new Godot.Vector2(-Godot.Mathf.Sin(turn), Godot.Mathf.Cos(turn));
			Godot.Vector2[] corners =
			[
				centre - across * halfW - down * halfH,
				centre + across * halfW - down * halfH,
				centre + across * halfW + down * halfH,
				centre - across * halfW + down * halfH,
			];
			var size = texture.GetSize();
			Godot.Vector2[] uvs =
			[
				source.Position / size,
				new Godot.Vector2(source.End.X, source.Position.Y) / size,
				source.End / size,
				new Godot.Vector2(source.Position.X, source.End.Y) / size,
			];
			var colour = tint ?? Godot.Colors.White;
			DrawPrimitive(corners.Select(p => p * unit).ToArray(), new[] { colour, colour, colour, colour }, uvs, texture);
		}

		float turn = _yaw * Godot.Mathf.Tau / 4096f;
		var half = new Godot.Color(1f, 1f, 1f, 0.5f);
		// Eight rim pieces, a sixteenth of a turn apart, turn with the camera; pieces 0 and 4 use
		// a different source row.
		for (int n = 0; n < 8; n++)
			Sprite(_compassRim, at, 21.5f, 1.5f, turn + n * Godot.Mathf.Tau / 16f, (n & 3) == 0 ? new Godot.Rect2(2f, 128f, 43f, 3f) : new Godot.Rect2(2f, 132f, 43f, 3f), half);
		float[] marks = [48f, 64f, 72f, 56f];
		for (int n = 0; n < 4; n++)
		{
			// Four marks sit about 27.6 units out at 45 degrees plus quarter turns; mark 0 uses
			// the north textures.
			var spot = at + Rotate(new Godot.Vector2(-19.5f, -19.5f), turn + Godot.Mathf.Pi / 4f + n * Godot.Mathf.Tau / 4f);
			Sprite(n == 0 ? _compassMarkLit : _compassRing, spot, 6.5f, 6.5f, 0f, new Godot.Rect2(1f, 137f, 13f, 13f), half);
			Sprite(n == 0 ? _compassNorth : _compassMark, spot, 3.5f, 3.5f, 0f, new Godot.Rect2(marks[n], 128f, 7f, 7f));
		}
		// The needle angle is 0 at opening and follows later rotation with L2.
		float needle = (_yaw - _openedYaw) * Godot.Mathf.Tau / 4096f;
		Sprite(_compassNeedle, at + Rotate(new Godot.Vector2(-7.5f, -7.5f), needle + Godot.Mathf.Pi / 4f), 7.5f, 8.5f, needle, new Godot.Rect2(20f, 136f, 15f, 17f), half);
	}

	/// <summary>
	/// Rotates v by turn radians; with y pointing down, a positive turn goes clockwise on screen.
	/// </summary>
	private static Godot.Vector2 Rotate(Godot.Vector2 v, float turn)
	{
		return new Godot.Vector2(
			v.X * Godot.Mathf.Cos(turn) - v.Y * Godot.Mathf.Sin(turn),
			v.X * Godot.Mathf.Sin(turn) + v.Y * Godot.Mathf.Cos(turn));
	}
}
