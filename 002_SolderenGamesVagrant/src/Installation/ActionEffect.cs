using System;

namespace Solderen.Games.Vagrant.Installation;

/// <summary>
/// An action's effect, decoded from its 32-bit word.
/// </summary>
public readonly record struct ActionEffect(uint Word)
{
    /// <summary>
    /// Which effect (0-127).
    /// </summary>
    public int Effect => (int)(Word & 0x7F);

    /// <summary>
    /// The prerequisite (0-63).
    /// </summary>
    public int Prerequisite => (int)(Word >>> 7 & 0x3F);

    /// <summary>
    /// The accuracy class of the action (0-7).
    /// </summary>
    public int Hit => (int)(Word >>> 13 & 7);

    /// <summary>
    /// The way the effect is reckoned, the meaning of <see cref="Factor"/> (0-63).
    /// </summary>
    public int Reckoning => (int)(Word >>> 16 & 0x3F);

    /// <summary>
    /// How much the reckoning counts for, up to 31.
    /// </summary>
    public int Factor => (int)(Word >>> 22 & 0x1F);

    /// <summary>
    /// The effect's type (0-3).
    /// </summary>
    public int Type => (int)(Word >>> 27 & 3);

    /// <summary>
    /// The action's affinity (0-7).
    /// </summary>
    public int Affinity => (int)(Word >>> 29);
}
