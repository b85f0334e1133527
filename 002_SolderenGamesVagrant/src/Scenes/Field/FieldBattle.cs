/*
 * Holds the state of a battle fought on the open field and turns content records into combatants.
 * The constructor builds the rule resolver around a shared random source, adds an optional HUD and
 * a status label to the host node, and then surveys the field. Enlist reads a stats dictionary
 * into a Combatant and registers it by actor id, with "slot:0" kept as Ashley. The equip methods
 * later rebuild its gear, and SetWeapon ties a drawn weapon to hostility and side. Many fields are
 * properties that forward to _session (phase, frames, drawn, stagger) or _resolver (landing
 * results), so the state lives in those two objects.
 */
namespace Solderen.Games.Vagrant.Scenes.Field;

using System;
using System.Collections.Generic;
using Godot;
using Solderen.Games.Vagrant.Runtime;
using Combatant = Solderen.Games.Vagrant.Battle.FieldBattleController<Solderen.Games.Vagrant.Scenes.Field.EventActor>.Combatant;
using Mind = Solderen.Games.Vagrant.Battle.EnemyMind;
using PlanEntry = Solderen.Games.Vagrant.Battle.EnemyPlanEntry;
using Acted = Solderen.Games.Vagrant.Runtime.ActedMove;
using Resolution = Solderen.Games.Vagrant.Battle.BattleResolution;
using FinalFormBlock = Solderen.Games.Vagrant.Battle.FinalFormBoss;
using Phase = Solderen.Games.Vagrant.Battle.BattlePhase;
using Gear = Solderen.Games.Vagrant.Battle.BattleGear;
using Limb = Solderen.Games.Vagrant.Battle.BattleLimb;
using Gait = Solderen.Games.Vagrant.Battle.Gait;

/// <summary>
/// Battle over the free field.
/// </summary>
public sealed partial class FieldBattle
{
    public const int Draw = 0x09, Sheathe = 0xA;
    public const int AttackLow = 0x48, Attack = 0x49, AttackHigh = 0x4A;
    public const int FlinchFront = 0x40, FlinchBack = 0x42, AshleyFlinchFront = 0x44, AshleyFlinchBack = 0x45, Death = 0x46;

    public const int Degenerate = 1, Psychodrain = 2, Leadbones = 3, Slow = 5, Herakles = 6, Enlighten = 7, Invigorate = 8;
    public const int Quicken = 10, Silence = 11, Regen = 13, Paralysis = 15, Poison = 16, Numbness = 17, Curse = 18;

    readonly FieldView _view;
    FinalFormBlock _finalForm;
    int _orbitSpeed;
    int _altitudeOffset;
    public Combatant Ashley { get; private set; }
    /// <summary>
    /// Reads and writes go straight to the session, so SetWeapon changing Ashley's Drawn updates
    /// the session's flag and no separate copy is kept here.
    /// </summary>
    public bool Drawn { get => _session.Drawn; private set => _session.Drawn = value; }
    // The phase, its countdown and whether the weapon is out, kept where 001's battle core keeps them.
    readonly Solderen.Games.Vagrant.Battle.BattleSession _session = new Solderen.Games.Vagrant.Battle.BattleSession();
    public readonly Dictionary<string, Combatant> Combatants = new Dictionary<string, Combatant>();
    const int SwoopVariable = 0xA6;
    const int RoomCentre = 0x7C0;
    ushort[] _cells;
    byte[] _walls;
    int _width, _depth, _ceiling;
    int _claimed;
    readonly List<(Combatant Combatant, List<int> Parts)> _targets = new List<(Combatant, List<int>)>();
    (int, int, int, int) _bounds;
    Godot.Collections.Dictionary _spell;
    Combatant _spellTarget;
    int _tested, _free;
    int _looked;
    Mind _testing;
    public event Action<Combatant> Defeated;
    public event Action<Combatant, int> Felled;
    public event Action AshleyActed;
    /// <summary>
    /// Like _landed, _lastDamage and the other resolver-backed properties, this is no field of its
    /// own: every access goes to the resolver's state.
    /// </summary>
    int _blowAction { get => _resolver.BlowAction; set => _resolver.BlowAction = value; }
    /// <summary>
    /// Until it is replaced, this reports every input name as not pressed.
    /// </summary>
    Func<string, bool> _pressed = _ => false;

