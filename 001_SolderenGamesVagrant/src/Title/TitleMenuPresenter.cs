using System.Numerics;
using CalnoDex.Display;
using CalnoDex.Imaging;

namespace Solderen.Games.Vagrant.Title;

/// <summary>Draws the title menu's glows and word slices into overlay atlases.</summary>
public sealed class TitleMenuPresenter
{
    /// <summary>Top-left of the transparency panel inside the title backdrop.</summary>
    public const float PanelX = 176f;
    /// <summary>See <see cref="PanelX"/>.</summary>
    public const float PanelY = 240f;
    /// <summary>Width of the transparency panel.</summary>
    public const float PanelW = 160f;
    /// <summary>Height of the transparency panel.</summary>
    public const float PanelH = 128f;

    private readonly TitleMenuState _state;
    private readonly IScreenOverlay _glowOverlay;
    private readonly IScreenOverlay _opaqueOverlay;
    private readonly IScreenOverlay _additiveOverlay;
    private readonly IReadOnlyList<RasterImage> _indexPlanes;
    private readonly IReadOnlyList<(float X, float Y, float W, float H)> _glowRects;
    private readonly OverlayLayer _glowLayer = new() { VirtualWidth = 512f, VirtualHeight = 448f, PixelAspect = 1f };
    private readonly OverlayLayer _opaqueLayer = new() { VirtualWidth = 512f, VirtualHeight = 448f, PixelAspect = 1f };
    private readonly OverlayLayer _additiveLayer = new() { VirtualWidth = 512f, VirtualHeight = 448f, PixelAspect = 1f };
    private readonly List<TitleWordSlice> _slices = new(32);
    private readonly int[] _paletteVersions;

    /// <summary>Creates a presenter over the given overlays.</summary>
    public TitleMenuPresenter(TitleMenuState state, IScreenOverlay glowOverlay,
        IScreenOverlay opaqueOverlay, IScreenOverlay additiveOverlay,
        IReadOnlyList<RasterImage> indexPlanes,
        IReadOnlyList<(float X, float Y, float W, float H)> glowRects)
    {
        _state = state;
        _glowOverlay = glowOverlay;
        _opaqueOverlay = opaqueOverlay;
        _additiveOverlay = additiveOverlay;
        _indexPlanes = indexPlanes;
        _glowRects = glowRects;
        // One version slot per menu word, sized from the state's word count.
        _paletteVersions = new int[state.Count];
        // -1 forces each word to be rasterized on the first Redraw, unless that word's
        // PaletteVersion is itself -1.
        Array.Fill(_paletteVersions, -1);
        Redraw();
    }

    /// <summary>
    /// A word's glow at the rectangle (gx, gy, gw, gh), clipped to the transparency panel: the
    /// source offset, the screen rectangle and the intensity; null when none of it shows. The Godot
    /// title menu clips its glows by this rule too.
    /// </summary>
    public static (float SrcX, float SrcY, float X, float Y, float Width, float Height, float Intensity)? ClipGlow(
        bool opened, int glowRow, int glow, float gx, float gy, float gw, float gh)
    {
        // An opened word's glow stays 64 units right of its rectangle; otherwise it slides
        // horizontally with GlowRow.
        float clipX = opened ? gx + 64f : gx + glowRow;
        // The same GlowRow also moves the glow vertically, 16 units above the row.
        float clipY = gy + glowRow - 16f;
        float x0 = MathF.Max(clipX, PanelX);
        float y0 = MathF.Max(clipY, PanelY);
        // The glow is clipped to the transparency panel on every side.
        float x1 = MathF.Min(clipX + gw, PanelX + PanelW);
        float y1 = MathF.Min(clipY + gh, PanelY + PanelH);
        // A glow lying wholly outside the panel yields an empty or inverted rectangle and
        // is skipped.
        if (x1 <= x0 || y1 <= y0) return null;
        // Glow is scaled by the panel height, e.g. a Glow of 64 gives 64 / 128 = 0.5
        // per channel.
        // The source offset keeps the visible part of the glow image aligned after
        // clipping. For example, clipX 150 against PanelX 176 samples from source x
        // 26.
        return (x0 - clipX, y0 - clipY, x0, y0, x1 - x0, y1 - y0, glow / PanelH);
    }

