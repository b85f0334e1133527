/*
 * Declares three integration schemes and eight motion measures; position X to Z are 0 to 2, and
 * velocity X to Z are 3 to 5.
 */
using Godot;
using System.Collections.Frozen;
using System.Runtime.Versioning;
using System.Text.Json;
using CalnoDex.Flow;

namespace CalnoDex.World
{
    public enum MotionIntegration : byte { SemiImplicit, Explicit, VelocityVerlet }

    public enum MotionMeasure : byte
    {
        PositionX,
        PositionY,
        PositionZ,
        VelocityX,
        VelocityY,
        VelocityZ,
        GroundClearance,
        TurnPending
    }
}
