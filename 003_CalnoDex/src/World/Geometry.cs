/*
 * Declares byte-backed tint base and tint target choices; both have a member named Black, with
 * value 4 in one and 0 in the other.
 */
using Godot;
using System;
using System.Collections.Frozen;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using CalnoDex.Flow;

namespace CalnoDex.World
{
    public enum GeometryTintBase : byte { Own, Half, Quarter, Mean, Black }

    public enum GeometryTintTarget : byte { Black, Grey, Own }
}
