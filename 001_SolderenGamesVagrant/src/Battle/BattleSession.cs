using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Solderen.Games.Vagrant.Field;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Battle;

/// <summary>
/// The battle core beside the field: the phase and frame clocks, the strike and cast frames, the
/// ability window, the target sphere and how an outcome lands on a fighter. The sums themselves are
/// BattleResolver's, the recovery and status ticks BattleFighter's and the target scans
/// BattleTargeting's; the session decides when they run. Presentation goes through the callbacks
/// and the IBattleHost that the controller hands in.
/// </summary>
public sealed class BattleSession
{
    /// <summary>Free is the default, so a new session starts free.</summary>
    public BattlePhase Phase;
    /// <summary>Countdown of the running phase, one per tick.</summary>
    public int Frames;
    /// <summary>Ticks run outside the sphere; the highlight pulse reads it.</summary>
    public int TickCount { get; private set; }
    /// <summary>Whether Ashley's weapon is out.</summary>
    public bool Drawn;
    /// <summary>Ticks left of Ashley's stagger after a blow.</summary>
    public int Stagger;
    /// <summary>Ticks the range is still shown after a sphere found nothing in reach.</summary>
    public int EmptySphere;
    /// <summary>Whether an action was running on the last tick.</summary>
    public bool WasActing;
    /// <summary>Targetable hostiles counted on the last tick nothing acted; none counted yet at first, so the first tick plans.</summary>
    public int HostileCount = -1;
    // Ticks since the sphere opened, 0 outside it.
    private int _sphereUp;
    // Half-frames gathered toward the next clock step.
    private int _blanks;

    public bool GameOver => Phase == BattlePhase.Over;
    public bool Paused => Phase == BattlePhase.Sphere;
    /// <summary>Anything but the free phase, or a stagger still running, keeps the field waiting.</summary>
    public bool Busy => Phase != BattlePhase.Free || Stagger > 0;

    /// <summary>
    /// Ashley's weapon shows after frame 40 of the 45 counting down while drawing, and stays until
    /// frame 35 while sheathing; otherwise it follows Drawn.
    /// </summary>
    public bool AshleyWeaponVisible => Phase switch
    {
        BattlePhase.Drawing => Frames < 40,
        BattlePhase.Sheathing => Frames > 35,
        _ => Drawn,
    };

    /// <summary>One battle tick. The host does each step; the session keeps their order.</summary>
    public void Step(Func<string, bool> pressed, IBattleHost host)
    {
        BattleFighter ashley = host.Ashley;
        if (ashley == null) return;
        host.StepNumbers();
        // Stagger counts down once per tick and stops at zero.
        if (Stagger > 0) Stagger--;
        // The clocks open the sphere only while Ashley is free, drawn, not paralysed and pressing
        // circle.
        host.StepClocks(Phase == BattlePhase.Free && Drawn && !ashley.Has(BattleStatus.Paralysis) && pressed("ps_circle"));
        switch (Phase)
        {
            case BattlePhase.Free:
                // The range is hidden on the tick the empty-sphere countdown reaches zero.
                if (EmptySphere > 0 && --EmptySphere == 0) host.ShowRange(false);
                if (ashley.Has(BattleStatus.Paralysis)) break;
                // Circle draws when sheathed and opens the sphere when drawn; cross only sheathes.
                if (pressed("ps_circle"))
                {
                    if (!Drawn) host.BeginDrawOrSheathe(BattlePhase.Drawing);
                    else host.OpenSphere();
                }
                else if (Drawn && pressed("ps_cross")) host.BeginDrawOrSheathe(BattlePhase.Sheathing);
                break;
            case BattlePhase.Drawing:
            case BattlePhase.Sheathing:
                // The phase ends early once Ashley's clip stops, so a short clip never holds her
                // for all 45 frames.
                if (--Frames <= 0 || !host.AshleyAnimWaiting)
                {
                    Drawn = Phase == BattlePhase.Drawing;
                    ashley.Drawn = Drawn;
                    ashley.Set = Drawn ? ashley.BattleSet : "base";
                    host.SetAshleyAnimationSet(ashley.Set);
                    Phase = BattlePhase.Free;
                }
                break;
            case BattlePhase.Sphere:
                host.StepSphere();
                host.PulseHighlight();
                break;
            case BattlePhase.Striking:
                host.StepStrike();
                break;
            case BattlePhase.Dying:
                if (--Frames <= 0) Phase = BattlePhase.Over;
                break;
            case BattlePhase.Casting:
                host.StepCast();
                break;
        }
        bool moving = Phase is BattlePhase.Free or BattlePhase.Drawing or BattlePhase.Sheathing;
        if (moving && !ashley.Dead) host.EmbodyEnemies();
        bool acting = Phase is BattlePhase.Striking or BattlePhase.Casting || host.EnemyCastOrReleaseActive;
        int count = host.TargetableHostileCount;
        // Plans are made again once when an action ends, or when the number of targets changes
        // while nothing acts.
        if (!acting && WasActing) host.OnActionEnded();
        else if (!acting && count != HostileCount) host.Replan();
        WasActing = acting;
        // The count is held during an action, so a fighter lost mid-action replans after it.
        if (!acting) HostileCount = count;
        host.StepBalloons(Phase == BattlePhase.Sphere);
        if (Phase is BattlePhase.Free or BattlePhase.Drawing or BattlePhase.Sheathing) host.StepEnemiesAndCast();
        host.StepEnemyRelease();
        host.StepRange();
        host.ShowWeapons();
        host.ShowStatus();
        host.StepActing();
    }

