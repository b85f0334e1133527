using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;

namespace CalnoDex.World;

public partial class FieldScene
{
    /// <summary>
    /// Presents the completed frame: finished rounding, additive highlight gain, depth cue, ordering,
    /// fixed-screen-size models and screen quads.
    /// </summary>
    public override void _Process(double delta)
    {
        StepWarmUp();
        // Finished rounding is shown before the frame is committed and presented.
        ShowCompletedRounding();
        // Use the output's HDR headroom, capped by the additive highlight limit; 1 in SDR.
        float headroom = GetViewport().UseHdr2D ? GetWindow().GetOutputMaxLinearValue() : 1f;
        // A non-finite limit disables the gain. Example: headroom 4 with limit 2.5 gives 2.5, and
        // headroom 0.8 gives 1.
        float gain = float.IsFinite(AdditiveHighlightLimit)
            ? Math.Clamp(headroom, 1f, Math.Max(1f, AdditiveHighlightLimit))
            : 1f;
        // Materials are touched only when the gain actually changes, not every frame.
        if (!Mathf.IsEqualApprox(gain, _additiveHighlightGain))
        {
            _additiveHighlightGain = gain;
            // The same uniform keeps additive sprites and halos aligned with the HDR2D-normalized model.
            foreach (KeyValuePair<(string Atlas, string Blend), ShaderMaterial> entry in _spriteMaterials)
                if (entry.Key.Blend == "add") entry.Value.SetShaderParameter(AdditiveHighlightParameter, gain);
            foreach (KeyValuePair<(Texture2D Texture, string Atlas, bool Billboard, ParticleDepth Depth), ShaderMaterial> entry in _particleMaterials)
                if (entry.Key.Atlas == "add") entry.Value.SetShaderParameter(AdditiveHighlightParameter, gain);
        }

        if (_presentationDirty)
        {
            CommitPresentationFrame();
        }
        UpdateSpriteDepthSources();
        if (DepthCue != null || _depthCueBindings.Count > 0)
        {
            PresentDepthCue();
        }
        PresentOrderingTable();

        // Nothing needs placing, so the camera pose is never sampled.
        if (ScreenQuads.Count == 0 && ModelScreenScales.Count == 0)
        {
            return;
        }

        // Presentation interpolation owns the scene layout. The same sampled pose that places every
        // overlay, fixed-scale model and projected shadow is used here to project screen quads.
        Transform3D camera = _presentation?.SamplePresentationPose(Camera).Transform ?? Camera.GlobalTransform;
        Transform3D inverseCamera = camera.AffineInverse();
        Projection projection = Camera.GetCameraProjection();
        Vector2 size = GetViewport().GetVisibleRect().Size;
        foreach ((double BaseHeight, Vector2 Resolution, double ViewDepthStep, double VerticalStep, double MagnificationStep, double ScaleStep, Transform3D Transform, Node3D pair) in ModelScreenScales.Values)
        {
            Transform3D pose = _presentation?.PresentationInterpolation == true
                ? _presentation.SamplePresentationPose(pair).Transform
                : ((Node3D)pair.GetParent()).GlobalTransform * Transform;
            // Pixels per world unit at unit depth, optionally snapped.
            double height = projection.Y.Y * Resolution.Y / 2f;
            // Rounds to the nearest step, away from zero on ties: 537.3 with step 10 gives 540.
            if (VerticalStep > 0d) height = Math.Round(height / VerticalStep, MidpointRounding.AwayFromZero) * VerticalStep;
            // An orthographic camera has no perspective divide, so its depth counts as 1.
            double viewDepth = Camera.Projection == Camera3D.ProjectionType.Orthogonal ? 1d : -(inverseCamera * pose.Origin).Z;
            // Flooring can reach zero when the depth is below one step (1.5 with step 2 gives 0),
            // and the pose then falls through to the restore branch below.
            if (ViewDepthStep > 0d && Camera.Projection != Camera3D.ProjectionType.Orthogonal) viewDepth = Math.Floor(viewDepth / ViewDepthStep) * ViewDepthStep;
            // A zero or negative depth is at or behind the camera.
            if (viewDepth <= 0d || height <= 0d)
            {
                // A presentation frame after the pair disappears has no meaningful perspective scale;
                // restore the exact pose owned by Solderen Core rather than inventing a visible artifact.
                ApplyScreenScalePose(pair, pose);
                continue;
            }
            // Example: height 540, depth 6 and base height 90 give a magnification of 1 and an
            // unchanged scale. The inverse below keeps the model's screen size fixed as depth
            // changes.
            double magnification = height / (viewDepth * BaseHeight);
            // Flooring never goes below one step, so the reciprocal stays finite: 0.3 with step
            // 0.5 becomes 0.5, giving a scale of 2.
            if (MagnificationStep > 0d) magnification = Math.Max(MagnificationStep, Math.Floor(magnification / MagnificationStep) * MagnificationStep);
            double scale = 1d / magnification;
            if (ScaleStep > 0d) scale = Math.Max(ScaleStep, Math.Floor(scale / ScaleStep) * ScaleStep);
            // Only the basis is scaled. The origin stays exactly at the sampled pose.
            ApplyScreenScalePose(pair, new(pose.Basis.Scaled(Vector3.One * (float)scale), pose.Origin));
        }
        if (ScreenQuads.Count == 0)
        {
            return;
        }

        // Converts viewport pixels into the dialogue layer's local space.
        Transform2D overlayTransform = DialogueLayer.GetGlobalTransform().AffineInverse();
        foreach (ScreenQuadDisplay quad in ScreenQuads.Values)
        {
            if (!quad.Active)
            {
                quad.Control.Visible = false;
                continue;
            }
            // A fixed screen position bypasses anchoring and projection.
            if (quad.ScreenPosition is Vector2 direct)
            {
                quad.Control.Position = direct;
                quad.Control.Visible = true;
                continue;
            }

            // The overlay follows the anchor object; actor walks and head animations never affect it.
            Node3D anchor = quad.Anchor!;
            // An anchor is required whenever no fixed screen position is set.
            Vector3 anchored = _presentation?.SamplePresentationPose(anchor!).Transform.Origin ?? anchor!.GlobalPosition;
            Vector3 offset = inverseCamera * anchored;
            Vector4 screen = projection * new Vector4(offset.X, offset.Y, offset.Z, 1f);
            // Shown only in front of the camera (view-space Z negative) with a positive clip W, so
            // the divide below is valid.
            quad.Control.Visible = offset.Z < 0f && screen.W > 0f;
            if (quad.Control.Visible)
            {
                // Maps NDC to pixels with Y flipped: NDC (0, 0) on 1920×1080 gives (960, 540), and
                // NDC Y = 1 gives the top row.
                quad.Control.Position = overlayTransform * new Vector2(
                    (screen.X / screen.W + 1f) * size.X / 2f,
                    (1f - screen.Y / screen.W) * size.Y / 2f);
            }
        }
    }

