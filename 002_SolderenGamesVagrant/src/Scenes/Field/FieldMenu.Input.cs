/*
 * Runs the field menu one frame at a time. Step reads presses through the supplied predicate and
 * routes them to the active page or sub-mode; _page is -1 for the top row list. Along the way it
 * moves cursors, plays menu sounds, and returns false once the menu has closed. The order of the
 * checks sets precedence: the settings panel, renaming, memory-card dialogs, the top list, then
 * each page's handler. Using a consumable goes through Use, which hands grimoires to Read and
 * GrimoireSpell and sums up stat changes as a message. StatusFighters and StatusIcons supply the
 * status page with combatants and icon slots.
 */
using Godot;
using Godot.Collections;
using System.Collections.Generic;
using Combatant = Solderen.Games.Vagrant.Battle.FieldBattleController<Solderen.Games.Vagrant.Scenes.Field.EventActor>.Combatant;
using Outcome = Solderen.Games.Vagrant.Battle.BattleOutcome;

namespace Solderen.Games.Vagrant.Scenes.Field;

public sealed partial class FieldMenu : PanelContainer
{
    /// <summary>One frame of the menu: returns whether the menu stays open.</summary>
    public bool Step(System.Func<string, bool> pressed)
    {
        // A hidden menu takes no input and reports itself closed.
        if (!Visible)
            return false;
        // On the chest page, buttons listed in _chestHeld are ignored until released. Released
        // ones are dropped from the set, and the wrapped predicate reports the remaining ones as
        // unpressed.
        if (_page == Chest && _chestHeld.Count > 0)
        {
            _chestHeld.RemoveWhere(button => !Input.IsActionPressed(button));
            // The original predicate is copied to a local first. A lambda that captured the
            // reassigned parameter would call itself without end.
            var input = pressed;
            pressed = button => !_chestHeld.Contains(button) && input(button);
        }
        // While the settings panel is visible the menu stays open, but Step handles nothing else.
        if (_settings.Visible)
            return true;
        if (_renaming != null)
        {
            StepName(pressed);
            return true;
        }
        // Page 7 opens the settings panel on entry. Reaching here means the panel has closed
        // again, so control returns to the top list.
        if (_page == 7)
        {
            _page = -1;
            RefreshPage();
            return true;
        }
        if (_cards.Open)
        {
            // A zero outcome means the card dialog is still running. Positive means a game was
            // loaded, and negative means the dialog was left without loading.
            var outcome = _cards.Step(pressed);
            if (outcome != 0)
            {
                // A load after game over passes the loaded data, or null when cancelled, and
                // closes the menu either way.
                if (_loadingGame)
                {
                    _loadingGame = false;
                    _view.AfterGameOver(outcome > 0 ? _cards.Loaded : null);
                    Show(false);
                    return false;
                }
                // A load started from the data page closes the menu only on success. A cancel
                // returns to the data page.
                if (_dataLoading)
                {
                    _dataLoading = false;
                    if (outcome > 0)
                    {
                        _view.AfterGameOver(_cards.Loaded);
                        Show(false);
                        return false;
                    }
                    RefreshPage();
                    return true;
                }
                if (_page == Data)
                {
                    RefreshPage();
                    return true;
                }
                if (_page == Container)
                {
                    Show(false);
                    return false;
                }
                // Any other page that opened the card dialog falls back to the top list.
                _page = -1;
            }
            RefreshPage();
            return true;
        }
        // Down gives +1 and up gives -1, so pressing both or neither gives 0.
        var step = pressed("ps_down") ? 1 : 0;
        step -= pressed("ps_up") ? 1 : 0;
        // When the menu was opened as a shortcut, leaving its page closes the whole menu instead
        // of showing the top list.
        if (_page < 0 && _shortcut)
        {
            Show(false);
            return false;
        }
        if (_page < 0)
        {
            var was = _row;
            if (step != 0)
            {
                // Moves with wraparound and skips rows that Usable rejects. For example, from row
                // 0 stepping up lands on the last row, (0 - 1 + Length) % Length.
                do
                    _row = (_row + step + Rows.Length) % Rows.Length;
                while (!Usable(_row));
            }
            if (_row != was)
                _view.MenuSound(4);
            if (_row != was)
                _artsRefused = false;
            // Choosing row 1 is refused unless a battle exists and is drawn. A second press while
            // the refusal text is still in the system box is not refused: it clears the box below
            // and opens the page anyway.
            var refused = pressed("ps_circle") && _row == 1 && _view.Battle?.Drawn != true
                && (!_artsRefused || _view.SystemBox.Text.Length <= 0);
            if (pressed("ps_circle") && !refused)
                _view.MenuSound(5);
            else if (pressed("ps_triangle") || pressed("ps_cross"))
                _view.MenuSound(6);
            if (refused)
            {
                _view.MenuSound(7);
                // The refusal message is filled from the "battle_text" content using the third
                // reason entry. Without that content an empty message is shown.
                var text = _view.Content.Has("battle_text") ? _view.Content.Data("battle_text") : null;
                _view.Message(text == null ? "" : SystemBox.Fill(
                    text["menu_refusal"].AsGodotDictionary(), new[] { text["menu_reasons"].AsGodotArray()[2].AsGodotDictionary()["text"].AsString() }, null), 1, 4, 90, false);
                _artsRefused = true;
                RefreshPage();
                return true;
            }
            if (pressed("ps_circle") && _row == 1 && _artsRefused)
            {
                _view.SystemBox.Text = "";
                _artsRefused = false;
            }
            if (pressed("ps_circle") && _row == 0)
            {
                _magicClass = -1;
                _view.Battle?.CoverHud(true, true, false);
            }
            if (pressed("ps_circle") && _row == 1)
            {
                // The arts category starts at Ashley's category, but never below 1. It is 1 when
                // there is no battle or no Ashley.
                _artsCategory = System.Math.Max(1, _view.Battle?.Ashley?.Category ?? 1);
                _artsCategories = false;
                _view.Battle?.CoverHud(true, true, false);
            }
            if (pressed("ps_circle"))
            {
                // Entering any page resets the cursor and the per-page sub-state, so nothing left
                // from an earlier visit carries over.
                _page = _row;
                _cursor = 0;
                _note = "";
                _topic = -1;
                _area = 0;
                _abilityKind = -1;
                if (_page == 2)
                    _view.Battle?.CoverHud(true, true, false);
                if (_page == 6)
                {
                    _cursor = 0;
                    _items.Enter();
                    _items.ShowAshley(null, "");
                }
                if (_page == 7)
                    _settings.Open(_view);
                if (_page == 3)
                {
                    // The items page opens on category 7, whose row 0 leads to equipment slots and
                    // other rows to setups.
                    _category = 7;
                    _items.Enter();
                    _items.ShowAshley(_view.Player, (_view.Battle?.Ashley?.BattleSet ?? "battle") + "_1");
                }
                if (_page == 5 && _view.Content.Has("map_menu"))
                    _map.Open(_view, 0, _view.Gameplay.Yaw);
                if (_page == 4 && _view.Content.Has("status_menu"))
                {
                    _statusChosen = 0;
                    _defencePage = -1;
                    _statusEquip = 0;
                    _statusWho = null;
                    _items.Enter();
                    _items.ShowAshley(_view.Player, (_view.Battle?.Ashley?.BattleSet ?? "battle") + "_1");
                }
            }
            else if (pressed("ps_triangle") || pressed("ps_cross"))
            {
                Show(false);
                return false;
            }
        }
        else if (_page == 3 && _equip > 0)
        {
            // _equip 1 picks one of the eight slots, and 2 picks the record to put in that slot.
            if (_equip == 1)
            {
                if (step != 0)
                {
                    _slot = (_slot + step + 8) % 8;
                    _view.MenuSound(4);
                }
                if (pressed("ps_circle"))
                {
                    _equip = 2;
                    _cursor = 0;
                    _view.MenuSound(5);
                }
                else if (pressed("ps_triangle") || pressed("ps_cross"))
                {
                    _equip = 0;
                    _cursor = 0;
                    _view.MenuSound(6);
                }
            }
            else
            {
                var candidates = SlotCandidates(_slot);
                // The extra entry at cursor 0 comes before all candidates. Confirming it changes
                // nothing and just returns to the slot list.
                var count = candidates.Count + 1;
                if (step != 0 && count > 1)
                {
                    _cursor = (_cursor + step + count) % count;
                    _view.MenuSound(4);
                }
                if (pressed("ps_square"))
                    _statPage = (_statPage + 1) % 3;
                if (pressed("ps_circle"))
                {
                    // Slots 0 and 1 get their own confirm sounds: 34 for the empty entry and 33
                    // for a real candidate.
                    _view.MenuSound((_slot <= 1 ? (_cursor == 0 ? 34 : 33) : 5));
                    if (_cursor > 0)
                    {
                        var record = candidates[_cursor - 1];
                        if (_slot == 0)
                            _view.Equip(record);
                        else _view.Wear(
                            record,
                            _slot is >= 2 and <= 3 ? SlotLimbs[_slot] : null);
                    }
                    _equip = 1;
                }
                else if (pressed("ps_triangle") || pressed("ps_cross"))
                {
                    _equip = 1;
                    _view.MenuSound(6);
                }
            }
        }
        else if (_page == 6)
        {
            StepData(pressed, step);
        }
        else if (_page == 5 && _view.Content.Has("map_menu"))
        {
            var back = _map.Step(_view, pressed, _view.Gameplay.Yaw);
            if (back == 2)
            {
                Show(false);
                return false;
            }
            if (back == 1)
                _page = -1;
        }
        else if (_page == 4 && _view.Content.Has("status_menu"))
        {
            if (!StepStatus(pressed))
                return false;
        }
        else if (_page == Reclaim)
        {
            StepReclaim(pressed, step);
        }
        else if (_page == 2)
        {
            if (_abilityKind < 0)
            {
                if (step != 0)
                {
                    // The kind list has two rows, 0 for chain abilities and 1 for defense
                    // abilities, so any step toggles between them.
                    _cursor = 1 - _cursor;
                    _view.MenuSound(4);
                }
                if (pressed("ps_circle"))
                {
                    // A kind with no abilities cannot be entered and plays the refusal sound.
                    if (KindAbilities(_cursor).Count == 0)
                        _view.MenuSound(7);
                    else
                    {
                        _abilityKind = _cursor;
                        _cursor = 0;
                        _view.MenuSound(5);
                    }
                }
                else if (pressed("ps_triangle") || pressed("ps_cross"))
                {
                    _page = -1;
                    _view.MenuSound(6);
                    _view.Battle?.CoverHud(true, false, false);
                }
            }
            else
            {
                var abilities = KindAbilities(_abilityKind);
                if (abilities.Count > 1 && step != 0)
                {
                    _cursor = (_cursor + step + abilities.Count) % abilities.Count;
                    _view.MenuSound(4);
                }
                var slots = _abilityKind == 0 ? _view.ChainButtons : _view.DefenseButtons;
                // Circle, triangle and square each bind the highlighted ability to button slot 0,
                // 1 or 2.
                var buttons = new[] { "ps_circle", "ps_triangle", "ps_square" };
                for (var b = 0; b < 3 && abilities.Count > 0; b++)
                    if (pressed(buttons[b]))
                    {
                        var chosen = abilities[System.Math.Min(_cursor, abilities.Count - 1)];
                        // The chosen ability is first cleared from every slot, so it ends up on
                        // one button only. If it sat in slot 2 and circle is pressed, slot 2
                        // becomes 0 and slot 0 takes it.
                        for (var s = 0; s < 3; s++)
                            if (slots[s] == chosen)
                                slots[s] = 0;
                        slots[b] = chosen;
                        _view.MenuSound(5);
                        break;
                    }
                // Cross is not a binding button here; it backs out to the kind list and puts the
                // cursor on the kind just left.
                if (pressed("ps_cross"))
                {
                    _cursor = _abilityKind;
                    _abilityKind = -1;
                    _view.MenuSound(6);
                }
            }
        }
        else if (_page == 3 && _setup >= 0)
        {
            return StepSetup(pressed, step);
        }
        else if (_page == 3)
        {
            // While the action list is open, moves and cancels are handled here. Circle falls
            // through to the confirm logic below, which reads _itemAction.
            if (_itemAction >= 0 && !pressed("ps_circle"))
            {
                var count = ItemActions().Count;
                if (step != 0)
                {
                    _itemAction = (_itemAction + step + count) % count;
                    _actionRefusal = "";
                    _view.MenuSound(4);
                }
                if (pressed("ps_triangle") || pressed("ps_cross"))
                {
                    _itemAction = -1;
                    _actionRefusal = "";
                    _view.MenuSound(6);
                }
                RefreshPage();
                return true;
            }
            // Right or R1 gives +1 and left or L1 gives -1. The category wraps among eight, so
            // left from 0 reaches 7.
            var shift = (pressed("ps_right") || pressed("ps_r1") ? 1 : 0) - (pressed("ps_left") || pressed("ps_l1") ? 1 : 0);
            if (shift != 0)
            {
                _category = (_category + shift + 8) % 8;
                _cursor = 0;
                _view.MenuSound(4);
            }
            var rows = CategoryRows();
            if (rows.Count > 1 && step != 0)
            {
                _cursor = (_cursor + step + rows.Count) % rows.Count;
                _view.MenuSound(4);
            }
            if (pressed("ps_circle") && rows.Count > 0)
            {
                // Categories 1, 2 and 5 use the action list. With a list already open, confirm
                // runs EquipmentAction; otherwise it opens the list at action 0.
                var pockets = _category is >= 1 and <= 2 or 5;
                var purchasable = pockets && _itemAction >= 0;
                if (!purchasable)
                    _view.MenuSound(_category == 6 && _itemAction is 1 or 2 ? 28 : 5);
                if (purchasable)
                    EquipmentAction();
                else if (_category is >= 1 and <= 2 or 5)
                {
                    _itemAction = 0;
                    _actionRefusal = "";
                }
                else if (_category == 7)
                {
                    if (_cursor == 0)
                    {
                        _equip = 1;
                        _slot = 0;
                    }
                    else
                    {
                        _setup = 0;
                        _setupCursor = 0;
                        _setupNote = "";
                        _items.ShowAshley(null, "");
                    }
                    _cursor = 0;
                }
                else if (_category == 6 && _itemAction < 0)
                {
                    _itemAction = 0;
                }
                else if (_category == 6 && _itemAction != 0)
                {
                    var owned = Consumables();
                    if (_cursor < owned.Count && _itemAction is 1 or 2)
                    {
                        var id = owned[_cursor];
                        // Action 2 removes the whole stack at once. Action 1 takes one away and
                        // removes the entry when the count reaches zero. The short-circuit means
                        // action 2 never decrements.
                        if (_itemAction == 2 || (_view.Items[id] -= 1) <= 0)
                            _view.Items.Remove(id);
                        // Pulls the cursor back inside the shortened list, or to 0 once it is
                        // empty.
                        _cursor = System.Math.Min(_cursor, System.Math.Max(0, Consumables().Count - 1));
                    }
                    _itemAction = -1;
                }
                else if (_category == 6)
                {
                    // Action 0 uses the item. The menu closes before the item takes effect, so the
                    // result appears as a field message or announcement.
                    _itemAction = -1;
                    var owned = Consumables();
                    if (_cursor < owned.Count)
                    {
                        var id = owned[_cursor];
                        var definition = _view.Content.Data("consumables").GetValueOrDefault(id.ToString(), new Dictionary()).AsGodotDictionary();
                        var grimoire = definition.GetValueOrDefault("grimoire", false).AsBool();
                        _learned = "";
                        Show(false);
                        // For a book whose spell is unknown, Cast is tried first with Use as its
                        // callback. An empty result means casting began and the book is consumed
                        // later. Otherwise, including an already known spell, the book is read
                        // now.
                        if (grimoire)
                        {
                            var spell = GrimoireSpell(definition["action"].AsInt32());
                            if (!_view.Spells.Contains(spell) && _view.Cast(spell, () => Use(id)).Length == 0)
                                return false;
                            _note = Use(id);
                            // A newly learned spell is announced. Any other note, such as "already
                            // known", is shown as a message.
                            if (_learned.Length > 0)
                                _view.Announce(23, _learned);
                            else if (_note.Length > 0)
                                _view.Message(_note, 3, 3, 60, true);
                            return false;
                        }
                        var battle = _view.Battle;
                        // Other consumables are aimed at Ashley alone, and the item is used up
                        // only when the action lands through the callback. If AimAt declines, the
                        // refusal sound plays.
                        if (battle?.Ashley is { } ashley && battle.AimAt(new List<System.ValueTuple<Combatant, List<int>>> { new(ashley, new List<int> { -1 }) }, null, (ashley, damage) =>
                        {
                            _learned = "";
                            Use(id);
                        }, definition, 0))
                            return false;
                        Refuse();
                        return false;

                        void Refuse() => _view.MenuSound(7);
                    }
                }
            }
            else if (pressed("ps_triangle") || pressed("ps_cross"))
            {
                _page = -1;
                _view.MenuSound(6);
            }
        }
        else if (_page == Chest && _chest != null)
        {
            var contents = _view.ChestContents(_chest);
            if (contents.Count > 1 && step != 0)
            {
                _cursor = (_cursor + step + contents.Count) % contents.Count;
                _view.MenuSound(4);
            }
            // Takes the highlighted item. Sound 13 means success and 7 means the take failed.
            if (pressed("ps_circle") && contents.Count > 0)
                _view.MenuSound(_view.TakeFromChest(_chest, System.Math.Min(_cursor, contents.Count - 1)) ? 13 : 7);
            else if (pressed("ps_square"))
            {
                var before = contents.Count;
                // Take all: the index advances only when a take fails, so after a success the same
                // index is tried again.
                for (var index = 0; index < contents.Count;)
                    if (!_view.TakeFromChest(_chest, index))
                        index++;
                // Success is judged by whether the list shrank at all, so one item taken is enough
                // for the success sound.
                _view.MenuSound(contents.Count < before ? 13 : 7);
            }
            else if (pressed("ps_triangle") || pressed("ps_cross"))
            {
                _view.MenuSound(6);
                _chest = null;
                Show(false);
                return false;
            }
            // Contents are read again after taking. An emptied chest closes the menu, and
            // otherwise the cursor is clamped to what is left.
            contents = _view.ChestContents(_chest);
            if (contents.Count == 0)
            {
                _chest = null;
                Show(false);
                return false;
            }
            _cursor = System.Math.Min(_cursor, contents.Count - 1);
        }
        else if (_page == Container)
        {
            var result = StepContainer(pressed, step);
            RefreshPage();
            return result;
        }
        else if (_page == 9)
        {
            // Page 9 is the manual. It lists topics from the "manual" content, and selecting one
            // scrolls through that topic's lines.
            var topics = _view.Content.Data("manual")["topics"].AsGodotArray();
            if (_topic < 0)
            {
                if (step != 0)
                    _cursor = (_cursor + step + topics.Count) % topics.Count;
                if (pressed("ps_circle"))
                {
                    _topic = _cursor;
                    _scroll = 0;
                }
                else if (pressed("ps_triangle") || pressed("ps_cross"))
                    _page = -1;
            }
            else
            {
                var lines = topics[_topic].AsGodotDictionary()["lines"].AsGodotArray().Count;
                // Scroll stays between 0 and lines minus ManualLines. For example, with 20 lines
                // and a 12-line window it ranges over 0 to 8, and shorter topics stay at 0.
                _scroll = System.Math.Clamp(_scroll + step, 0, System.Math.Max(0, lines - ManualLines));
                if (pressed("ps_triangle") || pressed("ps_cross"))
                    _topic = -1;
            }
        }
        else if (_page == 0 && _view.Content.Has("magic_menu"))
        {
            return StepMagic(pressed, step);
        }
        else if (_page == 1)
        {
            return StepArts(pressed, step);
        }
        else if (_page == 0 && step != 0 && _view.Spells.Count > 1)
        {
            _cursor = (_cursor + step + _view.Spells.Count) % _view.Spells.Count;
        }
        else if (_page == 0 && pressed("ps_circle") && _view.Spells.Count > 0)
        {
            // Casting the highlighted spell closes the menu when Cast returns an empty note. A
            // non-empty note stays on the page as an explanation.
            _note = _view.Cast(_view.Spells[System.Math.Min(_cursor, _view.Spells.Count - 1)]);
            if (_note.Length == 0)
            {
                Show(false);
                return false;
            }
        }
        else if (pressed("ps_triangle") || pressed("ps_cross"))
        {
            _page = -1;
            _note = "";
        }
        RefreshPage();
        return true;
    }