    /// <summary>
    /// The act clock while the sphere is open, the battle clock with recovery and status ticks
    /// otherwise. Both advance in frame-step chunks: two half-frames a tick.
    /// </summary>
    public void StepClocks(bool opening, bool hold, int frameStep, ref int act, ref int battle, ref int mend,
        BattleFighter ashley, IEnumerable<BattleFighter> combatants, IBattleRules rules,
        Func<int, int> random, Func<int, int> bell, Action<BattleFighter, int> harm, Action<BattleFighter> die)
    {
        if (Phase != BattlePhase.Sphere) TickCount++;
        // The act clock restarts on the sphere's first tick and runs from its second.
        if (Phase == BattlePhase.Sphere)
        {
            if (++_sphereUp == 1) act = 0;
        }
        else _sphereUp = 0;
        _blanks += 2;
        if (_blanks < frameStep) return;
        _blanks = 0;
        // The tick that opens the sphere counts but runs nothing.
        if (opening) return;
        if (Phase == BattlePhase.Sphere)
        {
            if (_sphereUp < 2) return;
            // Status bit 3 charges one risk each time the act clock passes zero, up to 100.
            if (ashley != null && (ashley.Status & 8u) != 0 && act == 0 && ashley.Risk < 100) ashley.Risk++;
            act = (act + frameStep) % 30;
            return;
        }
        // Strikes, casts and effects in flight hold the battle clock.
        if (hold || ashley == null || ashley.Dead) return;
        // A copy, because a death can change the table.
        foreach (BattleFighter c in new List<BattleFighter>(combatants))
        {
            c.StepRecovery(battle, mend, ReferenceEquals(c, ashley) ? Drawn : c.Drawn, ReferenceEquals(c, ashley),
                rules, random, bell, out int poison, out bool died);
            if (poison > 0) harm(c, poison);
            if (died) die(c);
        }
        // 720 is a common multiple of every recovery period, so the schedules stay in step across
        // the wrap. The limb being mended moves on each time the clock lands on a multiple of 240.
        battle = (battle + frameStep) % 720;
        if (battle % 240 == 0) mend = (mend + 1) % 6;
    }

