/*
 * Manages per-actor animation rigs: it checks, installs, plays and queues clip requests, drives
 * per-node tracks, copies poses between rigs, and keeps a fixed pool of completion receipts that
 * are linked per rig. Most entry points that change motion first call RestorePresentationPoses and
 * set _presentationDirty, so later edits act on data poses and are shown again afterwards.
 * FinishRigWaits only queues completions into _rigCompletions; NotifyRigCompletions runs them
 * later and guards against reentry. The same class part also handles door rotations with receipts,
 * tinted rim copies of meshes, rig tint, and screen background, fade and blank state. Failures
 * come back as Godot Error values; only PrepareRigWaits throws.
 */
using System;
using System.Collections.Generic;
using Godot;
using CalnoDex.Display;
using CalnoDex.Flow;

namespace CalnoDex.World;

public partial class FieldScene : Node3D
{
	/// <summary>
	/// Slot must lie in 0..31 and capacity in 2..1024. A RigRibbon is created and parented lazily
	/// the first time its slot is used, and is reused on later calls.
	/// </summary>
	public Error PrepareRigRibbon(
		string actor,
		int slot,
		int capacity,
		out RigRibbon ribbon)
	{
		// Cleared first so that every failure path leaves the out value null.
		ribbon = null;
		if (slot < 0 || slot >= 32 || capacity is < 2 or > 1024)
			return Error.InvalidParameter;
		if (!Rigs.TryGetValue(actor, out var rig)) return Error.DoesNotExist;
		// Resize pads with nulls. For example, Length 2 and slot 5 gives Length 6, with slots 2..5
		// null until they are used.
		if (slot >= rig.Ribbons.Length)
			Array.Resize(ref rig.Ribbons, slot + 1);
		var node = rig.Ribbons[slot];
		if (node is null)
		{
			node = new RigRibbon();
			rig.AddChild(node);
			rig.Ribbons[slot] = node;
		}
		// If Prepare fails, the new node stays attached and stored in the slot, but ribbon stays
		// null.
		var error = node.Prepare(capacity);
		if (error is Error.Ok) ribbon = node;
		return error;
	}

	/// <summary>
	/// Enabling grounds the actor before setting the flag, so a GroundActor failure leaves
	/// FollowTerrain unchanged. Disabling never calls GroundActor.
	/// </summary>
	public Error SetRigTerrainFollowing(string actor, bool enabled)
	{
		if (!Rigs.TryGetValue(actor, out var rig)) return Error.DoesNotExist;
		if (enabled)
		{
			var error = GroundActor(actor);
			if (error is not Error.Ok) return error;
		}
		rig.FollowTerrain = enabled;
		return Error.Ok;
	}

	public Error SetRigVisibility(string actor, bool visible)
	{
		if (!Rigs.TryGetValue(actor, out var rig)) return Error.DoesNotExist;
		rig.Visible = visible;
		return Error.Ok;
	}

	public Error SetRigPartVisibility(string actor, string name, bool visible)
	{
		// Only an anchor that is a GeometryInstance3D and still valid can be toggled; anything
		// else reports DoesNotExist.
		if (!Rigs.TryGetValue(actor, out var rig)
			|| !rig.Anchors.TryGetValue(name, out var node) || node is not GeometryInstance3D part
			|| !GodotObject.IsInstanceValid(part))
			return Error.DoesNotExist;
		part.Visible = visible;
		return Error.Ok;
	}

	/// <summary>
	/// Copying an actor onto itself reports DoesNotExist. Every running motion on the target is
	/// torn down before any transform is copied.
	/// </summary>
	public Error CopyRigPose(string actor, string source)
	{
		if (actor == source
			|| !Rigs.TryGetValue(actor, out var target)
			|| !Rigs.TryGetValue(source, out var value)
			|| !Actors.TryGetValue(actor, out var node)
			|| !Actors.TryGetValue(source, out var other))
			return Error.DoesNotExist;
		// Copying IDs from different banks or hierarchies would leave foreign node references.
		if (target.Bank != value.Bank
			|| node.GetParent() != other.GetParent())
			return Error.InvalidData;
		// The source is still visible at its current pose. Capture its destination before moving it.
		_presentation?.RestorePresentationPoses();
		_presentationDirty = true;
		RigPoseTransitions.Remove(actor);
		RigSequences.Remove(actor);
		RigRootMotion.Remove(actor);
		// These Interrupted completions are queued here and run at NotifyRigCompletions below. If
		// the copy fails, they wait for a later notify.
		FinishRigWaits(actor, null, RigAnimationEnd.Interrupted);
		target.Sequence.BlendRemaining = 0f;
		target.Player.Stop();
		target.NodeTracks.Clear();
		// A structural mismatch returns here with motion already cleared; transforms copied before
		// the mismatch stay applied.
		if (!CopyNodePose(target, value)) return Error.InvalidData;
		node.Transform = other.Transform;
		// A source with no recorded heading gives the default of 0.
		ActorHeadings[actor] = ActorHeadings.GetValueOrDefault(source);
		// Records the actor and every actor nested under it in _presentationSnaps.
		foreach (var entry in Actors)
			if (entry.Value == node || node.IsAncestorOf(entry.Value))
				_presentationSnaps.Add(entry.Key);
		NotifyRigCompletions();
		return Error.Ok;
	}