    /// <summary>
    /// Cursor 0 saves and 1 loads. The card dialog then runs inside Step until it reports an
    /// outcome.
    /// </summary>
    private void StepData(System.Func<string, bool> pressed, int step)
    {
        if (step != 0)
        {
            _cursor = 1 - _cursor;
            _view.MenuSound(4);
        }
        if (pressed("ps_circle"))
        {
            // Saving needs an active save point; with SavePoint 0 it plays the refusal sound.
            if (_cursor == 0 && _view.SavePoint == 0)
            {
                _view.MenuSound(7);
                return;
            }
            _view.MenuSound(5);
            if (_cursor == 0)
            {
                _cards.OpenSave(_view.SavePoint, true);
            }
            else
            {
                // The flag routes the dialog's outcome to the load branch of Step.
                _dataLoading = true;
                _cards.OpenLoad(true);
            }
        }
        else if (pressed("ps_triangle") || pressed("ps_cross"))
        {
            _page = -1;
            _view.MenuSound(6);
        }
    }

    /// <summary>
    /// Applies a consumable to Ashley and returns a message describing the effect. It returns an
    /// empty string when there is no battle or no Ashley, and for a book that was learned.
    /// </summary>
    private string Use(int id)
    {
        var ashley = _view.Battle?.Ashley;
        if (ashley == null)
            return "";
        var items = _view.Content.Data("consumables");
        var definition = items.TryGetValue(id.ToString(), out var entry) ? entry.AsGodotDictionary() : new Dictionary();
        // An item without a definition under "consumables" is reported as unusable and is not
        // consumed.
        if (definition.Count == 0)
            return "The " + _view.ItemName(id) + " cannot be used here.";
        if (definition.TryGetValue("grimoire", out var grimoire) && grimoire.AsBool())
            return Read(id, definition["action"].AsInt32());
        _view.Acted(definition.TryGetValue("action", out var act) ? act.AsInt32() : 0);
        // A first effect of 33 reveals traps, and each revealed part is hidden from the HUD. Any
        // other item plays its visual on Ashley instead.
        if (definition["effects"].AsGodotArray().Count > 0 && definition["effects"].AsGodotArray()[0].AsGodotDictionary()["effect"].AsInt32() == 33)
        {
            foreach (var part in _view.SeeTraps(definition.TryGetValue("visual", out var reveal) ? reveal.AsInt32() : 0, ashley.Actor))
                _view.Battle?.HideHudFor(part);
        }
        else _view.Battle?.HideHudFor(_view.PlayEffect(definition.TryGetValue("visual", out var visual) ? visual.AsInt32() : 0, ashley.Actor, ashley.Actor));
        var changed = new List<string>();
        // HP, MP, RISK and status are recorded before the action so the message can report
        // differences. For example, HP 40 before and 65 after gives "HP +25".
        var hp = ashley.Hp;
        var mp = ashley.Mp;
        var risk = ashley.Risk;
        var status = ashley.Status;
        var result = _view.Battle?.UseAction(definition.TryGetValue("action", out var action) ? action.AsInt32() : 0);
        if (result != null && result.Kind != Outcome.Miss)
        {
            if (result.HpMode == 2)
                changed.Add($"HP +{ashley.Hp - hp}");
            if (result.MpMode == 2)
                changed.Add($"MP +{ashley.Mp - mp}");
            if (result.RiskMode == 2)
                changed.Add($"RISK -{risk - ashley.Risk}");
            // Status bits set before but clear after count as cured. Bits that appear only after
            // count as strengthened.
            if ((status & ~ashley.Status) != 0)
                changed.Add("cured");
            if ((ashley.Status & ~status) != 0)
                changed.Add("strengthened");
            (int Index, int Value, int Mode)[] stats = { (0, result.Strength, result.StrengthMode), (1, result.Intelligence, result.IntelligenceMode), (2, result.Agility, result.AgilityMode), (3, result.MaxHp, result.MaxHpMode), (4, result.MaxMp, result.MaxMpMode) };
            string[] labels = { "STR", "INT", "AGL", "Max HP", "Max MP" };
            foreach (var (index, value, mode) in stats)
            {
                // Mode 0 leaves a stat out. Mode 2 reports it with "+" and any other mode with
                // "-".
                if (mode != 0)
                    changed.Add($"{labels[index]} {(mode == 2 ? "+" : "-")}{value}");
            }
        }
        // One item is consumed whenever a definition exists, even if the action missed or returned
        // no result.
        _view.Items[id] -= 1;
        if (_view.Items[id] <= 0)
            _view.Items.Remove(id);
        return _view.ItemName(id) + ": " + (changed.Count > 0 ? string.Join(", ", changed) : "no effect.");
    }

