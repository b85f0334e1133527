using System.Collections.Generic;
using System.Numerics;
using CalnoDex.Imaging;

namespace CalnoDex.Models;

/// <summary>
/// A skinned model in engine-free form, as a converter builds it for the host's asset backend to
/// compile: a bone hierarchy, textured surfaces whose vertices each follow one bone, and named
/// clips. <see cref="Rotation"/> and <see cref="Scale"/> take the rig into the host's space.
/// </summary>
public sealed class RiggedModel
{
    public Quaternion Rotation { get; init; } = Quaternion.Identity;
    public float Scale { get; init; } = 1f;
    public List<RigBone> Bones { get; } = [];
    public List<RigSurface> Surfaces { get; } = [];
    public List<(string Name, RigClip Clip)> Animations { get; } = [];
}

/// <summary>A bone: its parent's index (negative for a root) and its rest offset from the parent.</summary>
public readonly record struct RigBone(int Parent, Vector3 Offset);

/// <summary>A vertex bound wholly to one bone, with texture coordinates (0..1) and a colour.</summary>
public readonly record struct RigVertex(Vector3 Position, Vector2 Uv, Vector4 Colour, int Bone);

/// <summary>How a surface is put over what lies behind it.</summary>
public enum RigBlend { Opaque, Mix, Add, Subtract }

/// <summary>A triangle list (three vertices a triangle) drawn with one texture and blend.</summary>
public sealed class RigSurface
{
    public RigBlend Blend { get; init; }
    public bool TwoSided { get; init; }
    /// <summary>Whether the vertex colours light the texture.</summary>
    public bool VertexColours { get; init; }
    public RasterImage Texture { get; init; }
    /// <summary>Multiplies the texture times the vertex colour.</summary>
    public Vector4 ColourMultiplier { get; init; } = Vector4.One;
    public List<RigVertex> Vertices { get; } = [];
}

/// <summary>A key of a position or scale track, at a time in seconds.</summary>
public readonly record struct RigVectorKey(float Time, Vector3 Value);

/// <summary>A key of a rotation track, at a time in seconds.</summary>
public readonly record struct RigRotationKey(float Time, Quaternion Value);

/// <summary>The keys of one bone in a clip.</summary>
public sealed class RigBoneTrack
{
    public int Bone { get; init; }
    public List<RigVectorKey> Positions { get; } = [];
    public List<RigRotationKey> Rotations { get; } = [];
    public List<RigVectorKey> Scales { get; } = [];
}

/// <summary>
/// A clip: its length in seconds, whether it loops, its bone tracks, and the root's displacement
/// at each frame when the clip carries one.
/// </summary>
public sealed class RigClip
{
    public float Length { get; set; }
    public bool Loop { get; set; }
    public List<RigBoneTrack> Tracks { get; } = [];
    public List<Vector3> Movement { get; set; }
}