    /// <summary>
    /// Lays one outcome onto its fighter: HP through strike (which numbers and flinches), MP, risk,
    /// stats, gear, then the status bits, cleared before set.
    /// </summary>
    public static void ApplyOutcome(BattleOutcome t, IBattleRules rules, BattleFighter ashley, int action, bool flinch, bool front,
        Action<BattleFighter, int, bool, bool> strike, Action<BattleFighter, string> number,
        Action<BattleFighter> breakCrate, Action<int, int> grow)
    {
        if (t.Void) return;
        BattleFighter c = t.Who;
        if (c.Cube)
        {
            // A crate takes no numbers: any hurt breaks it and healing is ignored.
            if (t.HpMode is 1 or 3)
            {
                c.Hp = 0;
                breakCrate(c);
            }
            return;
        }
        if (t.Kind == BattleOutcome.Miss)
        {
            number(c, "Miss");
            return;
        }
        switch (t.HpMode)
        {
            case 2:
                // The shown heal is capped at what is missing.
                number(c, "+" + Math.Min(t.Hp, c.MaxHp - c.Hp));
                c.Hp = Math.Min(c.MaxHp, c.Hp + t.Hp);
                for (int i = 0; i < 6 && i < c.Limbs.Count; i++)
                    c.Limbs[i].Hp = Math.Clamp(c.Limbs[i].Hp + t.LimbHp[i], 0, c.Limbs[i].MaxHp);
                break;
            case 1:
            case 3:
                for (int i = 0; i < 6 && i < c.Limbs.Count; i++)
                {
                    c.Limbs[i].Hp = Math.Max(0, c.Limbs[i].Hp - t.LimbHp[i]);
                    c.Limbs[i].Armour.Wear(t.LimbWear[i]);
                }
                // The killer is recorded only when this blow takes a living fighter to zero.
                if (c.Hp > 0 && c.Hp <= t.Hp) c.FelledBy = action;
                strike(c, t.Hp, flinch, front);
                break;
        }
        switch (t.MpMode)
        {
            case 1: c.Mp = Math.Max(0, c.Mp - t.Mp); break;
            case 2: c.Mp = Math.Min(c.MaxMp, c.Mp + t.Mp); break;
        }
        if (t.RiskMode == 2) c.Risk = Math.Max(0, c.Risk - t.Risk);
        // Strength, intelligence and agility move either way; the maxima only grow. Ashley's stats
        // are grown by the host, which keeps them.
        (int value, int mode)[] stats = [(t.Strength, t.StrengthMode), (t.Intelligence, t.IntelligenceMode),
            (t.Agility, t.AgilityMode), (t.MaxHp, t.MaxHpMode), (t.MaxMp, t.MaxMpMode)];
        for (int which = 0; which < stats.Length; which++)
        {
            var (value, mode) = stats[which];
            if (mode == 0 || which >= 3 && mode != 2) continue;
            int by = mode == 2 ? value : -value;
            if (ReferenceEquals(c, ashley)) { grow(which, by); continue; }
            switch (which)
            {
                case 0: c.Strength = Math.Clamp(c.Strength + by, 0, 999); break;
                case 1: c.Intelligence = Math.Clamp(c.Intelligence + by, 0, 999); break;
                case 2: c.Agility = Math.Clamp(c.Agility + by, 0, 999); break;
                case 3: c.MaxHp = Math.Min(999, c.MaxHp + by); break;
                case 4: c.MaxMp = Math.Min(999, c.MaxMp + by); break;
            }
        }
        if (t.BladeDpMode == 2) c.Blade.Mend(t.BladeDp);
        if (t.BladePpMode == 2) c.Blade.Gain(t.BladePp);
        else if (t.BladePpMode == 1) c.Blade.Lose(t.BladePp);
        if (t.WearMode == 1)
        {
            c.Shield.Wear(t.Wear);
            if (t.Limb >= 0 && t.Limb < c.Limbs.Count) c.Limbs[t.Limb].Armour.Wear(t.Wear);
        }
        if (t.ShieldPpMode == 1) c.Shield.Lose(t.ShieldPp);
        // Cleared bits go before set ones on the same fighter.
        for (int bit = 0; bit < 32; bit++) if ((t.Clear >> bit & 1) != 0) c.ClearStatus(bit, rules);
        for (int bit = 0; bit < 32; bit++) if ((t.Set >> bit & 1) != 0) c.SetStatus(bit, rules);
    }

    /// <summary>
    /// Lays a cast's resolution: the caster's own part, then each target until Ashley falls. Only
    /// Ashley's risk, health or borrowed-cost actions credit the kill to the action.
    /// </summary>
    public static void ApplyRelease(BattleResolution r, BattleFighter ashley, Action<BattleOutcome, int> apply)
    {
        int killer = r.Caster != null && ReferenceEquals(r.Caster, ashley) && r.Record.CostKind is 2 or 3 or 6 ? r.Record.Id : -1;
        if (r.Self is { Nothing: false } own) apply(own, killer);
        foreach (BattleOutcome entry in r.Targets)
        {
            apply(entry, killer);
            if (ashley is { Dead: true }) return;
        }
    }

    /// <summary>
    /// The swing's motion by the aim's pitch in 4096ths of a turn, Y negated so a point above the
    /// swing's origin (150 over the feet) is positive: below -228 low, 172 or more high, else level.
    /// </summary>
    public static int StrikePitchAnimation(Vector3 aim, Vector3 position, int low, int level, int high)
    {
        Vector3 d = aim - (position + new Vector3(0, -150, 0));
        float pitch = MathF.Atan2(-d.Y, MathF.Sqrt(d.X * d.X + d.Z * d.Z)) * 4096f / MathF.Tau;
        return pitch < -228f ? low : pitch >= 172f ? high : level;
    }

    /// <summary>An art's clip: "art{category}{art}_{0 low, 1 level, 2 high}" by the aim's pitch.</summary>
    public static string ArtClipName(int category, int art, Vector3 aim, Vector3 position)
        => $"art{category:X}{art}_{StrikePitchAnimation(aim, position, 0, 1, 2)}";

