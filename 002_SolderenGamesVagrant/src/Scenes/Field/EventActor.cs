using System;
using System.Collections.Generic;
using Godot;
using CalnoDex.Flow;
using CalnoDex.World;
using CalnoDex.Data;
using Solderen.Games.Vagrant.Installation;

namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>
/// Acting state for one event actor: position, body angles, scale, pose clip, and the
/// per-actor sound. The coordinate conversion out of the script's own space lives here —
/// callers pass retail vectors and angles and never see engine space. Which clips an actor
/// has is decided by whoever holds the relationship; <see cref="LoadSet"/> is the door a load
/// appears through.
/// </summary>
public sealed partial class EventActor
{
    public const int Routing = 1;

    // Why a step could not run, for the waits that hold the thread.
    public const int Moving = 8;
    public const int Turning = 16;
    public const int Scaling = 32;
    public const int Animating = 128;

    // The speeds a walk or turn without its own uses.
    public const int DefaultMoveSpeed = 16;
    public const int DefaultTurnSpeed = 32;

    // Script space to engine space: flipped about X and scaled down by 128.
    public static readonly Transform3D RetailSpace = new(
        new Basis(Vector3.Right, Mathf.Pi).Scaled(Vector3.One / 128f), Vector3.Zero);

    // What the raw model needs: its own scale on top of the same flip and scale-down.
    public static readonly Transform3D ModelSpace = new(
        new Basis(Vector3.Right, Mathf.Pi).Scaled(Vector3.One * 0.44433594f / 128f),
        Vector3.Zero);

    // The actor this one is attached to, and the bone it hangs from.
    public EventActor Parent;
    public int ParentBone;

    public bool? WeaponOut;

    // Which of the event-side actors this one is.
    public readonly string Id;

    public readonly int Character;

    // The shape's root. The root's origin is the actor's spot.
    public readonly Node3D Node;

    // The shape's skeleton. Null for an actor whose shape carries no skeleton.
    public readonly Skeleton3D Skeleton;

    // The shape's clip player.
    public readonly AnimationPlayer Player;

    private readonly Transform3D _skeletonSpace;

    private bool _attached;

    private Vector3 _position;

    private float _facing;

    public bool Visible;

    public float Glow;

    public bool Tinted;

    public int ShadowRadius;

    public int MoveFrame;

    public int Flags;

    public FieldScene Scene { get; init; }

    public EventActor(string id, int character, Node3D node)
    {
        Id = id;
        Character = character;
        Node = node;
        var skeletons = node.FindChildren("*", "Skeleton3D", true, false);
        Skeleton = skeletons is not null && skeletons.Count > 0 ? (Skeleton3D)skeletons[0] : null;
        _skeletonSpace = Skeleton?.Transform ?? Transform3D.Identity;
        var players = node.FindChildren("*", "AnimationPlayer", true, false);
        Player = players is not null && players.Count > 0 ? (AnimationPlayer)players[0] : null;
    }

    // One per surface skinned over the skeleton.
    private List<Surfaces>? _surfaces;

    private void RestoreSurfaces()
    {
        foreach (var surface in _surfaces!)
        {
            if (surface.Stand is not null)
            {
                surface.Stand.QueueFree();
                surface.Stand = null;
            }

            if (surface.Hidden)
            {
                surface.Instance.Visible = true;
                surface.Hidden = false;
            }
        }
    }

    private void HideSurfaces()
    {
        foreach (var surface in _surfaces!)
        {
            if (surface.Stand is not null)
            {
                surface.Stand.QueueFree();
                surface.Stand = null;
            }

            if (surface.Instance.Visible)
            {
                surface.Instance.Visible = false;
                surface.Hidden = true;
            }
        }
    }

    private sealed class Surfaces
    {
        public required MeshInstance3D Instance;
        public required Skeleton3D Skeleton;
        public required Godot.Collections.Array[] Arrays;
        public required Vector3[][] Vertices;

        // Which bone each vertex rests in, and the faces grouped by bone.
        public required int[][] Bones;

        public required int[][] Faces;

