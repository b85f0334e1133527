/*
 * Opponent battle logic built on packed 32-bit relation words, one for each fighter index below
 * 16. Their bits hold the stance (bits 6-7), sight and hearing flags, countdown timers and a
 * parked stance (bits 28-29). React passes each applied action through Heed and then TakeSides,
 * which rewrite those words, and Perceive refreshes the sensing bits on each observation.
 * PlanMoves scores usable actions over three look-ahead passes with Score and ProposeHorizon and
 * banks the best; Recheck then checks matured plans against PlanClock and sets the mind's Phase,
 * which Behave reads with State and the first plan to choose host movement. The _planned set and
 * PlanClock are shared by every opponent planned through one instance until ResetRound or Reset
 * clears them.
 */
namespace Solderen.Games.Vagrant.Battle;

using System.Numerics;
using Solderen.Games.Vagrant;
using Solderen.Games.Vagrant.Runtime;

/// <summary>
/// The opponents' battle intelligence: how each fighter regards and perceives the others, the
/// per-round scoring and scheduling of candidate actions, the attack token, and the behaviour
/// that moves an opponent towards its plan.
/// </summary>
public sealed class BattlePlanner
{
    /// <summary>
    /// Supplies action records, status weights, faction stances, the pass table and the
    /// trigonometry; the shifts by 12 around Cos, Sin and Normalise treat their results as fixed
    /// point with 4096 as one.
    /// </summary>
    private readonly IBattlePlannerRules _field;
    /// <summary>
    /// Every draw masks its low bits, so `&amp; 127` gives 0 to 127, which is compared against
    /// weights out of 128.
    /// </summary>
    private readonly Func<uint> _nextRandom;

    /// <summary>The planning clock, in ticks; a plan matures once the clock reaches its horizon.</summary>
    public int PlanClock { get; set; }

    /// <summary>
    /// Target and action pairs already proposed; ProposeHorizon skips any pair found here, so one
    /// pair is not proposed twice, even by two opponents, until PlanMoves forgets the pairs of the
    /// planning opponent's own actions.
    /// </summary>
    private readonly HashSet<(BattleFighter, int)> _planned = [];
    /// <summary>
    /// Copies of flag-64 entries, kept whatever their score; they are used only when no pass banks
    /// a plan and the opponent allows last resorts.
    /// </summary>
    private readonly List<EnemyPlanEntry> _lastResorts = [];
    /// <summary>
    /// One bit per limb slot and action index (slot × 4 + index), so six slots of four actions use
    /// bits 0 to 23.
    /// </summary>
    private int _lastResortSlots;

    public BattlePlanner(IBattlePlannerRules @field, Func<uint> nextRandom)
    {
        _field = @field;
        _nextRandom = nextRandom;
    }

    /// <summary>Forget everything planned: clock, proposals and last resorts.</summary>
    public void Reset()
    {
        // Unlike ResetRound, this also drops the last resorts and their slot mask.
        PlanClock = 0;
        _planned.Clear();
        _lastResorts.Clear();
        _lastResortSlots = 0;
    }

    /// <summary>Restart the clock and the proposals for a new round.</summary>
    public void ResetRound()
    {
        PlanClock = 0;
        _planned.Clear();
    }

    /// <summary>Advance the clock by one tick, stopping at 65534.</summary>
    public void TickClock()
    {
        if (PlanClock < 65534) PlanClock++;
    }

    /// <summary>
    /// How a fighter regards another: bits 6-7 of its relation word (3 = hostile, 2 = friendly),
    /// or 0 when it has no mind or the other is beyond the sixteen tracked fighters.
    /// </summary>
    public static int Relation(BattleFighter from, BattleFighter to)
        => from.Mind is { } mind && (uint)to.Index < 16u ? (int)(mind.Relations[to.Index] >> 6) & 3 : 0;

    /// <summary>
    /// `_82D8C`: set the observer's relation to every fighter from the faction table (itself 2),
    /// then relate any fighter that has not yet formed a view of the observer.
    /// </summary>
    public void Relate(BattleFighter s, IReadOnlyList<BattleFighter> fighters, BattleFighter ashley)
    {
        // Requires the observer to have a mind; fighters without one are skipped, so they never
        // get a stance here.
        EnemyMind m = s.Mind!;
        foreach (BattleFighter c in fighters)
        {
            if (c.Mind is not { } o) continue;
            // The observer regards itself as friendly; every other stance comes from the field's
            // faction rule, given the observer's faction and whether the other is Ashley or of
            // faction 3 or above.
            int hostile = c == s ? 2 : _field.Relation(s.Faction, c == ashley || c.Faction >= 3);
            // Clearing 0xC0 replaces only bits 6-7 and keeps the sensing bits and timers; a stance
            // of 3 writes 0xC0.
            m.Relations[c.Index] = m.Relations[c.Index] & ~0x000000C0u | (uint)hostile << 6;
            // Relating c writes c's word for s, so the recursion does not come back to c as long
            // as the faction rule gives c a non-zero stance toward s.
            if ((o.Relations[s.Index] >> 6 & 3) == 0) Relate(c, fighters, ashley);
        }
    }

    /// <summary>`_82E24`: the packed standing of a fighter, or -1 without a mind.</summary>
    public static int Bearing(BattleFighter c)
    {
        // Fighters without a mind report -1, which Restore treats as nothing to restore.
        if (c.Mind is not { } m) return -1;
        // Only the word at index 0 is packed. Example: converted, stance 3, parked stance 1, awake
        // and heard timer 5 gives 1 | 6 | 8 | 32 | 320 = 367.
        uint t = m.Relations[0];
        return (m.Converted ? 1 : 0)
             | ((int)(t >> 6) & 3) << 1
             | ((int)(t >> 28 & 3)) << 3
             | (m.Dormant == 0 ? 1 : 0) << 5
             | (int)(t >> 20 & 0x7F) << 6;
    }

    /// <summary>
    /// `_72B0C`: set the standing back to what it was.
    /// </summary>
    public static void Restore(BattleFighter c, int standing, IReadOnlyList<BattleFighter> fighters,
        Action<BattleFighter> onConverted)
    {
        // Only the given fighter's saved standing changes here, but the loop below reapplies the
        // saved standing of every fighter that has one.
        if (c.Mind != null) c.Mind.Saved = standing;
        // Bit 5 of a standing means awake, so it wakes a dormant mind; a negative standing never
        // does.
        if (c.Mind is not null && standing >= 0 && (standing & 32) != 0) c.Mind.Dormant = 0;
        foreach (BattleFighter b in fighters)
        {
            // A negative saved standing marks a mind with nothing to restore.
            if (b.Mind is not { } m || m.Saved < 0) continue;
            int v = m.Saved;
            // The mask 0xC80FFF30 clears bits 0-3, 6-7, 20-26 and 28-29. The stance, parked stance
            // and heard timer are then rebuilt from the standing bits laid out by Bearing.
            m.Relations[0] = m.Relations[0] & 0xC80FFF30u
                | (uint)((v >> 3 & 3) << 28) | (uint)((v >> 1 & 3) << 6) | (uint)((v >> 6 & 0x7F) << 20);
            // A standing whose bit 0 is set hands that fighter to the caller's conversion handler.
            if ((v & 1) != 0) onConverted(b);
        }
    }

    /// <summary>`_72C48`.</summary>
    public static void Show(BattleFighter c, int value)
    {
        // Fighters without a mind, and the fighter at index 0, never show anything.
        if (c.Mind is not { } m || c.Index == 0) return;
        // Bit 7 turns the top flag on (Convert passes 0x80) and bit 6 turns it off (Calm passes
        // 0x40); any other value replaces the low seven bits and keeps the top flag, which is how
        // the token cues 1 to 4 and 0 are shown.
        if ((value & 0x80) != 0) m.Shown |= 0x80;
        else if ((value & 0x40) != 0) m.Shown &= 0x7F;
        else m.Shown = m.Shown & 0x80 | value & 0x7F;
    }

    /// <summary>`_830A0`.</summary>
    public static void Flash(BattleFighter c, int icon, int frames)
    {
        // Requires a mind.
        c.Mind!.Icon = icon;
        c.Mind.IconTimer = frames;
    }

    /// <summary>
    /// `_830D4`: take the attack token unless the holders are full, the fighter is refractory
    /// or it has been launched. A fighter still in its after-release cue starts at 32.
    /// </summary>
    public static bool AcquireToken<T>(T c, List<T> holders, int tokenLimit, bool launched)
        where T : BattleFighter
    {
        // Requires a mind.
        EnemyMind e = c.Mind!;
        // A fighter that already holds the token keeps it, and its counter is not restarted.
        if (e.Token != 0) return true;
        // The `|` evaluates every term, so launched alone refuses the token; the holder check
        // refuses only once the list is already longer than tokenLimit.
        if ((tokenLimit < holders.Count || e.Refractory != 0) | launched) return false;
        // A start of 32 puts the cue straight into the fourth band and reaches 121 after 89 steps
        // instead of 120; Berserk behaviour also tests Token against 32.
        e.Token = e.AfterRelease != 0 ? 32 : 1;
        // The newest holder goes to the front of the shared list.
        holders.Insert(0, c);
        return true;
    }

    /// <summary>`_830F0`.</summary>
    public static void ReleaseToken<T>(T c, List<T> holders, int fighterCount) where T : BattleFighter
    {
        // A fighter not in the list keeps its token, refractory and cue state unchanged.
        if (!holders.Remove(c)) return;
        EnemyMind e = c.Mind!;
        e.Token = 0;
        // With exactly two fighters in the battle the token can be taken again at once; otherwise
        // the fighter waits 48 steps.
        e.Refractory = fighterCount == 2 ? 0 : 48;
        // StepToken counts this down one step at a time.
        e.AfterRelease = 90;
        // Clears the low cue bits and keeps the top flag.
        Show(c, 0);
    }

