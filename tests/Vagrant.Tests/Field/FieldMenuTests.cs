using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using CalnoDex.Display;
using Solderen.Games.Vagrant.Battle;
using Solderen.Games.Vagrant.Field;
using Solderen.Games.Vagrant.Installation;
using Solderen.Games.Vagrant.Runtime;
using VagrantHost.StandIns;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

/// <summary>
/// The field menus (items, equipment, status). FieldMenuController reads FieldContent, which only a checked disc
/// gives, so these start behind it: the classes the menu hands on to, joined as it and VagrantFieldController join
/// them (the inventory, the battle resolver for a consumable's action, the item screen, the status screen state).
/// </summary>
public class FieldMenuTests
{
    // Effect 62 (heal HP), prerequisite 8 (sole target), reckoning 15 (factor x 5, spread by the bell), factor 10.
    private static readonly ActionRecord Tonic = new(200, 0, 0, 0, new int[4], new int[4], 0, 0, false,
        [new ActionEffect(62u | 8u << 7 | 15u << 16 | 10u << 22), new ActionEffect(0)]);

    /// <summary>The battle tables the resolver reads: only the consumable's action, no status groups.</summary>
    private sealed class Table : IBattleRules
    {
        public ActionRecord Action(int id) => Tonic;
        public (int AILevel, uint AllFlags, uint AnyFlags, int Baseline, uint Delays, int Pulse) Status(int bit) => default;
        public uint StatusGroup(int timer) => 0;
        public int PhantomShare(int category) => 0;
        public int CrippledBit(int limb) => 0;
    }

    // The start inventory as the title program's export lays it out: stacks, weapon sets over blade and grip slots,
    // armour with the limb it starts on.
    private static FieldInventory Inventory()
    {
        var inventory = new FieldInventory();
        inventory.LoadInitial(JsonNode.Parse("""
            {"items":[{"id":323,"count":1}],
             "weapons":[{"slot":1,"blade":1,"grip":1,"equipped":true,"name":"Short"},
                        {"slot":2,"blade":2,"grip":1,"equipped":false,"name":"Long"}],
             "blades":[{"slot":1,"id":1,"category":1,"strength":5,"damage_type":2,"range":[3,2,3,0]},
                       {"slot":2,"id":2,"category":8,"strength":12,"agility":-2,"damage_type":3,"range":[5,2,3,0]}],
             "grips":[{"slot":1,"id":97,"category":1,"strength":1,"agility":1,"gem_slots":1}],
             "armour":[{"slot":1,"id":143,"limb":3,"strength":2,"agility":1},
                       {"slot":2,"id":160,"limb":0,"strength":3,"agility":2}]}
            """)!.AsObject());
        inventory.EnsureDefaultWeapon();
        return inventory;
    }

    // Ashley as Enlist builds her from the player record (record 1 has no hp and is left empty), then equipped from
    // the inventory as the field controller does on entering a room.
    private static BattleFighter Ashley(FieldInventory inventory)
    {
        var ashley = new BattleFighter();
        ashley.PopulateFromStats(JsonNode.Parse("""
            {"name":"Ashley","hp":100,"mp":40,"strength":50,"intelligence":30,"agility":20,
             "limbs":[{"hp":30},{"hp":0},{"hp":40},{"hp":30},{"hp":30},{"hp":30}]}
            """)!.AsObject(), new JsonObject(), "slot:0", false, false, false, null, null, 2, 0.44433594f);
        var weapon = inventory.EquippedWeapon!;
        ashley.EquipWeapon(weapon.Blade, weapon.Grip, FieldInventory.GemsOf(weapon));
        foreach (var (limb, piece) in inventory.EquippedArmour) ashley.EquipArmour(limb, piece);
        return ashley;
    }

    private static Func<string, bool> Press(string button) => name => name == button;

