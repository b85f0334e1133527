/*
 * Connects the field menu and the battle controller to the field controller's shared state: the
 * inventory, event flags, room document, collision, mechanics, crates and presentation. Menu
 * actions such as equipping, wearing, repairing or taking from a chest change Inventory first, and
 * then repeat the change on Battle.Ashley when a battle controller with an Ashley combatant
 * exists. Without one, only the inventory changes, and the battle side is left to pick up the
 * state later. The Unseal spell reads lock and chest entries from RoomDocument and edits them in
 * place. The battle host members mostly pass queries and visual requests to the collision,
 * mechanics, crate and presentation objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json.Nodes;
using CalnoDex.Audio;
using CalnoDex.Display;
using CalnoDex.Flow;
using CalnoDex.Host;
using CalnoDex.Imaging;
using CalnoDex.World;
using Solderen.Games.Vagrant.Battle;
using Solderen.Games.Vagrant.Runtime;
using Color = CalnoDex.Imaging.Rgba32;

namespace Solderen.Games.Vagrant.Field;

/// <summary>The menu and battle host surface of the field controller: the
/// Unseal spell, equipment and chest handling, and the
/// <see cref="IFieldMenuHost"/>/<see cref="IFieldBattleHost{TActor}"/> members
/// that reach the shared state in <see cref="VagrantFieldController"/>.
/// </summary>
public sealed partial class VagrantFieldController : IFieldHost, IFieldEventHost, IFieldMenuHost,
    Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>, IRoomConditionContext, IFlowPresentation<EventCommand>, IDisposable
{
    /// <summary>
    /// Checks run in order (no battle, too little MP, status 11), so the first failing one sets the
    /// message. The target must be the tile that Front reports in front of Ashley. A chest only
    /// counts when its facing, divided by 1024 with integer division, equals that direction. For
    /// example, facing 2048 gives 2, and facing 1500 gives 1. MP is spent once any target is found,
    /// even if the spell then misses. Both a miss and a success return an empty string.
    /// </summary>
    private string Unseal(FieldActor ashley, int cost)
    {
        var combatant = Battle?.Ashley;
        if (combatant == null) return "Not now.";
        if (combatant.Mp < cost) return "Not enough MP.";
        if (combatant.Has(11)) return "Ashley cannot cast while silenced.";

        // Locks are scanned first and chests second, so a chest on the same tile and facing
        // replaces a lock as the target. Within each list, the last match wins.
        var (column, row, direction) = Front(ashley);

        JsonObject? target = null;
        bool sealLit = false;
        foreach (var node in RoomDocument?["locks"] as JsonArray ?? [])
            if (node is JsonObject lockEntry
                && lockEntry["tile"] is JsonArray tile && tile.Count >= 2
                && (tile[0]?.GetValue<int>() ?? -1) == column
                && (tile[1]?.GetValue<int>() ?? -1) == row)
            {
                target = lockEntry;
                // Only lock values 2 or 3 can be unsealed. Any other value still counts as a
                // target, but the spell always misses.
                sealLit = lockEntry["lock"]?.GetValue<int>() is 2 or 3;
            }
        foreach (var node in RoomDocument?["chests"] as JsonArray ?? [])
            if (node is JsonObject chest
                && chest["tile"] is JsonArray tile && tile.Count >= 2
                && (tile[0]?.GetValue<int>() ?? -1) == column
                && (tile[1]?.GetValue<int>() ?? -1) == row
                && (chest["facing"]?.GetValue<int>() ?? 0) / 1024 == direction)
            {
                int index = chest["index"]?.GetValue<int>() ?? 0;
                target = chest;
                // For a chest, the seal also needs event flag 960 plus the chest's index to be
                // zero.
                sealLit = chest["lock"]?.GetValue<int>() is 2 or 3
                          && _events.Flags[960 + index] == 0;
            }
        if (target == null) return "There is no magic seal here.";
        combatant.Mp -= cost;
        if (!sealLit || !Battle.Unseals(combatant))
        {
            // The "Miss" number appears over the centre of the 128-unit tile. Column 3 and row 5
            // give X 448 and Z 704, with Y from the floor height or 0 when FloorAt has none.
            var point = new Vector3(column * 128f + 64f, 0f, row * 128f + 64f);
            point.Y = FloorAt(point) ?? 0f;
            Battle.Number(null, "Miss", point);
            return "";
        }

        // Writing 0 into the room entry clears the lock value, so a later cast on the same tile
        // finds a target but misses.
        target["lock"] = 0;
        ((IFieldEventHost)this).PlaySound("effect_63_p128", 127, -1);
        ((IFieldEventHost)this).PlaySound("effect_64_p128", 127, -1);
        return "";
    }

    string IFieldMenuHost.UseArt(int art)
    {
        // Arts need both a battle controller and _control, and Battle.Art produces the message.
        if (Battle == null || _control == null) return "Not now.";
        return Battle.Art(art, _control);
    }

    void IFieldMenuHost.ReclaimArt(int art)
    {
        // The Contains check keeps the art list free of duplicates. A reclaim of an art that is
        // already known changes nothing.
        if (!Inventory.Arts.Contains(art)) Inventory.Arts.Add(art);
    }

    void IFieldMenuHost.ReclaimAbility(int id)
    {
        // The reclaim counter rises even when the ability was already held. Battle button
        // assignments are then rebuilt from the updated lists.
        if (!Inventory.Abilities.Contains(id)) Inventory.Abilities.Add(id);
        Record.AbilitiesReclaimed++;
        Battle?.Assign(Inventory.Abilities, Inventory.ChainButtons, Inventory.DefenseButtons);
    }

    void IFieldMenuHost.Equip(WeaponAssembly weapon)
    {
        // Inventory is updated before the battle check, so equipping outside battle still records
        // the weapon.
        Inventory.EquippedWeapon = weapon;
        Inventory.Unarmed = false;
        var ashley = Battle?.Ashley;
        if (ashley == null) return;
        // Gems are passed only when the assembly has entries; otherwise null goes through.
        Battle.EquipWeapon(ashley, weapon.Blade, weapon.Grip, weapon.Entry.Count > 0 ? FieldInventory.GemsOf(weapon) : null);
        // This runs after EquipWeapon so Category reflects the new weapon. The two-handed
        // categories 3 and 5 to 9 drop the shield, the same set Wear refuses a shield with.
        if (WorkshopRules.IsTwoHanded(ashley.Category)) ((IFieldMenuHost)this).TakeOff(-3);
        // The control set follows the combatant's new battle set only while the weapon is drawn.
        if (_control != null && Battle.Drawn) _control.Set = ashley.BattleSet;
        // A blade without an "asset" leaves OwnWeapon empty, and Arm then receives an empty name.
        ashley.OwnWeapon = weapon.Blade["asset"]?.GetValue<string>() ?? "";
        Arm(ashley, ashley.OwnWeapon, false);
        Battle.ShowWeapons();
    }

    void IFieldMenuHost.Unequip()
    {
        Inventory.EquippedWeapon = null;
        Inventory.Unarmed = true;
        var ashley = Battle?.Ashley;
        if (ashley == null) return;
        // Being unarmed is given to the battle controller as a blade object with category 10 and
        // damage type 1, an empty grip and no gems.
        Battle.EquipWeapon(ashley, new JsonObject { ["category"] = 10, ["damage_type"] = 1 }, new JsonObject(), null);
        if (_control != null && Battle.Drawn) _control.Set = ashley.BattleSet;
        ashley.OwnWeapon = "";
        Arm(ashley, "", false);
        Battle.ShowWeapons();
    }

    string IFieldMenuHost.Wear(JsonObject record, int? arm)
    {
        int id = record["id"]?.GetValue<int>() ?? 0;
        string name = FieldInventory.ItemName(_content, id);
        // ResolveArmourLimb returns -2 for a record that cannot be worn and -3 for the shield
        // slot.
        int limb = Inventory.ResolveArmourLimb(record, arm);
        if (limb == -2) return "The " + name + " cannot be worn.";
        // A shield cannot go over a two-handed weapon.
        if (limb == -3 && Battle?.Ashley?.Category is 3 or >= 5 and <= 9)
            return "A shield cannot be used with a two-handed weapon.";
        // The dictionary indexer replaces any record already on that limb, without a removal step.
        Inventory.EquippedArmour[limb] = record;
        if (Battle?.Ashley is { } ashley)
        {
            FieldBattleController<FieldActor>.EquipArmour(ashley, limb, record);
            if (limb == -3)
            {
                // Only the shield slot changes the visible model. It is armed with the shield flag
                // set, and weapon display is refreshed.
                Arm(ashley, record["asset"]?.GetValue<string>() ?? "", true);
                Battle.ShowWeapons();
            }
        }
        return "Ashley put on the " + name + ".";
    }

    void IFieldMenuHost.TakeOff(int limb)
    {
        // Remove returns false when nothing is worn on that limb, so taking off an empty slot does
        // nothing at all.
        if (!Inventory.EquippedArmour.Remove(limb)) return;
        if (Battle?.Ashley is not { } ashley) return;
        // An empty record is applied to the combatant in place of the removed armour.
        FieldBattleController<FieldActor>.EquipArmour(ashley, limb, new JsonObject());
        if (limb == -3)
        {
            Arm(ashley, "", true);
            Battle.ShowWeapons();
        }
    }

    void IFieldMenuHost.Refit(WeaponAssembly holder, bool inUse)
    {
        // Refits of assemblies that are not in use have no battle effect.
        if (!inUse || Battle?.Ashley is not { } ashley) return;
        // A worn shield is put on again with its gems; it is no weapon.
        if (holder.IsShield) { FieldBattleController<FieldActor>.EquipArmour(ashley, -3, Inventory.EquippedArmour[-3]); return; }
        // The same steps as Equip follow, without touching the inventory, the drawn-set update or
        // the two-handed shield check.
        Battle.EquipWeapon(ashley, holder.Blade, holder.Grip, holder.Entry.Count > 0 ? FieldInventory.GemsOf(holder) : null);
        ashley.OwnWeapon = holder.Blade["asset"]?.GetValue<string>() ?? "";
        Arm(ashley, ashley.OwnWeapon, false);
        Battle.ShowWeapons();
    }

    void IFieldMenuHost.OnRepaired(JsonObject record)
    {
        // A repaired record is matched by deep JSON equality against the equipped blade and every
        // worn armour record. Each match is equipped again so the combatant picks up the repaired
        // values.
        var item = Battle?.Ashley;
        if (item == null) return;
        if (Inventory.EquippedWeapon is { } current && JsonNode.DeepEquals(current.Blade, record))
            Battle.EquipWeapon(item, current.Blade, current.Grip, current.Entry.Count > 0 ? FieldInventory.GemsOf(current) : null);
        foreach (var (limb, armour) in Inventory.EquippedArmour)
            if (JsonNode.DeepEquals(armour, record)) FieldBattleController<FieldActor>.EquipArmour(item, limb, armour);
    }

    void IFieldMenuHost.Acted(int action)
    {
        // Both the menu and the battle host pass actions to the same Record.Acted with the event
        // flags.
        Record.Acted(action, _events.Flags);
    }

    void IFieldMenuHost.PlayConsumableEffect(int visual, bool seeTraps)
    {
        var ashley = Battle?.Ashley;
        if (ashley == null) return;
        // With seeTraps, one effect is spawned at each position that _traps reveals for the
        // current TrapsCleared state. The column and row pair is used directly as world X and Z.
        if (seeTraps) foreach (var (column, row) in _traps.RevealTargets(TrapsCleared))
        {
            var point = new Vector3(column, 0, row);
            point.Y = FloorAt(point) ?? 0;
            var effect = SpawnEffect(visual, ashley.Actor, null, false, point: point);
            // Each effect that is created hides the HUD for its duration, as decided by
            // Battle.HideHudFor.
            if (effect != null) Battle.HideHudFor(effect);
        }
        else
        {
            // Without seeTraps, a single effect plays from Ashley onto Ashley.
            var effect = SpawnEffect(visual, ashley.Actor, ashley.Actor);
            if (effect != null) Battle.HideHudFor(effect);
        }
    }

    BattleOutcome IFieldMenuHost.UseBattleAction(int action)
    {
        // The result is null when there is no battle controller.
        return Battle?.UseAction(action);
    }

    bool IFieldMenuHost.AimConsumable(JsonObject definition, Func<string> apply)
    {
        var ashley = Battle?.Ashley;
        // The only target offered is Ashley, with the list holding -1. Choosing it runs
        // Battle.UseItem, which calls apply. The result is false without an Ashley combatant.
        return ashley != null && Battle.AimAt(
            [(ashley, new List<int> { -1 })],
            null,
            (_, _) => Battle.UseItem(definition, () => apply()),
            definition, 0);
    }

    int IFieldMenuHost.ChestCount() => _menuChest == null ? 0
        : FieldInventory.ChestContents(_menuChest).Count;

    bool IFieldMenuHost.TakeFromChest(int index)
    {
        // The chest the menu opened, _menuChest, is the only source.
        if (_menuChest == null) return false;
        var contents = FieldInventory.ChestContents(_menuChest);
        if (index < 0 || index >= contents.Count || contents[index] is not JsonObject slot) return false;
        string kind = slot["kind"]?.GetValue<string>() ?? "";
        int category = WorkshopRules.BagCategory(kind);
        // The bag-limit check is skipped for an item kind whose id is already held, because it
        // stacks instead of taking a new slot. Otherwise a known category whose bag count has
        // reached its limit refuses the take.
        if (!(kind == "item" && (Inventory.Items.GetValueOrDefault(slot["id"]?.GetValue<int>() ?? 0) > 0))
            && category >= 0 && category < WorkshopRules.BagLimits.Length
            && Inventory.BagCounts()[category] >= WorkshopRules.BagLimits[category]) return false;
        // Items stop at 99 per type — take only what fits, keeping the
        // remainder in the chest.
        if (kind == "item")
        {
            int item = slot["id"]?.GetValue<int>() ?? 0;
            int amount = slot["count"]?.GetValue<int>() ?? 1;
            // For example, holding 95 of an item while the chest has 10 gives room 4. Then 4 are
            // taken and the slot's count becomes 6.
            int room = 99 - Inventory.Items.GetValueOrDefault(item);
            if (room <= 0) return false;
            int taken = Math.Min(amount, room);
            Inventory.Items[item] = Inventory.Items.GetValueOrDefault(item) + taken;
            // Ids from 458 upward also set event flag 438 plus the id, when that index is inside
            // the flag array. For example, id 460 sets flag 898.
            if (item >= 458 && 438 + item < _events.Flags.Length) _events.Flags[438 + item] = 1;
            if (taken >= amount) contents.RemoveAt(index);
            else slot["count"] = amount - taken;
        }
        else if (slot["record"] is JsonObject record)
        {
            // The record is cloned because a System.Text.Json node that still has a parent, here
            // the chest slot, cannot be added to another object.
            Inventory.Equipment.Add(new JsonObject { ["kind"] = kind, ["record"] = record.DeepClone() });
            contents.RemoveAt(index);
        }
        else return false;
        // Emptying the chest sets flag 960 plus its index, only for indexes 0 to 63. This is the
        // same flag that Unseal reads for chests.
        if (contents.Count == 0 && _menuChest["index"] is JsonValue value
            && value.TryGetValue<int>(out int open) && open >= 0 && open < 64)
            _events.Flags[960 + open] = 1;
        return true;
    }

    /// <summary>The bag page over the live chest.</summary>
    List<GadgetBagEntry> IFieldMenuHost.ChestEntries()
    {
        var entries = new List<GadgetBagEntry>();
        if (_menuChest == null) return entries;
        // A missing help list is passed on as null.
        var help = _content.Data("item_help")?["list"] as JsonArray;
        foreach (var node in FieldInventory.ChestContents(_menuChest))
            if (node is JsonObject slot)
                entries.Add(FieldInventory.BagEntry(slot, help,
                    id => FieldInventory.ItemName(_content, id)));
        return entries;
    }

    ItemMenuController IFieldMenuHost.Items => _menuItems;

    void IFieldMenuHost.ShowAshleyModel(bool visible)
    {
        if (visible && Player != null)
        {
            // The preview plays animation "<battle set>_1", or "battle_1" when there is no
            // combatant.
            var battle = Battle?.Ashley?.BattleSet ?? "battle";
            _previewStage.ShowActorCopy(_field, Player.Id, battle + "_" + 1);
        }
        else
        {
            _previewStage.Clear();
        }
        // The stage camera is updated whether the preview was shown or cleared.
        _menuItems.UpdateStageCamera();
    }

    void IFieldMenuHost.ShowStatusModel(BattleFighter fighter, bool isAshley)
    {
        // Ashley's preview uses her battle set, and any other combatant uses its Set, each with
        // "_1" appended. A fighter that is not a field combatant clears the stage.
        if (fighter is FieldBattleController<FieldActor>.Combatant combatant)
            _previewStage.ShowActorCopy(_field, combatant.Actor.Id,
                isAshley ? combatant.BattleSet + "_1" : $"{combatant.Set}_{1}");
        else _previewStage.Clear();
        _menuItems.UpdateStageCamera();
    }

    /// <summary>Binds a manual sheet the first time the manual gallery
    /// shows it — textures load on demand, not per menu open.</summary>
    bool IFieldMenuHost.EnsureManualAtlas(string imageName)
    {
        if (_manualAtlases.Contains(imageName)) return true;
        // A failed bind is not recorded, so the next call tries again.
        if (!BindOverlayAtlas(_menuOverlay, "manual_" + imageName, imageName)) return false;
        _manualAtlases.Add(imageName);
        return true;
    }

    // ---------------- battle host ----------------

    FieldContent Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.Content => _content;
    JsonObject? Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.RoomDocument => RoomDocument;
    IPortableFieldPresentation Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.Presentation => _field;
    int[] Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.Flags => _events.Flags;
    HashSet<int> Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.Mastered => Inventory.Mastered;
    uint Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.Options => Options;
    bool Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.Controlled => Controlled;
    bool Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.Carrying => _crates.Carrying;
    int Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.MaxChain { get => Record.MaxChain; set => Record.MaxChain = value; }
    (int Columns, int Rows) Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.Tiles => (_collision.TileColumns, _collision.TileRows);
    bool Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.TrapsCleared => TrapsCleared;
    float Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.ViewportHeight => _host.ViewportSize.Y;
    float Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.VisibleLines => VisibleLines;
    int Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.AnnounceFrames => AnnounceFrames;
    Matrix4x4 Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.RetailSpaceMatrix => FieldActor.RetailSpaceMatrix;
    GameplayCamera Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.Gameplay => Gameplay;
    SystemBoxPresenter Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.SystemBox => _systemBox;
    /// <summary>
    /// The swing sound ids are read from content on the first access and cached after that.
    /// </summary>
    int[] Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.SwingSounds => _swingSounds ??= _content.SwingSoundIds();
    IEnumerable<(string Id, int X, int Z, int Size, float Bottom, bool Bottomless)> Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.CrateObjects => _crates.Objects;
    IEnumerable<(string Id, int X, int Z, float Bottom)> Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.Crates => _crates.All.Select(c => (c.Id, c.X, c.Z, c.Bottom));
    /// <summary>
    /// A platform with no state is reported at the origin, so the sequence has one point for each
    /// platform.
    /// </summary>
    IEnumerable<Vector3> Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.PlatformPoints => _mechanics.Platforms.Select((_, i) => _mechanics.PlatformState(i)?.Position ?? Vector3.Zero);
    int Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.PlatformCount => _mechanics.Platforms.Count;
    (Vector3 Position, Vector3 Velocity, int FloorZone, bool Changed)? Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.PlatformState(int index)
        => _mechanics.PlatformState(index);
    int Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.PlatformUnder(Vector3 position) => _mechanics.PlatformUnder(position);
    bool Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.Solid(Vector3 position) => _collision.Solid(position);
    short Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.Sample(int x, int z) => _collision.Sample(x, z);
    long Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.TileAttributes(int x, int z) => _collision.TileAttributes(x, z);
    short Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.TileFloor(int x, int z) => _collision.TileFloor(x, z);
    int Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.CeilingAt(int x, int z) => _collision.CeilingAt(x, z);
    int Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.TileZone(int x, int z) => _collision.TileZone(x, z);
    uint Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.ZoneLink(int fromZone, int toZone) => _collision.ZoneLink(fromZone, toZone);
    bool Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.Perceived(int x, int z) => _collision.Perceived(x, z);
    bool Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.HasAsset(string name) => HasAsset(name);

    void Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.SetWeaponVisible(string actorId, bool weaponVisible, bool shieldVisible)
        => _field.SetActorEquipmentVisible(actorId, weaponVisible, shieldVisible);

    void Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.ClearArmedModels(string actorId)
        => _field.ClearActorEquipment(actorId);

    /// <summary>
    /// Status text requests are accepted and ignored.
    /// </summary>
    void Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.SetStatusText(string? text, bool visible) { }

    void Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.SetHudOverlayVisible(bool visible)
    {
        // Only hiding acts; it clears the "battle_hud" layer. A request to show does nothing here.
        if (!visible) _battleHudOverlay.ClearLayer("battle_hud");
    }

    void Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.SetActorsFrozen(bool frozen)
    { foreach (string actorId in Actors.Keys) _field.SetActorAnimationSpeed(actorId, frozen ? 0f : 1f); }

    void Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.DimRoom(bool dim)
    {
        // The light change covers all actors and all crates by id.
        var lightedActors = new List<string>(Actors.Count + _crates.All.Count);
        lightedActors.AddRange(Actors.Keys);
        foreach (var crate in _crates.All)
            lightedActors.Add(crate.Id);
        _field.SetFieldLight(dim ? new Rgba32(135, 140, 191, 255) : new Rgba32(255, 255, 255, 255), lightedActors);
        if (!dim)
        {
            // After undimming, each tile set's stored palette state is applied again.
            foreach (var (tileSet, state) in _palettes.All)
                ShowPalette(tileSet, state);
        }
    }

    void Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.LightCrate(string? id, float pulse)
    {
        // When the lit crate changes, the previous one is reset to neutral light if it still
        // exists.
        if (_litCrate is { } previousCrate && previousCrate != id && _field.HasActor(previousCrate))
            _field.SetActorLight(previousCrate, Vector3.One);
        _litCrate = id;
        if (id is not null && _field.HasActor(id))
            _field.SetActorLight(id, Vector3.One + new Vector3(0.4f, 0.9f, 0.7f) * pulse);
    }

    void Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.GlowAshley(float amount)
    {
        if (Player is { } ashley) Glow(ashley, amount, AshleyGlow);
    }

    void Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.Attacked()
    {
        // Attacks are recorded under the weapon category Ashley holds at that moment.
        if (Battle?.Ashley is { } ashley) Record.Attacked(ashley.Category);
    }

    /// <summary>
    /// A kill counts toward Ashley's weapon category's next art and marks the reclaim check; the
    /// check runs elsewhere.
    /// </summary>
    void Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.CountKill()
    {
        if (Battle?.Ashley is { } ashley) Record.CountArtKill(ashley.Category, _events.Flags[130], Inventory.Arts, ArtThreshold);
        // The flag is set even without an Ashley combatant.
        _reclaimCheck = true;
    }

    void Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.CountAbilityPoint(bool chain)
    {
        // The requirement paths are read from content data on every call.
        int[] paths = ReadIntArray(_content.Data("battle_abilities")?["requirements"] as JsonArray);
        Record.CountAbilityPoint(chain, _events.Flags[130], paths, _events.Flags);
        _reclaimCheck = true;
    }

    void Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.Acted(int action)
    {
        Record.Acted(action, _events.Flags);
    }

    void Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.Grow(int stat, int by, bool fill)
        => Inventory.Grow(Battle?.Ashley, stat, by, fill);

    void Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.Message(string text, int header, int lines, int frames, bool centred)
    {
        // The frame count is stored in _messageFrames and is not counted down here.
        _systemBox.Open(lines, header, centred);
        _systemBox.Text = text;
        _messageFrames = frames;
    }

    void Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.Announce(int kind, string name)
    {
        // When FieldSession has no announcement for the kind, the box shows just the name. It uses
        // three lines, header 3, centred text and AnnounceFrames.
        if (FieldSession.Announcement(_content, kind, name) is var (message, header, frames))
        { _systemBox.Open(3, header, true); _systemBox.Text = message; _messageFrames = frames; }
        else { _systemBox.Open(3, 3, true); _systemBox.Text = name; _messageFrames = AnnounceFrames; }
    }

    string Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.RetailMessage(int index)
        => FieldSession.RetailMessage(_content, index);

    void Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.PlayActorSound(FieldActor actor, string sound)
        => PlayActorSound(actor, sound);

    FieldEffect? Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.PlayEffect(int id, FieldActor? caster, FieldActor? target)
        => SpawnEffect(id, caster, target);

    FieldEffect? Solderen.Games.Vagrant.Battle.IFieldBattleHost<FieldActor>.PlayResident(int id, FieldActor? caster, FieldActor? target, int bone, int mode)
    {
        // Ids 23, 25, 40, 41 and 44 to 53 spawn on the target (or on the caster if there is none)
        // and aim back at the caster. All other ids spawn on the caster and aim at the target or
        // the caster. For example, id 47 with no target plays on the caster, aimed at the caster.
        return id switch
        {
            23 or 25 or 40 or 41 or >= 44 and <= 53
                => SpawnEffect(0, target ?? caster, caster, resident: id, bone: bone, mode: mode),
            _ => SpawnEffect(0, caster, target ?? caster, resident: id, bone: bone, mode: mode),
        };
    }

}
