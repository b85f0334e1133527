/*
 * Builds and queries the walkable grid for one battle sector. Survey, or SurveyFromJson, which
 * parses a room's traps and enemy_map overlay first, packs each of the 32x32 tiles into two
 * ushorts: a flags word in _cells and a floor word in _floors. Survey also spreads neighbouring
 * ground heights into pit tiles, and CountCrates later rewrites the crate bits in the floor words.
 * The probe methods (Ahead, Occupied, WalkFree, FlyFree) answer one enemy mind at a time, caching
 * results per direction. They use ResetProbe to drop the cache whenever a different mind asks.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json.Nodes;

namespace Solderen.Games.Vagrant.Battle;

// The movement grid a fight walks on: one sector's 32x32 tiles, each packed as a flags word
// and a floor word; a centred fighter's tile is world divided by 128.
public sealed class BattleNavGrid
{
    /// <summary>
    /// Grid geometry: 1024 cells are 32 by 32, Shift turns a row into index bits (z &lt;&lt; 5),
    /// and a tile spans 128 world units, with Mid its centre offset.
    /// </summary>
    private const int CellCount = 1024;
    private const int Scale = 32;
    private const int Shift = 5;
    private const int CellMask = 1023;
    private const int Span = 128;
    private const int Mid = 64;
    private const int ShadeShift = 6;
    private const int FloorLevel = 1023;
    private const int StepHeight = 64;
    private const int SectorMask = 15;
    /// <summary>
    /// Flag-word bits: bits 0-3 hold the sector number, the values below are single flags, and
    /// Seals gathers the bits that always bar a tile in TileFree.
    /// </summary>
    private const int Water = 16;
    private const int Pit = 32;
    private const int Barrier = 64;
    private const int Reserved = 128;
    private const int TrapBit = 8;
    private const int TrappedBit = 1024;
    private const int Void = 32768;
    private const int Seals = Void | Reserved | Pit | Water;
    /// <summary>
    /// Floor-word bits: bits 0-9 hold the level in 64-unit steps, bits 10-12 the crate count, and
    /// Drop marks a pit whose level was filled from nearby ground.
    /// </summary>
    private const int Drop = 8192;
    private const int CrateMask = 0x1C00;
    private const int CrateAdd = 1024;
    private const int CrateCap = 7;
    /// <summary>
    /// Fighters whose Index is 16 or more are ignored by every probe.
    /// </summary>
    private const int Players = 16;

    public const int Cruise = -128;

    public static readonly (int X, int Z)[] Directions =
        { (0, -1), (-1, -1), (-1, 0), (-1, 1), (0, 1), (1, 1), (1, 0), (1, -1) };
    /// <summary>
    /// Indexed by (dz + 1) * 3 + dx + 1. For example, dx = -1 and dz = -1 gives index 0, which is
    /// direction 1, (-1,-1). The centre entry is -1 because a zero offset has no direction.
    /// </summary>
    private static readonly int[] TowardTable = { 1, 0, 7, 2, -1, 6, 3, 4, 5 };

    private ushort[] _cells;
    private byte[] _walls;
    /// <summary>
    /// Probe cache: _testing is the owning mind. _tested and _free are per-direction bitmasks for
    /// WalkFree and FlyFree, and _looked with _found caches Ahead and Occupied.
    /// </summary>
    private EnemyMind _testing;
    private int _tested;
    private int _free;
    private int _looked;

    public bool IsSurveyed => _cells is not null;
    public int Width { get; private set; }
    public int Depth { get; private set; }
    public int Ceiling { get; private set; }
    public (int Width, int Depth, int OffsetX, int OffsetY) Bounds { get; private set; }
    public byte[] Walls => _walls;

    public static (int X, int Z) Step((int X, int Z) tile, int direction) =>
        (tile.X + Directions[direction].X, tile.Z + Directions[direction].Z);

    public static int Toward(int dx, int dz) =>
        dx < -1 || dx > 1 || dz < -1 || dz > 1 ? -1 : TowardTable[(dz + 1) * 3 + dx + 1];

    public void Survey(int width, int depth, Func<int, int, long> tileAttributes,
        Func<int, int, int> tileFloor, Func<int, int, int> sample,
        IReadOnlyList<(int X, int Z, int Level, int Type, int Value)> traps, bool trapsCleared,
        (int Width, int Depth, int OffsetX, int OffsetY)? bounds, byte[] walls, int ceilingSteps)
    {
        _cells = new ushort[CellCount];
        // Clearing the floor words also wipes crate counts and Drop marks from any earlier survey.
        Array.Clear(_floors);
        Width = width;
        Depth = depth;
        int flags = 0;
        for (int index = 0; index < CellCount; index++)
        {
            int x = index & (Scale - 1), z = index >> Shift;
            // Cells past the sector's Width or Depth are marked Void, so Cell and TileFree treat
            // them as barred.
            if ((uint)x >= (uint)Width || (uint)z >= (uint)Depth)
            {
                flags |= Void;
                _cells[index] = (ushort)flags;
                continue;
            }

            long attributes = tileAttributes(x, z);
            // Moves attribute bits 23-26 into the sector nibble. Bit 27 becomes Water, 17 Pit and
            // 28 Barrier, and bits 31, 30 and 29 land in flag bits 11, 12 and 13.
            flags = (int)((attributes >> 23) & 15)
                | (int)((attributes >> 27) & 1) << 4
                | (int)((attributes >> 17) & 1) << 5
                | (int)((attributes >> 28) & 1) << 6
                | (int)((attributes >> 31) & 1) << 11
                | (int)((attributes >> 30) & 1) << 12
                | (int)((attributes >> 29) & 1) << 13;
            // The floor height is divided by 64 and kept to 10 bits. RawFloor later sign-extends
            // it, so 1023 reads as -64.
            _floors[index] = (ushort)((tileFloor(x, z) >> ShadeShift) & FloorLevel);
            if (!trapsCleared)
                foreach (var trap in traps)
                {
                    // Only traps on this tile at level 0 count, and only the first such trap is
                    // looked at. A type of 16 or more, or a value other than 0 or 1, leaves the
                    // tile unmarked.
                    if (trap.X != x || trap.Z != z || trap.Level != 0)
                        continue;
                    int type = trap.Type & 0xffff, value = trap.Value & 0xffff;
                    if (type >= 16 || value >= 2)
                        break;
                    // Value 0 sets bit 8 and value 1 sets bit 9. These are the bits a mind's Shuns
                    // mask, shifted left by 8, is tested against.
                    flags |= 1 << (TrapBit + value);
                    break;
                }

            _cells[index] = (ushort)flags;
        }

        // A pit takes the height of the first open ground beside it and passes it on to the
        // pit tiles it touches.
        for (int z = 0; z < Scale; z++)
        for (int x = 0; x < Scale; x++)
        {
            if ((_cells[z * Scale + x] & Pit) == 0 || (_floors[z * Scale + x] & Drop) != 0)
                continue;
            int edge = -1;
            // Only the four orthogonal directions (even indices) are tried. The first in-grid
            // neighbour free of water, pit and barrier supplies the level, sampled at its tile
            // centre.
            for (int turn = 0; turn < 8; turn += 2)
            {
                int nx = x + Directions[turn].X, nz = z + Directions[turn].Z;
                if ((uint)nx < Scale && (uint)nz < Scale
                    && (_cells[nz * Scale + nx] & (Water | Pit | Barrier)) == 0)
                {
                    edge = sample(nx * Span + Mid, nz * Span + Mid) >> ShadeShift;
                    break;
                }
            }

            // A pit with no such neighbour keeps its own surveyed level and no Drop bit.
            if (edge >= 0)
                FillPit(x, z, edge);
        }

        Bounds = bounds ?? (Width, Depth, 0, 0);
        if (bounds is not null)
        {
            // The wall array is sized at least Width * Depth and is indexed as z * Width + x.
            // Missing bytes stay zero, meaning no walls.
            _walls = new byte[Math.Max(walls?.Length ?? 0, Width * Depth)];
            if (walls is not null)
                Array.Copy(walls, _walls, walls.Length);
        }
        else
            _walls = null;
        // Ceiling is negative because smaller heights are higher. For example, 3 steps gives -192,
        // and 0 turns the ceiling check in FlyFree off.
        Ceiling = -ceilingSteps * StepHeight;
    }

    public void SurveyFromJson(JsonObject room, int width, int depth,
        Func<int, int, long> tileAttributes, Func<int, int, int> tileFloor, Func<int, int, int> sample,
        bool trapsCleared)
    {
        var traps = new List<(int X, int Z, int Level, int Type, int Value)>();
        // Each trap needs a "tile" array of at least two numbers. Missing level, type or value
        // read as 0, and non-object entries are skipped.
        if (room?["traps"] is JsonArray hazards)
            foreach (var node in hazards)
            {
                if (node is not JsonObject trap)
                    continue;
                if (trap["tile"] is JsonArray tile && tile.Count >= 2)
                    traps.Add((tile[0]?.GetValue<int>() ?? 0, tile[1]?.GetValue<int>() ?? 0,
                        trap["level"]?.GetValue<int>() ?? 0, trap["type"]?.GetValue<int>() ?? 0,
                        trap["value"]?.GetValue<int>() ?? 0));
            }

        var overlay = room?["enemy_map"] as JsonObject;
        (int Width, int Depth, int OffsetX, int OffsetY)? bounds = null;
        if (overlay?["bounds"] is JsonArray edges && edges.Count == 4)
            bounds = (edges[0]?.GetValue<int>() ?? 0, edges[1]?.GetValue<int>() ?? 0,
                edges[2]?.GetValue<int>() ?? 0, edges[3]?.GetValue<int>() ?? 0);
        byte[] walls = null;
        // Walls are read only when four-number bounds are present, so a room without bounds gets
        // no wall overlay.
        if (bounds is not null && overlay?["walls"] is JsonArray wallByte)
        {
            walls = new byte[wallByte.Count];
            for (int i = 0; i < wallByte.Count; i++)
                walls[i] = (byte)(wallByte[i]?.GetValue<int>() ?? 0);
        }

        Survey(width, depth, tileAttributes, tileFloor, sample, traps, trapsCleared, bounds,
            walls, overlay?["ceiling"]?.GetValue<int>() ?? 0);
    }

    public static int[] ReadIntArray(JsonArray values)
    {
        // A null array yields an empty result, and null entries read as 0.
        int[] ints = new int[values?.Count ?? 0];
        for (int i = 0; i < ints.Length; i++)
            ints[i] = values[i]?.GetValue<int>() ?? 0;
        return ints;
    }

    public static int[][] ReadRoutes(JsonArray routes)
    {
        int[][] read = new int[routes?.Count ?? 0][];
        for (int i = 0; i < read.Length; i++)
            read[i] = ReadIntArray(routes[i] as JsonArray);
        return read;
    }

    public static List<((int X, int Z) Tile, (int X, int Z) Exit)> ReadDocks(JsonArray raw)
    {
        var read = new List<((int X, int Z) Tile, (int X, int Z) Exit)>();
        if (raw is null)
            return read;
        foreach (var node in raw)
        {
            // Each dock is [tileX, tileZ, exitX, exitZ]. Shorter or non-array entries are dropped.
            if (node is JsonArray quad && quad.Count >= 4)
                read.Add(((quad[0]?.GetValue<int>() ?? 0, quad[1]?.GetValue<int>() ?? 0),
                    (quad[2]?.GetValue<int>() ?? 0, quad[3]?.GetValue<int>() ?? 0)));
        }

        return read;
    }

    private void FillPit(int x, int z, int level)
    {
        // Setting Drop before recursing stops the flood from revisiting tiles. The whole
        // orthogonally connected pit region takes the same level.
        _floors[z * Scale + x] = (ushort)((_floors[z * Scale + x] & ~FloorLevel) | (level & FloorLevel) | Drop);
        for (int turn = 0; turn < 8; turn += 2)
        {
            int nx = x + Directions[turn].X, nz = z + Directions[turn].Z;
            if ((uint)nx < Scale && (uint)nz < Scale && (_cells[nz * Scale + nx] & Pit) != 0
                && (_floors[nz * Scale + nx] & Drop) == 0)
                FillPit(nx, nz, level);
        }
    }

    // A tile's crates, read from the sector's sliding blocks; the count rides in bits ten to
    // twelve of the floor word and raises the floor it reads.
    public void CountCrates(IEnumerable<(int X, int Z, bool Solid)> crates)
    {
        if (_cells is null)
            return;
        // Existing crate bits are cleared first, so each call replaces the previous counts rather
        // than adding to them.
        for (int index = 0; index < CellCount; index++)
            _floors[index] &= unchecked((ushort)~CrateMask);
        foreach (var crate in crates)
        {
            int x = crate.X, z = crate.Z;
            if (crate.Solid && (uint)x < Scale && (uint)z < Scale)
                _floors[z * Scale + x] = (ushort)(_floors[z * Scale + x] + CrateAdd);
        }
    }

    /// <summary>
    /// Off-grid tiles, or any tile before a survey, read as Void.
    /// </summary>
    public int Cell((int X, int Z) tile) => (uint)tile.X >= Scale || (uint)tile.Z >= Scale || _cells is null ? Void : _cells[tile.Z * Scale + tile.X];
    /// <summary>
    /// The index is masked to 0-1023, so any index wraps back into the grid.
    /// </summary>
    public ushort FloorWordAtIndex(int index) => _floors[index & CellMask];
    /// <summary>
    /// Tests a line between p, raised by hp, and q, raised by hq, against the floor in 16 equal
    /// steps, starting one step past p. A sample at or below the floor surface (cy &gt;= top)
    /// blocks it; pit tiles with Drop count as height 0.
    /// </summary>
    public bool Clear(Vector3 p, int hp, Vector3 q, int hq)
    {
        // X is kept to 16 unsigned bits and Z is taken as a signed 16-bit value.
        int x = (int)p.X & 0xffff, cy = (int)p.Y - hp, z = (short)(int)p.Z;
        // For example, p.X = 0 and q.X = 2048 gives dx = 128, which is exactly one tile per step.
        int dx = ((int)q.X & 0xffff) - x >> 4, dy = (int)q.Y - hq - cy >> 4, dz = (short)(int)q.Z - z >> 4;
        for (int step = 0; step < 16; step++)
        {
            x += dx;
            cy += dy;
            z += dz;
            int floor = FloorWordAtIndex((z >> 7) * Scale + (x >> 7));
            // Same arithmetic as FloorOf.
            int top = (floor & Drop) != 0 ? 0 : (((floor << 22) >> 16) - ((floor & CrateMask) >> 3)) << 17 >> 17;
            if (cy >= top)
                return false;
        }
        return true;
    }

    public int RawFloor((int X, int Z) t)
    {
        // Coordinates wrap modulo 32 instead of being range-checked.
        int word = _floors[(t.Z & (Scale - 1)) * Scale + (t.X & (Scale - 1))];
        // Bits 0-9 are sign-extended and multiplied by 64, then 128 is subtracted per crate. For
        // example, level 5 with 2 crates gives 320 - 256 = 64, and crates make the value smaller,
        // meaning higher.
        return ((word << 22) >> 16) - ((word & CrateMask) >> 3);
    }
    /// <summary>
    /// Sign-extends the result to 15 bits.
    /// </summary>
    public int FloorOf((int X, int Z) t) => RawFloor(t) << 17 >> 17;

    public int CrateCount((int X, int Z) t) =>
        _floors[(t.Z & (Scale - 1)) * Scale + (t.X & (Scale - 1))] >> 10 & CrateCap;

    // The bitmask of the walls around `t`; a tile outside the overlay carries them all.
    public int WallsOf((int X, int Z) t)
    {
        if (_walls is not null)
        {
            // A negative index fails the unsigned range check, so the tile falls through to 255.
            int index = t.Z * Width + t.X;
            if ((uint)index < (uint)_walls.Length)
                return _walls[index];
        }

        return 255;
    }

    // Whether a wall in the way ends the mind's sense along route `d`, over measured walls when
    // the stage has some and only drops, rims and short steps when it has none.
    public bool Walled((int X, int Z) t, int d)
    {
        if (_walls is not null)
            return (WallsOf(t) >> d & 1) != 0;
        var beyond = Step(t, d);
        // Without an overlay, a route is walled when the next tile's raw floor is negative or the
        // two floors differ by at least 64. For example, 0 and 64 are walled, while 0 and 32 are
        // not.
        return RawFloor(beyond) < 0 || Math.Abs(FloorOf(t) - FloorOf(beyond)) >= 64;
    }

    public void MarkTrap(int x, int z)
    {
        if (_cells is not null && (uint)x < Scale && (uint)z < Scale)
            _cells[z * Scale + x] |= TrappedBit;
    }
    public bool IsMarked((int X, int Z) tile, int mark) => (Cell(tile) & mark) != 0;
    public void Reserve((int X, int Z) tile, bool on)
    {
        if (_cells is null || (uint)tile.X >= Scale || (uint)tile.Z >= Scale)
            return;
        int index = tile.Z * Scale + tile.X;
        // Reserved is part of Seals, so a reserved tile is refused by TileFree and WalkFree.
        _cells[index] = (ushort)(on ? _cells[index] | Reserved : _cells[index] & ~Reserved);
    }

    // Whether the tile is inside the room's edges.
    public bool InBounds((int X, int Z) tile) =>
        tile.X <= Bounds.Width && tile.X >= Bounds.OffsetX && tile.Z <= Bounds.Depth && tile.Z >= Bounds.OffsetY;

    public (int X, int Z) ClampToBounds((int X, int Z) tile) =>
        (Math.Clamp(tile.X, Bounds.OffsetX, Bounds.Width), Math.Clamp(tile.Z, Bounds.OffsetY, Bounds.Depth));

    // The mind whose probes the memo currently holds; another mind's need empties it.
    public void ResetProbe(EnemyMind m)
    {
        _testing = m;
        // Clears all three bitmasks. _found keeps stale values, but they are only read when the
        // matching _looked bit is set.
        _tested = _free = _looked = 0;
    }

    // A tile's standing for a fighter thinking: zero when barred, minus one when another
    // combatant stands on it, one when free.
    public int TileFree<T>(T c, (int X, int Z) t, IEnumerable<T> combatants, Func<T, Vector3> placed) where T : BattleFighter
    {
        var mind = c.Mind;
        // The remembered tile, off-sector tiles, any Seals bit and any shunned mark bits (Shuns
        // moved up to bits 8+) all give 0.
        if (t == mind.Memory || (uint)t.X >= Width || (uint)t.Z >= Depth || (Cell(t) & (mind.Shuns << 8 | Seals)) != 0)
            return 0;
        int x = t.X * Span + Mid, z = t.Z * Span + Mid, floor = FloorOf(t);
        foreach (var battler in combatants)
        {
            if (ReferenceEquals(battler, c) || battler.Dead || battler.Mind is not { } other || battler.Index >= Players)
                continue;
            var at = placed(battler);
            int reach = other.Girth + mind.Girth;
            // Another combatant blocks the tile when it stands within the two girths on X and Z of
            // the tile centre, and within 128 of the tile's floor.
            if (Math.Abs((int)at.X - x) <= reach && Math.Abs((int)at.Y - floor) <= Span && Math.Abs((int)at.Z - z) <= reach)
                return -1;
        }

        return 1;
    }

    // Who stands immediately ahead of a fighter along direction `d`: zero for nobody, otherwise
    // that fighter's index plus one; memoised per direction until the mind changes.
    public int Ahead<T>(T c, int d, Vector3 p, IEnumerable<T> combatants, Func<T, Vector3> placed) where T : BattleFighter
    {
        var mind = c.Mind;
        if (!ReferenceEquals(_testing, mind))
            ResetProbe(mind);
        // Ahead and Occupied share _looked and _found. Whichever runs first for a direction
        // answers both until ResetProbe.
        if ((_looked >> d & 1) != 0)
            return _found[d];
        var (dx, dz) = Directions[d];
        // The probe point sits ReachBonus units ahead of p along d.
        int x = (int)p.X + mind.ReachBonus * dx, z = (int)p.Z + mind.ReachBonus * dz;
        int turn = Toward((x >> 7) - mind.Tile.CellX, (z >> 7) - mind.Tile.CellZ);
        // If the probe point is in the mind's own tile, too far away, or behind a wall, the height
        // stays p.Y instead of the floor there.
        int floor = turn < 0 || Walled(mind.Tile, turn) ? (int)p.Y : FloorOf((x >> 7, z >> 7));
        int hit = 0;
        foreach (var battler in combatants)
        {
            if (ReferenceEquals(battler, c) || battler.Dead || battler.Mind is not { } other || battler.Index >= Players)
                continue;
            var at = placed(battler);
            int h = (int)at.X - x, v = (int)at.Y - floor, w = (int)at.Z - z;
            // Fighters behind the probe point along either moving axis are skipped.
            if ((dx > 0 && h < 0) || (dx < 0 && h > 0) || (dz > 0 && w < 0) || (dz < 0 && w > 0))
                continue;
            int reach = other.Girth + other.ReachBonus + mind.Girth;
            // The vertical test uses half the sum of both heads.
            if (Math.Abs(h) <= reach && Math.Abs(w) <= reach && Math.Abs(v) <= (mind.Head + other.Head >> 1))
            {
                hit = battler.Index + 1;
                break;
            }
        }

        _looked |= 1 << d;
        return _found[d] = hit;
    }

    // Whether a fighter thinking could walk that route at all. The answer is memoised per route
    // until the mind changes.
    public bool WalkFree<T>(T c, int d, Vector3 p, IEnumerable<T> combatants, Func<T, Vector3> placed) where T : BattleFighter
    {
        var mind = c.Mind;
        if (!ReferenceEquals(_testing, mind))
            ResetProbe(mind);
        if ((_tested >> d & 1) != 0)
            return (_free >> d & 1) != 0;

        int route = d;
        bool closed = Ahead(c, d, p, combatants, placed) != 0;
        if (!closed)
        {
            // Position in half-tile units (64 world units). Nudging by one unit along d and
            // halving finds the tile half a tile ahead. For example, X = 200 gives 3, and +1 >> 1
            // gives tile 2; X = 100 gives 1, and +1 >> 1 stays in tile 1.
            int row = ((int)p.X & 0xffff) >> ShadeShift & 0xff;
            int col = ((int)p.Z & 0xffff) >> ShadeShift & 0xff;
            var toward = (row + Directions[d].X >> 1, col + Directions[d].Z >> 1);
            // If that nudge stays in the mind's own tile, the route counts as open with no tile
            // checks.
            if (toward != mind.Tile)
            {
                if ((d & 1) != 0)
                    route = Toward(toward.Item1 - mind.Tile.CellX, toward.Item2 - mind.Tile.CellZ) & 7;
                // Without an overlay, height rules decide. With one, the wall bit decides and the
                // remembered tile is also refused.
                closed = Walls is null ? Walled(mind.Tile, route) : toward == mind.Memory || (WallsOf(mind.Tile) >> route & 1) != 0;
                if (!closed)
                {
                    int cell = Cell(toward);
                    closed = (cell & Water) != 0 && !mind.Wades || (cell & (Reserved | Pit)) != 0 || (mind.Shuns & cell >> 8) != 0;
                    // A mind that routes without crossing zones may change sector only into the
                    // sector its Passage names.
                    if (!closed && mind.Routes && !mind.CrossesZones && (Cell(mind.Tile) & SectorMask) != (cell & SectorMask))
                        closed = (mind.Passage & SectorMask) != (cell & SectorMask);
                    // A step onto a higher pile of crates is refused.
                    closed = closed || CrateCount(mind.Tile) < CrateCount(toward);
                }
            }
        }

        // The answer is stored under the adjusted route, which can differ from the d used for the
        // lookup.
        _tested |= 1 << route;
        _free = closed ? _free & ~(1 << route) : _free | 1 << route;
        return !closed;
    }

    // Who a glide along direction `d` runs into: an active platform (one), another combatant
    // (his index plus one), or nobody (zero); with a nonzero scale anything behind is ignored.
    public int Occupied<T>(T c, int d, int scale, Vector3 p, IEnumerable<Vector3> activePlatforms, IEnumerable<T> combatants, Func<T, Vector3> position) where T : BattleFighter
    {
        var mind = c.Mind;
        if (!ReferenceEquals(_testing, mind))
            ResetProbe(mind);
        if ((_looked >> d & 1) != 0)
            return _found[d];
        var (dx, dz) = Directions[d];
        bool Behind(int x, int z) => scale != 0 && (
            (dx > 0 && x < 0) || (dx < 0 && x > 0) || (dz > 0 && z < 0) || (dz < 0 && z > 0));
        // With scale 0 the probe point is p itself and Behind never filters.
        int ax = (int)p.X + dx * mind.ReachBonus * scale, ay = (int)p.Y, az = (int)p.Z + dz * mind.ReachBonus * scale;
        int hit = 0;
        foreach (var platform in activePlatforms)
        {
            int h = (int)platform.X - ax, r = (int)platform.Z - az;
            // Platforms block within Radius + 96 on each axis and within half of (Head + 32)
            // vertically.
            if (Behind(h, r) || Math.Abs(h) > mind.Radius + 96 || Math.Abs(r) > mind.Radius + 96 || Math.Abs((int)platform.Y - ay) > (mind.Head + 32 >> 1))
                continue;
            hit = 1;
            break;
        }

        if (hit == 0)
            foreach (var battler in combatants)
            {
                // Index 0 is skipped here, so a result of 1 always means a platform, never a
                // fighter.
                if (ReferenceEquals(battler, c) || battler.Dead || battler.Index >= Players || battler.Index == 0
                    || battler.Mind is not { } other)
                    continue;
                var at = position(battler);
                int h = (int)at.X - ax, r = (int)at.Z - az;
                if (Behind(h, r))
                    continue;
                int reach = other.Radius + mind.Radius + other.ReachBonus;
                if (Math.Abs(h) <= reach && Math.Abs(r) <= reach && Math.Abs((int)at.Y - ay) <= (mind.Head + other.Head >> 1))
                {
                    hit = battler.Index + 1;
                    break;
                }
            }

        _looked |= 1 << d;
        _found[d] = hit;
        return hit;
    }

    // Whether a mind may take a route through the air: nothing in the way, inside the room's
    // edges, not a barred tile nor the one it remembers, and not above the room's ceiling.
    public bool FlyFree<T>(T c, int d, Vector3 p, IEnumerable<Vector3> activePlatforms, IEnumerable<T> combatants, Func<T, Vector3> position) where T : BattleFighter
    {
        var mind = c.Mind;
        if (!ReferenceEquals(_testing, mind))
            ResetProbe(mind);
        if ((_tested >> d & 1) != 0)
            return (_free >> d & 1) != 0;

        var ahead = Step(mind.Tile, d);
        // The tile checked is the mind's own tile stepped by d, with a glide probe scaled by 1.
        bool closed = Occupied(c, d, 1, p, activePlatforms, combatants, position) != 0 || !InBounds(ahead)
            || (Cell(ahead) & Barrier) != 0
            || ahead == mind.Memory;
        // Cruising 128 above the next floor must not reach past Ceiling. For example, with Ceiling
        // -192 a floor of -128 gives -256 and is refused. This refusal returns without being
        // memoised.
        if (!closed && Ceiling != 0 && FloorOf(ahead) + Cruise < Ceiling)
            return false;

        _tested |= 1 << d;
        _free = closed ? _free & ~(1 << d) : _free | 1 << d;
        return !closed;
    }

    public int StepFloor((int X, int Z) tile, int h, Func<int, bool> flyFree)
    {
        // Bits 10-11 of h select an orthogonal direction: 1024 gives 2, 2048 gives 4, 3072 gives
        // 6. Low bits of zero test only that direction; otherwise it and the next two clockwise
        // indices are tested.
        int turn = h >> 9 & 6;
        int floor = 0;
        for (int pick = 0; pick < ((h & 1023) == 0 ? 1 : 3); pick++)
        {
            int dir = turn + pick & 7;
            if (flyFree(dir))
                floor = Math.Min(floor, FloorOf(Step(tile, dir)));
        }

        return floor;
    }

    // The highest floor along a straight line between two points, sampled in sixteen steps.
    public int RouteFloor(int x0, int z0, int x1, int z1)
    {
        // Steps are one sixteenth of each delta. Starting from 0, the result is never above 0, and
        // FloorOf wraps coordinates past the grid.
        int dx = x1 - x0 >> 4, dz = z1 - z0 >> 4, destination = 0;
        for (int step = 0; step < 16; step++)
        {
            x0 += dx;
            z0 += dz;
            destination = Math.Min(destination, FloorOf((x0 >> 7, z0 >> 7)));
        }

        return destination;
    }

    /// <summary>
    /// Floor words, initialised with the object, so they exist before Survey runs.
    /// </summary>
    private readonly ushort[] _floors = new ushort[CellCount];
    /// <summary>
    /// Per-direction results cached by Ahead and Occupied.
    /// </summary>
    private readonly int[] _found = new int[Directions.Length];
}
