/*
 * Turns a JSON object of sprite arguments into a SpriteStyle and defines the colour and tint value
 * types that go with it. The Godot overload of Load serializes a Godot dictionary to JSON text,
 * parses it, and hands the root element to the JsonElement overload. That overload fills one field
 * per recognised key, rejects unknown keys and wrongly sized arrays by throwing, and then checks
 * IsValid. Nullable fields keep "argument absent" apart from "argument set", so a caller applying
 * an update can leave untouched whatever was not supplied.
 */
using System;
using System.Text.Json;
using Godot;

namespace CalnoDex.World;

/// <summary>One immutable sprite tint vector; White is neutral.</summary>
public readonly record struct SpriteColor(double Red, double Green, double Blue, double Alpha)
{
    public static readonly SpriteColor White = new(1, 1, 1, 1);

    /// <summary>
    /// Each double channel is narrowed to float with a plain cast and nothing is clamped, so a
    /// channel of 1.5 reaches Godot's Color as 1.5.
    /// </summary>
    public Color Drawing => new((float)Red, (float)Green, (float)Blue, (float)Alpha);
}

/// <summary>Mutable animator tint state with a primary and a second color.</summary>
public sealed class SpriteTint
{
    /// <summary>
    /// Both colours start at White, so a tint that nobody has set leaves the sprite colour
    /// unchanged.
    /// </summary>
    public SpriteColor Value = SpriteColor.White;
    public SpriteColor Second = SpriteColor.White;
}

/// <summary>
/// Parsed sprite construction or update contract, independent of Godot's
/// pointer-backed array marshalling.  Every invalid value rejects the call.
/// </summary>
public sealed class SpriteStyle
{
    /// <summary>
    /// Load assigns a field only when its key is present, so null here means the argument was not
    /// given.
    /// </summary>
    public Vector2? Pivot;
    public int? PivotFromDrawingAnchor;
    public string? FacingFromActor;
    public string? ScaleFromActor;
    public string? AngleFromActor;
    public string? Blend;
    public string? DepthFromActor;
    public string? MotionLineToActor;
    public bool? DrawLayers;
    /// <summary>
    /// These four flags are not nullable, so an absent key reads as false, the same as an explicit
    /// false.
    /// </summary>
    public bool FacingFromHeading;
    public bool MirrorAngle;
    public bool AlignVelocity;
    public bool AlignVelocity3D;
    public bool? WorldSpace;
    public bool? ScaleBeforeRotation;
    public int? RepeatX;
    public int? RenderPriority;
    public float? StripSpeed;
    public float? StripQuantum;
    public float? MotionLineSeconds;
    public float? MotionLineReferenceHeight;
    public float? MotionLineQuantum;
    public bool? TransformMirror;
    public bool? TintBypass;
    public SpriteColor? Color;
    public SpriteColor? ColorDelta;
    public double? Red;
    public double? Green;
    public double? Blue;
    public double? Opacity;
    public double? SecondRed;
    public double? SecondGreen;
    public double? SecondBlue;
    /// <summary>
    /// Minimum and Maximum start as the range 0 to 1 and are replaced together only by
    /// "color_bounds"; IsValid requires Minimum &lt;= Maximum, so bounds of [0.5, 0.2] are
    /// rejected.
    /// </summary>
    public double Minimum = 0;
    public double Maximum = 1;
    public float? Scale;
    public float? ScaleXDelta;
    public float? ScaleYDelta;
    public float? ScaleZDelta;
    public float? Angle;
    public float? AngleDelta;
    public float? AngleX;
    public float? AngleXDelta;
    public float? AngleY;
    public float? AngleYDelta;

