// Stand-ins for the host's 2D planes: IScreenOverlay (a Godot CanvasLayer the host draws layers on) keeps the atlases
// and the layers it is handed, by name, so a run or a test can read their texts and sprites; IPs1ScreenHost (the
// plane that shows a software PS1 frame) keeps the last presented frame as a RasterImage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalnoDex.Display;
using CalnoDex.Imaging;
using CalnoDex.PS1;

namespace VagrantHost.StandIns;

public sealed class StandInScreenOverlay(string name, int order, OverlayBlend blend) : IScreenOverlay
{
    public string Name { get; } = name;
    public int Order { get; } = order;
    public OverlayBlend Blend { get; } = blend;
    public Dictionary<string, OverlayLayer> Layers { get; } = new();
    public Dictionary<string, RasterImage> Atlases { get; } = new();

    public void SetLayer(string id, OverlayLayer layer) => Layers[id] = layer;
    public void ClearLayer(string id) => Layers.Remove(id);
    public void RegisterAtlas(string id, RasterImage image) => Atlases[id] = image;

    /// <summary>The texts the shown layers draw.</summary>
    public IEnumerable<string> Texts => Layers.Values.SelectMany(l => l.Items).OfType<OverlayText>().Select(t => t.Text);
}

public sealed class StandInPs1Screen(string name, int order) : IPs1ScreenHost
{
    private static int _presents;

    public string Name { get; } = name;
    public int Order { get; } = order;
    public bool Visible { get; set; } = true;
    /// <summary>The last frame, its 5-bit channels widened, as it shows over a black screen.</summary>
    public RasterImage? Image { get; private set; }
    /// <summary>When it was presented, counted over all screens.</summary>
    public int Presented { get; private set; }
    public int Presents { get; private set; }

    public void Present(int width, int height, int levels, byte[] pixels)
    {
        var image = new RasterImage(width, height);
        for (int i = 0; i < width * height * 4; i++)
            image.Pixels[i] = i % 4 == 3 ? (byte)255 : (byte)(pixels[i] * 255 / 31);
        Image = image;
        Presents++;
        Presented = ++_presents;
    }

    public void Clear() => Image = null;
}
