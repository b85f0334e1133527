using Godot;
using Solderen.Games.Vagrant.Battle;
using Solderen.Games.Vagrant.Field;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Scenes.Field;

// The actor as 001's battle controller drives it (IBattleActor), and the bone queries the
// trails and effects make. Positions cross to the battle side in retail space.
public sealed partial class EventActor : IBattleActor
{
    string IBattleActor.Id => Id;
    bool IBattleActor.Visible => Visible;
    int IBattleActor.Flags => Flags;
    bool? IBattleActor.WeaponOut { get => WeaponOut; set => WeaponOut = value; }
    double IBattleActor.CurrentAnimationLength => Player?.CurrentAnimationLength ?? 0.0;
    System.Numerics.Vector3 IBattleActor.BonePosition(int bone) => BonePosition(bone).ToNumerics();
    System.Numerics.Vector3 IFieldActorBody.Position { get => Position.ToNumerics(); set => Position = value.ToGodot(); }
    int IEnemyActorBody.Character => Character;
    float? IEnemyActorBody.HeldYaw { get => HeldYaw; set => HeldYaw = value; }
    string IEnemyActorBody.CurrentClip => Player?.CurrentAnimation ?? "";
    /// <summary>Reads as ended when the actor has no clip player.</summary>
    bool IEnemyActorBody.ClipEnded => Player is null || Player.CurrentAnimationPosition >= Player.CurrentAnimationLength;
    float IEnemyActorBody.FacingToward(System.Numerics.Vector3 point) => FacingToward(point.ToGodot());

    // A bone's world frame: joints 0x40 to 0x4F the held weapon's, other bones the skeleton's.
    // Null when the actor has neither.
    private Transform3D? BoneFrame(int bone)
    {
        if (WeaponFrame(bone) is { } weapon) return weapon;
        int index = SkeletonBone(bone);
        return index < 0 ? null : Skeleton.GlobalTransform * Skeleton.GetBoneGlobalPose(index);
    }

    /// <summary>A bone's position in retail space; the actor's own position when it has no such bone.</summary>
    public Vector3 BonePosition(int bone)
        => BoneFrame(bone) is { } frame ? RetailSpace.AffineInverse() * frame.Origin : Position;

    /// <summary>
    /// An offset in a bone's own frame (engine units), carried into retail space; without the
    /// bone, the offset from the bone position.
    /// </summary>
    public Vector3 BonePoint(int bone, Vector3 local)
        => BoneFrame(bone) is { } frame ? RetailSpace.AffineInverse() * (frame * local) : BonePosition(bone) + local;

    /// <summary>
    /// A bone's world rotation in retail space: a weapon bone's orthonormalised, a body bone's
    /// conjugated into retail space keeping its scale. Identity without the bone.
    /// </summary>
    public Basis BoneBasis(int bone)
    {
        if (WeaponFrame(bone) is { } weapon)
            return (RetailSpace.AffineInverse().Basis * weapon.Basis).Orthonormalized();
        return BoneFrame(bone) is { } frame
            ? RetailSpace.AffineInverse().Basis * frame.Basis * RetailSpace.Basis
            : Basis.Identity;
    }
}
