using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;

namespace Solderen.Games.Vagrant.Runtime;

/// <summary>
/// Where the Godot player hands values to the engine-free classes it shares with the hosted game
/// (System.Numerics vectors, System.Text.Json nodes) and takes them back.
/// </summary>
public static class GodotCrossing
{
    public static System.Numerics.Vector3 ToNumerics(this Godot.Vector3 v) => new(v.X, v.Y, v.Z);

    public static Godot.Vector3 ToGodot(this System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);

    public static Godot.Vector2 ToGodot(this System.Numerics.Vector2 v) => new(v.X, v.Y);

    public static Godot.Color ToGodotColor(this System.Numerics.Vector4 v) => new(v.X, v.Y, v.Z, v.W);

    public static Godot.Vector4 ToGodot(this System.Numerics.Vector4 v) => new(v.X, v.Y, v.Z, v.W);

    public static JsonObject ToJson(this Godot.Collections.Dictionary record)
    {
        var json = new JsonObject();
        foreach (var (key, value) in record) json[key.AsString()] = value.ToJson();
        return json;
    }

    /// <summary>
    /// Godot's JSON reads every number as a float; whole ones cross as integers, as the content
    /// files wrote them. A number crosses as its JSON text read back, as a file's number is, so a
    /// reader asking for an int, a long or a double gets one.
    /// </summary>
    public static JsonNode ToJson(this Variant value) => value.VariantType switch
    {
        Variant.Type.Nil => null,
        Variant.Type.Bool => JsonValue.Create(value.AsBool()),
        Variant.Type.Int => JsonNode.Parse(value.AsInt64().ToString(CultureInfo.InvariantCulture)),
        Variant.Type.Float => value.AsDouble() is var number && number == Math.Truncate(number) && Math.Abs(number) < 1e15
            ? JsonNode.Parse(((long)number).ToString(CultureInfo.InvariantCulture)) : JsonValue.Create(value.AsDouble()),
        Variant.Type.Dictionary => value.AsGodotDictionary().ToJson(),
        Variant.Type.Array or Variant.Type.PackedByteArray or Variant.Type.PackedInt32Array or Variant.Type.PackedInt64Array
            or Variant.Type.PackedFloat32Array or Variant.Type.PackedFloat64Array or Variant.Type.PackedStringArray
            => new JsonArray(value.AsGodotArray().Select(entry => entry.ToJson()).ToArray()),
        _ => JsonValue.Create(value.AsString()),
    };

    public static Godot.Collections.Dictionary ToGodot(this JsonObject record)
        => Json.ParseString(record.ToJsonString()).AsGodotDictionary();

    public static Godot.Collections.Array ToGodot(this JsonArray list)
        => Json.ParseString(list.ToJsonString()).AsGodotArray();

    public static Godot.Color ToGodot(this CalnoDex.Imaging.Rgba32 colour) => Godot.Color.Color8(colour.Red, colour.Green, colour.Blue, colour.Alpha);

    /// <summary>An RGBA8 Godot image as a raster image of the same bytes.</summary>
    public static CalnoDex.Imaging.RasterImage ToRaster(this Godot.Image image) =>
        new(image.GetWidth(), image.GetHeight(), CalnoDex.Imaging.RasterFormat.Rgba32, image.GetData());

    /// <summary>
    /// A raster image as a Godot image: four-byte pixels as RGBA8 (blue-first ones swapped into
    /// order), one-byte pixels as R8.
    /// </summary>
    public static Godot.Image ToGodot(this CalnoDex.Imaging.RasterImage image)
    {
        var pixels = image.Pixels;
        if (image.Format == CalnoDex.Imaging.RasterFormat.Bgra)
        {
            pixels = (byte[])pixels.Clone();
            for (int at = 0; at + 3 < pixels.Length; at += 4) (pixels[at], pixels[at + 2]) = (pixels[at + 2], pixels[at]);
        }
        return Godot.Image.CreateFromData(image.Width, image.Height, false,
            CalnoDex.Imaging.RasterImage.BytesPerPixel(image.Format) == 1 ? Godot.Image.Format.R8 : Godot.Image.Format.Rgba8, pixels);
    }

    /// <summary>
    /// Runs an export that adds Godot images to a dictionary, and adds them to
    /// <paramref name="images"/> as raster images.
    /// </summary>
    public static T Into<T>(this System.Collections.Generic.IDictionary<string, CalnoDex.Imaging.RasterImage> images,
        Func<System.Collections.Generic.IDictionary<string, Godot.Image>, T> export)
    {
        var added = new System.Collections.Generic.Dictionary<string, Godot.Image>(StringComparer.Ordinal);
        var result = export(added);
        foreach (var (name, image) in added) images[name] = image.ToRaster();
        return result;
    }

    extension(Solderen.Games.Vagrant.Battle.BattleGear)
    {
        /// <summary>Gear from a Godot record, read as 001's FromJson reads it.</summary>
        public static Solderen.Games.Vagrant.Battle.BattleGear From(Godot.Collections.Dictionary record)
            => Solderen.Games.Vagrant.Battle.BattleGear.FromJson(record?.ToJson());
    }
}
