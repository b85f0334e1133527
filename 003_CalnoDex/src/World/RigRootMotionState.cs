/*
 * Mutable root-motion data for a rig: a required array of Vector3 deltas plus period, phase,
 * heading offset and loop flag.
 */
using Godot;

namespace CalnoDex.World
{
    public sealed class RigRootMotionState
    {
        public required Vector3[] Deltas;
        public float Period;
        public float Phase;
        public float HeadingOffset;
        public bool Loop;
    }
}
