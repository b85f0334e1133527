using Godot;

namespace CalnoDex.World;

/// <summary>One textured, vertex-coloured polygon in screen space, with its depth and its canvas blend mode.</summary>
public readonly record struct ScreenPolygon(Texture2D Texture, Vector2[] Corners, Vector2[] Uv, Color[] Colors, float Depth, CanvasItemMaterial.BlendModeEnum Blend = CanvasItemMaterial.BlendModeEnum.Mix);
