/*
 * Starts, interrupts and settles per-actor travel jobs, and builds two kinds of field geometry:
 * keyed immediate-mode triangle meshes and vertex-lit replacements for standard materials. Every
 * travel entry point validates its input, interrupts the actor's current job through
 * FinishActorTravel, reconfigures the actor's reusable travel state, stores it in ActorJobs and,
 * when a completion callback is given, registers it in _travelWaits under the caller's receipt.
 * FinishActorTravel is the single exit path: it clears the receipt and callback, removes both
 * registrations, applies arrival facing or hiding, and notifies the caller. Triangle drawing
 * caches one shader per blend mode and one material per texture and blend pair. Vertex lighting
 * tracks registered surfaces so that SetVertexLight can swap their materials whenever a light set
 * changes.
 */
using System;
using System.Collections.Generic;
using Godot;
using CalnoDex.Flow;

namespace CalnoDex.World;

public partial class FieldScene : Node3D
{
    public Error TravelActor(
        string actorId,
        in ActorTravelOptions options,
        in PresentationReceipt receipt = default,
        ActorTravelCompletion completed = null)
    {
        // An unknown actor yields InvalidParameter; every malformed option yields InvalidData
        // before any state is touched.
        if (!Actors.TryGetValue(actorId, out Node3D actor))
            return Error.InvalidParameter;
        // A null Ticks or MaxTicks passes, because the pattern `is < 1` is false for null. A
        // callback needs an awaited receipt that is not already registered, because
        // _travelWaits.Add below would throw on a duplicate key.
        if (!options.Destination.IsFinite() ||
            options.ArrivalFacing is { } arrivalFacing && !float.IsFinite(arrivalFacing) ||
            options.Speed is { } checkedSpeed && !float.IsFinite(checkedSpeed) ||
            options.Ticks is < 1 || options.MaxTicks is < 1 ||
            options.GravityPerTick is { } gravity && !double.IsFinite(gravity) ||
            options.GroundLayer is { } checkedGround && (uint)checkedGround >= WalkmeshLayers.Length ||
            completed is not null && (!receipt.Awaited || _travelWaits.ContainsKey(receipt)))
            return Error.InvalidData;
        _presentation?.RestorePresentationPoses();
        var destination = options.Destination;
        if (!options.HasHeight)
            destination.Y = actor.Position.Y;
        // The explicit or per-actor speed is scaled by the actor's time scale. For example, a
        // speed of 2 with a scale of 0.5 moves 1 unit per second.
        float speed = (options.Speed
            ?? ActorSpeeds.GetValueOrDefault(actorId, DefaultActorSpeed)) *
            ActorTimeScales.GetValueOrDefault(actorId, 1.0f);
        // Without explicit Ticks, the count is distance over speed in seconds, times
        // PresentationHz, rounded up. A distance of 3 at speed 1.5 gives 2 × PresentationHz ticks.
        // The 0.01 floor keeps a zero or negative speed from dividing by zero.
        double rawTicks = options.Ticks ??
            Math.Ceiling((double)actor.Position.DistanceTo(destination) /
                Math.Max(0.01f, speed) * PresentationHz);
        // The overflow check runs before the int cast. A zero distance gives 0 ticks, which the
        // next line raises to 1.
        if (!double.IsFinite(rawTicks) || rawTicks > int.MaxValue)
            return Error.InvalidData;
        int tickCount = Math.Max(1, (int)rawTicks);
        if (options.GroundLayer is int finalGround)
        {
            // Snaps the destination onto the chosen walkmesh layer. A failed lookup keeps the
            // unsnapped point.
            var target = SurfacePosition(
                destination, -1, WalkmeshLayers[finalGround]);
            if (target.Ok)
                destination = target.Position;
        }
        // MaxTicks shortens the trip proportionally, so the speed stays the same. With 40 computed
        // ticks and a cap of 10, the actor goes 25% of the way in 10 ticks.
        if (options.MaxTicks is int caller)
        {
            int bounded = Math.Min(tickCount, caller);
            destination = actor.Position.Lerp(
                destination, bounded / (float)tickCount);
            tickCount = bounded;
        }
        float arrival = 0.0f;
        // Arc is the apex height of a parabola under constant per-tick gravity g over n ticks: the
        // apex falls at n/2, giving g·n²/8. For example, g = 0.02 and n = 20 gives 1.0.
        if (options.Jump)
        {
            var character = CharacterDefinitions.GetValueOrDefault(actorId);
            // Gravity comes from the physics entry of the actor's forced animation. A missing
            // character or entry falls back to the default value.
            var animation = character?.Physics.GetValueOrDefault(
                ActorForcedAnimations.GetValueOrDefault(actorId, "")) ??
                default;
            // When the animation has its own rate, per-tick gravity is rescaled by the square of
            // that rate over PresentationHz, since acceleration per tick scales with the tick
            // length squared.
            double perTickGravity = options.GravityPerTick ?? animation.GravityPerTick *
                Math.Pow((animation.Hz ?? PresentationHz) / PresentationHz, 2.0);
            arrival = (float)(perTickGravity * tickCount * tickCount / 8.0);
            if (!float.IsFinite(arrival))
                return Error.InvalidData;
        }
        // The state object is created once per actor and reused by every later job.
        if (!_actorTravelStates.TryGetValue(actorId, out var travel))
        {
            PrepareActorTravel(actorId);
            travel = _actorTravelStates[actorId];
        }
        // FinishActorTravel removes the ActorJobs entry, so this loop ends. The old job's callback
        // fires as Interrupted before the new wait is registered.
        while (ActorJobs.TryGetValue(actorId, out var stale))
            FinishActorTravel(stale, ActorTravelEnd.Interrupted);
        travel.Move(actor.Position, destination, ActorPresentationTick,
            tickCount);
        travel.Arc = arrival;
        travel.ArrivalFacing = options.ArrivalFacing;
        travel.HideOnArrival = options.HideOnArrival;
        if (options.ShowOnStart)
            actor.Visible = true;
        ActorPhysics.TryGetValue(actorId, out var physics);
        // Surface following is off for jumps. When not set explicitly, it defaults to on only when
        // no height was given. An actor without a physics entry counts as allowing both elevation
        // and walkmesh, and at least one walkmesh layer must exist.
        travel.FollowSurface = !options.Jump && (options.FollowSurface ??
            !options.HasHeight) && (physics?.Elevation ?? true) &&
            (physics?.Walkmesh ?? true) && WalkmeshLayers.Length > 0;
        // The receipt is kept only when there is a callback, so FinishActorTravel removes a wait
        // and notifies only in that case.
        travel.Receipt = completed is null ? null : receipt;
        travel.Completion = completed;
        ActorJobs[actorId] = travel;
        if (completed is not null)
            _travelWaits.Add(receipt, travel);
        if (!options.KeepFacing)
        {
            // The heading is Atan2(x, z), so 0 faces +Z, matching the Sin/Cos convention in
            // WalkActorHeading. A zero offset gives 0.
            var aim = destination - actor.Position;
            ActorHeadings[actorId] = Mathf.Atan2(aim.X, aim.Z);
        }
        _presentationDirty = true;
        UpdateCharacterDirection(actorId, updatePose: !options.KeepFacing);
        return Error.Ok;
    }

