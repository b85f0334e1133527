using Godot;
using CalnoDex.Data;

namespace CalnoDex.World;

/// <summary>One live choice's line range and selected line.</summary>
public sealed class DialogueChoice(int first, int last)
{
	/// <summary>
	/// Selected starts at the first line of the range.
	/// </summary>
	public int First = first, Last = last, Selected = first;
	public bool Wrap;
	public Color? Highlight;
}
