using Godot;

namespace CalnoDex.World;

/// <summary>
/// Confirm pacing for a talk page: how many ticks the window is open, how many ticks in a confirm
/// counts, and the choice taken when the window closes unconfirmed.
/// </summary>
public readonly record struct DialogueConfirmWindow(int Ticks, int ConfirmedTicks, int TimeoutChoice);
