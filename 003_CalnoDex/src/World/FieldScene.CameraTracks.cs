/*
 * Drives the field scene's camera and character presentation. Each camera part keeps one track in
 * CameraTracks, indexed by the part's value. Track starts go through ReplaceCameraTrack, which
 * calls any displaced track's completion with true and maps the new receipt in _cameraTrackWaits.
 * WaitForCamera stores waits that AdvanceCameraWaits completes with false once every listed part
 * is idle and any fit tolerance is met. PrepareCameraWaits must run before waits are added.
 * PrepareActorPresentation must run for an actor before it takes a transform-track cue.
 */
using System;
using System.Collections.Generic;
using Godot;
using Godot.Collections;
using CalnoDex.Flow;

namespace CalnoDex.World;

public partial class FieldScene : Node3D {
    /// <summary>
    /// Accepts only the six scalar parts. A relative call adds value to the current scalar;
    /// otherwise value is the destination. Roll with zero ticks is applied at once. Every other
    /// case becomes a track that starts from the current value.
    /// </summary>
    public Error SetCameraScalar(CameraPart component, float value, int ticks, bool relative = false,
            in PresentationReceipt receipt = default, CameraCompletion completed = null, CameraEase ease = default) {
        if (component is not (CameraPart.Scale or CameraPart.Orbit or CameraPart.Pitch or CameraPart.Focal or CameraPart.Projection or CameraPart.Roll)
                || !float.IsFinite(value))
            return Error.InvalidParameter;
        // Poses are restored before the current scalar is read, so the track starts from the
        // restored state.
        _presentation?.RestorePresentationPoses();
        var previous = CameraScalar(component);
        var start = previous;
        var destination = relative ? start + value : value;
        if (!float.IsFinite(destination)) return Error.InvalidParameter;
        // Projection is 1 / tan(fov / 2). For example, a 90 degree fov gives 1. A value at or
        // below zero has no matching fov.
        if (component == CameraPart.Projection && destination <= 0f) return Error.InvalidParameter;
        // Focal and Projection both read Camera.Fov. Starting one clears the other's track, so
        // only one track drives the fov.
        if (component is CameraPart.Focal or CameraPart.Projection) {
            var other = component == CameraPart.Focal ? CameraPart.Projection : CameraPart.Focal;
            ReplaceCameraTrack(other, default, default, null);
        }
        if (component == CameraPart.Orbit && !relative) {
            // An absolute orbit takes the shortest arc. For example, going from 3.0 to -3.0 gives
            // a difference of -6.0, which wraps to about 0.283, so the destination becomes about
            // 3.283 instead of turning the long way.
            var arc = Mathf.Wrap(destination - start, -Mathf.Pi, Mathf.Pi);
            // An exact half turn wraps to -pi; keep it positive.
            if (Mathf.IsEqualApprox(arc, -Mathf.Pi)) arc = Mathf.Pi;
            destination = start + arc;
        }
        // An instant roll clears the roll track, wraps the angle into [-pi, pi) and rebuilds the
        // view rotation about Vector3.Back. It also marks the pose dirty.
        if (component == CameraPart.Roll && ticks == 0) {
            ReplaceCameraTrack(component, default, default, null);
            CameraRoll = Mathf.Wrap(destination, -Mathf.Pi, Mathf.Pi);
            CameraViewRotation = new Quaternion(Vector3.Back, CameraRoll);
            _cameraPoseDirty = true;
            return Error.Ok;
        }
        // The flag tells the track whether this is the orbit heading.
        var transition = new CameraTrack(start, destination, PresentationTick, ticks, component == CameraPart.Orbit, ease);
        return ReplaceCameraTrack(component, transition, receipt, completed);
    }

    /// <summary>The camera scalar a part names, as a scalar track reads and writes it.</summary>
    private float CameraScalar(CameraPart component) => component switch {
        CameraPart.Scale => CameraScale,
        CameraPart.Orbit => OrbitHeading,
        CameraPart.Pitch => OrbitPitch,
        CameraPart.Focal => Camera.Fov,
        CameraPart.Projection => 1f / Mathf.Tan(Mathf.DegToRad(Camera.Fov) / 2f),
        _ => CameraRoll
    };

