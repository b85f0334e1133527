/*
 * Moves the scene camera each frame, picks the nearest actor the player can interact with, pushes
 * actors along walk-surface triangles that carry a push, and drives per-mesh ordering-table shader
 * state. Public setters such as SetOrderingTable, SetModelOrder and SetModelScreenBound validate
 * their input, store per-actor state in dictionaries, and then call PresentOrderingTable.
 * PresentOrderingTable writes instance shader parameters on each published model mesh and calls
 * BindOrderedSurfaces. That method swaps eligible materials for ShaderMaterial copies tracked in
 * _orderBindings, keyed by view and surface index, with -1 standing for MaterialOverride.
 * ReleaseOrdering puts the replaced materials back and drops those bindings, and the sets
 * _orderedViews and _affineViews record which meshes currently hold ordering state.
 */
using Godot;
using System;
using System.Collections.Generic;
using CalnoDex.Display;

namespace CalnoDex.World
{
    public partial class FieldScene : Node3D
    {
        /// <summary>
        /// Accepts input only for the player actor, so an unknown actor or any other actor yields
        /// DoesNotExist. The axis is limited to length 1, so (3, 4) is stored as (0.6, 0.8). Speed
        /// must be finite and positive. The values are latched and flagged as pending.
        /// </summary>
        public Error SetActorControlInput(string actor, Vector2 axis, bool jump = false, float speedScale = 1.0f,
            string locomotion = null)
        {
            if (!Actors.ContainsKey(actor) || actor != PlayerId) return Error.DoesNotExist;
            if (!axis.IsFinite() || !float.IsFinite(speedScale) || speedScale <= 0.0f) return Error.InvalidParameter;
            _controlAxis = axis.LimitLength();
            // Jump is ORed in, so a jump set by an earlier call stays set even if a later call
            // passes false before the flag is cleared.
            _controlJump |= jump;
            _controlSpeed = speedScale;
            _controlAnimation = locomotion;
            _controlPending = true;
            return Error.Ok;
        }

