/*
 * Builds the text, highlight and per-row state for each page of the in-field control menu (command
 * list, Magic, Break Arts, Battle Abilities, reclaim prompt, Data, Status, equipment stats, item
 * results, Score and manual topics) from JSON tables fetched through content.Data. Each builder
 * reads named arrays from those tables and falls back to uppercase CommandRows names, fixed
 * literals or empty strings when a table or entry is absent. It then hands labels, a cursor
 * position, a help line and per-row state lists to MenuListPage or the other page records. Long
 * lists share one scrolling scheme: a window of eight rows (four on the reclaim page) whose top
 * moves only once the cursor passes its last row. ClassSpells filters the magic tables by the
 * learned list and is reused by ShortcutName and BuildMagicPage to hide empty classes. Game state
 * arrives only as arguments and delegates, and nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using CalnoDex.Imaging;
using Solderen.Games.Vagrant.Battle;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Field;

/// <summary>Battle-menu control pages for field actions.</summary>
public static class FieldMenuPages {
    /// <summary>The ten rows of the battle control menu, named by <c>battle_text.menu</c>.</summary>
    public static readonly string[] CommandRows = { "Magic", "Break Arts", "Battle Abilities", "Items",
        "Status", "Map", "Data", "Options", "Score", "Quick Manual" };

    /// <summary>Button inputs 4–7 switch classes 1, 2, 0 and 3, in that order.</summary>
    public static readonly int[] ShortcutClasses = { 1, 2, 0, 3 };

    /// <summary>
    /// Takes the array named key from document doc and passes it with index and fill values to
    /// RetailText.Entry; a missing document or a non-array value arrives there as null.
    /// </summary>
    public static string Entry(FieldContent content, string doc, string key, int index, params string[] values) =>
        RetailText.Entry(content.Data(doc)?[key] as JsonArray, index, values);

    /// <summary>
    /// Abilities are keyed by the decimal id string, so id 7 reads abilities["7"].name; any missing
    /// step yields "".
    /// </summary>
    public static string AbilityName(FieldContent content, int id) =>
        ((content.Data("abilities")?[id.ToString()] as JsonObject)?["name"])?.GetValue<string>() ?? "";

    /// <summary>
    /// Spells and Break Arts share spells.actions, keyed by decimal id; BuildArtsPage shows this
    /// same cost as HP. An absent entry costs 0.
    /// </summary>
    public static int SpellCost(FieldContent content, int spell) =>
        (((content.Data("spells")?["actions"] as JsonObject)?[spell.ToString()])?["cost"])?.GetValue<int>() ?? 0;

    /// <summary>
    /// Same lookup as SpellCost but reads the name, and returns fallback when any step is missing.
    /// </summary>
    public static string SpellName(FieldContent content, int spell, string fallback = "") =>
        (((content.Data("spells")?["actions"] as JsonObject)?[spell.ToString()])?["name"])?.GetValue<string>() ?? fallback;

    /// <summary>
    /// Returns the class's spells in the order of the magic_menu class table, not in learned order,
    /// keeping only the ids present in learnedSpells.
    /// </summary>
    public static List<int> ClassSpells(FieldContent content, int magicClass,
                                        IReadOnlyList<int> learnedSpells) {
        List<int> spells = new();
        // A missing table, a class outside 0..Count-1 or a non-array class entry all give an empty
        // list, which callers treat as a class with nothing learned.
        if (content.Data("magic_menu")?["classes"] is not JsonArray classes ||
            magicClass < 0 || magicClass >= classes.Count ||
            classes[magicClass] is not JsonArray list) return spells;
        foreach (JsonNode? node in list) {
            // A null table node reads as id 0, which is kept only if 0 is in the learned list.
            int id = node?.GetValue<int>() ?? 0;
            if (Contains(learnedSpells, id)) spells.Add(id);
        }
        return spells;
    }

    private static bool Contains(IReadOnlyList<int> list, int value) {
        // Linear scan, so each ClassSpells call costs the class size times the learned count.
        for (int i = 0; i < list.Count; i++) if (list[i] == value) return true;
        return false;
    }

    /// <summary>The label shown on an inactive battle-control input.</summary>
    public static string ShortcutName(FieldContent content, int command,
                                      IReadOnlyList<int> learnedSpells) {
        // Command mapping: 0 shows the Items row label, 3 the Break Arts label, 1 and 2 the first
        // word of a battle-ability string, and 4–7 the first word of a magic class title. Callers
        // pass 0–7, because 4–7 index ShortcutClasses by command - 4.
        JsonArray? names = content.Data("battle_text")?["menu"] as JsonArray;
        // Prefers the localised battle_text.menu[row].text and falls back to the uppercase
        // CommandRows name when the table is missing, too short or the entry has no text.
        string MenuName(int row) =>
            names != null && row < names.Count
                ? (names[row] as JsonObject)?["text"]?.GetValue<string>() ?? CommandRows[row].ToUpperInvariant()
                : CommandRows[row].ToUpperInvariant();
        if (command == 0) return MenuName(3);
        if (command == 3) return MenuName(1);
        if (command is 1 or 2) {
            JsonArray? abilityNames = content.Data("battle_abilities")?["strings"] as JsonArray;
            // Without the battle_abilities table the fixed labels are used, but a table that is
            // too short gives "" instead.
            if (abilityNames == null) return command == 1 ? "DEFENSE" : "CHAIN";
            // Command 1 reads ability string 3 and command 2 reads string 0, the same entries
            // BuildAbilitiesPage uses as its two top-level labels.
            int index = command == 1 ? 3 : 0;
            if (index >= abilityNames.Count) return "";
            string text = (abilityNames[index] as JsonObject)?["text"]?.GetValue<string>() ?? "";
            // Only the first space-separated word is kept, so a text "X Y" shows as "X".
            return text.Split(' ')[0];
        }
        JsonArray? spells = content.Data("magic_menu")?["strings"] as JsonArray;
        // A class with no learned spells gets no label at all, even when its title exists.
        if (spells == null || ClassSpells(content, ShortcutClasses[command - 4], learnedSpells).Count == 0)
            return "";
        // Magic strings come in groups of three per class: the title at class*3, then two help
        // lines. For example, command 4 maps to class 1, which gives entry 3.
        int entry = ShortcutClasses[command - 4] * 3;
        if (entry >= spells.Count) return "";
        string name = (spells[entry] as JsonObject)?["text"]?.GetValue<string>() ?? "";
        return name.Split(' ')[0];
    }

    /// <summary>
    /// Lists only the rows for which usable(i) is true, so positions in the result no longer equal
    /// CommandRows indices.
    /// </summary>
    public static MenuListPage BuildCommandList(FieldContent content, int selectedRow,
                                                bool weaponDrawn,
                                                Func<int, bool> usable) {
        JsonArray? names = content.Data("battle_text")?["menu"] as JsonArray;
        List<string> labels = new();
        List<int> flags = new();
        int selected = 0;
        for (int i = 0; i < CommandRows.Length; i++) {
            if (!usable(i)) continue; // menu_action refuses a hidden row.
            // Converts selectedRow to its position among the rows shown so far. With rows 0 and 2
            // hidden, selectedRow 3 becomes 1. If selectedRow is itself hidden, the selection
            // stays at 0.
            if (i == selectedRow) selected = labels.Count;
            labels.Add(names != null && i < names.Count
                ? (names[i] as JsonObject)?["text"]?.GetValue<string>() ?? CommandRows[i].ToUpperInvariant()
                : CommandRows[i].ToUpperInvariant());
            // The Break Arts row (index 1) is flagged 1 while no weapon is drawn; all other rows
            // get 0.
            flags.Add(i == 1 && !weaponDrawn ? 1 : 0);
        }
        return new(labels, selected, null, "", null, null, true, null, flags);
    }

    /// <summary>
    /// magicClass chooses the mode: a negative value lists the classes, 4 lists teleport
    /// destinations, and 0–3 list that class's learned spells. cursor is an index into the full
    /// underlying list, not the visible window.
    /// </summary>
    public static MenuListPage BuildMagicPage(FieldContent content, int magicClass, int cursor,
                                              bool shortcut, int[] flags,
                                              bool teleportAvailable,
                                              IReadOnlyList<int> teleportChoices,
                                              Func<int, bool> canTeleport,
                                              Func<int, int> teleportCost,
                                              IReadOnlyList<int> learnedSpells,
                                              Func<int, bool> spellCastable) {
        // Unlike the other lookups here, magic_menu is read without a null check, so the document
        // must exist.
        JsonObject data = content.Data("magic_menu");
        JsonArray? strings = data["strings"] as JsonArray;
        JsonArray? menu = content.Data("battle_text")?["menu"] as JsonArray;
        string title = menu != null && menu.Count > 0
            ? (menu[0] as JsonObject)?["text"]?.GetValue<string>() ?? "MAGIC"
            : "MAGIC";
        if (magicClass < 0) {
            List<string> labels = new();
            List<int> hidden = new();
            // Four class rows with titles at c*3; a row is hidden (1) when its class has no
            // learned spells.
            for (int c = 0; c < 4; c++) {
                labels.Add(RetailText.Entry(strings, c * 3));
                hidden.Add(ClassSpells(content, c, learnedSpells).Count == 0 ? 1 : 0);
            }
            JsonArray? tele = data["teleport_strings"] as JsonArray;
            // The fifth Teleport row exists only while flags[181] is nonzero, and it is hidden
            // while teleportAvailable is false.
            if (flags[181] != 0) {
                labels.Add(RetailText.Entry(tele, 0));
                hidden.Add(teleportAvailable ? 0 : 1);
            }
            // Help line: on the Teleport row, teleport entry 2 when flags[181] is 2, otherwise
            // entry 1. On a class row, entry cursor*3+1, or +2 when the class is empty. For
            // example, cursor 2 with learned spells gives entry 7.
            string command = cursor == 4
                ? RetailText.Entry(tele, flags[181] == 2 ? 2 : 1)
                : RetailText.Entry(strings, cursor * 3 + (ClassSpells(content, cursor, learnedSpells).Count == 0 ? 2 : 1));
            return new(labels, cursor, title, command,
                       null, null, !shortcut, null, hidden);
        }
        if (magicClass == 4) {
            JsonArray? destinations = data["teleport_strings"] as JsonArray;
            // Scroll window: the first visible row is cursor-7 clamped to 0..Count-8. With 12
            // choices and cursor 9, rows 2–9 are shown and the highlight sits on visible row 7.
            int firstChoice = Math.Clamp(cursor - 7, 0, Math.Max(0, teleportChoices.Count - 8));
            int count = Math.Min(8, teleportChoices.Count - firstChoice);
            List<string> places = new(count);
            List<int> locked = new(count);
            for (int i = 0; i < count; i++) {
                int choice = teleportChoices[firstChoice + i];
                // Teleport strings hold two entries per destination from index 3: the name at 3+2c
                // and the help at 4+2c. Destination 2 therefore uses 7 and 8.
                places.Add(RetailText.Entry(destinations, 3 + choice * 2));
                locked.Add(canTeleport(choice) ? 0 : 1);
            }
            // When choices exist, cursor must be below teleportChoices.Count. The help line is
            // replaced by entry 2 when flags[342 + choice] equals 2.
            int teleportChoice = teleportChoices.Count > 0 ? teleportChoices[cursor] : 0;
            return new(places, cursor - firstChoice, title,
                       RetailText.Entry(destinations, flags[342 + teleportChoice] == 2 ? 2 : 4 + teleportChoice * 2),
                       null, null, !shortcut,
                       (RetailText.Entry(destinations, 0), -1),
                       locked,
                       ("MP", teleportCost(teleportChoice).ToString()));
        }
        IReadOnlyList<int> spells = ClassSpells(content, magicClass, learnedSpells);
        JsonArray? classes = (data["classes"] as JsonArray)?[magicClass] as JsonArray;
        // The base help-string index for each class's spells; a spell's help is base plus its
        // position in the full class table. For example, class 1 with the spell at position 4
        // gives 34.
        int[] commandRows = { 12, 30, 36, 54 };
        // Same eight-row window as the teleport list, here over the learned spells only.
        int firstSpell = Math.Clamp(cursor - 7, 0, Math.Max(0, spells.Count - 8));
        int visible = Math.Min(8, spells.Count - firstSpell);
        List<string> names = new(visible);
        List<int> casterHidden = new(visible);
        for (int i = 0; i < visible; i++) {
            int spell = spells[firstSpell + i];
            names.Add(SpellName(content, spell, ""));
            casterHidden.Add(spellCastable(spell) ? 0 : 1);
        }
        int current = spells.Count > 0 ? spells[cursor] : 0;
        int commandIndex = 0;
        // commandIndex ends at the last position in the unfiltered class table holding the current
        // id, and stays 0 when the id is absent.
        if (classes != null) {
            for (int i = 0; i < classes.Count; i++) {
                if ((classes[i]?.GetValue<int>() ?? 0) == current) commandIndex = i;
            }
        }
        // With no learned spells the help line is empty and no MP cost pair is shown.
        return new(names, cursor - firstSpell, title,
                   spells.Count > 0 ? RetailText.Entry(strings, commandRows[magicClass] + commandIndex) : "",
                   null, null, !shortcut,
                   (RetailText.Entry(strings, magicClass * 3), -1), casterHidden,
                   spells.Count > 0 ? ("MP", SpellCost(content, current).ToString()) : null);
    }

    /// <summary>
    /// Has two modes: the ten-category overview when viewingCategories is set, otherwise the arts
    /// of one category followed by a Back row. category is 1-based, while cursor in the overview is
    /// 0-based, so it addresses category cursor+1.
    /// </summary>
    public static MenuListPage BuildArtsPage(FieldContent content, int category,
                                             bool viewingCategories, int cursor,
                                             bool shortcut, bool weaponDrawn,
                                             int heldCategory,
                                             ICollection<int> learnedArts, int[] artKills,
                                             Func<int, bool> artUsable) {
        JsonArray? names = content.Data("break_arts")?["strings"] as JsonArray;
        JsonArray? menu = content.Data("battle_text")?["menu"] as JsonArray;
        string title = menu != null && menu.Count > 1
            ? (menu[1] as JsonObject)?["text"]?.GetValue<string>() ?? "BREAK ARTS"
            : "BREAK ARTS";
        if (viewingCategories) {
            List<string> labels = new();
            List<int> hidden = new();
            List<int> selected = new();
            // The overview shows eight of ten categories. The start is clamped to 0–2, so cursor 9
            // starts at 2 and shows categories 3–10.
            int first = Math.Clamp(cursor - 7, 0, 2);
            for (int c = first + 1; c <= Math.Min(10, first + 8); c++) {
                labels.Add(RetailText.Entry(names, (c - 1) * 3));
                // FUN_1f6f8 resolves the cursor's eleven rows through the grid at
                // 0x6db38; an empty category row is drawn in the black state.
                hidden.Add(BreakArtsMenuState.CategoryArts(c, learnedArts).Count == 0 ? 1
                    : c == heldCategory ? 3 : 0);
                // Each overview row carries 3+c, the same number the category page passes beside
                // its header.
                selected.Add(3 + c);
            }
            // Help uses the category's group of three strings: cursor*3+1, or +2 when nothing in
            // it is learned.
            bool empty = BreakArtsMenuState.CategoryArts(cursor + 1, learnedArts).Count == 0;
            return new(labels, cursor - first, title,
                       RetailText.Entry(names, cursor * 3 + (empty ? 2 : 1)),
                       null, null, !shortcut,
                       (RetailText.Entry(names, 30), -1), hidden,
                       null, selected, !weaponDrawn);
        }
        // The arts list, plus a Back row at index arts.Count.
        IReadOnlyList<int> arts = BreakArtsMenuState.CategoryArts(category, learnedArts);
        // A Back row follows the arts themselves. info.txt marks it yellow.
        List<string> title2 = new(arts.Count + 1);
        List<int> hidden2 = new(arts.Count + 1);
        for (int i = 0; i < arts.Count; i++) {
            title2.Add(SpellName(content, arts[i], ""));
            // State 1 marks an art that artUsable rejects; the Back row appended below gets state
            // 2.
            hidden2.Add(artUsable(arts[i]) ? 0 : 1);
        }
        title2.Add(RetailText.Entry(names, 30));
        hidden2.Add(2);
        // Art help entries start at 32 and are offset by the art id minus 184, so art 184 reads 32
        // and art 186 reads 34. With the cursor on Back, entry 31 is shown.
        string command = cursor < arts.Count
            ? RetailText.Entry(names, 32 + arts[cursor] - 184)
            : RetailText.Entry(names, 31);
        (string, string)? progress = null;
        // Kill thresholds and artKills are indexed by category % 10, so category 10 uses slot 0.
        int suffix = category % 10;
        int reclaimed = arts.Count;
        // The NEXT counter appears only while fewer than four arts are learned. It shows the
        // threshold for the next art minus current kills, floored at 0. For example, 2 arts, a
        // threshold of 30 and 12 kills show "18PT".
        if (reclaimed < 4 &&
            (content.Data("spells")?["art_kills"] as JsonArray)?[suffix] is JsonArray kills &&
            reclaimed < kills.Count) {
            progress = ("NEXT",
                $"{Math.Max(0, (kills[reclaimed]?.GetValue<int>() ?? 0) - artKills[suffix])}PT");
        }
        (string, string)? cost = cursor < arts.Count
            ? ("HP", SpellCost(content, arts[cursor]).ToString()) : null;
        // The header pairs the category title at (category-1)*3 with the same 3+category value
        // used in the overview rows.
        return new(title2, cursor, title, command, progress, null, !shortcut,
                   (RetailText.Entry(names, (category - 1) * 3), 3 + category), hidden2, cost, null, !weaponDrawn);
    }

    /// <summary>
    /// Stage 1 is a two-choice confirmation; any other stage lists abilities from reclaimable with
    /// a help line for the highlighted one.
    /// </summary>
    public static MenuListPage BuildReclaimPage(FieldContent content, int stage, int kind,
                                                int cursor,
                                                IReadOnlyList<int> reclaimable) {
        JsonObject data = content.Data("battle_abilities");
        JsonArray? unlock = data["unlock"] as JsonArray;
        // Returns unlock[k].text, or "" when the table, the entry or its text is missing.
        string Line(int k) => unlock != null && k < unlock.Count
            ? (unlock[k] as JsonObject)?["text"]?.GetValue<string>() ?? "" : "";
        if (stage == 1) {
            // unlock 12 is the question; unlock 14/15 are the yes/no answers.
            return new(new[] { Line(14), Line(15) }, cursor, null, Line(12),
                       null, null, false, null);
        }
        JsonArray? names = data["strings"] as JsonArray;
        JsonArray? descriptions = data["descriptions"] as JsonArray;
        // Four-row window: the first row is cursor-3 clamped to 0..Count-4, so with 10 entries and
        // cursor 5, entries 2–5 show and the highlight is row 3.
        int first = Math.Clamp(cursor - 3, 0, Math.Max(0, reclaimable.Count - 4));
        int count = Math.Min(4, reclaimable.Count - first);
        List<string> labels = new(count);
        for (int i = 0; i < count; i++) labels.Add(AbilityName(content, reclaimable[first + i]));
        int id = reclaimable.Count > 0 ? reclaimable[cursor] : 0;
        // descriptions maps an ability id to a row of strings. Row 0, an out-of-range row or a
        // missing table gives an empty help line.
        int helpRow = descriptions != null && id < descriptions.Count
            ? descriptions[id]?.GetValue<int>() ?? 0 : 0;
        string help = names != null && helpRow > 0 && helpRow < names.Count
            ? (names[helpRow] as JsonObject)?["text"]?.GetValue<string>() ?? "" : "";
        // The page title is unlock[14 + kind].
        return new(labels, cursor - first, Line(14 + kind), help,
                   null, null, false, null);
    }

    /// <summary>
    /// A kind of 0 or more lists the owned abilities of that kind. A negative kind shows the
    /// two-row chooser with strings 0 and 3 as labels.
    /// </summary>
    public static MenuListPage BuildAbilitiesPage(FieldContent content, int kind,
                                                  int cursor, bool shortcut,
                                                  IReadOnlyList<int> learnedAbilities,
                                                  int[] chainButtons,
                                                  int[] defenseButtons,
                                                  int abilitiesReclaimed,
                                                  int abilityPoints) {
        JsonObject data = content.Data("battle_abilities");
        JsonArray? strings = data["strings"] as JsonArray;
        JsonArray? menu = content.Data("battle_text")?["menu"] as JsonArray;
        string title = menu != null && menu.Count > 2
            ? (menu[2] as JsonObject)?["text"]?.GetValue<string>() ?? "BATTLE ABILITIES"
            : "BATTLE ABILITIES";
        if (kind >= 0) {
            JsonArray? descriptions = data["descriptions"] as JsonArray;
            IReadOnlyList<int> owned = AbilitiesMenuState.KindAbilities(kind, learnedAbilities);
            // Kind 0 reads chainButtons and every other kind reads defenseButtons.
            int[] mapped = kind == 0 ? chainButtons : defenseButtons;
            int[] buttons = { 2, 0, 1 }; // info.txt forces row 2 to the three shortcut colours.
            List<string> names = new(owned.Count);
            List<int> links = new(owned.Count);
            for (int i = 0; i < owned.Count; i++) {
                names.Add(AbilityName(content, owned[i]));
                int at = Array.IndexOf(mapped, owned[i]);
                // An ability found at slot at of the mapped array gets colour buttons[at]; for
                // example, slot 1 gives 0. An unmapped ability gets -1.
                links.Add(at >= 0 ? buttons[at] : -1);
            }
            // The cursor is clamped to the last row for the lookups and the highlight. An empty
            // list falls back to id 0.
            int id = owned.Count > 0 ? owned[Math.Min(cursor, owned.Count - 1)] : 0;
            int helpRow = descriptions != null && id < descriptions.Count
                ? descriptions[id]?.GetValue<int>() ?? 0 : 0;
            // The RISK figure is the ability's cost field, or 0 when the ability is absent.
            int risk = (content.Data("abilities")?[id.ToString()] as JsonObject)?["cost"]?.GetValue<int>() ?? 0;
            return new(names, Math.Min(cursor, Math.Max(0, owned.Count - 1)), title,
                       helpRow > 0 ? RetailText.Entry(strings, helpRow) : "",
                       null, null, !shortcut,
                       (RetailText.Entry(strings, kind * 3), -1), null,
                       ("RISK", risk.ToString()), null, false, links);
        }
        bool unused = false;
        for (int i = 0; i < learnedAbilities.Count; i++)
            if (cursor == 0 ? learnedAbilities[i] < 40 : learnedAbilities[i] >= 40) { unused = true; break; }
        JsonArray? requirements = data["requirements"] as JsonArray;
        // The next requirement is indexed by how many abilities have been reclaimed; past the
        // table's end it is 0, and the remaining count is floored at 0.
        int required = requirements != null && abilitiesReclaimed < requirements.Count
            ? requirements[abilitiesReclaimed]?.GetValue<int>() ?? 0 : 0;
        int remaining = Math.Max(0, required - abilityPoints);
        string[] labels = { RetailText.Entry(strings, 0), RetailText.Entry(strings, 3) };
        // The subtitle is entry cursor*3+1 when the flag is set, otherwise cursor*3+2.
        string subtitle = RetailText.Entry(strings, cursor * 3 + (unused ? 1 : 2));
        // The shortcut variant drops the title and the NEXT counter.
        return shortcut
            ? new(labels, cursor, null, subtitle, null, null, false)
            : new(labels, cursor, title, subtitle,
                  ("NEXT", $"{remaining}PT"), null, true);
    }

    public static (string TitleText, ItemMenuRow[] Rows, string PlayTimeText, string IgtText) BuildDataPage(FieldContent content, long playFrames) {
        JsonObject data = content.Data("memory_card");
        JsonArray? strings = data["strings"] as JsonArray;
        JsonArray? menu = content.Data("battle_text")?["menu"] as JsonArray;
        // At 60 frames per second, for example, 7265 frames gives 121 s, which formats as
        // "00:02:01:08". The leftover 5 frames scale by 5/3 to 8, so the last field runs 0–98.
        long seconds = playFrames / 60;
        // Hours are capped at 99 while minutes and seconds keep wrapping.
        string igt = $"{Math.Min(99, seconds / 3600):d2}:{(seconds / 60) % 60:d2}:{seconds % 60:d2}:{(playFrames % 60) * 5 / 3:d2}";
        string title = menu != null && menu.Count > 6
            ? (menu[6] as JsonObject)?["text"]?.GetValue<string>() ?? "DATA" : "DATA";
        // The two rows use memory_card strings 0 and 2.
        return (title, new ItemMenuRow[] {
            new(RetailText.Entry(strings, 0), -1, -1, ""),
            new(RetailText.Entry(strings, 2), -1, -1, ""),
        }, data["play_time"]?.GetValue<string>() ?? "", igt);
    }

    /// <summary>
    /// Limbs with MaxHp 0 are skipped, so positions in the result differ from who.Limbs indices.
    /// BuildStatusScreen maps them back through IndexOfLimb.
    /// </summary>
    public static List<ItemMenuStatusLimb> StatusLimbs(FieldContent content, BattleFighter who) {
        JsonArray? names = content.Data("status_menu")?["limb_names"] as JsonArray;
        List<ItemMenuStatusLimb> limbs = new();
        for (int i = 0; i < who.Limbs.Count; i++) {
            BattleLimb limb = who.Limbs[i];
            if (limb.MaxHp == 0) continue; // FUN_16b5c reaches only filled limb_base rows.
            // Name lookup is offset by one and must be above 0, so a part index of -1 leaves the
            // label empty and limb_names[0] is never shown.
            int nameIndex = who.PartNameIndex(i) + 1;
            int state = BattleHudState.LimbState(limb.Hp, limb.MaxHp);
            string label = names != null && nameIndex > 0 && nameIndex < names.Count
                ? names[nameIndex]?.GetValue<string>() ?? "" : "";
            limbs.Add(new(label, state, limb.Bone));
        }
        return limbs;
    }

    /// <summary>The current visible presentation state of OK.01/IM.01.</summary>
    public static ItemMenuStatus BuildStatusScreen(
        FieldContent content, BattleFighter who, bool isAshley,
        StatusScreenState status) {
        JsonObject data = content.Data("status_menu");
        JsonArray? rows = data["strings"] as JsonArray;
        // Ashley is always shown as analysed; other fighters show their own Analyzed flag.
        bool analyzed = isAshley || who.Analyzed;
        List<ItemMenuStatusLimb> limbs = StatusLimbs(content, who);
        List<int> icons = who.StatusIcons();
        string[] conditions = StringArray(data["conditions"] as JsonArray);
        JsonArray? colours = data["condition_colours"] as JsonArray;
        Rgba32[] palette = new Rgba32[colours?.Count ?? 0];
        // Each condition colour is an [r, g, b] array cast to bytes with full alpha. Entries with
        // fewer than three values keep the default Rgba32.
        for (int i = 0; i < palette.Length; i++)
            if (colours![i] is JsonArray c && c.Count >= 3)
                palette[i] = new((byte)(c[0]?.GetValue<int>() ?? 0),
                    (byte)(c[1]?.GetValue<int>() ?? 0), (byte)(c[2]?.GetValue<int>() ?? 0), 255);
        int[] iconMap = IntArray(data["icons"] as JsonArray);
        JsonObject? eq = content.Data("equip_labels");
        JsonArray? words = eq?["stats"] as JsonArray;
        string Word(int i) => words != null && i < words.Count ? words[i]?.GetValue<string>() ?? "" : "";
        var stats = new (string Name, int Value, int Effective)[] {
            (Word(0), who.Strength, who.EffectiveStrength),
            (Word(1), who.Intelligence, who.EffectiveIntelligence),
            (Word(2), who.Agility, who.EffectiveAgility),
        };
        // Clamp receives the current limb and icon counts before Chosen, Icon, DefencePage and
        // DefenceRow are read below.
        status.Clamp(limbs.Count, icons.Count);
        string command = "";
        // Chosen 0–5 address limbs in the filtered list. Their help fills strings[12] with the
        // part name and the condition text at 13 + condition.
        if (status.Chosen < 6 && status.Chosen < limbs.Count) {
            JsonArray? parts = content.Data("battle_text")?["parts"] as JsonArray;
            int partIndex = who.PartNameIndex(who.IndexOfLimb(status.Chosen));
            string name = parts != null && partIndex >= 0 && partIndex < parts.Count
                ? (parts[partIndex] as JsonObject)?["text"]?.GetValue<string>() ?? "" : "";
            command = RetailText.Fill(rows?[12] as JsonObject, new[] {
                name, RetailText.Entry(rows, 13 + limbs[status.Chosen].Condition) });
        }
        ItemMenuDefences? panels = null;
        // An open defence page overrides every other help line. Page 1 shows the first seven
        // affinities with help from 50 + row, and other pages show types 1–3 with help from 57 +
        // row.
        if (status.DefencePage > 0 && status.Chosen < limbs.Count) {
            BattleLimb limb = who.Limbs[who.IndexOfLimb(status.Chosen)];
            string[] pages = StringArray(eq?["pages"] as JsonArray);
            string[] plus = StringArray(eq?[status.DefencePage == 1 ? "affinities" : "types"] as JsonArray);
            int[] values = status.DefencePage == 1
                ? limb.Affinities[..7] : limb.Types[1..4];
            panels = new(status.DefencePage, pages,
                new[] { false, true, true }, plus, values, status.DefenceRow);
            command = RetailText.Entry(rows, (status.DefencePage == 1 ? 50 : 57) + status.DefenceRow);
        } else if (status.Chosen is >= 6 and <= 11)
            command = RetailText.Entry(rows, status.Chosen - 6);
        else if (status.Chosen == 13 && icons.Count > 0)
            command = RetailText.Entry(rows, 18 + icons[status.Icon]);
        return new(who.Hp, who.MaxHp, who.Mp, who.MaxMp, who.Risk,
            limbs, conditions, palette,
            icons, iconMap, eq?["org_eqp"]?.GetValue<string>() ?? "", stats,
            status.Chosen, status.Icon, command, panels, who.Name, analyzed);
    }

    /// <summary>
    /// Slot 0 is the weapon: range/cost come from the weapon itself, while the stat
    /// total substitutes the navigated weapon for the worn one.
    /// </summary>
    public static ItemMenuStats ComputeSlotStats(
        FieldContent content, int slot, int statPage,
        int baseStrength, int baseIntelligence, int baseAgility, int reach,
        EquipStatPiece accessory, EquipStatPiece primary,
        EquipStatPiece? secondary, EquipStatPiece wornPrimary,
        EquipStatPiece? wornSecondary) {
        // Every label set comes from equip_labels. DP and PP fall back to "DP" and "PP", and the
        // other labels fall back to empty.
        JsonObject? eq = content.Data("equip_labels");
        string[] pages = StringArray(eq?["pages"] as JsonArray);
        string[] plus = StringArray((statPage switch { 0 => eq?["classes"], 1 => eq?["affinities"], _ => eq?["types"] }) as JsonArray);
        string dp = eq?["dp"]?.GetValue<string>() ?? "DP";
        string pp = eq?["pp"]?.GetValue<string>() ?? "PP";
        string org = eq?["org_eqp"]?.GetValue<string>() ?? "";
        if (slot == 0) {
            // A missing secondary or worn secondary is replaced by default before their stats are
            // added into the sums below.
            EquipStatPiece piggyback = secondary ?? default;
            EquipStatPiece worn = wornSecondary ?? default;
            string[] comboLabels = StringArray(eq?["weapon"] as JsonArray);
            // Page 0 shows the primary's six classes and page 1 its seven affinities, but the
            // types page reads the secondary piece. Missing arrays become zeros.
            int[] primaryValues = statPage switch {
                0 => primary.Classes ?? new int[6], 1 => primary.Affinities ?? new int[7], _ => piggyback.Types ?? new int[3],
            };
            var combo = new (string Label, int Value, int? Effective, int? WornEffective)[comboLabels.Length];
            for (int i = 0; i < comboLabels.Length; i++)
                combo[i] = i switch {
                    0 => (comboLabels[i], primary.Range, primary.Range + reach, wornPrimary.Range + reach),
                    1 => (comboLabels[i], primary.Cost, primary.Cost, wornPrimary.Cost),
                    2 => (comboLabels[i], primary.Strength + piggyback.Strength,
                          baseStrength + accessory.Strength + primary.Strength + piggyback.Strength,
                          baseStrength + accessory.Strength + wornPrimary.Strength + worn.Strength),
                    3 => (comboLabels[i], primary.Intelligence + piggyback.Intelligence,
                          baseIntelligence + accessory.Intelligence + primary.Intelligence + piggyback.Intelligence,
                          baseIntelligence + accessory.Intelligence + wornPrimary.Intelligence + worn.Intelligence),
                    _ => (comboLabels[i], primary.Agility + piggyback.Agility,
                          baseAgility + accessory.Agility + primary.Agility + piggyback.Agility,
                          baseAgility + accessory.Agility + wornPrimary.Agility + worn.Agility),
                };
            return new(primary.Dp, primary.MaxDp, primary.Pp, primary.MaxPp,
                dp, pp, statPage, pages, plus, primaryValues, org, combo, true);
        }
        string[] labels = StringArray(eq?["armour"] as JsonArray);
        // Non-weapon slots read all three pages from the primary piece.
        int[] values = statPage switch {
            0 => primary.Classes ?? new int[6], 1 => primary.Affinities ?? new int[7], _ => primary.Types ?? new int[3],
        };
        var rows = new (string Label, int Value, int? Effective, int? WornEffective)[labels.Length];
        // For slot 7 the accessory bonus is zero in both totals; every other slot adds accessory
        // stats to the effective and worn figures.
        int s = slot == 7 ? 0 : accessory.Strength;
        int n = slot == 7 ? 0 : accessory.Intelligence;
        int g = slot == 7 ? 0 : accessory.Agility;
        // Only the first three labels get values; any further label rows keep default tuples.
        if (labels.Length > 0)
            rows[0] = (labels[0], primary.Strength, baseStrength + primary.Strength + s,
                       baseStrength + wornPrimary.Strength + s);
        if (labels.Length > 1)
            rows[1] = (labels[1], primary.Intelligence, baseIntelligence + primary.Intelligence + n,
                       baseIntelligence + wornPrimary.Intelligence + n);
        if (labels.Length > 2)
            rows[2] = (labels[2], primary.Agility, baseAgility + primary.Agility + g,
                       baseAgility + wornPrimary.Agility + g);
        return new(primary.Dp, primary.MaxDp, primary.Pp, primary.MaxPp,
            dp, pp, statPage, pages, plus, values, org, rows, false);
    }

    /// <summary>
    /// A human-readable Use Item result. Retail hides the passive display for a
    /// KO item, but still boots the usable script so its failure/unlocking line can
    /// be shown. Effects that have no visible bar remain honestly summarised.
    /// </summary>
    public static string DescribeConsumableOutcome(string itemName, BattleFighter ashley,
                                                   int hpBefore, int mpBefore, int riskBefore,
                                                   uint statusBefore, BattleOutcome? outcome) {
        var effects = new System.Collections.Generic.List<string>();
        // A null outcome or an outcome of Kind 4 lists nothing and yields "no effect.".
        if (outcome != null && outcome.Kind != 4) {
            // Mode 2 means the bar changed, and the shown amount is the live value minus the value
            // before. For example, HP 50→80 gives "HP +30". Risk is shown as a decrease.
            if (outcome.HpMode == 2) effects.Add($"HP +{ashley.Hp - hpBefore}");
            if (outcome.MpMode == 2) effects.Add($"MP +{ashley.Mp - mpBefore}");
            if (outcome.RiskMode == 2) effects.Add($"RISK -{riskBefore - ashley.Risk}");
            // Status bits that were cleared give "cured", and newly set bits give "strengthened";
            // both can appear together.
            if ((statusBefore & ~ashley.Status) != 0) effects.Add("cured");
            if ((ashley.Status & ~statusBefore) != 0) effects.Add("strengthened");
            string[] stats = { "STR", "INT", "AGL", "Max HP", "Max MP" };
            foreach ((int index, int value, int mode) in new[] {
                (0, outcome.Strength, outcome.StrengthMode),
                (1, outcome.Intelligence, outcome.IntelligenceMode),
                (2, outcome.Agility, outcome.AgilityMode),
                (3, outcome.MaxHp, outcome.MaxHpMode),
                (4, outcome.MaxMp, outcome.MaxMpMode)}) {
                // Mode 0 skips the stat, 2 prints "+", and any other nonzero mode prints "-"
                // before the value.
                if (mode != 0) effects.Add($"{stats[index]} {(mode == 2 ? "+" : "-")}{value}");
            }
        }
        // The result reads as itemName followed by the effects joined with commas, for example "X:
        // HP +30, cured".
        return itemName + ": " + (effects.Count > 0 ? string.Join(", ", effects) : "no effect.");
    }

    /// <summary>
    /// Renders TDATA_23 as retail's native Score tab does at 0x77258
    /// ([^233] "Score"). Percentages are FX_60.172's integer arithmetic:
    /// reached map sectors × 100 ÷ 361 and chest flags × 100 ÷ 52.
    /// </summary>
    public static System.Collections.Generic.List<string> BuildScoreLines(
            int[] flags, int visitedCount, int artsCount) {
        int chests = 0;
        // Counts the nonzero entries among flags[960..1023], so flags needs at least 1024
        // elements.
        for (int i = 0; i < 64; i++) if (flags[960 + i] != 0) chests++;
        // Integer division truncates: 180 visited sectors give 18000 / 361 = 49%, and 26 chests
        // give 50%.
        return new() { "Score",
            $"  Treasure chests opened  {chests * 100 / 52}%",
            $"  Map completion          {visitedCount * 100 / 361}%",
            $"  Break Arts learned      {artsCount}" };
    }

    /// <summary>A retail quick-manual query with its one-sentence topic prefix removed.</summary>
    public static string TopicName(string sentence) {
        // Both prefixes are tried in turn, and each one found at the start is removed.
        foreach (string prefix in new[] { "This section explains ", "This section reviews " }) {
            if (sentence.StartsWith(prefix, StringComparison.Ordinal))
                sentence = sentence[prefix.Length..];
        }
        // All trailing periods are removed and the first character is uppercased, so "This section
        // explains how to jump." becomes "How to jump". An empty result is returned as is.
        sentence = sentence.TrimEnd('.');
        // battle_text already stores retail's curly apostrophes. Do not downcast
        // them: `Ruin’s function` is one canonical manual subject.
        return sentence.Length == 0 ? sentence : char.ToUpperInvariant(sentence[0]) + sentence[1..];
    }

    /// <summary>
    /// A null array gives an empty result, and null elements become "".
    /// </summary>
    private static string[] StringArray(JsonArray? arr) {
        if (arr == null) return Array.Empty<string>();
        string[] values = new string[arr.Count];
        for (int i = 0; i < arr.Count; i++) values[i] = arr[i]?.GetValue<string>() ?? "";
        return values;
    }

    /// <summary>
    /// A null array gives an empty result, and null elements become 0.
    /// </summary>
    private static int[] IntArray(JsonArray? arr) {
        if (arr == null) return Array.Empty<int>();
        int[] values = new int[arr.Count];
        for (int i = 0; i < arr.Count; i++) values[i] = arr[i]?.GetValue<int>() ?? 0;
        return values;
    }
}
