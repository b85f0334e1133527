/*
 * Holds one particle shape (texture, size, offset, linear flag) and a mutable bank of emission
 * settings. Callers fill the bank's public fields, and Reset puts every field back to its
 * initializer value, with Depth set to Overlay, so the bank can be refilled.
 */
using System;
using Godot;

namespace CalnoDex.World;

public readonly record struct ParticleShape(Texture2D Texture, Vector2 Size,
	Vector2 Offset, bool Linear);

public sealed class ParticleBank {
	public int Count, Delay, EmissionTicks;
	public bool Prewarm, RandomRotation;
	public ParticleDepth Depth;
	public Vector3 Start, End, Gravity;
	public Vector2 SizeDelta;
	public Vector3 ColorDelta;
	public float StartRange, EndRange, Speed, Angle, RotationSpeed;
	public float FadeIn, FadeOut;
	public int StartDelay = 1, EndDelay = 60;
	public string Shape = "", Blend = "add", RangeMode = "random";
	/// <summary>
	/// Always eight entries; the field is readonly, so Reset clears this same array in place
	/// instead of replacing it.
	/// </summary>
	public readonly Vector2[] ViewOffsets = new Vector2[8];
	public Vector2 Size = Vector2.One;
	public Vector3 Color = Vector3.One;
	public float SpeedScale = 1f, Alpha = 1f;

	public void Reset() {
		Count = Delay = EmissionTicks = 0; StartDelay = 1; EndDelay = 60;
		Shape = ""; Blend = "add"; RangeMode = "random";
		Prewarm = RandomRotation = false; Depth = ParticleDepth.Overlay;
		Array.Clear(ViewOffsets);
		Start = End = Gravity = ColorDelta = Vector3.Zero; Color = Vector3.One;
		Size = Vector2.One; SizeDelta = Vector2.Zero;
		StartRange = EndRange = Speed = Angle = RotationSpeed = 0f;
		FadeIn = FadeOut = 0f; SpeedScale = Alpha = 1f;
	}
}
