using CalnoDex.Imaging;

namespace CalnoDex.Display;

/// <summary>
/// A 2D overlay the host draws over the game, at a fixed order and blend. It holds named layers;
/// a layer set again replaces the one of that name, and sprites name atlases registered here.
/// </summary>
public interface IScreenOverlay
{
    /// <summary>Shows <paramref name="layer"/> under <paramref name="id"/>, replacing a layer of that name.</summary>
    void SetLayer(string id, OverlayLayer layer);

    /// <summary>Removes the named layer; a name not shown is ignored.</summary>
    void ClearLayer(string id);

    /// <summary>Registers (or replaces) the image that sprites and textured quads name as <paramref name="id"/>.</summary>
    void RegisterAtlas(string id, RasterImage image);
}
