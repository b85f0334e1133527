using Godot;
using CalnoDex.World;

namespace Solderen.Games.Vagrant.Scenes.Field;

// What effects leave on the actor (colour shifts, trail looks), and Apply, which carries the
// script-side state onto the shape in the scene.
public sealed partial class EventActor
{
    // The colour shift an effect asks of the body: the part shifted, the colour it moves toward,
    // the step per frame and whether the colour is absolute rather than an offset.
    public int ColourShift;
    public Vector3 ColourTarget;
    public int ColourStep;
    public bool ColourAbsolute;

    // Whether the body's tint is on its way back, and while it is, whether a new shift brightens
    // it toward BrightenTarget instead.
    public bool ReturningTint;
    public bool Brightening;
    public Vector3 BrightenTarget;

    // The look of the trail the actor last drew, which effect trails on it take over.
    public FieldBlend TrailBlend = FieldBlend.Mix;
    public float TrailLength;
    public Color TrailColour = Colors.White;

    // The party slot an actor named "slot:N" stands in; -1 for any other actor.
    public int Slot => Id.StartsWith("slot:", System.StringComparison.Ordinal) && int.TryParse(Id[5..], out int slot) ? slot : -1;

    /// <summary>
    /// Carries the script-side state onto the shape: its visibility, and its hang from the
    /// parent's bone while a parent is set; a cleared parent lets the body go back to the field.
    /// An actor not in a scene only shows or hides its root.
    /// </summary>
    public void Apply()
    {
        if (Scene is null || !Scene.Actors.ContainsKey(Id))
        {
            Node.Visible = Visible;
            return;
        }
        Scene.SetActorVisible(Id, Visible);
        if (Parent is not null && Scene.Actors.ContainsKey(Parent.Id))
        {
            if (!_attached)
                _attached = Scene.AttachActor(Id, Parent.Id, anchor: Parent.BoneAnchor(ParentBone)) == Error.Ok;
        }
        else if (_attached)
        {
            Scene.DetachActor(Id);
            _attached = false;
        }
    }
}

public sealed partial class EventActor
{
    /// <summary>
    /// Draws the body the way the console's geometry unit sees it: every skinned vertex is carried
    /// to view space (in retail units), projected with the retail projection and taken back at the
    /// point that screen spot stands for, and a triangle the GPU would refuse is left out. The
    /// stand-in mesh built from that replaces the skinned surfaces; a hidden body shows neither.
    /// </summary>
    public void ProjectAsRetail(Camera3D camera, float projection, float far)
    {
        if (Skeleton is null || camera is null || !camera.IsInsideTree() || !Skeleton.IsInsideTree()) return;
        _surfaces ??= ReadSurfaces();
        if (!Visible || !Node.IsVisibleInTree())
        {
            HideSurfaces();
            return;
        }
        // The same rejection distance the room's faces use: half the projection at the far plane.
        float reject = projection / 2 * 4096 / far;
        Transform3D toView = camera.GlobalTransform.AffineInverse();
        foreach (var surface in _surfaces)
        {
            if (!GodotObject.IsInstanceValid(surface.Instance) || surface.Instance.Skin is not { } skin) continue;
            // A bone's frame now, and the skinning transform of each bind.
            var skinning = new Transform3D[surface.BindPoses.Length];
            surface.Poses = new Transform3D[surface.BindPoses.Length];
            for (int bind = 0; bind < surface.BindPoses.Length; bind++)
            {
                int bone = BindBone(skin, bind);
                surface.Poses[bind] = Skeleton.GlobalTransform * (bone < 0 ? Transform3D.Identity : Skeleton.GetBoneGlobalPose(bone));
                skinning[bind] = surface.Poses[bind] * surface.BindPoses[bind];
            }
            var mesh = new ArrayMesh();
            surface.Turned ??= new Vector3[surface.Vertices.Length][];
            for (int s = 0; s < surface.Vertices.Length; s++)
            {
                Vector3[] vertices = surface.Vertices[s], normals = s < surface.Normals.Length ? surface.Normals[s] : [];
                var placed = surface.Turned[s] ??= new Vector3[vertices.Length];
                var turnedNormals = new Vector3[normals.Length];
                var screen = new Vector2[vertices.Length];
                for (int v = 0; v < vertices.Length; v++)
                {
                    // A vertex rests wholly in one bone, as the console skins.
                    var pose = skinning[Math.Clamp(surface.Bones[s][v], 0, skinning.Length - 1)];
                    var (spot, near) = GteProjection(toView * (pose * vertices[v]) * 128f, projection, reject, 0f);
                    screen[v] = spot;
                    placed[v] = camera.GlobalTransform * (near / 128f);
                    if (v < normals.Length) turnedNormals[v] = (pose.Basis * normals[v]).Normalized();
                }
                var kept = new List<int>();
                int[] faces = surface.Faces[s];
                for (int f = 0; f + 2 < faces.Length; f += 3)
                    if (!GpuDrops(screen[faces[f]], screen[faces[f + 1]], screen[faces[f + 2]]))
                        kept.AddRange([faces[f], faces[f + 1], faces[f + 2]]);
                if (kept.Count == 0) continue;
                // The source surface keeps its colours and UVs; only positions, normals and the
                // kept triangles change.
                var arrays = surface.Arrays[s].Duplicate();
                arrays[(int)Mesh.ArrayType.Vertex] = placed;
                if (turnedNormals.Length > 0) arrays[(int)Mesh.ArrayType.Normal] = turnedNormals;
                arrays[(int)Mesh.ArrayType.Index] = kept.ToArray();
                arrays[(int)Mesh.ArrayType.Bones] = default;
                arrays[(int)Mesh.ArrayType.Weights] = default;
                arrays[(int)Mesh.ArrayType.Tangent] = default;
                mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
                mesh.SurfaceSetMaterial(mesh.GetSurfaceCount() - 1, surface.Instance.GetActiveMaterial(s));
            }
            // The stand-in sits in world space, since its positions already are.
            if (surface.Stand is null || !GodotObject.IsInstanceValid(surface.Stand))
            {
                surface.Stand = new MeshInstance3D { TopLevel = true };
                surface.Instance.GetParent().AddChild(surface.Stand);
            }
            surface.Stand.GlobalTransform = Transform3D.Identity;
            surface.Stand.Mesh = mesh;
            if (surface.Instance.Visible)
            {
                surface.Instance.Visible = false;
                surface.Hidden = true;
            }
        }
    }

