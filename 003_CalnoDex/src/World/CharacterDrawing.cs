using System.Runtime.CompilerServices;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// The picture a character presents: its id, offset, optional size and source
/// extents, asset, optional anchors with their quantum, and optional depth layers.
/// </summary>
public sealed record CharacterDrawing(string Id, Vector2 Offset, Vector2? Size,
    int? SourceExtent, int? SourceHeight, string Asset,
    Vector2[] Anchors = null, float AnchorQuantum = 0, SpriteDrawingLayer[] Layers = null);

/// <summary>
/// One depth layer of a layered character drawing: its own picture, whether
/// it takes the secondary tint, its depth anchor and its depth bias.
/// </summary>
public sealed record SpriteDrawingLayer(Godot.Texture2D Picture, bool SecondaryTint,
    Vector3 DepthAnchor, float DepthBias);

/// <summary>
/// One displayed frame of a character: the drawing plus the sampling state —
/// horizontal and vertical flips, an optional scale, and whether the drawing
/// is presented through its layers.
/// </summary>
public readonly record struct CharacterSample(
    CharacterDrawing Drawing, bool FlipX, bool FlipY, float? Scale, bool Layered = false);

/// <summary>
/// A character animation's physics settings: the per-tick gravity and the
/// optional tick rate the animation was authored against.
/// </summary>
public readonly record struct CharacterAnimationPhysics(double GravityPerTick, double? Hz);
