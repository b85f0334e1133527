using System;
using System.Collections.Generic;

namespace CalnoDex.Imaging;

/// <summary>
/// Where an engine-free colour or picture crosses to Godot's types and back: the converters that
/// draw into Godot images hand their pictures to callers that keep <see cref="RasterImage"/>s.
/// </summary>
public static class GodotImaging
{
    public static Godot.Color ToGodot(this Rgba32 colour) => Godot.Color.Color8(colour.Red, colour.Green, colour.Blue, colour.Alpha);

    /// <summary>An RGBA8 Godot image as a raster image of the same bytes.</summary>
    public static RasterImage ToRaster(this Godot.Image image) =>
        new(image.GetWidth(), image.GetHeight(), RasterFormat.Rgba32, image.GetData());

    /// <summary>
    /// Runs an export that adds Godot images to a dictionary, and adds them to
    /// <paramref name="images"/> as raster images.
    /// </summary>
    public static T Into<T>(this IDictionary<string, RasterImage> images, Func<IDictionary<string, Godot.Image>, T> export)
    {
        var added = new Dictionary<string, Godot.Image>(StringComparer.Ordinal);
        var result = export(added);
        foreach (var (name, image) in added) images[name] = image.ToRaster();
        return result;
    }
}
