using System.Linq;
using System.Numerics;
using System.Text.Json.Nodes;
using Solderen.Games.Vagrant.Field;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

public class RoomCollisionTests
{
    // A 2x2-tile room in MapConversion's layout: 8x8 height cells of 32 units. Tile (0,0) lies at
    // -32, tile (1,0) is a stair at -64, tile (0,1) is wholly solid, tile (1,1) is flat ground.
    // Tiles (0,0) and (1,0) are zones 1 and 2; the link from zone 1 toward zone 2 is 0x1234.
    static RoomCollision Room()
    {
        var heights = Enumerable.Range(0, 64).Select(i => (i / 8 < 4, i % 8 < 4) switch { (true, true) => -32, (true, false) => -64, _ => 0 });
        var ceilings = Enumerable.Range(0, 64).Select(i => i == 0 ? -512 : 0);
        var links = Enumerable.Range(0, 256).Select(i => i == 2 * 16 + 1 ? 0x1234 : 0);
        var json = $$"""
            {"floor":{"columns":8,"rows":8,"cell":32,"heights":[{{string.Join(",", heights)}}],
             "marks":[{{string.Join(",", Enumerable.Repeat(0, 64))}}],"ceilings":[{{string.Join(",", ceilings)}}]},
             "tile_attributes":[{{1 << 23}},{{2 << 23 | 32}},{{5 << 10}},0],
             "zone_links":[{{string.Join(",", links)}}]}
            """;
        var room = new RoomCollision();
        room.LoadFromJson(JsonNode.Parse(json) as JsonObject);
        return room;
    }

    static float? None(Vector3 _) => null;

    [Fact]
    public void FloorAndCeilingHeights()
    {
        var room = Room();
        Assert.Equal((2, 2), (room.TileColumns, room.TileRows));
        Assert.Equal(-32f, room.FloorHeight(new Vector3(40, 0, 40), None, None));
        Assert.Equal(-64f, room.FloorHeight(new Vector3(200, 0, 40), None, None));
        // Off the grid the point keeps its own height; a platform deck wins over a crate top.
        Assert.Equal(-7f, room.FloorHeight(new Vector3(-1, -7, 40), None, None));
        Assert.Equal(-300f, room.FloorHeight(new Vector3(40, 0, 40), _ => -300, _ => -128));
        Assert.Equal(-128f, room.FloorHeight(new Vector3(40, 0, 40), None, _ => -128));
        // The ceiling is the cell's value sign-extended from 15 bits, 0 where the cell has none
        // and off the grid.
        Assert.Equal(-512, room.CeilingAt(10, 10));
        Assert.Equal(0, room.CeilingAt(40, 10));
        Assert.Equal(0, room.CeilingAt(-10, 10));
        Assert.Equal(-64, room.TileFloor(1, 0) << 17 >> 17);
    }

    [Fact]
    public void BlockedTileHasNoFloorUntilOpened()
    {
        var room = Room();
        var inside = new Vector3(40, 0, 170);
        Assert.True(room.Solid(inside));
        Assert.Null(room.FloorAt(inside, None, None));
        // A platform deck over a solid tile still carries.
        Assert.Equal(-200f, room.FloorAt(inside, _ => -200, None));
        room.ToggleTileBlock(0, 1);
        Assert.Equal(0f, room.FloorAt(inside, None, None));
        room.BlockTile(0, 1, true);
        Assert.True(room.Solid(inside));
        room.BlockTile(0, 1, false);
        Assert.False(room.Solid(inside));
        Assert.Null(room.FloorAt(new Vector3(300, 0, 40), None, None));
    }

    [Fact]
    public void ZoneLinkIsIndexedByTargetThenSourceZone()
    {
        var room = Room();
        Assert.Equal((1, 2), (room.TileZone(0, 0), room.TileZone(1, 0)));
        Assert.Equal(0x1234u, room.ZoneLink(2, 1));
        Assert.Equal(0u, room.ZoneLink(1, 2));
        Assert.Equal(0u, room.ZoneLink(16, 0));
    }

    [Fact]
    public void StairsAreMarkedByTheirTile()
    {
        var room = Room();
        Assert.True(room.Stairs(new Vector3(200, 0, 50)));
        Assert.False(room.Stairs(new Vector3(50, 0, 50)));
        Assert.False(room.Stairs(new Vector3(-50, 0, 50)));
    }

    [Fact]
    public void TileWithoutAClearBlockFallsBackToItsInnerCorner()
    {
        // One tile of 4x4 cells; marked cells read as holes. A checkerboard leaves no clear 2x2
        // block, so the tile's height is the sample at corner 10 (cell 2,2), not the highest one.
        var heights = Enumerable.Range(0, 16).Select(i => i == 2 * 4 + 2 ? -16 : i == 0 ? -48 : 0);
        var marks = Enumerable.Range(0, 16).Select(i => (i % 4 + i / 4) % 2);
        var room = new RoomCollision();
        room.LoadFromJson(JsonNode.Parse($$$"""
            {"floor":{"columns":4,"rows":4,"heights":[{{{string.Join(",", heights)}}}],"marks":[{{{string.Join(",", marks)}}}]}}
            """) as JsonObject);
        Assert.Equal(-16, room.TileFloor(0, 0) << 17 >> 17);
    }
}
