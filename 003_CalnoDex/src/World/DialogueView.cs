using Godot;

namespace CalnoDex.World;

/// <summary>
/// What a dialogue box shows: its text, its frame, its tint, the highlighted row
/// and where the marker points.
/// </summary>
public readonly record struct DialogueView(
	string Text,
	Rect2 Box, // the text frame
	Color Tint,
	int HighlightLine = -1, // -1 for none
	Color? HighlightTint = null, // the highlighted row's colour
	Vector2? Marker = null); // where the marker points
