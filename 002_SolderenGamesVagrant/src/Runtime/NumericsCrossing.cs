namespace Solderen.Games.Vagrant.Runtime;

/// <summary>
/// Where the Godot player hands values to the engine-free classes it shares with the hosted game
/// (System.Numerics vectors) and takes them back.
/// </summary>
public static class NumericsCrossing
{
    public static System.Numerics.Vector3 ToNumerics(this Godot.Vector3 v) => new(v.X, v.Y, v.Z);

    public static Godot.Vector3 ToGodot(this System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
}