    // Applies a fixed-screen-size pose through presentation when it exists, else directly.
    private void ApplyScreenScalePose(Node3D pair, Transform3D pose)
    {
        if (_presentation != null) _presentation.ApplyPresentationPose(pair, pose);
        else pair.GlobalTransform = pose;
    }

    // --- immediate-mode lines -----------------------------------------------

    /// <summary>Replaces the line set under a key, creating its unshaded mesh instance on first use.</summary>
    public Godot.Error DrawLines(string key, ReadOnlySpan<FieldLine> lines, bool add = true, uint layers = 1u)
    {
        // An empty key would produce an unnamed "Lines_" instance, so it is rejected.
        if (key.Length == 0)
        {
            return Error.InvalidParameter;
        }

        // The material is built only on first use, so `add` has no effect on a key that already
        // exists. Layers are updated on every call.
        if (!_lineSets.TryGetValue(key, out (MeshInstance3D Instance, ImmediateMesh Mesh) set))
        {
            StandardMaterial3D material = new()
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                VertexColorUseAsAlbedo = true,
                // Additive makes overlapping lines accumulate.
                BlendMode = add ? BaseMaterial3D.BlendModeEnum.Add : BaseMaterial3D.BlendModeEnum.Mix,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                // No depth writes, so lines never hide what lies behind them.
                DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            };
            ImmediateMesh mesh = new();
            MeshInstance3D instance = new()
            {
                Name = "Lines_" + key,
                Mesh = mesh,
                MaterialOverride = material,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            instance.Layers = layers;
            AddChild(instance);
            _lineSets[key] = set = (instance, mesh);
        }

        set.Instance.Layers = layers;
        // Clearing happens before the empty check, so an empty span erases the set.
        set.Mesh.ClearSurfaces();
        // No surface is begun for an empty set.
        if (lines.Length == 0)
        {
            return Error.Ok;
        }
        set.Mesh.SurfaceBegin(Mesh.PrimitiveType.Lines);
        foreach (FieldLine line in lines)
        {
            // A non-finite endpoint drops the whole line, which keeps the Lines primitive's
            // vertices in pairs.
            if (!line.From.IsFinite() || !line.To.IsFinite())
            {
                continue;
            }
            set.Mesh.SurfaceSetColor(line.FromColor);
            set.Mesh.SurfaceAddVertex(line.From);
            set.Mesh.SurfaceSetColor(line.ToColor);
            set.Mesh.SurfaceAddVertex(line.To);
        }
        set.Mesh.SurfaceEnd();
        return Error.Ok;
    }

