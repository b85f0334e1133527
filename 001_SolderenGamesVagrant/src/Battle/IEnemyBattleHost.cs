/*
 * What enemy planning and movement code asks of the battle: combatant, crate and breakable
 * lookups, and terrain, tile, zone and platform queries. It also covers random numbers, poses,
 * sounds, materialising, plan target gathering, preview and execution, numbered flags, and a
 * walking set.
 */
using System.Collections.Generic;
using Solderen.Games.Vagrant.Field;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Battle;

public interface IEnemyBattleHost
{
    FieldContent Content { get; }
    BattleFighter Ashley { get; }
    IReadOnlyList<BattleFighter> Fighters(bool includeHidden = false);
    IEnumerable<BattleFighter> AllCombatants { get; }
    IReadOnlyList<BattleFighter> Crates { get; }
    BattleFighter[] Breakables { get; }
    BattleFighter CombatantById(string id);
    bool CanLaunchAction { get; }
    bool CanDriveBody { get; }
    bool SwoopEndBlocked { get; }
    int TokenLimit { get; }
    int RoomCooldown { get; }
    bool CrateAttacks { get; }
    int[] Spots { get; }
    int[][] Routes { get; }
    IReadOnlyList<((int, int), (int, int))> Docks { get; }
    IEnumerable<System.Numerics.Vector3> ActivePlatforms { get; }
    int PlatformUnder(System.Numerics.Vector3 pos);
    (System.Numerics.Vector3, System.Numerics.Vector3, int, bool)? PlatformState(int index);
    float? FloorAt(System.Numerics.Vector3 pos);
    bool Solid(System.Numerics.Vector3 pos);
    short Sample(int x, int z);
    int TileAttributes(int x, int z);
    int CeilingAt(int x, int z);
    int TileZone(int x, int z);
    uint ZoneLink(int fromZone, int toZone);
    IEnumerable<(string Name, int X, int Y, int Z, float Rotation, bool Collidable)> CrateObjects { get; }
    bool RestingCrate(BattleFighter crate);
    bool Perceived(int x, int z);
    /// <summary>
    /// Its shape matches the Func&lt;uint&gt; that FinalFormBoss.Step takes for random swoop
    /// requests.
    /// </summary>
    uint NextRandom();
    void PlaceObjects();
    void PlayActorSound(BattleFighter fighter, string sound);
    string PlayPose(BattleFighter fighter, int number, int blend, bool once = false);
    void Materialise(BattleFighter fighter, bool appear);
    bool Materialising(BattleFighter fighter);
    void ExecutePlan(BattleFighter caster, EnemyPlanEntry entry);
    /// <summary>
    /// Returns the same (fighter, int) list type that ResolvePlanPreview takes, so gathered targets
    /// can go straight into a preview.
    /// </summary>
    List<(BattleFighter, int)> GatherPlanTargets(ActionRecord record, BattleFighter enemy,
        BattleFighter target, int limb);
    BattleResolution ResolvePlanPreview(int action, BattleFighter caster,
        List<(BattleFighter, int)> targets);
    FieldPlayer CreateMover(BattleFighter fighter);
    int GetFlag(int index);
    void SetFlag(int index, int value);
    /// <summary>
    /// The walking set is reached only through these three members.
    /// </summary>
    bool WalkingContains(BattleFighter fighter);
    void WalkingAdd(BattleFighter fighter);
    bool WalkingRemove(BattleFighter fighter);
}
