using System;

namespace Solderen.Games.Vagrant.Field;

/// <summary>Where a status-screen keypress sends the screen.</summary>
public enum StatusScreenAction
{
    /// <summary>Stay on the screen.</summary>
    Stay,

    /// <summary>Leave the page for the world view (again returns to the game).</summary>
    ToWorld,

    /// <summary>Back to the page list (again goes to the world view).</summary>
    Back,
}

/// <summary>The status screen's cursor sound. The driver resolves these ids.</summary>
public enum StatusScreenSound
{
    /// <summary>Nothing.</summary>
    None,

    /// <summary>Moving the cursor.</summary>
    Change,

    /// <summary>Confirm.</summary>
    Select,

    /// <summary>Cancel.</summary>
    Leave,

    /// <summary>A denied attempt.</summary>
    Deny,
}

/// <summary>The result of one status-screen step.</summary>
public readonly record struct StatusStepResult(
    StatusScreenAction Action,
    StatusScreenSound Sound,
    int FighterDelta = 0,
    int TurnYaw = 0,
    int TurnPitch = 0,
    int? NewSlot = null,
    int? NewStatPage = null,
    bool ResetChosenFromSlot = false);

/// <summary>The status screen's interactive state: its mode, cursor, and paged-in
/// character's limb selection.
/// </summary>
/// <remarks>
/// Owns no rendering: the driver maps the actions onto save state, the
/// sounds, the turntable and the world view, and draws the model and
/// plates from these fields.
/// </remarks>
public sealed class StatusScreenState
{
    /// <summary>
    /// One row per selection 0..11, columns up, down, left, right, each value the selection a d-pad
    /// press moves to. There is no row for the accessory cube (13), so Step must handle 13 before
    /// indexing this table.
    /// </summary>
    private static readonly int[][] Moves =
    [
        // Head U10 D1 L10 R0
        [10, 1, 10, 0],
        // Body U0 D2 L10 R1
        [0, 2, 10, 1],
        // Right arm U1 D3 L10 R2
        [1, 3, 10, 2],
        // Left arm U2 D4 L10 R3
        [2, 4, 10, 3],
        // Right leg U3 D5 L10 R4
        [3, 5, 10, 4],
        // Left leg U4 D6 L10 R5
        [4, 6, 10, 5],
        // Right foot U5 D7 L13 R6
        [5, 7, 13, 6],
        // Left foot U6 D8 L13 R7
        [6, 8, 13, 7],
        // Accessory U7 D8 L13 R8
        [7, 8, 13, 8],
        // Status U9 D11 L9 R10
        [9, 11, 9, 10],
        // Defense U10 D0 L9 R0
        [10, 0, 9, 0],
        // Options U9 D13 L11 R0
        [9, 13, 11, 0],
    ];

    /// <summary>The selection: 0..5 the limbs head, body,
    /// right arm, left arm, right leg, left leg; 6..8 the wearables
    /// right foot, left foot, accessory; 9 status; 10 defense; 11 options; 13
    /// the accessory cube.
    /// </summary>
    public int Chosen { get; set; }

    /// <summary>The highlighted wearable icon on the accessory cube.</summary>
    public int Icon { get; set; }

    /// <summary>The open defence screen: <c>-1</c> none (the default),
    /// <c>1</c> the whole-body screen, <c>2</c> the ground screen.
    /// </summary>
    public int DefencePage { get; set; } = -1;

    /// <summary>The highlighted defense row (the ground screen has three,
    /// the whole-body screen seven).
    /// </summary>
    public int DefenceRow { get; set; }

    /// <summary>The open sub-screen of the equipment page: <c>0</c> the limb
    /// page itself, <c>1</c> the slot list, <c>2</c>
    /// the status list.
    /// </summary>
    public int EquipStage { get; set; }

