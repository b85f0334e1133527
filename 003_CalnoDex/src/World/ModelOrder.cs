/*
 * Lists six int-backed model ordering modes, with Depth as zero.
 */
using System.Runtime.CompilerServices;

namespace CalnoDex.World
{
    public enum ModelOrder { Depth, Average, Farthest, Nearest, GameplayCamera, EventCamera }
}
