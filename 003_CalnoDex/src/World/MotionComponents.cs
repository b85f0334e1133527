/*
 * Optional per-axis values, where null, the default for each axis, means unset.
 */
namespace CalnoDex.World;

public readonly record struct MotionComponents(float? X = null, float? Y = null, float? Z = null);
