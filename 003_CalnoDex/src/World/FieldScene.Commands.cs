/*
 * Turns scripted field commands into actor, camera, screen-effect and picture changes, then
 * advances that work one presentation tick at a time. Present handles each command once. It starts
 * motion at once or stores it in per-actor walk, route and shape tables and in wait lists that
 * hold the caller's receipt and completion callback. AdvanceCommands must run every tick: it moves
 * walks through their phases, steps routes and shape tweens, and calls each wait's callback once
 * its condition holds. CancelCommand removes a cancelled receipt's pending waits so their
 * callbacks never run.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using CalnoDex.Flow;
using CalnoDex.Data;
using Array = Godot.Collections.Array;
using StringMap =
	Godot.Collections.Dictionary<Godot.StringName, Godot.Variant>;

namespace CalnoDex.World;

/// <summary>
/// Prepared field floor, actors, pictures, cameras, and deterministic script
/// timing. Authored movement and camera constants are ticks and are
/// scaled here by measured execution cadence.
/// </summary>
public partial class FieldScene
{
	/// <summary>
	/// Returns Ok for commands it accepts and DoesNotExist for a missing actor, rig or clip. For
	/// the four wait commands, and for awaited fade-outs, `done` is stored and called later from
	/// AdvanceCommands. ActorWait on a missing actor calls it before returning.
	/// </summary>
	public Error Present(in PresentationReceipt receipt, FieldCommand command,
		Action<PresentationReceipt> done)
	{
		// Authored frames become presentation ticks: with PresentationHz 60 and FrameRate 30 each
		// frame lasts 2 ticks. A FrameRate of zero or less gives 1 tick per frame.
		float ticksPerFrame =
			(float)(PresentationHz /
				(command.FrameRate > 0 ? command.FrameRate : PresentationHz));

		switch (command)
		{
			case ActorPlace place:
				return SetActorPosition(place.Actor, place.Position);
			case ActorFace face:
			{
				if (!Actors.ContainsKey(face.Actor))
					return Error.DoesNotExist;
				// Any heading job still running is dropped so it cannot turn the actor away from
				// the new heading. The heading is wrapped into [-π, π].
				ActorHeadingJobs.Remove(face.Actor);
				UpdateCharacterDirection(face.Actor, false,
					Mathf.Wrap(face.Heading, -Mathf.Pi, Mathf.Pi));
				return Error.Ok;
			}
			case ActorTurn turn:
				// An explicit frame count fixes the turn's length. Without one, Turn derives the
				// length from the angle to cover and FramesPerTurn.
				if (turn.Frames is float frames)
				{
					if (!Actors.ContainsKey(turn.Actor))
						return Error.DoesNotExist;
					PrepareActorAim(turn.Actor);
					return TurnActor(turn.Actor, turn.Heading,
						Ticks(frames, ticksPerFrame), turn.Direction);
				}
				return Turn(turn.Actor, turn.Heading, turn.Direction,
					turn.FramesPerTurn, ticksPerFrame);
			case ActorGlide glide:
				if (!Actors.ContainsKey(glide.Actor))
					return Error.DoesNotExist;
				// A glide replaces any pending walk or route, so AdvanceCommands cannot start a
				// later walk phase on top of it.
				_walks.Remove(glide.Actor);
				_routes.Remove(glide.Actor);
				return Glide(glide.Actor,
					Destination(glide.Actor, glide.Destination, glide.Relative,
						ticksPerFrame),
					glide.FramesPerUnit, ticksPerFrame);
			case ActorWalkTo walk:
			{
				if (!Actors.TryGetValue(walk.Actor, out Node3D actor))
					return Error.DoesNotExist;
				_routes.Remove(walk.Actor);
				var plan = new ActorWalk
				{
					Destination = Destination(walk.Actor, walk.Destination,
						walk.Relative, ticksPerFrame),
					Heading = walk.Heading,
					FramesPerUnit = walk.FramesPerUnit,
					FramesPerTurn = walk.FramesPerTurn,
					TicksPerFrame = ticksPerFrame
				};
				Vector3 delta = plan.Destination - actor.Position;
				// With both rates zero the walk is instant. The actor faces the requested heading,
				// or else the direction of travel, or else keeps its current heading when it stays
				// in place. Then it is placed at the destination.
				if (plan.FramesPerUnit == 0f && plan.FramesPerTurn == 0f)
				{
					_walks.Remove(walk.Actor);
					StopActor(walk.Actor);
					ActorHeadingJobs.Remove(walk.Actor);
					UpdateCharacterDirection(walk.Actor, false,
						Mathf.Wrap(walk.Heading ??
							(new Vector2(delta.X, delta.Z).LengthSquared() > 0f
								? Mathf.Atan2(delta.X, delta.Z)
								: ActorHeadings.GetValueOrDefault(walk.Actor)),
							-Mathf.Pi, Mathf.Pi));
					return SetActorPosition(walk.Actor, plan.Destination);
				}
				// Phase 1 means the actor is turning toward the destination. AdvanceCommands
				// starts the glide once no heading job remains. With no horizontal distance no
				// turn is started, so the glide begins on the next advance.
				_walks[walk.Actor] = plan;
				plan.Phase = 1;
				return new Vector2(delta.X, delta.Z).LengthSquared() > 0f
					? Turn(walk.Actor, Mathf.Atan2(delta.X, delta.Z),
						0, plan.FramesPerTurn, plan.TicksPerFrame)
					: Error.Ok;
			}
			case ActorClip clip:
			{
				string actor = clip.Actor;
				if (!Rigs.TryGetValue(actor, out RigInstance rig))
					return Error.DoesNotExist;
				if (!rig.Player.HasAnimation(clip.Clip))
					return Error.DoesNotExist;
				Animation animation = rig.Player.GetAnimation(clip.Clip);
				if (!_authoredLoops.TryGetValue(animation, out bool authored))
					_authoredLoops[animation] = authored =
						animation.LoopMode != Animation.LoopModeEnum.None;
				// `??` binds tighter than `?:`, so an explicit Loop value wins. When Loop is
				// unset, the clip's authored loop mode, cached the first time the clip is seen,
				// decides.
				int loop = clip.Loop ?? authored ? 1 : 0;
				var commandKey =
					(actor, clip.Clip, loop, clip.BlendSeconds, clip.StartSeconds);
				// Specs are cached per actor, clip, loop, blend and start. This prepares each
				// distinct combination once, and a failed preparation is not cached.
				if (!_commandClips.TryGetValue(commandKey, out RigAnimation spec))
				{
					spec = new RigAnimation
					{
						Clips = [clip.Clip],
						Loop = loop == 1,
						BlendTicks = (float)(clip.BlendSeconds * PresentationHz),
						StartSeconds = clip.StartSeconds
					};
					Error prepared = PrepareRigAnimation(actor, spec);
					if (prepared != Error.Ok)
						return prepared;
					_commandClips[commandKey] = spec;
				}
				return clip.Queue
					? QueueRigAnimation(actor, spec)
					: PlayRigAnimation(actor, spec, default);
			}
			case ActorRouteTo route:
			{
				if (!Actors.ContainsKey(route.Actor))
					return Error.DoesNotExist;
				// Pace is distance per tick: a speed of 1 per frame at 2 ticks per frame gives 0.5
				// per tick.
				var plan = new ActorRoute
				{
					Pace = route.Speed / ticksPerFrame
				};
				plan.Points.AddRange(route.Points);
				_walks.Remove(route.Actor);
				StopActor(route.Actor);
				// An empty point list clears any route the actor had. Either way, walks and
				// current travel are stopped.
				if (plan.Points.Count == 0)
					_routes.Remove(route.Actor);
				else
					_routes[route.Actor] = plan;
				return Error.Ok;
			}
			case ActorReshape reshape:
			{
				if (!Actors.ContainsKey(reshape.Actor))
					return Error.DoesNotExist;
				ActorShape shape = Shape(reshape.Actor);
				if (reshape.Angles is Vector3 target)
				{
					shape.AnglesFrom = shape.Angles;
					// A relative reshape adds the target to the current angles. The tween always
					// starts from the current angles.
					shape.AnglesTo = target +
						(reshape.Relative ? shape.Angles : Vector3.Zero);
					Vector3 delta = shape.AnglesTo - shape.AnglesFrom;
					Vector3 size = delta.Abs();
					shape.AnglesTick = 0;
					// Duration follows the largest single-axis change. A change of π/2 with
					// FramesPerTurn 40 is 10 frames before conversion to ticks. Zero ticks applies
					// the angles at once.
					shape.AnglesTicks = reshape.FramesPerTurn <= 0f ? 0 :
						Ticks(Math.Max(size.X,
							Math.Max(size.Y, size.Z)) / Mathf.Tau *
								reshape.FramesPerTurn, ticksPerFrame);
					if (shape.AnglesTicks == 0)
						shape.Angles = shape.AnglesTo;
				}
				if (reshape.Scale is Vector3 scale)
				{
					shape.ScaleFrom = shape.Scale;
					shape.ScaleTo = scale;
					shape.ScaleTick = 0;
					// Scale time is Frames times ticks per frame, rounded. It ignores angle size,
					// and zero applies the scale at once.
					shape.ScaleTicks = (int)Math.Round(
						reshape.Frames * ticksPerFrame);
					if (shape.ScaleTicks == 0)
						shape.Scale = shape.ScaleTo;
				}
				return SetActorBody(reshape.Actor, shape.Body);
			}
			case ActorSway sway:
			{
				if (!Actors.ContainsKey(sway.Actor))
					return Error.DoesNotExist;
				ActorShape shape = Shape(sway.Actor);
				// Resetting the counters restarts the sway from rest. One sway step is taken every
				// ticksPerFrame ticks.
				shape.SwayPeriod = sway.Period;
				shape.SwayCount = 0; shape.SwayFalling = false;
				shape.SwayTicksPerStep = ticksPerFrame; shape.SwayTicks = 0f;
				return SetActorBody(sway.Actor, shape.Body);
			}
			case ActorRimCommand rim:
				return Actors.ContainsKey(rim.Actor) ? SetActorRim(rim.Actor,
					rim.Offset, rim.Push, rim.Tint) : Error.DoesNotExist;
			case ActorWait wait:
			{
				if (!Actors.ContainsKey(wait.Actor))
				{
					done(receipt);
					return Error.Ok;
				}
				_activityWaits.Add((receipt, wait.Actor,
					wait.Activity, done));
				return Error.Ok;
			}
			case CameraStage stage:
				return SetCameraPoint(stage.Part, true, stage.Position);
			case CameraSnap snap:
				SetCameraScriptMode(true);
				return SnapCamera(snap.Part, CameraPoints[(int)snap.Part].End);
			case CameraGuide target:
			{
				CameraPath path = target.Path switch
				{
					CameraPathKind.ActorFromStart or CameraPathKind.ActorReverse =>
						new CameraPath(target.Path, default,
							ScriptCurve(target.HeadingEase),
							ScriptCurve(target.DistanceEase),
							ScriptCurve(target.HeightEase),
							target.Direction, target.Turn, target.DistanceScale,
							target.EndHeight, ""),
					CameraPathKind.Actor =>
						new CameraPath(CameraPathKind.Actor, default,
							default, default, default, 0, 0f, 1f, 0f,
							target.Actor, target.Anchor, target.Offset),
					_ => new CameraPath(target.Path, default, default,
						default, default, 0, 0f, 1f, 0f, "")
				};
				// An actor-follow path whose actor is absent is accepted but ignored, and camera
				// script mode is left unchanged.
				if (path.Kind == CameraPathKind.Actor &&
					!Actors.ContainsKey(target.Actor))
					return Error.Ok;
				SetCameraScriptMode(true);
				return GuideCamera(target.Part,
					CameraPoints[(int)target.Part].End,
					Ticks(Math.Max(1f, target.Frames), ticksPerFrame),
					ScriptCurve(target.Ease), path);
			}
			case CameraStillWait stillWait:
				_cameraStillWaits.Add((receipt, stillWait.Mask, done));
				return Error.Ok;
			case CameraRollTo roll:
			{
				// The change is first put in [0, τ) and then taken the short way unless Direction
				// forces it. From 0.1 to 6.2 the raw change of 6.1 exceeds π, so the roll goes
				// about 0.18 backward.
				float change = Mathf.PosMod(roll.Angle - CameraRoll,
					Mathf.Tau);
				if (roll.Direction < 0 ||
					(roll.Direction == 0 && change > Mathf.Pi))
					change -= Mathf.Tau;
				return SetCameraScalar(CameraPart.Roll,
					CameraRoll + change,
					Ticks(roll.Frames, ticksPerFrame),
					false, default, null, ScriptCurve(roll.Ease));
			}
			case CameraProjectionTo projection:
				// Projection changes last at least one tick, even when Frames is zero.
				return SetCameraScalar(CameraPart.Projection,
					projection.Value,
					Math.Max(1, Ticks(projection.Frames, ticksPerFrame)),
					false, default, null, ScriptCurve(projection.Ease));
			case CameraShake shake:
				return ShakeCameraWave(shake.Cycles, shake.Amplitude,
					shake.EyeAxes, shake.TargetAxes,
					shake.Envelope, Ticks(shake.Frames, ticksPerFrame));
			case CameraAnchorTo anchor:
				// An absent actor clears the anchor instead of failing.
				return SetCameraAnchor(Actors.ContainsKey(anchor.Actor)
					? anchor.Actor : "");
			case CameraMomentumOf momentum:
				SetCameraMomentum(momentum.Eye, momentum.Target);
				return Error.Ok;
			case CameraStop:
				StopCameraPoints();
				return Error.Ok;
			case CameraCurveSet curve:
				// Only the low two bits choose the slot, so slots 0 to 3 are addressed and slot 5
				// writes slot 1.
				CameraCurves[curve.Slot & 3] = new CameraEase(curve.Shape, curve.Power);
				return Error.Ok;
			case ScreenFade fade:
				// The signed rate per tick rises for a fade out and falls for a fade in. Only an
				// awaited fade out registers a wait.
				SetScreenFade(fade.Mode, ScreenFadeLevel,
					(fade.Out ? 1 : -1) * fade.Rate /
					ticksPerFrame);
				if (command.Awaited && fade.Out)
					_fadeWaits.Add((receipt, done));
				return Error.Ok;
			case ScreenBlank blank:
				SetScreenBlank(blank.Blank);
				return Error.Ok;
			case ScreenFadeWait:
				_fadeWaits.Add((receipt, done));
				return Error.Ok;
			case ScreenEchoCommand echo:
			{
				ScreenEcho screen = Echo();
				CameraEase ease = ScriptCurve(echo.Ease);
				int ticks = Ticks(echo.Frames, ticksPerFrame);
				// The order matters here. A reset clears first. A preset applies tint and offset
				// at once with zero ticks. Otherwise scale, tint and offset ease over the
				// command's ticks, after the enable state and blend are set.
				if (echo.Reset)
					screen.Clear();
				if (echo.Preset)
				{
					screen.Enable(true, false);
					screen.Ease(scale: null, tint: echo.Tint, offset: echo.Offset,
						ease: ease, ticks: 0);
				}
				if (echo.Enabled is bool enable)
					screen.Enable(enable, true,
						Ticks(echo.StopFrames, ticksPerFrame));
				if (echo.Blend is ScreenEchoBlend blend)
					screen.Blend(blend);
				if (!echo.Preset)
					screen.Ease(scale: echo.Scale, tint: echo.Tint,
						offset: echo.Offset, ease: ease, ticks: ticks);
				if (echo.Trail is bool trail)
					screen.Source(trail);
				if (echo.Depth is float depth)
					screen.Depth(depth);
				if (echo.Turn is float turn)
					screen.Turn(turn, ease, ticks);
				return Error.Ok;
			}
			case ScreenWarp warp:
			{
				ScreenFilter filter = Filter(5);
				// With UnlessBusy, a warp already in progress is left running and the new one is
				// dropped.
				if (filter.Warping && warp.UnlessBusy)
					return Error.Ok;
				filter.Warp(warp.Scale, warp.Falloff,
					ScriptCurve(warp.Ease), Ticks(warp.Frames, ticksPerFrame));
				return Error.Ok;
			}
			case ScreenScanlines lines:
				Filter(5).Scanlines(lines.Amount,
					Ticks(lines.PeriodFrames, ticksPerFrame));
				return Error.Ok;
			case ScreenGlowTo glow:
				Glow().Depth = glow.Depth;
				return Error.Ok;
			case ScreenFiltersOff:
				_filter?.Clear();
				if (_glow != null)
					_glow.Depth = 0f;
				return Error.Ok;
			case PictureSet set:
				// Layers above 2 are clamped to 2.
				return SetScreenPicture(Math.Min(set.Layer, 2), set.Blend,
					set.Position, set.Scale, set.Brightness, set.Behind, set.Rows);
			case PictureEase ease:
				return EaseScreenPicture(Math.Min(ease.Layer, 2),
					ease.Position, ease.Scale, ease.Brightness,
					ScriptCurve(ease.Ease), Ticks(ease.Frames, ticksPerFrame));
			case PictureWait:
				_pictureWaits.Add((receipt, done));
				return Error.Ok;
			case PictureClear:
				ClearScreenPictures();
				return Error.Ok;
			default:
				return Error.Unavailable;
		}
	}

	/// <summary>
	/// Direction 0 takes the shorter way, a negative direction always turns negatively, and a
	/// positive one always turns positively. Duration is the fraction of a full turn times
	/// framesPerTurn, and the sign of the change is passed as the turn direction.
	/// </summary>
	private Error Turn(string actor, float heading, int direction,
		float framesPerTurn, float ticksPerFrame)
	{
		if (!Actors.ContainsKey(actor))
			return Error.DoesNotExist;
		PrepareActorAim(actor);
		float current = ActorHeadings.GetValueOrDefault(actor);
		float delta = Mathf.PosMod(heading - current, Mathf.Tau);
		if (direction < 0 || (direction == 0 && delta > Mathf.Pi))
			delta -= Mathf.Tau;
		return TurnActor(actor, heading,
			Ticks(Math.Abs(delta) / Mathf.Tau * framesPerTurn,
				ticksPerFrame), Math.Sign(delta));
	}

	private Error Glide(string actor, Vector3 destination, float framesPerUnit,
		float ticksPerFrame)
	{
		if (!Actors.TryGetValue(actor, out Node3D node))
			return Error.DoesNotExist;
		int ticks = Ticks(
			node.Position.DistanceTo(destination) * framesPerUnit,
			ticksPerFrame);
		// When the move rounds to no ticks, as at zero distance or zero FramesPerUnit, the actor
		// is placed directly.
		if (ticks <= 0)
			return SetActorPosition(actor, destination);
		PrepareActorTravel(actor);
		return TravelActor(actor, new ActorTravelOptions(destination,
			Ticks: ticks));
	}

	/// <summary>
	/// A relative destination is an offset from where the actor stands when the command runs; an
	/// absolute one is used as given. The frame rate only times the move that follows.
	/// </summary>
	private Vector3 Destination(string actor, Vector3 destination, bool relative, float ticksPerFrame) =>
		relative && Actors.TryGetValue(actor, out Node3D node) ? node.Position + destination : destination;

	private void AdvanceCommands()
	{
		// Entries are removed while the table is being enumerated. The phase checks below run in
		// sequence, so a walk can pass through more than one phase in one call when the job it
		// waits on is already absent.
		foreach (var (actor, walk) in _walks)
		{
			if (!Actors.ContainsKey(actor))
			{
				_walks.Remove(actor);
				continue;
			}
			if (walk.Phase == 1 && !ActorHeadingJobs.ContainsKey(actor))
			{
				walk.Phase = 2;
				Glide(actor, walk.Destination, walk.FramesPerUnit, walk.TicksPerFrame);
			}
			// Phase 3 starts after the glide's travel job ends. It turns to the final heading, if
			// one was given, the short way.
			if (walk.Phase == 2 && !ActorJobs.ContainsKey(actor))
			{
				walk.Phase = 3;
				if (walk.Heading is float heading)
					Turn(actor, heading, 0, walk.FramesPerTurn,
						walk.TicksPerFrame);
			}
			if (walk.Phase == 3 && !ActorHeadingJobs.ContainsKey(actor))
				_walks.Remove(actor);
		}

		foreach (var (actor, route) in _routes)
		{
			if (!Actors.TryGetValue(actor, out Node3D node))
			{
				_routes.Remove(actor);
				continue;
			}
			Vector3 delta = route.Points[0] - node.Position;
			float distance = new Vector2(delta.X, delta.Z).Length();
			// The actor is turned toward the next point only while it is more than an eighteenth
			// of a tick's pace away horizontally.
			if (distance > route.Pace / 18f)
				UpdateCharacterDirection(actor, false,
					Mathf.Atan2(delta.X, delta.Z));
			// Distance is horizontal only. A point within one pace is reached exactly and removed,
			// and the route ends when no points remain. With Pace 0.5 and 1.2 left, two steps
			// leave 0.2, and the next tick snaps.
			if (distance <= route.Pace)
			{
				node.Position = route.Points[0];
				route.Points.RemoveAt(0);
				if (route.Points.Count == 0)
					_routes.Remove(actor);
			}
			else
			{
				// The step divides the full 3D offset by the horizontal distance, so any height
				// difference is applied in proportion.
				node.Position += delta / distance * route.Pace;
			}
			_presentationDirty = true;
		}

		foreach (var (actor, shape) in _shapes)
		{
			if (!Actors.ContainsKey(actor))
			{
				_shapes.Remove(actor);
				continue;
			}
			bool changed = false;
			// The tick is incremented before the division, so the last step lands exactly on the
			// target value.
			if (shape.AnglesTick < shape.AnglesTicks)
			{
				shape.Angles = shape.AnglesFrom.Lerp(shape.AnglesTo,
					(float)++shape.AnglesTick / shape.AnglesTicks);
				changed = true;
			}
			if (shape.ScaleTick < shape.ScaleTicks)
			{
				shape.Scale = shape.ScaleFrom.Lerp(shape.ScaleTo,
					(float)++shape.ScaleTick / shape.ScaleTicks);
				changed = true;
			}
			// The sway count climbs from 0 to SwayPeriod, then falls back to 0, and repeats.
			// Subtracting the step length keeps leftover ticks when the step length is fractional.
			if (shape.SwayPeriod != 0 &&
				(shape.SwayTicks += 1f) >= shape.SwayTicksPerStep)
			{
				shape.SwayTicks -= shape.SwayTicksPerStep;
				changed = true;
				if (!shape.SwayFalling)
				{
					if (++shape.SwayCount >= shape.SwayPeriod)
					{
						shape.SwayCount = shape.SwayPeriod;
						shape.SwayFalling = true;
					}
				}
				else if (--shape.SwayCount <= 0)
				{
					shape.SwayCount = 0;
					shape.SwayFalling = false;
				}
			}
			else if (shape.SwayPeriod == 0 && shape.SwayCount != 0)
			{
				shape.SwayCount = 0;
				changed = true;
			}
			if (changed)
				SetActorBody(actor, shape.Body);
		}

		// Each wait is removed before its callback runs, and the index steps back so that the next
		// entry is not skipped.
		for (int i = 0; i < _fadeWaits.Count; i++)
		{
			var wait = _fadeWaits[i];
			if (!ScreenFading)
			{
				_fadeWaits.RemoveAt(i--);
				wait.Done(wait.Receipt);
			}
		}

		for (int i = 0; i < _pictureWaits.Count; i++)
		{
			var wait = _pictureWaits[i];
			if (ScreenPicturesIdle)
			{
				_pictureWaits.RemoveAt(i--);
				wait.Done(wait.Receipt);
			}
		}

		for (int i = 0; i < _cameraStillWaits.Count; i++)
		{
			var wait = _cameraStillWaits[i];
			if ((CameraStill & wait.Mask) == wait.Mask)
			{
				_cameraStillWaits.RemoveAt(i--);
				wait.Done(wait.Receipt);
			}
		}

		for (int i = 0; i < _activityWaits.Count; i++)
		{
			var wait = _activityWaits[i];
			// An activity wait ends when the actor is gone or when none of the awaited activity
			// bits are still set.
			if (!Actors.ContainsKey(wait.Actor) ||
				(Activity(wait.Actor) & wait.Activity) == 0)
			{
				_activityWaits.RemoveAt(i--);
				wait.Done(wait.Receipt);
			}
		}
	}

	/// <summary>Executor-held cover bits for script camera motion waits.</summary>
	public int CameraStill =>
		(!CameraTracks[(int)CameraAxis.Yaw].Active ? 1 : 0) |
		(CameraTracks[(int)CameraAxis.YawTarget].Active ? 0 : 2) |
		(CameraTracks[(int)CameraPart.Roll].Active ? 0 : 4) |
		(CameraTracks[(int)CameraPart.Projection].Active ? 0 : 8) | 112 |
		(CameraWaving ? 0 : 128);
	/// <summary>Drops checkpoint-time waits for a cancelled command receipt.</summary>
	public void CancelCommand(in PresentationReceipt receipt)
	{
		// All matching waits are removed, so a receipt registered more than once is fully cleared.
		// Backward loops keep indices valid as entries are removed.
		for (int i = _cameraStillWaits.Count; i-- > 0;)
			if (_cameraStillWaits[i].Receipt.Equals(receipt))
				_cameraStillWaits.RemoveAt(i);
		// An `in` parameter cannot be captured by a lambda, so a local copy is used in the
		// predicates.
		PresentationReceipt dropped = receipt;
		_fadeWaits.RemoveAll(wait => wait.Receipt.Equals(dropped));
		_pictureWaits.RemoveAll(wait => wait.Receipt.Equals(dropped));
		for (int i = _activityWaits.Count; i-- > 0;)
			if (_activityWaits[i].Receipt.Equals(receipt))
				_activityWaits.RemoveAt(i);
	}
}