    /// <summary>
    /// A book's base action in 106 to 133 is moved past spells already known, at most three steps
    /// and never past 134. For example, with 106 and 107 known, 106 becomes 108.
    /// </summary>
    private int GrimoireSpell(int action)
    {
        for (var taught = 0; action is >= 106 and <= 133 && taught < 3 && _view.Spells.Contains(action); action++, taught++) { }
        return action;
    }

    /// <summary>Teaches the book's spell and uses the book up; a known spell is refused.</summary>
    private string Read(int id, int action)
    {
        // The book resolves through GrimoireSpell, so a book whose spell is known can teach the
        // next spell in its run.
        action = GrimoireSpell(action);
        var name = (_view.Content.Data("spells")["actions"].AsGodotDictionary().TryGetValue(action.ToString(), out var spell) ? spell.AsGodotDictionary() : new Dictionary())
            .GetValueOrDefault("name", $"spell {action}").AsString();
        if (_view.Spells.Contains(action))
            return name + " is already known.";
        // On success the spell is added, one book is consumed, and _learned carries the name. The
        // empty return tells callers to announce _learned instead of showing a note.
        _view.Spells.Add(action);
        _view.Items[id] -= 1;
        if (_view.Items[id] <= 0)
            _view.Items.Remove(id);
        _learned = name;
        return "";
    }

