using System.Numerics;
using CalnoDex.World;

namespace CalnoDex.Display;

/// <summary>
/// The host's small 3D stage behind a menu: it shows a copy of one field actor, posed by a clip,
/// under its own camera, and is drawn into the menu's overlay atlas.
/// </summary>
public interface IModelPreviewStage
{
    /// <summary>Whether a copy is shown.</summary>
    bool HasSubject { get; }

    /// <summary>Shows a copy of <paramref name="actorId"/> as the field presents it, held in <paramref name="clip"/>.</summary>
    void ShowActorCopy(IPortableFieldPresentation field, string actorId, string clip);

    /// <summary>Removes the copy.</summary>
    void Clear();

    /// <summary>Places the stage camera at <paramref name="eye"/> looking at <paramref name="target"/>.</summary>
    void SetCameraPose(Vector3 eye, Vector3 target);

    /// <summary>
    /// Where the copy's bone falls on a <paramref name="width"/> x <paramref name="height"/> picture of
    /// the stage drawn <paramref name="yOffset"/> down; null when there is no copy or no such bone.
    /// </summary>
    Vector2? ProjectBone(string bone, float width, float height, float yOffset);
}