    /// <summary>
    /// `_83122`, run once a frame on every opponent: advance a held token and show its cue; at
    /// 121 the fighter remembers and lets go. Otherwise count down the after-release cue and
    /// the refractory time.
    /// </summary>
    public static void StepToken<T>(T c, List<T> holders, int fighterCount, Action<T> onRemember)
        where T : BattleFighter
    {
        // Requires a mind.
        EnemyMind e = c.Mind!;
        if (e.Token != 0)
        {
            // Held tokens start at 1 or 32 and are released at 121, so the 16-bit wrap is not
            // reached through these methods.
            e.Token = e.Token + 1 & 0xFFFF;
            if (e.Token != 0)
            {
                if (e.Token < 121)
                {
                    // Counter 1-7 shows cue 1, 8-15 cue 2, 16-23 cue 3 and 24-120 cue 4.
                    Show(c, (e.Token < 8 ? 0 : e.Token < 16 ? 1 : e.Token < 24 ? 2 : 3) + 1);
                    return;
                }
                // The callback runs while the fighter still holds the token; after release the
                // code falls through, so the new after-release count of 90 drops to 89 in this
                // same step and shows cue 4.
                onRemember(c);
                ReleaseToken(c, holders, fighterCount);
            }
        }
        // Cue 4 is shown while the count runs, and cue 0 on the step it reaches zero.
        if (e.AfterRelease != 0) Show(c, --e.AfterRelease == 0 ? 0 : 4);
        if (e.Refractory != 0) e.Refractory--;
    }

    /// <summary>`_8325C`.</summary>
    public static bool MayEngage<T>(T c, EnemyPlanEntry e, List<T> holders, int tokenLimit, int engagers)
        where T : BattleFighter
    {
        EnemyMind m = c.Mind!;
        // A holder may always engage. Otherwise the fighter needs zero refractory time, bit 0 set
        // in its word for the target, tokenLimit at least the engager count, and either a place
        // already in the list or a list no longer than tokenLimit.
        return m.Token != 0
            || (m.Refractory == 0 && (m.Relations[e.Target.Index] & 1u) != 0 && tokenLimit >= engagers
                && (holders.Contains(c) || tokenLimit >= holders.Count));
    }

    // === GAMEPLAY: PLAN ===

    /// <summary>
    /// `_837A0`: the side an action's target kind lands on (1, 2, 3, or 0 for none) and whether
    /// the action may not be aimed at its own user.
    /// </summary>
    public static (int Side, bool HitsAllies) Targeting(ActionRecord record)
    {
        // Kinds 1 and 3 give side 1, kinds 5, 7 and 14 side 2, kinds 2, 4, 6, 8, 11 and 12 side 3,
        // and any other kind side 0. The self-aiming mask 0x4198 covers kinds 3, 4, 7, 8 and 14.
        int side = 1 << record.TargetKind;
        return ((side & 0b1010) != 0 ? 1 : (side & 0x40A0) != 0 ? 2 : (side & 0x1954) != 0 ? 3 : 0,
            (side & 0x4198) != 0);
    }

    /// <summary>
    /// Whether the action's help flag (bit 14) or harm flag (bit 15) is set; action 96 reads
    /// the other way round against a target of class 2.
    /// </summary>
    public static bool Harms(ActionRecord record, int action, BattleFighter target, bool help)
        => ((record.Flags >> (help ? 14 : 15) & 1) != 0) != (action == 96 && (target.Class & 7) == 2);

    /// <summary>`_832B0`: the largest magic cost in the character's action sheet; Ashley always counts as 1.</summary>
    public int MostMagic(BattleFighter c, BattleFighter ashley)
    {
        // Ashley's 1 makes any magic test on Ashley pass even with an empty sheet.
        if (c == ashley) return 1;
        int most = 0;
        foreach (BattleLimb limb in c.Limbs)
            foreach (int a in limb.Actions)
                if (a != 0 && _field.Action(a) is { CostKind: 1 } act) most = Math.Max(most, act.Cost);
        return most;
    }

    /// <summary>`_82F58`: how well off a character is.</summary>
    public int WellBeing(BattleFighter c, FighterStanding s, BattleFighter ashley)
    {
        // Weighted sum of condition weights, HP, MP and gear, computed from a standing snapshot so
        // Score can rate projected outcomes.
        int conditions = 0;
        bool canCast = MostMagic(c, ashley) != 0;
        for (int i = 0; i < 32; i++)
            if ((s.Statuses >> i & 1) != 0 && !(i == 12 && !canCast))
                conditions += _field.Status(i).Item1;
        // A fighter at zero HP loses 128 before the low-HP penalty below, which then also applies.
        if (s.Hp == 0) conditions -= 0x80;
        // Below 44/128 of max HP (about 34%) costs 84 more. Example: 30 of 100 gives 3840 < 4400,
        // so the penalty applies.
        if (s.Hp * 128 < s.MaxHp * 44) conditions -= 0x54;
        // Each ratio is scaled to 0-128, and a zero maximum gives 0 instead of dividing. Example:
        // 30 of 100 HP gives (30 << 7) / 100 = 38.
        int hp = s.MaxHp != 0 ? (s.Hp << 7) / s.MaxHp : 0;
        int mp = s.MaxMp != 0 ? (s.Mp << 7) / s.MaxMp : 0;
        int gear = (s.BladeMaxDp != 0 ? (s.BladeDp << 7) / s.BladeMaxDp : 0)
                 + (s.ShieldMaxDp != 0 ? (s.ShieldDp << 7) / s.ShieldMaxDp : 0);
        // Example: no conditions, full HP and MP and full blade and shield give 4 × 128 + 128 + 2
        // × 256 = 1152.
        return 6 * conditions + 4 * hp + 1 * mp + 2 * gear;
    }

    /// <summary>
    /// `_86E78`, one line per condition: the limb is standing (2 or more HP) and the cost is
    /// covered.
    /// </summary>
    public bool Usable(BattleFighter enemy, int slot, int action)
    {
        // A slot index past the limb list refuses the action.
        if (slot >= enemy.Limbs.Count) return false;
        // A limb at 0 or 1 HP cannot use its actions.
        if (enemy.Limbs[slot].Hp < 2) return false;
        ActionRecord act = _field.Action(action);
        // Under status 15 only cost kinds 1 and 2 remain usable.
        if (enemy.Has(15) && act.CostKind is not (1 or 2)) return false;
        // Kind 1 needs enough MP and no status 11. Kind 3 needs HP to cover the cost plus half of
        // max HP (cost 10 with max 100 needs 60). Kind 4 needs blade DP. Kind 2 and unknown kinds
        // always pass.
        return act.CostKind switch
        {
            1 => enemy.Mp >= act.Cost && !enemy.Has(11),
            3 => enemy.Hp >= act.Cost + enemy.MaxHp / 2,
            4 => enemy.Blade.Dp >= act.Cost,
            _ => true,
        };
    }

    /// <summary>
    /// `_86D50`: drop the action from the running if the opponent no longer qualifies to use it.
    /// </summary>
    public bool Allowed(BattleFighter enemy, int action, BattleFighter target, BattleFighter ashley)
    {
        // Stance 0 or 1 refuses everything, so only friendly (2) and hostile (3) fighters can be
        // targeted.
        int r = Relation(enemy, target);
        if (r < 2) return false;
        ActionRecord act = _field.Action(action);
        // Helping actions may not go to a hostile target and, unless flag 256 is set, one of flag
        // bits 9-11 must match a current need of the target.
        if (Harms(act, action, target, true))
        {
            if (r >= 3) return false;
            int mostMagic = MostMagic(target, ashley);
            bool canCast = (target.Status & 0x9E2B0u) != 0
                        || (mostMagic != 0 && target.Has(11));
            bool targetWeakMp = mostMagic != 0 && (target.Mp < mostMagic || target.Mp * 2 < target.MaxMp);
            bool targetLowHp = target.Hp * 2 < target.MaxHp;
            // The three need bits line up with flag bits 9, 10 and 11. Example: a target at 40 of
            // 100 HP with MP not short gives 4, so the action needs flag 2048 or flag 256.
            int condition = (canCast ? 1 : 0) | (targetWeakMp ? 2 : 0) | (targetLowHp ? 4 : 0);
            if (((act.Flags & 256) == 0) && ((act.Flags >> 9) & condition) == 0) return false;
        }
        // Harming actions are kept only against hostile targets.
        if (Harms(act, action, target, false) && r < 3) return false;
        // A fighter may target itself except with the self-aiming kinds from Targeting.
        return target != enemy || !Targeting(act).HitsAllies;
    }

    /// <summary>`_85D20`: the clear line a weapon can reach along.</summary>
    public int RangeReach(int[] range)
    {
        // The low three bits of range[3] select the shape and the rest give an angle index, scaled
        // by 128 for the trig table.
        int shape = range[3] & 7;
        int cone = (range[3] >> 3) * 128;
        // Shapes 1, 2 and 4 project range[2] through the cosine; other shapes project range[1]
        // through the cosine for shape 3 and the sine otherwise. Lengths are scaled by 32.
        // Example: range[2] = 10 with a factor of 4096 reaches 320.
        return (1 << shape & 0b1_0110) != 0
            ? (range[2] << 5) * Math.Abs(_field.Cos(cone)) >> 12
            : (range[1] << 5) * Math.Abs((1 << shape & 8) != 0 ? _field.Cos(cone) : _field.Sin(cone)) >> 12;
    }

    /// <summary>
    /// `_86EC0`: the squared reach of an action. Range 255 is the wielder's own attack range,
    /// measured along its tilt; beyond 32 units the reach is shortened by 32.
    /// </summary>
    public uint Reach2(BattleFighter c, int action)
    {
        ActionRecord a = _field.Action(action);
        // Range 255 takes the fighter's own AttackRange.Z and projects it through the cosine of
        // its tilt, with the tilt's low three bits dropped.
        int reach = a.Range[0] == 255
            ? (int)c.AttackRange.Z * Math.Abs(_field.Cos((c.Tilt >> 3) * 128)) >> 12
            : RangeReach(a.Range);
        // Reaches up to 32 are squared as they are; longer ones lose 32 first. Example: 20 gives
        // 400, 100 gives 68² = 4624, and 33 gives 1.
        return (uint)(reach <= 32 ? reach * reach : (reach - 32) * (reach - 32));
    }

