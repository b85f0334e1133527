using System.Collections.Generic;
using Solderen.Games.Vagrant.Field;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

/// <summary>
/// The field menu's other pages. FieldMenuController reads FieldContent, which only a checked disc gives, so these
/// step the page states as the controller steps them.
/// </summary>
public class MenuPagesTests
{
    /// <summary>The workshop stepped as FieldMenuController.StepSetup steps it: the rows of the page on show, none
    /// greyed, and the target's row in the holder list handed back for the back-outs.</summary>
    private static WorkshopStepResult Step(WorkshopMenuState workshop, string button, int step, int rows)
        => workshop.Step(name => name == button, step, rows, _ => false, false, false, 0, false, "", () => 1);

    [Fact]
    public void WorkshopDisassemble_NoLetsTheWeaponGoAndYesTakesItApart()
    {
        var workshop = new WorkshopMenuState();
        workshop.Open();
        // The six commands: down to Disassemble, then its weapons choice and the second of two weapons.
        Step(workshop, "", 1, 6);
        Step(workshop, "", 1, 6);
        Step(workshop, "ps_circle", 0, 6);
        Step(workshop, "ps_circle", 0, 2);
        Step(workshop, "", 1, 2);
        var picked = Step(workshop, "ps_circle", 0, 2);
        Assert.Equal((WorkshopEvent.PickTarget, 1), (picked.Event, picked.Index));
        // The confirmation opens on its second row, No: Circle there goes back to the weapons and lets the target go.
        Assert.Equal((4, 1), (workshop.Stage, workshop.Cursor));
        var no = Step(workshop, "ps_circle", 0, 2);
        Assert.Equal(WorkshopEvent.ClearTarget, no.Event);
        Assert.Equal((2, 0), (workshop.Stage, workshop.Cursor));

        Step(workshop, "ps_circle", 0, 2);
        Step(workshop, "", -1, 2);
        Assert.Equal(WorkshopEvent.Disassemble, Step(workshop, "ps_circle", 0, 2).Event);
        Assert.Equal(2, workshop.Stage);
    }

    /// <summary>The field menu's sounds go to the same resident driver as the title's, where 4, 5, 6 and 7 are the
    /// cursor, select, cancel and refusal (1, 2 and 3 are the title's New Game chord).</summary>
    [Fact]
    public void MapAreaPicker_PlaysTheCursorSelectAndCancelSoundsTheMapPlays()
    {
        var map = new MapScreenState();
        map.Open(0);
        map.LoadArea(2, [], -1, -1);
        var sounds = new List<int>();
        void Step(string button) => map.Step(name => name == button, _ => false, [2, 5], 0, sounds.Add, _ => { });
        // Open the picker, move, back out; open it again and pick the area on show; close the map.
        foreach (var button in new[] { "ps_circle", "ps_down", "ps_cross", "ps_circle", "ps_circle", "ps_triangle" })
            Step(button);
        Assert.Equal([5, 4, 6, 5, 5, 6], sounds);
    }

    [Fact]
    public void ShortcutPad_RefusesAnUnusableSlotAndOpensAUsableOne()
    {
        var session = new FieldSession();
        var sounds = new List<int>();
        var opened = new List<int>();
        bool Step(string button)
        {
            session.Presses.Clear();
            session.Presses.Add(button);
            // Slot 0 (Up) names the bag and slot 4 (Triangle) a magic class with no usable spell.
            return session.StepShortcuts(true, slot => slot is 0 or 4 ? "ITEM" : "", slot => slot == 0,
                () => { }, _ => { }, _ => { }, (_, _, _) => { }, sounds.Add, opened.Add);
        }
        Step("ps_triangle");
        Step("ps_up");
        Assert.Equal([7, 5], sounds);
        Assert.Equal([0], opened);
    }
}
