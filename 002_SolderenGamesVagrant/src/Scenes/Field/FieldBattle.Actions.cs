/*
 * Gathers the combatants and limbs an action reaches and redirects projectiles that meet a body,
 * crate, platform or floor on the way. It also runs arts, spells and items through a Casting
 * phase, and applies damage and death. The rest scores and filters enemy choices. Art, BeginCast
 * and UseItem set the shared spell fields and _phase, then call HoldCamera, which parks a start
 * callback in _onSettled. StepCast runs that callback once the camera settles, then steps the cast
 * frames through the session, releasing the stored _resolution. _frames is rewritten at each stage
 * as the countdown for the current step.
 */
using System;
using System.Collections.Generic;
using Godot;
using Godot.Collections;
using Solderen.Games.Vagrant.Runtime;
using Solderen.Games.Vagrant.Installation;
using Array = System.Array;
using Combatant = Solderen.Games.Vagrant.Battle.FieldBattleController<Solderen.Games.Vagrant.Scenes.Field.EventActor>.Combatant;
using Standing = Solderen.Games.Vagrant.Battle.FighterStanding;
using Resolution = Solderen.Games.Vagrant.Battle.BattleResolution;
using Outcome = Solderen.Games.Vagrant.Battle.BattleOutcome;
using Phase = Solderen.Games.Vagrant.Battle.BattlePhase;
using Shape = Solderen.Games.Vagrant.Battle.BattleShape;
using BattleSession = Solderen.Games.Vagrant.Battle.BattleSession;

namespace Solderen.Games.Vagrant.Scenes.Field;

public sealed partial class FieldBattle
{
    /// <summary>
    /// Returns (combatant, limb) pairs for the action. Target kinds up to 4 take the target's
    /// Struck limb, and 5 and 7 take the requested limb. Kinds 6, 8, 11 and 12 take every limb with
    /// MaxHp above zero whose aim point lies inside the shape. Any other kind yields an empty list.
    /// </summary>
    List<(Combatant, int)> Reckoned(ActionRecord record, Combatant caster, Combatant target, int limb)
    {
        var at = Middle(target);
        Shape shape;
        if (record.TargetKind is 11 or 12)
        {
            var from = Middle(caster);
            var to = at - from;
            // Elevation from caster to target: radians times 4096 / Tau gives units of 4096 per
            // turn, and /16 gives 256 per turn, offset by 64. A level target gives 0 + 64 = 64; a
            // target straight along +Y gives Tau/4 → 1024 → 64 → 128.
            var delta = (int)(Mathf.Atan2(to.Y, new Vector2(to.X, to.Z).Length()) * 4096 / Mathf.Tau / 16) + 64;
            // Only the low three bits of Range[3] select the shape kind; the shape is anchored at
            // the caster's middle and faces the target.
            shape = new(record.Range[3] & 7, record.Range[0], record.Range[1], record.Range[2], delta, caster.Actor.FacingToward(at), from.ToNumerics());
        }
        else shape = Shape.Of(record.Area, 0, at.ToNumerics());
        var found = new List<(Combatant, int)>();
        switch (record.TargetKind)
        {
            case <= 4:
                found.Add((target, target.Struck)); break;
            case 5: case 7:
                found.Add((target, limb)); break;
            case 6: case 8: case 11: case 12: // whole-limbs classes: every present and in the volume
                for (var slot = 0; slot < target.Limbs.Count; slot++)
                    if (target.Limbs[slot].MaxHp > 0 && shape.Holds(Aim(target, slot).ToNumerics())) found.Add((target, slot));
                break;
        }
        return found;
    }

