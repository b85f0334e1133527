using System.Collections.Generic;
using System.Numerics;
using System.Text.Json.Nodes;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Field
{
	/// <summary>
	/// Map-canvas geometry for one room: its name, visit flag, points, faces, edges, lines and markers.
	/// Also holds the per-scene loaders that build this data from area_NN.json.
	/// </summary>
	public sealed record MapCanvasRoom(string Name, bool Visited, Vector3[] Points,
		(int a, int b, int c)[] Triangles, (int a, int b, int c, int d)[] Quads,
		(int a, int b)[] Edges, (int a, int b)[] Lines, (int x, int y, int dir)[] Markers)
	{
		/// <summary>
		/// Scenes containing at least one visited room, in ascending order — ownScene whenever it has
		/// room data, other scenes by visit flags. For the area jump map's selected-scene range.
		/// </summary>
		public static List<int> VisitedAreas(FieldContent content, int ownScene, ICollection<(int zone, int map)> visited)
		{
			var result = new List<int>();
			for (var scene = 1; scene < 32; scene++)
			{
				var rooms = content.Data($"area_{scene:d2}")?["rooms"] as JsonArray;
				if (rooms is null)
					continue;
				foreach (var jn in rooms)
				{
					if (jn is not JsonObject jr)
						continue;
					// ownScene qualifies on its first room object. Other scenes need a visited
					// (zone, map) pair, and a missing zone or map reads as 0.
					if (scene == ownScene || visited.Contains((jr["zone"]?.GetValue<int>() ?? 0, jr["map"]?.GetValue<int>() ?? 0)))
					{
						result.Add(scene);
						// Stop after the first match so each scene is added once. The ascending
						// loop keeps the result sorted.
						break;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Rebuilds the per-scene map-canvas data from area_NN.json: one
		/// <see cref="MapCanvasRoom"/> plus one <see cref="MapRoomNode"/> per room entry. Returns the
		/// index of the current room or -1.
		/// </summary>
		public static int LoadAreaFromJson(FieldContent content, int scene, int currentZone, int currentMap,
			ICollection<(int zone, int map)> visited, List<MapCanvasRoom> rooms, List<MapRoomNode> nodes)
		{
			// Clearing first means an early return leaves both lists empty.
			rooms.Clear();
			nodes.Clear();
			var current = -1;
			// A scene of 0 or below, or one without a rooms array, returns -1.
			if (scene <= 0 || content.Data($"area_{scene:d2}")?["rooms"] is not JsonArray jsonRooms)
				return current;

			for (var i = 0; i < jsonRooms.Count; i++)
			{
				if (jsonRooms[i] is not JsonObject jr)
					continue;
				var id = (jr["zone"]?.GetValue<int>() ?? 0, jr["map"]?.GetValue<int>() ?? 0);
				if (id == (currentZone, currentMap))
					current = rooms.Count;
				// The room the player stands in always counts as visited, even before it appears
				// in the visited set.
				var rVisited = id == (currentZone, currentMap) || visited.Contains(id);

				var jVertices = jr["vertices"] as JsonArray;
				var points = new Vector3[jVertices?.Count ?? 0];
				for (var k = 0; k < points.Length; k++)
				{
					var v = jVertices![k] as JsonArray;
					// Coordinates are scaled by 4, so [10, -2, 3] becomes (40, -8, 12). A missing
					// component reads as 0.
					points[k] = new Vector3(At(v, 0), At(v, 1), At(v, 2)) * 4f;
				}

				var jTriangles = jr["triangles"] as JsonArray;
				var triangles = new (int a, int b, int c)[jTriangles?.Count ?? 0];
				for (var k = 0; k < triangles.Length; k++)
				{
					var t = jTriangles![k] as JsonArray;
					triangles[k] = (At(t, 0), At(t, 1), At(t, 2));
				}

				var jQuads = jr["quads"] as JsonArray;
				var quads = new (int a, int b, int c, int d)[jQuads?.Count ?? 0];
				for (var k = 0; k < quads.Length; k++)
				{
					var q = jQuads![k] as JsonArray;
					quads[k] = (At(q, 0), At(q, 1), At(q, 2), At(q, 3));
				}

				var jMarkers = jr["markers"] as JsonArray;
				var markers = new (int x, int y, int dir)[jMarkers?.Count ?? 0];
				for (var k = 0; k < markers.Length; k++)
				{
					var m = jMarkers![k] as JsonArray;
					markers[k] = (At(m, 0), At(m, 1), At(m, 2));
				}

				rooms.Add(new MapCanvasRoom(jr["name"]?.GetValue<string>() ?? "", rVisited,
					points, triangles, quads, ToEdges(jr["edges"] as JsonArray),
					ToEdges(jr["lines"] as JsonArray), markers));
				// When next or prev is absent, the link falls back to the entry's own JSON index,
				// so an unlinked room points at itself.
				nodes.Add(new MapRoomNode(jr["next"]?.GetValue<int>() ?? i, jr["prev"]?.GetValue<int>() ?? i, rVisited,
					MapScreenState.ComputeMiddle(points)));
			}
			return current;
		}

		/// <summary>Converts a JSON array of [a, b] pairs into tuples, 0-filled when a pair is short.</summary>
		internal static (int a, int b)[] ToEdges(JsonArray? arr)
		{
			var edges = new (int a, int b)[arr?.Count ?? 0];
			for (var k = 0; k < edges.Length; k++)
			{
				var e = arr![k] as JsonArray;
				edges[k] = (At(e, 0), At(e, 1));
			}
			return edges;
		}

		/// <summary>Reads element i of a JSON array as an int, 0 when the array is null, short or the value is null.</summary>
		private static int At(JsonArray? a, int i)
		{
			return a is not null && i < a.Count ? (int?)a[i] ?? 0 : 0;
		}
	}
}
