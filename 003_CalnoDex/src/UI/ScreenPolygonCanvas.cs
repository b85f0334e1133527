/*
 * Draws triangles and quads given in a virtual coordinate space, scaled to the control's current
 * size, through canvas items it creates with RenderingServer. Show checks and stores the polygons
 * and asks for a redraw. _Draw then groups consecutive polygons with the same blend mode into
 * runs, gives each run its own child canvas item and material, and fills it. With
 * SamplesVirtualPixels off, each triangle is added as a plain primitive. With it on, each triangle
 * is rasterised onto the integer grid of virtual space into horizontal spans, and each span
 * becomes a quad drawn with a shader that gives every virtual pixel one nearest texel and one
 * colour. _ExitTree frees the run items and the white texture.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace CalnoDex.Ui;

/// <summary>Draws authored polygons through RenderingServer.</summary>
public partial class ScreenPolygonCanvas : Control
{
    /// <summary>
    /// The name of the shader uniform written by _Draw; it has to match the uniform declared in
    /// SamplerCode.
    /// </summary>
    private static readonly StringName PixelScale = "pixel_scale";
    private readonly List<CanvasPolygon> _polygons = [];
    /// <summary>
    /// One canvas item per run, in the order the runs were made, kept across redraws so that they
    /// can be reused.
    /// </summary>
    private readonly List<Rid> _runs = [];
    /// <summary>
    /// Materials are made on first use for each blend mode and then reused; this cache serves the
    /// direct mode and _sampled serves the virtual-pixel mode.
    /// </summary>
    private readonly Dictionary<CanvasItemMaterial.BlendModeEnum, CanvasItemMaterial> _materials = [];
    private readonly Dictionary<CanvasItemMaterial.BlendModeEnum, ShaderMaterial> _sampled = [];
    /// <summary>
    /// A 1×1 white texture used for polygons that have none, so that their vertex colours are drawn
    /// unchanged.
    /// </summary>
    private ImageTexture? _white;
    private bool _samplesVirtualPixels;

    /// <summary>Virtual-space size of the authored polygons.</summary>
    public Vector2 VirtualSize { get; private set; } = new(320, 240);
    public int Count => _polygons.Count;
    public int Runs => _runs.Count;
    public bool SamplesVirtualPixels
    {
        get => _samplesVirtualPixels;
        set
        {
            // A redraw is queued only when the value actually changes, because the change decides
            // which materials and geometry _Draw builds.
            if (_samplesVirtualPixels != value)
            {
                _samplesVirtualPixels = value;
                QueueRedraw();
            }
        }
    }

    public ScreenPolygonCanvas()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.Nearest;
    }

    public Error Show(IReadOnlyList<CanvasPolygon> polygons, Vector2 virtualSize)
    {
        // Sizes that are zero, negative or not finite are refused, because drawing divides by
        // VirtualSize.
        if (!virtualSize.IsFinite() || virtualSize.X <= 0 || virtualSize.Y <= 0)
        {
            return Error.InvalidParameter;
        }
        // All polygons are checked before the stored list is replaced, so an error return keeps
        // the previous polygons and the previous size.
        foreach (CanvasPolygon polygon in polygons)
        {
            if (polygon.Corners is not { Length: 3 or 4 } || polygon.Uv is null ||
                polygon.Uv.Length != polygon.Corners.Length || polygon.Colors is null ||
                polygon.Colors.Length != polygon.Corners.Length ||
                polygon.Blend is not (CanvasItemMaterial.BlendModeEnum.Mix or
                    CanvasItemMaterial.BlendModeEnum.Add or CanvasItemMaterial.BlendModeEnum.Sub))
            {
                return Error.InvalidData;
            }
            for (int index = 0; index < polygon.Corners.Length; index++)
            {
                Color colour = polygon.Colors[index];
                if (!polygon.Corners[index].IsFinite() || !polygon.Uv[index].IsFinite() ||
                    !float.IsFinite(colour.R) || !float.IsFinite(colour.G) ||
                    !float.IsFinite(colour.B) || !float.IsFinite(colour.A))
                {
                    return Error.InvalidData;
                }
            }
        }
        _polygons.Clear();
        _polygons.AddRange(polygons);
        VirtualSize = virtualSize;
        QueueRedraw();
        return Error.Ok;
    }

    /// <summary>
    /// Scales a virtual point by Size / VirtualSize; for example, with Size (640,480) and
    /// VirtualSize (320,240), the point (10,20) becomes (20,40).
    /// </summary>
    public Vector2 ToControl(Vector2 point) => point * Size / VirtualSize;
    public Material MaterialFor(CanvasItemMaterial.BlendModeEnum blend)
    {
        // Which cache is used depends on the current mode, so switching SamplesVirtualPixels picks
        // a different material for the same blend mode.
        if (!_samplesVirtualPixels)
        {
            return _materials.TryGetValue(blend, out CanvasItemMaterial? material)
                ? material
                : _materials[blend] = new CanvasItemMaterial { BlendMode = blend };
        }
        return _sampled.TryGetValue(blend, out ShaderMaterial? material2)
            ? material2
            : _sampled[blend] = new ShaderMaterial
            {
                Shader = new Shader { Code = SamplerCode(blend) }
            };
    }

    /// <summary>
    /// The vertex stage divides the scaled VERTEX by pixel_scale to get back virtual coordinates.
    /// The fragment stage steps from each fragment to the top-left corner of its virtual pixel, so
    /// every fragment in that pixel gets the same UV and colour. The UV is then turned into a texel
    /// index and clamped to the texture's bounds.
    /// </summary>
    private static string SamplerCode(CanvasItemMaterial.BlendModeEnum blend) =>
        "shader_type canvas_item;render_mode " +
        // COLOR is a straight-alpha output, so the shader names the blend
        // mode that matches the polygon's blend explicitly.
        (blend == CanvasItemMaterial.BlendModeEnum.Add ? "blend_add"
        : blend == CanvasItemMaterial.BlendModeEnum.Sub ? "blend_sub" : "blend_mix") + ";" +
        "uniform vec2 pixel_scale=vec2(1.0);" +
        // The sampling unit is a virtual pixel, not a screen pixel. Evaluate
        // the UVs and colours at the virtual pixel corner by correcting them
        // with their screen-space derivatives for every fragment.
        "varying vec2 virtual_position;varying vec4 corner_colour;" +
        "void vertex(){virtual_position=VERTEX/pixel_scale;corner_colour=COLOR;}" +
        "void fragment(){" +
        "vec2 to_corner=floor(virtual_position)-virtual_position;" +
        "vec2 screen=inverse(mat2(dFdx(virtual_position),dFdy(virtual_position)))*to_corner;" +
        "vec2 uv=UV+dFdx(UV)*screen.x+dFdy(UV)*screen.y;" +
        "vec4 colour=corner_colour+dFdx(corner_colour)*screen.x+" +
        "dFdy(corner_colour)*screen.y;" +
        "ivec2 size=textureSize(TEXTURE,0);" +
        // A small bias resolves floating-point error at exact texel
        // boundaries back to the texel that contains the sample.
        "ivec2 texel=clamp(ivec2(floor(uv*vec2(size)+1.0/256.0)),ivec2(0),size-1);" +
        "COLOR=texelFetch(TEXTURE,texel,0)*colour;" +
        "}";

    public override void _Notification(int what)
    {
        // The scale depends on Size, so a resize has to rebuild all the geometry.
        if (what == NotificationResized)
        {
            QueueRedraw();
        }
    }

    public override void _Draw()
    {
        if (_white is null)
        {
            using Image white = Image.CreateEmpty(1, 1, false, Image.Format.Rgba8);
            white.Fill(Colors.White);
            _white = ImageTexture.CreateFromImage(white);
        }
        // The blend starts out as null, so the first polygon always opens run 0. A new run starts
        // whenever the blend differs from the previous polygon's, so Mix, Add, Mix gives three
        // runs even though only two modes are used.
        int run = -1;
        CanvasItemMaterial.BlendModeEnum? blend = null;
        Rid item = default;
        Vector2 scale = Size / VirtualSize;
        foreach (CanvasPolygon polygon in _polygons)
        {
            if (blend != polygon.Blend)
            {
                blend = polygon.Blend;
                run++;
                if (run == _runs.Count)
                {
                    Rid created = RenderingServer.CanvasItemCreate();
                    RenderingServer.CanvasItemSetParent(created, GetCanvasItem());
                    // The draw index follows the order in which items are created, so later runs
                    // are drawn over earlier ones and the polygons keep their order.
                    RenderingServer.CanvasItemSetDrawIndex(created, _runs.Count);
                    RenderingServer.CanvasItemSetDefaultTextureFilter(created,
                        RenderingServer.CanvasItemTextureFilter.Nearest);
                    _runs.Add(created);
                }
                item = _runs[run];
                // A reused item is cleared before it is refilled, so geometry from the previous
                // draw does not build up.
                RenderingServer.CanvasItemClear(item);
                Material material = MaterialFor(polygon.Blend);
                if (material is ShaderMaterial sampled)
                {
                    // Polygons with the same blend mode share one cached ShaderMaterial, so the
                    // current scale is written to it each time a run starts.
                    sampled.SetShaderParameter(PixelScale, scale);
                }
                RenderingServer.CanvasItemSetMaterial(
                    item, material.GetRid());
            }
            Rid texture = (polygon.Texture ?? _white).GetRid();
            Vector2[] corners = polygon.Corners;
            if (_samplesVirtualPixels)
            {
                // A quad is split into the triangles (0,1,2) and (1,3,2), so corners 0 and 1 lie
                // along one side and 2 and 3 along the opposite side; the direct branch below
                // splits quads the same way.
                Covered(item, polygon, 0, 1, 2, scale, texture);
                if (corners.Length == 4)
                {
                    Covered(item, polygon, 1, 3, 2, scale, texture);
                }
            }
            else if (corners.Length == 4)
            {
                RenderingServer.CanvasItemAddPrimitive(item,
                    [corners[0] * scale, corners[1] * scale, corners[2] * scale],
                    [polygon.Colors[0], polygon.Colors[1], polygon.Colors[2]],
                    [polygon.Uv![0], polygon.Uv[1], polygon.Uv[2]], texture);
                RenderingServer.CanvasItemAddPrimitive(item,
                    [corners[1] * scale, corners[3] * scale, corners[2] * scale],
                    [polygon.Colors[1], polygon.Colors[3], polygon.Colors[2]],
                    [polygon.Uv![1], polygon.Uv[3], polygon.Uv[2]], texture);
            }
            else
            {
                RenderingServer.CanvasItemAddPrimitive(item,
                    new[] { corners[0] * scale, corners[1] * scale, corners[2] * scale },
                    polygon.Colors, polygon.Uv!, texture);
            }
        }
        // Runs left over from an earlier, longer draw are cleared but kept for later reuse. When
        // there are no polygons, run stays at -1 and every item is cleared.
        for (int index = run + 1; index < _runs.Count; index++)
        {
            RenderingServer.CanvasItemClear(_runs[index]);
        }
    }

    private static void Covered(Rid item, in CanvasPolygon p, int a, int b, int c,
        Vector2 scale, Rid texture)
    {
        // A degenerate triangle gives no spans, because Covers rejects zero area, so the early
        // return also avoids dividing by a zero area below.
        List<(int Y, int X0, int X1)> spans = Spans(
            p.Corners![a], p.Corners[b], p.Corners[c]);
        if (spans.Count == 0)
        {
            return;
        }
        Vector2[] points = new Vector2[spans.Count * 4];
        Color[] colours = new Color[points.Length];
        Vector2[] uvs = new Vector2[points.Length];
        int[] indices = new int[spans.Count * 6];
        Vector2 p0 = p.Corners[a], p1 = p.Corners[b], p2 = p.Corners[c];
        double area = (double)(p1.X - p0.X) * (double)(p2.Y - p0.Y) -
            (double)(p2.X - p0.X) * (double)(p1.Y - p0.Y);
        for (int span = 0; span < spans.Count; span++)
        {
            (int y, int x0, int x1) = spans[span];
            // Each span is covered by one quad in virtual space from (x0,y) to (x1+1,y+1); for
            // example, span (y=2, x0=1, x1=3) at scale 2 gives the corners (2,4), (8,4), (2,6) and
            // (8,6).
            Vector2[] centres =
            [
                new(x0, y), new(x1 + 1, y), new(x0, y + 1), new(x1 + 1, y + 1)
            ];
            for (int corner = 0; corner < 4; corner++)
            {
                double x = centres[corner].X, z = centres[corner].Y;
                // w1, w2 and w0 are the barycentric weights of corners a, b and c. Quad corners
                // can lie outside the triangle, so the weights can fall outside 0..1 and the
                // values are extrapolated linearly, which lets the shader's derivative step
                // recover the value at each pixel corner.
                double w1 = ((p2.X - p1.X) * (z - p1.Y) -
                    (p2.Y - p1.Y) * (x - p1.X)) / area;
                double w2 = ((p0.X - p2.X) * (z - p2.Y) -
                    (p0.Y - p2.Y) * (x - p2.X)) / area;
                double w0 = 1 - w1 - w2;
                points[span * 4 + corner] = centres[corner] * scale;
                uvs[span * 4 + corner] = new Vector2(
                    (float)(w1 * p.Uv![a].X + w2 * p.Uv[b].X + w0 * p.Uv[c].X),
                    (float)(w1 * p.Uv[a].Y + w2 * p.Uv[b].Y + w0 * p.Uv[c].Y));
                Color ca = p.Colors![a], cb = p.Colors[b], cc = p.Colors[c];
                colours[span * 4 + corner] = new Color(
                    (float)(w1 * ca.R + w2 * cb.R + w0 * cc.R),
                    (float)(w1 * ca.G + w2 * cb.G + w0 * cc.G),
                    (float)(w1 * ca.B + w2 * cb.B + w0 * cc.B),
                    (float)(w1 * ca.A + w2 * cb.A + w0 * cc.A));
            }
            // The index pattern matches the quad split in _Draw; span 1 uses o = 4, which gives
            // the indices 4,5,6 and 5,7,6.
            int o = span * 4;
            indices[span * 6] = o;
            indices[span * 6 + 1] = o + 1;
            indices[span * 6 + 2] = o + 2;
            indices[span * 6 + 3] = o + 1;
            indices[span * 6 + 4] = o + 3;
            indices[span * 6 + 5] = o + 2;
        }
        RenderingServer.CanvasItemAddTriangleArray(item, indices,
            points, colours, uvs, null, null, texture);
    }

    public static bool Covers(Vector2 p0, Vector2 p1, Vector2 p2, int x, int y)
    {
        double area = (double)(p1.X - p0.X) * (double)(p2.Y - p0.Y) -
            (double)(p2.X - p0.X) * (double)(p1.Y - p0.Y);
        if (area == 0)
        {
            return false;
        }
        // Multiplying by the sign of the area makes the inside of the triangle positive for either
        // winding, so clockwise and counter-clockwise corner orders cover the same points.
        int sign = area > 0 ? 1 : -1;
        double Edge(Vector2 from, Vector2 to) =>
            sign * ((double)(to.X - from.X) * (double)(y - from.Y) -
                (double)(to.Y - from.Y) * (double)(x - from.X));
        // Half-open rasterisation rule: a boundary pixel belongs to exactly
        // one side.
        bool TopLeft(Vector2 from, Vector2 to)
        {
            double dy = (to.Y - from.Y) * sign, dx = (to.X - from.X) * sign;
            return dy < 0 || (dy == 0 && dx > 0);
        }
        double f12 = Edge(p1, p2), f20 = Edge(p2, p0), f01 = Edge(p0, p1);
        // A point on an edge counts only for a top or left edge, so a point on the diagonal shared
        // by a quad's two triangles is covered once, and Add or Sub blending does not apply to it
        // twice.
        return (f12 > 0 || (f12 == 0 && TopLeft(p1, p2))) &&
            (f20 > 0 || (f20 == 0 && TopLeft(p2, p0))) &&
            (f01 > 0 || (f01 == 0 && TopLeft(p0, p1)));
    }

    public static List<(int Y, int X0, int X1)> Spans(Vector2 p0, Vector2 p1, Vector2 p2)
    {
        List<(int Y, int X0, int X1)> spans = [];
        // The bounds are the integer points inside the triangle's bounding box; for example, Y
        // values running from 0.5 to 2.2 give rows 1 and 2.
        int y0 = (int)Math.Ceiling(Math.Min(p0.Y, Math.Min(p1.Y, p2.Y)));
        int y1 = (int)Math.Floor(Math.Max(p0.Y, Math.Max(p1.Y, p2.Y)));
        int x0 = (int)Math.Ceiling(Math.Min(p0.X, Math.Min(p1.X, p2.X)));
        int x1 = (int)Math.Floor(Math.Max(p0.X, Math.Max(p1.X, p2.X)));
        for (int y = y0; y <= y1; y++)
        {
            // int.MinValue means that no span is open. The scan runs one column past x1 so that a
            // span reaching the right edge of the box is still closed and recorded.
            int start = int.MinValue;
            for (int x = x0; x <= x1 + 1; x++)
            {
                bool on = x <= x1 && Covers(p0, p1, p2, x, y);
                if (on && start == int.MinValue)
                {
                    start = x;
                }
                else if (!on && start != int.MinValue)
                {
                    spans.Add((y, start, x - 1));
                    start = int.MinValue;
                }
            }
        }
        return spans;
    }

    public override void _ExitTree()
    {
        // The list is cleared after the items are freed, so if the control enters a tree again,
        // _Draw creates new items instead of using freed ones.
        foreach (Rid rid in _runs)
        {
            RenderingServer.FreeRid(rid);
        }
        _runs.Clear();
        _white?.Dispose();
        _white = null;
    }
}
