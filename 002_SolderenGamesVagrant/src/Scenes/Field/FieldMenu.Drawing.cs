/*
 * Rebuilds the field menu's on-screen widgets from its current page and sub-state, in a single
 * pass that runs on every refresh. The first half decides which panels are visible: the list, the
 * item panel, the gadget bag, the map and the plain text. The middle fills the item panel, naming
 * overlay and bag, then stops if the menu is hidden. The rest fills the list widget for the magic,
 * break arts, reclaim and battle-ability pages, then assembles the plain-text lines for the
 * remaining pages. Most labels come from content tables, with literal fallbacks when a table is
 * absent or too short.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace Solderen.Games.Vagrant.Scenes.Field;

using static SystemBox;

public sealed partial class FieldMenu
{
    /// <summary>
    /// Recomputes every panel from fields alone and keeps no state of its own, except the field
    /// dimming flag, so it can be called after any input. Visibility is decided before content,
    /// because later branches test `_items.Visible`.
    /// </summary>
    private void RefreshPage()
    {
        // The reclaim list exists only in stages 1 and 2; other stages of that page leave the list
        // hidden.
        bool reclaiming = Visible && _page == Reclaim && (_reclaimStage is 1 or 2);
        bool artsOpen = Visible && _page == 1 && _view.Content.Has("break_arts");
        bool magicOpen = Visible && _page == 0 && _view.Content.Has("magic_menu");
        // Magic is folded into `artsOpen` so that one flag both shows the list and suppresses the
        // plain text. The magic branch below is tested before the arts branch, so the two never
        // both fill the list.
        artsOpen |= magicOpen;
        // `&&` binds tighter than `||`, so `reclaiming` or `artsOpen` alone can show the list;
        // both already include `Visible`.
        _list.Visible = Visible && (_page < 0 || _page == 2) || reclaiming || artsOpen;
        bool equip = Visible && _page == 3;
        // Leaving the equip, status, container or page-4 views while the item panel is up clears
        // its character preview, so a stale portrait is not carried onto another page.
        if (_items.Visible && !equip && _page != 3 && _page != Container && _page != 4)
            _items.ShowAshley(null, "");
        // Dimming is applied while on the chest page and undone only once on leaving. `_bagDimmed`
        // remembers that the field was dimmed, so `DimField(0)` is not called on every refresh
        // elsewhere.
        if (_page == Chest || _bagDimmed)
        {
            _bagDimmed = Visible && _page == Chest;
            _view.DimField(_bagDimmed ? 0.55f : 0f);
        }
        // Stage -1 of the container page is a yes/no prompt shown in the list and system box
        // instead of the item panel.
        bool naming = Visible && _page == Container && _boxStage == -1;
        bool status = Visible && _page == 4 && _view.Content.Has("status_menu");
        _items.Visible = equip || status
          || (Visible && (_renaming is not null || (_page == Container && !naming) || _page == 6 || _cards.Open));
        // The prompt overrides the list visibility computed above and offers two choices at a
        // fixed position.
        if (naming)
        {
            _list.Visible = true;
            _list.Set(new[] { CheckString(1), CheckString(2) }, _cursor, null, "", null, (194f, 148f), true);
            // The system box is opened only while it holds no text, so repeated refreshes do not
            // reopen it or reset its text.
            if (_view.SystemBox.Text.Length == 0)
            {
                _view.SystemBox.Open(4, 1, centred: false);
                _view.SystemBox.Text = CheckString(0);
            }
        }
        // Status content needs a battle character. `_statusEquip` 0 shows the status screen, 1 the
        // slot list, and any other value the detail of slot `_slot`.
        if (status && _view.Battle?.Ashley is not null)
        {
            if (_statusEquip == 0) _items.SetStatus(StatusScreen());
            else
            {
                var strs = _view.Content.Has("item_menu")
                    ? _view.Content.Data("item_menu")["strings"].AsGodotArray() : new();
                if (_statusEquip == 1) ShowSlots(strs, StatusWho?.Name ?? Entry(strs, Reclaim + _slot), false);
                else _items.SetList(Entry(strs, Reclaim + _slot), [SlotRow(_slot)], 0, SlotStats(_slot, Worn(_slot)));
            }
        }
        if (Visible && _page == 6 && !_cards.Open && _view.Content.Has("memory_card"))
        {
            var card = _view.Content.Data("memory_card");
            var strs = card["strings"].AsGodotArray();
            var battleStrs = _view.Content.Has("battle_text")
                ? _view.Content.Data("battle_text")["menu"].AsGodotArray() : new Godot.Collections.Array();
            // Frames are counted at 60 per second. Hours are capped at 99, and the leftover 0–59
            // frames are scaled by 5/3 to a two-digit 0–98 field. For example, f = 223845 gives
            // sec = 3730 and the text 01:02:10:75.
            long f = _view.PlayFrames, sec = f / 60;
            string time = $"{Math.Min(99, sec / 3600):d2}:{(sec / 60) % 60:d2}:{sec % 60:d2}:{(f % 60) * 5 / 3:d2}";
            // The header is entry 6 of the battle-text menu, with "DATA" used when the table is
            // missing or shorter.
            _items.SetData(battleStrs.Count > 6 ? battleStrs[6].AsGodotDictionary()["text"].AsString() : "DATA",
              new ItemMenu.Row[] {
                new(Entry(strs, 0), -1, -1, ""),
                new(Entry(strs, 2), -1, -1, ""),
              }, _cursor, card.GetValueOrDefault("play_time", "").AsString(), time);
        }
        // While the card dialog is open only the header is refreshed: blank while loading a game,
        // the box title on the container page, and the data title elsewhere.
        if (Visible && _cards.Open)
        {
            var battleStr = _view.Content.Has("battle_text")
                ? _view.Content.Data("battle_text")["menu"].AsGodotArray() : new Godot.Collections.Array();
            _items.SetHeader(_loadingGame ? "" : _page != Container
                ? (battleStr.Count > 6 ? battleStr[6].AsGodotDictionary()["text"].AsString() : "DATA") : BoxString(0));
        }
        else if (Visible && _page == Container)
            DrawContainer();
        else if (_items.Visible && _page != 6 && !status && _renaming is null)
        {
            var strs = _view.Content.Has("item_menu")
                ? _view.Content.Data("item_menu")["strings"].AsGodotArray() : new();
            var battleStr = _view.Content.Has("battle_text")
                ? _view.Content.Data("battle_text")["menu"].AsGodotArray() : new Godot.Collections.Array();
            string header = battleStr.Count > 3 ? battleStr[3].AsGodotDictionary()["text"].AsString() : "ITEMS";
            // Categories 7 and above have no bag count. The count is right-aligned to width 3, so
            // 5 held against a limit of 20 reads "5/ 20".
            int held = _category < 7 ? _view.BagCounts()[_category] : 0;
            string count = _category < 7 ? $"{held}/{GadgetBag.Limits[_category],3}" : "";
            // A non-negative `_setup` means a setup sub-screen is active, and it takes precedence
            // over the equip and category views.
            if (_setup >= 0)
            {
                var (texts, rows, wrap) = SetupPage();
                ItemMenu.Stats comparison = null;
                // Setup 9 compares against the stored combine result. Setups 7 and 8 compare
                // against the candidate under the cursor, but only while the cursor is inside the
                // list; otherwise there is no comparison.
                var combine = _setup == 9 ? _combineResult : _setup is 7 or 8
                  && _setupCursor < CombineList().Count ? CombineList()[_setupCursor] : null;
                if (combine is not null)
                {
                    var rec = combine["record"].AsGodotDictionary();
                    // Kind 0 treats the record as a blade with an empty grip in slot 0, and kind 1
                    // uses slot 1. Other kinds map the record category 2→2, 3→4, 4→5, and anything
                    // else to slot 6.
                    comparison = _setupKind == 0 ? SlotStats(0, new Godot.Collections.Dictionary
                      { ["blade"] = rec, ["grip"] = new Godot.Collections.Dictionary() })
                      : SlotStats(_setupKind == 1 ? 1 : rec["category"].AsInt32()
                        is 2 ? 2 : rec["category"].AsInt32() is 3 ? 4 : rec["category"].AsInt32() is 4 ? 5 : 6, rec);
                }
                // Setups from `Container` through 14 replace any comparison with the blade and
                // grip currently assembled. Empty dictionaries stand in for whichever part is not
                // chosen.
                if (_setup >= Container && _setup <= 14)
                    comparison = SlotStats(0, new Godot.Collections.Dictionary
                    {
                        ["blade"] = _blade is null ? new Godot.Collections.Dictionary() : _blade["record"],
                        ["grip"] = _grip is null ? new Godot.Collections.Dictionary() : _grip["record"],
                    });
                // The width 146 is passed only for command 4 on setup 4, and the footer string
                // only on setup 5. The last flag marks the `Container` setup.
                _items.SetSetup(texts, rows, _setupCursor, wrap,
                  _setupCommand == 4 && _setup == 4 ? 146 : -1,
                  _setup == 5 ? SetupString(46) : "", comparison, _setup == Container);
            }
            else if (_equip == 1)
                ShowSlots(strs, Entry(strs, Reclaim + _slot), true);
            else if (_equip == 2)
            {
                // Row 0 is the item currently worn in the slot; the candidates follow it, drawn as
                // weapon rows for slot 0 and armour rows otherwise.
                var rows = new List<ItemMenu.Row> { SlotRow(_slot) };
                foreach (var g in SlotCandidates(_slot))
                    rows.Add(_slot == 0 ? WeaponRow(g) : ArmourRow(g));
                var pointed = SlotCandidates(_slot);
                // Because row 0 is the worn item, cursor k points at candidate k-1. Cursor 0, or
                // any cursor outside the range, previews the worn item.
                var highlight = _cursor > 0 && _cursor <= pointed.Count ? pointed[_cursor - 1] : Worn(_slot);
                _items.SetList(Entry(strs, Reclaim + _slot), rows, _cursor, SlotStats(_slot, highlight));
            }
            else
                _items.Set(header, _category, Entry(strs, _category), count, CategoryRows(), _cursor, true,
                  _itemAction >= 0 ? ItemActions() : null, Math.Max(0, _itemAction));
        }
        // The naming overlay is drawn over whatever the item panel shows, from the letter buffer,
        // caret, grid position and confirm answer.
        if (_renaming is not null)
            _items.SetNaming(new ItemMenu.Naming(new string(_nameLetters), _nameCaret,
              NameString(13).Split('\n'), new[] { NameString(9), NameString(Container),
                NameString(Chest), NameString(Reclaim) }, _nameColumn, _nameRow, _nameCommand,
              NameString(5, _nameCandidate), new[] { NameString(6), NameString(7),
                NameString(8) }, _nameAnswer));
        // The bag is shown only on the chest page with a chest selected, which is why `_chest` can
        // be passed below without a null check.
        _bag.Visible = Visible && _page == Chest && _chest is not null;
        // Every later step fills widgets that are already hidden when the menu is closed, so it is
        // skipped.
        if (!Visible) return;
        if (_bag.Visible)
        {
            var content = new List<GadgetBag.Entry>();
            foreach (var a in _view.ChestContents(_chest)!)
                content.Add(_view.BagEntry(a.AsGodotDictionary()));
            _bag.Set(content, _cursor, _view.BagCounts());
        }
        bool battle = _page == 2;
        // Plain text is used only when no dedicated widget owns the page. The map page counts as
        // plain only when the map table is missing.
        bool plain = _renaming is null && _page >= 0 && !status
          && !(_page == 5 && _view.Content.Has("map_menu")) && _page is not (Chest or Container or 6 or Reclaim)
          && !artsOpen && _page != 3 && !battle;
        // `SelfModulate` hides this node's own drawing without affecting its child panels.
        SelfModulate = plain ? Colors.White : Colors.Transparent;
        _text.Visible = plain;
        // Only usable rows are listed, so the cursor is translated into the filtered list. For
        // example, if rows 0, 2 and 3 are usable and `_row` is 2, the cursor becomes 1.
        if (_page < 0)
        {
            var battleText = _view.Content.Has("battle_text")
                ? _view.Content.Data("battle_text")["menu"].AsGodotArray() : new Godot.Collections.Array();
            var visible = new List<string>(); var unusable = new List<int>(); int cursor = 0;
            for (int i = 0; i < Rows.Length; i++)
            {
                if (!Usable(i)) continue;
                if (i == _row) cursor = visible.Count;
                visible.Add(i < battleText.Count ? battleText[i].AsGodotDictionary()["text"].AsString() : Rows[i].ToUpperInvariant());
                // Row 1 is greyed unless a battle exists and is drawn; a null battle counts as not
                // drawn.
                unusable.Add(i == 1 && _view.Battle?.Drawn != true ? 1 : 0);
            }
            _list.Set(visible, cursor, unusable: unusable);
        }
        else if (magicOpen)
        {
            var content = _view.Content.Data("magic_menu");
            var strings = content["strings"].AsGodotArray();
            var battleText = _view.Content.Has("battle_text")
            ? _view.Content.Data("battle_text")["menu"].AsGodotArray() : new Godot.Collections.Array();
            string header = battleText.Count > 0
            ? battleText[0].AsGodotDictionary()["text"].AsString() : "MAGIC";
            // A negative `_magicClass` means class selection. Each class owns three strings
            // starting at i*3: its name, then a description for when it has spells (+1) or for
            // when it is empty (+2).
            if (_magicClass < 0)
            {
                var lines = new List<string>(); var unusable = new List<int>();
                for (int i = 0; i < 4; i++)
                {
                    lines.Add(Entry(strings, i * 3));
                    unusable.Add(ClassSpells(i).Count == 0 ? 1 : 0);
                }
                var teleport = content["teleport_strings"].AsGodotArray();
                // The teleport row is added only while flag 181 is non-zero, which makes cursor 4
                // reachable. Its description is entry 2 when the flag equals 2, and entry 1
                // otherwise.
                if (_view.Flags[181] != 0)
                {
                    lines.Add(Entry(teleport, 0));
                    unusable.Add(_view.TeleportAvailable == false ? 1 : 0);
                }
                var desc = _cursor == 4
                    ? Entry(teleport, _view.Flags[181] == 2 ? 2 : 1)
                    : Entry(strings, _cursor * 3 + (ClassSpells(_cursor).Count == 0 ? 2 : 1));
                _list.Set(lines, _cursor, header, desc, null, null, !_shortcut, unusable: unusable);
            }
            else if (_magicClass == 4)
            {
                var teleport = content["teleport_strings"].AsGodotArray();
                var choices = _view.TeleportChoices;
                const int looker = 7;
                // The list shows eight rows, starting so that the cursor stays within them. With
                // 12 choices and cursor 9, first = 2, rows 2–9 are shown and the seventh row is
                // highlighted. With 5 choices, first is always 0.
                int first = Math.Clamp(_cursor - looker, 0, Math.Max(0, choices.Count - (looker + 1)));
                var visible = choices.GetRange(first, Math.Min(looker + 1, choices.Count - first));
                var lines = visible.ConvertAll(i => Entry(teleport, 3 + i * 2));
                var cant = visible.ConvertAll(i => _view.CanTeleport(i) ? 0 : 1);
                int point = choices.Count > 0 ? choices[_cursor] : 0;
                // Names sit at 3 + i*2 in the teleport strings. The description is entry 2 when
                // flag 342+point equals 2, and 4 + point*2 otherwise.
                _list.Set(lines, _cursor - first, header, Entry(teleport, _view.Flags[342 + point] == 2 ? 2 : 4 + point * 2),
                  null, null, !_shortcut, statusBar: (Entry(teleport, 0), -1), unusable: cant,
                  cost: ("MP", _view.TeleportCost(point).ToString()));
            }
            else
            {
                var classSpells = ClassSpells(_magicClass);
                var tableStrings = content["classes"].AsGodotArray()[_magicClass].AsGodotArray();
                // Each class's descriptions start at its own offset, and the row of the spell in
                // the class table is added to that offset.
                int classEsper = new[] { Reclaim, 30, 36, 54 }[_magicClass];
                var actions = _view.Content.Data("spells")["actions"].AsGodotDictionary();
                // The same eight-row window as the teleport list is used, here over the class's
                // spells.
                int first = Math.Clamp(_cursor - 7, 0, Math.Max(0, classSpells.Count - 8));
                var visibleSpells = classSpells.GetRange(first, Math.Min(8, classSpells.Count - first));
                var lines = visibleSpells.ConvertAll(id =>
                  actions.GetValueOrDefault(id.ToString(), new Godot.Collections.Dictionary())
                    .AsGodotDictionary().GetValueOrDefault("name", "").AsString());
                var cant = visibleSpells.ConvertAll(id => SpellCastable(id) ? 0 : 1);
                int spell = classSpells.Count > 0 ? classSpells[_cursor] : 0;
                int spellRow = 0;
                // A linear search finds the spell's row in the class table; the last match wins,
                // and 0 is used if there is none.
                for (int i = 0; i < tableStrings.Count; i++)
                    if (tableStrings[i].AsInt32() == spell) spellRow = i;
                _list.Set(lines, _cursor - first, header,
                  classSpells.Count > 0 ? Entry(strings, classEsper + spellRow) : "",
                  null, null, !_shortcut, statusBar: (Entry(strings, _magicClass * 3), -1), unusable: cant,
                  cost: classSpells.Count > 0 ? ("MP", SpellCost(spell).ToString()) : null);
            }
        }
        else if (artsOpen)
        {
            var content = _view.Content.Data("break_arts");
            var strings = content["strings"].AsGodotArray();
            var battleText = _view.Content.Has("battle_text")
                ? _view.Content.Data("battle_text")["menu"].AsGodotArray() : new Godot.Collections.Array();
            string header = battleText.Count > 1 ? battleText[1].AsGodotDictionary()["text"].AsString() : "BREAK ARTS";
            if (_artsCategories)
            {
                var lines = new List<string>(); var cant = new List<int>(); var pts = new List<int>();
                // The window starts at most two rows down and lists categories first+1 through
                // `Container`, at most eight. The cursor is the category number minus one.
                int first = Math.Clamp(_cursor - 7, 0, 2);
                int current = _view.Battle?.Ashley?.Category ?? 0;
                for (int cat = first + 1; cat <= Math.Min(Container, first + 8); cat++)
                {
                    lines.Add(Entry(strings, (cat - 1) * 3));
                    // The row marker is 1 when the category has no arts, 3 for the category
                    // currently equipped, and 0 otherwise.
                    cant.Add(CategoryArts(cat).Count == 0 ? 1 : cat == current ? 3 : 0);
                    pts.Add(3 + cat);
                }
                bool empty = CategoryArts(_cursor + 1).Count == 0;
                _list.Set(lines, _cursor - first, header, Entry(strings, _cursor * 3 + (empty ? 2 : 1)),
                  null, null, !_shortcut, statusBar: (Entry(strings, 30), -1), unusable: cant, descriptions: pts,
                  purple: _view.Battle?.Drawn != true);
            }
            else
            {
                var ids = CategoryArts(_artsCategory);
                var actions = _view.Content.Data("spells")["actions"].AsGodotDictionary();
                var lines = ids.ConvertAll(a => actions.GetValueOrDefault(a.ToString(), new Godot.Collections.Dictionary())
                  .AsGodotDictionary().GetValueOrDefault("name", "").AsString());
                var cant = ids.ConvertAll(a => ArtUsable(a) ? 0 : 1);
                // A final row from entry 30 with marker 2 follows the arts. When the cursor is on
                // it, the description is entry 31 and no cost is shown.
                lines.Add(Entry(strings, 30));
                cant.Add(2);
                bool low = _cursor < ids.Count;
                // Art descriptions are indexed by id: id 190 reads entry 32 + 190 - 184 = 38.
                string desc = low ? Entry(strings, 32 + ids[_cursor] - 184) : Entry(strings, 31);
                (string, string)? next = null;
                // With fewer than four arts, NEXT shows the points still needed for the next art:
                // the threshold at index `ids.Count` minus the points earned, never below 0.
                if (ids.Count < 4)
                {
                    var kills = _view.Content.Data("spells")["art_kills"]
                        .AsGodotArray()[_artsCategory % Container].AsGodotArray();
                    next = ("NEXT", $"{Math.Max(0, kills[ids.Count].AsInt32() - _view.ArtKills[_artsCategory % Container])}PT");
                }
                (string, string)? cost = low ? ("HP", actions.GetValueOrDefault(ids[_cursor].ToString(), new Godot.Collections.Dictionary())
                  .AsGodotDictionary().GetValueOrDefault("cost", 0).AsInt32().ToString()) : null;
                _list.Set(lines, _cursor, header, desc, next, null, !_shortcut,
                  statusBar: (Entry(strings, (_artsCategory - 1) * 3), 3 + _artsCategory),
                  unusable: cant, cost: cost, purple: _view.Battle?.Drawn != true);
            }
        }
        else if (reclaiming)
        {
            var content = _view.Content.Data("battle_abilities");
            var unlock = content["unlock"].AsGodotArray();
            // `Line` returns an empty string past the end of the unlock table, so short tables
            // draw blanks instead of throwing.
            string Line(int i) => i < unlock.Count ? unlock[i].AsGodotDictionary()["text"].AsString() : "";
            if (_reclaimStage == 1)
                _list.Set(new[] { Line(14), Line(15) }, _cursor, null, Line(Reclaim), null, null, false);
            else
            {
                var strings = content["strings"].AsGodotArray();
                var descriptions = content["descriptions"].AsGodotArray();
                // A four-row window: the cursor sits on the last visible row once it passes row 3,
                // and the window stops at the end of the list.
                int first = Math.Clamp(_cursor - 3, 0, Math.Max(0, _reclaimable.Count - 4));
                var lines = _reclaimable.GetRange(first, Math.Min(4, _reclaimable.Count - first)).ConvertAll(AbilityName);
                int identity = _reclaimable.Count > 0 ? _reclaimable[_cursor] : 0;
                // The description passes through two tables, from ability id to text index to
                // string. A text index of 0 or one past the end gives no description.
                int text = identity < descriptions.Count ? descriptions[identity].AsInt32() : 0;
                string description = text > 0 && text < strings.Count
                    ? strings[text].AsGodotDictionary()["text"].AsString() : "";
                _list.Set(lines, _cursor - first, Line(14 + _reclaimKind), description, null, null, false);
            }
        }
        else if (battle && _abilityKind >= 0 && _view.Content.Has("battle_abilities"))
        {
            var content = _view.Content.Data("battle_abilities");
            var strings = content["strings"].AsGodotArray();
            var battleText = _view.Content.Has("battle_text")
                ? _view.Content.Data("battle_text")["menu"].AsGodotArray() : new Godot.Collections.Array();
            var descriptions = content["descriptions"].AsGodotArray();
            var ids = KindAbilities(_abilityKind);
            // Kind 0 marks abilities assigned to chain buttons, other kinds mark defense buttons.
            // `buttonOf` turns slot position 0, 1, 2 into marks 2, 0, 1, and unassigned abilities
            // get -1.
            var slots = _abilityKind == 0 ? _view.ChainButtons : _view.DefenseButtons;
            var buttonOf = new[] { 2, 0, 1 };
            var lines = ids.ConvertAll(AbilityName);
            var markList = ids.ConvertAll(id =>
            {
                int slot = Array.IndexOf(slots, id);
                return slot < 0 ? -1 : buttonOf[slot];
            });
            // The cursor is clamped to the last ability, and an empty list falls back to id 0 and
            // cursor 0.
            int chosenId = ids.Count > 0 ? ids[Math.Min(_cursor, ids.Count - 1)] : 0;
            int textId = chosenId < descriptions.Count ? descriptions[chosenId].AsInt32() : 0;
            int risk = _view.Content.Data("abilities").GetValueOrDefault(chosenId.ToString(), new Godot.Collections.Dictionary())
              .AsGodotDictionary().GetValueOrDefault("cost", 0).AsInt32();
            _list.Set(lines, Math.Min(_cursor, Math.Max(0, ids.Count - 1)),
              battleText.Count > 2 ? battleText[2].AsGodotDictionary()["text"].AsString() : "BATTLE ABILITIES",
              textId > 0 ? Entry(strings, textId) : "", null, null, !_shortcut,
              statusBar: (Entry(strings, _abilityKind * 3), -1), cost: ("RISK", risk.ToString()),
              purple: false, markList: markList);
        }
        else if (battle && _view.Content.Has("battle_abilities"))
        {
            var content = _view.Content.Data("battle_abilities");
            var strings = content["strings"].AsGodotArray();
            var battleText = _view.Content.Has("battle_text")
                ? _view.Content.Data("battle_text")["menu"].AsGodotArray() : new Godot.Collections.Array();
            // Cursor 0 checks whether any owned ability id is below 40, and cursor 1 checks
            // whether any is 40 or above. The result picks description +1 or +2.
            bool startAvailable = _view.Abilities.Exists(id => _cursor == 0 ? id < 40 : id >= 40);
            var requirements = content["requirements"].AsGodotArray();
            // The next threshold is indexed by how many abilities have been reclaimed. Past the
            // end of the table it is 0, so NEXT shows 0PT.
            int next = _view.AbilitiesReclaimed < requirements.Count
                ? requirements[_view.AbilitiesReclaimed].AsInt32() : 0;
            int needed = Math.Max(0, next - _view.AbilityPoints);
            // The shortcut variant drops the header and the NEXT counter.
            if (_shortcut)
                _list.Set(new[] { Entry(strings, 0), Entry(strings, 3) }, _cursor,
                  null, Entry(strings, _cursor * 3 + (startAvailable ? 1 : 2)),
                  null, null, false);
            else
                _list.Set(new[] { Entry(strings, 0), Entry(strings, 3) }, _cursor,
                  battleText.Count > 2 ? battleText[2].AsGodotDictionary()["text"].AsString() : "BATTLE ABILITIES",
                  Entry(strings, _cursor * 3 + (startAvailable ? 1 : 2)),
                  ("NEXT", $"{needed}PT"));
        }
        _map.Visible = Visible && _page == 5;
        var shown = new List<string>();
        // The plain-text lines below are filled for each page; they are shown only when `plain`
        // set `_text` visible above.
        if (_page < 0)
            for (int i = 0; i < Rows.Length; i++)
                shown.Add((i == _row ? "> " : "  ") + Rows[i] + (Usable(i) ? "" : "  (not yet)"));
        else if (_page == 0)
        {
            shown.Add("Magic");
            var actions = _view.Content.Data("spells")["actions"].AsGodotDictionary();
            for (int i = 0; i < _view.Spells.Count; i++)
            {
                var s = actions.GetValueOrDefault(_view.Spells[i].ToString(),
                  new Godot.Collections.Dictionary()).AsGodotDictionary();
                shown.Add((i == _cursor ? "> " : "  ")
                  + $"{s.GetValueOrDefault("name", "?")}  MP {s.GetValueOrDefault("cost", 0)}");
            }
        }
        else if (_page == 1)
        {
            shown.Add("Break Arts");
            var actions = _view.Content.Data("spells")["actions"].AsGodotDictionary();
            for (int i = 0; i < _view.Arts.Count; i++)
            {
                var s = actions.GetValueOrDefault(_view.Arts[i].ToString(),
                  new Godot.Collections.Dictionary()).AsGodotDictionary();
                shown.Add((i == _cursor ? "> " : "  ")
                  + $"{s.GetValueOrDefault("name", "?")}  HP {s.GetValueOrDefault("cost", 0)}");
            }
        }
        else if (_page == 2 && _view.Battle is { } fieldBattle)
        {
            // Slots 0–2 are labelled Circle, Triangle and Square, padded to nine characters so the
            // ability names line up.
            string[] slots = { "Circle", "Triangle", "Square" };
            shown.Add("Chain Abilities");
            for (int i = 0; i < 3; i++)
                shown.Add($"  {slots[i],-9} {AbilityName(fieldBattle.ChainSlots[i])}");
            shown.Add("Defense Abilities");
            for (int i = 0; i < 3; i++)
                shown.Add($"  {slots[i],-9} {AbilityName(fieldBattle.DefenseSlots[i])}");
        }
        else if (_page == 5)
        {
            int scene = _map.Scene;
            var areas = _view.Content.Data("area_names")
              .GetValueOrDefault("list", new Godot.Collections.Array()).AsGodotArray();
            shown.Add((scene >= 0 && scene < areas.Count ? areas[scene].AsString() : "Map")
              + (MapCanvas.Areas(_view).Count > 1 ? "   (Square: next area)" : ""));
            shown.Add(_map.RoomName);
        }
        else if (_page == 8)
        {
            // The 64 flags from 960 are counted and then divided by 52 with integer arithmetic, so
            // 26 set flags read 50%.
            int treasure = 0;
            for (int i = 0; i < 64; i++)
                if (_view.Flags[960 + i] != 0) treasure++;
            shown.Add("Score");
            shown.Add($"  Treasure chests opened  {treasure * 100 / 52}%");
            // Map completion divides the visited count by 361, also truncating.
            shown.Add($"  Map completion          {_view.Visited.Count * 100 / 361}%");
            shown.Add($"  Break Arts learned      {_view.Arts.Count}");
        }
        else if (_page == 6)
            shown.Add("Data");
        else if (_page == 9)
        {
            var topics = _view.Content.Data("manual")["topics"].AsGodotArray();
            // A negative `_topic` lists the topic titles; otherwise the chosen topic's lines are
            // shown.
            if (_topic < 0)
            {
                shown.Add("Quick Manual");
                for (int i = 0; i < topics.Count; i++)
                    shown.Add((i == _cursor ? "> " : "  ") + $"{i + 1,2}. {TopicName(topics[i].AsGodotDictionary()["title"].AsString())}");
            }
            else
            {
                var pageLines = topics[_topic].AsGodotDictionary()["lines"].AsGodotArray();
                // Up to `ManualLines` lines are shown, starting at `_scroll`. Longer topics get a
                // range footer, e.g. scroll 10 of 30 lines with a 12-line page reads "(11-22 of
                // 30)".
                for (int i = _scroll; i < pageLines.Count && i < _scroll + ManualLines; i++)
                    shown.Add(pageLines[i].AsString());
                if (pageLines.Count > ManualLines)
                    shown.Add($"   ({_scroll + 1}-{Math.Min(pageLines.Count, _scroll + ManualLines)} of {pageLines.Count})");
            }
        }
        // A pending note is appended after a blank line on every plain page.
        if (_note.Length > 0) { shown.Add(""); shown.Add(_note); }
        _text.Text = string.Join("\n", shown);
        // Pictures are updated last, after the page state and text are final.
        ShowPictures();
    }
}
