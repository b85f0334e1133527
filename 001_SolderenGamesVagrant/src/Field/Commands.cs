/*
 * Immutable records describing field event commands, with value equality from the record keyword;
 * the audio ones derive from EventAudioCommand and the camera ones from FieldCommand, and each
 * carries only its parameters.
 */
using System.Collections.Generic;
using System.Numerics;
using CalnoDex.Data;
using CalnoDex.World;

namespace Solderen.Games.Vagrant.Field;

public sealed record SoundAmbient(
	bool Held
) : EventAudioCommand;

public sealed record ActorSound(
	string Selector,
	IReadOnlyList<int> Sounds
) : EventAudioCommand;

public sealed record ActorMix(
	string Selector,
	int Mode,
	int Pan,
	int Volume,
	int Frames
) : EventAudioCommand;

public sealed record CameraStageBone(
	CameraPart Part,
	string Actor,
	int Bone,
	Vector3 Offset,
	bool Local
) : FieldCommand;

public sealed record CameraLens(
	bool Near,
	int Distance
) : FieldCommand;

public sealed record CameraPitch(
	float Pitch
) : FieldCommand;

/// <summary>
/// Unlike its neighbours, this record is internal, so only code in this assembly can create it.
/// </summary>
internal sealed record CameraGameplay(
	bool Enabled
) : FieldCommand;

public sealed record CameraReturn(
	bool Automatic,
	bool Immediate,
	int Yaw,
	int Distance
) : FieldCommand;
