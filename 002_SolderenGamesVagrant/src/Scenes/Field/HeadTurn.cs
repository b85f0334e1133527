using Godot;

namespace Solderen.Games.Vagrant.Scenes.Field;

// Turns one bone about world +Y by Yaw (4096 units to the full turn), after
// the pose has been built.
public partial class HeadTurn : SkeletonModifier3D
{
  public int Bone = -1;
  public float Yaw;

  public override void _ProcessModification()
  {
    // The skeleton can be null when the modifier isn't under a Skeleton3D.
    var skeleton = GetSkeleton();
    // An unset or out-of-range bone is skipped. Zero yaw is also skipped, since it would leave the
    // pose unchanged.
    if (skeleton == null || Bone < 0 || Bone >= skeleton.GetBoneCount() || Yaw == 0) return;
    // Retail +Y is the engine's down, the way facing turns; taken into the parent bone's space
    // and composed onto the bone's current pose rotation.
    var axis = skeleton.GlobalBasis.Inverse() * Vector3.Down;
    int parent = skeleton.GetBoneParent(Bone);
    if (parent >= 0) axis = skeleton.GetBoneGlobalPose(parent).Basis.Inverse() * axis;
    skeleton.SetBonePoseRotation(Bone, new Quaternion(axis.Normalized(), Yaw * 6.2831855f / 4096) * skeleton.GetBonePoseRotation(Bone));
  }
}
