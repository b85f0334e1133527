/*
 * Gives the Godot player its asset codecs, using Godot's image class to read and write PNG caches
 * and its glTF exporter to turn rigged models into binaries. CompileModel builds a temporary node
 * tree (Character, then Space, then Skeleton, then Mesh, plus an AnimationPlayer), exports it, and
 * frees it. ToAnimation turns each clip into tracks that address bones by the names CompileModel
 * gives them, so the two must agree on the "b" plus index scheme. CacheIdentity puts the engine
 * version into the cache key.
 */
using System.IO;
using CalnoDex.Imaging;
using CalnoDex.Install;
using CalnoDex.Models;
using Godot;

namespace Solderen.Games.Vagrant.Runtime;

/// <summary>
/// The Godot player's codecs for the installed content: images cached as PNG files through Godot's
/// image codec, and rigged models compiled to glTF binaries, which <see cref="RetailContent"/>
/// reads back with <see cref="GltfDocument"/>.
/// </summary>
public sealed class GodotAssetBackend : IAssetBackend
{
    /// <summary>The engine's version: another exporter may write other binaries.</summary>
    public string CacheIdentity => "godot gltf " + Godot.Engine.GetVersionInfo()["string"].AsString();

    public RasterImage DecodeImage(byte[] data)
    {
        using var image = new Image();
        // Any PNG load error becomes InvalidDataException rather than an empty image.
        if (image.LoadPngFromBuffer(data) != Error.Ok) throw new InvalidDataException("A cached image could not be read.");
        // ToRaster labels the bytes Rgba32, so greyscale or RGB PNGs are converted here to four
        // bytes per pixel first.
        if (image.GetFormat() != Image.Format.Rgba8) image.Convert(Image.Format.Rgba8);
        return image.ToRaster();
    }

    public byte[] EncodeImage(RasterImage image)
    {
        // The conversion swaps blue-first pixels into RGBA order and writes one-byte rasters as R8
        // before the PNG is saved.
        using var picture = image.ToGodot();
        return picture.SavePngToBuffer();
    }

