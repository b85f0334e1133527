using Solderen.Games.Vagrant.Battle;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using Solderen.Games.Vagrant.Field;

namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// File layer for the two-card/five-slot save system, plus the conversion
/// between save documents and the live inventory and play record.
/// Read errors are caught and silenced — a missing or corrupt file
/// is treated as an empty slot (ReadFile returns null).
///
/// Path layout:
///   savesRoot/card{c}/file{s}.json  where c=1..2, s=1..5
///   savesRoot/game.json             (legacy single-file save)
///
/// ReadNewest returns the slot with the highest "generation" counter,
/// falling back to game.json if no slot file is present.
/// </summary>
public static class SaveCardStore
{
    public const int CardCount = 2;
    public const int SlotCount = 5;

    public readonly record struct RestoredSaveState(
        int Zone,
        int Map,
        int TileX,
        int TileZ,
        float Facing,
        int PlayerHp,
        int PlayerMp,
        bool PlayerDrawn,
        bool HudShown,
        uint Options,
        float Yaw,
        float Distance);

    public static string CardDirectory(string savesRoot, int card) =>
        Path.Combine(savesRoot, $"card{card}");

    public static string CardFilePath(string savesRoot, int card, int slot) =>
        Path.Combine(savesRoot, $"card{card}", $"file{slot}.json");

    public static string OldSaveFilePath(string savesRoot) =>
        Path.Combine(savesRoot, "game.json");