	/// <summary>
	/// Walks both trees in step and pairs children by index. Every level must have the same child
	/// count and the same Node3D-ness. Nodes that are not Node3D are still walked but carry no
	/// transform. Returns false at the first mismatch.
	/// </summary>
	private static bool CopyNodePose(Node target, Node source)
	{
		var count = target.GetChildCount();
		if (count != source.GetChildCount() || (target is Node3D) != (source is Node3D))
			return false;
		if (target is Node3D output && source is Node3D input)
			output.Transform = input.Transform;
		for (var i = 0; i < count; i++)
			if (!CopyNodePose(target.GetChild(i), source.GetChild(i)))
				return false;
		return true;
	}

	public Error StartRigNodeTrack(string actor, in RigNodeTrackRequest request)
	{
		// The order must fall inside the enum range Xyz..Zyx, Steps and Period must be at least 1,
		// and Quantum must be finite and non-negative.
		if (request.Channel is not (RigNodeChannel.Position or RigNodeChannel.Rotation or RigNodeChannel.Scale)
			|| request.Curve is not (RigNodeCurve.Linear or RigNodeCurve.Accelerate or RigNodeCurve.Decelerate)
			|| request.Order is < EulerOrder.Xyz or > EulerOrder.Zyx
			|| request.Steps < 1 || request.Period < 1
			|| !request.Start.IsFinite() || !request.End.IsFinite()
			|| !float.IsFinite(request.Quantum) || request.Quantum < 0f)
			return Error.InvalidData;
		if (!Rigs.TryGetValue(actor, out var rig) || request.Node is null
			|| !rig.Anchors.TryGetValue(request.Node, out var node) || !GodotObject.IsInstanceValid(node))
			return Error.DoesNotExist;
		// Ensure the native display tree reflects the restored hierarchy before motion changes
		// a parent while its globally visible child still has the previous queued representation.
		_presentation?.RestorePresentationPoses();
		_presentationDirty = true;
		RigNodeTrack track = null;
		// Only one track exists per node and channel, so a new request on the same pair overwrites
		// the old track in place.
		foreach (var active in rig.NodeTracks)
			if (active.Node == node && active.Channel == request.Channel) {
				track = active;
				break;
			}
		if (track is null) {
			track = new RigNodeTrack();
			rig.NodeTracks.Add(track);
		}
		// The origin is read from the node's current value. Rotation uses the orthonormalized
		// basis so that scale does not distort the Euler angles.
		var origin = request.Channel switch {
			RigNodeChannel.Position => node.Position,
			RigNodeChannel.Rotation => node.Basis.Orthonormalized().GetEuler(request.Order),
			_ => node.Scale
		};
		track.Node = node;
		track.Channel = request.Channel;
		track.Curve = request.Curve;
		track.Order = request.Order;
		track.Steps = request.Steps;
		track.Period = request.Period;
		track.Quantum = request.Quantum;
		track.Continue = request.Continue;
		track.Phase = 0f;
		// Relative ends are offset by the origin. For example, a relative Position start of
		// (0,1,0) on a node at (2,0,3) gives Start (2,1,3).
		track.Start = request.Start + (request.RelativeStart ? origin : Vector3.Zero);
		track.End = request.End + (request.RelativeEnd ? origin : Vector3.Zero);
		// For Accelerate, Start and End become the state's Rate and Change and the value begins at
		// the origin; other curves begin at Start.
		track.Current = request.Curve == RigNodeCurve.Accelerate
			? new RigNodeTrackState { Value = origin, Rate = track.Start, Change = track.End }
			: new RigNodeTrackState { Value = track.Start };
		// The first step is computed and applied here at start.
		track.Next = track.Advance(track.Current);
		track.Apply();
		return Error.Ok;
	}

	/// <summary>
	/// Removing the tracks leaves the nodes at whatever values were last applied to them.
	/// </summary>
	public Error ClearRigNodeTracks(string actor)
	{
		if (!Rigs.TryGetValue(actor, out var rig)) return Error.DoesNotExist;
		rig.NodeTracks.Clear();
		return Error.Ok;
	}

