/*
 * Tracks owned item stacks, equipment, abilities and visited maps, and performs the workshop,
 * storage, chest and drop operations that move JSON equipment records between lists. Equipment
 * entries are {kind, record} objects. Plural kinds ("weapons", "blades", "grips") are
 * slot-numbered set parts that Weapons() pairs up. Singular "weapon", "blade" and "grip" entries
 * come from chests, assembling, combining and disassembly. Weapons() rebuilds WeaponAssembly views
 * on each call, and held or worn state is judged through EquippedWeapon, Unarmed and
 * EquippedArmour, mostly by deep JSON equality. Records move between containers via
 * DetachProperty, and equip changes are reported to callers through the onUnequip, onTakeOff and
 * onRefit callbacks.
 */
using System.Text.Json.Nodes;
using Solderen.Games.Vagrant.Battle;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Field;

/// <summary>
///     Runtime item, equipment and ability ownership. Equipment entries are
///     kind/record pairs in <see cref="Equipment" />; counted item stacks live in
///     <see cref="Items" />, worn apparel in <see cref="EquippedArmour" />.
/// </summary>
public sealed class FieldInventory
{
    public FieldInventory()
    {
    }

    /// <summary>
    /// Counted stacks keyed by item id. MoveItems shifts whole stacks between this map and
    /// StoredItems, and BagCounts counts only stacks above zero.
    /// </summary>
    public Dictionary<int, int> Items { get; } = new();
    public Dictionary<int, int> StoredItems { get; } = new();

    /// <summary>
    /// Each entry is a {kind, record} object. Entries leave the list by reference (List.Remove),
    /// but most lookups compare records by deep equality, so two identical records cannot be told
    /// apart by those checks.
    /// </summary>
    public List<JsonObject> Equipment { get; } = new();

    /// <summary>
    /// Deposited equipment entries. Store turns a "weapons" set into a self-contained "weapon"
    /// entry before adding it here, and Retrieve moves entries back unchanged.
    /// </summary>
    public List<JsonObject> Stored { get; } = new();

    /// <summary>
    ///     Worn pieces keyed by body slot (0-4) or the special slots.
    /// </summary>
    public Dictionary<int, JsonObject> EquippedArmour { get; } = new();

    /// <summary>
    /// Ability ids. The list stays free of duplicates as long as ids are added through
    /// ReclaimAbility.
    /// </summary>
    public List<int> Abilities { get; } = new();
    public int[] ChainButtons { get; } = new int[3];
    public int[] DefenseButtons { get; } = new int[3];
    public HashSet<(int Zone, int Map)> Visited { get; } = new();

    /// <summary>
    ///     Learned spell ids.
    /// </summary>
    public List<int> Spells { get; } = new();
    /// <summary>
    /// Arts stays free of duplicates when filled through ReclaimArt.
    /// </summary>
    public HashSet<int> Mastered { get; } = new();
    public List<int> Arts { get; } = new();
    /// <summary>
    /// Applied growth per stat index 0-4, in Grow's order of strength, intelligence, agility, max
    /// HP and max MP. Grow sums the clamped amounts here, not the requested ones.
    /// </summary>
    public int[] Gains { get; } = new int[5];
    /// <summary>
    /// While this is null and Unarmed is false, Holds and Badge fall back to each weapon record's
    /// "equipped" flag, and EnsureDefaultWeapon may fill it.
    /// </summary>
    public WeaponAssembly? EquippedWeapon { get; set; }
    /// <summary>
    /// Overrides the held weapon: when set, Holds returns false and Badge reports set parts as not
    /// in use.
    /// </summary>
    public bool Unarmed { get; set; }

    /// <summary>
    /// Shared readers. A missing object, a missing key or a JSON null yields the fallback. A
    /// present value of another JSON type is passed to GetValue, which throws.
    /// </summary>
    private static int Int(JsonObject? obj, string key, int fallback = 0)
    {
        return obj?[key]?.GetValue<int>() ?? fallback;
    }

    private static string Str(JsonObject? obj, string key, string fallback = "")
    {
        return obj?[key]?.GetValue<string>() ?? fallback;
    }

    private static bool Bool(JsonObject? obj, string key, bool fallback = false)
    {
        return obj?[key]?.GetValue<bool>() ?? fallback;
    }

    /// <summary>
    /// Obj and Arr return a new detached container when the key is missing or holds another type.
    /// Writes into that container are therefore not stored back into obj.
    /// </summary>
    private static JsonObject Obj(JsonObject? obj, string key)
    {
        return obj?[key] as JsonObject ?? new JsonObject();
    }

    private static JsonArray Arr(JsonObject? obj, string key)
    {
        return obj?[key] as JsonArray ?? new JsonArray();
    }

    /// <summary>
    /// A null list gives an empty array, and null elements become 0.
    /// </summary>
    private static int[] ToInts(JsonArray? list)
    {
        if (list == null)
        {
            return [];
        }

        var values = new int[list.Count];
        for (var index = 0; index < list.Count; index++)
        {
            values[index] = list[index]?.GetValue<int>() ?? 0;
        }

        return values;
    }

    private static JsonArray FromInts(int[] values)
    {
        var result = new JsonArray();
        foreach (var value in values)
        {
            result.Add(value);
        }

        return result;
    }

    /// <summary>
    /// Removing the property clears the node's parent, so the returned node can be added under
    /// another object or array. A JsonNode that still has a parent cannot be added elsewhere.
    /// Returns null when the key is absent.
    /// </summary>
    private static JsonNode? DetachProperty(JsonObject obj, string key)
    {
        if (!obj.TryGetPropertyValue(key, out var value))
        {
            return null;
        }

        obj.Remove(key);
        return value;
    }

    /// <summary>
    ///     Seed the store once from the start definition.
    /// </summary>
    public void LoadInitial(JsonObject inventory)
    {
        // Stacks with the same id add up. A stack without an id counts toward id 0.
        foreach (var itemNode in Arr(inventory, "items"))
        {
            if (itemNode is not JsonObject item)
            {
                continue;
            }

            var id = Int(item, "id");
            Items[id] = Items.GetValueOrDefault(id) + Int(item, "count");
        }

        // Each record is deep-cloned, so the start definition is left untouched and can be reused.
        foreach (var kind in new[] { "weapons", "blades", "grips", "armour" })
        {
            foreach (var recordNode in Arr(inventory, kind))
            {
                if (recordNode is null)
                {
                    continue;
                }

                Equipment.Add(new JsonObject { ["kind"] = kind, ["record"] = recordNode.DeepClone() });
            }
        }

        // Armour is worn at once and by reference: EquippedArmour holds the same record object
        // that sits in Equipment, which IsWorn's ReferenceEquals test relies on. Limbs 1-5 map to
        // body slots 0-4, limb 6 to -3 (the slot InUse reads for shields) and limb 7 to -1. Any
        // other limb is not worn. A later piece with the same limb replaces an earlier one.
        foreach (var entry in Equipment)
        {
            if (Str(entry, "kind") != "armour")
            {
                continue;
            }

            var record = Obj(entry, "record");
            int? slot = Int(record, "limb") switch
            {
                1 => 0, 2 => 1, 3 => 2, 4 => 3, 5 => 4, 6 => -3, 7 => -1, _ => null
            };
            if (slot != null)
            {
                EquippedArmour[slot.Value] = record;
            }
        }
    }

    public void EnsureDefaultWeapon()
    {
        // Does nothing once a weapon is chosen or the player is marked unarmed. Otherwise it takes
        // the first assembly, in Equipment order, whose record carries "equipped": true, and
        // leaves EquippedWeapon null if none does.
        if (EquippedWeapon != null || Unarmed)
        {
            return;
        }

        foreach (var weapon in Weapons())
        {
            if (Bool(Obj(weapon.Entry, "record"), "equipped"))
            {
                EquippedWeapon = weapon;
                return;
            }
        }
    }

