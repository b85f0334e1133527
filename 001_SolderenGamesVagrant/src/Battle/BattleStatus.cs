namespace Solderen.Games.Vagrant.Battle;

/// <summary>The battle status effect ids and their bit positions in the status mask.</summary>
public static class BattleStatus
{
    public const int Degenerate = 1, Psychodrain = 2, Leadbones = 3, Slow = 5, Herakles = 6,
        Enlighten = 7, Invigorate = 8, Quicken = 10, Silence = 11, Regen = 13, Paralysis = 15, Poison = 16,
        Numbness = 17, Curse = 18;

    /// <summary>
    /// Indexed by effect id: Degenerate (1) is bit 5 and Psychodrain (2) is bit 7. Entry 0 is never
    /// read, because Bit rejects ids below 1.
    /// </summary>
    internal static readonly int[] Bits =
        { -1, 5, 7, 9, 19, 4, 6, 8, 10, 20, 11, 12, 18, 17, 29, 13, 14, 15, 16, 21, 22, 23, 24, 25, 26, 27, 28 };
    internal static readonly int[] GroupDurations = { 5, 11, 19, 13, 13 };

    /// <summary>The status mask bit for an effect id, -1 outside the table.</summary>
    public static int Bit(int effect) => effect > 0 && effect < Bits.Length ? Bits[effect] : -1;
}
