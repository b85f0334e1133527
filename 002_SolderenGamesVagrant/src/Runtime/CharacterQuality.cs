using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using CalnoDex.Display;

namespace Solderen.Games.Vagrant.Runtime;

/// Character textures and shapes in two qualities: the original pixel art, nearest-filtered and
/// unshaded, or an enlarged and smoothed texture on a rounded head, lit per pixel by a light that
/// follows the camera. One setting switches the whole character between enhanced and original. The
/// original textures and meshes ride along as metadata so flipping it back needs nothing reloaded.
public partial class CharacterQuality : Node
{
    private static readonly Dictionary<ulong, ImageTexture> Scaled = [];
    private static readonly Dictionary<ulong, ArrayMesh> RoundedMeshes = [];
    private const string Original = "vagrant_original_texture";
    private const string OriginalMesh = "vagrant_original_mesh";

    /// Whether characters are drawn with enlarged textures, rounded shapes and lighting.
    public static bool Enhanced { get; private set; }

    /// Fires when the setting changes, so characters already on screen redo their textures,
    /// materials, and lighting.
    public static event Action? Changed;

    public override void _Ready() =>
        Enhanced = DisplaySettings.Preference("characters", "enhanced", false);

    /// Switched by the player in the options.
    public static void Choose(bool enhanced, bool save = true)
    {
        // Choosing the current value does nothing, so listeners are not told of a change that did
        // not happen.
        if (Enhanced == enhanced) return;
        Enhanced = enhanced;
        if (save) DisplaySettings.SetPreference("characters", "enhanced", enhanced);
        Changed?.Invoke();
    }

    /// Asks characters on screen to redo their textures, shapes and materials without changing
    /// the setting.
    public static void Refresh() => Changed?.Invoke();

    /// Mesh shape, then materials and textures of every part of a character.
    public static void Apply(Node rig, int head = -1)
    {
        foreach (var mesh in rig.FindChildren("*", nameof(MeshInstance3D), true, false).OfType<MeshInstance3D>())
            if (mesh.Mesh is ArrayMesh array
             && mesh.Name != "RetailView")
            {
                // The mesh seen on first call is stored as the original; later calls start from it
                // so rounding never stacks on an already rounded mesh.
                var source = !mesh.HasMeta(OriginalMesh) ? array
                    : mesh.GetMeta(OriginalMesh).As<ArrayMesh>();
                if (!mesh.HasMeta(OriginalMesh))
                    mesh.SetMeta(OriginalMesh, source);
                // Held once per mesh, so toggling the setting is a swap rather than another pass.
                mesh.Mesh = Enhanced
                    ? RoundedMeshes.GetValueOrDefault(source.GetRid().Id) is { } cached
                        ? cached
                        : RoundedMeshes[source.GetRid().Id] = Rounded(source, mesh.Skin == null ? -1 : head)
                    : source;
                // Materials are read from the mesh now in use, so the rounded copy's materials are
                // swapped as well.
                for (int s = 0; s < mesh.Mesh.GetSurfaceCount(); s++)
                    if (mesh.Mesh.SurfaceGetMaterial(s) is StandardMaterial3D material)
                        Apply(material);
            }
    }

