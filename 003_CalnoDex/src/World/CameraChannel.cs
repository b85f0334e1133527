/*
 * Lists seven camera channels, numbered zero to six in order.
 */
using System.Numerics;
using System.Text.Json;

namespace CalnoDex.World
{
    public enum CameraChannel : byte
    {
        Heading, TargetHeading, Pitch, Distance, TargetDistance, TargetHeight, EyeHeight
    }
}