    /// <summary>
    /// Gives the frames left before the blow lands, and only while Ashley is the one striking;
    /// otherwise it is null. For example, _landAt 20 and _frames 14 give 6.
    /// </summary>
    public int? AshleyStrikeFrame { get { return _phase == Phase.Striking && _attacker is not null && ReferenceEquals(_attacker, Ashley) ? _landAt - _frames : null; } }
    /// <summary>
    /// Works like AshleyStrikeFrame, but only when Ashley is the victim and no defence has yet been
    /// attempted for this blow.
    /// </summary>
    public int? AshleyDefenseFrame { get { return _phase == Phase.Striking && _victim is not null && ReferenceEquals(_victim, Ashley) && !_attempted ? _landAt - _frames : null; } }
    Phase _phase { get => _session.Phase; set => _session.Phase = value; }
    int _frames { get => _session.Frames; set => _session.Frames = value; }
    int _target;
    int _part;
    Combatant _attacker, _victim;
    int _victimLimb;
    long _tick => _session.TickCount;
    bool _struck;
    bool _landed { get => _resolver.Landed; set => _resolver.Landed = value; }
    int _blowAffinity { get => _resolver.BlowAffinity; set => _resolver.BlowAffinity = value; }
    Resolution _blow;
    int _landAt;
    FieldPlayer _player;
    const int PopupFrames = 32;
    readonly List<(Label3D, int)> _numbers = new List<(Label3D, int)>();
    readonly List<(Vector3, int, int)> _popups = new List<(Vector3, int, int)>();
    Godot.Label _status;
    int _stagger { get => _session.Stagger; set => _session.Stagger = value; }
    BattleHud _hud;
    public BattleHud Hud { get { return _hud; } }
    public int LastGrade { get; private set; } = -1;
    public int Grades { get; private set; }
    int _lastDamage { get => _resolver.LastDamage; set => _resolver.LastDamage = value; }
    // What a landing leaves for the abilities that follow, kept where 001's battle rules keep it.
    readonly Solderen.Games.Vagrant.Battle.BattleResolver _resolver;
    int _chain;
    bool _attempted;
    int _lastButton = -1;
    public int[] ChainSlots { get; private set; } = new int[3];
    public int[] DefenseSlots { get; private set; } = new int[3];
    Combatant _lastStruck;
    bool _prerequisite;
    bool _hitRolled;
    bool _critical { get => _resolver.Critical; set => _resolver.Critical = value; }
    int _previous { get => _resolver.Previous; set => _resolver.Previous = value; }
    int _links { get => _resolver.Links; set => _resolver.Links = value; }
    int _trapLevel { get => _resolver.TrapLevel; set => _resolver.TrapLevel = value; }
    Resolution _resolution;
    int _spellAction;
    bool _released;
    bool _landing;
    FieldEffect _chant;
    const int Cruise = -0x80, Clearance = -0x100;
    readonly HashSet<Combatant> _walking = new HashSet<Combatant>();
    readonly Godot.RandomNumberGenerator _random = new Godot.RandomNumberGenerator();
    int _exchanges { get => _resolver.Exchanges; set => _resolver.Exchanges = value; }
    System.Action _itemApply;
    System.Action _onSettled;
    int _artNumber = -1;
    readonly HashSet<(Combatant Target, int Action)> _planned = new HashSet<(Combatant, int)>();
    int _planClock;
    int _lastResortSlots;
    readonly List<PlanEntry> _lastResorts = new List<PlanEntry>();
    int _hostileCount { get => _session.HostileCount; set => _session.HostileCount = value; }
    int _issued;
    bool _wasActing { get => _session.WasActing; set => _session.WasActing = value; }
    readonly List<(int Frame, string Id)> _cues = new List<(int, string)>();
    readonly List<Combatant> _holders = new List<Combatant>();
    readonly List<Combatant> _objects = new List<Combatant>();
    readonly Combatant[] _breakables = new Combatant[4];
    (Combatant, Godot.Collections.Dictionary, Combatant, Resolution, int)? _enemyCast;
    FieldEffect _enemyChant;
    FieldEffect _castEffect;
    FieldEffect _enemyEffect;
    (Combatant, Resolution)? _enemyRelease;
    Action<Combatant, int> _aimed;
    Godot.Collections.Dictionary _aimSpell;
    int _aimAction;
    static Godot.Shader _highlightShader;
    EventActor _highlighted;
    int _flash;
    MeshInstance3D _range;
    int _emptySphere { get => _session.EmptySphere; set => _session.EmptySphere = value; }
    Vector3 _rangeRadii;
    int _rangeGrow;
    bool _launched;
    int _engagers;
    int _rotating;
    int[] _spots;
    readonly ushort[] _floors = new ushort[1024];
    readonly int[] _found = new int[8];
    public bool GameOver { get { return _phase == Phase.Over; } }
    public bool Paused { get { return _phase == Phase.Sphere; } }
    /// <summary>The sphere's current target, so the host can draw the menu beside them.</summary>
    public Combatant SphereTarget { get { return Paused && _target < _targets.Count ? _targets[_target].Item1 : null; } }
    /// <summary>
    /// Busy stays true while the phase is anything but Free, and also while stagger is positive
    /// even in the Free phase.
    /// </summary>
    public bool Busy { get { return _phase != Phase.Free || _stagger > 0; } }
    int[][] _routes;
    Acted _acted;