    /// <summary>
    /// Hands the actor's travel state to a follow job on another actor. It uses the same receipt
    /// rules and interruption as TravelActor, but does not restore presentation poses or change
    /// heading here.
    /// </summary>
    public Error FollowActor(
        string actorId, string targetId, int ticks = -1,
        in PresentationReceipt receipt = default,
        ActorTravelCompletion completed = null)
    {
        if (!Actors.ContainsKey(actorId) || !Actors.ContainsKey(targetId))
            return Error.InvalidParameter;
        // Following oneself is rejected, and -1 is the smallest tick value accepted.
        if (actorId == targetId || ticks < -1 ||
            completed is not null &&
            (!receipt.Awaited || _travelWaits.ContainsKey(receipt)))
            return Error.InvalidData;
        if (!_actorTravelStates.TryGetValue(actorId, out var travel))
        {
            PrepareActorTravel(actorId);
            travel = _actorTravelStates[actorId];
        }
        while (ActorJobs.TryGetValue(actorId, out var stale))
            FinishActorTravel(stale, ActorTravelEnd.Interrupted);
        travel.FollowActor(targetId, ActorPresentationTick, ticks);
        travel.Receipt = completed is null ? null : receipt;
        travel.Completion = completed;
        ActorJobs[actorId] = travel;
        if (completed is not null)
            _travelWaits.Add(receipt, travel);
        return Error.Ok;
    }