    /// <summary>
    /// Keeps shared model meshes with fixed-Y billboard surfaces mirrored in model space to match the
    /// mirrored view. The applied state is recorded as metadata, so a mesh is rebuilt only when the
    /// view's mirroring changes.
    /// </summary>
    private void SyncFixedYBillboardMirror()
    {
        foreach (ArrayMesh shared in ModelMeshes)
        {
            // A mesh without the metadata counts as unmirrored.
            bool mirrored = shared.HasMeta(FixedYMirroredMeta)
                && shared.GetMeta(FixedYMirroredMeta, new Variant()).AsBool();
            if (mirrored == _mirrorView)
            {
                continue;
            }

            int surfaces = shared.GetSurfaceCount();
            // Materials are scanned first so meshes without fixed-Y surfaces are never copied.
            bool billboards = false;
            for (int surface = 0; surface < surfaces; surface++)
            {
                billboards |= shared.SurfaceGetMaterial(surface) is BaseMaterial3D material
                    && material.BillboardMode == BaseMaterial3D.BillboardModeEnum.FixedY;
            }
            if (!billboards)
            {
                // Nothing to mirror, so the cached verdict can never change; record it once.
                shared.SetMeta(FixedYMirroredMeta, _mirrorView);
                continue;
            }

            (Godot.Collections.Array Arrays, Godot.Collections.Array<Godot.Collections.Array> Blends,
                Material? Material, string Name, Mesh.ArrayFormat Format)[] rebuilt =
                new (Godot.Collections.Array, Godot.Collections.Array<Godot.Collections.Array>,
                    Material?, string, Mesh.ArrayFormat)[surfaces];
            // Every surface is copied out first, because ClearSurfaces drops them all at once.
            for (int surface = 0; surface < surfaces; surface++)
            {
                Material? material = shared.SurfaceGetMaterial(surface);
                Godot.Collections.Array arrays = shared.SurfaceGetArrays(surface);
                Godot.Collections.Array<Godot.Collections.Array> blends = shared.SurfaceGetBlendShapeArrays(surface);
                if (material is BaseMaterial3D fixedY && fixedY.BillboardMode == BaseMaterial3D.BillboardModeEnum.FixedY)
                {
                    // Negating X is its own inverse, so toggling the view either way negates again
                    // from the current arrays.
                    NegateX(arrays);
                    foreach (Godot.Collections.Array blend in blends)
                    {
                        NegateX(blend);
                    }
                }

                // Keep only the custom channel format fields (bits 13 to 24).
                Mesh.ArrayFormat format = shared.SurfaceGetFormat(surface)
                    & (Mesh.ArrayFormat)(0xFFFL << 13);
                // Only the custom channel formats are carried over, because they cannot be read
                // back from the plain float arrays.
                rebuilt[surface] = (arrays, blends, material, shared.SurfaceGetName(surface), format);
            }

            shared.ClearSurfaces();
            // The cached source arrays no longer match the mirrored surfaces, so they are dropped
            // and gathered again on next use.
            _modelSources.Remove(shared);
            for (int surface = 0; surface < surfaces; surface++)
            {
                shared.AddSurfaceFromArrays(
                    Mesh.PrimitiveType.Triangles,
                    rebuilt[surface].Arrays,
                    rebuilt[surface].Blends, null,
                    rebuilt[surface].Format);
                shared.SurfaceSetMaterial(surface, rebuilt[surface].Material);
                shared.SurfaceSetName(surface, rebuilt[surface].Name);
            }
            shared.SetMeta(FixedYMirroredMeta, _mirrorView);
        }
    }

