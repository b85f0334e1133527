/*
 * Handles Ashley's equipment and storage, and the end-of-game and progression bookkeeping around
 * it. Equipment entries are Godot dictionaries with a "kind" and a "record". Assemble, Disassemble
 * and Store move them between the Equipment and Stored collections, and Repair re-equips matching
 * worn items through Battle. Attacks, actions and kills feed counters that OpenResults passes to
 * ResultsScreen.Reckon. CheckReclaim uses up one ReclaimCheck request, asking ArtDue and
 * AbilityDue before opening the reclaim menu. Cast handles three spell effects itself and passes
 * every other spell to the battle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using CalnoDex;
using CalnoDex.Flow;
using Solderen.Games.Vagrant.Runtime;
using static Godot.Mathf;
using static System.Math;
using Array = Godot.Collections.Array;
using Dictionary = Godot.Collections.Dictionary;
using Combatant = Solderen.Games.Vagrant.Battle.FieldBattleController<Solderen.Games.Vagrant.Scenes.Field.EventActor>.Combatant;

namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>The Vagrant field scene and equipment/storage menus.</summary>
public partial class FieldView : Node3D, IScenePresentation, IFlowPresentation<EventCommand>
{
    /// <summary>
    /// Repair reads the "blade" and "grip" keys of this dictionary, and its "entry" key when
    /// present.
    /// </summary>
    public Dictionary? EquippedWeapon;
    private ResultsScreen? _results;

    /// <summary>
    /// Both source entries leave Equipment and a new "weapon" entry with no gems is added. Its
    /// blade is the blade entry's record, and the grip record is kept as it is.
    /// </summary>
    public string Assemble(Dictionary blade, Dictionary grip)
    {
        var made = blade["record"].AsGodotDictionary();
        // The weapon takes the name of its blade's item id.
        string name = ItemName(made["id"].AsInt32());
        Equipment.Remove(blade);
        Equipment.Remove(grip);
        Equipment.Add(
            new Dictionary
            {
                ["kind"] = "weapon",
                ["record"] = new Dictionary
                {
                    ["blade"] = made,
                    ["grip"] = grip["record"],
                    ["name"] = name
                }
            }
        );
        return $"The {name} was assembled.";
    }
    /// <summary>Restore a worn thing's durability at 1 PP per 100 DP repaired.</summary>
    public string Repair(Dictionary record, string name)
    {
        // Missing keys read as 0, so a record without durability keys counts as fully repaired,
        // since 0 >= 0.
        int dp = record.GetValueOrDefault("dp", 0).AsInt32(),
            max = record.GetValueOrDefault("max_dp", 0).AsInt32();
        if (dp >= max) return $"The {name} needs no repair.";
        // PP cost is the missing DP divided by 100 with integer division, floored at 0. For
        // example, dp 250 and max 1000 leave 750 missing, which costs 7 PP. A repair of under 100
        // DP costs nothing.
        record["pp"] = Math.Max(0, record.GetValueOrDefault("pp", 0).AsInt32() - (max - dp) / 100);
        record["dp"] = max;
        var ashley = Battle?.Ashley;
        // Keep equipped equipment in step with its store record; Ashley's attack and
        // defence are rebuilt from the worn items.
        if (ashley is not null)
        {
            // The wielded blade is matched by content rather than by reference. Gems are passed
            // only when the weapon dictionary carries an "entry".
            if (EquippedWeapon is { } weapon && weapon["blade"].AsGodotDictionary()
                                                 .RecursiveEqual(record))
                Battle!.EquipWeapon(
                    ashley, weapon["blade"].AsGodotDictionary(), weapon["grip"].AsGodotDictionary(),
                    weapon.ContainsKey("entry") ? GemsOf(weapon) : null);
            // Every armour slot whose worn record matches is re-equipped, so the same record worn
            // in two slots refreshes both.
            foreach ((int slot, var worn) in EquippedArmour)
                if (worn.RecursiveEqual(record))
                    FieldBattle.EquipArmour(ashley, slot, worn);
        }
        return $"The {name} was repaired.";
    }
    /// <summary>Repair every worn blade, shield and armour; shields and armour of
    /// category 7 are left as they are.</summary>
    public void RepairAll()
    {
        // Weapons are repaired through their blade record. Grips and any other kinds are skipped,
        // and Repair's message is discarded.
        foreach (Dictionary entry in Equipment)
        {
            string kind = entry["kind"].AsString();
            Dictionary record = entry["record"].AsGodotDictionary();
            if (kind is "weapon") record = record["blade"].AsGodotDictionary();
            else if (kind is not ("blade" or "blades" or "shield" or "armour")) continue;
            if (kind is "shield" or "armour"
                && record.GetValueOrDefault("category", 0).AsInt32() == 7) continue;
            Repair(record, ItemName(record["id"].AsInt32()));
        }
    }
    /// <summary>Take a composed weapon apart, its blade and grip rejoining the
    /// worn equipment.</summary>
    public string Disassemble(Dictionary weapon, Dictionary? detachedBlade = null)
    {
        // Gems are detached one at a time until GemsOf reports none, so this loop relies on Detach
        // removing a gem on each call.
        Dictionary entry = weapon["entry"].AsGodotDictionary();
        while (GemsOf(weapon).Count > 0) Detach(weapon);
        // The weapon is unequipped before its entry leaves Equipment.
        if (Holds(weapon)) Unequip();
        Equipment.Remove(entry);
        // Only a "weapon" entry gives back its parts. Other kinds are simply removed. A caller may
        // supply detachedBlade to use in place of a fresh "blade" entry.
        if (entry["kind"].AsString() == "weapon")
        {
            Equipment.Add(detachedBlade ?? new Dictionary
            {
                ["kind"] = "blade",
                ["record"] = weapon["blade"]
            });
            Equipment.Add(new Dictionary
            {
                ["kind"] = "grip",
                ["record"] = weapon["grip"]
            });
        }
        return $"The {weapon["name"]} was taken apart.";
    }
    /// <summary>
    /// Builds a dictionary keyed by the item id as a string. For example, id 12 with quantity 3
    /// becomes "12": 3.
    /// </summary>
    private Dictionary StoredItemsRecord()
    {
        Dictionary items = new();
        foreach ((int id, int quantity) in StoredItems) items[id.ToString()] = quantity;
        return items;
    }

    /// <summary>
    /// Lists the Equipment entries that may go into storage. Fitted parts, the wielded weapon's
    /// entry, and worn armour and shields are left out.
    /// </summary>
    public List<Dictionary> Storable()
    {
        List<Dictionary> storable = [];
        // The first held weapon's "entry" is used, or an empty dictionary when it has none.
        Dictionary? wielded = Weapons().Find(Holds)?
            .GetValueOrDefault("entry", new Dictionary()).AsGodotDictionary();
        // SetParts yields (kind, slot) pairs, and a part with no "slot" key is checked as slot 0.
        HashSet<(string, int)> parts = SetParts();
        foreach (Variant value in Equipment)
        {
            Dictionary entry = value.AsGodotDictionary();
            string kind = entry["kind"].AsString();
            Dictionary record = entry["record"].AsGodotDictionary();
            // Blades and grips fitted into a weapon stay with it.
            if ((kind is "blades" or "grips")
                && parts.Contains(
                    (kind, record.GetValueOrDefault("slot", 0).AsInt32())))
                continue;
            if (wielded is not null && wielded.RecursiveEqual(entry)) continue;
            if (kind is "armour" or "shield"
                && EquippedArmour.Values.Any(
                    worn => worn.RecursiveEqual(record)))
                continue;
            storable.Add(entry);
        }
        return storable;
    }
    /// <summary>What a storage entry is called.</summary>
    public string EquipmentName(Dictionary entry)
    {
        Dictionary record = entry["record"].AsGodotDictionary();
        return entry["kind"].AsString() is "weapons" or "weapon"
            ? record["name"].AsString() : ItemName(record["id"].AsInt32());
    }
    /// <summary>Move something out of worn equipment. A weapon is stored together
    /// with its blade and grip, which leave the worn equipment with it.</summary>
    public void Store(Dictionary entry)
    {
        Equipment.Remove(entry);
        if (entry["kind"].AsString() != "weapons")
        {
            Stored.Add(entry);
            return;
        }
        Dictionary parts = entry["record"].AsGodotDictionary();
        Dictionary? blade = null, grip = null;
        // The loop walks a shallow copy because matching entries are removed from Equipment while
        // iterating.
        foreach (Variant value in Equipment.Duplicate(false))
        {
            Dictionary linked = value.AsGodotDictionary();
            Dictionary child = linked["record"].AsGodotDictionary();
            if (linked["kind"].AsString() == "blades"
                && child["slot"].AsInt32() == parts["blade"].AsInt32())
            { blade = child; Equipment.Remove(linked); }
            if (linked["kind"].AsString() == "grips"
                && child["slot"].AsInt32() == parts["grip"].AsInt32())
            { grip = child; Equipment.Remove(linked); }
        }
        // A part that was not found is stored as an empty dictionary. Gems default to an empty
        // array.
        Stored.Add(new Dictionary
        {
            ["kind"] = "weapon",
            ["record"] = new Dictionary
            {
                ["blade"] = blade ?? new Dictionary(),
                ["grip"] = grip ?? new Dictionary(),
                ["name"] = parts["name"],
                ["gems"] = parts.GetValueOrDefault("gems", new Array())
            }
        });
    }
    /// <summary>Put an entry from storage back among worn equipment.</summary>
    public void Retrieve(Dictionary entry)
    {
        // The entry returns unchanged. A weapon stored as a "weapon" entry comes back in that
        // composed form.
        Stored.Remove(entry);
        Equipment.Add(entry);
    }
    /// <summary>Move the whole stack of an item between the bag and storage.</summary>
    public void MoveItems(int id, bool store)
    {
        // The whole stack moves. For example, 5 in the bag and 2 in storage become 7 in storage,
        // and the bag's key is removed. An id absent from the source changes nothing.
        Dictionary<int, int> source = store ? Items : StoredItems,
            destination = store ? StoredItems : Items;
        if (!source.Remove(id, out int quantity)) return;
        destination[id] = destination.GetValueOrDefault(id) + quantity;
    }

    /// <summary>
    /// Categories 3 and 5 through 9 count as two-handed.
    /// </summary>
    private bool TwoHanded => Battle?.Ashley is { Category: 3 or >= 5 and <= 9 };
    public ResultsScreen? Results => _results;

    /// <summary>
    /// Returns true while the shortcut overlay is shown. A _shortcutFrames value of -1 marks it
    /// hidden.
    /// </summary>
    private bool StepShortcuts()
    {
        bool show = Input.IsActionPressed("ps_l2") && HudShown && !_lookAround
            && Battle is { Busy: false, Paused: false } && _control is { Busy: false };
        // The hide branch runs once per release, because it sets -1 and returns early after that.
        if (!show)
        {
            if (_shortcutFrames < 0) return false;
            _shortcutFrames = -1;
            DimField(0);
            Battle?.Hud?.Shortcuts(null, [], 0);
            FreezeActors(false);
            return false;
        }
        // On the first shown frame, control is halted and actors are frozen. Later frames only
        // advance the counter.
        if (_shortcutFrames < 0) { _control.Halt(); FreezeActors(true); }
        _shortcutFrames++;
        string[] names = new string[8];
        bool[] usable = new bool[8];
        for (int index = 0; index < 8; index++)
        {
            names[index] = _menu.ShortcutName(index);
            usable[index] = _menu.ShortcutUsable(index);
        }
        DimField(0.5f);
        // PSX frames are 30Hz; alternate two palettes rather than blinking at 60Hz.
        Battle?.Hud?.Shortcuts(names, usable, _shortcutFrames / 2);
        for (int index = 0; index < 8; index++)
            if (_presses.Contains(ShortcutButtons[index]) && names[index].Length > 0)
            {
                // Pressing an unusable but named shortcut plays sound 7 and leaves the overlay up.
                // A usable one closes the overlay, plays sound 5 and opens that shortcut.
                if (!usable[index]) { MenuSound(7); break; }
                _shortcutFrames = -1;
                DimField(0);
                Battle?.Hud?.Shortcuts(null, [], 0);
                MenuSound(5);
                _menu.OpenShortcut(index);
                break;
            }
        return true;
    }
    public void DimField(float amount) => _dim.Color = new Color(0, 0, 0, amount);

    /// <summary>
    /// Returns false without a living Ashley or without "results" content. The screen is built once
    /// and then reused.
    /// </summary>
    private bool OpenResults()
    {
        var ashley = Battle?.Ashley;
        if (ashley is null || !_content.Has("results")) return false;
        if (_results is null)
        {
            _results = new ResultsScreen
            {
                Name = "Results",
                Sound = MenuSound,
                StopSound = id => StopSound($"effect_{id}")
            };
            _results.Configure(_content.Disc("SMALL/RANK.DIS"), _content.Data("results"),
                _content.Has("hud_labels") ? _content.ScreenTexture("hud_labels", true) : null,
                _content.HudLettering);
            Screen.AddChild(_results);
        }
        // Fewer heals earn more Other score.
        OtherScore = Math.Min(999_999_999, OtherScore
            + Math.Max(0, 100_000 - 100 * HealCount));
        // HealCount is reset so a later opening does not charge the same heals twice.
        HealCount = 0;
        // Without a clear, the time argument is PlayFrames / 3600 rather than the best clear
        // minutes.
        long score = _results.Reckon(
            EnemyKills, WeaponAttacks, MaxChain, Clears, TimeTrials.Count,
            Clears > 0 ? BestClearMinutes : PlayFrames / 3600, StreakScore,
            OtherScore);
        // The track number comes from the current music asset name. A name that does not match or
        // does not parse yields 0.
        int track = _musicAsset.StartsWith("music_", StringComparison.Ordinal)
            && int.TryParse(_musicAsset[6..], out int number)
                ? number : 0;
        // Tracks 31–39 and 45–49 map up by 100, so music_047 becomes music_147. Every other track
        // uses music_128.
        _musicSlots["2"] = $"music_{(track is >= 45 and <= 49 || track is >= 31 and <= 39
            ? track + 100 : 128):d3}";
        PlayMusic(_musicSlots["2"], _musicLevel);
        _results.Open((int)score, MapPercent(), TitleCount,
            ashley.Strength, ashley.Intelligence, ashley.Agility);
        GD.Print($"FIELD: CONGRATULATIONS: score {score}, map {MapPercent()}%");
        return true;
    }
    /// <summary>Apply a Congratulations stat bonus: its stat code picks Strength,
    /// Intelligence, Agility, max Hit Points or max Magic Points.</summary>
    private void Gain((int Stat, int Amount) bonus)
    {
        // The codes are not in stat order: 15 maps to Intelligence and 14 to Agility. Unknown
        // codes are ignored.
        int stat = bonus.Stat switch
        {
            13 => 0,
            15 => 1,
            14 => 2,
            16 => 3,
            17 => 4,
            _ => -1
        };
        if (stat < 0) return;
        // The log shows the amount actually applied after clamping.
        GD.Print($"FIELD: CONGRATULATIONS bonus: stat {bonus.Stat} "
            + $"+{Grow(stat, bonus.Amount)}");
    }
    /// <summary>Earn stat points: stat 0..4 are Strength, Intelligence, Agility,
    /// max Hit Points and max Magic Points, each held between 0 and 999.</summary>
    public int Grow(int stat, int amount, bool fill = true)
    {
        var ashley = Battle?.Ashley;
        if (ashley is null || amount == 0) return 0;
        // The ref local starts on Strength, which stat 0 keeps. The switch below retargets it for
        // stats 1 to 4.
        ref int value = ref ashley.Strength;
        switch (stat)
        {
            case 1: value = ref ashley.Intelligence; break;
            case 2: value = ref ashley.Agility; break;
            case 3: value = ref ashley.MaxHp; break;
            case 4: value = ref ashley.MaxMp; break;
        }
        // The change is clamped so the stat stays within 0..999. For example, 995 + 10 applies 4,
        // and 3 − 10 applies −3.
        amount = Math.Clamp(amount, -value, 999 - value);
        if (amount == 0) return 0;
        value += amount;
        // A growth event tops the matching pool up by the points gained.
        if (fill && stat == 3) ashley.Hp = Math.Clamp(ashley.Hp + amount, 0, ashley.MaxHp);
        if (fill && stat == 4) ashley.Mp = Math.Clamp(ashley.Mp + amount, 0, ashley.MaxMp);
        Gains[stat] += amount;
        return amount;
    }
    /// <summary>Count a point towards the next battle ability, up to its requirement.</summary>
    public void CountAbilityPoint(bool chain)
    {
        // Flag 184 is set on every call, even when no point is counted.
        Flags[184] = 1;
        // Chain points count only once flag 130 reaches 10.
        if (chain && FlagValue(130) < 10) return;
        if (!_content.Has("battle_abilities")) return;
        Array requirements = _content.Data("battle_abilities")["requirements"].AsGodotArray();
        // Points stop at the next ability's requirement, so excess is not banked. Once every
        // ability is reclaimed, nothing is counted.
        if (AbilitiesReclaimed < requirements.Count
            && AbilityPoints < requirements[AbilitiesReclaimed].AsInt32())
            AbilityPoints++;
    }
    public bool AbilityDue()
    {
        // True once the points meet the requirement of the next unreclaimed ability.
        if (!_content.Has("battle_abilities")) return false;
        Array requirements = _content.Data("battle_abilities")["requirements"].AsGodotArray();
        return AbilitiesReclaimed < requirements.Count
            && AbilityPoints >= requirements[AbilitiesReclaimed].AsInt32();
    }
    /// <summary>The art the wielded weapon's kills have earned, or -1.</summary>
    public int ArtDue()
    {
        var ashley = Battle?.Ashley;
        // Category 0 or below has no arts. Category 10 uses column 0 through the % 10.
        if (ashley is null || ashley.Category <= 0) return -1;
        int category = ashley.Category, column = category % 10;
        int learned = ArtsLearned(category);
        if (learned >= 4) return -1;
        Array kills = _content.Data("spells")["art_kills"].AsGodotArray()[column].AsGodotArray();
        if (ArtKills[column] < kills[learned].AsInt32()) return -1;
        // Art ids run in blocks of four per category. For example, category 2 with one art learned
        // gives 184 + 4 + 1 = 189.
        return 184 + (category - 1) * 4 + learned;
    }
    private int ArtsLearned(int category)
    {
        int learned = 0;
        while (learned < 4 && Arts.Contains(184 + (category - 1) * 4 + learned)) learned++;
        return learned;
    }
    /// <summary>
    /// Counts the set bits in the low 16 bits of Titles.
    /// </summary>
    public int TitleCount => System.Numerics.BitOperations.PopCount(Titles & 0xFFFF);

    private void RecordClear()
        => Solderen.Games.Vagrant.Field.PlayRecord.RecordClear(ref BestClearMinutes, ref BestMapPercent, ref Titles, Clears, RunSaveCount,
            _clearUseTracked, PlayFrames, MapPercent(), Flags, Arts, Abilities);
    public void Attacked()
    {
        var ashley = Battle?.Ashley;
        if (ashley is null) return;
        // Category 10 is counted in slot 0. Other categories are clamped to 0..9, and the counter
        // saturates at 65535.
        int category = ashley.Category == 10 ? 0 : Math.Clamp(ashley.Category, 0, 9);
        WeaponAttacks[category] = Math.Min(65535, WeaponAttacks[category] + 1);
    }
    public void Acted(int action)
    {
        // Actions 54–140 set flag 183, and actions 184–223 set flag 185.
        if (action is >= 54 and < 141) Flags[183] = 1;
        if (action is >= 184 and < 224) Flags[185] = 1;
        // Actions below 55 leave the weapon streak intact. Any other action resets it.
        if (action < 55) return;
        _weaponStreak = 0;
        // Heal actions raise HealCount, capped at 1000, which lowers the Other score that
        // OpenResults adds.
        if (action is 77 or 96 or >= 224 and <= 227 or >= 232 and <= 235)
            HealCount = Math.Min(1000, HealCount + 1);
    }
    private void RecordKill(Combatant enemy, int action)
    {
        // Only the low three bits of the class are used, and only classes 0–5 are tallied.
        int enemyClass = enemy.Class & 7;
        if (enemyClass < 6) EnemyKills[enemyClass] = Math.Min(65535, EnemyKills[enemyClass] + 1);
        // A kill of a different class restarts the class streak at 0. Repeats raise it, up to 100.
        if (_streakClass != enemyClass) { _streakClass = enemyClass; _streakKills = 0; }
        else if (_streakKills < 100) _streakKills++;
        // The kill scores its MaxHp plus half of MaxHp for each streak step. For example, MaxHp
        // 200, class streak 4 and weapon streak 2 give 200 + 400 + 200 = 800.
        StreakScore = Math.Min(999_999_999, StreakScore + enemy.MaxHp
            + enemy.MaxHp * _streakKills / 2 + enemy.MaxHp * _weaponStreak / 2);
        // The weapon streak is updated after scoring and only for actions below 40. Changing
        // weapon category resets it instead of raising it.
        if (action >= 40 || Battle?.Ashley is not { } ashley) return;
        if (_streakCategory != ashley.Category)
        {
            _streakCategory = ashley.Category;
            _weaponStreak = 0;
            return;
        }
        if (_weaponStreak < 100) _weaponStreak++;
    }
    public string UseArt(int art) =>
        Battle is not null && _control is not null ? Battle.Art(art, _control) : "Not now.";

    public void CountKill()
    {
        var ashley = Battle?.Ashley;
        // Art kills are counted only after flag 130 reaches 10.
        if (ashley is null || FlagValue(130) < 10) return;
        int column = ashley.Category % 10;
        // Column 0 is checked against category 10's arts, matching how ArtDue treats category 10.
        int learned = ArtsLearned(column == 0 ? 10 : column);
        if (learned >= 4) return;
        Array kills = _content.Data("spells")["art_kills"].AsGodotArray()[column].AsGodotArray();
        // Kills stop at the threshold for the next art, so they do not carry over.
        if (ArtKills[column] < kills[learned].AsInt32()) ArtKills[column]++;
    }
    /// <summary>
    /// Setting this requests one reclaim check, which CheckReclaim performs when the field is idle.
    /// </summary>
    public bool ReclaimCheck
    {
        get => _reclaimCheck;
        set => _reclaimCheck = value;
    }
    private void CheckReclaim()
    {
        // The check waits while the menu is open, the battle is busy, control is lost or no player
        // exists. The request stays pending meanwhile.
        if (!_reclaimCheck || _menu.Open || Battle is not { Busy: false } || !Controlled
            || Player is not { } player)
            return;
        // The request is used up even when nothing turns out to be due.
        _reclaimCheck = false;
        int art = ArtDue();
        bool ability = AbilityDue();
        if (art < 0 && !ability) return;
        // Effect 20 plays on the player before the menu opens. The menu gets the art id, or -1,
        // and whether an ability is due.
        PlayEffect(20, player, player, false);
        _menu.OpenReclaim(art, ability);
    }
    public void ReclaimArt(int art)
    {
        // Adding an art that is already known changes nothing.
        if (!Arts.Contains(art)) Arts.Add(art);
    }
    public void ReclaimAbility(int id)
    {
        if (!Abilities.Contains(id)) Abilities.Add(id);
        // The counter advances even for a known id, so AbilityDue moves on to the next
        // requirement.
        AbilitiesReclaimed++;
        // Battle button assignments are refreshed with the updated ability list.
        Battle?.Assign(Abilities, ChainButtons, DefenseButtons);
    }
    /// <summary>Cast a spell; trap sight, platform sight and unsealing are handled
    /// here, everything else by the battle.</summary>
    public string Cast(int spell, Action? confirmed = null)
    {
        // An empty string is returned on success, and confirmed runs only then. Any other string
        // is a message to show.
        if (Battle is null || _control is null || Player is not { } player) return "Not now.";
        Dictionary action = _content.Data("spells")["actions"].AsGodotDictionary()
            .GetValueOrDefault(spell.ToString(), new Dictionary()).AsGodotDictionary();
        Array effects = action.GetValueOrDefault("effects", new Array()).AsGodotArray();
        // Only the first effect's code chooses the path. A spell without effects goes to the
        // battle.
        int effect = effects.Count > 0 ? effects[0].AsGodotDictionary()["effect"].AsInt32() : -1;
        // Trap sight pays its MP cost and shows the trap effects, hiding the HUD for each one.
        if (effect == 33)
        {
            var ashley = Battle.Ashley;
            if (ashley is null) return "Not now.";
            int cost = action["cost"].AsInt32();
            if (ashley.Mp < cost) return "Not enough MP.";
            ashley.Mp -= cost;
            foreach (FieldEffect shown in SeeTraps(action.GetValueOrDefault("visual", 0).AsInt32(), player))
                Battle.HideHudFor(shown);
            confirmed?.Invoke();
            return "";
        }
        // Platform sight checks MP, silence (status 11) and platform points before deducting MP.
        // Finding no points returns RetailMessage(0) and spends nothing.
        if (effect == 36)
        {
            var ashley = Battle.Ashley;
            if (ashley is null) return "Not now.";
            int cost = action["cost"].AsInt32();
            if (ashley.Mp < cost) return "Not enough MP.";
            if (ashley.Has(11)) return "Ashley is silenced.";
            List<Vector3> points = PlatformPoints();
            if (points.Count == 0) return RetailMessage(0);
            ashley.Mp -= cost;
            foreach (Vector3 point in points)
                Battle.HideHudFor(PlayEffect(action.GetValueOrDefault("visual", 0).AsInt32(),
                    player, null, false, -1, -1, 0, point));
            confirmed?.Invoke();
            return "";
        }
        if (effect == 39)
        {
            // Unseal receives the cost and returns an empty string on success.
            string message = Unseal(player, action["cost"].AsInt32());
            if (message.Length == 0) confirmed?.Invoke();
            return message;
        }
        return Battle.Cast(spell, _control, confirmed);
    }
}