    // The skeleton bone a skin bind drives: its own index, or the bone its name names.
    private int BindBone(Skin skin, int bind)
        => skin.GetBindBone(bind) is >= 0 and var bone ? bone : Skeleton.FindBone(skin.GetBindName(bind));

    // The skinned surfaces under the skeleton, read once: each surface's arrays, vertices,
    // normals, triangle indices and the bind each vertex rests in, with the skin's bind poses,
    // the bone-to-bind map and each bone's box in its bind frame.
    private List<Surfaces> ReadSurfaces()
    {
        var read = new List<Surfaces>();
        foreach (Node node in Skeleton.FindChildren("*", "MeshInstance3D", true, false))
        {
            if (node is not MeshInstance3D { Mesh: { } source, Skin: { } skin } instance) continue;
            int count = source.GetSurfaceCount();
            var arrays = new Godot.Collections.Array[count];
            var vertices = new Vector3[count][];
            var normals = new Vector3[count][];
            var bones = new int[count][];
            var faces = new int[count][];
            var bindBones = new int[Skeleton.GetBoneCount()];
            System.Array.Fill(bindBones, -1);
            var bindPoses = new Transform3D[skin.GetBindCount()];
            for (int bind = 0; bind < bindPoses.Length; bind++)
            {
                bindPoses[bind] = skin.GetBindPose(bind);
                if (BindBone(skin, bind) is >= 0 and var bone && bone < bindBones.Length) bindBones[bone] = bind;
            }
            var pieces = new Dictionary<int, Aabb>();
            for (int s = 0; s < count; s++)
            {
                arrays[s] = source.SurfaceGetArrays(s);
                vertices[s] = arrays[s][(int)Mesh.ArrayType.Vertex].AsVector3Array();
                normals[s] = arrays[s][(int)Mesh.ArrayType.Normal].AsVector3Array();
                // Four influences a vertex; the first is the bind it rests in.
                int[] influences = arrays[s][(int)Mesh.ArrayType.Bones].AsInt32Array();
                bones[s] = new int[vertices[s].Length];
                for (int v = 0; v < vertices[s].Length; v++) bones[s][v] = 4 * v < influences.Length ? influences[4 * v] : 0;
                int[] indices = arrays[s][(int)Mesh.ArrayType.Index].AsInt32Array();
                faces[s] = indices.Length > 0 ? indices : [.. System.Linq.Enumerable.Range(0, vertices[s].Length)];
                // Each bind's box in its bone's own frame, grown by every vertex it holds.
                for (int v = 0; v < vertices[s].Length; v++)
                {
                    int bind = bones[s][v];
                    if (bind < 0 || bind >= bindPoses.Length) continue;
                    int bone = BindBone(skin, bind);
                    var local = bindPoses[bind] * vertices[s][v];
                    pieces[bone] = pieces.TryGetValue(bone, out var box) ? box.Expand(local) : new Aabb(local, Vector3.Zero);
                }
            }
            read.Add(new Surfaces
            {
                Instance = instance, Skeleton = Skeleton, Source = source, Arrays = arrays, Vertices = vertices,
                Normals = normals, Bones = bones, Faces = faces, BindBones = bindBones, BindPoses = bindPoses,
                Pieces = pieces
            });
        }
        return read;
    }
}
