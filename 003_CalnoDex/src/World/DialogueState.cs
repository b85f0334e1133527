using Godot;
using CalnoDex.Data;
using static Godot.Mathf;

namespace CalnoDex.World;

/// <summary>Every label, polygon and control the dialogue box uses, created together and handled as one unit.</summary>
public sealed class DialogueState
{
	public Polygon2D? ContinueMarker;
	public required Panel Panel;
	public required Label Label;
	public required TextureRect Portrait;
	public required Label ChoiceMarker;

	public Color? ChoiceTint;
	public bool Frameless;
	public Font? Font;

	public required DialoguePage[] Pages;
	public DialoguePage Current => Pages[Page];
	public int Page, Pause, AutoClose, NextControl, SavedSpeed, CharacterDelay, CharacterRemaining;
	public int Speed = 1;
	public int ConfirmRemaining = -1;
	public bool ConfirmSettling, AwaitingConfirm, DismissOnConfirm = true;
	public int? ChoiceOverride;
	public int ChoiceLine = -1;
	public string? ChoiceText;

	/// <summary>Starts a fresh dialogue on the existing frame, resetting the reveal state.</summary>
	public void Begin(DialoguePage[] pages, int autoClose, bool dismissOnConfirm)
	{
		Pages = pages;
		Page = Pause = NextControl = SavedSpeed = CharacterDelay = CharacterRemaining = 0;
		AwaitingConfirm = false;
		AutoClose = autoClose;
		Speed = 1;
		ConfirmRemaining = -1;
		ConfirmSettling = false;
		DismissOnConfirm = dismissOnConfirm;
		ChoiceOverride = null;
		ChoiceText = null;
		ChoiceLine = -1;
		ChoiceMarker.Hide();
		Label.Text = pages[0].Text;
		Label.VisibleCharacters = 0;
	}

	/// <summary>Whether a confirmation pause is due at the current reveal position.</summary>
	public bool ConfirmPauseDue => NextControl < Current.Controls.Length && Current.Controls[NextControl].Kind == DialogueTokenKind.ConfirmPause && Current.Controls[NextControl].Offset <= Label.VisibleCharacters;

	/// <summary>Whether advancing the reveal could change what is shown: glyphs to draw or controls to apply.</summary>
	public bool HasRevealWork => Label.VisibleCharacters < Current.ScalarCount || NextControl < Current.Controls.Length;

	/// <summary>
	/// Jumps the reveal to count, clamped to the page, applying every control passed on the way
	/// except plain pauses; it stops early at a confirmation pause.
	/// </summary>
	public void RevealTo(int count)
	{
		count = Clamp(count, 0, Current.ScalarCount);
		while (NextControl < Current.Controls.Length && Current.Controls[NextControl].Offset <= count)
		{
			var control = Current.Controls[NextControl++];
			if (control.Kind == DialogueTokenKind.ConfirmPause)
			{
				// The reveal stops at the pause's own offset even if more was requested, so text
				// after it stays hidden until acknowledged.
				count = control.Offset;
				AwaitingConfirm = true;
				break;
			}
			if (control.Kind == DialogueTokenKind.Rate)
			{
				if (control.Ticks == 0)
				{
					Speed = SavedSpeed;
					SavedSpeed = 0;
				}
				else
				{
					SavedSpeed = Speed;
					Speed = control.Ticks;
				}
			}
			else if (control.Kind == DialogueTokenKind.CharacterDelay)
			{
				SavedSpeed = Speed;
				// A character delay reveals one scalar at a time; the previous speed is kept in
				// SavedSpeed so a later zero-tick rate can restore it.
				Speed = 1;
				CharacterDelay = control.Ticks;
			}
			else if (control.Kind == DialogueTokenKind.AutoClose)
			{
				AutoClose = control.Ticks;
			}
		}
		// Any per-character delay countdown is dropped because the reveal has jumped past it.
		CharacterRemaining = 0;
		Label.VisibleCharacters = count;
		UpdateChoice();
	}

