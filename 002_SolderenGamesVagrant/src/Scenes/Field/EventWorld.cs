/*
 * Holds the event state that scripts see: 1024 integer flags, 256 loop counters, a switch value
 * and a skip index, each registered under a path name in the flow state schema. BeginRoom,
 * BeginZone and BeginScript each reset their own flag ranges when those boundaries are crossed.
 * Compile turns a JSON array of events into flow programs and uses BindPresentation to convert
 * each presentation command into an EventCommand.
 */
using Godot;
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalnoDex.Flow;
using GodotArray = Godot.Collections.Array;
using GodotDictionary = Godot.Collections.Dictionary;
using GodotNode = Godot.Node;

namespace Solderen.Games.Vagrant.Scenes.Field;

public readonly record struct EventCommand(string Type, GodotDictionary Args, bool Awaited);

public sealed class EventWorld : FlowStateSchema<EventWorld, EventCommand>, IFlowPresentationBindings<EventWorld, EventCommand>
{
	public const int FlagCount = 1024;
	public readonly int[] Flags;
	public int Switch;
	public readonly int[] Loops;
	public int Skip = -1;
	// Camera motions queued to start one by one as each effect sound sequence ends.
	public readonly System.Collections.Generic.Queue<((Vector3 Camera, Vector3 Focus, float Angle) Motion, int Ticks)> Sequences = new();

	public EventWorld()
	{
		Flags = new int[FlagCount];
		Loops = new int[256];
		Flags[1] = Flags[284] = 1; // Vagrant defaults.

		// Registers both the whole array and each element as flags/N, so single flags can be
		// addressed by path.
		IntegerSequence("flags", _ => FlagCount, (_, index) => Flags[index],
			(_, index, value) => Flags[index] = (int)value);
		for (int i = 0; i < FlagCount; i++)
		 IntegerElement($"flags/{i}", "flags", i);
		IntegerSequence("loops", _ => 256, (_, index) => Loops[index],
			(_, index, value) => Loops[index] = (int)value);
		for (int i = 0; i < 256; i++)
		 IntegerElement($"loops/{i}", "loops", i);
		Integer("switch", world => world.Switch, (world, value) => world.Switch = (int)value);
		ReadOnlyInteger("skip", world => world.Skip);
	}

	public void BeginRoom(bool resume)
	{
		// Flag 169 resets on every room entry, and flags 32..63 reset only when not resuming.
		Flags[169] = 0;
		if (!resume)
		 Array.Clear(Flags, 32, 32);
	}

	public void BeginZone(bool resume)
	{
		// Clears flags 64..127 on a fresh zone entry.
		if (!resume)
		 Array.Clear(Flags, 64, 64);
	}

	public void BeginScript()
	{
		// Clears flags 16..31, flag 168, the switch, the loop counters and the skip index before
		// each script runs.
		Array.Clear(Flags, 16, 16);
		Flags[168] = 0;
		Switch = 0;
		Array.Clear(Loops);
		Skip = -1;
	}

	public Func<EventWorld, EventCommand> BindPresentation(JsonElement command)
	{
		// Args are reparsed with Godot's JSON parser to produce a Godot dictionary, and a missing
		// await property means the command is not awaited.
		var arguments = Json.ParseString(command.GetProperty("args").GetRawText()).AsGodotDictionary();
		var bound = new EventCommand(
			command.GetProperty("type").GetString(), arguments,
			command.TryGetProperty("await", out var awaited) && awaited.GetBoolean());
		// The command is built once at bind time, and the returned function ignores the world
		// state.
		return _ => bound;
	}

	public (FlowProgram<EventWorld, EventCommand>[] Scripts, string[] Ids, string Error) Compile(JsonArray events)
	{
		var scripts = new FlowProgram<EventWorld, EventCommand>[events.Count];
		var ids = new string[events.Count];
		for (int i = 0; i < events.Count; i++)
		{
			var source = events[i];
			ids[i] = (string)source["id"];
			// The first failing event stops compilation and returns empty arrays, with the error
			// message prefixed by that event's id. Exception types not listed here propagate to
			// the caller, and an empty error string signals success.
			try
			{
				using var document = JsonDocument.Parse(source.ToJsonString());
				scripts[i] = FlowProgram<EventWorld, EventCommand>.Compile(document.RootElement, this);
			}
			catch (Exception error) when (error is ArgumentException or
				System.Collections.Generic.KeyNotFoundException or FormatException or
				InvalidOperationException)
			{
				return (Array.Empty<FlowProgram<EventWorld, EventCommand>>(),
					Array.Empty<string>(), $"{ids[i]}: {error.Message}");
			}
		}
		return (scripts, ids, "");
	}
}