    public FieldBattle(FieldView view, Node hud)
    {
        _view = view;
        // The resolver gets a draw over 0..n-1 inclusive, and a non-positive n gives 0 without
        // touching the generator. For example, n 4 yields 0 to 3, and n 0 yields 0.
        _resolver = new Solderen.Games.Vagrant.Battle.BattleResolver(view.Content.Field, n => n <= 0 ? 0 : _random.RandiRange(0, n - 1));
        // Gear notices are passed to Told only for Combatant objects; for anything else the
        // callback returns null.
        _resolver.OnGearNotice = (c, piece) => c is Combatant a ? Told(a, piece) : null;
        // The HUD is built only when content has a "hud" entry. An IO or invalid-data error while
        // loading textures leaves _hud null, and the battle goes on with just the status label.
        if (view.Content.Has("hud"))
        {
            try
            {
                _hud = new BattleHud { Name = "BattleHud" };
                var layout = view.Content.Data("hud");
                // The battle-mode and emote textures are optional, and null is passed when the
                // layout lacks their keys.
                _hud.Configure(view.Content.ScreenTexture("hud_digits", true), view.Content.ScreenTexture("hud_labels", true),
                    layout.ContainsKey("battle_mode") ? view.Content.ScreenTexture("hud_battle_mode", false) : null,
                    layout.ContainsKey("emotes") ? view.Content.ScreenTexture("hud_emotes", false) : null,
                    view.Content.HudLettering, view.Content.ScreenTexture("hud_page_976", true));
                if (layout.ContainsKey("chain_cue")) _hud.ChainCue = view.Content.ScreenTexture("hud_chain_cue", false);
                if (view.Content.Has("hud_cursor")) _hud.StatusPage = view.Content.ScreenTexture("hud_cursor", true);
                _hud.NoticePage = view.Content.ScreenTexture("hud_page_848", true);
                // The HUD joins the host node only after every texture has loaded, so a failed
                // load leaves nothing half-configured in the tree.
                hud.AddChild(_hud);
            }
            catch (System.IO.IOException) { _hud = null; }
            catch (System.IO.InvalidDataException) { _hud = null; }
        }
        // The status label is made whether or not there is a HUD. When the HUD exists the label is
        // moved down to y 150 so the two do not overlap.
        _status = new Godot.Label { Position = new Vector2(16f, 12f), Name = "Status" };
        _status.AddThemeColorOverride("font_outline_color", Colors.Black);
        _status.AddThemeConstantOverride("outline_size", 4);
        hud.AddChild(_status);
        if (_hud is not null) _status.Position = new Vector2(16f, 150f);
        // Survey runs last, once the view, resolver and HUD are in place.
        Survey();
    }