    /// <summary>`_87114`: the reach word.</summary>
    public int Reach(BattleFighter c, EnemyPlanEntry e) => _field.Root(Measure(c, e).Reach);

    /// <summary>`_86EC0`: reach, the closing bonus and the flags.</summary>
    public (uint Reach, int Closing, int Flags) Measure(BattleFighter c, EnemyPlanEntry e)
    {
        // Returns the squared reach, a closing distance and a mark word that RunState and Choose
        // read bit by bit.
        ActionRecord a = _field.Action(e.Action);
        uint reach2 = Reach2(c, e.Action);
        // The mind's fallback entry skips the rest and carries only bit 4 (flag 4096) and no
        // closing distance.
        if (e == c.Mind?.Fallback) return (reach2, 0, 4 * ((a.Flags & 4096) != 0 ? 1 : 0));
        // The root turns the squared reach, already shortened by 32 when long, back into a length
        // for the comparison below.
        int reach = _field.Root(reach2);
        int closing = 0;
        // Flag 8192 takes the closing distance straight from the near range's second value, scaled
        // by 32; flag 128 takes the near range's reach, but only if it is shorter than the main
        // reach.
        if ((a.Flags & 8192) != 0) closing = _field.NearRange(e.Action)[1] << 5;
        else if ((a.Flags & 128) != 0)
        {
            int reach3 = RangeReach(_field.NearRange(e.Action));
            if (reach3 < reach) closing = reach3;
        }
        bool harms = Harms(a, e.Action, e.Target, false);
        // Bit 2 means a closing flag (8192 or 128), bit 4 flag 4096, bit 8 target kinds 2, 4, 6 or
        // 8, bit 16 harming and bit 32 helping. Bit 1 marks harming actions whose squared reach
        // exceeds 576² = 331776 without flag 8192; Choose sends those to a spot.
        int mark = ((a.Flags & (1 << 13 | 1 << 7)) != 0 ? 2 : 0)
                 | ((a.Flags & 1 << 12) != 0 ? 4 : 0)
                 | ((1 << a.TargetKind & 340) != 0 ? 8 : 0)
                 | (harms ? 16 : 0)                         // hostile
                 | (Harms(a, e.Action, e.Target, true) ? 32 : 0)
                 | (harms && reach2 > 331776u && (a.Flags & 8192) == 0 ? 1 : 0);
        return (reach2, closing, mark);
    }

    /// <summary>`_877BC`.</summary>
    public bool Cooled(BattleFighter c, EnemyPlanEntry e)
        => c.Mind!.Converted || ((Measure(c, e).Flags & 16) != 0 && !e.Target.Cube);

    /// <summary>
    /// Whether the plan may start this tick: the fighter has recovered and, if the plan is
    /// cooled, its cooldown has run out.
    /// </summary>
    public bool Ready(BattleFighter c, EnemyPlanEntry e)
        => c.Recovery == 0 && (!Cooled(c, e) || c.Cooldown == 0);

    /// <summary>`_8363C`: a quick sort by score, highest first.</summary>
    public static void SortPlans(List<EnemyPlanEntry> plans, int first, int last)
    {
        // Lomuto partition with the middle element as pivot, moved to the front first; items that
        // beat the pivot's score go left, so the order is descending and equal scores end up right
        // of the pivot.
        if (first >= last) return;
        // `+` binds before `>>`, so this is (first + last) / 2.
        int mid = first + last >> 1;
        (plans[first], plans[mid]) = (plans[mid], plans[first]);
        int i = first;
        for (int j = first + 1; j <= last; j++)
            if (plans[first].Score < plans[j].Score) (plans[++i], plans[j]) = (plans[j], plans[i]);
        (plans[first], plans[i]) = (plans[i], plans[first]);
        SortPlans(plans, first, i - 1);
        SortPlans(plans, i + 1, last);
    }

    /// <summary>
    /// `_836AC`, the score itself: the well-being of friendly fighters counts for the scorer and
    /// that of hostile ones against it, after the previewed outcome of the action.
    /// <paramref name="gatherTargets"/> is its `_87D54`; <paramref name="resolvePreview"/> is its
    /// `_870CC`: the planner chooses, the field does not react.
    /// </summary>
    public int Score(BattleFighter enemy, int action, BattleFighter? target, int limb,
        IReadOnlyList<BattleFighter> fighters, BattleFighter ashley,
        Func<ActionRecord, BattleFighter, BattleFighter, int, List<(BattleFighter Who, int Tile)>> gatherTargets,
        Func<int, BattleFighter, List<(BattleFighter Who, int Tile)>, BattleResolution> resolvePreview,
        out int weight)
    {
        // Mode 2 adds the amount and any other mode subtracts it; the result is clamped to
        // 0..most.
        int Moved(int value, int most, int by, int mode)
            => Math.Clamp(mode == 2 ? value + by : value - by, 0, most);

        // Default weight when no preview runs.
        weight = 128;
        // Action 0 is the idle baseline and uses an empty record.
        ActionRecord act = action == 0 ? default : _field.Action(action);
        // Flag-32 actions are dropped 115 times in 128; int.MinValue never beats the cut-off in
        // ProposeHorizon.
        if ((act.Flags & 32) != 0 && (_nextRandom() & 127) < 115) return int.MinValue;
        // Snapshot of every fighter's HP, MP, gear DP and statuses, changed by the preview so the
        // real fighters stay untouched.
        Dictionary<BattleFighter, FighterStanding> live = [];
        foreach (BattleFighter f in fighters)
            live[f] = new()
            {
                Hp = f.Hp, MaxHp = f.MaxHp, Mp = f.Mp, MaxMp = f.MaxMp,
                BladeDp = f.Blade.Dp, BladeMaxDp = f.Blade.MaxDp,
                ShieldDp = f.Shield.Dp, ShieldMaxDp = f.Shield.MaxDp,
                Statuses = f.Status,
            };
        int sum = 0;
        // A light-weighing opponent rates flag-16 actions without a preview: one extra standing
        // unit and weight 40.
        if (enemy.WeighsLightly && (act.Flags & 16) != 0) { sum = 1; weight = 40; }
        else if (action != 0 && target != null)
        {
            BattleResolution preview = resolvePreview(action, enemy, gatherTargets(act, enemy, target, limb));
            FighterStanding s = live[enemy];
            // The user pays first: MP for kind 1, HP for kind 3 and blade DP for kind 6; other
            // kinds cost nothing here.
            switch (act.CostKind)
            {
                case 1: s.Mp = Moved(s.Mp, s.MaxMp, act.Cost, 1); break;
                case 3: s.Hp = Moved(s.Hp, s.MaxHp, act.Cost, 1); break;
                case 6: s.BladeDp = Moved(s.BladeDp, s.BladeMaxDp, act.Cost, 1); break;
            }
            // The paid standing is written back into the snapshot before outcomes are applied.
            live[enemy] = s;
            IEnumerable<BattleOutcome> outcomes = preview.Targets;
            // An outcome for the user itself is applied after the targets.
            if (preview.Self != null) outcomes = outcomes.Concat([preview.Self]);
            foreach (BattleOutcome o in outcomes)
            {
                // Void outcomes and fighters outside the list are ignored.
                if (o.Void || !live.TryGetValue(o.Who, out FighterStanding t)) continue;
                t.Hp = Moved(t.Hp, t.MaxHp, o.Hp, o.HpMode);
                t.Mp = Moved(t.Mp, t.MaxMp, o.Mp, o.MpMode);
                t.BladeDp = Moved(t.BladeDp, t.BladeMaxDp, o.BladeDp, o.BladeDpMode);
                t.ShieldDp = Moved(t.ShieldDp, t.ShieldMaxDp, o.Wear, o.WearMode);
                // Statuses are set first and cleared second, so a status in both masks ends
                // cleared.
                t.Statuses = (t.Statuses | o.Set) & ~o.Clear;
                live[o.Who] = t;
            }
            // The weight comes only from the chosen target's own non-void outcome; with none it is
            // 0, which ProposeEntry refuses.
            int chance = preview.Targets.Find(entry => entry.Who == target && !entry.Void)?.Chance ?? 0;
            // About 1.28 × chance, masked to a byte: 100 gives 100 + 25 + 3 = 128, 50 gives 63,
            // and 200 gives 256, which masks to 0.
            weight = chance + chance / 4 + chance / 32 & 0xFF;
        }
        int standing = 0;
        foreach (BattleFighter f in fighters)
        {
            // Fighters at stance 1 do not count; friendly ones, the scorer itself included, count
            // for it, and stance 0 and hostile ones count against it.
            if (Relation(enemy, f) == 1) continue;
            int well = WellBeing(f, live[f], ashley);
            standing += Relation(enemy, f) == 2 ? well : -well;
        }
        // Standing dominates and the weight breaks ties. Example: standing 10 with weight 63 gives
        // 1343, below standing 11 with weight 0 at 1408.
        return (standing + sum) * 128 + weight;
    }

    /// <summary>`_86EF0`: propose one entry unless there are already sixteen or its weight is zero.</summary>
    private void ProposeEntry(BattleFighter enemy, EnemyPlanEntry entry)
    {
        // At most sixteen plans per opponent; zero weight also marks plans that Recheck refused.
        if (enemy.Plans.Count >= 16 || entry.Weight == 0) return;
        // The pair is marked even if the copy is refused by a later check, and stays marked until
        // PlanMoves or a reset removes it.
        _planned.Add((entry.Target, entry.Action));
        // A copy, because ProposeHorizon keeps changing the entry it passes in.
        enemy.Plans.Add(entry.Copy());
    }