    /// <summary>
    /// Reads a clip's event records [frame, kind, id] into the swing's sound cues and returns the
    /// frame the blow lands on, both counted down from the clip's end. Without a land record (kind
    /// 2) the blow lands half way. A swing sound (id 88) takes the drawn weapon's category sound.
    /// </summary>
    public static int ParseStrikeCues(JsonArray events, int frames, int latest, BattleFighter attacker, int[] swingSounds,
        List<(int, string)> cues)
    {
        int landAt = frames / 2;
        cues.Clear();
        if (events == null) return landAt;
        foreach (JsonNode node in events)
        {
            if (node is not JsonArray record || record.Count < 2) continue;
            int frame = record[0]?.GetValue<int>() ?? 0;
            int kind = record[1]?.GetValue<int>() ?? 0;
            // The land frame is kept inside the countdown even where the record lies past the clip.
            if (kind == 2) landAt = Math.Clamp(frames - frame, 0, frames - latest);
            if (kind is not (4 or 5) || record.Count <= 2) continue;
            int id = record[2]?.GetValue<int>() ?? 0;
            if (id == 88)
            {
                // Sheathed, the swing sounds as category 0; a category past the table plays none.
                int category = attacker.Drawn ? attacker.Category : 0;
                id = swingSounds != null && category < swingSounds.Length ? swingSounds[category] : 0;
            }
            if (id > 0) cues.Add((frames - frame, $"effect_{id}_p128"));
        }
        return landAt;
    }

    /// <summary>
    /// One tick of a strike: its sound cues, the landing, the ability window, then the end. A
    /// strike that lost either end is dropped.
    /// </summary>
    public void StepStrikeFrame(bool live, List<(int, string)> cues, ref bool struck, int landAt,
        Action<string> sound, Action land, Func<bool> abilities, Action finish)
    {
        if (!live)
        {
            Phase = BattlePhase.Free;
            return;
        }
        Frames--;
        for (int i = cues.Count - 1; i >= 0; i--)
        {
            if (Frames > cues[i].Item1) continue;
            sound(cues[i].Item2);
            cues.RemoveAt(i);
        }
        if (!struck && Frames <= landAt)
        {
            struck = true;
            land();
            // What the blow applied can change the phase; then the strike is no longer running.
            if (Phase != BattlePhase.Striking) return;
        }
        // An open ability window holds the swing.
        if (abilities()) return;
        if (Frames > 0) return;
        finish();
        Phase = BattlePhase.Free;
    }

    /// <summary>
    /// Where a blow lands: the hit effect plays and the outcome applies, the attacker's own part
    /// first. The resolver keeps the blow's action, affinity, damage and whether it landed for the
    /// abilities that follow.
    /// </summary>
    public static void LandBlow(BattleResolution blow, BattleResolver resolver, BattleFighter attacker, BattleFighter ashley,
        Func<BattleFighter, Vector3> position, Func<BattleFighter, float> facing,
        Action<int, BattleFighter, BattleFighter, int> playResident, Action<BattleFighter> breakCrate,
        Action<BattleFighter, string> number, Action<BattleOutcome, int, bool> apply,
        Action<BattleFighter> struck, Action staggerAshley)
    {
        if (blow == null || blow.Targets.Count == 0) return;
        BattleOutcome outcome = blow.Targets[0];
        // The line of fire may have turned the blow onto someone else.
        BattleFighter target = outcome.Who;
        target.Engaged = true;
        if (outcome.Void)
        {
            playResident(39, attacker, target, -1);
            return;
        }
        if (target.Cube)
        {
            playResident(1, attacker, target, -1);
            // Any blow but a miss breaks the crate.
            if (outcome.Kind != BattleOutcome.Miss)
            {
                target.Hp = 0;
                breakCrate(target);
            }
            return;
        }
        int limb = outcome.Limb;
        var effect = blow.Record.Effects[0];
        resolver.BlowAction = blow.Record.Id;
        resolver.BlowAffinity = effect.Affinity != 0 ? effect.Affinity - 1 : attacker.Affinity;
        resolver.Landed = false;
        int bone = limb >= 0 && limb < target.Limbs.Count ? target.Limbs[limb].Bone : -1;
        if (outcome.Kind == BattleOutcome.Miss)
        {
            number(target, "Miss");
            playResident(39, attacker, target, bone);
            return;
        }
        playResident(1, attacker, target, bone);
        // Only HP modes 1 and 3 count as damage dealt.
        resolver.LastDamage = outcome.HpMode is 1 or 3 ? outcome.Hp : 0;
        struck(target);
        resolver.Landed = true;
        // The blow comes from the front when the attacker stands in the half-plane the target
        // faces, side-on included. Facing is in 4096ths of a turn: 0 looks along -Z, 1024 along -X.
        Vector3 offset = position(attacker) - position(target);
        float radians = facing(target) * MathF.Tau / 4096f;
        bool front = -MathF.Sin(radians) * offset.X - MathF.Cos(radians) * offset.Z >= 0f;
        if (blow.Self is { Nothing: false } self) apply(self, -1, true);
        apply(outcome, ReferenceEquals(attacker, ashley) ? blow.Record.Id : -1, front);
        if (target.Hp == 0) return;
        if (ReferenceEquals(target, ashley)) staggerAshley();
        // A blow only lengthens the target's timer, to at least 30.
        target.Timer = Math.Max(target.Timer, 30);
    }