        public MeshInstance3D? Stand;

        public Mesh? Source;

        public Vector3[][]? Turned;

        public bool Hidden;

        public Transform3D[] Poses = Array.Empty<Transform3D>();

        // Per-bone boxes in the bone's own frame, for the inside test.
        public Dictionary<int, Aabb> Pieces = new();

        public Vector3[][] Normals = Array.Empty<Vector3[]>();

        // The bind pose's bones and poses.
        public int[] BindBones = Array.Empty<int>();

        public Transform3D[] BindPoses = Array.Empty<Transform3D>();
    }

    // Projects a point in view space to the screen the way the console's geometry unit does,
    // and back to the view-space point that screen spot stands for at the nearest depth.
    public static (Vector2 Screen, Vector3) GteProjection(Vector3 local, float projection, float least, float nearest)
    {
        var (screen, near) = CalnoDex.PS1.Ps1GteProjection.Project(Runtime.GodotCrossing.ToNumerics(local), projection, least, nearest);
        return (new Vector2(screen.X, screen.Y), Runtime.GodotCrossing.ToGodot(near));
    }

    // A triangle spanning more than the console's drawing limits is dropped.
    public static bool GpuDrops(Vector2 a, Vector2 b, Vector2 c) =>
        CalnoDex.PS1.Ps1GteProjection.GpuDrops(new(a.X, a.Y), new(b.X, b.Y), new(c.X, c.Y));

    private bool Inside(Vector3 point)
    {
        if (Skeleton is null || _surfaces is null) return false;
        foreach (var surface in _surfaces)
        {
            if (!surface.Instance.IsInsideTree()) continue;
            // A surface under a hidden parent cannot contain the point, even if its own instance
            // is visible.
            if (surface.Instance.GetParent() is Node3D parent && !parent.IsVisibleInTree()) continue;
            foreach (var (bone, box) in surface.Pieces)
            {
                // A flat or empty box, or a piece whose bone has no bind entry, is skipped rather
                // than tested.
                if (box.Size.X <= 0f || box.Size.Y <= 0f || box.Size.Z <= 0f
                    || bone >= surface.BindBones.Length) continue;
                // A negative bind index falls back to the first pose instead of indexing out of
                // range.
                var pose = surface.Poses[Math.Max(0, surface.BindBones[bone])];
                // The point is carried into the bone's own frame, because the boxes are stored
                // there.
                if (box.HasPoint(pose.AffineInverse() * point)) return true;
            }
        }
        return false;
    }

    // The pose, in the script's own space: what SetPosition, Rotate and SetScale name.
    public Vector3 Position
    {
        // While the body is moving, its live shape position is read instead of the last value set,
        // so the reading follows the walk frame by frame.
        get => Activity.HasFlag(ActorActivity.Walking) && Scene is not null && Scene.Actors.TryGetValue(Id,
            out var node) ? RetailSpace.AffineInverse() * node.Position : _position;
        set
        {
            // With a live scene the value goes straight to the scene in engine space and the
            // stored field is left stale; the field holds only for an actor not in a scene.
            if (Scene is not null && Scene.Actors.ContainsKey(Id)) Scene.SetActorPosition(Id, RetailSpace * value, false);
            else _position = value;
        }
    }

    public float Facing
    {
        // Converts the engine heading in radians back to retail units: negated, 4096 a circle,
        // folded into 0..4096. A heading of -π/2 gives 1024.
        get => Scene is not null && Scene.ActorHeadings.TryGetValue(Id, out var heading)
            ? Mathf.PosMod(-heading * 4096f / Mathf.Tau, 4096f) : _facing;
        set
        {
            if (Scene is not null && Scene.Actors.ContainsKey(Id))
                // The facing is reported in the retail convention: 4096 units a circle.
                Scene.UpdateCharacterDirection(Id, false, Godot.Mathf.Wrap(
                    -value * Godot.Mathf.Tau / 4096f, -Godot.Mathf.Pi, Godot.Mathf.Pi), null);
            else _facing = value;
        }
    }

