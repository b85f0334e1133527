/*
 * Drives a container menu as a per-frame state machine: the caller calls Open once, then calls
 * Step every frame with the input and acts on the returned ContainerAction and sound flags. Stage
 * moves from a yes/no prompt (-1) through a timed wait (-2) to a three-entry main menu (0). From
 * there it goes to item picking (1), transfer confirmation (2) or a closing yes/no prompt (3).
 * Items are handled as integer indices, and Pending collects those picked for transfer while also
 * serving as the list shown for category PickedCategory. Entry lists and discard checks come from
 * the caller's callbacks.
 */
namespace Solderen.Games.Vagrant.Field
{
    /// <summary>What the caller should do after a container-menu step.</summary>
    public readonly record struct ContainerStepResult(
        ContainerAction Action,
        MenuSound Sound = MenuSound.None,
        bool DiscardSound = false,
        bool ClearSystemBox = false);

    public sealed class ContainerMenuState
    {
        /// <summary>
        /// Index of the pseudo-category that lists Pending. Categories run from 0 through
        /// PickedCategory, eight values in all.
        /// </summary>
        public const int PickedCategory = 7;

        /// <summary>
        /// -1 is the opening prompt, -2 the access wait, 0 the main menu, 2 transfer confirmation
        /// and 3 the closing prompt. Stage 1 and any value not handled above fall through to item
        /// picking.
        /// </summary>
        public int Stage { get; private set; }
        /// <summary>
        /// -1 while the per-item action list is closed. Otherwise 0 adds the item to Pending, 1
        /// tries a discard and 2 only closes the list.
        /// </summary>
        public int ActionCursor { get; private set; } = -1;
        public int Category { get; private set; }
        /// <summary>
        /// Entries are item indices as produced by candidatesForCategory; discards shift them to
        /// stay aligned.
        /// </summary>
        public List<int> Pending { get; } = [];
        public string Refusal { get; private set; } = "";
        /// <summary>
        /// 0 is the confirming choice in stage 2.
        /// </summary>
        public int Confirm { get; private set; }
        public int AccessFramesElapsed { get; private set; }
        public bool Storing { get; private set; }

        public int Cursor { get; set; }

        /// <summary>
        /// Resets to the opening prompt. Storing and Confirm are left as they were, and each is set
        /// again before it is read.
        /// </summary>
        public void Open()
        {
            Stage = -1;
            Category = 0;
            ActionCursor = -1;
            Refusal = "";
            Pending.Clear();
            Cursor = 0;
        }

