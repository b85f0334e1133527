/*
 * Turns dictionary data into Godot meshes and materials, stores named transform tracks, and
 * manages the model node attached to an actor. LoadModels makes one triangle surface for each
 * group in each block, with blend shapes, optional per-vertex custom channels and a
 * StandardMaterial3D set up from the group's keys. It records these in the shared ModelMeshes,
 * Materials, MaterialAnimations, _materialTextures and _modelSources collections. Validation stops
 * at the first bad group, and materials already registered for earlier groups stay in those
 * collections. For styling, PrepareModelStyle finds or creates the actor's ModelInstance,
 * ApplyModelStyle then styles it, and ReplaceModelMesh returns Busy once its appearance has been
 * prepared.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using Godot.Collections;
using Array = Godot.Collections.Array;
using FileAccess = Godot.FileAccess;

namespace CalnoDex.World;

public partial class FieldScene
{
    /// <summary>
    /// Each entry of models is a dictionary whose "blocks" each hold "groups", and every non-empty
    /// group becomes one surface of a fresh ArrayMesh. The textures dictionary maps a group's
    /// "texture" key to a Texture2D, and the first validation failure is returned at once.
    /// </summary>
    public Error LoadModels(Array models, Dictionary textures)
    {
        foreach (var item in models)
        {
            var model = item.AsGodotDictionary();
            var mesh = new ArrayMesh();
            // A first pass over all groups finds the largest morph count, because blend shapes
            // must be declared on the mesh before any surface is added, and each surface must then
            // supply that many shape arrays.
            int morphCount = 0;
            var sources = new List<SurfaceSource>();
            foreach (var blockItem in model["blocks"].AsGodotArray())
            foreach (var grItem in blockItem.AsGodotDictionary()["groups"].AsGodotArray())
                morphCount = Math.Max(
                    morphCount,
                    grItem.AsGodotDictionary().GetValueOrDefault("morphs", new Array()).AsGodotArray().Count);
            // In relative mode a shape's vertex array is an offset added to the base positions, so
            // the zero-filled arrays given to groups with fewer morphs mean no displacement.
            mesh.BlendShapeMode = Mesh.BlendShapeMode.Relative;
            for (int m = 0; m < morphCount; m++) mesh.AddBlendShape(m.ToString());
            foreach (var blockItem in model["blocks"].AsGodotArray())
            foreach (var grItem in blockItem.AsGodotDictionary()["groups"].AsGodotArray())
            {
                var gr          = grItem.AsGodotDictionary();
                var positions   = gr["vertices"];
                // Vertices come either as a packed array of flat numbers or as a Godot Array that
                // holds either flat numbers or one three-element array per vertex.
                bool dense      = positions.VariantType is
                    Variant.Type.PackedFloat32Array or Variant.Type.PackedFloat64Array
                    or Variant.Type.PackedInt32Array or Variant.Type.PackedInt64Array;
                var numbers     = dense ? positions.AsFloat32Array() : null;
                var triples     = dense ? null : positions.AsGodotArray();
                int rawCount    = dense ? numbers.Length : triples.Count;
                // An empty group adds no surface and no material.
                if (rawCount == 0) continue;
                bool denseGeometry = dense
                    || triples[0].VariantType is Variant.Type.Int or Variant.Type.Float;
                // Flat data holds three numbers per vertex, so 18 numbers give 6 vertices, which
                // is two triangles. The nested form has one entry per vertex.
                var vertices = new Vector3[denseGeometry ? rawCount / 3 : rawCount];
                var uvs      = new Vector2[vertices.Length];
                var colours  = new Color[vertices.Length];
                if (denseGeometry)
                {
                    // Each list must match the vertex count exactly: 3 position, 2 UV and 4 RGBA
                    // colour numbers per vertex. With 19 position numbers, integer division gives
                    // 6 vertices, 19 is not 18, and the group is rejected.
                    float[] rawPositions = numbers ?? positions.AsFloat32Array();
                    float[] rawUvs = gr["uv"].AsFloat32Array();
                    float[] rawColours = gr["colors"].AsFloat32Array();
                    if (rawPositions.Length != vertices.Length * 3
                        || rawUvs.Length != vertices.Length * 2
                        || rawColours.Length != vertices.Length * 4)
                        return Error.InvalidData;
                    for (int v = 0; v < vertices.Length; v++)
                    {
                        vertices[v] = new Vector3(
                            rawPositions[v * 3], rawPositions[v * 3 + 1], rawPositions[v * 3 + 2]);
                        uvs[v] = new Vector2(rawUvs[v * 2], rawUvs[v * 2 + 1]);
                        colours[v] = new Color(
                            rawColours[v * 4], rawColours[v * 4 + 1],
                            rawColours[v * 4 + 2], rawColours[v * 4 + 3]);
                    }
                }
                else
                {
                    // In the nested form "uv" and "colors" are also read as one inner array per
                    // vertex, indexed in step with the positions.
                    var rawUvs = gr["uv"].AsGodotArray(); var rawColours = gr["colors"].AsGodotArray();
                    for (int v = 0; v < vertices.Length; v++)
                    {
                        var triple = triples[v].AsGodotArray();
                        vertices[v] = new Vector3(triple[0].AsSingle(), triple[1].AsSingle(), triple[2].AsSingle());
                        var uv = rawUvs[v].AsGodotArray();
                        uvs[v] = new Vector2(uv[0].AsSingle(), uv[1].AsSingle());
                        var col = rawColours[v].AsGodotArray();
                        colours[v] = new Color(
                            col[0].AsSingle(), col[1].AsSingle(), col[2].AsSingle(), col[3].AsSingle());
                    }
                }
                // Flat normals are computed per triangle, since the vertices form an unindexed
                // triangle list read three at a time. For corners (0,0,0), (1,0,0) and (0,1,0),
                // the cross of the two edges is (0,0,1), and all three corners get it.
                var normals = new Vector3[vertices.Length];
                for (int v = 0; v < vertices.Length; v += 3)
                {
                    var normal =
                        (vertices[v + 1] - vertices[v]).Cross(vertices[v + 2] - vertices[v]).Normalized();
                    for (int corner = 0; corner < 3; corner++) normals[v + corner] = normal;
                }
                // The surface array is sized to Mesh.ArrayType.Max, and the slots that are not
                // filled stay empty.
                var arrays = new Array();
                arrays.Resize((int)Mesh.ArrayType.Max);
                arrays[(int)Mesh.ArrayType.Vertex] = vertices;
                arrays[(int)Mesh.ArrayType.TexUV] = uvs;
                arrays[(int)Mesh.ArrayType.Color] = colours;
                arrays[(int)Mesh.ArrayType.Normal] = normals;
                var blendShapes = new Array<Array>();
                var morphs = gr.GetValueOrDefault("morphs", new Array()).AsGodotArray();
                // One shape array is built for each declared blend shape. Morph m of this group is
                // read as one triple per vertex, while absent morphs and all shape normals stay
                // zero-filled.
                for (int m = 0; m < morphCount; m++)
                {
                    var shapeArrays = new Array();
                    shapeArrays.Resize((int)Mesh.ArrayType.Max);
                    var shapeVertices = new Vector3[vertices.Length];
                    if (m < morphs.Count)
                    {
                        var shapeTriples = morphs[m].AsGodotArray();
                        for (int v = 0; v < vertices.Length; v++)
                        {
                            var triple = shapeTriples[v].AsGodotArray();
                            shapeVertices[v] = new Vector3(
                                triple[0].AsSingle(), triple[1].AsSingle(), triple[2].AsSingle());
                        }
                    }
                    shapeArrays[(int)Mesh.ArrayType.Vertex] = shapeVertices;
                    shapeArrays[(int)Mesh.ArrayType.Normal] = new Vector3[vertices.Length];
                    blendShapes.Add(shapeArrays);
                }
                // The optional "light_normals" must hold 3 finite floats per vertex. They go into
                // Custom0 and are also handed to RegisterLightNormals once the material is set.
                bool hasLightNormals = gr.ContainsKey("light_normals");
                if (hasLightNormals)
                {
                    var lighting = gr["light_normals"].AsFloat32Array();
                    if (lighting.Length != vertices.Length * 3)
                        return Error.InvalidData;
                    foreach (float component in lighting)
                        if (!float.IsFinite(component))
                            return Error.InvalidData;
                    arrays[(int)Mesh.ArrayType.Custom0] = lighting;
                }
                // The optional "order_corners" holds 12 floats per vertex, spread across three
                // 4-float channels. component/4 picks the channel and component%4 the slot, so
                // vertex 2, component 9 (shared[33]) lands in channels[2][10].
                bool hasOrderCorners = gr.ContainsKey("order_corners");
                if (hasOrderCorners)
                {
                    var shared = gr["order_corners"].AsFloat32Array();
                    if (shared.Length != vertices.Length * 12)
                        return Error.InvalidData;
                    foreach (float component in shared)
                        if (!float.IsFinite(component))
                            return Error.InvalidData;
                    float[][] channels =
                    [
                        new float[vertices.Length * 4],
                        new float[vertices.Length * 4],
                        new float[vertices.Length * 4],
                    ];
                    for (int v = 0; v < vertices.Length; v++)
                        for (int component = 0; component < 12; component++)
                            channels[component / 4][v * 4 + component % 4] = shared[v * 12 + component];
                    arrays[(int)Mesh.ArrayType.Custom1] = channels[0];
                    arrays[(int)Mesh.ArrayType.Custom2] = channels[1];
                    arrays[(int)Mesh.ArrayType.Custom3] = channels[2];
                }
                // The format flags tell AddSurfaceFromArrays how to read each custom slot: RGB
                // float for Custom0 and RGBA float for Custom1 to Custom3. A slot whose key was
                // absent adds no flag.
                long format = hasLightNormals
                    ? (long)Mesh.ArrayCustomFormat.RgbFloat << (int)Mesh.ArrayFormat.FormatCustom0Shift
                    : 0L;
                if (hasOrderCorners)
                    format |= (long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom1Shift
                        | (long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom2Shift
                        | (long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom3Shift;
                mesh.AddSurfaceFromArrays(
                    Mesh.PrimitiveType.Triangles, arrays, blendShapes, null, (Mesh.ArrayFormat)format);
                // Keeps the CPU-side vertex data for this surface. order_corners is re-read here
                // in its unsplit 12-per-vertex layout, not the three channels.
                sources.Add(new SurfaceSource(
                    vertices, uvs, colours, null, false,
                    hasLightNormals ? arrays[(int)Mesh.ArrayType.Custom0].AsFloat32Array() : null,
                    hasOrderCorners
                        ? gr["order_corners"].AsFloat32Array()
                        : null));
                string textureKey = gr["texture"].AsString();
                // Every group gets its own material, with vertex colour as albedo and full
                // roughness. Any "cull" value other than "back" or "front" turns culling off.
                var material = new StandardMaterial3D
                {
                    VertexColorUseAsAlbedo = true,
                    Roughness = 1f,
                    CullMode = gr.GetValueOrDefault("cull", "none").AsString() switch
                    {
                        "back"  => BaseMaterial3D.CullModeEnum.Back,
                        "front" => BaseMaterial3D.CullModeEnum.Front,
                        _       => BaseMaterial3D.CullModeEnum.Disabled,
                    },
                };
                // The texture key is recorded for each material, even when it is empty.
                _materialTextures.Add(material, textureKey);
                if (gr.GetValueOrDefault("unshaded", false).AsBool())
                    material.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
                if (gr.GetValueOrDefault("vertex_color_srgb", false).AsBool())
                    material.VertexColorIsSrgb = true;
                string mode = gr.GetValueOrDefault("billboard", "none").AsString();
                if (mode is "y" or "full") material.BillboardMode =
                    mode == "y" ? BaseMaterial3D.BillboardModeEnum.FixedY
                    : BaseMaterial3D.BillboardModeEnum.Enabled;
                // A non-empty key must resolve to a Texture2D, otherwise FileMissingDependencies
                // is returned. Textured surfaces use a 0.5 alpha-scissor cutout with no repeat and
                // the scene's TextureFilter.
                if (textureKey != "")
                {
                    if (textures.GetValueOrDefault(textureKey).AsGodotObject() is not Texture2D texture)
                        return Error.FileMissingDependencies;
                    material.AlbedoTexture = texture;
                    material.TextureRepeat = false;
                    material.Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor;
                    material.AlphaScissorThreshold = 0.5f;
                    material.TextureFilter = TextureFilter;
                }
                // Only the four named blend modes are accepted. Any non-opaque mode switches to
                // alpha transparency, replacing the scissor set above, puts the clamped "opacity"
                // into albedo alpha, and turns off depth writes.
                string blend = gr.GetValueOrDefault("blend", "opaque").AsString();
                if (blend is not ("opaque" or "mix" or "add" or "subtract")) return Error.InvalidData;
                if (blend != "opaque")
                {
                    material.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
                    material.BlendMode = blend switch
                    {
                        "add"      => BaseMaterial3D.BlendModeEnum.Add,
                        "subtract" => BaseMaterial3D.BlendModeEnum.Sub,
                        _          => BaseMaterial3D.BlendModeEnum.Mix,
                    };
                    material.AlbedoColor = new Color(
                        1, 1, 1, Math.Clamp(gr.GetValueOrDefault("opacity", 1.0).AsSingle(), 0, 1));
                    material.DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled;
                }
                // The gain replaces the albedo RGB and keeps its alpha, so a gain of 2 with
                // opacity 0.5 gives (2, 2, 2, 0.5).
                float gain = gr.GetValueOrDefault("colour_gain", 1.0).AsSingle();
                if (gain != 1f) material.AlbedoColor = new Color(gain, gain, gain, material.AlbedoColor.A);
                // A UV animation needs a non-empty list of two-element offset frames and
                // ticks_per_frame of at least 1. Linear interpolation is accepted only with
                // additive blending.
                if (gr.ContainsKey("uv_animation"))
                {
                    var source = gr["uv_animation"].AsGodotDictionary();
                    if (source.GetValueOrDefault("offsets").VariantType != Variant.Type.Array
                        || source["offsets"].AsGodotArray().Count == 0
                        || source.GetValueOrDefault("ticks_per_frame", 0).AsInt32() < 1)
                        return Error.InvalidData;
                    foreach (var frame in source["offsets"].AsGodotArray())
                        if (frame.VariantType != Variant.Type.Array
                            || frame.AsGodotArray().Count != 2)
                            return Error.InvalidData;
                    string interpolation = source.GetValueOrDefault("interpolation", "step").AsString();
                    if (interpolation is not ("step" or "linear")
                        || (interpolation == "linear" && blend != "add"))
                        return Error.InvalidData;
                    // For linear interpolation a shallow duplicate of the material is chained as
                    // its next pass and stored as the animation's Next material.
                    StandardMaterial3D next = null;
                    if (interpolation == "linear")
                    {
                        next = (StandardMaterial3D)material.Duplicate(false);
                        material.NextPass = next;
                    }
                    // The offsets are parsed into Vector2 frames. The Godot arrays used for
                    // parsing are disposed afterwards, even if parsing throws. Opacity captures
                    // the alpha after opacity and gain have been applied.
                    var raw = source["offsets"].AsGodotArray();
                    try
                    {
                        var offsets = new Vector2[raw.Count];
                        for (int i = 0; i < offsets.Length; i++)
                        {
                            using var frame = raw[i].AsGodotArray();
                            offsets[i] = new Vector2(frame[0].AsSingle(), frame[1].AsSingle());
                        }
                        MaterialAnimations.Add(new MaterialAnimation
                        {
                            Material = material,
                            Next = next,
                            Opacity = material.AlbedoColor.A,
                            Offsets = offsets,
                            Period = source["ticks_per_frame"].AsInt32(),
                            Phase = source.GetValueOrDefault("phase", 0).AsInt32(),
                        });
                    }
                    finally { raw.Dispose(); }
                }
                // Both passes are registered in Materials. The surface index used next is always
                // the surface just added by AddSurfaceFromArrays.
                Materials.Add(material);
                if (material.NextPass is StandardMaterial3D nextPass) Materials.Add(nextPass);
                if (gr.GetValueOrDefault("depth_cue", false).AsBool()) MarkDepthCued(material);
                mesh.SurfaceSetMaterial(mesh.GetSurfaceCount() - 1, material);
                if (hasLightNormals)
                    RegisterLightNormals(
                        mesh,
                        mesh.GetSurfaceCount() - 1,
                        material,
                        gr.GetValueOrDefault("light_set", "").AsString());
            }
            // Surface sources are kept only for models without morphs, keyed by the mesh. A model
            // with any morph is still added to ModelMeshes.
            if (morphCount == 0) _modelSources.AddOrUpdate(mesh, sources.ToArray());
            ModelMeshes.Add(mesh);
        }
        return Error.Ok;
    }

    /// <summary>
    /// Positions and rotations must be non-empty arrays of equal length. "hz" defaults to
    /// PresentationHz and must be finite and positive, and "loop_from" ranges from -1 to the last
    /// frame index. If "hide_on_end" is present it must be a bool.
    /// </summary>
    public Error SetTransformTrack(string name, Dictionary definition)
    {
        if (name == "" || definition.GetValueOrDefault("positions").VariantType != Variant.Type.Array
            || definition.GetValueOrDefault("rotations").VariantType != Variant.Type.Array)
            return Error.InvalidData;
        var positions = definition["positions"].AsGodotArray();
        var rotations = definition["rotations"].AsGodotArray();
        if (positions.Count == 0 || rotations.Count != positions.Count) return Error.InvalidData;
        double period = definition.GetValueOrDefault("hz", PresentationHz).AsDouble();
        int loopFrom = definition.GetValueOrDefault("loop_from", -1).AsInt32();
        if (!double.IsFinite(period) || period <= 0 || loopFrom < -1 || loopFrom >= positions.Count
            || definition.GetValueOrDefault("hide_on_end", false).VariantType != Variant.Type.Bool)
            return Error.InvalidData;
        // "scales" is optional, and when present it needs one entry per frame.
        var scales = definition.GetValueOrDefault("scales", new Array()).AsGodotArray();
        if (scales.Count != 0 && scales.Count != positions.Count) return Error.InvalidData;
        var positionFrames = new Vector3[positions.Count];
        var orientationFrames = new Quaternion[rotations.Count];
        var scaleFrames = new float[positions.Count];
        for (int frame = 0; frame < positionFrames.Length; frame++)
        {
            // Each frame needs a 3-number position and a 4-number rotation read as x, y, z, w, and
            // every number must be an int or float and finite.
            if (positions[frame].VariantType != Variant.Type.Array
                || rotations[frame].VariantType != Variant.Type.Array
                || positions[frame].AsGodotArray().Count != 3
                || rotations[frame].AsGodotArray().Count != 4)
                return Error.InvalidData;
            var position = positions[frame].AsGodotArray();
            var rotation = rotations[frame].AsGodotArray();
            foreach (var value in position)
                if (value.VariantType is not (Variant.Type.Int or Variant.Type.Float)
                    || !float.IsFinite(value.AsSingle()))
                    return Error.InvalidData;
            foreach (var value in rotation)
                if (value.VariantType is not (Variant.Type.Int or Variant.Type.Float)
                    || !float.IsFinite(value.AsSingle()))
                    return Error.InvalidData;
            // A missing scale list means a scale of 1 for every frame. A given scale must be
            // finite and greater than zero.
            scaleFrames[frame] = scales.Count == 0 ? 1f : scales[frame].AsSingle();
            if (!float.IsFinite(scaleFrames[frame]) || scaleFrames[frame] <= 0f)
                return Error.InvalidData;
            positionFrames[frame] = new Vector3(
                position[0].AsSingle(), position[1].AsSingle(), position[2].AsSingle());
            var orientation = new Quaternion(
                rotation[0].AsSingle(), rotation[1].AsSingle(), rotation[2].AsSingle(), rotation[3].AsSingle());
            // A near-zero quaternion cannot be normalised, so (0, 0, 0, 0.0005), with a squared
            // length of 2.5e-7, is rejected. The rest are stored normalised.
            if (orientation.LengthSquared() < 1e-6f) return Error.InvalidData;
            orientationFrames[frame] = orientation.Normalized();
        }
        // The track is stored only after every frame has passed, so a failed call leaves any
        // existing track of that name unchanged, and a successful one replaces it.
        TransformTracks[name] = (positionFrames, orientationFrames, scaleFrames, period, loopFrom,
            definition.GetValueOrDefault("hide_on_end", false).AsBool());
        return Error.Ok;
    }

    /// <summary>Replace a live model's mesh in place, preserving its node and styling.</summary>
    public Error ReplaceModelMesh(string actor, Mesh mesh)
    {
        // Only the first view that matches the actor and is a model is considered. Once its
        // appearance has been prepared the mesh is left alone and Busy is returned.
        if (mesh == null || !GodotObject.IsInstanceValid(mesh)) return Error.InvalidParameter;
        foreach (var view in _modelViews)
            if (view.Actor == actor && view.Model && view.Node is ModelInstance model)
            {
                if (model.AppearancePrepared) return Error.Busy;
                model.Mesh = mesh;
                return Error.Ok;
            }
        return Error.DoesNotExist;
    }

    /// <summary>
    /// The actor must exist in Actors. Its model view is reused, or else a child node named "Model"
    /// is created, registered with its current basis and given a presentation pose.
    /// </summary>
    public Error PrepareModelStyle(string actor, out ModelInstance model)
    {
        model = null;
        if (!Actors.TryGetValue(actor, out var instance)) return Error.DoesNotExist;
        foreach (var view in _modelViews)
            if (view.Actor == actor && view.Model && view.Node is ModelInstance existing)
            {
                model = existing;
                break;
            }
        if (model == null)
        {
            model = new ModelInstance { Name = "Model" };
            instance.AddChild(model);
            _modelViews.Add((actor, model, model.Basis, true));
            _presentation?.PreparePresentationPose(model, true);
        }
        // Only the first preparation releases depth cueing and ordering, and registers the
        // appearance materials after a successful PrepareAppearance. Later calls skip both steps.
        bool firstPreparation = !model.AppearancePrepared;
        if (firstPreparation)
        {
            ReleaseDepthCue(model);
            ReleaseOrdering(model);
        }
        // The materials that are active before preparation are captured per surface, so the new
        // appearance materials can inherit their depth-cue state.
        var previousMaterials = new Material[model.Mesh?.GetSurfaceCount() ?? 0];
        for (int slot = 0; slot < previousMaterials.Length; slot++)
            previousMaterials[slot] = model.GetActiveMaterial(slot);
        var error = model.PrepareAppearance();
        if (error == Error.Ok && firstPreparation)
        {
            foreach (var material in model.AppearanceMaterials) Materials.Add(material);
            InheritDepthCue(previousMaterials, model.AppearanceMaterials);
        }
        return error;
    }

    /// <summary>
    /// Presentation poses are restored and marked dirty before any lookup, so this still happens
    /// when a named actor is missing. Facing, scale and angles are borrowed only when the style
    /// names a source actor, otherwise null is passed.
    /// </summary>
    public Error ApplyModelStyle(ModelInstance model, SpriteStyle style)
    {
        if (!GodotObject.IsInstanceValid(model)) return Error.DoesNotExist;
        _presentation?.RestorePresentationPoses();
        _presentationDirty = true;
        bool? facing = null;
        if (style.FacingFromActor is { } facingName)
        {
            if (!TryGetActorAppearance(facingName, out var appearance)) return Error.DoesNotExist;
            facing = appearance.Mirrored;
        }
        Vector3? scale = null;
        if (style.ScaleFromActor is { } scaleName)
        {
            if (!TryGetActorAppearance(scaleName, out var appearance)) return Error.DoesNotExist;
            scale = appearance.Scale;
        }
        Vector3? angles = null;
        if (style.AngleFromActor is { } angleName)
        {
            if (!TryGetActorAppearance(angleName, out var appearance)) return Error.DoesNotExist;
            angles = appearance.Angles;
        }
        return model.ApplyStyle(style, facing, scale, angles);
    }
}