    public Vector3 Angles
    {
        get => Scene is not null && Scene.TryGetActorShape(Id, out var shape)
            ? new Vector3(shape.Angles.X, -shape.Angles.Y, -shape.Angles.Z) * 4096f / Mathf.Tau
            : Vector3.Zero;
        set => Rotate(value, false, 0);
    }

    public Vector3 Scale => Scene is not null && Scene.TryGetActorShape(Id, out var shape) ? shape.Scale : Vector3.One;

    // The light this actor's vertices are shaded with; −1 on every axis until the script sets one.
    public Vector3 Light = -Vector3.One;

    // The emission tint the body is drawn with.
    public Vector3 GlowTint = Vector3.One;

    // Whether the room's own shading reaches the body.
    public bool RoomLit = true;

    public bool ShadowShown = true;

    // The clips and frames the player was last asked to carry.
    public string ScriptClip = "";

    public string SoundClip = "";

    public int SoundFrame = -1;

    public int ScriptFrame = -1;

    public string MoveClip = "";

    public int LookSpeed = 4096;

    private CalnoDex.World.ActorActivity Activity => Scene is not null && Scene.Actors.ContainsKey(Id)
        ? Scene.Activity(Id) : 0;

    // Why a step asked to wait cannot run, as the flags a wait shares.
    public int Waiting => ((Activity & ActorActivity.Routing) != 0 ? 1 : 0)
                          | ((Activity & ActorActivity.Scaling) != 0 ? 32 : 0)
                          | ((Activity & (ActorActivity.Walking | ActorActivity.Travelling)) != 0 ? 8 : 0)
                          | ((Activity & (ActorActivity.Turning | ActorActivity.Walking | ActorActivity.Arriving)) != 0
                              ? Turning
                              : 0)
                          | ((Activity & ActorActivity.Animating) != 0 ? Animating : 0);

    // The facing that points from the actor toward the spot.
    public float FacingToward(Vector3 point)
    {
        float dx = point.X - Position.X, dz = point.Z - Position.Z;
        // The 3072 offset and the minus sign turn the engine's counter-clockwise atan2 into the
        // retail facing. A spot straight along +X gives 3072, one along +Z gives 2048.
        return Mathf.PosMod(3072f - Mathf.Atan2(dz, dx) * 4096f / Mathf.Tau, 4096f);
    }

    // The body's local transform: facing with half the sway count, the script's angles and
    // scale, at its position.
    private Transform3D Local()
    {
        const float toRadians = Mathf.Pi / 2048f;
        // Half the sway count is added to the facing, so each turn of an open swing advances the
        // body by half a unit.
        return new Transform3D(new Basis(Vector3.Up, (Facing + SwayCount / 2) * toRadians)
            * new Basis(Vector3.Back, Angles.Z * toRadians)
            * new Basis(Vector3.Up, Angles.Y * toRadians)
            * new Basis(Vector3.Right, Angles.X * toRadians)
            * Basis.FromScale(Scale), Position);
    }

    // Queue a clip behind whatever the model is playing now.
    public void Queue(string clip, int blendFrames)
    {
        // HasClip may ask for a bank load; the clip is queued only if the player already carries
        // it.
        if (Player is not null && Scene is not null && HasClip(clip)) Command(Clip(clip, blendFrames, 0, false, true));
    }

    public void Walk(Vector3 target, float heading, int speed, int turnSpeed)
    {
        // A negative speed takes the default; both speeds zero stops both.
        float moveSpeed = (speed < 0 ? DefaultMoveSpeed : speed) * 128f / 128f,
            turnSpeed2 = turnSpeed < 0 ? DefaultTurnSpeed : turnSpeed;
        // Zero is not a default: only when both are zero do both stop, while a single zero keeps
        // that value.
        if (speed == 0 && turnSpeed == 0) { moveSpeed = turnSpeed2 = 0f; }
        // A nonnegative heading names the facing the body arrives on.
        Command(new ActorWalkTo(Id, RetailSpace * target, false,
            heading >= 0f ? EventConversion.Heading(heading) : null, moveSpeed, turnSpeed2));
    }

