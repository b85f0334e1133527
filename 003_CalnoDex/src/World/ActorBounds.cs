/*
 * Declares bounds shapes, rounding modes and an axis bit set in which Xyz combines X, Y and Z as
 * 7.
 */
using Godot;
using System;

namespace CalnoDex.World
{
    public enum ActorBoundsShape : byte { Capsule, Box, Cylinder }

    [Flags]
    public enum PositionAxes : byte
    {
        X = 1 << 0,
        Y = 1 << 1,
        Z = 1 << 2,
        Xyz = X | Y | Z
    }

    public enum PositionRounding : byte { Floor, Ceiling, Nearest }
}