    /// <summary>
    /// Mirrors the positions and normals of a surface's arrays about the model-space X axis.
    /// </summary>
    private static void NegateX(Godot.Collections.Array arrays)
    {
        foreach (Mesh.ArrayType type in new[] { Mesh.ArrayType.Vertex, Mesh.ArrayType.Normal })
        {
            // An absent channel, such as missing normals, is skipped.
            if (arrays[(int)type].VariantType != Variant.Type.PackedVector3Array)
            {
                continue;
            }

            // The array is a copy, so it is written back after negation.
            Vector3[] values = arrays[(int)type].AsVector3Array();
            for (int i = 0; i < values.Length; i++)
            {
                values[i].X = -values[i].X;
            }
            arrays[(int)type] = values;
        }
    }

    // --- model fragments ----------------------------------------------------

    /// <summary>Fragments currently performing, one bounded cohort per released burst.</summary>
    public IReadOnlyList<ModelFragments> ModelFragmentBursts => _modelFragments;

    /// <summary>
    /// Releases an actor's displayed model as fragments, starting from its current world transform.
    /// </summary>
    /// <remarks>
    /// Fragments are children of the scene and are advanced until their burst finishes.
    /// </remarks>
    public Godot.Error ReleaseModelFragments(string actor, ModelFragmentBurst burst, int seed)
    {
        // An unknown actor and an actor with no footprint mesh report different errors.
        if (!Actors.ContainsKey(actor))
        {
            return Error.DoesNotExist;
        }

        MeshInstance3D? instance = null;
        // The first footprint-emitting mesh instance of the actor is used.
        foreach ((string owner, Node3D view, Basis basis, bool emitsFootprint) in _modelViews)
        {
            if (owner == actor
                && emitsFootprint
                && view is MeshInstance3D candidate
                && candidate.Mesh != null)
            {
                instance = candidate;
                break;
            }
        }
        if (instance == null)
        {
            return Error.Unconfigured;
        }

        // Poses are restored before the instance transform is read, so fragments start from the
        // exact pose. The dirty flag makes the next frame commit presentation again.
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;

        ModelFragments fragments = new() { Name = "Fragments" };
        AddChild(fragments);
        Godot.Error error = fragments.Start(
            burst,
            SourceMeshOf(instance.Mesh),
            instance.GetActiveMaterial,
            instance.GlobalTransform,
            seed);
        // A burst that fails to start is removed at once and never listed.
        if (error != Error.Ok)
        {
            RemoveChild(fragments);
            fragments.QueueFree();
            return error;
        }
        _modelFragments.Add(fragments);
        return Error.Ok;
    }

