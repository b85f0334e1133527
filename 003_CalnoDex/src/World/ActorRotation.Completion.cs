/*
 * Declares the rotation completion callback, its three ending kinds and the three aim kinds, all
 * byte-backed.
 */
using Godot;
using System.Runtime.Versioning;
using System.Text.Json;
using CalnoDex.Flow;

namespace CalnoDex.World
{
    public delegate void ActorRotationCompletion(in PresentationReceipt receipt, ActorRotationEnd ending);

    public enum ActorRotationEnd : byte { Finished, Interrupted, Removed }

    public enum ActorAimKind : byte { Point, Actor, MotionDestination }
}
