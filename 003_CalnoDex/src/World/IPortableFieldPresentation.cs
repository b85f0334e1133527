using System;
using System.Collections.Generic;
using System.Numerics;
using CalnoDex.Data;
using CalnoDex.Flow;
using CalnoDex.Imaging;
using CalnoDex.Models;

namespace CalnoDex.World;

/// <summary>
/// The host's 3D field as an engine-free game drives it: the room, its actors and their clips, the
/// camera, effect geometry, screen pictures and fades, and the field commands it plays out. Positions
/// are in the presentation's space; actors, bones ("b" plus the index) and textures go by id.
/// </summary>
public interface IPortableFieldPresentation
{
    // ----- room -----
    /// <summary>Replaces the room with <paramref name="document"/>, its textures keyed by the names it uses.</summary>
    void LoadField(PortableFieldDocument document, IReadOnlyDictionary<string, RasterImage> textures);
    /// <summary>Builds the room's light and sky once its document is loaded.</summary>
    void PrepareEnvironment();
    /// <summary>The faces of each scene object that are cut when the camera comes near.</summary>
    void SetRoomNearFaces(IReadOnlyList<(string Id, int[][] Faces)> faces);
    /// <summary>Hides the near faces the PS1 would drop this frame, projecting with <paramref name="project"/>.</summary>
    void UpdateRoomNearFaces(float projection, float far, float near, float unit, bool hideFirstPerson,
        Func<Vector3, float, float, float, (Vector2, Vector3)> project, Func<Vector2, Vector2, Vector2, bool> drops);
    void SetFieldNearCut(float near);
    void SetModelOrder(string id, bool firstPerson);
    /// <summary>The ordering-table depth mapping the PS1 renderer sorted by.</summary>
    void SetOrderingTable(float projection, float nearScale, float farScale, float pull, int shift, float unit, float depth);
    void SetBackgroundLayerEnabled(string id, bool enabled);
    void SetScreenBackground(Rgba32 colour);
    /// <summary>Lights the room, and the listed actors with it.</summary>
    void SetFieldLight(Rgba32 colour, IEnumerable<string> actors);
    /// <summary>Steps the presentation's own timed state (clips, commands, fades) by one frame.</summary>
    void AdvancePresentation();

    // ----- actors -----
    bool HasActor(string id);
    /// <summary>Spawns a model compiled by the asset backend as actor <paramref name="id"/>; false when it cannot.</summary>
    bool SpawnCompiledModel(string id, string model, byte[] compiled, int headBone);
    void AddCompiledAnimationClips(string id, IReadOnlyList<(string Name, RigClip Clip)> clips);
    void RemoveActor(string id);
    Vector3 ActorPosition(string id);
    void SetActorPosition(string id, Vector3 position, bool relative = false);
    /// <summary>Heading in radians.</summary>
    float ActorHeading(string id);
    void SetActorHeading(string id, float heading);
    /// <summary>Places an actor whole: position, rotation in degrees about X, Y and Z, and scale.</summary>
    void SetActorTransform(string id, Vector3 position, Vector3 rotationDegrees, Vector3 scale);
    void SetActorVisible(string id, bool visible);
    /// <summary>The actor's pose offset (radians), scale and sway period; false when it has none.</summary>
    bool TryGetActorShape(string id, ref Vector3 angles, ref Vector3 scale, ref int sway);
    /// <summary>Pushes the actor's body state (shape, tint, light) to its model.</summary>
    void ApplyActorBody(string id);
    /// <summary>What the actor is busy with.</summary>
    ActorActivity ActorActivity(string id);
    bool AttachActorToBone(string id, string parentId, string bone, Matrix4x4 local);
    void DetachActorFromBone(string id);
    Matrix4x4? ActorBoneGlobalTransform(string id, string bone);
    Matrix4x4? ActorWeaponBoneGlobalTransform(string id, string bone);
    /// <summary>The clip playing, or "".</summary>
    string ActorCurrentAnimation(string id);
    bool HasActorAnimation(string id, string clip);
    /// <summary>Seconds into the playing clip.</summary>
    double ActorAnimationPosition(string id);
    /// <summary>The length in seconds of <paramref name="clip"/>, or of the playing clip when null.</summary>
    double ActorAnimationLength(string id, string clip = null);
    void SetActorAnimationSpeed(string id, float speed);
    void SetActorLight(string id, Vector3 light);
    void SetActorTint(string id, Vector3 tint, bool enabled);
    /// <summary>Highlights the limb <paramref name="part"/> (0 for none) made of the listed bones.</summary>
    void SetActorPartHighlight(string id, int[] bones, int part);
    void PulseActorPartHighlight(string id, float pulse, float glow);
    void PlaceSlopedActorShadow(string id, Matrix4x4 placement, float strength, bool visible);
    /// <summary>Projects the actor's near geometry as the PS1 would, hiding what it would drop.</summary>
    void ProjectActorNear(string id, float projection, float far, float unit,
        Func<Vector3, float, float, float, (Vector2, Vector3)> project, Func<Vector2, Vector2, Vector2, bool> drops);
    /// <summary>Attaches (or, with empty data, removes) a compiled weapon or shield model at a bone.</summary>
    void AttachCompiledEquipment(string id, int bone, string asset, byte[] compiled, bool shield, Matrix4x4 space, bool visible);
    void SetActorEquipmentVisible(string id, bool weapon, bool shield);
    void ClearActorEquipment(string id);
    /// <summary>The distance from the hand to the weapon's tip.</summary>
    float ActorWeaponReach(string id);
    void SetActorWeaponGlow(string id, int grey);

