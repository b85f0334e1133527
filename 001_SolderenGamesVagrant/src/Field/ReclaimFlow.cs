namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// One reclaim tick's outcome: the event to raise, the sound to play, the chosen id, and whether
/// the message is to be cleared.
/// </summary>
public readonly record struct ReclaimResult(
    ReclaimEvent Event,
    ReclaimSound Sound = ReclaimSound.None,
    int Id = -1,
    bool ClearMessage = false);

/// <summary>
/// The weapon-art and ability reclaim flow: the art dialog and its wait, the two-kind chooser with
/// its flipping cursor, the chosen kind's detail view with its wrapping cursor and the way back to
/// the chooser, and the closing wait.
/// </summary>
public sealed class ReclaimState
{
    /// <summary>The flow's stage: 0 the opening wait, 1 the chooser, 2 the kind's detail view, 3 the view's wait.</summary>
    public int Stage { get; private set; }

    /// <summary>The art flag index given at open, -1 when only an ability is due.</summary>
    public int Art { get; private set; }

    /// <summary>The chosen ability kind: 0 abilities, 1 weapon arts.</summary>
    public int Kind { get; private set; }

    /// <summary>The chosen kind's remaining ids; the detail view's cursor selects one.</summary>
    public List<int> Reclaimable { get; } = [];

    /// <summary>The chooser's cursor.</summary>
    public int Cursor { get; set; }

    /// <summary>Whether an ability reclaim is due after the art, set at open.</summary>
    public bool AbilityDue { get; private set; }

    /// <summary>The frames left in the current wait.</summary>
    public int Wait { get; private set; }

    /// <summary>The weapon category of an art flag index (the flag bank's 4-flag groups in category order from 184).</summary>
    public static int ArtCategory(int art) => (art - 184) / 4 + 1;

    /// <summary>
    /// Opens the flow: the art dialog with a 120-frame wait when there is an art, otherwise the
    /// ability entry straight away.
    /// </summary>
    /// <param name="art">The reclaimed art's flag index, or -1 when only an ability is due.</param>
    /// <param name="ability">Whether an ability reclaim is due after the art.</param>
    /// <param name="remaining">Each kind's reclaimable ids, in list order.</param>
    public ReclaimResult Open(int art, bool ability, Func<int, List<int>> remaining)
    {
        Art = art;
        AbilityDue = ability;
        Cursor = 0;
        if (art >= 0)
        {
            Stage = 0;
            Wait = 120;
            return new ReclaimResult(ReclaimEvent.ShowArt, Id: art);
        }

        // Nothing is on screen at open, so the message is not cleared.
        return BeginAbility(remaining, false);
    }

