/*
 * Turns camera eye and target distances into the frame count for a camera move.
 */
namespace Solderen.Games.Vagrant.Field;

using CalnoDex.World;

public readonly record struct CameraGuidePace( CameraPart Part, int? EyeFrames, int? TargetFrames, bool Both, int Fallback )
{
	public int Frames( float eyeDistance, float targetDistance )
	{
		// Frames are scaled by distance*128/1000, then only the low 8 bits are kept: 30 frames
		// over 500 gives 1920, masked to 128.
		var eye = unchecked( (int) ( ( EyeFrames ?? Fallback ) * ( eyeDistance * 128f ) / 1000f ) & 255 );
		var target = unchecked( (int) ( ( TargetFrames ?? Fallback ) * ( targetDistance * 128f ) / 1000f ) & 255 );
		var frames = Both && EyeFrames != null && TargetFrames != null ? ( eye + target ) / 2 : Part == CameraPart.Eye ? eye : target;
		return Math.Max( 1, frames );
	}
}
