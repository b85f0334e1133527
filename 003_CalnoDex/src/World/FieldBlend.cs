/*
 * Lists three byte-backed field blend modes; Mix is zero, so an unset field blend reads as Mix.
 */
using Godot;
using System.Buffers;
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using CalnoDex.Flow;

namespace CalnoDex.World
{
    public enum FieldBlend : byte { Mix, Add, Subtract }
}
