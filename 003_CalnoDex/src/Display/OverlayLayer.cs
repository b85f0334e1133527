using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using CalnoDex.Imaging;

namespace CalnoDex.Display;

/// <summary>
/// One named 2D draw list for an <see cref="IScreenOverlay"/>, in a virtual resolution
/// (<see cref="VirtualWidth"/> x <see cref="VirtualHeight"/>, pixels <see cref="PixelAspect"/> wide
/// for each unit tall). Callers clear it and fill it in painter's order each frame; each item carries
/// the pin in force when it was added. The host reads <see cref="Items"/>.
/// </summary>
public sealed class OverlayLayer
{
    private readonly List<OverlayItem> _items = [];

    public float VirtualWidth { get; set; } = 320f;
    public float VirtualHeight { get; set; } = 240f;
    public float PixelAspect { get; set; } = 1f;

    /// <summary>Draw order among the layers of one overlay; lower draws first.</summary>
    public int Order { get; set; }

    /// <summary>The anchor the next items are placed by.</summary>
    public OverlayPin CurrentPin { get; private set; } = OverlayPin.Screen;

    /// <summary>The items in the order they were added.</summary>
    public IReadOnlyList<OverlayItem> Items => _items;

    /// <summary>Empties the list and goes back to the <see cref="OverlayPin.Screen"/> pin.</summary>
    public void Clear()
    {
        _items.Clear();
        CurrentPin = OverlayPin.Screen;
    }

    /// <summary>Places the items added after this by <paramref name="pin"/>.</summary>
    public void Pin(OverlayPin pin) => CurrentPin = pin;

    /// <summary>
    /// Draws the source rectangle of the named atlas into the destination rectangle, scaled to fit.
    /// A tint multiplies the texels (channels above 1 brighten); none leaves them as they are.
    /// </summary>
    public void Sprite(string atlas, float sourceX, float sourceY, float sourceWidth, float sourceHeight,
        float x, float y, float width, float height, Vector4? tint = null, OverlayBlend blend = OverlayBlend.Normal)
        => _items.Add(new OverlaySprite(CurrentPin, blend, atlas, sourceX, sourceY, sourceWidth, sourceHeight,
            x, y, width, height, tint ?? Vector4.One));

    /// <summary>Fills a rectangle with one colour.</summary>
    public void Rect(float x, float y, float width, float height, Rgba32 colour, OverlayBlend blend = OverlayBlend.Normal)
        => _items.Add(new OverlayRect(CurrentPin, blend, x, y, width, height, colour));

    /// <summary>Fills a rectangle running from <paramref name="from"/> to <paramref name="to"/>, left to right, or top to bottom when <paramref name="vertical"/>.</summary>
    public void Gradient(float x, float y, float width, float height, Rgba32 from, Rgba32 to, bool vertical = false,
        OverlayBlend blend = OverlayBlend.Normal)
        => _items.Add(new OverlayGradient(CurrentPin, blend, x, y, width, height, from, to, vertical));

    /// <summary>
    /// A line through the points, <paramref name="width"/> wide, each point with its own colour
    /// (the last colour repeats for points beyond the colours given).
    /// </summary>
    public void Polyline(IReadOnlyList<Vector2> points, IReadOnlyList<Rgba32> colours, float width = 1f)
    {
        if (points.Count < 2) return;
        var own = points.ToArray();
        var shades = new Rgba32[own.Length];
        for (int i = 0; i < shades.Length; i++)
            shades[i] = colours.Count == 0 ? default : colours[Math.Min(i, colours.Count - 1)];
        _items.Add(new OverlayPolyline(CurrentPin, OverlayBlend.Normal, own, shades, width));
    }

    /// <summary>Fills the convex polygon through the points with one colour.</summary>
    public void Polygon(IReadOnlyList<Vector2> points, Rgba32 colour)
    {
        if (points.Count < 3) return;
        _items.Add(new OverlayPolygon(CurrentPin, OverlayBlend.Normal, points.ToArray(), colour));
    }

    /// <summary>
    /// Writes <paramref name="text"/> in the named font, <paramref name="size"/> tall, its baseline at
    /// <paramref name="baselineY"/>; <paramref name="x"/> is its left end, right end or middle.
    /// </summary>
    public void Text(string font, string text, float x, float baselineY, float size, Rgba32 colour,
        bool rightAlign = false, bool centred = false)
    {
        if (string.IsNullOrEmpty(text)) return;
        var align = centred ? OverlayTextAlign.Centre : rightAlign ? OverlayTextAlign.Right : OverlayTextAlign.Left;
        _items.Add(new OverlayText(CurrentPin, OverlayBlend.Normal, font, text, x, baselineY, size, colour, align));
    }

    /// <summary>
    /// Maps the atlas onto a quad: four corners and their texture coordinates (0..1), in the order
    /// top-left, top-right, bottom-left, bottom-right.
    /// </summary>
    public void TexturedQuad(string atlas, IReadOnlyList<Vector2> corners, IReadOnlyList<Vector2> uvs, Vector4? tint = null)
    {
        if (corners.Count != 4 || uvs.Count != 4)
            throw new ArgumentException("A textured quad takes four corners and four texture coordinates.");
        _items.Add(new OverlayTexturedQuad(CurrentPin, OverlayBlend.Normal, atlas, corners.ToArray(), uvs.ToArray(), tint ?? Vector4.One));
    }
}

/// <summary>One item of an <see cref="OverlayLayer"/>, with the pin it was added under.</summary>
public abstract record OverlayItem(OverlayPin Pin, OverlayBlend Blend);

public sealed record OverlaySprite(OverlayPin Pin, OverlayBlend Blend, string Atlas,
    float SourceX, float SourceY, float SourceWidth, float SourceHeight,
    float X, float Y, float Width, float Height, Vector4 Tint) : OverlayItem(Pin, Blend);

public sealed record OverlayRect(OverlayPin Pin, OverlayBlend Blend, float X, float Y, float Width, float Height,
    Rgba32 Colour) : OverlayItem(Pin, Blend);

public sealed record OverlayGradient(OverlayPin Pin, OverlayBlend Blend, float X, float Y, float Width, float Height,
    Rgba32 From, Rgba32 To, bool Vertical) : OverlayItem(Pin, Blend);

public sealed record OverlayPolyline(OverlayPin Pin, OverlayBlend Blend, Vector2[] Points, Rgba32[] Colours,
    float Width) : OverlayItem(Pin, Blend);

public sealed record OverlayPolygon(OverlayPin Pin, OverlayBlend Blend, Vector2[] Points, Rgba32 Colour)
    : OverlayItem(Pin, Blend);

public enum OverlayTextAlign { Left, Right, Centre }

public sealed record OverlayText(OverlayPin Pin, OverlayBlend Blend, string Font, string Text, float X, float BaselineY,
    float Size, Rgba32 Colour, OverlayTextAlign Align) : OverlayItem(Pin, Blend);

public sealed record OverlayTexturedQuad(OverlayPin Pin, OverlayBlend Blend, string Atlas, Vector2[] Corners,
    Vector2[] Uvs, Vector4 Tint) : OverlayItem(Pin, Blend);
