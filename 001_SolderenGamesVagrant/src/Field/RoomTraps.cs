using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using CalnoDex.World;

namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// The traps of the current room and the fading floor panels that show the
/// revealed ones.
/// </summary>
public sealed class RoomTraps
{
    private readonly System.Collections.Generic.List<RoomTrap> _traps = new();

    /// <summary>Replaces the room's traps and floor-panel art from its JSON.
    /// The floor panel art is the texture key and tile rects for field
    /// registration.</summary>
    public void LoadFromJson(JsonObject? room, out string? panelTextureKey, out Vector4[] panelTiles)
    {
        Clear();
        panelTextureKey = null;
        panelTiles = System.Array.Empty<Vector4>();
        if (room?["traps"] is JsonArray traps)
        {
            foreach (JsonNode? node in traps)
            {
                if (node is not JsonObject trap) continue;
                if (trap["tile"] is not JsonArray tile || tile.Count < 2) continue;
                Add(tile[0]?.GetValue<int>() ?? 0, tile[1]?.GetValue<int>() ?? 0,
                    trap["level"]?.GetValue<int>() ?? 0,
                    trap["type"]?.GetValue<int>() ?? 0,
                    trap["location"]?.GetValue<int>() ?? 0);
            }
        }

        // Both outputs stay empty unless texture and tiles are both present.
        if (room?["trap_panel"] is JsonObject panel && panel["texture"]?.GetValue<string>() is { } texture
            && panel["tiles"] is JsonArray tiles)
        {
            panelTextureKey = texture;
            panelTiles = new Vector4[tiles.Count];
            for (int i = 0; i < tiles.Count; i++)
            {
                JsonArray? rect = tiles[i] as JsonArray;
                panelTiles[i] = new Vector4(
                    rect?[0]?.GetValue<float>() ?? 0, rect?[1]?.GetValue<float>() ?? 0,
                    rect?[2]?.GetValue<float>() ?? 0, rect?[3]?.GetValue<float>() ?? 0);
            }
        }
    }

    /// <summary>
    /// Steps the trap panels and draws them as textured quads on the floor
    /// under each trap tile.
    /// </summary>
    public void PresentPanelsTo(IPortableFieldPresentation? field, string key, string textureId,
        Vector2 textureSize, Vector4[] tiles, bool trapsCleared,
        System.Func<Vector3, float?> floorAt, float unitsPerMetre, float pull, uint layerMask)
    {
        // With no traps or no field, StepPanels is not run, so fades and the frame clock stay
        // where they are.
        if (_traps.Count == 0 || field is null) return;
        _triangles.Clear();
        float inv = 1f / unitsPerMetre;
        // A non-positive texture size is replaced by 1 to avoid dividing by zero.
        Vector2 size = textureSize.X > 0 && textureSize.Y > 0 ? textureSize : Vector2.One;
        foreach (TrapPanelDraw draw in StepPanels(trapsCleared, tiles.Length))
        {
            // The floor height is sampled at the tile's corner, not its centre. A missing height
            // counts as 0.
            float floor = floorAt(new Vector3(draw.X * 128, 0f, draw.Z * 128)) ?? 0f;
            // A frame beyond the rect list gets an all-zero rect, so every UV is 0.
            Vector4 tile = draw.Frame < tiles.Length ? tiles[draw.Frame] : default;
            // A tile is 128 world units wide, scaled to metres. Height and Z are negated for the
            // field's axes.
            Vector3 Corner(int dx, int dz) => new Vector3(
                (draw.X * 128 + dx) * inv, -floor * inv,
                -(draw.Z * 128 + dz) * inv);
            Vector2 Uv(float u, float v) => new Vector2(
                (tile.X + u * tile.Z) / size.X, (tile.Y + v * tile.W) / size.Y);
            // A full fade of 128 gives a shade of 1.
            float shade = draw.Fade / 128f; // attribute fade; blend 1 is plain texel x vertex colour
            Vector4 colour = new Vector4(shade, shade, shade, 1f);
            Vector3 a = Corner(128, 128), b = Corner(0, 128);
            Vector3 c = Corner(128, 0), d = Corner(0, 0);
            _triangles.Add(new PortableTriangle(textureId, PortableFieldBlend.Normal, a, b, c,
                Uv(1, 1), Uv(0, 1), Uv(1, 0), colour, colour, colour, pull));
            _triangles.Add(new PortableTriangle(textureId, PortableFieldBlend.Normal, b, d, c,
                Uv(0, 1), Uv(0, 0), Uv(1, 0), colour, colour, colour, pull));
        }
        field.DrawTriangles(key, CollectionsMarshal.AsSpan(_triangles), layerMask, boost: 0f);
    }

