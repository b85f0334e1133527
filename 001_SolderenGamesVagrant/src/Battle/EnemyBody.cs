/*
 * Declares the command, order and gait enums for enemy bodies, and IBattleActor, which joins both
 * body interfaces. FinalFormBoss steers flight by setting EnemyOrder.Fly with a FlyTo point.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Solderen.Games.Vagrant.Field;

namespace Solderen.Games.Vagrant.Battle;

public enum EnemyBodyCommand { Stand, Turn, Walk, Leap, Warp, Fly, Glide, Land, Rise }
public enum EnemyOrder { Stand, Turn, Path, Away, Fly }
public enum Gait { Walk, Hop, Fly }
public interface IBattleActor : IEnemyActorBody, IFieldActorBody
{
    string Id { get; }
    bool Visible { get; }
    int Flags { get; }
    bool? WeaponOut { get; set; }
    int Waiting { get; }
    double CurrentAnimationLength { get; }
    Vector3 BonePosition(int bone);
}
