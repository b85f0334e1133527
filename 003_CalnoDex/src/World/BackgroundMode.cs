/*
 * Lists three background modes, with Panorama as the zero default.
 */
using Godot;
using System.Runtime.Versioning;

namespace CalnoDex.World
{
    public enum BackgroundMode : byte { Panorama, Gradient, Plane }
}
