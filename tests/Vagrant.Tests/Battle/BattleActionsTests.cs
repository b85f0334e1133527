using System.Collections.Generic;
using Solderen.Games.Vagrant.Battle;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

public class BattleActionsTests
{
    [Fact]
    public void AbilityWindow_AMissedBlowClosesTheChain()
    {
        var ashley = new BattleFighter { Hp = 100, MaxHp = 100 };
        var enemy = new BattleFighter { Hp = 100, MaxHp = 100 };
        int[] chain = [22, 0, 0], defense = [0, 0, 0];
        var used = new List<int>();
        // Circle two frames after the landing: an on-time press.
        bool Press(bool landed, BattleResolution blow)
        {
            int landAt = 10, links = 0, lastButton = -1, lastGrade = -1, grades = 0;
            bool attempted = false;
            BattleSession.StepAbilityWindow(ashley, enemy, ashley, true, landed, blow, chain, defense, 8,
                ref landAt, ref links, ref lastButton, ref attempted, ref lastGrade, ref grades,
                b => b == "ps_circle", () => 0, _ => { }, (g, i) => { }, (id, c) => used.Add(id), c => { }, c => { });
            return grades > 0;
        }

        // The blow landed as a miss: no window, the press is not even graded.
        Assert.False(Press(false, null));
        Assert.Empty(used);
        // A blow that landed, or one still in flight, keeps the window open.
        Assert.True(Press(true, null));
        Assert.True(Press(false, new BattleResolution()));
        Assert.Equal([22, 22], used);
    }
}
