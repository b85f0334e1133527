/*
 * Handles the per-frame presentation work of the field view. It formats dialogue text with stored
 * integers and runs a multi-row choice whose result goes into a flag. It also advances
 * per-character animation clip data: root motion, sounds and script opcodes. Finally it configures
 * the camera and ordering table and prunes near or rejected room triangles from their meshes. Clip
 * tables are cached per character from _content, and each Run method tracks its own clip name and
 * last processed frame on the actor. ReadRoomFaces must fill _roomFaces before DropNearFaces can
 * prune anything, and finished choices signal by adding their receipt to _completions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Godot;
using Godot.Collections;
using CalnoDex;
using CalnoDex.Audio;
using CalnoDex.Flow;
using CalnoDex.UI;
using CalnoDex.World;
using Solderen.Games.Vagrant.Runtime;
using static Godot.Mathf;

namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>
/// Presents the active retail field chunk and its resident PlayStation contents.
/// </summary>
public partial class FieldView : Node3D, IScenePresentation, IFlowPresentation<EventCommand>
{
    /// <summary>
    /// Formats a dialogue message by inserting its embedded number tokens at their recorded offsets,
    /// returning the original message otherwise.
    /// </summary>
    Godot.Collections.Dictionary WithNumbers(Godot.Collections.Dictionary message)
    {
        // A message without a tokens entry is treated as having none, so it is returned unchanged
        // below.
        var tokens = message.GetValueOrDefault("tokens", new Godot.Collections.Array()).AsGodotArray();
        // All tokens are scanned first, so a message with no number token is returned as the same
        // instance rather than rebuilt.
        bool live = false;
        foreach (Godot.Variant value in tokens)
            live |= value.AsGodotDictionary()["type"].AsString() == "number";
        if (!live)
            return message;
        string text = message["text"].AsString();
        var kept = new Godot.Collections.Array();
        // Offsets are recorded against the text before insertion, so shift moves later tokens
        // right by the digits already inserted; a number inserted as "FF" makes a later token at
        // offset 10 land at 12.
        int shift = 0;
        foreach (Godot.Variant value in tokens)
        {
            // Copying the token keeps the offset rewrite below from changing the caller's token
            // dictionaries.
            Godot.Collections.Dictionary token = value.AsGodotDictionary().Duplicate();
            int offset = token["offset"].AsInt32() + shift;
            if (token["type"].AsString() == "number")
            {
                int number = _integers[token["slot"].AsInt32()];
                // Hex output is uppercase and unpadded, so 255 becomes "FF" and otherwise "255".
                string digits = token["hex"].AsBool() ? number.ToString("X") : number.ToString();
                // Clamping the offset makes a token recorded past the end of the text append its
                // digits.
                text = text.Insert(Math.Min(offset, text.Length), digits);
                shift += digits.Length;
                // Number tokens are consumed here and do not appear in the returned token list.
                continue;
            }
            token["offset"] = offset;
            kept.Add(token);
        }
        // Only text and tokens are kept; any other keys of the input message are not carried into
        // the result.
        return new Godot.Collections.Dictionary { ["text"] = text, ["tokens"] = kept };
    }

    int FlagValue(int index) => Flags[index];

    /// <summary>
    /// Values are stored as their low 8 bits, so 256 stores 0 and -1 stores 255.
    /// </summary>
    void SetFlag(int index, int value) => Flags[index] = value & 0xFF;

    /// <summary>
    /// Builds candidate rows from the low 8 bits of mask, keeping only boxes that exist in
    /// Field.Dialogues; mask 0b101 with box0 and box2 present gives rows [0, 2].
    /// </summary>
    void BeginChoice(PresentationReceipt id, int mask)
    {
        var indices = new List<int>();
        for (int i = 0; i < 8; i++)
            if ((mask >> i & 1) != 0 && Field.Dialogues.ContainsKey("box" + i))
                indices.Add(i);
        // With no selectable box the receipt completes at once and no choice state is set.
        if (indices.Count == 0)
        {
            _completions.Add(id);
            return;
        }
        // Rows are ordered by ascending y from _boxes, and a box with no entry counts as y 0.
        indices.Sort((a, b) => _boxes.GetValueOrDefault(a, new Godot.Collections.Dictionary()).GetValueOrDefault("y", 0).AsInt32().CompareTo(_boxes.GetValueOrDefault(b, new Godot.Collections.Dictionary()).GetValueOrDefault("y", 0).AsInt32()));
        // Flag 17 holds a one-based preselected row; 0 or a value past the row count falls back to
        // the first row, while 2 with three rows selects the second sorted row.
        int prior = FlagValue(17) - 1;
        _choice = (id, indices, prior >= 0 && prior < indices.Count ? prior : 0);
        ShowChoice();
    }

    /// <summary>
    /// FieldSession.StepChoice moves the cursor in _choice and redraws through ShowChoice; only a
    /// committed choice yields the tuple that lets the code below run.
    /// </summary>
    void StepChoice()
    {
        // The cursor moves and commits by 001's choice rule, which shows the row before a commit.
        if (Solderen.Games.Vagrant.Field.FieldSession.StepChoice(ref _choice, action => Input.IsActionJustPressed(action),
                (_, _) => ShowChoice()) is not var (id, indices, selected)) return;
        // The committed row is stored one-based in flag 16, matching the one-based convention read
        // from flag 17.
        SetFlag(16, selected + 1);
        // Every row is returned to plain white before the receipt completes, so no highlight
        // survives the choice.
        foreach (int index in indices)
            Field.SetDialogueShade("box" + index, Colors.White, false);
        _completions.Add(id);
    }

    /// <summary>
    /// The selected row is drawn white and highlighted, and every other row half grey.
    /// </summary>
    void ShowChoice()
    {
        var (id, indices, selected) = _choice.Value;
        for (int i = 0; i < indices.Count; i++)
            Field.SetDialogueShade("box" + indices[i], i == selected ? Colors.White : new Color(0.5f, 0.5f, 0.5f), i == selected);
    }

    /// <summary>
    /// Returns the Id of the first actor whose Character matches, or null when none does.
    /// </summary>
    string FindById(int id)
    {
        foreach (var actor in Actors.Values)
            if (actor.Character == id)
                return actor.Id;
        return null;
    }

    /// <summary>
    /// Every background layer receives the same angles and offset, with the parallax X sign
    /// flipped.
    /// </summary>
    void PlaceSky()
    {
        foreach (var layer in Field.BackgroundLayers)
            Field.SetBackgroundAngles(layer, new Godot.Vector2(-_skyParallax.X, _skyParallax.Y), _skyOffset, !_skyVisible, 0.5f);
    }

    /// <summary>
    /// A cached empty table counts as missing, so a character with no events is looked up in
    /// _content again on each call.
    /// </summary>
    Godot.Collections.Dictionary ClipEvents(int character)
    {
        if (!_clipEvents.TryGetValue(character, out var checks) || checks.Count == 0)
            _clipEvents[character] = checks = _content.Character(character).GetValueOrDefault("events", new Godot.Collections.Dictionary()).AsGodotDictionary();
        return checks;
    }

    /// <summary>
    /// Same caching as ClipEvents, for the movement table; empty tables are re-read on every call.
    /// </summary>
    Godot.Collections.Dictionary ClipMovement(int character)
    {
        if (!_clipMovement.TryGetValue(character, out var motions) || motions.Count == 0)
            _clipMovement[character] = motions = _content.Character(character).GetValueOrDefault("movement", new Godot.Collections.Dictionary()).AsGodotDictionary();
        return motions;
    }

    /// <summary>
    /// Applies clip root motion: each movement step holds the cumulative offset after that frame,
    /// so the actor moves by the difference between the current and last applied frames.
    /// </summary>
    void RunClipMovement(EventActor actor)
    {
        if (actor.Player == null)
            return;
        string name = actor.Player.AssignedAnimation;
        // A new clip restarts from frame 0 so its first offsets are not measured against the
        // previous clip.
        if (name != actor.MoveClip)
        {
            actor.MoveClip = name;
            actor.MoveFrame = 0;
        }
        if (name.Length == 0)
            return;

        var steps = ClipMovement(actor.Character).GetValueOrDefault(name, new Godot.Collections.Array()).AsGodotArray();
        // Frame 0 means no motion yet; frame n reads steps[n - 1].
        Vector3 At(int frame)
        {
            if (frame <= 0)
                return Vector3.Zero;
            var step = steps[frame - 1].AsGodotArray();
            return new Vector3(step[0].AsInt32(), step[1].AsInt32(), step[2].AsInt32());
        }

        if (steps.Count == 0)
            return;
        // Frames beyond the movement table hold the final offset.
        int frames = Math.Min(steps.Count, actor.ClipFrame(name));
        // A lower frame means the clip restarted, so motion is measured from the origin again.
        if (frames < actor.MoveFrame)
            actor.MoveFrame = 0;
        if (frames == actor.MoveFrame)
            return;
        // With MoveFrame 2 at (0,0,10) and frames 4 at (0,0,30), the actor moves 20 along Z.
        actor.Position += At(frames) - At(actor.MoveFrame);
        actor.MoveFrame = frames;
    }

    void RunClipSounds(EventActor actor)
    {
        if (actor.Player == null || !actor.Visible)
            return;

        string name = actor.Player.AssignedAnimation;
        if (name != actor.SoundClip)
        {
            actor.SoundClip = name;
            // Starting at -1 lets an event on frame 0 fire.
            actor.SoundFrame = -1;
        }
        // Above Y 3000 no sound plays and SoundFrame is left unchanged.
        if (name.Length == 0 || actor.Position.Y >= 3000)
            return;

        int frames = actor.ClipFrame(name);
        if (frames < actor.SoundFrame)
            actor.SoundFrame = -1;
        foreach (var value in ClipEvents(actor.Character).GetValueOrDefault(name, new Godot.Collections.Array()).AsGodotArray())
        {
            var check = value.AsGodotArray();
            int frame = check[0].AsInt32();
            // Only opcode 10 entries carrying a sound number play, each once as the clip passes
            // through frames after SoundFrame up to the current frame.
            if (check[1].AsInt32() == 10 && check.Count >= 3 && frame > actor.SoundFrame && frame <= frames)
            {
                int sound = check[2].AsInt32();
                // Sound 4 is replaced by a random pick from 4 to 7.
                if (sound == 4)
                    sound += Random.Shared.Next(4);
                // Character 0x1A with sound 5 plays "c1A_5_p128".
                PlayActorSound(actor, $"c{actor.Character:X2}_{sound}_p128");
            }
        }

        actor.SoundFrame = frames;
    }

    /// <summary>
    /// Runs clip script opcodes once per frame crossed, using its own clip name and frame tracking
    /// separate from sound and motion.
    /// </summary>
    void RunClipScript(EventActor actor)
    {
        if (actor.Player == null)
            return;
        string name = actor.Player.AssignedAnimation;
        if (name != actor.ScriptClip)
        {
            actor.ScriptClip = name;
            actor.ScriptFrame = -1;
        }
        if (name.Length == 0)
            return;

        int frames = actor.ClipFrame(name);
        if (frames < actor.ScriptFrame)
            actor.ScriptFrame = -1;
        foreach (var value in ClipEvents(actor.Character).GetValueOrDefault(name, new Godot.Collections.Array()).AsGodotArray())
        {
            var check = value.AsGodotArray();
            int frame = check[0].AsInt32();
            int opcode = check[1].AsInt32();
            if (frame <= actor.ScriptFrame || frame > frames)
                continue;
            // Opcodes 0x17 and 0x18 switch to the sibling clip whose numeric suffix is one lower
            // or higher, so "walk_3" becomes "walk_2" or "walk_4"; a name without such a suffix is
            // skipped.
            if (opcode is 0x17 or 0x18)
            {
                int index = name.LastIndexOf('_');
                if (index < 0 || !int.TryParse(name[(index + 1)..], out int foot))
                    continue;
                actor.ScriptFrame = frames;
                actor.Animate(name[..(index + 1)] + (foot + (opcode == 0x17 ? -1 : 1)), 0, 0, false);
                // Later events in the old clip are not run once the clip has been switched.
                return;
            }
            // 0x20 and 0x21 mark the weapon out, 0x22 and 0x23 put it away, and only while the
            // keypad is not in control.
            if (!Controlled && opcode is >= 0x20 and <= 0x23)
                actor.WeaponOut = opcode <= 0x21;
        }

        actor.ScriptFrame = frames;
    }

    /// <summary>
    /// Configures ordering table, near cut and camera for either keypad control or an authored
    /// event camera.
    /// </summary>
    void ApplyCamera()
    {
        bool active = _eventCamera && !Controlled;
        // Under gameplay the scale is 1; an event camera with _eventFar 8192 doubles it.
        float focal = (active ? _eventFar : 4096f) / 4096f;
        var table = new CalnoDex.World.OrderingTable(128f * focal, 1f / 12, 0.0625f, TrapPanelPull, 1f, 4f / (128f * focal), new Godot.Rect2(-1048576f, -1048576f, 2097152, 2097152), float.MaxValue, false, 2046f, default);
        // Comparing first avoids resetting the field's ordering table when nothing changed.
        if (Field.OrderingTable != table)
            Field.SetOrderingTable(table);
        // For gameplay this is 4 * 64 * 4096 / 4096 / 128 = 2.
        float nearCut = 4f * (active ? _eventNear : 64) * 4096 / (active ? _eventFar : 4096) / 128;
        float cut = _hideFirstPerson ? nearCut : 0;
        // Model order of every room group is only updated when the cut actually changes.
        if (cut != _roomNear)
        {
            _roomNear = cut;
            Field.SetFieldNearCut(cut);
            var groups = Document.GetValueOrDefault("room_groups", new Godot.Collections.Array()).AsGodotArray();
            for (int i = 0; i < groups.Count; i++)
                Field.SetModelOrder(i.ToString(), _hideFirstPerson ? ModelOrder.GameplayCamera : ModelOrder.EventCamera);
        }

        if (Controlled)
        {
            Field.CameraEye = EventActor.RetailSpace * Gameplay.Eye;
            Field.CameraTarget = EventActor.RetailSpace * Gameplay.LookAt;
            float gameplayFar = Gameplay.Projection;

            // A brief geometry window may borrow an authored event camera while leaving the keypad
            // responsible for the actor's translation and heading.
            foreach (var effect in _effects)
                if (effect.View is var (eye, lookAt, projection))
                {
                    Field.CameraEye = EventActor.RetailSpace * eye;
                    Field.CameraTarget = EventActor.RetailSpace * lookAt;
                    gameplayFar = projection;
                    break;
                }

            if (_lookAround && Player != null)
            {
                // Yaw and pitch displace only the viewpoint; control yaw continues to move the model.
                float yaw = _lookYaw * Tau / 4096, pitch = _lookPitch * Tau / 4096;
                // The head sits 160 units along negative Y from the player position.
                var head = Player.Position + new Vector3(0, -160, 0);
                // Yaw 0 and pitch 0 give the unit gaze (0, 0, -1).
                var gaze = new Vector3(Sin(yaw) * Cos(pitch), -Sin(pitch), -Cos(yaw) * Cos(pitch));
                Field.CameraEye = EventActor.RetailSpace * head;
                Field.CameraTarget = EventActor.RetailSpace * (head + gaze * 256);
            }

            // The authored model remains positioned by the keypad; only the retail view replaces this head mount.
            Field.Camera.KeepAspect = Godot.Camera3D.KeepAspectEnum.Height;
            // FOV comes from a half height of 112 at the projection distance; projection 112 gives
            // 2 * atan(1), or 90 degrees.
            Field.Camera.Fov = RadToDeg(2 * Atan(112 / gameplayFar));
            Field.Camera.Near = 0.5f;
            Field.Camera.Far = 256;
            // Any event camera track or anchor is cleared and the gameplay eye and target
            // restored, overriding look-around and effect views for this frame.
            if (Field.CameraTracks[0].Active || Field.CameraTracks[1].Active || Field.CameraAnchor != "")
            {
                Field.StopCameraPoints();
                Field.SetCameraAnchor("");
                Field.CameraEye = EventActor.RetailSpace * Gameplay.Eye;
                Field.CameraTarget = EventActor.RetailSpace * Gameplay.LookAt;
            }
        }
        else if (_eventCamera)
        {
            Field.Camera.KeepAspect = Godot.Camera3D.KeepAspectEnum.Height;
            // The near plane follows _eventNear in units of 128, floored at 0.01.
            Field.Camera.Near = Math.Max(0.01f, _eventNear / 128);
            Field.Camera.Far = 256;
        }
    }

    /// <summary>
    /// Collects triangle-mesh models that can be depth-dropped without touching skeletal line props.
    /// </summary>
    void ReadRoomFaces(Godot.Collections.Dictionary document)
    {
        // The list is rebuilt from scratch for each document.
        _roomFaces.Clear();
        var models = document["models"].AsGodotArray();
        foreach (var value in document["objects"].AsGodotArray())
        {
            var obj = value.AsGodotDictionary();
            var modelIndex = obj.GetValueOrDefault("model", -1).AsInt32();
            // Skips objects without a valid model or actor node, whose first child is not an
            // ArrayMesh instance, or whose mesh has blend shapes.
            if (modelIndex < 0 || modelIndex >= models.Count || !Field.Actors.TryGetValue(obj["id"].AsInt32().ToString(), out Godot.Node3D node) || node.GetChildCount() == 0 || node.GetChild(0) is not MeshInstance3D view || view.Mesh is not ArrayMesh mesh || mesh.GetBlendShapeCount() > 0)
                continue;

            var faceCounts = new List<int[]>();
            foreach (var block in models[modelIndex].AsGodotDictionary()["blocks"].AsGodotArray())
                foreach (var groupValue in block.AsGodotDictionary()["groups"].AsGodotArray())
                {
                    var group = groupValue.AsGodotDictionary();
                    // Groups without vertices produce no surface and are not counted.
                    if (group["vertices"].AsGodotArray().Count == 0)
                        continue;
                    // One group without face counts discards the whole model, since the count
                    // check below then fails.
                    if (!group.ContainsKey("faces"))
                    {
                        faceCounts.Clear();
                        break;
                    }
                    faceCounts.Add(group["faces"].AsInt32Array());
                }
            // Each counted group must match one mesh surface in order.
            if (faceCounts.Count != mesh.GetSurfaceCount())
                continue;

            var source = new Godot.Collections.Array[faceCounts.Count];
            var materials = new Material[faceCounts.Count];
            var dropped = new bool[faceCounts.Count][];
            for (int surface = 0; surface < faceCounts.Count; surface++)
            {
                source[surface] = mesh.SurfaceGetArrays(surface);
                materials[surface] = mesh.SurfaceGetMaterial(surface);
                // Each faces entry is a triangle count, so Dropped holds one flag per triangle;
                // [2, 1] gives 3 flags over 9 vertices.
                int corners = 0;
                foreach (int count in faceCounts[surface])
                    corners += count;
                dropped[surface] = new bool[corners];
            }
            // The original arrays and materials are kept so every rebuild starts from the full
            // surfaces.
            _roomFaces.Add(new RoomFaces { View = view, Mesh = mesh, Arrays = source, Materials = materials, Faces = faceCounts.ToArray(), Dropped = dropped });
        }
    }

    /// <summary>
    /// Removes room triangles that fall inside the near cut or that the GPU would reject, unless first-person hiding is active.
    /// </summary>
    void DropNearFaces()
    {
        // Uses the same event-or-gameplay choice as ApplyCamera.
        bool genuine = _eventCamera && !Controlled;
        float unit = 128;
        float projection = genuine ? EventProjection : Gameplay.Projection;
        float far = genuine ? _eventFar : 4096;
        // The cut is in eye units scaled by 128: gameplay gives 256, and an event near of 32 with
        // far 8192 gives 64.
        float cut = 4 * (genuine ? _eventNear : 64) * 4096 / far;
        float reject = projection / 2 * 4096 / far;
        var affine = Field.Camera.GlobalTransform.AffineInverse();
        // Scratch buffer shared by all faces and grown when a face needs more corners.
        var screen = new Godot.Vector2[6];
        foreach (var entry in _roomFaces)
        {
            var toCamera = affine * entry.View.GlobalTransform;
            bool changed = false;
            for (int surface = 0; surface < entry.Faces.Length; surface++)
            {
                var vertices = entry.Arrays[surface][0].AsVector3Array();
                int vertexOffset = 0, faceOffset = 0;
                for (int f = 0; f < entry.Faces[surface].Length; f++)
                {
                    int corners = entry.Faces[surface][f] * 3;
                    if (screen.Length < corners)
                        screen = new Godot.Vector2[corners];
                    float nearest = 0;
                    for (int i = 0; i < corners; i++)
                    {
                        var eye = toCamera * vertices[vertexOffset + i] * unit;
                        // This tracks the deepest corner, so a face group is removed only when
                        // every corner is closer than the cut.
                        nearest = Math.Max(nearest, -eye.Z);
                        screen[i] = EventActor.GteProjection(eye, projection, reject, 0f).Item1;
                    }
                    bool remove = !_hideFirstPerson && nearest < cut;
                    for (int i = 0; i < corners; i += 3, faceOffset++)
                    {
                        // Each triangle is also tested against GpuDrops on its projected corners;
                        // with first-person hiding nothing is dropped.
                        bool drop = remove || (!_hideFirstPerson && EventActor.GpuDrops(screen[i], screen[i + 1], screen[i + 2]));
                        // Only flags that flip mark the mesh for a rebuild.
                        if (drop == entry.Dropped[surface][faceOffset])
                            continue;
                        entry.Dropped[surface][faceOffset] = drop;
                        changed = true;
                    }
                    vertexOffset += corners;
                }
            }
            // Meshes whose drop flags did not change keep their current surfaces.
            if (!changed)
                continue;

            // Rebuild only the affected render mesh.
            entry.Mesh.ClearSurfaces();
            for (int surface = 0; surface < entry.Faces.Length; surface++)
            {
                var source = entry.Arrays[surface];
                var kept = new List<int>();
                // Triangles are stored as consecutive vertex triples, so face n uses vertices 3n
                // to 3n + 2.
                for (int face = 0; face < entry.Dropped[surface].Length; face++)
                    if (!entry.Dropped[surface][face])
                        for (int v = face * 3; v < face * 3 + 3; v++)
                            kept.Add(v);
                // OpenGL rejects a zero-length index stream. Keep a degenerate triangle rather
                // than submitting an empty mesh when every source face is dropped.
                if (kept.Count == 0)
                    kept.AddRange(new[] { 0, 0, 0 });

                var arrays = new Godot.Collections.Array();
                arrays.Resize((int)Mesh.ArrayType.Max);
                var vertices = source[(int)Mesh.ArrayType.Vertex].AsVector3Array();
                var uvs = source[(int)Mesh.ArrayType.TexUV].AsVector2Array();
                var colors = source[(int)Mesh.ArrayType.Color].AsColorArray();
                var normals = source[(int)Mesh.ArrayType.Normal].AsVector3Array();
                // Attributes are gathered by kept index, producing an unindexed triangle list.
                arrays[(int)Mesh.ArrayType.Vertex] = kept.ConvertAll(v => vertices[v]).ToArray();
                arrays[(int)Mesh.ArrayType.TexUV] = kept.ConvertAll(v => uvs[v]).ToArray();
                arrays[(int)Mesh.ArrayType.Color] = kept.ConvertAll(v => colors[v]).ToArray();
                arrays[(int)Mesh.ArrayType.Normal] = kept.ConvertAll(v => normals[v]).ToArray();
                long format = 0;
                // Custom channels 1 to 3 are copied when present, each as four floats per vertex;
                // Custom0 is not copied.
                for (int n = 1; n <= 3; n++)
                {
                    int type = (int)Mesh.ArrayType.Custom0 + n;
                    if (source[type].VariantType == Variant.Type.Nil)
                        continue;
                    var floats = source[type].AsFloat32Array();
                    var custom = new float[kept.Count * 4];
                    for (int i = 0; i < kept.Count; i++)
                        System.Array.Copy(floats, kept[i] * 4, custom, i * 4, 4);
                    arrays[type] = custom;
                    // Each custom channel's format sits 3 bits apart starting at bit 13, so
                    // channel 1 shifts by 16.
                    format |= (long)Mesh.ArrayCustomFormat.RgbaFloat << (13 + n * 3);
                }
                entry.Mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays, flags: (Mesh.ArrayFormat)format);
                // Materials are reapplied because ClearSurfaces removed them with the surfaces.
                entry.Mesh.SurfaceSetMaterial(surface, entry.Materials[surface]);
            }
        }
    }

    /// <summary>
    /// Disables interpolation for queued physics transforms before the next rendered frame.
    /// </summary>
    public Task PrepareForPresentation()
    {
        // Without a Field nothing is advanced, and the task still completes at once.
        Field?.AdvancePresentation();
        Field?.ResetPhysicsInterpolation();
        return Task.CompletedTask;
    }
}