    /// <summary>
    /// Walks 32 equal steps from the caster's middle toward the aimed limb or body. At each point
    /// it tests combatants, then crates, then platforms, then the floor, and stops at the first
    /// hit. A different combatant becomes the new target, and blocking scenery marks the outcome
    /// Void. Steps are floored per axis, so a 100-unit gap steps by 3 and ends at 96, while -100
    /// steps by -4 and ends at -128.
    /// </summary>
    void LineOfFire(Resolution r, Outcome entry)
    {
        if (entry.Void || r.Caster is not { } caster) return;
        var from = Middle((Combatant)caster);
        var to = entry.Limb >= 0 ? Aim((Combatant)entry.Who, entry.Limb) : Middle((Combatant)entry.Who);
        var step = new Vector3(Mathf.Floor((to.X - from.X) / 32), Mathf.Floor((to.Y - from.Y) / 32), Mathf.Floor((to.Z - from.Z) / 32));
        var point = from;
        for (var flight = 0; flight < 32; flight++)
        {
            point += step;
            foreach (var struck in Combatants.Values)
                if (struck != caster && !struck.Dead && !struck.Cube && struck.Actor.Visible && (struck.Side & 0xffea) == 0)
                {
                    var actor = struck.Actor.Position; var half = struck.Height / 2;
                    // The box spans Girth horizontally and Height vertically, centred half a
                    // height below Position. The dot product ignores bodies behind the caster on
                    // the horizontal plane.
                    if (System.Math.Abs(actor.X - point.X) < struck.Girth && System.Math.Abs(actor.Y - half - point.Y) < half
                        && System.Math.Abs(actor.Z - point.Z) < struck.Girth && (actor.X - from.X) * step.X + (actor.Z - from.Z) * step.Z >= 0)
                    {
                        // Reaching the intended target leaves the entry unchanged; only an
                        // intervening body replaces it, struck on its Struck limb.
                        if (struck != entry.Who) { entry.Who = struck; entry.Limb = struck.Struck; }
                        return;
                    }
                }
            foreach (var crate in _view.Crates)
            {
                // Crates sit on a 128-unit grid: cell 2 has its centre at 320, with a vertical
                // extent from Bottom - 128 up to Bottom.
                var centre = new Vector3(crate.X * 128 + 64.0f, crate.Bottom, crate.Z * 128 + 64.0f);
                if (System.Math.Abs(centre.X - point.X) < 63 && System.Math.Abs(centre.Y - 64 - point.Y) < 64
                    && System.Math.Abs(centre.Z - point.Z) < 63 && (centre.X - from.X) * step.X + (centre.Z - from.Z) * step.Z >= 0)
                {
                    var onto = Crate(crate.Id);
                    // A crate with no matching combatant simply absorbs the shot.
                    if (onto != null) { entry.Who = onto; entry.Limb = -1; }
                    else entry.Void = true;
                    return;
                }
            }
            foreach (var block in _view.PlatformPoints())
                if (System.Math.Abs(block.X - point.X) < 64 && System.Math.Abs(block.Y + 32 - point.Y) < 32 && System.Math.Abs(block.Z - point.Z) < 64)
                { entry.Void = true; return; }
            // A point at or past the floor height voids the shot.
            if (_view.FloorAt(point) is { } floor && point.Y >= floor) { entry.Void = true; return; }
        }
    }

    /// <summary>
    /// Keeps the requested limb only when the target kind allows limb targeting and a limb was
    /// given (limb ≥ 0); otherwise falls back to the target's Struck limb.
    /// </summary>
    List<(Combatant, int)> Request(ActionRecord record, Combatant target, int limb) => [(target, _view.Content.Field.TargetKind(record.TargetKind).Targetability && limb >= 0 ? limb : target.Struck)];

