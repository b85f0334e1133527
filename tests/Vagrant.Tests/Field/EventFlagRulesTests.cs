using System.Linq;
using System.Text.Json.Nodes;
using CalnoDex.Flow;
using Solderen.Games.Vagrant.Field;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

/// <summary>
/// Awaited flag.combine commands, in the nodes the event conversion writes (each waits for its completion), run by
/// the field's EventInterpreter, which carries them out itself.
/// </summary>
public class EventFlagRulesTests
{
    sealed class Host : IFlowPresentation<EventCommand>
    {
        public void Present(in PresentationReceipt receipt, in EventCommand command) { }
        public void Cancel(in PresentationReceipt receipt) { }
    }

    [Fact]
    public void CombinesWrapToAByteSkipDivisionByZeroSwapAndIgnoreUnknownOperations()
    {
        // (flag, other, operation): 10 -= 11, 13 /= 12 (zero), 13 %= 14, 11 swaps with 14, op 12 on 10.
        (int Flag, int Other, int Operation)[] combines = [(10, 11, 1), (13, 12, 3), (13, 14, 4), (11, 14, 9), (10, 11, 12)];
        const string done = """{"scope":"facts","path":["command_id"],"value_path":["_event_pending","event_7"]}""";
        string nodes = string.Join(",", combines.Select((c, i) => $$"""
            "p{{i}}":{"transitions":[{"automatic":true,"commands":[{"type":"flag.combine","args":{"flag":{{c.Flag}},"other":{{c.Other}},"operation":{{c.Operation}}},"await":true}],"to":"w{{i}}"}]},
            "w{{i}}":{"transitions":[{"action":"event.complete","when":{{done}},"to":"p{{i + 1}}"}]}
            """)) + $$""","p{{combines.Length}}":{"transitions":[{"automatic":true,"end":"complete"}]}""";
        var events = new EventInterpreter(new Host());
        events.Load("event_7", JsonNode.Parse("""{"events":[{"id":"event_7","start_action":"start_event_7","entry":"p0","nodes":{""" + nodes + "}}]}")!["events"]!.AsArray());
        (events.Flags[10], events.Flags[11], events.Flags[12], events.Flags[13], events.Flags[14]) = (3, 5, 0, 7, 2);
        events.Start();
        for (int frame = 0; frame < 20 && events.MainActive; frame++) events.Step();

        Assert.False(events.MainActive);
        // 3 - 5 is stored as 254; 7 / 0 leaves 7, then 7 % 2 gives 1; the swap trades 5 and 2.
        Assert.Equal([254, 2, 0, 1, 5], events.Flags[10..15]);
    }
}
