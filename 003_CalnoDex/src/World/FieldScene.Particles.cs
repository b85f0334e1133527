/*
 * Particle effects, warm-up drawing proxies, actor surface and camera queries, sprite ribbons and
 * rig heading control for the field scene. StartParticles checks every configured bank before it
 * takes a group from a stack of free groups, and it fills one pooled ParticleEffect per non-empty
 * bank. RetireParticleEffect returns that group to the stack once all of its banks have retired.
 * PrepareSurfaceProbe must cache an actor's mesh faces before ProbeActorSurface can use them.
 * Sprite ribbons are created by SetSpriteRibbon, eased each frame by AdvanceSpriteRibbons and
 * rebuilt as screen-space strips by DrawSpriteRibbon.
 */
using Godot;
using System.Collections.Generic;
using System.IO.Compression;

namespace CalnoDex.World;

public partial class FieldScene : Node3D
{
    /// <summary>
    /// All eight banks are checked before any state changes, so an invalid bank returns an error
    /// with no group reserved and no effect modified.
    /// </summary>
    public Error StartParticles(string actor)
    {
        // With no separate attachment configured, the effect is anchored to the actor that owns
        // it.
        var anchor = _particleAttachment ?? actor;
        if (!Actors.ContainsKey(actor) || !Actors.TryGetValue(anchor, out var attached))
            return Error.DoesNotExist;
        // In Anchor space, the anchored actor must have a rig that holds the configured anchor
        // name.
        if (_particleSpace == ParticleSpace.Anchor &&
            (!Rigs.TryGetValue(anchor, out var rig) || !rig.Anchors.ContainsKey(_particleAnchor)))
            return Error.DoesNotExist;
        var specified = 0;
        for (var bank = 0; bank < 8; bank++)
        {
            var values = _particleBanks[bank];
            if (values.Count == 0)
                continue;
            // Only a count of exactly zero skips a bank, so negative counts reach this check and
            // are rejected. EndDelay must be at least 1. Speed is checked as the product with
            // SpeedScale because that product is the value stored.
            if (values.Count < 0 || values.Count > _particleCapacities[bank]
                || values.Delay < 0 || values.EmissionTicks < 0 || values.StartDelay < 0
                || values.EndDelay < 1 || !values.Start.IsFinite()
                || !values.End.IsFinite() || !values.Gravity.IsFinite() || !values.Size.IsFinite()
                || !values.SizeDelta.IsFinite() || !values.Color.IsFinite()
                || !values.ColorDelta.IsFinite() || !float.IsFinite(values.Speed * values.SpeedScale)
                || !float.IsFinite(values.StartRange) || !float.IsFinite(values.EndRange)
                || !float.IsFinite(values.Angle) || !float.IsFinite(values.RotationSpeed)
                || !float.IsFinite(values.Alpha) || !float.IsFinite(values.FadeIn)
                || !float.IsFinite(values.FadeOut)
                || values.RangeMode is not ("random" or "circle" or "line"))
                return Error.InvalidData;
            // Depth is cast to byte, so only underlying values 0 through 3 pass. Depth is also
            // part of the material key below.
            if ((byte)values.Depth > 3)
                return Error.InvalidData;
            // Materials are looked up by texture, blend, linear flag and depth, and a shape or
            // material that is not registered fails the whole start.
            if (!ParticleShapes.TryGetValue(values.Shape, out var info)
                || !_particleMaterials.ContainsKey((info.Texture, values.Blend, info.Linear, values.Depth)))
                return Error.FileMissingDependencies;
            // The number of non-empty banks becomes the group's retire counter, so the group is
            // freed only after that many effects have been retired.
            specified++;
        }
        // A start with every bank empty succeeds without consuming a group.
        if (specified == 0)
            return Error.Ok;
        if (_freeParticleCount == 0)
            return Error.OutOfMemory;
        // The free list is used as a stack: with three free groups, index 2 is taken and the count
        // drops to 2.
        var group = _freeParticleGroups[--_freeParticleCount];
        _particleGroupBanks[group] = specified;
        for (var bank = 0; bank < 8; bank++)
        {
            var values = _particleBanks[bank];
            if (values.Count == 0)
                continue;
            // Each bank has its own effect slot within the group, sized for at least this bank's
            // count.
            var effect = ParticleGroup(group, bank, values.Count);
            var shape = ParticleShapes[values.Shape];
            effect.Owner = actor;
            effect.Texture = shape.Texture;
            effect.Linear = shape.Linear;
            // Pixel size makes the texture's full width span shape.Size.X world units: a 0.5-unit
            // shape with a 64-pixel texture gives 0.0078125 per pixel.
            effect.PixelSize = shape.Size.X / shape.Texture.GetWidth();
            effect.Offset = shape.Offset;
            // The offsets are copied element by element into the effect's own array, so later
            // edits to the bank do not reach a running effect.
            values.ViewOffsets.CopyTo(effect.ViewOffsets, 0);
            effect.Attachment = anchor;
            effect.Space = _particleSpace;
            effect.Anchor = _particleAnchor;
            effect.HeadingOffset = _particleHeadingOffset;
            effect.StartOrigin = _particleStartOrigin;
            effect.Count = values.Count;
            effect.Age = 0;
            effect.Delay = values.Delay;
            effect.EmissionTicks = values.EmissionTicks;
            effect.StartDelay = values.StartDelay;
            effect.EndDelay = values.EndDelay;
            effect.Blend = values.Blend;
            effect.RangeMode = values.RangeMode;
            effect.Prewarm = values.Prewarm;
            effect.RandomRotation = values.RandomRotation;
            effect.Start = values.Start;
            effect.End = values.End;
            // Bank gravity is given in the Geometry node's frame and is rotated into world space
            // once, at start.
            effect.Gravity = Geometry.GlobalBasis * values.Gravity;
            effect.Size = values.Size;
            effect.SizeDelta = values.SizeDelta;
            effect.Color = values.Color;
            effect.ColorDelta = values.ColorDelta;
            effect.StartRange = values.StartRange;
            effect.EndRange = values.EndRange;
            effect.Speed = values.Speed * values.SpeedScale;
            effect.Rotation = values.Angle;
            effect.RotationSpeed = values.RotationSpeed;
            effect.Alpha = values.Alpha;
            effect.FadeIn = values.FadeIn;
            effect.FadeOut = values.FadeOut;
            // The pooled root is reset so that a reused node carries no transform from its
            // previous effect.
            effect.Node.GlobalTransform = Transform3D.Identity;
            effect.Node.Visible = !_particlesSuspended;
            var material = _particleMaterials[(shape.Texture, values.Blend, shape.Linear, values.Depth)];
            // Only the first Count particles are reset. Age -1 with Live false marks each one as
            // not yet emitted.
            for (var index = 0; index < effect.Count; index++)
            {
                var particle = effect.Particles[index];
                var sprite = particle.Sprite;
                particle.Age = -1;
                particle.Live = false;
                particle.ResetPose = true;
                particle.Velocity = Vector3.Zero;
                sprite.Visible = false;
                sprite.Texture = shape.Texture;
                sprite.PixelSize = effect.PixelSize;
                // Sprite3D offsets are measured in pixels, so the world offset is divided by pixel
                // size: 0.1 units at 0.01 per pixel becomes 10 pixels.
                sprite.Offset = shape.Offset / effect.PixelSize;
                // Additive blending forces linear filtering even on shapes that are not marked
                // linear.
                sprite.TextureFilter = shape.Linear || values.Blend == "add"
                    ? BaseMaterial3D.TextureFilterEnum.Linear
                    : BaseMaterial3D.TextureFilterEnum.Nearest;
                sprite.MaterialOverride = material;
            }
            ParticleEffects.Add(effect);
        }
        return Error.Ok;
    }