    /// <summary>A copy of the mesh whose head, when its shape is closed enough to round, is split
    /// twice with each new midpoint pulled towards a smooth surface. Other parts keep their shape;
    /// every vertex of a skinned mesh is bound wholly to its first bone.</summary>
    public static ArrayMesh Rounded(ArrayMesh mesh, int head)
    {
        var rounded = new ArrayMesh();
        for (int s = 0; s < mesh.GetSurfaceCount(); s++)
        {
            var surface = mesh.SurfaceGetArrays(s);
            var material = mesh.SurfaceGetMaterial(s);
            bool weighted = surface[(int)Mesh.ArrayType.Bones].VariantType != 0;
            var vertices = new List<Vector3>(surface[(int)Mesh.ArrayType.Vertex].AsVector3Array());
            var uvs = surface[(int)Mesh.ArrayType.TexUV].VariantType == Variant.Type.Nil
                ? new List<Vector2>(new Vector2[vertices.Count])
                : new List<Vector2>(surface[(int)Mesh.ArrayType.TexUV].AsVector2Array());
            var colours = surface[(int)Mesh.ArrayType.Color].VariantType == Variant.Type.Nil
                ? null : new List<Color>(surface[(int)Mesh.ArrayType.Color].AsColorArray());
            var owner = new List<int>();
            if (weighted)
            {
                var bones = surface[(int)Mesh.ArrayType.Bones].AsInt32Array();
                // Influences per vertex are read from the array length, so a mesh with eight bones
                // per vertex is read as correctly as one with four; an empty surface falls back to
                // four.
                int influences = vertices.Count > 0 ? bones.Length / vertices.Count : 4;
                // The first influence decides the owning bone, even where its weight is not the
                // largest.
                for (int v = 0; v < vertices.Count; v++) owner.Add(bones[v * influences]);
            }
            else for (int v = 0; v < vertices.Count; v++) owner.Add(0); // unskinned parts sit on the root
            var indices = surface[(int)Mesh.ArrayType.Index].VariantType == Variant.Type.Nil
                ? new List<int>(Enumerable.Range(0, vertices.Count))
                : new List<int>(surface[(int)Mesh.ArrayType.Index].AsInt32Array());
            bool round = weighted && head >= 0;
            // Rounding needs bone data to know which vertices are the head, a head bone, and a
            // head surface close enough to closed; otherwise the surface is copied unchanged.
            round &= Closed(vertices, owner, indices, head);
            // Two passes of splitting, each fourfold, give every head triangle sixteen.
            for (int pass = 0; round && pass < 2; pass++) Divide(vertices, uvs, colours, owner, indices, head);
            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Mesh.ArrayType.Max);
            arrays[(int)Mesh.ArrayType.Vertex] = vertices.ToArray();
            arrays[(int)Mesh.ArrayType.Normal] = Normals(vertices, owner, indices);
            arrays[(int)Mesh.ArrayType.TexUV] = uvs.ToArray();
            if (weighted)
            {
                // One influence: each vertex belongs wholly to the bone that owned it,
                // so the body still moves as one.
                var bones = new int[vertices.Count * 4];
                var weights = new float[vertices.Count * 4];
                for (int v = 0; v < vertices.Count; v++) { bones[v * 4] = owner[v]; weights[v * 4] = 1; }
                arrays[(int)Mesh.ArrayType.Bones] = bones;
                arrays[(int)Mesh.ArrayType.Weights] = weights;
            }
            arrays[(int)Mesh.ArrayType.Index] = indices.ToArray();
            if (colours != null) arrays[(int)Mesh.ArrayType.Color] = colours.ToArray();
            rounded.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            rounded.SurfaceSetMaterial(rounded.GetSurfaceCount() - 1, material);
        }
        return rounded;
    }

    /// Every surface here is soup where each triangle carries its own three vertices, so normals
    /// are averaged per position and bone. Otherwise the split corners would keep flat surface
    /// normals.
    private static Vector3[] Normals(List<Vector3> positions, List<int> owner, List<int> indices)
    {
        (int, int, int, int) Key(int v)
            => ((int)MathF.Round(positions[v].X * 64), (int)MathF.Round(positions[v].Y * 64), (int)MathF.Round(positions[v].Z * 64), owner[v]);
        var sums = new Dictionary<(int, int, int, int), Vector3>();
        for (int i = 0; i + 2 < indices.Count; i += 3)
        {
            var a0 = positions[indices[i]];
            // Cross product taken as (c-a)×(b-a); its length weights larger triangles more when
            // normals are summed.
            var n = (positions[indices[i + 2]] - a0).Cross(positions[indices[i + 1]] - a0);
            for (int k = 0; k < 3; k++) sums[Key(indices[i + k])] = sums.GetValueOrDefault(Key(indices[i + k])) + n;
        }
        var normals = new Vector3[positions.Count];
        for (int v = 0; v < positions.Count; v++)
            normals[v] = sums.TryGetValue(Key(v), out var sum) && sum.LengthSquared() > 0 ? sum.Normalized() : Vector3.Up;
        return normals;
    }

    /// A light for characters, shown only in enhanced mode.
    public static DirectionalLight3D Light(Node3D parent)
    {
        var light = new DirectionalLight3D
        {
            Name = "CharacterLight",
            LightEnergy = 0.7f,
            ShadowEnabled = false,
            LightSpecular = 0f,
        };
        parent.AddChild(light);
        return light;
    }

    /// Keeps the character light above and beside the camera, with a white ambient fill.
    public static void Follow(DirectionalLight3D light, Camera3D camera, WorldEnvironment environment)
    {
        light.Visible = Enhanced;
        var world = environment.Environment;
        // The ambient fill is written only when it differs, so calling this every frame does not
        // keep resetting the environment.
        if (world.AmbientLightSource != Godot.Environment.AmbientSource.Color || world.AmbientLightEnergy != 0.55f)
        {
            world.AmbientLightSource = Godot.Environment.AmbientSource.Color;
            world.AmbientLightColor = Colors.White;
            world.AmbientLightEnergy = 0.55f;
        }
        var basis = camera.GlobalBasis;
        // Light comes from behind the camera, towards its left and from above; for example a
        // camera looking along -Z gives a direction of about (-0.44, 0.70, 0.53).
        var direction = (basis.Z * 0.6f - basis.X * 0.5f + Vector3.Up * 0.8f).Normalized();
        light.GlobalTransform = new Transform3D(
            Basis.LookingAt(-direction, Mathf.Abs(direction.Dot(Vector3.Up)) > 0.99f ? Vector3.Forward : Vector3.Up),
            Vector3.Zero);
    }

    /// Whether the head's triangles form a nearly closed surface, so a mesh this doesn't
    /// understand is left alone rather than broken.
    private static bool Closed(List<Vector3> positions, List<int> owner, List<int> indices, int head)
    {
        static (int, int, int) Snap(Vector3 p) => ((int)MathF.Round(p.X * 64), (int)MathF.Round(p.Y * 64), (int)MathF.Round(p.Z * 64));
        var edges = new Dictionary<((int, int, int), (int, int, int)), int>();
        for (int t = 0; t + 2 < indices.Count; t += 3)
        {
            if (owner[indices[t]] != head || owner[indices[t + 1]] != head || owner[indices[t + 2]] != head) continue;
            NetEdge(positions[indices[t]], positions[indices[t + 1]]);
            NetEdge(positions[indices[t + 1]], positions[indices[t + 2]]);
            NetEdge(positions[indices[t + 2]], positions[indices[t]]);

            void NetEdge(Vector3 u, Vector3 v)
            {
                var a = Snap(u);
                var b = Snap(v);
                // Positions are snapped to 1/64 so that separate vertices at the same spot in this
                // soup count as one corner; an edge collapsing to one point is ignored.
                if (a == b) return;
                var key = a.CompareTo(b) < 0 ? (a, b) : (b, a);
                edges[key] = edges.GetValueOrDefault(key) + 1;
            }
        }
        // Fewer than twenty distinct edges is too small a head to judge, so it is left unrounded.
        if (edges.Count < 20) return false;
        int seams = 0, through = 0;
        foreach (int count in edges.Values)
        {
            if (count > 2) seams++;
            if (count == 1) through++;
        }
        // Few edges may be shared by more than two triangles, and few may be open.
        return seams * 40 <= edges.Count && through * 10 <= edges.Count * 3;
    }

    /// Splits every head triangle into four, sharing each new midpoint between the triangles on
    /// either side of its edge.
    private static void Divide(List<Vector3> positions, List<Vector2> uvs, List<Color>? colours, List<int> owner, List<int> indices, int head)
    {
        static (int, int, int) Snap(Vector3 p) => ((int)MathF.Round(p.X * 64), (int)MathF.Round(p.Y * 64), (int)MathF.Round(p.Z * 64));
        static ((int, int, int), (int, int, int)) Edge((int, int, int) a, (int, int, int) b) => a.CompareTo(b) < 0 ? (a, b) : (b, a);
        var normals = new Dictionary<(int, int, int), Vector3>();
        var edges = new Dictionary<((int, int, int), (int, int, int)), int>();
        bool Is(int i) => owner[indices[i]] == head && owner[indices[i + 1]] == head && owner[indices[i + 2]] == head;
        for (int t = 0; t + 2 < indices.Count; t += 3)
            if (Is(t))
            {
                var a = positions[indices[t]];
                var b = positions[indices[t + 1]];
                var c = positions[indices[t + 2]];
                var n = (b - a).Cross(c - a);
                foreach (var p in new[] { a, b, c })
                    normals[Snap(p)] = normals.GetValueOrDefault(Snap(p)) + n;
                foreach (var (u, v) in new[] { (a, b), (b, c), (c, a) })
                    edges[Edge(Snap(u), Snap(v))] = edges.GetValueOrDefault(Edge(Snap(u), Snap(v))) + 1;
            }
        var made = new Dictionary<(int, int), int>();
        (int, int) Key(int i, int j) => i < j ? (i, j) : (j, i);
        int Middle(int i, int j)
        {
            // A midpoint made once is reused by the triangle on the other side of the same index
            // pair, so neighbouring triangles stay joined instead of each getting its own copy.
            if (made.TryGetValue(Key(i, j), out int seen)) return seen;
            var u = positions[i];
            var v = positions[j];
            Vector3 Normal(Vector3 p) => normals.TryGetValue(Snap(p), out var sum) && sum.LengthSquared() > 0 ? sum.Normalized() : Vector3.Zero;
            var na = Normal(u);
            var nb = Normal(v);
            var middle = (u + v) / 2;
            // Only edges shared by exactly two head triangles are moved; open edges and seams keep
            // a straight midpoint so the cut against the neck or a third face does not tear.
            if (edges.GetValueOrDefault(Edge(Snap(u), Snap(v))) == 2)
            {
                // An edge between two head triangles: pull its midpoint towards the surface the
                // normals at its ends describe.
                middle -= ((v - u).Dot(na) * na + (u - v).Dot(nb) * nb) / 8f;
            }
            positions.Add(middle);
            uvs.Add((uvs[i] + uvs[j]) / 2f);
            colours?.Add(colours[i].Lerp(colours[j], 0.5f));
            owner.Add(head);
            return made[Key(i, j)] = positions.Count - 1;
        }
        var refined = new List<int>(indices.Count * 2);
        for (int t = 0; t + 2 < indices.Count; t += 3)
        {
            int a = indices[t];
            int b = indices[t + 1];
            int c = indices[t + 2];
            if (!Is(t)) { refined.Add(a); refined.Add(b); refined.Add(c); continue; }
            int ab = Middle(a, b);
            int bc = Middle(b, c);
            int ca = Middle(c, a);
            // Order keeps the winding of the parent triangle: three corner triangles, then the
            // middle one, so one pass turns one triangle into four and two passes into sixteen.
            refined.AddRange(new[] { a, ab, ca, ab, b, bc, ca, bc, c, ab, bc, ca });
        }
        indices.Clear();
        indices.AddRange(refined);
    }

    /// Swaps a material between its original texture, nearest-filtered and unshaded, and the
    /// enlarged one, smoothly filtered and lit per pixel.
    private static void Apply(StandardMaterial3D material)
    {
        var source = material.AlbedoTexture;
        if (source == null)
        {
            material.ShadingMode = Enhanced ? BaseMaterial3D.ShadingModeEnum.PerPixel
                : BaseMaterial3D.ShadingModeEnum.Unshaded;
            // Untextured parts get no specular highlight.
            material.SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled;
            return;
        }
        // The first albedo texture seen is stored as the original, so later calls resample from it
        // and not from an already enlarged one.
        var original = !material.HasMeta(Original) ? source : material.GetMeta(Original).As<Texture2D>();
        if (!material.HasMeta(Original)) material.SetMeta(Original, original);
        // The enhanced texture is held once per original, so turning the setting on and off while
        // play continues is a swap rather than another resample.
        if (Enhanced)
        {
            if (!Scaled.TryGetValue(original.GetRid().Id, out var scaled))
            {
                var image = original.GetImage();
                // An original with no readable image is left as it is.
                if (image == null || image.IsEmpty()) return;
                var bigger = Enlarge(image);
                // Mipmaps are made before the texture is created so the anisotropic filter set
                // below has levels to sample.
                bigger.GenerateMipmaps(renormalize: false);
                Scaled[original.GetRid().Id] = scaled = ImageTexture.CreateFromImage(bigger);
            }
            material.AlbedoTexture = scaled;
            material.TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic;
        }
        else
        {
            material.AlbedoTexture = original;
            material.TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest;
            material.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        }
        if (Enhanced)
        {
            // Lit per pixel with a soft wrapped diffuse, no specular highlight, fully rough and
            // not metallic.
            material.ShadingMode = BaseMaterial3D.ShadingModeEnum.PerPixel;
            material.DiffuseMode = BaseMaterial3D.DiffuseModeEnum.LambertWrap;
            material.SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled;
            material.Roughness = 1.0f;
            material.Metallic = 0.0f;
        }
    }

    /// <summary>Doubles the image twice, then smooths each pixel with its closely alike
    /// neighbours and sharpens the result back a little.</summary>
    public static Image Enlarge(Image source)
    {
        // Work is done on a copy turned into 8-bit RGBA, so the source texture is never changed
        // and the byte indexing below holds for any input format.
        var original = (Image)source.Duplicate(false);
        if (original.IsCompressed()) original.Decompress();
        original.Convert(Image.Format.Rgba8);
        // Two doublings make the image four times as wide and tall, for example 64×32 into
        // 256×128.
        var image = Upscale(Upscale(original));
        int width = image.GetWidth();
        int height = image.GetHeight();
        int At(int x, int y) => (Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)) * 4;
        byte[] Smooth(byte[] data)
        {
            var result = new byte[data.Length];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
            {
                int index = At(x, y);
                float red = 0, green = 0, blue = 0, sum = 0;
                for (int j = -2; j <= 2; j++) for (int i = -2; i <= 2; i++)
                {
                    int neighbour = At(x + i, y + j);
                    // Only neighbours in a closely alike shade join the average, with a brightness
                    // limit of 12 against the default 48, so edges between colours stay sharp; the
                    // centre is always alike to itself, so the sum is never zero.
                    if (!Alike(data, index, neighbour, 12)) continue;
                    // Weight falls with squared distance: 1 at the centre, 1/2 beside it, 1/9 at a
                    // far corner.
                    float w = 1f / (1 + i * i + j * j);
                    red += data[neighbour] * w;
                    green += data[neighbour + 1] * w;
                    blue += data[neighbour + 2] * w;
                    sum += w;
                }
                result[index] = (byte)Math.Round(red / sum);
                result[index + 1] = (byte)Math.Round(green / sum);
                result[index + 2] = (byte)Math.Round(blue / sum);
                // Alpha is left as it was, so cut-out edges keep their shape.
                result[index + 3] = data[index + 3];
            }
            return result;
        }
        var source_data = image.GetData();
        var smooth = Smooth(source_data);
        var smooth2 = Smooth(smooth);
        // Push the once-smoothed colours a little away from the twice-smoothed ones.
        var data = new byte[source_data.Length];
        for (int i = 0; i < data.Length; i += 4)
        {
            for (int channel = 0; channel < 3; channel++)
                data[i + channel] = (byte)Math.Clamp(smooth[i + channel] + .6f * (smooth[i + channel] - smooth2[i + channel]), 0, 255);
            data[i + 3] = source_data[i + 3];
        }
        return Image.CreateFromData(width, height, false, Image.Format.Rgba8, data);
    }

    /// <summary>Whether two pixels read as the same shade: both transparent, or both opaque and
    /// close in brightness and in both colour components.</summary>
    private static bool Alike(byte[] data, int a, int b, float brightness = 48)
    {
        bool ac = data[a + 3] < 128;
        bool bc = data[b + 3] < 128;
        // A pixel under half opacity counts as transparent; it matches only another transparent
        // one, whatever its colour.
        if (ac || bc) return ac == bc;
        float ar = data[a], ag = data[a + 1], ab = data[a + 2];
        float br = data[b], bg = data[b + 1], bb = data[b + 2];
        float ay = .299f * ar + .587f * ag + .114f * ab;
        float by = .299f * br + .587f * bg + .114f * bb;
        float ai = -.169f * ar - .331f * ag + .5f * ab;
        float bi = -.169f * br - .331f * bg + .5f * bb;
        float aq = .5f * ar - .419f * ag - .081f * ab;
        float bq = .5f * br - .419f * bg - .081f * bb;
        // Brightness and the two colour components are compared apart, so a change of hue at the
        // same brightness still counts as different.
        return Math.Abs(ay - by) <= brightness && Math.Abs(ai - bi) <= 7 && Math.Abs(aq - bq) <= 6;
    }

    /// <summary>Doubles the image. Each pixel becomes four; a corner takes the colour of its two
    /// neighbours when they are alike and differ from the pixels across from them.</summary>
    public static Image Upscale(Image source)
    {
        var original = (Image)source.Duplicate(false);
        if (original.IsCompressed()) original.Decompress();
        original.Convert(Image.Format.Rgba8);
        int width = original.GetWidth();
        int height = original.GetHeight();
        var from = original.GetData();
        // Two times the width by two times the height, four bytes each.
        var to = new byte[width * height * 2 * 2 * 4];
        // Reads beyond the border take the nearest edge pixel, so border pixels compare against
        // themselves.
        int At(int x, int y) => (Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)) * 4;
        bool Same(int a, int b) => Alike(from, a, b);
        void Put(int x, int y, int colour) => Array.Copy(from, colour, to, (y * width * 2 + x) * 4, 4);
        for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
        {
            int centre = At(x, y);
            var up = At(x, y - 1);
            var left = At(x - 1, y);
            var right = At(x + 1, y);
            var down = At(x, y + 1);
            // The top-left quarter copies the upper neighbour only when left and up match and
            // neither matches the pixel across from it, so diagonal stair-steps become smooth
            // lines; the other three quarters follow the same rule turned a quarter each.
            Put(x * 2, y * 2, Same(left, up) && !Same(left, down) && !Same(up, right) ? up : centre);
            Put(x * 2 + 1, y * 2, Same(up, right) && !Same(up, left) && !Same(right, down) ? right : centre);
            Put(x * 2, y * 2 + 1, Same(down, left) && !Same(down, right) && !Same(left, up) ? left : centre);
            Put(x * 2 + 1, y * 2 + 1, Same(right, down) && !Same(right, up) && !Same(down, left) ? down : centre);
        }
        return Image.CreateFromData(width * 2, height * 2, false, Image.Format.Rgba8, to);
    }
}