	/// <summary>
	/// Only root motion stops; the clip and its node tracks keep running.
	/// </summary>
	public Error StopRigRootMotion(string actor)
	{
		if (!Rigs.ContainsKey(actor)) return Error.DoesNotExist;
		RigRootMotion.Remove(actor);
		return Error.Ok;
	}

	/// <summary>Installs authored hierarchy motion for an addressed uploaded clip without changing the current pose.</summary>
	public Error PrepareRigAnimation(string actor, RigAnimation request, string bank = null)
	{
		// A null bank selects the actor's main rig; otherwise the bank is looked up by the (actor,
		// bank) pair.
		if (bank is null
			? !Rigs.TryGetValue(actor, out var rig)
			: !_rigBanks.TryGetValue((actor, bank), out rig))
			return Error.DoesNotExist;
		var player = rig.Player;
		// Stop requests and requests already installed return Ok without being checked again.
		if (request.Stop || rig.Animations.Contains(request)) return Error.Ok;
		// A PoseRelative request also needs PoseTransition, a positive blend, exactly one clip,
		// and no loop.
		if (request.Clips.Length == 0
			|| !float.IsFinite(request.BlendTicks) || request.BlendTicks < 0f
			|| !float.IsFinite(request.StartSeconds) || request.StartSeconds < 0f
			|| request.RotationOrder is < EulerOrder.Xyz or > EulerOrder.Zyx
			|| (request.PoseRelative && (
				!request.PoseTransition || request.BlendTicks <= 0f || request.Clips.Length != 1 || request.Loop)))
			return Error.InvalidData;
		// PoseSteps is either empty or has exactly one entry per clip.
		if (request.PoseSteps.Length != 0 && request.PoseSteps.Length != request.Clips.Length)
			return Error.InvalidData;
		foreach (var track in request.NodeTracks)
			if (BindAttachmentAnchor(actor, track.Node, out var tracked) is not Error.Ok || tracked is null)
				return Error.DoesNotExist;
		// A step with positive Ticks needs a target and a positive Limit. A zero-tick step may
		// have an empty target.
		foreach (var step in request.PoseSteps)
			if (!float.IsFinite(step.Ticks) || !float.IsFinite(step.Limit)
				|| step.Ticks < 0f || step.Limit < 0f
				|| (step.Ticks > 0f && (step.Target.Length == 0 || step.Limit <= 0f))
				|| step.Order is < EulerOrder.Xyz or > EulerOrder.Zyx)
				return Error.InvalidData;
		// A looping request cannot end on a hold step with positive ticks.
		if (request.Loop && request.PoseSteps.Length != 0
			&& request.PoseSteps[^1].Ticks > 0f)
			return Error.InvalidData;
		if (request.RootDeltas is not null
			&& (request.RootDeltas.Length == 0
				|| !float.IsFinite(request.RootPeriod) || request.RootPeriod <= 0f
				|| !float.IsFinite(request.RootHeading)))
			return Error.InvalidData;
		if (request.RootDeltas is not null)
			foreach (var delta in request.RootDeltas)
				if (!delta.IsFinite()) return Error.InvalidData;
		// Missing names are filled from Clips in place. The filled array stays on the request,
		// which is stored below.
		if (request.Names.Length == 0) {
			request.Names = new StringName[request.Clips.Length];
			for (var i = 0; i < request.Clips.Length; i++)
				request.Names[i] = request.Clips[i];
		}
		if (request.Names.Length != request.Clips.Length) return Error.InvalidData;
		// Missing pose targets are filled from the step targets, again in place on the request.
		if (request.PoseTargets.Length == 0 && request.PoseSteps.Length != 0) {
			request.PoseTargets = new StringName[request.PoseSteps.Length];
			for (var i = 0; i < request.PoseSteps.Length; i++)
				request.PoseTargets[i] = request.PoseSteps[i].Target;
		}
		var animated = 0;
		// One pass covers the clips first and then the hold steps. With 2 clips and 3 steps, i
		// 0..1 are clips and i 2..4 are steps 0..2.
		for (var i = 0; i < request.Clips.Length + request.PoseSteps.Length; i++) {
			var hold = i >= request.Clips.Length;
			var holdIndex = hold ? i - request.Clips.Length : i;
			if (hold && request.PoseSteps[holdIndex].Ticks == 0f) continue;
			var source = hold ? request.PoseSteps[holdIndex].Target : request.Clips[holdIndex];
			var name = hold ? request.PoseTargets[holdIndex] : request.Names[holdIndex];
			// Every referenced animation must already exist in the player. Clips cached in
			// rig.Clips before a later error stay cached.
			if (!player.HasAnimation(name)) return Error.FileMissingDependencies;
			if (!rig.Clips.TryGetValue(name, out var clip)) {
				clip = player.GetAnimation(name);
				rig.Clips.Add(name, clip);
			}
			// Animated nodes are only gathered when the request uses pose transitions or hold
			// steps, and the list is cached per source.
			if (request.PoseTransition || request.PoseSteps.Length != 0) {
				if (!rig.PoseNodes.TryGetValue(source, out var nodes)) {
					// Collect each animated node once.
					var unique = new HashSet<Node3D>();
					var root = player.GetNode(player.RootNode);
					for (var track = 0; track < clip.GetTrackCount(); track++) {
						var trackType = clip.TrackGetType(track);
						if (trackType is Animation.TrackType.Position3D
							or Animation.TrackType.Rotation3D or Animation.TrackType.Scale3D) {
							using var path = clip.TrackGetPath(track);
							// A track path with a subname, meaning a part after a colon, is not
							// supported.
							if (path.GetSubNameCount() != 0) return Error.Unavailable;
							var posed = root.GetNodeOrNull<Node3D>(path);
							if (posed is null) return Error.DoesNotExist;
							unique.Add(posed);
						}
					}
					nodes = new Node3D[unique.Count];
					unique.CopyTo(nodes);
					rig.PoseNodes.Add(source, nodes);
				}
				// The largest node set sizes the pose buffers. Clips animating 12 and 20 nodes
				// give 20.
				animated = Math.Max(animated, nodes.Length);
			}
		}
		var pose = rig.Pose;
		// Grow the pose snapshot on demand; it cannot be replaced while a transition is running.
		if (pose.Start.Length < animated) {
			if (RigPoseTransitions.ContainsKey(actor)) return Error.Busy;
			// The buffers only ever grow, and regrowing replaces them, which drops their earlier
			// contents.
			pose.Start = new Transform3D[animated];
			pose.Target = new Transform3D[animated];
			pose.Angles = new Vector3[animated];
			pose.Destination = new Vector3[animated];
		}
		rig.Animations.Add(request);
		return Error.Ok;
	}

