using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using CalnoDex.Display;
using Solderen.Games.Vagrant.Battle;
using Solderen.Games.Vagrant.Field;
using VagrantHost.StandIns;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

/// <summary>
/// Saving to and loading from the memory card. VagrantFieldController reads FieldContent, which only a checked disc
/// gives, so these start behind it: the save document the controller builds (SaveCardStore.BuildSave over its
/// inventory, play record, flags and Ashley), written to a card slot under the host's user folder by the card screen
/// it opens, then picked on the load screen and restored as the controller's Resume restores it.
/// </summary>
public class SaveRoundTripTests
{
    // The card screen's texts: entry n reads "text n", so location 5's name is entry 46.
    private static readonly JsonArray Strings = new(Enumerable.Range(0, 64)
        .Select(i => (JsonNode)new JsonObject { ["text"] = $"text {i}" }).ToArray());

    private static FieldInventory StartInventory()
    {
        var inventory = new FieldInventory();
        inventory.LoadInitial(JsonNode.Parse("""
            {"items":[{"id":323,"count":2},{"id":330,"count":1}],
             "weapons":[{"slot":1,"blade":1,"grip":1,"equipped":true,"name":"Short"}],
             "blades":[{"slot":1,"id":1,"category":1,"strength":5}],
             "grips":[{"slot":1,"id":97,"category":1,"gem_slots":1}],
             "armour":[{"slot":1,"id":143,"limb":3,"strength":2}]}
            """)!.AsObject());
        inventory.EnsureDefaultWeapon();
        return inventory;
    }

    // The card screen as the field (and the title) builds it over the host's overlays and the saves folder.
    private static MemoryCardController<JsonObject> Cards(StandInGameHost host, string saves,
        Func<int, int, int, JsonObject, bool> write = null) =>
        new(host.CreateScreenOverlay("FieldCards", 20, OverlayBlend.Opaque),
            host.CreateScreenOverlay("FieldCardsGlow", 21, OverlayBlend.Additive), Strings, false,
            (card, slot, text) => SaveCardStore.ReadSlot(saves, card, slot, text), write);

    // Steps the screen until it closes, pressing circle on the card choice, the file list and the closing message.
    private static int Run(MemoryCardController<JsonObject> cards, Action<string> seen = null)
    {
        for (int frame = 0; frame < 3000; frame++)
        {
            string stage = cards.Showing.TrimEnd('*');
            seen?.Invoke(stage);
            int result = cards.Step(action => action == "ps_circle" && stage is "Slots" or "Files" or "Saved");
            if (result != 0) return result;
        }
        throw new TimeoutException("The card screen never closed.");
    }

