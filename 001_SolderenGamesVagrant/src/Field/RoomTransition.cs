/*
 * Describes moving to a zone, map, tile and level, with facing and flags.
 */
namespace Solderen.Games.Vagrant.Field;

using CalnoDex.Data;

public sealed record RoomTransition( int Zone, int Map, int TileX, int TileZ, int Level, float Facing, bool HalfStep, bool ContinueEvent ) : FieldCommand;