    bool StepAbilities()
    {
        // Copied into locals because properties cannot be passed by ref, and written back after.
        int lastGrade = LastGrade, grades = Grades;
        // The whole timing window runs in the session. Its random roll comes from RandiRange,
        // which includes both ends, so it yields 0 through 7. The HUD cue sits at Ashley's
        // position shifted down the Y axis by Crown.
        bool hold = BattleSession.StepAbilityWindow(_attacker, _victim, Ashley, _struck, _landed, _blow, ChainSlots, DefenseSlots, _frames,
            ref _landAt, ref _chain, ref _lastButton, ref _attempted, ref lastGrade, ref grades, _pressed,
            () => _random.RandiRange(0, 7),
            window => _hud?.Cue(Ashley.Actor.Position - new Vector3(0, Crown(Ashley), 0), window, Project),
            (grade, icon) => _hud?.Timing(grade, icon),
            UseAbility, chain => _view.CountAbilityPoint(chain), chain => _hud?.Chains(chain));
        LastGrade = lastGrade; Grades = grades;
        return hold;
    }

    /// <summary>
    /// Resolves and applies the ability against one (combatant, limb) pair with flinch enabled, and
    /// keeps MaxChain as a running maximum. The visual runs from Ashley to the last struck
    /// combatant on a chain and in the reverse direction otherwise.
    /// </summary>
    void UseAbility(int id, bool chain)
        => BattleSession.ExecuteAbility(_view.Content.Field, _resolver, id, chain, Ashley, _lastStruck, _attacker, _victimLimb,
            (action, caster, target, limb) => Resolve(action, (Combatant)caster, [((Combatant)target, limb)], true),
            (outcome, action, flinch) => Apply(outcome, action, flinch, true),
            links => _view.MaxChain = Math.Max(_view.MaxChain, links),
            visual => _view.PlayResident(visual, chain ? Ashley.Actor : _lastStruck.Actor, chain ? _lastStruck.Actor : Ashley.Actor));

    /// "" on success; a message to show otherwise.
    public string Art(int id, FieldPlayer player)
    {
        var definitions = _view.Content.Data("spells");
        // An unknown id yields an empty dictionary rather than failing, and ValidateArt then
        // judges that empty data.
        var action = definitions["actions"].AsGodotDictionary().GetValueOrDefault(id.ToString(), new Dictionary()).AsGodotDictionary();
        if (BattleSession.ValidateArt(Ashley, EnemyActing, Drawn, _phase, action.ToJson()) is { } blocked) return blocked;
        (Combatant who, int limb)? best = BattleSession.FindNearestArtTarget(Ashley.Actor.Position.ToNumerics(), _view.Content.Field.TargetKind(_view.Content.Field.Action(id).TargetKind).Item4,
            Combatants.Values, c => c.Actor.Visible, c => InSphere(Ashley, c), c => c.Actor.Position.ToNumerics());
        // No visible combatant within reach ends the art before any state changes.
        if (best is not { } t) return _view.RetailMessage(0);
        // A fresh art starts a new exchange with no links counted.
        _links = 0; _exchanges = 1;
        _resolution = Resolve(id, Ashley, Request(_view.Content.Field.Action(id), t.who, t.limb), true);
        player.Halt();
        _spell = action;
        // _artNumber picks the art clip later in StepCast, where any value of 0 or more selects
        // the art branch; for example, id 186 gives (186 - 184) % 4 = 2.
        _spellTarget = t.who; _acted = new(Ashley, id, t.who); _victimLimb = t.limb; _artNumber = (id - 184) % 4; _released = false;
        _view.Attacked();
        Ashley.Actor.Facing = Ashley.Actor.FacingToward(t.who.Actor.Position);
        _phase = Phase.Casting;
        HoldCamera(Ashley, t.who, action, () =>
        {
            if (Play(Ashley, 91, 8, false) is null) Play(Ashley, 93, 8, false);
            // Converts the clip length in seconds to 30 frames per second, with a floor of 10. A
            // 1.2 s clip gives 36 frames, and a missing player assumes 0.5 s, giving 15.
            _frames = Math.Max(10, (int)Math.Ceiling((Ashley.Actor.Player?.CurrentAnimationLength ?? 0.5) * 30));
            _view.Announce(25, action["name"].AsString());
        });
        return "";
    }

