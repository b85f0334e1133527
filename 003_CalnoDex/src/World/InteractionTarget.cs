/*
 * Marks how an object is reached, by contact or interaction, optionally gated by a predicate.
 */
using Godot;
using Godot.Collections;
using System;

namespace CalnoDex.World;

public readonly record struct InteractionTarget(
    bool Contact,
    bool Interact,
    Func<bool> Eligible = null,
    Func<float?> FacingTolerance = null)
{
    /// <summary>
    /// Enabled is true when no predicate is set; otherwise the predicate is called on each read.
    /// </summary>
    public bool Enabled => Eligible?.Invoke() ?? true;
}
