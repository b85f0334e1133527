/*
 * Holds one moving platform's mutable state, with no behaviour of its own: waypoint and leg lists,
 * step counters, flags, a position and an integer footprint box.
 */
using System.Collections.Generic;
using System.Numerics;

namespace Solderen.Games.Vagrant.Field
{
    /// <summary>State of a platform that moves its model group between waypoints.</summary>
    public sealed class MovingPlatform
    {
        public int Group;
        /// <summary>
        /// The readonly field keeps this list instance fixed, but entries can still be added or
        /// cleared; each entry pairs a pose with a frame count.
        /// </summary>
        public readonly List<(Vector3 Pose, int Frames)> Waypoints = new();
        public readonly List<(Vector3 Pose, int Frames)> Legs = new();
        public int Dip = 7;
        public int Last;
        public int Target;
        public int Leg;
        public int Elapsed;
        public int DoorStop;
        public long Attributes;
        public bool Off;
        public bool Lift;
        public bool Forward;
        public bool Dwelling;
        public bool Ridden;
        public Vector3 Position;
        public int MinX, MaxX, Top, MinZ, MaxZ;
        public bool HasFootprint;
    }
}
