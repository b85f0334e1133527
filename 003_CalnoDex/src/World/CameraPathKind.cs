/*
 * Lists eleven byte-backed camera path kinds, with Line as zero.
 */
using Godot;
using CalnoDex.Flow;

namespace CalnoDex.World
{
    public enum CameraPathKind : byte { Line, Radius, Orbit, Turn, Follow, Actor, ActorFromStart, ActorReverse, Bend, Parabola, Scroll }
}