    /// <summary>
    /// One reclaim tick: any face button or the wait running out ends a wait. In the chooser a step
    /// flips between the two kinds and Circle picks one; in the detail view a step moves the wrapping
    /// cursor, Circle reclaims the selection, and Cross or Triangle return to the chooser when the
    /// other kind has any left.
    /// </summary>
    /// <param name="pressed">The pressed test by button name.</param>
    /// <param name="step">The cursor step; any non-zero value flips the chooser.</param>
    /// <param name="remaining">Each kind's reclaimable ids, in list order.</param>
    /// <returns>The outcome: dialogs to raise, the sound, and the reclaimed id.</returns>
    public ReclaimResult Step(Func<string, bool> pressed, int step, Func<int, List<int>> remaining)
    {
        // Any face button ends a wait, but only Circle picks and only Cross or Triangle go back.
        bool choose = pressed("ps_circle") || pressed("ps_cross") || pressed("ps_triangle") || pressed("ps_square");
        switch (Stage)
        {
            case 0:
                // A press short-circuits the decrement. Left alone, a wait of 120 ends on the
                // 120th tick.
                if (choose || --Wait <= 0)
                {
                    return BeginAbility(remaining, true);
                }
                return new ReclaimResult(ReclaimEvent.None);

            case 1:
                {
                    ReclaimSound sound = ReclaimSound.None;
                    if (step != 0)
                    {
                        // Any non-zero step flips between the two kinds, whatever its sign or
                        // size.
                        Cursor = 1 - Cursor;
                        sound = ReclaimSound.Change;
                    }

                    // Circle in the same tick as a step picks the flipped kind, and its Select
                    // sound replaces Change.
                    if (pressed("ps_circle"))
                    {
                        ChooseKind(Cursor, remaining);
                        return new ReclaimResult(ReclaimEvent.None, ReclaimSound.Select);
                    }
                    return new ReclaimResult(ReclaimEvent.None, sound);
                }

            case 2:
                {
                    ReclaimSound sound = ReclaimSound.None;
                    int count = Reclaimable.Count;
                    if (step != 0 && count > 1)
                    {
                        // Adding count keeps a step of -1 from going negative: cursor 0 of 3 wraps
                        // to 2. A single entry neither moves nor plays a sound.
                        Cursor = (Cursor + step + count) % count;
                        sound = ReclaimSound.Change;
                    }

                    // Circle is tested before going back, so it wins when both are pressed.
                    if (pressed("ps_circle"))
                    {
                        int id = Reclaimable[Cursor];
                        Stage = 3;
                        Wait = 120;
                        return new ReclaimResult(ReclaimEvent.ShowAbility, ReclaimSound.Select, id);
                    }
                    if ((pressed("ps_cross") || pressed("ps_triangle")) && remaining(1 - Kind).Count > 0)
                    {
                        Stage = 1;
                        // This puts the chooser's cursor back on the kind just left.
                        Cursor = Kind;
                        return new ReclaimResult(ReclaimEvent.None, ReclaimSound.Leave);
                    }
                    return new ReclaimResult(ReclaimEvent.None, sound);
                }

            case 3:
                if (choose || --Wait <= 0)
                {
                    return new ReclaimResult(ReclaimEvent.Close, ClearMessage: true);
                }
                return new ReclaimResult(ReclaimEvent.None);
        }

        // This is reached only for a stage outside 0-3.
        return new ReclaimResult(ReclaimEvent.None);
    }

    /// <summary>The entry after an art wait (or at open): the next pending reclaim's dialogs.</summary>
    /// <param name="remaining">Each kind's reclaimable ids, in list order.</param>
    /// <param name="clearMessage">Whether the result clears the current message.</param>
    private ReclaimResult BeginAbility(Func<int, List<int>> remaining, bool clearMessage)
    {
        // With no ability due the flow closes here, straight from Open when there is no art.
        if (!AbilityDue)
        {
            return new ReclaimResult(ReclaimEvent.Close, ClearMessage: clearMessage);
        }
        bool first = remaining(0).Count > 0;
        bool second = remaining(1).Count > 0;
        if (!first && !second)
        {
            Stage = 3;
            Wait = 120;
            return new ReclaimResult(ReclaimEvent.ShowAllLearned, ClearMessage: clearMessage);
        }
        // The chooser appears only when both kinds have entries. A single kind goes straight to
        // its detail view.
        if (first && second)
        {
            Stage = 1;
            Cursor = 0;
            return new ReclaimResult(ReclaimEvent.None, ClearMessage: clearMessage);
        }

        ChooseKind(first ? 0 : 1, remaining);
        return new ReclaimResult(ReclaimEvent.None, ClearMessage: clearMessage);
    }

    /// <summary>Restricts the kind's remaining list and enters its detail view.</summary>
    private void ChooseKind(int kind, Func<int, List<int>> remaining)
    {
        Kind = kind;
        Reclaimable.Clear();
        // The ids are copied once, so the view keeps them even if the remaining lists change
        // later.
        Reclaimable.AddRange(remaining(kind));
        Stage = 2;
        Cursor = 0;
    }
}