    /// "" on success; a message to show otherwise.
    public string Cast(int id, FieldPlayer player, Action confirmed = null)
    {
        var spells = _view.Content.Data("spells");
        var spell = spells["actions"].AsGodotDictionary().GetValueOrDefault(id.ToString(), new Dictionary()).AsGodotDictionary();
        if (BattleSession.ValidateCast(Ashley, EnemyActing, _phase, spell.ToJson()) is { } blocked) return blocked;
        var action = _view.Content.Field.Action(id);
        // A first range byte of 255 means the action borrows Ashley's weapon range.
        var shape = Shape.Of(action.Range[0] == 255 ? Ashley.WeaponRange : action.Range, Ashley.Actor.Facing, Middle(Ashley).ToNumerics());
        var found = Scan(action, Ashley, shape);
        if (found.Count == 0) return _view.RetailMessage(0);
        // The aim picker offers one entry per target, each with its list of limbs.
        var grouped = BattleSession.GroupCandidates(found);
        player.Halt();
        // The picker's confirm callback runs the caller's hook before BeginCast, and a refused
        // picker reports "Not now."
        if (!AimAt(grouped, spell, (target, limb) => { confirmed?.Invoke(); BeginCast(id, spell, target, limb, found, player); }, null, id)) return "Not now.";
        return "";
    }

    void BeginCast(int id, Dictionary spell, Combatant target, int limb, List<(Combatant, int)> found, FieldPlayer player)
    {
        if (Ashley == null) return;
        var record = _view.Content.Field.Action(id);
        // Cost is checked only once the aim is confirmed (Resolve pays it), so cancelling the
        // picker costs nothing.
        if (!Pay(record, Ashley, false)) return;
        _links = 0; _exchanges = 1;
        // Area widens the confirmed pick to the full set of pairs the action covers, drawing on
        // the scanned candidates.
        _resolution = Resolve(id, Ashley, Area(record, Ashley, target, limb, found), true);
        _view.Acted(id);
        player.Halt();
        _spell = spell;
        _spellAction = id; _spellTarget = target; _acted = new(Ashley, id, target); _released = false;
        // Self-casts leave Ashley's facing as it is.
        if (target != Ashley) Ashley.Actor.Facing = Ashley.Actor.FacingToward(target.Actor.Position);
        _phase = Phase.Casting;
        HoldCamera(Ashley, target, spell, () =>
        {
            // Clip 87 is the fallback when clip 85 cannot play; the chant loop starts with mode 2.
            if (Play(Ashley, 85, 6, false) is null) Play(Ashley, 87, 6, false);
            Chant(2);
            _view.Announce(23, spell["name"].AsString());
        });
    }

    void Chant(int mode)
    {
        // Keeps the handle so EndChant can stop the loop later; 96 frames becomes the chant
        // countdown.
        _chant = _view.PlayResident(56, Ashley.Actor, Ashley.Actor, -1, mode);
        _frames = 96;
    }

    void EndChant()
    {
        // The effect node may already be freed, so validity is checked before switching its mode
        // off.
        if (_chant is not null && GodotObject.IsInstanceValid(_chant)) _chant.Mode = FieldEffect.Flank.None;
        _chant = null;
    }

    void HoldCamera(Combatant actor, Combatant target, Dictionary action, Action start)
    {
        // Asks the session for a focus point and camera kind for this action pair, then hands them
        // to the gameplay camera.
        var (focus, kind) = BattleSession.CameraHoldTarget(actor.Actor.Position.ToNumerics(), target.Actor.Position.ToNumerics(), action.ToJson(), 90f);
        _view.Gameplay.Act(focus.ToGodot(), kind);
        _onSettled = start;
        // A one-frame countdown hands control to StepCast, which waits for the camera to settle
        // before running start.
        _frames = 1;
    }