    /// <summary>`_87538`: keep the first <see cref="ActionRecord.Flags"/>-64 entry per limb and action.</summary>
    private void KeepLastResort(EnemyPlanEntry entry)
    {
        if ((_field.Action(entry.Action).Flags & 64) == 0) return;
        // `*` and `+` bind before `<<`, so slot 2, index 3 marks bit 11.
        int mark = 1 << entry.Slot * 4 + entry.Index;
        // Only the first entry seen per slot and action is kept, and at most sixteen in all.
        if ((_lastResortSlots & mark) != 0 || _lastResorts.Count >= 16) return;
        _lastResortSlots |= mark;
        _lastResorts.Add(entry.Copy());
    }

    /// <summary>
    /// Proposes, for one horizon, every usable action of the opponent against every allowed living
    /// target whose score strictly beats doing nothing.
    /// </summary>
    private void ProposeHorizon(BattleFighter enemy, int horizon, IReadOnlyList<BattleFighter> fighters,
        BattleFighter ashley,
        Func<ActionRecord, BattleFighter, BattleFighter, int, List<(BattleFighter Who, int Tile)>> gatherTargets,
        Func<int, BattleFighter, List<(BattleFighter Who, int Tile)>, BattleResolution> resolvePreview)
    {
        // The idle score: action 0 with no target, no preview and weight 128.
        int strictCutoff = Score(enemy, 0, null, 0, fighters, ashley, gatherTargets, resolvePreview, out _);
        // At most six limbs of four actions each.
        for (int s = 0; s < 6 && s < enemy.Limbs.Count; s++)
        {
            for (int j = 0; j < 4; j++)
            {
                int a = enemy.Limbs[s].Actions[j];
                if (a == 0 || !Usable(enemy, s, a)) continue;
                int side = Targeting(_field.Action(a)).Side;
                foreach (BattleFighter c in fighters)
                {
                    // Dead targets are never planned against.
                    if (c.Hp == 0 || !Allowed(enemy, a, c, ashley)) continue;
                    // Pairs already proposed, by any opponent this round, are skipped, and those
                    // also never become last resorts.
                    if (_planned.Contains((c, a))) continue;
                    EnemyPlanEntry e = new() { Action = a, Slot = s, Index = j, Target = c, Horizon = horizon };
                    // Side 1 is scored once, at limb 0.
                    if (side == 1)
                    {
                        e.Score = Score(enemy, a, c, 0, fighters, ashley, gatherTargets, resolvePreview, out e.Weight);
                        KeepLastResort(e);
                        // strict cut-off: ties are dropped
                        if (e.Score > strictCutoff) ProposeEntry(enemy, e);
                        continue;
                    }
                    // Side 0 actions are neither proposed nor kept as last resorts.
                    if (side is not (2 or 3)) continue;
                    EnemyPlanEntry? sample = null, relaxed = null;
                    int firstInUse = -1;
                    // Side 2 tries each of the target's first six limbs that has a max HP; side 3
                    // is scored once at limb 0.
                    for (int limb2 = 0; limb2 < (side == 2 ? 6 : 1); limb2++)
                    {
                        if (side == 2 && !(limb2 < c.Limbs.Count && c.Limbs[limb2].MaxHp != 0)) continue;
                        firstInUse = limb2;
                        e.Limb = side == 2 ? limb2 : 0;
                        e.Score = Score(enemy, a, c, e.Limb, fighters, ashley, gatherTargets, resolvePreview, out e.Weight);
                        // A limb enters the sample only if it passes a draw against its weight out
                        // of 128; relaxed keeps the best score regardless, so it is used when no
                        // draw passed.
                        if ((_nextRandom() & 127) < e.Weight)
                        {
                            if (sample == null || sample.Score < e.Score) sample = e.Copy();
                        }
                        if (relaxed == null || relaxed.Score < e.Score) relaxed = e.Copy();
                    }
                    // area-damage kinds pick a limb at random among the accessible ones
                    if (side == 2)
                    {
                        int pick = (int)_nextRandom() & 15;
                        // The pick gives 0 to 5. Example: 13 (0b1101) gives 1 + 1 + 1 = 3. A
                        // missing limb falls back to the last one scored unless none was.
                        int chosen = (pick & 3) + (pick >> 2 & 1) + (pick >> 3 & 1);
                        e.Limb = chosen < c.Limbs.Count && c.Limbs[chosen].MaxHp != 0 || firstInUse < 0
                            ? chosen : firstInUse;
                    }
                    // The random limb reaches only this last-resort copy, because sample and
                    // relaxed were copied before it was set; the copy carries the score and weight
                    // of the last limb scored.
                    KeepLastResort(e);
                    // The sampled entry takes precedence, and each entry is kept only if it
                    // strictly beats the idle score.
                    if (sample != null && sample.Score > strictCutoff) ProposeEntry(enemy, sample);
                    else if (relaxed != null && relaxed.Score > strictCutoff) ProposeEntry(enemy, relaxed);
                }
            }
        }
    }

    /// <summary>`_836AC`/`_87538`: score and keep every eligible action over the three look-ahead passes.</summary>
    public void PlanMoves(BattleFighter enemy, IReadOnlyList<BattleFighter> fighters, BattleFighter ashley,
        Func<ActionRecord, BattleFighter, BattleFighter, int, List<(BattleFighter Who, int Tile)>> gatherTargets,
        Func<int, BattleFighter, List<(BattleFighter Who, int Tile)>, BattleResolution> resolvePreview,
        Action<BattleFighter>? onFirstDropped = null)
    {
        // Clears this opponent's plans and the shared last-resort store before planning.
        enemy.Plans.Clear();
        _lastResorts.Clear();
        _lastResortSlots = 0;
        // Forgets the marks of every action in this opponent's sheet, whoever proposed them, so
        // they can be proposed again.
        foreach (BattleLimb limb in enemy.Limbs)
            foreach (int a in limb.Actions)
                _planned.RemoveWhere(mark => mark.Item2 == a);
        // every fighter is projected forward for the passes and restored afterwards
        List<(BattleFighter, int, int, uint, int[])> restore = [];
        // Snapshot of HP, MP, status and limb HP for every fighter, because ProjectForward changes
        // them between passes.
        foreach (BattleFighter w in fighters)
            restore.Add((w, w.Hp, w.Mp, w.Status, w.Limbs.ConvertAll(l => l.Hp).ToArray()));
        // No pass looks nearer than the opponent's cooldown or its recovery divided by 35.
        // Example: recovery 700 gives 20.
        int projected = Math.Max(enemy.Cooldown, enemy.Recovery / 35);
        int total = 0;
        (int Add, int Keep)[] passes = _field.PlanPasses();
        int[] accepted = new int[3];
        List<EnemyPlanEntry>[] banked = new List<EnemyPlanEntry>[3];
        for (int pass = 0; pass < 3; pass++)
        {
            // Each pass gets its own horizon and projects the fighters further, with the running
            // total passed as well.
            int horizon = Math.Max(passes[pass].Add, projected);
            total += horizon;
            foreach (BattleFighter f in fighters) f.ProjectForward(horizon, total, _field);
            ProposeHorizon(enemy, horizon, fighters, ashley, gatherTargets, resolvePreview);
            SortPlans(enemy.Plans, 0, enemy.Plans.Count - 1);
            // Passes 0 and 2 keep up to their own Keep; pass 1 takes what remains of sixteen after
            // pass 2's Keep and pass 0's accepted count. Example: Keeps of 4 and 3 with 4 accepted
            // first leave pass 1 up to 9.
            accepted[pass] = Math.Min(enemy.Plans.Count, pass == 1
                ? Math.Max(0, 16 - passes[2].Keep - accepted[0]) : passes[pass].Keep);
            banked[pass] = enemy.Plans.GetRange(0, accepted[pass]);
            // Rejected plans give up their marks so later passes, and other opponents, can propose
            // those pairs again.
            for (int x = accepted[pass]; x < enemy.Plans.Count; x++)
                _planned.Remove((enemy.Plans[x].Target, enemy.Plans[x].Action));
            enemy.Plans.Clear();
        }
        // The final list runs pass 0, pass 1, then pass 2, each sorted by score, with sixteen at
        // most.
        foreach (List<EnemyPlanEntry> pass in banked)
            foreach (EnemyPlanEntry e in pass)
                if (enemy.Plans.Count < 16) enemy.Plans.Add(e);
        // Last resorts come in only when no pass banked a plan; the stored entries themselves are
        // added, with their weight reset to 128.
        if (enemy.Plans.Count == 0 && enemy.LastResorts)
        {
            foreach (EnemyPlanEntry e in _lastResorts)
            {
                e.Weight = 128;
                enemy.Plans.Add(e);
            }
            SortPlans(enemy.Plans, 0, enemy.Plans.Count - 1);
        }
        // Puts back the snapshot so the projection does not leak into the real fighters.
        foreach ((BattleFighter f, int hp, int mp, uint status, int[] limbs) in restore)
        {
            f.Hp = hp; f.Mp = mp; f.Status = status;
            for (int limb = 0; limb < limbs.Length; limb++) f.Limbs[limb].Hp = limbs[limb];
        }
        // within the first pass that kept anything, a weighted draw may bring a plan to the
        // front; the rest of that pass is re-sorted behind it
        if (enemy.Plans.Count >= 2)
        {
            // Only the first pass that accepted anything is drawn from; since earlier passes kept
            // nothing, its plans start at index 0. When the list came from last resorts, every
            // count is zero and no draw happens.
            for (int pass = 0; pass < 3; pass++)
            {
                if (accepted[pass] == 0) continue;
                for (int i = 0; i < accepted[pass]; i++)
                {
                    long draw = _nextRandom() & 127;
                    // The chance per entry is its weight out of 128, capped at 76; the first entry
                    // to pass moves to the front.
                    if (enemy.Plans[i].Action != 0 && draw < Math.Min(enemy.Plans[i].Weight, 76))
                    {
                        (enemy.Plans[0], enemy.Plans[i]) = (enemy.Plans[i], enemy.Plans[0]);
                        SortPlans(enemy.Plans, 1, accepted[pass] - 1);
                        break;
                    }
                }
                break;
            }
        }
        for (int i = 0; i < enemy.Plans.Count; i++)
        {
            // Later plans are pushed to mature at least 80 ticks after the first. Example: first
            // at 50 and another at 90 moves it to 130.
            if (i > 0 && enemy.Plans[i].Horizon - enemy.Plans[0].Horizon < 80)
                enemy.Plans[i].Horizon = enemy.Plans[0].Horizon + 80;
            // Jitter of 0 to 7 after the spacing, so the final gap to the first plan can shrink to
            // 73.
            enemy.Plans[i].Horizon += (int)_nextRandom() & 7;
        }
        // Run right away so plans that have already matured are checked now.
        Recheck(enemy, fighters, ashley, onFirstDropped);
    }

