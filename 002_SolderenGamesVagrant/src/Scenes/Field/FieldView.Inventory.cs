/*
 * Handles the inventory side of the field view: it combines two blades or two armour pieces into a
 * new item using the "combining" content tables, renames weapons, lists gems and weapons, and sets
 * gems into or takes them out of weapons and shields. Inventory entries are Godot dictionaries
 * with a "kind" and a "record", kept in Equipment. Weapons come either as "weapons" entries that
 * point to blade and grip entries by slot number, or as "weapon" entries that carry both parts
 * inline. Combine, Attach and Detach change Equipment and then re-apply whatever is held or worn,
 * through Disassemble, TakeOff and Refit.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Godot;
using Solderen.Games.Vagrant.Runtime;
using Godot.Collections;
using Array = Godot.Collections.Array;
using CalnoDex;
using CalnoDex.Flow;
using Solderen.Games.Vagrant;
using Combatant = Solderen.Games.Vagrant.Battle.FieldBattleController<Solderen.Games.Vagrant.Scenes.Field.EventActor>.Combatant;

namespace Solderen.Games.Vagrant.Scenes.Field;

public partial class FieldView
{
    /// <summary>
    /// Returns a message for the player; result is null on every refusal. With commit false it only
    /// previews the new item and leaves Equipment untouched.
    /// </summary>
    public string Combine(Dictionary first, Dictionary second,
        out Dictionary result, bool commit = true)
    {
        // Missing keys read as 0, so a record without "category" or "material" still gets through
        // the index arithmetic below.
        int Int(Dictionary by, string key) =>
            by.GetValueOrDefault(key, 0).AsInt32();
        result = null;
        if (!_content.Has("combining"))
            return "Nothing can be combined in this installation.";
        Dictionary data = _content.Data("combining");
        Dictionary a = first["record"].AsGodotDictionary();
        Dictionary b = second["record"].AsGodotDictionary();
        if (!Works(a) || !Works(b))
            return "This workshop cannot work that material.";
        string ka = first["kind"].AsString(), kb = second["kind"].AsString();
        // "blades" entries are loose blade parts and "blade" entries are blades already combined.
        // For armour, "armour" and "shield" kinds are both accepted here, and ids 127–142 then
        // split shields from body armour.
        bool blades = ka is "blade" or "blades", armour = ka is "armour" or "shield";
        int ia = Int(a, "id");
        bool shields = ia is >= 127 and <= 142;
        // Blades pair only with blades. Armour pairs only with armour, and both ids must fall on
        // the same side of the 127–142 shield range.
        if (blades
            ? kb is not ("blade" or "blades")
            : !armour || kb is not ("armour" or "shield") || shields !=
                (Int(b, "id") is >= 127 and <= 142))
            return "These cannot be combined.";
        Array results, materials, kinds;
        int code, row;
        if (blades)
        {
            results = data["results"].AsGodotArray();
            materials = data["materials"].AsGodotArray();
            kinds = data["kinds"].AsGodotArray();
            // A 96×96 table indexed by both ids. For example, ids 3 and 5 read entry 3*96+5 = 293,
            // and an entry of 0 means the pair has no result.
            code = results[Mathf.Clamp(ia, 0, 95) * 96
                + Mathf.Clamp(Int(b, "id"), 0, 95)].AsInt32();
            if (code == 0)
                return "These blades cannot be combined.";
            // Material is offset by 3 and category gets its own digit-like step. For example,
            // material 3 / category 2 with material 4 / category 1 gives 0+100+10+1 = 111, the row
            // of the material table.
            row = (Int(a,"material")-3)*500 + Int(a,"category")*50
                + (Int(b,"material")-3)*10 + Int(b,"category");
        }
        else
        {
            Dictionary table = data[shields ? "shields" : "armour"]
                .AsGodotDictionary();
            results = table["results"].AsGodotArray();
            materials = table["materials"].AsGodotArray();
            kinds = table["kinds"].AsGodotArray();
            // Ids are rebased to 126. Shields use a 17-wide grid, so ids 127 and 130 give 1*17+4 =
            // 21. Armour is rebased again by 16 onto a 65-wide grid. Ids below the range go
            // negative and are refused by the bounds check.
            int oa = ia - 126,
                ob = Int(b, "id") - 126,
                index = shields ? oa * 17 + ob : (oa - 16) * 65 + (ob - 16);
            if (index < 0 || index >= results.Count || results[index].AsInt32() == 0)
                return "These cannot be combined.";
            // The tables store result ids less 126, so the offset is added back. Kinds are later
            // indexed with code-126 for the same reason.
            code = results[index].AsInt32() + 126;
            // For shields the row is matA*8+matB. For armour, categories start at 2, so materials
            // 1 and 2 with categories 2 and 3 give 128+0+8+1 = 137.
            row = shields ? Int(a,"material")*8 + Int(b,"material")
                : Int(a,"material")*128 + (Int(a,"category")-2)*32
                    + Int(b,"material")*4 + (Int(b,"category")-2);
        }
        // When the row falls outside the material table, the first item's material is kept instead
        // of failing.
        int material = row < 0 || row >= materials.Count
            ? Int(a, "material") : materials[row].AsInt32();
        Dictionary k = kinds[Mathf.Clamp(
            blades ? code : code - 126, 0, kinds.Count - 1)].AsGodotDictionary();
        // Material is clamped to the eight rows of stat bonuses. Entries 0, 1 and 2 are added to
        // the kind's strength, intelligence and agility.
        Array weights = data["material_stats"].AsGodotArray()[
            Mathf.Clamp(material, 0, 7)].AsGodotArray();
        // The new item starts as a deep copy of the first record, so unchanged fields come from
        // it. Gems are dropped because gems in the inputs are handled separately on commit.
        Dictionary item = a.Duplicate(true);
        item.Remove("gems");
        item["id"] = code;
        item["material"] = material;
        // Which fields the result kind overrides depends on the family: blades take model, cost
        // and combat fields, shields take model and gem slots, and body armour takes only the
        // category.
        foreach (string key in blades
            ? new[] { "model", "category", "cost", "cost_kind", "damage_type",
                "range" }
            : shields
            ? new[] { "category", "model", "gem_slots" }
            : new[] { "category" })
            item[key] = k[key];
        item["strength"] = Int(k, "strength") + weights[0].AsInt32();
        item["intelligence"] = Int(k, "intelligence") + weights[1].AsInt32();
        item["agility"] = Int(k, "agility") + weights[2].AsInt32();
        // DP is the integer mean of both maximums and starts full. For example, 31 and 20 give 25
        // for both dp and max_dp.
        int dp = (Int(a, "max_dp") + Int(b, "max_dp")) / 2;
        item["dp"] = dp;
        item["max_dp"] = dp;
        if (blades)
        {
            // Unlike DP, PP keeps its current fill: max and current PP are each averaged
            // separately.
            item["max_pp"] = (Int(a, "max_pp") + Int(b, "max_pp")) / 2;
            item["pp"] = (Int(a, "pp") + Int(b, "pp")) / 2;
        }
        // The blend weights differ depending on whether the two inputs share a material.
        bool two = Int(a, "material") != Int(b, "material");
        var blendWeight = data[two ? "two_materials"
            : "same_material"].AsGodotArray();
        item["classes"] = Mix(a, b, "classes", 6,
            data["class_positions"].AsGodotArray(), blendWeight);
        item["affinities"] = Mix(a, b, "affinities", 7,
            data["affinity_positions"].AsGodotArray(), blendWeight);
        if (!blades)
        {
            item["types"] = MixTypes(a, b,
                data[two ? "types_two_materials" : "types_same_material"]
                .AsGodotArray());
        }
        if (blades || shields)
        {
            // The asset name is the model in two-digit hex plus the material's palette. For
            // example, model 10 with palette 2 gives "weapon_0A_2". It is left empty when that
            // content is absent or the model is 0.
            int palette = data["palettes"].AsGodotArray()[
                Mathf.Clamp(material, 0, 7)].AsInt32();
            item["asset"] = Int(item, "model") > 0
                    && _content.Has($"weapon_{Int(item,"model"):X2}_{palette}")
                ? $"weapon_{Int(item,"model"):X2}_{palette}" : "";
        }
        result = new Dictionary
        {
            ["kind"] = blades ? "blade" : first["kind"],
            ["record"] = item
        };
        if (commit)
        {
            // Each input is taken out of use before removal, so nothing stays equipped or
            // assembled from a part that no longer exists.
            foreach (Dictionary entry in new[] { first, second })
            {
                Dictionary record = entry["record"].AsGodotDictionary();
                if (entry.ContainsKey("assembly"))
                    Disassemble(entry["assembly"].AsGodotDictionary(), entry);
                else if (entry["kind"].AsString() == "blades")
                {
                    // A loose blade is found in its assembled weapon by comparing content, since
                    // Weapons builds new wrapper dictionaries.
                    Dictionary weapon = Weapons().Find(candidate =>
                        candidate["blade"].AsGodotDictionary().RecursiveEqual(record));
                    if (weapon != null) Disassemble(weapon, null);
                }
                else if (entry["kind"].AsString() is "armour" or "shield")
                {
                    // The keys are copied first so the loop is not enumerating EquippedArmour
                    // while TakeOff may change it.
                    foreach (int slot in new System.Collections.Generic.List<int>(
                        EquippedArmour.Keys))
                        if (EquippedArmour[slot].RecursiveEqual(record))
                            TakeOff(slot);
                    // This holder is marked "shield" so that GemsOf, InUse and Detach read gems
                    // straight from the entry's record, for body armour as well. Each Detach moves
                    // one gem back into Equipment until none remain.
                    Dictionary holder = new()
                    {
                        ["entry"] = entry,
                        ["shield"] = true,
                        ["name"] = EquipmentName(entry)
                    };
                    while (GemsOf(holder).Count > 0) Detach(holder);
                }
                Equipment.Remove(entry);
            }
            Equipment.Add(result);
        }
        return $"The {ItemName(Int(a,"id"))} and the {ItemName(Int(b,"id"))} made "
            + $"a {ItemName(code)}.";
    }

    /// <summary>
    /// Index 0 of the result is copied from the first item. Indexes 1–3 are summed and scaled by a
    /// weight that depends on whether both items peak at the same index.
    /// </summary>
    private static Array MixTypes(Dictionary a, Dictionary b, Array weights)
    {
        int At(Array list, int n) => n >= list.Count ? 0 : list[n].AsInt32();
        Array left = a.GetValueOrDefault("types", new Array()).AsGodotArray();
        Array right = b.GetValueOrDefault("types", new Array()).AsGodotArray();
        int distinct = 1, distinctLeft = 1, maximum = -128, maximumRight = -128;
        // Strict > keeps the first index on ties, and missing entries read as 0.
        for (int i = 1; i < 4; i++)
        {
            if (At(left, i) > maximum) { maximum = At(left, i); distinctLeft = i; }
            if (At(right, i) > maximumRight)
            {
                maximumRight = At(right, i);
                distinct = i;
            }
        }
        // For example, left [x,10,30,5] and right [y,20,40,0] both peak at index 2, so weights[1]
        // is used. With weight 6, index 2 becomes (30+40)*6/10 = 42, clamped to ±100.
        int weight = weights[distinctLeft == distinct ? 1 : 0].AsInt32();
        Array result = new() { At(left, 0) };
        for (int i = 1; i < 4; i++)
            result.Add(Mathf.Clamp((At(left, i) + At(right, i))
                * weight / 10, -100, 100));
        return result;
    }

    /// <summary>
    /// Blends the first count values of two arrays. Any slot holding the overall highest value
    /// keeps it, then any slot holding the lowest keeps that. The remaining slots are summed and
    /// scaled by a weight picked from each item's strongest index. Extra entries past count in the
    /// first array are copied through.
    /// </summary>
    private static Array Mix(Dictionary a, Dictionary b, string key, int count,
        Array positions, Array weights)
    {
        int At(Array list, int n) => n >= list.Count ? 0 : list[n].AsInt32();
        Array left = a.GetValueOrDefault(key, new Array()).AsGodotArray();
        Array right = b.GetValueOrDefault(key, new Array()).AsGodotArray();
        // The -128 and 127 starting values are overwritten on the first value read whenever count
        // is positive.
        int highest = -128, lowest = 127, strongestLeft = 0, strongestRight = 0,
            maximum = -128, maximumRight = -128;
        for (int i = 0; i < count; i++)
        {
            if (At(left, i) > maximum) { maximum = At(left, i); strongestLeft = i; }
            highest = Mathf.Max(highest, At(left, i));
            lowest = Mathf.Min(lowest, At(left, i));
        }
        for (int i = 0; i < count; i++)
        {
            if (At(right, i) > maximumRight)
            {
                maximumRight = At(right, i);
                strongestRight = i;
            }
            highest = Mathf.Max(highest, At(right, i));
            lowest = Mathf.Min(lowest, At(right, i));
        }
        // positions is a count×count grid. It maps the pair of strongest indexes to a column of
        // the blend weights.
        int weight = weights[positions[strongestLeft * count + strongestRight]
            .AsInt32()].AsInt32();
        Array result = new();
        for (int i = 0; i < Mathf.Max(left.Count, count); i++)
        {
            if (i >= count)
            {
                result.Add(At(left, i));
                continue;
            }
            int x = At(left, i), y = At(right, i);
            // Highest is tested first, so it wins in a slot where the other side holds the lowest.
            // For example, with left [5,-2,8] and right [1,3,0] the slots become blend(6), -2 and
            // 8.
            result.Add(x == highest || y == highest ? highest
                : x == lowest || y == lowest ? lowest
                : Mathf.Clamp((x + y) * weight / 10, -100, 100));
        }
        return result;
    }

    public string Rename(Dictionary weapon, string name)
    {
        // Only trailing spaces are removed. A blank name changes nothing, and longer names are cut
        // to 20 characters.
        name = name.TrimEnd();
        if (name.Length == 0)
            return "The name was kept.";
        if (name.Length > 20)
            name = name.Substring(0, 20);
        weapon["entry"].AsGodotDictionary()["record"].AsGodotDictionary()["name"]
            = name;
        Dictionary equipped = EquippedWeapon;
        // The equipped weapon dictionary is renamed too, but only when Holds says this is the
        // weapon in hand.
        if (equipped != null && Holds(weapon))
            equipped["name"] = name;
        return "The weapon is now called " + name + ".";
    }

    public List<Dictionary> Gems()
    {
        var gems = new List<Dictionary>();
        foreach (Variant item in Equipment)
            if (item.AsGodotDictionary()["kind"].AsString() == "gem")
                gems.Add(item.AsGodotDictionary());
        return gems;
    }

    /// <summary>
    /// Returns view dictionaries, not the stored entries. "entry" points back to the stored entry,
    /// and that is what later edits go through.
    /// </summary>
    public List<Dictionary> Weapons()
    {
        var weapons = new List<Dictionary>();
        var blades = new System.Collections.Generic.Dictionary<int, Dictionary>();
        // Parts are indexed by slot first so that "weapons" entries, which store only slot
        // numbers, can be resolved. When two parts share a slot, the later one wins.
        var grips = new System.Collections.Generic.Dictionary<int, Dictionary>();
        foreach (Variant item in Equipment)
        {
            Dictionary entry = item.AsGodotDictionary();
            Dictionary record = entry["record"].AsGodotDictionary();
            if (entry["kind"].AsString() == "blades")
                blades[record["slot"].AsInt32()] = record;
            if (entry["kind"].AsString() == "grips")
                grips[record["slot"].AsInt32()] = record;
        }
        foreach (Variant item in Equipment)
        {
            Dictionary entry = item.AsGodotDictionary();
            Dictionary record = entry["record"].AsGodotDictionary();
            // A "weapons" entry whose blade or grip slot is not found is left out of the list.
            if (entry["kind"].AsString() == "weapons"
                && blades.TryGetValue(record["blade"].AsInt32(), out Dictionary blade)
                && grips.TryGetValue(record["grip"].AsInt32(), out Dictionary grip))
                weapons.Add(new Dictionary
                {
                    ["blade"] = blade,
                    ["grip"] = grip,
                    ["name"] = record["name"],
                    ["entry"] = entry
                });
            if (entry["kind"].AsString() == "weapon")
                weapons.Add(new Dictionary
                {
                    ["blade"] = record["blade"],
                    ["grip"] = record["grip"],
                    ["name"] = record["name"],
                    ["entry"] = entry
                });
        }
        return weapons;
    }

    /// <summary>
    /// When the record has no "gems" key, a new empty array is returned that is not stored in the
    /// record.
    /// </summary>
    public static Array GemsOf(Dictionary weapon) =>
        weapon["entry"].AsGodotDictionary()["record"].AsGodotDictionary()
            .GetValueOrDefault("gems", new Array()).AsGodotArray();

    /// <summary>
    /// Shields read gem_slots from their own record. Weapons read it from the grip, and a missing
    /// value means no slots.
    /// </summary>
    public static int GemSlots(Dictionary holder) => holder.ContainsKey("shield")
        ? holder["entry"].AsGodotDictionary()["record"].AsGodotDictionary()
            .GetValueOrDefault("gem_slots", 0).AsInt32()
        : holder["grip"].AsGodotDictionary()
            .GetValueOrDefault("gem_slots", 0).AsInt32();

    /// <summary>
    /// Re-applies a changed holder only if it was in use before the change. Shields are re-fitted
    /// on Ashley in slot -3, the same key InUse checks, and only while a battle exists.
    /// </summary>
    private void Refit(Dictionary holder, bool inUse)
    {
        if (!inUse)
            return;
        if (!holder.ContainsKey("shield"))
        {
            Equip(holder);
            return;
        }
        Combatant ashley = Battle?.Ashley;
        if (ashley != null)
            FieldBattle.EquipArmour(ashley, -3, EquippedArmour[-3]);
    }

    private bool InUse(Dictionary holder)
    {
        if (!holder.ContainsKey("shield"))
            return Holds(holder);
        // Content comparison, so the worn shield counts as in use even when it is a separate copy
        // of the record.
        return EquippedArmour.TryGetValue(-3, out Dictionary shield)
            && shield.RecursiveEqual(holder["entry"].AsGodotDictionary()["record"]
                .AsGodotDictionary());
    }

    public string Attach(Dictionary weapon, Dictionary gem)
    {
        Dictionary record = weapon["entry"].AsGodotDictionary()["record"]
            .AsGodotDictionary();
        Array gems = record.GetValueOrDefault("gems", new Array()).AsGodotArray();
        int slots = GemSlots(weapon);
        string noun = weapon.ContainsKey("shield") ? "shield" : "weapon";
        if (gems.Count >= slots)
            return slots == 0 ? $"Gems cannot be attached to this {noun}."
                : $"This {noun} has no free gem slot.";
        // This is checked before the gem is added, because a content comparison against the worn
        // copy may no longer match afterwards.
        bool worn = InUse(weapon);
        gems.Add(gem["record"]);
        // The array is written back because GetValueOrDefault hands out a new array when the
        // record had no gems yet.
        record["gems"] = gems;
        // The gem's record moves into the holder, and its inventory entry is removed.
        Equipment.Remove(gem);
        Refit(weapon, worn);
        return $"The {ItemName(gem["record"].AsGodotDictionary()["id"].AsInt32())} "
            + $"was set in the {weapon["name"]}.";
    }

    /// <summary>
    /// Collects (kind, slot) pairs for every blade and grip referenced by a "weapons" entry, in the
    /// same kind names that loose parts use.
    /// </summary>
    private HashSet<(string, int)> SetParts()
    {
        var parts = new HashSet<(string, int)>();
        foreach (Variant item in Equipment)
        {
            Dictionary entry = item.AsGodotDictionary();
            if (entry["kind"].AsString() != "weapons")
                continue;
            Dictionary record = entry["record"].AsGodotDictionary();
            parts.Add(("blades", record["blade"].AsInt32()));
            parts.Add(("grips", record["grip"].AsInt32()));
        }
        return parts;
    }

    public bool InSet(Dictionary entry)
    {
        string kind = entry["kind"].AsString();
        if (kind is not ("blades" or "grips"))
            return false;
        return SetParts().Contains((kind, entry["record"].AsGodotDictionary()
            .GetValueOrDefault("slot", 0).AsInt32()));
    }

    /// <summary>
    /// Returns 0 for nothing, 1 for a part built into a weapon, and 2 for something worn or held.
    /// Only the first "weapons" entry using a blade or grip slot is considered.
    /// </summary>
    public int Badge(Dictionary entry)
    {
        string kind = entry["kind"].AsString();
        Dictionary record = entry["record"].AsGodotDictionary();
        if (kind is "shield" or "armour" or "accessory")
            return IsWorn(entry) ? 2 : 0;
        if (kind is not ("blades" or "grips"))
            return 0;
        int slot = record.GetValueOrDefault("slot", 0).AsInt32();
        string part = kind == "blades" ? "blade" : "grip";
        foreach (Variant item in Equipment)
        {
            Dictionary weapon = item.AsGodotDictionary();
            if (weapon["kind"].AsString() != "weapons")
                continue;
            Dictionary parts = weapon["record"].AsGodotDictionary();
            if (parts[part].AsInt32() != slot)
                continue;
            Dictionary equipped = EquippedWeapon;
            // With no equipped weapon dictionary, the assembly's own "equipped" flag decides.
            // Otherwise the held weapon's part is compared by content, and being unarmed overrides
            // both.
            bool held = !Unarmed && (equipped == null
                ? parts.GetValueOrDefault("equipped", false).AsBool()
                : equipped[part].AsGodotDictionary().RecursiveEqual(record));
            return held ? 2 : 1;
        }
        return 0;
    }

    public bool IsWorn(Dictionary entry)
    {
        Dictionary record = entry["record"].AsGodotDictionary();
        foreach (Dictionary worn in EquippedArmour.Values)
            if (ReferenceEquals(worn, record) || ReferenceEquals(worn, entry)
                || worn.RecursiveEqual(record))
                return true;
        return false;
    }

    public string Detach(Dictionary weapon)
    {
        Dictionary record = weapon["entry"].AsGodotDictionary()["record"]
            .AsGodotDictionary();
        Array gems = record.GetValueOrDefault("gems", new Array()).AsGodotArray();
        if (gems.Count == 0)
            return "No gems are attached to this "
                + (weapon.ContainsKey("shield") ? "shield" : "weapon") + ".";
        bool worn = InUse(weapon);
        // Gems come out last in, first out. Each call removes one and returns it to Equipment as a
        // new "gem" entry.
        Dictionary gem = gems[gems.Count - 1].AsGodotDictionary();
        gems.RemoveAt(gems.Count - 1);
        record["gems"] = gems;
        Equipment.Add(new Dictionary
        {
            ["kind"] = "gem",
            ["record"] = gem
        });
        Refit(weapon, worn);
        return "The " + ItemName(gem["id"].AsInt32()) + " was taken out.";
    }

    /// <summary>
    /// A blade fits a grip only when GripFamily of the blade's category equals the grip's category.
    /// </summary>
    public static bool Fits(Dictionary blade, Dictionary grip) =>
        GripFamily(blade["record"].AsGodotDictionary()["category"].AsInt32())
            == grip["record"].AsGodotDictionary()["category"].AsInt32();
}
