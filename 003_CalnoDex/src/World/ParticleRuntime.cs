/*
 * Declares particle depth and space choices, four of each, both byte-backed.
 */
using Godot;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace CalnoDex.World
{
    public enum ParticleDepth : byte { Overlay, Forward, Normal, Backward }
    public enum ParticleSpace : byte { Heading, Model, Anchor, Sprite }
}
