/*
 * Immutable value holding an integer choice plus two flags, both false unless given.
 */
namespace CalnoDex.World;

public readonly record struct DialogueAnswer
(
	int Choice,
	bool Interrupted = false,
	bool Removed = false
);