    // ----- commands -----
    /// <summary>
    /// Plays a field command; <paramref name="done"/> is called with <paramref name="receipt"/> when
    /// it finishes. False when the presentation cannot play it.
    /// </summary>
    bool PresentCommand(PresentationReceipt receipt, FieldCommand command, Action<PresentationReceipt> done);

    // ----- camera -----
    Vector3 CameraEye { get; set; }
    Vector3 CameraTarget { get; set; }
    /// <summary>Whether field commands drive the camera.</summary>
    bool CameraScriptMode { get; set; }
    /// <summary>The actor the camera follows, or "".</summary>
    string CameraAnchor { get; }
    void SetCameraAnchor(string id);
    void StopCameraPoints();
    void SetCameraPerspective(float fovDegrees, float near, float far);
    PortableCameraView? GetCameraView();
    bool IsBehindCamera(Vector3 position);
    /// <summary>The position in viewport pixels.</summary>
    Vector2 ProjectToScreen(Vector3 position);
    /// <summary>The position on the 320-wide virtual screen, or null when it is behind the camera.</summary>
    Vector2? UnprojectPosition(Vector3 position);

    // ----- effects -----
    /// <summary>Replaces the triangles drawn under <paramref name="key"/>; an empty span clears them.</summary>
    void DrawTriangles(string key, ReadOnlySpan<PortableTriangle> triangles, uint layers = 1, float boost = 1f);
    void RemoveTriangles(string key);
    /// <summary>Draws the lines under <paramref name="key"/>, added to those there or replacing them.</summary>
    void DrawLines(string key, ReadOnlySpan<PortableLine> lines, bool add = true, uint layers = 1);
    void RegisterTexture(string id, RasterImage image);
    void UpdateTexture(string id, RasterImage image);
    void SetEffectLight(string key, Vector3 position, Vector3 colour, int samples, float range);
    /// <summary>The brightening additive effects are drawn with.</summary>
    float EffectEmissionBoost { get; }
    void ShowRangeEllipsoid(string key, Matrix4x4 space, Vector3 centre, float heading, Vector3 radii, Rgba32 colour,
        int rings, int segments);
    void HideRangeEllipsoid(string key);
    void ShowFloatingText(string text, Vector3 position, Rgba32 colour, int frames, float rise, int fadeFrames, float fade);
    void StepFloatingTexts();
    void ClearFloatingTexts();

    // ----- screen -----
    /// <summary>Fades the screen from <paramref name="level"/> by <paramref name="ratePerTick"/> each frame.</summary>
    void SetScreenFade(ScreenFadeMode mode, float level, float ratePerTick);
    /// <summary>0 open to 1 fully faded.</summary>
    float ScreenFadeLevel { get; }
    /// <summary>Full-screen pictures, each with a fill colour drawn under it.</summary>
    void LoadScreenPictures(IReadOnlyList<(RasterImage Picture, Rgba32? Fill)> pictures);
    void ClearScreenPictures();
    /// <summary>Takes over the pictures another presentation shows.</summary>
    void CarryScreenPicturesFrom(IPortableFieldPresentation other);
    /// <summary>The effect layers the screen pictures are drawn over.</summary>
    void SetScreenPicturesOverMask(uint layers);
    void OpenDialogue(string id, string text, PortableDialogueFrame frame);
    void CloseDialogue(string id);
}