    private void AdvanceModelFragments()
    {
        // Iterating backwards lets RemoveAt run without skipping entries.
        for (int i = _modelFragments.Count - 1; i >= 0; i--)
        {
            ModelFragments fragments = _modelFragments[i];
            // An instance freed elsewhere is only unlisted. A finished burst is also removed from
            // the tree and freed.
            if (!GodotObject.IsInstanceValid(fragments) || !fragments.Advance())
            {
                if (GodotObject.IsInstanceValid(fragments))
                {
                    RemoveChild(fragments);
                    fragments.QueueFree();
                }
                _modelFragments.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Frees every burst.
    /// </summary>
    private void ClearModelFragments()
    {
        foreach (ModelFragments fragments in _modelFragments)
        {
            if (GodotObject.IsInstanceValid(fragments))
            {
                RemoveChild(fragments);
                fragments.QueueFree();
            }
        }
        _modelFragments.Clear();
    }

    /// <summary>
    /// Rounds curved model surfaces for display only.
    /// </summary>
    public bool RoundCurvedModels
    {
        get => _roundCurvedModels;
        set
        {
            // Setting the same value does nothing and triggers no recomputation.
            if (_roundCurvedModels == value) return;
            _roundCurvedModels = value;
            // Changing a display mode must never throw into an input or UI callback; failures are
            // reported instead.
            Godot.Error error = ApplyCurvedModelRounding();
            if (error != Error.Ok) PresentationFailed?.Invoke($"Rounded model display: {error}");
        }
    }

    /// <summary>
    /// Applies the current rounding setting synchronously, discarding any pending background rounding.
    /// </summary>
    public Godot.Error ApplyCurvedModelRounding()
    {
        // Clearing the pending work and bumping the generation makes a still-running worker's
        // result stale, so it is dropped when its task completes.
        _roundingPending = null;
        _roundingGeneration++;
        List<RoundingJob> jobs = PrepareRounding(out Action compute);
        compute();
        return ShowRounding(jobs);
    }

    /// <summary>
    /// Starts rounding the displayed model set on a worker. Earlier pending work is safe to replace
    /// because its generation is checked on the main thread.
    /// </summary>
    public void BeginCurvedModelRounding()
    {
        int generation = ++_roundingGeneration;
        List<RoundingJob> jobs = PrepareRounding(out Action compute);
        // With no jobs there is nothing to compute, so the result is shown at once and nothing is
        // left pending.
        if (jobs.Count == 0)
        {
            ShowRounding(jobs);
            return;
        }
        // Replacing earlier pending work is fine because its generation no longer matches.
        _roundingPending = (generation, jobs, Task.Run(compute));
    }

    public void RoundCurvedModelsInBackground(bool value)
    {
        // Unlike the property, this always starts work, even if the value is unchanged.
        _roundCurvedModels = value;
        BeginCurvedModelRounding();
    }

    public bool RoundingPending => _roundingPending != null;

    /// <summary>
    /// Presents a staged result only when its worker has finished. A no-op before staging, so every
    /// presentation frame may call it. Returns whether nothing is pending afterwards.
    /// </summary>
    public bool ShowCompletedRounding()
    {
        if (_roundingPending is not (int Generation, List<RoundingJob> Jobs, Task Work)) return true;
        // False while the worker is still running.
        if (!Work.IsCompleted) return false;
        // Pending work is cleared before the generation check, so a stale result is discarded and
        // never shown.
        _roundingPending = null;
        if (Generation != _roundingGeneration) return true;

        // A failed worker is reported, never thrown into the frame.
        Godot.Error error;
        // GetResult rethrows the worker's exception directly, and a failure inside
        // Parallel.ForEach arrives as an AggregateException.
        try { Work.GetAwaiter().GetResult(); error = ShowRounding(Jobs); }
        catch (Exception failure) { PresentationFailed?.Invoke($"Rounded model display: {failure.Message}"); return true; }
        if (error != Error.Ok) PresentationFailed?.Invoke($"Rounded model display: {error}");
        // The displayed meshes changed, so warm up the drawings under the geometry again.
        if (Camera != null && Geometry != null) WarmUpDrawingsUnder(Geometry);
        return true;
    }

    private List<RoundingJob> PrepareRounding(out Action compute)
    {
        List<RoundingJob> jobs = new();
        for (int index = 0; index < ModelMeshes.Count; index++)
        {
            // Blend-shape meshes keep the exact source mesh.
            if (!_roundCurvedModels || ModelMeshes[index].GetBlendShapeCount() != 0) { Restore(index); continue; }
            Godot.Error gathered = Gather(ModelMeshes[index], out SurfaceSource[] surfaces);
            if (gathered != Error.Ok) { Restore(index); continue; }
            Material?[] materials = new Material?[surfaces.Length];
            for (int surface = 0; surface < materials.Length; surface++) materials[surface] = ModelMeshes[index].SurfaceGetMaterial(surface);
            // The model's presented scale is captured here for the enclosure rule.
            jobs.Add(new RoundingJob
            {
                Model = index,
                Sources = surfaces,
                Materials = materials,
                Surfaces = surfaces.Length,
                Scale = ProfileScale(index),
                Previous = _roundedModels.TryGetValue(index, out (ArrayMesh Mesh, string Key) previous) ? previous.Key : null,
            });
        }
        // Scene values are captured into locals so the worker reads only what existed when the job
        // was prepared. Ground size is 0 without bounds.
        float groundSize = HasBounds ? GroundShare * SceneExtent : 0f;
        float extent = SceneExtent;
        bool bounded = HasBounds;
        compute = () =>
        {
            // Each job owns its inputs, so the jobs run in parallel.
            Parallel.ForEach(jobs, job =>
            {
                if (Weld(job.Sources, out List<Vector3> positions, out List<ModelTriangle> triangles, out List<bool> eligible) != Error.Ok)
                {
                    job.Restore = true;
                    return;
                }
                List<(int A, int B, int C)> faces = new(triangles.Count);
                foreach (ModelTriangle triangle in triangles) faces.Add((triangle.A.Vertex, triangle.B.Vertex, triangle.C.Vertex));
                // This is the same enclosure rule as Encloses, using captured values: radius 10,
                // scale 1.5 and extent 100 give a share of 0.3.
                job.Report = ModelCurvature.Classify(positions, faces, eligible, groundSize,
                    profile => (bounded ? profile.Radius * job.Scale * 2f / extent : 0f) >= EnclosureShare);
                if (!job.Report.Curved) return;
                job.Key = $"auto:{job.Report.Subdivisions}";
                // When the key matches the displayed one, Mesh stays null, and ShowRounding keeps
                // the current rounded mesh for a job that has a null Mesh and an Ok result.
                if (job.Previous == job.Key) return;
                job.Result = RefineRounded(positions, triangles, job.Surfaces, job.Report.Subdivisions, 0f, 1f,
                    89f, job.Report, out SurfaceArrays[] refined);
                if (job.Result == Error.Ok) job.Mesh = RoundedMesh(refined, job.Materials);
            });
        };
        return jobs;
    }

    private Godot.Error ShowRounding(List<RoundingJob> jobs)
    {
        foreach (RoundingJob job in jobs)
        {
            // A job whose report is missing, because welding failed, or is not curved shows the
            // source mesh.
            if (job.Restore || job.Report is not { Curved: true })
            {
                Restore(job.Model);
                continue;
            }
            if (job.Mesh == null && job.Result == Error.Ok)
            {
                continue;
            }
            Godot.Error error = job.Result == Error.Ok ? ShowRounded(job.Model, job.Key!, job.Mesh!) : job.Result;
            if (error != Error.Ok)
            {
                Restore(job.Model);
                // Unavailable restores the model and moves on. Any other error stops the loop,
                // leaving later jobs unapplied.
                if (error != Error.Unavailable) return error;
            }
        }
        return Error.Ok;
    }

    // The radius is authored *model* geometry, so "does this model enclose the camera" must
    // treat the pose's scale like every other presentation decision does.
    private float ProfileScale(int model)
    {
        foreach ((string owner, Node3D view, Basis _, bool emitsFootprint) in _modelViews)
        {
            // Matches either the source mesh or the rounded mesh currently shown.
            if (!emitsFootprint || view is not MeshInstance3D instance || (instance.Mesh != ModelMeshes[model] && instance.Mesh != DisplayedModelMesh(model))) continue;
            Transform3D pose = instance.Transform;
            // Only the X component is used, multiplied by the parent's scale.
            return pose.Basis.Scale.X * instance.GetParent<Node3D>().Scale.X;
        }
        // A model with no footprint view counts at scale 1.
        return 1f;
    }

    public ArrayMesh DisplayedModelMesh(int model) => _roundedModels.TryGetValue(model, out var rounded) ? rounded.Mesh : ModelMeshes[model];

    /// <summary>The source mesh behind a displayed instance mesh, so a rounded mesh maps back to
    /// its model.</summary>
    public Godot.Mesh SourceMeshOf(Godot.Mesh shown)
    {
        foreach (KeyValuePair<int, (ArrayMesh Mesh, string Key)> pair in _roundedModels)
            if (pair.Value.Mesh == shown) return ModelMeshes[pair.Key];
        return shown;
    }

    public float SceneExtent => HasBounds ? Math.Max(Bounds.Size.X, Bounds.Size.Z) : float.PositiveInfinity;

    /// <summary>
    /// The fraction of the scene extent a profile's diameter spans at the model's presented scale.
    /// 0 when no map bounds are known.
    /// </summary>
    public float ProfileShare(int model, CurvedProfile profile) => HasBounds
        ? profile.Radius * ProfileScale(model) * 2f / SceneExtent : 0f;

    private bool Encloses(int model, CurvedProfile profile) => ProfileShare(model, profile) >= EnclosureShare;

    /// <summary>The curvature classification of a loaded model, or null when the model is out of
    /// range or its surfaces cannot be collected.</summary>
    public ModelCurvatureReport? ModelCurvatureOf(int model)
    {
        // The unsigned cast rejects negative indices too.
        if ((uint)model >= ModelMeshes.Count) return null;
        return Collect(ModelMeshes[model], out List<Vector3> positions, out List<ModelTriangle> triangles, out List<bool> eligible) == Error.Ok
            ? Classify(model, positions, triangles, eligible) : null;
    }

    /// <summary>Classifies a model's triangles, using the scene's ground size and the enclosure rule.</summary>
    private ModelCurvatureReport Classify(int model, List<Vector3> positions, List<ModelTriangle> triangles, List<bool> eligible)
    {
        List<(int A, int B, int C)> faces = new(triangles.Count);
        foreach (ModelTriangle triangle in triangles) faces.Add((triangle.A.Vertex, triangle.B.Vertex, triangle.C.Vertex));
        return ModelCurvature.Classify(positions, faces, eligible, HasBounds ? GroundShare * SceneExtent : 0f,
            profile => Encloses(model, profile));
    }

    /// <summary>
    /// Applies display-only curved rounding to one authored model. Subdivision 0 restores the
    /// source mesh.
    /// </summary>
    public Godot.Error RoundModel(int model, int subdivisions = 2, float strength = 0.65f,
        float maxDisplacement = 0.2f, float creaseAngleDegrees = 65f,
        bool roundCircles = false)
    {
        // Valid ranges: subdivisions 0 to 3, strength 0 to 1 (0 only with roundCircles), positive
        // finite displacement, and a crease angle strictly between 0 and 90.
        if ((uint)model >= ModelMeshes.Count || subdivisions is < 0 or > 3 || !float.IsFinite(strength)
            || strength is < 0f or > 1f || (strength == 0f && !roundCircles) || !float.IsFinite(maxDisplacement) || maxDisplacement <= 0f
            || !float.IsFinite(creaseAngleDegrees) || creaseAngleDegrees is <= 0f or >= 90f) return Error.InvalidParameter;
        // Subdivision 0 is the complete identity.
        if (subdivisions == 0) { Restore(model); return Error.Ok; }
        ModelCurvatureReport? unconditional = null;
        if (roundCircles)
        {
            Godot.Error gathered = Collect(ModelMeshes[model], out List<Vector3> positions, out List<ModelTriangle> triangles, out List<bool> eligible);
            if (gathered != Error.Ok) return gathered;
            unconditional = Classify(model, positions, triangles, eligible);
            // An unconditional rounding that found nothing to refine and clears no bulge is guaranteed
            // to change nothing.
            if (!unconditional.Curved && strength == 0f) return Error.Ok;
        }
        // The key encodes every parameter, so different settings never reuse a rounded mesh.
        return BuildRounded(model, subdivisions, strength, maxDisplacement, creaseAngleDegrees, unconditional, $"{subdivisions}:{strength}:{maxDisplacement}:{creaseAngleDegrees}:{roundCircles}");
    }

    private void Restore(int model)
    {
        // A model that is not rounded is left as is.
        if (!_roundedModels.Remove(model, out (ArrayMesh Mesh, string Key) previous)) return;
        foreach ((string _, Node3D view, Basis _, bool emitsFootprint) in _modelViews)
            if (emitsFootprint && view is MeshInstance3D instance && instance.Mesh == previous.Mesh)
                instance.Mesh = ModelMeshes[model];
        // Cached light-normal surfaces built from the rounded mesh go with it.
        _lightNormalSurfaces.RemoveAll(entry => entry.Mesh == previous.Mesh);
        // Disposed only after every instance has been switched back to the source mesh.
        previous.Mesh.Dispose();
    }

    /// <summary>Source UVs only sample atlases; an extrapolated vertex must not carry one onto opaque
    /// or cutout solid-color geometry. Returns whether a surface is such a material.</summary>
    private static bool ShapeMaterial(Material? material) => material is not BaseMaterial3D material3
        || material3.BillboardMode == BaseMaterial3D.BillboardModeEnum.Disabled
        && material3.Transparency != BaseMaterial3D.TransparencyEnum.Alpha;

    // Gathers each surface's source arrays, reusing the cached copy when it covers every surface.
    private Godot.Error Gather(ArrayMesh source, out SurfaceSource[] surfaces)
    {
        surfaces = Array.Empty<SurfaceSource>();
        // Blend shapes are per instance in model space and cannot share a display-only rounded mesh.
        if (source.GetBlendShapeCount() != 0) return Error.Unavailable;
        int count = source.GetSurfaceCount();
        // The cache is used only when it covers every surface. Shape is recomputed because surface
        // materials can change.
        if (_modelSources.TryGetValue(source, out SurfaceSource[]? complete) && complete.Length == count)
        {
            surfaces = new SurfaceSource[count];
            for (int index = 0; index < count; index++)
                surfaces[index] = complete[index] with { Shape = ShapeMaterial(source.SurfaceGetMaterial(index)) };
            return Error.Ok;
        }
        SurfaceSource[] gathered = new SurfaceSource[count];
        for (int surface = 0; surface < count; surface++)
        {
            // A single non-triangle surface makes the whole mesh unavailable.
            if (source.SurfaceGetPrimitiveType(surface) != Mesh.PrimitiveType.Triangles) return Error.Unavailable;
            using Godot.Collections.Array arrays = source.SurfaceGetArrays(surface);
            // Skinned surfaces are outside the rounding contract.
            if (arrays[(int)Mesh.ArrayType.Bones].VariantType != Variant.Type.Nil) return Error.Unavailable;
            Vector3[] positions = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
            // Missing UVs are zero-filled so every surface has one UV per vertex.
            Vector2[] uvs = arrays[(int)Mesh.ArrayType.TexUV].VariantType == Variant.Type.Nil ? new Vector2[positions.Length] : arrays[(int)Mesh.ArrayType.TexUV].AsVector2Array();
            Color[]? colors = arrays[(int)Mesh.ArrayType.Color].VariantType == Variant.Type.Nil ? null : arrays[(int)Mesh.ArrayType.Color].AsColorArray();
            int[]? indices = arrays[(int)Mesh.ArrayType.Index].VariantType == Variant.Type.Nil ? null : arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
            // Custom0 must hold exactly 3 floats per vertex.
            float[]? stored = (source.SurfaceGetFormat(surface) & Mesh.ArrayFormat.FormatCustom0) != 0 ? arrays[(int)Mesh.ArrayType.Custom0].AsFloat32Array() : null;
            if (stored != null && stored.Length != positions.Length * 3) return Error.InvalidData;
            float[]? tangents = null;
            // Custom1 to Custom3 are read only when the Custom3 format bit is set. Each holds 4
            // floats per vertex.
            if ((source.SurfaceGetFormat(surface) & Mesh.ArrayFormat.FormatCustom3) != 0)
            {
                float[] first = arrays[(int)Mesh.ArrayType.Custom1].AsFloat32Array();
                float[] second = arrays[(int)Mesh.ArrayType.Custom2].AsFloat32Array();
                float[] third = arrays[(int)Mesh.ArrayType.Custom3].AsFloat32Array();
                if (first.Length != positions.Length * 4 || second.Length != first.Length || third.Length != first.Length) return Error.InvalidData;
                tangents = new float[positions.Length * 12];
                for (int vertex = 0; vertex < positions.Length; vertex++)
                    for (int component = 0; component < 4; component++)
                    {
                        // Interleaved as 12 floats per vertex: for vertex 2, first goes to 24 to
                        // 27, second to 28 to 31, and third to 32 to 35.
                        tangents[vertex * 12 + component] = first[vertex * 4 + component];
                        tangents[vertex * 12 + 4 + component] = second[vertex * 4 + component];
                        tangents[vertex * 12 + 8 + component] = third[vertex * 4 + component];
                    }
            }
            gathered[surface] = new SurfaceSource(positions, uvs, colors, indices,
                ShapeMaterial(source.SurfaceGetMaterial(surface)), stored, tangents);
        }
        // Surfaces stay empty on any failure.
        surfaces = gathered;
        return Error.Ok;
    }
}
