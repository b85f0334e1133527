/*
 * Holds two colour records: a per-channel transform that can report whether its settings are
 * neutral, and a near/far depth cue that can check its own values.
 */
using Godot;

namespace CalnoDex.World;

/// <summary>
/// A per-channel colour transform.
/// </summary>
public readonly record struct ColourTransform(
    float Scale,
    float Grey,
    Vector3 Offset,
    Vector3 Floor,
    bool Add)
{
    /// <summary>
    /// True only when Scale is one, Add is false and every other field is zero; for example, Grey
    /// 0.1 alone makes it false.
    /// </summary>
    public bool Identity => Scale == 1.0f
        && Grey == 0.0f
        && Offset == Vector3.Zero
        && Floor == Vector3.Zero
        && !Add;
}

/// <summary>
/// A distance cue for a target model.
/// </summary>
public readonly record struct ModelDepthCue(
    Color Near,
    Color Far,
    float Bias,
    float Scale)
{
    /// <summary>
    /// Only the RGB channels are checked, and they must be finite and non-negative, while Bias and
    /// Scale need only be finite.
    /// </summary>
    public bool IsValid => float.IsFinite(Near.R)
        && float.IsFinite(Near.G)
        && float.IsFinite(Near.B)
        && float.IsFinite(Far.R)
        && float.IsFinite(Far.G)
        && float.IsFinite(Far.B)
        && Near.R >= 0 && Near.G >= 0 && Near.B >= 0
        && Far.R >= 0 && Far.G >= 0 && Far.B >= 0
        && float.IsFinite(Bias)
        && float.IsFinite(Scale);
}
