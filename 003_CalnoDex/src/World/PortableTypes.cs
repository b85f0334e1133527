using System;
using System.Collections.Generic;
using System.Numerics;
using CalnoDex.Imaging;

namespace CalnoDex.World;

// Engine-free field data a game hands to its host's IPortableFieldPresentation: positions in the
// presentation's space (metres, Y up), texture coordinates 0..1, colours 0..1 per channel (above 1
// brightens), textures named by the ids registered with the presentation.

/// <summary>How a portable triangle is composited over the field.</summary>
public enum PortableFieldBlend
{
    Normal,
    AlphaBlend,
    Additive,
    Subtractive,
    /// <summary>The PS1's B + F.</summary>
    SourcePlusDestination,
    /// <summary>The PS1's B - F.</summary>
    SourceMinusDestination,
}

/// <summary>
/// A textured triangle in the field: its texture id (null for none) and blend, three vertices with
/// their UVs and colours, the depth it is pulled by, and whether it is drawn behind.
/// </summary>
public readonly record struct PortableTriangle(string Texture, PortableFieldBlend Blend, Vector3 A, Vector3 B, Vector3 C,
    Vector2 Ua, Vector2 Ub, Vector2 Uc, Vector4 Ca, Vector4 Cb, Vector4 Cc, float Pull = 0f, bool Behind = false);

/// <summary>A line segment in the field, shaded from one end's colour to the other's.</summary>
public readonly record struct PortableLine(Vector3 From, Vector3 To, Rgba32 FromColor, Rgba32 ToColor);

/// <summary>The presentation camera as the game reads it back.</summary>
public readonly record struct PortableCameraView(Vector3 Position, Vector3 Right, Vector3 Up, Vector3 Forward,
    Matrix4x4 ViewMatrix, Matrix4x4 WorldMatrix, float FovDegrees, float Near);

/// <summary>Where a dialogue box stands on the 320-wide field screen.</summary>
public readonly record struct PortableDialogueFrame(Vector2 Position, Vector2 Size, bool Frameless, bool ShowPortrait);

/// <summary>One game option the host shows in its settings: a yes/no toggle with its labels and help.</summary>
public sealed record PortableToggleOption(string Label, string Yes, string No, string Description,
    string YesDescription, string NoDescription, bool Value, Action<bool> Set);

/// <summary>A room's static geometry and what stands in it, for <see cref="IPortableFieldPresentation.LoadField"/>.</summary>
public sealed class PortableFieldDocument
{
    public IReadOnlyList<PortableModel> Models { get; init; } = [];
    public IReadOnlyList<PortableSceneObject> Objects { get; init; } = [];
    public IReadOnlyList<PortableBackgroundLayerSpec> BackgroundLayers { get; init; } = [];
}

/// <summary>A model of the room: surfaces that share nothing but their place.</summary>
public sealed class PortableModel
{
    public IReadOnlyList<PortableSurface> Surfaces { get; init; } = [];
}

/// <summary>
/// One textured vertex group of a room model. Indices pick triangles from the positions; when
/// absent, every three positions make one.
/// </summary>
public sealed class PortableSurface
{
    public string TextureName { get; init; } = "";
    /// <summary>"mix", "add" or "subtract".</summary>
    public string Blend { get; init; } = "mix";
    public string Cull { get; init; }
    public bool DoubleSided { get; init; }
    public bool Unlit { get; init; }
    public bool Unshaded { get; init; }
    public bool AlphaCutout { get; init; }
    public Vector3[] Positions { get; init; } = [];
    public Vector2[] Uvs { get; init; } = [];
    /// <summary>Vertex colours, or null for white.</summary>
    public Vector4[] FloatColours { get; init; }
    /// <summary>Per-vertex depth the ordering table sorts by, or null for the vertex's own.</summary>
    public float[] OrderCorners { get; init; }
    public int[] Indices { get; init; } = [];
}

/// <summary>A model placed in the room under an id the presentation then treats as an actor.</summary>
public sealed record PortableSceneObject(string Id, int Model, Vector3 Position, Vector3 Rotation, Vector3 Scale,
    bool Visible, int Order, bool Billboard, bool Shadow, float Pull, string Texture);

/// <summary>A picture drawn far behind the room (a sky), turning with the camera.</summary>
public sealed class PortableBackgroundLayerSpec
{
    public string Resource { get; init; } = "";
    public string Texture { get; init; } = "";
    public bool Enabled { get; init; } = true;
    /// <summary>The screen size the picture is laid out for.</summary>
    public Vector2 ReferenceSize { get; init; }
    public Vector2 PixelSize { get; init; }
    public float Distance { get; init; }
    public float Height { get; init; }
    /// <summary>How many times the picture repeats around a full turn.</summary>
    public float Turns { get; init; } = 1f;
}