        /// <summary>
        /// Follows the CameraFollowId actor when it exists and otherwise the player. The blend
        /// moves the goals step / CameraFollowTicks of the way, and the ticks then shrink by step.
        /// For example, step 1 with ticks 4 gives 0.25, then 1/3, then 0.5, then 1. When ticks are
        /// 0, the goals snap to the subject.
        /// </summary>
        private void UpdateFollowCamera(float step)
        {
            var subject = Actors.TryGetValue(CameraFollowId, out var followed) ? followed : Actors[PlayerId];
            float blend = CameraFollowTicks > 0.0f ? Math.Min(1.0f, step / CameraFollowTicks) : 1.0f;
            // With a response enabled, the goal continues from last frame's stored goal instead of
            // the smoothed camera position, so smoothing lag does not feed back into the goal.
            var eyeGoal = EyeResponse.Enabled ? _cameraEyeGoal : CameraEye;
            var targetGoal = TargetResponse.Enabled ? _cameraTargetGoal : CameraTarget;
            eyeGoal = eyeGoal.Lerp(subject.GlobalPosition + CameraOffset, blend);
            // The target aims half a unit above the subject's origin.
            targetGoal = targetGoal.Lerp(subject.GlobalPosition + new Vector3(0.0f, 0.5f, 0.0f), blend);
            // Limits clamp only X and Z; the target's height is never clamped by the box.
            if (CameraLimits is Aabb region)
            {
                var before = targetGoal;
                var clamped = new Vector3(Math.Clamp(targetGoal.X, region.Position.X, region.End.X), targetGoal.Y,
                    Math.Clamp(targetGoal.Z, region.Position.Z, region.End.Z));
                if (CameraConfinement is WalkSurface walkmesh)
                {
                    // The walkmesh confines the clamped point. If it reports no result, the target
                    // keeps its blended, unclamped value.
                    var surface = walkmesh.Constrain(clamped, targetGoal, CameraConfinementInverted);
                    if (surface.Ok)
                    {
                        var shifted = !Mathf.IsEqualApprox(surface.Position.X, targetGoal.X) ||
                                      !Mathf.IsEqualApprox(surface.Position.Z, targetGoal.Z);
                        targetGoal = surface.Position;
                        // When height hold is on and confinement moved the target sideways, the
                        // first such frame captures a height and later frames reuse it. For a
                        // jumping player, the height comes from the surface under them, so the
                        // jump arc is left out. Any frame without a shift releases the hold.
                        if (CameraFollowHeightHold && shifted)
                        {
                            if (!_cameraHeightHeld)
                            {
                                _cameraHeightHeld = true;
                                _cameraHeldHeight = subject.GlobalPosition.Y;
                                if (subject == Actors[PlayerId] && PlayerJump.Active)
                                {
                                    var surfacePoint = SurfacePosition(subject.Position, PlayerTriangle);
                                    if (surfacePoint.Ok) _cameraHeldHeight = surfacePoint.Position.Y;
                                }
                            }
                            targetGoal.Y = _cameraHeldHeight;
                        }
                        else _cameraHeightHeld = false;
                    }
                }
                else targetGoal = clamped;
                // The eye moves by the same offset the target was moved by, so the view direction
                // survives clamping and confinement.
                eyeGoal += targetGoal - before;
            }
            // Keeps the eye no lower than the floor of the last walkmesh layer beneath it.
            if (CameraHeightCheck && WalkmeshLayers.Length > 0)
            {
                var aboveDraw = eyeGoal;
                var drawFloor = SurfacePosition(aboveDraw, -1, WalkmeshLayers[^1]);
                if (drawFloor.Ok) eyeGoal.Y = Math.Max(eyeGoal.Y, drawFloor.Position.Y);
            }
            // Goals are stored before smoothing so the next frame resumes from them.
            _cameraEyeGoal = eyeGoal;
            _cameraTargetGoal = targetGoal;
            EyeResponse.Advance(ref CameraEye, eyeGoal);
            TargetResponse.Advance(ref CameraTarget, targetGoal);
            CameraFollowTicks = Math.Max(0.0f, CameraFollowTicks - step);
            Camera.Position = CameraEye + CameraShakeOffset;
            // LookAt runs only when eye and target are farther apart than WarmUpScale, in squared
            // distance, which avoids aiming between coincident points.
            if (CameraEye.DistanceSquaredTo(CameraTarget) > WarmUpScale)
                Camera.LookAt(CameraTarget + CameraShakeTargetOffset);
            Camera.Basis *= new Basis(CameraViewRotation * new Quaternion(Vector3.Back, CameraNudgeRoll));
            // The mirrored view rebuilds the basis from scratch. When the view is within 0.99999
            // of vertical, Forward replaces Up as the up vector, because LookingAt needs an up
            // vector that is not parallel to the direction.
            if (MirrorView && CameraEye.DistanceSquaredTo(CameraTarget) > WarmUpScale)
            {
                var forward = CameraTarget + CameraShakeTargetOffset - Camera.Position;
                Camera.Basis = Basis.LookingAt(forward,
                        Math.Abs(forward.Normalized().Dot(Vector3.Up)) > 0.99999f ? Vector3.Forward : Vector3.Up)
                    * new Basis(CameraViewRotation * new Quaternion(Vector3.Back, CameraNudgeRoll))
                    * ViewMirror;
            }
        }

