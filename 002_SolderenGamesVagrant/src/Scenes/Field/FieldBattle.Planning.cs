using System;
using System.Collections.Generic;
using Godot;
using Solderen.Games.Vagrant.Runtime;
using Combatant = Solderen.Games.Vagrant.Battle.FieldBattleController<Solderen.Games.Vagrant.Scenes.Field.EventActor>.Combatant;
using Mind = Solderen.Games.Vagrant.Battle.EnemyMind;
using PlanEntry = Solderen.Games.Vagrant.Battle.EnemyPlanEntry;
using Standing = Solderen.Games.Vagrant.Battle.FighterStanding;
using Acted = Solderen.Games.Vagrant.Runtime.ActedMove;
using Resolution = Solderen.Games.Vagrant.Battle.BattleResolution;
using Outcome = Solderen.Games.Vagrant.Battle.BattleOutcome;
using Phase = Solderen.Games.Vagrant.Battle.BattlePhase;
using Limb = Solderen.Games.Vagrant.Battle.BattleLimb;
using BattleSession = Solderen.Games.Vagrant.Battle.BattleSession;

namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>
/// Battle resolution inside the field scene: menus, the turn engine, roster management.
/// </summary>
public sealed partial class FieldBattle
{
    /// <summary>
    /// The result packs two parts: (denial + effect) * 128 plus a weight that can reach 255, so a
    /// weight above 127 carries into the next step of denial.
    /// </summary>
    int Score(Combatant enemy, int action, Combatant? target, int limb, List<Combatant> fighters, out int weight)
    {
        weight = 128;
        ActionRecord move = action == 0 ? new() : _view.Content.Field.Action(action);
        // Actions with flag 32 are dropped about 115 times in 128 (roughly 90%) before any
        // scoring, so they are seldom considered.
        if ((move.Flags & 32) != 0 && (_random.Randi() & 127) < 115) return int.MinValue;
        // Mode 2 adds and every other mode subtracts; the result is always clamped to 0..most, so
        // a cost or hit never drives a value negative or past its maximum.
        static int Moved(int value, int most, int by, int mode) => Math.Clamp(mode == 2 ? value + by : value - by, 0, most);
        // A projected copy of every fighter's standing. The action's effects are applied here and
        // never to the live combatants.
        var after = new Dictionary<Combatant, Standing>();
        foreach (Combatant f in fighters)
            after[f] = new Standing { Hp = f.Hp, MaxHp = f.MaxHp, Mp = f.Mp, MaxMp = f.MaxMp, BladeDp = f.Blade.Dp, BladeMaxDp = f.Blade.MaxDp,
                ShieldDp = f.Shield.Dp, ShieldMaxDp = f.Shield.MaxDp, Statuses = f.Status };
        int effect = 0;
        // A light opponent with a flag-16 action skips resolution entirely. It gets a flat effect
        // bonus of 1 and weight 40.
        if (enemy.WeighsLightly && (move.Flags & 16) != 0) { effect = 1; weight = 40; }
        else if (action != 0 && target != null)
        {
            // Targeting kind 3 builds its request through Reckoned. Other kinds go through Request
            // at the given limb.
            var request = Targeting(move).Kind == 3 ? Reckoned(move, enemy, target, limb) : Request(move, target, limb);
            // Resolved without discount, so the projected cost matches what the action would
            // really take.
            Resolution r = Resolve(action, enemy, request, live: false);
            Standing spender = after[enemy];
            // Only these cost kinds are charged. Any other kind leaves the spender's standing as
            // it was.
            switch (move.CostKind)
            {
                case 1: spender.Mp = Moved(spender.Mp, spender.MaxMp, move.Cost, 1); break;
                case 3: spender.Hp = Moved(spender.Hp, spender.MaxHp, move.Cost, 1); break;
                case 6: spender.BladeDp = Moved(spender.BladeDp, spender.BladeMaxDp, move.Cost, 1); break;
            }
            // The changed standing is written back into the map, because the value read out of it
            // was changed, not the stored entry.
            after[enemy] = spender;
            // A result that also strikes the caster adds that outcome to the list, so self-harm or
            // self-healing counts too.
            var struck = r.Self == null ? r.Targets : new List<Outcome>(r.Targets) { r.Self };
            foreach (Outcome o in struck)
                if (!o.Void && after.TryGetValue((Combatant)o.Who, out Standing b))
                {
                    b.Hp = Moved(b.Hp, b.MaxHp, o.Hp, o.HpMode);
                    b.Mp = Moved(b.Mp, b.MaxMp, o.Mp, o.MpMode);
                    b.BladeDp = Moved(b.BladeDp, b.BladeMaxDp, o.BladeDp, o.BladeDpMode);
                    b.ShieldDp = Moved(b.ShieldDp, b.ShieldMaxDp, o.Wear, o.WearMode);
                    b.Statuses = (b.Statuses | o.Set) & ~o.Clear;
                    after[(Combatant)o.Who] = b;
                }
            // The weight comes only from the nominated target's own non-void outcome. With no such
            // outcome the chance is 0, so the weight is 0 and the plan is never proposed.
            int chance = r.Targets.Find(entry => ReferenceEquals(entry.Who, target) && !entry.Void)?.Chance ?? 0;
            // This is roughly chance * 1.28: a chance of 100 gives 100 + 25 + 3 = 128. The mask
            // keeps it within 0..255.
            weight = (chance + (chance / 4) + (chance / 32)) & 0xFF;
        }
        // Sums the projected well-being of every other fighter: relation 2 adds it, relation 1 is
        // ignored, and any other relation subtracts it.
        int denial = 0;
        foreach (Combatant other in fighters)
        {
            int relation = Relation(enemy, other);
            if (relation != 1) { int standing = WellBeing(other, after[other]); denial += relation == 2 ? standing : -standing; }
        }
        return (denial + effect) * 128 + weight;
    }
    void Propose(Combatant enemy, PlanEntry entry)
    {
        // The plan list is capped. A zero-weight entry is never proposed, because weight 0 marks
        // an invalid plan elsewhere.
        if (enemy.Plans.Count >= Poison || entry.Weight == 0) return;
        // The (target, action) pair is recorded so later proposals skip it for every opponent
        // until it is released.
        _planned.Add(((Combatant)entry.Target!, entry.Action));
        enemy.Plans.Add(entry.Copy());
    }
    void KeepLastResort(PlanEntry entry)
    {
        if ((_view.Content.Field.Action(entry.Action).Flags & 64) == 0) return;
        // One bit per slot position. Slot 0..5 times 4 plus index 0..3 gives bits 0..23, so each
        // slot position is kept at most once.
        int bit = 1 << (entry.Slot * 4 + entry.Index);
        // At most 16 last resorts are kept, and a repeated slot position is ignored.
        if ((_lastResortSlots & bit) != 0 || _lastResorts.Count >= 16) return;
        _lastResortSlots |= bit;
        _lastResorts.Add(entry.Copy());
    }
    /// <summary>
    /// Scores every usable action of the opponent against every living fighter, and at every
    /// limb where the action aims at limbs, each by <see cref="Score"/>; those that beat doing
    /// nothing are proposed.
    /// </summary>
    void Propose(Combatant enemy, int horizon, List<Combatant> fighters)
    {
        // The score of doing nothing is the baseline. An action must strictly beat it to be
        // proposed.
        int inaction = Score(enemy, 0, null, 0, fighters, out _);
        for (int slot = 0; slot < 6 && slot < enemy.Limbs.Count; slot++)
            for (int index = 0; index < 4; index++)
            {
                int action = enemy.Limbs[slot].Actions[index];
                if (action == 0 || !Usable(enemy, slot, action)) continue;
                int kind = Targeting(_view.Content.Field.Action(action)).Kind;
                foreach (Combatant target in fighters)
                {
                    // Dead targets, disallowed targets and (target, action) pairs already claimed
                    // are all skipped.
                    if (target.Hp == 0 || !Allowed(enemy, action, target) || _planned.Contains((target, action))) continue;
                    var entry = new PlanEntry { Action = action, Slot = slot, Index = index, Target = target, Horizon = horizon };
                    if (kind == 1) { entry.Score = Score(enemy, action, target, 0, fighters, out entry.Weight); KeepLastResort(entry); if (entry.Score > inaction) Propose(enemy, entry); }
                    else if (kind is 2 or 3)
                    {
                        // Every limb once, or the body once: each candidate takes its own
                        // draw, and of those that pass by their own weight the best is kept,
                        // else the overall best.
                        PlanEntry? passed = null, best = null;
                        // -1 until some limb is scored. It stays -1 when the target has no limb
                        // with hit points.
                        int chosen = -1;
                        for (int limb = 0; limb < (kind == 2 ? 6 : 1); limb++)
                        {
                            // Only limbs that exist and have a maximum are scored.
                            if (kind == 2 && (limb >= target.Limbs.Count || target.Limbs[limb].MaxHp == 0)) continue;
                            chosen = limb;
                            entry.Limb = kind == 2 ? limb : 0;
                            entry.Score = Score(enemy, action, target, entry.Limb, fighters, out entry.Weight);
                            // The draw is out of 128, so a weight of 128 or more always passes.
                            if ((_random.Randi() & 127) < entry.Weight && (passed == null || passed.Score < entry.Score)) passed = entry.Copy();
                            if (best == null || best.Score < entry.Score) best = entry.Copy();
                        }
                        if (kind == 2)
                        {
                            // A random limb, in clusters favouring the front four; one that does
                            // not exist falls back to the last one scored.
                            int word = (int)(_random.Randi() & 15);
                            // The nibble spreads the draw over 0..5: the low two bits give 0..3,
                            // and each of the next two bits adds 1. For example, word 15 gives 3 +
                            // 1 + 1 = 5.
                            int drawn = (word & 3) + ((word >> 2) & 1) + ((word >> 3) & 1);
                            // The drawn limb changes only this entry, which is the one offered as
                            // a last resort. The passed and best copies keep the limb they were
                            // scored at.
                            entry.Limb = drawn < target.Limbs.Count && target.Limbs[drawn].MaxHp != 0 || chosen < 0 ? drawn : chosen;
                        }
                        KeepLastResort(entry);
                        // A candidate that passed its draw takes precedence over a higher-scoring
                        // one that did not.
                        if (passed != null && passed.Score > inaction) Propose(enemy, passed);
                        else if (best != null && best.Score > inaction) Propose(enemy, best);
                    }
                }
            }
    }
    /// <summary>
    /// The orderer: a partition quicksort by descending score using the middle element
    /// as pivot — an order among unequal scores, by no means a stable one.
    /// </summary>
    static void SortPlans(List<PlanEntry> plans, int first, int last)
    {
        // Empty or single-element ranges end the recursion.
        if (first >= last) return;
        (plans[first], plans[(first + last) / 2]) = (plans[(first + last) / 2], plans[first]);
        // Entries scoring above the pivot are gathered just after it, which orders the list by
        // descending score. Ties stay on the pivot's far side.
        int store = first;
        for (int i = first + 1; i <= last; i++)
            if (plans[first].Score < plans[i].Score)
            {
                store++;
                (plans[store], plans[i]) = (plans[i], plans[store]);
            }
        (plans[first], plans[store]) = (plans[store], plans[first]);
        // The pivot now sits at store and is excluded from both halves.
        SortPlans(plans, first, store - 1);
        SortPlans(plans, store + 1, last);
    }
    /// <summary>
    /// Moves the fighters' standings forward by a number of frames: limb recovery, release
    /// from slowing, natural recovery, poison, regeneration and the expiry of timed statuses.
    /// </summary>
    void Project(List<Combatant> fighters, int frames, ref int clock)
    {
        // The clock accumulates across calls, so later passes project from where earlier ones
        // ended.
        clock += frames;
        // For example, 1024 frames gives 32 + 2 = 34 units for poison and regeneration.
        int twelfths = frames / 32 + frames / 512;
        foreach (Combatant fighter in fighters)
        {
            // Limbs recover only once the accumulated clock reaches 2881, not per call.
            if (clock >= 2881)
                foreach (Limb limb in fighter.Limbs) limb.Hp = Math.Min(limb.Hp + 2, limb.MaxHp);
            // Slowing (status bit 4) ends once either the nominated leg or the nominated arm has
            // at least 2 hit points.
            if (fighter.SlowingLimbs is (int leg, int arm) && ((leg < fighter.Limbs.Count && fighter.Limbs[leg].Hp >= 2) || (arm < fighter.Limbs.Count && fighter.Limbs[arm].Hp >= 2)))
                fighter.Status &= ~(1u << 4);
            // Recovery is one less than the number of whole 120-frame periods: 240 frames give +1
            // HP, and 120 frames give nothing.
            if (frames / 120 > 0) fighter.Hp = Math.Min(fighter.Hp - 1 + frames / 120, fighter.MaxHp);
            if (frames / 180 > 0) fighter.Mp = Math.Min(fighter.Mp - 1 + frames / 180, fighter.MaxMp);
            if (fighter.Has(Poison))
                fighter.Hp = Math.Max(0, fighter.Hp - twelfths / _view.Content.Field.Status(StatusBits[Poison]).Pulse * (fighter.MaxHp * 5) / 100);
            if (fighter.Has(Regen))
                fighter.Hp = Math.Min(fighter.MaxHp, Math.Max(0, fighter.Hp + twelfths / _view.Content.Field.Status(StatusBits[Regen]).Pulse * (fighter.MaxHp * 5) / 100));
            for (int group = 0; group < 5; group++)
            {
                uint bit = _view.Content.Field.StatusGroup(group);
                // Timers are counted in units of 30 frames against the accumulated clock.
                if ((fighter.Status & bit) != 0 && fighter.Timers[group] * 30 <= clock) fighter.Status &= ~bit;
            }
        }
    }
    /// <summary>
    /// Draws an opponent's plans afresh: proposes and ranks actions over three projected spans,
    /// falls back to its last resorts when nothing was kept, restores the fighters' standings,
    /// and may promote a lower-ranked plan by chance.
    /// </summary>
    void PlanMoves(Combatant enemy, List<Combatant> fighters)
    {
        // Clearing first matters, because Propose refuses entries once the list is full.
        enemy.Plans.Clear();
        _lastResorts.Clear();
        _lastResortSlots = 0;
        foreach (Limb group in enemy.Limbs)
            foreach (int action in group.Actions) _planned.RemoveWhere(mark => mark.Action == action);
        // Project changes the live fighters. Their HP, MP, status and limb HP are saved here and
        // restored below.
        var pinned = new List<(Combatant, int, int, uint, int[])>();
        foreach (Combatant fighter in fighters) pinned.Add((fighter, fighter.Hp, fighter.Mp, fighter.Status, fighter.Limbs.ConvertAll(l => l.Hp).ToArray()));
        // No pass looks ahead less than the opponent's cooldown or a 35th of its recovery.
        int from = Math.Max(enemy.Cooldown, enemy.Recovery / 35);
        int clock = 0;
        (int Span, int Keep)[] pass = _view.Content.Field.PlanPasses();
        var kept = new int[3];
        var chosen = new List<PlanEntry>[3];
        for (int i = 0; i < 3; i++)
        {
            int span = Math.Max(pass[i].Span, from);
            Project(fighters, span, ref clock);
            Propose(enemy, span, fighters);
            SortPlans(enemy.Plans, 0, enemy.Plans.Count - 1);
            // The middle pass keeps only what leaves room for the last pass within 16 in total.
            // For example, if the last pass keeps 4 and the first kept 5, the middle keeps at most
            // 7.
            kept[i] = Math.Min(enemy.Plans.Count, i == 1 ? Math.Max(0, 16 - pass[2].Keep - kept[0]) : pass[i].Keep);
            chosen[i] = enemy.Plans.GetRange(0, kept[i]);
            // Claims on plans that were not kept are released so other opponents can take them.
            for (int unused = kept[i]; unused < enemy.Plans.Count; unused++)
                _planned.Remove(((Combatant)enemy.Plans[unused].Target!, enemy.Plans[unused].Action));
            enemy.Plans.Clear();
        }
        foreach (List<PlanEntry> span in chosen)
            foreach (PlanEntry entry in span)
                if (enemy.Plans.Count < 16) enemy.Plans.Add(entry);
        // Last resorts are used only when no plan survived and this opponent allows them. They are
        // given a flat weight of 128.
        if (enemy.Plans.Count == 0 && enemy.LastResorts)
        {
            foreach (PlanEntry entry in _lastResorts) { entry.Weight = 128; enemy.Plans.Add(entry); }
            SortPlans(enemy.Plans, 0, enemy.Plans.Count - 1);
        }
        // Restores the standings saved before projection.
        foreach ((Combatant fighter, int hp, int mp, uint status, int[] limbs) in pinned)
        {
            fighter.Hp = hp; fighter.Mp = mp; fighter.Status = status;
            for (int i = 0; i < limbs.Length; i++) fighter.Limbs[i].Hp = limbs[i];
        }
        if (enemy.Plans.Count >= 2)
        {
            // Promotion looks only within the first pass that kept anything.
            int span = Array.FindIndex(kept, count => count != 0);
            if (span >= 0)
                for (int candidate = 0; candidate < kept[span]; candidate++)
                {
                    uint draw = _random.Randi() & 127;
                    // A plan is promoted with probability min(weight, 76) / 128, so at most about
                    // 59% per candidate. After the swap the rest of that span is resorted.
                    if (enemy.Plans[candidate].Action != 0 && draw < Math.Min(enemy.Plans[candidate].Weight, 76))
                    {
                        (enemy.Plans[0], enemy.Plans[candidate]) = (enemy.Plans[candidate], enemy.Plans[0]);
                        SortPlans(enemy.Plans, 1, kept[span] - 1);
                        break;
                    }
                }
        }
        for (int i = 0; i < enemy.Plans.Count; i++)
        {
            // Each later plan is due at least 80 frames after the head. All plans then get 0..7
            // frames of jitter.
            if (i > 0 && enemy.Plans[i].Horizon - enemy.Plans[0].Horizon < 80) enemy.Plans[i].Horizon = enemy.Plans[0].Horizon + 80;
            enemy.Plans[i].Horizon += (int)(_random.Randi() & 7);
        }
        Recheck(enemy);
        Planned(enemy);
    }
    /// <summary>
    /// Invalidates due plans that can no longer be carried out, promotes the next valid one
    /// and chooses again, and reclassifies the opponent's phase. Returns whether the head changed.
    /// </summary>
    bool Recheck(Combatant enemy)
    {
        Mind mind = enemy.Mind!;
        bool changed = false;
        foreach (PlanEntry entry in enemy.Plans)
            if (entry.Weight != 0 && entry.Horizon <= _planClock)
                if (!Allowed(enemy, entry.Action, (Combatant)entry.Target) || !Usable(enemy, entry.Slot, entry.Action)) entry.Weight = 0;
        if (enemy.Plans.Count > 0 && enemy.Plans[0].Weight == 0)
        {
            changed = true;
            // The search starts at 1 because the head itself is the one invalidated.
            int next = enemy.Plans.FindIndex(1, entry => entry.Weight != 0);
            if (next < 0) enemy.Plans.Clear();
            else { enemy.Plans[0] = enemy.Plans[next]; Choose(enemy); }
        }
        if (enemy.Plans.Count == 0)
        {
            // With no plan, the phase is 3, or 2 if any fighter has relation 3 to this opponent.
            mind.Phase = 3;
            foreach (Combatant fighter in Fighters(false))
                if (Relation(enemy, fighter) == 3) { mind.Phase = 2; break; }
        }
        else mind.Phase = _planClock + 30 < enemy.Plans[0].Horizon ? 1 : 0;
        return changed;
    }
    /// <summary>
    /// Resets every opponent's mind, lets them react to what was done, then draws fresh plans
    /// for every hostile opponent still standing.
    /// </summary>
    void Replan(Acted? acted)
    {
        // The clock is zeroed both before and after, so planning starts and leaves from clock 0.
        _planClock = 0;
        foreach (Combatant fighter in Fighters(false))
        {
            Mind? mind = fighter.Mind;
            // Ashley never gets a mind reset or plans.
            if (mind != null && !ReferenceEquals(fighter, Ashley))
            {
                mind.FaceLatch = false;
                mind.Pause = 0;
                if (ReferenceEquals(acted?.Caster, fighter)) mind.AfterRelease = 0;
                BuildFallback(fighter);
            }
        }
        React(acted);
        List<Combatant> meeting = Fighters(false);
        foreach (Combatant fighter in meeting)
            if (!ReferenceEquals(fighter, Ashley) && fighter.Hostile && fighter.Hp != 0 && fighter.Mind != null)
            {
                PlanMoves(fighter, meeting);
                // With no plan, the mind is put in state 7 instead of choosing.
                if (fighter.Plans.Count == 0) fighter.Mind.State = 7; else Choose(fighter);
                if (fighter.Mind.Converted) Show(fighter, 0x80);
            }
        _planClock = 0;
    }
    /// <summary>
    /// Starts an opponent's spell: faces the target, chants and announces it. Returns false
    /// when the action is no known spell.
    /// </summary>
    bool EnemySpell(Combatant enemy, int action, Combatant target, Resolution result)
    {
        // Only actions 54..183 can be opponent spells. Actions 54..140 and 141..183 use different
        // chant and announcement variants.
        bool rejected = action < 54 || action > 183;
        if (rejected) return false;
        Godot.Variant value = _view.Content.Data("spells")["actions"];
        Godot.Collections.Dictionary spell = value.AsGodotDictionary().GetValueOrDefault<Godot.Variant, Godot.Variant>(action.ToString(), new Godot.Collections.Dictionary()).AsGodotDictionary();
        // An action missing from the spell data is not started.
        if (spell.Count == 0) return false;
        enemy.Actor.Facing = enemy.Actor.FacingToward(target.Actor.Position);
        // Animation 87 is tried only when 85 does not play.
        if (Play(enemy, 85, 6, false) == null) Play(enemy, 87, 6, false);
        _enemyCast = (enemy, spell, target, result,
            96);
        _enemyChant = _view.PlayResident(56, enemy.Actor, enemy.Actor, -1,
            action <= 140 ? 2 : 3);
        HoldCamera(enemy, target, spell, null);
        _view.Announce(action <= 140 ? 23 : 24, spell["name"].AsString());
        return true;
    }
    public bool EnemyActing => _enemyCast != null || _enemyRelease != null;
    /// <summary>
    /// Watches the effect the current action owns and puts the hand's HUD back when it ends.
    /// </summary>
    public void HideHudFor(FieldEffect? effect)
    {
        if (effect == null) return;
        _castEffect = effect;
        StepActing();
    }
    void StepActing()
    {
        // Waiting covers a player cast still resolving or an opponent chant in progress.
        bool waiting = _phase == Phase.Casting && _artNumber < 0 && (_spellAction > 0 || _onSettled != null || _itemApply != null) || _enemyCast.HasValue;
        bool artLive = _castEffect != null && GodotObject.IsInstanceValid(_castEffect) && !_castEffect.Finished;
        if (!waiting && !artLive) _castEffect = null;
        // The action ends only once nothing is waiting, no effect is live, and the phase has left
        // casting.
        if (!waiting && !artLive && _phase != Phase.Casting) _view.Gameplay.EndAction();
        if (_hud != null) _hud.Acting = waiting || artLive;
    }
    /// <summary>Counts down an opponent's chant and releases the spell when it ends.</summary>
    void StepEnemyCast()
    {
        if (!_enemyCast.HasValue) return;
        var (caster, spell, target, result, frames) = _enemyCast.Value;
        // With a count of n, the release happens on the nth step.
        if (frames > 1) { _enemyCast = (caster, spell, target, result, frames - 1); return; }
        _enemyCast = null;
        if (_enemyChant != null && GodotObject.IsInstanceValid(_enemyChant)) _enemyChant.Mode = 0;
        _enemyChant = null;
        // An opponent incapacitated while chanting releases nothing.
        if (caster.Dead || target.Dead || Ashley == null || Ashley.Dead) return;
        if (Play(caster, 88, 4, false) == null) Play(caster, 89, 4, false);
        caster.Actor.Queue(caster.Set + "_1", 6);
        _castEffect = _enemyEffect = _view.PlayEffect(spell.GetValueOrDefault<Godot.Variant, Godot.Variant>("visual", 0).AsInt32(), caster.Actor, target.Actor);
        _enemyRelease = (caster, result);
    }
    /// <summary>
    /// A missing or freed effect counts as landed, so a release never waits forever.
    /// </summary>
    static bool Lands(FieldEffect? effect) => effect == null || !GodotObject.IsInstanceValid(effect) || effect.Finished || effect.Struck;
    void StepEnemyRelease()
    {
        // An opponent's cast resolves once its effect has struck or finished.
        if (_enemyRelease is not (Combatant caster, Resolution result)) return;
        if (!Lands(_enemyEffect)) return;
        _enemyRelease = null;
        _enemyEffect = null;
        // A caster that died while its effect flew resolves nothing.
        if (caster.Dead) return;
        Release(result);
    }
    /// <summary>Refills the move slots with whatever we now have, in the order we learned them.</summary>
    public void Assign(IEnumerable<int> learned, int[]? chain = null, int[]? defense = null)
    {
        if (chain != null) ChainSlots = chain;
        if (defense != null) DefenseSlots = defense;
        BattleSession.AssignAbilities(learned, ChainSlots, DefenseSlots);
    }
    /// <summary>The aim point: a nominated limb when there is one, else a fixed point on the body.</summary>
    static Vector3 Aim(Combatant c, int limb)
        => limb < 0 || limb >= c.Limbs.Count || c.Limbs[limb].Bone < 0
            ? c.Actor.Position + new Vector3(0, -150, 0)
            : c.Actor.BonePosition(c.Limbs[limb].Bone);
    /// <summary>
    /// Opens the shot: every combatant limb, body and crate within reach becomes a target;
    /// standing still.
    /// </summary>
    void OpenSphere(FieldPlayer player)
    {
        PlaceObjects();
        var crates = new List<(Combatant, System.Numerics.Vector3)>();
        foreach ((string id, int _, int x, int z, float floor, _) in _view.Crates)
        {
            // Crate positions are tile coordinates: the centre is tile * 128 + 64, set 64 above
            // the floor.
            var centre = new Vector3(x * 128 + 64, floor - 64f, z * 128 + 64);
            Combatant? subject = _objects.Find(o => o.Actor.Id == id);
            if (subject != null) crates.Add((subject, centre.ToNumerics()));
        }
        BattleSession.GatherAttackSphereTargets(Ashley!, _view.Content.Field.TargetKind(_view.Content.Field.Action(1).TargetKind).Effect, Combatants.Values,
            c => c.Actor.Visible, (c, i) => Aim(c, i).ToNumerics(), point => Reaches(Ashley!, point.ToGodot()), c => InSphere(Ashley!, c), crates, _targets);
        if (_targets.Count == 0)
        {
            // Nothing in reach: say so and show the range.
            _view.Message(_view.RetailMessage(0), 1, 4, 60, true);
            ShowRange(true);
            // Held for 30 frames before the sphere closes.
            _emptySphere = 30;   // hold the reticle for a heartbeat before closing
            return;
        }
        player.Halt();
        Ashley!.Actor.Animate(Ashley.BattleSet + "_1", 4);
        _target = 0; _part = 0;
        _phase = Phase.Sphere;
        SetFrozen(true);
        _view.DimRoom(true);
        ShowRange(true);
        ShowTarget();
    }
    /// <summary>
    /// Targets a spell through the sphere over the given candidates, each with the limbs it
    /// may be struck at; the range of the action, else of the spell, bounds the reach shown.
    /// </summary>
    public bool AimAt(List<(Combatant, List<int>)> candidates, Godot.Collections.Dictionary spell, Action<Combatant, int> confirm,
        Godot.Collections.Dictionary? action = null, int spellAction = 0)
    {
        // Aiming starts only from the closed phase, with Ashley present and at least one
        // candidate.
        if (candidates.Count == 0 || Ashley == null || _phase != Phase.Free) return false;
        _targets.Clear();
        _targets.AddRange(candidates);
        _aimed = confirm; _aimSpell = spell; _aimAction = spellAction;
        _target = 0; _part = 0;
        _phase = Phase.Sphere;
        SetFrozen(true);
        _view.DimRoom(true);
        // A range of fewer than three components leaves the reach unbounded.
        ShowRange(true, BattleSession.RangeRadii((action ?? spell)?.ToJson())?.ToGodot());
        ShowTarget();
        return true;
    }
}