    /// <summary>
    /// Eye and Target only. An actor path must name a known actor. A successful start clears
    /// CameraFit, so fit-tolerance waits stop comparing against the old fit goals.
    /// </summary>
    public Error GuideCamera(CameraPart component, Vector3 end, int ticks, CameraEase ease, CameraPath path,
            in PresentationReceipt receipt = default, CameraCompletion completed = null, bool followsStaged = false) {
        if (component is not (CameraPart.Eye or CameraPart.Target) || !end.IsFinite()) return Error.InvalidParameter;
        if (path.Kind == CameraPathKind.Actor && !Actors.ContainsKey(path.Actor)) return Error.DoesNotExist;
        var eye = component == CameraPart.Eye;
        // When the part's response is enabled, the track starts from the goal rather than from the
        // lagging displayed point.
        var snapshot = eye
            ? EyeResponse.Enabled ? _cameraEyeGoal : CameraEye
            : TargetResponse.Enabled ? _cameraTargetGoal : CameraTarget;
        // These path kinds need the opposite point. The eye path gets the current target, and the
        // target path gets the current eye.
        if (path.Kind is CameraPathKind.Orbit or CameraPathKind.Parabola or CameraPathKind.Scroll or CameraPathKind.Bend)
            path = path with { Other = eye ? CameraTarget : CameraEye };
        var transition = new CameraTrack(snapshot, end, PresentationTick, ticks, ease, path, followsStaged);
        var writer = ReplaceCameraTrack(component, transition, receipt, completed);
        if (writer == Error.Ok) CameraFit = null;
        return writer;
    }

    /// <summary>
    /// Starts one scripted camera motion: the eye and target glide in a line to the given points
    /// and the view rolls to the given angle, all over the same ticks.
    /// </summary>
    public Error StartHwCamera(Vector3 eye, Vector3 target, float angle, int ticks) {
        // Script mode is set first. Each later step runs only if the one before returned Ok, so a
        // failure leaves the earlier tracks running.
        SetCameraScriptMode(true);
        var error = GuideCamera(CameraPart.Eye, eye, ticks, default, default);
        if (error == Error.Ok) error = GuideCamera(CameraPart.Target, target, ticks, default, default);
        return error == Error.Ok ? SetCameraScalar(CameraPart.Roll, angle, ticks) : error;
    }

    /// <summary>
    /// Slot 0 is the eye and slot 1 the target. Each slot is reset with only its enable flag kept.
    /// </summary>
    public void SetCameraMomentum(bool eye, bool target) {
        CameraMomentum[0] = (eye, false, Vector3.Zero, Vector3.Zero);
        CameraMomentum[1] = (target, false, Vector3.Zero, Vector3.Zero);
    }

    /// <summary>
    /// Clearing through ReplaceCameraTrack calls any pending completion with true. Momentum is then
    /// switched off so neither point keeps drifting.
    /// </summary>
    public void StopCameraPoints() {
        ReplaceCameraTrack(CameraPart.Eye, default, default, null);
        ReplaceCameraTrack(CameraPart.Target, default, default, null);
        SetCameraMomentum(false, false);
    }

    /// <summary>
    /// An empty string clears the anchor, while any other name must be a known actor.
    /// </summary>
    public Error SetCameraAnchor(string actor) {
        if (actor != "" && !Actors.ContainsKey(actor)) return Error.DoesNotExist;
        // Only clearing changes the points. The old anchor's position is added to the eye, the
        // target and both goals, which assumes they were held relative to that actor. Setting a
        // new anchor leaves the points unchanged.
        if (actor == "" && CameraAnchor != "" && Actors.TryGetValue(CameraAnchor, out var previous)) {
            var offset = previous.Position;
            CameraEye += offset;
            CameraTarget += offset;
            _cameraEyeGoal += offset;
            _cameraTargetGoal += offset;
        }
        CameraAnchor = actor;
        _cameraPoseDirty = true;
        return Error.Ok;
    }