    public void UseItem(Dictionary definition, Action apply)
    {
        // Without Ashley, or outside the Free phase, the item takes effect at once with no cast.
        if (Ashley == null || _phase != Phase.Free) { apply(); return; }
        _player?.Halt();
        _spell = definition; _spellAction = 0; _spellTarget = Ashley; _released = false; _artNumber = -1;
        _phase = Phase.Casting;
        HoldCamera(Ashley, Ashley, definition, () =>
        {
            // Deferring apply means the item's effect lands in StepCast's release step rather than
            // when the camera settles.
            _itemApply = apply;
            if (Play(Ashley, 85, 6, false) is null) Play(Ashley, 87, 6, false);
            Chant(1);
            if (definition.ContainsKey("name")) _view.Announce(27, definition["name"].AsString());
        });
    }

    void StepCast()
    {
        if (_onSettled is { } start)
        {
            // Nothing else advances until the camera settles; the start callback then runs exactly
            // once.
            if (!_view.Gameplay.Settled) return;
            _onSettled = null; start();
            return;
        }
        var flying = _castEffect is not null && GodotObject.IsInstanceValid(_castEffect) && !_castEffect.Finished;
        _session.StepCastFrame(flying, Lands(_castEffect), () => Ashley.Dead, ref _landing, ref _released,
            () =>
            {
                // Clearing _resolution after release keeps the same outcome from being applied
                // twice.
                if (_resolution is not null) Release(_resolution);
                _resolution = null;
            },
            () =>
            {
                if (_artNumber >= 0)
                {
                    Ashley.Actor.Animate(BattleSession.ArtClipName(Ashley.Category, _artNumber, Aim(_spellTarget, _victimLimb).ToNumerics(), Ashley.Actor.Position.ToNumerics()), 4, 0);
                }
                else
                {
                    EndChant();
                    // Items apply here and return false, skipping the release clip and the flying
                    // effect; spells and arts go on to the projectile.
                    if (_itemApply is { } rest) { _itemApply = null; rest(); _frames = 1; return false; }
                    if (Play(Ashley, 88, 4, false) is null) Play(Ashley, 89, 4, false);
                }
                _frames = Math.Max(10, (int)Math.Ceiling((Ashley.Actor.Player?.CurrentAnimationLength ?? 0.5) * 30));
                _castEffect = _view.PlayEffect(_spell.GetValueOrDefault("visual").AsInt32(), Ashley.Actor, _spellTarget.Actor);
                return true;
            },
            () =>
            {
                // Mastered.Add is true only the first time, so the mastery notice appears once per
                // spell and never for arts or items.
                if (_artNumber < 0 && _spellAction > 0 && _view.Mastered.Add(_spellAction)) _view.Announce(30, _spell["name"].AsString());
                _artNumber = -1; _spellAction = 0;
                Play(Ashley, 1, 6, false);
            });
    }

    void Release(Resolution r) => BattleSession.ApplyRelease(r, Ashley, (outcome, killer) => Apply(outcome, killer, true, true));

    (int Hp, int Chance) SpellReadout(int action, Combatant target, int limb)
    {
        var record = _view.Content.Field.Action(action);
        // A trial Resolve with its last flag false feeds the readout; the session's (chance, hp)
        // pair is reordered to (Hp, Chance).
        var (chance, hp) = BattleSession.SpellReadout(Resolve(action, Ashley, Request(record, target, limb), false), target.Hp);
        return (hp, chance);
    }

    public int TrapDamage(Combatant target, ActionEffect effect, int level, int limb, bool vary)
    {
        // The level is stored in the shared _trapLevel field, as Trap also does, before the damage
        // is computed.
        _trapLevel = level; return Trapped(effect, target, limb, vary, true);
    }

    public void Trap(int action, int visual, int level)
    {
        if (Ashley is not { Dead: false } to) return;
        _view.PlayEffect(visual, to.Actor, to.Actor, false);
        _trapLevel = level;
        // Trap resolutions have no caster and strike Ashley's Struck limb.
        Release(Resolve(action, null, [(to, to.Struck)], true));
        ShowStatus();
    }

