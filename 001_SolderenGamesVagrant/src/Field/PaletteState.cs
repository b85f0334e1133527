using System.Numerics;
using CalnoDex.Display;

namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// The terrain palette animation state. It holds grey, scale, offset and floor values, and a
/// from/to pair that is stepped over a number of frames.
/// </summary>
public sealed class PaletteState
{
	public float Grey, Scale = 1f;
	public Vector3 Offset, Floor;
	public bool Add;
	public (float Scale, float Grey, Vector3 Offset) From, To;
	public int Frames, Elapsed;

	/// <summary>
	/// A freshly created state is the identity: scale 1, everything else zero, and Add off.
	/// </summary>
	public bool Identity => Scale == 1f && Grey == 0 && Offset == Vector3.Zero && Floor == Vector3.Zero && !Add;
}
