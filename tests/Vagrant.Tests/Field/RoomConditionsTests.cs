using System.Text.Json.Nodes;
using Solderen.Games.Vagrant.Field;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

public class RoomConditionsTests
{
    sealed class Room : IRoomConditionContext
    {
        public int[] Flags { get; } = new int[1024];
        public (int TileX, int TileZ) AshleyTile { get; set; }
        public bool StandingStill { get; set; }
        public int HostileCount { get; set; }
        public string ResolveActor(int value) => (value & 0x1000) != 0 ? "slot:" + (value & 31) : "npc" + value;
        public bool IsActorVisible(string id) => id == "npc7";
        public int? HitPointPercent(string id) => id == "slot:2" ? 40 : null;
        public bool IsActorMarked(string id) => false;
    }

    static RoomConditions Load(string json)
    {
        var conditions = new RoomConditions();
        conditions.LoadFromJson(JsonNode.Parse(json) as JsonArray);
        return conditions;
    }

    [Fact]
    public void FirstConditionOfTheTypeWhoseTestsAllPassPlaysItsEvent()
    {
        // Type 4 on tile (3,5): a local event of the room; type 8 when actor 7 is not shown: a
        // shared event.
        var conditions = Load("""
            [{"types":4,"event":2,"local":true,"tests":[{"op":1,"negate":false,"bytes":[3,5]}]},
             {"types":12,"event":31,"local":false,"tests":[{"op":4,"negate":true,"bytes":[7,0]}]}]
            """);
        var room = new Room { AshleyTile = (3, 5) };
        Assert.Equal("event_z012_m03_l2", conditions.Evaluate(12, 3, 4, room));
        Assert.Null(conditions.Evaluate(12, 3, 8, room));
        room.AshleyTile = (4, 5);
        Assert.Null(conditions.Evaluate(12, 3, 4, room));
        // Flag 210 (bytes 0x23, 0x48: index 3 << 6 | 18) equal to 5 (selector nibble 0x20).
        conditions = Load("""[{"types":2,"event":9,"local":false,"tests":[{"op":3,"negate":false,"bytes":[35,72,5]}]}]""");
        Assert.Null(conditions.Evaluate(12, 3, 2, room));
        room.Flags[210] = 5;
        Assert.Equal("event_evt0009", conditions.Evaluate(12, 3, 2, room));
    }

    [Fact]
    public void CountsAndPercentagesGoIntoTheirFlagAndPass()
    {
        // Op 5 with selector 4 stores the hostile count into flag 300; op 7 stores slot 2's HP
        // percentage into flag 301. Both then pass whatever the value.
        var conditions = Load("""
            [{"types":1,"event":1,"local":false,"tests":[{"op":5,"negate":false,"bytes":[4,44,1]},{"op":7,"negate":false,"bytes":[2,16,45,1]}]}]
            """);
        var room = new Room { HostileCount = 0 };
        Assert.Equal("event_evt0001", conditions.Evaluate(1, 1, 1, room));
        Assert.Equal((0, 40), (room.Flags[300], room.Flags[301]));
    }
}