    private System.Collections.Generic.List<Combatant> StatusFighters()
    {
        // Ashley comes first when present, followed by hostile combatants that are alive and
        // visible.
        var fighters = new System.Collections.Generic.List<Combatant>();
        var ashley = _view.Battle?.Ashley;
        if (ashley != null)
            fighters.Add(ashley);
        if (_view.Battle != null)
            foreach (var combatant in _view.Battle.Combatants.Values)
                if (combatant != _view.Battle.Ashley && combatant.Hostile && !combatant.Dead && combatant.Actor.Visible)
                    fighters.Add(combatant);
        return fighters;
    }

    /// <summary>
    /// A chosen combatant that has left StatusFighters, for example by dying, falls back to Ashley.
    /// It is null without a battle.
    /// </summary>
    private Combatant StatusWho => _statusWho is { } who && StatusFighters().Contains(who) ? who : _view.Battle?.Ashley;

    private System.Collections.Generic.List<int> StatusIcons(Combatant who)
    {
        // Each status flag is mapped to an icon slot. The sorted set orders icons by slot, not by
        // flag, so flag 3 (slot 4) appears after flag 7 (slot 3).
        var shown = new System.Collections.Generic.SortedSet<int>();
        var any = new (int Flag, int Slot)[]
        {
            (1, 0), (6, 1), (2, 2), (7, 3),
            (3, 4), (8, 5), (10, 6),
            (11, 7), (15, 8), (16, 9),
            (17, 10), (18, 11), (13, 12),
        };
        foreach (var (flag, slot) in any)
            if (who.Has(flag))
                shown.Add(slot);
        return new System.Collections.Generic.List<int>(shown);
    }
}
