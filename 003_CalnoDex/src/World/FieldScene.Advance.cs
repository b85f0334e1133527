using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace CalnoDex.World;

public partial class FieldScene
{
    /// <summary>
    /// Steps the presentation's own timed state by one tick; the host calls it once per physics
    /// frame. The presentation clock always advances. The actor clock stands still while a
    /// <see cref="PauseActorClock"/> pause runs, and with it every actor job and actor-clock wait.
    /// Jobs move first, then the command phases and waits read where they arrived, and the
    /// frame is marked for the next commit.
    /// </summary>
    public void AdvancePresentation()
    {
        // Jobs move from the logical poses, not the interpolated ones on screen.
        _presentation?.RestorePresentationPoses();
        PresentationTick++;
        // A pause of N ticks holds the actor clock for N calls, then it runs on.
        bool advanceActors = _actorPauseTicks == 0;
        if (advanceActors) ActorPresentationTick++;
        else _actorPauseTicks--;

        AdvanceCameraTracks();
        AdvanceCameraWave();
        AdvanceScreenFade();
        if (_picturesFront is not null) AdvanceScreenPictures();
        _echo?.Step();
        _filter?.Step();
        AdvanceFlipbooks();
        if (advanceActors)
        {
            AdvanceActorTravels();
            AdvanceActorHeadings();
            AdvanceActorRotations();
            foreach (var actor in ActorMotion.Keys.ToArray()) AdvanceActorMotion(actor, 1);
            GeometryTint?.Advance(ActorPresentationTick);
        }
        // The tint rewrites the materials' albedo, which the vertex-lit copies take over.
        SyncVertexLitMaterials();
        // A rig's clip has ended once its player stops outside a pose blend: the sequence starts
        // its next clip, or ends and releases its waits and any queued request.
        foreach (var id in RigSequences.Keys.ToArray())
            if (Rigs.TryGetValue(id, out var rig) && !rig.Player.IsPlaying() && !RigPoseTransitions.ContainsKey(id))
                AdvanceRigSequence(id);
        NotifyRigCompletions();
        // Walk phases start once the turn or glide before them has ended, and the command waits
        // complete against the state the jobs above left.
        AdvanceCommands();
        AdvanceCameraWaits(advanceActors);
        if (advanceActors) AdvanceActorConditions();
        AdvanceDialogues();
        AdvanceDialogueShapes();
        AdvanceSpriteRibbons(advanceActors);
        AdvanceModelFragments();
        PushBodies();
        PlaceActorShadows();
        _presentationDirty = true;
    }

    /// <summary>
    /// Moves each active camera track to this tick. A finished track's completion runs with false
    /// after its receipt is released, so the callback may start the next move on the same part.
    /// </summary>
    private void AdvanceCameraTracks()
    {
        for (int part = 0; part < CameraTracks.Length; part++)
        {
            ref var track = ref CameraTracks[part];
            if (!track.Active) continue;
            bool done;
            if (track.Kind == CameraTrackKind.Scalar)
            {
                float value = CameraScalar((CameraPart)part);
                done = track.Advance(ref value, PresentationTick);
                switch ((CameraPart)part)
                {
                    case CameraPart.Scale: CameraScale = value; break;
                    case CameraPart.Orbit: OrbitHeading = value; break;
                    case CameraPart.Pitch: OrbitPitch = value; break;
                    case CameraPart.Focal: Camera.Fov = value; break;
                    // The projection is the focal length over half the height, 1 / tan(fov / 2).
                    case CameraPart.Projection: Camera.Fov = Mathf.RadToDeg(2f * Mathf.Atan(1f / value)); break;
                    default:
                        CameraRoll = value;
                        CameraViewRotation = new Quaternion(Vector3.Back, CameraRoll);
                        break;
                }
            }
            else
            {
                bool eye = part == (int)CameraPart.Eye;
                // With a response the track moves the goal and the response brings the point after it.
                ref var point = ref eye
                    ? ref (EyeResponse.Enabled ? ref _cameraEyeGoal : ref CameraEye)
                    : ref (TargetResponse.Enabled ? ref _cameraTargetGoal : ref CameraTarget);
                var path = track.Path;
                var actor = path.Anchor is { } anchor && IsInstanceValid(anchor) ? anchor.GlobalPosition
                    : Actors.TryGetValue(path.Actor ?? "", out var subject) ? subject.Position : Vector3.Zero;
                done = track.Kind == CameraTrackKind.Motion
                    ? track.Advance(ref point, PresentationTick, PresentationHz)
                    : track.Advance(ref point, PresentationTick, eye ? CameraTarget : CameraEye, actor);
            }
            _cameraPoseDirty = true;
            if (!done || track.Receipt is not { } receipt) continue;
            var completed = track.Completed;
            track.Receipt = null;
            track.Completed = null;
            _cameraTrackWaits.Remove(receipt);
            completed?.Invoke(receipt, false);
        }
        // The follow camera with a response head is stepped here rather than in _PhysicsProcess;
        // a scripted camera's responses bring the shown points after the goals its tracks move.
        if (EyeResponse.Enabled && !EventControlledInput && !CameraScriptMode && PlayerId != "")
            UpdateFollowCamera(1f);
        else if (CameraScriptMode)
        {
            if (EyeResponse.Enabled) EyeResponse.Advance(ref CameraEye, _cameraEyeGoal);
            if (TargetResponse.Enabled) TargetResponse.Advance(ref CameraTarget, _cameraTargetGoal);
        }
    }