        /// <summary>
        /// Scans interaction targets, keeps the closest one that passes every filter by horizontal
        /// distance, and raises InteractionRequested once with that actor. Nothing is raised when
        /// no actor qualifies.
        /// </summary>
        public void RequestInteraction()
        {
            if (!ControlEnabled || PlayerId == "") return;
            string candidate = "";
            var nearest = float.PositiveInfinity;
            foreach (var item in InteractionTargets)
            {
                string actor = item.Key;
                var target = item.Value;
                if (actor == PlayerId || !target.Interact || !Actors.TryGetValue(actor, out var subject)) continue;
                // Hidden actors are skipped unless the target supplies an Eligible callback.
                if (target.Eligible == null && !subject.Visible) continue;
                if (!ActorInteractions.GetValueOrDefault(actor, true) || !target.Enabled) continue;
                var relative = subject.Position + ActorInteractionOffsets.GetValueOrDefault(actor)
                    - Actors[PlayerId].Position;
                float horizontalDistance = new Vector2(relative.X, relative.Z).Length();
                // Box bounds with a margin set use a per-axis test. Otherwise (a cylinder) a radius is
                // used, and with no bounds the default reach is 0.35 + 0.85 = 1.2.
                bool within = ActorBounds.GetValueOrDefault(actor) is ActorBoundsState presence &&
                                presence.Shape == ActorBoundsShape.Box &&
                                InteractionBoxMargin is float margin
                                ? Math.Abs(relative.X) <= presence.Width + margin &&
                                  Math.Abs(relative.Z) <= presence.Depth + margin
                                : horizontalDistance <= (ActorBounds.GetValueOrDefault(actor)?.Radius ?? 0.35f) + 0.85f;
                // Targets more than 1.5 units above or below the player are rejected. A cylinder
                // of radius 0.5 gives a horizontal reach of 1.35.
                if (Math.Abs(relative.Y) > 1.5f || !within) continue;
                // The tolerance comes first from the target's callback, then from a fixed
                // per-actor angle. With neither, facing is not checked.
                float? tolerance = target.FacingTolerance != null
                    ? target.FacingTolerance()
                    : ActorInteractionAngles.TryGetValue(actor, out var fixedTolerance) ? fixedTolerance : null;
                // The bearing uses Atan2(x, z), so 0 points along +Z. For example, tolerance 0.5
                // with heading 0 and the target at (1, 0, 1) gives a bearing of about 0.785, so
                // the target is rejected. The test is skipped when the target sits at the player's
                // horizontal position, where the bearing is undefined.
                if (tolerance.HasValue && horizontalDistance > 0.0001f &&
                    Mathf.Abs(Mathf.AngleDifference(
                        ActorHeadings.GetValueOrDefault(PlayerId), Mathf.Atan2(relative.X, relative.Z)))
                    > tolerance.Value) continue;
                // The comparison is strict, so on equal distances the actor met first in
                // dictionary order wins.
                if (horizontalDistance < nearest) { candidate = actor; nearest = horizontalDistance; }
            }
            if (candidate != "") InteractionRequested?.Invoke(candidate, false);
        }

        /// <summary>
        /// Pushes each eligible actor one presentation step along the push of the triangle it
        /// stands on. Whether any triangle pushes is cached and rescanned only when WalkmeshLayers
        /// is replaced by a different array instance.
        /// </summary>
        private void PushBodies()
        {
            if (!ReferenceEquals(_pushLayers, WalkmeshLayers))
            {
                _pushLayers = WalkmeshLayers;
                _pushPresent = false;
                foreach (var layer in WalkmeshLayers)
                foreach (var triangle in layer.Triangles)
                    if (triangle.Push.Speed != 0.0f) { _pushPresent = true; break; }
            }
            // _pushedBodies is emptied at the end of every call, including this early return, so
            // actors listed in it are skipped for one pass only.
            if (!_pushPresent || SurfacePushScale == 0.0f) { _pushedBodies.Clear(); return; }
            // The displacement is speed × scale × 1/PresentationHz. For example, speed 3 and scale
            // 1 at 60 Hz moves 0.05 per call.
            float timeStep = (float)(1.0 / PresentationHz);
            foreach (var item in ActorPhysics)
            {
                string actor = item.Key;
                var physics = item.Value;
                bool isPlayer = actor == PlayerId;
                if (_pushedBodies.Contains(actor) || !physics.Walkmesh || !physics.SurfacePushed) continue;
                // Non-player actors that follow the player and actors with a running job are left
                // alone.
                if (!isPlayer && physics.FollowPlayer) continue;
                if (ActorJobs.ContainsKey(actor) || !Actors.TryGetValue(actor, out var subject)) continue;
                int layerIndex = ActorWalkmeshes.GetValueOrDefault(actor);
                if (layerIndex < 0 || layerIndex >= WalkmeshLayers.Length) continue;
                // The player uses WalkLayer when it is set, and otherwise the actor's indexed
                // layer.
                var layer = isPlayer
                    ? WalkLayer ?? WalkmeshLayers[layerIndex]
                    : WalkmeshLayers[layerIndex];
                ActorSteering.TryGetValue(actor, out var steering);
                // Projection is seeded with the last known triangle, or -1 when the actor has no
                // steering record.
                int seed = isPlayer ? PlayerTriangle : steering?.Triangle ?? -1;
                var current = layer.Project(subject.Position, seed);
                if (!current.Ok) continue;
                var push = layer.Triangles[current.Triangle].Push;
                bool airborne = physics.Jump.Active;
                // Airborne bodies move only on triangles flagged Airborne. Grounded bodies move
                // only on triangles flagged Grounded, and not while the player stands on a
                // support.
                if (push.Speed == 0.0f || (airborne ? !push.Airborne : (!push.Grounded ||
                        (isPlayer && PlayerSupport != ""))))
                    continue;
                float heading = push.Heading + SurfacePushHeading;
                var attempted = subject.Position + new Vector3(Mathf.Sin(heading), 0.0f, Mathf.Cos(heading))
                    * (push.Speed * SurfacePushScale * timeStep);
                // The moved point is projected under the actor's movement class. If that fails,
                // the actor stays where it is.
                var safe = layer.Project(attempted, current.Triangle, new SurfaceConstraints(
                    physics.MovementClass ?? (isPlayer ? MovementClasses.Player : MovementClasses.Actor)));
                if (!safe.Ok) continue;
                _presentation?.RestorePresentationPoses();
                // Airborne bodies keep their height so the jump arc is not snapped to the surface.
                subject.Position = airborne
                    ? new Vector3(safe.Position.X, subject.Position.Y, safe.Position.Z)
                    : safe.Position;
                // Storing the new triangle seeds the next projection from where the body ended up.
                if (isPlayer) PlayerTriangle = safe.Triangle;
                else if (steering != null) steering.Triangle = safe.Triangle;
            }
            _pushedBodies.Clear();
        }

