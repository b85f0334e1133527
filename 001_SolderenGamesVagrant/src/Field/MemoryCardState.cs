/*
 * Runs the memory card save and load screen as a state machine that advances one frame per Step
 * call. OpenSave or OpenLoad resets the screen and enters the Opening stage. The caller then calls
 * Step every frame with input, text lookup, sound and card callbacks until Step returns a nonzero
 * outcome. Each Step first runs the current stage's input handling and transitions, then Animate
 * moves every element in the fixed ten-slot array; most stages wait on Settled before they react.
 * The card is read when the file list is built and again after a successful write, and each file's
 * save generation is cached in between for cursor placement, dimming and the overwrite prompt.
 */
namespace Solderen.Games.Vagrant.Field;

public sealed class MemoryCardState
{
    /// <summary>
    /// Frame counts measured in StageFrames: CheckFrames is the least time Checking runs before the
    /// files are read (slide frames included), SaveFrames and LoadFrames mark the frame of the
    /// write or load hand-off, and AccessFrames is how long the access message holds. SaveFrames
    /// also serves as the x target, 180, of the header and of the chosen card.
    /// </summary>
    public const int CheckFrames = 60;
    public const int SaveFrames = 180;
    public const int LoadFrames = 120;
    public const int AccessFrames = 246;

    /// <summary>
    /// Sound ids handed to the sound callback for select, leaving, cursor change, refusal and a
    /// finished save.
    /// </summary>
    public const int SoundSelect = 5;
    public const int SoundLeave = 6;
    public const int SoundChange = 4;
    public const int SoundInvalid = 7;
    public const int SoundFileDone = 8;
    public bool Open { get; private set; }
    public MemoryCardStage Stage { get; private set; }
    public int Slot { get; private set; }
    /// <summary>
    /// The chosen card, 1 or 2. Begin leaves it alone, so it carries over between openings, and
    /// BackToSlots puts the card cursor back on it.
    /// </summary>
    public int Card { get; private set; } = 1;
    /// <summary>
    /// Overwrite choice: 0 highlights element 3 and saves, 1 highlights element 4 and cancels.
    /// </summary>
    public int Confirm { get; private set; } = 1;
    public string Message { get; private set; } = "";
    public int Page { get; private set; }
    public int Frames { get; private set; }
    /// <summary>
    /// Enter sets this to 0 and Step increments it before the stage code runs, so a stage first
    /// sees 1; Frames counts every Step since Begin.
    /// </summary>
    public int StageFrames { get; private set; }
    /// <summary>
    /// Only OpenSave sets this; it is what writeCardSlot stores.
    /// </summary>
    public int Location { get; private set; }
    /// <summary>
    /// Outcome: 0 while running, 1 for a finished save or load, -1 for leaving or a failed save.
    /// </summary>
    public int Result { get; private set; }
    public float FadeAlpha { get; private set; }
    /// <summary>
    /// True in save mode and false in load mode. It picks the header text, what circle does on a
    /// file, whether empty files are dimmed, and which branch the Saving stage takes.
    /// </summary>
    public bool Saving { get; private set; } = true;
    /// <summary>
    /// Zero-based file under the cursor: Page 0–2 plus Slot 0–2 covers files 0 to 4.
    /// </summary>
    public int ChosenFileIndex => Page + Slot;
    public MemoryCardElement[] Elements => _elements;

    // Stop table: whole offsets an element steps through, shortest-first,
    // ending dead on the target.
    public static readonly int[] Stops =
        [0, 1, 2, 4, 8, 16, 32, 56, 80, 104, 128, 152, 176, 200, 224, 248];

    /// <summary>
    /// Slots by index: 0 header, 1 and 2 the card entries, 3 and 4 the overwrite choice, 5 to 9 the
    /// five file entries. Animate skips a null slot and Settled counts it as settled.
    /// </summary>
    private readonly MemoryCardElement[] _elements = new MemoryCardElement[10];