    /// <summary>
    /// Animates the part from CameraPoints[part].Start to End over the given ticks. With snapStart,
    /// the point and its goal jump to Start after the track is installed, and a cut is flagged.
    /// </summary>
    public Error InterpolateCamera(CameraPart component, int ticks, bool snapStart = false,
            in PresentationReceipt receipt = default, CameraCompletion completed = null) {
        if (component is not (CameraPart.Eye or CameraPart.Target)) return Error.InvalidParameter;
        var point = CameraPoints[(int)component];
        if (!point.Start.IsFinite() || !point.End.IsFinite()) return Error.InvalidParameter;
        var transition = new CameraTrack(point.Start, point.End, PresentationTick, ticks);
        var writer = ReplaceCameraTrack(component, transition, receipt, completed);
        if (writer != Error.Ok) return writer;
        CameraFit = null;
        if (snapStart) {
            CameraCutPending = true;
            if (component == CameraPart.Eye) CameraEye = _cameraEyeGoal = point.Start;
            else CameraTarget = _cameraTargetGoal = point.Start;
        }
        return Error.Ok;
    }

    /// <summary>
    /// An immediate jump: clears the part's track and fit, sets both the displayed point and its
    /// goal, and flags a cut and a dirty pose.
    /// </summary>
    public Error SnapCamera(CameraPart component, Vector3 destination) {
        if (component is not (CameraPart.Eye or CameraPart.Target) || !destination.IsFinite()) return Error.InvalidParameter;
        ReplaceCameraTrack(component, default, default, null);
        CameraFit = null;
        CameraCutPending = true;
        _cameraPoseDirty = true;
        if (component == CameraPart.Eye) CameraEye = _cameraEyeGoal = destination;
        else CameraTarget = _cameraTargetGoal = destination;
        return Error.Ok;
    }

    /// <summary>
    /// Builds a speed-driven track rather than a timed one. Velocity is the unit direction toward
    /// the destination times the speed, with negative speeds clamped to 0. The start distance and
    /// stop distance go with it, and maximumTicks caps its length. The start point follows the same
    /// goal-or-current rule as GuideCamera.
    /// </summary>
    public Error MoveCamera(CameraPart component, Vector3 destination, float speed, int maximumTicks,
            float stopDistance = 0f, in PresentationReceipt receipt = default, CameraCompletion completed = null) {
        if (component is not (CameraPart.Eye or CameraPart.Target)
                || !destination.IsFinite() || !float.IsFinite(speed) || !float.IsFinite(stopDistance))
            return Error.InvalidParameter;
        var snapshot = component == CameraPart.Eye
            ? EyeResponse.Enabled ? _cameraEyeGoal : CameraEye
            : TargetResponse.Enabled ? _cameraTargetGoal : CameraTarget;
        var transition = new CameraTrack(destination, snapshot.DirectionTo(destination) * Math.Max(0f, speed),
            snapshot.DistanceTo(destination), Math.Max(0f, stopDistance), PresentationTick, maximumTicks);
        var writer = ReplaceCameraTrack(component, transition, receipt, completed);
        if (writer == Error.Ok) CameraFit = null;
        return writer;
    }

    /// <summary>
    /// Drops the receipt mapping. The slot is cleared only if it still holds that receipt, and the
    /// completion callback is not invoked.
    /// </summary>
    public bool CancelCameraTrack(in PresentationReceipt receipt) {
        if (!_cameraTrackWaits.Remove(receipt, out var component)) return false;
        if (CameraTracks[(int)component].Receipt != receipt) return false;
        CameraTracks[(int)component] = default;
        return true;
    }