    public Outcome UseAction(int action)
    {
        if (Ashley == null) return null;
        var r = Resolve(action, Ashley, [(Ashley, Ashley.Struck)], true);
        Release(r);
        ShowStatus();
        // Self-targeted, so the single outcome is Ashley's.
        return r.Targets[0];
    }

    /// Returns true when the blow ends the target.
    public bool Strike(Combatant target, int damage, bool flinch = true, bool front = true)
    {
        // Hp never goes below zero; the popup caps at 999, so a 1500 blow shows 999, and cubes
        // show no number at all.
        target.Hp = Math.Max(0, target.Hp - damage);
        if (!target.Cube) Number(target, Math.Min(999, damage).ToString());
        if (target.Dead || target.Hp == 0) return true;
        var action = target == Ashley
            ? (front ? AshleyFlinchFront : AshleyFlinchBack)
            : (front ? FlinchFront : FlinchBack);
        // The flinch clip's follow-up "{clip}_1" is queued behind it.
        if (flinch && Play(target, action, 2, false) is { } pain) target.Actor.Queue($"{pain}_1", 6);
        return false;
    }

    void Die(Combatant c)
    {
        c.Dead = true;
        // Bit 0x8000 also keeps the body out of LineOfFire checks.
        c.Side |= 0x8000;
        Play(c, Death, 4, true);
        if (c == Ashley)
        {
            // Ashley's death starts a 90-frame Dying phase instead of raising the felled and
            // defeated events.
            _phase = Phase.Dying; _frames = 90;
            return;
        }
        if (c.FelledBy >= 0) Felled?.Invoke(c, c.FelledBy);
        Defeated?.Invoke(c);
    }

    /// <summary>
    /// Effect 0, negatives and indices past the table all return -1.
    /// </summary>
    public static int StatusBit(int effect) => effect > 0 && effect < StatusBits.Length ? StatusBits[effect] : -1;

    /// <summary>
    /// Highest MP cost (cost kind 1) among the actions on the combatant's limbs, or 0 if none.
    /// Ashley always reports 1, so she always counts as magical.
    /// </summary>
    int MostMagic(Combatant c)
    {
        if (c == Ashley) return 1;
        var most = 0;
        foreach (var limb in c.Limbs)
            foreach (var action in limb.Actions)
                if (action != 0)
                {
                    var record = _view.Content.Field.Action(action);
                    if (record.CostKind == 1) most = Math.Max(most, record.Cost);
                }
        return most;
    }

    public static int Relation(Combatant from, Combatant to)
    {
        var mind = from.Mind;
        // Reads bits 6–7 of the relation entry, giving 0–3. The uint cast sends negative indices
        // to the fallback, as it does indices of 16 or more and a null Mind.
        return mind is not null && (uint)to.Index < 16 ? (int)((mind.Relations[to.Index] >> 6) & 3) : 0;
    }

    /// <summary>
    /// Weights, from heaviest: status AI levels ×6, Hp share ×4, armour shares ×2, Mp share ×1.
    /// Shares are scaled to 128. Status 12 counts only for magical combatants. With Hp 30 of 100
    /// and nothing else, 3840 &lt; 4400 applies -84, giving 6×-84 + 4×38 = -352.
    /// </summary>
    int WellBeing(Combatant c, Standing s)
    {
        var affliction = 0;
        var magical = MostMagic(c) != 0;
        for (var effect = 0; effect < 32; effect++)
            if ((s.Statuses >> effect & 1) != 0 && (effect != 12 || magical))
                affliction += _view.Content.Field.Status(effect).AILevel;
        if (s.Hp == 0) affliction -= 128;
        if (s.Hp * 128 < s.MaxHp * 44) affliction -= 84;
        var life = s.MaxHp != 0 ? s.Hp * 128 / s.MaxHp : 0;
        var tone = s.MaxMp != 0 ? s.Mp * 128 / s.MaxMp : 0;
        var armour = (s.BladeMaxDp != 0 ? s.BladeDp * 128 / s.BladeMaxDp : 0)
                   + (s.ShieldMaxDp != 0 ? s.ShieldDp * 128 / s.ShieldMaxDp : 0);
        return 6 * affliction + 4 * life + tone + 2 * armour;
    }