    /// <summary>
    /// Sways the eye and target along their axes: Cycles whole waves over the duration, each
    /// weighted by Amplitude and the envelope (Steady holds, Fall dies away, Rise grows, Swell
    /// grows and dies away). The offsets return to zero when the wave ends.
    /// </summary>
    private void AdvanceCameraWave()
    {
        if (!CameraWaving) return;
        var wave = CameraWave;
        wave.Elapsed++;
        float t = (float)wave.Elapsed / wave.Duration;
        float envelope = wave.Envelope switch
        {
            CameraShakeEnvelope.Fall => 1f - t,
            CameraShakeEnvelope.Rise => t,
            CameraShakeEnvelope.Swell => Mathf.Sin(Mathf.Pi * t),
            _ => 1f
        };
        float weight = wave.Elapsed >= wave.Duration ? 0f
            : wave.Amplitude * envelope * Mathf.Sin(Mathf.Tau * wave.Cycles * t);
        CameraShakeOffset = wave.EyeAxes * weight;
        CameraShakeTargetOffset = wave.TargetAxes * weight;
        CameraWave = wave;
        _cameraPoseDirty = true;
    }

    /// <summary>
    /// Moves each point-to-point travel along its line to this actor tick, lifted by its jump arc
    /// (Arc at the halfway tick) or set on its walk surface, and ends it as Arrived on its last
    /// tick. Follow and approach jobs are not moved here.
    /// </summary>
    private void AdvanceActorTravels()
    {
        // A completion may start a new travel, so the jobs are copied before any finishes.
        foreach (var travel in ActorJobs.Values.ToArray())
        {
            if (travel.Follow != null || travel.Approach || !Actors.TryGetValue(travel.Actor, out var actor)) continue;
            float t = Math.Min(1f, (ActorPresentationTick - travel.Tick) / (float)Math.Max(1, travel.Ticks));
            var position = travel.Start.Lerp(travel.End, t);
            position.Y += 4f * travel.Arc * t * (1f - t);
            int layer = ActorWalkmeshes.GetValueOrDefault(travel.Actor);
            if (travel.FollowSurface && (uint)layer < (uint)WalkmeshLayers.Length
                && SurfacePosition(position, travel.Triangle, WalkmeshLayers[layer]) is { Ok: true } floor)
            {
                position.Y = floor.Position.Y;
                travel.Triangle = floor.Triangle;
            }
            actor.Position = position;
            if (t >= 1f) FinishActorTravel(travel, ActorTravelEnd.Arrived);
        }
    }

    /// <summary>
    /// Turns each interpolating heading job to this actor tick and drops it on its last tick.
    /// Tracking jobs are not turned here.
    /// </summary>
    private void AdvanceActorHeadings()
    {
        foreach (var (actor, job) in ActorHeadingJobs)
        {
            if (job.Tracking) continue;
            float t = Math.Min(1f, (ActorPresentationTick - job.Tick) / (float)Math.Max(1, job.Ticks));
            UpdateCharacterDirection(actor, false, Mathf.Lerp(job.Start, job.End, t));
            if (t >= 1f) ActorHeadingJobs.Remove(actor);
        }
    }

    /// <summary>Swings each door rotation to this actor tick and finishes it on its last tick.</summary>
    private void AdvanceActorRotations()
    {
        foreach (var (actor, rotation) in ActorRotations.ToArray())
        {
            if (!Actors.TryGetValue(actor, out var node)) continue;
            float t = Math.Min(1f, (ActorPresentationTick - rotation.Tick) / (float)Math.Max(1, rotation.Ticks));
            node.Rotation = node.Rotation with { Y = Mathf.Lerp(rotation.Start, rotation.End, t) };
            if (t >= 1f) FinishActorRotation(actor, rotation, ActorRotationEnd.Finished);
        }
    }

    /// <summary>
    /// Counts down each dialogue's pause, otherwise reveals its text; once the page is shown, an
    /// auto-close count (or a settling confirmation's) runs down and closes it.
    /// </summary>
    private void AdvanceDialogues()
    {
        _advancingDialogues = true;
        try
        {
            foreach (var (actor, dialogue) in Dialogues)
            {
                if (dialogue.Pause > 0) { dialogue.Pause--; continue; }
                if (dialogue.AwaitingConfirm) continue;
                if (dialogue.HasRevealWork) { dialogue.AdvanceReveal(); continue; }
                if (dialogue.AutoClose > 0 ? --dialogue.AutoClose == 0 : dialogue.ConfirmSettling)
                    CloseDialogue(actor);
            }
        }
        finally { _advancingDialogues = false; }
        NotifyDialogueCompletions();
    }
}
