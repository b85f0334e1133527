/*
 * Handles what Ashley can do on the field map, mostly aimed at the tile in front of her that Front
 * computes. Interact tries nearby actors first, then tile events, crates, door locks and chests,
 * and stops at the first one that takes the action. Unlock spends or checks keys, and Unseal
 * spends MP on magic seals. Teleport reads unlocked destinations from flags and prices each trip
 * from a table. Also loads the starting inventory, shows timed messages in SystemBox, and runs a
 * count-up or countdown timer that is mirrored into flags 160 to 163.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Solderen.Games.Vagrant.Runtime;
using Array = Godot.Collections.Array;
using Dictionary = Godot.Collections.Dictionary;

namespace Solderen.Games.Vagrant.Scenes.Field;

public partial class FieldView
{
    /// <summary>
    /// Returns the text to show, or an empty string once the attempt has played out. MP is spent as
    /// soon as a seal record is found at the front tile, even if the cast then misses.
    /// </summary>
    string Unseal(EventActor ashley, int cost)
    {
        if (Battle?.Ashley is not { } caster) return "Not now.";
        if (caster.Mp < cost) return "Not enough MP.";
        if (caster.Has(ActiveStatus.Silenced)) return "Ashley cannot cast while silenced.";
        var (x, y, facing) = Front(ashley);
        Dictionary seal = null;
        var matched = false;
        // Nothing breaks out of either loop, so the last matching record wins, and a chest on the
        // same tile overrides a lock. A lock only needs the same tile, and it counts as sealed
        // when its lock value is 2 or 3.
        foreach (Dictionary lid in Document.GetValueOrDefault("locks", new Array()).AsGodotArray())
        {
            var placement = lid["tile"].AsGodotArray();
            if (placement[0].AsInt32() != x || placement[1].AsInt32() != y) continue;
            seal = lid; matched = lid["lock"].AsInt32() is 2 or 3;
        }

        foreach (Dictionary chest in Document.GetValueOrDefault("chests", new Array()).AsGodotArray())
        {
            var placement = chest["tile"].AsGodotArray();
            // Facing is stored in 4096ths of a turn, so dividing by 1024 gives the quadrant that
            // Front returns; a chest stored at 2048 only answers when Ashley faces quadrant 2.
            if (placement[0].AsInt32() != x || placement[1].AsInt32() != y || chest["facing"].AsInt32() / 1024 != facing) continue;
            seal = chest; matched = chest["lock"].AsInt32() is 2 or 3 && FlagValue(960 + chest["index"].AsInt32()) == 0;
        }

        if (seal == null) return "There is no magic seal here.";
        caster.Mp -= cost;
        // Battle.Unseals is only asked when the seal matched, because the check short-circuits.
        if (!matched || !Battle.Unseals(caster))
        {
            // The miss number appears at the tile centre: tile (3, 5) gives (448, 0, 704), and its
            // height comes from the floor there, or 0 when there is no floor.
            var miss = new Vector3(x * 128 + 64, 0, y * 128 + 64);
            miss.Y = FloorAt(miss).GetValueOrDefault();
            Battle.Number(null, "Miss", miss);
            return "";
        }
        seal["lock"] = 0;
        PlaySound("effect_63_p128", 127);
        PlaySound("effect_64_p128", 127);
        return "";
    }
    public int SavePoint { get; private set; }

    public List<int> TeleportChoices
    {
        get
        {
            // Lists destinations 0 to 47 whose flag at 342 plus the index is nonzero. CanTeleport
            // also rejects the value 2.
            return [.. Enumerable.Range(0, 48).Where(i => Flags[342 + i] != 0)];
        }
    }

    /// <summary>
    /// The current destination index is the first table entry whose room matches this Zone and Map,
    /// or 48 when none does. The cost is 15 plus the step_cost of every entry from the lower index
    /// up to, but not including, the higher one. For example, here 2 and destination 5 cost 15 +
    /// step[2] + step[3] + step[4], while the current spot costs 15.
    /// </summary>
    public int TeleportCost(int destination)
    {
        var table = _content.Data("magic_menu")["teleport_destinations"].AsGodotArray();
        var rooms = _content.Data("memory_card")["rooms"].AsGodotArray();
        var here = 48;
        for (var i = 0; i < table.Count; i++)
            if (rooms[table[i].AsGodotDictionary()["room"].AsInt32()].AsGodotArray() is { } room && room[0].AsInt32() == Zone && room[1].AsInt32() == Map)
            {
                here = i;
                break;
            }
        var cost = 15;
        for (var i = Math.Min(here, destination); i < Math.Max(here, destination); i++)
            cost += table[i].AsGodotDictionary()["step_cost"].AsInt32();
        return cost;
    }

    /// <summary>
    /// Needs flag 181 to be neither 0 nor 2, a positive SavePoint, and at least one unlocked
    /// destination.
    /// </summary>
    public bool TeleportAvailable => Flags[181] != 0 && Flags[181] != 2 && SavePoint > 0 && TeleportChoices.Count > 0;

    public bool CanTeleport(int destination) =>
        destination is >= 0 and < 48 && TeleportAvailable && Flags[342 + destination] != 0 && Flags[342 + destination] != 2 &&
        Battle?.Ashley is { } caster && !caster.Has(ActiveStatus.Silenced) && caster.Mp >= TeleportCost(destination);

    /// <summary>
    /// Fails without spending anything unless the player has control and CanTeleport passes. On
    /// success it charges MP, keeps Ashley's facing, stores the room's zone, map and tile in _door,
    /// gives up control and fades the screen.
    /// </summary>
    public bool Teleport(int destination)
    {
        if (!Controlled || !CanTeleport(destination) || Battle?.Ashley is not { } caster) return false;
        var target = _content.Data("magic_menu")["teleport_destinations"].AsGodotArray()[destination].AsGodotDictionary();
        var room = _content.Data("memory_card")["rooms"].AsGodotArray()[target["room"].AsInt32()].AsGodotArray();
        caster.Mp -= TeleportCost(destination);
        _door = new() { ["zone"] = room[0], ["map"] = room[1], ["destination"] = target["tile"], ["facing"] = caster.Actor.Facing, ["half"] = false, ["walk_in"] = false };
        Controlled = false;
        FadeScreen(true, 8, false);
        return true;
    }
    /// <summary>
    /// Builds Items, Equipment and EquippedArmour from the inventory content only on the first
    /// call. The weapon search below runs again on every call while no weapon is equipped and
    /// Unarmed is false.
    /// </summary>
    void LoadInventory()
    {
        if (!_inventoryLoaded)
        {
            _inventoryLoaded = true;
            var start = _content.Data("inventory");
            foreach (Dictionary item in start["items"].AsGodotArray())
                Items[item["id"].AsInt32()] = Items.GetValueOrDefault(item["id"].AsInt32()) + item["count"].AsInt32();
            foreach (var kind in new[] { "weapons", "blades", "grips", "armour" })
                foreach (Dictionary item in start[kind].AsGodotArray())
                    Equipment.Add(new Dictionary { ["kind"] = kind, ["record"] = item });
            foreach (Dictionary equipped in Equipment)
            {
                if (equipped["kind"].AsString() != "armour") continue;
                var armour = equipped["record"].AsGodotDictionary();
                // Limb codes 1 to 5 map to slots 0 to 4, 6 maps to -3 and 7 maps to -1; any other
                // code yields int.MinValue, and that piece is skipped. A later piece for the same
                // slot overwrites an earlier one.
                var limb = armour.GetValueOrDefault("limb", 0).AsInt32() switch { 1 => 0, 2 => 1, 3 => 2, 4 => 3, 5 => 4, 6 => -3, 7 => -1, _ => int.MinValue };
                if (limb != int.MinValue) EquippedArmour[limb] = armour;
            }
        }
        // Takes the first weapon whose record is marked equipped.
        if (EquippedWeapon == null && !Unarmed)
            foreach (var weapon in Weapons())
                if (weapon["entry"].AsGodotDictionary()["record"].AsGodotDictionary().GetValueOrDefault("equipped", false).AsBool())
                { EquippedWeapon = weapon; break; }
    }

    public string ItemName(int id)
    {
        var names = _content.Data("item_names").GetValueOrDefault("list", new Array()).AsGodotArray();
        // Falls back to "item N" when the name list is empty or too short for the id.
        return names is { Count: > 0 } && id < names.Count ? names[id].AsString() : $"item {id}";
    }
    public void Message(string text, int header = 3, int lines = 3, int frames = 60, bool centred = true)
    {
        // Clearing _scriptBox separates this system message from script text, and StepMessage
        // erases it after the given number of frames.
        _scriptBox = -1;
        SystemBox.Open(lines, header, centred);
        SystemBox.Text = text;
        _messageFrames = frames;
    }
    public string RetailMessage(int index, params string[] strings)
    {
        var messages = _content.Has("battle_text") ? _content.Data("battle_text")["messages"].AsGodotArray() : new Array();
        // Returns an empty string when there is no battle_text content or the index is past the
        // end of its list.
        return index < messages.Count ? SystemBox.Fill(messages[index].AsGodotDictionary(), strings) : "";
    }

    public void Announce(int kind, string name)
    {
        var table = _content.Has("battle_text") ? _content.Data("battle_text").GetValueOrDefault("announcements", new Array()).AsGodotArray() : new Array();
        // Announcement kinds start at 23, so kind 23 reads entry 0, and kinds outside the table
        // are ignored. Kind 30 uses header 3 and 120 frames, while every other kind uses header 0
        // and AnnounceFrames.
        var at = kind - 23;
        if (at is < 0 || at >= table.Count) return;
        if (kind == 30)
            Message(SystemBox.Fill(table[at].AsGodotDictionary(), new[] { name }), header: 3, lines: 3, frames: 120);
        else
            Message(SystemBox.Fill(table[at].AsGodotDictionary(), new[] { name }), header: 0, lines: 3, frames: AnnounceFrames);
    }
    public void DimRoom(bool dim)
    {
        if (Field == null) return;
        // The crate ids are passed along with the light colour. Palettes are applied again
        // afterwards, once the light has changed.
        Field.SetFieldLight(dim ? new Color(TrapPanelPull, 0.27f, 0.53f, 1) : Colors.White, _crates.ConvertAll(crate => crate.Id));
        foreach (var (handle, palette) in _palettes) ShowPalette(handle, palette);
    }
    /// <summary>
    /// Halts control and freezes actors before the menu opens. Location 64 is the default.
    /// </summary>
    public void OpenContainer(int location = 64) { ContainerLocation = location; _control?.Halt(); FreezeActors(true); _menu.OpenContainer(); }

    public string CardStage => _menu.CardStage;
    public bool ContainerAccessing => _menu.ContainerAccessing;
    public string ContainerCaution => _menu.ContainerCaution;
    public (string Help, bool Panel) ItemHelpShown => _menu.ItemHelpShown;
    public IReadOnlyList<ItemMenu.Row> ItemRows => _menu.ItemRows;
    public bool MenuOpen => _menu.Open;
    public int MenuRow => _menu.Row;
    public (int Helm, int Armor) StatusEquipment => _menu.StatusEquipment;
    public string MapRoomName => _menu.MapRoomName;
    public int MenuPage => _menu.Page;
    public SystemBox SystemBox { get; private set; }
    void StepMessage()
    {
        // A value of zero means the message has no timeout; otherwise the text is cleared on the
        // frame the count reaches zero.
        if (_messageFrames > 0 && --_messageFrames == 0) SystemBox.Text = "";
    }
    public bool HudShown { get; private set; }
    // Up adds 2 per field tick; down subtracts 2.
    void StepTimer()
    {
        // _timer 0 is off, 1 counts up, and any other value counts down; ticks stay between 0 and
        // 59. Counting up carries into seconds, minutes and hours, with hours capped at 127.
        // Counting down borrows, and going below zero hours sets everything to zero. Only mode 2
        // stops at zero and fires condition 16.
        if (_timer == 0) return;
        if (_timer == 1)
        {
            if ((_timerTicks += 2) >= 60)
            {
                _timerTicks -= 60;
                if (++_timerSeconds >= 60)
                {
                    _timerSeconds = 0;
                    if (++_timerMinutes >= 60)
                    {
                        _timerMinutes = 0;
                        _timerHours = Math.Min(127, _timerHours + 1);
                    }
                }
            }
        }
        else if ((_timerTicks -= 2) < 0)
        {
            _timerTicks += 60;
            if (--_timerSeconds < 0)
            {
                _timerSeconds = 59;
                if (--_timerMinutes < 0)
                {
                    _timerMinutes = 59;
                    if (--_timerHours < 0) { _timerHours = _timerMinutes = _timerSeconds = _timerTicks = 0; }
                }
            }
        }
        // Ticks are scaled by 5/3 into hundredths, so 30 ticks is stored as 50 and 59 as 98.
        SetFlag(160, _timerTicks * 5 / 3);
        SetFlag(161, _timerSeconds);
        SetFlag(162, _timerMinutes);
        SetFlag(163, _timerHours);
        ShowTimer();
        if (_timer == 2 && _timerTicks == 0 && _timerSeconds == 0 && _timerMinutes == 0 && _timerHours == 0)
        { _timer = 0; CheckConditions(16); }
    }
    void ShowTimer()
    {
        if (Battle?.Hud is not { } hud) return;
        // The HUD only shows the countdown. From one hour upward it shows the capped 59:59:99.
        hud.Timer = _timer != 2 ? null :
            _timerHours > 0 ? (59, 59, 99) : (_timerMinutes, _timerSeconds, _timerTicks * 5 / 3);
    }
    public bool LookingAround => _lookAround;
    void LookAround(EventActor ashley, bool on)
    {
        _lookAround = on;
        _hideFirstPerson = on;
        ashley.Visible = !on;
        // Facing is negated and wrapped into 0 to 4095 so that looking starts in Ashley's current
        // direction.
        _lookYaw = Mathf.PosMod(-ashley.Facing, 4096);
        _lookPitch = 0;
    }
    (int X, int Y, int Facing) Front(EventActor ashley)
    {
        // Adding 512 (an eighth of a turn) rounds the facing to its nearest quadrant: 3700 becomes
        // 4212 & 4095 = 116, which shifts to 0, the tile at y - 1, and 1000 becomes 1512 >> 10 =
        // 1, the tile at x - 1.
        var facing = ((int)ashley.Facing + 512 & 4095) >> 10;
        var x = (int)Mathf.Floor(ashley.Position.X / 128f);
        var y = (int)Mathf.Floor(ashley.Position.Z / 128f);
        return facing switch { 0 => (x, y - 1, 0), 1 => (x - 1, y, 1), 2 => (x, y + 1, 2), _ => (x + 1, y, 3) };
    }
    public void Interact(EventActor ashley)
    {
        var (x, y, facing) = Front(ashley);
        EventActor best = null;
        // The bound is a squared distance, so only actors within 160 units on the ground plane
        // count. An actor must also have bit 1 set in its Flags and be within 128 units in height.
        var bestDistance = 25600f;
        foreach (var other in Actors.Values)
        {
            if (other == ashley || (other.Flags & 1) == 0 || Math.Abs(other.Position.Y - ashley.Position.Y) > 128f) continue;
            var d = other.Position - ashley.Position;
            var distance = d.X * d.X + d.Z * d.Z;
            // An actor counts only when the angle from Ashley to it differs from her facing by at
            // most 90 degrees; the nearest one is the one talked to.
            if (distance <= bestDistance && Math.Abs(Mathf.Wrap(ashley.FacingToward(other.Position) - ashley.Facing, -2048f, 2048f)) <= 1024f) { best = other; bestDistance = distance; }
        }
        // Once an actor or tile condition takes away control or queues a chain, nothing else on
        // the tile is tried.
        if (best != null) CheckConditions(4, participants: (ashley.Id, best.Id));
        if (!Controlled || _pendingChain.Length != 0) return;
        CheckConditions(4, interaction: (x, y));
        if (!Controlled || _pendingChain.Length != 0) return;
        if (MoveCrate(ashley, (x, y, facing))) return;
        // Locks are tested first in object order, then chests in record order.
        foreach (Dictionary record in Document.GetValueOrDefault("locks", new Array()).AsGodotArray())
        {
            var placement = record["tile"].AsGodotArray();
            int px = placement[0].AsInt32(), py = placement[1].AsInt32();
            var kind = record["kind"].AsInt32();
            // Lock kinds 4 to 7 can also be reached from one neighbouring tile: kind 4 from y - 1,
            // 5 from x + 1, 6 from y + 1 and 7 from x - 1.
            var probe = kind switch { 4 => (px, py - 1), 5 => (px + 1, py), 6 => (px, py + 1), 7 => (px - 1, py), _ => (px, py) };
            if ((px != x || py != y) && probe != (x, y)) continue;
            // Locks that are already opened are passed over, and the search moves on to the next
            // record and then to chests.
            if (!record.GetValueOrDefault("opened", false).AsBool())
            {
                if (!Unlock(record, true, out var text)) { Message(text); PlaySound("effect_101_p128", 127); PlaySound("effect_102_p128", 127); return; }
                if (text.Length > 0) Message(text);
                record["lock"] = 0;
                PlaySound("effect_29_p128", 127); PlaySound("effect_30_p128", 127);
                var array = Document["locks"].AsGodotArray();
                var li = record.GetValueOrDefault("linked", -1).AsInt32();
                // The linked lock is only opened along with this one when its index is in range
                // and that record is enabled.
                var paired = li >= 0 && li < array.Count && array[li].AsGodotDictionary().GetValueOrDefault("enabled", false).AsBool() ? array[li].AsGodotDictionary() : null;
                AfterLid(record, () =>
                {
                    foreach (var sealed_ in paired == null ? new[] { record } : new[] { record, paired })
                    {
                        sealed_["opened"] = true;
                        var placement_ = sealed_["tile"].AsGodotArray();
                        var kind_ = sealed_["kind"].AsInt32();
                        // Every opened lock, and its partner, toggles the 5120 bits in the
                        // attribute cell of its own tile. Kinds 4 to 7 also toggle the
                        // neighbouring tile that matches their probe offset. Cells outside the
                        // array are skipped.
                        var stride = _columns / 4;
                        for (var side = 0; side < (kind_ is >= 4 and <= 7 ? 2 : 1); side++)
                        {
                            var second = side == 0 ? 0 : kind_ == 4 ? -1 : kind_ == 6 ? 1 : 0;
                            var cell = (placement_[1].AsInt32() + second) * stride + placement_[0].AsInt32() + (side == 0 ? 0 : kind_ == 7 ? -1 : kind_ == 5 ? 1 : 0);
                            if (cell >= 0 && cell < _attributes.Length) _attributes[cell] ^= 5120L;
                        }
                    }
                }, paired);
                return;
            }
        }
        foreach (Dictionary record in Document.GetValueOrDefault("chests", new Array()).AsGodotArray())
        {
            var placement = record["tile"].AsGodotArray();
            var index = record["index"].AsInt32();
            // A chest needs the same tile and the same facing quadrant. Chests with an index below
            // 64 are also skipped once flag 960 plus that index is set.
            if (placement[0].AsInt32() != x || placement[1].AsInt32() != y ||
                index < 64 && FlagValue(960 + index) != 0 || record["facing"].AsInt32() / 1024 != facing) continue;
            // Indices of 64 or more are containers; they ignore the lock and open with the index
            // as the container location.
            if (index >= 64) { AfterLid(record, () => OpenContainer(index)); return; }
            if (record["lock"].AsInt32() != 0 && !Unlock(record, false, out var barrier)) { Message(barrier); return; }
            record["lock"] = 0;
            // An empty chest is marked as taken and its lid opens without a menu.
            if (ChestContents(record).Count == 0) { SetFlag(960 + index, 1); OpenLid(record, false); return; }
            AfterLid(record, () => { FreezeActors(true); _menu.OpenChest(record); });
            return;
        }
    }
    bool Unlock(Dictionary record, bool door, out string message)
    {
        // Lock 0 always passes, and lock 2 always refuses. Any other lock passes when the key is
        // held or has been used before, as recorded in flag 438 plus the key id. Keys numbered 466
        // or higher set that flag to 2 and are used up, so the stack drops out of Items when it
        // reaches zero; lower keys set it to 1 and stay. Message indices differ for doors and
        // chests, and a lock with no key id gets message 10 or 3.
        var kind = record["lock"].AsInt32();
        var key = record["key"].AsInt32();
        var axis = key >= 466;
        if (kind == 0) { message = ""; return true; }
        if (kind == 2) { message = RetailMessage(door ? 5 : 1); return false; }
        if (key > 0 && Items.GetValueOrDefault(key) > 0)
        {
            SetFlag(438 + key, axis ? 2 : 1);
            if (axis) { Items[key]--; if (Items[key] == 0) Items.Remove(key); }
            message = RetailMessage(door ? axis ? 9 : 7 : 4, ItemName(key));
            return true;
        }
        if (key > 0 && FlagValue(438 + key) != 0) { message = ""; return true; }
        message = key > 0 ? RetailMessage(door ? axis ? 8 : 6 : 2, ItemName(key)) : RetailMessage(door ? 10 : 3);
        return false;
    }

    public Array ChestContents(Dictionary chest)
    {
        // The lot list is built once and cached on the chest, so later changes to the returned
        // array stay with the chest. Single weapon, blade, grip, shield and gem entries come first
        // in that order, then each armour piece, then the items with their counts.
        if (chest.TryGetValue("contents", out var cached)) return cached.AsGodotArray();
        var chance = chest["loot"].AsGodotDictionary();
        var lots = new Array();
        foreach (var kind in new[] { "weapon", "blade", "grip", "shield", "gem" })
            if (chance.TryGetValue(kind, out var id)) lots.Add(new Dictionary { ["kind"] = kind, ["record"] = id });
        foreach (Dictionary armour in chance.GetValueOrDefault("armour", new Array()).AsGodotArray()) lots.Add(new Dictionary { ["kind"] = "armour", ["record"] = armour });
        foreach (Dictionary item in chance.GetValueOrDefault("items", new Array()).AsGodotArray()) lots.Add(new Dictionary { ["kind"] = "item", ["id"] = item["id"], ["count"] = item["count"] });
        chest["contents"] = lots;
        return lots;
    }
}
