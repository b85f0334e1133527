using System;
using System.Collections.Generic;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Battle;

/// <summary>
/// What one roll achieves on one character or OB: the changes to its
/// quantities, each with its mode, the state bits set and cleared, and how
/// the hit is reported.
/// </summary>
/// <remarks>
/// <c>Chance</c> is seeded 255 and rendered as 0; <c>Kind</c> is seeded MED
/// and settled by <see cref="Showing"/>.
/// </remarks>
public sealed class BattleOutcome
{
    public BattleFighter Who;
    public int Limb;                  // -1 on a character; OB limb slot index 0-5
    /// <summary>
    /// A void outcome is left untouched by Showing.
    /// </summary>
    public bool Void;

    public int Hp, Mp, Risk;
    public int Strength, Intelligence, Agility;
    public int MaxHp, MaxMp;          // hp/mp maxima
    public int BladeDp, BladePp;      // OB blade's dp/pp
    public int Wear;                  // OB instrument wear
    public int ShieldPp;              // OB shield's pp
    /// <summary>
    /// A mode of 0 means the quantity was not changed; Nothing tests only the modes, not the
    /// amounts.
    /// </summary>
    public int HpMode, MpMode, RiskMode, StrengthMode, IntelligenceMode, AgilityMode,
        MaxHpMode, MaxMpMode, ClassMode, BladeDpMode, BladePpMode, WearMode, ShieldPpMode;
    public uint Set, Clear;
    public bool Marked;
    /// <summary>
    /// One slot per OB limb, indexed like Limb.
    /// </summary>
    public readonly int[] LimbHp = new int[6];
    public readonly int[] LimbWear = new int[6];
    /// <summary>
    /// 255 marks a chance never set; Showing renders it as DIRECT.
    /// </summary>
    public int Chance = 255;
    public int Kind = (int)BattleEvents.MED;
    /// <summary>The kind of a roll that achieved nothing, as DescribeConsumableOutcome tests it.</summary>
    public const int Miss = 4;

    /// <summary>Whether the roll achieved nothing at all.</summary>
    public bool Nothing =>
        HpMode == 0 && MpMode == 0 && RiskMode == 0 && StrengthMode == 0 && IntelligenceMode == 0
        && AgilityMode == 0 && MaxHpMode == 0 && MaxMpMode == 0 && ClassMode == 0
        && BladeDpMode == 0 && BladePpMode == 0 && WearMode == 0 && ShieldPpMode == 0
        && !Marked && Set == 0 && Clear == 0;

    /// <summary>
    /// The target's reported effect type: a chance of 255 renders as DIRECT,
    /// and a MED becomes SKIP when nothing was achieved, otherwise DIRECT,
    /// GUARD or HALF by the first mode that is set (1, 2 or any other).
    /// </summary>
    public void Showing()
    {
        if (Void) return;
        if (Chance == 255) Chance = (int)BattleEvents.DIRECT;
        // A kind other than MED was settled by the roll and is kept.
        if (Kind != (int)BattleEvents.MED) return;              // fixed at the seed otherwise
        // A roll that achieved nothing always reports SKIP at DIRECT chance, whatever chance was
        // set.
        if (Nothing) { Kind = (int)BattleEvents.SKIP; Chance = (int)BattleEvents.DIRECT; return; }
        // The first mode that is set decides the kind.
        int[] fields = [HpMode, MpMode, RiskMode, StrengthMode, IntelligenceMode, AgilityMode,
            MaxHpMode, MaxMpMode, ClassMode];
        // Only these nine modes pick the kind; the blade, wear and shield modes count only toward
        // Nothing.
        foreach (var f in fields)
            switch (f)
            {
                case 0: continue;
                case 1: Kind = (int)BattleEvents.DIRECT; return;
                case 2: Kind = (int)BattleEvents.GUARD; return;
                default: Kind = (int)BattleEvents.HALF; return;
            }
    }

    /// <summary>
    /// Reset leaves Who, Limb and Void as they are. Because it sets Kind to SKIP rather than MED, a
    /// later Showing keeps SKIP.
    /// </summary>
    public void Reset()
    {
        Hp = Mp = Risk = Strength = Intelligence = Agility = MaxHp = MaxMp = BladeDp = BladePp = Wear = ShieldPp = 0;
        HpMode = MpMode = RiskMode = StrengthMode = IntelligenceMode = AgilityMode = MaxHpMode = MaxMpMode = ClassMode = BladeDpMode = BladePpMode = WearMode = ShieldPpMode = 0;
        Set = Clear = 0;
        Marked = false;
        Array.Clear(LimbHp); Array.Clear(LimbWear);
        Chance = (int)BattleEvents.DIRECT;
        Kind = (int)BattleEvents.SKIP;
    }
}

/// <summary>
/// What one roll resolved to: the log record, the caster, its own outcome
/// and the targets', and whether it was paid for.
/// </summary>
public sealed class BattleResolution
{
    public ActionRecord Record;
    public BattleFighter Caster;
    public BattleOutcome Self;
    public readonly List<BattleOutcome> Targets = new();
    /// <summary>
    /// True unless cleared.
    /// </summary>
    public bool Paid = true;
}
