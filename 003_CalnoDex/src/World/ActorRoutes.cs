/*
 * Declares the travel completion callback and its four ending kinds, with Arrived as the zero
 * default.
 */
using Godot;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using CalnoDex.Flow;

namespace CalnoDex.World
{
    public enum ActorTravelEnd : byte { Arrived, Interrupted, Removed, Blocked }

    public delegate void ActorTravelCompletion(in PresentationReceipt receipt, ActorTravelEnd ending);
}