    /// <summary>Opens on the limb page with the first limb highlighted.</summary>
    public void Open()
    {
        // Resets every field, so anything left open from an earlier visit (a defence screen, a
        // slot list) is closed.
        Chosen = 0;
        Icon = 0;
        DefencePage = -1;
        DefenceRow = 0;
        EquipStage = 0;
    }

    /// <summary>
    /// Drops a selection a frame change emptied down to the nearest occupied
    /// one, and clamps the cube cursor.
    /// </summary>
    public void Clamp(int limbCount, int iconCount)
    {
        // Only limb selections can become empty, since wearables and menu entries keep their
        // index. For example, with limbCount 4 a Chosen of 5 drops to 3, and with limbCount 0 it
        // drops to 0.
        if (Chosen < 6 && Chosen >= limbCount)
        {
            Chosen = Math.Max(0, limbCount - 1);
        }

        // An emptied accessory cube falls back to the right foot (6).
        if (Chosen == 13 && iconCount == 0)
        {
            Chosen = 6;
        }

        // The Math.Max keeps the upper bound from going below the lower one when iconCount is 0,
        // which Math.Clamp would reject; Icon then becomes 0.
        Icon = Math.Clamp(Icon, 0, Math.Max(0, iconCount - 1));
    }

    /// <summary>One status-screen step. Triangle leaves for the world from every
    /// page.
    /// </summary>
    /// <param name="pressed">A press of a button by name (the driver reads the
    /// pad port).</param>
    /// <param name="held">A held button by name.</param>
    /// <param name="hasFighter">The paged-in character has a fighter.</param>
    /// <param name="isAshley">The paged-in character is the interactive one;
    /// other characters are a read-only page.
    /// </param>
    /// <param name="limbCount">The occupied limb rows of the character.</param>
    /// <param name="iconCount">The accessory cube's occupied wearables.</param>
    /// <param name="fighterCount">The fighters the party shows.</param>
    /// <param name="currentSlot">The current slot of the slot list.</param>
    /// <param name="currentStatPage">The current page of the status list.</param>
    /// <param name="hasWornInSlot">Whether the slot has a worn part.</param>
    /// <param name="indexOfLimb">The slot group of a limb, for seeding the slot
    /// list.</param>
    /// <returns>The step's result.</returns>
    public StatusStepResult Step(
        Func<string, bool> pressed,
        Func<string, bool> held,
        bool hasFighter,
        bool isAshley,
        int limbCount,
        int iconCount,
        int fighterCount,
        int currentSlot,
        int currentStatPage,
        Func<int, bool> hasWornInSlot,
        Func<int, int> indexOfLimb)
    {
        // This is checked before any page logic, so triangle wins even inside a sub-screen, and
        // the fields are left as they are.
        if (pressed("ps_triangle"))
        {
            return new(StatusScreenAction.ToWorld, StatusScreenSound.Leave);
        }

        // The equipment sub-screens take all input, ahead of the page-level cross, L2 and fighter
        // checks. So cross here backs out one stage instead of leaving the page.
        if (EquipStage > 0)
        {
            if (EquipStage == 2)
            {
                // The status list: square pages through three pages, cross
                // returns to the slot list.
                int? statPage = null;
                var listSound = StatusScreenSound.None;
                if (pressed("ps_square"))
                {
                    statPage = (currentStatPage + 1) % 3;
                    listSound = StatusScreenSound.Change;
                }

                // Square and cross in the same frame both apply: the page still advances, the
                // stage drops to 1 and Leave replaces the Change sound.
                if (pressed("ps_cross"))
                {
                    EquipStage = 1;
                    listSound = StatusScreenSound.Leave;
                }

                return new(StatusScreenAction.Stay, listSound, NewStatPage: statPage);
            }

            // The slot list: up/down wrap through eight slots.
            var direction = (pressed("ps_down") ? 1 : 0) - (pressed("ps_up") ? 1 : 0);
            var slot = currentSlot;
            int? newSlot = null;
            var slotSound = StatusScreenSound.None;
            if (direction != 0)
            {
                // Adding 8 keeps the left operand non-negative, because C# % takes the sign of the
                // dividend. For example, slot 0 moving up gives (0 - 1 + 8) % 8 = 7.
                slot = (slot + direction + 8) % 8;
                newSlot = slot;
                slotSound = StatusScreenSound.Change;
            }

            // Circle tests the slot after this frame's move, and NewSlot still carries that move
            // to the driver.
            if (pressed("ps_circle"))
            {
                // Confirming a worn part opens the status list.
                if (hasWornInSlot(slot))
                {
                    EquipStage = 2;
                    return new(StatusScreenAction.Stay, StatusScreenSound.Select, NewSlot: newSlot, NewStatPage: 0);
                }

                // An empty slot is denied and the screen stays in place.
                return new(StatusScreenAction.Stay, StatusScreenSound.Deny, NewSlot: newSlot);
            }

            if (pressed("ps_cross"))
            {
                EquipStage = 0;
                return new(StatusScreenAction.Stay, StatusScreenSound.Leave, NewSlot: newSlot, ResetChosenFromSlot: true);
            }

            return new(StatusScreenAction.Stay, slotSound, NewSlot: newSlot);
        }

        // With a defence screen open, cross falls through to StepDefencePage, which closes that
        // screen instead.
        if (pressed("ps_cross") && DefencePage < 0)
        {
            // Cross returns to the page list while no defence screen is open.
            return new(StatusScreenAction.Back, StatusScreenSound.Leave);
        }

        // Holding L2 steers the turntable by the pads (64 units a step).
        if (held("ps_l2"))
        {
            // Both directions held cancel out, so each axis is -64, 0 or 64. The early return
            // means no selection, fighter, square or circle input is read while L2 is held.
            var u = (held("ps_right") ? 64 : 0) - (held("ps_left") ? 64 : 0);
            var v = (held("ps_down") ? 64 : 0) - (held("ps_up") ? 64 : 0);
            return new(StatusScreenAction.Stay, StatusScreenSound.None, TurnYaw: u, TurnPitch: v);
        }

        if (!hasFighter)
        {
            // The character has no fighter: nothing to steer.
            return new(StatusScreenAction.Stay, StatusScreenSound.None);
        }

        if (DefencePage < 0)
        {
            // The equipment page: L1/R1 steers through the party's fighters.
            if (pressed("ps_l1") || pressed("ps_r1"))
            {
                // Several fighters step to the next or previous one; a lone
                // fighter stays silently.
                if (fighterCount > 1)
                {
                    // The third argument is FighterDelta. If L1 and R1 are pressed together, R1
                    // wins and the delta is +1.
                    return new(
                        StatusScreenAction.Stay,
                        StatusScreenSound.Change,
                        (pressed("ps_r1") ? 1 : -1));
                }

                // Returning here means an L1/R1 frame ignores the d-pad, square and circle.
                return new(StatusScreenAction.Stay, StatusScreenSound.None);
            }
        }

        if (DefencePage > 0)
        {
            return StepDefencePage(pressed, limbCount);
        }

        var sound = StatusScreenSound.None;

        // The d-pad moves the selection by the move table.
        var moveMask = pressed("ps_up") ? 0
            : pressed("ps_down") ? 1
            : pressed("ps_left") ? 2
            : pressed("ps_right") ? 3
            : -1;
        if (moveMask >= 0)
        {
            var old = Chosen;
            var oldIcon = Icon;
            if (Chosen == 13)
            {
                // The accessory cube steps through the icons, and leaves for
                // the wearables at its edges.
                if (moveMask == 2 && Icon > 0)
                {
                    Icon--;
                }
                else if (moveMask == 3 && Icon + 1 < iconCount)
                {
                    Icon++;
                }
                else if (moveMask is 0 or 3)
                {
                    Chosen = 6;
                }
            }
            else
            {
                var target = Moves[Chosen][moveMask];
                // An unoccupied limb target sends down to the first wearable and any other
                // direction to the last occupied limb. For example, with limbCount 4, down from
                // the left arm (3) aims at 4 and lands on 6.
                if (target < 6 && target >= limbCount)
                {
                    target = moveMask == 1 ? 6 : limbCount > 0 ? limbCount - 1 : Chosen;
                }

                // An empty accessory cube cannot be selected.
                if (target == 13 && iconCount == 0)
                {
                    target = Chosen;
                }

                if (target == 13)
                {
                    Icon = 0;
                }

                Chosen = target;
            }

            // Sound only plays on a real move, so pressing against an edge is silent.
            if (Chosen != old || Icon != oldIcon)
            {
                sound = StatusScreenSound.Change;
            }
        }

        // This is not exclusive with the d-pad, so a move and square in the same frame both happen
        // and square's sound replaces the move sound.
        if (pressed("ps_square"))
        {
            // Square opens the whole-body defence screen for a limb of the
            // interactive character; anything else is denied.
            if (Chosen < limbCount && isAshley)
            {
                DefencePage = 1;
                DefenceRow = 0;
                return new(StatusScreenAction.Stay, StatusScreenSound.Select);
            }

            return new(StatusScreenAction.Stay, StatusScreenSound.Deny);
        }

        if (pressed("ps_circle"))
        {
            if (Chosen < limbCount && isAshley)
            {
                EquipStage = 1;
                // The slot list starts at 2 plus the limb's group.
                return new(StatusScreenAction.Stay, StatusScreenSound.Select, NewSlot: 2 + indexOfLimb(Chosen));
            }

            return new(StatusScreenAction.Stay, StatusScreenSound.Deny);
        }

        return new(StatusScreenAction.Stay, sound);
    }

