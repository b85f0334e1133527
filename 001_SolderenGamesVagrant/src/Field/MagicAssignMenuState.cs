/*
 * Three cursor-driven menu pages for magic, break arts and abilities. Each Step takes a
 * button-pressed predicate and a signed step, then updates only its own page fields and cursor. It
 * returns what the caller should do together with a sound to play. Lists and usability checks come
 * in as delegates, so the states hold only indices. In all three, a confirm on an empty or
 * unusable entry returns the Invalid sound and changes no page.
 */
namespace Solderen.Games.Vagrant.Field
{
    public readonly record struct MagicStepResult(MagicAction Action, MenuSound Sound = MenuSound.None, int TargetId = -1);

    public sealed class MagicMenuState
    {
        /// <summary>
        /// -1 shows the class list, 0 to 3 pick a spell class, and 4 is the teleport list.
        /// </summary>
        public int MagicClass { get; set; } = -1;
        public int Cursor { get; set; } = 0;

        /// <summary>
        /// Starting at action, advances while the id is in 106 to 133 and is known, at most three
        /// times. For example, 106 with 106 and 107 known returns 108, and an id outside the range
        /// is returned unchanged.
        /// </summary>
        public static int GrimoireSpell(int action, System.Collections.Generic.ICollection<int> knownSpells)
        {
            for (int steps = 0; action >= 106 && action <= 133 && steps < 3 && knownSpells.Contains(action); action++, steps++) { }
            return action;
        }

        public MagicStepResult Step(System.Func<string, bool> pressed, int step,
            bool hasTeleportFlag, bool teleportAvailable, int savePoint,
            System.Collections.Generic.IReadOnlyList<int> teleportChoices,
            System.Func<int, System.Collections.Generic.IReadOnlyList<int>> classSpells,
            System.Func<int, bool> spellCastable)
        {
            if (this.MagicClass < 0)
            {
                // The fifth row, index 4, exists only with the teleport flag, so Cursor can reach
                // 4 only then.
                int count = hasTeleportFlag ? 5 : 4;
                MenuSound sound = MenuSound.None;
                // Adding count before the modulo keeps the result non-negative when stepping back:
                // Cursor 0, step -1, count 4 gives 3.
                if (step != 0) { Cursor = (Cursor + step + count) % count; sound = MenuSound.Change; }
                if (pressed("ps_circle"))
                {
                    if (Cursor == 4)
                    {
                        if (!teleportAvailable) return new(MagicAction.Stay, MenuSound.Invalid);
                        MagicClass = 4;
                        int target = -1;
                        // The teleport cursor starts on the entry equal to savePoint - 1, such as
                        // 2 for save point 3, or on 0 when no entry matches.
                        for (int i = 0; i < teleportChoices.Count; i++) if (teleportChoices[i] == savePoint - 1) { target = i; break; }
                        Cursor = target < 0 ? 0 : target;
                        return new(MagicAction.Stay, MenuSound.Select);
                    }
                    if (classSpells(Cursor).Count == 0) return new(MagicAction.Stay, MenuSound.Invalid);
                    MagicClass = Cursor; Cursor = 0; return new(MagicAction.Stay, MenuSound.Select);
                }
                if (pressed("ps_triangle") || pressed("ps_cross")) return new(MagicAction.LeavePage, MenuSound.Leave);
                return new(MagicAction.Stay, sound);
            }
            if (MagicClass == 4)
            {
                MenuSound sound = MenuSound.None;
                if (step != 0 && teleportChoices.Count > 1)
                {
                    Cursor = (Cursor + step + teleportChoices.Count) % teleportChoices.Count;
                    sound = MenuSound.Change;
                }
                if (pressed("ps_circle") && teleportChoices.Count > 0) return new(MagicAction.Teleport, MenuSound.None, teleportChoices[Cursor]);
                // Backing out puts the cursor back on the teleport row, index 4.
                if (pressed("ps_triangle") || pressed("ps_cross")) { MagicClass = -1; Cursor = 4; return new(MagicAction.Stay, MenuSound.Leave); }
                return new(MagicAction.Stay, sound);
            }

            var spells = classSpells(MagicClass);
            MenuSound moveSound = MenuSound.None;
            // A one-spell list neither moves nor plays the change sound.
            if (step != 0 && spells.Count > 1) { Cursor = (Cursor + step + spells.Count) % spells.Count; moveSound = MenuSound.Change; }
            if (pressed("ps_circle") && spells.Count > 0)
            {
                if (!spellCastable(spells[Cursor])) return new(MagicAction.Stay, MenuSound.Invalid);
                return new(MagicAction.CastSpell, MenuSound.Select, spells[Cursor]);
            }
            // The cursor returns to the class row that was open, since MagicClass is that row's
            // index.
            if (pressed("ps_triangle") || pressed("ps_cross")) { Cursor = MagicClass; MagicClass = -1; return new(MagicAction.Stay, MenuSound.Leave); }
            return new(MagicAction.Stay, moveSound);
        }
    }

    public readonly record struct ArtsStepResult(ArtsAction Action, MenuSound Sound = MenuSound.None, int ArtId = -1);

    public sealed class BreakArtsMenuState
    {
        /// <summary>
        /// 1-based: category c covers art ids from 184 + (c - 1) * 4.
        /// </summary>
        public int Category { get; set; }
        public bool ViewingCategories { get; set; } = false;
        public int Cursor { get; set; } = 0;