    /// <summary>
    /// The chain and defense window around a landing. Ashley's chain needs a living victim and a
    /// blow still in flight or landed; her defense needs her to be the victim. One press a link:
    /// graded by BattleResolver.GradeAbilityTiming, only grade 2 fires, and never the button of the
    /// link before. Returns true while the swing must wait for a press.
    /// </summary>
    public static bool StepAbilityWindow(BattleFighter attacker, BattleFighter victim, BattleFighter ashley, bool struck,
        bool landed, BattleResolution blow, int[] chainSlots, int[] defenseSlots, int frames,
        ref int landAt, ref int chain, ref int lastButton, ref bool attempted, ref int lastGrade, ref int grades,
        Func<string, bool> pressed, Func<int> icon, Action<int> cue, Action<int, int> timing,
        Action<int, bool> useAbility, Action<bool> countAbilityPoint, Action<int> chains)
    {
        if (attacker == null || victim == null || ashley == null) return false;
        // A missed blow closes the chain once it has landed.
        bool chaining = ReferenceEquals(attacker, ashley) && !victim.Dead && victim.Hp > 0
            && (blow != null || landed) && Array.Exists(chainSlots, slot => slot != 0);
        bool defending = ReferenceEquals(victim, ashley) && Array.Exists(defenseSlots, slot => slot != 0);
        if (!chaining && !defending) return false;
        // Half-frames from the landing: the cue shows one frame before it.
        int ticks = (landAt - frames) * 2;
        var (window, _) = BattleResolver.GradeAbilityTiming(ticks, chain);
        if (ticks == -2) cue(window);
        if (!attempted)
        {
            int[] slots = chaining ? chainSlots : defenseSlots;
            for (int slot = 0; slot < 3; slot++)
            {
                if (slots[slot] == 0 || !pressed(AbilitiesMenuState.SlotButtons[slot])) continue;
                attempted = true;
                int grade = BattleResolver.GradeAbilityTiming(ticks, chain).Grade;
                lastGrade = grade;
                grades++;
                timing(grade, icon());
                if (grade != 2 || slot == lastButton) break;
                lastButton = slot;
                useAbility(slots[slot], chaining);
                countAbilityPoint(chaining);
                // A chain link re-arms the press and moves the landing four frames on, so the next
                // link can be tried in the same exchange.
                if (chaining)
                {
                    chain++;
                    chains(chain);
                    attempted = false;
                    landAt = frames - 4;
                }
                break;
            }
        }
        // The swing holds while no press was made since the landing and the window is still open.
        return !attempted && struck && (landAt - frames) * 2 <= window * 2;
    }

    /// <summary>
    /// Runs one chain or defense ability: a chain strikes the last struck fighter on the victim's
    /// limb, a defense answers the attacker. The ability's visual plays first. Returns the visual,
    /// 0 when it is unknown.
    /// </summary>
    public static int ExecuteAbility(FieldContent content, BattleResolver resolver, int id, bool chain, BattleFighter ashley,
        BattleFighter lastStruck, BattleFighter attacker, int victimLimb,
        Func<int, BattleFighter, BattleFighter, int, BattleResolution> resolve,
        Action<BattleOutcome, int, bool> apply, Action<int> maxChain, Action<int> play)
    {
        if (ashley == null || lastStruck == null) return 0;
        if (content.Data("abilities")?[id.ToString()] is not JsonObject ability || ability.Count == 0) return 0;
        BattleFighter source = chain ? lastStruck : attacker;
        if (source == null) return 0;
        int visual = ability["visual"]?.GetValue<int>() ?? 0;
        if (visual > 0) play(visual);
        if (chain)
        {
            resolver.Links++;
            maxChain(resolver.Links);
        }
        resolver.Exchanges++;
        BattleResolution resolution = resolve(id, ashley, source, chain ? victimLimb : source.Struck);
        if (resolution.Self is { Nothing: false } self) apply(self, -1, true);
        foreach (BattleOutcome entry in resolution.Targets)
        {
            // Only a chain's damage is kept for the links that reckon from it.
            if (chain && entry.HpMode is 1 or 3 && entry.Hp > 0) resolver.LastDamage = entry.Hp;
            // A miss is resolved but never applied.
            if (entry.Kind != BattleOutcome.Miss) apply(entry, chain ? id : -1, false);
        }
        return visual;
    }

