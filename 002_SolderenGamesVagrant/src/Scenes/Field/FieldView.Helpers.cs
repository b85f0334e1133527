using System;
using System.Text.Json.Nodes;
using Godot;
using Solderen.Games.Vagrant.Field;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Scenes.Field;

// Helpers the field's pieces call and none of them declares, written from their callers.
public partial class FieldView
{
    /// <summary>A command argument as a number, or the fallback when the command leaves it out.</summary>
    static int PartOr(Godot.Collections.Dictionary args, string key, int fallback)
        => args.TryGetValue(key, out Variant value) ? value.AsInt32() : fallback;

    static float PartOr(Godot.Collections.Dictionary args, string key, float fallback)
        => args.TryGetValue(key, out Variant value) ? value.AsSingle() : fallback;

    /// <summary>A command argument as a flag; a missing one is off.</summary>
    static bool PartFlag(Godot.Collections.Dictionary args, string key)
        => args.TryGetValue(key, out Variant value) && value.AsBool();

    /// <summary>The event camera's eye and look target, back in retail space.</summary>
    Vector3 EventEye => EventActor.RetailSpace.AffineInverse() * Field.CameraEye;

    Vector3 EventLookAt => EventActor.RetailSpace.AffineInverse() * Field.CameraTarget;

    /// <summary>The room's group scripts, read by 001's room mechanics.</summary>
    void ReadGroupScripts()
    {
        var mechanics = new RoomMechanics();
        mechanics.LoadGroupScriptsFromJson(Document.GetValueOrDefault("group_scripts", new Godot.Collections.Array()).ToJson() as JsonArray,
            GroupOrigin);
        _groupScripts.Clear();
        _groupScripts.AddRange(mechanics.GroupScripts);
    }

    /// <summary>A group's script starts where the group's model stands, in sixteenths of a retail unit.</summary>
    IntVector3? GroupOrigin(int group)
    {
        if (Field is null || !Field.Actors.TryGetValue(group.ToString(), out Node3D model)) return null;
        Vector3 at = EventActor.RetailSpace.AffineInverse() * model.Position * 16;
        return new IntVector3((int)at.X, (int)at.Y, (int)at.Z);
    }

    /// <summary>
    /// Shows each room group unless it is hidden, first-person while those are hidden, or cut
    /// away: with cutaway on, a group shows only from the view octants its mask names.
    /// </summary>
    void ShowRoomGroups()
    {
        if (Field?.Camera is not { } camera || Document is null) return;
        // The octant is taken in retail space, by 001's field rule.
        Vector3 forward = EventActor.RetailSpace.AffineInverse().Basis * -camera.GlobalTransform.Basis.Z;
        int direction = VagrantFieldController.ViewOctant(forward.ToNumerics());
        var groups = Document.GetValueOrDefault("room_groups", new Godot.Collections.Array()).AsGodotArray();
        for (int i = 0; i < groups.Count; i++)
        {
            if (!Field.Actors.ContainsKey(i.ToString())) continue;
            var group = groups[i].AsGodotDictionary();
            bool firstPerson = group.GetValueOrDefault("first_person", false).AsBool();
            int mask = group.GetValueOrDefault("mask", 255).AsInt32();
            Field.SetActorVisible(i.ToString(), VagrantFieldController.RoomGroupShown(_hiddenGroups.Contains(i),
                _hideFirstPerson, firstPerson, _cutaway, mask, direction));
        }
    }

    /// <summary>A sprite drawn in the canvas's own units, for screens that set their scale by a draw transform.</summary>
    public static void Sprite(CanvasItem canvas, Texture2D texture, Rect2 source, Vector2 at)
        => Sprite(canvas, texture, source, at, Vector2.One);
}
