/*
 * Per-sequence playback state for a rig: clip names, next clip index, looping, blend timing, and
 * wait counters that start at -1.
 */
using Godot;

namespace CalnoDex.World;

public sealed class RigSequence
{
    public int ClipWait = -1;
    public int BlendWait = -1;
    public int ClipWaitTail = -1;
    public int BlendWaitTail = -1;
    public required StringName[] Clips;
    public int Next;
    public bool Loop;
    public double BlendTicks;
    public float BlendRemaining;
    internal RigAnimation Definition;
}