    /// <summary>
    /// Reads a single save JSON node from an explicit path. Returns null if
    /// the file does not exist, was unreadable, or lacks <c>"version":1</c>.
    /// </summary>
    public static JsonObject? ReadFile(string path)
    {
        // Only IO, access and JSON errors are turned into null; anything else thrown while reading
        // still propagates.
        if (!File.Exists(path)) return null;
        try
        {
            JsonObject? root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            if (root == null) return null;
            JsonValue? version = root["version"] as JsonValue;
            if (version == null || !TryGetInt(version, out int n) || n != 1) return null;
            return root;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// Reads the save for a specific card and slot. Returns null if the
    /// file is absent or invalid.
    /// </summary>
    public static JsonObject? ReadCard(string savesRoot, int card, int slot) =>
        ReadFile(CardFilePath(savesRoot, card, slot));

    /// <summary>
    /// A card slot as the memory-card screens list it: its generation, summary and save, or null
    /// when the slot is unreadable or empty. <paramref name="text"/> gives the location names.
    /// </summary>
    public static (int Target, MemoryCardSlotSummary Summary, JsonObject Save)? ReadSlot(string savesRoot,
        int card, int slot, Func<int, string> text)
    {
        // An unreadable or empty slot returns null, which the card UI treats as having no
        // save.
        JsonObject? raw = ReadCard(savesRoot, card, slot);
        if (raw is null)
        {
            return null;
        }
        // A missing location defaults to 0, which selects text entry 41.
        int location = raw["location"]?.GetValue<int>() ?? 0;
        var summary = new MemoryCardSlotSummary(location, text(location + 41),
            raw["map_percent"]?.GetValue<int>() ?? 0,
            raw["save_count"]?.GetValue<int>() ?? 0,
            raw["clear_count"]?.GetValue<int>() ?? 0,
            raw["frames"]?.GetValue<long>() ?? 0L,
            raw["hp"]?.GetValue<int>() ?? 0, raw["max_hp"]?.GetValue<int>() ?? 0,
            raw["mp"]?.GetValue<int>() ?? 0, raw["max_mp"]?.GetValue<int>() ?? 0);
        // The generation defaults to 0 when absent.
        return (raw["generation"]?.GetValue<int>() ?? 0, summary, raw);
    }

    /// <summary>
    /// Scans all 10 slot files and returns the one with the highest
    /// "generation" counter. Falls back to game.json (the legacy single-file
    /// save) if no slot file is found. Returns null if nothing exists.
    /// </summary>
    public static JsonObject? ReadNewest(string savesRoot)
    {
        JsonObject? best = null;
        int bestGeneration = int.MinValue;
        for (int card = 1; card <= CardCount; card++)
        {
            for (int slot = 1; slot <= SlotCount; slot++)
            {
                JsonObject? file = ReadCard(savesRoot, card, slot);
                if (file == null) continue;
                // A slot without a "generation" field counts as generation 0.
                int generation = GetInt(file, "generation");
                // Strict greater-than means a tie keeps the slot scanned first, card 1 slot 1
                // onward. The first readable file is always taken, even when its generation is
                // below zero.
                if (best == null || generation > bestGeneration)
                {
                    best = file;
                    bestGeneration = generation;
                }
            }
        }
        // The legacy game.json is consulted only when no slot file on either card is readable,
        // never as a competitor to them.
        return best ?? ReadFile(OldSaveFilePath(savesRoot));
    }

    /// <summary>
    /// Writes <paramref name="save"/> to the named card/slot, stamping it with
    /// a fresh generation number (one above the current maximum across all
    /// slots) and the given save-cabinet location. Creates the card directory
    /// if it does not exist. Returns the newly assigned generation number.
    /// </summary>
    public static int WriteCard(
        string savesRoot, int card, int slot, int location, JsonObject save)
    {
        // Stamp a fresh, unique generation: one above everything currently on
        // the cabinet. Picking "the newest slot" by this counter is what the
        // Memory Card reads rely on, so it must increase on every save.
        int maxGeneration = 0;
        for (int c = 1; c <= CardCount; c++)
            for (int s = 1; s <= SlotCount; s++)
            {
                // The target slot's own current file is part of this scan, so overwriting a slot
                // still produces a higher generation than it had. With no readable slots the first
                // write gets generation 1.
                JsonObject? existing = ReadCard(savesRoot, c, s);
                if (existing != null)
                    maxGeneration = Math.Max(maxGeneration, GetInt(existing, "generation"));
            }
        int generation = maxGeneration + 1;
        // This stamps the caller's object in place; after the call the same JsonObject carries the
        // new generation and location.
        save["generation"] = generation;
        save["location"] = location;

        Directory.CreateDirectory(CardDirectory(savesRoot, card));
        // Unlike reads, write failures are not caught and reach the caller.
        File.WriteAllText(CardFilePath(savesRoot, card, slot), save.ToJsonString());
        return generation;
    }

    /// <summary>
    /// Builds a save object from the provided captured state. The caller is
    /// responsible for snapshotting live state before calling this method;
    /// this method only serialises what it is given.
    /// </summary>
    public static JsonObject BuildSave(
        int zone, int map,
        int tileX, int tileZ, float facing,
        Func<int, int> flagValue,
        FieldInventory inv,
        PlayRecord rec,
        BattleFighter fighter,
        bool drawn, bool hudShown, uint options,
        float yaw, float distance, int mapPercent)
    {
        JsonArray Ints(IEnumerable<int> list)
        {
            JsonArray a = new();
            foreach (int n in list) a.Add(n);
            return a;
        }

        var flags = new JsonArray();
        // Always 1024 entries regardless of how many flags the game holds; RestoreSave copies only
        // as many as both sides have.
        for (int index = 0; index < 1024; index++) flags.Add(flagValue(index));
        var items = new JsonObject();
        foreach (var entry in inv.Items) items[entry.Key.ToString()] = entry.Value;
        var storedItems = new JsonObject();
        foreach (var entry in inv.StoredItems) storedItems[entry.Key.ToString()] = entry.Value;
        var equipment = new JsonArray();
        // DeepClone is needed because a System.Text.Json node can have only one parent; adding a
        // live inventory node directly would throw, or would tie the save to later inventory
        // changes.
        foreach (var e in inv.Equipment) equipment.Add(e.DeepClone());
        var stored = new JsonArray();
        foreach (var s in inv.Stored) stored.Add(s.DeepClone());
        var weapon = new JsonObject();
        var wpn = inv.EquippedWeapon;
        if (wpn != null)
        {
            weapon["blade"] = wpn.Blade.DeepClone();
            weapon["grip"] = wpn.Grip.DeepClone();
            weapon["name"] = wpn.Name;
            weapon["entry"] = wpn.Entry.DeepClone();
        }

        var armour = new JsonArray();
        foreach (var piece in inv.EquippedArmour)
            armour.Add(new JsonObject { ["limb"] = piece.Key, ["record"] = piece.Value.DeepClone() });

        JsonObject save = new()
        {
            ["version"] = 1, ["zone"] = zone, ["map"] = map,
            ["tile"] = new JsonArray(tileX, tileZ),
            ["facing"] = facing,
            ["flags"] = flags,
            ["items"] = items,
            ["equipment"] = equipment,
            ["stored"] = stored,
            ["stored_items"] = storedItems,
            ["hp"] = fighter.Hp,
            ["mp"] = fighter.Mp,
            ["abilities"] = Ints(inv.Abilities),
            ["chain_buttons"] = Ints(inv.ChainButtons),
            ["defense_buttons"] = Ints(inv.DefenseButtons),
            ["spells"] = Ints(inv.Spells),
            ["visited"] = Ints(inv.Visited.Select(r => r.Item1 * 256 + r.Item2)),
            ["arts"] = Ints(inv.Arts),
            ["score"] = new JsonObject
            {
                ["kills"] = Ints(rec.EnemyKills), ["attacks"] = Ints(rec.WeaponAttacks),
                ["max_chain"] = rec.MaxChain, ["heals"] = rec.HealCount,
                ["streak"] = rec.StreakScore, ["other"] = rec.OtherScore,
                ["ability_kills"] = rec.AbilityPoints,
                ["abilities_reclaimed"] = rec.AbilitiesReclaimed,
                ["clears"] = rec.Clears, ["titles"] = (long)rec.Titles,
                ["best_minutes"] = rec.BestClearMinutes,
                ["best_map_percent"] = rec.BestMapPercent,
                ["time_trials"] = Ints(rec.TimeTrials)
            },
            ["mastered"] = Ints(inv.Mastered),
            ["weapon"] = weapon,
            ["unarmed"] = inv.Unarmed,
            ["armour"] = armour,
            ["gains"] = Ints(inv.Gains),
            ["art_kills"] = Ints(rec.ArtKills),
            ["drawn"] = drawn,
            ["hud"] = hudShown,
            ["options"] = (long)options,
            ["yaw"] = yaw,
            ["distance"] = distance,
            ["clear_use_tracked"] = rec.ClearUseTracked,
            ["map_percent"] = mapPercent,
            ["save_count"] = Math.Min(9999, rec.SaveCount + 1),
            ["run_save_count"] = Math.Min(9999, rec.RunSaveCount + 1),
            ["clear_count"] = flagValue(0),
            ["frames"] = rec.PlayFrames,
            ["max_hp"] = fighter.MaxHp, ["max_mp"] = fighter.MaxMp
        };
        return save;
    }

    /// <summary>
    /// Applies a decoded save object onto the live game state objects.
    /// </summary>
    public static RestoredSaveState RestoreSave(
        JsonObject save, int[] flags, FieldInventory inv, PlayRecord rec)
    {
        rec.ClearUseTracked = GetBool(save, "clear_use_tracked", false);
        rec.PlayFrames = GetLong(save, "frames");
        rec.SaveCount = GetInt(save, "save_count");
        // Saves written before the run counter existed start their run
        // at this save's count.
        rec.RunSaveCount = save.ContainsKey("run_save_count")
            ? GetInt(save, "run_save_count") : rec.SaveCount;
        // Saved flags beyond the array length are dropped, and array entries beyond the saved list
        // keep their current values.
        if (save["flags"] is JsonArray saved)
            for (int i = 0; i < saved.Count && i < flags.Length; i++)
                flags[i] = GetInt(saved[i]);
        if (save["items"] is JsonObject items)
            foreach (var entry in items) inv.Items[int.Parse(entry.Key)] = GetInt(entry.Value);
        if (save["equipment"] is JsonArray equipment)
            foreach (var node in equipment)
                if (node is JsonObject piece) inv.Equipment.Add((JsonObject)piece.DeepClone());
        if (save["stored"] is JsonArray stored)
            foreach (var node in stored)
                if (node is JsonObject piece) inv.Stored.Add((JsonObject)piece.DeepClone());
        if (save["stored_items"] is JsonObject storedItems)
            foreach (var entry in storedItems)
            {
                int count = GetInt(entry.Value);
                inv.StoredItems[int.Parse(entry.Key)] = count;
            }
        if (save["abilities"] is JsonArray abilities)
            foreach (var node in abilities) inv.Abilities.Add(GetInt(node));
        var chain = save["chain_buttons"] as JsonArray;
        var defense = save["defense_buttons"] as JsonArray;
        // Exactly three slots are always written, with 0 for any the save lacks.
        for (int slot = 0; slot < 3; slot++)
        {
            inv.ChainButtons[slot] = chain is not null && slot < chain.Count ? GetInt(chain[slot]) : 0;
            inv.DefenseButtons[slot] = defense is not null && slot < defense.Count ? GetInt(defense[slot]) : 0;
        }
        if (save["spells"] is JsonArray spells)
            foreach (var node in spells) inv.Spells.Add(GetInt(node));
        if (save["arts"] is JsonArray artKnown)
            foreach (var node in artKnown) inv.Arts.Add(GetInt(node));
        if (save["mastered"] is JsonArray artMastered)
            foreach (var node in artMastered) inv.Mastered.Add(GetInt(node));
        var score = save["score"] as JsonObject;
        if (score?["kills"] is JsonArray kills)
            for (int i = 0; i < kills.Count && i < 6; i++) rec.EnemyKills[i] = GetInt(kills[i]);
        if (score?["attacks"] is JsonArray attacks)
            for (int i = 0; i < attacks.Count && i < 10; i++) rec.WeaponAttacks[i] = GetInt(attacks[i]);
        // GetInt(JsonObject, string) does not accept null, hence the score checks; GetLong accepts
        // a null object and returns 0.
        rec.MaxChain = score is not null ? GetInt(score, "max_chain") : 0;
        rec.HealCount = score is not null ? GetInt(score, "heals") : 0;
        rec.StreakScore = GetLong(score, "streak");
        rec.OtherScore = GetLong(score, "other");
        rec.Clears = score is not null ? GetInt(score, "clears") : 0;
        rec.Titles = (uint)GetLong(score, "titles");
        // This fallback depends on PlayFrames and Clears being restored above. It treats 3600
        // frames as one minute, so 216000 frames gives 60.
        rec.BestClearMinutes = score is not null && score.ContainsKey("best_minutes")
            ? GetLong(score, "best_minutes") : rec.Clears > 0 ? rec.PlayFrames / 3600 : 0;
        rec.BestMapPercent = score is not null && score.ContainsKey("best_map_percent")
            ? GetInt(score, "best_map_percent") : rec.Clears > 0 ? GetInt(save, "map_percent") : 0;
        rec.TimeTrials.Clear();
        if (score?["time_trials"] is JsonArray trials)
            foreach (var node in trials) rec.TimeTrials.Add(GetInt(node));
        rec.AbilityPoints = score is not null ? GetInt(score, "ability_kills") : 0;
        rec.AbilitiesReclaimed = score is not null ? GetInt(score, "abilities_reclaimed") : 0;
        if (save["visited"] is JsonArray visited)
            foreach (var node in visited)
            {
                int cell = GetInt(node);
                inv.Visited.Add((cell >> 8, cell & 255));
            }
        // BuildSave writes an empty object when no weapon is equipped, so an empty "weapon" means
        // none.
        if (save["weapon"] is JsonObject weapon && weapon.Count > 0)
        {
            JsonObject blade = inv.FindCarried(
                weapon["blade"] is JsonObject savedBlade ? (JsonObject)savedBlade.DeepClone() : new JsonObject());
            JsonObject grip = inv.FindCarried(
                weapon["grip"] is JsonObject savedGrip ? (JsonObject)savedGrip.DeepClone() : new JsonObject());
            JsonObject? savedEntry = (weapon["entry"] as JsonObject)?.DeepClone() as JsonObject;
            // The entry is matched by deep equality against Equipment, restored above, so the
            // weapon shares the list's instance when one matches. Otherwise it keeps its own copy.
            JsonObject entry = savedEntry is { Count: > 0 }
                ? inv.Equipment.FirstOrDefault(e => JsonNode.DeepEquals(e, savedEntry)) ?? savedEntry
                : new JsonObject();
            inv.EquippedWeapon = new WeaponAssembly(
                blade,
                grip,
                weapon["name"]?.GetValue<string>() ?? "",
                entry,
                false);
        }
        // Only a JSON true or false counts; any other value reads as false.
        bool hasUnarmed = GetBool(save, "unarmed");
        inv.Unarmed = hasUnarmed;
        if (save["armour"] is JsonArray armour)
            foreach (var node in armour)
                if (node is JsonObject piece && piece["record"] is JsonObject record)
                    inv.EquippedArmour[GetInt(piece, "limb")] = inv.FindCarried((JsonObject)record.DeepClone());
        if (save["gains"] is JsonArray gains)
            for (int i = 0; i < gains.Count && i < 5; i++) inv.Gains[i] = GetInt(gains[i]);
        if (save["art_kills"] is JsonArray artKills)
            for (int i = 0; i < artKills.Count && i < 10; i++) rec.ArtKills[i] = GetInt(artKills[i]);
        var tile = save["tile"] as JsonArray;
        return new(
            Zone: GetInt(save, "zone"),
            Map: GetInt(save, "map"),
            TileX: tile is not null && tile.Count > 0 ? GetInt(tile[0]) : 0,
            TileZ: tile is not null && tile.Count > 1 ? GetInt(tile[1]) : 0,
            Facing: GetFloat(save, "facing"),
            PlayerHp: GetInt(save, "hp"),
            PlayerMp: GetInt(save, "mp"),
            PlayerDrawn: GetBool(save, "drawn"),
            HudShown: GetBool(save, "hud", true),
            Options: (uint)GetLong(save, "options"),
            Yaw: GetFloat(save, "yaw"),
            Distance: GetFloat(save, "distance"));
    }

    /// <summary>
    /// Produces a "new game, plus" copy of <paramref name="save"/>:
    /// <list type="bullet">
    ///   <item>every flag from index 16 on is cleared</item>
    ///   <item>the clear bit is set: flag 1, or flag 2 if flag 1 was
    ///   already set</item>
    ///   <item>the clear counter in flag 0 is raised (capped at 99) and
    ///   copied to "clear_count"</item>
    ///   <item>position, HUD, drawn state and visited cells are reset to a
    ///   fresh start in zone 1</item>
    /// </list>
    /// Everything else rides along unchanged.
    /// </summary>
    public static JsonObject ToClearedSave(JsonObject save)
    {
        // The copy leaves the caller's save untouched.
        JsonObject cleared = (JsonObject)save.DeepClone();
        // Indices 0 to 2 are written below, so a shorter or missing flag list skips all flag
        // changes, including "clear_count".
        if (cleared["flags"] is JsonArray flags && flags.Count > 2)
        {
            // Flags 0 to 15 survive the clear; everything from 16 on is reset.
            for (int index = 16; index < flags.Count; index++)
                flags[index] = 0;
            // A first clear sets flag 1; any later clear finds it set and sets flag 2 instead.
            if (GetInt(flags[1]) != 0)
            {
                flags[2] = 1;
            }
            else
            {
                flags[1] = 1;
            }
            // The counter stops at 99, so a save already at 99 stays at 99.
            int clears = Math.Min(99, GetInt(flags[0]) + 1);
            flags[0] = clears;
            cleared["clear_count"] = clears;
        }
        cleared["zone"] = 1;
        cleared["map"] = 0;
        cleared["tile"] = new JsonArray(0, 0);
        cleared["facing"] = 0;
        cleared["hud"] = false;
        cleared["drawn"] = false;
        cleared["visited"] = new JsonArray();
        cleared["clear_use_tracked"] = true;
        // The run save counter restarts with the fresh game.
        cleared["run_save_count"] = 0;

        return cleared;
    }

    // --- Generic nullable-field readers used by RestoreSave -----------------

    internal static long GetLong(JsonObject? obj, string key, long fallback = 0)
    {
        // Tries long, then int, then double. A double is truncated toward zero, so 2.9 gives 2.
        if (obj is null || !obj.TryGetPropertyValue(key, out JsonNode? node) ||
            node is not JsonValue v) return fallback;
        if (v.TryGetValue<long>(out long l)) return l;
        if (v.TryGetValue<int>(out int i)) return i;
        if (v.TryGetValue<double>(out double d)) return (long)d;
        return fallback;
    }

    internal static float GetFloat(JsonObject? obj, string key, float fallback = 0)
    {
        if (obj is null || !obj.TryGetPropertyValue(key, out JsonNode? node) ||
            node is not JsonValue v) return fallback;
        // Float is tried before double so a value that fits float is read without going through
        // double.
        if (v.TryGetValue<float>(out float f)) return f;
        if (v.TryGetValue<double>(out double d)) return (float)d;
        if (v.TryGetValue<int>(out int i)) return i;
        return fallback;
    }

    internal static bool GetBool(JsonObject? obj, string key, bool fallback = false)
    {
        if (obj is null || !obj.TryGetPropertyValue(key, out JsonNode? node) ||
            node is not JsonValue v || !v.TryGetValue<bool>(out bool b)) return fallback;
        return b;
    }

    /// <summary>
    /// A missing key gives 0, the same as a present key holding a non-numeric value.
    /// </summary>
    private static int GetInt(JsonObject obj, string key)
        => obj.TryGetPropertyValue(key, out JsonNode? node) ? GetInt(node) : 0;

    private static int GetInt(JsonNode? node)
    {
        if (node is not JsonValue value || !TryGetInt(value, out int result)) return 0;
        return result;
    }

    private static bool TryGetInt(JsonValue value, out int result)
    {
        if (value.TryGetValue<int>(out int i)) { result = i; return true; }
        if (value.TryGetValue<long>(out long l)) { result = (int)l; return true; }
        // Fractions are truncated toward zero, so 3.7 reads as 3.
        if (value.TryGetValue<double>(out double d)) { result = (int)d; return true; }
        result = 0;
        return false;
    }
}
