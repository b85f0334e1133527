using Godot;
namespace CalnoDex.Ui;

/// <summary>One positional polygon draw.
public readonly record struct CanvasPolygon(Texture2D Texture,Vector2[]Corners,Vector2[]Uv,Color[]Colors,CanvasItemMaterial.BlendModeEnum Blend=CanvasItemMaterial.BlendModeEnum.Mix);