    /// <summary>
    /// `_8731C`: revalidate the matured plans, demoting those now refused, and set the phase.
    /// Returns whether the opener was replaced, so the scene can retarget.
    /// </summary>
    public bool Recheck(
        BattleFighter enemy,
        IReadOnlyList<BattleFighter> fighters,
        BattleFighter ashley,
        Action<BattleFighter>? onFirstDropped = null)
    {
        // Requires a mind.
        EnemyMind mind = enemy.Mind!;
        bool firstDropped = false;
        // Only matured plans with weight are checked; a refused plan keeps its place with weight
        // 0.
        foreach (EnemyPlanEntry entry in enemy.Plans)
            if (entry.Weight != 0 && entry.Horizon <= PlanClock)
                if (!Allowed(enemy, entry.Action, entry.Target, ashley) || !Usable(enemy, entry.Slot, entry.Action))
                    entry.Weight = 0;
        if (enemy.Plans.Count > 0 && enemy.Plans[0].Weight == 0)
        {
            firstDropped = true;
            // The first weighted plan after the opener takes slot 0; the same entry also stays at
            // its old position.
            int next = enemy.Plans.FindIndex(1, entry => entry.Weight != 0);
            // When every plan was refused the list is emptied, so the phase below becomes 2 or 3.
            if (next < 0) enemy.Plans.Clear();
            else
            {
                enemy.Plans[0] = enemy.Plans[next];
                onFirstDropped?.Invoke(enemy);
            }
        }
        if (enemy.Plans.Count == 0)
        {
            // Phase 3 with no plans and nobody hostile, phase 2 with no plans but a hostile
            // fighter.
            mind.Phase = 3;
            foreach (BattleFighter f in fighters)
            {
                if (Relation(enemy, f) != 3) continue;
                mind.Phase = 2;
                break;
            }
        }
        else
        {
            // Phase 1 when the opener matures more than 30 ticks away, else phase 0. Example:
            // clock 100 with horizon 131 gives 1, with horizon 130 gives 0.
            mind.Phase = PlanClock + 30 < enemy.Plans[0].Horizon ? 1 : 0;
        }
        return firstDropped;
    }

    /// <summary>
    /// `_82B70`: play a speech cue unless held or within the thirty-tick lockout, subject to the
    /// draw `(nextRandom() &amp; (odds - 1)) &lt; odds`.
    /// </summary>
    public void Voice(BattleFighter c, int cue, int odds)
    {
        // Fighters without a mind never speak.
        EnemyMind? m = c.Mind;
        if (m == null) return;
        // `-` binds before `&`, so the mask is odds - 1; 128 draws 0 to 127.
        int i = (int)_nextRandom() & odds - 1;
        if (!m.Held && m.VoiceLockout == 0 && i < odds)
        {
            // The lockout is only set here; a non-zero value blocks the next cue.
            m.VoiceLockout = 30;
            m.Cue = cue;
        }
    }

    /// <summary>`_83520`: declare hostility toward <paramref name="c"/>.</summary>
    public void Antagonise(BattleFighter s, BattleFighter c)
    {
        // Requires a mind.
        EnemyMind m = s.Mind!;
        // Only a change into hostility marks the mind lost and plays the icon 6 flash for 40
        // frames and cue 2.
        if ((m.Relations[c.Index] >> 6 & 3) < 3)
        {
            m.Lost = true;
            Flash(s, 0x06, 40);
            Voice(s, 2, 128);
        }
        // Clearing 0x7FC0 resets bits 6-14, so the stance becomes 3 and the lost counter at bits
        // 8-14 restarts.
        m.Relations[c.Index] = m.Relations[c.Index] & ~0x7FC0u | 0xC0u;
    }

    /// <summary>
    /// Turns the fighter berserk, either at once when forced or on the second successful 76-in-128
    /// draw.
    /// </summary>
    public void Convert(BattleFighter s, bool force)
    {
        // Requires a mind.
        EnemyMind m = s.Mind!;
        if (!force && (_nextRandom() & 127) >= 76) return;
        // The first counted success only raises the count to 1, so the second one converts; only
        // Calm resets the count.
        if (!force && ++m.Conversions < 2) return;
        m.Converted = true;
        // The previous behaviour is stored for Calm to put back.
        m.Calmed = m.Behaviour;
        m.Behaviour = EnemyBehaviour.Berserk;
        Show(s, 0x80);
    }

    /// <summary>`_83570`.</summary>
    public void Calm(BattleFighter s, IReadOnlyList<BattleFighter> fighters, BattleFighter ashley)
    {
        EnemyMind m = s.Mind!;
        // The count is reset even when the fighter was not converted.
        m.Conversions = 0;
        if (!m.Converted) return;
        m.Converted = false;
        Show(s, 0x40);
        // Stances are rebuilt from the faction rule, replacing those TakeSides set while the
        // fighter was converted.
        Relate(s, fighters, ashley);
        if (m.Calmed is { } b) { m.Behaviour = b; m.Calmed = null; }
        // Fighters that do not retaliate show the icon 6 flash for 40 frames and play cue 2 on
        // calming.
        if (!m.Retaliates) { Flash(s, 6, 40); Voice(s, 2, 128); }
    }

    // === GAMEPLAY: FEELINGS ===

    /// <summary>
    /// The news work of `_839D4`: choose sides and, if Defends, escalate. The caster
    /// made the strike, so hostility is processed at <see cref="Heed"/> instead (it has the target).
    /// </summary>
    public void TakeSides(
        BattleFighter s,
        IReadOnlyList<BattleFighter> fighters,
        BattleFighter ashley)
    {
        // Requires a mind.
        EnemyMind m = s.Mind!;
        if (m.Converted)
        {
            foreach (BattleFighter other in fighters)
            {
                if (other.Mind is not { } om) continue;
                // While converted, the fighter regards itself, Ashley and faction 3 as friendly,
                // other converted fighters at stance 1, and others as hostile when their own word
                // at index 0 holds stance 3, else stance 1.
                int r = other == s || other == ashley || other.Faction == 3 ? 2
                      : om.Converted ? 1 : (om.Relations[0] >> 6 & 3) == 3 ? 3 : 1;
                // For a new hostile, the heard timer is cleared so Perceive cannot bring back a
                // parked stance later.
                if (r == 3) m.Relations[other.Index] &= ~0x07F00000u;
                m.Relations[other.Index] = m.Relations[other.Index] & ~0x000000C0u | (uint)r << 6;
            }
            return;
        }
        // Only defending fighters take sides.
        if (!m.Defends) return;
        foreach (BattleFighter a in fighters)
        {
            // For each mutual friend a, and every fighter c within the sixteen tracked, s must
            // regard c at stance 1 with bit 0 set, and a must be hostile to c.
            if (!Guards(s, a)) continue;
            foreach (BattleFighter c in fighters)
            {
                if (c.Index >= 16) continue;
                if ((m.Relations[c.Index] >> 6 & 3) != 1 || (m.Relations[c.Index] & 1u) == 0) continue;
                if ((a.Mind!.Relations[c.Index] >> 6 & 3) != 3) continue;
                bool taken = false;
                // Any other mutual friend of s that is friendly to c, or has parked a friendly
                // stance toward c while its heard timer runs, spares c.
                foreach (BattleFighter b in fighters)
                    if (Shields(s, c, b)) { taken = true; break; }
                if (!taken) Antagonise(s, c);
            }
        }
    }

    /// <summary>Whether s and x are friends both ways (stance 2 each toward the other).</summary>
    public static bool Guards(BattleFighter s, BattleFighter x)
        => x.Mind is { } o && (s.Mind!.Relations[x.Index] >> 6 & 3) == 2 && (o.Relations[s.Index] >> 6 & 3) == 2;

    /// <summary>
    /// Whether b, a mutual friend of s, is friendly to c, or has parked a friendly relation to c
    /// during a heard period.
    /// </summary>
    public static bool Shields(BattleFighter s, BattleFighter c, BattleFighter b)
        => Guards(s, b) && ((b.Mind!.Relations[c.Index] >> 6 & 3) == 2
            || (b.Mind.Relations[c.Index] >> 20 & 0x7F) != 0
            && (b.Mind.Relations[c.Index] >> 28 & 3) == 2);

