/*
 * Builds display data for two field-menu screens: a stat comparison for a weapon or armour piece,
 * and the rows of each Setup page. Text comes from the view's content tables by key or index, so
 * empty tables yield default labels rather than failures. SlotStats sets the candidate's values
 * beside the character's totals with it and with the piece now worn, and `_statPage` picks which
 * number list is shown. SetupPage dispatches on `_setup`, reads `_setupCommand`, `_setupKind` and
 * the pending assembly or combine fields, and finally lets `_setupNote` override the help of the
 * cursor row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Combatant = Solderen.Games.Vagrant.Battle.FieldBattleController<Solderen.Games.Vagrant.Scenes.Field.EventActor>.Combatant;

namespace Solderen.Games.Vagrant.Scenes.Field;

public sealed partial class FieldMenu : PanelContainer
{
    /// <summary>
    /// Slot 0 is the weapon, and `thing` is then an assembly holding "blade" and "grip"
    /// sub-dictionaries. Any other slot treats `thing` as the armour record itself. A missing
    /// Ashley makes all base stats 0, so the totals then show only equipment bonuses.
    /// </summary>
    private ItemMenu.Stats SlotStats(int slot, Godot.Collections.Dictionary thing)
    {
        // Without an "equip_labels" table every label list is empty and the dp/pp names fall back
        // to "DP" and "PP".
        Godot.Collections.Dictionary labels = _view.Content.Has("equip_labels")
            ? _view.Content.Data("equip_labels") : [];
        string[] pageNames = Strings("pages", labels);
        // The page index chooses the label list to match the number list picked below. Any page
        // other than 0 or 1 shows types.
        string[] types = Strings(_statPage switch { 0 => "classes", 1 => "affinities", _ => "types" }, labels);
        Combatant ashley = _view.Battle?.Ashley;
        int strength = ashley?.Strength ?? 0, intelligence = ashley?.Intelligence ?? 0, agility = ashley?.Agility ?? 0;
        string[] rows = Strings("weapon", labels), armourRows = Strings("armour", labels);

        if (slot == 0)
        {
            // A null `thing` leaves blade and grip null. The Number, Numbers and Largest helpers
            // are then handed null.
            Godot.Collections.Dictionary blade = thing?.GetValueOrDefault("blade", new Godot.Collections.Dictionary()).AsGodotDictionary(),
                grip = thing?.GetValueOrDefault("grip", new Godot.Collections.Dictionary()).AsGodotDictionary();
            Godot.Collections.Dictionary wornWeapon = Worn(0),
                wornBlade = wornWeapon?.GetValueOrDefault("blade", new Godot.Collections.Dictionary()).AsGodotDictionary(),
                wornGrip = wornWeapon?.GetValueOrDefault("grip", new Godot.Collections.Dictionary()).AsGodotDictionary();
            // Classes and affinities come from the blade, but types come from the grip. The counts
            // 6, 7 and 3 are the lengths asked for on each page; the types are damage types 1-3.
            int[] weaponTypes = _statPage switch { 0 => Numbers(blade, "classes", 6), 1 => Numbers(blade, "affinities", 7), _ => Numbers(grip, "types", 4)[1..] };
            Godot.Collections.Array jumps = blade?.GetValueOrDefault("range", new Godot.Collections.Array()).AsGodotArray(),
                wornJumps = wornBlade?.GetValueOrDefault("range", new Godot.Collections.Array()).AsGodotArray();
            int reach = ashley?.Reach ?? 0;
            // The equipped-armour entry under key -1 adds its stat bonus to both the "after" and
            // the "wielded" totals, so the weapon comparison includes it on both sides.
            Godot.Collections.Dictionary armour = _view.EquippedArmour.GetValueOrDefault(-1);
            // Each row holds the label, the candidate's own value, the character's total with the
            // candidate, and the total with the worn weapon. The number of rows follows the label
            // list, and every index past 3 repeats the agility row.
            var rangeRows = new (string Label, int Current, int After, int Wielded)[rows.Length];
            for (int i = 0; i < rows.Length; i++)
                rangeRows[i] = i switch
                {
                    0 => (rows[i], Largest(jumps), Largest(jumps) + reach, Largest(wornJumps) + reach),
                    1 => (rows[i], Number(blade, "cost"), Number(blade, "cost"), Number(wornBlade, "cost")),
                    2 => (rows[i], Number(blade, "strength", grip), strength + Number(armour, "strength") + Number(blade, "strength", grip), strength + Number(armour, "strength") + Number(wornBlade, "strength", wornGrip)),
                    3 => (rows[i], Number(blade, "intelligence", grip), intelligence + Number(armour, "intelligence") + Number(blade, "intelligence", grip), intelligence + Number(armour, "intelligence") + Number(wornBlade, "intelligence", wornGrip)),
                    _ => (rows[i], Number(blade, "agility", grip), agility + Number(armour, "agility") + Number(blade, "agility", grip), agility + Number(armour, "agility") + Number(wornBlade, "agility", wornGrip))
                };
            int dp = Number(blade, "dp"), dpMax = Number(blade, "max_dp"), pp = Number(blade, "pp"), ppMax = Number(blade, "max_pp");
            // The final true marks these stats as a weapon's, and the armour branch passes false.
            return new(dp, dpMax, pp, ppMax, labels.GetValueOrDefault("dp", "DP").AsString(), labels.GetValueOrDefault("pp", "PP").AsString(),
                _statPage, pageNames, types, weaponTypes, labels.GetValueOrDefault("org_eqp", "").AsString(), rangeRows, true);
        }

        // Armour keeps its class, affinity and type lists on the record itself. The type list
        // drops its first entry, the same way as the grip's.
        int[] armourTypes = _statPage switch { 0 => Numbers(thing, "classes", 6), 1 => Numbers(thing, "affinities", 7), _ => Numbers(thing, "types", 4)[1..] };
        Godot.Collections.Dictionary worn = Worn(slot);
        // Slot 7 gets no accessory bonus, and every other slot passes the key -1 entry on to
        // Bonus.
        Godot.Collections.Dictionary wornAccessory = slot == 7 ? null : _view.EquippedArmour.GetValueOrDefault(-1);
        var armourRowsOut = new (string Label, int Current, int After, int Wielded)[armourRows.Length];
        string[] keys = ["strength", "intelligence", "agility"];
        int[] current = [strength, intelligence, agility];
        // The loop stops at the shorter of the label list and the three stat keys. Any further
        // label rows keep their default values.
        for (int i = 0; i < armourRows.Length && i < keys.Length; i++)
            armourRowsOut[i] = (armourRows[i], Number(thing, keys[i]), current[i] + Bonus(keys[i], thing, labels, wornAccessory), current[i] + Bonus(keys[i], worn, labels, wornAccessory));
        int adp = Number(thing, "dp"), admax = Number(thing, "max_dp"), app = Number(thing, "pp"), appmax = Number(thing, "max_pp");
        return new(adp, admax, app, appmax, labels.GetValueOrDefault("dp", "DP").AsString(), labels.GetValueOrDefault("pp", "PP").AsString(), _statPage, pageNames, types, armourTypes,
            labels.GetValueOrDefault("org_eqp", "").AsString(), armourRowsOut, false);
    }

    /// <summary>
    /// Entries come from the "setup_menu" list, and `values` go into the chosen entry. A missing
    /// table gives an empty list to look up in.
    /// </summary>
    private string SetupString(int index, params string[] values) => SystemBox.Entry(_view.Content.Has("setup_menu")
        ? _view.Content.Data("setup_menu")["list"].AsGodotArray() : [], index, values);

    /// <summary>
    /// Commands 0, 4 and 5 can be used only at a workshop.
    /// </summary>
    private bool SetupGreyed(int command) => (command is 0 or 4 or 5) && !_view.Workshop;

    /// <summary>
    /// Kind 0 lists weapons. Any other kind lists gem holders that carry a "shield" key.
    /// </summary>
    private List<Godot.Collections.Dictionary> SetupHolders() => _setupKind == 0
        ? _view.Weapons()
        : GemHolders().FindAll(h => h.ContainsKey("shield"));

    // Rows of the open Setup page: its columns (menu name first)
    // and the available selections.
    private (List<string> Cells, List<ItemMenu.Row> Items, bool Pick) SetupPage()
    {
        // `picks` becomes true only on the pages that list items to choose from.
        List<ItemMenu.Row> rows = [];
        List<string> cells = [SetupString(0)];
        bool picks = false;
        switch (_setup)
        {
            case 0: // the menu
                // Command i uses string 1+2i as its name and 2+2i as its help. A command greyed
                // away from the workshop shows string 50 instead, with both row flags set.
                for (int i = 0; i < 6; i++)
                    rows.Add(SetupGreyed(i)
                        ? new(SetupString(1 + 2 * i), -1, -1, SetupString(50),
                            0, true, true, 0)
                        : new(SetupString(1 + 2 * i), -1, -1, SetupString(2 + 2 * i), 0, false, false, 0));
                break;
            // This is the command's sub-menu: the title gains the command name, and command 1 has
            // its own help strings (29, 31) while others use 37 and 38.
            case 1:
                cells.Add(SetupString(1 + 2 * _setupCommand));
                rows.Add(new(SetupString(28), -1, -1, SetupString(_setupCommand == 1 ? 29 : 37),
                    0, false, false, 0));
                rows.Add(new(SetupString(30), -1, -1, SetupString(_setupCommand == 1 ? 31 : 38),
                    0, false, false, 0));
                break;
            case 2: // the list named by _setupKind: weapons or
                // the armour that has a shield
                picks = true;
                // The header index depends on command and kind. For example, command 2 with kind 1
                // uses string 42, and commands other than 1 or 2 use string 7.
                List<string> chosen = [SetupString(_setupCommand switch
                {
                    1 => 32 + _setupKind,
                    2 => 41 + _setupKind,
                    _ => 7
                })];
                cells = chosen;
                foreach (Godot.Collections.Dictionary holder in SetupHolders())
                {
                    ItemMenu.Row row = holder.ContainsKey("shield")
                        ? ArmourRow(holder["entry"].AsGodotDictionary()["record"].AsGodotDictionary())
                        : WeaponRow(holder);
                    if (_setupCommand == 1)
                    {
                        // For command 1 a holder with no free gem slots is greyed. Otherwise its
                        // help states the count: kind 1 with 2 free slots reads string 60 filled
                        // with "2".
                        int free = FieldView.GemSlots(holder);
                        row = free != 0
                            ? row with
                            {
                                Help = SetupString(58 + 2 * _setupKind, free.ToString()),
                                Caution = true
                            }
                            : row with { Help = SetupString(59 + 2 * _setupKind), Greyed = true, Caution = true };
                    }
                    else row = row with { Help = SetupString(_setupCommand == 3 ? 23 : 26 + _setupKind) };
                    rows.Add(row);
                }
                break;
            case 3: // the gems
                picks = true;
                cells = [SetupString(32 + _setupKind)];
                foreach (Godot.Collections.Dictionary gem in _view.Gems())
                {
                    // Each gem row draws its name, icon, help and material from a bag entry built
                    // around the gem's record.
                    GadgetBag.Entry entry = _view.BagEntry(new() { ["kind"] = "gem", ["record"] = gem["record"] });
                    rows.Add(new(entry.Name, -1, entry.Icon, entry.Help, entry.Material, false, false, 0));
                }
                break;
            case 4:
                // Command 4 shows a fixed two-choice confirmation, and the other commands fall
                // through to the kind-dependent version below.
                if (_setupCommand == 4)
                {
                    cells.Add(SetupString(9));
                    foreach (int n in new[] { 34, 35 })
                        rows.Add(new(SetupString(n), -1, -1, SetupString(45), 0, false, true, 0));
                    break;
                }
                cells = [SetupString(41 + _setupKind)];
                bool held = _setupTarget != null && _setupKind == 0 && _view.Holds(_setupTarget);
                // Weapons get help 40 when the view holds the target and 39 when it does not.
                // Other kinds always get 43, and `held` needs a non-null target.
                string help = SetupString(_setupKind == 0 ? held ? 40 : 39 : 43);
                rows.Add(new(SetupString(34), -1, -1, help, 0, false, true, 0));
                rows.Add(new(SetupString(35), -1, -1, help, 0, false, true, 0));
                break;
            // This page has a title and no rows.
            case 5:
                cells.Add(SetupString(9));
                break;
            case 6:
                // `Chest` is used here as a string index as well as a page value.
                cells.Add(SetupString(Chest));
                for (int i = 0; i < 3; i++)
                    rows.Add(new(SetupString(70 + i), -1, -1, SetupString(73 + i), 0, false, false, 0));
                break;
            case 7:
            case 8:
                picks = true;
                cells = [SetupString(82 + _setupKind)];
                foreach (Godot.Collections.Dictionary record in CombineList())
                {
                    Godot.Collections.Dictionary thing = record["record"].AsGodotDictionary();
                    GadgetBag.Entry entry = _view.BagEntry(record);
                    bool broken = !_view.Works(thing);
                    // Entries in an assembly get badge 2 when the view holds that assembly and 1
                    // when it does not. Other records take the view's own badge.
                    int badge = record.ContainsKey("assembly") ? _view.Holds(record["assembly"].AsGodotDictionary()) ? 2 : 1 : _view.Badge(record);
                    // Records that fail Works get the 20+kind help with both flags set, and the
                    // rest get 76+kind.
                    rows.Add(new(entry.Name, -1, entry.Icon, SetupString(broken ? 20 + _setupKind : 76 + _setupKind),
                        entry.Material, broken, broken, badge));
                }
                break;
            case 9:
                cells = [SetupString(79 + _setupKind), _combineResult == null ? "" : _view.EquipmentName(_combineResult)];
                // The confirmation is cautioned when either picked record has a badge or belongs
                // to an assembly. Otherwise its help text is empty.
                bool unsettled = _combining != null && (_view.Badge(_combining) != 0
                        || _combining.ContainsKey("assembly"))
                    || _combineSecond != null && (_view.Badge(_combineSecond) != 0
                        || _combineSecond.ContainsKey("assembly"));
                foreach (int n in new[] { 34, 35, 85 })
                    rows.Add(new(SetupString(n), -1, -1, unsettled ? SetupString(86) : "",
                        0, false, unsettled, 0));
                break;
            // This is the assembly page: a blade row, a grip row, then one row per gem slot. Empty
            // parts show their placeholder string (14, 15, 16) with icon and material -1.
            case 10:
                cells = [SetupString(62)];
                foreach ((Godot.Collections.Dictionary part, int header, int helpEntry) in new (Godot.Collections.Dictionary, int, int)[]
                         { (_blade, 14, 54), (_grip, 15, 55) })
                {
                    GadgetBag.Entry? entry = part != null ? _view.BagEntry(part) : null;
                    rows.Add(new(entry?.Name ?? SetupString(header), -1,
                        entry?.Icon ?? -1, SetupString(helpEntry), entry?.Material ?? -1, false, false, 0));
                }
                foreach (Godot.Collections.Dictionary assembled in _assemblyGems)
                {
                    GadgetBag.Entry? gem = assembled != null ? _view.BagEntry(assembled) : null;
                    rows.Add(new(gem?.Name ?? SetupString(16), -1,
                        gem?.Icon ?? -1, SetupString(56),
                        gem?.Material ?? -1, false, false, 0));
                }
                // The closing row's first flag is set while the blade or the grip is still
                // missing.
                rows.Add(new(NameString(9), -1, -1, SetupString(57), 0, _blade == null || _grip == null, false, 0));
                break;
            case Chest:
            case Reclaim:
            case 13:
                cells = [SetupString(_setup == Chest ? 63 : _setup == Reclaim ? 65 : 67)];
                picks = true;
                // Page 13 lists gems, and the other two list parts, with the Reclaim page asking
                // Parts for its variant.
                foreach (Godot.Collections.Dictionary entry in _setup == 13
                    ? _view.Gems()
                    : _view.Parts(null, false, _setup == Reclaim))
                {
                    // Gems already placed in the assembly are skipped. Null slots never match
                    // because `?.` yields null, which is not true.
                    if (_setup == 13 && _assemblyGems.Exists(g => g?.RecursiveEqual(entry) == true))
                        continue;
                    GadgetBag.Entry choice = _view.BagEntry(entry);
                    bool broken = _setup == Chest
                        && !_view.Works(entry["record"].AsGodotDictionary());
                    // A candidate fails only against a part already chosen: a blade must fit the
                    // chosen grip, and a grip must let the chosen blade fit it. Page 13 never
                    // fails this check.
                    bool below = _setup == Chest ? _grip == null || FieldView.Fits(entry, _grip)
                        : _setup != Reclaim || _blade == null || FieldView.Fits(_blade, entry);
                    // The help order is: broken (20) first, then not fitting (19 for blades, 18
                    // for grips), then the page's normal help (64, 66, 68). Either problem sets
                    // both flags.
                    rows.Add(new(choice.Name, -1, choice.Icon,
                        SetupString(broken ? 20 : !below ? _setup == Chest ? 19 : 18
                            : _setup == Chest ? 64 : _setup == Reclaim ? 66 : 68), choice.Material,
                        broken || !below, broken || !below, 0));
                }
                break;
            case 14:
                cells = [SetupString(62)];
                foreach (int n in new[] { 34, 35, 36 })
                    rows.Add(new(SetupString(n), -1, -1, SetupString(69), 0, false, true, 0));
                break;
        }
        // A pending note replaces the help of the row under the cursor and clears its caution. If
        // the cursor is past the last row, or there are no rows, the note is not shown.
        if (_setupNote.Length > 0 && _setupCursor < rows.Count)
        {
            rows[_setupCursor] = rows[_setupCursor] with
            {
                Help = _setupNote,
                Caution = false
            };
        }
        return (cells, rows, picks);
    }
}
