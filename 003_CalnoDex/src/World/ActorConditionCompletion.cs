/*
 * Declares the condition completion callback, which takes the receipt and result by readonly
 * reference, and its end kinds.
 */
using Godot;
using System.Runtime.Versioning;
using System.Text.Json;
using CalnoDex.Flow;

namespace CalnoDex.World
{
    public delegate void ActorConditionCompletion(in PresentationReceipt receipt, in ActorConditionResult result);

    public enum ActorConditionEnd : byte { Satisfied, Removed }
}