	/// <summary>Queues an addressed bank clip. Its timed end clears the current pose's loop flag.</summary>
	public Error QueueRigAnimation(string actorId, RigAnimation request)
	{
		// Unlike PlayRigAnimation, an uninstalled request or a stop request is reported as
		// Unconfigured.
		if (!Rigs.TryGetValue(actorId, out var rig)) return Error.DoesNotExist;
		if (request.Stop || !rig.Animations.Contains(request)) return Error.Unconfigured;
		// With no active sequence or an idle player, the request plays at once instead of queuing.
		if (!RigSequences.ContainsKey(actorId) || !rig.Player.IsPlaying())
			return PlayRigAnimation(actorId, request);
		// Only one request can wait here; a second queue call replaces the first.
		rig.Queued = request;
		// A loop flag can outlive the segment that started the pose from its first active frame.
		if (rig.Clips.TryGetValue(rig.Player.CurrentAnimation, out var clip))
			clip.LoopMode = Animation.LoopModeEnum.None;
		return Error.Ok;
	}

	public bool IsRigAnimating(string actorId)
	{
		// A looping sequence whose Next equals its clip count counts as idle unless a request is
		// queued. For example, a loop with 2 clips and Next 2 gives false.
		return (RigSequences.TryGetValue(actorId, out var state)
				&& (!state.Loop || state.Next != state.Clips.Length))
			|| (Rigs.TryGetValue(actorId, out var rig) && rig.Queued is not null);
	}

