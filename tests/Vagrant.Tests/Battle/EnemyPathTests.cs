using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using Solderen.Games.Vagrant.Battle;
using Solderen.Games.Vagrant.Field;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

public class EnemyPathTests
{
    /// <summary>The room as the enemy controller asks it: one fighter and the platforms; every
    /// other member answers its type's default (no floor, no content, nothing walking).</summary>
    public class Room : DispatchProxy
    {
        public BattleFighter Fighter;
        public List<(Vector3 Position, bool Off)> Platforms = [];
        public List<((int, int), (int, int))> Docks = [];
        public uint Link;

        protected override object Invoke(MethodInfo method, object[] args) => method.Name switch
        {
            "Fighters" or "get_AllCombatants" => new List<BattleFighter> { Fighter },
            "CombatantById" => Fighter,
            "PlatformUnder" => -1,
            // Every platform stands waiting (elapsed 0) at its position.
            "PlatformState" => (int)args[0] < Platforms.Count
                ? (Platforms[(int)args[0]].Position, Platforms[(int)args[0]].Position, 0, Platforms[(int)args[0]].Off)
                : null,
            "get_Docks" => Docks,
            // Zone 0 west of tile 8, zone 1 east of it, joined by one junction.
            "TileZone" => (int)args[0] < 8 ? 0 : 1,
            "ZoneLink" => Link,
            // As both hosts give it: the positions of the platforms not switched off.
            "get_ActivePlatforms" => Platforms.Where(p => !p.Off).Select(p => p.Position).ToList(),
            _ => method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null,
        };
    }

    private static (EnemyController, Room, BattleFighter) Battle(EnemyMind mind, Vector3 at)
    {
        var host = DispatchProxy.Create<IEnemyBattleHost, Room>();
        var room = (Room)(object)host;
        room.Fighter = new BattleFighter { Index = 1, Mind = mind, Body = new FieldActor("enemy", 1) { MapPosition = at } };
        return (new EnemyController(host), room, room.Fighter);
    }

    // A second scripted walk while the first is under way sends the walker to the new point and
    // leaves the stock mind's stepping as it was.
    [Fact]
    public void ScriptedWalkMidScriptRetargetsTheWalker()
    {
        var (enemies, _, c) = Battle(new EnemyMind { StepHeight = 130, StepReach = 1 }, Vector3.Zero);

        enemies.ScriptedWalk("enemy", 1000, 2000);
        enemies.ScriptedWalk("enemy", 3000, 400);

        Assert.Equal((3000, 400), c.Mind.Script.ScriptPoint);
        Assert.Equal((130, 1), (c.Mind.StepHeight, c.Mind.StepReach));
    }

    // An aimed jump lands on a platform under its arc even when a platform listed before it is
    // switched off.
    [Fact]
    public void AimedJumpLandsOnAPlatformListedAfterOneSwitchedOff()
    {
        var mind = new EnemyMind { Jump = 3, JumpMode = 2, JumpFrames = 5 };
        var (enemies, room, c) = Battle(mind, new Vector3(64, 0, 64));
        room.Platforms.Add((new Vector3(900, 0, 900), true));
        room.Platforms.Add((new Vector3(64, 2, 64), false));

        enemies.Embody(c);

        Assert.True(mind.Raised);
        Assert.Equal(2f, c.Body.Position.Y);
    }

    // A walker that claimed the platform waiting at its junction and then lands gives the claim
    // up, so the next walker there boards the same platform, here the fourth (claim bit 5).
    [Fact]
    public void LandingRiderFreesItsPlatformForTheNextWalker()
    {
        var junction = new Vector3(2 * 128 + 64, 0, 2 * 128 + 64);
        // Lands at once: aloft for 121 frames, walking and flying.
        var (enemies, room, first) = Battle(new EnemyMind { Airborne = true, Aground = 121, Moves = 2 | 16 }, junction);
        enemies.Nav.Survey(32, 32, (x, z) => 0L, (x, z) => 0, (x, z) => 0, [], false, null, null, 0);
        for (int i = 0; i < 3; i++) room.Platforms.Add((new Vector3(4000, 0, 4000), true));
        room.Platforms.Add((new Vector3(3 * 128 + 64, 0, 2 * 128 + 64), false));
        for (int i = 0; i < 6; i++) room.Docks.Add(((31, 31), (31, 31)));
        room.Docks.Add(((2, 2), (3, 2)));
        room.Docks.Add(((6, 2), (5, 2)));
        // The junction at tile (2, 2) boards a platform: x in bits 5-9, z in bits 0-4, bit 10.
        room.Link = 2 << 5 | 2 | 1 << 10;

        enemies.ScriptedWalk("enemy", 2000, 320);
        enemies.StepScripted();
        var next = new BattleFighter { Index = 2, Mind = new EnemyMind(), Body = new FieldActor("next", 1) { MapPosition = junction } };
        room.Fighter = next;
        enemies.ScriptedWalk("next", 2000, 320);
        enemies.StepScripted();

        Assert.Equal(5, first.Mind.Script.Riding);
        Assert.Equal(5, next.Mind.Script.Riding);
    }
}