    /// <summary>
    /// The status label follows the same visibility even when there is no HUD.
    /// </summary>
    public void ShowHud(bool shown) { if (_hud is not null) _hud.Visible = shown; _status.Visible = shown; }
    /// <summary>
    /// Enlist a character already standing where the field needs it.
    /// </summary>
    public Combatant Enlist(EventActor actor, Godot.Collections.Dictionary stats, bool hostile, bool marked, bool drawn,
        Godot.Collections.Array limbBones = null, Godot.Collections.Array limbParts = null,
        int stance = 2)
    {
        // Weapon, range, reach, hp, mp, strength and agility are read with the indexer, so they
        // must be present. Optional keys use GetValueOrDefault with the defaults shown.
        var weapon = stats["weapon"].AsGodotDictionary();
        var range = weapon["range"].AsGodotArray();
        int reach = stats["reach"].AsInt32();
        // Hp and Mp both start full. DamageType is clamped into 1..3, so a record value of 5
        // becomes 3 and a missing one (default 1) stays 1.
        var c = new Combatant
        {
            Actor = actor,
            Name = stats.GetValueOrDefault("name", "").AsString(),
            Hp = stats["hp"].AsInt32(), MaxHp = stats["hp"].AsInt32(),
            Mp = stats["mp"].AsInt32(), MaxMp = stats["mp"].AsInt32(),
            Strength = stats["strength"].AsInt32(),
            Intelligence = stats.GetValueOrDefault("intelligence", 0).AsInt32(),
            Agility = stats["agility"].AsInt32(),
            Class = stats.GetValueOrDefault("class", 0).AsInt32(),
            WeaponStrength = weapon["strength"].AsInt32(), WeaponAgility = weapon["agility"].AsInt32(),
            DamageType = Math.Clamp(weapon.GetValueOrDefault("damage_type", 1).AsInt32(), 1, 3),
            Cost = weapon.GetValueOrDefault("cost", 0).AsInt32(),
            CostKind = weapon.GetValueOrDefault("cost_kind", 0).AsInt32(),
            Blade = Gear.From(weapon),
            Shield = Gear.From(stats.GetValueOrDefault("shield", new Godot.Collections.Dictionary()).AsGodotDictionary()),
            Accessory = Gear.From(stats.GetValueOrDefault("accessory", new Godot.Collections.Dictionary()).AsGodotDictionary()),
            Reach = reach, Hostile = hostile, Marked = marked, Drawn = drawn,
            Category = weapon.GetValueOrDefault("category", 0).AsInt32(),
            DefaultLimb = stats.GetValueOrDefault("default_limb", -1).AsInt32()
        };
        // d is the same object as c, so every change below also affects what is returned and
        // registered.
        var d = c;
        // Movement data is built only for actors other than "slot:0".
        if (actor.Id != "slot:0")
        {
            var moves = new List<(int, int)>();
            foreach (Godot.Variant m in stats.GetValueOrDefault("moves", new Godot.Collections.Array()).AsGodotArray())
                moves.Add((m.AsGodotArray()[0].AsInt32(), m.AsGodotArray()[1].AsInt32() * 9 / 10));
            int categories = 0;
            foreach (var (category, _) in moves) categories |= category;
            // The category bits of all moves are OR-ed together: any 0x30 bit means Fly, otherwise
            // an 8 bit means Hop, otherwise Walk. For example, categories 0x04 and 0x08 give 0x0C,
            // which means Hop.
            d.Gait = (categories & 0x30) != 0 ? Gait.Fly : (categories & 8) != 0 ? Gait.Hop : Gait.Walk;
            // Masks are tried in order, and for walkers that is 0x84 before 0x42. The first move
            // matching a mask sets Speed, multiplied by 128 for hoppers. Runs is true only for a
            // match under 0x84. A match with speed 0 lets the next mask try.
            foreach (int move in d.Gait == Gait.Hop ? new[] { 8 } : d.Gait == Gait.Fly ? new[] { 0x30 } : new[] { 0x84, 0x42 })
            {
                foreach (var (category, speed) in moves)
                    if ((category & move) != 0) { d.Speed = d.Gait == Gait.Hop ? speed * 128 : speed;
                        d.Runs = move == 0x84; break; }
                if (d.Speed > 0f) break;
            }

            // WalkSpeed is set only for walkers; hoppers and fliers get 0 there and keep their
            // speed in d.Speed.
            d.Mover = new(actor, FloorAt, Stairs)
            {
                Crowded = Crowded, Climbs = false, Animates = false, Turns = false,
                WalkSpeed = d.Gait == Gait.Walk ? d.Speed : 0f
            };
            // Altitude is the gap between the floor and the actor. It is set only when the view
            // finds a floor under the actor.
            if (_view.FloorAt(actor.Position) is float floor)
                d.Altitude = floor - actor.Position.Y;
        }
        // The character's centre value is scaled by this factor, so the default -200 becomes about
        // -88.87.
        d.Centre = _view.Content.Character(actor.Character).GetValueOrDefault("centre", -200).AsInt32() * 0.444335938f;
        d.Girth = _view.Content.Character(actor.Character).GetValueOrDefault("girth", 63).AsInt32();
        d.Height = _view.Content.Character(actor.Character).GetValueOrDefault("height", 128).AsInt32();
        // collision_radius and collision_height have no defaults and must be in the character
        // record.
        d.CollisionRadius = _view.Content.Character(actor.Character)["collision_radius"].AsInt32();
        d.CollisionHeight = _view.Content.Character(actor.Character)["collision_height"].AsInt32();
        d.Reaching(range);
        // Only Ashley gets a battle clip set here, and only when the first clip exists. The
        // category is written as uppercase hex, so category 10 checks "btA_1" and gives "btA".
        if (actor.Id == "slot:0" && actor.HasClip($"bt{d.Category:X}_1")) d.BattleSet = $"bt{d.Category:X}";
        d.Set = drawn ? d.BattleSet : "base";
        d.Immunity = (uint)stats.GetValueOrDefault("immunity", 0L).AsInt64();
        // When the top immunity bit is set, the combatant starts with that same bit as its status.
        if ((d.Immunity & 0x80000000u) != 0) d.Status = 0x80000000u;
        long ai = stats.GetValueOrDefault("ai", 0L).AsInt64();
        d.LastResorts = stats.GetValueOrDefault("last_resorts", false).AsBool();
        d.WeighsLightly = stats.GetValueOrDefault("weighs_lightly", false).AsBool();
        d.RecoveryBonus = stats.GetValueOrDefault("recovery", 0).AsInt32();
        var slowing = stats.GetValueOrDefault("slowing_limbs", new Godot.Collections.Array()).AsGodotArray();
        // slowing_limbs is used only when it has exactly two entries; any other length leaves
        // SlowingLimbs unset.
        if (slowing is { Count: 2 }) d.SlowingLimbs = (slowing[0].AsInt32(), slowing[1].AsInt32());
        // Route use comes from bit 0x4000 of the ai value.
        d.Routes = (ai & 0x4000) != 0;
        var limbs = stats.GetValueOrDefault("limbs", new Godot.Collections.Array()).AsGodotArray();
        for (int i = 0; i < limbs.Count; i++)
        {
            var l = limbs[i].AsGodotDictionary();
            int limbHp = l["hp"].AsInt32();
            // A zero-hp limb is skipped, but the padding loop below keeps record indexes aligned.
            // For hp [10, 0, 7], limb 2 lands at index 2 after a blank Limb fills index 1. Zero-hp
            // limbs at the end leave no padding.
            if (limbHp == 0) continue;
            var limb = new Limb { Hp = limbHp, MaxHp = limbHp, Agility = l["agility"].AsInt32(), Armour = Gear.From(l["armour"].AsGodotDictionary()),
                ChainEvasion = l.GetValueOrDefault("chain_evasion", 0).AsInt32(),
                Bone = limbBones is not null && i < limbBones.Count ? limbBones[i].AsInt32() : -1,
                Part = limbParts is not null && i < limbParts.Count ? limbParts[i].AsInt32() : 0 };
            // Each limb record must give at least 4 types, 8 affinities, 6 split values and 4
            // actions.
            for (int t = 0; t < 4; t++) limb.Types[t] = l["types"].AsGodotArray()[t].AsInt32();
            for (int a = 0; a < 8; a++) limb.Affinities[a] = l["affinities"].AsGodotArray()[a].AsInt32();
            for (int s = 0; s < 6; s++) limb.Split[s] = l["split"].AsGodotArray()[s].AsInt32();
            while (d.Limbs.Count < i) d.Limbs.Add(new Limb());
            d.Limbs.Add(limb);
            for (int a = 0; a < 4; a++) limb.Actions[a] = l["actions"].AsGodotArray()[a].AsInt32();
        }
        // "slot:0" is side 1 and "slot:1" is side 2. Other actors take their side from stance: 1
        // gives 2, 2 (the default) gives 4, and anything else gives 8.
        d.Side = actor.Id == "slot:0" ? 1 : actor.Id == "slot:1" ? 2 : stance switch { 1 => 2, 2 => 4, _ => 8 };
        // The slot number becomes the index only when it parses and lies in 0..15. "slot:3" gives
        // 3, while "slot:20" or a non-slot id gives 16.
        d.Index = actor.Id.StartsWith("slot:", StringComparison.Ordinal) && int.TryParse(actor.Id[5..], out int slot) && slot >= 0 && slot < 16 ? slot : 16;
        // Enlisting an id a second time replaces the earlier combatant under that key.
        Combatants[actor.Id] = d;
        if (actor.Id == "slot:0") Ashley = d;
        // Only sides 1 and 4 get a mind, with the ai value passed on as unsigned.
        if (d.Side is 1 or 4) Awaken(d, (uint)ai, stats);
        return d;
    }
    public void SetWeapon(string id, int mode)
    {
        // 0 away, 1 holstered, 2 toggled.
        Combatant c = Combatants.GetValueOrDefault(id);
        if (c == null) return;
        // Mode 2 flips the current state, mode 1 gives drawn, and any other mode gives sheathed.
        bool drawn = mode == 2 ? !c.Drawn : mode == 1;
        // WeaponOut is cleared and the clip set follows the new state.
        c.Drawn = drawn; c.Actor.WeaponOut = null; c.Set = drawn ? c.BattleSet : "base";
        // Ashley's state is mirrored into the session. For anyone else still alive, hostility
        // follows the drawn state.
        if (c == Ashley) Drawn = drawn;
        else if (!c.Dead) c.Hostile = drawn;
        // A non-Ashley combatant already on side 4 or 8 moves to 4 when drawn and 8 when sheathed.
        // Sides 1 and 2 are never changed here.
        if (!ReferenceEquals(c, Ashley) && (c.Side is 4 or 8)) c.Side = drawn ? 4 : 8;
    }
    public void EquipWeapon(Combatant c, Godot.Collections.Dictionary blade, Godot.Collections.Dictionary grip,
        Godot.Collections.Array gems = null)
    {
        // Missing keys count as 0, so strength, agility and intelligence are plain blade-plus-grip
        // sums.
        int Int(Godot.Collections.Dictionary d, string key) => d.GetValueOrDefault(key, 0).AsInt32();
        c.Category = Int(blade, "category");
        c.WeaponStrength = Int(blade, "strength") + Int(grip, "strength");
        c.WeaponAgility = Int(blade, "agility") + Int(grip, "agility");
        int intelligence = Int(blade, "intelligence") + Int(grip, "intelligence");
        // A blade with no damage_type reads 0 and is clamped up to 1.
        c.DamageType = Math.Clamp(Int(blade, "damage_type"), 1, 3);
        c.Cost = Int(blade, "cost");
        c.CostKind = Int(blade, "cost_kind");
        // A blade with no range record uses [3, 2, 3].
        c.Reaching(blade.GetValueOrDefault("range", new Godot.Collections.Array { 3, 2, 3 }).AsGodotArray());
        var gear = Gear.From(blade);
        // The gear's types come from the grip, while its strength, agility and intelligence are
        // replaced by the combined sums.
        gear.Types = Gear.From(grip).Types;
        gear.Strength = c.WeaponStrength; gear.Agility = c.WeaponAgility; gear.Intelligence = intelligence;
        // A null gem list counts as empty. Each gem adds its eight classes and affinities, and a
        // positive special is appended to Effects, again for each gem that carries it.
        foreach (Godot.Variant gv in gems ?? new Godot.Collections.Array())
        {
            var gem = gv.AsGodotDictionary();
            var add = Gear.From(gem);
            for (int class_ = 0; class_ < 8; class_++)
            {
                gear.Classes[class_] += add.Classes[class_];
                gear.Affinities[class_] += add.Affinities[class_];
            }
            int gemSpecial = gem.GetValueOrDefault("special", 0).AsInt32();
            if (gemSpecial > 0) gear.Effects.Add(gemSpecial);
        }
        c.Blade = gear;
        // The battle set changes only when a clip exists for the new category. The visible set is
        // switched only if the weapon is already out.
        if (c.Actor.HasClip($"bt{c.Category:X}_1")) c.BattleSet = $"bt{c.Category:X}";
        if (c.Drawn) c.Set = c.BattleSet;
    }
    /// <summary>Limb -3 is the shield (its gems added in), any other negative limb the accessory.</summary>
    public static void EquipArmour(Combatant c, int limb, Godot.Collections.Dictionary record)
    {
        var gear = Gear.From(record);
        if (limb == -3)
        {
            foreach (Godot.Variant gv in record.GetValueOrDefault("gems", new Godot.Collections.Array()).AsGodotArray())
            {
                var gem = gv.AsGodotDictionary();
                var add = Gear.From(gem);
                for (int class_ = 0; class_ < 8; class_++)
                {
                    gear.Classes[class_] += add.Classes[class_];
                    gear.Affinities[class_] += add.Affinities[class_];
                }
                int gemSpecial = gem.GetValueOrDefault("special", 0).AsInt32();
                if (gemSpecial > 0) gear.Effects.Add(gemSpecial);
            }
            c.Shield = gear;
            return;
        }
        if (limb < 0)
        {
            c.Accessory = gear;
            return;
        }
        // A limb index at or past Limbs.Count changes nothing.
        if (limb < c.Limbs.Count) c.Limbs[limb].Armour = gear;
    }
    public bool Unseals(Combatant caster)
    {
        // Risk 0 gives 15000/256 = 58, so 78 percent. From Risk 55 upward the inner term is capped
        // at 100, and since percent then exceeds 99 the roll always succeeds.
        int percent = Math.Min(100, (caster.Risk + 150) * 100 / 256) + 20;
        return _random.RandiRange(0, 99) < percent;
    }
    public int HitPointPercent(string id)
    {
        if (!Combatants.TryGetValue(id, out var c) || c.MaxHp <= 0) return 0;
        // The percentage is rounded up, so 1 of 300 hp shows as 1. An unknown id or a non-positive
        // MaxHp gives 0.
        return (int)Math.Ceiling(c.Hp * 100d / c.MaxHp);
    }
}