    public IReadOnlyList<RoomTrap> All => _traps;
    public int RevealedCount
    {
        get { int n = 0; foreach (var t in _traps) if (t.Revealed) n++; return n; }
    }

    public void Clear()
    {
        _traps.Clear();
        _panelClock = 0;
    }

    /// <summary>
    /// Hazards with a nonzero location start revealed.
    /// </summary>
    public void Add(int x, int z, int level, int type, int location) => _traps.Add(new RoomTrap
    {
        X = x, Z = z, Level = level, Type = type, Location = location,
        Revealed = type < 16 && location != 0
    });

    /// <summary>World positions of the tile centres of every hazard trap
    /// (type below 16); none once the room's traps are cleared.</summary>
    public List<(int X, int Z)> RevealTargets(bool cleared)
    {
        var targets = new List<(int X, int Z)>();
        if (cleared) return targets;
        foreach (var trap in _traps)
            if (trap.Type < 16) targets.Add((trap.X * 128 + 64, trap.Z * 128 + 64));
        return targets;
    }

    /// <summary>
    /// Marks the level-0 trap on the tile under a world point as seen.
    /// </summary>
    /// <returns>Tile of the marked trap, or null if there is none or it is a
    /// cleared hazard.</returns>
    public (int X, int Z)? MarkSeen(Vector3 point, bool cleared)
    {
        // Coordinates are cut to 16 bits before the tile is found; division rounds toward zero.
        int x = (short)(int)point.X / 128, z = (short)(int)point.Z / 128;
        RoomTrap? trap = _traps.Find(t => t.X == x && t.Z == z && t.Level == 0);
        if (trap is null || (cleared && trap.Type < 16)) return null;
        trap.Revealed = true;
        return (trap.X, trap.Z);
    }

    /// <summary>Reveals every trap on a tile unless the traps are cleared.</summary>
    public void RevealAt(int x, int z, bool cleared)
    {
        if (cleared) return;
        foreach (var trap in _traps)
            if (trap.X == x && trap.Z == z) trap.Revealed = true;
    }

    public TrapStepResult? StepOn(int x, int z, bool cleared, bool hasPlayer)
    {
        foreach (RoomTrap trap in _traps)
        {
            if (trap.X != x || trap.Z != z) continue;
            // Type 16 answers even without a player or when cleared. Only the first trap on the
            // tile is considered.
            if (trap.Type == 16) return new TrapStepResult(true, trap.Location, trap.Type, 0);
            if (!hasPlayer || cleared) return null;
            RevealAt(x, z, cleared);
            return new TrapStepResult(false, 0, trap.Type, trap.Type + 6);
        }
        return null;
    }

    private int _panelClock;
    private readonly System.Collections.Generic.List<PortableTriangle> _triangles = new();

    /// <summary>
    /// Per tick: fade up by 4 while seen, down by 2 when cleared or unseen, and
    /// tick the frame clock while any panel shows. Returns the panels to draw.
    /// </summary>
    public List<TrapPanelDraw> StepPanels(bool cleared, int tileFrameCount)
    {
        var draws = new List<TrapPanelDraw>();
        if (_traps.Count == 0) return draws;
        bool any = false;
        foreach (RoomTrap trap in _traps)
        {
            // Fade stays within 0 to 128. Rising from 0 to full takes 32 ticks; falling from full
            // takes 64.
            trap.Fade = trap.Revealed && !cleared ? System.Math.Min(128, trap.Fade + 4)
                      : System.Math.Max(0, trap.Fade - 2);
            // Traps of type 16 and above still fade but are never drawn.
            if (trap.Fade == 0 || trap.Type >= 16) continue;
            // The shared clock advances at most once per tick, and only while some panel is
            // visible.
            if (!any) { any = true; _panelClock++; }
            // Frame 0 holds for the first four ticks, then frames 1 to 5 cycle, each shown for
            // four ticks: clock 4 gives 2, clock 16 gives 5, clock 20 gives 1. This needs at least
            // six tile rects, otherwise frame 0 is used.
            int frame = _panelClock >= 4 && tileFrameCount >= 6 ? 1 + (_panelClock / 4) % 5 : 0;
            draws.Add(new TrapPanelDraw(trap.X, trap.Z, trap.Fade, frame));
        }
        return draws;
    }
}