	/// <summary>
	/// Plays addressed clips against a runtime actor from its first frame. A stop request stops a
	/// playing bank animation.
	/// </summary>
	public Error PlayRigAnimation(
		string actorId,
		RigAnimation request,
		in PresentationReceipt receipt = default,
		RigCompletion completed = null)
	{
		if (!Rigs.TryGetValue(actorId, out var rig)) {
			// A missing rig reports DoesNotExist for a stop request and InvalidData for anything
			// else.
			return request.Stop ? Error.DoesNotExist : Error.InvalidData;
		}
		var player = rig.Player;
		if (!request.Stop && !rig.Animations.Contains(request)) return Error.Unconfigured;
		// A completion needs an awaited receipt that is not already held, and it is not accepted
		// for a looping play.
		if (completed is not null
			&& (!receipt.Awaited
				// The player's addressless clip-ended signal cannot prove that an active
				// loop reached its authored wrap.
				|| _rigWaitAddresses.ContainsKey(receipt)
				|| (request.Loop && !request.Stop)))
			return Error.InvalidParameter;
		// Held and queued completions together may not exceed the pool. This check comes before
		// any state change, so a rejection leaves playback untouched.
		if (completed is not null
			&& _rigWaitAddresses.Count + _rigCompletions.Count >= _rigWaits.Length)
			return Error.OutOfMemory;
		_presentation?.RestorePresentationPoses();
		_presentationDirty = true;
		RigPoseTransitions.Remove(actorId);
		RigSequences.Remove(actorId);
		rig.Queued = null;
		// A new clip owns the complete node pose stream; its track fill starts from the current pose.
		rig.NodeTracks.Clear();
		// Both clip and blend receipts of the previous playback end as Interrupted.
		FinishRigWaits(actorId, null, RigAnimationEnd.Interrupted);
		if (request.Stop)
		{
			RigRootMotion.Remove(actorId);
			rig.Sequence.BlendRemaining = 0f;
			player.Stop();
		}
		else
		{
			// Root motion is only replaced when deltas are given. Otherwise an existing
			// RigRootMotion entry for the actor keeps running.
			if (request.RootDeltas is not null) {
				var motion = rig.Motion;
				motion.Deltas = request.RootDeltas;
				motion.Period = request.RootPeriod;
				motion.Phase = 0f;
				motion.HeadingOffset = request.RootHeading;
				motion.Loop = request.RootLoop;
				RigRootMotion[actorId] = motion;
			}
			var blend = request.BlendTicks;
			var sequence = rig.Sequence;
			sequence.Definition = request;
			sequence.BlendRemaining = blend;
			// A reused request still uses its names array rather than rebuilding StringName keys per play.
			sequence.Clips = request.Names;
			sequence.Next = 0;
			sequence.Loop = request.Loop;
			sequence.BlendTicks = blend;
			RigSequences[actorId] = sequence;
			// The sequence starts at clip 0 through AdvanceRigSequence.
			AdvanceRigSequence(actorId);
			foreach (var track in request.NodeTracks)
			{
				// A failing track returns here, after the clip has started, with no wait
				// registered and no notify.
				var error = StartRigNodeTrack(actorId, track);
				if (error is not Error.Ok) return error;
			}
		}
		var result = Error.Ok;
		if (completed is not null)
			result = WaitForRig(actorId, RigWaitMode.Clip, receipt, completed);
		NotifyRigCompletions();
		return result;
	}

	/// <summary>Sets one unshaded tint and optional additive-shading pre-lighting.</summary>
	public Error SetRigLight(string actor, Color tint, Vector3? back)
	{
		// Alpha is not used. Back, when given, must be finite.
		if (!float.IsFinite(tint.R) || !float.IsFinite(tint.G) || !float.IsFinite(tint.B)
			|| back is { } direction && !direction.IsFinite())
			return Error.InvalidParameter;
		var colored = false;
		foreach (var entry in _rigBanks)
			if (entry.Key.Item1 == actor)
			{
				colored = true;
				// The search is filtered by the GeometryInstance3D type, which is what makes the
				// cast in the loop hold.
				foreach (GeometryInstance3D instance in entry.Value.FindChildren("*", "GeometryInstance3D", true, false))
				{
					instance.SetInstanceShaderParameter(RigTintParameter,
						new Vector3(tint.R, tint.G, tint.B));
					// W is set to 1 when a back direction is present; no direction sends an
					// all-zero vector.
					instance.SetInstanceShaderParameter(RigLightBackParameter,
						back is { } bent ? new Vector4(bent.X, bent.Y, bent.Z, 1f) : Vector4.Zero);
				}
			}
		// An actor with no banks at all reports DoesNotExist.
		return colored ? Error.Ok : Error.DoesNotExist;
	}

	/// <summary>The number of rig completion receipts currently owned by mechanics.</summary>
	public int RigWaitCount => _rigWaitAddresses.Count;

	/// <summary>Preallocates the fixed rig receipt and dispatch storage.</summary>
	/// <remarks>
	/// Capacity cannot grow while an operation owns a receipt or completions are being notified.
	/// </remarks>
	public void PrepareRigWaits(int capacity)
	{
		// Capacity must lie in 1..16384.
		if (capacity is < 1 or > 16_384)
			throw new ArgumentOutOfRangeException(nameof(capacity));
		// The pool never shrinks, so asking for less than the current size does nothing.
		if (_rigWaits.Length >= capacity) return;
		if (_rigWaitAddresses.Count != 0 || _rigCompletions.Count != 0 || _notifyingRigs)
			throw new InvalidOperationException(
				"Prepare rig receipts before starting events.");
		_rigWaits = new RigWait[capacity];
		_freeRigWaits = new int[capacity];
		_freeRigWaitCount = capacity;
		// The free stack is filled in descending order so that slot 0 is popped first. Capacity 4
		// gives [3,2,1,0].
		for (var slot = 0; slot < capacity; ++slot)
			_freeRigWaits[slot] = capacity - slot - 1;
		_rigWaitAddresses.EnsureCapacity(capacity);
		_rigCompletions.EnsureCapacity(capacity);
	}

