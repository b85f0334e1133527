namespace CalnoDex.World;

/// <summary>Follow-position rounding applied independently per attachment axis.</summary>
/// <remarks>
/// Engine policy, not field authored data.  Only <c>PixelSnap</c> changes an axis
/// from the floor stage's existing rule, which is load-bearing for
/// RigDrawingAnchors placement and must not be weakened.  Rounding belongs on the
/// follower because the anchor may already be snapped for its own position motion;
/// attachments read and write the target's unsnapped position and own this step.
/// </remarks>
public readonly record struct AttachmentRounding(
    PositionRounding X = PositionRounding.Floor,
    PositionRounding Y = PositionRounding.Floor,
    PositionRounding Z = PositionRounding.Floor);

/// <summary>
/// A follow link: a subject actor stays offset from a target anchor.  The
/// offset is captured once, lazily on the first step after both ends exist,
/// and thereafter follows the target while its own frame/position writes keep
/// working.  Stepping-stone form: per-axis follow; sub-frame target interpolation is
/// future work per the movement philosophy.
/// </summary>
/// <remarks>
/// <see cref="Offset"/> is in the target's transform-local space when
/// <see cref="Target"/> is a NamedTransform, so the ship-frame relative offset is
/// captured once and preserved as the target rotates.  The subject's absolute
/// rotation is never altered: facing remains the subject's own (e.g. following a
/// drifting NPC does not spin the player).
///
/// Channel policy is explicit.  Absent overrides inherit the ten-field anchor
/// contract: own attachment policy first, then the target drawing anchor's
/// axis-masked translation, then position-proxy policy.  A leaf subject never
/// inherits rounding from a target's downstream proxy.  Empty Target/AnchorName
/// select disabled and world-zero inheritance.  Target is a relational address,
/// never a keyed live-object reference: it resolves per step, so any member miss
/// holds the previous state until recovery; every other fault disposes.
/// </remarks>
public sealed class ActorAttachment
{
    /// <summary>
    /// Required, so every link names its subject.
    /// </summary>
    public required string Actor;
    /// <summary>Empty = disabled link; non-empty names the relational target.</summary>
    public string Target = "";
    /// <summary>Empty = effective target anchor 0.  Named NamedTransforms apply at 1..15.</summary>
    public string AnchorName = "";
    /// <summary>Actor supplying the target position proxy; named NamedTransforms consume no proxy.</summary>
    public string PositionActor = "";
    /// <summary>Numeric target anchor override; negative inherits AnchorName.</summary>
    public int TargetDrawingAnchor = -1;
    /// <summary>Subject drawing anchor override; negative inherits attachment policy.</summary>
    public int SubjectDrawingAnchor = -1;
    /// <summary>
    /// Resolved per step from Target and AnchorName.
    /// </summary>
    public Godot.Node3D Anchor;
    /// <summary>
    /// Captured once when both ends first exist; it is kept in the target's local space when the
    /// target is a NamedTransform.
    /// </summary>
    public Godot.Vector3 Offset;
    public PositionAxes Axes;
    public int Depth;
}
