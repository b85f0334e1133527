/*
 * Holds the per-actor controls of the field scene. The public setters check their arguments,
 * returning Error.InvalidParameter for non-finite or out-of-range values and Error.DoesNotExist
 * for unknown ids. They then record settings in dictionaries keyed by actor id. Calls that change
 * what is drawn first run RestorePresentationPoses and set _presentationDirty, so they edit the
 * scene's own pose rather than a presented one. MoveActor is the shared walking step: SteerActor
 * feeds it a heading, and for the player it takes pending control input, projects the step onto a
 * walkmesh layer and advances jumps. Heading changes either apply at once through
 * UpdateCharacterDirection or become interpolated or tracking jobs in ActorHeadingJobs.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace CalnoDex.World;

public partial class FieldScene : Node3D
{
    /// <summary>
    /// A null argument leaves that field as it is. All checks run before any state is created, so a
    /// rejected call adds no ActorPhysics entry; SetActorPhysics(id, collision: false), for
    /// example, changes only Collision.
    /// </summary>
    public Error SetActorPhysics(string actorId, bool? ground = null, bool? elevation = null, bool? walkmesh = null,
        bool? collision = null, int? movementClass = null, float? restitution = null)
    {
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        // && binds tighter than ||, so the call fails when restitution is given and is non-finite
        // or outside [0, 1], or when movementClass is negative.
        if (restitution is { } value && (!float.IsFinite(value) || value < 0f || value > 1f)
            || movementClass is < 0) return Error.InvalidParameter;
        // The state is created on first use and its fields are then set on that stored instance.
        if (!ActorPhysics.TryGetValue(actorId, out var state))
            ActorPhysics.Add(actorId, state = new ActorPhysicsState());
        if (ground is { } applyGround) state.Ground = applyGround;
        if (elevation is { } applyElevation) state.Elevation = applyElevation;
        if (walkmesh is { } applyWalkmesh) state.Walkmesh = applyWalkmesh;
        if (collision is { } solid) state.Collision = solid;
        if (movementClass is { } constrained) state.MovementClass = constrained;
        if (restitution is { } applied) state.Restitution = applied; return Error.Ok;
    }
    public Error SetActorSpeed(string actorId, float speed)
    {
        if (!float.IsFinite(speed)) return Error.InvalidParameter;
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        // Speed is floored rather than rejected: 0 or -5 both become 0.01, so a known actor never
        // gets a zero or negative speed.
        ActorSpeeds[actorId] = Math.Max(0.01f, speed); return Error.Ok;
    }
    public Error SetActorTurnRate(string actorId, float radiansPerTick)
    {
        if (!float.IsFinite(radiansPerTick) || radiansPerTick < 0f) return Error.InvalidParameter;
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        // Zero is accepted; the rate is in radians per tick.
        ActorTurnRates[actorId] = radiansPerTick; return Error.Ok;
    }
    /// <summary>
    /// The direction is in the actor's local frame: actor.Basis turns and scales it. With direction
    /// (0,0,1), distance 2 and an actor turned +90° about Y, the stored offset is (2,0,0).
    /// </summary>
    public Error SetActorInteractionOffset(string actorId, Vector3 direction, float distance)
    {
        if (!direction.IsFinite() || !float.IsFinite(distance)) return Error.InvalidParameter;
        if (!Actors.TryGetValue(actorId, out Node3D actor)) return Error.DoesNotExist;
        // Poses are restored before Basis is read, so the offset follows the actor's own
        // orientation.
        _presentation?.RestorePresentationPoses();
        Vector3 target = actor.Basis * direction * distance;
        // Finite inputs can still overflow to infinity in the product, so the result is checked
        // again.
        if (!target.IsFinite()) return Error.InvalidParameter;
        ActorInteractionOffsets[actorId] = target; return Error.Ok;
    }
    public Error SetActorMovementZone(string actorId, PolygonRegion polygon)
    {
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        // The zone is accepted only if PlaneHeight is not set.
        if (polygon == null || polygon.PlaneHeight != null) return Error.InvalidParameter;
        ActorZones[actorId] = polygon; return Error.Ok;
    }
    /// <summary>
    /// Meant to run once per tick. Every period-th call is a decision point: with probability
    /// turnProbability the heading turns by turnRadians, in a random direction, and the actor
    /// walks. Without a turn it stops if stopWhenStraight is set. When walking, it moves for one
    /// presentation tick (1/PresentationHz seconds) along the heading.
    /// </summary>
    public Error SteerActor(string actorId, int period, float turnRadians,
        float turnProbability, bool stopWhenStraight)
    {
        if (period < 1 || !float.IsFinite(turnRadians)
            || !float.IsFinite(turnProbability) || turnProbability < 0f
            || turnProbability > 1f) return Error.InvalidParameter;
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        if (!ActorSteering.TryGetValue(actorId, out var state))
            ActorSteering.Add(actorId, state = new ActorSteeringState());
        _presentation?.RestorePresentationPoses(); _presentationDirty = true;
        // The counter is pre-incremented, so with period 3 the decisions fall on calls 3, 6, 9,
        // and with period 1 on every call.
        if (++state.Calls % period == 0)
        {
            // Randf is below 0 never and below 1 always, so probability 0 never turns and 1 always
            // turns.
            if (ParticleRandom.Randf() < turnProbability)
            {
                ActorHeadings[actorId] = ActorHeadings.GetValueOrDefault(actorId)
                    + turnRadians * (ParticleRandom.Randi() % 2 == 0 ? 1 : -1);
                state.Walking = true;
            }
            else if (stopWhenStraight) state.Walking = false;
        }
        if (state.Walking)
        {
            float heading = ActorHeadings.GetValueOrDefault(actorId);
            // The vector (sin h, 0, cos h) matches the Atan2(X, Z) that MoveActor uses to store
            // headings, so heading 0 walks along +Z.
            MoveActor(new Vector3(Mathf.Sin(heading), 0f, Mathf.Cos(heading)),
                1d / PresentationHz, actorId);
        }
        // The walking or idle clip is refreshed on every call, including calls where the actor did
        // not move.
        UpdateCharacterDirection(actorId, state.Walking); return Error.Ok;
    }
    /// <summary>
    /// Steps an actor (the player by default) along a world direction for delta seconds at its
    /// speed, on its walkmesh layer under its movement class; a step off the walkmesh leaves it in
    /// place. For the player, pending control input takes the place of the direction, a jump starts
    /// the character's jump, an active jump lifts the player off the surface until it lands, and the
    /// clip turns to walking or idle.
    /// </summary>
    private void MoveActor(Vector3 direction, double delta, string actorId = null, bool jump = false)
    {
        // Without an id the player is moved.
        actorId ??= PlayerId;
        if (!Actors.TryGetValue(actorId, out var actor)) return;
        var isPlayer = actorId == PlayerId;
        var speed = ActorSpeeds.GetValueOrDefault(actorId, DefaultActorSpeed);
        string locomotion = null;
        // Pending control input replaces the given direction. The flags are cleared, so one input
        // drives only one step.
        if (isPlayer && _controlPending)
        {
            direction = new Vector3(_controlAxis.X, 0f, _controlAxis.Y);
            jump |= _controlJump;
            speed *= _controlSpeed;
            locomotion = _controlAnimation;
            _controlPending = _controlJump = false;
        }
        // Only the horizontal part is kept, and its length is capped at 1. Input (1,0,1) becomes
        // about (0.707,0,0.707), so diagonals are no faster, while shorter input still gives
        // partial speed.
        direction = new Vector3(direction.X, 0f, direction.Z).LimitLength();
        ActorPhysics.TryGetValue(actorId, out var physics);
        // A jump starts only if the actor has physics state, is not already jumping, and its
        // character definition has jump data. Origin records the takeoff height for landing where
        // there is no surface.
        if (jump && physics is not null && !physics.Jump.Active
            && CharacterDefinitions.TryGetValue(actorId, out var character) && character.Jump is { } leap)
        {
            physics.Jump = new ActorJumpState
            {
                Active = true, Animation = leap.Animation, Hz = leap.Hz, Origin = actor.Position.Y,
                TakeoffTicks = leap.TakeoffTicks, VelocityPerTick = leap.VelocityPerTick, GravityPerTick = leap.GravityPerTick
            };
            // An empty animation name forces no clip.
            if (leap.Animation != "") ActorForcedAnimations[actorId] = leap.Animation;
        }
        var walking = !direction.IsZeroApprox();
        var airborne = physics is not null && physics.Jump.Active;
        // With no step and no jump there is nothing to move; the player still gets its clip set,
        // for example to idle.
        if (!walking && !airborne)
        {
            if (isPlayer) UpdateCharacterDirection(actorId, false, null, locomotion);
            return;
        }
        _presentation?.RestorePresentationPoses(); _presentationDirty = true;
        // A jump with no horizontal input keeps the actor's X and Z.
        var position = walking ? actor.Position + direction * (float)(speed * delta) : actor.Position;
        float? ground = null;
        // Only an explicit Walkmesh = false skips projection; actors with no physics state use the
        // walkmesh. With no layers loaded, movement is free.
        if (physics?.Walkmesh != false && WalkmeshLayers.Length > 0)
        {
            // The player prefers WalkLayer. Other actors use their ActorWalkmeshes index, which
            // defaults to layer 0.
            var layer = isPlayer ? WalkLayer ?? WalkmeshLayers[ActorWalkmeshes.GetValueOrDefault(actorId)]
                : WalkmeshLayers[ActorWalkmeshes.GetValueOrDefault(actorId)];
            ActorSteering.TryGetValue(actorId, out var steering);
            // The last known triangle is passed as a starting hint: PlayerTriangle for the player,
            // the steering triangle for steered actors, otherwise -1. The movement class comes
            // from physics or falls back to the player or actor default.
            var hit = layer.Project(position, isPlayer ? PlayerTriangle : steering?.Triangle ?? -1, new SurfaceConstraints(
                physics?.MovementClass ?? (isPlayer ? MovementClasses.Player : MovementClasses.Actor)));
            // A step off the walkmesh is dropped as a whole, so the actor keeps its old position.
            if (!hit.Ok) position = actor.Position;
            else
            {
                // With Elevation false the actor follows the surface in X and Z but keeps its
                // current height.
                position = physics?.Elevation == false ? new Vector3(hit.Position.X, actor.Position.Y, hit.Position.Z) : hit.Position;
                // Ground keeps the surface height even when elevation is ignored, because a jump
                // lands on it.
                ground = hit.Position.Y;
                if (isPlayer) PlayerTriangle = hit.Triangle;
                else if (steering is not null) steering.Triangle = hit.Triangle;
            }
        }
        // The heading follows the step direction only when there is horizontal movement; a jump in
        // place keeps the old heading.
        if (walking) ActorHeadings[actorId] = Mathf.Atan2(direction.X, direction.Z);
        if (airborne)
        {
            var height = physics.Jump.Advance(delta, PresentationHz);
            // After takeoff the jump ends where its arc comes down to the surface (or its origin
            // without one).
            if (physics.Jump.Elapsed > physics.Jump.TakeoffTicks && height <= (ground ?? physics.Jump.Origin))
            {
                position.Y = ground ?? (float)physics.Jump.Origin;
                // The forced clip is removed only if it is still this jump's animation, so a clip
                // set elsewhere during the jump stays.
                if (ActorForcedAnimations.GetValueOrDefault(actorId, "") == physics.Jump.Animation)
                    ActorForcedAnimations.Remove(actorId);
                // The default state has Active false, which ends the jump.
                physics.Jump = default;
            }
            else position.Y = height;
        }
        actor.Position = position;
        // Only the player's clip is updated here; steered actors get theirs in SteerActor.
        if (isPlayer) UpdateCharacterDirection(actorId, walking, null, locomotion);
    }
    public Error SetActorCollisionLayers(string actorId, CollisionLayerRules rules)
    {
        if (rules == null) return Error.InvalidParameter;
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        ActorCollisionLayers[actorId] = rules; return Error.Ok;
    }
    /// <summary>
    /// Multiplies each channel of every StandardMaterial3D on the actor's meshes by light, starting
    /// from the first albedo seen for that material, which is cached in _litMaterials. Calls
    /// therefore do not stack, and (1,1,1) brings back the base color. A base of (0.8,0.6,0.4)
    /// under 0.5 gray gives (0.4,0.3,0.2). Alpha is kept.
    /// </summary>
    public Error SetActorLight(string actorId, Color light)
    {
        if (!Actors.TryGetValue(actorId, out Node3D actor)) return Error.DoesNotExist;
        if (!float.IsFinite(light.R) || !float.IsFinite(light.G) || !float.IsFinite(light.B))
            return Error.InvalidParameter;
        foreach (Node node in actor.FindChildren("*", "MeshInstance3D", owned: false)) // Includes hidden parts.
            if (((MeshInstance3D)node).Mesh is { } mesh)
                for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
                    if (mesh.SurfaceGetMaterial(surface) is StandardMaterial3D material)
                    {
                        // The same _litMaterials cache is used by SetFieldLight, so both tint from
                        // one stored base color per material.
                        if (!_litMaterials.TryGetValue(material, out var color))
                            _litMaterials.Add(material, color = material.AlbedoColor);
                        material.AlbedoColor = new Color(color.R * light.R, color.G * light.G, color.B * light.B, color.A);
                    }
        return Error.Ok;
    }
    /// Hide every non-skeletal field material nearer than the given distance.
    public void SetFieldNearCut(float distance)
    {
        // Materials that belong to rigs are left out, so skinned characters are never cut.
        HashSet<StandardMaterial3D> skeletal = [];
        foreach (var rig in Rigs.Values) skeletal.UnionWith(rig.Materials);
        foreach (StandardMaterial3D material in Materials)
            if (!skeletal.Contains(material))
            {
                // PixelDither with a fade range of only 0.001 acts as an almost hard cut: geometry
                // nearer than distance is dithered away.
                material.DistanceFadeMode = distance > 0f
                    ? BaseMaterial3D.DistanceFadeModeEnum.PixelDither
                    : BaseMaterial3D.DistanceFadeModeEnum.Disabled;
                material.DistanceFadeMinDistance = distance;
                material.DistanceFadeMaxDistance = distance + 0.001f;
            }
    }
    /// <summary>
    /// Tints every field material from its cached base color, except materials of rigs and of
    /// actors listed in keepLit. Excluded materials are left untouched, so a tint they already
    /// carry stays. Unknown ids in keepLit are ignored.
    /// </summary>
    public Error SetFieldLight(Color light, IEnumerable<string> keepLit = null)
    {
        if (!float.IsFinite(light.R) || !float.IsFinite(light.G) || !float.IsFinite(light.B))
            return Error.InvalidParameter;
        HashSet<StandardMaterial3D> skeletal = [];
        foreach (var rig in Rigs.Values) skeletal.UnionWith(rig.Materials);
        if (keepLit != null)
            foreach (string id in keepLit)
                if (Actors.TryGetValue(id, out Node3D root))
                    foreach (Node node in root.FindChildren(
                        "*", "MeshInstance3D", recursive: true, owned: false))
                        if (((MeshInstance3D)node).Mesh is { } mesh)
                            for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
                                if (mesh.SurfaceGetMaterial(surface) is StandardMaterial3D material)
                                    skeletal.Add(material);
        foreach (StandardMaterial3D material in Materials)
            if (!skeletal.Contains(material))
            {
                if (!_litMaterials.TryGetValue(material, out var color))
                    _litMaterials.Add(material, color = material.AlbedoColor);
                material.AlbedoColor = new Color(color.R * light.R, color.G * light.G, color.B * light.B, color.A);
            }
        return Error.Ok;
    }
    public Error SetActorVisible(string actorId, bool visible)
    {
        if (!Actors.TryGetValue(actorId, out Node3D actor)) return Error.DoesNotExist;
        // _presentationDirty is set only when visibility really changes.
        if (actor.Visible != visible) { actor.Visible = visible; _presentationDirty = true; }
        return Error.Ok;
    }
    /// <summary>
    /// Changes one Euler component and keeps the other two. When relative, the radians are added,
    /// so two relative calls of 0.5 on Y give 1.0; otherwise the component is set to radians.
    /// </summary>
    public Error RotateActor(string actorId, Vector3.Axis axis, float radians, bool relative = true)
    {
        // The axis range check keeps the index below in the range 0 to 2.
        if (axis < Vector3.Axis.X || axis > Vector3.Axis.Z || !float.IsFinite(radians))
            return Error.InvalidParameter;
        if (!Actors.TryGetValue(actorId, out Node3D actor)) return Error.DoesNotExist;
        _presentation?.RestorePresentationPoses(); _presentationDirty = true;
        Vector3 rotation = actor.Rotation; rotation[(int)axis] = (relative ? rotation[(int)axis] : 0f) + radians;
        actor.Rotation = rotation;
        return Error.Ok;
    }
    /// Set a model-only rotation on top of the model's rest orientation.
    public Error SetActorModelRotation(string actorId, Vector3.Axis axis, float radians)
    {
        if (axis < Vector3.Axis.X || axis > Vector3.Axis.Z || !float.IsFinite(radians))
            return Error.InvalidParameter;
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        _presentation?.RestorePresentationPoses(); _presentationDirty = true;
        // Vector3.Back is +Z in Godot.
        Vector3 unit = axis == Vector3.Axis.X ? Vector3.Right
            : axis == Vector3.Axis.Y ? Vector3.Up : Vector3.Back;
        var rotation = new Basis(unit, radians);
        bool applied = false;
        foreach (var (id, view, rest, visible) in _modelViews)
            if (id == actorId && visible)
            {
                view.Basis = rest * rotation; applied = true;
                if (ModelScreenScales.TryGetValue(actorId, out var scale))
                {
                    // The screen-scale identity takes the new basis and keeps its origin, and is
                    // then stored again so the dictionary holds the updated value.
                    scale.Identity = new Transform3D(view.Basis, scale.Identity.Origin);
                    ModelScreenScales[actorId] = scale;
                }
            }
        return applied ? Error.Ok : Error.DoesNotExist;
    }
    /// <summary>
    /// Returns false only for an unknown actor. For the first matching model view, the model's
    /// change from its stored basis is combined with the actor's basis, scale is removed by
    /// orthonormalizing, and YXZ Euler angles are read. Without such a view, the actor's own
    /// rotation is returned.
    /// </summary>
    public bool TryGetActorModelRotation(string actorId, out Vector3 rotation)
    {
        rotation = default; if (!Actors.TryGetValue(actorId, out Node3D actor)) return false;
        _presentation?.RestorePresentationPoses();
        foreach (var view in _modelViews)
            if (view.Actor == actorId && view.Model)
            {
                Basis basis = actor.Basis * view.Basis.Inverse() * view.Node.Basis;
                basis = basis.Orthonormalized();
                rotation = basis.GetEuler(EulerOrder.Yxz); return true;
            }
        rotation = actor.Rotation; return true;
    }
    /// Return the current presented character mesh transform.
    public bool TryGetActorModelTransform(string actorId, out Transform3D transform)
    {
        transform = default;
        if (!Actors.TryGetValue(actorId, out Node3D actor)) return false;
        _presentation?.RestorePresentationPoses();
        foreach (var view in _modelViews)
            if (view.Actor == actorId && view.Model)
            {
                transform = view.Node.GlobalTransform;
                return true;
            }
        transform = actor.GlobalTransform;
        return true;
    }
    /// <summary>
    /// The target comes from aim.Kind: a point, another actor's position (read after poses are
    /// restored), or the actor's motion destination (InvalidData if there is none). Rate starts a
    /// tracking job; Ticks alone starts a timed turn; with neither, the heading is set at once.
    /// Timed modes need heading state, else Unconfigured.
    /// </summary>
    public Error AimActor(string actorId, in ActorAim aim, in ActorAimMotion motion = default)
    {
        if (!Actors.TryGetValue(actorId, out Node3D actor))
            return Error.DoesNotExist;
        if (aim.Kind < ActorAimKind.Point || aim.Kind > ActorAimKind.MotionDestination
            || !aim.Position.IsFinite() || motion.Ticks < 0
            || motion.Rate is { } rate && (!double.IsFinite(rate) || rate < 0)
            || !double.IsFinite(motion.DistanceRate) || !double.IsFinite(motion.DistanceGrowth)
            || !double.IsFinite(motion.DistanceBias))
            return Error.InvalidParameter;
        var target = aim.Position;
        Node3D targetActor = null;
        if (aim.Kind == ActorAimKind.Actor)
        {
            if (!Actors.TryGetValue(aim.Target, out Node3D resolved))
                return Error.DoesNotExist;
            targetActor = resolved;
        }
        else if (aim.Kind == ActorAimKind.MotionDestination)
        {
            if (!ActorMotion.TryGetValue(actorId, out var motionState) || motionState.Destination == null)
                return Error.InvalidData;
            target = motionState.Destination.Value;
        }
        _presentation?.RestorePresentationPoses(); _presentationDirty = true;
        if (targetActor != null) target = targetActor.Position;
        Vector3 delta = target - actor.Position;
        // A target straight above or below has no horizontal direction, so the heading stays as it
        // is.
        if (new Vector2(delta.X, delta.Z).IsZeroApprox()) return Error.Ok;
        // An actor at the origin aiming at (1,0,1) gets heading π/4; with Away set it gets 5π/4.
        float heading = Mathf.Atan2(delta.X, delta.Z) + (motion.Away ? MathF.PI : 0f);
        if (motion.Rate != null || motion.Ticks > 0)
        {
            if (!_actorHeadingStates.TryGetValue(actorId, out var state)) return Error.Unconfigured;
            if (motion.Rate is { } value)
                state.Track(aim.Kind == ActorAimKind.Actor ? aim.Target : "",
                    target, value, motion.DistanceRate,
                    motion.DistanceGrowth, motion.DistanceBias,
                    motion.Away ? MathF.PI : 0f, delta.Length());
            else
            {
                float current = ActorHeadings.GetValueOrDefault(actorId);
                // Wrapping picks the shorter arc but keeps the end unwrapped. From 3.0 towards
                // -3.0 the difference -6.0 wraps to about 0.283, so the turn runs to 3.283 across
                // π instead of back through 0.
                state.Interpolate(current, current + Mathf.Wrap(heading - current, -MathF.PI, MathF.PI),
                    ActorPresentationTick, motion.Ticks);
            }
            // The state is stored again in the job table, which the update loop then advances.
            ActorHeadingJobs[actorId] = state;
        }
        else
        {
            ActorHeadingJobs.Remove(actorId); // An instant heading supersedes an older turn.
            UpdateCharacterDirection(actorId, false, heading);
        }
        return Error.Ok;
    }
    /// <summary>
    /// radians is an absolute target heading. direction 1 forces a positive turn, -1 a negative
    /// one, and 0 the shorter way. When ticks is 0 or the actor already faces the target, it snaps
    /// at once and cancels any running turn.
    /// </summary>
    public Error TurnActor(string actorId, float radians, int ticks, int direction = 0)
    {
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        if (!float.IsFinite(radians) || ticks < 0 || direction < -1 || direction > 1)
            return Error.InvalidParameter;
        if (!_actorHeadingStates.TryGetValue(actorId, out var state)) return Error.Unconfigured;
        _presentation?.RestorePresentationPoses(); _presentationDirty = true;
        float current = ActorHeadings.GetValueOrDefault(actorId);
        // PosMod gives a delta in [0, 2π). From 0 towards -π/2 the delta is 3π/2: direction 0 or
        // -1 turns it into -π/2, while direction 1 keeps the long 3π/2 turn.
        float delta = Mathf.PosMod(radians - current, 2f * MathF.PI);
        if (direction < 0 && delta > 0f || direction == 0 && delta > MathF.PI) delta -= 2f * MathF.PI;
        if (ticks == 0 || delta == 0f)
        {
            ActorHeadingJobs.Remove(actorId);
            UpdateCharacterDirection(actorId, false, Mathf.Wrap(radians, -MathF.PI, MathF.PI));
            return Error.Ok;
        }
        state.Interpolate(current, current + delta, ActorPresentationTick, ticks);
        ActorHeadingJobs[actorId] = state; return Error.Ok;
    }
    /// <summary>
    /// A null argument keeps the current value. Shape must be Box or Cylinder, and sizes must be
    /// finite and not negative; zero is allowed.
    /// </summary>
    public Error SetActorBounds(string actorId, ActorBoundsShape? shape = null,
        float? width = null, float? depth = null, float? height = null, float? radius = null)
    {
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        if (shape is not (null or ActorBoundsShape.Box or ActorBoundsShape.Cylinder)
            || (width is < 0f) || (width is { } va && !float.IsFinite(va))
            || (depth is < 0f) || (depth is { } vb && !float.IsFinite(vb))
            || (height is < 0f) || (height is { } vc && !float.IsFinite(vc))
            || (radius is < 0f) || (radius is { } vd && !float.IsFinite(vd)))
            return Error.InvalidParameter;
        if (!ActorBounds.TryGetValue(actorId, out var state))
            ActorBounds.Add(actorId, state = new ActorBoundsState());
        if (shape is { } resolvedShape) state.Shape = resolvedShape;
        if (width is { } resolvedWidth) state.Width = resolvedWidth;
        if (depth is { } resolvedDepth) state.Depth = resolvedDepth;
        if (height is { } resolvedHeight) state.Height = resolvedHeight;
        if (radius is { } resolvedRadius) state.Radius = resolvedRadius;
        return Error.Ok;
    }
    /// <summary>
    /// The facing angle must lie in [0, π]; a null argument keeps the current setting.
    /// </summary>
    public Error SetActorInteraction(string actorId, bool? enabled = null, float? facingRadians = null)
    {
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        if (facingRadians is { } angle && (!float.IsFinite(angle) || angle < 0f || angle > MathF.PI))
            return Error.InvalidParameter;
        if (enabled is { } available) ActorInteractions[actorId] = available;
        if (facingRadians is { } resolvedAngle) ActorInteractionAngles[actorId] = resolvedAngle;
        return Error.Ok;
    }
    /// <summary>
    /// Turning control off drops pending input and cancels an active player jump, along with its
    /// forced clip. No landing step runs, so the player keeps its current height until it is later
    /// moved or grounded.
    /// </summary>
    public void SetControlEnabled(bool enabled)
    {
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        ControlEnabled = enabled;
        if (!enabled)
        {
            _controlPending = _controlJump = false;
            if (ActorPhysics.TryGetValue(PlayerId, out var player) && player.Jump.Active)
            {
                if (ActorForcedAnimations.GetValueOrDefault(PlayerId, "") == player.Jump.Animation)
                    ActorForcedAnimations.Remove(PlayerId);
                player.Jump = default; // Cancel the jump state machine.
            }
        }
        // On enable, PlayerTriangle is reset to the triangle under the player so the next
        // projection starts from there. If no surface is found, the old value stays.
        if (enabled && PlayerId != "")
        {
            SurfaceHit surface = SurfacePosition(Actors[PlayerId].Position);
            if (surface.Ok) PlayerTriangle = surface.Triangle;
        }
    }
    /// <summary>
    /// Teleports the actor, or offsets it when relative. The snap entry and
    /// ResetPhysicsInterpolation keep the jump from being drawn as a smooth move, and any running
    /// travel job ends as interrupted.
    /// </summary>
    public Error SetActorPosition(string actorId, Vector3 position, bool relative = false)
    {
        if (!position.IsFinite()) return Error.InvalidParameter;
        if (!Actors.TryGetValue(actorId, out Node3D actor)) return Error.DoesNotExist;
        _presentation?.RestorePresentationPoses();
        if (relative) position += actor.Position;
        // Checked again because adding the current position can overflow finite inputs.
        if (!position.IsFinite()) return Error.InvalidParameter;
        _presentationDirty = true;
        actor.Position = position;
        _presentationSnaps.Add(actorId); actor.ResetPhysicsInterpolation();
        if (ActorJobs.TryGetValue(actorId, out var job))
            FinishActorTravel(job, ActorTravelEnd.Interrupted, true);
        return Error.Ok;
    }
    /// <summary>
    /// Puts the actor at radius from anchor along its current direction. With the actor at (3,0,4),
    /// the anchor at the origin, radius 10 and epsilon 0, it moves to (6,0,8). The 1e-6 floor
    /// avoids division by zero; an actor already at the anchor stays there.
    /// </summary>
    public Error SetActorPosition(string actorId, Vector3 anchor, float radius, float epsilon)
    {
        if (!anchor.IsFinite() || !float.IsFinite(radius) || !float.IsFinite(epsilon))
            return Error.InvalidParameter;
        if (!Actors.TryGetValue(actorId, out Node3D actor)) return Error.DoesNotExist;
        _presentation?.RestorePresentationPoses();
        var direction = actor.Position - anchor;
        return SetActorPosition(actorId, anchor
            + direction * radius / Math.Max(1e-6f, direction.Length() + epsilon));
    }
    public Error GroundActor(string actorId)
    {
        if (!Actors.TryGetValue(actorId, out Node3D actor)) return Error.DoesNotExist;
        int layer = ActorWalkmeshes.GetValueOrDefault(actorId);
        // An unset layer counts as 0, so with no layers loaded this returns InvalidData.
        if (layer < 0 || layer >= WalkmeshLayers.Length) return Error.InvalidData;
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        var surface = SurfacePosition(actor.Position, layer: WalkmeshLayers[layer]);
        // With no surface below, the position stays and Ok is still returned.
        if (surface.Ok) actor.Position = surface.Position;
        return Error.Ok;
    }
    public Error SetActorWalkmesh(string actorId, int layer, bool requireSurface = true)
    {
        if (!Actors.TryGetValue(actorId, out Node3D actor)) return Error.DoesNotExist;
        // The uint cast also rejects negative layers.
        if ((uint)layer >= WalkmeshLayers.Length) return Error.InvalidParameter;
        _presentation?.RestorePresentationPoses();
        WalkSurface resolved = WalkmeshLayers[layer];
        SurfaceHit surface = SurfacePosition(actor.Position, layer: resolved);
        // Only the player needs a surface under it. With requireSurface set, a miss returns before
        // anything changes.
        if (actorId == PlayerId && !surface.Ok && requireSurface) return Error.InvalidData;
        ActorWalkmeshes[actorId] = layer;
        if (surface.Ok) actor.Position = surface.Position;
        // The player also adopts the layer as WalkLayer and takes the hit's triangle, even from a
        // failed hit.
        if (actorId == PlayerId)
        {
            WalkLayer = resolved;
            PlayerTriangle = surface.Triangle;
        }
        _presentationDirty = true;
        return Error.Ok;
    }
    public bool TryGetActorFacing(string actorId, out ActorFacing facing)
    {
        facing = default;
        if (!Actors.ContainsKey(actorId)) return false;
        if (CpuTimings != null) CpuTimings.FacingQueries++;
        float heading = ActorHeadings.GetValueOrDefault(actorId);
        // The octant is round(heading·4/π) mod 8: π/2 gives 2, and -π/4 gives -1, which becomes 7.
        facing = new ActorFacing(heading,
            Mathf.PosMod((int)Mathf.Round(heading * 4f / MathF.PI), 8));
        return true;
    }
    public Error SetActorFacingLock(string actorId, bool locked)
    {
        // Only actors with physics state can be locked. Locking keeps the current heading;
        // unlocking clears it.
        if (!Actors.ContainsKey(actorId) || !ActorPhysics.TryGetValue(actorId, out var state))
            return Error.DoesNotExist;
        state.FixedFacing = locked ? ActorHeadings.GetValueOrDefault(actorId) : null;
        UpdateCharacterDirection(actorId); _presentationDirty = true;
        return Error.Ok;
    }
    public Error SetActorFacing(string actorId, float radians, bool relativeCamera = false)
    {
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        if (!float.IsFinite(radians)) return Error.InvalidParameter;
        _presentation?.RestorePresentationPoses(); _presentationDirty = true;
        if (relativeCamera)
            radians += Mathf.Atan2(Camera.Basis.Z.X, Camera.Basis.Z.Z);
        UpdateCharacterDirection(actorId, false, radians); return Error.Ok;
    }
    /// <summary>
    /// With defaultForIdle, it only sets the idle animation, which must be one of the asset's
    /// directions or empty. Requesting "idle" when no idle animation is set does nothing. Otherwise
    /// the clip is forced and its AnimationStates entry removed. Unavailable is returned when the
    /// resulting clip is missing, though the forcing stays.
    /// </summary>
    public Error SetActorAnimation(string actorId, string animation, bool defaultForIdle = false)
    {
        if (!CharacterSprites.ContainsKey(actorId)) return Error.DoesNotExist;
        if (defaultForIdle)
        {
            if (animation != "" && !_assignedCharacterAssets[actorId].Directions.ContainsKey(animation))
                return Error.Unavailable;
            SpriteStates[actorId].IdleAnimation = animation; return Error.Ok;
        }
        if (animation == "idle" && SpriteStates[actorId].IdleAnimation == "")
            return Error.Ok;
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        ActorForcedAnimations[actorId] = animation;
        AnimationStates.Remove(actorId);
        UpdateCharacterDirection(actorId);
        return CharacterClips[actorId].ContainsKey(SpriteStates[actorId].Clip)
            ? Error.Ok : Error.Unavailable;
    }
    /// <summary>
    /// Gives the actor a copy of its asset without clips starting with prefix. The copy is built
    /// once per (asset, prefix) pair, cached and registered. If no clip matches, only the forced
    /// animation is released. An empty prefix matches every clip.
    /// </summary>
    public Error RemoveActorAnimationBank(string actorId, string prefix)
    {
        if (!_assignedCharacterAssets.TryGetValue(actorId, out CharacterAsset existing))
            return Error.DoesNotExist;
        bool matched = false;
        foreach (string name in existing.Clips.Keys)
            if (name.StartsWith(prefix, StringComparison.Ordinal))
            { matched = true; break; }
        if (!matched) return ReleaseActorAnimation(actorId);
        var key = (existing, prefix);
        if (!_filteredCharacterAssets.TryGetValue(key, out CharacterAsset filtered))
        {
            filtered = existing.Compose(excludeAnimations: prefix);
            _filteredCharacterAssets.Add(key, filtered);
            CharacterAssets.Add(filtered);
        }
        ReleaseActorAnimation(actorId);
        return SetCharacter(actorId, filtered);
    }
    /// <summary>
    /// An identity body removes the entry rather than storing it. The body is applied to every rig
    /// model of the actor in front of its rest transform.
    /// </summary>
    public Error SetActorBody(string actorId, Basis body)
    {
        if (!body.X.IsFinite() || !body.Y.IsFinite() || !body.Z.IsFinite()) return Error.InvalidParameter;
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        if (body.IsEqualApprox(Basis.Identity))
            ActorBodies.Remove(actorId);
        else
            ActorBodies[actorId] = body;
        foreach (var (bank, rig) in _rigBanks)
            if (bank.Item1 == actorId)
                rig.Model.Transform =
                    new Transform3D(body, Vector3.Zero) * rig.ModelRest;
        return Error.Ok;
    }
    public Error SetActorScale(string actorId, float value)
    {
        if (!float.IsFinite(value)) return Error.InvalidParameter;
        if (!Actors.TryGetValue(actorId, out Node3D actor)) return Error.DoesNotExist;
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        // A single value scales all three axes equally.
        actor.Scale = Vector3.One * value; return Error.Ok;
    }
    public Error SetActorScale(string actorId, Vector3 value)
    {
        if (!value.IsFinite()) return Error.InvalidParameter;
        if (!Actors.TryGetValue(actorId, out Node3D actor)) return Error.DoesNotExist;
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        actor.Scale = value; return Error.Ok;
    }
    public Error SetActorTimeScale(string actorId, float value)
    {
        if (!float.IsFinite(value)) return Error.InvalidParameter;
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        // The time scale is floored at 0.001, so 0 or negative values become 0.001.
        ActorTimeScales[actorId] = Math.Max(0.001f, value); return Error.Ok;
    }
    /// <summary>
    /// Clears any forced clip, so UpdateCharacterDirection picks the clip again from the actor's
    /// state.
    /// </summary>
    public Error ReleaseActorAnimation(string actorId)
    {
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        ActorForcedAnimations.Remove(actorId);
        UpdateCharacterDirection(actorId); return Error.Ok;
    }
    public Vector2I AffineTextureGrid => _affineGrid;
}