    List<Combatant> Fighters(bool includeHidden = false)
    {
        var result = new List<Combatant>();
        // Ashley, if alive, is always first in the list.
        if (Ashley is { Dead: false }) result.Add(Ashley);
        foreach (var c in Combatants.Values)
            if (c != Ashley && !c.Dead && !c.Cube
                && (includeHidden || c.Actor.Visible || (c.HopState != 0 && (c.Actor.Flags & EventFlags.Odd) != 0))) result.Add(c);
        return result;
    }

    bool Usable(Combatant enemy, int slot, int action)
    {
        // A missing limb, or one with under 2 Hp, cannot act.
        if (slot >= enemy.Limbs.Count || enemy.Limbs[slot].Hp < 2) return false;
        var record = _view.Content.Field.Action(action);
        // Paralysis blocks every action except cost kinds 1 and 2.
        var paralysed = enemy.Has(Paralysis) && record.CostKind is not (1 or 2); if (paralysed) return false;
        var affordable = record.CostKind switch
        {
            1 => enemy.Mp >= record.Cost && !enemy.Has(Silence),
            3 => enemy.Hp >= record.Cost + enemy.MaxHp / 2,
            4 => enemy.Blade.Dp >= record.Cost,
            _ => true
        };
        return affordable;
    }

    static (int Kind, bool Limbwise) Targeting(ActionRecord record)
    {
        // Masks over 1 << TargetKind. Kinds 1 and 3 give 1; 5, 7 and 14 give 2; 2, 4, 6, 8, 11 and
        // 12 give 3; the rest give 0. Limbwise covers kinds 3, 4, 7, 8 and 14.
        var flag = 1 << record.TargetKind;
        return ((flag & 0b1010) != 0 ? 1 : (flag & 0b100000010100000) != 0 ? 2 : (flag & 0b1100101010100) != 0 ? 3 : 0,
            (flag & 0b100000110011000) != 0);
    }

    static bool Harms(ActionRecord record, int action, Combatant target, bool help) =>
        ((record.Flags >> (help ? 14 : 15) & 1) != 0) != (action == 96 && (target.Class & 7) == 2);

    bool Allowed(Combatant enemy, int action, Combatant target)
    {
        var relation = Relation(enemy, target);
        // Relations 0 and 1 forbid every action on that target.
        if (relation < 2) return false;
        var record = _view.Content.Field.Action(action);
        if (Harms(record, action, target, true))
        {
            // A bit-14 action passes only at relation exactly 2. It also needs flag 0x100, or one
            // of flag bits 9–11 matching a hazard: bit 9 for silenceable, bit 10 for short on MP,
            // bit 11 for under half Hp.
            if (relation >= 3) return false;
            var magic = MostMagic(target);
            var silencable = (target.Status & 0x9e2b0) != 0 || (magic != 0 && target.Has(Silence));
            var badgered = magic != 0 && (target.Mp < magic || target.Mp * 2 < target.MaxMp);
            var bleeding = target.Hp * 2 < target.MaxHp;
            int hazards = (silencable ? 1 : 0) | (badgered ? 2 : 0) | (bleeding ? 4 : 0);
            if ((record.Flags & 0x100) == 0 && (record.Flags >> 9 & hazards) == 0) return false;
        }
        if (Harms(record, action, target, false) && relation < 3) return false;
        // A limbwise action may not be aimed at the acting enemy itself.
        return target != enemy || !Targeting(record).Item2;
    }
}