        /// <summary>
        /// Null clears the table, which makes PresentOrderingTable treat every model as Depth. A
        /// non-null table must be valid.
        /// </summary>
        public Error SetOrderingTable(OrderingTable? table)
        {
            if (table is OrderingTable value && !value.IsValid) return Error.InvalidParameter;
            _orderingTable = table;
            PresentOrderingTable();
            return Godot.Error.Ok;
        }

        public OrderingTable? OrderingTable => _orderingTable;

        /// <summary>
        /// The actor needs at least one published mesh view. A non-Depth order requires every such
        /// mesh to carry order corners, and Unavailable is returned before any state changes. A
        /// layer needs finite components and a positive Y, and it is kept only for non-Depth
        /// orders.
        /// </summary>
        public Error SetModelOrder(string actor, ModelOrder order, Vector2? layer = null)
        {
            if (!Enum.IsDefined(order) || (layer is Vector2 depthLayer && (!depthLayer.IsFinite() || depthLayer.Y <= 0.0f)))
                return Error.InvalidParameter;
            bool known = false;
            foreach (var view in _modelViews)
            {
                if (view.Item1 != actor || !view.Item4 || view.Item2 is not MeshInstance3D mesh) continue;
                known = true;
                if (order != ModelOrder.Depth && !HasOrderCorners(mesh.Mesh))
                    return Error.Unavailable;
            }
            if (!known) return Error.DoesNotExist;
            if (order == ModelOrder.Depth) _modelOrders.Remove(actor);
            else _modelOrders[actor] = order;
            if (layer is Vector2 chosen && order != ModelOrder.Depth) _modelLayers[actor] = chosen;
            else _modelLayers.Remove(actor);
            PresentOrderingTable();
            return Error.Ok;
        }

        /// <summary>
        /// Checks that the centre and half size are finite, the margins are non-negative, and the
        /// nearest depth is finite and non-negative. The actor must have a published mesh view.
        /// Null removes the bound.
        /// </summary>
        public Error SetModelScreenBound(string actor, ModelScreenBound? bound)
        {
            if (bound is ModelScreenBound value && (!value.Centre.IsFinite() ||
                    !float.IsFinite(value.HalfSize) || !value.Margin.IsFinite() ||
                    value.Margin.X < 0.0f || value.Margin.Y < 0.0f ||
                    !float.IsFinite(value.NearestDepth) || value.NearestDepth < 0.0f))
                return Error.InvalidParameter;
            bool known = false;
            foreach (var view in _modelViews)
                if (view.Item1 == actor && view.Item4 && view.Item2 is MeshInstance3D) { known = true; break; }
            if (!known) return Error.DoesNotExist;
            if (bound is ModelScreenBound bounds) _modelBounds[actor] = bounds;
            else _modelBounds.Remove(actor);
            PresentOrderingTable();
            return Error.Ok;
        }

        public ModelScreenBound? ModelScreenBoundOf(string actor) => _modelBounds.TryGetValue(actor, out var bound)
            ? bound : null;

        public ModelOrder ModelOrderOf(string actor) => _modelOrders.GetValueOrDefault(actor);

        /// <summary>
        /// Actors without a stored layer report (0, 1), the same default PresentOrderingTable sends
        /// to the shader.
        /// </summary>
        public Vector2 ModelLayerOf(string actor) => _modelLayers.TryGetValue(actor, out var layer)
            ? layer : new Vector2(0.0f, 1.0f);