	/// <summary>Cancels an actor's pending rig waits and queues their completions in issue order.</summary>
	private void FinishRigWaits(
		string actor,
		RigWaitMode? mode,
		RigAnimationEnd ending)
	{
		// Every pass cancels the selected wait, which unlinks it from its list head, so the loop
		// ends once both heads are -1.
		if (!Rigs.TryGetValue(actor, out var rig)) return;
		var state = rig.Sequence;
		while (true) {
			// Each pass takes whichever held receipt was issued first; -1 means none. A Blend mode
			// ignores the clip receipt, a Clip mode ignores the blend receipt, and null or a whole
			// Sequence considers both.
			var clip = mode == RigWaitMode.Blend ? -1 : state.ClipWait;
			var blend = mode == RigWaitMode.Clip ? -1 : state.BlendWait;
			// A stopped pose can hold both receipts. Completion order is the issue sequence.
			var selected = clip < 0
				? blend
				: blend < 0 || _rigWaits[clip].Sequence < _rigWaits[blend].Sequence
					? clip
					: blend;
			if (selected < 0) return;
			var wait = _rigWaits[selected];
			CancelRigWait(wait.Receipt);
			// Completions are only queued here; NotifyRigCompletions runs them.
			_rigCompletions.Enqueue((wait.Receipt, wait.Completed, ending));
		}
	}

	/// <summary>
	/// Holds a receipt in the actor's rig until its clips (Clip or Sequence) or its blend (Blend)
	/// end; FinishRigWaits then queues the completion. Waits are linked in issue order per list.
	/// </summary>
	private Error WaitForRig(string actorId, RigWaitMode mode, in PresentationReceipt receipt, RigCompletion completed)
	{
		if (!Rigs.TryGetValue(actorId, out var rig)) return Error.DoesNotExist;
		if (_freeRigWaitCount == 0) return Error.OutOfMemory;
		// Pops a slot from the free stack. Only Blend mode uses the blend list; Clip and Sequence
		// waits share the clip list.
		var slot = _freeRigWaits[--_freeRigWaitCount];
		var state = rig.Sequence;
		var blend = mode == RigWaitMode.Blend;
		var tail = blend ? state.BlendWaitTail : state.ClipWaitTail;
		// Appends to the tail of the rig's doubly linked list. The global counter gives each wait
		// an increasing issue number.
		_rigWaits[slot] = new RigWait { Rig = rig, Mode = mode, Receipt = receipt, Completed = completed,
			Previous = tail, Next = -1, Sequence = ++_nextRigWaitSequence };
		// An empty list gets the new slot as its head as well as its tail.
		if (tail >= 0) _rigWaits[tail].Next = slot;
		else if (blend) state.BlendWait = slot;
		else state.ClipWait = slot;
		if (blend) state.BlendWaitTail = slot;
		else state.ClipWaitTail = slot;
		_rigWaitAddresses.Add(receipt, slot);
		return Error.Ok;
	}

	/// <summary>Unlinks a held rig receipt and returns its slot; an unknown receipt is ignored.</summary>
	private void CancelRigWait(in PresentationReceipt receipt)
	{
		// Unlinks the slot by patching its neighbours or the list head and tail, clears it, and
		// pushes it back on the free stack.
		if (!_rigWaitAddresses.Remove(receipt, out var slot)) return;
		var wait = _rigWaits[slot];
		var state = wait.Rig.Sequence;
		var blend = wait.Mode == RigWaitMode.Blend;
		if (wait.Previous >= 0) _rigWaits[wait.Previous].Next = wait.Next;
		else if (blend) state.BlendWait = wait.Next;
		else state.ClipWait = wait.Next;
		if (wait.Next >= 0) _rigWaits[wait.Next].Previous = wait.Previous;
		else if (blend) state.BlendWaitTail = wait.Previous;
		else state.ClipWaitTail = wait.Previous;
		_rigWaits[slot] = default;
		_freeRigWaits[_freeRigWaitCount++] = slot;
	}

	/// <summary>Runs recorded obligations outside an AnimationPlayer notification when possible.</summary>
	private void NotifyRigCompletions()
	{
		// Skipped while already dispatching or while _selectingRig is set, so the pending work
		// runs at a later call.
		if (_notifyingRigs || _selectingRig) return;
		_notifyingRigs = true;
		try {
			// Completions queued by a callback run in this same loop. If a callback throws, the
			// flag is reset and the rest stay queued.
			while (_rigCompletions.TryDequeue(out var completion))
				completion.Completed(completion.Receipt, completion.Ending);
		} finally {
			_notifyingRigs = false;
		}
	}