    /// <summary>Rebuilds the layers from the current state.</summary>
    public void Redraw()
    {
        _glowLayer.Clear();
        _opaqueLayer.Clear();
        _additiveLayer.Clear();
        _glowLayer.Pin(OverlayPin.TopLeft);
        _opaqueLayer.Pin(OverlayPin.TopLeft);
        _additiveLayer.Pin(OverlayPin.TopLeft);
        // Words are visited from the last index to the first, so word 0's sprites are added to
        // each layer last.
        for (int w = _state.Count - 1; w >= 0; w--)
        {
            TitleMenuState.Word word = _state[w];
            if (!word.Enabled)
            {
                continue;
            }
            // Words with no matching glow rectangle draw no glow.
            if (word.Glow > 0 && w < _glowRects.Count)
            {
                (float gx, float gy, float gw, float gh) = _glowRects[w];
                if (ClipGlow(word.State == TitleMenuState.Motion.Opened, word.GlowRow, word.Glow, gx, gy, gw, gh) is { } g)
                    _glowLayer.Sprite($"glow_{w}", g.SrcX, g.SrcY, g.Width, g.Height,
                        g.X, g.Y, g.Width, g.Height, new Vector4(g.Intensity, g.Intensity, g.Intensity, 1f),
                        OverlayBlend.Opaque);
            }
            bool hasOpaque = false;
            bool hasAdditive = false;
            _slices.Clear();
            // Opaque and additive slices share one list: the first opaqueCount entries are opaque,
            // and the rest are appended after them.
            _state.CollectWordSlices(w, opaqueLayer: true, _slices);
            if (_slices.Count > 0)
            {
                hasOpaque = true;
            }
            int opaqueCount = _slices.Count;
            _state.CollectWordSlices(w, opaqueLayer: false, _slices);
            if (_slices.Count > opaqueCount)
            {
                hasAdditive = true;
            }
            // A word with no slices of either kind needs no texture and no sprites.
            if (!hasOpaque && !hasAdditive)
            {
                continue;
            }
            // The word is re-rasterized only when its palette version has changed since it was
            // last registered.
            if (_paletteVersions[w] != word.PaletteVersion && w < _indexPlanes.Count)
            {
                RasterImage texture = _state.RasterizeWord(w, _indexPlanes[w]);
                // The same texture is registered in both overlays because both layers sample
                // "word_{w}".
                _opaqueOverlay.RegisterAtlas($"word_{w}", texture);
                _additiveOverlay.RegisterAtlas($"word_{w}", texture);
                _paletteVersions[w] = word.PaletteVersion;
            }
            string id = $"word_{w}";
            for (int i = 0; i < _slices.Count; i++)
            {
                TitleWordSlice slice = _slices[i];
                OverlayLayer target = i < opaqueCount ? _opaqueLayer : _additiveLayer;
                // Each slice is a single row one unit high, copied at its own width.
                target.Sprite(id, slice.SrcX, slice.SrcY, slice.Width, 1f,
                    slice.DestX, slice.DestY, slice.Width, 1f,
                    new Vector4(slice.Scale, slice.Scale, slice.Scale, 1f), OverlayBlend.Opaque);
            }
        }
        // The rebuilt layers replace the ones set by the previous Redraw.
        _glowOverlay.SetLayer("title_glow", _glowLayer);
        _opaqueOverlay.SetLayer("title_opaque", _opaqueLayer);
        _additiveOverlay.SetLayer("title_additive", _additiveLayer);
    }
}
