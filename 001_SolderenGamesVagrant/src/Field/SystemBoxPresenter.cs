using System;
using CalnoDex.Display;
using CalnoDex.Imaging;
using static Solderen.Games.Vagrant.Installation.DialogueConversion;

namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// The system box presenter: composes the box's state into an overlay layer
/// and hands it to the screen overlay.
/// </summary>
/// <remarks>
/// Rendered for a 320-wide canvas by the overlay's virtual size and pixel
/// aspect.
/// </remarks>
public sealed class SystemBoxPresenter
{
    private readonly IScreenOverlay _overlay;
    private readonly OverlayLayer _layer;
    private readonly Action? _bringToFront;
    private readonly FontSheet? _fontSheet;
    private readonly SystemBoxState _state = new();

    /// <summary>Creates an instance using the supplied fonts.</summary>
    /// <param name="overlay">The screen overlay the layer goes to.</param>
    /// <param name="visibleLines">The layer's virtual height.</param>
    /// <param name="pixelAspect">The layer's pixel aspect.</param>
    /// <param name="bringToFront">Keeps the box above the scene whenever new
    /// text appears.</param>
    /// <param name="fontSheet">A font sheet to draw the text with; when
    /// absent the overlay's own text is used.</param>
    public SystemBoxPresenter(
        IScreenOverlay overlay,
        float visibleLines,
        float pixelAspect,
        Action? bringToFront = null,
        FontSheet? fontSheet = null)
    {
        _overlay = overlay;
        // The width is fixed at 320 to match the state's canvas coordinates.
        _layer = new OverlayLayer { VirtualWidth = 320f, VirtualHeight = visibleLines, PixelAspect = pixelAspect };
        _bringToFront = bringToFront;
        _fontSheet = fontSheet;
    }

    /// <summary>The visible lines; see <see cref="SystemBoxState.Lines"/>.</summary>
    public int Lines
    {
        get => _state.Lines;
        set
        {
            // Each setter redraws at once, since the state does not report its own changes.
            _state.Lines = value;
            Redraw();
        }
    }

    /// <summary>The one-line pages' header frame; see
    /// <see cref="SystemBoxState.Header"/>.
    /// </summary>
    public int Header
    {
        get => _state.Header;
        set
        {
            _state.Header = value;
            Redraw();
        }
    }

    /// <summary>Whether the text is centred; see <see cref="SystemBoxState.Centred"/>.</summary>
    public bool Centred => _state.Centred;

    /// <summary>Opens the presenter; see <see cref="SystemBoxState.Open"/>.</summary>
    public void Open(int lines, int header, bool centred = true)
    {
        _state.Open(lines, header, centred);
        Redraw();
    }

    /// <summary>
    /// The shown text (<c>'\n'</c> newlines); see <see cref="SystemBoxState.Text"/>.
    /// </summary>
    public string Text
    {
        get => _state.Text;
        set
        {
            // Unchanged text neither redraws nor raises the box, so callers can assign every
            // frame.
            if (!_state.SetText(value))
            {
                return;
            }

            // Only non-empty text raises the box; clearing still redraws, which leaves an empty
            // layer.
            if (_state.HasText)
            {
                _bringToFront?.Invoke();
            }

            Redraw();
        }
    }

    /// <summary>
    /// Composes the box and hands the overlay the layer, or wipes it when
    /// nothing is printed.
    /// </summary>
    public void Redraw()
    {
        // The same layer object is handed over under one key each time. The font id depends on
        // whether a font sheet was supplied.
        _state.Compose(_layer, "labels", _fontSheet is null ? "system" : "system_font", _fontSheet);
        _overlay.SetLayer("system_box", _layer);
    }
}
