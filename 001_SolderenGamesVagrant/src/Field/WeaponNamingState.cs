/*
 * Edits a fixed 20-cell name buffer through repeated Step calls, which move a caret over the
 * buffer and a cursor over a 14-by-9 letter grid or a four-entry command column, and which run a
 * three-answer confirmation prompt. Begin must run first to fill the buffer and set an eight-step
 * input delay. Step takes a button predicate, the grid rows and a fallback name, and returns the
 * outcome with a sound cue. Start trims the buffer into Candidate and opens the prompt, where
 * answer 0 confirms, 2 cancels and 1 resumes editing.
 */
using System;

namespace Solderen.Games.Vagrant.Field;

/// <summary>Models FF's CHAR NAME screen cursor over the 20-cell register.</summary>
public sealed class WeaponNamingState
{
    public const int MaxLength = 20;
    public const int GridColumns = 14;
    public const int GridRows = 9;

    /// <summary>
    /// Always MaxLength cells, padded with spaces, so Value returns the untrimmed text.
    /// </summary>
    private readonly System.Char[] _letters = new System.Char[MaxLength];

    public int Caret { get; private set; }
    public int Column { get; private set; }
    public int Row { get; private set; }
    /// <summary>
    /// -1 keeps the cursor on the grid; entries 0 to 3 act as start, cross, square and triangle.
    /// </summary>
    public int Command { get; private set; } = -1;
    /// <summary>
    /// -1 means no prompt is open; 0 to 2 is the highlighted answer.
    /// </summary>
    public int Answer { get; private set; } = -1;
    public string Candidate { get; private set; } = "";
    public string Value => new String(_letters);
    public int Wait { get; private set; }

    public void Begin(string initialName)
    {
        System.Array.Fill(_letters, ' ');
        // Longer names keep only their first 20 characters.
        if (!string.IsNullOrEmpty(initialName))
            initialName.CopyTo(0, _letters, 0, Math.Min(initialName.Length, _letters.Length));
        Caret = Column = Row = 0;
        Command = Answer = -1;
        Wait = 8;
        Candidate = "";
    }

    public (WeaponNamingOutcome Outcome, WeaponNamingSound Sound) Step(
        System.Func<string, bool> pressed, System.String[] grid, string fallbackName)
    {
        if (Wait > 0)
        {
            Wait--;
            return (WeaponNamingOutcome.Ongoing, WeaponNamingSound.None);
        }

        WeaponNamingSound sound = WeaponNamingSound.None;
        int vertical = (pressed("ps_down") ? 1 : 0) - (pressed("ps_up") ? 1 : 0);

        if (Answer >= 0)
        {
            if (vertical != 0)
            {
                // Adding 3 keeps the modulo non-negative: up from answer 0 gives (0 - 1 + 3) % 3 =
                // 2.
                Answer = (Answer + vertical + 3) % 3;
                sound = WeaponNamingSound.Change;
            }
            if (pressed("ps_cross"))
            {
                Answer = -1;
                return (WeaponNamingOutcome.Ongoing, WeaponNamingSound.Leave);
            }
            if (pressed("ps_circle"))
            {
                int selected = Answer;
                Answer = -1;
                return selected switch
                {
                    0 => (WeaponNamingOutcome.Confirmed, WeaponNamingSound.Select),
                    2 => (WeaponNamingOutcome.Cancelled, WeaponNamingSound.Select),
                    _ => (WeaponNamingOutcome.Ongoing, WeaponNamingSound.Select),
                };
            }
            return (WeaponNamingOutcome.Ongoing, sound);
        }

        int horizontalCaret = (pressed("ps_r1") ? 1 : 0) - (pressed("ps_l1") ? 1 : 0);
        if (horizontalCaret != 0)
        {
            Caret = (Caret + horizontalCaret + MaxLength) % MaxLength;
            sound = WeaponNamingSound.Change;
        }

        bool triangle = pressed("ps_triangle"), square = pressed("ps_square");
        bool cross = pressed("ps_cross"), start = pressed("ps_start");
        if (Command >= 0)
        {
            if (vertical != 0)
            {
                Command = (Command + vertical + 4) % 4;
                sound = WeaponNamingSound.Change;
            }
            if (pressed("ps_right"))
            {
                // Leaving the command column lands on column 0, row 1 from entry 3 and row 0
                // otherwise.
                Row = Command == 3 ? 1 : 0;
                Column = 0;
                Command = -1;
                sound = WeaponNamingSound.Change;
            }
            else if (pressed("ps_circle"))
            {
                // Circle on a command raises the same flag as its button, so the shared edits
                // below handle it.
                start |= Command == 0;
                cross |= Command == 1;
                square |= Command == 2;
                triangle |= Command == 3;
            }
        }
        else
        {
            if (vertical != 0)
            {
                Row = (Row + vertical + GridRows) % GridRows;
                sound = WeaponNamingSound.Change;
            }
            if (pressed("ps_left"))
            {
                // Left from column 0 enters entry 2 from row 0 and entry 3 from any other row.
                if (Column == 0) Command = Row == 0 ? 2 : 3;
                else Column--;
                sound = WeaponNamingSound.Change;
            }
            else if (pressed("ps_right"))
            {
                Column = (Column + 1) % GridColumns;
                sound = WeaponNamingSound.Change;
            }
            if (pressed("ps_circle"))
            {
                // The grid needs at least GridRows rows of GridColumns characters; the caret stops
                // at cell 19, so later letters overwrite it.
                _letters[Caret] = grid[Row][Column];
                Caret = Math.Min(MaxLength - 1, Caret + 1);
                sound = WeaponNamingSound.Change;
            }
        }

        // Cross backspaces by moving left and reusing the square deletion; at caret 0 it does
        // nothing.
        if (cross && Caret > 0)
        {
            Caret--;
            square = true;
        }
        if (square)
        {
            // Cells after the caret shift left one place and the last cell becomes a space.
            for (int index = Caret; index < MaxLength - 1; index++) _letters[index] = _letters[index + 1];
            _letters[MaxLength - 1] = ' ';
            sound = WeaponNamingSound.Change;
        }
        if (triangle)
        {
            // Cells from the caret shift right, dropping the last, and the caret cell is blanked.
            for (int index = MaxLength - 1; index > Caret; index--) _letters[index] = _letters[index - 1];
            _letters[Caret] = ' ';
            sound = WeaponNamingSound.Change;
        }

        if (start)
        {
            Candidate = new String(_letters).TrimEnd();
            // A name of only spaces is replaced by fallbackName.
            if (Candidate.Length == 0) Candidate = fallbackName;
            Answer = 0;
            sound = WeaponNamingSound.Select;
        }
        return (WeaponNamingOutcome.Ongoing, sound);
    }
}
