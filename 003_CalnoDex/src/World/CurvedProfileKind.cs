/*
 * Lists three int-backed curved profile kinds, with Arc as zero.
 */
using Godot;
using System.Runtime.Versioning;
using CalnoDex.Flow;

namespace CalnoDex.World
{
    public enum CurvedProfileKind { Arc, Curve, Outline }
}
