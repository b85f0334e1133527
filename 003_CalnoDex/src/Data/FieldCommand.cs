using Godot;
using CalnoDex.World;

namespace CalnoDex.Data;

/// <summary>A scripted command applied to an actor in the field.</summary>
public abstract record FieldCommand
{
	/// <summary>
	/// Copy constructor used by with-expressions: copies the shared Awaited and FrameRate to the
	/// new record.
	/// </summary>
	protected FieldCommand(FieldCommand original) { Awaited = original.Awaited; FrameRate = original.FrameRate; }
	protected FieldCommand() { }

	/// <summary>Whether the script waits for the command to finish.</summary>
	public bool Awaited { get; init; }

	/// <summary>Play rate in frames a second.</summary>
	public double FrameRate { get; init; }
}

/// <summary>Places an actor at a position.</summary>
public sealed record ActorPlace(string Actor, Vector3 Position) : ActorCommand(Actor);

/// <summary>Turns an actor instantly to a heading.</summary>
public sealed record ActorFace(string Actor, float Heading) : ActorCommand(Actor);

/// <summary>Turns an actor toward a heading over time.</summary>
public sealed record ActorTurn(string Actor, float Heading, int Direction, float? Frames, float FramesPerTurn) : ActorCommand(Actor);

/// <summary>Moves an actor to a destination, optionally relative to its position.</summary>
public sealed record ActorGlide(string Actor, Vector3 Destination, bool Relative, float FramesPerUnit) : ActorCommand(Actor);
