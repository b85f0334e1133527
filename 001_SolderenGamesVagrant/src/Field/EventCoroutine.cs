using System.Runtime.CompilerServices;
using CalnoDex.Data;
using CalnoDex.World;

namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// Fit swaps in the fit size only when width is at most 10 or height at most 4, then clamps X to
/// stay 4 from both screen edges.
/// </summary>
public sealed record DialogueOpen(
    int Box,
    DialogueBoxLayout Layout,
    DialogueMessage Text,
    bool Centered,
    int TallestPageLines,
    int FitWidth, // recommended width for the current page
    int FitHeight) : EventDialogueCommand
{
    // x and width are considered to be counted from the left edge of the field screen rather than from the start of its coordinate system.
    public DialogueBoxLayout Fit(DialogueBoxLayout layout) => layout.Width <= 10 || layout.Height <= 4 ? (layout with { Width = FitWidth, Height = FitHeight, X = int.Clamp(layout.X, 4, FieldBackground.Size.X - 4 - FitWidth) }) : layout;
    /// <summary>
    /// Centres the tallest page at 13 per line, never less than 2; e.g. height 60 with 3 lines
    /// gives (60 - 39) / 2 = 10.
    /// </summary>
    public int TopPadding(int height) => int.Max(2, (height - TallestPageLines * 13) / 2);
}
public sealed record DialogueClose(int Box) : EventDialogueCommand;
public sealed record DialogueDuration(int Box, int Frames) : EventDialogueCommand;
public sealed record DialogueChoose(int Mask, int InitialIndex = 0) : EventDialogueCommand;
public sealed record DialogueSkipped(bool StopMusic) : EventDialogueCommand;
public sealed record ScreenTransition(int Effect, int Speed) : FieldCommand;

public sealed record ScreenFrame(bool Enabled) : FieldCommand;

public abstract record class EventRuleCommand : FieldCommand;

/// <summary>
/// Each byte defines a motor speed for a frame of vibration.
/// </summary>
public sealed record PadVibrate(byte[] Envelope) : EventRuleCommand;
public sealed record HudVisibility(bool Visible) : EventRuleCommand;
public sealed record FlagItemCount(int Item, int Flag) : EventRuleCommand;
