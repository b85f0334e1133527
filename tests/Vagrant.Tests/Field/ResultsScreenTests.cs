using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Solderen.Games.Vagrant.Battle;
using Solderen.Games.Vagrant.Field;
using Solderen.Games.Vagrant.Installation;
using VagrantHost.StandIns;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

public class ResultsScreenTests
{
    static void Put(byte[] data, int at, long value, int size)
    {
        for (int i = 0; i < size; i++) data[at + i] = (byte)(value >> 8 * i);
    }

    // MENU/MENUF.PRG's results tables, where the menu layout reads them. Glyphs 0-9 (the digits) and 40-43 (one rank
    // word each) are 12x8 sprites on page 29 (VRAM 832,256, 4-bit) with the CLUT at 768,511; every shade is neutral.
    static byte[] MenuProgram()
    {
        var program = new byte[0x704C];
        for (int glyph = 0; glyph < 14; glyph++)
        {
            int at = 0x69D8 + (glyph < 10 ? glyph : 30 + glyph) * 8;
            program[at] = (byte)(glyph * 12); program[at + 2] = 12; program[at + 3] = 8;
            Put(program, at + 4, 29, 2); Put(program, at + 6, 511 << 6 | 48, 2);
        }
        for (int colour = 0; colour < 22; colour++) program[0x6F38 + colour * 4] = program[0x6F39 + colour * 4] = program[0x6F3A + colour * 4] = 128;
        for (int rank = 0; rank < 16; rank++) { program[0x6DD0 + rank * 4] = 1; program[0x6DD1 + rank * 4] = (byte)(40 + Math.Min(rank, 3)); }
        // Reel 0 (strength lowest) lands on icon 13, reel 1 (intelligence) on 15 and reel 2 (agility) on 14.
        for (int reel = 0; reel < 3; reel++)
            for (int slot = 0; slot < 16; slot++)
            {
                Put(program, 0x6E10 + (reel * 16 + slot) * 4, new[] { 13, 15, 14 }[reel], 2);
                Put(program, 0x6E12 + (reel * 16 + slot) * 4, reel + 1, 2);
            }
        int[] titles = [10, 2, 2, 0], scores = [900000, 500000, 200000, 100000];
        for (int rank = 0; rank < 4; rank++) { Put(program, 0x6FEC + rank * 2, titles[rank], 2); Put(program, 0x700C + rank * 4, scores[rank], 4); }
        for (int kind = 0; kind < 6; kind++) Put(program, 0x398 + kind * 2, 10 * (kind + 1), 2);
        for (int kind = 0; kind < 10; kind++) Put(program, 0x3A4 + kind * 2, kind + 1, 2);
        Encoding.ASCII.GetBytes("PRESS").CopyTo(program, 0x388);
        Encoding.ASCII.GetBytes("BUTTON").CopyTo(program, 0x390);
        return program;
    }

    // SMALL/RANK.DIS: three 4-bit TIMs 33312 bytes apart. The first's CLUT gives entry n red 2n; its texels hold the
    // digits in entries 2-11 and the rank words in 12-15, 12 texels apart.
    static byte[] RankPictures()
    {
        var rank = new byte[3 * 33312];
        for (int seed = 0; seed < 3; seed++) { Put(rank, seed * 33312 + 8, 524, 4); Put(rank, seed * 33312 + 540, 64, 2); }
        for (int entry = 2; entry < 16; entry++) Put(rank, 20 + entry * 2, entry * 2, 2);
        for (int u = 0; u < 168; u++)
            for (int v = 0; v < 8; v++) rank[544 + v * 128 + (u >> 1)] |= (byte)((u / 12 + 2) << (u & 1) * 4);
        return rank;
    }

    // The CLUT entry (glyph + 2) a 12-pixel cell shows at its middle: dithering leaves red 2n or 2n - 1.
    static int Glyph(StandInPs1Screen screen, int x, int y) => ((int)Math.Round(screen.Image!.Pixels[(y * 320 + x + 6) * 4] * 31 / 255.0) + 1) / 2 - 2;

