using System.Numerics;
using CalnoDex.Flow;
using CalnoDex.PS1;
using CalnoDex.Data;
using CalnoDex.World;
using Solderen.Games.Vagrant.Battle;
using Solderen.Games.Vagrant.Installation;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// An event actor: the retail interpreter's motion state plus the presentation's model
/// parameters. Positions are stored in retail map space, presentation composes them into
/// world space. The shared engine evaluates its per-frame tweens; this class only carries the data.
/// </summary>
public class FieldActor(string id, int character)
    : IBattleActor, IEnemyActorBody, IFieldActorBody, IEffectActor
{
    /// <summary>
    /// Every presentation call is keyed on Id.
    /// </summary>
    public readonly string Id = id;
    public readonly int Character = character;

    string IBattleActor.Id => Id;                       // battle-side roster lookup name
    string IEffectActor.Id => Id;                       // effect targeting
    bool IBattleActor.Visible => Visible;
    int IBattleActor.Flags => Flags;
    bool? IBattleActor.WeaponOut { get => WeaponOut; set => WeaponOut = value; }           // the enemy-attack dirk pose
    int IBattleActor.Waiting => Waiting;                // animation-pause bits (animate op)
    double IBattleActor.CurrentAnimationLength =>        // strike clip length
        Presentation?.ActorAnimationLength(Id) ?? 0.0;
    Vector3 IFieldActorBody.Position { get => MapPosition; set => MapPosition = value; }
    float IEnemyActorBody.Facing { get => Facing; set => Facing = value; }
    float IEffectActor.Facing => Facing; // in-plane spin
    int IEnemyActorBody.Character => Character;                           // puppet state table
    float? IEnemyActorBody.HeldYaw { get => HeldYaw; set => HeldYaw = value; }
    string IEnemyActorBody.CurrentClip => Presentation?.ActorCurrentAnimation(Id) ?? "";
    /// <summary>
    /// Reads as ended when there is no presentation.
    /// </summary>
    bool IEnemyActorBody.ClipEnded => Presentation is null
        || Presentation.ActorAnimationPosition(Id) >= Presentation.ActorAnimationLength(Id);

    /// <summary>
    /// <see cref="IEffectActor.Position"/> recall cache: the last position seen per bone, returned
    /// once the actor has left the presentation.
    /// </summary>
    private readonly Dictionary<int, Vector3> _effectLastSeen = new();

    /// <summary>
    /// Retail map space scaled to world units, with the y and z axes flipped.
    /// The matrices stay basis-only on the upper-left 3x3 block.
    /// </summary>
    public static readonly Matrix4x4 RetailSpaceMatrix = BuildSpaceMatrix(1.0f / 128.0f);
    /// <summary>
    /// This is the exact inverse of RetailSpaceMatrix, because the two diagonals multiply to one.
    /// Example: map (256, 128, -384) becomes world (2, -1, 3) and back.
    /// </summary>
    public static readonly Matrix4x4 InverseRetailSpaceMatrix = BuildSpaceMatrix(128.0f);

    /// <summary>
    /// There is no translation row, so points and directions convert the same way.
    /// </summary>
    private static Matrix4x4 BuildSpaceMatrix(float scale) => new(
        scale, 0, 0, 0,
        0, -scale, 0, 0,
        0, 0, -scale, 0,
        0, 0, 0, 1);

    /// <summary>
    /// The retail-to-world bridge.
    /// </summary>
    public IPortableFieldPresentation? Presentation { get; init; }

    /// <summary>
    /// These fields hold state only while the presentation has no actor under Id. Once it does,
    /// reads and writes go to the presentation and these are left untouched.
    /// </summary>
    private Vector3 _position;
    private float _facing;   // engine-space heading the model is placed at
    private bool _attached;  // worn against a socket this apply

    /// <summary>Whether the model is drawn.</summary>
    public bool Visible = false;

    /// <summary>Room-box light tint; point lights are separate.</summary>
    public Vector3 Light = -Vector3.One;

    /// <summary>
    /// Emissive tint from room or scripted effects.
    /// </summary>
    public Vector3 GlowTint = Vector3.One;

    /// <summary>Amount applied to the default full-tint group.</summary>
    public float Glow = 0.0f;

    /// <summary>Whether the model's tint (lit vertices, hue/saturation) applies to this actor.</summary>
    public bool Tinted = false;

    /// <summary>In the lighting room - lit by map colour plus glow.</summary>
    public bool RoomLit = true;

    /// <summary>The blob shadow's radius, 0 hides it.</summary>
    public int ShadowRadius = 0;

    /// <summary>Whether the blob shadow is shown.</summary>
    public bool ShadowShown = true;

    /// <summary>
    /// The actor to mount on, at bone <see cref="ParentBone"/> (-1 loose).
    /// </summary>
    public FieldActor? ParentActor = null;

    public int ParentBone = -1;

    /// <summary>The attacker's carried weapon is unsheathed (null for everyone else).</summary>
    public bool? WeaponOut = null;

    /// <summary>Movement frame counter while Routing is set, drives the facing/look bobbing blend.</summary>
    public int MoveFrame = 0;

    /// <summary>Retail actor flags.</summary>
    public int Flags = 0;

    /// <summary>Held enemy yaw, null when not held.</summary>
    public float? HeldYaw;

    /// <summary>Loads a named animation set for this actor on demand.</summary>
    public Action<FieldActor, string>? LoadAnimationSet;

    /// <summary>
    /// The retail wait bits, derived from the presentation's actor activity:
    /// world translation(1), walk-to/look-at(8), turn-to(16), reshape/scale(32),
    /// reshape-animation(128).
    /// </summary>
    public int Waiting
    {
        get
        {
            var activity = Presentation is not null && Presentation.HasActor(Id) ? (int)Presentation.ActorActivity(Id) : 0;
            // Maps presentation activity bits to the retail wait bits below. Activity 8 sets both
            // Moving and Turning. Example: activity 12 (8|4) gives 8|16|128 = 152. With no actor
            // in the presentation the result is 0.
            return ((activity & 32) != 0 ? 1 : 0) | ((activity & 64) != 0 ? 32 : 0)
                | ((activity & 9) != 0 ? 8 : 0) | ((activity & 26) != 0 ? 16 : 0) | ((activity & 4) != 0 ? Animating : 0);
        }
    }

    /// <summary>The type-2 look-at point.</summary>
    public Vector3? LookPointValue = null;

    /// <summary>The type-0/1 look-at target actor.</summary>
    public FieldActor? LookTargetActor = null;

    /// <summary>The look-at stepper's maximum step; 4096 is the gameplay turn rate.</summary>
    public int LookSpeed = 4096;
    /// <summary>
    /// These are the same bit values that Waiting produces.
    /// </summary>
    public const int Routing = 1;
    public const int Moving = 8;
    public const int Turning = 16;
    public const int Scaling = 32;
    public const int Animating = 128;

    /// <summary>
    /// Walk speed in 128ths of the map grid per 30 Hz frame, and turn speed, used when a
    /// script passes a negative value.
    /// </summary>
    public const int DefaultMoveSpeed = 16;
    public const int DefaultTurnSpeed = 32;

    /// <summary>The actor's current position in retail map space.</summary>
    public virtual Vector3 MapPosition
    {
        get
        {
            if (Presentation is not null && Presentation.HasActor(Id))
                return Vector3.Transform(Presentation.ActorPosition(Id), InverseRetailSpaceMatrix);
            return _position;
        }
        set
        {
            if (Presentation is not null && Presentation.HasActor(Id))
                Presentation.SetActorPosition(Id, Vector3.Transform(value, RetailSpaceMatrix), false);
            else
                _position = value;
        }
    }

    public virtual float Facing
    {
        get
        {
            // The engine heading is in radians and turns the opposite way. Retail uses 4096 units
            // per turn. Example: -π/2 reads as 1024, and the result is wrapped into [0, 4096).
            if (Presentation is not null && Presentation.HasActor(Id))
                return PosMod(-Presentation.ActorHeading(Id) * 4096f / MathF.PI / 2f, 4096f);
            return _facing;
        }
        set
        {
            // Example: 1024 is stored as -π/2, with the radians wrapped into [-π, π).
            if (Presentation is not null && Presentation.HasActor(Id))
                Presentation.SetActorHeading(Id, WrapAngle(-value * MathF.PI * 2f / 4096f));
            else
                _facing = value;
        }
    }

    /// <summary>Pose as euler angles in angle-space (1024 units per a quarter turn).</summary>
    public Vector3 MapAngles
    {
        get
        {
            Vector3 angles = default, scale = default;
            int sway = default;
            var offset = Presentation is null || !Presentation.TryGetActorShape(Id, ref angles, ref scale, ref sway)
                ? Vector3.Zero : angles;
            // Converts radians to 4096 units per turn, with y and z negated to mirror the
            // conversion in Rotate. When there is no shape, this reads as zero.
            return new Vector3(offset.X, -offset.Y, -offset.Z) * 4096f / MathF.PI / 2f;
        }
        set => Rotate(value, relative: false, speed: 0);
    }

    /// <summary>Scale about the origin.</summary>
    public Vector3 MapScale
    {
        get
        {
            Vector3 angles = default, scale = default;
            int sway = default;
            return Presentation is not null && Presentation.TryGetActorShape(Id, ref angles, ref scale, ref sway)
                ? scale : Vector3.One;
        }
    }

    /// <summary>Body sway cycle length in frames, 0 for none.</summary>
    public int SwayCount
    {
        get
        {
            Vector3 angles = default, scale = default;
            int sway = default;
            return Presentation is not null && Presentation.TryGetActorShape(Id, ref angles, ref scale, ref sway) ? sway : 0;
        }
    }

    /// <summary>Heading in retail angle units that faces the given map point.</summary>
    public float FacingToward(Vector3 point)
    {
        var position = MapPosition;
        // The 3072 offset makes a point straight along +X yield 3072 and one along +Z yield 2048.
        // A point at the actor's own position gives atan2(0, 0) = 0, hence 3072.
        return PosMod(3072f - MathF.Atan2(point.Z - position.Z, point.X - position.X) * 4096f / (MathF.PI * 2f), 4096f);
    }

    /// <summary>Retail assigned anim clip.</summary>
    public string AssignedClip { get; set; } = "";

    /// <summary>The presentation's own pose reaction track name (hit, idle idiosyncrasies).</summary>
    public string ScriptClip = "";

    /// <summary>Retail actor animation sound fields: the sound clip and its frame, plus the
    /// current sound mix.</summary>
    public string SoundClip = "";
    public int SoundFrame = -1;
    private readonly ActorSoundMix _soundMix = new();
    public int SoundMode => _soundMix.Mode;
    public int SoundPan => _soundMix.Pan;
    public int SoundVolume => _soundMix.Volume;

    /// <summary>Starts a sound mix crossfade over the given frames.</summary>
    public void MixSounds(int mode, int pan, int volume, int frames, int placedPan, int placedVolume) =>
        _soundMix.Mix(mode, pan, volume, frames, placedPan, placedVolume);

    /// <summary>
    /// Advances the sound mix crossfade by one frame.
    /// </summary>
    public void StepSounds()
    {
        _soundMix.Step();
    }

    /// <summary>The frame counter of the current fixed clip; -1 when none.</summary>
    public int ScriptFrame = -1;

    /// <summary>The clip assigned for stepped movement.</summary>
    public string MoveClip = "";

    public virtual bool HasClip(string clip)
    {
        if (Presentation is null) return false;
        if (!Presentation.HasActorAnimation(Id, clip))
        {
            // The prefix before the first underscore names the clip's animation set. The "base"
            // and "battle" sets are never loaded here, and a leading or absent underscore loads
            // nothing. The presence check is repeated after any load.
            var underscore = clip.IndexOf('_');
            if (underscore > 0)
            {
                var set = clip[..underscore];
                if (set is not ("base" or "battle"))
                    LoadAnimationSet?.Invoke(this, set);
            }
        }
        return Presentation.HasActorAnimation(Id, clip);
    }

    /// <summary>Playback position in 30 Hz retail frames for polled clips.</summary>
    public virtual int ClipFrame(string clip)
    {
        if (Presentation is null) return 0;
        // While a clip plays, its live position is used and the clip argument is ignored.
        // Otherwise the named clip's length is used. Seconds are multiplied by 30: 0.5 s is frame
        // 15. The live position is truncated and the length is rounded.
        var current = !string.IsNullOrEmpty(Presentation.ActorCurrentAnimation(Id));
        var frame = (current ? Presentation.ActorAnimationPosition(Id) : Presentation.ActorAnimationLength(Id, clip)) * 30.0;
        return current ? (int)frame : (int)Math.Round(frame);
    }

    /// <summary>Weapon right-socket distance in engine units, for the blade-visibility gate.</summary>
    public float WeaponReach => Presentation?.ActorWeaponReach(Id) ?? 0f;

    /// <summary>Grey-tints the weapon for the blade flicker.</summary>
    public void GlowWeapon(int grey) => Presentation?.SetActorWeaponGlow(Id, grey);

    /// <summary>Projects the actor's near geometry with the retail GTE projection.</summary>
    public void ProjectAsRetail(float projection, float far)
        => Presentation?.ProjectActorNear(Id, projection, far, 128f, Ps1GteProjection.Project, Ps1GteProjection.GpuDrops);

    public System.Numerics.Matrix4x4 LocalMatrix()
    {
        // Converts from 1024 units per quarter turn to radians.
        const float D = MathF.PI / 2f / 1024f;
        var a = MapAngles;
        var s = MapScale;
        // Uses row-vector order: scale first, then the X, Y and Z turns, then facing about Y. Half
        // the sway count, integer-divided, is added to the facing.
        var m = Matrix4x4.CreateScale(s) * (Matrix4x4.CreateRotationX(a.X * D) * Matrix4x4.CreateRotationY(a.Y * D) * Matrix4x4.CreateRotationZ(a.Z * D) * Matrix4x4.CreateRotationY((Facing + SwayCount / 2) * D));
        // The translation is in retail map space, not world space.
        m.Translation = MapPosition;
        return m;
    }

    /// <summary>Pushes other model parameters to the presentation.</summary>
    public virtual void Apply()
    {
        if (Presentation is null) return;
        // Visibility is pushed before the attach attempt, so an attached actor still receives it.
        if (Presentation.HasActor(Id)) Presentation.SetActorVisible(Id, Visible);
        // A successful attach returns before ApplyActorBody, so a mounted actor's body parameters
        // are not pushed.
        if (ParentActor is not null &&
            Presentation.AttachActorToBone(Id, ParentActor.Id, $"b{ParentBone}", LocalMatrix()))
        {
            _attached = true;
            return;
        }
        // Detaches once, when the parent is cleared or attaching fails, and then applies the body
        // as a loose actor.
        if (_attached)
        {
            Presentation.DetachActorFromBone(Id);
            _attached = false;
        }
        if (Presentation.HasActor(Id)) Presentation.ApplyActorBody(Id);
    }

    /// <summary>Map-space position of a model bone, for the effect planes: the bone's world
    /// matrix translation, or the actor's own position when there is none.</summary>
    public virtual Vector3 BonePosition(int bone)
    {
        if (Presentation is null) return MapPosition;
        // Bones 0x40 to 0x4F address the weapon's bones by their low nibble, so 0x43 reads weapon
        // bone "b3". If that lookup fails, the full number is tried as a body bone. Negative bones
        // give the actor's own position.
        if ((bone & 0xF0) == 0x40
            && Presentation.ActorWeaponBoneGlobalTransform(Id, $"b{bone & 0x0F}") is { } wm)
            return Vector3.Transform(wm.Translation, InverseRetailSpaceMatrix);
        if (bone >= 0 && Presentation.ActorBoneGlobalTransform(Id, $"b{bone}") is { } rm)
            return Vector3.Transform(rm.Translation, InverseRetailSpaceMatrix);
        return MapPosition;
    }

    /// <summary>Map position of a bone-frame offset: drawn around the anchor bone's world
    /// matrix, not the joint origin.</summary>
    public virtual Vector3 BonePoint(int bone, Vector3 local)
    {
        if (Presentation is null) return BonePosition(bone) + local;
        // The offset is carried through the bone's world matrix, so it is read in that bone's
        // frame and in engine units. It is then converted to map space.
        if ((bone & 0xF0) == 0x40
            && Presentation.ActorWeaponBoneGlobalTransform(Id, $"b{bone & 0x0F}") is { } wm)
            return Vector3.Transform(Vector3.Transform(local, wm), InverseRetailSpaceMatrix);
        if (bone >= 0 && Presentation.ActorBoneGlobalTransform(Id, $"b{bone}") is { } rm)
            return Vector3.Transform(Vector3.Transform(local, rm), InverseRetailSpaceMatrix);
        return BonePosition(bone) + local;
    }

    public virtual Matrix4x4 BoneBasis(int bone)
    {
        // The bone's world matrix minus translation, expressed in retail map space.
        if (Presentation is not null && (bone & 0xF0) == 0x40
            && Presentation.ActorWeaponBoneGlobalTransform(Id, $"b{bone & 0x0F}") is { } wm)
        {
            // The weapon basis is orthonormalized to drop scale. The body-bone basis below is
            // conjugated into map space and keeps any bone scale.
            var retail = wm * InverseRetailSpaceMatrix;
            retail.Translation = Vector3.Zero;
            return Orthonormalize(retail);
        }
        if (Presentation is not null && bone >= 0 &&
            Presentation.ActorBoneGlobalTransform(Id, $"b{bone}") is { } rm)
        {
            var retail = RetailSpaceMatrix * rm * InverseRetailSpaceMatrix;
            retail.Translation = Vector3.Zero;
            return retail;
        }
        // With no bone matrix, this returns a turn about Y that matches Facing.
        return Matrix4x4.CreateRotationY(-Facing * MathF.PI * 2f / 4096f);
    }

    private static Matrix4x4 Orthonormalize(Matrix4x4 m)
    {
        // Gram-Schmidt: x keeps its direction, y loses its x part, and z is rebuilt as their cross
        // product, so a mirrored basis comes back unmirrored. A zero x or y row yields NaNs.
        var x = Vector3.Normalize(new Vector3(m.M11, m.M12, m.M13));
        var y = new Vector3(m.M21, m.M22, m.M23);
        y = Vector3.Normalize(y - Vector3.Dot(y, x) * x);
        var z = Vector3.Cross(x, y);
        return new Matrix4x4(
            x.X, x.Y, x.Z, 0,
            y.X, y.Y, y.Z, 0,
            z.X, z.Y, z.Z, 0,
            0, 0, 0, 1);
    }

    /// <summary>
    /// C# % keeps the dividend's sign, so negative results are shifted up: -1024 mod 4096 gives
    /// 3072.
    /// </summary>
    protected static float PosMod(float x, float m)
    {
        var y = x % m;
        return y < 0 ? y + m : y;
    }
    /// <summary>
    /// The result lies in [-π, π). For example, 3π/2 becomes -π/2.
    /// </summary>
    protected static float WrapAngle(float a)
    {
        a = PosMod(a + MathF.PI, MathF.PI * 2f) - MathF.PI;
        return a;
    }

    /// <summary>Issues a presentation command for this actor through the shared command channel,
    /// stepped at the retail 30 Hz frame rate.</summary>
    protected void PresentCommand(FieldCommand command)
    {
        // Commands are dropped silently when the presentation lacks this actor. The copy that is
        // sent is stamped with the 30 Hz rate, and its result is ignored.
        if (Presentation is null || !Presentation.HasActor(Id)) return;
        Presentation.PresentCommand(default, command with { FrameRate = 30d }, r => { });
    }

    public void Walk(Vector3 target, float heading, int speed, int turnSpeed)
    {
        // A negative speed takes the default, and when both are zero, zero rates are sent. A
        // negative heading sends no final heading.
        float dist = (speed < 0 ? DefaultMoveSpeed : speed) * 128f / 128f;
        float step = turnSpeed < 0 ? DefaultTurnSpeed : turnSpeed;
        if (speed == 0 && turnSpeed == 0)
            dist = step = 0f;
        PresentCommand(new ActorWalkTo(Id, Vector3.Transform(target, RetailSpaceMatrix).ToGodot(), false,
            heading >= 0f ? EventConversion.Heading(heading) : null, dist, step));
    }
    public void Glide(Vector3 target, int speed)
    {
        // Without a presented actor, the move is instant.
        if (Presentation is null || !Presentation.HasActor(Id)) { MapPosition = target; return; }
        var world = Vector3.Transform(target, RetailSpaceMatrix);
        PresentCommand(new ActorGlide(Id, world.ToGodot(), false, (speed < 0 ? DefaultMoveSpeed : speed) * 128f / 128f));
    }
    public void TurnOver(float heading, int frames)
        => PresentCommand(new ActorTurn(Id, EventConversion.Heading(heading), 0, frames, 0f));

    /// <summary>Turns toward a heading in the given rotation direction (its sign; zero takes
    /// the shorter way) at a rate in retail angle units per 30 Hz frame.</summary>
    public void TurnTo(float heading, int direction, float speed)
    {
        // Without a presented actor, the turn is instant and the heading is wrapped: 5000 becomes
        // 904.
        if (Presentation is null || !Presentation.HasActor(Id))
        {
            Facing = PosMod(heading, 4096f);
            return;
        }
        // The direction sign is negated because engine headings turn the other way.
        PresentCommand(new ActorTurn(Id, EventConversion.Heading(heading), -Math.Sign(direction), null,
            speed < 0f ? DefaultTurnSpeed : speed));
    }

    public void Rotate(Vector3 angles, bool relative, int speed)
    {
        var toRadians = MathF.PI / 2f / 1024f;
        // Uses the same 1024-per-quarter-turn scale as MapAngles, with y and z negated. Negative
        // speeds clamp to 0.
        PresentCommand(new ActorReshape(Id, new Vector3(angles.X * toRadians, -angles.Y * toRadians, -angles.Z * toRadians).ToGodot(),
            relative, Math.Max(0, speed), null, 0f));
    }

    /// <summary>Scales over the given frames.</summary>
    public void ScaleTo(Vector3 scale, int frames)
        => PresentCommand(new ActorReshape(Id, null, false, 0f, scale.ToGodot(), frames));
    public void Sway(int period) => PresentCommand(new ActorSway(Id, period));

    /// <summary>Assign an animation directly by clip name.</summary>
    public bool Animate(string clip, int blendFrames, int skipFrames = 0, bool once = false)
    {
        if (Presentation is null || !HasClip(clip)) return false;
        // AssignedClip is set only once the clip exists. This call bypasses PresentCommand, so
        // there is no 30 Hz stamp and no actor check, and the presentation's result is returned.
        AssignedClip = clip;
        return Presentation.PresentCommand(default, MakeClip(clip, blendFrames, skipFrames, once, false), _ => { });
    }

    /// <summary>Stepped queue that plays after the current clip ends.</summary>
    public void Queue(string clip, int blendFrames)
    {
        if (Presentation is not null && HasClip(clip))
            PresentCommand(MakeClip(clip, blendFrames, 0, false, true));
    }

    private ActorClip MakeClip(string clip, int blendFrames, int skipFrames, bool once, bool queue)
        => new(Id, clip, queue, once ? false : null,
            blendFrames >= 2 ? blendFrames / 30f : 0f, skipFrames > 0 ? skipFrames / 30f : 0f);

    Vector3 IEffectActor.Position(int bone)
    {
        // After the actor leaves the presentation, the last position cached for that bone is
        // returned, or zero if it never had one.
        if (Presentation is not null && !Presentation.HasActor(Id))
            return _effectLastSeen.TryGetValue(bone, out var lastSeen) ? lastSeen : Vector3.Zero;
        // A negative bone is resolved as bone 0 but cached under its own key.
        return _effectLastSeen[bone] = BonePosition(bone >= 0 ? bone : 0);
    }

    Matrix4x4 IEffectActor.BoneBasis(int bone) => BoneBasis(bone);

    Vector3 IEffectActor.BonePoint(int bone, Vector3 offset) => BonePoint(bone, offset);
}