        /// <summary>
        /// True only for an ArrayMesh with at least one surface where every surface has the CUSTOM3
        /// vertex format bit. Any other mesh type yields false.
        /// </summary>
        private static bool HasOrderCorners(Mesh mesh)
        {
            if (mesh is not ArrayMesh array || array.GetSurfaceCount() == 0) return false;
            for (int surface = 0; surface < array.GetSurfaceCount(); surface++)
                if (((long)array.SurfaceGetFormat(surface) & (long)Mesh.ArrayFormat.FormatCustom3) == 0) return false;
            return true;
        }

        /// <summary>
        /// Returns early when display space, the affine grid and all ordering state are inactive,
        /// since no mesh then has anything to set or undo. Each published mesh falls back to Depth
        /// when no table is set or the mesh lacks order corners.
        /// </summary>
        private void PresentOrderingTable()
        {
            bool display = DisplaySpace.Active;
            bool grid = _affineGrid != Vector2I.Zero;
            if (!display && !grid && _modelOrders.Count == 0 && _orderBindings.Count == 0 &&
                _orderedViews.Count == 0 && _affineViews.Count == 0) return;
            if (display) PresentDisplayViews();
            var table = _orderingTable;
            var affineValue = AffineValue;
            foreach (var view in _modelViews)
            {
                if (!view.Item4 || view.Item2 is not MeshInstance3D mesh || !GodotObject.IsInstanceValid(mesh)) continue;
                var order = table is null
                    ? ModelOrder.Depth
                    : _modelOrders.GetValueOrDefault(view.Item1);
                if (order != ModelOrder.Depth && !HasOrderCorners(mesh.Mesh))
                    order = ModelOrder.Depth;
                mesh.SetInstanceShaderParameter(AffineParameter, affineValue);
                if (order == ModelOrder.Depth)
                {
                    // ordered is true if the mesh was ordered before. affine is read only when
                    // there is no grid, and then it says whether the mesh was in the affine set.
                    bool ordered = _orderedViews.Remove(mesh), affine = grid
                        ? !_affineViews.Add(mesh)
                        : _affineViews.Remove(mesh);
                    if (ordered) mesh.SetInstanceShaderParameter(OrderRuleParameter, 0.0f);
                    if (!display && !grid)
                    {
                        // With no display and no grid, a Depth mesh that held any ordering state
                        // gets its original materials back.
                        if (ordered || affine) ReleaseOrdering(mesh);
                    }
                    else
                    {
                        mesh.SetInstanceShaderParameter(OrderRuleParameter, 0.0f);
                        BindOrderedSurfaces(mesh);
                    }
                    continue;
                }
                // Table values are packed into Vector4 instance parameters, with the actor's layer
                // in the last two components of the entry vector.
                _affineViews.Remove(mesh);
                var value = table.Value;
                mesh.SetInstanceShaderParameter(OrderRuleParameter, (float)order);
                mesh.SetInstanceShaderParameter(OrderTableParameter, new Vector4(value.DepthPerUnit,
                    value.Weight3, value.Weight4, value.ExtremeWeight));
                var depthLayer = _modelLayers.TryGetValue(view.Item1, out var chosen) ? chosen :
                    new Vector2(0.0f, 1.0f);
                mesh.SetInstanceShaderParameter(OrderEntryParameter, new Vector4(value.OrderPerEntry,
                    value.EntryDepth, depthLayer.X, depthLayer.Y));
                mesh.SetInstanceShaderParameter(OrderScreenParameter, new Vector4(value.Screen.Position.X,
                    value.Screen.End.X, value.Screen.Position.Y, value.Screen.End.Y));
                mesh.SetInstanceShaderParameter(OrderLateralParameter, value.Lateral);
                mesh.SetInstanceShaderParameter(OrderCullParameter, value.CullBackFaces ? 1.0f : 0.0f);
                // LastEntry is capped at 3.0e38, so an infinite value reaches the shader as a
                // large finite number.
                mesh.SetInstanceShaderParameter(OrderLastParameter, Math.Min(value.LastEntry, 3.0e38f));
                mesh.SetInstanceShaderParameter(OrderTouchParameter, new Vector4(value.Touch.Position.X,
                    value.Touch.End.X, value.Touch.Position.Y, value.Touch.End.Y));
                // Without a bound, frame is the default struct and the flag component is 0.
                var hasFrame = _modelBounds.TryGetValue(view.Item1, out var frame);
                mesh.SetInstanceShaderParameter(OrderBoundParameter, new Vector4(frame.Centre.X, frame.Centre.Y,
                    frame.Centre.Z, frame.HalfSize));
                mesh.SetInstanceShaderParameter(OrderFrameParameter, new Vector4(frame.Margin.X, frame.Margin.Y,
                    hasFrame ? 1.0f : 0.0f, frame.NearestDepth));
                _orderedViews.Add(mesh);
                BindOrderedSurfaces(mesh);
            }
        }