	/// <summary>Adds or updates tinted rim copies of an actor's meshes; a null tint removes them.</summary>
	public Error SetActorRim(string actorId, Vector3 offset, float push, Color? tint)
	{
		if (!Actors.TryGetValue(actorId, out var actor))
			return Error.DoesNotExist;
		if (!offset.IsFinite() || !float.IsFinite(push))
			return Error.InvalidParameter;
		_rims.TryGetValue(actorId, out var rim);
		// An existing rim is rebuilt when the tint is removed, or when any source has been freed
		// or its mesh has changed since the copy was made.
		if (rim is not null && (!tint.HasValue
			|| rim.Copies.Exists(c => !GodotObject.IsInstanceValid(c.Source) || c.Source.Mesh != c.Copy.Mesh)))
		{
			foreach (var pair in rim.Copies)
			{
				var copy = pair.Copy;
				if (GodotObject.IsInstanceValid(copy)) copy.QueueFree();
			}

			_rims.Remove(actorId);
			rim = null;
		}
		// A null tint stops here, after the removal above.
		if (tint is not { } color) return Error.Ok;

		if (rim is null) {
			_rimShader ??= new Shader { Code = RimShaderCode };
			rim = new Rim();
			// Nodes tagged with the rim meta are skipped, so the copies are never copied again.
			// Nodes named Shadow and nodes without a mesh are skipped too.
			foreach (MeshInstance3D child in actor.FindChildren("*", "MeshInstance3D", true, false))
				if (child.Mesh is not null
					&& child.Name != "Shadow"
					&& !child.HasMeta("rim"))
				{
					var copy = new MeshInstance3D {
						Name = "Rim", Mesh = child.Mesh, Skin = child.Skin,
						Skeleton = child.Skeleton, CastShadow =
							GeometryInstance3D.ShadowCastingSetting.Off
					};
					copy.Layers = child.Layers;
					copy.SetMeta("rim", true);
					for (var surface = 0; surface < child.Mesh.GetSurfaceCount(); surface++) {
						var material = new ShaderMaterial { Shader = _rimShader };
						// Surfaces whose material is not a BaseMaterial3D keep the shader's
						// default parameters. Transparency modes other than Disabled and
						// AlphaScissor use a cutoff of 0.5.
						if (child.GetActiveMaterial(surface) is BaseMaterial3D source) {
							material.SetShaderParameter("textured", source.AlbedoTexture is not null);
							material.SetShaderParameter(
								"albedo_texture", source.AlbedoTexture is { } albedo
									? Variant.From(albedo) : default);
							material.SetShaderParameter(
								"alpha_scissor", source.Transparency switch {
									BaseMaterial3D.TransparencyEnum.Disabled => 0f,
									BaseMaterial3D.TransparencyEnum.AlphaScissor
										=> source.AlphaScissorThreshold,
									_ => 0.5f
								});
						}
						copy.SetSurfaceOverrideMaterial(surface, material);
						rim.Materials.Add(material);
					}
					// As a sibling, the copy sits under the same parent, so the Skeleton path
					// taken from the source resolves the same way.
					child.AddSibling(copy);
					rim.Copies.Add((child, copy));
				}
			_rims[actorId] = rim;
		}

		var parent = actor.GetParentNode3D();
		// The offset is turned into world space by the parent's global basis when the parent is in
		// the tree, and used unchanged otherwise.
		var direction = parent is not null && parent.IsInsideTree()
			? parent.GlobalBasis * offset : offset;
		// The parameters are refreshed on every call, including when the rim is reused.
		foreach (var material in rim.Materials)
		{
			material.SetShaderParameter("tint", color);
			material.SetShaderParameter("offset", direction);
			material.SetShaderParameter("push", push);
		}

		return Error.Ok;
	}

	/// <summary>Preallocates rotation receipts and recorded completion placement without allocating on later starts.</summary>
	public Error PrepareActorRotation(string actor)
	{
		if (!Actors.ContainsKey(actor)) return Error.DoesNotExist;
		// Capacities are sized to the number of actors, not to the one actor named.
		ActorRotations.EnsureCapacity(Actors.Count);
		_closedDoorHeadings.EnsureCapacity(Actors.Count);
		_rotationWaits.EnsureCapacity(Actors.Count);
		return Error.Ok;
	}

