using System;
using Godot;
using CalnoDex.Display;

namespace Solderen.Games.Vagrant.Runtime;

/// <summary>The field's mood lighting. Default is the original flat look with no glow. The enhancement turns additive glow on and lets the sprites cast their hue on the field through a lamp. The choice is persisted as the display preference lighting/enhanced.</summary>
public partial class FieldLighting : Node
{
    /// <summary>How much light the sprites' hue casts on the world.</summary>
    public const float EffectBoost = 3f;

    public static bool Enhanced { get; private set; }

    public override void _Ready() => Enhanced = DisplaySettings.Preference<bool>("lighting", "enhanced", false);

    /// <summary>Pick flat (the original look) or enhanced lighting and remember the choice for every field. <paramref name="save"/> false to switch without writing the preference.</summary>
    public static void Choose(bool enhanced, bool save = true)
    {
        Enhanced = enhanced;
        if (!save) return;
        DisplaySettings.SetPreference("lighting", "enhanced", enhanced);
    }

    /// <summary>Turn this scene's environment into the enhanced one (glow on, additive, levels 2..5) or back to the flat one (glow off).</summary>
    public static void Apply(Godot.Environment environment)
    {
        // Glow settings are written only when the mode changes, so calling this every frame costs
        // nothing once the environment matches.
        if (environment.GlowEnabled == Enhanced) return;
        environment.GlowEnabled = Enhanced;
        // Going flat only switches glow off; the tuned values stay and are reused when glow comes
        // back on.
        if (!Enhanced) return;
        environment.GlowHdrThreshold = 0.9f;
        environment.GlowHdrScale = 2f;
        environment.GlowIntensity = 1.3f;
        environment.GlowStrength = 1.2f;
        environment.GlowBloom = 0.02f;
        environment.GlowBlendMode = Godot.Environment.GlowBlendModeEnum.Additive;
        // Only glow levels 2 through 5 contribute; levels 0, 1 and 6 are zeroed so the finest and
        // widest blur passes stay dark.
        for (int i = 0; i < 7; i++) environment.SetGlowLevel(i, i is >= 2 and <= 5 ? 1 : 0);
    }

    /// <summary>The scene's light from the sprites themselves: the lamp moves to the sprites' centroid, its color is the hue of their summed color, and its energy grows with the amount of light, capped at 4. Hidden when lighting is flat, there are no sprites or they carry no light.</summary>
    public static void Cast(OmniLight3D light, Vector3 middle, Color sum, int sprites)
    {
        // Set visibility first so every early return below leaves the lamp hidden.
        light.Visible = Enhanced && sprites > 0;
        if (!light.Visible) return;
        float amount = sum.R + sum.G + sum.B;
        if (amount <= 0f) { light.Visible = false; return; }
        light.Position = middle;
        // The sum is normalised to a hue, then boosted and clamped. Example: sum (1, 1, 0) gives
        // 0.5 each, times 3 is 1.5, clamped to yellow (1, 1, 0).
        light.LightColor = new Color(sum.R / amount * EffectBoost, sum.G / amount * EffectBoost, sum.B / amount * EffectBoost).Clamp(Colors.Black, Colors.White);
        // Average light per sprite times the square root of the count, so more sprites brighten
        // the lamp sublinearly. Example: 4 sprites summing 4 give 1 × 2 × 0.6 = 1.2.
        light.LightEnergy = Math.Min(4f, amount / sprites * MathF.Sqrt(sprites) * 0.6f);
    }
}
