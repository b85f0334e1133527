/*
 * Declares rig node channels and curves, each byte-backed and numbered from zero.
 */
using Godot;
using System.Collections.Frozen;
using CalnoDex.Flow;

namespace CalnoDex.World
{
    public enum RigNodeChannel : byte { Rotation, Position, Scale }

    public enum RigNodeCurve : byte { Linear, Approach, Accelerate, Decelerate }
}