    [Fact]
    public void ItemsPage_ListsTheStackAndUsingItHealsAshley()
    {
        var inventory = Inventory();
        var ashley = Ashley(inventory);
        ashley.Hp = 40;
        ashley.Limbs[0].Hp = 10;

        // The consumables tab: each stack a row, as CategoryRows builds it, on the item screen.
        var overlay = new StandInScreenOverlay("item_menu", 0, OverlayBlend.Alpha);
        var screen = new ItemMenuController(overlay, new StandInModelPreviewStage(), null, true, text => text.Length * 6f) { Visible = true };
        var row = FieldInventory.BagEntry(new JsonObject { ["kind"] = "item", ["id"] = 323, ["count"] = inventory.Items[323] }, null,
            id => id == 323 ? "Tonic" : "?");
        screen.Set("ITEMS", 6, "Items", $"{inventory.BagCounts()[6]}/64", [new ItemMenuRow(row.Name, row.Count, -1, row.Help)], 0, true);
        Assert.Contains("Tonic", overlay.Texts);

        // Use: the consumable's action on Ashley's struck limb (FieldBattleController.UseAction), released and told.
        var rules = new Table();
        int hp = ashley.Hp, mp = ashley.Mp, risk = ashley.Risk;
        uint status = ashley.Status;
        var used = new BattleResolver(rules, n => n / 2).Resolve(Tonic.Id, ashley, ashley, [(ashley, ashley.Struck)], true);
        BattleSession.ApplyRelease(used, ashley, (outcome, action) => BattleSession.ApplyOutcome(outcome, rules, ashley, action,
            true, true, (c, damage, _, _) => c.Hp -= damage, (_, _) => { }, _ => { }, (_, _) => { }));

        Assert.Equal(90, ashley.Hp);
        Assert.Equal(30, ashley.Limbs[0].Hp);
        Assert.Equal("Tonic: HP +50", FieldMenuPages.DescribeConsumableOutcome("Tonic", ashley, hp, mp, risk, status, used.Targets[0]));
    }

    [Fact]
    public void EquipmentPage_HoldingAnotherWeaponAndWearingArmourChangeAshleysStats()
    {
        var inventory = Inventory();
        var ashley = Ashley(inventory);
        var weapons = inventory.Weapons();
        Assert.True(inventory.Holds(weapons[0]));
        Assert.Equal((1, 6), (ashley.Category, ashley.WeaponStrength));
        int agility = BattleResolver.Agility(ashley);

        // The weapon slot's candidate, equipped as IFieldMenuHost.Equip does.
        inventory.EquippedWeapon = weapons[1];
        inventory.Unarmed = false;
        ashley.EquipWeapon(weapons[1].Blade, weapons[1].Grip, FieldInventory.GemsOf(weapons[1]));
        Assert.False(inventory.Holds(weapons[0]));
        Assert.True(inventory.Holds(weapons[1]));
        Assert.Equal((8, 13, 3), (ashley.Category, ashley.WeaponStrength, ashley.DamageType));
        var blades = inventory.Equipment.Where(e => (string)e["kind"] == "blades").ToList();
        Assert.Equal([1, 2], blades.Select(inventory.Badge));

        // An armour piece, worn as IFieldMenuHost.Wear does: the limb its id names, then on Ashley's body.
        var piece = JsonNode.Parse("""{"id":175,"strength":4,"agility":3}""")!.AsObject();
        var entry = new JsonObject { ["kind"] = "armour", ["record"] = piece };
        inventory.Equipment.Add(entry);
        int limb = inventory.ResolveArmourLimb(piece);
        Assert.Equal(4, limb);
        inventory.EquippedArmour[limb] = piece;
        ashley.EquipArmour(limb, piece);
        Assert.True(inventory.IsWorn(entry));
        Assert.Equal(2, inventory.Badge(entry));
        Assert.Equal(agility + 3, BattleResolver.Agility(ashley));
    }