    /// <summary>
    /// An awaited receipt that is not already waiting is required for any completion. This check
    /// fails before anything changes.
    /// </summary>
    private Error ReplaceCameraTrack(CameraPart component, in CameraTrack transition, in PresentationReceipt receipt,
            CameraCompletion completed) {
        if (completed is not null && (!receipt.Awaited || _cameraTrackWaits.ContainsKey(receipt))) return Error.InvalidParameter;
        var previous = CameraTracks[(int)component];
        // The old receipt is unmapped before the slot is overwritten, so the receipt cannot later
        // cancel the new track.
        if (previous.Receipt is { } previousReceipt) _cameraTrackWaits.Remove(previousReceipt);
        ref var slot = ref CameraTracks[(int)component];
        slot = transition;
        if (completed is not null) {
            slot.Receipt = receipt;
            slot.Completed = completed;
            _cameraTrackWaits.Add(receipt, component);
        }
        // The displaced completion runs last with true. By then the slot already holds the new
        // track, so the callback sees the new track.
        if (previous.Receipt is { } previousCompletion) previous.Completed?.Invoke(previousCompletion, true);
        return Error.Ok;
    }

    public int CameraWaitCount => _cameraWaits.Count;

    /// <summary>
    /// Accepts a capacity of 1 to 1024, and only while no waits or completions are queued.
    /// </summary>
    public void PrepareCameraWaits(int capacity = 32) {
        if (capacity is < 1 or > 1024 || _cameraWaits.Count != 0 || _cameraWaitCompletions.Count != 0)
            throw new InvalidOperationException("Prepare camera waits before starting scene events.");
        // WaitForCamera refuses to grow the list past its capacity. Without spare capacity, every
        // wait returns OutOfMemory.
        _cameraWaits.EnsureCapacity(capacity);
        _cameraWaitAddresses.EnsureCapacity(capacity);
        _cameraWaitCompletions.EnsureCapacity(capacity);
    }

    /// <summary>
    /// A fitTolerance of -1 means no fit check. Otherwise it must be finite, above 0 and at most
    /// float.MaxValue. A frameGroup of -1 means no frame gating, and period must be at least 1.
    /// </summary>
    public Error WaitForCamera(CameraPart[] components, in PresentationReceipt receipt, CameraCompletion completed,
            double fitTolerance = -1, bool actorClock = false, int frameGroup = -1, int period = 1) {
        ArgumentNullException.ThrowIfNull(completed);
        if (!receipt.Awaited || components is null || _cameraWaitAddresses.ContainsKey(receipt) || period < 1
                || frameGroup < -1 || fitTolerance != -1 && (!double.IsFinite(fitTolerance)
                || fitTolerance <= 0 || fitTolerance > float.MaxValue)) return Error.InvalidData;
        // Part values above 6 are rejected.
        foreach (var component in components)
            if ((int)component > 6) return Error.InvalidData;
        if (_cameraWaits.Count == _cameraWaits.Capacity) return Error.OutOfMemory;
        // Count before Add is the index the new wait will occupy.
        _cameraWaitAddresses.Add(receipt, _cameraWaits.Count);
        _cameraWaits.Add(new CameraWait(receipt, components, fitTolerance, actorClock, completed,
            frameGroup, period, PresentationTick));
        return Error.Ok;
    }

    /// <summary>
    /// RemoveAt shifts later waits down by one, so their stored indices are rewritten. For example,
    /// with waits at 0, 1 and 2, cancelling 1 moves the old 2 to index 1.
    /// </summary>
    public bool CancelCameraWait(in PresentationReceipt receipt) {
        if (!_cameraWaitAddresses.Remove(receipt, out var index)) return false;
        _cameraWaits.RemoveAt(index);
        for (var i = index; i < _cameraWaits.Count; i++) _cameraWaitAddresses[_cameraWaits[i].Receipt] = i;
        return true;
    }