    public int ItemCount(int itemId)
    {
        // Adds the loose stack count to one for each equipment record with the same id. Item id 0
        // starts from 1 instead of from its stack, and records without an id read as -1. Example:
        // Items[5] = 3 plus two records with id 5 give 5. The result is capped at 255.
        var count = itemId == 0 ? 1 : Items.GetValueOrDefault(itemId);
        foreach (var entry in Equipment)
        {
            if (Int(Obj(entry, "record"), "id", -1) == itemId)
            {
                count++;
            }
        }

        return Math.Min(255, count);
    }

    /// <summary>
    ///     Map a record captured at battle start (a snapshot clone) back to the
    ///     live record held by the inventory. No match returns the saved record.
    /// </summary>
    public JsonObject? FindCarried(JsonObject savedRecord)
    {
        // Entries are searched in order and the first deep-equal match wins. For an assembled
        // "weapon" entry the nested blade and grip records are tried as well, so a snapshot of a
        // single part still finds the live part inside its weapon.
        foreach (var entry in Equipment)
        {
            var record = Obj(entry, "record");
            if (JsonNode.DeepEquals(record, savedRecord))
            {
                return record;
            }

            if (Str(entry, "kind") == "weapon")
            {
                if (JsonNode.DeepEquals(Obj(record, "blade"), savedRecord))
                {
                    return Obj(record, "blade");
                }

                if (JsonNode.DeepEquals(Obj(record, "grip"), savedRecord))
                {
                    return Obj(record, "grip");
                }
            }
        }

        return savedRecord;
    }

    public bool Holds(WeaponAssembly weapon)
    {
        if (Unarmed)
        {
            return false;
        }

        // With a weapon held, the test compares blades only: any assembly whose blade deep-equals
        // the held blade counts as held. With none held, the weapon record's own "equipped" flag
        // decides.
        if (EquippedWeapon is { } holding)
        {
            return JsonNode.DeepEquals(holding.Blade, weapon.Blade);
        }

        return Bool(Obj(weapon.Entry, "record"), "equipped");
    }

    public int ResolveArmourLimb(JsonObject record, int? arm = null)
    {
        // Maps an item id range to an EquippedArmour slot key, and ids outside every range give
        // -2. For ids 191-206 an explicit arm wins. Otherwise slot 1 is chosen when slot 0 already
        // holds a different record, else slot 0. Example: id 200 gives 1 while slot 0 holds
        // another piece, and 0 while slot 0 is empty or holds this same record.
        return Int(record, "id") switch
        {
            // Headgear.
            >= 127 and <= 142 => -3,
            >= 143 and <= 158 => 2,
            >= 159 and <= 174 => 3,
            >= 175 and <= 190 => 4,
            >= 191 and <= 206 => arm ?? (EquippedArmour.TryGetValue(0, out var left) && !JsonNode.DeepEquals(left, record) ? 1 : 0),
            >= 207 and <= 253 => -1,
            _ => -2
        };
    }

    public static bool Works(JsonObject? combining, int workshopKind, JsonObject record)
    {
        // A table without a "workshop_materials" array sets no material limit. Otherwise
        // WorkshopRules decides from the workshop kind, the record's material and the allowed
        // list.
        if (combining?["workshop_materials"] is not JsonArray materials)
        {
            return true;
        }

        return WorkshopRules.WorkshopWorks(workshopKind, Int(record, "material"), ToInts(materials));
    }

    public List<JsonObject> Gems()
    {
        // Returns the loose gem entries themselves, not copies, so Attach can remove the chosen
        // one from Equipment by reference.
        var gems = new List<JsonObject>();
        foreach (var entry in Equipment)
        {
            if (Str(entry, "kind") == "gem")
            {
                gems.Add(entry);
            }
        }

        return gems;
    }

    public List<WeaponAssembly> Weapons()
    {
        var weapons = new List<WeaponAssembly>();
        // Two passes are needed because a set entry may come before its parts in Equipment. This
        // first pass indexes "blades" and "grips" records by slot number, and a later part with a
        // repeated slot replaces the earlier one.
        var blades = new Dictionary<int, JsonObject>();
        var grips = new Dictionary<int, JsonObject>();
        foreach (var entry in Equipment)
        {
            var record = Obj(entry, "record");
            var kind = Str(entry, "kind");
            if (kind == "blades")
            {
                blades[Int(record, "slot")] = record;
            }

            if (kind == "grips")
            {
                grips[Int(record, "slot")] = record;
            }
        }

        // Each "weapons" set whose blade and grip slots both resolve becomes an assembly, and
        // incomplete sets are skipped without notice. Each assembled "weapon" entry becomes an
        // assembly from its nested records. The list is built fresh on every call, so assemblies
        // are views and not stored state.
        foreach (var entry in Equipment)
        {
            var record = Obj(entry, "record");
            var kind = Str(entry, "kind");
            if (kind == "weapons" && blades.TryGetValue(Int(record, "blade"), out var blade)
                                  && grips.TryGetValue(Int(record, "grip"), out var grip))
            {
                weapons.Add(new WeaponAssembly(blade, grip, Str(record, "name"), entry, false));
            }

            if (kind == "weapon")
            {
                weapons.Add(new WeaponAssembly(
                    Obj(record, "blade"),
                    Obj(record, "grip"),
                    Str(record, "name"),
                    entry,
                    false));
            }
        }

        return weapons;
    }

    public static JsonArray GemsOf(WeaponAssembly holder)
    {
        // The gem array lives on the entry's record; for a set this is the "weapons" record, not
        // the blade. A missing array yields a detached empty one.
        return Arr(Obj(holder.Entry, "record"), "gems");
    }

    public static int GemSlots(WeaponAssembly holder)
    {
        // Shields read "gem_slots" from their own record and weapons from their grip, so a
        // weapon's capacity follows its grip.
        return holder.IsShield ? Int(Obj(holder.Entry, "record"), "gem_slots") : Int(holder.Grip, "gem_slots");
    }

    // A weapon is in use while held; a shield while worn in slot -3.
    public bool InUse(WeaponAssembly holder)
    {
        if (!holder.IsShield)
        {
            return Holds(holder);
        }

        // The comparison is deep, so a worn shield with an identical record also counts as this
        // one.
        return EquippedArmour.TryGetValue(-3, out var left)
               && JsonNode.DeepEquals(left, Obj(holder.Entry, "record"));
    }

    // Blade and grip slots referenced by stored weapon sets.
    public HashSet<(string Kind, int Slot)> SetParts()
    {
        // Collects the slots referenced by every "weapons" entry. Each pair is tagged with the
        // plural kind so it matches the lookups that InSet, Parts and Storable make for "blades"
        // and "grips" entries.
        var parts = new HashSet<(string Kind, int Slot)>();
        foreach (var entry in Equipment)
        {
            if (Str(entry, "kind") != "weapons")
            {
                continue;
            }

            var weapon = Obj(entry, "record");
            parts.Add(("blades", Int(weapon, "blade")));
            parts.Add(("grips", Int(weapon, "grip")));
        }

        return parts;
    }

    public bool InSet(JsonObject entry)
    {
        // Loose singular "blade" and "grip" entries never count as set members.
        return Str(entry, "kind") is "blades" or "grips"
               && SetParts().Contains((Str(entry, "kind"), Int(Obj(entry, "record"), "slot")));
    }

