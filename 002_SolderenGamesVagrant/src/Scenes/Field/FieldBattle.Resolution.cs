/*
 * Resolves field battle actions and serves as the IBattleHost that BattleSession.Step calls back
 * into on each tick; most host members forward straight to private step methods. Resolve takes an
 * action record from the shared table and runs its two effect slots over the caster and targets.
 * For each target it checks Prerequisite, rolls Hits (which uses HitFunction, Gems and Guards),
 * then calls Step, which hands off to Handle. Handle writes pending changes onto each Outcome
 * rather than onto the fighter, and Settle and Showing commit them only after every effect is
 * decided. The fields _previous and _hitRolled carry state between effects of one resolution and
 * are reset when Resolve starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using CalnoDex;
using CalnoDex.Audio;
using Solderen.Games.Vagrant.Installation;
using Solderen.Games.Vagrant.Runtime;
using Combatant = Solderen.Games.Vagrant.Battle.FieldBattleController<Solderen.Games.Vagrant.Scenes.Field.EventActor>.Combatant;
using Resolution = Solderen.Games.Vagrant.Battle.BattleResolution;
using Outcome = Solderen.Games.Vagrant.Battle.BattleOutcome;
using Phase = Solderen.Games.Vagrant.Battle.BattlePhase;
using IBattleHost = Solderen.Games.Vagrant.Battle.IBattleHost;
using BattleFighter = Solderen.Games.Vagrant.Battle.BattleFighter;

namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>
/// Battle mode of field. Draw/sheath, sphere of influence, and field
/// actions resolved out of the shared action table.
/// </summary>
public sealed partial class FieldBattle : IBattleHost {
    /// <summary>
    /// Counts every combatant whose Side is 4, dead or not and targetable or not, so it can differ
    /// from TargetableHostileCount.
    /// </summary>
    public int HostileCount() {
        var count = 0;
        foreach (var fighter in Combatants.Values) {
            if (fighter.Side == 4) count++;
        }
        return count;
    }

    /// <summary>
    /// _pressed is stored before the null check so it stays current even after Ashley is removed;
    /// _player must be set before _session.Step because host callbacks such as BeginDrawOrSheathe
    /// and OpenSphere read it.
    /// </summary>
    public void Step(FieldPlayer player, Func<string, bool> pressed) {
        _pressed = pressed;
        if (Ashley == null) return;
        _player = player;
        _session.Step(pressed, this);
    }

    // The battle tick's steps, in the order BattleSession.Step runs them.
    BattleFighter IBattleHost.Ashley => Ashley;
    bool IBattleHost.AshleyAnimWaiting => Ashley.Actor.Waiting != 0;
    bool IBattleHost.EnemyCastOrReleaseActive => _enemyCast != null || _enemyRelease != null;
    /// <summary>
    /// Counts every targetable combatant except Ashley, whatever its Side.
    /// </summary>
    int IBattleHost.TargetableHostileCount {
        get {
            var count = 0;
            foreach (var other in Combatants.Values)
                if (other != Ashley && other.Targetable) count++;
            return count;
        }
    }
    void IBattleHost.StepNumbers() => StepNumbers();
    void IBattleHost.StepClocks(bool openingSphere) => Clocks(openingSphere);
    void IBattleHost.ShowRange(bool shown) => ShowRange(shown, null);
    /// <summary>
    /// Any phase other than Drawing plays the Sheathe animation.
    /// </summary>
    void IBattleHost.BeginDrawOrSheathe(Phase phase) => Begin(phase, _player, phase == Phase.Drawing ? Draw : Sheathe);
    void IBattleHost.OpenSphere() => OpenSphere(_player);
    // The field player is kept on Ashley's animation set.
    void IBattleHost.SetAshleyAnimationSet(string set) => _player.Set = set;
    void IBattleHost.StepSphere() => StepSphere(_player);
    void IBattleHost.PulseHighlight() => PulseHighlight();
    void IBattleHost.StepStrike() => StepStrike();
    void IBattleHost.StepCast() => StepCast();
    /// <summary>
    /// Only living fighters with a Mind are embodied; Ashley is always skipped.
    /// </summary>
    void IBattleHost.EmbodyEnemies() {
        foreach (var fighter in Fighters(false))
            if (fighter != Ashley && fighter.Mind != null && !fighter.Dead) Embody(fighter);
    }
    /// <summary>
    /// FrameStep is set before Ended runs, so Ended sees the new value.
    /// </summary>
    void IBattleHost.OnActionEnded() {
        _view.FrameStep = 2;
        Ended();
    }
    void IBattleHost.Replan() => Replan(null);
    /// <summary>
    /// While the sphere is open, balloons are cleared by passing an empty list instead of stepping
    /// them; nothing happens if there is no HUD.
    /// </summary>
    void IBattleHost.StepBalloons(bool sphereOpen) {
        if (!sphereOpen) StepBalloons();
        else _hud?.Balloons([], _ => null);
    }
    void IBattleHost.StepEnemiesAndCast() {
        StepEnemies();
        StepEnemyCast();
    }
    void IBattleHost.StepEnemyRelease() => StepEnemyRelease();
    void IBattleHost.StepRange() => StepRange();
    void IBattleHost.ShowWeapons() => ShowWeapons();
    void IBattleHost.ShowStatus() => ShowStatus();
    void IBattleHost.StepActing() => StepActing();

    public void ShowWeapons() {
        foreach (var fighter in Combatants.Values) {
            // An explicit WeaponOut on the actor wins. Otherwise Ashley follows the session's
            // visibility flag, and others show only when drawn and the view is Controlled. The
            // shield model uses the same flag.
            bool shown = fighter.Actor.WeaponOut ?? (fighter == Ashley
                ? _session.AshleyWeaponVisible : fighter.Drawn && _view.Controlled);
            if (fighter.Weapon != null) fighter.Weapon.Visible = shown;
            if (fighter.ShieldModel != null) fighter.ShieldModel.Visible = shown;
        }
    }

    /// <summary>
    /// An unknown id is a no-op; otherwise the combatant is removed from every structure that could
    /// still point at it: its token, the walking list, its own plans, other fighters' plans aimed
    /// at it, and the target list.
    /// </summary>
    public void RemoveActor(string id) {
        if (!Combatants.Remove(id, out var removed)) return;
        ReleaseToken(removed);
        _walking.Remove(removed);
        removed.Plans.Clear();
        foreach (var other in Combatants.Values)
            other.Plans.RemoveAll(plan => plan.Target == removed);
        _targets.RemoveAll(target => target.Combatant == removed);
        // Keeps the target cursor in range after removals, for example three targets with the
        // cursor on 2, minus one target, gives cursor 1; an empty list gives 0.
        _target = Math.Clamp(_target, 0, Math.Max(0, _targets.Count - 1));
        removed.Weapon = removed.ShieldModel = null;
        // An enemy cast is cancelled if the removed combatant is its caster or the held
        // participant; the chant node is reset only while it is still a valid Godot instance, but
        // the reference is dropped in both cases.
        if (_enemyCast is var (caster, _, held, _, _) && (caster == removed || held == removed)) {
            _enemyCast = null;
            if (_enemyChant != null && GodotObject.IsInstanceValid(_enemyChant))
                _enemyChant.Mode = 0;
            _enemyChant = null;
        }
        if (_enemyRelease is var (releaser, _) && releaser == removed) {
            _enemyRelease = null;
            _enemyEffect = null;
        }
        // Ashley is cleared last, so later Step calls return early.
        if (Ashley == removed) Ashley = null;
    }

    /// <summary>
    /// Reports whether moving mover to next would push it closer to a body it already overlaps;
    /// unregistered or PassingThrough movers are never blocked.
    /// </summary>
    public bool Crowded(EventActor mover, Vector3 next) {
        if (!Combatants.TryGetValue(mover.Id, out var mine) || mine.PassingThrough)
            return false;
        var position = mover.Position;
        // The lower bound of the mover's vertical span reaches 128 lower while Ashley carries
        // something.
        var bottom = position.Y - mine.CollisionHeight - (mover == Ashley?.Actor && _view.Carrying ? 128 : 0);
        foreach (var other in Combatants.Values) {
            if (other.Actor == mover || other.Dead || !other.Actor.Visible ||
                mover != (Ashley?.Actor ?? null) && other.Index is 0 or 1) continue;
            var body = other.Actor.Position;
            var clearance = mine.CollisionRadius + other.CollisionRadius;
            // Overlap is a box test: X and Z within the summed radii, and vertical spans
            // intersecting.
            if (Math.Abs(position.X - body.X) > clearance
                || Math.Abs(position.Z - body.Z) > clearance
                || body.Y < bottom || position.Y < body.Y - other.CollisionHeight) continue;
            // Clipping if it ends nearer than where it stands
            var reach = new Vector2(next.X - body.X, next.Z - body.Z);
            var stand = new Vector2(position.X - body.X, position.Z - body.Z);
            // Only approaching movement blocks, so overlapping fighters can separate, for example
            // standing 10 apart, a step to 8 is blocked but a step to 12 is allowed.
            if (reach.LengthSquared() < stand.LengthSquared()) return true;
        }
        return false;
    }

    /// <summary>
    /// Tries the combatant's own set, then "base", and returns the name of the set that played, or
    /// null if neither had the numbered animation; a "base" set is tried once.
    /// </summary>
    private static string? Play(Combatant combatant, int number, int blend,
        bool once = false) {
        var sets = combatant.Set != "base" ? new[] { combatant.Set, "base" } : ["base"];
        foreach (var set in sets)
            if (combatant.Actor.Animate($"{set}_{number}", blend, once: once))
                return set;
        return null;
    }

    /// <summary>
    /// Needs Ashley to be non-null; the phase runs on a 45-frame counter.
    /// </summary>
    private void Begin(Phase phase, FieldPlayer player, int animation) {
        player.Halt();
        _phase = phase;
        _frames = 45;
        Ashley!.Actor.Animate($"{Ashley.BattleSet}_{animation}", 5);
    }

    /// <summary>
    /// Moves the point into the attacker's frame by undoing facing (4096 units per turn), then tilt
    /// (scaled by 16 in the same units). It then tests against an ellipsoid whose semi-axes are
    /// AttackRange: range (100,50,100) and local (60,0,60) gives 0.36+0.36=0.72, inside.
    /// </summary>
    private static bool Reaches(Combatant attacker, Vector3 point) {
        var offset = point - Middle(attacker);
        var radians = attacker.Actor.Facing * MathF.Tau / 4096;
        var local = new Basis(Vector3.Right, attacker.Tilt * 16 * MathF.Tau / 4096)
            * (new Basis(Vector3.Up, -radians) * offset);
        var extent = attacker.AttackRange;
        return local.X * local.X / (extent.X * extent.X)
            + local.Y * local.Y / (extent.Y * extent.Y)
            + local.Z * local.Z / (extent.Z * extent.Z) < 1;
    }

    /// <summary>
    /// Any limb with positive MaxHp that is reached counts. The target's overall aim point is tried
    /// only when no limb has positive MaxHp, so a target with limbs, none of them reached, is out
    /// of the sphere.
    /// </summary>
    internal static bool InSphere(Combatant attacker, Combatant target) {
        var hasLimbs = false;
        for (var index = 0; index < target.Limbs.Count; index++) {
            if (target.Limbs[index].MaxHp <= 0) continue;
            hasLimbs = true;
            if (Reaches(attacker, Aim(target, index))) return true;
        }
        return !hasLimbs && Reaches(attacker, Aim(target, -1));
    }

    /// <summary>
    /// Returns 0 to n-1 inclusive; for n of zero or less it returns 0 without drawing from the
    /// generator.
    /// </summary>
    private int Random(int n) => n > 0 ? _random.RandiRange(0, n - 1) : 0;

    private int Bell(int n) {
        // Sum of twelve uniform rolls, an irwin-hall bell centred in the range
        var sum = 0;
        for (var i = 0; i < 12; i++) sum += Random(n);
        // Integer division floors the mean, so the result stays within 0 to n-1; with n of 10 the
        // rolls average near 4.5, giving mostly 4.
        return sum / 12;
    }

    /// <summary>Resolve action on targets of caster.</summary>
    public Resolution Resolve(int action, Combatant? caster,
        List<(Combatant Target, int Limb)> targets, bool live) {
        // The effect slots, cost kind and projectile flag all come from this record.
        var entry = _view.Content.Field.Action(action);
        var resolution = new Resolution { Record = entry, Caster = caster };
        // The caster's own outcome targets its Struck limb.
        if (caster != null)
            resolution.Self = new Outcome { Who = caster, Limb = caster.Struck };
        foreach (var (fighter, limb) in targets)
            resolution.Targets.Add(new Outcome { Who = fighter, Limb = limb });
        // Shared per-resolution state; _hitRolled lets the second effect's hit function follow the
        // first effect's roll.
        _previous = 0;
        _hitRolled = false;
        for (var index = 0; index < 2; index++) {
            var effect = entry.Effects[index];
            switch (effect.Prerequisite) {
                // Prerequisite 0 marks an empty slot.
                case 0: continue;
                // Applies to the caster's own outcome with the prerequisite forced true; when not
                // live (a preview), Step runs even on a miss so the effect can be shown.
                case 3:
                    if (resolution.Self == null) continue;
                    _prerequisite = true;
                    var threw = !Hits(resolution, effect, index, resolution.Self, live);
                    if (!threw || !live) Step(resolution, effect, index, resolution.Self, live);
                    break;
                // Only the first target is affected, with no prerequisite check and no hit roll.
                case 6 or 7 or 8:
                    if (resolution.Targets.Count > 0)
                        Step(resolution, effect, index, resolution.Targets[0], live);
                    break;
                default:
                    foreach (var going in resolution.Targets) {
                        // A live projectile from a caster checks line of fire against each
                        // non-object target first; a target voided by that check is skipped.
                        if (live && entry.Projectile && caster != null && !going.Who.Object)
                            LineOfFire(resolution, going);
                        if (going.Void) continue;
                        _prerequisite = Prerequisite(effect, index, going);
                        if (!_prerequisite) {
                            // A failed prerequisite on the first slot marks the target's chance as
                            // 255, the no-roll marker.
                            if (index == 0) going.Chance = 255;
                            continue;
                        }
                        // In a preview a miss still steps, so predicted effects appear regardless
                        // of the roll.
                        if (!Hits(resolution, effect, index, going, live) && live) continue;
                        Step(resolution, effect, index, going, live);
                        // Cube targets, except kinds 2 and 4, are reset after each applied effect.
                        if (going.Who.Cube && going.Who.CubeKind is not (2 or 4)) going.Reset();
                    }
                    break;
            }
        }
        // Results committing together once every effect is decided
        foreach (var outcome in resolution.Self == null
            ? resolution.Targets : [.. resolution.Targets, resolution.Self]) {
            // Self is settled after all targets.
            Settle(outcome);
            outcome.Showing();
        }
        // Cost is paid only for live resolutions with a caster, after the outcomes are settled.
        if (live && caster != null)
            resolution.Paid = Pay(entry, caster, true);
        return resolution;
    }

    private bool Prerequisite(ActionEffect effect, int index, Outcome target) {
        var prerequisite = effect.Prerequisite;
        // Prerequisite 1 excludes Kind 4 targets on the second slot only.
        if (index != 0 && prerequisite == 1 && target.Kind == 4) return false;
        var fighter = target.Who;
        // A status can be taken only if none of its delay bits are in the fighter's immunities and
        // the fighter has none of its AnyFlags set.
        bool Takes(int bit) {
            var status = _view.Content.Field.Status(bit);
            return (status.Delays & fighter.Immunity) == 0
                && (status.AnyFlags & fighter.Status) == 0;
        }
        bool HasBlade() => fighter.Blade.Id != 0;
        bool HasArmour() {
            var any = fighter.Shield.Id != 0;
            foreach (var limb in fighter.Limbs) any |= limb.Armour.Id != 0;
            return any;
        }
        // Codes 26 to 29 map to status bits 21 to 24 and need a blade; 30 to 33 map to 25 to 28
        // and need any armour or shield; unknown codes fail.
        return prerequisite switch {
            >= 1 and <= 3 => true,
            4 => (fighter.Class & 7) == 2,
            5 => (fighter.Class & 7) != 2,
            9 => Takes(5),
            10 => Takes(7),
            11 => Takes(9),
            12 => Takes(19) && (HasBlade() || HasArmour()),
            13 => Takes(4),
            14 => Takes(6),
            15 => Takes(8),
            16 => Takes(10),
            17 => Takes(20) && (HasBlade() || HasArmour()),
            18 => Takes(Silence),
            19 => Takes(12),
            20 => Takes(Curse),
            21 => Takes(Numbness),
            22 => Takes(Regen),
            23 => Takes(14),
            24 => Takes(Paralysis),
            25 => Takes(Poison),
            >= 26 and <= 29 => Takes(prerequisite - 5) && HasBlade(),
            >= 30 and <= 33 => Takes(prerequisite - 5) && HasArmour(),
            34 => Takes(29),
            35 => Takes(30) && (fighter.Class & 7) == 2,
            36 => Takes(30) && (fighter.Class & 7) != 2,
            37 => true, 38 => true, 39 => true,
            _ => false
        };
    }

    /// <summary>Every effect is resolved on every applicable target
    /// before any result showing happens, so a hit and a miss on the
    /// same action come up together.</summary>
    private bool Hits(Resolution r, ActionEffect effect, int index,
        Outcome target, bool live) {
        // Non-void objects always get 100 before the status and prerequisite adjustments.
        var chance = target is { Void: false, Who.Object: true } ? 100
            : HitFunction(r, effect, index, target, live);
        if (r.Record.CostKind == 1 && (target.Who.Status & 0x80000000) != 0)
            chance = 0;
        // 255 means "no roll"; it skips the doubling and the cap and makes the call report a miss.
        if (!_prerequisite) chance = 255;
        if (chance != 255) {
            // Status bit 0x4 on the target doubles the chance, with the cap applied afterwards,
            // for example 60 becomes 100, not 120.
            if (!target.Void && (target.Who.Status & 0x00000004) != 0)
                chance *= 2;
            if (chance > 100) chance = 100;
        }
        // The shown chance is recorded from the first slot, or from the second when the first left
        // the 255 marker, and is masked to a byte.
        if (index == 0 || target.Chance == 255) target.Chance = chance & 0xFF;
        // The roll is drawn before the 255 check, so every call consumes one random number.
        var roll = Random(100);
        if (chance == 255) return _hitRolled = false;
        // The player's attacks land a notch oftener.
        if (r.Caster != null && r.Caster == Ashley) chance += 10;
        // Also stored for HitFunction case 1 on the next slot.
        return _hitRolled = roll < chance;
    }

    private int HitFunction(Resolution r, ActionEffect effect, int index,
        Outcome target, bool live) {
        var caster = r.Caster;
        var subject = target.Who;

        // Reduces a value by the fighter's Risk percent: 40 at Risk 25 gives 30.
        int Scaled(int value, Combatant fighter) => value * (100 - fighter.Risk) / 100;

        // When live, adds centred random spread; then adds the caster's Gems and subtracts the
        // subject's Guards. Negatives clamp to 0 and an exact 255 becomes 254, so the result can
        // never be the no-roll marker.
        int Vary(int h) {
            if (live) h += Bell(Silence) - 5;
            h += Gems(r, (Combatant)caster) - Guards(r, effect, (Combatant)subject);
            return h < 0 ? 0 : h == 255 ? 254 : h;
        }

        // A limb index outside the subject's limbs contributes no limb agility.
        var limbAgility = target.Limb >= 0 && target.Limb < subject.Limbs.Count
            ? subject.Limbs[target.Limb].Agility : 0;
        switch (effect.Hit) {
            case 0: return unchecked((int)0x8007E974);
            // Follows the previous slot's roll: 100 after a hit, the no-roll marker after a miss.
            case 1: return _hitRolled ? 100 : 255;
            case 2: return 100 + Gems(r, (Combatant)caster) - Guards(r, effect, (Combatant)subject);
            case 3: // attacker agility versus target agility limb + 100
                // For example caster agility 60 at Risk 0 against subject 50 plus limb 10 gives
                // 60-60+100 = 100 before Vary.
                return Vary((caster != null ? Scaled(Agility((Combatant)caster), (Combatant)caster) : 0)
                    - Scaled(Agility((Combatant)subject) + limbAgility, (Combatant)subject) + 100);
            case 4: // attacker intelligence versus target's limb by its hp
                var mental = Scaled(Intelligence((Combatant)subject) + limbAgility, (Combatant)subject);
                // The subject's defence shrinks with its hp fraction; at half hp it defends with
                // half.
                mental = subject.MaxHp != 0 ? mental * subject.Hp / subject.MaxHp : 0;
                return Vary((caster != null ? Scaled(Intelligence((Combatant)caster), (Combatant)caster) : 0) - mental);
            case 5:
                // Same as case 3 but with a base of 130 less the action's cost.
                return Vary((caster != null ? Scaled(Agility((Combatant)caster), (Combatant)caster) : 0)
                    - Scaled(Agility((Combatant)subject) + limbAgility, (Combatant)subject) + 130
                    - r.Record.Cost);
            // Risk 0 gives 150*100/256 = 58.
            case 6: return (((caster?.Risk ?? 0) + 150) * 100 / 0x100) is var v and not 255 ? v : 254;
            default: // 7 chain attack
                var evasion = target.Limb >= 0 && target.Limb < subject.Limbs.Count
                    ? subject.Limbs[target.Limb].ChainEvasion : 0;
                // Evasion 0 gives 100; evasion 51 gives 204*100/255 = 80.
                return ((255 - evasion) * 100 / 0xFF) is var e and not 255 ? e : 254;
        }
    }

    /// <summary>20 for a drawn caster whose blade has the bit for the
    /// action's kind (2 for magic, 1 otherwise); 0 otherwise.</summary>
    private static int Gems(Resolution r, Combatant? caster)
        => caster is { Drawn: true } && caster.Blade.Has(r.Record.CostKind == 1 ? 2 : 1) ? 20 : 0;

    /// <summary>20 for a drawn target's shield guarding the action's kind;
    /// 20 more for a shield guarding the effect's status.</summary>
    private static int Guards(Resolution r, ActionEffect effect, Combatant target) {
        // Undrawn targets get no guard bonus.
        if (!target.Drawn) return 0;
        var total = 0;
        var action = r.Record.Id;
        var magic = r.Record.CostKind == 1;
        // The && binds inside the non-magic branch: magic needs only shield bit 6, while other
        // actions need bit 5 and an action id below 0x28 or from 0x36 to 223.
        if (magic ? target.Shield.Has(6) : target.Shield.Has(5)
            && (action < 0x28 || action is >= 0x36 and <= 223))
            total += 20;
        // Maps the effect code to the status bit a shield can guard; unmapped effects map to 0 and
        // add nothing.
        var bit = effect.Effect switch {
            1 => Silence, 2 => 12, 3 => Regen, 5 => 14, 11 => Poison, 15 => Curse,
            16 => 19, 17 => 21, _ => 0
        };
        if (bit != 0 && target.Shield.Has(bit)) total += 20;
        return total;
    }

    private static int Agility(Combatant c) {
        var total = c.EffectiveAgility + c.Accessory.Agility;
        foreach (var limb in c.Limbs) total += limb.Armour.Agility;
        // Blade and shield count only while drawn; Intelligence follows the same rule.
        if (c.Drawn) total += c.Blade.Agility + c.Shield.Agility;
        return total;
    }

    private static int Intelligence(Combatant c) {
        var total = c.EffectiveIntelligence + c.Accessory.Intelligence;
        foreach (var limb in c.Limbs) total += limb.Armour.Intelligence;
        if (c.Drawn) total += c.Blade.Intelligence + c.Shield.Intelligence;
        return total;
    }

    private void Step(Resolution r, ActionEffect effect, int index,
        Outcome target, bool live) {
        var subject = target.Who;
        // Any effect on a non-void destructible object becomes the +999 hp change, and Handle is
        // not called.
        if (!target.Void && subject.Object) {
            target.HpMode = 1; // destructible object: +999 hp
            target.Hp += 999;
        } else if (r.Record.CostKind == 1) {
            // Targets with any status in 0x80040000 ignore magic and reset _previous.
            if (!target.Void && (subject.Status & 0x80040000) != 0)
                _previous = 0;
            else Handle(r, effect, index, target, live);
            // After any magic on a non-void target, status bits 0x61000 it holds are queued for
            // clearing, whether or not the effect applied.
            if (!target.Void) target.Clear |= subject.Status & 0x61000;
        } else {
            Handle(r, effect, index, target, live);
        }
        // A kill by the player's own action is counted once
        if (live && r.Caster == Ashley && r.Self != null && !target.Void && !subject.Object
            && subject != Ashley
            && r.Record.CostKind is 2 or 3 or 6
            && target.Hp >= subject.Hp && !subject.Tallied) {
            subject.Tallied = true;
            _view.CountKill();
        }
    }

    private bool Afflict(Outcome target, int bit) {
        var who = target.Who;
        var bits = _view.Content.Field.Status(bit);
        // Objects, and targets already showing any of the status's AnyFlags, are not afflicted.
        if (who.Object || (who.Status & bits.AnyFlags) != 0) return false;
        // Sets delay bits the target is not immune to, either not already held or listed in
        // AllFlags; AllFlags bits already held are queued for clearing, so such statuses toggle.
        var set = bits.Delays & ~who.Immunity & (~who.Status | bits.AllFlags);
        var clear = bits.AllFlags & who.Status;
        target.Set |= set;
        target.Clear |= clear;
        return (set | clear) != 0;
    }

    private bool Cure(Outcome target, int bit) {
        if (target.Who.Object) return false;
        // Only delay bits the target currently holds are cleared, and the return value reports
        // whether any were.
        var status = _view.Content.Field.Status(bit).Delays & target.Who.Status;
        target.Clear |= status;
        return status != 0;
    }

    private void Handle(Resolution r, ActionEffect effect, int index,
        Outcome t, bool live) {
        var subject = t.Who;
        // The first switch handles status, marker and stat effects; the second handles
        // amount-based ones. Each code matches at most one case overall.
        switch (effect.Effect) {
            case 0: // nothing
                return;
            case >= 1 and <= 26: // apply statuses
                // ClassMode is set only for codes below 19 other than 12 and 14: codes 6 to 10 and
                // Regen give 2, the rest 1.
                if (Afflict(t, StatusBits[effect.Effect])
                    && effect.Effect is not (>= 19 or 12 or 14))
                    t.ClassMode = effect.Effect is >= 6 and <= 10 or Regen ? 2 : 1;
                // Analyzed is set whenever code 14 runs live, even if the status was not applied.
                if (effect.Effect == 14 && live) subject.Analyzed = true;
                break;
            case 31: t.Clear |= subject.Status & 0x1FFE1FE0; break;
            case 32: t.Clear |= subject.Status & 0xE000;
                if ((subject.Status & 0xE000) != 0) t.ClassMode = 2;
                break;
            case >= 27 and <= 30: // cure
                if (Cure(t, effect.Effect switch {
                    27 => Regen, 28 => 14, 29 => Poison, _ => Paralysis
                })) t.ClassMode = 2;
                break;
            case 33 or 36 or 39:
                if (r.Self != null) r.Self.Marked = true;
                break;
            case 34:
                // Cures status 30 and sets the pending Hp change equal to the subject's current Hp
                // with mode 1.
                Cure(t, 30); t.HpMode = 1; t.Hp = subject.Hp; break;
            case 35:
                // Wear is twice the pending Hp so far, mirrored onto the limb when its index is 0
                // to 5.
                t.Wear = 2 * t.Hp;
                if (t.Limb is >= 0 and < 6) t.LimbWear[t.Limb] = 2 * t.Hp;
                t.WearMode = 1;
                break;
            case 37:
                if (live) _view.Flags[FlinchFront] = 1;
                break;
            case 38:
                if (live) _view.Flags[PopupFrames] = 1;
                break;
            case >= 50 and <= 57: // +1..4 to a skill
                // Gains 1 to 4; codes 50 to 54 use mode 2 and 55 to 57 mode 1, so 53 raises MaxHp
                // with mode 2 and 57 raises Agility with mode 1.
                var steps = Random(4) + 1;
                var skill = effect.Effect;
                var mode = skill <= 54 ? 2 : 1;
                switch ((skill - 50) % 5) {
                    case 0: t.Strength += steps; t.StrengthMode = mode; break;
                    case 1: t.Intelligence += steps; t.IntelligenceMode = mode; break;
                    case 2: t.Agility += steps; t.AgilityMode = mode; break;
                    case 3: t.MaxHp += steps; t.MaxHpMode = mode; break;
                    default: t.MaxMp += steps; t.MaxMpMode = mode; break;
                }
                break;
        }
        switch (effect.Effect) {
            case 58:
                // Cleared before Amount, which can set it; a critical shows as HpMode 3.
                _critical = false;
                var wear = Amount(r, effect, index, t, live);
                t.Hp += wear;
                t.HpMode = _critical ? 3 : 1;
                if (t.Void) break;
                // Split also adds the per-limb share into LimbHp; Wear is applied to the fighters
                // only in live resolutions.
                var split = Split(r.Record, t, wear);
                if (!subject.Object) t.Clear |= subject.Status & 0x8000;
                if (!live) break;
                Wear(r.Record, (Combatant)r.Caster, (Combatant)subject, wear, split);
                break;
            case 59: // reduce mp
                var mp = Amount(r, effect, index, t, live);
                // The drain is capped at the subject's current Mp, and _previous records the
                // capped amount.
                if (subject.Mp < mp) { mp = subject.Mp; _previous = subject.Mp; }
                t.MpMode = 1; t.Mp += mp;
                break;
            case 60: // reduce blade power point
                if (subject.Blade.Id == 0) break;
                // Queues the blade's full current Pp with mode 1.
                t.BladePp += subject.Blade.Pp; t.BladePpMode = 1;
                break;
            case 61: // reduce shield power point
                // Needs _landed as well as a shield.
                if (!_landed || subject.Shield.Id == 0) break;
                t.ShieldPp += subject.Shield.Pp; t.ShieldPpMode = 1;
                break;
            case 62: // heal
                var healed = Amount(r, effect, index, t, live);
                t.HpMode = 2; t.Hp += healed;
                if (t.Void) break;
                HealLimbs(t, healed);
                break;
            case 63: // add mp
                t.Mp += Amount(r, effect, index, t, live); t.MpMode = 2;
                break;
            case 64: // increase blade power point
                t.BladePp += Amount(r, effect, index, t, live); t.BladePpMode = 2;
                break;
            case 65: // increase blade durability
                t.BladeDp += Amount(r, effect, index, t, live); t.BladeDpMode = 2;
                break;
            case 66:
                var risk = Amount(r, effect, index, t, live);
                // RiskMode is set only for a nonzero change.
                if (risk != 0) { t.Risk += risk; t.RiskMode = 2; }
                break;
            default:
                // Blow skills depend on the stored blow action: 40 needs a magic blow, 41 a
                // non-magic one, 49 a landed blow, and 42 to 48 need the blow affinity to equal
                // the code minus 42.
                if (effect.Effect is >= 40 and < 50) { // blow skills
                    var blow = _view.Content.Field.Action(_blowAction);
                    var fires = effect.Effect switch {
                        40 => blow.CostKind == 1,
                        41 => blow.CostKind != 1,
                        49 => _landed,
                        _ => _blowAffinity == effect.Effect - 42
                    };
                    if (!fires) break;
                    var delta = Amount(r, effect, index, t, live);
                    t.HpMode = 2; t.Hp += delta;
                    if (t.Void) break;
                    HealLimbs(t, delta);
                    break;
                }
                break;
        }
    }

    /// <summary>
    /// Divides a limb-level amount into six per-limb shares, adds them to the outcome's LimbHp and
    /// returns them.
    /// </summary>
    private static int[] Split(ActionRecord record, Outcome t, int amount) {
        var split = new int[6];
        var fighter = t.Who;
        var limb = t.Limb;
        switch (record.TargetKind) {
            // Uses the struck limb's percentages: 100 with shares 50 and 50 gives 50 to each of
            // those limbs.
            case 5: case 7: case 14: // a part only
                if (limb is >= 0 && limb < fighter.Limbs.Count)
                    for (var l = 0; l < 6; l++)
                        split[l] = amount * fighter.Limbs[limb].Split[l] / 100;
                break;
            case 6: case 8: case 11: case 12: // one specific limb, full value
                // The whole amount goes to the struck limb if its index is 0 to 5.
                if (limb is >= 0 and < 6) split[limb] = amount;
                break;
            case <= 4: // share by meshes
                var count = 0;
                foreach (var mesh in fighter.Limbs) if (mesh.MaxHp != 0) count++;
                if (count > 0)
                    for (var l = 0; l < 6 && l < fighter.Limbs.Count; l++)
                        if (fighter.Limbs[l].MaxHp != 0) split[l] = amount / count;
                break;
            default:
                break;
        }
        for (var l = 0; l < 6; l++) t.LimbHp[l] += split[l];
        return split;
    }
}
