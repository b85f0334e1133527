using System.Collections.Generic;
using System.Text.Json.Nodes;
using CalnoDex.Flow;
using Solderen.Games.Vagrant.Field;
using VagrantHost.StandIns;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

/// <summary>
/// A room event, in the document the event conversion writes, run by the field's EventInterpreter. The field
/// controller itself needs the checked retail content, so the host here does for dialogue commands what
/// VagrantFieldController does (PresentDialogue, StepChoice) over the stand-in field presentation and a FieldSession.
/// </summary>
public class EventDialogueTests
{
    sealed class Field : IFlowPresentation<EventCommand>
    {
        public readonly StandInFieldPresentation Screen = new();
        public readonly FieldSession Session = new();
        public readonly List<DialogueOpen> Opened = [];
        public EventInterpreter Events;

        public void Present(in PresentationReceipt receipt, in EventCommand command)
        {
            // The receipt is copied to a local because an in parameter cannot be captured by the
            // lambdas below.
            var id = receipt;
            switch (command.Field)
            {
                case DialogueOpen open:
                    Opened.Add(open);
                    // The box is placed at the rectangle Fit returns for the command's layout, not
                    // at the raw layout values.
                    var box = open.Fit(open.Layout);
                    Screen.OpenDialogue("box" + open.Box, open.Text.Text, new(new(box.X, box.Y), new(box.Width, box.Height), false, false));
                    if (open.Awaited)
                    {
                        // Clearing every button first keeps a press from an earlier frame from
                        // ending this wait. Only circle or cross end it, so the first test's
                        // square press leaves the event running.
                        Events.ClearButtons(EventButtons.All);
                        Events.WaitFor(id, () => Events.IsButtonPressed(EventButtons.Circle | EventButtons.Cross));
                    }
                    break;
                case DialogueClose close:
                    // A negative box closes all eight boxes; this is how End's text.close with box
                    // -1 clears the screen.
                    for (int each = 0; each < 8; each++)
                        if (close.Box < 0 || close.Box == each) Screen.CloseDialogue("box" + each);
                    // Only awaited commands are completed, because nothing waits on the others.
                    if (id.Awaited) Events.Complete(id);
                    break;
                case DialogueChoose choose:
                    // Rows are the boxes in the mask that are on screen. Mask 6 (binary 110) names
                    // boxes 1 and 2. If BeginChoice declines, the choice is completed at once with
                    // no selection, so the event is not left waiting.
                    if (!Session.BeginChoice(id, choose.Mask, choose.InitialIndex, each => Screen.Dialogues.ContainsKey("box" + each),
                        Events.DialogueBoxY, (_, _) => { }))
                        Events.CompleteDialogueChoice(id, null);
                    break;
                default:
                    if (id.Awaited) Events.Complete(id);
                    break;
            }
        }

        public void Cancel(in PresentationReceipt receipt) { }

        /// <summary>One field frame: the pad's presses, the choice cursor, then the event step.</summary>
        public void Frame(EventButtons pressed = EventButtons.None, params string[] actions)
        {
            // Presses go in before the step so this frame's step sees them. The choice is finished
            // before Step, so its result steers the event within the same frame.
            if (pressed != EventButtons.None) Events.PressButtons(pressed);
            if (Session.StepChoice(action => System.Array.IndexOf(actions, action) >= 0, (_, _) => { }) is { } choice)
                Events.CompleteDialogueChoice(choice.Id, choice.Selected);
            Events.Step();
        }
    }

    /// <summary>
    /// The text is spliced in unescaped, so callers pass JSON-escaped text such as "\\n". The
    /// tokens array is inserted as raw JSON.
    /// </summary>
    static string Show(int box, string text, bool awaited, string tokens = "[]")
        => $$"""{"type":"text.show","args":{"box":{{box}},"message":{"text":"{{text}}","tokens":""" + tokens + "}},\"await\":" + (awaited ? "true}" : "false}");

    static string Box(int box, int y)
        => $$"""{"type":"text.box","args":{"box":{{box}},"flags":0,"x":16,"y":{{y}},"width":250,"height":43,"speaker":"id:0"},"await":false}""";

    /// <summary>
    /// The condition a wait node checks before its event.complete transition, matching the
    /// completed command against the event's pending one.
    /// </summary>
    const string Done = """{"scope":"facts","path":["command_id"],"value_path":["_event_pending","event_7"]}""";
    /// <summary>
    /// The closing node: it closes every box, returns the camera and ends the event as complete,
    /// all without waiting.
    /// </summary>
    const string End = """{"automatic":true,"commands":[{"type":"text.close","args":{"box":-1},"await":false},{"type":"camera.return","args":{"automatic":true},"await":false}],"end":"complete"}""";

    static (Field Field, EventInterpreter Events) Run(string nodes)
    {
        var field = new Field();
        var events = field.Events = new EventInterpreter(field);
        // The zone and the room are begun before Load, in the same order the third test uses.
        events.BeginZone(false);
        events.BeginRoom(false);
        var document = JsonNode.Parse("""{"events":[{"id":"event_7","start_action":"start_event_7","entry":"p0010","nodes":{""" + nodes + "}}]}");
        events.Load("event_7", document!["events"]!.AsArray());
        events.Start();
        return (field, events);
    }