    /// <summary>
    /// The rig as a scene: the model's rotation and scale on a "Space" node, a skeleton of bones
    /// "b0", "b1"... at their rest offsets, one skinned surface per blend and texture (its material
    /// named "opaque", "mix", "add" or "subtract"), and the clips on an AnimationPlayer; exported
    /// as one glTF binary.
    /// </summary>
    public byte[] CompileModel(RiggedModel model)
    {
        var root = new Node3D { Name = "Character" };
        var rotation = new Quaternion(model.Rotation.X, model.Rotation.Y, model.Rotation.Z, model.Rotation.W);
        // The scale is uniform, so a Scale of 2 doubles every axis after the model's rotation.
        var space = new Node3D { Name = "Space", Basis = new Basis(rotation).Scaled(Vector3.One * model.Scale) };
        root.AddChild(space);
        // Each added node gets root as its Owner, as the scene export takes the nodes the root
        // owns.
        space.Owner = root;
        var skeleton = new Skeleton3D { Name = "Skeleton" };
        for (int index = 0; index < model.Bones.Count; index++)
        {
            var bone = model.Bones[index];
            // A bone's name is its list index, so model bone 3 becomes "b3", which the paths in
            // ToAnimation depend on.
            skeleton.AddBone($"b{index}");
            if (bone.Parent >= 0) skeleton.SetBoneParent(index, bone.Parent);
            skeleton.SetBoneRest(index, new Transform3D(Basis.Identity, bone.Offset.ToGodot()));
            // The pose is set to the rest transform so that the skin made later from rest
            // transforms starts out matching it.
            skeleton.ResetBonePose(index);
        }
        space.AddChild(skeleton);
        skeleton.Owner = root;

        var mesh = new ArrayMesh();
        foreach (var surface in model.Surfaces)
        {
            // Empty surfaces add nothing, so the mesh can hold fewer surfaces than model.Surfaces.
            if (surface.Vertices.Count == 0) continue;
            var tool = new SurfaceTool();
            tool.SetSkinWeightCount(SurfaceTool.SkinWeightCount.Skin4Weights);
            tool.Begin(Mesh.PrimitiveType.Triangles);
            foreach (var vertex in surface.Vertices)
            {
                tool.SetUV(new Vector2(vertex.Uv.X, vertex.Uv.Y));
                if (surface.VertexColours) tool.SetColor(new Color(vertex.Colour.X, vertex.Colour.Y, vertex.Colour.Z, vertex.Colour.W));
                // Each vertex is bound rigidly to one bone at full weight, and the unused
                // four-weight slots are padded with bone 0 at weight 0.
                tool.SetBones([vertex.Bone, 0, 0, 0]);
                tool.SetWeights([1f, 0f, 0f, 0f]);
                tool.AddVertex(vertex.Position.ToGodot());
            }
            string blend = surface.Blend switch { RigBlend.Mix => "mix", RigBlend.Add => "add", RigBlend.Subtract => "subtract", _ => "opaque" };
            var multiplier = surface.ColourMultiplier;
            // Opaque surfaces use alpha scissor, which discards texels below 0.5 alpha and draws
            // the rest solid.
            var material = new StandardMaterial3D
            {
                ResourceName = blend, Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor, AlphaScissorThreshold = 0.5f,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest,
                CullMode = surface.TwoSided ? BaseMaterial3D.CullModeEnum.Disabled : BaseMaterial3D.CullModeEnum.Back,
                AlbedoColor = new Color(multiplier.X, multiplier.Y, multiplier.Z, multiplier.W),
            };
            if (surface.Texture is not null) material.AlbedoTexture = ImageTexture.CreateFromImage(surface.Texture.ToGodot());
            // Blended surfaces switch to true alpha and stop writing depth, so they do not hide
            // what lies behind them.
            if (surface.Blend != RigBlend.Opaque)
            {
                material.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
                material.BlendMode = surface.Blend switch
                {
                    RigBlend.Add => BaseMaterial3D.BlendModeEnum.Add,
                    RigBlend.Subtract => BaseMaterial3D.BlendModeEnum.Sub,
                    _ => BaseMaterial3D.BlendModeEnum.Mix,
                };
                material.DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled;
            }
            if (surface.VertexColours)
            {
                material.VertexColorUseAsAlbedo = true;
                material.VertexColorIsSrgb = true;
            }
            tool.SetMaterial(material);
            tool.Commit(mesh);
        }
        // The mesh sits under the skeleton, so ".." resolves to it.
        var instance = new MeshInstance3D { Name = "Mesh", Mesh = mesh, Skeleton = new NodePath(".."), Skin = skeleton.CreateSkinFromRestTransforms() };
        skeleton.AddChild(instance);
        instance.Owner = root;

        var player = new AnimationPlayer { Name = "AnimationPlayer" };
        root.AddChild(player);
        player.Owner = root;
        var library = new AnimationLibrary();
        foreach (var (name, clip) in model.Animations)
        {
            var animation = ToAnimation(clip);
            library.AddAnimation(name, animation);
        }
        // The library has an empty name, so each clip plays under its bare model name.
        player.AddAnimationLibrary("", library);

        using var document = new GltfDocument();
        using var state = new GltfState();
        // A failed append leaves the compiled buffer empty, and the check after Free turns that
        // into an exception that carries the error.
        var error = document.AppendFromScene(root, state);
        // The buffer is generated before the scene is freed, because the document reads the nodes.
        byte[] compiled = error == Error.Ok ? document.GenerateBuffer(state) : [];
        // Free releases the whole tree, player included, before any throw, so the failure path
        // also cleans up.
        root.Free();
        if (compiled.Length == 0) throw new InvalidDataException($"A model could not be compiled ({error}).");
        return compiled;
    }

    /// <summary>A rig clip as a Godot animation over the skeleton's bones ("Space/Skeleton:bN").</summary>
    public static Animation ToAnimation(RigClip clip)
    {
        var animation = new Animation
        {
            Length = clip.Length,
            LoopMode = clip.Loop ? Animation.LoopModeEnum.Linear : Animation.LoopModeEnum.None,
        };
        foreach (var track in clip.Tracks)
        {
            // The path is resolved from Character, the player's parent. For example, track.Bone 5
            // gives "Space/Skeleton:b5".
            string path = $"Space/Skeleton:b{track.Bone}";
            // A channel only gets a track when it has keys, so a bone track with no keys adds
            // nothing to the animation.
            if (track.Positions.Count > 0)
            {
                int at = animation.AddTrack(Animation.TrackType.Position3D);
                animation.TrackSetPath(at, path);
                foreach (var key in track.Positions) animation.PositionTrackInsertKey(at, key.Time, key.Value.ToGodot());
            }
            if (track.Rotations.Count > 0)
            {
                int at = animation.AddTrack(Animation.TrackType.Rotation3D);
                animation.TrackSetPath(at, path);
                foreach (var key in track.Rotations)
                    animation.RotationTrackInsertKey(at, key.Time, new Quaternion(key.Value.X, key.Value.Y, key.Value.Z, key.Value.W));
            }
            if (track.Scales.Count > 0)
            {
                int at = animation.AddTrack(Animation.TrackType.Scale3D);
                animation.TrackSetPath(at, path);
                foreach (var key in track.Scales) animation.ScaleTrackInsertKey(at, key.Time, key.Value.ToGodot());
            }
        }
        return animation;
    }
}