    private void Command(FieldCommand command)
    {
        // Without a scene holding this actor the command is dropped silently, with no warning.
        if (Scene is null || !Scene.Actors.ContainsKey(Id)) return;
        var receipt = default(PresentationReceipt);
        // Every command is presented at 30 frames a second, which is why frame counts elsewhere
        // are divided by 30.
        var error = Scene.Present(ref receipt, command with { FrameRate = 30d }, _ => { });
        if (error != Error.Ok)
            GD.PushWarning($"{Id}: {command.GetType().Name} could not be presented ({error}).");
    }

    // Without a scene the actor simply takes the target position.
    public void Glide(Vector3 target, int speed)
    {
        if (Scene is null || !Scene.Actors.ContainsKey(Id))
        {
            Position = target;
            return;
        }

        Command(new ActorGlide(Id, RetailSpace * target, false,
            (speed < 0 ? DefaultMoveSpeed : speed) * 128f / 128f));
    }

    // A turn to the heading over a given number of frames.
    public void TurnOver(float heading, int frames) =>
        Command(new ActorTurn(Id, EventConversion.Heading(heading), 0, frames, 0f));

    // Turns toward the heading the way the direction says, at its own rate.
    public void TurnTo(float heading, int direction, float speed)
    {
        if (Scene is null || !Scene.Actors.ContainsKey(Id))
        {
            // Off-scene the turn is instant and the direction and speed are ignored.
            Facing = Mathf.PosMod(heading, 4096f);
            return;
        }
        // The retail direction's sign is reversed to match the engine's turning sense.
        Command(new ActorTurn(Id, EventConversion.Heading(heading), -Math.Sign(direction),
            null, speed < 0f ? DefaultTurnSpeed : speed));
    }

    // Rotate takes the retail convention, with Y and Z flipped into engine space.
    public void Rotate(Vector3 angles, bool relative, int speed)
    {
        const float toRadians = Mathf.Pi / 2048f; // a circle is 4096 of these units
        // A negative speed is clamped to zero.
        Command(new ActorReshape(Id, new Vector3(angles.X * toRadians, -angles.Y * toRadians, -angles.Z * toRadians), relative, Math.Max(0, speed), null, 0f));
    }

    // SetScale; `frames` is the authored time.
    public void ScaleTo(Vector3 scale, int frames) =>
        Command(new ActorReshape(Id, null, false, 0f, scale, frames));

    public void Sway(int period)
    {
        Command(new ActorSway(Id, period));
    }

    // How many times an open swing has turned.
    public int SwayCount => Scene is not null && Scene.TryGetActorShape(Id, out var shape) ? shape.SwayCount : 0;

    // Play an action on the body.
    public bool Animate(string clip, int blendFrames = 0, int skipFrames = 0, bool once = false)
    {
        if (Player is null || Scene is null || !HasClip(clip)) return false;
        var receipt = default(PresentationReceipt);
        return Scene.Present(ref receipt, Clip(clip, blendFrames, skipFrames, once, false), _ => { }) == Error.Ok;
    }

    private ActorClip Clip(string clip, int blendFrames, int skipFrames, bool once, bool queue) =>
        new(Id, clip, queue, once ? false : null,
            blendFrames >= 2 ? blendFrames / 30f : 0f,
            skipFrames > 0 ? skipFrames / 30f : 0f);

    public int ClipFrame(string clip)
    {
        if (Player is null) return 0;
        // Idle reports the clip's full length, so a finished clip reads as its last frame.
        bool idle = string.IsNullOrEmpty(Player.CurrentAnimation);
        double frames = (idle
            ? (Player.HasAnimation(clip) ? Player.GetAnimation(clip).Length : 0.0)
            : Player.CurrentAnimationPosition) * 30.0;
        // An idle length is rounded while a running position is truncated, so a clip 1.99 frames
        // in reads as 1.
        return idle ? (int)Math.Round(frames) : (int)frames;
    }