    // Per card file: the generation of the save held there, or null when empty.
    private readonly int?[] _fileGenerations = new int?[5];
    /// <summary>
    /// Set by any button in Saved, so a press made during the 16-frame hold still closes the
    /// message once the hold ends.
    /// </summary>
    private bool _dismissed;
    /// <summary>
    /// Makes Opening show the access message first; it is cleared after the message has held, so a
    /// return through Back skips it.
    /// </summary>
    private bool _access;
    /// <summary>
    /// Makes Leaving go through Fading instead of closing at once.
    /// </summary>
    private bool _fadeOut;
    /// <summary>
    /// The stage name with a trailing * while any element still moves, or empty when closed.
    /// </summary>
    public string Showing => Open ? Stage + (Settled() ? "" : "*") : "";

    public void OpenSave(int location, bool access, Func<int, string> text)
    {
        Location = location;
        Begin(true, access, false, text);
    }

    /// <summary>
    /// fadeOut matters only when the player leaves from the card choice; a finished load fades
    /// regardless.
    /// </summary>
    public void OpenLoad(bool fadeOut, Func<int, string> text)
    {
        Begin(false, false, fadeOut, text);
    }

    /// <summary>
    /// Clears the elements and cached generations, but Card, Page and Location keep their values
    /// until later stages set them.
    /// </summary>
    private void Begin(bool saving, bool access, bool fadeOut, Func<int, string> text)
    {
        Saving = saving;
        _access = access;
        _fadeOut = fadeOut;
        Array.Clear(_elements);
        Array.Clear(_fileGenerations);
        Slot = 0;
        Confirm = 1;
        Message = "";
        Frames = 0;
        Result = 0;
        FadeAlpha = 0;
        // The header slides in from the right edge.
        var header = Add(0, 320, 34, 140, text(saving ? 0 : 2));
        header.Motion = MemoryCardMotion.AlongX;
        // Starting at x 320 with target 180, the header steps left through Stops over eleven
        // frames: 308, 284, 260, 236, 212, 196, 188, 184, 182, 181, 180.
        header.Target = SaveFrames;
        // Inner 8 has its low three bits clear, so Animate never advances it.
        header.Inner = 8;
        header.Selected = true;
        Enter(MemoryCardStage.Opening);
        Open = true;
    }

    /// <summary>
    /// Overwrites whatever the slot held, so re-added card or choice entries start afresh at their
    /// given position.
    /// </summary>
    private MemoryCardElement Add(int id, int x, int y, int width, string label)
    {
        var e = new MemoryCardElement { X = x, Y = y, Width = width, Text = label };
        _elements[id] = e;
        return e;
    }

    private void Enter(MemoryCardStage stage)
    {
        Stage = stage;
        StageFrames = 0;
    }

    /// <summary>
    /// An element that is off counts as settled, and so do empty element slots. AlongX, Up and FromLeft all
    /// hold back the stages that wait on this.
    /// </summary>
    public bool Settled() => Array.TrueForAll(
        _elements,
        e => e is null || e.Motion is MemoryCardMotion.Still or MemoryCardMotion.Off);

    /// <summary>
    /// An empty slot is ignored. AlongX picks its direction by comparing X with the new target.
    /// </summary>
    private void Slide(int id, int target)
    {
        var e = _elements[id];
        if (e is null) return;
        e.Motion = MemoryCardMotion.AlongX;
        e.Target = target;
    }

    // Back to the card choice: both card entries slide out and the choice
    // starts again on the card that was picked.
    private void BackToSlots(Action<int>? sound)
    {
        sound?.Invoke(SoundLeave);
        Slide(1, 320);
        Slide(2, 320);
        // Card is 1 or 2, so Slot becomes 0 or 1 and lands on the card just used.
        Slot = Card - 1;
        Message = "";
        // Back waits for both entries to leave, then clears slots 1 and 2 so Opening adds them
        // again.
        Enter(MemoryCardStage.Back);
    }

    private void BeginSaving(Func<int, string> text)
    {
        // "Now saving…": the write itself happens once the stage has run
        // for SaveFrames.
        Message = text(14);
        // Clearing _dismissed stops a press from an earlier Saved stage from cutting the next
        // message short.
        _dismissed = false;
        Enter(MemoryCardStage.Saving);
    }

