/*
 * Holds the battle state that runs beside a field scene. Field actors are wrapped as Combatant
 * entries keyed by actor id; the "slot:0" actor becomes Ashley, and crates become cube combatants.
 * Step hands each frame to BattleSession.Step, which calls back through the explicit IBattleHost
 * members to run sphere targeting, strikes, casts, clocks and HUD updates. Player strikes, casts
 * and enemy plans (through IEnemyBattleHost.ExecutePlan) resolve their outcome first through the
 * shared BattleResolver. The result is parked in _blow, _resolution or _enemyCast/_enemyRelease
 * until the animation or effect reaches its landing point. Phase, frame counter and other flags
 * live in one BattleSession, so the session and this controller read the same values.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json.Nodes;
using CalnoDex.Imaging;
using Solderen.Games.Vagrant.Field;
using Solderen.Games.Vagrant.Installation;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Battle;

/// <summary>
/// Engine-owned battle state beside the field object: combatants, crates, the ability sphere,
/// strikes, casts, damage and enemy plans.
/// </summary>
public class FieldBattleController<TActor> : IBattleHost, IEnemyBattleHost where TActor : class, IBattleActor
{
    /// <summary>
    /// A BattleFighter bound to one field actor. Setting Actor also sets the base Body, so both
    /// always name the same object.
    /// </summary>
    public sealed class Combatant : BattleFighter
    {
        private TActor _actor;

        public TActor Actor
        {
            get => _actor;
            set
            {
                _actor = value;
                // Base-class code that works on Body must move the same actor this wrapper
                // exposes, so the two are assigned together.
                Body = value;
            }
        }
        public JsonObject Drops;
        public JsonArray DropItems;
        /// <summary>
        /// Counted by IBattleHost.TargetableHostileCount. A combatant whose Hp has reached zero
        /// stays untargetable even before Die marks it dead.
        /// </summary>
        public bool Targetable => Hostile && !Dead && Hp > 0 && !Suspended && Actor.Visible;
    }
    /// <summary>
    /// Clip numbers played as "{set}_{number}". Begin uses Draw or Sheathe, and Strike picks one of
    /// the three attack clips by the pitch toward the aim point.
    /// </summary>
    public const int Draw = 9, Sheathe = 10, AttackLow = 72, Attack = 73, AttackHigh = 74;
    /// <summary>
    /// Strike picks the flinch clip by whether the target is Ashley and whether the blow came from
    /// the front; Die plays Death once.
    /// </summary>
    public const int FlinchFront = 64, FlinchBack = 66, AshleyFlinchFront = 68, AshleyFlinchBack = 69, Death = 70;
    /// <summary>Retail primary-action records.</summary>
    public const int Degenerate = 1, Psychodrain = 2, Leadbones = 3, Slow = 5, Herakles = 6, Enlighten = 7,
        Invigorate = 8, Quicken = 10, Silence = 11, Regen = 13, Paralysis = 15, Poison = 16, Numbness = 17, Curse = 18;
    protected readonly IFieldBattleHost<TActor> _host;
    private readonly BattleResolver _resolver;
    private readonly EnemyController _enemies;
    public Combatant Ashley { get; private set; }
    public bool Drawn
    {
        get => _session.Drawn;
        private set => _session.Drawn = value;
    }
    /// <summary>
    /// Phase and frame counter are stored in _session, so BattleSession.Step and this controller
    /// always see the same values.
    /// </summary>
    private BattlePhase _phase { get => _session.Phase; set => _session.Phase = value; }
    private int _frames { get => _session.Frames; set => _session.Frames = value; }
    /// <summary>
    /// _target indexes _targets and _part indexes the limb list of that entry; both reset to 0
    /// whenever a sphere opens.
    /// </summary>
    private int _target;
    private int _part;
    private Combatant _attacker;
    protected Combatant _victim;
    private int _victimLimb;
    private bool _struck;
    private BattleResolution _blow;
    /// <summary>
    /// Frame mark at which the current blow lands, set by ParseStrikeCues in Strike and compared
    /// with _frames by the strike and defense readouts.
    /// </summary>
    private int _landAt;
    private FieldPlayer _player;
    /// <summary>
    /// Until the first Step supplies real input, every button reads as not pressed.
    /// </summary>
    private Func<string, bool> _pressed = _ => false;
    private const int PopupFrames = 32;
    /// <summary>
    /// Popups for numeric text, each aged one frame by StepNumbers and dropped once it reaches
    /// PopupFrames.
    /// </summary>
    private readonly List<(Vector3 at, int number, int frames)> _popups = [];
    protected readonly List<(Combatant actor, List<int> limbs)> _targets = [];
    private readonly List<Combatant> _objects = [];
    /// <summary>
    /// At most four crates are recorded here, only those of kind 2 or 4 that got an index below 16
    /// in PlaceObjects.
    /// </summary>
    private readonly Combatant[] _breakables = new Combatant[4];
    public event Action<Combatant> Defeated;
    public event Action<Combatant, int> Felled;
    public readonly Dictionary<string, Combatant> Combatants = new();
    protected BattleHudController _hud;
    public int[] ChainSlots { get; private set; } = new int[3];
    public int[] DefenseSlots { get; private set; } = new int[3];
    /// <summary>
    /// -1 until StepAbilities records a timing grade.
    /// </summary>
    public int LastGrade { get; private set; } = -1;
    private int _lastButton = -1;
    public bool GameOver => _session.GameOver;
    public bool Paused => _session.Paused;
    /// <summary>
    /// Only exposed while the session is paused and _target still points inside the list, so a
    /// shrunken list yields null rather than an index error.
    /// </summary>
    public Combatant SphereTarget => Paused && _target < _targets.Count ? _targets[_target].actor : null;
    public bool Busy => _session.Busy;
    private readonly HashSet<Combatant> _walking = [];
    public event Action AshleyActed;
    private BattleNavGrid _nav => _enemies.Nav;
    /// <summary>
    /// Read from the room document on first use and kept in _spots and _routes through the
    /// null-coalescing assignment.
    /// </summary>
    private int[] Spots => _spots ??= BattleNavGrid.ReadIntArray(_host.RoomDocument?["special_spots"] as JsonArray);
    private int[][] Routes => _routes ??= BattleNavGrid.ReadRoutes(_host.RoomDocument?["patrol_routes"] as JsonArray);
    private int[] _spots; private int[][] _routes;
    private int _chain;
    private bool _attempted;
    private Combatant _lastStruck;
    private JsonObject _spell;
    private Combatant _spellTarget;
    private BattleResolution _resolution;
    private int _spellAction;
    private bool _released;
    private bool _landing;
    private int _artNumber = -1;
    private readonly List<(int, string)> _cues = [];
    private bool _statusVisible = true;
    private readonly Random _random = new();
    /// <summary>Blows resolved so far this chain.</summary>
    public int Grades { get; private set; }
    /// <summary>
    /// Difference between the landing mark and the frame counter while Ashley is the attacker in a
    /// strike, else null; for example _landAt 18 with _frames 12 gives 6.
    /// </summary>
    public int? AshleyStrikeFrame => _phase == BattlePhase.Striking && ReferenceEquals(_attacker, Ashley) && _attacker != null
        ? _landAt - _frames : null;
    /// <summary>The tick Ashley's own block can still land on, when she is the struck one.</summary>
    public int? AshleyDefenseFrame => _phase == BattlePhase.Striking && ReferenceEquals(_victim, Ashley) && _victim != null && !_attempted
        ? _landAt - _frames : null;
    public bool EnemyActing => _enemyCast.HasValue || _enemyRelease.HasValue;
    private int _stagger { get => _session.Stagger; set => _session.Stagger = value; }
    private int _emptySphere { get => _session.EmptySphere; set => _session.EmptySphere = value; }
    private bool _wasActing { get => _session.WasActing; set => _session.WasActing = value; }
    private int _hostileCount { get => _session.HostileCount; set => _session.HostileCount = value; }
    /// <summary>Battle HUD owned by this controller.</summary>
    public BattleHudController Hud => _hud;
    private readonly BattleSession _session = new();

    /// <summary>
    /// The resolver is created with callbacks into this controller and the host. EnemyController
    /// must exist before Survey, because _nav reads _enemies.Nav.
    /// </summary>
    public FieldBattleController(IFieldBattleHost<TActor> host, BattleHudController hud = null)
    {
        _host = host;
        _hud = hud;
        // Random.Next throws on a negative bound, so non-positive bounds short-circuit to 0.
        _resolver = new BattleResolver(host.Content, n => n <= 0 ? 0 : _random.Next(n))
        {
            OnLineOfFire = LineOfFire,
            OnKillCounted = () => _host.CountKill(),
            OnSetFlag = flag => _host.Flags[flag] = 1,
            OnGearNotice = (owner, piece) => owner is Combatant a ? Told(a, piece) : null,
        };
        _enemies = new EnemyController(this);
        // Runs last because it surveys through _nav, which belongs to _enemies.
        Survey();
    }

    public void ShowHud(bool shown)
    {
        if (_hud != null) _hud.Visible = shown;
        _host.SetHudOverlayVisible(shown);
        _statusVisible = shown;
        ShowStatus();
    }

    /// <summary>
    /// Character records are looked up by the two-digit hex id, for example Character 10 gives
    /// "character_0A". Every actor except "slot:0" gets its own FieldPlayer mover that uses Crowded
    /// to avoid others; its walk speed is 0 when the combatant has a gait. Enlisting an id that
    /// already exists replaces the earlier entry.
    /// </summary>
    public Combatant Enlist(TActor actor, JsonObject stats, bool hostile, bool marked, bool drawn,
        int[] limbBones = null, int[] limbParts = null, int stance = 2)
    {
        JsonObject record = _host.Content.Character($"character_{actor.Character:X2}")?.Item1;
        var c = new Combatant { Actor = actor };
        var (ai, awake) = c.PopulateFromStats(stats, record, actor.Id, hostile, marked, drawn, limbBones, limbParts, stance, 0.44433594f);
        if (actor.Id != "slot:0")
        {
            c.Mover = new FieldPlayer(actor, _host.FloorAt, _host.Stairs)
            {
                Crowded = Crowded, Climbs = false, Animates = false, Turns = false,
                WalkSpeed = c.Gait == default ? c.Speed : 0f,
            };
            // Altitude stores the gap between the floor and the actor's Y, for example floor 200
            // under Y 180 gives 20.
            if (_host.FloorAt(actor.Position) is { } floor) c.Altitude = floor - actor.Position.Y;
        }
        // Ashley switches to a category battle set only if its first clip exists, for example
        // Category 11 checks "btB_1".
        if (actor.Id == "slot:0" && actor.HasClip($"bt{c.Category:X}_1")) c.BattleSet = $"bt{c.Category:X}";
        c.Set = drawn ? c.BattleSet : "base";
        Combatants[actor.Id] = c;
        if (actor.Id == "slot:0") Ashley = c;
        if (awake) Awaken(c, ai, stats);
        return c;
    }

    /// <summary>
    /// Mode 2 toggles the current state, mode 1 draws, and any other mode sheathes. Unknown ids are
    /// ignored.
    /// </summary>
    public void SetWeapon(string id, int mode)
    {
        if (!Combatants.TryGetValue(id, out var c)) return;
        bool drawn = mode == 2 ? !c.Drawn : mode == 1;
        c.Drawn = drawn;
        // Clearing the override lets ShowWeapons fall back to the drawn state.
        c.Actor.WeaponOut = null;
        c.Set = drawn ? c.BattleSet : "base";
        if (ReferenceEquals(c, Ashley)) Drawn = drawn;
        else if (!c.Dead) c.Hostile = drawn;
        // Sides 4 and 8 swap with the weapon state; combatants on other sides, and Ashley, keep
        // their side.
        if (!ReferenceEquals(c, Ashley) && c.Side is 4 or 8) c.Side = drawn ? 4 : 8;
    }

    public void EquipWeapon(Combatant c, JsonObject blade, JsonObject grip, JsonArray gems = null)
    {
        c.EquipWeapon(blade, grip, gems);
        // A new weapon may change Category, so the battle set is checked again against the clips
        // the actor has.
        if (c.Actor.HasClip($"bt{c.Category:X}_1")) c.BattleSet = $"bt{c.Category:X}";
        if (c.Drawn) c.Set = c.BattleSet;
    }

    public static void EquipArmour(Combatant c, int limb, JsonObject record) => c.EquipArmour(limb, record);

    public bool Unseals(Combatant caster) => _resolver.Unseals(caster);

    /// <summary>
    /// Rounds up, so any remaining HP shows at least 1%, for example Hp 1 of 300 gives 1. Unknown
    /// ids and a non-positive MaxHp give 0.
    /// </summary>
    public int HitPointPercent(string id)
    {
        if (!Combatants.TryGetValue(id, out var c) || c.MaxHp <= 0) return 0;
        return (int)Math.Ceiling(c.Hp * 100d / c.MaxHp);
    }

    /// <summary>
    /// Counts Side exactly 4. Die ORs 0x8000 into Side, so dead combatants drop out of this count.
    /// </summary>
    public int HostileCount()
    {
        int count = 0;
        foreach (var c in Combatants.Values)
            if (c.Side == 4) count++;
        return count;
    }

    /// <summary>
    /// _pressed and _player are stored before the session step, because callbacks such as
    /// StepSphere and BeginDrawOrSheathe read them during it.
    /// </summary>
    public void Step(FieldPlayer player, Func<string, bool> pressed)
    {
        _pressed = pressed;
        _player = player;
        _hud?.Step30Hz();
        _session.Step(pressed, this);
    }

    BattleFighter IBattleHost.Ashley => Ashley;
    /// <summary>
    /// A missing Ashley counts as waiting, so the session does not drive a null actor.
    /// </summary>
    bool IBattleHost.AshleyAnimWaiting => Ashley == null || Ashley.Actor.Waiting != 0;
    bool IBattleHost.EnemyCastOrReleaseActive => _enemyCast.HasValue || _enemyRelease.HasValue;
    int IBattleHost.TargetableHostileCount
    {
        get
        {
            int count = 0;
            foreach (var c in Combatants.Values)
                if (!ReferenceEquals(c, Ashley) && c.Targetable) count++;
            return count;
        }
    }
    void IBattleHost.StepNumbers() => StepNumbers();
    void IBattleHost.StepClocks(bool openingSphere) => Clocks(openingSphere);
    void IBattleHost.ShowRange(bool shown) => ShowRange(shown);
    /// <summary>
    /// The phase decides the clip: Drawing plays Draw and any other phase plays Sheathe.
    /// </summary>
    void IBattleHost.BeginDrawOrSheathe(BattlePhase phase) => Begin(phase, _player, phase == BattlePhase.Drawing ? Draw : Sheathe);
    void IBattleHost.OpenSphere() => OpenSphere(_player);
    void IBattleHost.SetAshleyAnimationSet(string set)
    {
        if (_player != null) _player.Set = set;
    }
    void IBattleHost.StepSphere() => StepSphere(_player);
    void IBattleHost.PulseHighlight() => PulseHighlight();
    void IBattleHost.StepStrike() => StepStrike();
    void IBattleHost.StepCast() => StepCast();
    void IBattleHost.EmbodyEnemies()
    {
        foreach (var c in Fighters())
            if (!ReferenceEquals(c, Ashley) && c.Mind != null && !c.Dead) Embody(c);
    }
    void IBattleHost.OnActionEnded()
    {
        // FrameStep is set to 2 before Ended hands control to the enemy controller.
        _host.FrameStep = 2;
        Ended();
    }
    void IBattleHost.Replan() => Replan(null);
    void IBattleHost.StepBalloons(bool sphereOpen)
    {
        if (!sphereOpen) { StepBalloons(); return; }
        // While the sphere is open the balloon list is emptied instead of updated.
        _hud?.Balloons(new List<(Vector3, int, int)>(), _ => null);
    }
    void IBattleHost.StepEnemiesAndCast()
    {
        StepEnemies();
        StepEnemyCast();
    }
    void IBattleHost.StepEnemyRelease() => StepEnemyRelease();
    void IBattleHost.StepRange() => StepRange();
    void IBattleHost.ShowWeapons() => ShowWeapons();
    void IBattleHost.ShowStatus() => ShowStatus();
    void IBattleHost.StepActing() => StepActing();

    /// <summary>
    /// A per-actor WeaponOut override wins. Otherwise Ashley follows the session's visibility flag,
    /// and others show a weapon only when drawn while the host reports Controlled.
    /// </summary>
    public void ShowWeapons()
    {
        foreach (var c in Combatants.Values)
        {
            bool shown = c.Actor.WeaponOut ?? (ReferenceEquals(c, Ashley) ? _session.AshleyWeaponVisible : c.Drawn && _host.Controlled);
            _host.SetWeaponVisible(c.Actor.Id, shown, shown);
        }
    }

    /// <summary>
    /// Removes every trace of the combatant: enemy token, walking set, plans that target it, sphere
    /// entries, armed models, and any enemy cast or release it takes part in.
    /// </summary>
    public void RemoveActor(string id)
    {
        if (!Combatants.Remove(id, out var removed)) return;
        ReleaseToken(removed);
        _walking.Remove(removed);
        removed.Plans.Clear();
        foreach (var c in Combatants.Values) c.Plans.RemoveAll(plan => ReferenceEquals(plan.Target, removed));
        _targets.RemoveAll(target => ReferenceEquals(target.actor, removed));
        // Keeps the sphere index valid, for example three targets with _target 2 become two
        // targets with _target 1; an empty list clamps to 0.
        _target = Math.Clamp(_target, 0, Math.Max(0, _targets.Count - 1));
        _host.ClearArmedModels(id);
        if (_enemyCast is { } cast && (ReferenceEquals(cast.actor, removed) || ReferenceEquals(cast.target, removed)))
        {
            _enemyCast = null;
            // A cancelled cast also stops its chant effect so it does not keep playing.
            if (_enemyChant != null && !_enemyChant.Disposed) _enemyChant.Mode = 0;
            _enemyChant = null;
        }
        if (_enemyRelease is { } release && ReferenceEquals(release.actor, removed))
        {
            _enemyRelease = null;
            _enemyEffect = null;
        }
        if (ReferenceEquals(Ashley, removed)) Ashley = null;
    }

    /// <summary>
    /// Passed to movers as their collision test. It returns false for bodies that are not enlisted
    /// or that are passing through, and otherwise checks against a snapshot of every combatant,
    /// self included.
    /// </summary>
    public bool Crowded(IFieldActorBody mover, Vector3 next)
    {
        if (mover is not TActor actor || !Combatants.TryGetValue(actor.Id, out var self) || self.PassingThrough) return false;
        var others = new List<(BattleFighter, int, Vector3, bool)>(Combatants.Count);
        foreach (var c in Combatants.Values) others.Add((c, c.Index, c.Actor.Position, c.Actor.Visible));
        return BattleFighter.IsCrowded(self, ReferenceEquals(actor, Ashley?.Actor), _host.Carrying, actor.Position, next, others);
    }

    /// <summary>
    /// Tries the current set, then "base", and returns the set whose clip played or null. For
    /// example, Set "bt3" with number 73 tries "bt3_73" and then "base_73".
    /// </summary>
    private static string Play(Combatant c, int number, int blend, bool once = false)
    {
        foreach (string set in c.Set != "base" ? new[] { c.Set, "base" } : new[] { "base" })
            if (c.Actor.Animate($"{set}_{number}", blend, 0, once)) return set;
        return null;
    }

    /// <summary>
    /// Halts the player, gives the phase 45 frames, and always plays from BattleSet whatever the
    /// current Set is.
    /// </summary>
    private void Begin(BattlePhase phase, FieldPlayer player, int animation)
    {
        player.Halt();
        _phase = phase;
        _frames = 45;
        Ashley.Actor.Animate($"{Ashley.BattleSet}_{animation}", 5, 0, false);
    }

    /// <summary>
    /// Rotates the offset from the attacker's middle into its own frame: yaw from Facing, where
    /// 4096 units make a full turn, then pitch from Tilt scaled by 16. It then tests the point
    /// against the AttackRange ellipsoid. For example, with range (100,100,200), a point 150
    /// straight ahead gives 150²/200² = 0.5625, which is below 1, so it reaches.
    /// </summary>
    private static bool Reaches(Combatant attacker, Vector3 point)
    {
        Vector3 d = point - Middle(attacker);
        float yaw = attacker.Actor.Facing * MathF.Tau / 4096f;
        float cos = MathF.Cos(-yaw), sin = MathF.Sin(-yaw);
        float x = d.X * cos + d.Z * sin;
        float y = d.Y;
        float z = -d.X * sin + d.Z * cos;
        float pitch = attacker.Tilt * 16 * MathF.Tau / 4096f;
        float pitchCos = MathF.Cos(pitch), pitchSin = MathF.Sin(pitch);
        float height = y * pitchCos - z * pitchSin;
        float depth = y * pitchSin + z * pitchCos;
        Vector3 range = attacker.AttackRange;
        // The test is strict, so a point exactly on the ellipsoid surface does not reach.
        return x * x / (range.X * range.X) + height * height / (range.Y * range.Y) + depth * depth / (range.Z * range.Z) < 1f;
    }

    /// <summary>
    /// Any limb with positive MaxHp whose aim point reaches counts. The body-centre fallback is
    /// tried only when the target has no such limb at all, not when its limbs all miss.
    /// </summary>
    public static bool InSphere(Combatant attacker, Combatant target)
    {
        bool anyLimb = false;
        for (int limb = 0; limb < target.Limbs.Count; limb++)
        {
            if (target.Limbs[limb].MaxHp <= 0) continue;
            anyLimb = true;
            if (Reaches(attacker, Aim(target, limb))) return true;
        }
        return !anyLimb && Reaches(attacker, Aim(target, -1));
    }

    /// <summary>
    /// live false is used for previews (ShowTarget, SpellReadout, ResolvePlanPreview); live true
    /// for actions that will be applied.
    /// </summary>
    public BattleResolution Resolve(int action, Combatant caster, List<(Combatant, int)> targets, bool live)
    {
        var fighters = new List<(BattleFighter, int)>(targets.Count);
        foreach (var (c, limb) in targets) fighters.Add((c, limb));
        return _resolver.Resolve(action, caster, Ashley, fighters, live);
    }

    public bool Pay(ActionRecord record, Combatant c, bool apply) => _resolver.Pay(record, c, apply);

    private Action<int, bool> Told(Combatant owner, int piece)
    {
        // A notice is shown only for Ashley with a HUD and the matching option bit: 64 for piece
        // 240 and 128 for every other piece.
        if (!ReferenceEquals(owner, Ashley) || _hud == null || ((int)_host.Options & (piece == 240 ? 64 : 128)) == 0) return null;
        // Remaps a few piece numbers to sprite indices; unlisted pieces are used as they are.
        int sprite = piece switch { 240 => 0, 241 => 1, 1 => 4, 4 => 6, 6 => 5, _ => piece };
        return (index, raised) =>
        {
            var (x, y, width, height) = _host.Content.NoticeSprite(false, sprite);
            var (u, v, uWidth, vHeight) = _host.Content.NoticeSprite(true, index);
            var (r, g, b) = _host.Content.NoticeColour(raised);
            // Colour components are divided by 128.
            _hud.AddNotice(x, y, width, height, u, v, uWidth, vHeight, raised, r / 128f, g / 128f, b / 128f, 1f);
        };
    }

    private void Apply(BattleOutcome t, int action = -1, bool flinch = true, bool front = true)
    {
        BattleSession.ApplyOutcome(t, _host.Content, Ashley, action, flinch, front,
            (c, damage, fl, fr) => Strike((Combatant)c, damage, fl, fr),
            (c, text) => Number((Combatant)c, text),
            c => _host.BreakCrate(((Combatant)c).Actor.Id),
            (stat, by) => _host.Grow(stat, by, false));
    }

    private static Vector3 Middle(Combatant c) => c.Actor.Position + new Vector3(0, c.Centre, 0);

    /// <summary>
    /// Scan, Area, Targets and Reckoned all delegate to BattleTargeting and supply visibility, the
    /// Middle body point and the per-limb Aim point.
    /// </summary>
    private List<(Combatant, int)> Scan(ActionRecord record, Combatant caster, BattleShape shape)
    {
        return BattleTargeting.Scan(caster, shape, _host.Content.TargetKind(record.TargetKind), Combatants.Values, c => c.Actor.Visible, Middle, Aim);
    }
    private List<(Combatant, int)> Area(ActionRecord record, Combatant caster, Combatant target, int limb,
        List<(Combatant, int)> candidates)
    {
        return BattleTargeting.Area(record, caster, target, limb, candidates, _host.Content.TargetKind(record.TargetKind), Combatants.Values, c => c.Actor.Visible, Middle, Aim, (c, p) => c.Actor.FacingToward(p));
    }
    private List<(Combatant, int)> Targets(ActionRecord record, Combatant caster, Combatant target, int limb)
    {
        return BattleTargeting.Targets(record, caster, target, limb, caster.Actor.Facing, _host.Content.TargetKind(record.TargetKind), Combatants.Values, c => c.Actor.Visible, Middle, Aim, (c, p) => c.Actor.FacingToward(p));
    }
    private List<(Combatant, int)> Reckoned(ActionRecord record, Combatant caster, Combatant target, int limb)
    {
        return BattleTargeting.Reckoned(record, caster, target, limb, Middle, Aim, (c, p) => c.Actor.FacingToward(p));
    }

    private void LineOfFire(BattleResolution r, BattleOutcome entry)
    {
        BattleTargeting.LineOfFire(r, entry, Combatants.Values, c => c.Actor.Visible, c => c.Actor.Position, Middle, Aim,
            _host.Crates, Crate, _host.PlatformPoints, _host.FloorAt);
    }

    /// <summary>
    /// Uses the third item of the record's target kind.
    /// </summary>
    private List<(Combatant, int)> Request(ActionRecord record, Combatant target, int limb)
        => BattleTargeting.Request(target, limb, _host.Content.TargetKind(record.TargetKind).Item3);

    private bool StepAbilities()
    {
        // Properties cannot be passed by ref, so LastGrade and Grades go through locals and are
        // written back after the call.
        int lastGrade = LastGrade, grades = Grades;
        bool done = BattleSession.StepAbilityWindow(_attacker, _victim, Ashley, _struck, _resolver.Landed, _blow, ChainSlots, DefenseSlots, _frames,
            ref _landAt, ref _chain, ref _lastButton, ref _attempted, ref lastGrade, ref grades, _pressed,
            () => _random.Next(8),
            margin =>
            {
                // The cue is placed at Ashley's head, found by subtracting her crown height on Y,
                // as StepBalloons does.
                Vector3 head = Ashley.Actor.Position - new Vector3(0, Crown(Ashley), 0);
                _hud?.Cue(head, margin, Project);
            },
            (grade, icon) => _hud?.Timing(grade, icon),
            UseAbility,
            chain => _host.CountAbilityPoint(chain),
            c => _hud?.Chains(c));
        LastGrade = lastGrade;
        Grades = grades;
        return done;
    }

    private void UseAbility(int id, bool chain)
    {
        // A chain plays its effect from Ashley to the last struck; otherwise it plays the other way.
        BattleSession.ExecuteAbility(_host.Content, _resolver, id, chain, Ashley, _lastStruck, _attacker, _victimLimb,
            (actionId, caster, target, limb) => Resolve(actionId, (Combatant)caster, [((Combatant)target, limb)], true),
            (outcome, actionId, flinch) => Apply(outcome, actionId, flinch),
            links => _host.MaxChain = Math.Max(_host.MaxChain, links),
            effect => _host.PlayResident(effect, chain ? Ashley.Actor : _lastStruck.Actor, chain ? _lastStruck.Actor : Ashley.Actor, -1, 0));
    }

    /// <summary>
    /// Returns "" once the art starts, or a blocking message. The art is resolved live at once and
    /// stored in _resolution, which StepCast releases after the animation. The camera hold runs
    /// first; its callback plays clip 91, or 93 as a fallback, and announces the name.
    /// </summary>
    public string Art(int id, FieldPlayer player)
    {
        var art = BattleSession.SpellDefinition(_host.Content, id);
        string blocked = BattleSession.ValidateArt(Ashley, EnemyActing, Drawn, _phase, art);
        if (blocked != null) return blocked;
        // Only visible combatants inside Ashley's attack sphere are considered; with none found
        // the host's message 0 is returned.
        var nearest = BattleSession.FindNearestArtTarget(Ashley.Actor.Position, _host.Content.TargetKind(_host.Content.Action(id).TargetKind).Item4, Combatants.Values, c => c.Actor.Visible, c => InSphere(Ashley, c), c => c.Actor.Position);
        if (nearest is not { } pick) return _host.RetailMessage(0);
        // Link and exchange counters are reset before every fresh resolution, here and in every
        // other place that starts one.
        _resolver.Links = 0; _resolver.Exchanges = 1;
        _resolution = Resolve(id, Ashley, Request(_host.Content.Action(id), pick.Item1, pick.Item2), true);
        player.Halt();
        _spell = art; _spellTarget = pick.Item1; _enemies.Acted = new(Ashley, id, pick.Item1); _victimLimb = pick.Item2;
        // Selects one of four art clip variants, for example id 186 gives 2. A non-negative
        // _artNumber marks the cast as an art for StepCast and StepActing.
        _artNumber = (id - 184) % 4; _released = false;
        _host.Attacked();
        Ashley.Actor.Facing = Ashley.Actor.FacingToward(pick.Item1.Actor.Position);
        _phase = BattlePhase.Casting;
        HoldCamera(Ashley, pick.Item1, art, () =>
        {
            if (Play(Ashley, 91, 8) == null) Play(Ashley, 93, 8);
            // Converts the clip length to frames at 30 per second with a floor of 10. For example
            // 0.8 s gives 24, and an unknown length counts as 0.5 s, giving 15.
            _frames = Math.Max(10, (int)Math.Ceiling((Ashley.Actor.CurrentAnimationLength > 0
                ? Ashley.Actor.CurrentAnimationLength : 0.5) * 30));
            _host.Announce(25, art["name"]?.GetValue<string>() ?? "");
        });
        return "";
    }
    /// <summary>
    /// When the action's first range byte is 255 the scan uses Ashley's weapon range instead. The
    /// found candidates are grouped by actor and handed to AimAt, whose confirm callback starts the
    /// cast. "Not now." is returned when AimAt refuses.
    /// </summary>
    public string Cast(int id, FieldPlayer player, Action confirmed = null)
    {
        var spell = BattleSession.SpellDefinition(_host.Content, id);
        string blocked = BattleSession.ValidateCast(Ashley, EnemyActing, _phase, spell);
        if (blocked != null) return blocked;
        var action = _host.Content.Action(id);
        var found = Scan(action, Ashley, BattleShape.Of(action.Range[0] == 255 ? Ashley.WeaponRange : action.Range,
            Ashley.Actor.Facing, Middle(Ashley)));
        if (found.Count == 0) return _host.RetailMessage(0);
        var byActor = BattleSession.GroupCandidates(found);
        player.Halt();
        if (!AimAt(byActor, spell, (target, limb) =>
        {
            confirmed?.Invoke();
            BeginCast(id, spell, target, limb, found, player);
        }, null, id)) return "Not now.";
        return "";
    }
    /// <summary>
    /// Runs from the sphere confirm, so it checks Ashley again. It quits before resolving when Pay
    /// with apply false returns false. Area widens the chosen target using the original scan list.
    /// </summary>
    private void BeginCast(int id, JsonObject spell, Combatant target, int limb,
        List<(Combatant, int)> found, FieldPlayer player)
    {
        if (Ashley == null) return;
        var action = _host.Content.Action(id);
        if (!Pay(action, Ashley, false)) return;
        _resolver.Links = 0; _resolver.Exchanges = 1;
        _resolution = Resolve(id, Ashley, Area(action, Ashley, target, limb, found), true);
        _host.Acted(id);
        player.Halt();
        _spell = spell; _spellAction = id; _spellTarget = target; _enemies.Acted = new(Ashley, id, target); _released = false;
        // Facing is left alone when Ashley targets herself.
        if (!ReferenceEquals(target, Ashley)) Ashley.Actor.Facing = Ashley.Actor.FacingToward(target.Actor.Position);
        _phase = BattlePhase.Casting;
        HoldCamera(Ashley, target, spell, () =>
        {
            if (Play(Ashley, 85, 6) == null) Play(Ashley, 87, 6);
            Chant(2);
            _host.Announce(23, spell["name"]?.GetValue<string>() ?? "");
        });
    }
    /// <summary>
    /// Plays resident effect 56 on Ashley in the given mode and holds the phase for the
    /// announcement frames plus 9.
    /// </summary>
    private void Chant(int mode)
    {
        _chant = _host.PlayResident(56, Ashley.Actor,
            Ashley.Actor, -1, mode);
        _frames = _host.AnnounceFrames + 9;
    }
    /// <summary>
    /// The chant is stopped by setting Mode 0, and only if it has not been disposed.
    /// </summary>
    private void EndChant() { if (_chant != null && !_chant.Disposed) _chant.Mode = 0; _chant = null; }

    /// <summary>
    /// Starts a camera act toward the two actors and stores start; StepCast runs it once the camera
    /// reports Settled. _frames is set to 1 meanwhile. Enemy casts pass null.
    /// </summary>
    private void HoldCamera(Combatant actor, Combatant target, JsonObject action, Action start)
    {
        var (focus, frames) = BattleSession.CameraHoldTarget(actor.Actor.Position, target.Actor.Position, action, 90f);
        _host.Gameplay.Act(focus, frames);
        _onSettled = start;
        _frames = 1;
    }

    /// <summary>
    /// Consumes an item: Ashley's cast pose and chant first, then the field apply.
    /// Outside a free battle phase the item applies at once.
    /// </summary>
    public void UseItem(JsonObject definition, Action apply)
    {
        // With the camera settled, _itemApply is stored, and StepCast hands off to it in place of
        // the release pose and effect.
        if (Ashley == null || _phase != BattlePhase.Free) { apply(); return; }
        _player?.Halt();
        _spell = definition; _spellAction = 0; _spellTarget = Ashley;
        _released = false; _artNumber = -1;
        _phase = BattlePhase.Casting;
        HoldCamera(Ashley, Ashley, definition, () =>
        {
            _itemApply = apply;
            if (Play(Ashley, 85, 6) == null) Play(Ashley, 87, 6);
            Chant(1);
            if (definition["name"]?.GetValue<string>() is { } name) _host.Announce(27, name);
        });
    }
    /// <summary>
    /// Stores the effect so StepActing keeps the HUD in acting mode until the effect is disposed or
    /// finished.
    /// </summary>
    public void HideHudFor(FieldEffect effect)
    {
        if (effect == null) return;
        _castEffect = effect;
        StepActing();
    }
    private FieldEffect _chant;
    private Action _itemApply;
    private Action _onSettled;
    /// <summary>
    /// holdFrames counts down in StepEnemyCast before the enemy's release pose and effect start.
    /// </summary>
    private (Combatant actor, JsonObject spell, Combatant target, BattleResolution result, int holdFrames)? _enemyCast;
    private FieldEffect _enemyChant, _castEffect, _enemyEffect;
    private (Combatant actor, BattleResolution result)? _enemyRelease;
    /// <summary>
    /// The player counts as acting while a spell or item cast is under way (not an art), or while
    /// an enemy cast is pending. A running cast effect also holds. The gameplay action ends only
    /// when neither holds and the phase has left Casting.
    /// </summary>
    private void StepActing()
    {
        bool player = _phase == BattlePhase.Casting && _artNumber < 0
            && (_spellAction > 0 || _onSettled != null || _itemApply != null) || _enemyCast.HasValue;
        bool held = _castEffect != null && !_castEffect.Disposed && !_castEffect.Finished;
        if (!player && !held) _castEffect = null;
        if (!player && !held && _phase != BattlePhase.Casting) _host.Gameplay.EndAction();
        if (_hud != null) _hud.Acting = player || held;
    }
    /// <summary>
    /// Waits for the camera first and runs the stored start callback once. After that each frame
    /// goes to BattleSession.StepCastFrame, with callbacks to release the resolution, play the
    /// release pose and effect, and finish the cast.
    /// </summary>
    private void StepCast()
    {
        if (_onSettled is { } arrived)
        {
            if (!_host.Gameplay.Settled) return;
            _onSettled = null; arrived(); return;
        }
        bool busy = _castEffect != null && !_castEffect.Disposed && !_castEffect.Finished;
        _session.StepCastFrame(busy, Lands(_castEffect), () => Ashley.Dead,
            ref _landing, ref _released,
            () =>
            {
                if (_resolution != null) Release(_resolution);
                // Cleared after release so one resolution is applied once.
                _resolution = null;
            },
            () =>
            {
                // Arts play a clip named from category, art number and aim point. Spells and items
                // end the chant and play clip 88, or 89 as a fallback.
                if (_artNumber >= 0)
                {
                    Ashley.Actor.Animate(BattleSession.ArtClipName(Ashley.Category, _artNumber, Aim(_spellTarget, _victimLimb), Ashley.Actor.Position), 4, 0, true);
                }
                else
                {
                    EndChant();
                    // An item runs its field apply here and returns false, so no cast effect is
                    // played for it.
                    if (_itemApply is { } handoff) { _itemApply = null; handoff(); _frames = 1; return false; }
                    if (Play(Ashley, 88, 4) == null) Play(Ashley, 89, 4);
                }
                _frames = Math.Max(10, (int)Math.Ceiling((Ashley.Actor.CurrentAnimationLength > 0
                    ? Ashley.Actor.CurrentAnimationLength : 0.5) * 30));
                // The effect id comes from the definition's "visual" field and defaults to 0.
                _castEffect = _host.PlayEffect((int?)_spell?["visual"] ?? 0, Ashley.Actor, _spellTarget.Actor);
                return true;
            },
            () =>
            {
                // Mastery is the spell being cast, whether it misses or not.
                if (_artNumber < 0 && _spellAction > 0 && _host.Mastered.Add(_spellAction))
                    _host.Announce(30, _spell?["name"]?.GetValue<string>() ?? "");
                // Reset so the next cast is not taken for an art or counted again toward mastery.
                _artNumber = -1;
                _spellAction = 0;
                Play(Ashley, 1, 6);
            });
    }

    private void Release(BattleResolution r)
    {
        BattleSession.ApplyRelease(r, Ashley, (outcome, action) => Apply(outcome, action, true));
    }
    /// <summary>
    /// A non-live preview of the action on one target, summarised against the target's current Hp.
    /// </summary>
    private (int chance, int damage) SpellReadout(int action, Combatant target, int limb)
        => BattleSession.SpellReadout(Resolve(action, Ashley, Request(_host.Content.Action(action), target, limb), false), target.Hp);
    public int TrapDamage(Combatant target, ActionEffect effect, int level, int limb, bool vary)
    {
        // The trap level is set on the shared resolver before each trap calculation.
        _resolver.TrapLevel = level;
        return _resolver.Trapped(effect, target, limb, vary, true);
    }
    /// <summary>A tile trap harms Ashley wherever she stands.</summary>
    public void Trap(int action, int visual, int level)
    {
        Combatant into = Ashley;
        if (into == null || into.Dead) return;
        _host.PlayEffect(visual, into.Actor, into.Actor);
        _resolver.TrapLevel = level;
        // Resolved with no caster, on the limb Ashley has recorded as struck.
        Release(Resolve(action, null, [(into, into.Struck)], true));
        ShowStatus();
    }
    /// <summary>
    /// Ashley uses the action on herself. Returns the first target outcome, or null with no Ashley.
    /// </summary>
    public BattleOutcome UseAction(int action)
    {
        Combatant into = Ashley;
        if (into == null) return null;
        BattleResolution r = Resolve(action, into, [(into, into.Struck)], true);
        Release(r);
        ShowStatus();
        return r.Targets[0];
    }
    /// <summary>
    /// Hp floors at 0 and the shown number is capped at 999, for example 1200 damage shows "999".
    /// Returns true when the target is down, without calling Die. Otherwise it may play a flinch
    /// and queue the set's idle clip 1 after it.
    /// </summary>
    public bool Strike(Combatant target, int damage, bool flinch = true, bool front = true)
    {
        target.Hp = Math.Max(0, target.Hp - damage);
        // Cubes take damage without showing a number.
        if (!target.Cube) Number(target, Math.Min(999, damage).ToString());
        if (target.Dead || target.Hp == 0) return true;
        int flinched = ReferenceEquals(target, Ashley)
            ? (front ? AshleyFlinchFront : AshleyFlinchBack)
            : (front ? FlinchFront : FlinchBack);
        if (flinch)
        {
            var set = Play(target, flinched, 2);
            if (set != null) target.Actor.Queue($"{set}_1", 6);
        }
        return false;
    }
    /// <summary>
    /// Setting bit 0x8000 on Side keeps checks for an exact side value, such as HostileCount, from
    /// matching a dead combatant. Ashley's death switches to the Dying phase for 90 frames and
    /// raises no events.
    /// </summary>
    private void Die(Combatant c)
    {
        c.Dead = true; c.Side |= 0x8000;
        Play(c, Death, 4, true);
        if (ReferenceEquals(c, Ashley))
        {
            _phase = BattlePhase.Dying; _frames = 90;
            return;
        }
        // Felled is raised only when a feller was recorded (FelledBy not negative); Defeated is
        // always raised for non-Ashley deaths.
        if (c.FelledBy >= 0) Felled?.Invoke(c, c.FelledBy);
        Defeated?.Invoke(c);
    }
    public static int StatusBit(int effect) => BattleStatus.Bit(effect);
    public static int Relation(Combatant from, Combatant to) => BattlePlanner.Relation(from, to);

    /// <summary>
    /// Ashley comes first if alive. Others are skipped when dead or cubes. A hidden combatant is
    /// included only on request, or while hopping with actor flag bit 1 set.
    /// </summary>
    private List<Combatant> Fighters(bool includeHidden = false)
    {
        var fighters = new List<Combatant>();
        if (Ashley != null && !Ashley.Dead) fighters.Add(Ashley);
        foreach (var c in Combatants.Values)
        {
            if (ReferenceEquals(c, Ashley) || c.Dead || c.Cube) continue;
            if (includeHidden || c.Actor.Visible || c.HopState != 0 && (c.Actor.Flags & 1) != 0) fighters.Add(c);
        }
        return fighters;
    }

    /// <summary>
    /// Targeting kind 3 gathers through Reckoned; every other kind requests the single target and
    /// limb.
    /// </summary>
    private List<(BattleFighter, int)> GatherPlanTargets(ActionRecord record, BattleFighter enemy, BattleFighter target, int limb)
        => (BattlePlanner.Targeting(record).Item1 == 3
                ? Reckoned(record, (Combatant)enemy, (Combatant)target, limb)
                : Request(record, (Combatant)target, limb))
            .ConvertAll(item => ((BattleFighter)item.Item1, item.Item2));

    private BattleResolution ResolvePlanPreview(int action, BattleFighter caster, List<(BattleFighter, int)> targets)
        => Resolve(action, (Combatant)caster, targets.ConvertAll(item => ((Combatant)item.Item1, item.Item2)), false);

    private void Replan(ActedMove acted) => _enemies.Replan(acted);

    /// <summary>
    /// Only action ids 54 to 183 with a non-empty spell definition become enemy casts. Returning
    /// false lets ExecutePlan fall back to a melee strike. Ids up to 140 chant in mode 2 and
    /// announce with 23; higher ids use 3 and 24.
    /// </summary>
    private bool EnemySpell(Combatant enemy, int action, Combatant target, BattleResolution result)
    {
        if (action < 54 || action > 183) return false;
        var spell = BattleSession.SpellDefinition(_host.Content, action);
        if (spell == null || spell.Count == 0) return false;
        enemy.Actor.Facing = enemy.Actor.FacingToward(target.Actor.Position);
        if (Play(enemy, 85, 6) == null) Play(enemy, 87, 6);
        _enemyCast = (enemy, spell, target, result, _host.AnnounceFrames + 9);
        _enemyChant = _host.PlayResident(56, enemy.Actor, enemy.Actor, -1, action <= 140 ? 2 : 3);
        HoldCamera(enemy, target, spell, null);
        _host.Announce(action <= 140 ? 23 : 24, spell["name"]?.GetValue<string>() ?? "");
        return true;
    }

    /// <summary>
    /// Counts the hold down one frame per call. At the end it stops the chant. If caster, target
    /// and Ashley are all alive, it plays the release pose, starts the visual and arms
    /// _enemyRelease.
    /// </summary>
    private void StepEnemyCast()
    {
        if (_enemyCast is not { } cast) return;
        if (cast.holdFrames > 1)
        {
            cast.holdFrames--;
            // The nullable tuple is a value copy, so the decremented count must be stored back.
            _enemyCast = cast;
            return;
        }
        _enemyCast = null;
        if (_enemyChant != null && !_enemyChant.Disposed) _enemyChant.Mode = 0;
        _enemyChant = null;
        if (cast.actor.Dead || cast.target.Dead || Ashley == null || Ashley.Dead) return;
        if (Play(cast.actor, 88, 4) == null) Play(cast.actor, 89, 4);
        cast.actor.Actor.Queue(cast.actor.Set + "_1", 6);
        _castEffect = _enemyEffect = _host.PlayEffect(cast.spell["visual"]?.GetValue<int>() ?? 0, cast.actor.Actor, cast.target.Actor);
        _enemyRelease = (cast.actor, cast.result);
    }

    /// <summary>
    /// An effect lands when there is none, or when it is disposed, finished or reports Struck.
    /// </summary>
    private static bool Lands(FieldEffect effect)
        => effect == null || effect.Disposed || effect.Finished || effect.Struck;

    /// <summary>
    /// Waits for the enemy's effect to land. If the caster died meanwhile the stored result is
    /// dropped unapplied.
    /// </summary>
    private void StepEnemyRelease()
    {
        if (_enemyRelease is not { } release) return;
        if (!Lands(_enemyEffect)) return;
        _enemyRelease = null;
        _enemyEffect = null;
        if (release.actor.Dead) return;
        Release(release.result);
    }

    /// <summary>
    /// Replaces either slot array only when one is given, then lets BattleSession fill the slots
    /// from the learned list.
    /// </summary>
    public void Assign(IEnumerable<int> learned, int[] chain = null, int[] defense = null)
    {
        if (chain != null) ChainSlots = chain;
        if (defense != null) DefenseSlots = defense;
        BattleSession.AssignAbilities(learned, ChainSlots, DefenseSlots);
    }

    /// <summary>
    /// Falls back to 150 units off the actor position on Y when the limb index is out of range or
    /// the limb has no bone.
    /// </summary>
    private static Vector3 Aim(Combatant c, int limb)
    {
        if (limb < 0 || limb >= c.Limbs.Count || c.Limbs[limb].Bone < 0)
            return c.Actor.Position + new Vector3(0, -150, 0);
        return c.Actor.BonePosition(c.Limbs[limb].Bone);
    }

    /// <summary>
    /// Crate tile coordinates become world points at tile centres, for example tile 3 gives
    /// 3*128+64 = 448, with height minus 64 on Y. With no targets the message and range show and
    /// _emptySphere is set to 30, and the phase stays unchanged.
    /// </summary>
    private void OpenSphere(FieldPlayer player)
    {
        PlaceObjects();
        var crates = new List<(Combatant, Vector3)>();
        foreach (var crate in _host.Crates)
        {
            var found = _objects.Find(o => o.Actor.Id == crate.Item1);
            if (found != null)
                crates.Add((found, new Vector3(crate.Item2 * 128 + 64, crate.Item4 - 64f, crate.Item3 * 128 + 64)));
        }
        BattleSession.GatherAttackSphereTargets(Ashley, _host.Content.TargetKind(_host.Content.Action(1).TargetKind).Item4, Combatants.Values,
            c => c.Actor.Visible, Aim, p => Reaches(Ashley, p), c => InSphere(Ashley, c), crates, _targets);
        if (_targets.Count == 0)
        {
            _host.Message(_host.RetailMessage(0), 1, 4, 60, true);
            ShowRange(true);
            _emptySphere = 30;
            return;
        }
        player.Halt();
        Ashley.Actor.Animate(Ashley.BattleSet + "_1", 4, 0, false);
        _target = 0;
        _part = 0;
        _phase = BattlePhase.Sphere;
        _host.SetActorsFrozen(true);
        _host.DimRoom(true);
        ShowRange(true);
        ShowTarget();
    }

    /// <summary>
    /// Reuses the sphere to pick a target for a spell. Returns false unless there are candidates,
    /// Ashley exists and the phase is Free. The range ellipsoid uses the radii of the action, or of
    /// the spell when no action is given.
    /// </summary>
    public bool AimAt(List<(Combatant actor, List<int> limbs)> candidates, JsonObject spell,
        Action<Combatant, int> confirm, JsonObject action = null, int spellAction = 0)
    {
        if (candidates.Count == 0 || Ashley == null || _phase != BattlePhase.Free) return false;
        _targets.Clear();
        _targets.AddRange(candidates);
        _aimed = confirm; _aimSpell = spell; _aimAction = spellAction; _target = 0; _part = 0;
        _phase = BattlePhase.Sphere;
        _host.SetActorsFrozen(true);
        _host.DimRoom(true);
        ShowRange(true, BattleSession.RangeRadii(action ?? spell));
        ShowTarget();
        return true;
    }

    private Action<Combatant, int> _aimed;
    private JsonObject _aimSpell;
    private int _aimAction;
    private TActor _highlighted;
    private int _flash;
    /// <summary>
    /// Cross cancels. Navigation redraws the readout when the selection moves. Circle confirms.
    /// </summary>
    private void StepSphere(FieldPlayer player)
    {
        if (_pressed("ps_cross")) { _aimed = null; CloseSphere(); return; }
        if (BattleSession.StepSphereNavigation(_pressed, _targets.Count, i => _targets[i].limbs.Count, ref _target, ref _part, _aimed != null)) ShowTarget();
        if (!_pressed("ps_circle")) return;
        var (t, boxes) = _targets[_target];
        // The part index is clamped to the last limb, for example _part 3 with two limbs picks
        // index 1.
        int limb = boxes[Math.Min(_part, boxes.Count - 1)];
        if (_aimed is { } picked)
        {
            _aimed = null;
            // The sphere closes before the callback so it starts from the Free phase, which
            // BeginCast's own steps expect.
            CloseSphere();
            picked(t, limb);
        }
        else
        {
            CloseSphere();
            _enemies.Acted = new(Ashley, 1, t);
            _resolver.Links = 0; _resolver.Exchanges = 1;
            // A plain attack resolves action 1 live into _blow, which Land applies when the
            // swing's cue lands.
            _blow = Resolve(1, Ashley, Request(_host.Content.Action(1), t, limb), true);
            Strike(Ashley, t, limb);
        }
    }

    public static int PartNameIndex(Combatant who, int limb) => who.PartNameIndex(limb);
    /// <summary>
    /// Needs the "battle_text" asset. Spell aiming shows affinity and a spell preview; plain
    /// attacks preview action 1 on non-cubes. If BuildTargetReadout returns null nothing is
    /// updated.
    /// </summary>
    protected void ShowTarget()
    {
        if (!_host.HasAsset("battle_text") || Ashley == null) return;
        var (who, limbs) = _targets[_target];
        int limb = limbs[_part];
        int? spellColour = _aimed != null ? BattleSession.SpellAffinity(_aimSpell) : null;
        var spellReadout = _aimed != null && _aimSpell != null ? SpellReadout(_aimAction, who, limb) : ((int, int)?)null;
        (int, int)? oneOnOne = null;
        if (_aimed == null && !who.Cube)
        {
            var outcome = Resolve(1, Ashley, Request(_host.Content.Action(1), who, limb), false).Targets[0];
            oneOnOne = (outcome.Hp, outcome.Chance);
        }
        var candidates = _targets.ConvertAll(t => ((BattleFighter)t.actor, t.limbs));
        if (BattleSession.BuildTargetReadout(_host.Content, Ashley, who, limbs, _part, candidates,
            _aimed != null, _aimAction, spellColour, spellReadout, oneOnOne, f => LeftOf((Combatant)f)) is not { } readout)
        {
            return;
        }
        _host.SystemBox.Open(4, 0, true);
        _host.SystemBox.Text = readout.SystemBoxText;
        _hud?.Targets(readout.RightParts, readout.RightChosen, readout.LeftParts, readout.LeftChosen);
        _hud?.AimedAt(Aim(who, readout.AimLimb), Project);
        Highlight(who, readout.HighlightLimb);
        if (readout.ClearFlash) _flash = 0;
    }
    /// <summary>
    /// Places objects first so the lookup sees the current crate list.
    /// </summary>
    private Combatant Crate(string id)
    {
        PlaceObjects();
        return _objects.Find(o => o.Actor.Id == id);
    }
    /// <summary>
    /// Compares screen X of the combatant (aim point for cubes) with Ashley's; false if either
    /// point does not project.
    /// </summary>
    private bool LeftOf(Combatant c)
    {
        if (Ashley == null) return false;
        var him = c.Cube ? Aim(c, -1) : c.Actor.Position;
        var a = Project(him); var b = Project(Ashley.Actor.Position);
        return a.HasValue && b.HasValue && a.Value.X < b.Value.X;
    }

    /// <summary>
    /// Cubes light their crate and clear any actor highlight. Otherwise the crate light goes off
    /// and the highlight moves to the new actor. Moving from nothing to an actor starts a 24-tick
    /// flash.
    /// </summary>
    private void Highlight(Combatant who, int limb)
    {
        if (who != null && who.Cube)
        {
            if (_highlighted != null) _host.Presentation?.SetActorPartHighlight(_highlighted.Id, null, 0);
            _highlighted = null;
            _host.LightCrate(who.Actor.Id, 1f);
            return;
        }
        _host.LightCrate(null, 0f);
        if (_highlighted != null && !ReferenceEquals(_highlighted, who?.Actor))
            _host.Presentation?.SetActorPartHighlight(_highlighted.Id, null, 0);
        if (who != null && _highlighted == null) _flash = 24;
        _highlighted = who?.Actor;
        if (who == null) return;
        int[] bones = BattleNavGrid.ReadIntArray(_host.Content.Character($"character_{who.Actor.Character:X2}")?.Item1["bone_limbs"] as JsonArray);
        // Limb indices are passed one-based against the character's "bone_limbs" table.
        _host.Presentation?.SetActorPartHighlight(who.Actor.Id, bones, limb + 1);
    }

    private void PulseHighlight()
    {
        // Pulses between 0.2 and 1.0 with a 16-tick period, for example tick 4 gives sin(π/2) = 1,
        // so 1.0.
        float pulse = 0.6f + 0.4f * MathF.Sin(_session.TickCount * MathF.Tau / 16f);
        if (_phase == BattlePhase.Sphere && _target < _targets.Count && _targets[_target].actor is { Cube: true } crate)
            _host.LightCrate(crate.Actor.Id, pulse);
        if (_highlighted == null) return;
        if (_flash > 0) _flash--;
        // The flash glow fades from 1 to 0 over 24 ticks.
        float glow = _flash / 24f;
        if (Ashley != null) _host.GlowAshley(glow);
        _host.Presentation?.PulseActorPartHighlight(_highlighted.Id, pulse, glow);
    }

    /// <summary>
    /// Covering without a window hides the whole HUD. With a window it hides only the figure, and
    /// the banner too unless banner is set.
    /// </summary>
    public void CoverHud(bool covered, bool window = false, bool banner = false)
    {
        if (_hud == null) return;
        _hud.Covered = covered && !window;
        _hud.FigureHidden = covered && window;
        _hud.BannerHidden = covered && window && !banner;
    }

    public void EndSphere() { if (_phase == BattlePhase.Sphere) CloseSphere(); }
    /// <summary>
    /// Undoes everything the sphere set up and returns to the Free phase last.
    /// </summary>
    private void CloseSphere()
    {
        _host.SetActorsFrozen(false);
        _host.DimRoom(false);
        ShowRange(false);
        _host.SystemBox.Text = "";
        _hud?.Targets(null, 0, null, -1);
        _hud?.AimedAt(null, null);
        Highlight(null, 0);
        if (Ashley != null) _host.GlowAshley(0);
        _phase = BattlePhase.Free;
    }

    private Vector3 _rangeRadii;
    private int _rangeGrow;
    private bool _rangeVisible;
    private void ShowRange(bool shown, Vector3? radii = null)
    {
        if (!shown || Ashley == null)
        {
            _rangeVisible = false;
            _host.Presentation?.HideRangeEllipsoid("battle_range");
            return;
        }
        // The grow counter restarts at 15 only when the range was hidden, so redraws while shown
        // do not replay the opening.
        if (!_rangeVisible) _rangeGrow = 15;
        _rangeVisible = true;
        _rangeRadii = radii ?? Ashley.AttackRange;
        BuildRange();
    }
    private void StepRange()
    {
        if (!_rangeVisible || _rangeGrow == 0) return;
        _rangeGrow--;
        BuildRange();
    }
    /// <summary>
    /// Radii are scaled by the cosine of grow*64 in a 4096-unit turn. For example grow 15 is 84.4
    /// degrees, giving 0.098, and grow 0 gives full size, so the ellipsoid opens over 15 steps.
    /// </summary>
    private void BuildRange()
    {
        if (Ashley == null) return;
        Vector3 radii = _rangeRadii * MathF.Cos(_rangeGrow * 64 * MathF.Tau / 4096f);
        _host.Presentation?.ShowRangeEllipsoid("battle_range", _host.RetailSpaceMatrix, Ashley.Actor.Position + new Vector3(0, -90, 0),
            Ashley.Actor.Facing * MathF.Tau / 4096f, radii, new Rgba32(48, 152, 56, 255), 4, 32);
    }

    /// <summary>
    /// Sets up one swing. The attacker faces the target, and the attack clip is picked by pitch to
    /// the aim point, with Attack as a fallback. The phase is held for the clip length at 30 frames
    /// per second, with a minimum of 2 and 1 s assumed when unknown. Sound and landing cues come
    /// from the character's "events" entry for the clip played.
    /// </summary>
    private void Strike(Combatant attacker, Combatant target, int limb)
    {
        if (ReferenceEquals(attacker, Ashley) && target.Hostile) _host.Attacked();
        _attacker = attacker; _victim = target; _victimLimb = limb;
        _struck = false; _attempted = false;
        // The last button is forgotten only at the start of a chain, not between linked blows.
        if (_chain == 0) _lastButton = -1;
        attacker.Actor.Facing = attacker.Actor.FacingToward(target.Actor.Position);
        int action = BattleSession.StrikePitchAnimation(Aim(target, limb), attacker.Actor.Position, AttackLow, Attack, AttackHigh);
        string set = Play(attacker, action, 6, true);
        if (set == null) { action = Attack; set = Play(attacker, Attack, 6, true); }
        double seconds = attacker.Actor.CurrentAnimationLength > 0 ? attacker.Actor.CurrentAnimationLength : 1;
        _frames = Math.Max(2, (int)Math.Ceiling(seconds * 30));
        var events = (_host.Content.Character($"character_{attacker.Actor.Character:X2}")?.Item1["events"] as JsonObject)?[$"{set}_{action}"] as JsonArray;
        _landAt = BattleSession.ParseStrikeCues(events, _frames, 1, attacker, _host.SwingSounds, _cues);
        _phase = BattlePhase.Striking;
    }

    /// <summary>
    /// The end callback resets the chain, signals Ashley's action, returns the attacker to clip 1
    /// and clears both sides of the strike.
    /// </summary>
    private void StepStrike()
    {
        _session.StepStrikeFrame(_attacker != null && _victim != null, _cues, ref _struck, _landAt,
            sound => _host.PlayActorSound(_attacker.Actor, sound),
            () => Land(_attacker, _victim),
            StepAbilities,
            () =>
            {
                _chain = 0;
                _lastButton = -1;
                if (ReferenceEquals(_attacker, Ashley)) AshleyActed?.Invoke();
                Play(_attacker, 1, 6);
                _attacker = _victim = null;
            });
    }

    private void Land(Combatant attacker, Combatant target)
    {
        // _blow is cleared before landing so a resolution is applied only once.
        var blow = _blow;
        _blow = null;
        BattleSession.LandBlow(blow, _resolver, attacker, Ashley,
            c => ((Combatant)c).Actor.Position,
            c => ((Combatant)c).Actor.Facing,
            (id, a, t, bone) => _host.PlayResident(id, ((Combatant)a).Actor, ((Combatant)t).Actor, bone, 0),
            c => _host.BreakCrate(((Combatant)c).Actor.Id),
            (c, text) => Number((Combatant)c, text),
            (outcome, actionId, front) => Apply(outcome, actionId, true, front),
            c => _lastStruck = (Combatant)c,
            () =>
            {
                _player?.Halt();
                // A stagger halts the player and sets 15 frames of stagger.
                _stagger = 15;
            });
    }

    /// <summary>
    /// Only live, non-Ashley combatants with a mind and index 1 to 15 get balloons. With bit 128
    /// set, low bits 1 to 4 are kept and anything else becomes 5; without it the value is used as
    /// it is. For example 0x82 gives 2, 0x87 gives 5 and 6 gives 6. Values outside 1 to 7 are
    /// skipped.
    /// </summary>
    private void StepBalloons()
    {
        if (_hud == null) return;
        var balloons = new List<(Vector3, int, int)>();
        if (Ashley == null || _host.Presentation == null)
        {
            _hud.Balloons(balloons, Project);
            return;
        }
        float? ashleyX = Project(Ashley.Actor.Position - new Vector3(0, Crown(Ashley), 0))?.X;
        foreach (var c in Combatants.Values)
        {
            if (c.Dead || ReferenceEquals(c, Ashley) || c.Mind == null || c.Index < 1 || c.Index > 15) continue;
            int shown = c.Mind.Shown;
            int balloon = (shown & 128) != 0 ? ((shown & 7) is >= 1 and <= 4 ? shown & 7 : 5) : shown;
            if (balloon < 1 || balloon > 7) continue;
            Vector3 head = c.Actor.Position - new Vector3(0, Crown(c), 0);
            if (Project(head) is { } at && ashleyX is { } x)
            {
                // The screen offset is converted to lines. Beyond 32 lines right the balloon sits
                // on side 0, beyond 32 left on side 1, and in between it keeps its last side.
                float offset = (at.X - x) / Math.Max(1f, _host.ViewportHeight / _host.VisibleLines);
                if (offset > 32f) c.BalloonSide = 0;
                if (offset < -32f) c.BalloonSide = 1;
            }
            balloons.Add((head, balloon, c.BalloonSide));
        }
        _hud.Balloons(balloons, Project);
    }

    /// <summary>
    /// 0 when the character record is missing.
    /// </summary>
    private int Crown(Combatant c)
        => _host.Content.Character($"character_{c.Actor.Character:X2}")?.Item1["crown"]?.GetValue<int>() ?? 0;

    private Vector2? Project(Vector3 point)
        => _host.Presentation?.UnprojectPosition(Vector3.Transform(point, _host.RetailSpaceMatrix));

    /// <summary>
    /// Text that parses as a non-negative integer becomes a HUD popup at the given point. Any other
    /// text is floating text, tinted for Ashley and white for others.
    /// </summary>
    public void Number(Combatant target, string text, Vector3? position = null)
    {
        Vector3 at = position ?? target.Actor.Position + new Vector3(0, -150, 0);
        if (int.TryParse(text, out int mastery) && mastery >= 0) { _popups.Add((at, mastery, 0)); return; }
        Vector3 screen = Vector3.Transform(at, _host.RetailSpaceMatrix);
        var colour = ReferenceEquals(target, Ashley)
            ? new Rgba32(255, 128, 128, 255)
            : new Rgba32(255, 255, 255, 255);
        _host.Presentation?.ShowFloatingText(text, screen, colour, 40, 0.005f, 48, 0.01f);
    }
    public void StepNumbers()
    {
        // Walks backwards so RemoveAt does not skip the next entry.
        for (int i = _popups.Count - 1; i >= 0; i--)
        {
            var (at, number, frames) = _popups[i];
            if (++frames >= PopupFrames) _popups.RemoveAt(i);
            else _popups[i] = (at, number, frames);
        }
        _hud?.Numbers(_popups, Project);
        _hud?.StepLabels();
        _host.Presentation?.StepFloatingTexts();
    }
    private void Clocks(bool opening)
    {
        // Clocks are held during strikes, casts, enemy actions and running cast effects.
        bool hold = _phase == BattlePhase.Striking || _phase == BattlePhase.Casting || EnemyActing
            || (_castEffect != null && !_castEffect.Disposed && !_castEffect.Finished);
        // Host clocks go through locals for the ref call and are written back afterwards.
        int act = _host.ActClock, battle = _host.BattleClock, mend = _host.Mending;
        _session.StepClocks(opening, hold, _host.FrameStep, ref act, ref battle, ref mend,
            Ashley, Combatants.Values, _host.Content, _resolver.Random, _resolver.Bell,
            (c, harm) => Number((Combatant)c, harm.ToString()),
            c => Die((Combatant)c));
        _host.ActClock = act;
        _host.BattleClock = battle;
        _host.Mending = mend;
    }
    private void ShowStatus()
    {
        if (Ashley == null) return;
        _hud?.Set(Ashley.Hp, Ashley.MaxHp, Ashley.Mp, Ashley.MaxMp, Ashley.Risk, Drawn,
            Ashley.Limbs.ConvertAll(l => (l.Hp, l.MaxHp)));
        _hud?.ShowStatuses(Ashley.Status);
        // The plain text line is built only when there is no HUD; "GAME OVER" is appended in
        // either case.
        string text = _hud == null
            ? $"HP {Ashley.Hp}/{Ashley.MaxHp}   MP {Ashley.Mp}/{Ashley.MaxMp}   RISK {Ashley.Risk}{(Drawn ? "   BATTLE" : "")}"
            : "";
        if (GameOver) text += "   GAME OVER";
        _host.SetStatusText(text, _statusVisible);
    }
    /// <summary>
    /// Drops floating texts, the range ellipsoid and popups, and pushes the empty popup list to the
    /// HUD before clearing it.
    /// </summary>
    public void Clear()
    {
        _host.Presentation?.ClearFloatingTexts();
        _host.Presentation?.HideRangeEllipsoid("battle_range");
        _rangeVisible = false;
        _popups.Clear();
        _hud?.Numbers(_popups, Project);
        _hud?.Clear();
        _host.OnBattleClear();
    }
    /// <summary>
    /// Builds the navigation grid from the room document and tile queries, then resets the enemies'
    /// claims.
    /// </summary>
    private void Survey()
    {
        var (width, depth) = _host.Tiles;
        _nav.SurveyFromJson(_host.RoomDocument, width, depth,
            (x, z) => _host.TileAttributes(x, z),
            (x, z) => _host.TileFloor(x, z),
            (x, z) => _host.Sample(x, z),
            _host.TrapsCleared);
        _enemies.ResetClaimed();
    }
    private void Awaken(Combatant c, uint ai, JsonObject stats)
        => _enemies.AwakenFromJson(c, ai, stats,
            _host.Content.Character($"character_{c.Actor.Character:X2}")?.Definition);

    public int Bearing(Combatant c) => _enemies.Bearing(c);
    public void Restore(Combatant c, int standing) => _enemies.Restore(c, standing);
    public void MarkTrap(int x, int z)
    {
        // Surveys on demand so trap marks and mark queries work before a survey has run.
        if (!_nav.IsSurveyed) Survey();
        _nav.MarkTrap(x, z);
    }
    public bool Marked((int, int) tile, int mark)
    {
        if (!_nav.IsSurveyed) Survey();
        return _nav.IsMarked(tile, mark);
    }
    public bool ScriptedWalk(string id, int x, int z) => _enemies.ScriptedWalk(id, x, z);
    public bool Scripted(string id) => _enemies.Scripted(id);
    public void StepScripted() => _enemies.StepScripted();
    public int FloorOf((int, int) t) => _nav.FloorOf(t);
    public bool Walled((int, int) t, int d) => _nav.Walled(t, d);
    public static int Toward(int dx, int dz) => BattleNavGrid.Toward(dx, dz);
    public static (int, int) TileOf(Combatant c) => EnemyController.TileOf(c);
    public int JumpFloor(int x, int z) => _enemies.JumpFloor(x, z);
    public static int Pose(Combatant c) => EnemyController.Pose(c);
    public void Issue(Combatant c, int code) => _enemies.Issue(c, code);
    public void Post(Combatant c) => _enemies.Post(c);
    public void Embody(Combatant c) => _enemies.Embody(c);
    private void ReleaseToken(Combatant c) => _enemies.ReleaseToken(c);
    private void StepEnemies() => _enemies.StepEnemies();
    private void Ended() => _enemies.Ended();

    /// <summary>
    /// Brings _objects in step with the host's crate list. Crates that vanished are dropped and
    /// free their breakable slot. Missing crates are created with the lowest unused index from 2
    /// upward. Every crate's position is refreshed, and crate counts go to the grid.
    /// </summary>
    private void PlaceObjects()
    {
        var placed = new Dictionary<string, (int kind, int x, int z, float height)>();
        foreach (var (id, kind, x, z, height, _) in _host.CrateObjects) placed[id] = (kind, x, z, height);
        for (int i = _objects.Count - 1; i >= 0; i--)
        {
            if (placed.ContainsKey(_objects[i].Actor.Id)) continue;
            int slot = Array.IndexOf(_breakables, _objects[i]);
            if (slot >= 0) _breakables[slot] = null;
            _objects.RemoveAt(i);
        }
        foreach (var (id, (kind, x, z, height)) in placed)
        {
            var crate = _objects.Find(o => o.Actor.Id == id);
            if (crate == null)
            {
                TActor actor = _host.CreateCrateActor(id);
                // A crate whose actor cannot be created is skipped and will be tried again on the
                // next call.
                if (actor == null) continue;
                crate = new Combatant
                {
                    Actor = actor,
                    Name = _host.Content.Data("battle_text")?["cube"]?.GetValue<string>() ?? "",
                    Hp = 1, MaxHp = 1, Cube = true, CubeKind = kind,
                };
                var taken = new HashSet<int>();
                foreach (var c in Combatants.Values) taken.Add(c.Index);
                foreach (var o in _objects) taken.Add(o.Index);
                crate.Index = 2;
                while (crate.Index < 16 && taken.Contains(crate.Index)) crate.Index++;
                _objects.Add(crate);
                int free = Array.IndexOf(_breakables, null);
                if ((kind is 2 or 4) && crate.Index < 16 && free >= 0) _breakables[free] = crate;
            }
            // The +150 on Y means Aim's body fallback, 150 back the other way, lands at height -
            // 64.
            crate.Actor.Position = new Vector3(x * 128 + 64, height - 64f + 150f, z * 128 + 64);
        }
        var crates = new List<(int, int, bool)>();
        foreach (var (_, _, x, z, _, resting) in _host.CrateObjects) crates.Add((x, z, resting));
        _nav.CountCrates(crates);
    }

    FieldContent IEnemyBattleHost.Content => _host.Content;
    BattleFighter IEnemyBattleHost.Ashley => Ashley;
    IReadOnlyList<BattleFighter> IEnemyBattleHost.Fighters(bool includeHidden) => Fighters(includeHidden);
    IEnumerable<BattleFighter> IEnemyBattleHost.AllCombatants => Combatants.Values;
    IReadOnlyList<BattleFighter> IEnemyBattleHost.Crates => _objects;
    BattleFighter[] IEnemyBattleHost.Breakables => _breakables;
    BattleFighter IEnemyBattleHost.CombatantById(string id) => Combatants.TryGetValue(id, out var c) ? c : null;
    /// <summary>
    /// Enemies may start an action only in the Free phase, with no enemy cast or release pending
    /// and the player mover not busy.
    /// </summary>
    bool IEnemyBattleHost.CanLaunchAction => _phase == BattlePhase.Free && !_enemyCast.HasValue && !_enemyRelease.HasValue
        && _player is not { Busy: true };
    bool IEnemyBattleHost.CanDriveBody => _phase is BattlePhase.Free or BattlePhase.Drawing or BattlePhase.Sheathing;
    bool IEnemyBattleHost.SwoopEndBlocked => _player is { Busy: true } || _phase != BattlePhase.Free
        || _enemyCast.HasValue || _enemyRelease.HasValue;
    /// <summary>
    /// Room "telegraphs" minus one, never below 0; the default of 1 gives 0.
    /// </summary>
    int IEnemyBattleHost.TokenLimit => Math.Max(0, (_host.RoomDocument?["telegraphs"]?.GetValue<int>() ?? 1) - 1);
    int IEnemyBattleHost.RoomCooldown => _host.RoomDocument?["cooldown"]?.GetValue<int>() ?? 150;
    bool IEnemyBattleHost.CrateAttacks => _host.RoomDocument?["crate_attacks"]?.GetValue<bool>() ?? false;
    int[] IEnemyBattleHost.Spots => Spots;
    int[][] IEnemyBattleHost.Routes => Routes;
    IReadOnlyList<((int, int), (int, int))> IEnemyBattleHost.Docks
        => BattleNavGrid.ReadDocks(_host.RoomDocument?["platform_docks"] as JsonArray);
    IEnumerable<Vector3> IEnemyBattleHost.ActivePlatforms
    {
        get
        {
            // Yields positions of platforms whose fourth state item is false, from the last index
            // down.
            for (int i = _host.PlatformCount - 1; i >= 0; i--)
                if (_host.PlatformState(i) is { } platform && !platform.Item4) yield return platform.Item1;
        }
    }
    int IEnemyBattleHost.PlatformUnder(Vector3 pos) => _host.PlatformUnder(pos);
    (Vector3, Vector3, int, bool)? IEnemyBattleHost.PlatformState(int index) => _host.PlatformState(index);
    float? IEnemyBattleHost.FloorAt(Vector3 pos) => _host.FloorAt(pos);
    bool IEnemyBattleHost.Solid(Vector3 pos) => _host.Solid(pos);
    short IEnemyBattleHost.Sample(int x, int z) => _host.Sample(x, z);
    int IEnemyBattleHost.TileAttributes(int x, int z) => (int)_host.TileAttributes(x, z);
    int IEnemyBattleHost.CeilingAt(int x, int z) => _host.CeilingAt(x, z);
    int IEnemyBattleHost.TileZone(int x, int z) => _host.TileZone(x, z);
    uint IEnemyBattleHost.ZoneLink(int fromZone, int toZone) => _host.ZoneLink(fromZone, toZone);
    IEnumerable<(string, int, int, int, float, bool)> IEnemyBattleHost.CrateObjects => _host.CrateObjects;
    bool IEnemyBattleHost.RestingCrate(BattleFighter crate)
    {
        string id = ((Combatant)crate).Actor.Id;
        foreach (var (crateId, _, _, _, _, resting) in _host.CrateObjects)
            if (crateId == id) return resting;
        return false;
    }
    bool IEnemyBattleHost.Perceived(int x, int z) => _host.Perceived(x, z);
    /// <summary>
    /// NextInt64's upper bound is exclusive, so this covers the full uint range.
    /// </summary>
    uint IEnemyBattleHost.NextRandom() => (uint)_random.NextInt64(0L, 4294967296L);
    void IEnemyBattleHost.PlaceObjects() => PlaceObjects();
    void IEnemyBattleHost.PlayActorSound(BattleFighter fighter, string sound) => _host.PlayActorSound(((Combatant)fighter).Actor, sound);
    string IEnemyBattleHost.PlayPose(BattleFighter fighter, int number, int blend, bool once) => Play((Combatant)fighter, number, blend, once);
    void IEnemyBattleHost.Materialise(BattleFighter fighter, bool appear) => _host.Materialise(((Combatant)fighter).Actor, appear);
    bool IEnemyBattleHost.Materialising(BattleFighter fighter) => _host.Materialising(((Combatant)fighter).Actor);
    /// <summary>
    /// Actions outside 22 to 53 add recovery scaled by 256, with a record value of 255 read as 0,
    /// for example 10 plus a bonus of 2 gives 3072. A walking enemy is halted. The action is
    /// resolved live, then started as a spell cast or, failing that, a strike at the first resolved
    /// target's limb.
    /// </summary>
    void IEnemyBattleHost.ExecutePlan(BattleFighter caster, EnemyPlanEntry entry)
    {
        var enemy = (Combatant)caster;
        var record = _host.Content.Action(entry.Action);
        if (entry.Action < 22 || entry.Action > 53)
            enemy.Recovery += ((record.Recovery == 255 ? 0 : record.Recovery) + enemy.RecoveryBonus) * 256;
        if (_walking.Remove(enemy)) enemy.Mover?.Halt();
        var target = (Combatant)entry.Target;
        _enemies.Acted = new(enemy, entry.Action, target);
        enemy.Actor.Facing = enemy.Actor.FacingToward(target.Actor.Position);
        _resolver.Links = 0; _resolver.Exchanges = 1;
        var result = Resolve(entry.Action, enemy, Targets(record, enemy, target, entry.Limb), true);
        if (EnemySpell(enemy, entry.Action, target, result)) return;
        _blow = result;
        Strike(enemy, target, result.Targets.Count > 0 ? result.Targets[0].Limb : entry.Limb);
    }
    List<(BattleFighter, int)> IEnemyBattleHost.GatherPlanTargets(ActionRecord record, BattleFighter enemy, BattleFighter target, int limb)
        => GatherPlanTargets(record, enemy, target, limb);
    BattleResolution IEnemyBattleHost.ResolvePlanPreview(int action, BattleFighter caster, List<(BattleFighter, int)> targets)
        => ResolvePlanPreview(action, caster, targets);
    /// <summary>
    /// Same mover settings as in Enlist, without setting a walk speed.
    /// </summary>
    FieldPlayer IEnemyBattleHost.CreateMover(BattleFighter fighter)
        => new FieldPlayer(((Combatant)fighter).Actor, _host.FloorAt, _host.Stairs)
        {
            Crowded = Crowded, Climbs = false, Animates = false, Turns = false,
        };
    int IEnemyBattleHost.GetFlag(int index) => _host.Flags[index];
    void IEnemyBattleHost.SetFlag(int index, int value) => _host.Flags[index] = value;
    bool IEnemyBattleHost.WalkingContains(BattleFighter fighter) => _walking.Contains((Combatant)fighter);
    void IEnemyBattleHost.WalkingAdd(BattleFighter fighter) => _walking.Add((Combatant)fighter);
    bool IEnemyBattleHost.WalkingRemove(BattleFighter fighter) => _walking.Remove((Combatant)fighter);
}