        /// <summary>
        /// On first use, this seeds the set with every MeshInstance3D descendant and watches for
        /// nodes added later, undoing the watch when the scene leaves the tree. Views that were
        /// freed or are no longer descendants are dropped. Views that are not published models get
        /// rule 0 and zero affine before their materials are bound.
        /// </summary>
        private void PresentDisplayViews()
        {
            if (!IsInsideTree()) return;
            if (!_watchingDisplayViews)
            {
                _watchingDisplayViews = true;
                GetTree().NodeAdded += WatchDisplayView;
                TreeExiting += () =>
                {
                    GetTree().NodeAdded -= WatchDisplayView;
                    _watchingDisplayViews = false;
                    _displayViews.Clear();
                };
                foreach (var node in FindChildren("*", "MeshInstance3D", true, false))
                    if (node is MeshInstance3D view) _displayViews.Add(view);
            }
            HashSet<MeshInstance3D> publishable = null;
            foreach (var item in _modelViews)
                if (item.Item4 && item.Item2 is MeshInstance3D view)
                    (publishable ??= new HashSet<MeshInstance3D>()).Add(view);
            _displayViews.RemoveWhere(view => !GodotObject.IsInstanceValid(view) || !IsAncestorOf(view));
            foreach (var view in _displayViews)
            {
                if (publishable is not null && publishable.Contains(view)) continue;
                view.SetInstanceShaderParameter(OrderRuleParameter, 0.0f);
                view.SetInstanceShaderParameter(AffineParameter, Vector4.Zero);
                BindOrderedSurfaces(view);
            }
        }

        /// <summary>
        /// Only meshes below this scene are tracked.
        /// </summary>
        private void WatchDisplayView(Node node)
        {
            if (node is MeshInstance3D view && IsAncestorOf(view)) _displayViews.Add(view);
        }

        /// <summary>
        /// Key -1 marks a binding for MaterialOverride. If the view's override is no longer this
        /// binding's ordered material, the binding is rebuilt from whatever override is there now.
        /// Only unshaded or lit standard materials get a binding.
        /// </summary>
        private void BindDisplayOverride(MeshInstance3D view)
        {
            var key = (view, -1);
            var source = view.MaterialOverride;
            if (_orderBindings.TryGetValue(key, out var binding) && !ReferenceEquals(source, binding.Ordered))
            {
                _orderBindings.Remove(key);
                binding = null;
            }
            if (binding is null)
            {
                if (!IsDisplayable(source) && !IsLitStandard(source)) return;
                binding = new OrderBinding { Source = source, Ordered = new ShaderMaterial(), Override = source, Mesh = view.Mesh };
                _orderBindings[key] = binding;
                view.MaterialOverride = binding.Ordered;
            }
            SyncOrderedMaterial(binding);
        }

        /// <summary>
        /// Unshaded standard materials without billboarding and without a next pass.
        /// </summary>
        private static bool IsDisplayable(Material material) =>
            material is StandardMaterial3D standard && standard.ShadingMode == BaseMaterial3D.ShadingModeEnum.Unshaded &&
            standard.BillboardMode == BaseMaterial3D.BillboardModeEnum.Disabled &&
            standard.NextPass == null;