    /// <summary>
    /// Sets up a speed-driven approach that finishes within stopRadius or after blockedLimit
    /// blocked ticks. Unlike TravelActor, it returns Unavailable if the actor's travel state was
    /// never prepared, instead of creating it.
    /// </summary>
    public Error ApproachActor(
        string actorId, Vector3 destination, float speed, float stopRadius,
        int blockedLimit, float positionQuantum = 0.0f,
        in PresentationReceipt receipt = default,
        ActorTravelCompletion completed = null)
    {
        if (!Actors.TryGetValue(actorId, out Node3D actor))
            return Error.InvalidParameter;
        if (!destination.IsFinite() || !float.IsFinite(speed) || speed <= 0.0f ||
            !float.IsFinite(stopRadius) || stopRadius < 0.0f ||
            blockedLimit < 1 || !float.IsFinite(positionQuantum) ||
            positionQuantum < 0.0f || completed is not null &&
            (!receipt.Awaited || _travelWaits.ContainsKey(receipt)))
            return Error.InvalidData;
        if (!_actorTravelStates.TryGetValue(actorId, out var travel))
            return Error.Unavailable;
        _presentation?.RestorePresentationPoses();
        while (ActorJobs.TryGetValue(actorId, out var stale))
            FinishActorTravel(stale, ActorTravelEnd.Interrupted);
        // Zero ticks, because an approach is paced by Speed rather than a fixed duration.
        travel.Move(actor.Position, destination, ActorPresentationTick, 0);
        travel.Approach = true;
        travel.Speed = speed;
        travel.StopRadius = stopRadius;
        travel.BlockedLimit = blockedLimit;
        // The blocked counter is reset and PreviousPosition seeded with the current position, so
        // progress is measured from where this job starts.
        travel.BlockedTicks = 0;
        travel.PreviousPosition = actor.Position;
        travel.PositionQuantum = positionQuantum;
        travel.Receipt = completed is null ? null : receipt;
        travel.Completion = completed;
        ActorJobs[actorId] = travel;
        if (completed is not null)
            _travelWaits.Add(receipt, travel);
        return Error.Ok;
    }

    /// <summary>
    /// Walks along a heading for a fixed number of ticks at the actor's base speed, without its
    /// time scale.
    /// </summary>
    public Error WalkActorHeading(
        string actorId, float radians, int ticks,
        in PresentationReceipt receipt = default,
        ActorTravelCompletion completed = null)
    {
        if (!float.IsFinite(radians) || ticks < 1)
            return Error.InvalidData;
        if (!Actors.TryGetValue(actorId, out Node3D actor))
            return Error.InvalidParameter;
        _presentation?.RestorePresentationPoses();
        // The offset is (sin, 0, cos) × speed × seconds. For radians 0, speed 3 and ticks equal to
        // PresentationHz, the actor moves 3 units along +Z. The Y component is 0 and HasHeight is
        // set, so the height stays unchanged.
        var destination = actor.Position + new Vector3(
            Mathf.Sin(radians), 0.0f, Mathf.Cos(radians)) *
            ActorSpeeds.GetValueOrDefault(actorId, DefaultActorSpeed) *
            ticks / (float)PresentationHz;
        var error = TravelActor(actorId, new(
            destination, HasHeight: true, Ticks: ticks), in receipt,
            completed);
        // The heading is overwritten with the exact requested angle after TravelActor has set one
        // from the destination offset.
        if (error == Error.Ok)
        {
            ActorHeadings[actorId] = radians;
            UpdateCharacterDirection(actorId);
        }
        return error;
    }