    /// <summary>
    /// Ready receipts are queued during the scan and completed afterward, so the list is not
    /// modified while it is being enumerated.
    /// </summary>
    private void AdvanceCameraWaits(bool advanceActors) {
        foreach (var wait in _cameraWaits) {
            // Actor-clock waits advance only on passes that advance actors.
            if (wait.ActorClock && !advanceActors) continue;
            if (wait.FrameGroup >= 0) {
                var elapsed = PresentationTick - wait.Tick;
                // Frame-gated waits are checked only on positive multiples of Period since they
                // were added, and only while their frame group is still. For example, a wait added
                // at tick 10 with period 3 is checked at 13, 16 and so on.
                if (elapsed <= 0 || elapsed % wait.Period != 0 || CameraFrame.Moving(wait.FrameGroup)) continue;
            }
            var ready = true;
            foreach (var component in wait.Components) {
                if (CameraTracks[(int)component].Active) { ready = false; break; }
                // With a fit active, the eye or target must be closer to its fit goal than the
                // tolerance. For example, a tolerance of 0.5 and a remaining length of exactly 0.5
                // is still not ready.
                if (wait.FitTolerance > 0d && CameraFit is not null && component is CameraPart.Eye or CameraPart.Target) {
                    var remaining = component == CameraPart.Target ? CameraFitTargetGoal - CameraTarget : CameraFitEyeGoal - CameraEye;
                    if (remaining.Length() >= wait.FitTolerance) { ready = false; break; }
                }
            }
            if (ready) _cameraWaitCompletions.Enqueue(wait.Receipt);
        }
        while (_cameraWaitCompletions.TryDequeue(out var receipt)) {
            // An earlier callback in this drain may already have cancelled this receipt.
            if (!_cameraWaitAddresses.TryGetValue(receipt, out var index)) continue;
            var wait = _cameraWaits[index];
            // The wait is removed before its callback runs, so the callback can add or cancel
            // waits safely.
            CancelCameraWait(receipt);
            wait.Completed(receipt, false);
        }
    }

    /// <summary>
    /// Creates this actor's default clip, attachment and transform state, and reserves collection
    /// capacity for the current actor count.
    /// </summary>
    public Error PrepareActorPresentation(string actorId) {
        if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
        _spriteClips.TryAdd(actorId, default);
        if (!_attachmentStates.ContainsKey(actorId)) _attachmentStates.Add(actorId, new() { Actor = actorId });
        ActorAttachments.EnsureCapacity(Actors.Count);
        _orderedAttachments.EnsureCapacity(Actors.Count);
        if (!_actorTransformStates.ContainsKey(actorId)) _actorTransformStates.Add(actorId, new());
        ActorTransformTracks.EnsureCapacity(Actors.Count);
        ActorPresentationOwners.EnsureCapacity(Actors.Count);
        ActorProtectionUntil.EnsureCapacity(Actors.Count);
        _ownedActorQueue.EnsureCapacity(Actors.Count);
        return Error.Ok;
    }

