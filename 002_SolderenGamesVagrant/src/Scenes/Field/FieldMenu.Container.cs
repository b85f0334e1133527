/*
 * Runs the storage-container screen as a staged state machine in `_boxStage`, and opens the menu
 * directly from battle shortcuts. Each call of `StepContainer` reads one frame of input for the
 * current stage, and `DrawContainer` renders that same stage through `_items`. `ContainerList`
 * fills `_boxEntries` with equipment dictionaries followed by integer item ids. `_pending` stores
 * indices into `_boxEntries`, so any removal from that list must shift those indices. The
 * remaining helpers build `ItemMenu.Row` values for bag categories, equipment slots and slot
 * candidates, using `_view.BagEntry` for names, icons and help text.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Solderen.Games.Vagrant.Scenes.Field;

public sealed partial class FieldMenu : PanelContainer
{
    /// <summary>
    /// Builds the list row for one container entry, which is either an int item id or an equipment
    /// dictionary.
    /// </summary>
    private ItemMenu.Row BoxRow(Variant thing)
    {
        if (thing.VariantType == Variant.Type.Int)
        {
            // The count comes from the side being moved from: bag items when storing, stored items
            // when retrieving. An absent id gives 0.
            int item = thing.AsInt32(), count = (_storing ? _view.Items : _view.StoredItems).GetValueOrDefault(item);
            var stack = _view.BagEntry(new() { ["kind"] = "item", ["id"] = item, ["count"] = count });
            // Item stacks show a count but no icon (-1), material 0 and no badge.
            return new(stack.Name, count, -1, stack.Help, 0, false, false, 0);
        }
        var entry = thing.AsGodotDictionary();
        string kind = entry["kind"].AsString();
        // A weapon entry is matched back to a live weapon by deep comparison of its "entry"
        // dictionary. If nothing matches, it falls through to the generic equipment path below.
        if (kind is "weapons") foreach (var candidate in _view.Weapons()) if (candidate["entry"].AsGodotDictionary().RecursiveEqual(entry))
        {
            var row = WeaponRow(candidate);
            row = row with { Badge = _storing && _view.Holds(candidate) ? 2 : 0 };
            return row;
        }
        var piece = entry["record"].AsGodotDictionary();
        // Plural container kinds "blades" and "grips" become the singular kind `BagEntry`
        // receives; any other kind passes through unchanged.
        var stored = _view.BagEntry(new() { ["kind"] = kind switch { "blades" => "blade", "grips" => "grip", _ => kind }, ["record"] = piece });
        // Equipment passes -1 as its count, so no count is shown. A badge appears only while
        // storing.
        return new(_view.EquipmentName(entry), -1, stored.Icon, stored.Help, stored.Material, false, false, _storing ? _view.Badge(entry) : 0);
    }
    private ItemMenu.Container BoxView((string Where, string Count, string Slash, int Confirm)? confirm = default, string empty = "")
    {
        var data = BoxData;
        // Returns the string array under a key, or an empty array when the key is missing.
        string[] Words(string key) => data.GetValueOrDefault(key, new Godot.Collections.Array()).AsStringArray();
        var Limit = data.GetValueOrDefault("limits", new Godot.Collections.Array()).AsGodotArray();
        // Seven category limits are read. Extra entries in "limits" are ignored, and missing ones
        // stay 0.
        int[] box = new int[7];
        for (int category = 0; category < 7 && category < Limit.Count; category++)
            box[category] = Limit[category].AsInt32();
        return new(Words("categories"), BoxCounts(true), GadgetBag.Limits, BoxCounts(false), box, data.GetValueOrDefault("bag", "").AsString(), data.GetValueOrDefault("container", "").AsString(), data.GetValueOrDefault("slash", "/").AsString(),
            data.GetValueOrDefault("ok", "OK").AsString(), Words("buttons"), confirm, empty);
    }
    /// <summary>
    /// Returns false only when the menu has just closed. Stages are: -1 the entry prompt, -2 a
    /// timed wait, 0 the top menu, 1 list browsing (the fall-through), 2 confirmation, 3 the save
    /// prompt.
    /// </summary>
    private bool StepContainer(Func<string, bool> pressed, int step)
    {
        if (_boxStage == -1)
        {
            // Two-choice prompt: any step flips the cursor between 0 and 1.
            if (step != 0) { _cursor = 1 - _cursor; _view.MenuSound(4); }
            // Yes (cursor 0) starts the wait stage with `_boxAccess` counting from 0.
            if (pressed("ps_circle") && _cursor == 0) { _view.MenuSound(5); _boxStage = -2; _boxAccess = 0; _items.Enter(); _items.ShowAshley(null, ""); _view.SystemBox.Text = ""; }
            else if (pressed("ps_circle") || pressed("ps_triangle") || pressed("ps_cross")) { _view.MenuSound(6); _view.SystemBox.Text = ""; Show(false); return false; }
            return true;
        }
        // Each call adds one to the counter. The 246th call moves to the top menu.
        if (_boxStage == -2) { if (++_boxAccess >= 246) { _boxStage = 0; _cursor = 0; } return true; }
        if (_boxStage == 3)
        {
            if (step != 0) { _cursor = 1 - _cursor; _view.MenuSound(4); }
            // Choosing yes opens the save screen but stays in stage 3. Choosing no, or cancelling,
            // closes the menu.
            if (pressed("ps_circle") && _cursor == 0) { _view.MenuSound(5); _cards.OpenSave(_view.ContainerLocation, false); }
            else if (pressed("ps_circle") || pressed("ps_triangle") || pressed("ps_cross")) { _view.MenuSound(6); Show(false); return false; }
            return true;
        }
        if (_boxStage == 0)
        {
            // Wraps over the three top entries; for example, step -1 from 0 gives (0-1+3)%3 = 2.
            if (step != 0) _cursor = (_cursor + step + 3) % 3;
            if (pressed("ps_circle"))
            {
                if (_cursor == 2) { LeaveContainer(); return true; }
                // Cursor 1 means storing and cursor 0 means retrieving. Browsing starts on
                // category 7, the pending list. Tab 0 lists bag contents and tab 1 lists stored
                // contents.
                _storing = _cursor == 1; _boxStage = 1; _boxCategory = 7; _boxAction = -1; _pending.Clear(); _boxEntries.Clear();
                _boxEntries.AddRange(ContainerList(_storing ? 0 : 1)); _cursor = 0;
            }
            else if (pressed("ps_triangle") || pressed("ps_cross")) LeaveContainer();
            return true;
        }
        if (_boxStage == 2)
        {
            // `_boxConfirm` 0 is yes and 1 is no.
            if (step != 0) _boxConfirm = 1 - _boxConfirm;
            if (pressed("ps_circle") && _boxConfirm == 0)
            {
                // Applies every pending move in list order. `_boxEntries` is not pruned here; it
                // is rebuilt the next time stage 0 starts a browse.
                foreach (int index in _pending)
                {
                    var thing = _boxEntries[index];
                    if (thing.VariantType == Variant.Type.Int) _view.MoveItems(thing.AsInt32(), _storing);
                    else if (_storing) _view.Store(thing.AsGodotDictionary()); else _view.Retrieve(thing.AsGodotDictionary());
                }
                // The top-menu cursor returns to the option just used.
                _pending.Clear(); _boxStage = 0; _cursor = _storing ? 1 : 0;
            }
            else if (pressed("ps_circle") || pressed("ps_cross") || pressed("ps_triangle")) _boxStage = 1;
            return true;
        }
        // Candidates are indices into `_boxEntries`. On the pending tab they are a copy of
        // `_pending`.
        var candidates = _boxCategory == 7 ? new List<int>(_pending) : BoxCandidates(_boxCategory);
        // A non-negative `_boxAction` means the three-choice action submenu is open.
        if (_boxAction >= 0)
        {
            if (step != 0) { _boxAction = (_boxAction + step + 3) % 3; _boxRefusal = ""; _view.MenuSound(4); }
            if (pressed("ps_triangle") || pressed("ps_cross")) { _boxAction = -1; _boxRefusal = ""; _view.MenuSound(6); }
            else if (pressed("ps_circle") && candidates.Count > 0)
            {
                // Clamps the cursor to the last candidate in case the list shrank.
                int box = candidates[Math.Min(_cursor, candidates.Count - 1)];
                var thing = _boxEntries[box];
                if (_boxAction == 1)
                {
                    // `BoxDiscard` returns refusal text; an empty string means the discard went
                    // through.
                    _boxRefusal = BoxDiscard(thing); _view.MenuSound(_boxRefusal.Length > 0 ? 7 : 28);
                    if (_boxRefusal.Length > 0) return true;
                    // Equipment entries are always removed after a discard. Item stacks are
                    // removed only when the source count has reached 0.
                    if (thing.VariantType != Variant.Type.Int || (_storing ? _view.Items : _view.StoredItems).GetValueOrDefault(thing.AsInt32()) == 0)
                    {
                        _boxEntries.RemoveAt(box);
                        // Shifts pending indices above the removed entry; for example, removing
                        // index 3 turns pending [1,4,5] into [1,3,4].
                        for (int i = 0; i < _pending.Count; i++) if (_pending[i] > box) _pending[i]--;
                    }
                }
                else { _view.MenuSound(5); if (_boxAction == 0) _pending.Add(box); }
                // Recounts after the change. `Max` keeps the cursor at 0 when the list is empty,
                // where `Min` alone would give -1.
                _boxAction = -1; _cursor = Math.Max(0, Math.Min(_cursor, BoxCandidates(_boxCategory).Count - 1));
            }
            return true;
        }
        // Right or R1 adds one and left or L1 subtracts one, so pressing both together cancels
        // out.
        int change = (pressed("ps_right") || pressed("ps_r1") ? 1 : 0) - (pressed("ps_left") || pressed("ps_l1") ? 1 : 0);
        // Eight tabs wrap around; for example, (7+1+8)%8 = 0.
        if (change != 0) { _boxCategory = (_boxCategory + change + 8) % 8; _cursor = 0; }
        if (candidates.Count > 0 && step != 0) _cursor = (_cursor + step + candidates.Count) % candidates.Count;
        if (pressed("ps_circle") && candidates.Count > 0)
        {
            // On the pending tab, confirm removes the entry under the cursor from the queue.
            if (_boxCategory == 7) { _pending.RemoveAt(Math.Min(_cursor, candidates.Count - 1)); _cursor = Math.Max(0, Math.Min(_cursor, _pending.Count - 1)); }
            else { _boxAction = 0; _boxRefusal = ""; }
        }
        else if (pressed("ps_triangle")) { _pending.Clear(); _boxStage = 0; _cursor = _storing ? 1 : 0; }
        else if (pressed("ps_cross"))
        {
            // Cancel goes to confirmation only if something is queued; otherwise it returns to the
            // top menu.
            if (_pending.Count > 0) { _boxStage = 2; _boxConfirm = 0; }
            else { _boxStage = 0; _cursor = _storing ? 1 : 0; }
        }
        return true;
    }
    /// <summary>
    /// Leaving always passes through the save prompt.
    /// </summary>
    private void LeaveContainer() { _view.MenuSound(5); _boxStage = 3; _cursor = 0; }
    private void DrawContainer()
    {
        if (_boxStage is -2 or 3)
        {
            // The wait stage shows the container header above manual text.
            if (_boxStage == -2) { _items.SetHeader(BoxString(0), CardString(ManualLines)); return; }
            _items.SetHeader(BoxString(0), CheckString(4), [new(CheckString(1), -1, -1, ""), new(CheckString(2), -1, -1, "")], _cursor); return;
        }
        if (_boxStage == 0)
        {
            var top = new List<ItemMenu.Row> { new(BoxString(Reclaim), -1, -1, BoxString(13)), new(BoxString(14), -1, -1, BoxString(15)), new(BoxView().Ok, -1, -1, BoxString(1)) };
            _items.SetContainerTop(BoxString(0), top, _cursor, BoxView()); return;
        }
        // Counts and limits depend on the direction: bag limits when storing, container limits
        // when retrieving.
        int[] counts = BoxCounts(_storing), limits = _storing ? GadgetBag.Limits : BoxView().BoxLimits;
        if (_boxStage == 2)
        {
            var pending = _pending.ConvertAll(index => BoxRow(_boxEntries[index]));
            // Pending size is shown against the category-6 limit, right-aligned to width 3 (e.g.
            // "2/ 40"). `TrimStart` strips leading 'G' characters from the two labels.
            _items.SetContainerList(BoxString(_storing ? 17 : 16), 7, BoxString(_storing ? 26 : 25), $"{_pending.Count}/{limits[6],3}", pending, 0, BoxView((BoxString(_storing ? Chest : Container), BoxString(8).TrimStart('G'), BoxString(9).TrimStart('G'), _boxConfirm))); return;
        }
        if (_boxCategory == 7)
        {
            var rows = _pending.ConvertAll(index => BoxRow(_boxEntries[index]));
            _items.SetContainerList(BoxString(_storing ? 17 : 16), 7, BoxString(_storing ? 26 : 25), $"{_pending.Count}/{limits[6],3}", rows, _cursor, BoxView(empty: BoxString(_storing ? 30 : 29))); return;
        }
        var candidates = BoxCandidates(_boxCategory);
        // Category headings use text entries 18 to 24 for categories 0 to 6. The action list is
        // passed only while the submenu is open.
        _items.SetContainerList(BoxString(_storing ? 17 : 16), _boxCategory, BoxString(18 + _boxCategory), $"{counts[_boxCategory]}/{limits[_boxCategory],3}", candidates.ConvertAll(index => BoxRow(_boxEntries[index])), _cursor,
            BoxView(empty: BoxString(_storing ? 28 : 27)), _boxAction >= 0 ? BoxActions() : null, Math.Max(0, _boxAction));
    }
    /// <summary>
    /// Equipment comes first in source order, followed by item ids sorted ascending, so list
    /// indices stay stable until an entry is removed.
    /// </summary>
    private List<Variant> ContainerList(int tab)
    {
        var rows = new List<Variant>();
        if (tab == 0) foreach (var piece in _view.Storable()) rows.Add(piece);
        else foreach (var piece in _view.Stored) rows.Add(piece);
        var indices = new List<int>(tab == 0 ? _view.Items.Keys : _view.StoredItems.Keys);
        indices.Sort(); foreach (int index in indices) rows.Add(index);
        return rows;
    }
    /// <summary>
    /// Resets per-opening state on both open and close.
    /// </summary>
    public void Show(bool open)
    {
        Visible = open;
        // Undims the field only if this menu was opened as a shortcut; the flag is checked before
        // it is cleared.
        if (_shortcut) _view.DimField(0);
        _shortcut = false;
        _itemAction = -1;
        _actionRefusal = "";
        _setup = -1;
        _setupTarget = null;
        _view.Battle?.CoverHud(open, false, false);
        _page = -1;
        _note = "";
        RefreshPage();
    }
    /// <summary>
    /// Commands 0 and 3 use battle-text menu rows 3 and 1, falling back to `Rows` in upper case.
    /// Commands 1 and 2 use the first word of ability string 3 or 0. Commands 4 and up map through
    /// `ShortcutClasses` to magic string class*3, giving "" when that class has no spells.
    /// </summary>
    public string ShortcutName(int command)
    {
        var names = _view.Content.Has("battle_text") ? _view.Content.Data("battle_text")["menu"].AsGodotArray() : new Godot.Collections.Array();
        string Name(int row) => row < names.Count ? names[row].AsGodotDictionary()["text"].AsString() : Rows[row].ToUpperInvariant();
        if (command == 0) return Name(3);
        if (command == 3) return Name(1);
        if (command is >= 1 and <= 2)
        {
            if (!_view.Content.Has("battle_abilities")) return command == 1 ? "DEFENSE" : "CHAIN";
            var strings = _view.Content.Data("battle_abilities")["strings"].AsGodotArray();
            int entry = command == 1 ? 3 : 0;
            return entry < strings.Count ? strings[entry].AsGodotDictionary()["text"].AsString().Split(' ')[0] : "";
        }
        if (!_view.Content.Has("magic_menu") || ClassSpells(ShortcutClasses[command - 4]).Count == 0) return "";
        var magic = _view.Content.Data("magic_menu")["strings"].AsGodotArray();
        int index = ShortcutClasses[command - 4] * 3;
        return index < magic.Count ? magic[index].AsGodotDictionary()["text"].AsString().Split(' ')[0] : "";
    }
    /// <summary>
    /// For magic commands, a non-empty name is what makes the shortcut usable.
    /// </summary>
    public bool ShortcutUsable(int command) => command switch
    {
        0 => true,
        1 or 2 => Usable(Abilities),
        3 => Usable(Arts) && _view.Battle?.Drawn == true,
        _ => ShortcutName(command).Length > 0
    };
    public bool OpenShortcut(int command)
    {
        if (!ShortcutUsable(command)) return false;
        // `_shortcut` must be set after `Show(true)`, because `Show` clears it.
        Show(true); _shortcut = true; _cursor = 0; _topic = -1; _area = 0; _abilityKind = -1;
        if (command == 0) { _page = Items; _category = Data; _items.Enter(); _items.ShowAshley(_view.Player, (_view.Battle?.Ashley?.BattleSet ?? "battle") + "_1"); }
        else
        {
            if (command is >= 1 and <= 2) { _page = Abilities; _cursor = command == 1 ? 1 : 0; }
            else if (command == 3) { _page = Arts; _artsCategory = Math.Max(1, _view.Battle?.Ashley?.Category ?? 1); _artsCategories = false; }
            else { _page = 0; _magicClass = ShortcutClasses[command - 4]; }
            // Every command except the item page covers the battle HUD and dims the field to half.
            _view.Battle?.CoverHud(true, true, true);
            _view.DimField(0.5f);
        }
        RefreshPage();
        return true;
    }
    /// <summary>
    /// Rows 3, 4, 6, 7 and 8 are always usable. The others depend on content, the scene value,
    /// known spells or flag 181, arts, or abilities.
    /// </summary>
    private bool Usable(int row) => row is 3 or 4 or 6 or 7 or 8
        || (row == 9 && _view.Content.Has("manual")) || (row == 5 && _view.Document.GetValueOrDefault("scene", -1).AsInt32() > 0)
        || (row == 0 && (_view.Spells.Count > 0 || _view.Flags[181] != 0)) || (row == Arts && _view.Arts.Count > 0) || (row == 2 && _view.Abilities.Count > 0);
    private List<ItemMenu.Row> CategoryRows()
    {
        var rows = new List<ItemMenu.Row>();
        var strings = _view.Content.Has("item_menu") ? _view.Content.Data("item_menu")["strings"].AsGodotArray() : new Godot.Collections.Array();
        // Category 7 shows two fixed text rows instead of bag contents.
        if (_category == 7)
        {
            rows.Add(new(SystemBox.Entry(strings, 8), -1, -1, SystemBox.Entry(strings, 9)));
            rows.Add(new(SystemBox.Entry(strings, 10), -1, -1, SystemBox.Entry(strings, 11)));
            return rows;
        }
        if (_category == 6)
            foreach (int id in Consumables())
            {
                var stack = _view.BagEntry(new() { ["kind"] = "item", ["id"] = id, ["count"] = _view.Items[id] });
                rows.Add(new(stack.Name, stack.Count, -1, stack.Help));
            }
        else if (_category == 0) foreach (var weapon in _view.Weapons()) { var row = WeaponRow(weapon); row = row with { Badge = _view.Holds(weapon) ? 2 : 0 }; rows.Add(row); }
        else foreach (var record in CategoryEntries())
        {
            // The plural kind is singularised by trimming trailing 's', e.g. "shields" becomes
            // "shield".
            var stack = _view.BagEntry(new() { ["kind"] = record["kind"].AsString().TrimEnd('s'), ["record"] = record["record"] });
            rows.Add(new(stack.Name, -1, stack.Icon, stack.Help, stack.Material, false, false, _view.Badge(record)));
        }
        return rows;
    }
    private List<Godot.Collections.Dictionary> CategoryEntries()
    {
        var entries = new List<Godot.Collections.Dictionary>();
        // Keeps equipment whose kind maps to the current category.
        foreach (var piece in _view.Equipment) if (FieldView.BagCategory(piece.AsGodotDictionary()["kind"].AsString()) == _category) entries.Add(piece.AsGodotDictionary());
        return entries;
    }
    /// <summary>
    /// Only name, blade and gems (empty if absent) go into the record used for display.
    /// </summary>
    private ItemMenu.Row WeaponRow(Godot.Collections.Dictionary weapon) { var entry = _view.BagEntry(new() { ["kind"] = "weapon", ["record"] = new Godot.Collections.Dictionary { ["name"] = weapon["name"], ["blade"] = weapon["blade"], ["gems"] = weapon.GetValueOrDefault("gems", new Godot.Collections.Array()) } }); return new(entry.Name, -1, entry.Icon, entry.Help, entry.Material); }
    private ItemMenu.Row ArmourRow(Godot.Collections.Dictionary record)
    {
        int id = record.GetValueOrDefault("id", 0).AsInt32();
        // Ids 127–142 display as shields, the same range slot 1 accepts in `SlotCandidates`.
        var entry = _view.BagEntry(new() { ["kind"] = id is >= 127 and <= 142 ? "shield" : "armour", ["record"] = record });
        return new(entry.Name, -1, entry.Icon, entry.Help, entry.Material);
    }
    private ItemMenu.Row SlotRow(int slot)
    {
        var strings = _view.Content.Has("item_menu") ? _view.Content.Data("item_menu")["strings"].AsGodotArray() : new Godot.Collections.Array();
        // Slot 0 shows the held weapon. Other slots read `EquippedArmour` by limb, and an empty
        // dictionary counts as an empty slot, which falls through to the placeholder row.
        if (slot == 0) { foreach (var weapon in _view.Weapons()) if (_view.Holds(weapon)) return WeaponRow(weapon); }
        else if (_view.EquippedArmour.TryGetValue(SlotLimbs[slot], out var piece) && piece.Count > 0) return ArmourRow(piece);
        return new(SystemBox.Entry(strings, 20), -1, -1, SystemBox.Entry(strings, 21));
    }
    private List<Godot.Collections.Dictionary> SlotCandidates(int slot)
    {
        var rows = new List<Godot.Collections.Dictionary>();
        // Weapon candidates are the weapons not currently held.
        if (slot == 0) { foreach (var weapon in _view.Weapons()) if (!_view.Holds(weapon)) rows.Add(weapon); return rows; }
        // Inclusive id ranges per slot. Slots not listed, such as 2 and 3, share 191–206.
        var (first, last) = slot switch { 1 => (127, 142), 4 => (143, 158), 5 => (159, 174), 6 => (175, 190), 7 => (207, 253), _ => (191, 206) };
        foreach (var piece in Armour())
        {
            int id = piece.GetValueOrDefault("id", 0).AsInt32();
            // Excludes any piece deep-equal to one already worn.
            if (id >= first && id <= last && System.Linq.Enumerable.Any(_view.EquippedArmour.Values, worn => worn.RecursiveEqual(piece)) == false) rows.Add(piece);
        }
        return rows;
    }
    private Godot.Collections.Dictionary Worn(int slot)
    {
        // Returns null when nothing is held or worn in the slot.
        if (slot == 0) { foreach (var weapon in _view.Weapons()) if (_view.Holds(weapon)) return weapon; return null; }
        return _view.EquippedArmour.TryGetValue(SlotLimbs[slot], out var piece) && piece.Count > 0 ? piece : null;
    }
}
