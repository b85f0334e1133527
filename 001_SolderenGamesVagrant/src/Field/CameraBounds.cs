namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// The camera's clamp bounds on the x/z plane.
/// </summary>
public readonly record struct CameraBounds(float MinX, float MinZ, float MaxX, float MaxZ)
{
    /// <summary>False when both the x span and the z span are
    /// empty.</summary>
    public bool HasSize => MaxX != MinX || MaxZ != MinZ;
}