    // A clip the player does not carry, whose prefix names a bank other than base or battle,
    // asks the owner to load that bank.
    public bool HasClip(string clip)
    {
        // The bank is the text before the first underscore; a name with no underscore or a leading
        // one never triggers a load.
        if (Player is not null && !Player.HasAnimation(clip) && clip.IndexOf('_') is > 0 and var bank
            && clip[..bank] is not ("base" or "battle"))
            LoadSet?.Invoke(this, clip[..bank]);
        // The load may attach the clip synchronously, so the player is asked again after the hook.
        return Player is not null && Player.HasAnimation(clip);
    }

    // The door a body's other bank arrives through.
    public Action<EventActor, string>? LoadSet;

    // MixSound, per actor: mode 0 silences, mode 1 with no frames sets pan and volume at once,
    // mode 1 with frames fades toward the targets from a starting point the previous mode picks.
    public void MixSounds(int mode, int pan, int volume, int frames, int placedPan, int placedVolume)
    {
        // Silencing also cancels any fade in progress.
        if (mode == 0) { SoundVolume = SoundPan = 0; _soundFrames = 0; }
        else if (mode == 1 && frames == 0) { SoundPan = pan; SoundVolume = volume; _soundFrames = 0; }
        else if (mode == 1)
        {
            (_soundTargetPan, _soundTargetVolume, _soundFrames) = (pan, volume, frames);
            // Coming from silence, the fade starts from the placed values.
            if (SoundMode == 0) (SoundPan, SoundVolume) = (placedPan, placedVolume);
            else if (SoundMode == EventActor.Routing)
            {
                // Coming from routing, only a channel that sits at zero takes its placed value.
                if (SoundPan == 0) SoundPan = placedPan;
                if (SoundVolume == 0) SoundVolume = placedVolume;
            }
            else (SoundPan, SoundVolume) = (EventActor.Animating, 1);

            // A zero target lands at once instead of fading.
            if (pan == 0) SoundPan = 0;
            if (volume == 0) SoundVolume = 0;
        }
        SoundMode = mode;
    }

    public void StepSounds()
    {
        if (SoundMode != 1 || _soundFrames <= 0) return;
        // Each step closes 1/frames of the remaining gap in integer division, so the last step
        // always lands on the target; a gap smaller than the frame count does not move until the
        // count is low enough.
        SoundVolume += (_soundTargetVolume - SoundVolume) / _soundFrames;
        SoundPan += (_soundTargetPan - SoundPan) / _soundFrames;
        _soundFrames--;
    }

    public int SoundMode;

    public int SoundPan;

    public int SoundVolume;

    private int _soundTargetPan, _soundTargetVolume, _soundFrames;

    // A head track, per actor: while a walk clip plays the head looks toward the target,
    // clamped to ±800, turning at its own look speed.
    public Vector3? LookPoint;

    public EventActor LookTarget;

    public HeadTurn Head;

    // A remembered head yaw, which holds the head in place while it is set.
    public float? HeldYaw;

    public void StepLook()
    {
        if (Head is null) return;
        // A remembered head holds whatever the body does.
        if (HeldYaw is { } held) { Head.Yaw = held; return; }
        string clip = Player?.CurrentAnimation ?? "";
        // Only the base walk and trot clips count as walking.
        bool walking = clip == $"base_{(int)BaseClip.Walk}" || clip == $"base_{(int)BaseClip.Trot}";
        // A target actor wins over a fixed point.
        var point = LookTarget?.Position ?? LookPoint;
        float wanted = 0f;
        // Only a walking body turns its head toward the point; otherwise the head returns forward.
        if (walking && point is { } p)
        {
            var offset = p - Position;
            // Within one unit on the ground plane the head stays forward, since the direction
            // would be unstable there.
            if (new Vector2(offset.X, offset.Z).Length() > 1f)
                wanted = Mathf.Clamp(Mathf.Wrap(FacingToward(p) - Facing, -2048f, 2048f), -800f, 800f);
        }
        // A zero or negative look speed snaps the head in one step.
        float rate = LookSpeed <= 0 ? 4096 : LookSpeed;
        Head!.Yaw = Mathf.MoveToward(Head.Yaw, wanted, rate);
    }

