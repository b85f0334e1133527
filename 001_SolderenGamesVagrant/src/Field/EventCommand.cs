/*
 * Holds one event command: its type, JSON arguments, whether it is awaited, and optional parsed
 * data.
 */
namespace Solderen.Games.Vagrant.Field;

using System.Text.Json;
using Engine.World;

public readonly record struct EventCommand( string Type, JsonElement Args, bool Awaited )
{
	public FieldCommand? Field { get; init; }
	
	public CameraGuidePace? Pace { get; init; }
	public bool PlaceActorOnFloor { get; init; }
	public int? SkipSection { get; init; }
}
