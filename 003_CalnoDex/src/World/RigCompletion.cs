/*
 * Declares rig wait modes, the rig completion callback and its three ending kinds.
 */
using Godot;

namespace CalnoDex.World
{
    public enum RigWaitMode : byte { Clip, Blend, Sequence }

    public delegate void RigCompletion(in CalnoDex.Flow.PresentationReceipt receipt, RigAnimationEnd ending);

    public enum RigAnimationEnd : byte { Finished, Interrupted, Removed }
}
