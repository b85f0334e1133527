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
}
