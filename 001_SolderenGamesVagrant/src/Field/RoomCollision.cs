using System;
using System.Numerics;
using System.Text.Json.Nodes;

namespace Solderen.Games.Vagrant.Field
{
    /// <summary>
    /// A room's collision grid as MapConversion writes it: the "floor" object (32-unit height
    /// cells, their marks and ceilings), the per-tile "tile_attributes" words of 128-unit tiles and
    /// the 16x16 "zone_links" table. Heights grow downward (Y points down).
    /// </summary>
    public sealed class RoomCollision
    {
        private int _columns, _rows;
        private float[] _heights = [];
        private bool[] _marks = [];
        private int[] _ceilings = [];
        private long[] _attributes = [];
        private uint[] _zoneLinks = [];

        /// <summary>Tiles across: four height cells to a tile.</summary>
        public int TileColumns => _columns / 4;

        /// <summary>Tiles deep: four height cells to a tile.</summary>
        public int TileRows => _rows / 4;

        public void LoadFromJson(JsonObject room)
        {
            // A room without a floor has no cells; every lookup then answers as off the grid.
            var floor = room?["floor"] as JsonObject;
            Load(floor?["columns"]?.GetValue<int>() ?? 0, floor?["rows"]?.GetValue<int>() ?? 0,
                Read(floor?["heights"] as JsonArray, node => node.GetValue<float>()),
                Read(floor?["marks"] as JsonArray, node => node.GetValue<int>() != 0),
                Read(floor?["ceilings"] as JsonArray, node => node.GetValue<int>()),
                Read(room?["tile_attributes"] as JsonArray, node => node.GetValue<long>()),
                Read(room?["zone_links"] as JsonArray, node => (uint)node.GetValue<long>()));
        }

        /// <summary>Takes a room's tables as they are: the arrays are kept, not copied, so a
        /// holder that changes them (a tile opened) changes what the rules read.</summary>
        public void Load(int columns, int rows, float[] heights, bool[] marks, int[] ceilings, long[] attributes, uint[] zoneLinks)
        {
            (_columns, _rows, _heights, _marks, _ceilings, _attributes, _zoneLinks) =
                (columns, rows, heights, marks, ceilings, attributes, zoneLinks);
        }

        private static T[] Read<T>(JsonArray values, Func<JsonNode, T> read)
        {
            var result = new T[values?.Count ?? 0];
            for (int i = 0; i < result.Length; i++) result[i] = values[i] is { } node ? read(node) : default;
            return result;
        }

        /// <summary>The floor under a point: a platform deck first, then a crate top, then the
        /// height cell. Outside the grid the point's own height is returned, so it never falls.</summary>
        public float FloorHeight(Vector3 position, Func<Vector3, float?> platformTop, Func<Vector3, float?> crateTop)
        {
            int cx = (int)MathF.Floor(position.X / 32f), cz = (int)MathF.Floor(position.Z / 32f);
            if (cx < 0 || cz < 0 || cx >= _columns || cz >= _rows) return position.Y;
            if (platformTop(position) is { } top) return top;
            if (crateTop(position) is { } mound) return mound;
            return _heights[cz * _columns + cx];
        }

        /// <summary>The floor a point may stand on, or null off the grid or inside a solid part
        /// of a tile.</summary>
        public float? FloorAt(Vector3 position, Func<Vector3, float?> platformTop, Func<Vector3, float?> crateTop)
        {
            int x = (int)MathF.Floor(position.X / 32), z = (int)MathF.Floor(position.Z / 32);
            if (x < 0 || z < 0 || x >= _columns || z >= _rows) return null;
            // A platform under the position wins even over a solid tile; a crate is checked only
            // after the solidity test.
            if (platformTop(position) is float ride) return ride;
            if (Solid(position)) return null;
            if (crateTop(position) is float heap) return heap;
            // TileAttributes works on 128-unit tiles, so the 32-unit cell index is divided by 4.
            // Bit 17 forces a floor height of 32.
            return (TileAttributes(x / 4, z / 4) & 1 << 17) != 0 ? 32 : _heights[z * _columns + x];
        }

        /// <summary>The ceiling over a floor point: the cell's value sign-extended from its low
        /// 15 bits, or 0 out of range or where no ceiling table is present.</summary>
        public int CeilingAt(int x, int z)
        {
            // The unsigned casts make a negative coordinate fail the bound check, because its
            // shifted value becomes a very large uint.
            if (_ceilings.Length == 0 || (uint)(x >> 7) >= (uint)TileColumns || (uint)(z >> 7) >= (uint)TileRows) return 0;
            // Ceiling values are kept as their low 15 bits sign-extended: shifting left 17 then
            // arithmetically right 17 turns 0x4000 into -16384 and leaves 0x3fff as 16383.
            return _ceilings[(z >> 5) * _columns + (x >> 5)] << 17 >> 17;
        }