    [Fact]
    public void AGameSavedAtASavePoint_LoadsBackFromTheCard_WithItsInventoryFlagsAndRecord()
    {
        var root = Path.Combine(Path.GetTempPath(), "vagrant-save-" + Guid.NewGuid().ToString("N"));
        try
        {
            var host = new StandInGameHost(root, []);
            string saves = Path.Combine(host.UserDataRoot, "saves");

            var inventory = StartInventory();
            inventory.Items[501] = 3;
            inventory.StoredItems[330] = 4;
            inventory.Visited.Add((9, 3));
            inventory.Visited.Add((12, 0));
            inventory.Abilities.AddRange([22, 25]);
            inventory.Spells.Add(7);
            inventory.Arts.Add(184);
            inventory.Mastered.Add(184);
            inventory.ChainButtons[1] = 22;
            inventory.DefenseButtons[0] = 25;
            inventory.Gains[2] = 6;
            var record = new PlayRecord { PlayFrames = 216000, Clears = 1, BestClearMinutes = 540, Titles = 0x2 };
            var flags = new int[1024];
            flags[0] = 1;
            flags[300] = 5;
            record.Acted(77, flags);
            record.RecordKill(2, 200, 10, 1);
            record.RecordKill(2, 200, 10, 1);
            record.Attacked(3);
            record.ArtKills[1] = 3;
            record.TimeTrials.Add(4);
            var ashley = new BattleFighter { Hp = 80, MaxHp = 100, Mp = 30, MaxMp = 40 };

            // SaveGame: Ashley stands at map x -10, z 300 (tiles -1, 2), facing 1024, weapon drawn.
            var save = Cards(host, saves, (card, slot, location, _) => SaveCardStore.WriteCard(saves, card, slot,
                location, SaveCardStore.BuildSave(9, 3, -1, 2, 1024f,
                    flag => flag >= 0 && flag < flags.Length ? flags[flag] : 0, inventory, record, ashley,
                    true, true, 5u, 1024f, 1536f, 42)) > 0);
            save.OpenSave(5, true);
            Assert.Equal(1, Run(save));

            // The title's Continue (or the field's Data page): the newest file is under the cursor.
            var load = Cards(host, saves);
            var shown = new List<string>();
            load.OpenLoad(true);
            Assert.Equal(1, Run(load, stage => { if (stage == "Files") shown = host.Overlays[^2].Texts.ToList(); }));
            Assert.Contains("text 46", shown);
            var loaded = load.Loaded;
            Assert.Equal((9, 3), (loaded["zone"]!.GetValue<int>(), loaded["map"]!.GetValue<int>()));

            var restoredFlags = new int[1024];
            var restored = new FieldInventory();
            var restoredRecord = new PlayRecord();
            var state = SaveCardStore.RestoreSave(loaded, restoredFlags, restored, restoredRecord);

            Assert.Equal(new SaveCardStore.RestoredSaveState(9, 3, -1, 2, 1024f, 80, 30, true, true, 5u, 1024f, 1536f),
                state);
            Assert.Equal(flags, restoredFlags);
            Assert.Equal(inventory.Items, restored.Items);
            Assert.Equal(inventory.StoredItems, restored.StoredItems);
            Assert.Equal(inventory.Equipment.Select(e => e.ToJsonString()), restored.Equipment.Select(e => e.ToJsonString()));
            Assert.True(inventory.Visited.SetEquals(restored.Visited));
            Assert.Equal([22, 25], restored.Abilities);
            Assert.Equal([7], restored.Spells);
            Assert.Equal([184], restored.Arts);
            Assert.Equal([184], restored.Mastered);
            Assert.Equal([0, 22, 0], restored.ChainButtons);
            Assert.Equal([25, 0, 0], restored.DefenseButtons);
            Assert.Equal([0, 0, 6, 0, 0], restored.Gains);
            // The held weapon and the worn armour are the inventory's own records again, not copies beside them.
            var weapon = Assert.Single(restored.Weapons());
            Assert.Equal("Short", restored.EquippedWeapon!.Name);
            Assert.Same(weapon.Blade, restored.EquippedWeapon.Blade);
            Assert.Same(weapon.Entry, restored.EquippedWeapon.Entry);
            Assert.True(restored.Holds(weapon));
            Assert.Equal([2], restored.EquippedArmour.Keys);
            Assert.True(restored.IsWorn(restored.Equipment.Single(e => e["kind"]!.GetValue<string>() == "armour")));

            Assert.Equal(record.EnemyKills, restoredRecord.EnemyKills);
            Assert.Equal(record.WeaponAttacks, restoredRecord.WeaponAttacks);
            Assert.Equal(record.ArtKills, restoredRecord.ArtKills);
            Assert.Equal(500, restoredRecord.StreakScore);
            Assert.Equal(1, restoredRecord.HealCount);
            Assert.Equal([4], restoredRecord.TimeTrials);
            Assert.Equal((216000L, 1, 540L, 0x2u), (restoredRecord.PlayFrames, restoredRecord.Clears,
                restoredRecord.BestClearMinutes, restoredRecord.Titles));
            Assert.Equal((1, 1), (restoredRecord.SaveCount, restoredRecord.RunSaveCount));
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    // The ending's clear save, written by the title's card screen and continued: a fresh run at zone 1 that keeps
    // the first sixteen flags, counts the clear, and starts its run save count again; a second clear sets flag 2.
    [Fact]
    public void AClearSave_ContinuesAsAFreshRun_AndASecondClearIsCountedAgain()
    {
        var saves = Path.Combine(Path.GetTempPath(), "vagrant-save-" + Guid.NewGuid().ToString("N"));
        try
        {
            var flags = new int[1024];
            flags[5] = 3;
            flags[200] = 1;
            var inventory = StartInventory();
            inventory.Visited.Add((9, 3));
            var record = new PlayRecord { SaveCount = 6, RunSaveCount = 2, ClearUseTracked = false };
            var ashley = new BattleFighter { Hp = 80, MaxHp = 100, Mp = 30, MaxMp = 40 };
            JsonObject Cleared() => SaveCardStore.ToClearedSave(SaveCardStore.BuildSave(9, 3, 4, 5, 2048f,
                flag => flags[flag], inventory, record, ashley, true, true, 0u, 0f, 1536f, 42));

            Assert.True(SaveCardStore.WriteCard(saves, 1, 1, 48, Cleared()) > 0);
            var (_, summary, save) = SaveCardStore.ReadSlot(saves, 1, 1, i => $"text {i}")!.Value;
            Assert.Equal((1, 7), (summary.ClearCount, summary.SaveCount));
            inventory = new FieldInventory();
            record = new PlayRecord();
            flags = new int[1024];
            var state = SaveCardStore.RestoreSave(save, flags, inventory, record);

            Assert.Equal((1, 0, 0, 0, 0f, false, false), (state.Zone, state.Map, state.TileX, state.TileZ, state.Facing,
                state.PlayerDrawn, state.HudShown));
            Assert.Equal((1, 1, 0, 3, 0), (flags[0], flags[1], flags[2], flags[5], flags[200]));
            Assert.Empty(inventory.Visited);
            Assert.Equal((7, 0, true), (record.SaveCount, record.RunSaveCount, record.ClearUseTracked));

            var again = Cleared();
            Assert.Equal(2, again["clear_count"]!.GetValue<int>());
            Assert.Equal([2, 1, 1], ((JsonArray)again["flags"]!).Take(3).Select(f => f!.GetValue<int>()));
        }
        finally
        {
            if (Directory.Exists(saves)) Directory.Delete(saves, true);
        }
    }

    // Loading from a card whose only file is malformed: the screen says there is no data, any button returns to the
    // card choice, and cross leaves with nothing loaded.
    [Fact]
    public void LoadingACardWithOnlyAMalformedFile_FindsNoData_AndLeavesWithNothingLoaded()
    {
        var root = Path.Combine(Path.GetTempPath(), "vagrant-save-" + Guid.NewGuid().ToString("N"));
        try
        {
            var host = new StandInGameHost(root, []);
            string saves = Path.Combine(host.UserDataRoot, "saves");
            Directory.CreateDirectory(SaveCardStore.CardDirectory(saves, 1));
            File.WriteAllText(SaveCardStore.CardFilePath(saves, 1, 1), "{\"version\":1,");
            var cards = Cards(host, saves);
            cards.OpenLoad(true);

            var stages = new List<string>();
            int result = 0;
            for (int frame = 0; frame < 3000 && result == 0; frame++)
            {
                string stage = cards.Showing.TrimEnd('*');
                if (stages.LastOrDefault() != stage) stages.Add(stage);
                // Circle picks card 1 the first time, cross leaves once the choice is offered again.
                bool back = stages.Contains("NoData");
                if (stage == "NoData") Assert.Contains("text 9", host.Overlays[^2].Texts);
                result = cards.Step(action => stage == "Slots" && action == (back ? "ps_cross" : "ps_circle")
                    || stage == "NoData" && action == "ps_circle");
            }

            Assert.Equal(-1, result);
            Assert.Null(cards.Loaded);
            Assert.Equal(["Opening", "Slots", "Checking", "NoData", "Back", "Opening", "Slots", "Leaving", "Fading"],
                stages);
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}