    /// <summary>
    /// One step of the defense page.
    /// </summary>
    /// <remarks>
    /// Cross closes the screen, L1/R1 wrap through the limbs, up/down wrap
    /// through the rows (seven on the whole-body screen, three on the ground
    /// screen), and square swaps the two screens.
    /// </remarks>
    private StatusStepResult StepDefencePage(Func<string, bool> pressed, int limbCount)
    {
        // Closing is checked before any other key, so nothing else in the frame is applied.
        if (pressed("ps_cross"))
        {
            DefencePage = -1;
            return new(StatusScreenAction.Stay, StatusScreenSound.Leave);
        }

        var old = Chosen;
        var oldRow = DefenceRow;
        if (pressed("ps_l1"))
        {
            // Adding limbCount keeps the left operand non-negative, and Math.Max avoids a modulo
            // by zero when there are no limbs. For example, with 6 limbs, Chosen 0 steps back to
            // 5.
            Chosen = (Chosen + limbCount - 1) % Math.Max(1, limbCount);
        }

        if (pressed("ps_r1"))
        {
            Chosen = (Chosen + 1) % Math.Max(1, limbCount);
        }

        var rowCount = DefencePage == 1 ? 7 : 3;
        // A row carried in from outside is pulled into range before wrapping; for example, row 5
        // on the three-row screen becomes 2.
        DefenceRow = Math.Min(DefenceRow, rowCount - 1);
        if (pressed("ps_up"))
        {
            DefenceRow = (DefenceRow + rowCount - 1) % rowCount;
        }

        if (pressed("ps_down"))
        {
            DefenceRow = (DefenceRow + 1) % rowCount;
        }

        var sound = StatusScreenSound.None;
        if (pressed("ps_square"))
        {
            // 3 - page swaps 1 and 2. The row is clamped to the new screen, so row 6 on the
            // whole-body screen becomes row 2 on the ground screen.
            DefencePage = 3 - DefencePage;
            DefenceRow = Math.Min(DefenceRow, (DefencePage == 1 ? 7 : 3) - 1);
            sound = StatusScreenSound.Change;
        }

        if (Chosen != old || DefenceRow != oldRow)
        {
            sound = StatusScreenSound.Change;
        }

        return new(StatusScreenAction.Stay, sound);
    }

}