    /// <summary>
    /// Puts the learned chain (22-39) and defense (40-53) abilities into free slots, in the order
    /// learned, after emptying slots whose ability is no longer learned.
    /// </summary>
    public static void AssignAbilities(IEnumerable<int> learned, int[] chainSlots, int[] defenseSlots)
    {
        var known = new List<int>(learned);
        foreach (var (slots, low, high) in new[] { (chainSlots, 22, 39), (defenseSlots, 40, 53) })
        {
            for (int i = 0; i < 3; i++) if (!known.Contains(slots[i])) slots[i] = 0;
            foreach (int action in known)
            {
                if (action < low || action > high || Array.IndexOf(slots, action) >= 0) continue;
                int empty = Array.IndexOf(slots, 0);
                if (empty < 0) break;
                slots[empty] = action;
            }
        }
    }

    /// <summary>A spell or art's definition from the spell table, null when it has none.</summary>
    public static JsonObject SpellDefinition(FieldContent content, int id)
        => (content.Data("spells")?["actions"] as JsonObject)?[id.ToString()] as JsonObject;

    /// <summary>Why an art cannot start now, or null. An art needs HP above its cost.</summary>
    public static string ValidateArt(BattleFighter ashley, bool enemyActing, bool drawn, BattlePhase phase, JsonObject art)
    {
        if (ashley == null || phase != BattlePhase.Free || enemyActing) return "Not now.";
        if (!drawn) return "Draw your weapon first.";
        if (art == null || art.Count == 0) return "That art is not known here.";
        if (ashley.Hp <= (art["cost"]?.GetValue<int>() ?? 0)) return "Not enough HP.";
        return null;
    }

    /// <summary>Why a spell cannot be cast now, or null.</summary>
    public static string ValidateCast(BattleFighter ashley, bool enemyActing, BattlePhase phase, JsonObject spell)
    {
        if (ashley == null || phase != BattlePhase.Free || enemyActing) return "Not now.";
        if (spell == null || spell.Count == 0) return "That spell is not known here.";
        if (ashley.Mp < (spell["cost"]?.GetValue<int>() ?? 0)) return "Not enough MP.";
        if (ashley.Has(BattleStatus.Silence)) return "Ashley is silenced.";
        if (ashley.Has(BattleStatus.Paralysis)) return "Ashley is paralysed.";
        return null;
    }

    /// <summary>
    /// The nearest fighter the art can take inside Ashley's sphere, with its first limb that has
    /// HP; null when none. Ashley herself is one of the fighters the art's sides may take.
    /// </summary>
    public static (T, int)? FindNearestArtTarget<T>(Vector3 from, int sides, IEnumerable<T> combatants,
        Func<T, bool> visible, Func<T, bool> inSphere, Func<T, Vector3> position) where T : BattleFighter
    {
        (T who, int limb)? best = null;
        float nearest = float.MaxValue;
        foreach (T c in combatants)
        {
            if (!BattleTargeting.Takes(c, sides, visible(c)) || !inSphere(c)) continue;
            float distance = Vector3.Distance(position(c), from);
            if (best != null && distance >= nearest) continue;
            nearest = distance;
            best = (c, c.Limbs.FindIndex(limb => limb.MaxHp > 0));
        }
        return best;
    }

    /// <summary>Scan hits grouped by fighter, one entry each with its limbs, in the order first met.</summary>
    public static List<(T actor, List<int> limbs)> GroupCandidates<T>(List<(T, int)> found) where T : BattleFighter
    {
        var grouped = new List<(T actor, List<int> limbs)>();
        foreach (var (who, limb) in found)
        {
            int index = grouped.FindIndex(g => ReferenceEquals(g.actor, who));
            if (index < 0) grouped.Add((who, [limb]));
            else grouped[index].limbs.Add(limb);
        }
        return grouped;
    }

