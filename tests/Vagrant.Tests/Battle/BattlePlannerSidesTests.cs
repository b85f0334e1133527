using System.Collections.Generic;
using Solderen.Games.Vagrant.Battle;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

public class BattlePlannerSidesTests
{
    private const uint Friendly = 2u << 6, Hostile = 3u << 6, SeenNeutral = 1u << 6 | 1u;

    private static BattleFighter Minded(int index) => new() { Index = index, Mind = new EnemyMind { Defends = true } };

    private static void Friends(BattleFighter x, BattleFighter y)
    {
        x.Mind.Relations[y.Index] = Friendly;
        y.Mind.Relations[x.Index] = Friendly;
    }

    // A defender turns on a fighter it sees and a mutual friend is hostile to, unless another
    // mutual friend shields that fighter: friendly to it, or with a friendly stance parked while
    // it is heard.
    [Theory]
    [InlineData(null, 3u)]
    [InlineData(Friendly, 1u)]
    [InlineData(Hostile | 0x7Fu << 20 | 2u << 28, 1u)]
    public void DefenderTurnsOnWhomAFriendFightsUnlessAnotherShieldsIt(uint? shieldToIntruder, uint stance)
    {
        BattleFighter defender = Minded(1), friend = Minded(2), intruder = Minded(3);
        Friends(defender, friend);
        defender.Mind.Relations[3] = SeenNeutral;
        friend.Mind.Relations[3] = Hostile;
        var fighters = new List<BattleFighter> { defender, friend, intruder };
        if (shieldToIntruder is { } relation)
        {
            BattleFighter other = Minded(4);
            Friends(defender, other);
            other.Mind.Relations[3] = relation;
            fighters.Add(other);
        }

        new BattlePlanner(null, () => 0u).TakeSides(defender, fighters, null);

        Assert.Equal(stance, defender.Mind.Relations[3] >> 6 & 3u);
    }
}