    /// <summary>
    /// Clears steering and motion state, then interrupts any travel job with notification. An actor
    /// that is known but idle still returns Ok.
    /// </summary>
    public Error StopActor(string actorId)
    {
        if (!Actors.ContainsKey(actorId))
            return Error.InvalidParameter;
        if (ActorSteering.TryGetValue(actorId, out var stepping))
        {
            stepping.Calls = 0;
            stepping.Walking = false;
            stepping.Triangle = -1;
        }
        ActorMotion.Remove(actorId);
        if (ActorJobs.TryGetValue(actorId, out var travel))
            FinishActorTravel(travel, ActorTravelEnd.Interrupted);
        return Error.Ok;
    }

    /// <summary>
    /// Interrupts the job registered under this receipt without invoking its callback. Returns
    /// false when the receipt is not registered.
    /// </summary>
    public bool CancelActorTravel(in PresentationReceipt receipt)
    {
        if (!_travelWaits.TryGetValue(receipt, out var travel))
            return false;
        FinishActorTravel(travel, ActorTravelEnd.Interrupted, false);
        return true;
    }

    private void FinishActorTravel(
        ActorTravelState travel, ActorTravelEnd ending, bool notify = true)
    {
        // Receipt and Completion are cleared, and the job is unregistered, before the callback
        // runs. A callback that starts new travel on the same actor therefore finds no stale job
        // to interrupt.
        var token = travel.Receipt;
        var callback = travel.Completion;
        travel.Receipt = null;
        travel.Completion = null;
        ActorJobs.Remove(travel.Actor);
        if (token is PresentationReceipt dispatched)
            _travelWaits.Remove(dispatched);
        if (ending == ActorTravelEnd.Arrived &&
            travel.ArrivalFacing is float facing)
            SetActorFacing(travel.Actor, facing);
        // The actor may have been removed from Actors while travelling, so each actor-dependent
        // step checks first.
        if (Actors.ContainsKey(travel.Actor))
            UpdateCharacterDirection(travel.Actor, updatePose: false);
        if (ending == ActorTravelEnd.Arrived && travel.HideOnArrival &&
            Actors.TryGetValue(travel.Actor, out Node3D actor))
            actor.Visible = false;
        if (notify && token is PresentationReceipt arrived &&
            callback is not null)
            callback(arrived, ending);
    }

