using System;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// One page of dialogue text, with its control tokens and its pre-split lines.
/// </summary>
public sealed class DialoguePage {
	/// <summary>
	/// This page's text.
	/// </summary>
	public required string Text;
	/// <summary>
	/// Empty by default, so a page without tokens can be iterated without a null check.
	/// </summary>
	public DialogueToken[] Controls = Array.Empty<DialogueToken>();
	/// <summary>
	/// Null means the page has no timed confirm.
	/// </summary>
	public DialogueConfirmWindow? ConfirmWindow;
	/// <summary>
	/// The number of scalars on this page.
	/// </summary>
	public int ScalarCount;
	/// <summary>
	/// Parallel to <c>LineOffsets</c> and <c>LineTexts</c>.
	/// </summary>
	public int[] LineRows = Array.Empty<int>();
	/// <summary>
	/// These arrays must all have the same length as LineRows, one entry per line.
	/// </summary>
	public int[] LineOffsets = Array.Empty<int>();
	public string[] LineTexts = Array.Empty<string>();
	public float LineHeight;
}