        /// <summary>
        /// Binds each surface separately. When display space is active and the view has a
        /// MaterialOverride, only the override is bound.
        /// </summary>
        private void BindOrderedSurfaces(MeshInstance3D view)
        {
            if (view.Mesh == null) return;
            if (view.MaterialOverride is not null && DisplaySpace.Active)
            {
                BindDisplayOverride(view);
                return;
            }
            var mesh = view.Mesh;
            int surfaces = mesh.GetSurfaceCount();
            for (int surface = 0; surface < surfaces; surface++)
            {
                var key = (view, surface);
                var current = view.GetSurfaceOverrideMaterial(surface);
                // Surfaces currently showing their depth-cue material are left alone.
                if (!_depthCueBindings.TryGetValue(key, out var cueBinding) || !ReferenceEquals(current, cueBinding.Cue))
                {
                    if (_orderBindings.TryGetValue(key, out var existing))
                    {
                        // A binding is stale if the view's mesh changed or its surface override
                        // was replaced by something other than the ordered material.
                        if (!ReferenceEquals(existing.Mesh, mesh) || !ReferenceEquals(current, existing.Ordered))
                        {
                            _orderBindings.Remove(key);
                            existing = null;
                        }
                    }
                    // If the material underneath no longer matches the stored source, the saved
                    // override is restored and the binding is rebuilt from it.
                    if (existing is not null && !ReferenceEquals(
                        existing.Override ?? mesh.SurfaceGetMaterial(surface), existing.Source))
                    {
                        view.SetSurfaceOverrideMaterial(surface, existing.Override);
                        current = existing.Override;
                        _orderBindings.Remove(key);
                        existing = null;
                    }
                    if (existing is null)
                    {
                        var source = current ?? mesh.SurfaceGetMaterial(surface);
                        bool displayable = IsDisplayable(source), distortion = source is ShaderMaterial shared &&
                            _vertexLitMaterials.ContainsValue(shared);
                        // Eligible sources are unshaded standard materials, shader materials
                        // registered as vertex-lit, or lit standard materials while display space
                        // is active.
                        if (!displayable && !distortion && (!DisplaySpace.Active || !IsLitStandard(source))) continue;
                        Material copied = source;
                        existing = new OrderBinding
                            { Source = copied, Ordered = new ShaderMaterial(), Override = current, Mesh = mesh };
                        _orderBindings[key] = existing;
                        view.SetSurfaceOverrideMaterial(surface, existing.Ordered);
                    }
                    // Runs on every pass for each binding, whether it was just created or reused.
                    SyncOrderedMaterial(existing);
                }
            }
        }

        /// <summary>
        /// A null view releases every binding. The saved material is put back only where the view
        /// still shows this binding's ordered material, on the same mesh and within the surface
        /// count. Keys are removed after the loop because the dictionary cannot change while it is
        /// enumerated.
        /// </summary>
        private void ReleaseOrdering(MeshInstance3D view)
        {
            List<(MeshInstance3D, int)> removed = null;
            foreach (var item in _orderBindings)
            {
                var key = item.Key;
                var binding = item.Value;
                if (view is not null && !ReferenceEquals(key.Item1, view)) continue;
                if (key.Item2 < 0)
                {
                    if (GodotObject.IsInstanceValid(key.Item1) && ReferenceEquals(key.Item1.MaterialOverride,
                        binding.Ordered)) key.Item1.MaterialOverride = binding.Source;
                }
                else if (GodotObject.IsInstanceValid(key.Item1) && ReferenceEquals(key.Item1.Mesh, binding.Mesh) &&
                    key.Item2 < key.Item1.GetSurfaceOverrideMaterialCount() &&
                    ReferenceEquals(key.Item1.GetSurfaceOverrideMaterial(key.Item2), binding.Ordered))
                    key.Item1.SetSurfaceOverrideMaterial(key.Item2, binding.Override);
                (removed ??= new List<(MeshInstance3D, int)>()).Add(key);
            }
            if (removed != null) foreach (var key in removed) _orderBindings.Remove(key);
        }

        /// <summary>
        /// Maps a material created by a binding back to its source and the override it replaced. It
        /// returns false with both outputs null for any other material.
        /// </summary>
        private bool OrderedSource(MeshInstance3D view, int surface, Material current, out Material source,
            out Material replaced)
        {
            if (current != null && _orderBindings.TryGetValue((view, surface), out var binding) &&
                ReferenceEquals(binding.Ordered, current))
            {
                source = binding.Source;
                replaced = binding.Override;
                return true;
            }
            source = null;
            replaced = null;
            return false;
        }

        /// <summary>
        /// Same checks as IsDisplayable, except the shading mode must be anything other than
        /// unshaded.
        /// </summary>
        private static bool IsLitStandard(Material material) =>
            material is StandardMaterial3D standard && standard.ShadingMode != BaseMaterial3D.ShadingModeEnum.Unshaded &&
            standard.BillboardMode == BaseMaterial3D.BillboardModeEnum.Disabled && standard.NextPass == null;
    }
}
