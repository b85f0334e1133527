// Stand-in for the host's model preview stage (a Godot SubViewport behind the item menus): keeps the actor copy it
// shows and the camera pose; nothing is drawn, so no bone falls on the picture.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using CalnoDex.Display;
using CalnoDex.World;

namespace VagrantHost.StandIns;

public sealed class StandInModelPreviewStage : IModelPreviewStage
{
    public (string Actor, string Clip)? Subject { get; private set; }
    public (Vector3 Eye, Vector3 Target) Camera { get; private set; }
    public bool HasSubject => Subject != null;
    public void ShowActorCopy(IPortableFieldPresentation field, string actorId, string clip) =>
        Subject = field.HasActor(actorId) ? (actorId, clip) : null;
    public void Clear() => Subject = null;
    public void SetCameraPose(Vector3 eye, Vector3 target) => Camera = (eye, target);
    public Vector2? ProjectBone(string bone, float width, float height, float yOffset) => null;
}