    // Returns the finished outcome once the screen closes, else 0.
    public int Step(Func<string, bool> pressed, Func<int, string> text, Action<int>? sound, Func<int, int, int?> readCardSlot
        , Func<int, int, int, bool>? writeCardSlot, Action<int, int>? onLoaded = null)
    {
        // After closing, further calls return the same Result and advance nothing.
        if (!Open) return Result;
        Frames++;
        StageFrames++;
        // Vertical direction: +1 down, -1 up, 0 none.
        int vertical = (pressed("ps_down") ? 1 : 0) - (pressed("ps_up") ? 1 : 0);
        switch (Stage)
        {
            case MemoryCardStage.Opening:
                if (!Settled())
                    break;
                if (_access)
                {
                    // The access message shows first, then the real
                    // choice appears in its place.
                    if (Message.Length == 0)
                    {
                        Message = text(22);
                        // Resetting here makes AccessFrames count from when the message first
                        // shows, not from when Opening began.
                        StageFrames = 0;
                    }

                    if (StageFrames < AccessFrames)
                        break;

                    _access = false;
                    Message = "";
                }

                // Adding the cards makes Settled false, so the else branch runs only after both
                // have stopped at x 194.
                if (_elements[1] is null)
                {
                    // The two card entries appear next.
                    var modeA = Add(1, 320, 50, 126, text(4));
                    modeA.Motion = MemoryCardMotion.AlongX;
                    modeA.Target = SaveFrames + 14;
                    var modeB = Add(2, 320, 66, 126, text(5));
                    modeB.Motion = MemoryCardMotion.AlongX;
                    modeB.Target = SaveFrames + 14;
                }
                else
                {
                    Message = text(6); // "Select the memory card."
                    Enter(MemoryCardStage.Slots);
                }

                break;
            case MemoryCardStage.Slots:
                // Exactly one card entry is highlighted: Slot 0 selects element 1 and clears
                // element 2, and Slot 1 does the reverse.
                _elements[1 + Slot].Selected = true;
                _elements[2 - Slot].Selected = false;

                if (pressed("ps_cross"))
                {
                    // Out: header and both cards step back the way they came.
                    sound?.Invoke(SoundLeave);
                    // Elements 0 to 2 all slide to x 320, and Leaving waits for them to arrive.
                    for (int e = 0; e < 3; e++)
                        Slide(e, 320);
                    Message = "";
                    Enter(MemoryCardStage.Leaving);
                    Result = -1;
                    _dismissed = false;
                }
                else if (pressed("ps_circle"))
                {
                    sound?.Invoke(SoundSelect);
                    Card = 1 + Slot;
                    Message = text(7);
                    // The chosen card settles at x 180 and its Inner starts at 1, which Animate
                    // counts up to 8 over seven frames. The other card slides off to 320.
                    Slide(1 + Slot, SaveFrames);
                    _elements[1 + Slot].Inner = 1; // determining now
                    Slide(2 - Slot, 320);
                    Enter(MemoryCardStage.Checking);
                }
                else if (vertical != 0)
                {
                    // With only two cards, either direction toggles the slot.
                    Slot = 1 - Slot;
                    sound?.Invoke(SoundChange);
                }

                break;
            case MemoryCardStage.Checking:
                if (!Settled())
                    break;
                // Card B moves up into card A's row before the check starts.
                if (Card == 2 && _elements[2].Y > 50)
                {
                    // Card B sits at y 66; Up steps it to 58, 54, 52, 51 and 50, and Checking
                    // keeps breaking until it arrives.
                    _elements[2].Motion = MemoryCardMotion.Up;
                    _elements[2].Target = 50;
                    break;
                }

                // StageFrames has counted since Checking began, so the slide frames count toward
                // the 60.
                if (StageFrames < CheckFrames)
                    break;

                // Fill the five file slots from the card.
                for (int i = 0; i < 5; i++)
                {
                    // readCardSlot takes the card and a one-based file number from 1 to 5; a null
                    // result marks the file empty.
                    _fileGenerations[i] = readCardSlot(Card, i + 1);
                    // Rows sit 40 apart from y 72, shifted up 40 per page; with Page 1, file 1 is
                    // at 72 and file 0 at 32.
                    var fileEl = Add(5 + i, 64, 72 + 40 * i, 256, "");
                    fileEl.File = i;
                    fileEl.Height = 32;
                }

                Page = 0;
                Slot = 0;
                if (!Saving)
                {
                    // The cursor lands on the newest file.
                    int newest = -1;
                    // Only a strictly greater generation replaces the current newest, so on a tie
                    // the lower file index wins.
                    for (int i = 0; i < 5; i++)
                        if (_fileGenerations[i].HasValue
                            && (newest < 0 || _fileGenerations[i]!.Value > _fileGenerations[newest]!.Value))
                            newest = i;

                    if (newest < 0)
                    {
                        // Nothing to load: drop the file entries and say so.
                        for (int i = 5; i < 10; i++)
                            _elements[i] = null;
                        Message = text(9);
                        Enter(MemoryCardStage.NoData);
                        break;
                    }

                    // The newest file goes to the middle row where Page's 0–2 range allows. File 3
                    // gives Page 2 and Slot 1, while files 0 and 4 land on the top and bottom
                    // rows.
                    if (newest == 4)
                    {
                        Page = 2;
                        Slot = 2;
                    }
                    else if (newest == 0)
                    {
                        Page = 0;
                        Slot = 0;
                    }
                    else
                    {
                        Page = newest - 1;
                        Slot = 1;
                    }
                }

                // Each file entry sits at its row, shifted by the page.
                for (int i = 0; i < 5; i++)
                    _elements[5 + i].Y = 72 + 40 * (i - Page);

                Message = text(12); // "Select the file to load."
                Enter(MemoryCardStage.Files);
                break;
            case MemoryCardStage.NoData:
                // Any button returns to the card choice.
                if (pressed("ps_circle") || pressed("ps_cross")
                    || pressed("ps_triangle") || pressed("ps_square"))
                    BackToSlots(sound);
                break;
            case MemoryCardStage.Files:
                {
                    // Captured before any movement, so the change sound can compare against it.
                    int raw = Page + Slot;
                    if (pressed("ps_cross"))
                    {
                        // Back to the card choice: the file entries go.
                        for (int i = 5; i < 10; i++)
                            _elements[i] = null;
                        BackToSlots(sound);
                    }
                    else if (pressed("ps_circle") && !Saving)
                    {
                        // Loading: an empty slot declines.
                        if (_fileGenerations[raw].HasValue)
                        {
                            // Loading hands off to the Saving stage. After LoadFrames that stage
                            // calls onLoaded with the card and the zero-based file index, unlike
                            // the one-based numbers the card callbacks take.
                            sound?.Invoke(SoundSelect);
                            Message = text(15);
                            Enter(MemoryCardStage.Saving);
                        }
                        else
                        {
                            sound?.Invoke(SoundInvalid);
                        }
                    }
                    else if (pressed("ps_circle"))
                    {
                        sound?.Invoke(SoundSelect);
                        // An empty file is saved to at once. On a used file, the choice entries
                        // first slide in from x -126 to 0.
                        _elements[5 + raw].Selected = true;
                        if (!_fileGenerations[raw].HasValue)
                        {
                            BeginSaving(text);
                        }
                        else
                        {
                            // Saving over a real save: Save / Cancel offered.
                            Confirm = 1;
                            // Confirm was just set to 1, so Cancel (element 4) starts highlighted.
                            var yes = Add(3, -126, 18, 126, text(36));
                            yes.Motion = MemoryCardMotion.FromLeft;
                            var no = Add(4, -126, 34, 126, text(37));
                            no.Motion = MemoryCardMotion.FromLeft;
                            Message = text(33); // "This memory card is used…"
                            Enter(MemoryCardStage.Overwrite);
                        }
                    }
                    else
                    {
                        // The cursor moves within three rows; past the edges
                        // the page shifts instead.
                        if (vertical < 0)
                        {
                            // Example: from Page 0 and Slot 2, down gives Page 1 and file 3. At
                            // Page 2 and Slot 2, down changes nothing and plays no sound.
                            if (Slot == 0)
                            {
                                if (Page > 0)
                                    Page--;
                            }
                            else
                            {
                                Slot--;
                            }
                        }
                        else if (vertical > 0)
                        {
                            if (Slot == 2)
                            {
                                if (Page < 2)
                                    Page++;
                            }
                            else
                            {
                                Slot++;
                            }
                        }

                        // The change sound plays only when the chosen file index actually moved.
                        if (Page + Slot != raw)
                            sound?.Invoke(SoundChange);

                        // Rows are repositioned every frame from Page, and only the file under the
                        // cursor is highlighted.
                        for (int i = 0; i < 5; i++)
                        {
                            _elements[5 + i].Y = 72 + 40 * (i - Page);
                            _elements[5 + i].Selected = (i == Page + Slot);
                        }
                    }

                    break;
                }
            case MemoryCardStage.Overwrite:
                if (!Settled())
                    break;

                // The highlight follows Confirm only once the choice entries have settled.
                _elements[3].Selected = Confirm == 0;
                _elements[4].Selected = Confirm == 1;
                // Circle saves only on element 3; circle on Cancel and cross both return to the
                // file list.
                bool save = pressed("ps_circle") && Confirm == 0;
                if (pressed("ps_circle") || pressed("ps_cross"))
                {
                    sound?.Invoke(save ? SoundSelect : SoundLeave);
                    // Both words slide back out to the left.
                    Slide(3, -126);
                    Slide(4, -126);
                    // Slide set AlongX. Switching back to FromLeft makes them leave linearly,
                    // going 0, -32, -64, -96, -126, instead of stepping through Stops with width
                    // changes.
                    _elements[3].Motion = _elements[4].Motion
                        = MemoryCardMotion.FromLeft;
                    if (save)
                        BeginSaving(text);
                    else
                    {
                        Message = text(12);
                        Enter(MemoryCardStage.Files);
                    }
                }
                else if (vertical != 0)
                {
                    Confirm = 1 - Confirm;
                    sound?.Invoke(SoundChange);
                }

                break;
            case MemoryCardStage.Saving:
                // "Now saving…" holds on screen for SaveFrames before the write.
                if (Saving)
                {
                    // The write runs only on the frame where StageFrames equals 180, and only when
                    // a writer is given.
                    if (StageFrames == SaveFrames && writeCardSlot is not null)
                    {
                        int fileNumber = Page + Slot;
                        // writeCardSlot takes a one-based file number, so index 2 is written as
                        // file 3. After success the cached generation is re-read from the card.
                        bool ok = writeCardSlot(Card, fileNumber + 1, Location);
                        if (ok)
                            _fileGenerations[fileNumber] = readCardSlot(Card, fileNumber + 1);

                        Message = text(ok ? 16 : 10);
                        Result = ok ? 1 : -1;
                        sound?.Invoke(ok ? SoundFileDone : SoundInvalid);
                        Enter(MemoryCardStage.Saved);
                    }
                }
                else if (StageFrames == LoadFrames)
                {
                    // "Now loading…" for LoadFrames, then the load is handed on.
                    onLoaded?.Invoke(Card, Page + Slot);
                    Message = text(17); // "Has been loaded."
                    Result = 1;
                    _dismissed = false;
                    Enter(MemoryCardStage.Saved);
                }

                break;
            case MemoryCardStage.Saved:
                // Any button dismisses after a short hold; otherwise the
                // message closes by itself after 150 frames.
                if (pressed("ps_circle") || pressed("ps_cross") || pressed("ps_triangle") || pressed("ps_square"))
                    _dismissed = true;
                // A press sets _dismissed at any time, but closing waits until StageFrames passes
                // 16. With no press the message closes at frame 150.
                if (StageFrames > 16 && (_dismissed || StageFrames >= 150))
                {
                    // Saves and failures close here with their Result; only a successful load goes
                    // on to Fading.
                    if (Saving || Result <= 0)
                    {
                        Open = false;
                        return Result;
                    }

                    // A successful load fades out first.
                    Enter(MemoryCardStage.Fading);
                }
                break;
            case MemoryCardStage.Fading:
                // Alpha rises 8/255 per frame, and the screen closes on the stage's 31st frame at
                // 248/255.
                FadeAlpha = MathF.Min(1, StageFrames * 8 / 255f);
                if (StageFrames > 30)
                {
                    Open = false;
                    return Result;
                }
                break;
            case MemoryCardStage.Back:
                // Once the cards have slid out, the choice opens again.
                if (!Settled())
                    break;

                // Clearing both card slots makes Opening add them again, while the header stays
                // where it is.
                _elements[1] = _elements[2] = null;
                Enter(MemoryCardStage.Opening);
                break;
            case MemoryCardStage.Leaving:
                if (!Settled())
                    break;
                if (!_fadeOut)
                {
                    Open = false;
                    return Result;
                }

                // Fade out before closing.
                Enter(MemoryCardStage.Fading);
                break;
        }

        Animate();
        return 0;
    }

