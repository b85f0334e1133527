/*
 * Holds per-node rig track state, the actor activity flags, and the animation completion callback
 * with its ending kinds.
 */
using Godot;
using System;
using System.Collections.Frozen;
using System.Text.Json;
using CalnoDex.Flow;

namespace CalnoDex.World
{
    internal struct RigNodeTrackState
    {
        public Vector3 Value;

        public Vector3 Rate;

        public Vector3 Change;

        public int Step;

        public bool Held;

        public bool Restarted;
    }

    /// <summary>
    /// Each flag takes one bit, and these eight fill the byte, so Travelling | Turning is 3 and no
    /// further bit is free.
    /// </summary>
    [Flags]
    public enum ActorActivity : byte
    {
        None = 0,
        Travelling = 1 << 0,
        Turning = 1 << 1,
        Animating = 1 << 2,
        Walking = 1 << 3,
        Arriving = 1 << 4,
        Routing = 1 << 5,
        Scaling = 1 << 6,
        Shaping = 1 << 7,
    }

    public enum ActorAnimationEnd : byte { Finished, Interrupted, Removed }

    public delegate void ActorAnimationCompletion(in PresentationReceipt receipt, ActorAnimationEnd ending);
}
