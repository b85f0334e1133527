namespace Solderen.Games.Vagrant.Field;

using System;
using System.Linq;

/// <summary>
/// Index -1 means the event carries no row.
/// </summary>
public readonly record struct WorkshopStepResult(WorkshopEvent Event, MenuSound Sound = MenuSound.None, int Index = -1, bool RepairSound = false, bool CycleStatPage = false);

/// <summary>
/// The pure-gameplay navigation and confirmation state machine of the weapon
/// workshop. Owns NO drawing and NO I/O, so it has no View dependency -- the
/// presenter feeds it pad edges and acts on the WorkshopEvent values it returns
/// (the same platform-free shape DebugMenuState and ShopMenuState use).
/// </summary>
public sealed class WorkshopMenuState
{
    // Top command menu rows.
    public const int Assemble = 0, AttachGems = 1, Disassemble = 2, Rename = 3, Repair = 4, Combine = 5;

    /// <summary>The top command row chosen from the root menu.</summary>
    public int Command { get; set; }
    /// <summary>The weapon-type / assembled-piece kind being acted on.</summary>
    public int Kind { get; set; }
    /// <summary>The highlighted row within the current sub-menu.</summary>
    public int Cursor { get; set; }
    /// <summary>Which of the assembly slots (weapon/blade/grip/gem1..gem5) was last drilled into.</summary>
    public int AssemblySlot { get; set; }
    /// <remarks>-1 = closed.</remarks>
    public int Stage { get; set; } = -1;
    /// <summary>An in-place error/status line drawn under the header (cleared on Pad entry).</summary>
    public string Note { get; set; } = "";

    /// <remarks>True for Assemble, Repair and Combine, the commands only the
    /// Workshop itself offers.</remarks>
    public static bool IsWorkshopOnly(int command) => command is Assemble or Repair or Combine;

    /// <summary>Opens the workshop at its root menu.</summary>
    public void Open() { Stage = 0; Cursor = 0; Note = ""; }
    /// <summary>Shuts the workshop (caller announces the close).</summary>
    public void Close() => Stage = -1;