    /// <summary>
    /// Validates the kind range, finite offset, radians and ticks, non-negative ticks, and the
    /// Style and Rig payloads. If cue.Actor is null, defaultActor is used. The node stays null for
    /// unknown actors, and each case checks it as it needs.
    /// </summary>
    public Error ApplyCharacterCue(in CharacterCue cue, string defaultActor = "") {
        if ((int)cue.Kind > (int)CharacterCueKind.ClearOwned || !cue.Offset.IsFinite() || !float.IsFinite(cue.Radians)
                || !double.IsFinite(cue.Ticks) || cue.Ticks < 0
                || cue.Kind == CharacterCueKind.Style && cue.Style is null
                || cue.Kind == CharacterCueKind.Rig && cue.Rig is null) return Error.InvalidParameter;
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        var actor = cue.Actor ?? defaultActor;
        Actors.TryGetValue(actor, out var node);
        switch (cue.Kind) {
            case CharacterCueKind.Style: return ApplySpriteStyle(actor, cue.Style);
            case CharacterCueKind.Rig: return PlayRigAnimation(actor, cue.Rig);
            case CharacterCueKind.Offset:
                if (node is null) return Error.InvalidData;
                var offset = cue.Offset;
                // With Flag set, the X offset is mirrored for sprites using a mirrored transform.
                if (cue.Flag && (SpriteStates.GetValueOrDefault(actor)?.MirroredTransform ?? false)) offset.X = -offset.X;
                node.Position += offset;
                break;
            case CharacterCueKind.Face: return SetActorFacing(actor, cue.Radians);
            case CharacterCueKind.Turn:
                if (node is null) return Error.DoesNotExist;
                return SetActorFacing(actor, ActorHeadings.GetValueOrDefault(actor) + cue.Radians);
            case CharacterCueKind.Visible:
                if (node is null) return Error.DoesNotExist;
                // An actor that becomes visible is snapped and has physics interpolation reset, so
                // it is not drawn sliding from an old transform.
                if (cue.Flag && !node.Visible) { _presentationSnaps.Add(actor); node.ResetPhysicsInterpolation(); }
                // Showing a retired actor clears its retired mark and its animation state.
                if (cue.Flag && _stoppedVisualActors.Remove(actor)) AnimationStates.Remove(actor);
                node.Visible = cue.Flag;
                break;
            case CharacterCueKind.Retire:
                // Model motion for the actor stops even if the actor has no node.
                foreach (var view in _modelViews) if (view.Actor == actor && view.Node is ModelInstance running) running.StopMotion();
                if (node is null) return Error.DoesNotExist;
                node.Visible = false;
                _stoppedVisualActors.Add(actor);
                ActorTransformTracks.Remove(actor);
                ActorMotion.Remove(actor);
                ActorHeadingJobs.Remove(actor);
                AnimationStates.Remove(actor);
                FinishActorAnimation(actor, ActorAnimationEnd.Interrupted);
                // Rigged actors also play StopRig. An error from that returns after the other
                // state is already cleared.
                if (Rigs.ContainsKey(actor)) {
                    var writer = PlayRigAnimation(actor, StopRig);
                    if (writer != Error.Ok) return writer;
                }
                _presentationDirty = true;
                break;
            case CharacterCueKind.TransformTrack:
                var rateActor = cue.RateActor ?? actor;
                // The clip is looked up by cue.Target. An empty HeadingActor means no heading, and
                // the rate actor defaults to the cued actor.
                if (node is null || !TransformTracks.TryGetValue(cue.Target, out var clip) || cue.HeadingActor != "" && !Actors.ContainsKey(cue.HeadingActor) || !Actors.ContainsKey(rateActor))
                    return Error.InvalidData;
                // Fails unless PrepareActorPresentation ran for this actor.
                if (!_actorTransformStates.TryGetValue(actor, out var transform)) return Error.Unconfigured;
                transform.Track = cue.Target;
                transform.Elapsed = 0d;
                transform.Rate = ActorTimeScales.GetValueOrDefault(rateActor, 1f);
                transform.HeadingActor = cue.HeadingActor;
                ActorTransformTracks[actor] = transform;
                // The node is placed on the clip's first keyframe. Its rotation is pre-multiplied
                // by the heading actor's yaw about Up.
                node.Scale = Vector3.One * clip.Scales[0];
                node.Position = clip.Positions[0];
                node.Quaternion = (cue.HeadingActor == "" ? Quaternion.Identity : new Quaternion(Vector3.Up, ActorHeadings.GetValueOrDefault(cue.HeadingActor))) * clip.Rotations[0];
                _stoppedVisualActors.Remove(actor);
                _presentationSnaps.Add(actor);
                node.ResetPhysicsInterpolation();
                break;
            case CharacterCueKind.Owner:
                // Makes actor owned by cue.Target. It rejects self-ownership, then walks Target's
                // owner chain. For example, if B is owned by A, the cue "A owned by B" walks from
                // B to A and returns CyclicLink.
                if (node is null || !Actors.ContainsKey(cue.Target) || actor == cue.Target) return Error.InvalidParameter;
                for (var other = cue.Target; ActorPresentationOwners.TryGetValue(other, out var next);) {
                    if (next == actor) return Error.CyclicLink;
                    other = next;
                }
                ActorPresentationOwners[actor] = cue.Target;
                break;
            case CharacterCueKind.Protect:
                if (node is null) return Error.InvalidParameter;
                // ClearOwned skips an owned actor until ActorPresentationTick reaches this value.
                ActorProtectionUntil[actor] = ActorPresentationTick + cue.Ticks;
                break;
            case CharacterCueKind.ClearOwned:
                if (node is null) return Error.DoesNotExist;
                // The list serves as a breadth-first queue whose index chases its growing end. The
                // root actor is not retired. Each unprotected ward with a node is retired and then
                // queued so its own wards are reached. Protected wards are neither retired nor
                // walked through.
                _ownedActorQueue.Clear();
                _ownedActorQueue.Add(actor);
                for (var i = 0; i < _ownedActorQueue.Count; i++) {
                    var controller = _ownedActorQueue[i];
                    foreach (var owner in ActorPresentationOwners)
                        if (owner.Value == controller
                                && ActorProtectionUntil.GetValueOrDefault(owner.Key) <= ActorPresentationTick
                                && Actors.TryGetValue(owner.Key, out var ward)) {
                            var writer = ApplyCharacterCue(new CharacterCue { Kind = CharacterCueKind.Retire, Actor = owner.Key });
                            if (writer != Error.Ok) return writer;
                            _ownedActorQueue.Add(owner.Key);
                        }
                }
                break;
        }
        return Error.Ok;
    }