    /// <summary>
    /// When on-demand preparation is off, the stored slot is returned without being created or
    /// grown. When it is on, the slot gets a hidden root node the first time it is used, and its
    /// particle array grows to at least count but never shrinks.
    /// </summary>
    private ParticleEffect ParticleGroup(int group, int bank, int count)
    {
        var effect = _particleGroups[group, bank];
        if (!_particlesOnDemand)
            return effect;
        if (effect == null)
        {
            var root = new Node3D { Visible = false };
            AddChild(root);
            effect = _particleGroups[group, bank] = new ParticleEffect
            {
                Node = root,
                Group = group,
                Particles = System.Array.Empty<Particle>()
            };
        }
        // A slot holding 4 particles and asked for 6 keeps its 4, adds 2 new billboard sprites and
        // raises PreparedParticleCount by 2.
        if (effect.Particles.Length >= count)
            return effect;
        var particles = new Particle[count];
        System.Array.Copy(effect.Particles, particles, effect.Particles.Length);
        for (var index = effect.Particles.Length; index < count; index++)
        {
            var sprite = new Sprite3D
            {
                Visible = false,
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled
            };
            effect.Node.AddChild(sprite);
            _presentation?.PreparePresentationPose(sprite, true);
            particles[index] = new Particle { Sprite = sprite };
            PreparedParticleCount++;
        }
        effect.Particles = particles;
        return effect;
    }