    public float WeaponReach
    {
        get
        {
            var cage = Skeleton?.GetNodeOrNull<Node3D>("Weapon");
            if (cage is null || cage.GetChildCount() == 0 || cage.GetChild(0) is not Node3D w) return 0f;
            float reach = 0f;
            foreach (Node mesh in w.FindChildren("*", "MeshInstance3D", true, false))
            {
                var m = ((MeshInstance3D)mesh).Mesh;
                // The reach is the farthest the blade extends along X either way from the item's
                // origin.
                if (m is not null) reach = Math.Max(reach, Math.Max(-m.GetAabb().Position.X,
                    m.GetAabb().End.X));
            }
            return reach;
        }
    }

    // Draws a held weapon in a flat grey over each surface's own alpha; zero restores it.
    public void GlowWeapon(int grey)
    {
        var cage = Skeleton?.GetNodeOrNull<Node3D>("Weapon");
        if (cage is null) return;
        foreach (Node node in cage.FindChildren("*", "MeshInstance3D", true, false))
        {
            var instance = (MeshInstance3D)node;
            if (instance.Mesh is null) continue;
            for (int s = 0; s < instance.Mesh.GetSurfaceCount(); s++)
            {
                if (grey == 0 || instance.Mesh.SurfaceGetMaterial(s) is not StandardMaterial3D source)
                { instance.SetSurfaceOverrideMaterial(s, null); continue; }
                // Each surface gets its own duplicate, so the shared material is never altered.
                var plate = (StandardMaterial3D)source.Duplicate();
                plate.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
                plate.VertexColorUseAsAlbedo = false;
                // Grey 128 gives full white; the surface's own alpha is kept.
                plate.AlbedoColor = new Color(grey / 128f, grey / 128f, grey / 128f, source.AlbedoColor.A);
                instance.SetSurfaceOverrideMaterial(s, plate);
            }
        }
    }

    // SetParent's anchor hook: the weapon joint hooks the item in the weapon cage,
    // a skeleton bone hooks a bone attachment kept on the skeleton.
    public Node3D BoneAnchor(int bone)
    {
        // Joint numbers 0x40 to 0x4F name the weapon; with an empty cage they fall through to an
        // ordinary bone lookup.
        if ((bone & 0xF0) == 0x40 && Skeleton?.GetNodeOrNull<Node3D>("Weapon") is { } cage
            && cage.GetChildCount() > 0 && cage.GetChild(0) is Node3D attachment) return attachment;
        int index = SkeletonBone(bone);
        // An unknown bone hangs from the actor's root.
        if (index < 0 || Skeleton is null) return Node;
        string name = $"Anchor_b{bone}";
        var existing = Skeleton.GetNodeOrNull<BoneAttachment3D>(name);
        // One attachment per bone is reused, found by its name, so repeat calls never stack
        // attachments.
        if (existing is not null) return existing;
        var anchor = new BoneAttachment3D { Name = name, BoneName = Skeleton.GetBoneName(index) };
        Skeleton.AddChild(anchor);
        return anchor;
    }

    // The skeleton bone a body bone names, or -1.
    public int SkeletonBone(int bone) => Skeleton is not null && bone >= 0 ? Skeleton.FindBone($"b{bone}") : -1;

    // The held item's frame for a weapon joint: the matching bone of the item's own skeleton,
    // or the item's root where it has none. Null for other bones or an empty cage.
    private Transform3D? WeaponFrame(int bone)
    {
        if ((bone & 0xF0) != 0x40 || Skeleton?.GetNodeOrNull<Node3D>("Weapon") is not { } cage
            || cage.GetChildCount() == 0 || cage.GetChild(0) is not Node3D root) return null;
        foreach (Skeleton3D skeleton in root.FindChildren("*", "Skeleton3D", true, false))
        {
            // The low four bits pick the bone in the item's own skeleton; the first skeleton that
            // has it wins.
            int index = skeleton.FindBone($"b{bone & 0xF}");
            if (index >= 0) return skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(index);
        }
        return root.GlobalTransform;
    }
}