    [Fact]
    public void StatusPage_ShowsAshleysFiguresAndOpensTheChosenLimbsSlot()
    {
        var inventory = Inventory();
        var ashley = Ashley(inventory);
        // Degenerate (status 1) takes a tenth off strength and shows its icon.
        ashley.Status |= 1u << BattleStatus.Bit(1);
        Assert.Equal((45, 30, 20), (ashley.EffectiveStrength, ashley.EffectiveIntelligence, ashley.EffectiveAgility));
        Assert.Equal([0], ashley.StatusIcons());

        // Five limb rows: the record without hp is not shown.
        var state = new StatusScreenState();
        state.Open();
        int limbs = ashley.Limbs.Count(l => l.MaxHp > 0);
        // Slots 2 to 6 hold the armour of limbs 0 to 4 (the menu's Worn).
        StatusStepResult Step(string button, int slot = 0) => state.Step(Press(button), _ => false, true, true, limbs,
            ashley.StatusIcons().Count, 1, slot, 0, s => inventory.EquippedArmour.ContainsKey(s - 2), ashley.IndexOfLimb);

        Assert.Equal(StatusScreenSound.Change, Step("ps_down").Sound);
        Assert.Equal(1, state.Chosen);
        // Circle on the second row opens the slot list on the slot of its record (2 + limb 2).
        var opened = Step("ps_circle");
        Assert.Equal((1, 4), (state.EquipStage, opened.NewSlot));
        // The slot holds the worn piece, so circle shows its stats; cross steps back to the limb it came from.
        Assert.Equal(StatusScreenSound.Select, Step("ps_circle", 4).Sound);
        Assert.Equal(2, state.EquipStage);
        Step("ps_cross", 4);
        Assert.True(Step("ps_cross", 4).ResetChosenFromSlot);
        Assert.Equal(state.Chosen, ashley.ShownLimb(4 - 2));
        Assert.Equal(StatusScreenAction.ToWorld, Step("ps_triangle").Action);
    }

    [Fact]
    public void Refusals_ArmourOutsideEveryBandAndAnotherFightersPageAreDenied()
    {
        var inventory = Inventory();
        // Arm pieces take the free arm: the second goes on limb 1 while limb 0 holds another one.
        var left = JsonNode.Parse("""{"id":191}""")!.AsObject();
        Assert.Equal(0, inventory.ResolveArmourLimb(left));
        inventory.EquippedArmour[0] = left;
        Assert.Equal(1, inventory.ResolveArmourLimb(JsonNode.Parse("""{"id":192}""")!.AsObject()));
        Assert.Equal(0, inventory.ResolveArmourLimb(left));
        // An id in no band fits no limb (Wear refuses it).
        Assert.Equal(-2, inventory.ResolveArmourLimb(JsonNode.Parse("""{"id":300}""")!.AsObject()));

        // Another fighter's status page is read-only; an empty slot is denied.
        var state = new StatusScreenState();
        state.Open();
        StatusStepResult Step(string button, bool ashley) => state.Step(Press(button), _ => false, true, ashley, 3, 0, 2, 2, 0,
            _ => false, shown => shown);
        Assert.Equal(StatusScreenSound.Deny, Step("ps_circle", false).Sound);
        Assert.Equal(StatusScreenSound.Deny, Step("ps_square", false).Sound);
        Assert.Equal(1, Step("ps_r1", false).FighterDelta);
        Assert.Equal(StatusScreenSound.Select, Step("ps_circle", true).Sound);
        Assert.Equal(StatusScreenSound.Deny, Step("ps_circle", true).Sound);
        Assert.Equal(1, state.EquipStage);
    }

    [Fact]
    public void DropsChest_EachOfThreeDroppedWeaponsIsOfferedInItsOwnChest()
    {
        // Three felled enemies each drop a weapon before the chest is offered (OfferDrops): one chest takes one weapon,
        // the others wait in the dropped list for the chests after it.
        JsonObject Lease(string name) => new() { ["weapon"] = new JsonObject { ["name"] = name }, ["armour"] = new JsonArray(), ["items"] = new JsonArray() };
        var dropped = new List<JsonObject> { Lease("Dagger"), Lease("Spatha"), Lease("Gladius") };
        var offered = new List<string>();
        while (dropped.Count > 0)
            offered.Add(FieldInventory.CollectDrops(dropped)["loot"]!["weapon"]!["name"]!.GetValue<string>());
        Assert.Equal(["Dagger", "Spatha", "Gladius"], offered);
    }
}