    public bool IsWorn(JsonObject entry)
    {
        var record = Obj(entry, "record");
        foreach (var worn in EquippedArmour.Values)
        {
            // Three tests cover the ways a piece can be worn: the same record object (as
            // LoadInitial stores it), the entry object itself, or a deep-equal record.
            if (ReferenceEquals(worn, record) || ReferenceEquals(worn, entry)
                || JsonNode.DeepEquals(worn, record))
            {
                return true;
            }
        }

        return false;
    }

    // Inventory marker badge: worn shields, apparel and accessories give 2;
    // set blades/grips give 2 while in use, else 1.
    public int Badge(JsonObject entry)
    {
        var kind = Str(entry, "kind");
        var record = Obj(entry, "record");
        if (kind is "shield" or "armour" or "accessory")
        {
            return IsWorn(entry) ? 2 : 0;
        }

        if (kind is not ("blades" or "grips"))
        {
            return 0;
        }

        // Only the first "weapons" set that references this slot decides the badge. A blade or
        // grip that no set references gets 0.
        var slot = Int(record, "slot");
        foreach (var other in Equipment)
        {
            if (Str(other, "kind") != "weapons")
            {
                continue;
            }

            var weapon = Obj(other, "record");
            if (Int(weapon, kind == "blades" ? "blade" : "grip") != slot)
            {
                continue;
            }

            // With a weapon held, the part is in use when it deep-equals the held assembly's blade
            // or grip. With none held, the set record's "equipped" flag decides.
            var inUse = !Unarmed
                && (EquippedWeapon is { } holding
                    ? JsonNode.DeepEquals(kind == "blades" ? holding.Blade : holding.Grip, record)
                    : Bool(weapon, "equipped"));
            return inUse ? 2 : 1;
        }

        return 0;
    }

    /// <summary>
    ///     Combination candidates. blade != null limits the partners to grips of
    ///     the blade's family; includeSet also offers assembled weapons.
    /// </summary>
    public List<CombinePart> Parts(JsonObject? blade, bool includeSet = false, bool grips = false)
    {
        var inSet = SetParts();
        // The grip family comes from the blade entry's record category. It is 0 when no blade is
        // given, and it is only read in that case anyway.
        var family = blade == null ? 0 : WorkshopRules.GripFamily(Int(Obj(blade, "record"), "category"));
        var parts = new List<CombinePart>();
        foreach (var entry in Equipment)
        {
            var kind = Str(entry, "kind");
            var record = Obj(entry, "record");
            // Without includeSet, blades and grips that belong to a "weapons" set are hidden, so a
            // set's parts are not offered one by one.
            if (!includeSet && kind is "blades" or "grips" && inSet.Contains((kind, Int(record, "slot"))))
            {
                continue;
            }

            // There are three modes. With grips set, every grip is listed. With no blade, every
            // blade is listed. With a blade, only grips whose category equals its grip family are
            // listed. Singular and plural kinds are both accepted.
            var ok = grips
                ? kind is "grip" or "grips"
                : blade == null
                    ? kind is "blade" or "blades"
                    : kind is "grip" or "grips" && Int(record, "category") == family;
            if (ok)
            {
                parts.Add(new CombinePart(entry, null));
            }
        }

        // Assembled "weapon" entries are offered together with their assembly, which tells Combine
        // to take them apart when consuming them. "weapons" sets are not added here.
        if (includeSet && blade == null)
        {
            foreach (var weapon in Weapons())
            {
                if (Str(weapon.Entry, "kind") == "weapon")
                {
                    parts.Add(new CombinePart(weapon.Entry, weapon));
                }
            }
        }

        return parts;
    }