    public bool IsValid
    {
        get {
            // Each check applies only when its field was supplied. The two quantums and the
            // motion-line duration may be zero, but the reference height must be strictly
            // positive.
            if (StripQuantum is { } stripQuantum && (!float.IsFinite(stripQuantum) || stripQuantum < 0))
                return false;
            if (MotionLineQuantum is { } motionLineQuantum && (!float.IsFinite(motionLineQuantum) || motionLineQuantum < 0))
                return false;
            if (MotionLineSeconds is { } motionLineSeconds && (!float.IsFinite(motionLineSeconds) || motionLineSeconds < 0))
                return false;
            if (MotionLineReferenceHeight is { } motionLineReferenceHeight && (!float.IsFinite(motionLineReferenceHeight) || motionLineReferenceHeight <= 0))
                return false;
            // The range is inclusive: 1 and 64 pass, while 0 and 65 fail.
            if (RepeatX is { } repeat && (repeat < 1 || repeat > 64))
                return false;
            // Priority must fit a signed byte, -128 through 127.
            if (RenderPriority is { } priority && (priority < sbyte.MinValue || priority > sbyte.MaxValue))
                return false;
            if (StripSpeed is { } speed && !float.IsFinite(speed))
                return false;
            // Matching is exact and case-sensitive, so "Add" or " mix" fails.
            if (Blend is not null and not ("mix" or "add" or "subtract"))
                return false;
            if (!double.IsFinite(Minimum) || !double.IsFinite(Maximum) || Minimum > Maximum)
                return false;
            // A channel must also survive narrowing to float: 1e39 is a finite double, but it
            // casts to float infinity, so it is rejected.
            if (Blue is { } blue && (!double.IsFinite(blue) || !float.IsFinite((float)blue)))
                return false;
            if (Green is { } green && (!double.IsFinite(green) || !float.IsFinite((float)green)))
                return false;
            if (Opacity is { } opacity && (!double.IsFinite(opacity) || !float.IsFinite((float)opacity)))
                return false;
            if (Red is { } red && (!double.IsFinite(red) || !float.IsFinite((float)red)))
                return false;
            if (!FiniteChannel(SecondRed) || !FiniteChannel(SecondGreen) || !FiniteChannel(SecondBlue))
                return false;
            if (Angle is { } angle && !float.IsFinite(angle))
                return false;
            if (AngleDelta is { } angleDelta && !float.IsFinite(angleDelta))
                return false;
            if (AngleX is { } angleX && !float.IsFinite(angleX))
                return false;
            if (AngleXDelta is { } angleXDelta && !float.IsFinite(angleXDelta))
                return false;
            if (AngleY is { } angleY && !float.IsFinite(angleY))
                return false;
            if (AngleYDelta is { } angleYDelta && !float.IsFinite(angleYDelta))
                return false;
            if (Scale is { } scale && !float.IsFinite(scale))
                return false;
            if (ScaleXDelta is { } sx && !float.IsFinite(sx))
                return false;
            if (ScaleYDelta is { } sy && !float.IsFinite(sy))
                return false;
            if (ScaleZDelta is { } sz && !float.IsFinite(sz))
                return false;
            // Colour and colour-delta channels are only tested for finiteness as doubles. Nothing
            // here compares them with Minimum or Maximum.
            if (Color is { } color && (!double.IsFinite(color.Red) || !double.IsFinite(color.Green)
                || !double.IsFinite(color.Blue) || !double.IsFinite(color.Alpha)))
                return false;
            // The pivot must have finite components, and the drawing-anchor index must be
            // non-negative.
            return (Pivot is not { } point || point.IsFinite())
                && (PivotFromDrawingAnchor is not { } anchor || anchor >= 0)
                && (ColorDelta is not { } delta || double.IsFinite(delta.Red)
                    && double.IsFinite(delta.Green) && double.IsFinite(delta.Blue)
                    && double.IsFinite(delta.Alpha));
        }
    }

    /// <summary>
    /// The same double-then-float test used for the primary channels, with an absent channel
    /// counting as valid.
    /// </summary>
    static bool FiniteChannel(double? value) =>
        value is not { } channel || (double.IsFinite(channel) && float.IsFinite((float)channel));

    /// <summary>
    /// Accepts a JSON integer, or a decimal whose value is whole: 3.0 gives 3, while 2.5 or 3e9
    /// throws FormatException. A value that is not a number makes TryGetInt32 throw
    /// InvalidOperationException.
    /// </summary>
    static int Whole(JsonElement value)
    {
        if (value.TryGetInt32(out int integer))
            return integer;
        double floating = value.GetDouble();
        if (floating != Math.Truncate(floating)
            || floating < int.MinValue || floating > int.MaxValue)
            throw new FormatException("A sprite style integer is not whole.");
        return (int)floating;
    }