        /// <summary>
        /// Returns the reclaimed arts among the category's four ids, in id order; for example,
        /// category 2 checks 188 to 191.
        /// </summary>
        public static System.Collections.Generic.List<int> CategoryArts(int category, System.Collections.Generic.ICollection<int> reclaimedArts)
        {
            var arts = new System.Collections.Generic.List<int>();
            for (int slot = 0; slot < 4; slot++)
            {
                int art = 184 + (category - 1) * 4 + slot;
                if (reclaimedArts.Contains(art)) arts.Add(art);
            }
            return arts;
        }

        public static bool IsUsable(int art, bool drawn, int ashleyCategory, int ashleyHp, int artCost)
            => drawn && (art - 184) / 4 + 1 == ashleyCategory && ashleyHp > artCost;

        public ArtsStepResult Step(System.Func<string, bool> pressed, int step,
            System.Collections.Generic.ICollection<int> reclaimedArts, System.Func<int, bool> artUsable)
        {
            if (this.ViewingCategories)
            {
                MenuSound sound = MenuSound.None;
                // Ten categories, shown as cursor 0 to 9 and stored as Category = Cursor + 1.
                if (step != 0) { Cursor = (Cursor + step + 10) % 10; sound = MenuSound.Change; }
                if (pressed("ps_circle"))
                {
                    Category = Cursor + 1; ViewingCategories = false;
                    // Both ways out land the cursor on the extra last row, the one that reopens
                    // the category view.
                    Cursor = CategoryArts(Category, reclaimedArts).Count;
                    return new(ArtsAction.Stay, MenuSound.Select);
                }
                if (pressed("ps_triangle") || pressed("ps_cross")) { ViewingCategories = false; Cursor = CategoryArts(Category, reclaimedArts).Count; return new(ArtsAction.Stay, MenuSound.Leave); }
                return new(ArtsAction.Stay, sound);
            }

            var rows = CategoryArts(Category, reclaimedArts);
            // One row past the arts is the entry that switches to the category view, so the list
            // is never empty.
            int rowCount = rows.Count + 1;
            MenuSound moveSound = MenuSound.None;
            if (step != 0) { Cursor = (Cursor + step + rowCount) % rowCount; moveSound = MenuSound.Change; }
            if (pressed("ps_circle"))
            {
                if (Cursor == rows.Count) { ViewingCategories = true; Cursor = 0; return new(ArtsAction.Stay, MenuSound.Select); }
                if (!artUsable(rows[Cursor])) return new(ArtsAction.Stay, MenuSound.Invalid);
                return new(ArtsAction.UseArt, MenuSound.Select, rows[Cursor]);
            }
            if (pressed("ps_triangle") || pressed("ps_cross")) return new(ArtsAction.LeavePage, MenuSound.Leave);
            return new(ArtsAction.Stay, moveSound);
        }
    }

    public sealed class AbilitiesMenuState
    {
        /// <summary>
        /// -1 shows the kind chooser; 0 selects chain abilities and 1 selects defense abilities.
        /// </summary>
        public int Kind { get; set; } = -1;

        public int Cursor { get; set; } = 0;

        public static System.Collections.Generic.List<int> KindAbilities(int kind, System.Collections.Generic.IEnumerable<int> knownAbilities)
        {
            var rows = new System.Collections.Generic.List<int>();
            foreach (int id in knownAbilities)
                if (kind == 0 ? id >= 22 && id < 40 : id >= 40 && id <= 53) rows.Add(id);
            return rows;
        }

        public (bool Leave, MenuSound Sound) Step(
            System.Func<string, bool> pressed, int step,
            System.Func<int, System.Collections.Generic.IReadOnlyList<int>> kindAbilities,
            int[] chainSlots, int[] defenseSlots)
        {
            if (Kind < 0)
            {
                MenuSound sound = MenuSound.None;
                // With two rows, any non-zero step flips the cursor between 0 and 1.
                if (step != 0) { Cursor = 1 - Cursor; sound = MenuSound.Change; }
                if (pressed("ps_circle"))
                {
                    if (kindAbilities(Cursor).Count == 0) return (false, MenuSound.Invalid);
                    Kind = Cursor; Cursor = 0;
                    return (false, MenuSound.Select);
                }
                if (pressed("ps_triangle") || pressed("ps_cross")) return (true, MenuSound.Leave);
                return (false, sound);
            }

            var abilities = kindAbilities(Kind);
            MenuSound moveSound = MenuSound.None;
            if (abilities.Count > 1 && step != 0)
            {
                Cursor = (Cursor + step + abilities.Count) % abilities.Count;
                moveSound = MenuSound.Change;
            }
            var slots = Kind == 0 ? chainSlots : defenseSlots;
            // Circle, triangle and square each assign to their own slot, and only the first
            // pressed one counts. Any other slot already holding the same ability is cleared to 0,
            // so an ability sits in at most one slot. Min clamps the cursor if the list has
            // shrunk.
            for (int slot = 0; slot < 3 && abilities.Count > 0; slot++)
            {
                if (pressed(SlotButtons[slot]))
                {
                    int ability = abilities[System.Math.Min(Cursor, abilities.Count - 1)];
                    for (int other = 0; other < 3; other++) if (slots[other] == ability) slots[other] = 0;
                    slots[slot] = ability;
                    moveSound = MenuSound.Select;
                    break;
                }
            }
            // Only cross leaves the ability list, because circle and triangle are used as slot
            // buttons there.
            if (pressed("ps_cross")) { Cursor = Kind; Kind = -1; return (false, MenuSound.Leave); }
            return (false, moveSound);
        }

        /// <summary>
        /// The array index is the slot index, so circle fills slot 0 and square fills slot 2.
        /// </summary>
        internal static readonly string[] SlotButtons = { "ps_circle", "ps_triangle", "ps_square" };
    }
}