    /// <summary>`_833E0`: react to the deal just applied.</summary>
    public void Heed(
        BattleFighter s, BattleFighter? caster, int action, BattleFighter target,
        int targetHpBefore,
        IReadOnlyList<BattleFighter> fighters, BattleFighter ashley,
        Action? onAshleyHurtTarget = null)
    {
        // Only the fighter that was the target reacts, only to a caster with a mind, and never
        // when it is Ashley or its own caster.
        if (caster is not { Mind: { } from } || s == ashley || target != s || caster == s) return;
        // The field may list actions that never draw a reaction.
        if (_field.Unheeded(action)) return;
        EnemyMind m = s.Mind!;
        ActionRecord a = _field.Action(action);
        // A dormant mind at 1 moves to 2, which Bearing still reports as not awake.
        if (m.Dormant == 1) m.Dormant = 2;
        // Help from Ashley may convert a convertible, unconverted fighter. In every other case,
        // help from a caster hostile toward s calms s.
        if (Harms(a, action, s, true))
        {
            if (caster == ashley && !m.Converted && m.Convertible)
                Convert(s, false);
            else if ((from.Relations[s.Index] >> 6 & 3) == 3) Calm(s, fighters, ashley);
        }
        // Sets bits 15-19 of the word for the caster to 28; Perceive counts them down once per
        // observation and treats the caster as seen meanwhile.
        m.Relations[caster.Index] = m.Relations[caster.Index] & ~(31U << 15) | 28U << 15;
        if (!Harms(a, action, s, false)) return;
        // The callback runs only when Ashley harmed the fighter and its HP actually fell.
        if (caster == ashley && s.Hp < targetHpBefore)
            onAshleyHurtTarget?.Invoke();
        // Harm from Ashley calms a convertible fighter, undoing any conversion and resetting its
        // count.
        if (caster == ashley && m.Convertible) Calm(s, fighters, ashley);
        // Retaliating fighters turn hostile at once, except that an avenging one does so here only
        // against Ashley.
        if (m.Retaliates && (!m.Avenges || caster == ashley))
        {
            Antagonise(s, caster);
            return;
        }
        uint w = m.Relations[caster.Index];
        // Already hostile: nothing more changes.
        if ((w >> 6 & 3) == 3) return;
        uint o = from.Relations[s.Index];
        // If the caster's own heard timer toward s is running, it is stopped and the caster's
        // parked stance returns to bits 6-7.
        if ((o >> 20 & 0x7F) != 0) from.Relations[s.Index] = o & ~0x07F00000u & ~0xC0u | (o >> 28 & 3) << 6;
        else
        {
            // Otherwise s parks its current stance toward the caster in bits 28-29 and starts its
            // heard timer at 127; the stance stays as it is unless s avenges.
            m.Relations[caster.Index] = w & ~0x30000000u | 0x07F00000u | (w >> 6 & 3) << 28;
            if (m.Avenges) Antagonise(s, caster);
        }
    }

    /// <summary>`_839D4`/`_82670`: dispatch one applied deal's reactions to every mind'd fighter: hear it (<see cref="Heed"/>), then take sides (<see cref="TakeSides"/>).</summary>
    public void React(
        BattleFighter caster, int action, BattleFighter target, int targetHpBefore,
        IReadOnlyList<BattleFighter> fighters, BattleFighter ashley,
        Action? onAshleyHurtTarget = null)
    {
        // Every fighter with a mind hears the deal before anyone takes sides, so TakeSides sees
        // all of this deal's relation changes.
        foreach (BattleFighter m in fighters)
            if (m.Mind != null) Heed(m, caster, action, target, targetHpBefore, fighters, ashley, onAshleyHurtTarget);
        foreach (BattleFighter m in fighters)
            if (m.Mind != null) TakeSides(m, fighters, ashley);
    }