    /// <summary>One frame of navigation/confirmation. Mutates Stage/Cursor/Kind/
    /// Command/AssemblySlot/Note.
    ///
    /// pressed   = Keyboard.Pressed (resolve once, pass it in)
    /// step      = (Stick -> Step) already mapped to -1/0/+1 by the presenter --
    ///             this class runs on every platform (not just PSVita), so it
    ///             must NOT read the non-portable Stick helper itself.
    /// rowCount  = current row count of whatever list the current stage uses
    /// isRowGreyed(row) = Screen.Row[row].Color == WorkshopColor.Dark
    /// hasBlade/hasGrip/assemblyGemCount = MemoWeapon(Assembly...) gates
    /// bagWeaponsFull = World.WeaponList.Count >= Game.WeaponListSize (checked
    ///             only inside the Assemble command)
    /// targetHolderIndex() = IndexOf(BoxHolders, Target) -- read-only, called
    ///             only where Cursor must land on the target's row
    ///             (ClearTarget/AttachGem), and fresh each time so a handler's
    ///             intervening removal is already reflected. </summary>
    public WorkshopStepResult Step(Func<string, bool> pressed, int step, int rowCount, Func<int, bool> isRowGreyed, bool hasBlade, bool hasGrip, int assemblyGemCount, bool bagWeaponsFull, string bagFullNote, Func<int> targetHolderIndex)
    {
        // The assembly screen owns Triangle (leave), Cross (clear the
        // highlighted slot) and Start (go to the confirmation) before the
        // shared prologue.
        if (Stage == 10)
        {
            // Triangle leaves the assembly screen for the root menu and discards the assembly.
            if (pressed("ps_triangle")) { Stage = 0; Cursor = 0; return new(WorkshopEvent.ClearAssembly, MenuSound.Leave); }
            if (pressed("ps_cross"))
            {
                if (Cursor == 0) return new(WorkshopEvent.ClearBlade, MenuSound.Leave);
                if (Cursor == 1) return new(WorkshopEvent.ClearGrip, MenuSound.Leave);
                // Rows 0 and 1 are blade and grip, and rows from 2 are gems. Cursor 4 clears gem
                // index 2.
                if (Cursor - 2 < assemblyGemCount) return new(WorkshopEvent.ClearGemSlot, MenuSound.Leave, Cursor - 2);
                // Cross on a row past the gems leaves without clearing anything.
                Stage = 0;
                Cursor = 0;
                return new(WorkshopEvent.None, MenuSound.Leave);
            }
            if (pressed("ps_start"))
            {
                if (hasBlade && hasGrip)
                {
                    Stage = 14;
                    // The confirmation opens on row 1, which returns to assembly, rather than on
                    // row 0, which commits.
                    Cursor = 1;
                    return new(WorkshopEvent.None, MenuSound.Select);
                }
                return new(WorkshopEvent.None, MenuSound.Invalid);
            }
        }

        // Square cycles the statistics page on the combine and assembly pick
        // stages.
        if (Stage is >= 7 and <= 9 or >= 11 and <= 13 && pressed("ps_square")) return new(WorkshopEvent.None, MenuSound.Change, CycleStatPage: true);

        // The repair confirmation: Circle, Cross and Triangle all return to the
        // root menu on the Repair row; nothing else leaves it.
        if (Stage == 5)
        {
            // This block returns before stick handling, so the cursor cannot move here. Cursor 4
            // is the Repair row.
            if (pressed("ps_circle") || pressed("ps_cross"))
            {
                Stage = 0;
                Cursor = 4;
                return new(WorkshopEvent.None, MenuSound.Leave);
            }
            if (pressed("ps_triangle")) { Stage = 0; Cursor = 4; return new(WorkshopEvent.None, MenuSound.Leave); }
            return new(WorkshopEvent.None);
        }

        MenuSound sound = MenuSound.None;

        if (rowCount > 1 && step != 0)
        {
            // Wraps in both directions: 6 rows, Cursor 0 and step -1 give (0 - 1 + 6) % 6 = 5.
            // Single-row lists neither move nor sound.
            Cursor = (Cursor + step + rowCount) % rowCount;
            Note = "";
            sound = MenuSound.Change;
        }

        // Triangle or Cross backs out one level.
        if (pressed("ps_triangle") || pressed("ps_cross"))
        {
            Note = "";
            switch (Stage)
            {
                case 0: Stage = -1; return new(WorkshopEvent.Closed, MenuSound.Leave);
                case 1: Stage = 0; Cursor = Command; return new(WorkshopEvent.None, MenuSound.Leave);
                case 2:
                    // Rename skipped the kind list, so it backs out to the root on the Rename row.
                    // Other commands return to the kind list on Kind.
                    Stage = Command == 3 ? 0 : 1;
                    Cursor = Command == 3 ? 3 : Kind;
                    return new(WorkshopEvent.None, MenuSound.Leave);
                case 4:
                    if (Command == 4) { Stage = 0; Cursor = 4; return new(WorkshopEvent.None, MenuSound.Leave); }
                    // Outside Repair, stage 4 falls through to the target-list back-out below, as
                    // stage 3 does.
                    break;
                // The pick lists and the confirmation return to the assembly slot last drilled
                // into.
                case 11: case 12: case 13: case 14: Stage = 10; Cursor = AssemblySlot; return new(WorkshopEvent.None, MenuSound.Leave);
                case 6: Stage = 0; Cursor = 5; return new(WorkshopEvent.None, MenuSound.Leave);
                // Combine's own replies unwind toward the composition menu.
                case 7: Stage = 6; Cursor = Kind; return new(WorkshopEvent.ClearCombineFirst, MenuSound.Leave);
                case 8: Stage = 7; Cursor = 0; return new(WorkshopEvent.ClearCombineFirst, MenuSound.Leave);
                case 9: Stage = 8; Cursor = 0; return new(WorkshopEvent.ClearCombineSecond, MenuSound.Leave);
            }
            Stage = 2;
            // A target that is not found gives -1, so the cursor is clamped to row 0.
            Cursor = Math.Max(0, targetHolderIndex());
            return new(WorkshopEvent.ClearTarget, MenuSound.Leave);
        }

        // Without Circle, only the movement sound, if any, is reported.
        if (!pressed("ps_circle") || rowCount == 0) return new(WorkshopEvent.None, sound);
        // The cursor may lie past a list that has shrunk, so the row is clamped to the last one.
        int row = Math.Min(Cursor, rowCount - 1);
        // Rejected before Note is cleared, so an existing note stays visible.
        if (isRowGreyed(row)) return new(WorkshopEvent.None, MenuSound.Invalid);
        Note = "";

        switch (Stage)
        {
            case 0:
                // Command is kept for the target-list branch and for backing out.
                Command = row;
                if (row is AttachGems or Disassemble) { Stage = 1; Cursor = 0; return new(WorkshopEvent.None, MenuSound.Select); }
                // Rename has no kind step, so Kind is forced to 0.
                if (row == Rename) { Stage = 2; Kind = 0; Cursor = 0; return new(WorkshopEvent.None, MenuSound.Select); }
                if (row == Repair) { Stage = 4; Cursor = 0; return new(WorkshopEvent.None, MenuSound.Select); }
                if (row == Combine) { Stage = 6; Cursor = 0; return new(WorkshopEvent.ClearCombineFirst, MenuSound.Select); }
                // Assemble: refuses BEFORE the assembly menu opens when full.
                if (row == Assemble)
                {
                    // Stays on the root menu with the note shown.
                    if (bagWeaponsFull) { Note = bagFullNote; return new(WorkshopEvent.None, MenuSound.Invalid); }
                    Stage = 10;
                    Cursor = 0;
                    return new(WorkshopEvent.ClearAssembly, MenuSound.Select);
                }
                return new(WorkshopEvent.None, MenuSound.Select);
            case 10:
                AssemblySlot = row;
                // The row after the last gem confirms. With 3 gems, rows 2..4 are gems and row 5
                // confirms.
                if (row == 2 + assemblyGemCount)
                {
                    Stage = 14;
                    Cursor = 1;
                }
                else
                {
                    // All gem rows share stage 13; AssemblySlot tells them apart.
                    Stage = row switch
                    {
                        0 => 11,
                        1 => 12,
                        _ => 13,
                    };
                    Cursor = 0;
                }
                return new(WorkshopEvent.None, MenuSound.Select);
            case 11:
                Stage = 10;
                Cursor = 0;
                return new(WorkshopEvent.PickBlade, MenuSound.Select, row);
            case 12:
                Stage = 10;
                Cursor = 1;
                return new(WorkshopEvent.PickGrip, MenuSound.Select, row);
            case 13:
                Stage = 10;
                Cursor = AssemblySlot;
                return new(WorkshopEvent.PickGem, MenuSound.Select, row);
            case 14:
                // These are the defaults for rows 0 and others; row 1 overrides them to go back.
                Stage = 0;
                Cursor = 0;
                if (row == 0) return new(WorkshopEvent.CommitAssemble, MenuSound.Select);
                if (row == 1)
                {
                    Stage = 10;
                    Cursor = AssemblySlot;
                    return new(WorkshopEvent.None, MenuSound.Select);
                }
                return new(WorkshopEvent.ClearAssembly, MenuSound.Select);
            case 1:
                Kind = row;
                Stage = 2;
                Cursor = 0;
                return new(WorkshopEvent.None, MenuSound.Select);
            case 6:
                Kind = row;
                Stage = 7;
                Cursor = 0;
                return new(WorkshopEvent.None, MenuSound.Select);
            case 7:
                Stage = 8;
                Cursor = 0;
                return new(WorkshopEvent.PickCombineFirst, MenuSound.Select, row);
            case 8:
                // Stage and Cursor stay unchanged, so another Circle previews again.
                return new(WorkshopEvent.PreviewCombineSecond, MenuSound.Select, row);
            case 9:
                // Row 0 commits and restarts at the first pick, row 1 drops only the second pick,
                // and any other row drops the first.
                if (row == 0)
                {
                    Stage = 7;
                    Cursor = 0;
                    return new(WorkshopEvent.CommitCombine, MenuSound.Select);
                }
                if (row == 1)
                {
                    Stage = 8;
                    Cursor = 0;
                    return new(WorkshopEvent.ClearCombineSecond, MenuSound.Select);
                }
                Stage = 6;
                Cursor = Kind;
                return new(WorkshopEvent.ClearCombineFirst, MenuSound.Select);
            case 2:
                // Command 1 goes to the gem pick and command 2 to the mass menu. Any other command
                // renames in place.
                if (Command == 1)
                {
                    Stage = 3;
                    Cursor = 0;
                    return new(WorkshopEvent.PickTarget, MenuSound.Select, row);
                }
                if (Command == 2)
                {
                    Stage = 4;
                    // Lands on row 1, away from row 0, which triggers Disassemble.
                    Cursor = 1;
                    return new(WorkshopEvent.PickTarget, MenuSound.Select, row);
                }
                return new(WorkshopEvent.RenameTarget, MenuSound.Select, row);
            case 3:
                Stage = 2;
                Cursor = Math.Max(0, targetHolderIndex());
                return new(WorkshopEvent.AttachGem, MenuSound.Select, row);
            case 4:
                if (Command == 4)
                {
                    // Repairing everything moves on to the repair confirmation.
                    if (row == 0) { Stage = 5; Cursor = 0; return new(WorkshopEvent.RepairAll, MenuSound.Select, RepairSound: true); }
                    // Any row but 0 leaves the repair menu for the root on the Repair row.
                    Stage = 0;
                    Cursor = 4;
                    return new(WorkshopEvent.None, MenuSound.Select);
                }
                Stage = 2;
                Cursor = 0;
                // Row 0 disassembles the picked target; every other row (No) lets it go.
                return new(row == 0 ? WorkshopEvent.Disassemble : WorkshopEvent.ClearTarget, MenuSound.Select);
            default:
                return new(WorkshopEvent.None, MenuSound.Select);
        }
    }
}
