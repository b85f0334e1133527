namespace Solderen.Games.Vagrant.Field;

using System.Numerics;

/// <summary>One retained-stream trail quad.</summary>
/// <param name="Strip">Strip index of the quad.</param>
/// <param name="Subtract">Subtractive blend.</param>
public readonly record struct TrailQuad(
    int Strip, bool Subtract, Vector3 BaseA, Vector3 TipA, Vector3 BaseB, Vector3 TipB,
    Vector3 BaseColour, Vector3 TipColour);
