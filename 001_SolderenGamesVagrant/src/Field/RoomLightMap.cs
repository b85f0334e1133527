namespace Solderen.Games.Vagrant.Field;

using System.Numerics;
using System.Text.Json.Nodes;

/// <summary>
/// Per-room light-map lookup on top of the light-map helper.
/// Caches the parsed data after the first lookup.
/// </summary>
public sealed class RoomLightMap {

    private (int[][] Records, Vector3 Colour)? _lightMap;
    private Dictionary<(int Tx, int Tz), List<(int Y, Vector3 Colour)>>? _floorLight;
    private bool _hasLightMapKey;
    /// <summary>
    /// Used only as a once-per-Clear flag, so a later call with another room reuses the first
    /// room's data.
    /// </summary>
    private bool _loaded;

    /// <summary>Drops the cached data when the active estate changes.</summary>
    public void Clear() {
        _lightMap = null;
        _floorLight = null;
        _hasLightMapKey = false;
        _loaded = false;
    }

    /// <summary>Samples the room's light-map tables at a world position.</summary>
    public Vector3 Sample(JsonObject? room, bool roomLit, Vector3 position) {
        // Unlit rooms return mid-grey without loading anything.
        if (!roomLit)
            return new(128, 128, 128);

        if (!_loaded) {
            // Set before parsing, so a room with no usable data is not parsed again.
            _loaded = true;
            _hasLightMapKey = room?.ContainsKey("light_map") == true;

            if (room?["light_map"] is JsonObject lm &&
                lm["records"] is JsonArray records &&
                lm["colour"] is JsonArray c && c.Count >= 3) {
                var recordRows = new int[records.Count][];
                for (var i = 0; i < records.Count; i++) {
                    var row = records[i] as JsonArray;
                    recordRows[i] = new int[row?.Count ?? 0];
                    for (var j = 0; j < recordRows[i].Length; j++)
                        recordRows[i][j] = row![j]?.GetValue<int>() ?? 0;
                }

                _lightMap = (recordRows, new Vector3(
                    c[0]?.GetValue<float>() ?? 0,
                    c[1]?.GetValue<float>() ?? 0,
                    c[2]?.GetValue<float>() ?? 0
                ));
            }

            // A present light-map key, even an empty one, suppresses the floor-light grid.
            if (!_hasLightMapKey && room?["floor_light"] is JsonArray fl) {
                _floorLight = new();
                foreach (JsonNode? node in fl) {
                    // A row needs tx, tz, y and then r, g, b; shorter rows are dropped.
                    if (node is not JsonArray row || row.Count < 6)
                        continue;
                    var key = (
                        row[0]?.GetValue<int>() ?? 0,
                        row[1]?.GetValue<int>() ?? 0
                    );
                    if (!_floorLight.TryGetValue(key, out var list))
                        _floorLight[key] = list = new();
                    list.Add((
                        row[2]?.GetValue<int>() ?? 0,
                        new(
                            row[3]?.GetValue<float>() ?? 0,
                            row[4]?.GetValue<float>() ?? 0,
                            row[5]?.GetValue<float>() ?? 0
                        )
                    ));
                }
            }
        }

        // The light map takes priority, and its own colour is used where no triangle holds the
        // point.
        if (_lightMap is { } map)
            return FieldGeometryHelpers.SampleLightMap(map.Records, map.Colour, position);

        // A room without a light-map table renders unmodulated.
        if (_hasLightMapKey || _floorLight is null)
            return new(128, 128, 128);

        // Floor-light grid: 128-unit cells, picking the entry nearest in height; a miss falls back to half.
        var cell = ((int)MathF.Floor(position.X / 128), (int)MathF.Floor(position.Z / 128));
        // Cells use Floor rather than truncation, so x = -1 falls in cell -1.
        if (!_floorLight.TryGetValue(cell, out var lights) || lights.Count == 0)
            return new(64, 64, 64);
        var best = lights[0];
        foreach (var light in lights) {
            // The strict comparison keeps the earliest entry on equal height distance.
            if (Math.Abs(light.Y - position.Y) < Math.Abs(best.Y - position.Y))
                best = light;
        }
        return best.Colour;
    }
}