        /// <summary>
        /// Advances one frame. step is the vertical cursor move, and any nonzero value counts as
        /// one toggle in the two-choice stages. pressed tests a named button, and the returned
        /// action tells the caller what to load, commit, open or close.
        /// </summary>
        public ContainerStepResult Step(
            Func<string, bool> pressed,
            int step,
            int accessFramesLimit,
            Func<int, List<int>> candidatesForCategory,
            Func<int, (string Refusal, bool Discarded)> tryDiscard)
        {
            if (Stage == -1)
            {
                MenuSound sound = MenuSound.None;
                if (step != 0)
                {
                    // Two-choice prompts toggle between 0 and 1 whatever the sign or size of step.
                    Cursor = 1 - Cursor;
                    sound = MenuSound.Change;
                }
                if (pressed("ps_circle") && Cursor == 0)
                {
                    Stage = -2;
                    AccessFramesElapsed = 0;
                    return new ContainerStepResult(ContainerAction.EnterAccess, MenuSound.Select, ClearSystemBox: true);
                }
                // A circle press reaching here means the cursor was on 1, so every confirm or
                // cancel button closes the menu.
                if (pressed("ps_circle") || pressed("ps_triangle") || pressed("ps_cross"))
                {
                    return new ContainerStepResult(ContainerAction.Close, MenuSound.Leave, ClearSystemBox: true);
                }
                return new ContainerStepResult(ContainerAction.Stay, sound);
            }
            if (Stage == -2)
            {
                // Stays in the wait for accessFramesLimit calls; a limit of 0 or 1 ends it on the
                // first call.
                if (++AccessFramesElapsed >= accessFramesLimit)
                {
                    Stage = 0;
                    Cursor = 0;
                }
                return new ContainerStepResult(ContainerAction.Stay);
            }
            if (Stage == 3)
            {
                MenuSound sound = MenuSound.None;
                if (step != 0)
                {
                    Cursor = 1 - Cursor;
                    sound = MenuSound.Change;
                }
                if (pressed("ps_circle") && Cursor == 0)
                {
                    return new ContainerStepResult(ContainerAction.OpenSave, MenuSound.Select);
                }
                if (pressed("ps_circle") || pressed("ps_triangle") || pressed("ps_cross"))
                {
                    return new ContainerStepResult(ContainerAction.Close, MenuSound.Leave);
                }
                return new ContainerStepResult(ContainerAction.Stay, sound);
            }
            if (Stage == 0)
            {
                if (step != 0)
                {
                    // Adding 3 keeps the modulo non-negative for a step of -1: from 0 it gives 2.
                    Cursor = (Cursor + step + 3) % 3;
                }
                if (pressed("ps_circle"))
                {
                    if (Cursor == 2)
                    {
                        Stage = 3;
                        Cursor = 0;
                        return new ContainerStepResult(ContainerAction.Stay, MenuSound.Select);
                    }
                    // Entries 0 and 1 pick the transfer direction, and item picking starts on the
                    // Pending list.
                    Storing = Cursor == 1;
                    Stage = 1;
                    Category = PickedCategory;
                    ActionCursor = -1;
                    Pending.Clear();
                    Cursor = 0;
                    return new ContainerStepResult(ContainerAction.LoadEntries);
                }
                if (pressed("ps_triangle") || pressed("ps_cross"))
                {
                    Stage = 3;
                    Cursor = 0;
                    return new ContainerStepResult(ContainerAction.Stay, MenuSound.Select);
                }
                return new ContainerStepResult(ContainerAction.Stay);
            }
            if (Stage == 2)
            {
                if (step != 0)
                {
                    Confirm = 1 - Confirm;
                }
                // The toggle happens before the press check, so a move and a press in the same
                // frame act on the new choice.
                if (pressed("ps_circle") && Confirm == 0)
                {
                    Stage = 0;
                    // Returning to stage 0 puts the cursor back on the direction just used.
                    Cursor = Storing ? 1 : 0;
                    return new ContainerStepResult(ContainerAction.CommitTransfer);
                }
                if (pressed("ps_circle") || pressed("ps_cross") || pressed("ps_triangle"))
                {
                    Stage = 1;
                }
                return new ContainerStepResult(ContainerAction.Stay);
            }

            // Uses a copy, so removals from Pending below do not alter the list being indexed this
            // frame.
            List<int> candidates = Category == PickedCategory
                ? new List<int>(Pending)
                : candidatesForCategory(Category);
            if (ActionCursor >= 0)
            {
                MenuSound actionSound = MenuSound.None;
                if (step != 0)
                {
                    ActionCursor = (ActionCursor + step + 3) % 3;
                    Refusal = "";
                    actionSound = MenuSound.Change;
                }
                if (pressed("ps_triangle") || pressed("ps_cross"))
                {
                    ActionCursor = -1;
                    Refusal = "";
                    return new ContainerStepResult(ContainerAction.Stay, MenuSound.Leave);
                }
                if (pressed("ps_circle") && candidates.Count > 0)
                {
                    // Cursor is clamped because the list may have shrunk since it was last set.
                    int item = candidates[Math.Min(Cursor, candidates.Count - 1)];
                    if (ActionCursor == 1)
                    {
                        (string refusal, bool discarded) = tryDiscard(item);
                        Refusal = refusal;
                        // A non-empty refusal keeps the action list open and shows the refusal
                        // text.
                        if (refusal.Length > 0)
                        {
                            return new ContainerStepResult(ContainerAction.Stay, MenuSound.Invalid);
                        }
                        if (discarded)
                        {
                            // Removing an item shifts later indices down by one; for example,
                            // Pending [2, 5] becomes [2, 4] after discarding 3.
                            for (int i = 0; i < Pending.Count; i++)
                            {
                                if (Pending[i] > item)
                                {
                                    Pending[i]--;
                                }
                            }
                        }
                        ActionCursor = -1;
                        // The list is fetched again because the discard may have shortened it; Max
                        // keeps the cursor at 0 when the list is empty.
                        Cursor = Math.Max(0, Math.Min(Cursor, candidatesForCategory(Category).Count - 1));
                        return new ContainerStepResult(ContainerAction.Stay, DiscardSound: true);
                    }
                    if (ActionCursor == 0)
                    {
                        Pending.Add(item);
                    }
                    ActionCursor = -1;
                    Cursor = Math.Max(0, Math.Min(Cursor, candidatesForCategory(Category).Count - 1));
                    return new ContainerStepResult(ContainerAction.Stay, MenuSound.Select);
                }
                return new ContainerStepResult(ContainerAction.Stay, actionSound);
            }
            // Right/R1 minus left/L1, so pressing both cancels out.
            int categoryStep = (pressed("ps_right") || pressed("ps_r1") ? 1 : 0)
                - (pressed("ps_left") || pressed("ps_l1") ? 1 : 0);
            if (categoryStep != 0)
            {
                // Wraps across all PickedCategory + 1 categories: going left from 0 gives (0 - 1 +
                // 8) % 8 = 7.
                Category = (Category + categoryStep + PickedCategory + 1) % (PickedCategory + 1);
                Cursor = 0;
            }
            // candidates still belongs to the category from before any change above, so this wrap
            // and the press below use that list in this frame.
            if (candidates.Count > 0 && step != 0)
            {
                Cursor = (Cursor + step + candidates.Count) % candidates.Count;
            }
            if (pressed("ps_circle") && candidates.Count > 0)
            {
                if (Category == PickedCategory)
                {
                    // In the Pending view, circle removes the entry instead of opening the action
                    // list.
                    Pending.RemoveAt(Math.Min(Cursor, candidates.Count - 1));
                    Cursor = Math.Max(0, Math.Min(Cursor, Pending.Count - 1));
                }
                else
                {
                    ActionCursor = 0;
                    Refusal = "";
                }
            }
            else if (pressed("ps_triangle"))
            {
                Pending.Clear();
                Stage = 0;
                Cursor = Storing ? 1 : 0;
            }
            else if (pressed("ps_cross"))
            {
                // Cross with nothing picked skips confirmation and returns to the main menu.
                if (Pending.Count > 0)
                {
                    Stage = 2;
                    Confirm = 0;
                }
                else
                {
                    Stage = 0;
                    Cursor = Storing ? 1 : 0;
                }
            }
            return new ContainerStepResult(ContainerAction.Stay);
        }
    }
}
