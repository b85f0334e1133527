using Godot;

namespace CalnoDex.World;

/// <summary>A textured triangle in the 3D field: its texture and blend, three vertices with their UVs and colours, the depth it is pulled by, and whether it is drawn behind.</summary>
public readonly record struct FieldTriangle(Texture2D Texture, FieldBlend Blend, Vector3 A, Vector3 B, Vector3 C, Vector2 Ua, Vector2 Ub, Vector2 Uc, Color Ca, Color Cb, Color Cc, float Pull = 0f, bool Behind = false);