    /// <summary>
    ///     Combine two parts through the combination table. commit=false only
    ///     previews the result. onUnequip fires when a held weapon is taken
    ///     apart; onTakeOff fires for each worn slot a consumed piece used.
    /// </summary>
    public string Combine(JsonObject? table, int workshopKind, Func<string, bool> hasAsset,
        Func<int, string> itemName, CombinePart first, CombinePart second, out JsonObject? result,
        bool commit = true, Action? onUnequip = null, Action<int>? onTakeOff = null, Action<WeaponAssembly, bool>? onRefit = null)
    {
        // The out result is cleared first, so every refusal leaves it null.
        result = null;
        if (table == null)
        {
            return "Nothing can be combined in this installation.";
        }

        var recordA = first.Record;
        var recordB = second.Record;
        // Both halves must be workable in this workshop before any table lookup.
        if (!Works(table, workshopKind, recordA) || !Works(table, workshopKind, recordB))
        {
            return "This workshop cannot work that material.";
        }

        // CombineCells picks the table cell from both parts' kinds, ids, materials and categories.
        // Null means the pair has no cell at all.
        if (WorkshopRules.CombineCells(first.Kind, Int(recordA, "id"), Int(recordA, "material"), Int(recordA, "category"),
                second.Kind, Int(recordB, "id"), Int(recordB, "material"), Int(recordB, "category")) is not { } cell)
        {
            return "These cannot be combined.";
        }

        var (pairKind, pairIndex, pairMaterial, idOffset) = cell;
        var isBlade = pairKind == "blades";
        var isShield = pairKind == "shields";
        // Blade pairs read the top-level table directly. Other pair kinds read their own
        // sub-table, named after the kind.
        var sub = isBlade ? table : Obj(table, pairKind);
        var outcomes = Arr(sub, "results");
        var materials = Arr(sub, "materials");
        var kindTable = Arr(sub, "kinds");
        // An index outside the results list, or a zero result, means the cell is empty.
        if (pairIndex < 0 || pairIndex >= outcomes.Count || (outcomes[pairIndex]?.GetValue<int>() ?? 0) == 0)
        {
            return isBlade ? "These blades cannot be combined." : "These cannot be combined.";
        }

        // The result id is the table value shifted by the cell's id offset. The material comes
        // from the table only when pairMaterial indexes the materials list; otherwise the first
        // part's material carries over.
        var id = (outcomes[pairIndex]?.GetValue<int>() ?? 0) + idOffset;
        var material = pairMaterial < 0 || pairMaterial >= materials.Count
            ? Int(recordA, "material")
            : materials[pairMaterial]?.GetValue<int>() ?? Int(recordA, "material");
        // Blade ids index the kinds table directly, while other ids are first lowered by 126. Both
        // are clamped into the table, so an out-of-range id reuses the first or last kind.
        // Material stat rows are clamped to 0-7 in the same way.
        var effect = kindTable[Math.Clamp(isBlade ? id : id - 126, 0, kindTable.Count - 1)] as JsonObject ?? new JsonObject();
        var materialStats = Arr(table, "material_stats")[Math.Clamp(material, 0, 7)] as JsonArray ?? new JsonArray();
        // The result starts as a copy of the first part with its gems dropped, so it keeps the
        // first part's other fields unless they are overwritten below. The originals stay
        // untouched until commit.
        var folded = (JsonObject)recordA.DeepClone();
        folded.Remove("gems");
        folded["id"] = id;
        folded["material"] = material;
        // Same-material pairs use different mixing tables from mixed-material pairs, for classes,
        // affinities and, on non-blades, types.
        var same = Int(recordA, "material") == Int(recordB, "material");
        var two = ToInts(Arr(table, same ? "same_material" : "two_materials"));
        folded["classes"] = FromInts(WorkshopRules.MixAttributes(
            ToInts(Arr(recordA, "classes")),
            ToInts(Arr(recordB, "classes")), 6,
            ToInts(Arr(table, "class_positions")), two));
        folded["affinities"] = FromInts(WorkshopRules.MixAttributes(
            ToInts(Arr(recordA, "affinities")),
            ToInts(Arr(recordB, "affinities")), 7,
            ToInts(Arr(table, "affinity_positions")), two));
        if (!isBlade)
        {
            folded["types"] = FromInts(WorkshopRules.MixTypes(
                ToInts(Arr(recordA, "types")),
                ToInts(Arr(recordB, "types")),
                ToInts(Arr(table, same ? "types_same_material" : "types_two_materials"))));
        }

        // Only these fields come from the kind table. Blades take their appearance, cost, damage
        // type and range; shields take category, model and gem slots; every other kind takes its
        // category.
        foreach (var key in isBlade ? new[] { "model", "category", "cost", "cost_kind", "damage_type", "range" } :
                     isShield ? new[] { "category", "model", "gem_slots" } : new[] { "category" })
        {
            folded[key] = effect[key]?.DeepClone();
        }

        if (isBlade || isShield)
        {
            // Example: model 26 with palette 3 looks up "weapon_1A_3". The asset stays empty when
            // the model is 0 or when hasAsset reports the name missing.
            var palette = Arr(table, "palettes")[Math.Clamp(material, 0, 7)]?.GetValue<int>() ?? 0;
            var model = Int(folded, "model");
            folded["asset"] = model > 0 && hasAsset($"weapon_{model:X2}_{palette}") ? $"weapon_{model:X2}_{palette}" : "";
        }

        // Strength, intelligence and agility are the kind's base values plus the first three
        // columns of the material's stat row.
        folded["strength"] = Int(effect, "strength") + (materialStats[0]?.GetValue<int>() ?? 0);
        folded["intelligence"] = Int(effect, "intelligence") + (materialStats[1]?.GetValue<int>() ?? 0);
        folded["agility"] = Int(effect, "agility") + (materialStats[2]?.GetValue<int>() ?? 0);
        // Result dp is the average of the halves' max dp and opens at max;
        // blade pp likewise averages.
        var dp = (Int(recordA, "max_dp") + Int(recordB, "max_dp")) / 2;
        // Integer division: max dp 30 and 45 give 37, and the result starts fully repaired at 37.
        folded["dp"] = dp;
        folded["max_dp"] = dp;
        if (isBlade)
        {
            folded["max_pp"] = (Int(recordA, "max_pp") + Int(recordB, "max_pp")) / 2;
            // Current pp is averaged separately from max_pp, so it stays at or below max_pp
            // whenever both halves did.
            folded["pp"] = (Int(recordA, "pp") + Int(recordB, "pp")) / 2;
        }

        // Blade results become loose singular "blade" entries, and other results keep the first
        // part's kind. When commit is false, nothing below runs and the inventory is unchanged;
        // only the preview result and the message are produced.
        result = new JsonObject { ["kind"] = isBlade ? "blade" : first.Kind, ["record"] = folded };
        if (commit)
        {
            // Both parts are consumed in order, and the result is added only after both are gone.
            foreach (var part in new[] { first, second })
            {
                var record = part.Record;
                if (part.Assembly != null)
                {
                    // An assembled weapon is taken apart first, so its gems and grip return to the
                    // inventory before the loose blade is removed.
                    Disassemble(part.Assembly, itemName, null, onUnequip, onRefit);
                    // The search runs from the end and matches by object identity with the part's
                    // record.
                    var loose = Equipment.LastOrDefault(e => Str(e, "kind") == "blade" && ReferenceEquals(e["record"], record));
                    if (loose != null)
                    {
                        // The loose blade left by the disassembly is consumed.
                        Equipment.Remove(loose);
                    }
                }
                else
                {
                    if (part.Kind == "blades")
                    {
                        // A set blade takes its whole weapon apart first.
                        if (Weapons().Find(weapon => JsonNode.DeepEquals(weapon.Blade, record)) is { } parent)
                        {
                            // Disassemble on a set removes only the "weapons" entry, so the set's
                            // grip entry stays in Equipment and the blade entry is removed just
                            // below.
                            Disassemble(parent, itemName, null, onUnequip, onRefit);
                        }
                    }
                    else if (part.Kind is "armour" or "shield")
                    {
                        // The keys are copied so that onTakeOff may change EquippedArmour while
                        // the loop runs. Every slot holding an equal record is reported, not only
                        // the first.
                        foreach (var slot in EquippedArmour.Keys.ToList())
                        {
                            if (JsonNode.DeepEquals(EquippedArmour[slot], record))
                            {
                                onTakeOff?.Invoke(slot);
                            }
                        }

                        // A consumed shield's gems return to the inventory.
                        var holder = WeaponAssembly.ForShield(part.Entry, EquipmentName(part.Entry, itemName));
                        // Loops until the array is empty, since each Detach call removes one gem,
                        // the last one first.
                        while (GemsOf(holder).Count > 0)
                        {
                            Detach(holder, itemName, onRefit);
                        }
                    }

                    Equipment.Remove(part.Entry);
                }
            }

            // The result joins the end of Equipment, so it comes last in Weapons, Parts and bag
            // listings.
            Equipment.Add(result);
        }

        // The message names both originals by their ids and the product by the new id.
        return $"The {itemName(Int(recordA, "id"))} and the {itemName(Int(recordB, "id"))} made a {itemName(id)}.";
    }

    // Names cap at 20 characters; an empty name keeps the old one.
    public string Rename(WeaponAssembly weapon, string name)
    {
        // Only trailing whitespace is trimmed, so a name made only of spaces counts as empty,
        // while leading spaces are kept.
        name = name.TrimEnd();
        if (name.Length == 0)
        {
            return "The name was kept.";
        }

        if (name.Length > 20)
        {
            // Example: a 25-character name keeps its first 20 characters.
            name = name[..20];
        }

        // The record, this assembly and the held assembly (when Holds matches it) are updated
        // separately, because assemblies are rebuilt views and do not share the name.
        Obj(weapon.Entry, "record")["name"] = name;
        weapon.Name = name;
        if (EquippedWeapon is { } holding && Holds(weapon))
        {
            holding.Name = name;
        }

        return $"The weapon is now called {name}.";
    }

    // The chosen gem leaves the loose inventory and takes the next free gem
    // slot of the weapon or shield; a full slot row refuses.
    public string Attach(WeaponAssembly holder, JsonObject gem, Func<int, string> itemName, Action<WeaponAssembly, bool>? onRefit = null)
    {
        var record = Obj(holder.Entry, "record");
        // A holder without a gem array gets a new one stored on its record, so later GemsOf calls
        // see it.
        if (record["gems"] is not JsonArray gems)
        {
            gems = new JsonArray();
            record["gems"] = gems;
        }

        var slots = GemSlots(holder);
        var noun = holder.IsShield ? "shield" : "weapon";
        // With zero slots the message says gems cannot be attached at all; otherwise it reports
        // that the row is full.
        if (gems.Count >= slots)
        {
            return slots == 0 ? $"Gems cannot be attached to this {noun}." : $"This {noun} has no free gem slot.";
        }

        // The in-use state is read before the change, so onRefit can tell whether an equipped
        // holder needs its stats recomputed.
        var wasInUse = InUse(holder);
        // The gem's record is detached from its loose entry so it can be added to the gems array.
        // The emptied entry is then removed from Equipment by reference.
        var piece = DetachProperty(gem, "record") as JsonObject ?? new JsonObject();
        gems.Add(piece);
        Equipment.Remove(gem);
        onRefit?.Invoke(holder, wasInUse);
        return $"The {itemName(Int(piece, "id"))} was set in the {holder.Name}.";
    }

