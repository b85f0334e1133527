/*
 * Plain mutable data for one character: drawing and facing flags, a pixel size defaulting to 1/32,
 * an optional jump, and string-keyed tables of frames, animation samples, physics and
 * hold-completion flags.
 */
using System.Collections.Generic;
using Godot;

namespace CalnoDex.World;

public sealed class CharacterDefinition
{
	public bool GroundOrigin;
	public bool CameraFacing;
	public string ViewAxis = "camera";
	public bool MirrorPositive = true;
	public float PixelSize = 0.03125f;
	public double AnimationHz;
	public CharacterJump? Jump;
	public Dictionary<string, CharacterDrawing> Frames = new();
	public Dictionary<string, CharacterSample[]> Animations = new();
	public Dictionary<string, CharacterAnimationPhysics> Physics = new();
	public Dictionary<string, bool> HoldCompletion = new();
}
