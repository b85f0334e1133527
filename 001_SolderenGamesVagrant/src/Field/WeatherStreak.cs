using CalnoDex.Imaging;
using System.Numerics;

namespace Solderen.Games.Vagrant.Field;

// One streak's head and tail, in MAP units; world Y is negated map
// Y per the FullScreenEffect.cs convention where the streak effect
// value is declared.
public readonly record struct WeatherStreak(
    Vector3 Head, Vector3 Tail, bool Ember)
{
    // The two streak palettes [BRIGHT-TINT]: `48/48/64` for ash,
    // `192/64/64` for ember.
    public Rgba32 BrightColour => Ember
        ? new Rgba32(192, 64, 64, 255)
        : new Rgba32( 48, 48, 64, 255);
    /// <summary>
    /// Dim partner of each bright palette; alpha stays 255 in both, so these colours carry no
    /// translucency of their own.
    /// </summary>
    public Rgba32 DimColour => Ember
        ? new Rgba32( 32,  8, 32, 255)
        : new Rgba32( 16, 16, 50, 255);
}
