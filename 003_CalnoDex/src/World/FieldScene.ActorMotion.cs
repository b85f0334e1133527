/*
 * Builds Godot meshes with extra per-vertex channels and swaps them onto model views. Tracks
 * per-actor screen-scale records and runs a fixed-rate presentation motion system for field
 * actors. SetActorMotion turns an update into velocity, acceleration, destination and frame
 * settings. AdvanceActorMotion integrates that state one presentation frame at a time, with
 * optional ground landing, and PlacePolar pins an actor at an offset from its destination instead.
 * Active motion lives in ActorMotion, while state objects stay pooled in _actorMotionStates and
 * are Reset when they become active again. _PhysicsProcess first restores logical poses, then
 * moves the player and camera, then captures poses for interpolation.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using CalnoDex.Audio;
using CalnoDex.Data;
using CalnoDex.Ui;

namespace CalnoDex.World;

public partial class FieldScene
{
    /// <summary>
    /// Builds one triangle surface per entry in surfaces and gives it the material at the same
    /// index, so materials must be at least as long as surfaces.
    /// </summary>
    private static ArrayMesh RoundedMesh(SurfaceArrays[] surfaces, Material[] materials)
    {
        var result = new ArrayMesh();
        for (var surface = 0; surface < surfaces.Length; surface += 1)
        {
            using var arrays = new global::Godot.Collections.Array();
            // 13 slots is Godot's full mesh array layout; slots left empty stay null and are not
            // sent as channels.
            arrays.Resize(13);
            arrays[(int)Mesh.ArrayType.Vertex] = surfaces[surface].Vertices;
            arrays[(int)Mesh.ArrayType.Normal] = surfaces[surface].Normals;
            arrays[(int)Mesh.ArrayType.TexUV] = surfaces[surface].Uvs;
            arrays[(int)Mesh.ArrayType.Color] = surfaces[surface].Colors;
            var lights = surfaces[surface].Lights;
            if (lights != null)
                arrays[(int)Mesh.ArrayType.Custom0] = lights;
            // The Custom0 format bits are set only when a light channel exists, so a surface
            // without lights carries no Custom0 flag.
            var format = surfaces[surface].Lights == null ? 0L : (long)Mesh.ArrayCustomFormat.RgbFloat << (int)Mesh.ArrayFormat.FormatCustom0Shift;
            var order = surfaces[surface].Order;
            if (order != null)
            {
                // Each lane holds four floats per vertex in its own RGBA float
                // custom slot, so the values keep their exact binary32 bits.
                var lanes = new float[3][];
                // order holds 12 floats per vertex, so each lane gets four per vertex, which is
                // order.Length / 3 floats.
                for (var lane = 0; lane < 3; lane += 1)
                    lanes[lane] = new float[order.Length / 3];
                for (var vertex = 0; vertex < order.Length / 12; vertex += 1)
                    for (var word = 0; word < 12; word += 1)
                        lanes[word / 4][vertex * 4 + word % 4] = order[vertex * 12 + word];
                arrays[(int)Mesh.ArrayType.Custom1] = lanes[0];
                arrays[(int)Mesh.ArrayType.Custom2] = lanes[1];
                arrays[(int)Mesh.ArrayType.Custom3] = lanes[2];
                format |= (long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom1Shift | (long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom2Shift | (long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom3Shift;
            }
            // The combined custom-format bits travel as the flags argument so Godot reads Custom0
            // as RGB and Custom1 to Custom3 as RGBA floats.
            result.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays, flags: (Mesh.ArrayFormat)format);
            result.SurfaceSetMaterial(surface, materials[surface]);
        }
        return result;
    }
    /// <summary>
    /// Replaces the mesh of a model, or of its earlier rounded mesh, on every model view with
    /// rounded. It re-registers light-normal data for the new surfaces, then drops and disposes the
    /// previous rounded mesh.
    /// </summary>
    private Error ShowRounded(int model, string key, ArrayMesh rounded)
    {
        // When the model has no earlier rounded mesh, previous stays the default tuple and
        // previous.Mesh is null, which the later checks rely on.
        _roundedModels.TryGetValue(model, out var previous);
        var source = ModelMeshes[model];
        for (var surface = 0; surface < rounded.GetSurfaceCount(); surface += 1)
            if (((long)rounded.SurfaceGetFormat(surface) & (long)Mesh.ArrayFormat.FormatCustom0) != 0)
            {
                // Light-normal entries are looked up against the original source mesh and the same
                // surface index. An entry found without a material is skipped.
                var light = _lightNormalSurfaces.Find(entry => entry.Mesh == source && entry.Surface == surface);
                if (light.Material != null)
                    RegisterLightNormals(rounded, surface, light.Material, light.Set);
            }
        foreach (var record in _modelViews)
            if (record.Model)
                if (record.Node is MeshInstance3D instance && (instance.Mesh == source || previous.Mesh != null && instance.Mesh == previous.Mesh))
                    instance.Mesh = rounded;
        _roundedModels[model] = (rounded, key);
        if (previous.Mesh != null)
            _lightNormalSurfaces.RemoveAll(entry => entry.Mesh == previous.Mesh);
        previous.Mesh?.Dispose();
        return Error.Ok;
    }
    /// <summary>Begins or updates one character's coordinate-conditioned model display ratio; compressed-space identity restores its bound condition-one transform; unknown identities and invalid settings fail.</summary>
    public Error SetModelScreenScale(string actor, in ModelScreenScale settings)
    {
        // The checks run in this order: settings first, then the actor, the presentation layer,
        // and a model view for that actor.
        if (!settings.IsValid)
            return Error.InvalidData;
        if (!Actors.ContainsKey(actor))
            return Error.DoesNotExist;
        if (_presentation == null)
            return Error.Unavailable;
        var view = _modelViews.Find(record => record.Actor == actor && record.Model).Node;
        if (view == null)
            return Error.DoesNotExist;
        // On a repeat call the first stored identity is kept. Otherwise the already scaled view
        // transform would be captured as the new identity.
        var identity = ModelScreenScales.TryGetValue(actor, out var existing) ? existing.Identity : view.Transform;
        ModelScreenScales[actor] = (settings.PixelsPerUnit, settings.ReferenceSize, settings.DepthQuantum, settings.FocalQuantum, settings.InverseQuantum, settings.ScaleQuantum, identity, view);
        return Error.Ok;
    }

    /// <summary>Ends one character's defined coordinate-conditioned display ratio and restores its compressed-space identity; unknown identities and untouched characters fail.</summary>
    public Error ClearModelScreenScale(string actor)
    {
        if (!Actors.ContainsKey(actor))
            return Error.DoesNotExist;
        // Only an actor with a stored record has its view transform put back. An actor without one
        // still returns Ok.
        if (ModelScreenScales.Remove(actor, out var scale))
            scale.View.Transform = scale.Identity;
        return Error.Ok;
    }

    /// <summary>Ensures a character has a continuous presentation-motion slot before an authored motion step; unknown identities fail and repeated calls preserve its current pose.</summary>
    public Error PrepareActorMotion(string actorId)
    {
        if (!Actors.ContainsKey(actorId))
            return Error.DoesNotExist;
        // An existing slot is left alone, so its pose and motion survive repeated calls.
        if (!_actorMotionStates.ContainsKey(actorId))
            _actorMotionStates.Add(actorId, new ActorMotionState());
        // Reserves room in ActorMotion for every pooled slot so later activations can add entries
        // without growing the dictionary.
        ActorMotion.EnsureCapacity(_actorMotionStates.Count);
        return Error.Ok;
    }

    /// <summary>Advances one character by zero or more fixed presentation frames; unknown identities and stepping counts above 255 fail without movement.</summary>
    public Error AdvanceActorMotion(string id, int ticks)
    {
        // The unsigned cast turns negative counts into large values, so only 0 to 255 ticks pass.
        if ((uint)ticks > 255)
            return Error.InvalidParameter;
        if (!Actors.ContainsKey(id))
            return Error.DoesNotExist;
        // Zero ticks is the restore boundary frame: keep the integrated state,
        // but put the visible pose and mesh back onto its logical transform.
        if (!ActorMotion.TryGetValue(id, out var state))
            return Error.Ok;
        // Poses go back to their logical transforms before the position is changed, so integration
        // never starts from an interpolated display pose.
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        // A polar placement overrides integration: the actor is pinned relative to its destination
        // and ticks is ignored.
        if (state.Polar != null)
        {
            PlacePolar(id, state);
            return Error.Ok;
        }
        for (var tick = 0; tick < ticks; tick += 1)
        {
            var velocity = state.Velocity;
            var acceleration = state.Acceleration;
            var semiImplicit = state.Integration == MotionIntegration.SemiImplicit;
            // Semi-implicit Euler applies acceleration before moving. Other modes apply it after
            // the move, further down.
            if (semiImplicit)
                velocity += acceleration / (float)PresentationHz;
            // Velocity Verlet moves by the mean of this frame's and the next frame's velocity.
            var stepVelocity = state.Integration == MotionIntegration.VelocityVerlet ? velocity + acceleration / (2f * (float)PresentationHz) : velocity;
            // Local velocity is stored in the actor's own frame and turned into world space by its
            // heading plus HeadingOffset about the up axis.
            var movement = state.Local ? stepVelocity.Rotated(Vector3.Up, ActorHeadings.GetValueOrDefault(id, 0f) + state.HeadingOffset) : stepVelocity;
            Actors[id].Position += movement / (float)PresentationHz;
            var landed = false;
            // Ground contact is checked only for actors whose physics asks for ground and only
            // when walkmesh layers exist. The layer index defaults to 0.
            if (ActorPhysics.TryGetValue(id, out var physics) && physics.Ground && WalkmeshLayers.Length > 0)
            {
                var surface = WalkmeshLayers[ActorWalkmeshes.GetValueOrDefault(id, 0)];
                var projection = SurfacePosition(Actors[id].Position, layer: surface);
                if (projection.Ok && Actors[id].Position.Y <= projection.Position.Y)
                {
                    // A vertical intersection constrains position, not the
                    // horizontal trajectory: the next fixed frame continues
                    // with whatever horizontal velocity remains.
                    var resting = Actors[id].Position;
                    resting.Y = projection.Position.Y;
                    Actors[id].Position = resting;
                    // Only a downward or stopped vertical velocity bounces, so an actor already
                    // rising through the surface is not reflected.
                    if (velocity.Y <= 0f)
                    {
                        velocity.Y = -velocity.Y * physics.Restitution;
                        // A bounce weaker than one frame of gravity is zeroed to stop endless
                        // micro-bounces. With v.Y = -2, restitution 0.5 and |a.Y|/Hz = 1.5, the
                        // bounce of 1 becomes 0.
                        if (velocity.Y < Mathf.Abs(acceleration.Y) / (float)PresentationHz)
                            velocity.Y = 0f;
                        landed = true;
                    }
                }
            }
            // On a landing frame, gravity is not added after the bounce. Semi-implicit mode
            // already added it before the move.
            if (!semiImplicit && !landed)
                velocity += acceleration / (float)PresentationHz;
            state.Velocity = velocity;
        }
        return Error.Ok;
    }

    /// <summary>Ends one character's continuous presentation-motion slice; unknown identities fail and interpolation restarts from one field point.</summary>
    public Error ResetActorMotion(string actorId)
    {
        if (!Actors.ContainsKey(actorId))
            return Error.DoesNotExist;
        // Only the active entry is removed. The pooled state in _actorMotionStates stays and is
        // Reset the next time motion starts.
        ActorMotion.Remove(actorId);
        return Error.Ok;
    }

    /// <summary>Updates a character's continuous presentation motion from absolute, additive, destination, steering or ballistic settings; unknown identities and invalid settings fail.</summary>
    public Error SetActorMotion(string actorId, in ActorMotionUpdate update)
    {
        if (!Actors.TryGetValue(actorId, out var actor))
            return Error.DoesNotExist;
        // Ticks must be at least 1 because it divides the distance when a destination sets the
        // velocity. A given destination and a source actor for the destination are mutually
        // exclusive.
        if (update.Ticks < 1 || !float.IsFinite(update.PositionQuantum) || update.PositionQuantum < 0f
            || update.Integration is MotionIntegration integrationMode && integrationMode is not (MotionIntegration.SemiImplicit or MotionIntegration.VelocityVerlet)
            || update.Destination is Vector3 destination && !destination.IsFinite()
            || update.DestinationFromActor != null && update.Destination != null
            || update.DestinationOffset is Vector3 forwardOffset && !forwardOffset.IsFinite()
            || update.VelocityRotation is Vector3 directionAxes && !directionAxes.IsFinite()
            || update.DestinationY is float heightTarget && !float.IsFinite(heightTarget)
            || update.HeadingOffset is float movementHeading && !float.IsFinite(movementHeading))
            return Error.InvalidParameter;
        // Poses are restored before actor.Position is read, so every computation below starts from
        // the logical, not interpolated, position.
        _presentation?.RestorePresentationPoses();
        ActorMotion.TryGetValue(actorId, out var old);
        // Fields the update leaves null carry over from the active state, or default to zero,
        // world frame and semi-implicit for a fresh actor.
        var velocity = old?.Velocity ?? Vector3.Zero;
        var acceleration = old?.Acceleration ?? Vector3.Zero;
        var angularVelocity = old?.AngularVelocity ?? Vector3.Zero;
        var angularAcceleration = old?.AngularAcceleration ?? Vector3.Zero;
        var local = old?.Local ?? false;
        var heading = old?.HeadingOffset ?? 0f;
        var integration = old?.Integration ?? MotionIntegration.SemiImplicit;
        var previousDestination = old?.Destination;
        // Copying another actor's velocity also copies its local flag and heading so the vector
        // keeps its meaning. A source with no active motion gives zero velocity but keeps this
        // actor's frame.
        if (update.VelocityFromActor != null)
        {
            if (!Actors.ContainsKey(update.VelocityFromActor))
                return Error.DoesNotExist;
            if (ActorMotion.TryGetValue(update.VelocityFromActor, out var acceleratedState))
            {
                velocity = acceleratedState.Velocity;
                local = acceleratedState.Local;
                heading = acceleratedState.HeadingOffset;
            }
            else
                velocity = Vector3.Zero;
        }
        // Settings apply in this order: copy, then absolute per-axis values, scale, additive
        // deltas and rotation. Example: old (2,0,0) with Y = 1, scale 2 and delta X = 1 gives
        // (2,1,0), then (4,2,0), then (5,2,0).
        velocity = new Vector3(update.Velocity.X ?? velocity.X, update.Velocity.Y ?? velocity.Y, update.Velocity.Z ?? velocity.Z);
        acceleration = new Vector3(update.Acceleration.X ?? acceleration.X, update.Acceleration.Y ?? acceleration.Y, update.Acceleration.Z ?? acceleration.Z);
        angularVelocity = new Vector3(update.AngularVelocity.X ?? angularVelocity.X, update.AngularVelocity.Y ?? angularVelocity.Y, update.AngularVelocity.Z ?? angularVelocity.Z);
        angularAcceleration = new Vector3(update.AngularAcceleration.X ?? angularAcceleration.X, update.AngularAcceleration.Y ?? angularAcceleration.Y, update.AngularAcceleration.Z ?? angularAcceleration.Z);
        if (update.VelocityScale is float speedReplacement)
        {
            if (!float.IsFinite(speedReplacement))
                return Error.InvalidParameter;
            velocity *= speedReplacement;
        }
        velocity += new Vector3(update.VelocityDelta.X ?? 0f, update.VelocityDelta.Y ?? 0f, update.VelocityDelta.Z ?? 0f);
        acceleration += new Vector3(update.AccelerationDelta.X ?? 0f, update.AccelerationDelta.Y ?? 0f, update.AccelerationDelta.Z ?? 0f);
        if (update.VelocityRotation is Vector3 turned)
            velocity = Basis.FromEuler(turned) * velocity;
        local = update.Local ?? local;
        integration = update.Integration ?? integration;
        heading = update.HeadingOffset ?? heading;
        var position = actor.Position;
        var destinationPosition = previousDestination;
        if (update.DestinationFromActor != null || update.Destination != null)
        {
            Vector3 endpoint;
            if (update.DestinationFromActor != null)
            {
                if (!Actors.TryGetValue(update.DestinationFromActor, out var destinationActor))
                    return Error.DoesNotExist;
                endpoint = destinationActor.Position;
            }
            else
                endpoint = update.Destination.Value;
            // DestinationY replaces only the endpoint height, before any offset is added.
            if (update.DestinationY is float verticalTarget)
                endpoint.Y = verticalTarget;
            if (update.DestinationOffset is Vector3 towardTarget)
            {
                if (update.MirrorDestinationX)
                {
                    if (!CharacterSprites.ContainsKey(actorId))
                        return Error.DoesNotExist;
                    // A mirrored sprite flips the offset's X, so a forward offset follows the way
                    // the sprite faces. Mirroring needs the actor to have a sprite.
                    if (SpriteStates.GetValueOrDefault(actorId)?.MirroredTransform ?? false)
                        towardTarget.X = -towardTarget.X;
                }
                endpoint += towardTarget;
            }
            if (update.CaptureDestination && update.PositionQuantum > 0f)
            {
                var quantum = update.PositionQuantum;
                // Captured endpoints snap down on X and Z and up on Y. With quantum 0.5, (1.3,
                // 0.2, -0.2) becomes (1.0, 0.5, -0.5).
                endpoint = new Vector3(Mathf.Floor(endpoint.X / quantum), Mathf.Ceil(endpoint.Y / quantum), Mathf.Floor(endpoint.Z / quantum)) * quantum;
            }
            destinationPosition = endpoint;
            // Without capture or ballistic mode, velocity is set so the actor covers the distance
            // in exactly Ticks frames. For example, 3 units over 10 ticks at 30 Hz gives 9 units
            // per second.
            if (!update.CaptureDestination && !update.Ballistic)
            {
                velocity = (endpoint - position) * (float)PresentationHz / update.Ticks;
                // For local motion the world velocity is turned back by the negative heading,
                // undoing the rotation AdvanceActorMotion applies.
                if (local)
                    velocity = velocity.Rotated(Vector3.Up, -ActorHeadings.GetValueOrDefault(actorId, 0f) - heading);
            }
        }
        // Aims at the current or previously stored destination at a fixed speed, using the same
        // snapped grid as a captured endpoint. The result is in world space, so local is cleared.
        if (update.SpeedTowardDestination is float speed)
        {
            if (!float.IsFinite(speed) || destinationPosition == null)
                return Error.InvalidParameter;
            var aim = destinationPosition.Value;
            var origin = position;
            if (update.PositionQuantum > 0f)
            {
                var quantum = update.PositionQuantum;
                aim = new Vector3(Mathf.Floor(aim.X / quantum), Mathf.Ceil(aim.Y / quantum), Mathf.Floor(aim.Z / quantum)) * quantum;
                origin = new Vector3(Mathf.Floor(position.X / quantum), Mathf.Ceil(position.Y / quantum), Mathf.Floor(position.Z / quantum)) * quantum;
            }
            velocity = (aim - origin).Normalized() * speed;
            local = false;
        }
        if (update.SteeringRadians is float bend)
        {
            // Steering needs a destination and a non-negative, finite bend limit and quanta.
            if (destinationPosition == null || !float.IsFinite(bend) || bend < 0f || !float.IsFinite(update.SteeringVelocityQuantum) || update.SteeringVelocityQuantum < 0f || !float.IsFinite(update.SteeringAngleQuantum) || update.SteeringAngleQuantum < 0f)
                return Error.InvalidParameter;
            // Local velocity is turned into world space first, because the aim direction below is
            // measured in world space.
            if (local)
                velocity = velocity.Rotated(Vector3.Up, ActorHeadings.GetValueOrDefault(actorId, 0f) + heading);
            var aim = destinationPosition.Value;
            var origin = position;
            if (update.PositionQuantum > 0f)
            {
                var quantum = update.PositionQuantum;
                aim = new Vector3(Mathf.Floor(aim.X / quantum) * quantum, Mathf.Ceil(aim.Y / quantum) * quantum, Mathf.Floor(aim.Z / quantum) * quantum);
                origin = new Vector3(Mathf.Floor(origin.X / quantum) * quantum, Mathf.Ceil(origin.Y / quantum) * quantum, Mathf.Floor(origin.Z / quantum) * quantum);
            }
            var velocityQuantum = update.SteeringVelocityQuantum;
            var angleQuantum = update.SteeringAngleQuantum;
            if (velocityQuantum > 0f)
                velocity = new Vector3(Mathf.Floor(velocity.X / velocityQuantum) * velocityQuantum, Mathf.Ceil(velocity.Y / velocityQuantum) * velocityQuantum, Mathf.Floor(velocity.Z / velocityQuantum) * velocityQuantum);
            var toward = aim - origin;
            // The new vector keeps this speed, taken from the snapped velocity and snapped down
            // again, and steering changes only its direction.
            var steeredSpeed = velocity.Length();
            if (velocityQuantum > 0f)
                steeredSpeed = Mathf.Floor(steeredSpeed / velocityQuantum) * velocityQuantum;
            // Yaw is measured in the X-Z plane from +X toward +Z, and pitch is measured against
            // the horizontal length.
            var fromYaw = Mathf.Atan2(toward.Z, toward.X);
            var fromPitch = Mathf.Atan2(toward.Y, new Vector2(toward.X, toward.Z).Length());
            var toYaw = Mathf.Atan2(velocity.Z, velocity.X);
            var toPitch = Mathf.Atan2(velocity.Y, new Vector2(velocity.X, velocity.Z).Length());
            if (angleQuantum > 0f)
            {
                toYaw = Mathf.Round(toYaw / angleQuantum) * angleQuantum;
                toPitch = Mathf.Round(toPitch / angleQuantum) * angleQuantum;
                fromYaw = Mathf.Round(fromYaw / angleQuantum) * angleQuantum;
                fromPitch = Mathf.Round(fromPitch / angleQuantum) * angleQuantum;
            }
            // The velocity's angle moves toward the target angle by at most bend, and Wrap makes
            // it turn the short way round. With toYaw 1.0, fromYaw 0.2 and bend 0.3, the
            // difference of 0.8 clamps to 0.3, giving 0.7. A difference within bend lands exactly
            // on the target.
            toYaw -= Mathf.Clamp(Mathf.Wrap(toYaw - fromYaw, -Mathf.Pi, Mathf.Pi), -bend, bend);
            toPitch -= Mathf.Clamp(Mathf.Wrap(toPitch - fromPitch, -Mathf.Pi, Mathf.Pi), -bend, bend);
            velocity = new Vector3(Mathf.Cos(toPitch) * Mathf.Cos(toYaw) * steeredSpeed, Mathf.Sin(toPitch) * steeredSpeed, Mathf.Cos(toPitch) * Mathf.Sin(toYaw) * steeredSpeed);
            if (velocityQuantum > 0f)
                velocity = new Vector3(Mathf.Floor(velocity.X / velocityQuantum) * velocityQuantum, Mathf.Ceil(velocity.Y / velocityQuantum) * velocityQuantum, Mathf.Floor(velocity.Z / velocityQuantum) * velocityQuantum);
            local = false;
        }
        if (update.Ballistic)
        {
            // With a given speed, horizontal speed is fixed and flight time is flat distance /
            // speed. Vertical speed solves dy = vy*t + a*t²/2. For example, distance 6 at speed 3
            // gives t = 2, and with dy = 0 and a.Y = -10, vy = 10.
            if (update.BallisticSpeed is float jumpSpeed)
            {
                if (destinationPosition == null || !float.IsFinite(jumpSpeed) || jumpSpeed <= 0f || !float.IsFinite(acceleration.Y))
                    return Error.InvalidParameter;
                var target = destinationPosition.Value;
                if (update.GroundDestination && WalkmeshLayers.Length > 0)
                {
                    var ground = SurfacePosition(target, layer: WalkmeshLayers[0]);
                    if (ground.Ok)
                        target.Y = Mathf.Max(target.Y, ground.Position.Y);
                }
                var flatTowardTarget = new Vector2(target.X - position.X, target.Z - position.Z);
                var flatDistance = flatTowardTarget.Length();
                // A target straight above or below cannot be timed by horizontal speed, so it
                // fails.
                if (flatDistance <= 0f || !float.IsFinite(flatDistance))
                    return Error.InvalidParameter;
                var duration = flatDistance / jumpSpeed;
                velocity = new Vector3(flatTowardTarget.X / flatDistance * jumpSpeed, (target.Y - position.Y) / duration - acceleration.Y * duration / 2f, flatTowardTarget.Y / flatDistance * jumpSpeed);
                local = false;
            }
            else
            {
                if (destinationPosition == null || acceleration.Y == 0f || !float.IsFinite(acceleration.Y) || !float.IsFinite(velocity.Y))
                    return Error.InvalidParameter;
                // Flight time comes from the current vertical velocity: the frames needed to
                // return to launch height, -2·vy·Hz/a, truncated. With vy = 5, a = -10 and Hz = 30
                // that is 30 frames. If vy and a share a sign the time is negative and the call
                // fails.
                var durationPsx = Math.Truncate(-2.0 * velocity.Y * PresentationHz / acceleration.Y);
                if (!double.IsFinite(durationPsx) || durationPsx < 0.0 || durationPsx > int.MaxValue)
                    return Error.InvalidParameter;
                var positionQuantum = update.PositionQuantum;
                // Here the start position snaps down on every axis, Y included, and that snapped
                // position is what gets written back to the actor.
                if (positionQuantum > 0f)
                    position = new Vector3(Mathf.Floor(position.X / positionQuantum), Mathf.Floor(position.Y / positionQuantum), Mathf.Floor(position.Z / positionQuantum)) * positionQuantum;
                var target = destinationPosition.Value;
                if (update.GroundDestination && WalkmeshLayers.Length > 0)
                {
                    var ground = SurfacePosition(target, layer: WalkmeshLayers[0]);
                    if (ground.Ok)
                        target.Y = Mathf.Max(target.Y, ground.Position.Y);
                }
                var durationFields = (float)(durationPsx / PresentationHz);
                // A zero-frame flight cannot spread horizontal travel, so horizontal speed is
                // dropped instead of dividing by zero.
                if (durationFields == 0f)
                {
                    velocity.X = 0f;
                    velocity.Z = 0f;
                }
                else
                {
                    velocity.X = (target.X - position.X) / durationFields;
                    velocity.Z = (target.Z - position.Z) / durationFields;
                    // The height difference is added to the launch speed, not in place of it, so
                    // the arc still rises and falls over the same number of frames.
                    velocity.Y += (target.Y - position.Y) / durationFields;
                }
                if (update.InitialVerticalStep)
                {
                    position += Vector3.Up * velocity.Y / (float)PresentationHz;
                    velocity.Y += acceleration.Y / (float)PresentationHz;
                }
                local = false;
            }
        }
        // Every result is checked before any state is written, so a failed call leaves motion and
        // position unchanged apart from the pose restore above.
        if (!velocity.IsFinite() || !acceleration.IsFinite() || !angularVelocity.IsFinite() || !angularAcceleration.IsFinite()
            || !position.IsFinite() || destinationPosition is Vector3 finiteDestination && !finiteDestination.IsFinite())
            return Error.InvalidParameter;
        _presentationDirty = true;
        // A first activation reuses the pooled slot when one exists and clears it with Reset
        // before the new values go in.
        if (old == null)
        {
            if (!_actorMotionStates.TryGetValue(actorId, out old))
            {
                old = new ActorMotionState();
                _actorMotionStates.Add(actorId, old);
            }
            old.Reset();
            ActorMotion[actorId] = old;
        }
        old.Velocity = velocity;
        old.Acceleration = acceleration;
        old.AngularVelocity = angularVelocity;
        old.AngularAcceleration = angularAcceleration;
        old.Destination = destinationPosition;
        old.Local = local;
        old.HeadingOffset = heading;
        old.Integration = integration;
        // The written position may differ from the start position because of ballistic snapping or
        // the initial vertical step.
        actor.Position = position;
        // A pinned actor is placed again so it follows the destination that was just updated.
        if (old.Polar != null)
            PlacePolar(actorId, old);
        return Error.Ok;
    }

    /// <summary>Anchors one character at its motion destination offset by the placement's scaled source offset; a null placement clears it; a placement without a motion destination fails.</summary>
    public Error SetActorPolarPlacement(string actorId, ActorPolarPlacement? placement)
    {
        if (!Actors.ContainsKey(actorId))
            return Error.DoesNotExist;
        // A null placement is allowed and means clear. Only a placement that is present can be
        // invalid.
        if (placement is { IsValid: false })
            return Error.InvalidParameter;
        if (!ActorMotion.TryGetValue(actorId, out var motion))
        {
            // With no active motion there is nothing to clear.
            if (placement == null)
                return Error.Ok;
            if (!_actorMotionStates.TryGetValue(actorId, out motion))
            {
                motion = new ActorMotionState();
                _actorMotionStates.Add(actorId, motion);
            }
            motion.Reset();
            ActorMotion[actorId] = motion;
        }
        // A placement needs a destination to anchor to. Returning here still leaves the slot
        // activated and reset just above in ActorMotion.
        if (placement != null && motion.Destination == null)
            return Error.Unconfigured;
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        motion.Polar = placement;
        if (placement != null)
            PlacePolar(actorId, motion);
        return Error.Ok;
    }

    /// <summary>
    /// Sets the position to the destination plus the source offset scaled per axis. If either the
    /// placement or the destination is missing, the position is left unchanged.
    /// </summary>
    private void PlacePolar(string id, ActorMotionState motion)
    {
        if (motion.Polar is not { } placement || motion.Destination is not Vector3 destination)
            return;
        var (sourceX, sourceY, sourceZ) = placement.SourceOffset();
        Actors[id].Position = destination + new Vector3((float)sourceX * placement.AxisScale.X, (float)sourceY * placement.AxisScale.Y, (float)sourceZ * placement.AxisScale.Z);
    }

    /// <summary>Assigns one walk-surface material a block class and its own jump class; classes must be non-negative PSX bits.</summary>
    public Error SetSurfaceMaterial(int index, int? blockedClasses = null, int? jumpBlockedClasses = null, bool? walkable = null, bool? jumpUpHill = null)
    {
        // An index that no triangle uses matches nothing and still returns Ok.
        if (index < 0 || blockedClasses is < 0 || jumpBlockedClasses is < 0)
            return Error.InvalidParameter;
        // One material may tile several walkmesh planes; every layer that
        // names it receives the block definition.
        foreach (var layer in WalkmeshLayers)
            for (var triangle = 0; triangle < layer.Triangles.Length; triangle += 1)
                if (layer.Triangles[triangle].MaterialIndex == index)
                    layer.Triangles[triangle] = layer.Triangles[triangle] with
                    {
                        BlockedClasses = blockedClasses ?? layer.Triangles[triangle].BlockedClasses,
                        JumpBlockedClasses = jumpBlockedClasses ?? layer.Triangles[triangle].JumpBlockedClasses,
                        Walkable = walkable ?? layer.Triangles[triangle].Walkable,
                        JumpUpHill = jumpUpHill ?? layer.Triangles[triangle].JumpUpHill,
                    };
        return Error.Ok;
    }

    /// <summary>Projects a point onto a walk surface; one layer may be named, otherwise the current walk layer is used.</summary>
    public SurfaceHit SurfacePosition(Vector3 point, int startTriangle = -1, WalkSurface? layer = null, SurfaceConstraints? movement = null)
    {
        // Returns SurfaceHit.Missing when neither the named layer nor the current walk layer
        // exists.
        var progressionLayer = layer ?? WalkLayer;
        return progressionLayer == null ? SurfaceHit.Missing : progressionLayer.Project(point, startTriangle, movement);
    }

    public override void _PhysicsProcess(double delta)
    {
        // Logical poses are restored before input moves the player, so movement and camera follow
        // start from real transforms each physics frame.
        _presentation?.RestorePresentationPoses();
        if (PlayerId == "")
            return;
        if (!EventControlledInput && ControlEnabled)
        {
            // Dialogues hold the player only when DialoguesHoldPlayer is set and at least one
            // dialogue is open.
            if (!DialoguesHoldPlayer || Dialogues.Count == 0)
            {
            var input = Input.GetVector(FieldLeftAction, FieldRightAction, FieldUpAction, FieldDownAction);
            // Stick Y maps onto world Z. Jump is read only when its action exists in the input
            // map.
            MoveActor(new Vector3(input.X, 0f, input.Y), delta, jump: InputMap.HasAction(FieldJumpAction) && Input.IsActionJustPressed(FieldJumpAction));
            }
        }
        // A camera-script camera owns its transform exactly; a neutral
        // follow update would continue following the field actor or return
        // to its bound translation over the scripted transform.
        if (!EventControlledInput && !CameraScriptMode)
        {
            // An initialised EyeResponse head owns the authored target and
            // location together; advancing either field-following camera here
            // would double-step the same fixed frame.
            if (!EyeResponse.Enabled)
                UpdateFollowCamera((float)(delta * PresentationHz));
        }
        // Poses are captured only with a presentation layer and a positive step, after all
        // movement for this frame.
        if (_presentation != null && delta > 0d)
        {
            var frame = Godot.Engine.GetPhysicsFrames();
            if (!EventControlledInput && ControlEnabled)
            {
                if (CharacterSprites.TryGetValue(PlayerId, out var sprite))
                    _presentation.CapturePresentationPose(sprite, delta, frame, "physics", _presentationSnaps.Contains(PlayerId), true);
                if (Rigs.TryGetValue(PlayerId, out var rig))
                    _presentation.CapturePresentationPose(rig, delta, frame, "physics", _presentationSnaps.Contains(PlayerId), true);
                foreach (var record in _modelViews)
                    if (record.Actor == PlayerId)
                        _presentation.CapturePresentationPose(record.Node, delta, frame, "physics", _presentationSnaps.Contains(PlayerId), true);
            }
            if (!EventControlledInput)
                _presentationSnaps.Remove(PlayerId);
            if (!EventControlledInput && !CameraScriptMode && !EyeResponse.Enabled)
            {
                // A pending camera cut is passed once and then cleared, so only that frame's
                // capture treats the camera as a cut.
                _presentation.CapturePresentationPose(Camera, delta, frame, "physics", CameraCutPending, true);
                CameraCutPending = false;
            }
        }
    }
}