	/// <summary>Closes or opens a door by a finite number of internal presentation ticks.</summary>
	public Error SetActorDoor(
		string actorId, bool open, float radians, int ticks,
		in PresentationReceipt receipt = default, ActorRotationCompletion completed = null)
	{
		// A completion needs an awaited receipt that is not already held.
		if (!float.IsFinite(radians) || ticks < 1
			|| (completed is not null && (!receipt.Awaited || _rotationWaits.ContainsKey(receipt))))
			return Error.InvalidParameter;
		if (!Actors.TryGetValue(actorId, out var actor)) return Error.DoesNotExist;
		// Native actors may still be at their presented pose; restore the data pose first.
		_presentation?.RestorePresentationPoses();
		// An interruption continues from the actor's displayed heading. Only the first start records
		// the closed heading used to reconstruct the opposite target after a prior retarget.
		var heading = actor.Rotation.Y;
		// The closed heading is stored only on the first call. For example, with closed 0 and
		// radians 1.5, opening aims at 1.5 and closing aims at 0, even when a turn was cut off at
		// 0.7.
		var closed = _closedDoorHeadings.GetValueOrDefault(actorId, heading);
		var destination = closed + (open ? radians : 0f);
		if (!float.IsFinite(heading) || !float.IsFinite(destination))
			return Error.InvalidParameter;
		if (ActorRotations.TryGetValue(actorId, out var current))
			FinishActorRotation(actorId, current, ActorRotationEnd.Interrupted);
		_closedDoorHeadings.TryAdd(actorId, closed);
		// The receipt is stored only when a completion was given.
		ActorRotations[actorId] = new ActorRotation(
			heading, destination, ActorPresentationTick, ticks,
			completed is null ? null : receipt, completed);
		if (completed is not null) _rotationWaits.Add(receipt, actorId);
		_presentationDirty = true;
		return Error.Ok;
	}

	/// <summary>Ends only the completion obligation whose actor rotation is still this receipt.</summary>
	public bool CancelActorRotation(in PresentationReceipt receipt)
	{
		// The receipt mapping is dropped even when the rotation no longer carries it. No callback
		// runs on cancel.
		if (!_rotationWaits.Remove(receipt, out var actor)
			|| !ActorRotations.TryGetValue(actor, out var rotation)
			|| rotation.Receipt is not { } current || current != receipt)
			return false;
		ActorRotations.Remove(actor);
		return true;
	}

	private void FinishActorRotation(
		string actorId, in ActorRotation rotation, ActorRotationEnd ending)
	{
		// The rotation is removed before the callback runs, so the callback can start a new
		// rotation.
		ActorRotations.Remove(actorId);
		if (rotation.Receipt is not { } receipt) return;
		_rotationWaits.Remove(receipt);
		rotation.Completed?.Invoke(receipt, ending);
	}

	/// <summary>Whether a full-screen color effect is present.</summary>
	public bool HasColorEffect { get; private set; }

	/// <summary>Blend mode of the current full-screen color present.</summary>
	public CanvasItemMaterial.BlendModeEnum ColorEffectBlend { get; private set; }

	public Error SetScreenBackground(Color color)
	{
		if (!float.IsFinite(color.R) || !float.IsFinite(color.G) || !float.IsFinite(color.B)
			|| !float.IsFinite(color.A))
			return Error.InvalidParameter;
		// The environment is prepared before its background is written. The raw color is stored,
		// while the environment gets DisplaySpace's converted color.
		PrepareEnvironment();
		ScreenBackground = color;
		FieldEnvironment.Environment.BackgroundColor =
			DisplaySpace.EnvironmentColor(color);
		return Error.Ok;
	}

	public void FadeScreen(bool fadeIn, int ticks)
	{
		// Starts at the current level with a rate of 1/ticks per tick, negative when fading in. A
		// ticks value of 0 or less counts as 1. Fading out over 30 ticks from level 0 reaches 1
		// after 30 ticks.
		SetScreenFade(ScreenFadeMode.Subtract, ScreenFadeLevel,
			(fadeIn ? -1f : 1f) / Math.Max(1, ticks));
	}

	public void SetScreenFade(ScreenFadeMode mode, float level, float ratePerTick)
	{
		if (ScreenLayer is null)
			CreateScreenLayer();
		ScreenFadeMode = mode;
		// The level is clamped to 0..1; the rate is not.
		ScreenFadeLevel = Math.Clamp(level, 0f, 1f);
		ScreenFadeRate = ratePerTick;
		ShowScreenFade();
	}

	/// <summary>
	/// The fade counts as running only while the rate still moves the level toward a bound it has
	/// not reached yet.
	/// </summary>
	public bool ScreenFading => ScreenFadeRate > 0f && ScreenFadeLevel < 1f
		|| ScreenFadeRate < 0f && ScreenFadeLevel > 0f;

	public void SetScreenBlank(bool blank)
	{
		// The screen layer is created on first use, as in SetScreenFade.
		if (ScreenLayer is null)
			CreateScreenLayer();
		ScreenBlanked = blank;
		ShowScreenFade();
	}

	private void AdvanceScreenFade()
	{
		// A nonzero rate stays set after the level reaches its bound, so the clamped level is
		// shown again on every tick.
		if (ScreenFadeRate == 0f) return;
		ScreenFadeLevel = Math.Clamp(ScreenFadeLevel + ScreenFadeRate, 0f, 1f);
		ShowScreenFade();
	}
}