	/// <summary>
	/// Advances the reveal by up to Speed scalars for one call, applying controls as they are
	/// reached; Pause, ConfirmPause, CharacterDelay and AutoClose end the call.
	/// </summary>
	public void AdvanceReveal()
	{
		// With a character delay of N, one scalar shows every N + 1 calls.
		if (CharacterRemaining > 0)
		{
			CharacterRemaining--;
			return;
		}
		CharacterRemaining = CharacterDelay;
		int steps = Speed, shown = Label.VisibleCharacters;
		try
		{
			while (steps > 0)
			{
				// A control applies when the reveal reaches the scalar it precedes.
				if (NextControl < Current.Controls.Length && Current.Controls[NextControl].Offset <= shown)
				{
					var control = Current.Controls[NextControl++];
					switch (control.Kind)
					{
						case DialogueTokenKind.Pause:
							Pause = control.Ticks;
							return;
						case DialogueTokenKind.ConfirmPause:
							AwaitingConfirm = true;
							return;
						case DialogueTokenKind.CharacterDelay:
							SavedSpeed = Speed;
							Speed = 1;
							CharacterRemaining = CharacterDelay = control.Ticks;
							return;
						case DialogueTokenKind.AutoClose:
							AutoClose = control.Ticks;
							return;
						case DialogueTokenKind.Rate:
							// A zero-tick rate restores the saved speed; a nonzero one also adds
							// its ticks to this call's steps, so speed 1 then rate 3 gives 3 more
							// steps less one for the code.
							if (control.Ticks == 0) { Speed = SavedSpeed; SavedSpeed = 0; }
							else { SavedSpeed = Speed; Speed = control.Ticks; steps += control.Ticks; }
							steps--; // the invisible code consumes a pacing unit
							continue;
						default:
							throw new System.InvalidOperationException("Unexpected prepared reveal control.");
					}
				}
				if (shown >= Current.ScalarCount)
					return; // nothing left to pace
				shown++;
				steps--;
				// BinarySearch returns the index when found; a match at index 0 is the page start,
				// so only later line starts stop the reveal.
				if (System.Array.BinarySearch(Current.LineOffsets, shown) > 0)
					return; // stops at the start of a line
			}
		}
		finally
		{
			// Runs on every exit, including early returns and the exception, so the label and
			// cursor always match the applied controls.
			Label.VisibleCharacters = shown;
			UpdateChoice();
		}
	}

	/// <summary>Confirm during a confirmation pause: it is acknowledged and drawing resumes.</summary>
	public bool AcknowledgePause()
	{
		if (!AwaitingConfirm) return false;
		AwaitingConfirm = false;
		Pause = 0;
		return true;
	}

	public void SelectChoice(int line, Color? tint = null)
	{
		ChoiceLine = line;
		ChoiceTint = tint;
		UpdateChoice();
	}

	/// <summary>
	/// Shows the choice cursor once the chosen line has begun to reveal, placed
	/// beside that line; with a tint, the line itself is redrawn in that colour.
	/// </summary>
	public void UpdateChoice()
	{
		bool visible = ChoiceLine >= 0 && ChoiceLine < Current.LineRows.Length
			&& (Label.VisibleCharacters < 0 || Label.VisibleCharacters > Current.LineOffsets[ChoiceLine]);
		ChoiceMarker.Visible = visible;
		if (!visible) return;

		string drawing = ChoiceTint is { } ? Current.LineTexts[ChoiceLine] : ">";
		if (_choiceDrawing != drawing)
		{
			ChoiceMarker.Text = drawing;
			_choiceDrawing = drawing;
		}
		ChoiceMarker.Position = Label.Position + new Vector2(ChoiceTint is { } ? 0 : -8, Current.LineRows[ChoiceLine] * Current.LineHeight);
		ChoiceMarker.Size = Label.Size;
		ChoiceMarker.Modulate = ChoiceTint ?? Colors.White;
		// With a tint the redrawn line reveals in step with the label: 12 shown and the line
		// starting at 5 gives 7; -1 shows it all.
		ChoiceMarker.VisibleCharacters = ChoiceTint is { } && Label.VisibleCharacters >= 0 ? Label.VisibleCharacters - Current.LineOffsets[ChoiceLine] : -1;
	}

	string _choiceDrawing = ">";

	/// <summary>
	/// Does not check for a further page; callers must ensure Page + 1 is in range. Speed and saved
	/// speeds carry over.
	/// </summary>
	public void NextPage()
	{
		Page++;
		Label.Text = Current.Text;
		Label.VisibleCharacters = 0;
		Pause = NextControl = 0;
		AwaitingConfirm = false;
		UpdateChoice();
	}
}
