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

        protected override object Invoke(MethodInfo method, object[] args) => method.Name switch
        {
            "Fighters" => new List<BattleFighter> { Fighter },
            "CombatantById" => Fighter,
            "PlatformUnder" => -1,
            "PlatformState" => (int)args[0] < Platforms.Count
                ? (Platforms[(int)args[0]].Position, Platforms[(int)args[0]].Position, -1, Platforms[(int)args[0]].Off)
                : null,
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
}