    // The last seated gem leaves its slot and returns as a loose gem.
    public string Detach(WeaponAssembly holder, Func<int, string> itemName, Action<WeaponAssembly, bool>? onRefit = null)
    {
        var record = Obj(holder.Entry, "record");
        if (record["gems"] is not JsonArray gems || gems.Count == 0)
        {
            return $"No gems are attached to this {(holder.IsShield ? "shield" : "weapon")}.";
        }

        var wasInUse = InUse(holder);
        // Gems leave last in, first out. A slot that does not hold an object comes back as an
        // empty gem record.
        var gem = gems[gems.Count - 1] as JsonObject ?? new JsonObject();
        // The node is removed from the array before it is placed in the new entry, since a
        // JsonNode cannot have two parents.
        gems.RemoveAt(gems.Count - 1);
        Equipment.Add(new JsonObject { ["kind"] = "gem", ["record"] = gem });
        onRefit?.Invoke(holder, wasInUse);
        return $"The {itemName(Int(gem, "id"))} was taken out.";
    }


    public static bool Fits(JsonObject blade, JsonObject grip)
    {
        // Takes entries, not records. The blade entry's category is mapped to its grip family and
        // compared with the grip entry's category.
        return WorkshopRules.GripFamily(Int(Obj(blade, "record"), "category")) == Int(Obj(grip, "record"), "category");
    }

    public string Assemble(JsonObject blade, JsonObject grip, Func<int, string> itemName)
    {
        // Both records are detached from their loose entries before they are nested under the new
        // weapon record. The weapon takes the blade's item name, and the emptied entries are
        // removed by reference.
        var bladeRecord = DetachProperty(blade, "record") as JsonObject ?? new JsonObject();
        var gripRecord = DetachProperty(grip, "record") as JsonObject ?? new JsonObject();
        var name = itemName(Int(bladeRecord, "id"));
        Equipment.Remove(blade);
        Equipment.Remove(grip);
        Equipment.Add(new JsonObject
        {
            ["kind"] = "weapon",
            ["record"] = new JsonObject { ["blade"] = bladeRecord, ["grip"] = gripRecord, ["name"] = name }
        });

        return $"The {name} was assembled.";
    }

    public string Disassemble(WeaponAssembly weapon, Func<int, string> itemName,
        JsonObject? detachedBlade = null, Action? onUnequip = null, Action<WeaponAssembly, bool>? onRefit = null)
    {
        // Seated gems are ejected first.
        while (GemsOf(weapon).Count > 0)
        {
            Detach(weapon, itemName, onRefit);
        }

        // Checked after the gems are out and before the entry is removed, while Holds can still
        // match the weapon.
        if (Holds(weapon))
        {
            onUnequip?.Invoke();
        }

        // For a "weapons" set only the set entry is removed; its blade and grip entries stay in
        // Equipment.
        Equipment.Remove(weapon.Entry);
        if (Str(weapon.Entry, "kind") == "weapon")
        {
            var record = Obj(weapon.Entry, "record");
            // The nested records of an assembled weapon move into new loose "blade" and "grip"
            // entries, and a clone of the assembly's part stands in when a nested record is
            // absent. A supplied detachedBlade entry is added instead of the new blade entry, and
            // the detached blade record is then not added anywhere.
            var blade = DetachProperty(record, "blade") ?? weapon.Blade.DeepClone();
            Equipment.Add(detachedBlade ?? new JsonObject { ["kind"] = "blade", ["record"] = blade });
            var grip = DetachProperty(record, "grip") ?? weapon.Grip.DeepClone();
            Equipment.Add(new JsonObject { ["kind"] = "grip", ["record"] = grip });
        }

        return $"The {weapon.Name} was taken apart.";
    }

    public static string Repair(JsonObject record, string name, Action<JsonObject>? onRepaired = null)
    {
        // WorkshopRules.Repair returns the new dp and pp and whether anything changed. Nothing is
        // written or reported when nothing changed.
        var (dp, pp, changed) = WorkshopRules.Repair(Int(record, "dp"), Int(record, "max_dp"), Int(record, "pp"));
        if (!changed)
        {
            return $"The {name} needs no repair.";
        }

        record["pp"] = pp;
        record["dp"] = dp;
        onRepaired?.Invoke(record);
        return $"The {name} was repaired.";
    }

    public void RepairAll(Func<int, string> itemName, Action<JsonObject>? onRepaired = null)
    {
        foreach (var entry in Equipment)
        {
            var kind = Str(entry, "kind");
            var record = Obj(entry, "record");
            // An assembled weapon repairs its nested blade. Loose and set blades, shields and
            // armour repair their own record. Grips, gems, sets and any other kind are skipped.
            if (kind == "weapon")
            {
                record = Obj(record, "blade");
            }
            else if (kind is not ("blade" or "blades" or "shield" or "armour"))
            {
                continue;
            }

            // Shields and armour of category 7 are never repaired.
            if (kind is "shield" or "armour" && Int(record, "category") == 7)
            {
                continue;
            }

            Repair(record, itemName(Int(record, "id")), onRepaired);
        }
    }

    // Deposit candidates: everything except set parts, the held weapon and
    // worn apparel or shields.
    public List<JsonObject> Storable()
    {
        // The held weapon is the first assembly that Holds accepts. Its entry is compared by deep
        // equality, so an identical copy elsewhere is withheld too.
        var held = Weapons().Find(Holds)?.Entry;
        var inSet = SetParts();
        var result = new List<JsonObject>();
        foreach (var entry in Equipment)
        {
            var kind = Str(entry, "kind");
            var record = Obj(entry, "record");
            if (kind is "blades" or "grips" && inSet.Contains((kind, Int(record, "slot"))))
            {
                continue;
            }

            if (held != null && JsonNode.DeepEquals(held, entry))
            {
                continue;
            }

            if (kind is "armour" or "shield"
                && EquippedArmour.Values.Any(worn => JsonNode.DeepEquals(worn, record)))
            {
                continue;
            }

            result.Add(entry);
        }

        return result;
    }

    public static string EquipmentName(JsonObject entry, Func<int, string> itemName)
    {
        var record = Obj(entry, "record");
        // Sets and assembled weapons carry their own name, and every other kind is named by its
        // record's item id.
        return Str(entry, "kind") is "weapons" or "weapon"
            ? Str(record, "name")
            : itemName(Int(record, "id"));
    }

    public void Store(JsonObject entry)
    {
        // The entry is removed by reference first. Kinds other than "weapons" are stored as they
        // are.
        Equipment.Remove(entry);
        if (Str(entry, "kind") != "weapons")
        {
            Stored.Add(entry);
            return;
        }

        var weapon = Obj(entry, "record");
        JsonObject? blade = null;
        JsonObject? grip = null;
        // A copy is iterated because matching parts are removed inside the loop. Parts are matched
        // by slot number; every blade or grip with that slot is removed, and the record of the
        // last match is kept.
        foreach (var part in Equipment.ToList())
        {
            var record = Obj(part, "record");
            var kind = Str(part, "kind");
            if (kind == "blades" && Int(record, "slot") == Int(weapon, "blade"))
            {
                blade = DetachProperty(part, "record") as JsonObject;
                Equipment.Remove(part);
            }

            if (kind == "grips" && Int(record, "slot") == Int(weapon, "grip"))
            {
                grip = DetachProperty(part, "record") as JsonObject;
                Equipment.Remove(part);
            }
        }

        // The set's gems move with it into the stored weapon, and a missing blade or grip becomes
        // an empty record. Retrieve later returns it as a singular "weapon" entry, not as a set.
        var gems = DetachProperty(weapon, "gems") as JsonArray ?? new JsonArray();
        Stored.Add(new JsonObject
        {
            ["kind"] = "weapon",
            ["record"] = new JsonObject
            {
                ["blade"] = blade ?? new JsonObject(),
                ["grip"] = grip ?? new JsonObject(),
                ["name"] = Str(weapon, "name"),
                ["gems"] = gems
            }
        });
    }