    /// <summary>
    /// The sphere's targets: each fighter the attack can take with its limbs in reach (the body,
    /// -1, only for a fighter with no limb to aim at), then the crates in reach.
    /// </summary>
    public static void GatherAttackSphereTargets<T>(T ashley, int sides, IEnumerable<T> combatants, Func<T, bool> visible,
        Func<T, int, Vector3> aim, Func<Vector3, bool> reaches, Func<T, bool> inSphere, List<(T, Vector3)> crates,
        List<(T actor, List<int> limbs)> targets) where T : BattleFighter
    {
        targets.Clear();
        foreach (T c in combatants)
        {
            if (ReferenceEquals(c, ashley) || !BattleTargeting.Takes(c, sides, visible(c))) continue;
            var limbs = new List<int>();
            bool any = false;
            for (int i = 0; i < c.Limbs.Count; i++)
            {
                if (c.Limbs[i].MaxHp <= 0) continue;
                any = true;
                if (reaches(aim(c, i))) limbs.Add(i);
            }
            if (!any && inSphere(c)) limbs.Add(-1);
            if (limbs.Count > 0) targets.Add((c, limbs));
        }
        foreach (var (crate, centre) in crates)
            if (reaches(centre)) targets.Add((crate, [-1]));
    }

    /// <summary>
    /// Left and right step through the targets, down and up through the parts; moving to another
    /// target starts at its first part. An aimed shot with a single target keeps its part. True
    /// when the choice changed.
    /// </summary>
    public static bool StepSphereNavigation(Func<string, bool> pressed, int count, Func<int, int> parts, ref int target, ref int part,
        bool aimed = false)
    {
        if (count == 0) return false;
        int before = target, partBefore = part;
        bool across = !aimed || count > 1;
        if (across && pressed("ps_right")) { target = (target + 1) % count; part = 0; }
        if (across && pressed("ps_left")) { target = (target + count - 1) % count; part = 0; }
        int n = parts(target);
        if (n > 0 && pressed("ps_down")) part = (part + 1) % n;
        if (n > 0 && pressed("ps_up")) part = (part + n - 1) % n;
        return target != before || part != partBefore;
    }

    /// <summary>The range shown while aiming: three components in 32-unit steps, null without them.</summary>
    public static Vector3? RangeRadii(JsonObject action)
        => action?["range"] is JsonArray range && range.Count >= 3
            ? new Vector3(range[0].GetValue<int>(), range[1].GetValue<int>(), range[2].GetValue<int>()) * 32f
            : null;

    /// <summary>The spell's affinity, read from its first effect; null without a spell.</summary>
    public static int? SpellAffinity(JsonObject spell)
    {
        if (spell == null) return null;
        if (spell["effects"] is JsonArray effects && effects.Count > 0 && effects[0] is JsonObject first)
            return Math.Max(0, (first["affinity"]?.GetValue<int>() ?? 0) - 1);
        return 0;
    }

    /// <summary>A previewed spell's HP change and hit chance; a spell that moves no HP shows the target's HP.</summary>
    public static (int chance, int damage) SpellReadout(BattleResolution preview, int hp)
    {
        BattleOutcome t = preview.Targets[0];
        return (t.Chance, t.HpMode is 1 or 2 or 3 ? t.Hp : hp);
    }

    /// <summary>
    /// The camera for a cast: the middle of the two bodies (90 over their feet) and the action's
    /// camera view; view 1 falls back to 0 when they stand 449 or more apart.
    /// </summary>
    public static (Vector3, int) CameraHoldTarget(Vector3 caster, Vector3 target, JsonObject action, float height)
    {
        int view = action?["camera"]?.GetValue<int>() ?? 0;
        Vector3 from = caster - new Vector3(0, height, 0), to = target - new Vector3(0, height, 0);
        if (view == 1 && Vector3.Distance(from, to) >= 449) view = 0;
        return ((from + to) / 2, view);
    }

    /// <summary>
    /// One tick of a cast after the camera settled: the landing releases the resolution, the
    /// chant's end poses and plays the effect (pose returns false when an item took over), and once
    /// the effect is done the cast finishes.
    /// </summary>
    public void StepCastFrame(bool busy, bool lands, Func<bool> ashleyDead, ref bool landing, ref bool released,
        Action release, Func<bool> pose, Action finish)
    {
        if (landing && lands)
        {
            landing = false;
            release();
            // A landing that killed Ashley leaves the rest to the dying phase.
            if (ashleyDead()) return;
        }
        if (--Frames > 0) return;
        if (!released)
        {
            released = true;
            if (pose()) landing = true;
            return;
        }
        if (busy || landing) return;
        finish();
        Phase = BattlePhase.Free;
    }