    public void StopParticles(string actor, bool immediate = false)
    {
        // The loop runs backwards so that RemoveAt does not shift entries that have not been
        // visited yet.
        for (var index = ParticleEffects.Count - 1; index >= 0; index--)
        {
            var effect = ParticleEffects[index];
            if (effect.Owner != actor)
                continue;
            // Without immediate, only emission stops. The effect stays in the list and the
            // particles already emitted carry on.
            effect.EmissionTicks = 0;
            if (immediate)
            {
                RetireParticleEffect(effect);
                ParticleEffects.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Hides the effect and its particles and releases its group share. Removing the effect from
    /// ParticleEffects is left to the caller.
    /// </summary>
    private void RetireParticleEffect(ParticleEffect effect)
    {
        effect.Age = -1;
        effect.Node.Visible = false;
        effect.Owner = string.Empty;
        for (var index = 0; index < effect.Count; index++)
        {
            var particle = effect.Particles[index];
            particle.Live = false;
            particle.Age = -1;
            particle.ResetPose = true;
            particle.Sprite.Visible = false;
        }
        // A group started with two banks goes to 1 at the first retire and to 0 at the second, and
        // only then is it pushed back onto the free stack.
        if (--_particleGroupBanks[effect.Group] == 0)
            _freeParticleGroups[_freeParticleCount++] = effect.Group;
    }

    public IReadOnlyList<MeshInstance3D> WarmUpDrawings => _warmUps;

    /// <summary>
    /// For each distinct mesh and material-override pair under root, a proxy copy is placed in
    /// front of the camera for a short time. _warmed persists across calls, so a pair already
    /// warmed is never warmed again.
    /// </summary>
    public void WarmUpDrawingsUnder(Node root)
    {
        if (Camera == null || !GodotObject.IsInstanceValid(Camera)) return;
        foreach (var node in root.FindChildren("*", "MeshInstance3D", true, false))
        {
            // Proxies already in _warmUps are skipped so they are not duplicated when root
            // contains the camera.
            if (node is not MeshInstance3D source || source.Mesh == null || _warmUps.Contains(source))
                continue;
            // A mesh with no material override uses 0 as the second half of its key.
            var key = (source.Mesh.GetInstanceId(), source.MaterialOverride?.GetInstanceId() ?? 0UL);
            if (!_warmed.Add(key))
                continue;
            var proxy = new MeshInstance3D
            {
                Name = "WarmUp",
                Mesh = source.Mesh,
                MaterialOverride = source.MaterialOverride,
                MaterialOverlay = source.MaterialOverlay,
                Layers = source.Layers,
                CastShadow = source.CastShadow,
                Transparency = source.Transparency,
                Position = new Vector3(0, 0, -1),
                Scale = Vector3.One * WarmUpScale
            };
            for (var surface = 0; surface < source.GetSurfaceOverrideMaterialCount(); surface++)
                proxy.SetSurfaceOverrideMaterial(surface, source.GetSurfaceOverrideMaterial(surface));
            Camera.AddChild(proxy);
            _warmUps.Add(proxy);
        }
        // Each call that leaves proxies pending resets the countdown to two StepWarmUp calls.
        if (_warmUps.Count > 0)
            _warmUpFrames = 2;
    }

    /// <summary>
    /// Counts down once per call. With a countdown of 2, the first call leaves it at 1 and returns,
    /// and the second call frees every proxy and clears the list.
    /// </summary>
    private void StepWarmUp()
    {
        if (_warmUps.Count == 0 || --_warmUpFrames > 0)
            return;
        foreach (var proxy in _warmUps)
            if (GodotObject.IsInstanceValid(proxy)) proxy.QueueFree();
        _warmUps.Clear();
    }

    /// <summary>
    /// Caches the face arrays of the actor's model meshes by source mesh. ActorSurfaceHeight
    /// reached through ProbeActorSurface returns Unconfigured for any mesh not cached here.
    /// </summary>
    public Error PrepareSurfaceProbe(string actorId)
    {
        if (!Actors.ContainsKey(actorId))
            return Error.DoesNotExist;
        // Room for every actor is reserved in the enabled-surface set ahead of later calls to
        // SetActorCollisionSurface.
        ActorCollisionSurfaces.EnsureCapacity(Actors.Count);
        foreach (var view in _modelViews)
            if (view.Actor == actorId && view.Model && view.Node is MeshInstance3D { Mesh: not null } drawing &&
                !_projectedFaces.ContainsKey(SourceMeshOf(drawing.Mesh)))
                _projectedFaces.Add(SourceMeshOf(drawing.Mesh), SourceMeshOf(drawing.Mesh).GetFaces());
        return Error.Ok;
    }

    /// <summary>
    /// A null flag leaves that membership unchanged. True adds the actor and false removes it.
    /// </summary>
    public Error SetActorCollisionSurface(string actorId, bool? enabled, bool? carry = null)
    {
        if (!Actors.ContainsKey(actorId))
            return Error.DoesNotExist;
        if (enabled == true)
            ActorCollisionSurfaces.Add(actorId);
        else if (enabled == false)
            ActorCollisionSurfaces.Remove(actorId);
        if (carry == true)
            ActorCarrySurfaces.Add(actorId);
        else if (carry == false)
            ActorCarrySurfaces.Remove(actorId);
        return Error.Ok;
    }

    /// <summary>
    /// Contact stays not-found with height 0 when the actor's surface is disabled or when no
    /// triangle covers the target's X and Z. Errors from the height lookup are returned as they
    /// are.
    /// </summary>
    public Error ProbeActorSurface(string actorId, string targetId, out SurfaceContact contact)
    {
        contact = default;
        if (!Actors.ContainsKey(actorId) || !Actors.TryGetValue(targetId, out var target))
            return Error.DoesNotExist;
        var found = false;
        var height = 0.0f;
        if (ActorCollisionSurfaces.Contains(actorId))
        {
            var error = ActorSurfaceHeight(actorId, target.GlobalPosition, false, out found, out height);
            if (error != Error.Ok)
                return error;
        }
        contact = new SurfaceContact(found, found ? height : 0.0f);
        return Error.Ok;
    }

    /// <summary>
    /// Projects each triangle of the actor's world-space meshes onto the XZ plane, tests the point
    /// with barycentric weights, and keeps the highest interpolated Y. With cache false, a mesh
    /// that has not been prepared stops the search with Unconfigured.
    /// </summary>
    private Error ActorSurfaceHeight(string actorId, Vector3 point, bool cache, out bool intersects, out float height)
    {
        intersects = false;
        height = float.NegativeInfinity;
        foreach (var view in _modelViews)
        {
            if (view.Actor != actorId || !view.Model || view.Node is not MeshInstance3D { Mesh: not null } drawing)
                continue;
            var source = SourceMeshOf(drawing.Mesh);
            if (!_projectedFaces.TryGetValue(source, out var verts))
            {
                if (!cache)
                    return Error.Unconfigured;
                verts = source.GetFaces();
                _projectedFaces.Add(source, verts);
            }
            var basis = drawing.GlobalTransform;
            // Faces come as flat vertex triples, and an incomplete trailing triple is ignored.
            for (var index = 0; index + 2 < verts.Length; index += 3)
            {
                var a_point = basis * verts[index];
                var b_point = basis * verts[index + 1];
                var c_point = basis * verts[index + 2];
                // This is the signed doubled area of the triangle projected onto XZ. A value near
                // zero means the triangle is degenerate or edge-on from above, so it cannot be
                // tested.
                var denominator = (b_point.Z - c_point.Z) * (a_point.X - c_point.X) +
                                  (c_point.X - b_point.X) * (a_point.Z - c_point.Z);
                if (Mathf.Abs(denominator) < 0.000001f)
                    continue;
                // b weights a_point and c weights b_point. For a=(0,0), b=(1,0), c=(0,1) in (X,Z)
                // and a point at (0.25,0.25), the denominator is 1, b is 0.5, c is 0.25 and
                // c_point's weight is 0.25.
                var b = ((b_point.Z - c_point.Z) * (point.X - c_point.X) +
                         (c_point.X - b_point.X) * (point.Z - c_point.Z)) / denominator;
                var c = ((c_point.Z - a_point.Z) * (point.X - c_point.X) +
                         (a_point.X - c_point.X) * (point.Z - c_point.Z)) / denominator;
                // The small tolerance lets points lying on a shared edge count as inside.
                if (b < -0.00001f || c < -0.00001f || b + c > 1.00001f)
                    continue;
                intersects = true;
                // Height starts at negative infinity, so the highest covering triangle wins when
                // surfaces overlap.
                height = Mathf.Max(height, b * a_point.Y + c * b_point.Y + (1.0f - b - c) * c_point.Y);
            }
        }
        return Error.Ok;
    }

    /// <summary>
    /// Projects the actor's position to pixel coordinates for the given viewport size and tests
    /// them against the rectangle. Points in front of the near plane, or with a near-zero clip W,
    /// leave visibility at its default.
    /// </summary>
    public Error QueryActorVisibility(string actorId, Vector2 viewport, Rect2 rectangle, out ActorVisibility visibility)
    {
        visibility = default;
        if (!viewport.IsFinite() || viewport.X <= 0.0f || viewport.Y <= 0.0f || !rectangle.Position.IsFinite() ||
            !rectangle.Size.IsFinite() || rectangle.Size.X < 0.0f || rectangle.Size.Y < 0.0f)
            return Error.InvalidParameter;
        if (!Actors.TryGetValue(actorId, out var actor))
            return Error.DoesNotExist;
        var point = Camera.ToLocal(actor.GlobalPosition);
        if (-point.Z < Camera.Near)
            return Error.Ok;
        var clip = Camera.GetCameraProjection() * new Vector4(point.X, point.Y, point.Z, 1.0f);
        if (Mathf.Abs(clip.W) <= 0.000001f)
            return Error.Ok;
        // Normalized coordinates in -1..1 are mapped to 0..1 with Y flipped, because pixel Y grows
        // downward: NDC (0,0) on a 640×480 viewport gives (320,240).
        var projected = new Vector2(
            (clip.X / clip.W * 0.5f + 0.5f),
            (0.5f - clip.Y / clip.W * 0.5f)) * viewport;
        visibility = new ActorVisibility(rectangle.HasPoint(projected));
        return Error.Ok;
    }

    public Error SampleSurface(Vector3 point, int layer, out SurfaceHit surface)
    {
        surface = SurfaceHit.Missing;
        // The unsigned cast rejects negative layers along with layers past the end.
        if (!point.IsFinite() || (uint)layer >= WalkmeshLayers.Length)
            return Error.InvalidData;
        surface = SurfacePosition(point, -1, WalkmeshLayers[layer]);
        return surface.Ok ? Error.Ok : Error.InvalidData;
    }

    public Error QueryActorAlignment(string actorId, Vector3 point, out ActorAlignment alignment)
    {
        alignment = default;
        if (!point.IsFinite())
            return Error.InvalidParameter;
        if (!Actors.TryGetValue(actorId, out var actor))
            return Error.DoesNotExist;
        // A heading of 0 points along +Z, matching Atan2(X, Z).
        var direction = point - actor.Position;
        var heading = Mathf.Atan2(direction.X, direction.Z);
        // The difference is wrapped into -π..π, so a raw difference of 3π/2 becomes -π/2 before
        // the tolerance test.
        var error = Mathf.Wrap(heading - ActorHeadings.GetValueOrDefault(actorId), -Mathf.Pi, Mathf.Pi);
        alignment = new ActorAlignment(Mathf.Abs(error) <= 0.0015339808f);
        return Error.Ok;
    }

    public CameraOrbit MeasureCameraOrbit()
    {
        // Yaw is returned in radians wrapped to 0..τ, pitch is in degrees above the horizontal,
        // and the last value is the distance between the two camera points.
        var vector = CameraPoints[0].End - CameraPoints[1].End;
        return new CameraOrbit(Mathf.PosMod(Mathf.Atan2(vector.X, vector.Z), Mathf.Tau),
            Mathf.RadToDeg(Mathf.Atan2(vector.Y, new Vector2(vector.X, vector.Z).Length())), vector.Length());
    }

    /// <summary>
    /// Any ribbon already using this id is cleared first, so the call replaces it. One material is
    /// shared by two top-level meshes: drawing 0 is in front and drawing 1 is behind.
    /// </summary>
    public Error SetSpriteRibbon(string id, string owner, SpriteRibbonSpec spec)
    {
        if (string.IsNullOrEmpty(id) || !Actors.ContainsKey(owner)
            || !CharacterSprites.ContainsKey(owner) || !spec.IsValid())
            return Error.InvalidParameter;
        ClearSpriteRibbon(id);
        var texture = ImageTexture.CreateFromImage(spec.Texture);
        var material = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest,
            AlbedoTexture = texture,
            AlbedoColor = spec.Color,
            BlendMode = spec.Blend == "add" ? BaseMaterial3D.BlendModeEnum.Add
                : spec.Blend == "subtract" ? BaseMaterial3D.BlendModeEnum.Sub
                : BaseMaterial3D.BlendModeEnum.Mix
        };
        var meshes = new ImmediateMesh[2];
        var drawings = new MeshInstance3D[2];
        for (var depth = 0; depth < meshes.Length; depth++)
        {
            meshes[depth] = new ImmediateMesh();
            drawings[depth] = new MeshInstance3D
            {
                Mesh = meshes[depth],
                MaterialOverride = material,
                Visible = false,
                TopLevel = true,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
            };
            Geometry.AddChild(drawings[depth]);
            // Because the drawings are top-level with an identity transform, the vertices written
            // by DrawSpriteRibbon are world coordinates.
            drawings[depth].GlobalTransform = Transform3D.Identity;
        }
        _ribbons[id] = new SpriteRibbon
        {
            Owner = owner,
            Spec = spec,
            Current = new Vector2[spec.Anchors.Length],
            Drawings = drawings,
            Meshes = meshes,
            Material = material
        };
        return Error.Ok;
    }

    /// <summary>
    /// Only the flag changes here, and the segment assignment follows at the next draw.
    /// </summary>
    public Error SetSpriteRibbonLayer(string id, int layer, bool behind)
    {
        if (!_ribbons.TryGetValue(id, out var ribbon))
            return Error.DoesNotExist;
        if ((uint)layer >= (uint)ribbon.Spec.Behind.Length)
            return Error.InvalidParameter;
        ribbon.Spec.Behind[layer] = behind;
        return Error.Ok;
    }

    public Error ClearSpriteRibbon(string id)
    {
        // Clearing an id that does not exist still returns Ok, so repeated clears are harmless.
        if (!_ribbons.Remove(id, out var ribbon))
            return Error.Ok;
        foreach (var drawing in ribbon.Drawings)
        {
            // The drawing is detached right away so it is no longer under Geometry while its
            // queued free waits for the end of the frame.
            drawing.GetParent()?.RemoveChild(drawing);
            drawing.QueueFree();
        }
        return Error.Ok;
    }

    public bool HasSpriteRibbon(string id) => _ribbons.ContainsKey(id);

    public bool TryGetSpriteRibbonPoints(string id, out System.ReadOnlySpan<Vector2> points)
    {
        points = default;
        // No points are given until an advance has resolved every anchor at least once.
        if (!_ribbons.TryGetValue(id, out var ribbon) || !ribbon.Started)
            return false;
        // The span views the ribbon's own array, so later advances change the values it shows.
        points = ribbon.Current;
        return true;
    }

    /// <summary>
    /// Without a quantum this is a plain lerp. With one, the gap is rounded to whole quanta, scaled
    /// by follow and truncated: from 0 to 10 with quantum 2 and follow 0.5 gives 5 steps, then 2.5
    /// truncated to 2, so the result is 4. A one-quantum gap with follow below 1 does not move.
    /// </summary>
    private static float RibbonStep(float from, float to, float follow, float quantum)
    {
        if (quantum <= 0.0f)
            return from + (to - from) * follow;
        var steps = System.Math.Round((to - from) / quantum);
        return from + (float)(System.Math.Truncate(steps * follow) * quantum);
    }

    private void AdvanceSpriteRibbons(bool advanceActors)
    {
        foreach (var ribbon in _ribbons.Values)
        {
            var spec = ribbon.Spec;
            // Each call hides both drawings and zeroes the counts, so a ribbon shows only if it is
            // drawn again in this call.
            foreach (var drawing in ribbon.Drawings) drawing.Visible = false;
            ribbon.BehindSegments = ribbon.FrontSegments = 0;
            if (!Actors.TryGetValue(ribbon.Owner, out var owner) || !owner.IsInsideTree() ||
                !CharacterSprites.TryGetValue(ribbon.Owner, out var sprite))
                continue;

            var complete = true;
            for (var index = 0; index < spec.Anchors.Length; index++)
            {
                // A missing anchor abandons the ribbon for this call. Anchors updated before it
                // keep their new values, and Started stays unchanged.
                if (!TryGetDrawingAnchor(ribbon.Owner, spec.Anchors[index], out var drawn))
                {
                    complete = false;
                    break;
                }
                var target = new Vector2(drawn.X, drawn.Y);
                // Before the first complete pass, and for anchors below the Snapped index, points
                // jump straight to the target. The rest ease only when actors advance.
                if (!ribbon.Started || index < spec.Snapped)
                    ribbon.Current[index] = target;
                else if (advanceActors)
                    ribbon.Current[index] = new Vector2(
                        RibbonStep(ribbon.Current[index].X, target.X, spec.Follow, spec.Quantum),
                        RibbonStep(ribbon.Current[index].Y, target.Y, spec.Follow, spec.Quantum));
            }
            if (!complete)
                continue;
            ribbon.Started = true;
            if (owner.Visible && sprite.IsVisibleInTree())
                DrawSpriteRibbon(ribbon, sprite.GlobalPosition);
        }
    }

    /// <summary>
    /// Each sample point is a weighted sum of the anchor points laid on the camera's right and up
    /// axes around origin. Consecutive samples become quads of constant pixel width, which are
    /// projected back into the world at the sprite's depth and split between the front and behind
    /// meshes.
    /// </summary>
    private void DrawSpriteRibbon(SpriteRibbon ribbon, Vector3 origin)
    {
        var spec = ribbon.Spec;
        var anchorCount = spec.Anchors.Length;
        // Weights are stored per sample and then per anchor: 3 anchors with 12 weights give 4
        // samples and at most 3 segments.
        var sampleCount = spec.Samples.Length / anchorCount;
        var basis = Camera.GlobalBasis;
        var right = basis.X; var up = basis.Y;
        // The scratch buffer is shared by all ribbons and only ever grows.
        if (_ribbonSamples.Length < sampleCount)
            _ribbonSamples = new Vector3[sampleCount];
        for (var sample = 0; sample < sampleCount; sample++)
        {
            var local = Vector2.Zero;
            for (var anchor = 0; anchor < anchorCount; anchor++)
                local += ribbon.Current[anchor] * spec.Samples[sample * anchorCount + anchor];
            _ribbonSamples[sample] = origin + right * local.X + up * local.Y;
        }
        var depth = -Camera.ToLocal(origin).Z;
        // Returning here leaves both drawings hidden, as the caller has already hidden them.
        if (depth <= Camera.Near) return;
        var viewport = Camera.GetViewport().GetVisibleRect();
        var viewportHeight = viewport.Size.Y;
        // Width is scaled from the reference height: width 8 with a reference of 240 on a
        // 480-pixel viewport gives a half-width of 8 pixels.
        var halfWidth = spec.Width * 0.5f * viewportHeight / spec.ReferenceHeight;
        // Each segment samples a column one texel wide, chosen by segment index modulo Columns.
        var step = 1.0f / spec.Texture.GetWidth();
        foreach (var mesh in ribbon.Meshes) mesh.ClearSurfaces();
        var frontOpen = false; var behindOpen = false;
        var segment = 0;
        ribbon.BehindSegments = ribbon.FrontSegments = 0;
        for (var sample = 0; sample + 1 < sampleCount; sample++)
        {
            var from = _ribbonSamples[sample]; var to = _ribbonSamples[sample + 1];
            if (from.IsEqualApprox(to) || Camera.IsPositionBehind(from) || Camera.IsPositionBehind(to))
                continue;
            var fromScreen = Camera.UnprojectPosition(from); var toScreen = Camera.UnprojectPosition(to);
            var tangent = toScreen - fromScreen;
            if (tangent.LengthSquared() == 0.0f) continue;
            var offset = new Vector2(-tangent.Y, tangent.X).Normalized() * halfWidth;
            // Only the first drawn segment computes its own start corners. Later ones reuse the
            // previous end corners, so neighbouring quads share an edge. Skipped samples do not
            // advance segment.
            if (segment == 0)
            {
                ribbon.Corners[0] = fromScreen - offset;
                ribbon.Corners[1] = fromScreen + offset;
            }
            var startLeft = ribbon.Corners[0]; var startRight = ribbon.Corners[1];
            var endLeft = toScreen - offset; var endRight = toScreen + offset;
            ribbon.Corners[0] = endLeft; ribbon.Corners[1] = endRight;
            // With SegmentsPerLayer 2, segments 0–1 use layer 0, 2–3 use layer 1, and later
            // segments stay on the last layer. A non-positive value gives -1, which means the
            // front mesh at the sprite's own depth.
            var layer = spec.SegmentsPerLayer > 0
                ? System.Math.Min(segment / spec.SegmentsPerLayer, spec.Behind.Length - 1) : -1;
            var drawingIndex = layer >= 0 && spec.Behind[layer] ? 1 : 0;
            // Behind layers are pushed LayerDepth farther from the camera and front layers are
            // pulled the same distance nearer.
            var layerDepth = depth + (layer < 0 ? 0.0f : drawingIndex == 1 ? spec.LayerDepth : -spec.LayerDepth);
            var mesh = ribbon.Meshes[drawingIndex];
            // Surfaces are begun lazily, so a mesh that receives no segment gets no surface and
            // stays hidden.
            if (drawingIndex == 0 ? !frontOpen : !behindOpen)
            {
                mesh.SurfaceBegin(Mesh.PrimitiveType.Triangles);
                if (drawingIndex == 0) frontOpen = true; else behindOpen = true;
            }
            var left = (segment % spec.Columns) * step;
            var right_u = left + step;
            var rowOffset = spec.RowSpan;
            var startLeftWorld = Camera.ProjectPosition(startLeft, layerDepth);
            var startRightWorld = Camera.ProjectPosition(startRight, layerDepth);
            var endLeftWorld = Camera.ProjectPosition(endLeft, layerDepth);
            var endRightWorld = Camera.ProjectPosition(endRight, layerDepth);
            // Two triangles, (startLeft, startRight, endLeft) and (startRight, endRight, endLeft).
            // V runs from 0 at the start edge to RowSpan at the end edge.
            mesh.SurfaceSetUV(new Vector2(left, 0)); mesh.SurfaceAddVertex(startLeftWorld);
            mesh.SurfaceSetUV(new Vector2(right_u, 0)); mesh.SurfaceAddVertex(startRightWorld);
            mesh.SurfaceSetUV(new Vector2(left, rowOffset)); mesh.SurfaceAddVertex(endLeftWorld);
            mesh.SurfaceSetUV(new Vector2(right_u, 0)); mesh.SurfaceAddVertex(startRightWorld);
            mesh.SurfaceSetUV(new Vector2(right_u, rowOffset)); mesh.SurfaceAddVertex(endRightWorld);
            mesh.SurfaceSetUV(new Vector2(left, rowOffset)); mesh.SurfaceAddVertex(endLeftWorld);
            if (drawingIndex == 0) ribbon.FrontSegments++;
            else ribbon.BehindSegments++;
            segment++;
        }
        for (var index = 0; index < 2; index++)
        {
            if (index == 0 ? !frontOpen : !behindOpen) continue;
            ribbon.Meshes[index].SurfaceEnd();
            ribbon.Drawings[index].Visible = true;
            // The sorting offset moves each drawing's sort position against its depth shift.
            ribbon.Drawings[index].SortingOffset = index == 1 ? -spec.LayerDepth : spec.LayerDepth;
        }
    }

    /// <summary>
    /// Counts are reported only for drawings left visible by the most recent advance.
    /// </summary>
    public (int Front, int Behind) SpriteRibbonSegments(string id) =>
        _ribbons.TryGetValue(id, out var ribbon)
            ? ((ribbon.Drawings[0].Visible ? ribbon.FrontSegments : 0), (ribbon.Drawings[1].Visible ? ribbon.BehindSegments : 0))
            : (0, 0);

    public Error SetRigHeadingFromAnimation(string actor, string anchor, float offset, bool enabled)
    {
        if (!float.IsFinite(offset))
            return Error.InvalidParameter;
        if (!Rigs.TryGetValue(actor, out var rig) ||
            !rig.Anchors.TryGetValue(anchor, out var node))
            return Error.DoesNotExist;
        // Presentation poses are restored before the rig is edited, and the dirty flag makes the
        // presentation be recomputed afterwards.
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        // When animation gives up heading control, the body's yaw goes back to the stored actor
        // heading and the anchor node's yaw is set to the offset. The node, offset and flag are
        // stored whether or not this branch runs.
        if (rig.AnimationOwnsHeading && !enabled)
        {
            var body = rig.Rotation;
            body.Y = ActorHeadings.GetValueOrDefault(actor);
            rig.Rotation = body;
            var pivot = node.Rotation;
            pivot.Y = offset;
            node.Rotation = pivot;
        }
        rig.HeadingNode = node;
        rig.HeadingOffset = offset;
        rig.AnimationOwnsHeading = enabled;
        return Error.Ok;
    }
}
