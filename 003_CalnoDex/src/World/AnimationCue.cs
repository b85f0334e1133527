/*
 * Turns atlas animation commands into typed cue values. The dictionary overload checks the
 * command's outer layer first. It rejects commands with "id" or "await" keys and commands whose
 * "args" is not a dictionary. It then passes the "type" string and the args to the string
 * overload. That overload reads the optional actor, sets Kind and fills only the fields the chosen
 * kind uses. Style and rig commands are parsed by SpriteStyle.Load and RigAnimation.Load.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace CalnoDex.World;

/// <summary>
/// One named cue on an atlas animation, at a tick, optionally carrying a
/// typed command.
/// </summary>
public readonly record struct AnimationCue(int Tick, string Name, CharacterCue? Command);

/// <summary>
/// Typed command embedded in an animation atlas.
///
/// Only host-generic actor presentation primitives are represented.
///
/// Args is a Godot Dictionary holding the fields of the chosen kind; a
/// command carrying "id" or "await" is rejected.
/// </summary>
public struct CharacterCue
{
    public CharacterCueKind Kind;
    public string? Actor;
    public string Target;
    public string RateActor;
    public string HeadingActor;
    public Vector3 Offset;
    public float Radians;
    public double Ticks;
    public bool Flag;
    public SpriteStyle? Style;
    public RigAnimation? Rig;

    /// <summary>
    /// These defaults stay in place for every field a kind does not fill. Actor and RateActor start
    /// as null, while Target and HeadingActor start as empty strings.
    /// </summary>
    public CharacterCue()
    {
        Kind = CharacterCueKind.Style;
        Actor = null;
        RateActor = null;
        Offset = default;
        Radians = 0f;
        Ticks = 0d;
        Flag = false;
        Style = null;
        Rig = null;
        Target = "";
        HeadingActor = "";
    }

    public static Error Load(Godot.Collections.Dictionary command, out CharacterCue cue)
    {
        // The out value has to be set before any early return, so a rejected command still hands
        // back a default cue.
        cue = new CharacterCue();
        if (command.ContainsKey("id") || command.ContainsKey("await")
            || command.GetValueOrDefault("args").VariantType != Variant.Type.Dictionary)
            return Error.InvalidData;
        // The using block disposes the args wrapper after the inner Load returns; the inner Load
        // does not keep args.
        using var args = command["args"].AsGodotDictionary();
        // A missing "type" reads as "". That matches no case, so it returns Error.Unavailable.
        return Load(command.GetValueOrDefault("type", "").AsString(), args, out cue);
    }

    /// <summary>
    /// Build a cue from a kind name and an args dictionary — the shared core
    /// of the atlas command format (Load) and a direct command call.
    /// Does not take ownership of args.
    /// </summary>
    public static Error Load(string type, Godot.Collections.Dictionary args, out CharacterCue cue)
    {
        cue = new CharacterCue();
        // The actor is read before the type is checked, so even an unknown type returns a cue with
        // Actor set.
        if (args.TryGetValue("actor", out var actor))
            cue.Actor = actor.AsString();
        switch (type)
        {
            case "sprite.style":
                cue.Kind = CharacterCueKind.Style;
                return SpriteStyle.Load(args, out cue.Style);
            case "rig.animation":
                cue.Kind = CharacterCueKind.Rig;
                return RigAnimation.Load(args, false, out cue.Rig);
            case "rig.stop":
                cue.Kind = CharacterCueKind.Rig;
                // rig.stop shares the Rig kind with rig.animation. Only the boolean passed to
                // RigAnimation.Load tells them apart.
                return RigAnimation.Load(args, true, out cue.Rig);
            case "actor.visible":
                cue.Kind = CharacterCueKind.Visible;
                cue.Flag = args["visible"].AsBool();
                return Error.Ok;
            case "actor.face":
                cue.Kind = CharacterCueKind.Face;
                cue.Radians = args["radians"].AsSingle();
                // NaN or infinite radians give InvalidData; for example, 1.57 is accepted.
                return float.IsFinite(cue.Radians) ? Error.Ok : Error.InvalidData;
            case "actor.turn":
                cue.Kind = CharacterCueKind.Turn;
                cue.Radians = args["radians"].AsSingle();
                return float.IsFinite(cue.Radians) ? Error.Ok : Error.InvalidData;
            case "actor.owner":
                cue.Kind = CharacterCueKind.Owner;
                cue.Target = args.GetValueOrDefault("owner", "").AsString();
                return Error.Ok;
            case "actor.protect":
                cue.Kind = CharacterCueKind.Protect;
                var protectTicks = args.GetValueOrDefault("ticks");
                // Ticks must be an Int or Float variant that is finite and at least zero. For
                // example, 30 gives 30.0, while -1 or the string "30" gives InvalidParameter.
                if ((protectTicks.VariantType != Variant.Type.Int && protectTicks.VariantType != Variant.Type.Float)
                    || !double.IsFinite(protectTicks.AsDouble()) || protectTicks.AsDouble() < 0)
                    return Error.InvalidParameter;
                cue.Ticks = protectTicks.AsDouble();
                return Error.Ok;
            case "actor.retire":
                cue.Kind = CharacterCueKind.Retire;
                return Error.Ok;
            case "actor.clear_owned":
                cue.Kind = CharacterCueKind.ClearOwned;
                return Error.Ok;
            case "actor.offset":
                cue.Kind = CharacterCueKind.Offset;
                if (args.GetValueOrDefault("offset").VariantType != Variant.Type.Dictionary)
                    return Error.InvalidData;
                // The offset must be a nested dictionary with x, y and z keys. That nested
                // dictionary is disposed once the vector is built.
                using (var o = args["offset"].AsGodotDictionary())
                    cue.Offset = new Vector3(o["x"].AsSingle(), o["y"].AsSingle(), o["z"].AsSingle());
                if (!cue.Offset.IsFinite())
                    return Error.InvalidData;
                // Flag is reused here for mirror_x, which defaults to false. For the Visible kind,
                // the same field holds visibility.
                cue.Flag = args.GetValueOrDefault("mirror_x", false).AsBool();
                return Error.Ok;
            case "actor.transform_track":
                cue.Kind = CharacterCueKind.TransformTrack;
                cue.Target = args.GetValueOrDefault("track", "").AsString();
                cue.HeadingActor = args.GetValueOrDefault("heading_actor", "").AsString();
                // RateActor is assigned only when the key is present, so it stays null otherwise.
                // By contrast, a missing track or heading_actor reads as "".
                if (args.TryGetValue("rate_actor", out var rateActor))
                    cue.RateActor = rateActor.AsString();
                return Error.Ok;
            default:
                // Unknown types return Unavailable, which is distinct from the InvalidData given
                // for malformed values.
                return Error.Unavailable;
        }
    }
}
