// Stand-in for the host's 3D field (Godot's FieldScene behind IPortableFieldPresentation) and the stage that holds
// it (PortableStageMount): nothing is drawn; the room, the actors and their positions, clips and equipment, the
// camera, the open dialogues, the screen pictures and the field commands are kept so a run or a test can read them.
// A command is played out at the next AdvancePresentation, which the host calls each frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using CalnoDex.Data;
using CalnoDex.Flow;
using CalnoDex.Imaging;
using CalnoDex.Models;
using CalnoDex.World;

namespace VagrantHost.StandIns;

public sealed class StandInStageMount(string name, bool visible) : PortableStageMount
{
    private readonly StandInFieldPresentation _field = new();
    public string Name { get; } = name;
    public bool Visible { get; private set; } = visible;
    public bool Disposed { get; private set; }
    public StandInFieldPresentation Presentation => _field;
    public override IPortableFieldPresentation Field => _field;
    public override void SetVisible(bool visible) => Visible = visible;
    /// <summary>
    /// Disposing only sets Disposed: the presentation is not torn down and stays readable through
    /// Presentation, whereas the stage this class stands in for removes what it shows.
    /// </summary>
    protected override void Dispose(bool disposing) => Disposed = true;
}

public sealed class StandInFieldPresentation : IPortableFieldPresentation
{
    public sealed class Actor
    {
        public string Model = "";
        public Vector3 Position, Rotation, Scale = Vector3.One;
        public float Heading, AnimationSpeed = 1f;
        public bool Visible = true;
        public string Animation = "";
        public double AnimationPosition;
        public Dictionary<string, RigClip> Clips = new();
        public Vector3 Light = Vector3.One, Tint = Vector3.One;
        public string? Parent, ParentBone;
        public Dictionary<int, string> Equipment = new();
    }

    private readonly List<(PresentationReceipt Receipt, Action<PresentationReceipt> Done)> _playing = new();

    public PortableFieldDocument? Document { get; private set; }
    public Dictionary<string, Actor> Actors { get; } = new();
    public Dictionary<string, string> Dialogues { get; } = new();
    public List<FieldCommand> Commands { get; } = new();
    public Dictionary<string, RasterImage> Textures { get; } = new();
    public Dictionary<string, PortableTriangle[]> Triangles { get; } = new();
    public Dictionary<string, List<PortableLine>> Lines { get; } = new();
    public List<(string Text, Vector3 Position)> FloatingTexts { get; } = new();
    public List<(RasterImage Picture, Rgba32? Fill)> ScreenPictures { get; } = new();
    public Rgba32 FieldLight { get; private set; }
    public Rgba32 ScreenBackground { get; private set; }
    public HashSet<string> HiddenBackgroundLayers { get; } = new();
    public int Frames { get; private set; }

    private Actor Get(string id) => Actors.TryGetValue(id, out var actor) ? actor : new Actor();

    // Room.
    public void LoadField(PortableFieldDocument document, IReadOnlyDictionary<string, RasterImage> textures)
    {
        Document = document;
        foreach (var (id, image) in textures) Textures[id] = image;
    }
    public void PrepareEnvironment() { }
    public void SetRoomNearFaces(IReadOnlyList<(string Id, int[][] Faces)> faces) { }
    public void UpdateRoomNearFaces(float projection, float far, float near, float unit, bool hideFirstPerson,
        Func<Vector3, float, float, float, (Vector2, Vector3)> project, Func<Vector2, Vector2, Vector2, bool> drops) { }
    public void SetFieldNearCut(float near) { }
    public void SetModelOrder(string id, bool firstPerson) { }
    public void SetOrderingTable(float projection, float nearScale, float farScale, float pull, int shift, float unit, float depth) { }
    public void SetBackgroundLayerEnabled(string id, bool enabled)
    {
        if (enabled) HiddenBackgroundLayers.Remove(id); else HiddenBackgroundLayers.Add(id);
    }
    public void SetScreenBackground(Rgba32 colour) => ScreenBackground = colour;
    public void SetFieldLight(Rgba32 colour, IEnumerable<string> actors) => FieldLight = colour;

    public void AdvancePresentation()
    {
        Frames++;
        ScreenFadeLevel = Math.Clamp(ScreenFadeLevel + _fadeRate, 0f, 1f);
        foreach (var actor in Actors.Values)
            if (actor.Animation.Length > 0) actor.AnimationPosition += actor.AnimationSpeed / 60.0;
        var finished = _playing.ToList();
        _playing.Clear();
        foreach (var (receipt, done) in finished) done?.Invoke(receipt);
    }