    [Fact]
    public void AnEventOpensItsDialogueAndWaitsForAConfirmBeforeItGoesOn()
    {
        // Two pages: "Halt.\nWho goes there?" and "Speak.".
        var (field, events) = Run($$"""
            "p0010":{"transitions":[{"automatic":true,"commands":[{{Box(1, 120)}},
                {{Show(1, "Halt.\\nWho goes there?\\nSpeak.", true, """[{"type":"page","offset":22}]""")}}],"to":"w0010"}]},
            "w0010":{"transitions":[{"action":"event.complete","when":{{Done}},"to":"p0014"}]},
            "p0014":{"transitions":[{{End}}]}
            """);

        Assert.Equal("Halt.\nWho goes there?\nSpeak.", field.Screen.Dialogues["box1"]);
        var open = Assert.Single(field.Opened);
        Assert.Equal(new DialogueBoxLayout(16, 120, 250, 43, 0), open.Layout);
        // The box is centred on its taller page, two lines of 13.
        Assert.Equal(2, open.TallestPageLines);
        Assert.Equal(8, open.TopPadding(43));

        // A frame with no press leaves the awaited dialogue open.
        field.Frame();
        field.Frame(EventButtons.Square);
        Assert.True(events.MainActive);
        Assert.True(field.Screen.Dialogues.ContainsKey("box1"));

        // Circle completes the wait, so w0010 moves to p0014, whose End closes box1 and finishes
        // the event.
        field.Frame(EventButtons.Circle);
        Assert.False(events.MainActive);
        Assert.Empty(field.Screen.Dialogues);
    }

    [Fact]
    public void AChoiceRunsDownTheBoxesOnScreenAndTheEventTakesTheChosenBranch()
    {
        // Box 1 is drawn below box 2, so box 2 is the first row; flag 16 holds the row plus one.
        var (field, events) = Run($$"""
            "p0010":{"transitions":[{"automatic":true,"commands":[{{Box(1, 140)}},{{Box(2, 60)}},{{Show(2, "Yes", false)}},{{Show(1, "No", false)}},
                {"type":"text.choose","args":{"mask":6},"await":true}],"to":"w0010"}]},
            "w0010":{"transitions":[{"action":"event.complete","when":{{Done}},"to":"b0012"}]},
            "b0012":{"transitions":[{"automatic":true,"when":{"path":["flags","16"],"op":"eq","value":2},"to":"p0020"},{"automatic":true,"to":"p0030"}]},
            "p0020":{"transitions":[{"automatic":true,"commands":[{{Show(0, "Begone.", true)}}],"to":"w0020"}]},
            "w0020":{"transitions":[{"action":"event.complete","when":{{Done}},"to":"p0040"}]},
            "p0030":{"transitions":[{"automatic":true,"commands":[{{Show(0, "Welcome.", true)}}],"to":"w0030"}]},
            "w0030":{"transitions":[{"action":"event.complete","when":{{Done}},"to":"p0040"}]},
            "p0040":{"transitions":[{{End}}]}
            """);

        // The first row is box 2 ("Yes"); down moves the cursor to box 1 ("No").
        field.Frame(actions: "ps_down");
        Assert.True(field.Session.ChoiceActive);
        field.Frame(actions: "ps_cross");
        // Cross picks the second row, so flag 16 is 2. Within this same frame, b0012 takes the
        // p0020 branch and shows "Begone.".
        Assert.Equal(2, events.Flags[16]);
        Assert.Equal("Begone.", field.Screen.Dialogues["box0"]);

        // Cross confirms the awaited "Begone." box, and End then finishes the event.
        field.Frame(EventButtons.Cross);
        Assert.False(events.MainActive);
    }

    [Fact]
    public void AWaitRightBeforeAJumpTargetGoesOnToTheTargetsCode()
    {
        // The script waits on a picture (26), then ends (255); the jump (66) after the end targets
        // that end, so the end starts a block of its own.
        var battle = new byte[529456 + 256];
        battle[529456 + 26] = 1; battle[529456 + 255] = 1; battle[529456 + 66] = 3;
        var data = new byte[21];
        data[2] = 21; data[4] = 0xFF; data[5] = 0xFF;
        data[16] = 26; data[17] = 255; data[18] = 66; data[19] = 0xFF; data[20] = 0xFF;
        // The document comes from the conversion itself, not from hand-written nodes, and is
        // loaded the same way Run loads one.
        var document = new Installation.EventConversion("event_7", data, 0, battle).Export();

        var field = new Field();
        var events = field.Events = new EventInterpreter(field);
        events.BeginZone(false);
        events.BeginRoom(false);
        events.Load("event_7", document["events"]!.AsArray());
        events.Start();
        field.Frame();
        field.Frame();

        // The conversion gave the end instruction a node of its own (p0011) that ends the event;
        // two frames take the event past the wait and into it.
        Assert.Equal("complete", (string?)document["events"]![0]!["nodes"]!["p0011"]!["transitions"]![0]!["end"]);
        Assert.False(events.MainActive);
    }
}