    // The results screen as VagrantFieldController opens and steps it (OpenResults, StepResults): the tallies of a play
    // record reckoned into a score, the map percent from the memory card's tables, the titles counted, then one step
    // a frame with the circle press read each frame, until the award is taken.
    [Fact]
    public void ResultsScreen_ShowsTheRecordsScoreAndRank_AndClosesOnCircleWithTheLowestStatsAward()
    {
        var record = new PlayRecord();
        var flags = new int[1024];
        // Two class-1 kills (max HP 200): 2 x 20 points, streak 200 + 300. Four sword attacks: 4 x 4 points.
        record.RecordKill(1, 200, 0, 3); record.RecordKill(1, 200, 0, 3);
        for (int i = 0; i < 4; i++) record.Attacked(3);
        record.Acted(77, flags);
        record.MaxChain = 12;
        record.TimeTrials.Add(3 * 256 + 5);
        record.Clears = 1;
        flags[204] = 1;
        // A 400-minute clear: titles 0x2 and 0x10 count (the others lie above the low 16 bits).
        record.RecordClear(400 * 3600, 0, flags, [], []);
        var card = JsonNode.Parse("{\"rooms\":[" + string.Join(",", Enumerable.Range(0, 100).Select(i => $"[{1 + i / 50},{i % 50}]"))
            + "],\"counted\":[" + string.Join(",", Enumerable.Repeat(4294967295L, 16)) + "]}")!.AsObject();
        var visited = Enumerable.Range(0, 90).Select(i => (1 + i / 50, i % 50)).ToHashSet();

        var host = new StandInGameHost("/nonexistent", []);
        var screen = (StandInPs1Screen)host.CreatePs1Screen("Results", 24);
        var overlay = (StandInScreenOverlay)host.CreateScreenOverlay("ResultsPrompt", 25);
        var sounds = new List<int>();
        var stopped = new List<int>();
        var results = new ResultsPresenter(screen, overlay, VagrantFieldController.VisibleLines, VagrantFieldController.PixelAspect, visible =>
        {
            screen.Visible = visible;
            if (!visible) overlay.ClearLayer("results_prompt");
        }) { Sound = sounds.Add, StopSound = stopped.Add };
        var tables = (JsonObject)JsonNode.Parse(ResultsConversion.Export(MenuProgram()).ToJsonString())!;
        results.Configure(RankPictures(), tables, new HudLetteringLayout(Enumerable.Repeat(6, 59).ToArray(), new int[59], new int[676]));
        record.ApplyHealBonus();
        var score = results.Reckon(record.EnemyKills, record.WeaponAttacks, record.MaxChain, record.Clears,
            record.TimeTrials.Count, record.Clears > 0 ? record.BestClearMinutes : 0, record.StreakScore, record.OtherScore);
        // (40 + 16 + 12 x 40 + 20000 + 100000) x 1.5 under 540 minutes, + 500 streak + 99900 heal bonus.
        Assert.Equal(281204, score);
        var percent = PlayRecord.MapPercentFromJson(card, visited, record.BestMapPercent);
        Assert.Equal(24, percent);
        results.Open((int)score, percent, record.TitleCount, 30, 20, 40);

        for (int frame = 0; frame < 300; frame++) Assert.True(results.Step(false));
        Assert.Same(screen, host.ShownPs1Screen);
        // The score's nine digits with commas after the third and sixth, the map's three, and the rank word: two
        // titles and 281204 points miss ranks 0 and 1 and make rank 2.
        int[] columns = [104, 116, 128, 143, 155, 167, 182, 194, 206];
        Assert.Equal(new[] { 0, 0, 0, 2, 8, 1, 2, 0, 4 }, columns.Select(x => Glyph(screen, x, 86)));
        Assert.Equal(new[] { 0, 2, 4 }, new[] { 143, 155, 167 }.Select(x => Glyph(screen, x, 108)));
        Assert.Equal(12, Glyph(screen, 154, 157));
        // The reel spins and the prompt slides in: its circle and the words PRESS and BUTTON.
        Assert.Equal(12, overlay.Layers["results_prompt"].Items.Count);

        // Circle stops the reel once it is at full speed; it lands on its own and then waits for circle.
        for (int frame = 0; frame < 40; frame++) Assert.True(results.Step(false));
        Assert.True(results.Step(true));
        Assert.Contains(118, sounds);
        for (int frame = 0; frame < 100 && stopped.Count == 0; frame++) Assert.True(results.Step(false));
        Assert.Equal(new[] { 116, 117 }, stopped);
        for (int frame = 0; frame < 100; frame++) Assert.True(results.Step(false));
        Assert.True(results.Step(true));
        for (int frame = 0; frame < 7; frame++) Assert.True(results.Step(false));
        Assert.False(results.Step(false));
        Assert.False(results.Showing);
        Assert.Null(host.ShownPs1Screen);
        Assert.False(overlay.Layers.ContainsKey("results_prompt"));
        // Intelligence was lowest, so its reel paid out, and the field grows intelligence by the count.
        Assert.Equal((15, 2), results.Result);
        var ashley = new BattleFighter { Strength = 30, Intelligence = 20, Agility = 40 };
        new FieldInventory().Grow(ashley, FieldInventory.BonusStatIndex(results.Result.Icon), results.Result.Count, true);
        Assert.Equal((30, 22, 40), (ashley.Strength, ashley.Intelligence, ashley.Agility));
    }

    // The time bonus needs a clear and under 600 minutes: doubled under 300, +1/2 under 540, +1/4 after; the streak and
    // other points are added after it. A chain of 12 adds 12 x 40.
    [Theory]
    [InlineData(0, 100, 480 + 7)]
    [InlineData(1, 299, 200960 + 7)]
    [InlineData(1, 300, 150720 + 7)]
    [InlineData(1, 540, 125600 + 7)]
    [InlineData(1, 600, 100480 + 7)]
    public void Reckon_TimeBonusFollowsTheClearTime(int clears, long minutes, long expected)
        => Assert.Equal(expected, new ResultsState().Reckon([], [], 12, clears, 0, minutes, 3, 4));
}
