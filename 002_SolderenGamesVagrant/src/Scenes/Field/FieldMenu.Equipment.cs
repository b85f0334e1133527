/*
 * Runs the field menu's equipment screens: the item command submenu and its outcomes, the
 * weapon-naming keyboard, and the weapon-bay setup screens. Labels and help come from content
 * tables through ItemHelp, NameString and SetupString, while every inventory change goes through
 * _view, which holds equipment, weapons, gems and their transactions. State is kept in fields
 * shared with the rest of FieldMenu: _itemAction and _actionRefusal for the submenu, the _name
 * fields for naming, and _setup with _setupCursor plus the assembly and combine selections for the
 * bay. Each Step method consumes one frame of input through the pressed callback and ends with
 * RefreshPage. Committing an assembly builds the weapon, attaches its gems and opens the naming
 * screen on it.
 */
using Godot;
using System.Collections.Generic;

namespace Solderen.Games.Vagrant.Scenes.Field;

public sealed partial class FieldMenu : PanelContainer
{
    /// <summary>
    /// Returns the filled "item_help" entry at index, or an empty string when the index is past the
    /// end of the list, e.g. index 700 on a 680-entry list gives "".
    /// </summary>
    string ItemHelp(int index)
    {
        // Without an item_help table the empty array makes every lookup return "".
        var catalogue = _view.Content.Has("item_help")
            ? _view.Content.Data("item_help")["list"].AsGodotArray() : new();
        return index < catalogue.Count
            ? SystemBox.Fill(catalogue[index].AsGodotDictionary()) : "";
    }
    // The menu's commands are table-owned text.  They preserve their cursed wording, and
    // an exact blade/grip pair earns the starred Disassemble alternative beside the
    // ordinary pair-dismantling command.  Focus changes the help text but never executes.
    List<ItemMenu.Row> ItemActions()
    {
        var rows = new List<ItemMenu.Row>();
        // Category 6 lists four fixed commands, each taking its label from entry i and its help
        // from entry i + 1.
        if (_category == 6)
            foreach (int index in new[] { 667, 671, 673, 675 })
                rows.Add(new(ItemHelp(index), -1, -1, ItemHelp(index + 1)));
        else
        {
            var entries = CategoryEntries();
            // An empty category leaves the cursor past the end, so reconstructs is false and the
            // non-set variant of the first row is used.
            bool reconstructs = _cursor < entries.Count
                && _view.InSet(entries[_cursor]);
            // Set membership only changes the first row's help text and whether the extra Row
            // arguments are passed; the label stays entry 669.
            rows.Add(reconstructs
                ? new(ItemHelp(669), -1, -1, ItemHelp(670))
                : new(ItemHelp(669), -1, -1, ItemHelp(677), 0, true, true));
            rows.Add(new(ItemHelp(671), -1, -1, ItemHelp(672)));
            rows.Add(new(ItemHelp(675), -1, -1, ItemHelp(676)));
        }
        // A refused command keeps the menu open and puts its table-owned reason in
        // full: "The Disassemble function cannot remove an item equipped to the Ragna."
        if (_actionRefusal.Length > 0 && _itemAction >= 0
            && _itemAction < rows.Count)
            rows[_itemAction] = rows[_itemAction] with {
                Help = _actionRefusal, Caution = true };
        return rows;
    }
    /// <summary>
    /// Executes the submenu command in _itemAction on the entry under _cursor: 0 jumps to the
    /// weapon built from the part, 1 removes the part, any other index closes the submenu.
    /// </summary>
    void EquipmentAction()
    {
        var entries = CategoryEntries();
        // With nothing under the cursor the submenu closes silently.
        if (_cursor >= entries.Count) { _itemAction = -1; return; }
        var entry = entries[_cursor];
        switch (_itemAction)
        {
            case 0:  // reconstruct the set through its blade/grip holder
                if (!_view.InSet(entry))
                {
                    _view.MenuSound(Sounds.error);
                    break;  // a retired weapon has no set to reconstruct
                }
                _view.MenuSound(Sounds.select);
                // The weapon is found by deep-comparing this part's record with each weapon's
                // blade or grip; kind "blades" searches blades, every other kind searches grips.
                var weapons = _view.Weapons();
                var weaponKey = entry["record"].AsGodotDictionary();
                string part = entry["kind"].AsString() == "blades" ? "blade" : "grip";
                int index = weapons.FindIndex(w =>
                    weaponKey.RecursiveEqual(w[part].AsGodotDictionary()));
                _itemAction = -1;
                // With no matching weapon the submenu is already closed and the view stays where
                // it was.
                if (index < 0) break;
                // The cursor becomes the weapon's position in the Weapons() list, shown under
                // category 0.
                _category = 0;
                _cursor = index;
                break;
            case 1:  // dismantle
                // Equipment worn by a wielder is explained rather than dismantled,
                // and a set's unworn parts still refuse.
                if (_view.IsWorn(entry))
                {
                    // The worn check runs first, so a worn part of a set gets the worn reason;
                    // _itemAction stays set so ItemActions shows the reason on that row.
                    _actionRefusal = ItemHelp(664);
                    _view.MenuSound(Sounds.error);
                    break;
                }
                if (_view.InSet(entry))
                {
                    _actionRefusal = ItemHelp(665);
                    _view.MenuSound(Sounds.error);
                    break;
                }
                _view.MenuSound(Sounds.sell);
                _view.Equipment.Remove(entry);
                _itemAction = -1;
                // The cursor is clamped to the shortened list: removing the last of five entries
                // at cursor 4 leaves cursor 3, and an emptied category gives 0.
                _cursor = System.Math.Min(_cursor,
                    System.Math.Max(0, CategoryEntries().Count - 1));
                break;
            default:
                _view.MenuSound(Sounds.select);
                _itemAction = -1;  // the inert status rows close the submenu
                break;
        }
    }
    /// <summary>
    /// Collects the ids of items with a positive count in ascending order; zero counts are dropped.
    /// </summary>
    List<int> Consumables()
    {
        var owned = new List<int>();
        foreach (var (id, count) in _view.Items)
            if (count > 0) owned.Add(id);
        owned.Sort();
        return owned;
    }
    /// <summary>
    /// Formats entry index of the name_menu strings, substituting values through SystemBox.Entry.
    /// </summary>
    string NameString(int index, params string[] values)
        => SystemBox.Entry(_view.Content.Data("name_menu")["strings"].AsGodotArray(), index, values);
    /// <summary>
    /// Opens naming on weapon: the fixed buffer is space-filled, the current name is copied in and
    /// cut to the buffer length, and a freshly assembled weapon starts blank.
    /// </summary>
    void NameWeapon(Godot.Collections.Dictionary weapon, bool assembled = false)
    {
        _renaming = weapon;
        System.Array.Fill(_nameLetters, ' ');
        string typed = assembled ? "" : weapon["name"].AsString();
        typed.CopyTo(0, _nameLetters, 0, System.Math.Min(typed.Length, _nameLetters.Length));
        _nameCaret = _nameColumn = _nameRow = 0;
        _nameCommand = _nameAnswer = -1;
        // StepName spends one call per count, so input is ignored for eight frames after arrival.
        _nameWait = 8;
        _items.ShowAshley(null, "");
    }
    // The naming screen: a short arrival wait, then the keyboard grid.  Each glyph
    // press advances the caret; OK asks for confirmation before the rename
    // transaction runs.
    void StepName(System.Func<string, bool> pressed)
    {
        if (_nameWait > 0) { _nameWait--; RefreshPage(); return; }
        // Down gives 1, up gives -1, and both together cancel to 0.
        int vertical = (pressed("ps_down") ? 1 : 0) - (pressed("ps_up") ? 1 : 0);
        if (_nameAnswer >= 0)
        {
            // The prompt has three answers; adding 3 before the modulo keeps a step up from 0 at 2
            // rather than -1.
            if (vertical != 0) { _nameAnswer = (_nameAnswer + vertical + 3) % 3; _view.MenuSound(Sounds.cursor); }
            if (pressed("ps_cross")) { _nameAnswer = -1; _view.MenuSound(Sounds.cancel); }
            else if (pressed("ps_circle"))
            {
                _view.MenuSound(Sounds.select);
                // Answer 0 renames and closes, answer 2 closes unchanged, and answer 1 only clears
                // the prompt, returning to the keyboard.
                if (_nameAnswer == 0) { _note = _view.Rename(_renaming, _nameCandidate); _renaming = null; }
                else if (_nameAnswer == 2) _renaming = null;  // leave without renaming
                _nameAnswer = -1;
            }
            RefreshPage();
            return;
        }
        int horizontal = (pressed("ps_r1") ? 1 : 0) - (pressed("ps_l1") ? 1 : 0);
        // The caret wraps over 20 cells, so R1 on cell 19 goes to 0.
        if (horizontal != 0) { _nameCaret = (_nameCaret + horizontal + 20) % 20; _view.MenuSound(Sounds.cursor); }
        // Button flags are gathered first so the command column can OR in the same actions and
        // share the edit code below.
        bool insert = pressed("ps_triangle"), delete = pressed("ps_square");
        bool removePrevious = pressed("ps_cross"), confirm = pressed("ps_start");
        // A non-negative _nameCommand means the cursor is in the four-entry command column, not
        // the grid.
        if (_nameCommand >= 0)
        {
            if (vertical != 0) { _nameCommand = (_nameCommand + vertical + 4) % 4; _view.MenuSound(Sounds.cursor); }
            if (pressed("ps_right"))
            {
                // Right leaves the column for the grid, landing on row 1 from command 3 and row 0
                // otherwise.
                _nameRow = _nameCommand == 3 ? 1 : 0;
                _nameColumn = 0;
                _nameCommand = -1;
                _view.MenuSound(Sounds.cursor);
            }
            else if (pressed("ps_circle"))
            {
                // Commands 0 to 3 map to confirm, remove previous, delete and insert.
                confirm |= _nameCommand == 0;
                removePrevious |= _nameCommand == 1;
                delete |= _nameCommand == 2;
                insert |= _nameCommand == 3;
            }
        }
        else
        {
            // The grid has 9 rows and 14 columns that wrap; Left from column 0 enters the command
            // column at 2 on row 0 and at 3 on other rows.
            if (vertical != 0) { _nameRow = (_nameRow + vertical + 9) % 9; _view.MenuSound(Sounds.cursor); }
            if (pressed("ps_left"))
            {
                if (_nameColumn == 0) _nameCommand = _nameRow == 0 ? 2 : 3;
                else _nameColumn--;
                _view.MenuSound(Sounds.cursor);
            }
            else if (pressed("ps_right")) { _nameColumn = (_nameColumn + 1) % 14; _view.MenuSound(Sounds.cursor); }
            if (pressed("ps_circle"))
            {
                // Name string 13 holds the keyboard rows separated by newlines; the caret stops at
                // 19, so further presses overwrite the last cell.
                string[] keys = NameString(13).Split('\n');
                _nameLetters[_nameCaret] = keys[_nameRow][_nameColumn];
                _nameCaret = System.Math.Min(19, _nameCaret + 1);
                _view.MenuSound(Sounds.cursor);
            }
        }
        // Remove previous acts as backspace, stepping back and deleting at the new caret; at caret
        // 0 it deletes nothing unless Square was also pressed.
        if (removePrevious && _nameCaret > 0) { _nameCaret--; delete = true; }
        if (delete)
        {
            // Delete shifts later letters left and pads cell 19 with a space, e.g. "ABC" with
            // caret 1 becomes "AC".
            for (int index = _nameCaret; index < 19; index++) _nameLetters[index] = _nameLetters[index + 1];
            _nameLetters[19] = ' ';
            _view.MenuSound(Sounds.cursor);
        }
        if (insert)
        {
            // Insert shifts letters right from the caret, dropping the letter in cell 19, and
            // opens a space at the caret.
            for (int index = 19; index > _nameCaret; index--) _nameLetters[index] = _nameLetters[index - 1];
            _nameLetters[_nameCaret] = ' ';
            _view.MenuSound(Sounds.cursor);
        }
        if (confirm)
        {
            // Trailing spaces are trimmed; an all-blank name falls back to the item name of the
            // weapon's blade, then the prompt opens on answer 0.
            _nameCandidate = new string(_nameLetters).TrimEnd();
            if (_nameCandidate.Length == 0) _nameCandidate = _view.ItemName(_renaming["blade"].AsGodotDictionary()["id"].AsInt32());
            _nameAnswer = 0;
            _view.MenuSound(Sounds.select);
        }
        RefreshPage();
    }
    /// <summary>
    /// Handles one frame of weapon-bay input, with step as the vertical cursor delta; every path
    /// returns true. Container buttons, the Square page cycle and the result screen are checked
    /// before cursor movement, cancel and confirm.
    /// </summary>
    bool StepSetup(System.Func<string, bool> pressed, int step)
    {
        if (_setup == Container)  // the assembly container: cancel, clear a slot, or commit
        {
            if (pressed("ps_triangle"))
            {
                // Triangle abandons the assembly and clears every selection.
                _setup = 0; _setupCursor = 0; _blade = _grip = null; _assemblyGems.Clear();
                _view.MenuSound(Sounds.cancel); RefreshPage(); return true;
            }
            if (pressed("ps_cross"))
            {
                // Cross clears the slot under the cursor; clearing the grip also clears the gems,
                // and on the commit row it leaves the container.
                if (_setupCursor == 0) _blade = null;
                else if (_setupCursor == 1) { _grip = null; _assemblyGems.Clear(); }
                else if (_setupCursor - 2 < _assemblyGems.Count) _assemblyGems[_setupCursor - 2] = null;
                else { _setup = 0; _setupCursor = 0; }
                _view.MenuSound(Sounds.cancel); RefreshPage(); return true;
            }
            if (pressed("ps_start"))
            {
                // Start needs both a blade and a grip and opens the summary screen with its cursor
                // on choice 1.
                if (_blade != null && _grip != null) { _setup = 14; _setupCursor = 1; _view.MenuSound(Sounds.select); }
                else _view.MenuSound(Sounds.error);
                RefreshPage(); return true;
            }
        }
        // The weapon dossier's pages are Square-cycled from inside any of its screens.
        if (_setup is >= 7 and <= 9 or >= Chest and <= 13 && pressed("ps_square"))
        {
            // Square cycles the three dossier pages: 0, 1, 2, then 0.
            _statPage = (_statPage + 1) % 3;
            _view.MenuSound(Sounds.cursor);
            RefreshPage(); return true;
        }
        if (_setup == 5)  // the maintenance result waits for any cancel, then returns
        {
            if (pressed("ps_circle") || pressed("ps_cross") || pressed("ps_triangle"))
            { _view.MenuSound(Sounds.cancel); _setup = 0; _setupCursor = 4; }
            RefreshPage();
            return true;
        }
        // The second item of SetupPage's tuple is the current screen's row list.
        var page = SetupPage();
        var entries = page.Item2;
        if (entries.Count > 1 && step != 0)
        {
            // The cursor wraps: three rows, cursor 0 and step -1 give 2; a single-row list never
            // moves.
            _setupCursor = (_setupCursor + step + entries.Count) % entries.Count;
            _setupNote = "";  // moving the cursor dismisses a finished transaction
            _view.MenuSound(Sounds.cursor);
        }
        // Cancel steps a submenu back.
        if (pressed("ps_triangle") || pressed("ps_cross"))
        {
            _view.MenuSound(Sounds.cancel);
            _setupNote = "";  // back-navigation dismisses a finished transaction
            switch (_setup)
            {
                case 0:  // the bay desktop returns to the Desktop/Exit box beside it
                    _setup = -1; _cursor = 1;
                    _items.ShowAshley(_view.Player, (_view.Battle?.Ashley?.BattleSet ?? "battle") + "_1"); break;
                case 1: _setup = 0; _setupCursor = _setupCommand; break;
                case 2:  // an empty command choice returns to the command list
                    // From the holder list, command 3 returns to the bay with the cursor on that
                    // command; other commands return to the kind list on the chosen kind.
                    _setup = _setupCommand == 3 ? 0 : 1;
                    _setupCursor = _setupCommand == 3 ? 3 : _setupKind;
                    break;
                case 3:
                case 4:
                    if (_setupCommand == 4) { _setup = 0; _setupCursor = 4; break; }  // back to the menu
                    // Returns to the holder list on the same holder, matched by entry, or row 0 if
                    // it is gone.
                    _setup = 2; _setupCursor = System.Math.Max(0, SetupHolders().FindIndex(holder => holder["entry"].AsGodotDictionary().RecursiveEqual(_setupTarget["entry"].AsGodotDictionary()))); _setupTarget = null; break;
                case 11:  // canceling a container choice preserves the existing blade as a holder would
                case 12:
                case 13:
                case 14: _setup = Container; _setupCursor = _assemblySlot; break;
                case 6: _setup = 0; _setupCursor = 5; break;  // combination back to the weapon bay
                case 7: _setup = 6; _setupCursor = _setupKind; _combining = null; break;
                case 8: _setup = 7; _setupCursor = 0; _combining = null; break;
                case 9: _setup = 8; _setupCursor = 0; _combineSecond = _combineResult = null; break;
            }
            RefreshPage();
            return true;
        }
        // Without Circle, or on an empty list, only the page is refreshed.
        if (!pressed("ps_circle") || entries.Count == 0) { RefreshPage(); return true; }
        // The cursor is clamped in case the list shrank since it was set.
        int index = System.Math.Min(_setupCursor, entries.Count - 1);
        if (entries[index].Greyed)  // a blocked holder refuses rather than guesses
        {
            _view.MenuSound(Sounds.error);
            RefreshPage();
            return true;
        }
        _view.MenuSound(Sounds.select);
        _setupNote = "";
        switch (_setup)
        {
            case 0:  // the weapon bay: destination submenu or the three direct commands
                _setupCommand = index;
                if (index is 1 or 2) { _setup = 1; _setupCursor = 0; }
                else if (index == 3) { _setup = 2; _setupKind = 0; _setupCursor = 0; }
                else if (index == 4) { _setup = 4; _setupCursor = 0; }
                else if (index == 5) { _setup = 6; _setupCursor = 0; _combining = _combineSecond = _combineResult = null; }
                else if (index == 0)  // Push into an empty container row
                {
                    // Push is refused when the first bag count has reached its GadgetBag limit,
                    // showing setup string 51.
                    if (_view.BagCounts()[0] >= GadgetBag.Limits[0])
                    {
                        _setupNote = SetupString(51);
                        _view.MenuSound(Sounds.error);
                    }
                    else { _setup = Container; _setupCursor = 0; _blade = _grip = null; _assemblyGems.Clear(); }
                }
                break;
            case 10:
                _assemblySlot = index;
                // Container rows are blade 0, grip 1, one row per gem slot, then commit, e.g. a
                // two-slot grip puts gems on rows 2 and 3 and commit on row 4.
                if (index == 2 + _assemblyGems.Count)  // gem slot "N", commit beside it
                {
                    _setup = 14; _setupCursor = 1;  // the summary's commit choice
                    break;
                }
                _setup = index == 1 ? Reclaim : index == 0 ? Chest : 13; _setupCursor = 0;
                break;
            case 11:
                _blade = _view.Parts(null)[index]; _setup = Container; _setupCursor = 0; break;
            case 12:
                _grip = _view.Parts(null, false, true)[index];
                // Choosing a grip resizes the gem list to its gem_slots, default 0: surplus
                // trailing gems are dropped and missing slots start empty.
                int gemSlots = _grip["record"].AsGodotDictionary()
                    .GetValueOrDefault("gem_slots", 0).AsInt32();
                while (_assemblyGems.Count > gemSlots) _assemblyGems.RemoveAt(_assemblyGems.Count - 1);
                while (_assemblyGems.Count < gemSlots) _assemblyGems.Add(null);
                _setup = Container; _setupCursor = 1; break;
            case 13:
                // The index is taken in the list of gems not already chosen in some slot, so one
                // gem cannot fill two slots.
                _assemblyGems[_assemblySlot - 2] = _view.Gems().FindAll(gem =>
                    !_assemblyGems.Exists(selected => selected != null && selected.RecursiveEqual(gem)))[index];
                _setup = Container; _setupCursor = _assemblySlot; break;
            case 14:
                if (index == 0)
                {
                    _view.Assemble(_blade, _grip);
                    // The built weapon is found by its blade record, so gems attach to the weapon
                    // just assembled from this blade rather than to the first weapon with that
                    // grip. It was added last, so the last match is it, not an older weapon with
                    // an identical blade.
                    var built = _view.Weapons().FindLast(w => w["blade"].AsGodotDictionary()
                        .RecursiveEqual(_blade["record"].AsGodotDictionary()));
                    // Empty gem slots are skipped, and naming then opens with a blank buffer.
                    foreach (var gem in _assemblyGems) if (gem != null) _view.Attach(built, gem);
                    _setup = 0; _setupCursor = 0; _blade = _grip = null; _assemblyGems.Clear();
                    NameWeapon(built, assembled: true);
                }
                else if (index == 1) { _setup = Container; _setupCursor = _assemblySlot; }
                else { _setup = 0; _setupCursor = 0; _blade = _grip = null; _assemblyGems.Clear(); }
                break;
            case 1: _setupKind = index; _setup = 2; _setupCursor = 0; break;
            case 6: _setupKind = index; _setup = 7; _setupCursor = 0; break;
            case 7:
                _combining = CombineList()[index];
                _setup = 8;
                _setupCursor = 0;
                break;
            case 8:
                _combineSecond = CombineList()[index];
                // This call, without the trailing true argument, yields the result for
                // confirmation; a null result keeps screen 8 with the returned note and an error
                // sound.
                _setupNote = _view.Combine(_combining, _combineSecond, out _combineResult);
                if (_combineResult != null)
                {
                    _setup = 9;
                    _setupCursor = 1;   // the explicit No answer, as the original's prompt
                    _setupNote = "";
                }
                else _view.MenuSound(Sounds.error);
                break;
            case 9:
                if (index == 0)  // Yes: run the transaction
                {
                    // Passing true performs the combination, and the returned note is shown back
                    // on the first-weapon list.
                    _setupNote = _view.Combine(_combining, _combineSecond, out _, true);
                    _setup = 7;  // continue combining
                    _setupCursor = 0;
                    _combining = null;
                }
                else if (index == 1) { _setup = 8; _setupCursor = 0; }
                else { _setup = 6; _setupCursor = _setupKind; _combining = null; }
                _combineSecond = _combineResult = null;
                break;
            case 2:
                // Command 1 picks a gem next, command 2 asks for confirmation with the cursor on
                // choice 1, and any other command renames the holder.
                _setupTarget = SetupHolders()[index];
                if (_setupCommand == 1) { _setup = 3; _setupCursor = 0; }
                else if (_setupCommand == 2) { _setup = 4; _setupCursor = 1; }
                else { NameWeapon(_setupTarget); _setupTarget = null; }
                break;
            case 3:
                // After attaching, the holder list reopens on the same holder, as in the cancel
                // path.
                _setupNote = _view.Attach(_setupTarget, _view.Gems()[index]);
                _setup = 2; _setupCursor = System.Math.Max(0, SetupHolders().FindIndex(holder => holder["entry"].AsGodotDictionary().RecursiveEqual(_setupTarget["entry"].AsGodotDictionary()))); _setupTarget = null;
                break;
            case 4:
                if (_setupCommand == 4)  // the maintenance menu
                {
                    // Repairing everything leads to result screen 5, which any cancel button
                    // dismisses.
                    if (index == 0) { _view.MenuSound(Sounds.score); _view.RepairAll(); _setup = 5; _setupCursor = 0; }
                    else { _setup = 0; _setupCursor = 4; }  // "no" returns to the main menu
                    break;
                }
                if (index == 0)
                {
                    // Kind 0 disassembles the holder; other kinds detach gems until a result no
                    // longer starts with "The ", keeping the last such message.
                    if (_setupKind == 0) _setupNote = _view.Disassemble(_setupTarget);
                    else
                    {
                        // Gem removal is sequential; the slot echo advances only on success.
                        for (string result;
                            (result = _view.Detach(_setupTarget)).StartsWith("The ", System.StringComparison.Ordinal);)
                            _setupNote = result;
                        // _setupNote was cleared before this switch, so an empty note means no gem
                        // was detached, and setup string 25 is shown.
                        if (_setupNote.Length == 0) _setupNote = SetupString(25);
                    }
                }
                // Both Yes and No on this screen return to the top of the holder list.
                _setup = 2; _setupCursor = 0; _setupTarget = null;
                break;
        }
        RefreshPage();
        return true;
    }
}
