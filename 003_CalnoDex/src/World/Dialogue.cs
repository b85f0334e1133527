/*
 * Declares the dialogue completion callback, which takes the receipt and answer by readonly
 * reference, and eight token kinds numbered from Page as zero.
 */
using Godot;
using System.Text.Json;
using CalnoDex.Controls;
using CalnoDex.Flow;

namespace CalnoDex.World
{
    public delegate void DialogueCompletion(in PresentationReceipt receipt, in DialogueAnswer answer);

    public enum DialogueTokenKind : byte
    {
        Page,
        Pause,
        ConfirmWindow,
        AutoClose,
        ConfirmPause,
        Rate,
        CharacterDelay,
        Text
    }
}
