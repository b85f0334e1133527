/*
 * Lets the enemy controller drive this battle's enemy bodies by acting as its IEnemyBattleHost:
 * the controller is built on first use and surveys its nav grid from this room right then. The
 * short wrappers pass the battle's moves through to it. The interface members hand back room data
 * (tiles, platforms, crates, flags) and battle state, converting Godot vectors to System.Numerics
 * ones and casting each BattleFighter back to a Combatant. CountEnemyCrates does nothing until
 * some call has created the controller.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Godot;
using Solderen.Games.Vagrant.Battle;
using Solderen.Games.Vagrant.Field;
using Solderen.Games.Vagrant.Runtime;
using Combatant = Solderen.Games.Vagrant.Battle.FieldBattleController<Solderen.Games.Vagrant.Scenes.Field.EventActor>.Combatant;
using Phase = Solderen.Games.Vagrant.Battle.BattlePhase;

namespace Solderen.Games.Vagrant.Scenes.Field;

// The enemies' bodies as 001's EnemyController moves them: the battle is its host, and the
// movement (walk, hop, fly, ride, the leap and warp, the scripted walks) runs there.
public sealed partial class FieldBattle : IEnemyBattleHost
{
    /// <summary>
    /// Null until the Enemies getter first runs; read it through Enemies so the grid gets surveyed.
    /// </summary>
    EnemyController _enemies;
    /// <summary>
    /// Filled from the room's platform_docks the first time Docks is read, then reused.
    /// </summary>
    IReadOnlyList<((int, int), (int, int))> _docks;

    /// <summary>The enemy controller, its nav grid surveyed from this room on first use.</summary>
    EnemyController Enemies
    {
        get
        {
            if (_enemies is null)
            {
                // The field is assigned before the survey because SurveyEnemies reads Enemies
                // itself; this way that read gets the new controller instead of building and
                // surveying another.
                _enemies = new EnemyController(this);
                SurveyEnemies();
            }
            return _enemies;
        }
    }

    /// <summary>Surveys the controller's nav grid from the room, as the battle's own grid is.</summary>
    void SurveyEnemies()
    {
        var (width, depth) = _view.Tiles;
        // The callbacks read tile attributes, floors and samples from the view one tile at a time,
        // over a width by depth grid.
        Enemies.Nav.SurveyFromJson(_view.Document.ToJson(), width, depth,
            (x, z) => _view.TileAttributes(x, z),
            (x, z) => _view.TileFloor(x, z),
            (x, z) => _view.Sample(x, z),
            _view.TrapsCleared);
        // Claims are reset once the fresh grid is in place.
        Enemies.ResetClaimed();
    }

    void Drive(Combatant c) => Enemies.Drive(c);
    void Embody(Combatant c) => Enemies.Embody(c);
    bool Hover(Combatant c) => Enemies.Hover(c);
    void Hop(Combatant c) => Enemies.Hop(c);
    void HopAlong(Combatant c, int heading) => Enemies.HopAlong(c, heading);
    void FlyTo(Combatant c) => Enemies.FlyTo(c);
    void FlyAlong(Combatant c, int heading) => Enemies.FlyAlong(c, heading);
    void WalkAlong(Combatant c, int heading) => Enemies.WalkAlong(c, heading);
    void Ride(Combatant c) => Enemies.Ride(c);
    void Head(Combatant c, Vector3 point) => Enemies.Head(c, point.ToNumerics());
    (int, int) Aim(Combatant c, Combatant t) => Enemies.Aim(c, t);
    void Reserve((int, int) tile, bool on) => Enemies.Nav.Reserve(tile, on);

    /// <summary>Code 14 aims the leap; a leap tile found is reserved.</summary>
    void Aim14(Combatant c)
    {
        // The leap tile is reserved only when AimLeap14 reports that it found one.
        if (c.Mind.AimLeap14(Enemies.Nav, c.Index != 0)) Reserve(c.Mind.LeapTile, true);
    }

    /// <summary>
    /// Whether a tile is free is checked for this combatant, through the battle's own TileFree.
    /// </summary>
    void PointAt(Combatant c, (int, int) from, int heading, int reach)
        => c.Mind.PointAt(from, heading, reach, Enemies.Nav, _view.Content.Field, t => TileFree(c, t));

    static (int, int) RouteTile(int word) => EnemyMind.TileOfWord(word);
    static bool Guards(Combatant s, Combatant x) => BattlePlanner.Guards(s, x);
    static bool Shields(Combatant s, Combatant c, Combatant b) => BattlePlanner.Shields(s, c, b);
    static int LimbLevel(Combatant c, int limb) => c.LimbHp(limb);
    static bool Piece(Combatant c, int limb) => c.Piece(limb);

    public void MarkTrap(int x, int z) => Enemies.Nav.MarkTrap(x, z);

    /// <summary>The controller's grid carries the same resting crates as the battle's own.</summary>
    void CountEnemyCrates()
    {
        var crates = new List<(int, int, bool)>();
        // Only each crate's tile and resting flag reach the grid; name and rotation are dropped.
        foreach (var (_, _, x, z, _, resting) in _view.CrateObjects) crates.Add((x, z, resting));
        // Before the controller exists this is skipped.
        _enemies?.Nav.CountCrates(crates);
    }

    public bool ScriptedWalk(string id, int x, int z) => Enemies.ScriptedWalk(id, x, z);
    public bool Scripted(string id) => Enemies.Scripted(id);
    public void StepScripted() => Enemies.StepScripted();

    FieldContent IEnemyBattleHost.Content => _view.Content.Field;
    BattleFighter IEnemyBattleHost.Ashley => Ashley;
    IReadOnlyList<BattleFighter> IEnemyBattleHost.Fighters(bool includeHidden) => Fighters(includeHidden);
    IEnumerable<BattleFighter> IEnemyBattleHost.AllCombatants => Combatants.Values;
    IReadOnlyList<BattleFighter> IEnemyBattleHost.Crates => _objects;
    BattleFighter[] IEnemyBattleHost.Breakables => _breakables;
    BattleFighter IEnemyBattleHost.CombatantById(string id) => Combatants.TryGetValue(id, out var c) ? c : null;
    /// <summary>
    /// True only in the Free phase, with no enemy cast or release pending and the player not busy;
    /// a missing player counts as not busy.
    /// </summary>
    bool IEnemyBattleHost.CanLaunchAction => _phase == Phase.Free && _enemyCast == null && _enemyRelease == null
        && _player?.Busy != true;
    /// <summary>
    /// Bodies may still move while a weapon is drawn or sheathed, not only in Free.
    /// </summary>
    bool IEnemyBattleHost.CanDriveBody => _phase is Phase.Free or Phase.Drawing or Phase.Sheathing;
    /// <summary>
    /// This is exactly the negation of CanLaunchAction, case by case.
    /// </summary>
    bool IEnemyBattleHost.SwoopEndBlocked => _player is { Busy: true } || _phase != Phase.Free
        || _enemyCast != null || _enemyRelease != null;
    int IEnemyBattleHost.TokenLimit => TokenLimit;
    /// <summary>
    /// A room without a cooldown key reads as 150.
    /// </summary>
    int IEnemyBattleHost.RoomCooldown => _view.Document.GetValueOrDefault("cooldown", 150).AsInt32();
    /// <summary>
    /// Crate attacks are off unless the room turns them on.
    /// </summary>
    bool IEnemyBattleHost.CrateAttacks => _view.Document.GetValueOrDefault("crate_attacks", false).AsBool();
    int[] IEnemyBattleHost.Spots => Spots;
    int[][] IEnemyBattleHost.Routes => Routes;
    IReadOnlyList<((int, int), (int, int))> IEnemyBattleHost.Docks
        => _docks ??= BattleNavGrid.ReadDocks(_view.Document.GetValueOrDefault("platform_docks", default(Variant)).ToJson() as JsonArray);
    IEnumerable<System.Numerics.Vector3> IEnemyBattleHost.ActivePlatforms
    {
        get
        {
            // Walks the platforms from last to first, skipping any that have no state or are
            // switched off.
            for (int i = _view.PlatformCount - 1; i >= 0; i--)
                if (_view.PlatformState(i) is { } platform && !platform.Off) yield return platform.Position.ToNumerics();
        }
    }
    int IEnemyBattleHost.PlatformUnder(System.Numerics.Vector3 pos) => _view.PlatformUnder(pos.ToGodot());
    (System.Numerics.Vector3, System.Numerics.Vector3, int, bool)? IEnemyBattleHost.PlatformState(int index)
        => _view.PlatformState(index) is { } p ? (p.Position.ToNumerics(), p.Target.ToNumerics(), p.Elapsed, p.Off) : null;
    float? IEnemyBattleHost.FloorAt(System.Numerics.Vector3 pos) => _view.FloorAt(pos.ToGodot());
    bool IEnemyBattleHost.Solid(System.Numerics.Vector3 pos) => _view.Solid(pos.ToGodot());
    short IEnemyBattleHost.Sample(int x, int z) => _view.Sample(x, z);
    int IEnemyBattleHost.TileAttributes(int x, int z) => (int)_view.TileAttributes(x, z);
    int IEnemyBattleHost.CeilingAt(int x, int z) => _view.CeilingAt(x, z);
    int IEnemyBattleHost.TileZone(int x, int z) => _view.TileZone(x, z);
    uint IEnemyBattleHost.ZoneLink(int fromZone, int toZone) => _view.ZoneLink(fromZone, toZone);
    IEnumerable<(string Name, int X, int Y, int Z, float Rotation, bool Collidable)> IEnemyBattleHost.CrateObjects => _view.CrateObjects;
    /// <summary>
    /// Matches the crate by its actor's id against the room's crate objects; the first match's
    /// resting flag wins, and a crate not listed counts as not resting.
    /// </summary>
    bool IEnemyBattleHost.RestingCrate(BattleFighter crate)
    {
        string id = ((Combatant)crate).Actor.Id;
        foreach (var (crateId, _, _, _, _, resting) in _view.CrateObjects)
            if (crateId == id) return resting;
        return false;
    }
    bool IEnemyBattleHost.Perceived(int x, int z) => _view.Perceived(x, z);
    uint IEnemyBattleHost.NextRandom() => _random.Randi();
    void IEnemyBattleHost.PlaceObjects() => PlaceObjects();
    void IEnemyBattleHost.PlayActorSound(BattleFighter fighter, string sound) => _view.PlayActorSound(((Combatant)fighter).Actor, sound);
    string IEnemyBattleHost.PlayPose(BattleFighter fighter, int number, int blend, bool once) => Play((Combatant)fighter, number, blend, once);
    void IEnemyBattleHost.Materialise(BattleFighter fighter, bool appear) => _view.Materialise(((Combatant)fighter).Actor, appear);
    bool IEnemyBattleHost.Materialising(BattleFighter fighter) => _view.Materialising(((Combatant)fighter).Actor);
    void IEnemyBattleHost.ExecutePlan(BattleFighter caster, EnemyPlanEntry entry) => Execute((Combatant)caster, entry);
    /// <summary>
    /// Targeting kind 3 builds the target list through Reckoned, which also takes the enemy; every
    /// other kind goes through Request. The list is then cast back to fighters.
    /// </summary>
    List<(BattleFighter, int)> IEnemyBattleHost.GatherPlanTargets(ActionRecord record, BattleFighter enemy, BattleFighter target, int limb)
        => (Targeting(record).Kind == 3 ? Reckoned(record, (Combatant)enemy, (Combatant)target, limb) : Request(record, (Combatant)target, limb))
            .ConvertAll(item => ((BattleFighter)item.Item1, item.Item2));
    /// <summary>
    /// live: false marks this as a preview rather than a real resolution.
    /// </summary>
    BattleResolution IEnemyBattleHost.ResolvePlanPreview(int action, BattleFighter caster, List<(BattleFighter, int)> targets)
        => Resolve(action, (Combatant)caster, targets.ConvertAll(item => ((Combatant)item.Item1, item.Item2)), live: false);
    /// <summary>
    /// The mover reads this room's floor, stairs and crowding but does not climb, animate or turn,
    /// so the controller stays in charge of the body's poses and facing.
    /// </summary>
    Solderen.Games.Vagrant.Field.FieldPlayer IEnemyBattleHost.CreateMover(BattleFighter fighter)
        => new(((Combatant)fighter).Actor, FloorAt, Stairs) { Crowded = Crowded, Climbs = false, Animates = false, Turns = false };
    int IEnemyBattleHost.GetFlag(int index) => _view.Flags[index];
    void IEnemyBattleHost.SetFlag(int index, int value) => _view.Flags[index] = value;
    bool IEnemyBattleHost.WalkingContains(BattleFighter fighter) => _walking.Contains((Combatant)fighter);
    void IEnemyBattleHost.WalkingAdd(BattleFighter fighter) => _walking.Add((Combatant)fighter);
    bool IEnemyBattleHost.WalkingRemove(BattleFighter fighter) => _walking.Remove((Combatant)fighter);

    // An enemy walker (001's field player) reads this room's floor and the others in its way.
    float? FloorAt(System.Numerics.Vector3 position) => _view.FloorAt(position.ToGodot());
    bool Stairs(System.Numerics.Vector3 position) => _view.Stairs(position.ToGodot());
    /// <summary>
    /// Expects the mover to be an EventActor, as the movers that CreateMover builds are.
    /// </summary>
    bool Crowded(IFieldActorBody mover, System.Numerics.Vector3 next) => Crowded((EventActor)mover, next.ToGodot());
}