    // Actors.
    public bool HasActor(string id) => Actors.ContainsKey(id);
    public bool SpawnCompiledModel(string id, string model, byte[] compiled, int headBone)
    {
        Actors[id] = new Actor { Model = model };
        return true;
    }
    public void AddCompiledAnimationClips(string id, IReadOnlyList<(string Name, RigClip Clip)> clips)
    {
        foreach (var (name, clip) in clips) Get(id).Clips[name] = clip;
    }
    public void RemoveActor(string id) => Actors.Remove(id);
    public Vector3 ActorPosition(string id) => Get(id).Position;
    public void SetActorPosition(string id, Vector3 position, bool relative = false) =>
        Get(id).Position = relative ? Get(id).Position + position : position;
    public float ActorHeading(string id) => Get(id).Heading;
    public void SetActorHeading(string id, float heading) => Get(id).Heading = heading;
    public void SetActorTransform(string id, Vector3 position, Vector3 rotationDegrees, Vector3 scale)
    {
        var actor = Get(id);
        (actor.Position, actor.Rotation, actor.Scale) = (position, rotationDegrees, scale);
    }
    public void SetActorVisible(string id, bool visible) => Get(id).Visible = visible;
    public bool TryGetActorShape(string id, ref Vector3 angles, ref Vector3 scale, ref int sway) => false;
    public void ApplyActorBody(string id) { }
    public ActorActivity ActorActivity(string id) => CalnoDex.World.ActorActivity.None;
    public bool AttachActorToBone(string id, string parentId, string bone, Matrix4x4 local)
    {
        if (!HasActor(id) || !HasActor(parentId)) return false;
        (Get(id).Parent, Get(id).ParentBone) = (parentId, bone);
        return true;
    }
    public void DetachActorFromBone(string id) => (Get(id).Parent, Get(id).ParentBone) = (null, null);
    public Matrix4x4? ActorBoneGlobalTransform(string id, string bone) =>
        HasActor(id) ? Matrix4x4.CreateTranslation(Get(id).Position) : null;
    public Matrix4x4? ActorWeaponBoneGlobalTransform(string id, string bone) => ActorBoneGlobalTransform(id, bone);
    public string ActorCurrentAnimation(string id) => Get(id).Animation;
    public bool HasActorAnimation(string id, string clip) => Get(id).Clips.ContainsKey(clip);
    public double ActorAnimationPosition(string id) => Get(id).AnimationPosition;
    public double ActorAnimationLength(string id, string? clip = null) =>
        Get(id).Clips.TryGetValue(clip ?? Get(id).Animation, out var rig) ? rig.Length : 0;
    public void SetActorAnimationSpeed(string id, float speed) => Get(id).AnimationSpeed = speed;
    public void SetActorLight(string id, Vector3 light) => Get(id).Light = light;
    public void SetActorTint(string id, Vector3 tint, bool enabled) => Get(id).Tint = enabled ? tint : Vector3.One;
    public void SetActorPartHighlight(string id, int[] bones, int part) { }
    public void PulseActorPartHighlight(string id, float pulse, float glow) { }
    public void PlaceSlopedActorShadow(string id, Matrix4x4 placement, float strength, bool visible) { }
    public void ProjectActorNear(string id, float projection, float far, float unit,
        Func<Vector3, float, float, float, (Vector2, Vector3)> project, Func<Vector2, Vector2, Vector2, bool> drops) { }
    public void AttachCompiledEquipment(string id, int bone, string asset, byte[] compiled, bool shield, Matrix4x4 space, bool visible)
    {
        if (compiled is { Length: > 0 }) Get(id).Equipment[bone] = asset; else Get(id).Equipment.Remove(bone);
    }
    public void SetActorEquipmentVisible(string id, bool weapon, bool shield) { }
    public void ClearActorEquipment(string id) => Get(id).Equipment.Clear();
    public float ActorWeaponReach(string id) => 0f;
    public void SetActorWeaponGlow(string id, int grey) { }

    // Commands: kept, and done at the next frame.
    public bool PresentCommand(PresentationReceipt receipt, FieldCommand command, Action<PresentationReceipt> done)
    {
        Commands.Add(command);
        _playing.Add((receipt, done));
        return true;
    }