    /// <summary>
    /// Both actors need assigned assets. The first actor takes the second's asset before the second
    /// takes the first's, and a failure on the second leaves the first already changed.
    /// </summary>
    public Error ExchangeCharacterBanks(string first, string second) {
        if (!_assignedCharacterAssets.TryGetValue(first, out var alphabet)
                || !_assignedCharacterAssets.TryGetValue(second, out var forms))
            return Error.DoesNotExist;
        var error = SetCharacter(first, forms);
        return error != Error.Ok ? error : SetCharacter(second, alphabet);
    }

    /// <summary>
    /// Stores the requested visibility. Whether the sprite is actually shown also depends on the
    /// other flags in SpriteShown.
    /// </summary>
    public Error SetCharacterVisibility(string actor, bool visible) {
        if (!CharacterSprites.TryGetValue(actor, out var sprite) || !SpriteStates.TryGetValue(actor, out var state))
            return Error.DoesNotExist;
        state.Visible = visible;
        sprite.Visible = SpriteShown(actor, state);
        _presentationDirty = true;
        return Error.Ok;
    }

    /// <summary>
    /// Shown only when requested visible, not screen-drawn and without an active motion line. With
    /// a positive SpriteNearClip, the actor's depth in front of the camera (-Z in camera space)
    /// must also exceed that clip. For example, a clip of 0.5 hides an actor at local Z -0.3.
    /// </summary>
    private bool SpriteShown(string actor, SpritePresentationState state) =>
        state.Visible && !state.ScreenDrawn && !state.MotionLineActive
        && (SpriteNearClip <= 0 || -Camera.ToLocal(Actors[actor].GlobalPosition).Z > SpriteNearClip);

    public Error SetCharacterScreenDrawn(string actor, bool screenDrawn) {
        if (!CharacterSprites.TryGetValue(actor, out var sprite) || !SpriteStates.TryGetValue(actor, out var state))
            return Error.DoesNotExist;
        // An unchanged value returns early without marking presentation dirty.
        if (state.ScreenDrawn == screenDrawn) return Error.Ok;
        state.ScreenDrawn = screenDrawn;
        sprite.Visible = SpriteShown(actor, state);
        _presentationDirty = true;
        return Error.Ok;
    }

    public Error SetCharacter(string id, Dictionary definition, Dictionary images, string prefix = "") {
        if (!Actors.ContainsKey(id)) return Error.InvalidData;
        // Loads the asset at the presentation rate. On failure, the returned asset is disposed
        // before the error is passed on.
        var writer = CharacterAsset.Load(definition, images, PresentationHz, out var asset, prefix);
        if (writer != Error.Ok) {
            asset.Dispose();
            return writer;
        }
        return SetCharacter(id, asset);
    }
}
