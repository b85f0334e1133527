/*
 * Tests a float against a stored threshold using the chosen comparison.
 */
using System;

namespace CalnoDex.Flow;

public readonly record struct ThresholdCondition(float Threshold, ThresholdComparison Comparison)
{
    public bool Matches(float value)
    {
        // Any comparison not named below is treated as greater-or-equal; a NaN value never
        // matches.
        return Comparison switch
        {
            ThresholdComparison.Less => value < Threshold,
            ThresholdComparison.LessOrEqual => value <= Threshold,
            ThresholdComparison.Greater => value > Threshold,
            _ => value >= Threshold
        };
    }
}