    /// <summary>
    /// A repeated key overwrites the earlier value because each case simply assigns. A value of the
    /// wrong JSON kind makes the Get call throw InvalidOperationException before validation is
    /// reached.
    /// </summary>
    public static SpriteStyle Load(JsonElement args)
    {
        SpriteStyle style = new();
        foreach (JsonProperty property in args.EnumerateObject())
        {
            JsonElement value = property.Value;
            switch (property.Name)
            {
                // Accepted and ignored, so this key is not rejected as unbound.
                case "actor": break;
                case "motion_line_quantum": style.MotionLineQuantum = value.GetSingle(); break;
                case "motion_line_seconds": style.MotionLineSeconds = value.GetSingle(); break;
                case "motion_line_reference_height": style.MotionLineReferenceHeight = value.GetSingle(); break;
                case "scale_before_rotation": style.ScaleBeforeRotation = value.GetBoolean(); break;
                case "world_space": style.WorldSpace = value.GetBoolean(); break;
                case "repeat_x": style.RepeatX = Whole(value); break;
                case "strip_quantum": style.StripQuantum = value.GetSingle(); break;
                case "strip_speed": style.StripSpeed = value.GetSingle(); break;
                case "render_priority": style.RenderPriority = Whole(value); break;
                case "align_velocity_3d": style.AlignVelocity3D = value.GetBoolean(); break;
                // GetArrayLength throws InvalidOperationException when the value is not an array.
                // Exactly two numbers are required, in x then y order.
                case "pivot":
                    if (value.GetArrayLength() != 2)
                        throw new ArgumentException("A sprite pivot needs two coordinates.");
                    style.Pivot = new Vector2(value[0].GetSingle(), value[1].GetSingle());
                    break;
                case "pivot_from_drawing_anchor": style.PivotFromDrawingAnchor = Whole(value); break;
                case "tint_bypass": style.TintBypass = value.GetBoolean(); break;
                case "facing_from_actor": style.FacingFromActor = value.GetString(); break;
                case "scale_from_actor": style.ScaleFromActor = value.GetString(); break;
                case "angle_from_actor": style.AngleFromActor = value.GetString(); break;
                case "depth_from_actor": style.DepthFromActor = value.GetString(); break;
                case "motion_line_to_actor": style.MotionLineToActor = value.GetString(); break;
                case "draw_layers": style.DrawLayers = value.GetBoolean(); break;
                case "blend": style.Blend = value.GetString(); break;
                case "facing_from_heading": style.FacingFromHeading = value.GetBoolean(); break;
                case "mirror_angle": style.MirrorAngle = value.GetBoolean(); break;
                case "align_velocity": style.AlignVelocity = value.GetBoolean(); break;
                case "transform_mirror": style.TransformMirror = value.GetBoolean(); break;
                case "red": style.Red = value.GetDouble(); break;
                case "green": style.Green = value.GetDouble(); break;
                case "blue": style.Blue = value.GetDouble(); break;
                case "second_red": style.SecondRed = value.GetDouble(); break;
                case "second_green": style.SecondGreen = value.GetDouble(); break;
                case "second_blue": style.SecondBlue = value.GetDouble(); break;
                case "opacity": style.Opacity = value.GetDouble(); break;
                case "scale": style.Scale = value.GetSingle(); break;
                case "scale_x_delta": style.ScaleXDelta = value.GetSingle(); break;
                case "scale_y_delta": style.ScaleYDelta = value.GetSingle(); break;
                case "scale_z_delta": style.ScaleZDelta = value.GetSingle(); break;
                case "angle": style.Angle = value.GetSingle(); break;
                case "angle_delta": style.AngleDelta = value.GetSingle(); break;
                case "angle_x": style.AngleX = value.GetSingle(); break;
                case "angle_x_delta": style.AngleXDelta = value.GetSingle(); break;
                case "angle_y": style.AngleY = value.GetSingle(); break;
                case "angle_y_delta": style.AngleYDelta = value.GetSingle(); break;
                // Channels are taken in red, green, blue, alpha order.
                case "color":
                    if (value.GetArrayLength() != 4)
                        throw new ArgumentException("A sprite color needs four channels.");
                    style.Color = new SpriteColor(value[0].GetDouble(), value[1].GetDouble(),
                        value[2].GetDouble(), value[3].GetDouble());
                    break;
                case "color_delta":
                    if (value.GetArrayLength() != 3)
                        throw new ArgumentException("A sprite color delta needs three channels.");
                    // The delta carries only three channels, so alpha is fixed at 0.
                    style.ColorDelta = new SpriteColor(value[0].GetDouble(), value[1].GetDouble(), value[2].GetDouble(), 0);
                    break;
                case "color_bounds":
                    if (value.GetArrayLength() != 2)
                        throw new ArgumentException("Sprite color bounds need two values.");
                    // The first element becomes Minimum and the second becomes Maximum.
                    style.Minimum = value[0].GetDouble();
                    style.Maximum = value[1].GetDouble();
                    break;
                // Any key not listed above aborts the whole load, and the message names the
                // offending key.
                default: throw new ArgumentException("Unbound sprite style argument: " + property.Name);
            }
        }
        // Validation waits until every key is read, so the Minimum <= Maximum rule sees the final
        // pair, whichever order the keys came in.
        if (!style.IsValid)
            throw new ArgumentException("Invalid sprite style parameters.");
        return style;
    }

    /// <summary>
    /// Wraps the JSON overload for Godot callers. Json.Stringify runs with sorted keys and full
    /// precision, and the text is reparsed. The listed exception types become
    /// Error.InvalidParameter, while any other exception propagates.
    /// </summary>
    public static Error Load(Godot.Collections.Dictionary args, out SpriteStyle style)
    {
        // Set before the try so that every failure path leaves the out parameter null.
        style = null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(Json.Stringify(args, "", true, true));
            style = Load(document.RootElement);
            return Error.Ok;
        }
        catch (Exception exception) when (
            exception is JsonException or ArgumentException or InvalidOperationException
            or FormatException or OverflowException)
        {
            return Error.InvalidParameter;
        }
    }
}
