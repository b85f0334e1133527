/*
 * Immutable value pairing a Start-to-End rotation with Tick-of-Ticks progress, an optional receipt
 * and a completion.
 */
using CalnoDex.Flow;

namespace CalnoDex.World;

public readonly record struct ActorRotation(
    float Start,
    float End,
    int Tick,
    int Ticks,
    PresentationReceipt? Receipt,
    ActorRotationCompletion Completed);
