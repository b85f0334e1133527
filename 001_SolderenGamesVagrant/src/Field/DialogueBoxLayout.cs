/*
 * Holds a dialogue box's position, size, flags, optional anchor and open frames.
 */
namespace Solderen.Games.Vagrant.Field;

public readonly record struct DialogueBoxLayout( int X, int Y, int Width, int Height, int Flags, string? Anchor = null, int? OpenFrames = null );
