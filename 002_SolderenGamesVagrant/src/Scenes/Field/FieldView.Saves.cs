/*
 * Saves and restores field play state as JSON dictionaries spread over two cards of five slots
 * each, with one older single-file path as a fallback. Each write stamps the record with a
 * generation one above the highest found in any readable slot. Reading then picks the highest
 * generation, so the newest write wins whichever slot it went to. ClearedSave builds the record
 * for a run after a clear from the current SaveRecord, and MapPercent scores rooms visited against
 * a bitmask in content data. AfterGameOver chooses the next scene, and Resume restores every
 * runtime field from a save before loading the saved room.
 */
using Godot;
using CalnoDex;
using CalnoDex.Flow;
using System;
using System.Linq;
using System.Buffers;
using System.Runtime;
using System.Numerics;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GodotFileAccess = Godot.FileAccess;
using Solderen.Games.Vagrant.Runtime;
using Array = Godot.Collections.Array;
using Dictionary = Godot.Collections.Dictionary;

namespace Solderen.Games.Vagrant.Scenes.Field;

public partial class FieldView
{
    public static Error WriteCardFile(
        int card,
        int slot,
        int location,
        Dictionary save)
    {
        // All ten slots are scanned, and unreadable or wrong-version files count as empty. For
        // example, slots holding generations 3 and 7 make this save generation 8.
        int generation = 0;
        for (int c = 1; c <= 2; c++)
            for (int s = 1; s <= 5; s++)
            {
                Dictionary? previous = ReadCardFile(c, s);
                if (previous is not null)
                    generation = Math.Max(generation, previous.GetValueOrDefault("generation", 0).AsInt32());
            }
        // This changes the caller's dictionary in place, even if the open below then fails.
        save["generation"] = generation + 1;
        save["location"] = location;
        // The card folder is created first so that opening in write mode can create the file in a
        // fresh card.
        DirAccess.MakeDirRecursiveAbsolute(
            ProjectSettings.GlobalizePath($"{SavesRoot}/card{card}"));
        using GodotFileAccess? file = GodotFileAccess.Open(
            CardFile(card, slot),
            GodotFileAccess.ModeFlags.Write);
        // On failure, Godot's last open error is returned and nothing is written.
        if (file is null) return GodotFileAccess.GetOpenError();
        // Keys are sorted and written with no indentation.
        file.StoreString(Json.Stringify(save, "", true));
        return Error.Ok;
    }
    public Dictionary? ClearedSave()
    {
        // Without a current record there is nothing to derive, so null passes through.
        Dictionary? save = SaveRecord();
        if (save is null) return null;
        Array flags = save["flags"].AsGodotArray();
        // The first 16 flags survive a clear, and every later flag is reset.
        for (int i = 16; i < flags.Count; i++) flags[i] = 0;
        // The first clear sets flag 1, and any later clear sets flag 2 instead.
        if (flags[1].AsInt32() != 0) flags[2] = 1;
        else flags[1] = 1;
        // Flag 0 counts clears and is capped at 99, so a count of 99 stays 99.
        flags[0] = Math.Min(99, flags[0].AsInt32() + 1);
        save["clear_count"] = flags[0];
        // Position and presentation are reset so the next run starts at zone 1, map 0, tile (0,0).
        save["zone"] = 1;
        save["map"] = 0;
        save["tile"] = new Array { 0, 0 };
        save["facing"] = 0;
        save["hud"] = false;
        save["drawn"] = false;
        save["visited"] = new Array();
        save["clear_use_tracked"] = true;
        save["run_save_count"] = 0;
        return save;
    }
    public static Dictionary? ReadCardFile(int card, int slot) =>
        Read(CardFile(card, slot));
    public static Dictionary? ReadSave()
    {
        Dictionary? best = null;
        for (int c = 1; c <= 2; c++)
            for (int s = 1; s <= 5; s++)
            {
                Dictionary? save = ReadCardFile(c, s);
                if (save is not null &&
                    (best is null ||
                     save.GetValueOrDefault("generation", 0).AsInt32() >
                     best.GetValueOrDefault("generation", 0).AsInt32()))
                    best = save;
            }
        // The older path is read only when no card slot yields a valid record.
        return best ?? Read(OldSavePath);
    }
    private static Dictionary? Read(string path)
    {
        if (!GodotFileAccess.FileExists(path)) return null;
        using GodotFileAccess? file = GodotFileAccess.Open(
            path, GodotFileAccess.ModeFlags.Read);
        // A missing file, an open failure, non-dictionary JSON or any version other than 1 gives
        // null.
        return file is not null &&
               Json.ParseString(file.GetAsText()).Obj is Dictionary save &&
               save.GetValueOrDefault("version", 0).AsInt32() == 1
                ? save : null;
    }
    public int MapPercent()
    {
        // Without the memory_card data the result is 0, and BestMapPercent is not consulted.
        if (!_content.Has("memory_card")) return 0;
        Dictionary card = _content.Data("memory_card");
        Array rooms = card["rooms"].AsGodotArray();
        Array counted = card["counted"].AsGodotArray();
        HashSet<int> present = new();
        HashSet<(int, int)> exact = new();
        for (int i = 0; i < rooms.Count; i++)
        {
            Array id = rooms[i].AsGodotArray();
            (int Zone, int Map) room = (id[0].AsInt32(), id[1].AsInt32());
            // The exact set keeps only the first row index of a repeated (zone, map) pair, so
            // duplicates in rooms are not counted twice.
            if (exact.Add(room) && Visited.Contains(room)) present.Add(i);
        }
        // A visit to row 55 also credits row 54.
        if (present.Contains(55)) present.Add(54);
        int visited = 0;
        // counted packs one bit per row into words of 32 bits. For example, row 40 reads bit 8 of
        // word 1. Rows at 512 or above are ignored.
        foreach (int row in present)
            if (row < 512 && ((counted[row >> 5].AsInt64() >> (row & 31)) & 1L) != 0L)
                visited++;
        // Integer division rounds down, so 180 rooms gives 49. The result never drops below the
        // best recorded percentage.
        return Math.Max(BestMapPercent, visited * 100 / 361);
    }
    public void AfterGameOver(Dictionary? save)
    {
        // The state is recorded before the KeepScene check so that a caller keeping the scene can
        // still read PendingSave.
        GameEnded = true;
        PendingSave = save;
        if (KeepScene) return;
        SceneManager scenes = GetNode<SceneManager>("/root/SceneManager");
        // A null save goes to the title scene. Otherwise the field scene reloads, and its third
        // argument is taken from Converted for the saved zone and map.
        if (save is null)
            scenes.ChangeScene("res://scenes/title/title.tscn", 0.4);
        else
            scenes.ChangeScene(
                "res://scenes/field/field.tscn",
                0.4, !_content.Converted(
                    save["zone"].AsInt32(),
                    save["map"].AsInt32()));
    }
    private void Resume(Dictionary save)
    {
        // Reuse the inventory's equipment instances so equipped parts share identity with them.
        Dictionary Carried(Dictionary saved)
        {
            // Each inventory entry is compared by deep equality: first the entry itself, then its
            // record, then the blade or grip dictionaries inside the record. When nothing matches,
            // the saved dictionary is returned unchanged.
            foreach (Variant element in Equipment)
            {
                Dictionary existing = element.AsGodotDictionary();
                if (existing.RecursiveEqual(saved)) return existing;
                Dictionary record = existing["record"].AsGodotDictionary();
                if (record.RecursiveEqual(saved)) return record;
                foreach (string art in new[] { "blade", "grip" })
                    if (record.GetValueOrDefault(art, 0).VariantType == Variant.Type.Dictionary &&
                        record[art].AsGodotDictionary().RecursiveEqual(saved))
                        return record[art].AsGodotDictionary();
            }
            return saved;
        }
        // Keys read with GetValueOrDefault may be absent. Keys read with the plain indexer, such
        // as flags, items, hp and tile, must be present or the indexer throws.
        _clearUseTracked = save.GetValueOrDefault("clear_use_tracked", false).AsBool();
        PlayFrames = save.GetValueOrDefault("frames", 0L).AsInt64();
        SaveCount = save.GetValueOrDefault("save_count", 0).AsInt32();
        // When run_save_count is missing, it falls back to the total save count.
        RunSaveCount = save.GetValueOrDefault("run_save_count", SaveCount).AsInt32();
        Godot.Collections.Array flags = save["flags"].AsGodotArray();
        // Saved flags beyond EventWorld.FlagCount are dropped.
        for (int i = 0; i < flags.Count && i < EventWorld.FlagCount; i++)
            Flags[i] = flags[i].AsInt32();
        _inventoryLoaded = true;
        // JSON object keys come back as strings, so item ids are parsed back to int, and a
        // non-numeric key throws.
        foreach (System.Collections.Generic.KeyValuePair<Variant, Variant> idAndCount
            in save["items"].AsGodotDictionary())
            Items[int.Parse(idAndCount.Key.AsString())] =
                idAndCount.Value.AsInt32();
        // Equipment must be filled before the weapon and armour below, because Carried searches
        // it.
        foreach (Variant equipment in save["equipment"].AsGodotArray())
            Equipment.Add(equipment);
        foreach (Variant stored in save.GetValueOrDefault("stored", new Array()).AsGodotArray())
            Stored.Add(stored);
        foreach (System.Collections.Generic.KeyValuePair<Variant, Variant> idAndCount
            in save.GetValueOrDefault("stored_items", new Dictionary()).AsGodotDictionary())
            StoredItems[int.Parse(idAndCount.Key.AsString())] =
                idAndCount.Value.AsInt32();
        foreach (Variant ability in save.GetValueOrDefault("abilities", new Array()).AsGodotArray())
            Abilities.Add(ability.AsInt32());
        Array buttons = save.GetValueOrDefault("chain_buttons", new Array()).AsGodotArray();
        Array defenses = save.GetValueOrDefault("defense_buttons", new Array()).AsGodotArray();
        // Missing button entries become 0, and extra entries are ignored.
        for (int i = 0; i < 3; i++)
        {
            ChainButtons[i] = i < buttons.Count ? buttons[i].AsInt32() : 0;
            DefenseButtons[i] = i < defenses.Count ? defenses[i].AsInt32() : 0;
        }
        foreach (Variant spell in save.GetValueOrDefault("spells", new Array()).AsGodotArray())
            Spells.Add(spell.AsInt32());
        foreach (Variant art in save.GetValueOrDefault("arts", new Array()).AsGodotArray())
            Arts.Add(art.AsInt32());
        foreach (Variant master in save.GetValueOrDefault("mastered", new Array()).AsGodotArray())
            Mastered.Add(master.AsInt32());
        Dictionary score = save.GetValueOrDefault("score", new Dictionary()).AsGodotDictionary();
        Array scored = score.GetValueOrDefault("kills", new Array()).AsGodotArray();
        for (int i = 0; i < scored.Count && i < 6; i++)
            EnemyKills[i] = scored[i].AsInt32();
        Array weaponUses = score.GetValueOrDefault("attacks", new Array()).AsGodotArray();
        for (int i = 0; i < weaponUses.Count && i < 10; i++)
            WeaponAttacks[i] = weaponUses[i].AsInt32();
        MaxChain = score.GetValueOrDefault("max_chain", 0).AsInt32();
        HealCount = score.GetValueOrDefault("heals", 0).AsInt32();
        StreakScore = score.GetValueOrDefault("streak", 0).AsInt64();
        OtherScore = score.GetValueOrDefault("other", 0).AsInt64();
        Clears = score.GetValueOrDefault("clears", 0).AsInt32();
        Titles = (uint)score.GetValueOrDefault("titles", 0).AsInt64();
        // When best_minutes is absent and a clear exists, it is derived from frames divided by
        // 3600. For example, 216000 frames gives 60.
        BestClearMinutes = score.GetValueOrDefault("best_minutes",
            Clears > 0 ? PlayFrames / 3600 : 0).AsInt64();
        // The legacy map_percent value is used only when at least one clear is recorded.
        BestMapPercent = score.GetValueOrDefault("best_map_percent",
            Clears > 0 ? save.GetValueOrDefault("map_percent", 0) : 0).AsInt32();
        // TimeTrials is cleared first, while the other collections here are only appended to.
        TimeTrials.Clear();
        foreach (Variant room in score.GetValueOrDefault("time_trials", new Array())
            .AsGodotArray())
            TimeTrials.Add(room.AsInt32());
        AbilityPoints = score.GetValueOrDefault("ability_kills", 0).AsInt32();
        AbilitiesReclaimed = score.GetValueOrDefault("abilities_reclaimed", 0).AsInt32();
        // Each room is packed as zone shifted left by 8 bits plus the map number. For example,
        // 0x0312 decodes to zone 3, map 18.
        foreach (Variant encoded in save.GetValueOrDefault("visited", new Array()).AsGodotArray())
            Visited.Add((encoded.AsInt32() >> 8, encoded.AsInt32() & 0xFF));
        Dictionary weapon = save.GetValueOrDefault("weapon", new Dictionary()).AsGodotDictionary();
        // An empty or absent weapon leaves EquippedWeapon as it was.
        if (weapon is not null && weapon.Count > 0)
        {
            foreach (string key in new[] { "blade", "grip", "entry" })
                if (weapon.GetValueOrDefault(key, 0).VariantType == Variant.Type.Dictionary)
                    weapon[key] = Carried(weapon[key].AsGodotDictionary());
            EquippedWeapon = weapon;
        }
        Unarmed = save.GetValueOrDefault("unarmed", false).AsBool();
        foreach (Variant armour in save.GetValueOrDefault("armour", new Array()).AsGodotArray())
            EquippedArmour[armour.AsGodotDictionary()["limb"].AsInt32()] =
                Carried(armour.AsGodotDictionary()["record"].AsGodotDictionary());
        Array gains = save.GetValueOrDefault("gains", new Array()).AsGodotArray();
        for (int i = 0; i < gains.Count && i < 5; i++) Gains[i] = gains[i].AsInt32();
        Array artKills = save.GetValueOrDefault("art_kills", new Array()).AsGodotArray();
        for (int i = 0; i < artKills.Count && i < 10; i++) ArtKills[i] = artKills[i].AsInt32();
        _playerHp = save["hp"].AsInt32();
        _playerMp = save["mp"].AsInt32();
        _playerDrawn = save["drawn"].AsBool();
        HudShown = save.GetValueOrDefault("hud", true).AsBool();
        Options = (uint)save.GetValueOrDefault("options", 0L).AsInt64();
        Gameplay.Yaw = save["yaw"].AsSingle();
        Gameplay.Distance = Gameplay.TargetDistance = save["distance"].AsSingle();
        Array tile = save["tile"].AsGodotArray();
        // The fourth element of the arrival tuple is always 0 here.
        _arrival = (tile[0].AsInt32(), tile[1].AsInt32(),
            save["facing"].AsSingle(), 0);
        // The room loads last, after every piece of state it may read has been restored.
        LoadRoom(save["zone"].AsInt32(), save["map"].AsInt32(), true, false, false);
    }
}