    public void Retrieve(JsonObject entry)
    {
        Stored.Remove(entry);
        Equipment.Add(entry);
    }

    public void MoveItems(int id, bool store)
    {
        // The whole stack moves at once. Example: Items[7] = 4 and StoredItems[7] = 2; storing
        // removes Items[7] and leaves StoredItems[7] = 6. An id absent from the source changes
        // nothing, while a zero stack still moves.
        var (from, to) = store ? (Items, StoredItems) : (StoredItems, Items);
        if (!from.Remove(id, out var count))
        {
            return;
        }

        to[id] = to.GetValueOrDefault(id) + count;
    }

    // Entries per bag category; category 6 counts non-empty item stacks.
    public int[] BagCounts()
    {
        var counts = new int[7];
        foreach (var entry in Equipment)
        {
            // Plural set kinds are folded to their singular names before WorkshopRules.BagCategory
            // maps each kind to one of the seven counters.
            counts[WorkshopRules.BagCategory(Str(entry, "kind") switch { "weapons" => "weapon", "blades" => "blade", "grips" => "grip", var kind => kind })]++;
        }

        foreach (var (_, count) in Items)
        {
            if (count > 0)
            {
                counts[6]++;
            }
        }

        return counts;
    }

    // Equipment descriptions built from the help table and the records' own
    // statistics.
    public static GadgetBagEntry BagEntry(JsonObject entry, JsonArray? help,
        Func<int, string> itemName)
    {
        string Help(int index)
        {
            // Returns the filled help entry at index, or an empty string when the table is
            // missing, the index is out of range or the entry is not an object.
            return help != null && index >= 0 && index < help.Count && help[index] is JsonObject node
                ? RetailText.Fill(node)
                : "";
        }

        void Add(int[] totals, JsonObject part)
        {
            // Class values add into columns 0-5 and affinity values into columns 6-12 of the
            // 13-column total. Elements beyond those counts are ignored.
            var classes = Arr(part, "classes");
            var affinities = Arr(part, "affinities");
            for (var column = 0; column < 6 && column < classes.Count; column++)
            {
                totals[column] += classes[column]?.GetValue<int>() ?? 0;
            }

            for (var column = 0; column < 7 && column < affinities.Count; column++)
            {
                totals[6 + column] += affinities[column]?.GetValue<int>() ?? 0;
            }
        }

        var kind = Str(entry, "kind");
        if (kind == "item")
        {
            // Item entries carry id and count directly, as chest contents do. They use bag
            // category 6, with offset -1 and material 0.
            var id = Int(entry, "id");
            return new GadgetBagEntry(itemName(id), Int(entry, "count"), 6, -1, Help(id - 140), 0);
        }

        var record = Obj(entry, "record");
        var blade = record["blade"] as JsonObject;
        // Assembled weapons have no id or category of their own, so name and category fall back to
        // the nested blade. A record with a "name" key uses that name as it is.
        var name = record.ContainsKey("name") ? Str(record, "name") : itemName(Int(record, "id", Int(blade, "id")));
        var category = Int(record, "category", Int(blade, "category"));
        // Example: a blade of category 3 gets offset 6, and one of category 0 or above 12 gets -1.
        // Armour of category 2 gets 21, and armour outside 1-5 gets 26.
        var offset = kind switch
        {
            "weapon" => category is >= 1 and <= 12 ? 3 + category : -1,
            "blade" => category is >= 1 and <= 12 ? 3 + category : -1,
            "grip" => 3,
            "gem" => 2,
            "shield" => 20,
            "armour" => category is >= 1 and <= 5 ? 19 + category : 26,
            _ => -1
        };
        var isPieceKind = kind == "armour" || kind == "shield";
        var text = Help(isPieceKind ? 392 : 383);
        // Statistics totals of the piece and its gems select the rank lines.
        if (kind is "weapon" or "blade" or "shield" or "armour")
        {
            var pieces = new int[13];
            // Weapons total their blade and every gem on the weapon record; other pieces total
            // their own record and its gems.
            Add(pieces, kind == "weapon" ? Obj(record, "blade") : record);
            foreach (var gemNode in Arr(record, "gems"))
            {
                if (gemNode is JsonObject gem)
                {
                    Add(pieces, gem);
                }
            }

            var (rank, pair, pairs) = WorkshopRules.RankEquipment(pieces);
            // When RankEquipment reports a pair, the help line is the kind's base index plus pair
            // plus twice pairs. Otherwise a fallback line is used, chosen by category for weapons
            // and blades.
            var pairText = pair > 0
                ? Help((isPieceKind ? 583 : 557) + pair + 2 * pairs)
                : isPieceKind ? Help(392) : Help(category is >= 1 and <= 9 ? 382 + category : 383);
            text = Help(372 + rank) + pairText;
        }

        var secondBox = "\n" + name;
        var equipment = kind == "weapon" ? blade : kind == "blade" ? record : null;
        // The second box is filled only for weapons and blades with a non-empty part record, and
        // only when the help table reaches entry 652. Otherwise it is a newline followed by the
        // name.
        if (equipment != null && equipment.Count > 0 && help != null && help.Count > 652 && help[652] is JsonObject twoBox)
        {
            var materialsString = Help(441);
            // Material names are the slash-separated words after the first colon of help entry
            // 441, with newlines dropped, and material ids count from 1. Example: with the text
            // "X: a/b/c", material 2 gives "b".
            var materials = materialsString[(materialsString.IndexOf(':') + 1)..]
                .Replace("\n", "").Trim().Split('/');
            var materialId = Int(equipment, "material");
            var damageType = Int(equipment, "damage_type");
            var twoHanded = WorkshopRules.IsTwoHanded(category);
            // Only mask positions 6-9 are filled; the others stay null when passed to
            // RetailText.Fill.
            var masks = new string[10];
            masks[9] = materialId >= 1 && materialId <= materials.Length ? materials[materialId - 1].Trim() : "";
            masks[8] = category is >= 1 and <= 10 ? Help(398 + category) : "";
            masks[7] = damageType is >= 1 and <= 3 ? Help(408 + damageType) : "";
            masks[6] = Help(twoHanded ? 413 : 412);
            secondBox = RetailText.Fill(twoBox, masks);
        }

        // When help entry 651 exists, both boxes fill it; otherwise they are simply joined.
        var box = help != null && help.Count > 651 && help[651] is JsonObject oneBox
            ? RetailText.Fill(oneBox, [text, secondBox])
            : $"{text}{secondBox}";
        var recordId = Int(record, "id");
        // Grips, gems and armour ids 223-253 use their own help lines instead of the composed box.
        var description = kind switch
        {
            "grip" => Help(recordId - 6) + (category is >= 1 and <= 4 ? "\n" + Help(640 + category) : ""),
            "gem" => Help(recordId - 140),
            "armour" when recordId is >= 223 and <= 253 => Help(recordId + 387),
            _ => box
        };
        var material = kind switch
        {
            "weapon" or "blade" => equipment == null ? 0 : Int(equipment, "material"),
            "shield" => Int(record, "material"),
            "armour" => recordId is >= 223 and <= 253 ? 0 : Int(record, "material"),
            _ => 0
        };
        return new GadgetBagEntry(name, 0, WorkshopRules.BagCategory(kind), offset, description, material);
    }