    /// <summary>
    /// The system box caption, the part lists either side of Ashley, and where the sphere aims and
    /// lights, for the chosen target. Null without the battle text.
    /// </summary>
    public static BattleTargetReadout BuildTargetReadout(FieldContent content, BattleFighter ashley, BattleFighter who,
        List<int> limbs, int part, List<(BattleFighter, List<int>)> candidates, bool aimed, int aimAction,
        int? spellColour, (int, int)? spellReadout, (int, int)? oneOnOne, Func<BattleFighter, bool> leftOf)
    {
        if (content.Data("battle_text") is not JsonObject text) return null;
        int limb = limbs[part];
        JsonObject Entry(string key) => text[key] as JsonObject;
        string whole = (text["whole_target"]?.GetValue<string>() ?? "#TARGET").TrimStart('#');
        if (aimed)
        {
            // The shot's own caption: the item's chance, or the spell's reading, on the whole
            // target.
            string third = spellReadout is var (chance, damage)
                ? Fill(Entry("hit_points"), null, [damage, chance])
                : Fill(Entry("item_chance"), null, [0, 100]);
            string caption = Fill(Entry("target"), [who.Name, third, Loop(text, "kinds", 1), "",
                spellColour is { } colour ? Loop(text, "affinities", colour) : "",
                spellColour != null ? Loop(text, "classes", who.Class & 7) : ""]).Trim(' ');
            // A shot that takes limbs aims at the chosen limb; any other aims at the whole figure
            // (-1, lit as -2).
            bool limbwise = aimAction != 0 && content.TargetKind(content.Action(aimAction).TargetKind).Item3;
            return new(caption, [whole], 0, null, -1, limbwise ? limb : -1, limbwise ? limb : -2, true);
        }
        if (who.Cube)
        {
            string caption = Fill(Entry("target"), [who.Name, "", Loop(text, "kinds", 1),
                Loop(text, "damage", ashley.DamageType - 1), Loop(text, "affinities", ashley.Affinity), ""]).Trim(' ');
            // The crates on the aimed crate's side of Ashley make one list, the rest the other.
            bool crateLeft = leftOf(who);
            var same = new List<string>();
            var across = new List<string>();
            int at = 0;
            foreach (var (crate, _) in candidates)
            {
                if (!crate.Cube) continue;
                if (leftOf(crate) != crateLeft) across.Add(whole);
                else
                {
                    if (ReferenceEquals(crate, who)) at = same.Count;
                    same.Add(whole);
                }
            }
            List<string> others = across.Count > 0 ? across : null;
            return crateLeft
                ? new(caption, others, -1, same, at, -1, -2, true)
                : new(caption, same, at, others, -1, -1, -2, true);
        }
        var (hp, odds) = oneOnOne ?? (0, 0);
        string reading = Fill(Entry("hit_points"), null, [hp, odds]);
        string line = Fill(Entry("target"), [PartName(text, who, limb), reading, Loop(text, "kinds", 1),
            Loop(text, "damage", ashley.DamageType - 1), Loop(text, "affinities", ashley.Affinity),
            Loop(text, "classes", who.Class & 7)]).Trim(' ');
        // The target's parts go on its side of Ashley, the first target across from it on the other.
        bool left = leftOf(who);
        List<string> opposite = null;
        foreach (var (c, parts) in candidates)
        {
            if (ReferenceEquals(c, who) || leftOf(c) == left) continue;
            opposite = parts.ConvertAll(l => PartName(text, c, l));
            break;
        }
        List<string> own = limbs.ConvertAll(l => PartName(text, who, l));
        return left
            ? new(line, opposite, -1, own, part, limb, limb, false)
            : new(line, own, part, opposite, -1, limb, limb, false);
    }

    private static string Fill(JsonObject entry, string[] strings, int[] numbers = null) => RetailText.Fill(entry, strings, numbers);

    /// <summary>A limb's name from the battle text's parts, the fighter's name when it has none.</summary>
    private static string PartName(JsonObject text, BattleFighter who, int limb)
    {
        int index = who.PartNameIndex(limb);
        // The unsigned compare sends -1 and an index past the list to the fighter's name.
        return text["parts"] is JsonArray names && (uint)index < (uint)names.Count
            ? names[index]?["text"]?.GetValue<string>() ?? who.Name
            : who.Name;
    }

    /// <summary>One name of a battle text list, without its braces; the index wraps both ways.</summary>
    private static string Loop(JsonObject text, string list, int index)
    {
        if (text[list] is not JsonArray entries || entries.Count == 0) return "";
        string entry = entries[((index % entries.Count) + entries.Count) % entries.Count]?["text"]?.GetValue<string>() ?? "";
        return Regex.Replace(entry, "[{}]", "");
    }
}