        /// <summary>The floor sample at one field-world point: the low 15 bits carry the height
        /// and bit 15 is the cell's mark; out of range gives -0x8000.</summary>
        public short Sample(int x, int z)
        {
            if (_heights.Length == 0 || (uint)(x >> 7) >= (uint)TileColumns || (uint)(z >> 7) >= (uint)TileRows) return -0x8000;
            // Heights are sampled per 32-unit cell (x >> 5), four cells to a 128-unit tile, while
            // the range check above works in whole tiles; x = 200 gives tile 1 and cell 6.
            var cell = (z >> 5) * _columns + (x >> 5);
            // The height is truncated to an int before masking, so it wraps into 15 bits; bit 15
            // is set only when a mark exists for this cell, and a marks table shorter than the
            // heights table simply leaves the rest unmarked.
            return (short)((int)_heights[cell] & 0x7fff | (cell < _marks.Length && _marks[cell] ? 0x8000 : 0));
        }

        /// <summary>The height of a whole tile: the highest of its 16 samples, unless holes leave
        /// no clear 2x2 block, when the SW cell's NE corner stands for it.</summary>
        public short TileFloor(int x, int z)
        {
            int x0 = x * 128, z0 = z * 128;
            // Before the scan, flat holds the tile's centre sample, so any corner that is higher
            // replaces it.
            short flat = Sample(x0 + 64, z0 + 64), lift = 0;
            int hole = 0;
            for (int corner = 0; corner < 16; corner++)
            {
                // The 16 samples form a 4x4 grid at 32-unit steps: the high two bits of corner pick
                // the x column and the low two bits pick the z row.
                short value = Sample(x0 + (corner >> 2) * 32, z0 + (corner & 3) * 32);
                if (corner == 10) lift = value; // the SW cell's NE corner
                if (value < 0) hole |= 1 << corner;
                // Heights are compared on their low 15 bits only (shift left 17, then arithmetic
                // shift right 17), so flag bits above bit 14 never decide which sample is highest.
                if (flat << 17 >> 17 < value << 17 >> 17) flat = value;
            }
            if (hole == 0) return flat;
            // A clear 2x2 block of samples shows up as the mask 0x33 shifted to one of the offsets
            // below. If any block is free of holes, the highest sample stands; otherwise the tile
            // falls back to corner 10.
            int bits = ~hole;
            foreach (int at in new[] { 0, 1, 2, 4, 5, 6, 8, 9 })
                if ((bits & 0x33 << at) == 0x33 << at) return flat;
            return lift;
        }

        /// <summary>The attribute word of a tile; 0 outside the grid.</summary>
        public long TileAttributes(int x, int z)
        {
            int width = TileColumns, depth = TileRows;
            if (x < 0 || z < 0 || x >= width || z >= depth || z * width + x >= _attributes.Length) return 0;
            return _attributes[z * width + x];
        }

        /// <summary>The zone a tile belongs to (attribute bits 23 to 26).</summary>
        public int TileZone(int x, int z) => (int)(TileAttributes(x, z) >> 23 & 15);

        /// <summary>The junction word that leads from one zone toward another; 0 without one.</summary>
        public uint ZoneLink(int to, int from)
        {
            int index = to * 16 + from;
            return index < _zoneLinks.Length ? _zoneLinks[index] : 0;
        }

        /// <summary>Whether the tile is one the enemies perceive (attribute bit 29).</summary>
        public bool Perceived(int x, int z) => (TileAttributes(x, z) >> 29 & 1) != 0;

        /// <summary>Whether the tile under a point is a stair (attribute bit 5).</summary>
        public bool Stairs(Vector3 position)
            => (TileAttributes((int)MathF.Floor(position.X / 128), (int)MathF.Floor(position.Z / 128)) & 32) != 0;

        /// <summary>Whether a point lies in the solid part of its tile.</summary>
        public bool Solid(Vector3 position)
        {
            int x = (int)MathF.Floor(position.X / 128), z = (int)MathF.Floor(position.Z / 128);
            float local = position.X - x * 128, second = position.Z - z * 128;
            // Bits 10 to 12 give the tile's shape: 5 is fully solid, and 1 to 4 block one
            // triangular half cut along a diagonal. For example, with 1, local 100 and second 40
            // sum to 140, which is over 128, so the point is solid.
            return (TileAttributes(x, z) >> 10 & 7) switch
            {
                5 => true, 1 => local + second > 128, 2 => local > second,
                3 => local + second < 128, 4 => local < second, _ => false
            };
        }

        /// <summary>Makes a tile wholly solid (shape 5) or clears its shape.</summary>
        public void BlockTile(int x, int z, bool blocked)
        {
            int cell = z * TileColumns + x;
            if (cell < 0 || cell >= _attributes.Length) return;
            _attributes[cell] = _attributes[cell] & ~(7L << 10) | (blocked ? 5L << 10 : 0);
        }

        /// <summary>Flips a tile between open and wholly solid; flipping twice restores it.
        /// Cells off the attribute grid are skipped.</summary>
        public void ToggleTileBlock(int x, int z)
        {
            int cell = z * TileColumns + x;
            if (cell >= 0 && cell < _attributes.Length) _attributes[cell] ^= 0x1400;
        }
    }
}
