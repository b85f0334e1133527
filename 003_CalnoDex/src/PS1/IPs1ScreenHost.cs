namespace CalnoDex.PS1;

/// <summary>
/// A host plane that shows a software PS1 frame. The frame comes as <c>levels</c> pages of
/// width x height RGBA bytes holding 5-bit channels: one page over a black screen, or 32 pages,
/// one for each 5-bit level of what lies behind, which the host picks from per pixel.
/// </summary>
public interface IPs1ScreenHost
{
    bool Visible { get; set; }

    /// <summary>Shows the frame until the next one.</summary>
    void Present(int width, int height, int levels, byte[] pixels);

    /// <summary>Drops the frame shown.</summary>
    void Clear();
}
