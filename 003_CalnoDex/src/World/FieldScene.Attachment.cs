/*
 * Adds to the field scene a shader rewrite and a per-instance grid setting that snap vertices and
 * texels to a screen grid. It also adds a pre-sized registry of callbacks that fire when actor
 * animations end, actor reparenting, position attachments kept in dependency order, and setters
 * for the camera's pose, response, orbit steps and limits. Most calls check their input and return
 * an Error code rather than throwing, then set dirty flags so a later update applies the change.
 * WaitForActorAnimation only accepts actors that PrepareActorAnimationWaits has set up, and
 * completions reach callers in registration order through one queue.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using CalnoDex.Flow;

namespace CalnoDex.World;

public partial class FieldScene
{
	public Error SetAffineTextures(Vector2I grid)
	{
		// The grid must be all off or all on. (0,0) turns snapping off and (320,240) turns it on,
		// but (320,0) or any negative size is rejected, because the shader treats X > 0 as the on
		// switch and divides by both sizes.
		if (grid.X < 0 || grid.Y < 0 || (grid.X == 0) != (grid.Y == 0)) return Error.InvalidParameter;
		// Re-applying the current grid returns early, so the per-part shader update below runs
		// only on a real change.
		if (grid == _affineGrid) return Error.Ok;
		_affineGrid = grid;
		PresentOrderingTable();
		// Every part of every screen polygon gets the new value, since it is an instance uniform
		// rather than a material-wide one.
		foreach (var display in _screenPolygons)
		{
			foreach (var part in display.Value.Parts) part.Item1.SetInstanceShaderParameter(AffineParameter, AffineValue);
		}
		return Error.Ok;
	}
	/// <summary>
	/// Packs the grid size into xy and leaves zw zero. A zero X is what the injected shader reads
	/// as "grid off".
	/// </summary>
	private Vector4 AffineValue => new(_affineGrid.X, _affineGrid.Y, 0f, 0f);
	/// <summary>
	/// Rewrites Godot shader source so that its vertices snap to the grid cell given by the
	/// solderen_affine instance uniform, and so that the fragment stage's first matched texture
	/// read (and every later one) samples a texel centre picked at the snapped cell. With the
	/// uniform at zero, the output behaves like the input.
	/// </summary>
	internal static string WithAffineTextures(string code)
	{
		// Skips the rewrite when the source already holds the injected varying, so calling this
		// twice does not inject the code twice.
		if (code.Contains("solderen_affine_uv", StringComparison.Ordinal)) return code;
		int fragment = code.IndexOf("void fragment()", StringComparison.Ordinal);
		if (fragment >= 0)
		{
			// The fragment body runs from just after its opening brace to the matching closing
			// brace, found by depth counting in BodyEnd.
			int open = code.IndexOf('{', fragment), close = BodyEnd(code, open);
			string body = code.Substring(open + 1, close - open - 1);
			// The sampler text in group 1 of the first match is the one whose size drives texel
			// snapping in the prologue. Other reads are switched too, but they snap against that
			// first sampler's size.
			var match = TextureOfUv.Match(body);
			if (match.Success)
			{
				// The prologue recovers the interpolated UV and clip position and converts the
				// position to grid coordinates g. It solves a 2x2 system built from the
				// screen-space derivatives to find the UV at the centre of the current grid cell.
				// It then rounds that UV to the centre of a mip-0 texel; the 1/1024 bias keeps
				// values lying exactly on a texel edge from flipping down.
				string prologue = """

    vec2 solderen_uv = UV;
    {
        vec2 solderen_s = solderen_affine_uv.xy / solderen_affine_uv.z;
        vec2 solderen_g = (solderen_affine_xy / solderen_affine_uv.z + 1.0) * 0.5 * solderen_affine.xy;
        vec2 solderen_gx = dFdx(solderen_g), solderen_gy = dFdy(solderen_g), solderen_sx = dFdx(solderen_s), solderen_sy = dFdy(solderen_s);
        if (solderen_affine.x > 0.0) {
            float solderen_det = solderen_gx.x * solderen_gy.y - solderen_gy.x * solderen_gx.y;
            vec2 solderen_to = floor(solderen_g) + 0.5 - solderen_g;
            if (solderen_det != 0.0) {
                vec2 solderen_k = vec2(solderen_to.x * solderen_gy.y - solderen_gy.x * solderen_to.y, solderen_gx.x * solderen_to.y - solderen_to.x * solderen_gx.y) / solderen_det;
                solderen_s += solderen_sx * solderen_k.x + solderen_sy * solderen_k.y;
            }
            vec2 solderen_size = vec2(textureSize(
""" + match.Groups[1].Value + """
, 0));
            solderen_uv = (floor(solderen_s * solderen_size + 1.0 / 1024.0) + 0.5) / solderen_size;
        }
    }

""";
				// Each matched read becomes a runtime choice. When the grid is on, it samples the
				// snapped UV at mip 0. When off, it keeps the original UV through the
				// `solderen_own_uv` placeholder.
				body = TextureOfUv.Replace(body, read => $"(solderen_affine.x > 0.0 ? textureLod({read.Groups[1].Value}, solderen_uv, 0.0) : texture({read.Groups[1].Value}, solderen_own_uv))");
				// Order matters here. Reads are wrapped first, then every remaining UV word in the
				// body becomes the snapped UV, and only after that does the placeholder turn back
				// into UV, so the off branch keeps the true UV. The prologue is joined on
				// afterwards, so its own UV is left alone.
				body = UvWord.Replace(body, "solderen_uv").Replace("solderen_own_uv", "UV", StringComparison.Ordinal);
				code = code.Substring(0, open + 1) + prologue + body + code.Substring(close);
			}
		}
		int vertex = code.IndexOf("void vertex()", StringComparison.Ordinal);
		// If the vertex function already assigns POSITION, that value is snapped. Otherwise the
		// clip position is rebuilt from the standard matrices.
		string clip = vertex >= 0 && WritesPosition.IsMatch(code.Substring(vertex, BodyEnd(code, code.IndexOf('{', vertex)) - vertex)) ? "POSITION" : "PROJECTION_MATRIX * (MODELVIEW_MATRIX * vec4(VERTEX, 1.0))";
		// The appended block runs last in the vertex stage. It maps clip xy to grid cells, floors
		// them, and maps back. For a 320 grid, NDC x = 0.003 gives (1.003)*0.5*320 = 160.48, which
		// floors to 160 and returns to x = 0. The 1/256 bias holds exact cell edges in place. The
		// y flip follows the sign of the projection matrix, and points with w <= 0 are left
		// unsnapped.
		string append = "\n    {\n        vec4 solderen_clip = " + clip + ";\n        if (solderen_affine.x > 0.0 && solderen_clip.w > 0.0) {\n            float solderen_down = PROJECTION_MATRIX[1][1] < 0.0 ? 1.0 : -1.0;\n            vec2 solderen_at = (vec2(solderen_clip.x, solderen_clip.y * solderen_down) / solderen_clip.w + 1.0) * 0.5 * solderen_affine.xy;\n            solderen_at = floor(solderen_at + 1.0 / 256.0) / solderen_affine.xy * 2.0 - 1.0;\n            solderen_clip.xy = vec2(solderen_at.x, solderen_at.y * solderen_down) * solderen_clip.w;\n        }\n        POSITION = solderen_clip;\n        solderen_affine_uv = vec4(UV * solderen_clip.w, solderen_clip.w, 0.0);\n        solderen_affine_xy = solderen_clip.xy;\n    }\n";
		// A shader with no vertex function gets one that holds only the appended block.
		if (vertex < 0) code += "\nvoid vertex() {" + append + "}\n";
		else
		{
			int close = BodyEnd(code, code.IndexOf('{', vertex));
			code = code.Insert(close, append);
		}
		int render = code.IndexOf("render_mode", StringComparison.Ordinal);
		// The uniform and varyings go right after the render_mode statement, or else after the
		// first line. With no newline at all, IndexOf gives -1 and they go at the very start.
		int declarations = render >= 0 ? code.IndexOf(';', render) + 1 : code.IndexOf('\n') + 1;
		return code.Insert(declarations, "\ninstance uniform vec4 solderen_affine = vec4(0.0);\nvarying vec4 solderen_affine_uv;\nvarying vec2 solderen_affine_xy;\n");
	}
	/// <summary>
	/// Returns the index of the brace that closes the one at open, by counting nesting depth; it
	/// throws if the braces never balance.
	/// </summary>
	private static int BodyEnd(string code, int open)
	{
		int depth = 0;
		for (int i = open; i < code.Length; i++)
		{
			if (code[i] == '{') depth++;
			else if (code[i] == '}' && --depth == 0) return i;
		}
		throw new InvalidOperationException("A shader function has no end.");
	}
	/// <summary>
	/// Sizes the per-actor wait list and the shared address map and completion queue up front,
	/// which is why WaitForActorAnimation reports OutOfMemory instead of growing.
	/// </summary>
	public void PrepareActorAnimationWaits(string actorId, int capacity = 4)
	{
		if (!Actors.ContainsKey(actorId) || capacity < 1 || capacity > ScreenPolygonSurfaces)
			throw new ArgumentException("Invalid animation wait actor or capacity.");
		// Sizing has to happen before any wait is registered or any completion is delivered,
		// because the totals below assume nothing is in flight.
		if (_notifyingAnimations || _animationWaitAddresses.Count != 0)
			throw new InvalidOperationException("Prepare animation waits before starting scene events.");
		if (!_animationWaits.TryGetValue(actorId, out var waits))
		{
			waits = [];
			_animationWaits.Add(actorId, waits);
		}
		// EnsureCapacity may grow the list beyond what was asked, so the running total adds the
		// actual change in Capacity. A repeated call for a smaller size adds nothing.
		int before = waits.Capacity;
		waits.EnsureCapacity(capacity);
		_animationWaitCapacity += waits.Capacity - before;
		_animationWaitAddresses.EnsureCapacity(_animationWaitCapacity);
		// The extra slot matches the limit that FinishActorAnimation checks before it enqueues.
		_animationCompletions.EnsureCapacity(_animationWaitCapacity + 1);
	}
	public Error WaitForActorAnimation(string actorId, in PresentationReceipt receipt, ActorAnimationCompletion completed)
	{
		ArgumentNullException.ThrowIfNull(completed);
		// The receipt must be marked Awaited and not already registered, and the actor must have
		// been prepared.
		if (!receipt.Awaited || !_animationWaits.TryGetValue(actorId, out var waits) || _animationWaitAddresses.ContainsKey(receipt)) return Error.InvalidParameter;
		if (!Actors.ContainsKey(actorId)) return Error.DoesNotExist;
		// A full list is refused rather than grown, keeping the sizes from
		// PrepareActorAnimationWaits exact.
		if (waits.Count == waits.Capacity) return Error.OutOfMemory;
		// The order counter is checked, so overflow throws. Its value later sets the delivery
		// order.
		var wait = new AnimationWait(receipt, completed, checked(++_animationWaitOrder));
		// The address records where the wait sits in its list, so a cancel can find and remove it
		// in constant time.
		_animationWaitAddresses.Add(receipt, (actorId, waits.Count));
		waits.Add(wait);
		// If the animation has already ended, the wait completes at once. The callback may run
		// before this method returns Ok.
		if (AnimationStates.GetValueOrDefault(actorId).Done)
		{
			FinishActorAnimation(actorId, ActorAnimationEnd.Finished);
			NotifyAnimationCompletions();
		}
		return Error.Ok;
	}
	/// <summary>
	/// Swap-removes the wait: the last entry fills the freed slot and its address is rewritten.
	/// List order does not matter, because delivery order comes from each wait's Order.
	/// </summary>
	public bool CancelActorAnimationWait(in PresentationReceipt receipt)
	{
		if (!_animationWaitAddresses.Remove(receipt, out var address)) return false;
		var waits = _animationWaits[address.ActorId];
		// When the cancelled wait is itself last, the copy below is skipped and only RemoveAt
		// runs.
		var moved = waits[^1];
		if (address.Ordinal != waits.Count - 1)
		{
			waits[address.Ordinal] = moved;
			_animationWaitAddresses[moved.Receipt] = (address.ActorId, address.Ordinal);
		}
		waits.RemoveAt(waits.Count - 1);
		return true;
	}
	/// <summary>
	/// Moves every pending wait for the actor into the completion queue and clears the list; their
	/// addresses are dropped first, so cancelling them afterwards returns false.
	/// </summary>
	private void FinishActorAnimation(string actorId, ActorAnimationEnd ending)
	{
		if (!_animationWaits.TryGetValue(actorId, out var waits) || waits.Count == 0) return;
		foreach (var wait in waits)
		{
			_animationWaitAddresses.Remove(wait.Receipt);
			if (_animationCompletions.Count >= _animationWaitCapacity + 1) throw new InvalidOperationException("Animation completion capacity exceeded.");
			// The queue is keyed by registration order, so waits for several actors are delivered
			// in the order they were registered.
			_animationCompletions.Enqueue((wait, ending), wait.Order);
		}
		waits.Clear();
		// A finished clip that is not marked to hold on completion releases the actor's forced
		// animation and refreshes its facing.
		if (ending == ActorAnimationEnd.Finished && AnimationStates.TryGetValue(actorId, out var stopped) && !CharacterDefinitions[actorId].HoldCompletion.GetValueOrDefault(stopped.Clip))
		{
			ActorForcedAnimations.Remove(actorId);
			UpdateCharacterDirection(actorId, false, null);
		}
	}
	/// <summary>
	/// Drains the completion queue. A callback that starts another completion only enqueues it,
	/// because the flag makes the nested call return, and the outer loop then delivers it. The
	/// finally block clears the flag even when a callback throws, leaving the rest queued.
	/// </summary>
	private void NotifyAnimationCompletions()
	{
		if (_notifyingAnimations) return;
		_notifyingAnimations = true;
		try
		{
			while (_animationCompletions.TryDequeue(out var completion, out _))
				completion.Wait.Completed(completion.Wait.Receipt, completion.Ending);
		}
		finally { _notifyingAnimations = false; }
	}
	/// <summary>
	/// An empty parent means the scene geometry. A non-empty anchor name must exist in the parent's
	/// current rig.
	/// </summary>
	public Error ParentActor(string actor, string parent, string anchorName = "")
	{
		if (!Actors.TryGetValue(actor, out var child)) return Error.DoesNotExist;
		var target = Geometry;
		if (parent != "" && !Actors.TryGetValue(parent, out target)) return Error.DoesNotExist;
		if (anchorName != "")
		{
			if (!Rigs.TryGetValue(parent, out var rig) || !rig.Anchors.TryGetValue(anchorName, out var anchor)) return Error.DoesNotExist;
			target = anchor;
		}
		// Refuses to parent a node under itself or under its own descendant.
		if (child == target || child.IsAncestorOf(target)) return Error.CyclicLink;
		_presentation?.RestorePresentationPoses();
		// Reparents while keeping the local transform, so the actor takes the same offset relative
		// to its new parent. The child and every actor under it are marked to snap on the next
		// presentation update.
		if (child.GetParent() != target) child.Reparent(target, false);
		foreach (var pair in Actors)
			if (pair.Value == child || child.IsAncestorOf(pair.Value)) _presentationSnaps.Add(pair.Key);
		_presentationDirty = true;
		return Error.Ok;
	}
	/// <summary>
	/// Moves an actor under the camera or back under the geometry, keeping its world transform so
	/// it does not jump when it switches.
	/// </summary>
	public Error SetActorCameraSpace(string actor, bool enabled)
	{
		if (!Actors.TryGetValue(actor, out var child) || Camera == null) return Error.DoesNotExist;
		var target = enabled ? Camera : Geometry;
		if (_cameraSpaceActors.Contains(actor) == enabled) return Error.Ok;
		if (child == target || child.IsAncestorOf(target)) return Error.CyclicLink;
		// A camera-space actor cannot keep a follow attachment, so entering camera space drops any
		// attachment.
		if (enabled && ActorAttachments.ContainsKey(actor)) DetachActor(actor);
		_presentation?.RestorePresentationPoses();
		child.Reparent(target, true);
		if (enabled) _cameraSpaceActors.Add(actor); else _cameraSpaceActors.Remove(actor);
		foreach (var pair in Actors)
			if (pair.Value == child || child.IsAncestorOf(pair.Value)) _presentationSnaps.Add(pair.Key);
		_presentationDirty = true;
		return Error.Ok;
	}
	/// <summary>
	/// Resolves a named anchor for an actor. An empty name gives the actor node itself. Otherwise
	/// every rig bank of the target is searched, and nodes found by a recursive child search are
	/// cached in that bank's anchors. When several banks have the name, the current rig's node
	/// wins; otherwise the first bank found is used.
	/// </summary>
	public Error BindAttachmentAnchor(string target, string name, out Node3D anchor)
	{
		anchor = null;
		if (!Actors.TryGetValue(target, out var targetNode)) return Error.DoesNotExist;
		if (name == "") { anchor = targetNode; return Error.Ok; }
		foreach (var pair in _rigBanks)
		{
			if (pair.Key.Item1 != target) continue;
			if (!pair.Value.Anchors.TryGetValue(name, out var named))
			{
				var found = pair.Value.FindChild(name, true, false) as Node3D;
				if (found == null) continue;
				named = found;
				pair.Value.Anchors.Add(name, named);
			}
			if (anchor == null || (Rigs.TryGetValue(target, out var current) && current == pair.Value)) anchor = named;
		}
		return anchor == null ? Error.DoesNotExist : Error.Ok;
	}
	/// <summary>
	/// Places an actor relative to a target, an anchor or a position actor, optionally rounding to
	/// a quantum. With follow set, it also records the link for later updates, keeping the links
	/// ordered by dependency depth.
	/// </summary>
	public Error AttachActor(string actor, string target, Vector3 offset = default, PositionAxes axes = PositionAxes.Xyz, bool follow = true, bool inheritHeading = false, float quantum = 0, AttachmentRounding rounding = default, Node3D anchor = null, string anchorName = "", int targetDrawingAnchor = -1, int subjectDrawingAnchor = -1, string positionActor = "")
	{
		if (targetDrawingAnchor < -1 || subjectDrawingAnchor < -1)
			return Error.InvalidParameter;
		// Rounding to a quantum only applies to one-shot placement, so a positive quantum with
		// follow is rejected.
		if (!offset.IsFinite() || !float.IsFinite(quantum) || quantum < 0 || (quantum > 0 && follow) || (axes & ~PositionAxes.Xyz) != 0 ||
			rounding.X > PositionRounding.Floor || rounding.Y > PositionRounding.Floor || rounding.Z > PositionRounding.Floor) return Error.InvalidParameter;
		if (!Actors.TryGetValue(actor, out var actorNode) || !Actors.TryGetValue(target, out var targetNode) || actor == target) return Error.InvalidParameter;
		if (positionActor != "" && !Actors.ContainsKey(positionActor)) return Error.DoesNotExist;
		// Attachment states are made ahead of time per actor; an actor without one cannot be
		// attached.
		if (!_attachmentStates.TryGetValue(actor, out var state)) return Error.OutOfMemory;
		var pending = _attachmentPending;
		var seen = _attachmentVisited;
		// Runs a depth-first walk from the target and the position actor through existing target
		// and position-actor links. If the walk reaches the actor, the new link would close a
		// cycle. The stack and set are shared scratch storage.
		pending.Clear(); seen.Clear(); pending.Push(target);
		if (positionActor != "") pending.Push(positionActor);
		while (pending.TryPop(out var current))
		{
			if (current == actor) return Error.CyclicLink;
			if (!seen.Add(current)) continue;
			if (ActorAttachments.TryGetValue(current, out var next)) { pending.Push(next.Target); if (next.PositionActor != "") pending.Push(next.PositionActor); }
		}
		if (anchorName != "")
		{
			if (!Rigs.TryGetValue(target, out var rig) || !rig.Anchors.TryGetValue(anchorName, out var named)) return Error.DoesNotExist;
			anchor = named;
		}
		anchor ??= targetNode;
		if (!GodotObject.IsInstanceValid(anchor) || (anchor != targetNode && !targetNode.IsAncestorOf(anchor))) return Error.DoesNotExist;
		_presentation?.RestorePresentationPoses();
		_presentationDirty = true;
		// The goal position is worked out in geometry space, starting from the offset in the
		// anchor's frame.
		var absolute = Geometry.ToLocal(anchor.ToGlobal(offset));
		var position = actorNode.Position;
		// With a position actor, the anchor's own position is swapped for that actor's position,
		// while the offset is kept.
		if (positionActor != "") absolute += Actors[positionActor].Position - Geometry.ToLocal(anchor.GlobalPosition);
		if (targetDrawingAnchor >= 0)
		{
			if (!TryGetDrawingAnchor(target, targetDrawingAnchor, out var targetAnchor)) return Error.DoesNotExist;
			absolute += targetAnchor;
		}
		if (subjectDrawingAnchor >= 0)
		{
			if (!TryGetDrawingAnchor(actor, subjectDrawingAnchor, out var subjectAnchor)) return Error.DoesNotExist;
			absolute -= subjectAnchor;
		}
		// Rounds the source position to the quantum on each axis and moves the goal by the
		// rounding delta. With quantum 0.5 and x = 1.3, Nearest rounds 2.6 to 3 and adds 0.2,
		// while the default Floor rounds to 2 and adds -0.3.
		if (quantum > 0)
		{
			var source = positionActor != "" ? Actors[positionActor].Position : Geometry.ToLocal(anchor.GlobalPosition);
			for (int i = 0; i < 3; i++)
			{
				float scaled = source[i] / quantum;
				float integer = (i == 0 ? rounding.X : i == 1 ? rounding.Y : rounding.Z) switch
				{
					PositionRounding.Nearest => Mathf.Round(scaled),
					PositionRounding.Ceiling => Mathf.Ceil(scaled),
					_ => Mathf.Floor(scaled),
				};
				absolute[i] += integer * quantum - source[i];
			}
		}
		// Camera-space actors accept only one-shot placement on all axes, converted into
		// camera-local space.
		if (_cameraSpaceActors.Contains(actor))
		{
			if (axes != PositionAxes.Xyz || follow) return Error.InvalidParameter;
			absolute = Camera.ToLocal(Geometry.ToGlobal(absolute));
		}
		// Only the axes in the mask are overwritten, and the rest of the actor's position is kept.
		for (int axis = 0; axis < 3; axis++)
			if ((axes & (PositionAxes)(1 << axis)) != 0) position[axis] = absolute[axis];
		actorNode.Position = position;
		if (inheritHeading)
		{
			ActorHeadings[actor] = ActorHeadings.GetValueOrDefault(target);
			UpdateCharacterDirection(actor);
		}
		// A one-shot placement ends by removing any existing follow link.
		if (!follow) return DetachActor(actor);
		state.Target = target; state.PositionActor = positionActor; state.Anchor = anchor; state.AnchorName = anchorName; state.Offset = offset; state.Axes = axes;
		state.TargetDrawingAnchor = targetDrawingAnchor; state.SubjectDrawingAnchor = subjectDrawingAnchor;
		if (!ActorAttachments.ContainsKey(actor)) { ActorAttachments.Add(actor, state); _orderedAttachments.Add(state); }
		// Recomputes depth as one more than the deeper of the target's and the position actor's
		// depths, making passes until nothing changes. Cycles were refused above, so this settles
		// within the list's length.
		for (int i = 0; i < _orderedAttachments.Count; i++)
		{
			bool changed = false;
			foreach (var attachment in _orderedAttachments)
			{
				int depth = ActorAttachments.TryGetValue(attachment.Target, out var parent) ? parent.Depth + 1 : 0;
				if (attachment.PositionActor != "" && ActorAttachments.TryGetValue(attachment.PositionActor, out var source)) depth = Math.Max(depth, source.Depth + 1);
				changed |= attachment.Depth != depth;
				attachment.Depth = depth;
			}
			if (!changed) break;
		}
		// A stable insertion sort by depth puts each link after the ones it depends on, and keeps
		// the insertion order among links of equal depth.
		for (int i = 1; i < _orderedAttachments.Count; i++)
		{
			var moving = _orderedAttachments[i]; int position2 = i;
			while (position2 > 0 && _orderedAttachments[position2 - 1].Depth > moving.Depth) { _orderedAttachments[position2] = _orderedAttachments[position2 - 1]; position2--; }
			_orderedAttachments[position2] = moving;
		}
		return Error.Ok;
	}
	/// <summary>
	/// Detaching an actor that is not attached still returns Ok.
	/// </summary>
	public Error DetachActor(string actor)
	{
		if (!Actors.ContainsKey(actor)) return Error.DoesNotExist;
		if (ActorAttachments.Remove(actor, out var state))
		{
			for (int i = 0; i < _orderedAttachments.Count; i++) if (_orderedAttachments[i] == state) { _orderedAttachments.RemoveAt(i); break; }
			// The cleared state object stays in the per-actor pool for reuse by a later
			// AttachActor.
			state.Target = ""; state.AnchorName = ""; state.PositionActor = ""; state.Anchor = null;
		}
		return Error.Ok;
	}
	public Error SetCameraViewRotation(Quaternion rotation)
	{
		// Only finite unit quaternions are accepted.
		if (!rotation.IsFinite() || !rotation.IsNormalized()) return Error.InvalidParameter;
		_presentation?.RestorePresentationPoses();
		CameraViewRotation = rotation;
		_cameraPoseDirty = true;
		return Error.Ok;
	}
	public Error NudgeCamera(Vector3 offset, float roll)
	{
		if (!offset.IsFinite() || !float.IsFinite(roll)) return Error.InvalidParameter;
		// Unchanged values return early, so the camera pose is not marked dirty.
		if (offset == CameraNudge && roll == CameraNudgeRoll) return Error.Ok;
		CameraNudge = offset; CameraNudgeRoll = roll;
		_cameraPoseDirty = true;
		return Error.Ok;
	}
	public Error SetCameraFrustumOffset(Vector2 offset)
	{
		if (!offset.IsFinite()) return Error.InvalidParameter;
		if (Camera.Projection != Camera3D.ProjectionType.Frustum) return Error.Unavailable;
		// The offset is given in units of the camera size: with size 10, (0.1, 0) becomes (1, 0).
		Camera.FrustumOffset = offset * Camera.Size;
		_cameraPoseDirty = true;
		return Error.Ok;
	}
	public bool CameraOrbitControlEnabled { get; private set; }
	public byte CameraOrbitStopMask { get; private set; }
	/// <summary>
	/// The step and tick count are stored even when control is being turned off.
	/// </summary>
	public Error SetCameraOrbitControl(bool enabled, float step = Mathf.Pi / 4, int ticks = 8)
	{
		if (!float.IsFinite(step) || step <= 0 || step > Mathf.Pi || ticks < 1)
			return Error.InvalidParameter;
		CameraOrbitControlEnabled = enabled;
		_manualOrbitStep = step;
		_manualOrbitTicks = ticks;
		return Error.Ok;
	}
	public void SetCameraOrbitStops(byte mask) => CameraOrbitStopMask = mask;
	public Error OrbitCameraFromInput(int direction)
	{
		if (direction != -1 && direction != 1) return Error.InvalidParameter;
		if (!CameraOrbitControlEnabled || CameraTracks[(int)CameraPart.Orbit].Active) return Error.Busy;
		// Finds which of eight 45-degree sectors the heading would land in. From heading 0 with
		// step π/4 and direction -1, the wrapped heading is 7π/4, which is sector 7. The 1e-6
		// stops rounding from dropping a value just under a boundary into the sector before, and
		// the mask with 7 wraps a result of 8 to 0.
		int next = (int)Math.Floor(Mathf.PosMod(OrbitHeading + direction * _manualOrbitStep, Mathf.Tau) / (Math.PI / 4) + 1e-6) & 7;
		// A set bit in the stop mask blocks turning into that sector.
		if ((CameraOrbitStopMask & (1 << next)) != 0) return Error.Unavailable;
		return SetCameraScalar(CameraPart.Orbit, direction * _manualOrbitStep, _manualOrbitTicks, true);
	}
	public CameraResponse EyeResponse { get; private set; }
	public CameraResponse TargetResponse { get; private set; }
	/// <summary>
	/// With the response off, the goal reads as the current pose.
	/// </summary>
	public Vector3 CameraEyeGoal => EyeResponse.Enabled ? _cameraEyeGoal : CameraEye;
	public Vector3 CameraTargetGoal => TargetResponse.Enabled ? _cameraTargetGoal : CameraTarget;
	public Error SetCameraResponse(int eyeRate, int targetRate, double quantum, int fractionBits = 16, bool invertY = false)
	{
		if (eyeRate == 0 || targetRate == 0 || eyeRate < -32768 || eyeRate > 65535 ||
			targetRate < -32768 || targetRate > 65535 ||
			!double.IsFinite(quantum) || quantum <= 0 || fractionBits < 0 || fractionBits > 24)
			return Error.InvalidParameter;
		// Goals are seeded from the current pose only when responses go from off to on, so
		// reconfiguring keeps a pending goal. Both responses share the same quantum, fraction bits
		// and Y inversion.
		if (!EyeResponse.Enabled) { _cameraEyeGoal = CameraEye; _cameraTargetGoal = CameraTarget; }
		EyeResponse = new CameraResponse(eyeRate, quantum, fractionBits, invertY);
		TargetResponse = new CameraResponse(targetRate, quantum, fractionBits, invertY);
		return Error.Ok;
	}
	public Error SetCameraPoint(CameraPart component, bool end, Vector3 position)
	{
		if (component > CameraPart.Target || !position.IsFinite()) return Error.InvalidParameter;
		// Works through a ref, so the array element itself changes.
		ref var point = ref CameraPoints[(int)component];
		if (end) point.End = position; else point.Start = position;
		return Error.Ok;
	}
	public CameraCapture CaptureCamera(bool target, bool position)
	{
		// Each flag copies the live value into that point's start; the capture is returned either
		// way.
		if (target) CameraPoints[(int)CameraPart.Target].Start = CameraTarget;
		if (position) CameraPoints[(int)CameraPart.Eye].Start = CameraEye;
		return new CameraCapture(CameraEye, CameraTarget);
	}
	public Error SetCameraView(Vector3 eye, Vector3 target)
	{
		if (!eye.IsFinite() || !target.IsFinite()) return Error.InvalidParameter;
		CameraEye = eye; CameraTarget = target;
		// Goals are reset along with the pose, so an active response does not pull the camera back
		// toward an old goal.
		_cameraEyeGoal = eye; _cameraTargetGoal = target;
		_cameraPoseDirty = true;
		return Error.Ok;
	}
	public void SetCameraScriptMode(bool enabled)
	{
		CameraScriptMode = enabled;
		if (!enabled) CameraFit = null;
	}
	public Error FollowCamera(string actor, float ticks = 0)
	{
		if (!float.IsFinite(ticks) || ticks < 0) return Error.InvalidParameter;
		if (!Actors.ContainsKey(actor)) return Error.DoesNotExist;
		// Following an actor clears the fit and script mode.
		CameraFit = null; CameraScriptMode = false; CameraFollowId = actor; CameraFollowTicks = ticks;
		return Error.Ok;
	}
	public Error SetCameraGeometry(float distance, float verticalFov, float azimuth, float pitchDegrees, float spriteNear = 0f)
	{
		if (!float.IsFinite(distance) || !float.IsFinite(verticalFov) || !float.IsFinite(azimuth) ||
			!float.IsFinite(pitchDegrees) || !float.IsFinite(spriteNear) || verticalFov <= 0 || verticalFov >= 180 || Camera == null)
			return Error.InvalidParameter;
		// Negative near clip and distance are clamped rather than rejected, and distance never
		// drops below 0.01.
		SpriteNearClip = Math.Max(0f, spriteNear);
		CameraDistance = Math.Max(0.01f, distance);
		Camera.Fov = verticalFov; OrbitHeading = azimuth; OrbitPitch = Mathf.DegToRad(pitchDegrees);
		// Azimuth is used as radians, while pitch is converted from degrees. Heading 0, pitch 0
		// and distance 10 at scale 1 give an offset of (0, 0, 10).
		CameraOffset = new Vector3(Mathf.Sin(OrbitHeading) * Mathf.Cos(OrbitPitch), Mathf.Sin(OrbitPitch), Mathf.Cos(OrbitHeading) * Mathf.Cos(OrbitPitch)) * CameraDistance * CameraScale;
		return Error.Ok;
	}
	public Error SetCameraLimits(Vector2 minimum, Vector2 maximum, WalkSurface confinement = null, bool invertWalkable = false)
	{
		// Equal bounds are allowed and give a zero-size box.
		if (!minimum.IsFinite() || !maximum.IsFinite() || minimum.X > maximum.X || minimum.Y > maximum.Y) return Error.InvalidParameter;
		var lower = new Vector3(minimum.X, 0, minimum.Y); var upper = new Vector3(maximum.X, 0, maximum.Y);
		// The limits form a flat box on the XZ plane with zero height.
		CameraLimits = new Aabb(lower, upper - lower);
		CameraConfinement = confinement; CameraConfinementInverted = invertWalkable;
		return Error.Ok;
	}
	public Error SetCameraBoundsPadding(Vector2 padding)
	{
		if (!padding.IsFinite()) return Error.InvalidParameter;
		CameraBoundsPadding = padding;
		return Error.Ok;
	}
	public void SetCameraHeightCheck(bool enabled) => CameraHeightCheck = enabled;
}
