/*
 * Resolves one battle action from a caster against a list of targets and gathers the result as
 * per-fighter BattleOutcome records. Resolve runs the record's two effects in turn, gating each
 * target with Prerequisite, rolling with Hits and HitFunction, and applying Step and Handle, which
 * add status masks, stat amounts and modes to the outcome. Amount works out each magnitude through
 * Physical, Magic, Mending or Trapped. Settle then derives limb-based status changes, and Pay
 * takes the cost. Gear wear, gear drift and Pay change fighters directly, and only on live runs.
 * The private flags and _previous carry values between these calls within one Resolve. Callers set
 * Links, Landed, LastDamage, BlowAction, BlowAffinity and TrapLevel beforehand.
 */
namespace Solderen.Games.Vagrant.Battle;

using Solderen.Games.Vagrant.Installation;
using Solderen.Games.Vagrant.Runtime;

/// <summary>Action resolution math for battles; PowerBattle turns this into waits and effects.</summary>
public sealed class BattleResolver {
    /// <summary>
    /// Source of action records, status masks, crippled-limb bits and the phantom share used by the
    /// damage formulas.
    /// </summary>
    private readonly IBattleRules _rules;
    /// <summary>
    /// Takes an exclusive upper bound. Random wraps it so that a bound of zero or less returns 0
    /// without drawing.
    /// </summary>
    private readonly Func<int, int> _random;
    /// <summary>
    /// Set per target before Hits runs. When it is false, Hits forces the chance to the no-roll
    /// value 255. The self branch sets it true without checking.
    /// </summary>
    private bool _prerequisite;
    /// <summary>
    /// Result of the latest roll in Hits, cleared at the start of each Resolve. Hit code 1 reads
    /// it, so an effect with that code gets chance 100 only when the roll before it hit, and 255
    /// (no roll) otherwise.
    /// </summary>
    private bool _hitRolled;
    /// <summary>
    /// Cleared by effect 58 before it asks for an amount. Physical sets it when it doubles damage,
    /// and effect 58 then picks HpMode 3 instead of 1.
    /// </summary>
    private bool _critical;
    /// <summary>
    /// Every Amount call stores its short-truncated result here. Reckoning 1 reuses it, reckoning
    /// 24 scales it, effect 59 overwrites it when MP caps the cut, and Step zeroes it when a
    /// blocked target skips Handle.
    /// </summary>
    private int _previous;
    /// <summary>The last effect amount, read back by reckonings 1 and 24.</summary>
    public int Previous { get => _previous; set => _previous = value; }
    /// <summary>Whether the last physical amount was a critical hit.</summary>
    public bool Critical { get => _critical; set => _critical = value; }
    /// <summary>Present chain links for follow-up and damage arithmetic.</summary>
    public int Links;
    /// <summary>Whether the strike landed, for landing-only drains.</summary>
    public bool Landed;
    /// <summary>The commanded action's attribute 0-6, or 7 for none.</summary>
    public int BlowAffinity;
    /// <summary>Unsigned last damage value carried by code 4.</summary>
    public int LastDamage;
    /// <summary>1 normal, 2 forced trap, or 3 class trap.</summary>
    public int TrapLevel;
    /// <summary>Called for each live projectile target before its roll.</summary>
    public Action<BattleResolution, BattleOutcome> OnLineOfFire;
    /// <summary>Called once when a strike from the lead fighter fells a target.</summary>
    public Action OnKillCounted;
    /// <summary>Called by effect codes 37 and 38 with the flag to set.</summary>
    public Action<int> OnSetFlag;
    /// <summary>Called with the fighter and a notice identifier; returns the drift callback, or null for no callback.</summary>
    public Func<BattleFighter, int, Action<int, bool>> OnGearNotice;
    /// <summary>Projected seal-ability exchange counter as the true files persist it.</summary>
    public int Exchanges = 1;
    /// <summary>The action whose cost kind and cost drive blow-dependent amounts.</summary>
    public int BlowAction = 1;
    /// <summary>Creates the resolver around isolated rules and deterministic random.</summary>
    /// <param name="rules">Installation lookup truth.</param>
    /// <param name="random">The battle random drawing.</param>
    public BattleResolver(IBattleRules rules, Func<int, int> random) { _rules = rules; _random = random; }
    /// <summary>Draws from the bound random source.</summary>
    /// <param name="n">Exclusive upper bound, or zero for no draw.</param>
    /// <returns>A number in <c>0..n-1</c>.</returns>
    public int Random(int n) => n > 0 ? _random(n) : 0;
    /// <summary>True services sum twelve narrow draws and divide to emulate a bell curve.</summary>
    /// <param name="n">Exclusive per-draw range.</param>
    /// <returns>The integer average.</returns>
    public int Bell(int n) { int total = 0; for (int i = 0; i < 12; i++) total += Random(n); return total / 12; }
    /// <summary>Runs prerequisites, per-target rolls, status/state marks, cost payment, and capped true battle-wear splits.</summary>
    /// <param name="action">The committed record identifier.</param>
    /// <param name="caster">The actor's fighter, or null only for neutral capture power.</param>
    /// <param name="ashley">The crippled-move recipient.</param>
    /// <param name="targets">Fighter and selected real limb. Selection stays with PowerBattle.</param>
    /// <param name="live">False gives the battlefield predictor rule truth without random, marks, or damage.</param>
    /// <returns>Prepared outcomes and final result data.</returns>
    public BattleResolution Resolve(int action, BattleFighter caster, BattleFighter ashley, IReadOnlyList<(BattleFighter Who, int Limb)> targets, bool live) {
        // All later steps read cost kind, target kind, id, projectile flag and both effects from
        // this one record.
        ActionRecord record = _rules.Action(action);
        // Caster may be null. In that case Physical, Magic and Mending return 0, and caster-based
        // reckonings use 0.
        var result = new BattleResolution { Record = record, Caster = caster };
        // The self outcome exists only with a caster and aims at the caster's Struck limb.
        if (caster != null) result.Self = new BattleOutcome { Who = caster, Limb = caster.Struck };
        // Outcomes keep the order of the given targets, and the prerequisite codes 6 to 8 read
        // only the first of them.
        foreach (var target in targets) result.Targets.Add(new BattleOutcome { Who = target.Who, Limb = target.Limb });
        // Resetting here keeps reckoning 1 and hit code 1 from reading values left by the previous
        // action.
        _previous = 0;
        _hitRolled = false;
        // Exactly two effect slots are read, so record.Effects must hold at least two entries.
        // Slot 0 is the lead effect whose chance is shown and which alone drives gear drift.
        for (int f = 0; f < 2; f++) {
            ActionEffect effect = record.Effects[f];
            // The prerequisite code picks the recipients. Code 0 skips the slot, code 3 hits only
            // the caster, codes 6 to 8 hit the first target with no gate or roll, and any other
            // code gates and rolls each target.
            switch (effect.Prerequisite) {
                case 0:
                    break;
                case 3: // self
                    if (result.Self != null) {
                        _prerequisite = true;
                        // A miss skips the step only on live runs. The predictor (live false)
                        // still steps, so it can show what a hit would do.
                        if (!Hits(result, effect, f, result.Self, ashley, live) && live) continue;
                        Step(result, effect, f, result.Self, ashley, live);
                    }
                    break;
                case 6: // first target
                case 7: // second target
                case 8: // sole target
                    // Codes 6, 7 and 8 all resolve against Targets[0] and skip Hits, so the
                    // outcome's Chance stays as it was.
                    if (result.Targets.Count > 0) Step(result, effect, f, result.Targets[0], ashley, live);
                    break;
                default:
                    foreach (BattleOutcome target in result.Targets) {
                        // This runs before the Void check below, so anything the callback sets on
                        // this outcome is seen by the rest of this loop.
                        if (live && record.Projectile && caster != null && !target.Who.Object) OnLineOfFire?.Invoke(result, target);
                        if (target.Void) continue;
                        // Stored in the field because Hits reads it to force the no-roll value.
                        _prerequisite = Prerequisite(effect, f, target);
                        if (!_prerequisite) {
                            // Only a failure on the first effect marks the target as unrollable.
                            // On the second effect the first effect's shown chance stays.
                            if (f == 0) target.Chance = 255;
                            continue;
                        }
                        if (!Hits(result, effect, f, target, ashley, live) && live) continue;
                        Step(result, effect, f, target, ashley, live);
                        // Cube targets of any kind other than 2 or 4 have Reset called on their
                        // outcome straight after their step.
                        if (target.Who.Cube && target.Who.CubeKind is not 2 and not 4) target.Reset();
                    }
                    break;
            }
        }
        // Settlement and Showing run once per outcome after both effects, with self last, so After
        // sees the limb amounts from both effects.
        foreach (BattleOutcome target in result.Self == null ? result.Targets : [.. result.Targets, result.Self]) { Settle(target, ashley); target.Showing(); }
        // The cost is paid only after every effect is resolved, and only on live runs with a
        // caster. Paid is false when a non-risk resource is short.
        if (live && caster != null) result.Paid = Pay(record, caster, true);
        return result;
    }
    /// <summary>Installed one-bit present-state prerequisites; code 0 means no prerequisite. The HP rules preserve original positional gates.</summary>
    private bool Prerequisite(ActionEffect effect, int index, BattleOutcome target) {
        int kind = effect.Prerequisite;
        // Code 1 otherwise always passes, but on the second effect it fails against a target whose
        // outcome Kind is 4.
        if (index != 0 && kind == 1 && target.Kind == 4) return false;
        BattleFighter fighter = target.Who;
        // The blade counts as gear only when its id is nonzero.
        var gear = fighter.Blade.Id != 0;
        var shield = fighter.Shield.Id != 0;
        // The shield flag also turns true for any limb wearing armour, so the shield-only codes 30
        // to 33 pass on armour alone.
        foreach (BattleLimb limb in fighter.Limbs) shield |= limb.Armour.Id != 0;
        // A status can land when none of the bits it inflicts is in the fighter's immunity mask
        // and the fighter carries none of the statuses that block it.
        bool Takes(int bit) { (_, _, uint immunes, _, uint inflicts, _) = _rules.Status(bit); return (inflicts & fighter.Immunity) == 0 && (immunes & fighter.Status) == 0; }
        // Codes 1 to 3 and 37 to 39 always pass, and unknown codes fail. Codes 26 to 29 map to
        // statuses 21 to 24 and also need a blade. Codes 30 to 33 map to statuses 25 to 28 and
        // need the shield flag. Codes 4, 5, 35 and 36 test the low three class bits against 2.
        return kind switch {
            1 or 2 or 3 => true,
            4 => (fighter.Class & 7) == 2,
            5 => (fighter.Class & 7) != 2,
            9 => Takes(5),
            10 => Takes(7),
            11 => Takes(9),
            12 => Takes(19) && (gear || shield),
            13 => Takes(4),
            14 => Takes(6),
            15 => Takes(8),
            16 => Takes(10),
            17 => Takes(20) && (gear || shield),
            18 => Takes(11),
            19 => Takes(12),
            20 => Takes(18),
            21 => Takes(17),
            22 => Takes(13),
            23 => Takes(14),
            24 => Takes(15),
            25 => Takes(16),
            >= 26 and <= 29 => Takes(kind - 5) && gear,
            >= 30 and <= 33 => Takes(kind - 5) && shield,
            34 => Takes(29),
            35 => Takes(30) && (fighter.Class & 7) == 2,
            36 => Takes(30) && (fighter.Class & 7) != 2,
            37 or 38 or 39 => true,
            _ => false
        };
    }
    /// <summary>Installed roll/no-roll and 255-chance function.</summary>
    private bool Hits(BattleResolution result, ActionEffect effect, int index, BattleOutcome target, BattleFighter ashley, bool live) {
        // Void targets always go through HitFunction. Object targets get a flat 100.
        int chance = target.Void ? HitFunction(result, effect, target, live) : (target.Who.Object ? 100 : HitFunction(result, effect, target, live));
        // Actions of cost kind 1 never land on a target that has status bit 31.
        if (result.Record.CostKind == 1 && (target.Who.Status & 0x80000000U) != 0) chance = 0;
        // A failed prerequisite turns any computed chance into the no-roll value, which skips the
        // doubling and cap below.
        if (!_prerequisite) chance = 255;
        if (chance != 255) {
            // Status bit 2 doubles the chance. The cap to 100 then applies, so for example 60
            // becomes 100.
            if (!target.Void && (target.Who.Status & 4U) != 0) chance *= 2;
            if (chance > 100) chance = 100;
        }
        // The shown chance comes from the first effect, or from the second when the first marked
        // the target as unrollable.
        if (index == 0 || target.Chance == 255) target.Chance = chance & 0xff;
        // The draw is taken before the 255 test, so each call uses exactly one random draw,
        // whether or not it rolls.
        int roll = Random(100);
        if (chance == 255) return _hitRolled = false;
        // The +10 is added after the chance is recorded. A shown chance of 45 therefore hits on
        // rolls 0 to 54.
        if (result.Caster != null && result.Caster == ashley) chance += 10;
        return _hitRolled = roll < chance;
    }
    /// <summary>Chance code 2-6 and raw values 0-254 follow the saved agility/orb/strength clauses.</summary>
    private int HitFunction(BattleResolution result, ActionEffect effect, BattleOutcome target, bool live) {
        BattleFighter? caster = result.Caster;
        BattleFighter targetFighter = target.Who;
        // Reduces a stat by the fighter's risk percentage. For example, value 80 with risk 25
        // gives 80 * 75 / 100 = 60.
        int Scaled(int value, BattleFighter fighter) => value * (100 - fighter.Risk) / 100;
        // Live runs add a bell variance of -5 to +5. All runs then add the caster's gem bonus and
        // subtract the target's guard. Negative results become 0, and an exact 255 becomes 254 so
        // it cannot read as no roll.
        int Vary(int chance) {
            if (live) chance += Bell(11) - 5;
            chance += Gems(result, caster) - Guards(result, effect, targetFighter);
            return chance < 0 ? 0 : (chance == 255 ? 254 : chance);
        }
        // Uses the selected limb's agility, or 0 when the limb index is out of range.
        int limbAgility = target.Limb >= 0 && target.Limb < targetFighter.Limbs.Count ? targetFighter.Limbs[target.Limb].Agility : 0;
        // Example for code 3 with no risk: caster agility 50 against target agility 40 plus limb
        // 10 gives 50 - 50 + 100 = 100 before Vary. Code 4 scales the target's side by its HP
        // fraction. Code 5 swaps +100 for 130 minus the action's cost. Code 6 gives 58 at risk 0.
        // Higher values use the limb's ChainEvasion, so 0 gives 100 and 255 gives 0.
        return effect.Hit switch {
            0 => unchecked((int)0x8007E974),
            1 => _hitRolled ? 100 : 255,
            2 => 100 + Gems(result, caster) - Guards(result, effect, targetFighter),
            3 => Vary((caster == null ? 0 : Scaled(Agility(caster), caster)) - Scaled(Agility(targetFighter) + limbAgility, targetFighter) + 100),
            4 => Vary((caster == null ? 0 : Scaled(Intelligence(caster), caster)) - Scaled(
                Intelligence(targetFighter) + limbAgility, targetFighter) * (targetFighter.MaxHp == 0 ? 0 : targetFighter.Hp) / (targetFighter.MaxHp == 0 ? 1 : targetFighter.MaxHp)),
            5 => Vary((caster == null ? 0 : Scaled(Agility(caster), caster)) - Scaled(Agility(targetFighter) + limbAgility, targetFighter) + 130 - result.Record.Cost),
            6 => ((caster?.Risk ?? 0) + 150) * 100 / 256 is var value && value != 255 ? value : 254,
            _ => (255 - (target.Limb >= 0 && target.Limb < targetFighter.Limbs.Count ? targetFighter.Limbs[target.Limb].ChainEvasion : 0)) * 100 / 255 is var value && value != 255 ? value : 254
        };
    }
    /// <summary>True +20 non-self strength or reaction gem-term subset.</summary>
    private static int Gems(BattleResolution result, BattleFighter? caster) => caster == null || !caster.Drawn || !caster.Blade.Has(result.Record.CostKind == 1 ? 2 : 1) ? 0 : 20;
    /// <summary>True non-self DefUp shield subset (-20).</summary>
    private static int Guards(BattleResolution result, ActionEffect effect, BattleFighter target) {
        // A target without drawn gear has no shield terms, so it gets no guard.
        if (!target.Drawn) return 0;
        int points = 0;
        int action = result.Record.Id;
        // Worth 20 when the shield has gem 6 against cost-kind-1 actions. Otherwise it needs gem
        // 5, and only for action ids below 40 or from 54 to 223.
        if (result.Record.CostKind == 1 ? target.Shield.Has(6) : target.Shield.Has(5) && (action < 40 || action is >= 54 and <= 223)) points += 20;
        // Some effect codes also map to a shield gem, adding another 20, so the guard is 0, 20 or
        // 40.
        int type = effect.Effect switch { 1 => 11, 2 => 12, 3 => 13, 5 => 14, 11 => 16, 15 => 18, 16 => 19, 17 => 21, _ => 0 };
        return type != 0 && target.Shield.Has(type) ? points + 20 : points;
    }
    /// <summary>True aggregate body, current gear, armour, and accessory lane.</summary>
    public static int Agility(BattleFighter c) { int total = c.EffectiveAgility + c.Accessory.Agility; foreach (BattleLimb limb in c.Limbs) total += limb.Armour.Agility; if (c.Drawn) total += c.Blade.Agility + c.Shield.Agility; return total; }
    /// <summary>True aggregate body, current gear, armour, and accessory lane.</summary>
    public static int Intelligence(BattleFighter c) { int total = c.EffectiveIntelligence + c.Accessory.Intelligence; foreach (BattleLimb limb in c.Limbs) total += limb.Armour.Intelligence; if (c.Drawn) total += c.Blade.Intelligence + c.Shield.Intelligence; return total; }
    /// <summary>Applies one effect to a target and counts a kill for the lead fighter.</summary>
    private void Step(BattleResolution result, ActionEffect effect, int index, BattleOutcome target, BattleFighter ashley, bool live) {
        // Step picks how an effect reaches a target and counts kills. Handle does the actual
        // recording.
        BattleFighter targetFighter = target.Who;
        // A real object target skips Handle entirely and just has 999 queued as mode-1 HP.
        if (!target.Void && targetFighter.Object) { target.HpMode = 1; target.Hp += 999; }
        else if (result.Record.CostKind != 1) Handle(result, effect, index, target, live);
        else {
            // For cost-kind-1 actions, a target with either of these status bits skips Handle.
            // Zeroing _previous means a later reckoning 1 reads 0.
            if (!target.Void && (targetFighter.Status & 0x80040000) != 0) _previous = 0;
            else Handle(result, effect, index, target, live);
            // After a cost-kind-1 effect, the target's present bits in this mask are queued for
            // clearing, whether or not Handle ran.
            if (!target.Void) target.Clear |= targetFighter.Status & 0x61000;
        }
        // A kill is counted only on live runs where the caster is ashley with a self outcome and
        // the action's cost kind is 2, 3 or 6. The amount queued on the outcome must reach the
        // fighter's current HP. Tallied stops a fighter being counted twice.
        if (live && result.Caster == ashley && result.Self != null && !target.Void && !targetFighter.Object && targetFighter != ashley && result.Record.CostKind is 2 or 3 or 6 && target.Hp >= targetFighter.Hp && !targetFighter.Tallied) { targetFighter.Tallied = true; OnKillCounted?.Invoke(); }
    }
    /// <summary>Records the exact true status, field-immunity, and present-state collision result.</summary>
    private bool Afflict(BattleOutcome target, int bit) {
        // Afflict only records the change on the outcome. The fighter's own status is not changed
        // here.
        BattleFighter f = target.Who;
        (int strength, uint cures, uint immunes, int duration, uint inflicts, int kind) = _rules.Status(bit);
        // Objects, and fighters carrying any status that blocks this one, take nothing.
        if (f.Object || (f.Status & immunes) != 0) return false;
        // Inflicted bits are blocked by the fighter's immunity. Bits already present are added
        // again only when the status also lists them as cures.
        uint set = inflicts & ~f.Immunity & (~f.Status | cures);
        // Cure bits that are present are queued for clearing alongside the new bits.
        uint clear = cures & f.Status;
        target.Set |= set; target.Clear |= clear;
        return (set | clear) != 0;
    }
    /// <summary>Records cure attempts by the saved per-status masks with no riser-specific branch.</summary>
    private bool Cure(BattleOutcome target, int bit) {
        if (target.Who.Object) return false;
        (_, _, _, _, uint inflicts, _) = _rules.Status(bit);
        // Clears only the status's own inflicted bits that the fighter currently has.
        uint cleared = inflicts & target.Who.Status; target.Clear |= cleared;
        return cleared != 0;
    }
    /// <summary>Installed effect-code subset; no battlefield object/port/sound/capture code is run.</summary>
    private void Handle(BattleResolution r, ActionEffect effect, int index, BattleOutcome t, bool live) {
        BattleFighter target = t.Who;
        switch (effect.Effect) {
            case >= 1 and <= 26:
                // Codes 1 to 26 index BattleStatus.Bits. When something changes, codes 6 to 10 and
                // 13 set ClassMode 2, and other codes below 19 except 12 and 14 set ClassMode 1.
                if (Afflict(t, BattleStatus.Bits[effect.Effect]) && effect.Effect is not (>= 19 or 12 or 14)) t.ClassMode = (effect.Effect is (>= 6 and <= 10) or 13) ? 2 : 1;
                // Analyzed is set on live runs even when the status itself did not land.
                if (effect.Effect == 14 && live) target.Analyzed = true;
                return;
            case >= 27 and <= 30:
                // Effects 27, 28, 29 and 30 cure statuses 13, 14, 16 and 15 in that order.
                if (Cure(t, effect.Effect == 27 ? 13 : effect.Effect == 28 ? 14 : effect.Effect == 29 ? 16 : 15)) t.ClassMode = 2;
                return;
            case 31:
                t.Clear |= target.Status & 0x1ffe1fe0; return;
            case 32:
                t.Clear |= target.Status & 0xe000; if ((target.Status & 0xe000) != 0) t.ClassMode = 2; return;
            case 33: case 36: case 39:
                if (r.Self != null) r.Self.Marked = true; return;
            case 34:
                // Hp is assigned rather than added, so the queued mode-1 amount equals the
                // fighter's whole current HP.
                Cure(t, 30); t.HpMode = 1; t.Hp = target.Hp; return;
            case 35:
                // Wear is set to twice the HP amount queued so far. The selected limb gets the
                // same value when its index is 0 to 5.
                t.Wear = 2 * t.Hp; if (t.Limb is >= 0 and < 6) t.LimbWear[t.Limb] = 2 * t.Hp; t.WearMode = 1; return;
            case 37:
                if (live) OnSetFlag?.Invoke(64); return;
            case 38:
                if (live) OnSetFlag?.Invoke(32); return;
            // Adds 1 to 4, drawn even on non-live runs. Codes 50 to 54 raise strength,
            // intelligence, agility, max HP and max MP with mode 2. Codes 55 to 57 wrap to
            // strength, intelligence and agility with mode 1.
            case >= 50 and <= 57: { int amount = Random(4) + 1; int mode = effect.Effect <= 54 ? 2 : 1; switch ((effect.Effect - 50) % 5) { case 0: t.Strength += amount; t.StrengthMode = mode; return; case 1: t.Intelligence += amount; t.IntelligenceMode = mode; return; case 2: t.Agility += amount; t.AgilityMode = mode; return; case 3: t.MaxHp += amount; t.MaxHpMode = mode; return; default: t.MaxMp += amount; t.MaxMpMode = mode; return; } }
            case 58:
                // Damage is added to whatever HP amount the outcome already holds. The mode is set
                // from the critical flag that Amount may have just raised.
                _critical = false; int wear = Amount(r, effect, index, t, live); t.Hp += wear; t.HpMode = _critical ? 3 : 1;
                if (t.Void) return;
                // Limb shares are worked out and added to LimbHp even on predictor runs, so Settle
                // can judge the limbs.
                int[] shares = Split(r.Record, t, wear);
                if (!target.Object) t.Clear |= target.Status & 0x8000;
                if (!live) return;
                // Only live runs wear gear, and they change the fighters' gear directly.
                Wear(r.Record, r.Caster, target, wear, shares);
                return;
            // The cut is capped at the target's MP. For example, an amount of 30 against 12 MP
            // cuts 12, and _previous becomes 12 for a following reckoning 1.
            case 59: int mpcut = Amount(r, effect, index, t, live); if (target.Mp < mpcut) { mpcut = target.Mp; _previous = target.Mp; } t.MpMode = 1; t.Mp += mpcut; return;
            // Adds the blade's whole Pp with mode 1, without calling Amount.
            case 60: if (target.Blade.Id != 0) { t.BladePp += target.Blade.Pp; t.BladePpMode = 1; } return;
            // Like effect 60, but for the shield, and only when the strike landed.
            case 61: if (Landed && target.Shield.Id != 0) { t.ShieldPp += target.Shield.Pp; t.ShieldPpMode = 1; } return;
            case 62: int heal = Amount(r, effect, index, t, live); t.HpMode = 2; t.Hp += heal; if (!t.Void) HealLimbs(t, heal); return;
            case 63: t.Mp += Amount(r, effect, index, t, live); t.MpMode = 2; return;
            case 64: t.BladePp += Amount(r, effect, index, t, live); t.BladePpMode = 2; return;
            case 65: t.BladeDp += Amount(r, effect, index, t, live); t.BladeDpMode = 2; return;
            case 66:
                // A zero amount leaves Risk and RiskMode untouched.
                int risk = Amount(r, effect, index, t, live); if (risk != 0) { t.Risk += risk; t.RiskMode = 2; } return;
            case >= 40 and <= 49:
                ActionRecord blow = _rules.Action(BlowAction);
                // Drains depend on the blow action. Code 40 needs a cost-kind-1 blow, 41 any other
                // blow, and 49 a landed strike. Codes 42 to 48 need BlowAffinity to be 0 to 6, so
                // the value 7 never matches.
                bool match = effect.Effect switch { 40 => blow.CostKind == 1, 41 => blow.CostKind != 1, 49 => Landed, _ => BlowAffinity == effect.Effect - 42 };
                if (!match) return;
                int drain = Amount(r, effect, index, t, live); t.HpMode = 2; t.Hp += drain;
                if (!t.Void) HealLimbs(t, drain);
                return;
            // Unknown codes, including 0 and 67 and above, record nothing.
            default: return;
        }
    }
    /// <summary>True action split order from the words, true face, physical target class, and cover terms.</summary>
    private static int[] Split(ActionRecord record, BattleOutcome t, int amount) {
        var shares = new int[6];
        BattleFighter c = t.Who;
        int limb = t.Limb;
        // The split depends on the action's target kind. Any other kind leaves all shares at zero.
        switch (record.TargetKind) {
            case <= 4: {
                int alive = 0; foreach (BattleLimb l in c.Limbs) if (l.MaxHp != 0) alive++;
                // The amount is split evenly over limbs with nonzero max HP, and the remainder is
                // dropped. For example, 100 over 3 limbs gives 33 each.
                if (alive != 0) for (int l = 0; l < 6; l++) if (l < c.Limbs.Count && c.Limbs[l].MaxHp != 0) shares[l] = amount / alive;
                break;
            }
            case 5: case 7: case 14:
                // Spreads the amount by the struck limb's Split percentages, so amount 100 with
                // Split[2] = 40 gives limb 2 a share of 40. Split must hold six entries.
                if (limb >= 0 && limb < c.Limbs.Count) for (int l = 0; l < 6; l++) shares[l] = amount * c.Limbs[limb].Split[l] / 100;
                break;
            // The whole amount goes to the selected limb when it is 0 to 5.
            case 6: case 8: case 11: case 12: if (limb >= 0 && limb < 6) shares[limb] = amount; break;
        }
        // Shares are added to the outcome's limb amounts and also returned for armour wear.
        for (int l = 0; l < 6; l++) t.LimbHp[l] += shares[l];
        return shares;
    }
    /// <summary>True generic limb-heal aggregate (2x caused).</summary>
    private static void HealLimbs(BattleOutcome t, int amount) { List<BattleLimb> limbs = t.Who.Limbs; int missing = 0; foreach (BattleLimb limb in limbs) missing += limb.MaxHp - limb.Hp; if (missing <= 0) return; for (int l = 0; l < 6 && l < limbs.Count; l++) t.LimbHp[l] += (short)(amount * (limbs[l].MaxHp - limbs[l].Hp) / missing) * 2; }
    /// <summary>Wears the caster's blade, the target's shield, and each limb's armour, with gem-adjusted recoveries.</summary>
    private static void Wear(ActionRecord record, BattleFighter? caster, BattleFighter target, int damage, int[] shares) {
        // For actions other than cost kind 1, the caster's blade wears by the full damage and
        // gains a tenth of it, 5% more with gem 9. Damage 200 gives 21.
        if (record.CostKind != 1 && caster != null) { caster.Blade.Wear(damage); caster.Blade.Gain(damage / 10 * (caster.Blade.Has(9) ? 105 : 100) / 100); }
        // A drawn target's shield wears by the damage and gains a tenth of it, 5% less with gem 9.
        // Damage 200 gives 19.
        if (target.Drawn) { target.Shield.Wear(damage); target.Shield.Gain(damage / 10 * (target.Shield.Has(9) ? 95 : 100) / 100); }
        // Each limb's armour wears by that limb's share from Split.
        for (int l = 0; l < 6 && l < target.Limbs.Count; l++) target.Limbs[l].Armour.Wear(shares[l]);
    }
    /// <summary>Computes an effect amount by its reckoning kind.</summary>
    public int Amount(BattleResolution r, ActionEffect effect, int index, BattleOutcome t, bool live) {
        BattleFighter? caster = r.Caster;
        BattleFighter target = t.Who;
        int factor = effect.Factor;
        // One link adds nothing. Each link beyond the first adds 1 to the linked reckonings.
        int links = Links - 1;
        ActionRecord blow = _rules.Action(BlowAction);
        // The result is truncated to short and stored in _previous. Example for reckoning 4:
        // LastDamage 120, factor 5 and 3 links give 120 * 5 / 10 + 2 = 62. Real objects always get
        // 999. Reckoning 12 caps the trap so the target keeps 1 HP, while 14 does not.
        _previous = (short)(!t.Void && target.Object ? 999 : effect.Reckoning switch {
            0 => 4400,
            1 => _previous,
            2 => Physical(r, effect, t, index, live, false),
            3 => Magic(r, effect, t, index, live),
            4 or 6 or 18 => LastDamage * factor / 10 + links,
            5 => caster == null ? 0 : (caster.MaxHp - caster.Hp) * factor / 10 + links,
            7 => target.Hp * factor / 100 + links,
            8 => (caster?.Blade.Pp ?? 0) + links,
            9 or 19 => blow.CostKind == 1 && Landed ? LastDamage * factor / 10 : 0,
            10 or 20 => blow.CostKind != 1 && Landed ? LastDamage * factor / 10 : 0,
            11 => caster == null ? 0 : (caster.MaxMp - caster.Mp) * factor / 10 + links,
            12 => Trapped(effect, target, t.Limb, live, true),
            13 => Mending(r, effect, t, index, live),
            14 => Trapped(effect, target, t.Limb, live, false),
            15 => Math.Max(0, factor * 5 + (live ? Bell(11) - 5 : 0)),
            16 => target.MaxHp - target.Hp,
            17 => target.MaxMp - target.Mp,
            21 => blow.CostKind == 1 ? blow.Cost * factor / 10 : 0,
            22 => Landed ? LastDamage * factor / 10 : 0,
            23 => caster?.Shield.Pp ?? 0,
            24 => (int)((uint)(_previous * factor) / 10),
            25 => Physical(r, effect, t, index, live, true),
            26 => target.Risk,
            _ => 0
        });
        // Returns the truncated value that was just stored, so callers and _previous always agree.
        return (short)_previous;
    }
    /// <summary>Scales a value by +5% for the caster's gem and -5% for the target's shield gem.</summary>
    private static int GemScale(ActionRecord record, int value, BattleFighter? caster, BattleFighter target)
        => (short)((short)value * ((100 + (caster != null && caster.Blade.Has(record.CostKind == 1 ? 4 : 3) ? 5 : 0)) - (target.Shield.Has(record.CostKind == 1 ? 8 : 7) ? 5 : 0)) / 100);
    /// <summary>Fixed-circuit physical damage with the true risk scalar, limb/guard/orb math, cover term, and chain-critical draw.</summary>
    private int Physical(BattleResolution r, ActionEffect effect, BattleOutcome target, int index, bool live, bool arts) {
        BattleFighter? caster = r.Caster;
        BattleFighter t = target.Who;
        // Without a caster there is no physical power, so the amount is 0.
        if (caster == null) return 0;
        // Effect type and affinity override the caster's own when nonzero. Effect affinity is
        // stored one higher than the index.
        int type = effect.Type != 0 ? effect.Type : caster.DamageType;
        int affinity = effect.Affinity != 0 ? effect.Affinity - 1 : caster.Affinity;
        int cc = caster.Class & 7, tc = t.Class & 7;
        int power = caster.EffectiveStrength + caster.Accessory.Strength;
        int attack = 0;
        // A drawn blade adds its strength and bonuses, reading the type column by the caster's
        // DamageType even when the effect overrides the type. Remaining Pp adds the phantom share
        // in proportion.
        if (caster.Drawn) { BattleGear g = caster.Blade; power += g.Strength; attack = g.Types[caster.DamageType] + g.Affinities[affinity] + g.Classes[tc] - g.Worn; if (g.MaxPp != 0) attack += g.Pp * _rules.PhantomShare(caster.Category) / g.MaxPp; }
        attack += caster.Accessory.Types[type] + caster.Accessory.Classes[tc] + caster.Accessory.Affinities[affinity];
        // Example: power 80 and attack 40 give 80 * 110 / 100 = 88. Factor 2 then gives 88 * 120 /
        // 100 = 105.
        int total = (short)power * (short)(attack / 4 + 100) / 100;
        total = (total * (effect.Factor * 10 + 100)) / 100;
        // An out-of-range limb uses a fresh BattleLimb, so its columns contribute whatever a new
        // instance holds.
        BattleLimb limb = target.Limb >= 0 && target.Limb < t.Limbs.Count ? t.Limbs[target.Limb] : new BattleLimb();
        BattleGear armour = limb.Armour;
        int targetResist = 100 + limb.Types[type] + limb.Affinities[affinity] + t.Accessory.Types[type] + t.Accessory.Classes[cc] + t.Accessory.Affinities[affinity];
        int armourResist = 100 + armour.Types[type] + armour.Classes[cc] + armour.Affinities[affinity] - armour.Worn / 4;
        int shieldStrength = 0, shieldResist = 100;
        if (t.Drawn) { BattleGear s = t.Shield; shieldStrength = s.Strength; shieldResist = 100 + (s.Types[type] & 0xff) + s.Affinities[affinity] + s.Classes[cc] - s.Worn / 4 + (s.MaxPp != 0 ? s.Pp * 100 / s.MaxPp / 4 : 0); }
        // Defence counts strength above 20 weighted by the target's resistance, plus shield and
        // armour strength weighted by theirs, all divided by risk / 2 + 100. For example, strength
        // 40 with no gear gives 20 * 100 / 100 = 20.
        int guard = (((short)(t.EffectiveStrength + t.Accessory.Strength) - 20) * targetResist + shieldStrength * shieldResist + armour.Strength * armourResist) / (t.Risk / 2 + 100);
        // The difference is truncated to short before gem scaling. Negative results are then
        // floored at zero.
        int damage = GemScale(r.Record, (short)(total - guard), caster, t);
        if (damage < 0) damage = 0;
        // Live runs add 1 to 5, so a live hit that gets this far is at least 1.
        if (live) damage += 1 + Random(5);
        // Arts damage is halved while the caster has status bit 1.
        if (arts && (caster.Status & 2) != 0) damage = (short)damage / 2;
        // Only record ids below 6 can crit, with a chance of risk / 10 + 10 percent. The doubled
        // value is truncated to short.
        if (live && r.Record.Id < 6 && Random(100) < (caster.Risk / 10 + 10)) { damage = unchecked((short)((damage & 0xffff) * 2)); _critical = true; }
        // Gear drift runs only for the first effect on live, non-void targets.
        if (live && index == 0 && !target.Void) {
            int hit = 0, most = 0;
            // Picks the affinity whose combined limb, armour and shield value is strictly highest.
            // Ties keep the lower index, and the pick stays 0 when no value is positive.
            for (int i = 0; i < 7; i++) { int sum = limb.Affinities[i] + armour.Affinities[i] + (t.Drawn ? t.Shield.Affinities[i] : 0); if (sum > most) { most = sum; hit = i; } }
            // Both drift calls take 1-based arguments, where 0 would mean no drift.
            WeaponDrift(r.Record, caster, tc + 1, hit + 1);
            GuardDrift(r.Record, t, cc + 1, affinity + 1, target.Limb);
        }
        return (short)damage;
    }
    /// <summary>Drifts the caster's blade class and affinity; notices use identifier 240.</summary>
    private void WeaponDrift(ActionRecord record, BattleFighter c, int classArg, int affinityArg) {
        // Cost-kind-1 actions and fighters without a blade skip weapon drift.
        if (record.CostKind == 1 || c.Blade.Id == 0) return;
        if (classArg != 0) ClassDrift(c.Blade, classArg - 1, OnGearNotice?.Invoke(c, 240));
        // The record's first effect affinity wins over the passed one. Both become 0-based here.
        int action = record.Effects[0].Affinity != 0 ? record.Effects[0].Affinity - 1 : affinityArg - 1;
        if (affinityArg == 0 || action is < 0 or > 6) return;
        int[] turns = [0, 3, 4, 1, 2, 6, 5];
        // Affinity 0 drifts against columns 1 to 6. Any other affinity uses the turns entry as the
        // drifting column and pairs 0 with itself.
        c.Blade.Drift(true, turns[action], action == 0 ? [1, 2, 3, 4, 5, 6] : [0, action], Random, OnGearNotice?.Invoke(c, 240));
    }
    /// <summary>Drifts one randomly chosen guarding piece; notices use the limb's part, or 241 for the shield.</summary>
    private void GuardDrift(ActionRecord record, BattleFighter c, int classArg, int affinityArg, int limb) {
        var candidates = new List<BattleGear>();
        var hasShield = c.Drawn && c.Shield.Id != 0;
        switch (record.TargetKind) {
            // Spread kinds can drift the drawn shield or any armoured limb. Focused kinds can
            // drift the shield or the struck limb's armour. Single-limb kinds can drift only that
            // armour. Other kinds drift nothing.
            case 1: case 2: case 3: case 4: if (hasShield) candidates.Add(c.Shield); for (int l = 0; l < 6; l++) if (c.Piece(l)) candidates.Add(c.Limbs[l].Armour); break;
            case 5: case 7: case 14: if (hasShield) candidates.Add(c.Shield); if (c.Piece(limb)) candidates.Add(c.Limbs[limb].Armour); break;
            case 6: case 8: case 11: case 12: if (c.Piece(limb)) candidates.Add(c.Limbs[limb].Armour); break;
        }
        if (candidates.Count == 0) return;
        // Exactly one piece is picked uniformly from the pool per call.
        BattleGear piece = candidates[Random(candidates.Count)];
        // The notice id is the owning limb's Part for armour, 0 when no limb owns the piece, or
        // 241 for the shield.
        Action<int, bool> told = OnGearNotice?.Invoke(c, piece != c.Shield ? (c.Limbs.Find(l => l.Armour == piece) is { } owner ? owner.Part : 0) : 241);
        // Magic and Mending pass classArg 0, so they never cause class drift here.
        if (classArg != 0) ClassDrift(piece, classArg - 1, told);
        int action = record.Effects[0].Affinity != 0 ? record.Effects[0].Affinity - 1 : affinityArg - 1;
        if (affinityArg == 0 || action is < 0 or > 6) return;
        int[] turns = [0, 3, 4, 1, 2, 6, 5];
        // Unlike WeaponDrift, the affinity itself is the drifting column, and turns picks the
        // paired one.
        piece.Drift(true, action, action == 0 ? [1, 2, 3, 4, 5, 6] : [0, turns[action]], Random, told);
    }
    /// <summary>Installed non-cost class drift with two adjacent class columns.</summary>
    private void ClassDrift(BattleGear gear, int c, Action<int, bool> told) { if (c is < 0 or > 5) return; gear.Drift(false, c, [(c + 1) % 6, (c + 2) % 6], Random, told); }
    /// <summary>Mind power with target mind guard, true risk scalar, cover term, and chain-critical draw.</summary>
    private int Magic(BattleResolution r, ActionEffect effect, BattleOutcome target, int index, bool live) {
        BattleFighter? caster = r.Caster;
        BattleFighter t = target.Who;
        if (caster == null) return 0;
        // Unlike Physical, the type comes only from the effect, and 0 is passed on as is.
        int type = effect.Type;
        int affinity = effect.Affinity != 0 ? effect.Affinity - 1 : caster.Affinity;
        int power = caster.EffectiveIntelligence + caster.Accessory.Intelligence;
        int attack = 0;
        // A drawn blade adds intelligence and its remaining Pp as a plain percentage, with no
        // phantom share and no class column.
        if (caster.Drawn) { BattleGear g = caster.Blade; power += g.Intelligence; attack = g.Affinities[affinity] - g.Worn + (g.MaxPp != 0 ? g.Pp * 100 / g.MaxPp : 0); }
        attack += caster.Accessory.Types[type] + caster.Accessory.Affinities[affinity];
        int total = (short)power * (short)(attack / 4 + 100) / 100;
        total = (total * (effect.Factor * 10 + 100)) / 100;
        // Magic has no critical, and only the lead effect drifts the target's guard for nonzero
        // affinities.
        int damage = GemScale(r.Record, (short)(total - MindDefence(t, target.Limb, type, affinity, affinity >= 0)), caster, t);
        if (damage < 0) damage = 0;
        if (live) damage += 1 + Random(5);
        if (live && index == 0 && affinity != 0 && !target.Void) GuardDrift(r.Record, t, 0, affinity + 1, target.Limb);
        return (short)damage;
    }
    /// <summary>True heal mind power, no cover, no critical, minimum zero, then heal gem and condition-guard terms.</summary>
    private int Mending(BattleResolution r, ActionEffect effect, BattleOutcome target, int index, bool live) {
        BattleFighter? caster = r.Caster;
        BattleFighter t = target.Who;
        if (caster == null) return 0;
        // Affinity index 0 and a missing affinity both turn affine off, which removes the gear and
        // limb affinity terms.
        int type = effect.Type, raw = effect.Affinity - 1; bool affine = raw != 0;
        int Affinity(int[] values) => affine && raw >= 0 ? values[raw] : 0;
        int power = caster.EffectiveIntelligence + caster.Accessory.Intelligence;
        int attack = 0;
        if (caster.Drawn) { BattleGear g = caster.Blade; power += g.Intelligence; attack = Affinity(g.Affinities) - g.Worn + (g.MaxPp != 0 ? g.Pp * 100 / g.MaxPp : 0); }
        // The accessory's affinity column is still read for index 0, even though affine is off.
        attack += caster.Accessory.Types[type] + (raw >= 0 ? caster.Accessory.Affinities[raw] : 0);
        int total = power * (attack / 4 + 100) / 100;
        total = (total * (effect.Factor * 10 + 100)) / 100;
        int value = GemScale(r.Record, total - MindDefence(t, target.Limb, type, raw, affine), caster, t);
        if (value < 0) value = 0;
        // Live variance can move the heal by up to 5 either way, but never below zero.
        if (live) value = Math.Max(0, value + Bell(11) - 5);
        // Guard drift runs only on the lead effect, live, on non-void targets and when affine is
        // on.
        if (live && index == 0 && affine && !target.Void) GuardDrift(r.Record, t, 0, raw + 1, target.Limb);
        return (short)value;
    }
    /// <summary>
    /// The mind counterpart of the physical guard. It uses intelligence over 20 with limb, armour
    /// and shield rates divided by risk / 2 + 100. Type 0 skips the limb, armour and shield type
    /// columns, but the accessory's type column is still read.
    /// </summary>
    private static int MindDefence(BattleFighter d, int limbIndex, int type, int affinity, bool affine) {
        int Affinity(int[] values) => affine && affinity >= 0 ? values[affinity] : 0;
        BattleLimb limb = limbIndex >= 0 && limbIndex < d.Limbs.Count ? d.Limbs[limbIndex] : new BattleLimb(); BattleGear armour = limb.Armour;
        int target = 100 + (type != 0 ? limb.Types[type] : 0) + Affinity(limb.Affinities) + d.Accessory.Types[type] + (affinity >= 0 ? d.Accessory.Affinities[affinity] : 0);
        int armourRate = 100 + (type != 0 ? armour.Types[type] : 0) + Affinity(armour.Affinities) - armour.Worn / 4;
        int shieldInt = 0, shieldRate = 100;
        if (d.Drawn) { BattleGear s = d.Shield; shieldInt = s.Intelligence; shieldRate = 100 + (type != 0 ? s.Types[type] & 0xff : 0) + Affinity(s.Affinities) - s.Worn / 4 + (s.MaxPp != 0 ? s.Pp * 100 / s.MaxPp / 4 : 0); }
        return (((short)(d.EffectiveIntelligence + d.Accessory.Intelligence) - 20) * target + shieldInt * shieldRate + armour.Intelligence * armourRate) / (d.Risk / 2 + 100);
    }
    /// <summary>Chain-trap formula with 1/2 level and true defence-before-combo branches.</summary>
    public int Trapped(ActionEffect effect, BattleFighter target, int limbIndex, bool live, bool cap) {
        // Example: MaxHp 300, factor 2 and TrapLevel 1 give 30 * 2 + 20 = 80 before defence.
        int impact = (short)(target.MaxHp / 10) * effect.Factor + (TrapLevel + 1) * 10;
        int type = effect.Type;
        int affinity = effect.Affinity - 1;
        // Affinity index 0 is left out for limb, armour and shield, yet the accessory term below
        // takes indices 0 to 7.
        bool specificAffinity = affinity > 0 && affinity < 8;
        BattleLimb limb = limbIndex >= 0 && limbIndex < target.Limbs.Count ? target.Limbs[limbIndex] : new BattleLimb();
        BattleGear armour = limb.Armour;
        int targetResist = 100 + (type != 0 ? limb.Types[type] : 0) + (specificAffinity ? limb.Affinities[affinity] : 0);
        int armourResist = 100 + (type != 0 ? armour.Types[type] : 0) + (specificAffinity ? armour.Affinities[affinity] : 0) - armour.Worn / 4;
        int shieldStrength = 0, shieldResist = 100;
        if (target.Drawn) { BattleGear s = target.Shield; shieldStrength = s.Strength; shieldResist = 100 + (type != 0 ? s.Types[type] & 0xff : 0) + (specificAffinity ? s.Affinities[affinity] : 0) - s.Worn / 4 + (s.MaxPp != 0 ? s.Pp * 100 / s.MaxPp / 4 : 0); }
        targetResist += target.Accessory.Types[type] + (affinity >= 0 && affinity < 8 ? target.Accessory.Affinities[affinity] : 0);
        int defence = (((short)(target.EffectiveStrength + target.Accessory.Strength) - 20) * targetResist + shieldStrength * shieldResist + armour.Strength * armourResist) / (target.Risk / 2 + 100);
        // The capped form keeps the target at 1 HP. For example, a result of 70 against 50 HP
        // becomes 49.
        int result = Math.Max(0, impact - defence); if (live) result = Math.Max(0, result + Bell(11) - 5); if (cap && result >= target.Hp) result = target.Hp - 1;
        return result;
    }
    /// <summary>True after-damage structural settlement from the post-first damaged limb.</summary>
    private void Settle(BattleOutcome t, BattleFighter ashley) {
        BattleFighter c = t.Who;
        // Predicts a limb's HP after this outcome. Mode 2 adds the limb amount, modes 1 and 3
        // subtract it, and limbs outside 0 to 5 or the list read 0.
        int After(int limb) => limb is < 0 || limb >= c.Limbs.Count || limb >= 6 ? 0 : t.HpMode switch { 2 => c.Limbs[limb].Hp + t.LimbHp[limb], 1 or 3 => c.Limbs[limb].Hp - t.LimbHp[limb], _ => c.Limbs[limb].Hp };
        if (t.Void || c.Object) return;
        // A listed limb index of 0 counts as absent, so only nonzero entries are tested.
        if (c.SlowingLimbs is { } pair && (pair.Left | pair.Right) != 0) {
            bool crippled = pair.Left != 0 && After(pair.Left) >= 2 || pair.Right != 0 && !(After(pair.Right) < 2);
            // The flag is true when a listed limb keeps at least 2 HP. Status 4 is afflicted when
            // bit 16 is clear and the flag is false, and cured when bit 16 is set and the flag is
            // true.
            if ((c.Status & 16) == 0 && !crippled) Afflict(t, 4); else if ((c.Status & 16) != 0 && crippled) Cure(t, 4);
        }
        // Per-limb crippling is tracked for ashley only.
        if (c != ashley) return;
        // For limbs 0 to 3, a present crippled bit is cured once the limb keeps 2 HP, and an
        // absent one is afflicted when it drops below 2.
        for (int limb = 0; limb < 4; limb++) { int bit = _rules.CrippledBit(limb); if ((c.Status >> bit & 1) != 0) { if (After(limb) >= 2) Cure(t, bit); } else if (After(limb) < 2) Afflict(t, bit); }
    }
    /// <summary>Grades ability timing against <c>window = max(2, 10 - chain / 3)</c>.</summary>
    public static (int Window, int Grade) GradeAbilityTiming(int ticks, int chain) { int window = Math.Max(2, 10 - chain / 3); return (window, ticks <= -window ? 0 : ticks <= 0 ? 1 : ticks <= window ? 2 : ticks <= window * 2 ? 3 : 4); }
    /// <summary>True seal-ability break chance: <c>min(100,(risk+150)*100/256)+20</c>.</summary>
    public bool Unseals(BattleFighter caster) => Random(100) < Math.Min(100, (caster.Risk + 150) * 100 / 256) + 20;
    /// <summary>Checks and optionally pays an action's cost; a risk cost saturates instead of failing, and ten or more exchanges raise it.</summary>
    public bool Pay(ActionRecord record, BattleFighter c, bool apply) {
        int kind = record.CostKind, cost = record.Cost;
        // Cost kind 6 takes the fighter's own cost kind and amount.
        if (kind == 6) { (kind, cost) = (c.CostKind, c.Cost); }
        int current;
        int action = record.Id;
        // Risk-cost actions 22 to 39 grow with exchanges. For example, 10 exchanges add 10, and 15
        // add 22.
        if (action >= 22 && action <= 39 && kind == 2 && Exchanges >= 10) cost += Exchanges * Exchanges / 10;
        switch (kind) {
            case 1: current = c.Mp; break;
            case 2: current = 100 - c.Risk; break;
            // The cost is raised by one only for the check, so HP must exceed the cost. For
            // example, 10 HP cannot pay 10.
            case 3: current = c.Hp; cost++; break;
            case 4: current = c.Blade.Pp; break;
            // Other cost kinds are free and always succeed.
            default: return true;
        }
        // Shortfalls fail, except for risk, which is clamped to 100 and counts as paid.
        if (current < cost) { if (kind != 2) return false; if (apply) c.Risk = 100; return true; }
        if (!apply) return true;
        switch (kind) {
            case 1: c.Mp = current - cost; break;
            case 2: c.Risk = 100 - (current - cost); break;
            // Subtracts the unraised cost, so the fighter keeps at least 1 HP.
            case 3: c.Hp = current - (cost - 1); break;
            case 4: c.Blade.Lose(cost); break;
        }
        return true;
    }
}