    public bool TakeFromChest(JsonObject chest, int index, Action<int, int> setFlag)
    {
        // The contents are built from the chest's loot on first use and then reused.
        var contents = ChestContents(chest);
        if (index < 0 || index >= contents.Count
            || contents[index] is not JsonObject slot)
        {
            return false;
        }

        var kind = Str(slot, "kind");
        var category = WorkshopRules.BagCategory(kind);
        // An item already held as a positive stack is always accepted. Anything else is refused
        // once its bag category reaches its limit.
        if ((kind != "item" || Items.GetValueOrDefault(Int(slot, "id")) <= 0)
            && BagCounts()[category] >= WorkshopRules.BagLimits[category])
        {
            return false;
        }

        if (kind == "item")
        {
            var id = Int(slot, "id");
            Items[id] = Items.GetValueOrDefault(id) + Int(slot, "count");
            // Item ids 458 and above also set flag 438 + id to 1.
            if (id >= 458)
            {
                setFlag(438 + id, 1);
            }
        }
        else
        {
            // The equipment record is moved out of the chest slot, and the slot itself is removed
            // just below.
            Equipment.Add(new JsonObject
            {
                ["kind"] = kind, ["record"] = DetachProperty(slot, "record") ?? new JsonObject()
            });
        }

        contents.RemoveAt(index);
        // Taking the last slot from a chest with a non-negative index sets flag 960 + index.
        // Chests from CollectDrops carry index -1 and set no flag.
        if (contents.Count == 0 && Int(chest, "index", -1) >= 0)
        {
            setFlag(960 + Int(chest, "index"), 1);
        }

        return true;
    }

    // A chest without a contents array gets one built from its loot record.
    public static JsonArray ChestContents(JsonObject chest)
    {
        // Once built, the contents array is stored on the chest, so slots taken by TakeFromChest
        // stay taken on later calls.
        if (chest["contents"] is JsonArray slots)
        {
            return slots;
        }

        var loot = Obj(chest, "loot");
        var redistributed = new JsonArray();
        // Slots are ordered as single drops first, then armour pieces, then item stacks. Records
        // are cloned, so the loot record is left unchanged.
        foreach (var kind in new[] { "weapon", "blade", "grip", "shield", "gem" })
        {
            if (loot[kind] is JsonNode record)
            {
                redistributed.Add(new JsonObject
                {
                    ["kind"] = kind, ["record"] = record.DeepClone()
                });
            }
        }

        foreach (var pieceNode in Arr(loot, "armour"))
        {
            if (pieceNode is not null)
            {
                redistributed.Add(new JsonObject { ["kind"] = "armour", ["record"] = pieceNode.DeepClone() });
            }
        }

        foreach (var stackNode in Arr(loot, "items"))
        {
            if (stackNode is JsonObject stack)
            {
                redistributed.Add(new JsonObject
                {
                    ["kind"] = "item", ["id"] = Int(stack, "id"), ["count"] = Int(stack, "count")
                });
            }
        }

        chest["contents"] = redistributed;
        return redistributed;
    }

    public void ReclaimArt(int art)
    {
        if (!Arts.Contains(art))
        {
            Arts.Add(art);
        }
    }

    public bool ReclaimAbility(int id)
    {
        if (Abilities.Contains(id))
        {
            return false;
        }

        Abilities.Add(id);
        return true;
    }

    /// <summary>
    ///     Statistics growth: the amount is clamped so the stat stays within
    ///     [0, 999]; max HP and max MP growth also fill the matching pool when
    ///     fill is set. Returns the applied amount.
    /// </summary>
    public int Grow(BattleFighter? ashley, int stat, int amount, bool fill = true)
    {
        // Nothing is applied without a fighter, with a zero amount or with a stat outside 0-4.
        if (ashley == null || amount == 0 || stat is < 0 or > 4)
        {
            return 0;
        }

        // value is a reference to the chosen field, so one clamp and one add serve all five stats.
        // Stat 0 keeps strength.
        ref var value = ref ashley.Strength;
        switch (stat)
        {
            case 1:
                value = ref ashley.Intelligence;
                break;
            case 2:
                value = ref ashley.Agility;
                break;
            case 3:
                value = ref ashley.MaxHp;
                break;
            case 4:
                value = ref ashley.MaxMp;
                break;
        }

        // Example: strength 990 with amount 20 applies 9, reaching 999; strength 5 with amount -8
        // applies -5, reaching 0.
        amount = Math.Clamp(amount, -value, 999 - value);
        if (amount == 0)
        {
            return 0;
        }

        value += amount;
        if (fill && stat == 3)
        {
            // Example: Hp 40 of 50 with a max HP gain of 10 gives MaxHp 60 and Hp 50. A loss
            // lowers Hp by the same amount, clamped into the new maximum.
            ashley.Hp = Math.Clamp(ashley.Hp + amount, 0, ashley.MaxHp);
        }

        if (fill && stat == 4)
        {
            ashley.Mp = Math.Clamp(ashley.Mp + amount, 0, ashley.MaxMp);
        }

        // Gains records the applied amount, not the requested one.
        Gains[stat] += amount;
        return amount;
    }

    /// <summary>
    ///     Bonus sprites 13/15/14/16/17 map to strength/intelligence/
    ///     agility/max HP/max MP; anything else grants nothing.
    /// </summary>
    public static int BonusStatIndex(int bonusSprite)
    {
        // Note that sprite 14 is agility and sprite 15 is intelligence, not the other way round.
        return bonusSprite switch
        {
            13 => 0,
            15 => 1,
            14 => 2,
            16 => 3,
            17 => 4,
            _ => -1
        };
    }

    /// <summary>
    ///     Fields playing songs 31-39 or 45-49 get the matching results song
    ///     (id + 100); every other field gets song 128.
    /// </summary>
    public static string ResultsMusicAsset(string currentMusicAsset)
    {
        // Example: "music_033" parses to 33 and gives "music_133". "music_040", or any name that
        // does not start with "music_", gives "music_128". The number is padded to three digits.
        var current = currentMusicAsset.StartsWith("music_", StringComparison.Ordinal)
                      && int.TryParse(currentMusicAsset[6..], out var value)
            ? value
            : 0;
        return $"music_{(current is >= 45 and <= 49 or >= 31 and <= 39 ? current + 100 : 128):d3}";
    }

    public static List<int> TeleportChoices(IReadOnlyList<int> flags)
    {
        var result = new List<int>();
        // Destination i (0-47) is offered when flag 342 + i is non-zero. Flags past the end of the
        // list count as off.
        for (var index = 0; index < 48; index++)
        {
            if (342 + index < flags.Count && flags[342 + index] != 0)
            {
                result.Add(index);
            }
        }

        return result;
    }

    public static bool TeleportAvailable(IReadOnlyList<int> flags, int savePoint)
    {
        // Flag 181 must exist and be neither 0 nor 2, the save point must be positive, and at
        // least one destination must be enabled.
        return flags.Count > 181 && flags[181] is not 0 and not 2 && savePoint > 0
               && TeleportChoices(flags).Count > 0;
    }

    public static bool CanTeleport(IReadOnlyList<int> flags, int savePoint, int destination,
        BattleFighter? ashley, int cost)
    {
        // The chosen destination's flag must also be neither 0 nor 2. Silence, or MP below the cost,
        // refuses.
        return destination is >= 0 and < 48 && TeleportAvailable(flags, savePoint)
               && flags[342 + destination] is not 0 and not 2
               && ashley != null && !ashley.Has(BattleStatus.Silence) && ashley.Mp >= cost;
    }