    // Camera.
    public Vector3 CameraEye { get; set; }
    public Vector3 CameraTarget { get; set; } = -Vector3.UnitZ;
    public bool CameraScriptMode { get; set; }
    public string CameraAnchor { get; private set; } = "";
    public void SetCameraAnchor(string id) => CameraAnchor = id;
    public void StopCameraPoints() { }
    public float FovDegrees { get; private set; } = 60f;
    public void SetCameraPerspective(float fovDegrees, float near, float far) => FovDegrees = fovDegrees;
    public PortableCameraView? GetCameraView()
    {
        var forward = Vector3.Normalize(CameraTarget - CameraEye is { } d && d != Vector3.Zero ? d : -Vector3.UnitZ);
        var right = Vector3.Normalize(Vector3.Cross(forward, Vector3.UnitY) is { } r && r != Vector3.Zero ? r : Vector3.UnitX);
        var view = Matrix4x4.CreateLookAt(CameraEye, CameraEye + forward, Vector3.UnitY);
        Matrix4x4.Invert(view, out var world);
        return new PortableCameraView(CameraEye, right, Vector3.Cross(right, forward), forward, view, world, FovDegrees, 0.05f);
    }
    public bool IsBehindCamera(Vector3 position) => Vector3.Dot(position - CameraEye, GetCameraView()!.Value.Forward) <= 0;
    public Vector2 ProjectToScreen(Vector3 position) => UnprojectPosition(position) ?? Vector2.Zero;
    public Vector2? UnprojectPosition(Vector3 position)
    {
        if (IsBehindCamera(position)) return null;
        var v = Vector3.Transform(position, GetCameraView()!.Value.ViewMatrix);
        float scale = 120f / MathF.Tan(FovDegrees * MathF.PI / 360f);
        return new Vector2(160f + v.X / -v.Z * scale, 120f - v.Y / -v.Z * scale);
    }

    // Effects.
    public void DrawTriangles(string key, ReadOnlySpan<PortableTriangle> triangles, uint layers = 1, float boost = 1f)
    {
        if (triangles.IsEmpty) Triangles.Remove(key); else Triangles[key] = triangles.ToArray();
    }
    public void RemoveTriangles(string key) => Triangles.Remove(key);
    public void DrawLines(string key, ReadOnlySpan<PortableLine> lines, bool add = true, uint layers = 1)
    {
        if (!add || !Lines.ContainsKey(key)) Lines[key] = new();
        Lines[key].AddRange(lines.ToArray());
    }
    public void RegisterTexture(string id, RasterImage image) => Textures[id] = image;
    public void UpdateTexture(string id, RasterImage image) => Textures[id] = image;
    public void SetEffectLight(string key, Vector3 position, Vector3 colour, int samples, float range) { }
    public float EffectEmissionBoost => 1f;
    public void ShowRangeEllipsoid(string key, Matrix4x4 space, Vector3 centre, float heading, Vector3 radii, Rgba32 colour,
        int rings, int segments) { }
    public void HideRangeEllipsoid(string key) { }
    public void ShowFloatingText(string text, Vector3 position, Rgba32 colour, int frames, float rise, int fadeFrames, float fade) =>
        FloatingTexts.Add((text, position));
    public void StepFloatingTexts() { }
    public void ClearFloatingTexts() => FloatingTexts.Clear();

    // Screen.
    private float _fadeRate;
    public void SetScreenFade(ScreenFadeMode mode, float level, float ratePerTick) => (ScreenFadeLevel, _fadeRate) = (level, ratePerTick);
    public float ScreenFadeLevel { get; private set; }
    public void LoadScreenPictures(IReadOnlyList<(RasterImage Picture, Rgba32? Fill)> pictures)
    {
        ScreenPictures.Clear();
        ScreenPictures.AddRange(pictures);
    }
    public void ClearScreenPictures() => ScreenPictures.Clear();
    public void CarryScreenPicturesFrom(IPortableFieldPresentation other)
    {
        if (other is StandInFieldPresentation stand) LoadScreenPictures(stand.ScreenPictures.ToList());
    }
    public void SetScreenPicturesOverMask(uint layers) { }
    public void OpenDialogue(string id, string text, PortableDialogueFrame frame) => Dialogues[id] = text;
    public void CloseDialogue(string id) => Dialogues.Remove(id);
}