    /// <summary>
    /// Keeps one MeshInstance3D per key and rebuilds all of its surfaces on every call. An empty
    /// span leaves the node with no geometry.
    /// </summary>
    public Error DrawTriangles(
        string key, ReadOnlySpan<FieldTriangle> triangles,
        uint layers = 1, float boost = 1.0f)
    {
        if (key.Length == 0 || !float.IsFinite(boost))
            return Error.InvalidData;
        if (!_triangleSets.TryGetValue(key, out var entry))
        {
            var mesh = new ImmediateMesh();
            var node = new MeshInstance3D
            {
                Name = "Triangles_" + key,
                Mesh = mesh,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            AddChild(node);
            _triangleSets[key] = entry = (node, mesh);
        }
        entry.Node.Layers = layers;
        entry.Mesh.ClearSurfaces();
        if (triangles.Length == 0)
            return Error.Ok;
        // Each distinct texture and blend pair becomes one surface, in order of first appearance.
        var groups = new List<(Texture2D Texture, FieldBlend Blend)>();
        foreach (var item in triangles)
            if (!groups.Contains((item.Texture, item.Blend)))
                groups.Add((item.Texture, item.Blend));
        foreach (var group in groups)
        {
            var material = TriangleMaterial(group.Texture, group.Blend);
            // Materials are shared per texture and blend, so these uniforms are rewritten on each
            // draw. The last call sets boost for every key that uses the same pair.
            material.SetShaderParameter("near", Camera.Near * 1.01f);
            material.SetShaderParameter(
                "boost", group.Blend == FieldBlend.Add ? boost : 1f);
            entry.Mesh.SurfaceBegin(
                Mesh.PrimitiveType.Triangles, material);
            foreach (var item in triangles)
            {
                if (!ReferenceEquals(item.Texture, group.Texture) ||
                    item.Blend != group.Blend)
                    continue;
                // UV2 carries the per-triangle depth pull in x and the Behind flag in y to the
                // vertex shader.
                var motion = new Vector2(
                    item.Pull, item.Behind ? 1.0f : 0.0f);
                entry.Mesh.SurfaceSetColor(item.Ca);
                entry.Mesh.SurfaceSetUV(item.Ua);
                entry.Mesh.SurfaceSetUV2(motion);
                entry.Mesh.SurfaceAddVertex(item.A);
                entry.Mesh.SurfaceSetColor(item.Cb);
                entry.Mesh.SurfaceSetUV(item.Ub);
                entry.Mesh.SurfaceSetUV2(motion);
                entry.Mesh.SurfaceAddVertex(item.B);
                entry.Mesh.SurfaceSetColor(item.Cc);
                entry.Mesh.SurfaceSetUV(item.Uc);
                entry.Mesh.SurfaceSetUV2(motion);
                entry.Mesh.SurfaceAddVertex(item.C);
            }
            entry.Mesh.SurfaceEnd();
        }
        return Error.Ok;
    }

    /// <summary>
    /// Queues the node for freeing and forgets the key. An unknown key does nothing.
    /// </summary>
    public void RemoveTriangles(string key)
    {
        if (_triangleSets.Remove(key, out var entry))
            entry.Node.QueueFree();
    }

    /// <summary>
    /// Builds or returns the cached material for a texture and blend pair. Shaders are cached per
    /// blend mode only.
    /// </summary>
    private ShaderMaterial TriangleMaterial(Texture2D texture, FieldBlend blend)
    {
        if (_triangleMaterials.TryGetValue((texture, blend), out var cached))
            return cached;
        if (!TriangleShaders.TryGetValue(blend, out var shader))
        {
            string mode = blend switch
            {
                FieldBlend.Add => "blend_add",
                FieldBlend.Subtract => "blend_sub",
                _ => "blend_mix",
            };
            // The vertex shader pulls view-space z toward the camera by UV2.x, but never past
            // -near. It substitutes that depth rescaled by the original w, so the screen position
            // is unchanged. The Behind flag instead pins depth just inside the far plane, nudging
            // the value in whichever direction keeps it inside for either depth convention.
            TriangleShaders[blend] = shader = new Shader
            {
                Code = "shader_type spatial; render_mode unshaded," +
                    "cull_disabled,depth_draw_never," + mode +
                    "; uniform sampler2D picture : source_color, " +
                    "filter_nearest, hint_default_white; uniform float near = 0.5; uniform float boost = 1.0; void vertex(){ " +
                    "vec4 view = MODELVIEW_MATRIX * vec4(VERTEX, 1.0); " +
                    "POSITION = PROJECTION_MATRIX * view; vec4 pulled = PROJECTION_MATRIX * vec4(view.xy, min(view.z + UV2.x, -near), 1.0); POSITION.z = pulled.z / pulled.w * POSITION.w; " +
                    "if (UV2.y > 0.5) { POSITION.z = (CLIP_SPACE_FAR > 0.5 ? CLIP_SPACE_FAR - 0.00001 : CLIP_SPACE_FAR + 0.00001) * POSITION.w; } } " +
                    "void fragment(){ vec4 c = texture(picture, UV) * COLOR; ALBEDO = c.rgb * boost; ALPHA = c.a; }",
            };
        }
        var material = new ShaderMaterial { Shader = shader };
        // A null texture leaves the sampler at its white default, so only vertex colour shows.
        if (texture is not null)
            material.SetShaderParameter("picture", texture);
        _triangleMaterials[(texture, blend)] = material;
        return material;
    }

    public VertexLight VertexLight => _vertexLight;

    /// <summary>
    /// An empty name selects the main light. An unknown set gives null.
    /// </summary>
    public VertexLight SetLight(string set) =>
        set == "" ? _vertexLight : _setLights.GetValueOrDefault(set);

    private VertexLight LightOf(string set) =>
        set == "" ? _vertexLight : _setLights.GetValueOrDefault(set);

    /// <summary>
    /// A null light removes a named set or clears the main light. Every registered surface of that
    /// set is then reapplied, and a null light restores the surface's original material.
    /// </summary>
    public Error SetVertexLight(VertexLight light, string set = "")
    {
        if (light is not null && !light.IsValid || set is null)
            return Error.InvalidData;
        if (set == "")
            _vertexLight = light;
        else if (light is null)
            _setLights.Remove(set);
        else
            _setLights[set] = light;
        foreach (var surface in _lightNormalSurfaces)
            if (surface.Set == set)
                ApplyVertexLight(
                    surface.Mesh, surface.Surface, surface.Material, light);
        return Error.Ok;
    }

    private void RegisterLightNormals(
        ArrayMesh mesh, int surface, StandardMaterial3D material,
        string set = "")
    {
        // Surfaces are skipped when their material is unshaded, billboarded, multi-pass or
        // animated. Skipped surfaces never receive vertex lighting.
        bool animated = MaterialAnimations.Exists(animation =>
            ReferenceEquals(animation.Material, material));
        if (material.ShadingMode == BaseMaterial3D.ShadingModeEnum.Unshaded ||
            material.BillboardMode != BaseMaterial3D.BillboardModeEnum.Disabled ||
            material.NextPass is not null || animated)
            return;
        _lightNormalSurfaces.Add((mesh, surface, material, set));
        var light = LightOf(set);
        if (light is not null)
            ApplyVertexLight(mesh, surface, material, light);
    }

    /// <summary>
    /// Swaps the surface's standard material for a shader material, created once per source
    /// material and shared. Light uniforms on it are rewritten on every apply.
    /// </summary>
    private void ApplyVertexLight(
        ArrayMesh mesh, int surface, StandardMaterial3D material,
        VertexLight light)
    {
        if (light is null)
        {
            mesh.SurfaceSetMaterial(surface, material);
            return;
        }
        if (!_vertexLitMaterials.TryGetValue(material, out var lit))
        {
            lit = new ShaderMaterial { Shader = VertexLightShader(material) };
            lit.RenderPriority = material.RenderPriority;
            _vertexLitMaterials.Add(material, lit);
        }
        // Fixed three-slot arrays feed the Basis uniforms. Slots the light does not fill stay
        // zero.
        var directions = new Vector3[3];
        var colours = new Vector3[3];
        for (int index = 0; index < light.Directions.Length; index++)
        {
            directions[index] = light.Directions[index];
            colours[index] = light.Colours[index];
        }
        lit.SetShaderParameter(VertexLightBack, light.Back);
        lit.SetShaderParameter(
            VertexLightDirections,
            new Basis(directions[0], directions[1], directions[2]));
        lit.SetShaderParameter(
            VertexLightColours,
            new Basis(colours[0], colours[1], colours[2]));
        lit.SetShaderParameter(VertexLightNormalSteps, light.NormalSteps);
        lit.SetShaderParameter(VertexLightShadeSteps, light.ShadeSteps);
        // Infinity is capped to 1e30, so the shader receives a finite limit.
        lit.SetShaderParameter(
            VertexLightShadeLimit, Math.Min(light.ShadeLimit, 1e30f));
        SyncVertexLitMaterial(material, lit);
        mesh.SurfaceSetMaterial(surface, lit);
    }

    /// <summary>
    /// Mirrors the source material's albedo colour and texture into the lit material. With no
    /// texture, the Textured flag is false and the previous texture uniform is left in place.
    /// </summary>
    private static void SyncVertexLitMaterial(
        StandardMaterial3D material, ShaderMaterial lit)
    {
        lit.SetShaderParameter(
            VertexLightTextured,
            material.AlbedoTexture is not null);
        if (material.AlbedoTexture is not null)
            lit.SetShaderParameter(
                VertexLightTexture, material.AlbedoTexture);
        lit.SetShaderParameter(
            VertexLightAlbedo, material.AlbedoColor);
    }

    /// <summary>
    /// Refreshes every lit material from its source after source materials change. It does nothing
    /// when no light is set at all.
    /// </summary>
    private void SyncVertexLitMaterials()
    {
        if (_vertexLight is null && _setLights.Count == 0)
            return;
        foreach (var (material, lit) in _vertexLitMaterials)
            SyncVertexLitMaterial(material, lit);
    }
}