    public static int TeleportCost(FieldContent content, int zone, int map, int destination)
    {
        // The cost is a flat 15 when either the destination table or the room table is missing.
        if (content.Data("magic_menu")?["teleport_destinations"] is not JsonArray names
            || content.Data("memory_card")?["rooms"] is not JsonArray rooms)
        {
            return 15;
        }

        // 48 marks that the current room was not found. Only the first matching destination sets
        // the source, but the step cost of every destination is still read into costs.
        var source = 48;
        var costs = new int[names.Count];
        for (var index = 0; index < names.Count; index++)
        {
            var name = names[index] as JsonObject;
            costs[index] = name?["step_cost"]?.GetValue<int>() ?? 0;
            if (source != 48 || name?["room"]?.GetValue<int>() is not { } room
                || room < 0 || room >= rooms.Count
                || rooms[room] is not JsonArray coordinates || coordinates.Count < 2)
            {
                continue;
            }

            // A destination whose room has the coordinates [zone, map] of the current field
            // becomes the source.
            if ((coordinates[0]?.GetValue<int>() ?? -1) == zone && (coordinates[1]?.GetValue<int>() ?? -1) == map)
            {
                source = index;
            }
        }

        return WorkshopRules.TeleportCost(source, destination, costs);
    }

    public static string ItemName(FieldContent content, int id)
    {
        // Ids outside the name list, or a null name, fall back to "item <id>".
        return content.Data("item_names")?["list"] is JsonArray names && id >= 0 && id < names.Count
            ? names[id]?.GetValue<string>() ?? $"item {id}"
            : $"item {id}";
    }

    /// <summary>
    ///     Roll an enemy's drops: weapon, shield and accessory each roll once
    ///     against their rate, armour entries in order (at most two pieces
    ///     including the accessory), item stacks above rate 255 always drop.
    ///     Returns {weapon, shield, armour, items} holding only what was
    ///     awarded, or null when nothing dropped.
    /// </summary>
    public static JsonObject? RollDrop(JsonObject? drops, JsonArray? dropItems, Func<int, int> nextRandom)
    {
        bool Rolls(JsonObject entry)
        {
            // Each roll calls nextRandom once and drops when the draw is below the entry's rate.
            // The order of the rolls below therefore fixes which draw each entry gets.
            return nextRandom(255) < Int(entry, "rate");
        }

        if (drops == null)
        {
            return null;
        }

        var roll = new JsonObject();
        var track = new JsonArray();
        // Empty or missing drop objects are skipped without a draw.
        if (drops["weapon"] is JsonObject weaponDrop && weaponDrop.Count > 0 && Rolls(weaponDrop))
        {
            roll["weapon"] = new JsonObject
            {
                ["blade"] = weaponDrop["blade"]?.DeepClone(),
                ["grip"] = weaponDrop["grip"]?.DeepClone(),
                ["name"] = weaponDrop["name"]?.DeepClone()
            };
        }

        if (drops["shield"] is JsonObject shieldDrop && shieldDrop.Count > 0 && Rolls(shieldDrop))
        {
            roll["shield"] = shieldDrop["record"]?.DeepClone();
        }

        if (drops["accessory"] is JsonObject accessoryDrop && accessoryDrop.Count > 0 && Rolls(accessoryDrop))
        {
            // The accessory goes into the same list as armour and counts toward the two-piece
            // limit.
            track.Add(accessoryDrop["record"]?.DeepClone());
        }

        if (drops["armour"] is JsonArray armourDrops)
        {
            foreach (var entryNode in armourDrops)
            {
                // Rolls runs before the count check, so every armour entry uses up a draw even
                // after two pieces are taken.
                if (entryNode is JsonObject armourDrop && Rolls(armourDrop) && track.Count < 2)
                {
                    track.Add(armourDrop["record"]?.DeepClone());
                }
            }
        }

        var items = new JsonArray();
        if (dropItems != null)
        {
            foreach (var entryNode in dropItems)
            {
                // Entries with id 0 or a count below 1 are skipped without a draw.
                if (entryNode is not JsonObject drop || Int(drop, "id") == 0 || Int(drop, "count") <= 0)
                {
                    continue;
                }

                // A rate above 255 short-circuits, so the stack drops without using a draw.
                if (Int(drop, "rate") > 255 || Rolls(drop))
                {
                    items.Add(new JsonObject { ["id"] = Int(drop, "id"), ["count"] = Int(drop, "count") });
                }
            }
        }

        // The armour and items arrays are always present in a returned roll, even when empty.
        roll["armour"] = track;
        roll["items"] = items;
        return roll.ContainsKey("weapon") || roll.ContainsKey("shield") || track.Count > 0 || items.Count > 0
            ? roll
            : null;
    }

    /// <summary>
    ///     Fold the dropped loot into one chest. Armour pieces collect in order
    ///     and item stacks merge by id; a repeated weapon/shield/accessory is
    ///     kept back in <paramref name="dropped" /> for a later chest.
    /// </summary>
    public static JsonObject CollectDrops(List<JsonObject> dropped)
    {
        var armour = new JsonArray();
        var items = new JsonArray();
        var result = new JsonObject { ["armour"] = armour, ["items"] = items };
        // Holds leftover leases for single drops that the first chest already has.
        var replacingLeases = new List<JsonObject>();
        foreach (var lease in dropped)
        {
            foreach (var (kind, node) in lease)
            {
                if (node == null)
                {
                    continue;
                }

                if (kind == "items" && node is JsonArray stacks)
                {
                    foreach (var stackNode in stacks)
                    {
                        if (stackNode is not JsonObject stack)
                        {
                            continue;
                        }

                        var id = Int(stack, "id");
                        // The first stack is tried before scanning them all. Example: leases
                        // carrying [{id 3, count 2}] and [{id 3, count 1}] merge into one stack
                        // with id 3 and count 3.
                        var merged = items.Count > 0 && items[0] is JsonObject first && Int(first, "id") == id
                            ? first
                            : items.OfType<JsonObject>().FirstOrDefault(existing => Int(existing, "id") == id);
                        if (merged != null)
                        {
                            merged["count"] = Int(merged, "count") + Int(stack, "count");
                        }
                        else
                        {
                            // A clone is added, so the source lease keeps its own node.
                            items.Add(stack.DeepClone());
                        }
                    }
                }
                else if (kind == "armour" && node is JsonArray pieces)
                {
                    foreach (var pieceNode in pieces)
                    {
                        if (pieceNode != null)
                        {
                            armour.Add(pieceNode.DeepClone());
                        }
                    }
                }
                else if (!result.ContainsKey(kind))
                {
                    // The first lease to carry a weapon, shield or other single key fills that key
                    // in the chest.
                    result[kind] = node.DeepClone();
                }
                else
                {
                    // A weapon, shield or other single drop already taken from an earlier lease
                    // waits in a leftover lease for a later chest. Each leftover lease holds at
                    // most one drop of each kind.
                    var replacingLease = replacingLeases.Find(waiting => !waiting.ContainsKey(kind));
                    // A new leftover lease is opened when every existing one already holds this
                    // kind. Example: three leases with a shield each put one shield in the chest
                    // and leave two leftover leases with one shield each.
                    if (replacingLease == null)
                    {
                        replacingLease = new JsonObject();
                        replacingLeases.Add(replacingLease);
                    }

                    replacingLease[kind] = node.DeepClone();
                }
            }
        }

        // dropped is emptied and refilled with the leftovers only. Each gets empty armour and
        // items arrays, the same shape as a RollDrop result, so calling CollectDrops on it again
        // builds the next chest.
        dropped.Clear();
        foreach (var replacingLease in replacingLeases)
        {
            replacingLease["armour"] = new JsonArray();
            replacingLease["items"] = new JsonArray();
            dropped.Add(replacingLease);
        }

        // The loot becomes chest slots later through ChestContents. Index -1 keeps TakeFromChest
        // from setting an emptied-chest flag.
        return new JsonObject { ["loot"] = result, ["index"] = -1 };
    }
}