    // One animation frame of every element: the highlight, the body
    // counter and the motions.
    private void Animate()
    {
        foreach (var e in _elements)
        {
            if (e is null)
                continue;

            // Selected elements hold Outer at 8; unselected ones fall by 1 per frame down to 0.
            e.Outer = e.Selected ? 8 : Math.Max(0, e.Outer - 1);
            // Nothing can be loaded from an empty file — plainly dimmed.
            if (!Saving && e.File >= 0 && !_fileGenerations[e.File].HasValue)
                e.Outer = 0;

            // Inner counts up while its low three bits are nonzero: 1 reaches 8 after seven frames
            // and stops there.
            if ((e.Inner & 7) != 0)
                e.Inner++;

            switch (e.Motion)
            {
                case MemoryCardMotion.AlongX:
                    // Rightwards up to 32 a frame; leftwards through the stops.
                    if (e.X < e.Target)
                    {
                        // Rightward moves go 32 a frame, capped at the target: 180 to 320 runs
                        // 212, 244, 276, 308, 320.
                        e.X = Math.Min(e.Target, e.X + 32);
                        if (e.X == e.Target)
                            e.Motion = MemoryCardMotion.Still;
                    }
                    else
                    {
                        // Leftward moves take the largest stop below the remaining gap, so each
                        // frame shrinks the gap to the next smaller stop. A gap over 248 first
                        // jumps to 248.
                        int t = 1;
                        while (t < Stops.Length && e.Target + Stops[t] < e.X)
                            t++;
                        e.X = e.Target + Stops[t - 1];

                        // Kept reaching the right edge while it slides.
                        e.Width = Math.Max(e.Width, 320 - e.X);

                        if (e.X == e.Target)
                            e.Motion = MemoryCardMotion.Still;
                    }

                    break;
                case MemoryCardMotion.Up:
                    {
                        // Same stop stepping as AlongX's leftward branch, applied to Y.
                        int t = 1;
                        while (t < Stops.Length && e.Target + Stops[t] < e.Y)
                            t++;
                        e.Y = e.Target + Stops[t - 1];
                        if (e.Y == e.Target)
                            e.Motion = MemoryCardMotion.Still;
                        break;
                    }
                case MemoryCardMotion.FromLeft:
                    if (e.X < e.Target)
                    {
                        // Inward, X becomes the negative of the next smaller stop: -126 goes to
                        // -104, -80, -56, -32, -16, -8, -4, -2, -1 and ends at 0.
                        int t = 1;
                        while (t < Stops.Length && e.X < -Stops[t])
                            t++;
                        e.X = -Stops[t - 1];
                        if (e.X == 0)
                            e.Motion = MemoryCardMotion.Still;
                    }
                    else
                    {
                        e.X = Math.Max(e.Target, e.X - 32);
                        if (e.X == e.Target)
                            e.Motion = MemoryCardMotion.Still;
                    }

                    break;
            }
        }
    }
}