    /// <summary>
    /// `_80C24`: the squared distance between two points, each raised by its own height
    /// (<paramref name="ha"/>, <paramref name="hb"/>), every axis truncated to 16 bits.
    /// </summary>
    public static uint Distance(Vector3 a, int ha, Vector3 b, int hb)
    {
        // Each difference is cut to 16 signed bits; three squares of at most 2^30 add up to under
        // 2^32, so the uint holds the sum. Example: differences 3, 4 and 0 give 25.
        long dx = (short)((int)a.X - (int)b.X);
        long dy = (short)((int)a.Y + ha - ((int)b.Y + hb));
        long dz = (short)((int)a.Z - (int)b.Z);
        return (uint)(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// `_81284`: how far ahead of the seer the point lies, -4096 (due behind) to 4096 (dead
    /// ahead), to be compared against the cone's cosine.
    /// </summary>
    public int Cone(Vector3 selfPos, float selfFacing, int selfTwist, Vector3 point, uint d2)
    {
        // A point at the seer's own place counts as dead ahead.
        if (d2 == 0) return 4096;
        // `-` binds before `&`, so the facing plus twist is turned into an angle on the 4096-step
        // circle.
        int az = 3072 - (short)((int)selfFacing + selfTwist) & 0xFFF;
        int cosF = _field.Cos(az), sinF = _field.Sin(az);
        var (lx, _, lz) = _field.Normalise(
            (short)(int)point.X - (short)(int)selfPos.X, 0,
            (short)(int)point.Z - (short)(int)selfPos.Z);
        // Dot product of the flat unit direction with the facing, clamped to ±4096.
        return Math.Clamp(lx * cosF + lz * sinF >> 12, -4096, 4096);
    }

    /// <summary>
    /// One perception observation: store the distance from <paramref name="self"/> to
    /// <paramref name="other"/>'s sense origin, then update the same-tile, line-of-sight, cone,
    /// sight, hearing, tile-perceived and occlusion bits of the relation word, and finally count
    /// down the heard timer and, for a fighter that forgets, the time since a hostile was seen.
    /// </summary>
    public void Perceive<T>(T self, T other, IReadOnlyList<T> fighters, BattleNavGrid nav,
        Func<T, Vector3> position, Func<T, Vector3> origin, Func<T, float> facing,
        Func<T, (int X, int Z)> tileOf, Func<int, int, bool> tilePerceived) where T : BattleFighter
    {
        // Both minds are taken, but the other's may still be null; the null checks below then fall
        // back to height -64, head 128, body 64 and radius 63.
        EnemyMind a = self.Mind!, o = other.Mind!;
        int index = other.Index;
        Vector3 page = position(self), orig = origin(other);
        // The stored distance orders the occlusion test below and feeds Nearest, Behave and
        // RunState.
        uint d2 = Distance(page, a.Height, orig, o != null ? o.Height : -64);
        a.Distances[index] = d2;
        uint relation = a.Relations[index];
        (int X, int Z) tile = tileOf(other);
        // Sharing a tile, or facing a Cube fighter, counts as a clear line at both heights.
        if (tile == a.Tile || other.Cube) relation |= 1U << 30 | 1U << 2;
        else
        {
            // The counter alternates the tests: odd observations recheck the head-height line into
            // bit 30, even ones the body-height line into bit 2, and the untested bit keeps its
            // last value.
            a.Sightings = a.Sightings + 1 & 0xFF;
            if ((a.Sightings & 1) != 0)
                relation = nav.Clear(orig, o != null ? o.Head : 128, page, a.Head) ? relation | 1U << 30
                    : relation & ~(1U << 30);
            else
                relation = nav.Clear(orig, o != null ? Math.Abs(o.Height) : 64, page, Math.Abs(a.Height)) ? relation | 1U << 2
                    : relation & ~(1U << 2);
            // A clear body line implies a clear head line.
            if ((relation & 4) != 0) relation |= 1U << 30;
        }
        // Bit 3 holds whether the point lies within the seer's cone.
        relation = Cone(page, facing(self), a.Twist, orig, d2) >= a.ConeCosine
            ? relation | 1U << 3 : relation & ~(1U << 3);
        bool seesHim = false, haveHearingOfHim = false;
        if (other == self)
            relation = relation & ~(1U << 1 | 1U << 5) | 1U << 0 | 1U << 5;
        else
        {
            // Sight needs range, cone and, without blind sight, a clear line.
            seesHim = d2 <= a.SightSquared && (relation & 1 << 3) != 0
                && (a.BlindSight || (relation >> 30 & 1) != 0);
            uint back = relation >> 15 & 31;
            // While the timer Heed set is running the other counts as seen.
            if (back != 0) { relation = relation & ~(31U << 15) | (back - 1) << 15; seesHim = true; }
            // Bit 0 as it was before this observation, so bit 1 is set only on the observation
            // where sight is lost.
            bool hostile = (a.Relations[index] & 1) != 0;
            relation = seesHim ? relation | 1U << 0 : relation & ~(1U << 0);
            relation = !seesHim & hostile ? relation | 1U << 1 : relation & ~(1U << 1);
            // Hearing needs sight, or a distance under the hearing range with a clear head-height
            // line.
            haveHearingOfHim = seesHim || d2 < a.HearingSquared && ((relation >> 30) & 1) != 0;
            relation = haveHearingOfHim ? relation | 1U << 5 : relation & ~(1U << 5);
        }
        // Bit 31 holds whether the other's tile is perceived or the other is seen.
        relation = tilePerceived(tile.X, tile.Z) || (relation & 1) != 0
            ? relation | 1U << 31 : relation & ~(1U << 31);
        int bearing = _field.Angle((int)(orig.X - page.X), (int)(orig.Z - page.Z));
        int radius = o != null ? o.Radius : 63;
        bool aBody = false;
        foreach (T f in fighters)
            if (f != self && f != other && f.Index < 16 && d2 >= a.Distances[f.Index])
            {
                Vector3 other2 = position(f);
                int arrival = _field.Angle((int)(other2.X - page.X), (int)(other2.Z - page.Z)) - bearing;
                // A fighter in front of the line whose sideways offset is under the other's radius
                // hides it. Example: root distance 400 with sine 1024 gives 100, which does not
                // hide a radius of 63.
                if (_field.Cos(arrival) >= 0
                    && Math.Abs((long)_field.Root(a.Distances[f.Index]) * _field.Sin(arrival) >> 12) < radius)
                { aBody = true; break; }
            }
        relation = aBody ? relation | 1U << 27 : relation & ~(1U << 27);
        // Stored before the timers, because the early return below skips them for the fighter
        // itself and for minds left null.
        a.Relations[index] = relation;
        if (other == self || o == null) return;
        uint heard = relation >> 20 & 0x7F;
        if (heard != 0)
        {
            relation = relation & ~(0x7FU << 20) | (heard - 1) << 20;
            // When the heard timer runs out, the parked stance in bits 28-29 returns to bits 6-7.
            if (heard == 1) relation = relation & ~(3U << 6) | (relation >> 28 & 3) << 6;
        }
        // A forgetting fighter counts unseen observations of a hostile in bits 8-14, resets the
        // count on sight, and after 121 unseen observations drops its stance to 1.
        if (a.Forgets && (relation >> 6 & 3) == 3)
        {
            if ((relation & 1) != 0) relation &= ~0x7F00U;
            else
            {
                uint lost = (relation >> 8) + 1 & 0x7F;
                relation = relation & ~0x7F00U | lost << 8;
                if (lost > 120) relation = relation & ~(3U << 6) | 1U << 6;
            }
        }
        a.Relations[index] = relation;
    }

    /// <summary>
    /// `_820CC`: of the marked spots (bit 15), pick the one nearest the fighter, measuring to the
    /// centre of the spot's tile at the floor height under it.
    /// </summary>
    public static void NearestSpot(EnemyMind m, Vector3 selfPos, int[] spots, BattleNavGrid nav)
    {
        // With no marked spot, or only ties, the earlier m.Spot or the first nearest spot stays.
        uint best = uint.MaxValue;
        foreach (int spot in spots)
        {
            if ((spot & 0x8000) == 0) continue;
            // Bits 0-4 are the X cell and bits 5-9 the Z cell, measured at the cell centre.
            // Example: cell X 2 and Z 3 gives (320, 448).
            int x = (spot & 0x1F) * 128 + 64, z = (spot >> 5 & 0x1F) * 128 + 64;
            uint d2 = Distance(selfPos, 0, new Vector3(x, nav.FloorOf((x >> 7, z >> 7)), z), 0);
            if (d2 < best) { best = d2; m.Spot = (spot & 0x1F, spot >> 5 & 0x1F); }
        }
    }

    /// <summary>
    /// `_872C2`: whether to head for the nearest spot instead of the chosen objective.
    /// </summary>
    public void Choose(BattleFighter c, Vector3 selfPos, int[] spots, BattleNavGrid nav)
    {
        // Requires a mind.
        EnemyMind m = c.Mind!;
        // State 1 goes straight at the plan target; State 2, which RunState reads, first heads for
        // a spot. A spot is used only by non-patrolling spot users whose opener carries mark bit
        // 1.
        if (m.Behaviour == EnemyBehaviour.Patroller || !m.UsesSpots
            || c.Plans.Count == 0 || (Measure(c, c.Plans[0]).Flags & 1) == 0)
            m.State = 1;
        else
        {
            m.State = 2;
            NearestSpot(m, selfPos, spots, nav);
        }
    }

    /// <summary>`_80AE8`.</summary>
    public static BattleFighter? FirstWith(BattleFighter c, int relation, IReadOnlyList<BattleFighter> fighters)
    {
        // Returns the first fighter, in list order, at the given stance, skipping the fighter
        // itself and indexes of 16 or more.
        for (int a = 0; a < fighters.Count; a++)
        {
            BattleFighter f = fighters[a];
            if (f != c && f.Index < 16 && (int)(c.Mind!.Relations[f.Index] >> 6 & 3) == relation) return f;
        }
        return null;
    }

    // === GAMEPLAY: BEHAVIOUR ===

    /// <summary>
    /// `_8799C`: run the opponent's behaviour slot. Returns false when the slot did nothing.
    /// </summary>
    public bool Behave(BattleFighter c, IReadOnlyList<BattleFighter> fighters, IBehaviourHost host)
    {
        // Requires a mind.
        EnemyMind m = c.Mind!;
        // Only the opener is consulted; it is null when there are no plans.
        EnemyPlanEntry? plan = c.Plans.Count > 0 ? c.Plans[0] : null;
        switch (m.Behaviour)
        {
            case EnemyBehaviour.Fighter:
                // A retreating fighter flees and wanders when no flight can begin.
                if (!m.Retreating) return Pursue(c, fighters, host);
                if (!host.Flee(c, true, fighters)) host.Wander(c);
                return true;
            case EnemyBehaviour.KeepsDistance:
                if (m.Retreating) return host.Flee(c, true, fighters);
                // Keeps its distance only in phases 0 and 1 with a plan: it stops at 256, or at
                // the plan's reach when shorter in phase 0, without backing off.
                if (m.Phase is not (0 or 1) || plan == null) return Pursue(c, fighters, host);
                int stop = 256;
                if (m.Phase == 0) stop = Math.Min(stop, Reach(c, plan));
                return host.Chase(c, plan.Target, stop, false) || host.HoldRange(c, plan.Target);
            case EnemyBehaviour.FollowsAlly:
                if (Pursue(c, fighters, host)) return true;
                BattleFighter? ally = FirstWith(c, 2, fighters);
                if (ally == null) return false;
                // Stored distances are squared, so this means beyond 640 units; closer than that
                // it wanders within 5 of the ally's tile.
                if (m.Distances[ally.Index] > 640 * 640)
                    host.GoTo(c, host.TileOf(ally), 0);
                else host.WanderAround(c, host.TileOf(ally), 5);
                return true;
            case EnemyBehaviour.Escort:
                return Escort(c, 288, true, host);
            case EnemyBehaviour.PackHunter:
                if (m.Retreating) return host.Flee(c, true, fighters);
                BattleFighter? hunted = FirstWith(c, 3, fighters);
                // It hunts only with a friend around: it chases the first hostile to 1024 and
                // falls back on Pursue.
                if (hunted == null || FirstWith(c, 2, fighters) == null) return Pursue(c, fighters, host);
                return host.Chase(c, hunted, 1024, true) || Pursue(c, fighters, host);
            case EnemyBehaviour.Bodyguard:
                return Guard(c, fighters, host);
            case EnemyBehaviour.Patroller:
                if (m.Retreating)
                {
                    if (!host.Flee(c, true, fighters)) host.Wander(c);
                    return true;
                }
                if (Pursue(c, fighters, host)) return true;
                host.Patrol(c);
                return true;
            case EnemyBehaviour.ScaredEscort:
                // Failing the escort, each non-hostile fighter with a running heard timer is
                // briefly marked hostile so Flee treats it as a threat.
                if (Escort(c, 384, false, host)) return true;
                for (int i = 0; i < fighters.Count; i++)
                {
                    BattleFighter f = fighters[i];
                    uint w = m.Relations[f.Index];
                    if ((w >> 6 & 3) == 3 || (w >> 20 & 0x7F) == 0) continue;
                    m.Relations[f.Index] = w | 0xC0;
                    bool fled = host.Flee(c, false, fighters);
                    // The stance then comes back from the parked bits, not from the value it had
                    // before.
                    m.Relations[f.Index] = m.Relations[f.Index] & ~0xC0U | (m.Relations[f.Index] >> 28 & 3) << 6;
                    if (fled) return true;
                }
                return false;
            case EnemyBehaviour.Berserk:
                // A berserk fighter holding a token that started at or grew to 32 may pursue its
                // plans first; otherwise it goes after Ashley.
                if (m.Token >= 32 && Pursue(c, fighters, host)) return true;
                return host.Ashley != null && (host.Chase(c, host.Ashley, 256, false) || host.HoldRange(c, host.Ashley));
            case EnemyBehaviour.FinalForm:
                return host.FinalForm(c);
            default:
                return false;
        }
    }

    /// <summary>
    /// Engages the opener in phase 0, else stays within the given distance of the leader, facing
    /// the opener's target when it is in band 1 and not in State 7.
    /// </summary>
    private bool Escort(BattleFighter c, int distance, bool backsOff, IBehaviourHost host)
    {
        // Requires a mind.
        EnemyMind m = c.Mind!;
        if (m.Phase == 0 && c.Plans.Count > 0 && Engage(c, c.Plans[0], host)) return true;
        // A leader index of 16 or more, or one the host cannot find, gives up.
        if (m.Leader >= 16 || host.FighterAt(m.Leader) is not { } leader) return false;
        if (host.Chase(c, leader, distance, backsOff))
        {
            if (m.Band == 1 && m.State != 7 && c.Plans.Count > 0)
            {
                m.FaceTarget = c.Plans[0].Target.Index;
                host.Face(c);
            }
            return true;
        }
        return host.HoldRange(c, leader);
    }

    /// <summary>
    /// Puts itself between its ward and the first fighter it is hostile to, keeps near the ward, or
    /// flees.
    /// </summary>
    private bool Guard(BattleFighter c, IReadOnlyList<BattleFighter> fighters, IBehaviourHost host)
    {
        // Requires a mind.
        EnemyMind m = c.Mind!;
        BattleFighter? ashley = FirstWith(c, 3, fighters);
        // A leader that is the fighter itself gives no ward.
        BattleFighter? ward = m.Leader < 16 && m.Leader != c.Index ? host.FighterAt(m.Leader) : null;
        bool covering = ward?.Mind != null && (m.Relations[ward.Index] >> 6 & 3) == 2;
        bool wasCovering = m.Protecting; m.Protecting = covering;
        // It steps in only when it can hear the ward and some hostile exists.
        if (ashley != null && covering && (m.Relations[ward!.Index] & 1 << 5) != 0)
        {
            // step in between the ward and the threat
            Vector3 page = host.PositionOf(ward);
            var (pageX, pageZ) = host.TileOf(ashley);
            Vector3 page2 = new(pageX * 128 + 64, 0, pageZ * 128 + 64);
            Vector3 mine2 = host.PositionOf(c);
            // Angle from the ward, shifted by 64, to the threat's tile centre, and angle from the
            // ward to the guard.
            int towardWard = _field.Angle((int)(page2.X - (page.X - 64)), (int)(page2.Z - (page.Z - 64)));
            int towardMe = _field.Angle((int)(mine2.X - page.X), (int)(mine2.Z - page.Z));
            // The cosine of the angle between those two directions; at -1200 or below it counts as
            // already covering.
            int between = (_field.Cos(towardWard) * _field.Cos(towardMe) + _field.Sin(towardWard) * _field.Sin(towardMe)) >> 12;
            if (m.Intercept != 0) m.Intercept--;
            // The intercept count keeps it moving for up to ten calls after it was last needed.
            if (between >= -1200 || m.Intercept != 0)
            {
                var (wardTileX, wardTileZ) = host.TileOf(ward);
                Vector3 wardPos = new(wardTileX * 128 + 64, page.Y, wardTileZ * 128 + 64);
                Vector3 away = page2 - wardPos; away.Y = 0;
                float d2 = away.LengthSquared();
                // Aims 320 units from the ward's tile centre toward the threat. Example: ward
                // centre X 320 with the threat straight along +X aims at X 640, tile 5.
                Vector3 target = wardPos + (d2 > 0 ? Vector3.Normalize(away) * 320 : Vector3.Zero);
                m.Goal = ((int)MathF.Floor(target.X / 128), (int)MathF.Floor(target.Z / 128));
                m.Run = true;
                m.Order = EnemyOrder.Path;
                if (m.Intercept == 0) m.Intercept = 10;
                return true;
            }
        }
        if (covering)
        {
            // 147455 is one below 384², so this means the threat is within 384 units of the ward.
            if (ashley != null && ward!.Mind!.Distances[ashley.Index] <= 147455)
            {
                m.FaceTarget = ward.Index;
                host.Face(c);
                return true;
            }
            if (host.Chase(c, ward, 320, true) || host.HoldRange(c, ward)) return true;
        }
        // Without a hostile and without a friendly ward, it flees.
        if (ashley == null) return host.Flee(c, true, fighters);
        // Losing its ward while a hostile is around shows the icon 6 flash with a zero frame
        // count.
        if (wasCovering) { m.Lost = true; Flash(c, 6, 0); }
        return host.Flee(c, true, fighters) || host.Flee(c, true, fighters);
    }

    private bool Pursue(BattleFighter c, IReadOnlyList<BattleFighter> fighters, IBehaviourHost host)
    {
        // Phase 0 runs the plans, phases 1 and 2 close on hostiles, and phase 3 does nothing.
        switch (c.Mind!.Phase)
        {
            case 0:
                if (c.Plans.Count == 0) return false;
                if (RunState(c, c.Plans[0], host)) return true;
                // otherwise the first matured plan against a different target
                for (int i = 1; i < c.Plans.Count; i++)
                    if (c.Plans[i].Horizon < PlanClock && c.Plans[i].Target != c.Plans[0].Target)
                        return RunState(c, c.Plans[i], host);
                return false;
            case 1:
                // Outside phase 0 the token is given up first.
                host.ReleaseToken(c);
                if (host.Ashley != null && Relation(c, host.Ashley) == 3
                    && (host.Chase(c, host.Ashley, 640, true) || host.HoldRange(c, host.Ashley))) return true;
                if (c.Plans.Count == 0) return false;
                BattleFighter target = c.Plans[0].Target;
                int stop;
                bool tooClose;
                // Against a hostile it stops at 640 and may back off; otherwise it needs a second
                // plan and stops at that plan's reach.
                if (Relation(c, target) == 3) { stop = 640; tooClose = true; }
                else if (c.Plans.Count >= 2) { stop = Reach(c, c.Plans[1]); tooClose = false; }
                else return false;
                if (host.Chase(c, target, stop, tooClose) || host.HoldRange(c, target)) return true;
                return Nearest(c, fighters, host);
            case 2:
                host.ReleaseToken(c);
                if (host.Ashley != null && Relation(c, host.Ashley) == 3
                    && (host.Chase(c, host.Ashley, 640, true) || host.HoldRange(c, host.Ashley))) return true;
                return Nearest(c, fighters, host);
            default:
                return false;
        }
    }

    private static bool Nearest(BattleFighter c, IReadOnlyList<BattleFighter> fighters, IBehaviourHost host)
    {
        EnemyMind m = c.Mind!;
        BattleFighter? nearest = null;
        for (int i = 0; i < fighters.Count; i++)
        {
            BattleFighter f = fighters[i];
            // The nearest hostile by stored squared distance; ties keep the earlier fighter.
            if (f.Index < 16 && (m.Relations[f.Index] >> 6 & 3) == 3
                && (nearest == null || m.Distances[f.Index] < m.Distances[nearest.Index])) nearest = f;
        }
        return nearest != null && (host.Chase(c, nearest, 640, true) || host.HoldRange(c, nearest));
    }

    /// <summary>`_87252`: RunState (first half).</summary>
    private bool RunState(BattleFighter c, EnemyPlanEntry e, IBehaviourHost host)
    {
        // Requires a mind.
        EnemyMind m = c.Mind!;
        // A target without a mind is not pursued.
        if (c.Plans.Count == 0 || e.Target.Mind == null) return false;
        BattleFighter t = e.Target;
        switch (m.State)
        {
            case 2:
                // A plan that cannot start yet is handled as in State 1.
                if (!Ready(c, e)) goto case 1;
                var (w, offset, mark) = Measure(c, e);
                Vector3 spot = new(m.Spot.CellX * 128 + 64, host.FloorOf(m.Spot), m.Spot.CellZ * 128 + 64);
                // For closing actions, a spot nearer the target than the reach minus the closing
                // distance is abandoned for State 1.
                if ((mark & 2) != 0 && _field.Root(Distance(spot, m.Height, host.OriginOf(t), t.Mind!.Height))
                    < _field.Root(w) - offset) goto case 1;
                Vector3 goal = new(m.Goal.CellX * 128 + 64, host.FloorOf(m.Goal), m.Goal.CellZ * 128 + 64);
                // Within 256 units of the goal (65535 is one below 256²) it faces the target and
                // lingers within 2 of the spot; otherwise it runs to the spot.
                if (Distance(host.PositionOf(c), 0, goal, 0) <= 65535)
                {
                    m.FaceTarget = t.Index;
                    host.WanderAround(c, m.Spot, 2);
                    return true;
                }
                m.Run = true;
                host.GoTo(c, m.Spot, 256);
                return true;
            case 1:
                int reach = Reach(c, e);
                // Moves bit 3 fixes the token distance at 8064; otherwise it is the reach plus 32
                // per ReachBonus.
                long stop = (m.Moves & 8) != 0 ? 8064 : reach + (32 * m.ReachBonus);
                int distance; bool runs, engages = true;
                if (Relation(c, t) == 2) { distance = reach; runs = false; }
                else if (host.MayEngage(c, e)) { distance = reach; runs = true; }
                else { distance = _field.Root(Math.Max(stop * stop, 25L * 128 * 128)); runs = true; engages = false; }
                if (engages)
                {
                    host.CountEngager();
                    // Within the token distance and with bit 0 set for the target, it asks for the
                    // token.
                    if (m.Distances[t.Index] < stop * stop && (m.Relations[t.Index] & 1) != 0) host.AcquireToken(c);
                }
                return host.Chase(c, t, distance, runs) || host.HoldRange(c, t);
            case 7:
                // State 7 gives up the token and goes only after a hostile Ashley.
                host.ReleaseToken(c);
                return host.Ashley != null && Relation(c, host.Ashley) == 3
                    && (host.Chase(c, host.Ashley, 640, true) || host.HoldRange(c, host.Ashley));
            default:
                return false;
        }
    }

    private bool Engage(BattleFighter c, EnemyPlanEntry e, IBehaviourHost host)
    {
        // Requires a mind.
        EnemyMind m = c.Mind!;
        if (!host.MayEngage(c, e)) return false;
        int reach = Reach(c, e);
        // Same approach as RunState's State 1 when engaging, without the Moves bit 3 distance.
        long stop = reach + (32 * m.ReachBonus);
        host.CountEngager();
        if (m.Distances[e.Target.Index] < stop * stop && (m.Relations[e.Target.Index] & 1) != 0) host.AcquireToken(c);
        return host.Chase(c, e.Target, reach, true) || host.HoldRange(c, e.Target);
    }

    /// <summary>
    /// The services the battle scene provides over its own fighters and paths: moving, holding,
    /// fleeing, wandering, patrolling, facing and the attack token. Each movement call returns
    /// true only when its sequence has begun.
    /// </summary>
    public interface IBehaviourHost
    {
        BattleFighter? Ashley { get; }
        BattleFighter? FighterAt(int index);
        (int X, int Z) TileOf(BattleFighter fighter);
        Vector3 PositionOf(BattleFighter fighter);
        Vector3 OriginOf(BattleFighter fighter);
        /// <summary>
        /// The ground under a tile, which is what the spots compare with
        /// (as <see cref="BattleNavGrid.FloorOf"/>).
        /// </summary>
        int FloorOf((int X, int Z) tile);
        /// <summary>
        /// Stop is a distance in units; backsOff is passed as true by the pursuit paths and false
        /// for KeepsDistance, ScaredEscort and Berserk.
        /// </summary>
        bool Chase(BattleFighter self, BattleFighter target, int stop, bool backsOff);
        bool HoldRange(BattleFighter self, BattleFighter target);
        bool Flee(BattleFighter self, bool run, IReadOnlyList<BattleFighter> fighters);
        void Wander(BattleFighter self);
        void WanderAround(BattleFighter self, (int X, int Z) home, int radius);
        void GoTo(BattleFighter self, (int X, int Z) tile, int radius);
        void Patrol(BattleFighter self);
        void Face(BattleFighter self);
        bool FinalForm(BattleFighter self);
        /// <summary>
        /// The scene's own check, used by RunState and Engage in place of the static MayEngage,
        /// since it holds the token list and limits.
        /// </summary>
        bool MayEngage(BattleFighter self, EnemyPlanEntry entry);
        void AcquireToken(BattleFighter self);
        void ReleaseToken(BattleFighter self);
        /// <summary>
        /// Called before each token request during engagement.
        /// </summary>
        void CountEngager();
    }
}
