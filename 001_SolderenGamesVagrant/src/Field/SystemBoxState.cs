using System;
using System.Linq;
using CalnoDex.Display;
using CalnoDex.Imaging;
using static Solderen.Games.Vagrant.Installation.DialogueConversion;

namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// The system box's state: the message box at the bottom of a 320x240
/// canvas, its dark band, its optional header frame and its text lines.
/// </summary>
public sealed class SystemBoxState
{
    /// <summary>The left margin of uncentred text.</summary>
    public const int Left = 16;

    /// <summary>The box text columns per line.</summary>
    public const int Columns = 24;

    /// <summary>
    /// The text cell height: a line's baseline sits this far below its top.
    /// </summary>
    public const int Cell = 12;

    /// <summary>Line spacing in canvas pixels.</summary>
    public const int LineHeight = 13;

    /// <summary>
    /// Indexed by Header. Entry 0 is empty so a header of 0 draws no frame; the other entries are
    /// source X, Y, width and height in the atlas.
    /// </summary>
    private static readonly SystemBoxHeaderRect[] HeaderRects =
    [
        default,

        // Page 'Defense', anointment 'Holy Water' and the options' 'Save'
        // menu (the atlas's standalone textures).
        new(64, 145, 33, 7),
        new(93, 151, 52, 7),
        new(64, 153, 27, 7),
    ];

    /// <summary>The visible display lines, 3 by default.</summary>
    public int Lines { get; set; } = 3;

    /// <summary>
    /// The one-line pages' header frame (zero none), per
    /// <see cref="HeaderRects"/>: 'Defense', the anointment menu's 'Holy
    /// Water' and the options' 'Save' heading their page.
    /// </summary>
    public int Header { get; set; }

    private string[] _lines = [];

    /// <summary>The visible lines.</summary>
    public string[] TextLines => _lines;

    /// <summary>Whether there is anything to print.</summary>
    public bool HasText => _lines.Length != 0;

    /// <summary>Opens the box: the visible line count, the header frame, and
    /// the text position.
    /// </summary>
    /// <remarks>
    /// Lines are clamped to 1..4; a header outside 0..3 becomes none. Text is
    /// centred by default, otherwise it starts at the left margin.
    /// </remarks>
    public void Open(int lines, int header, bool centred = true)
    {
        Centred = centred;
        // At 4 lines the box top is 242 - 52 = 190.
        Lines = Math.Clamp(lines, 1, 4);
        Header = header is >= 0 and <= 3 ? header : 0;
    }

    /// <summary>The text, lines separated by <c>'\n'</c>; an
    /// empty value wipes the box.
    /// </summary>
    public string Text
    {
        get => string.Join('\n', _lines);
        set => SetText(value);
    }

    /// <summary>
    /// Sets the text and reports whether anything changed.
    /// </summary>
    /// <remarks>
    /// Callers may assign every frame; callers only re-present what
    /// changed.
    /// </remarks>
    public bool SetText(string value)
    {
        // String.Split on an empty string would give one empty line, so it is mapped to no lines
        // to keep HasText false.
        var lines = value.Length == 0 ? Array.Empty<string>() : value.Split('\n');
        // Compares content rather than arrays, so assigning the same text every frame reports no
        // change.
        if (string.Join('\n', lines) == string.Join('\n', _lines))
        {
            return false;
        }

        _lines = lines;
        return true;
    }

    /// <summary>Whether the visible text is centred on <see cref="CentreX"/>,
    /// else it starts at the left margin.
    /// </summary>
    public bool Centred { get; private set; } = true;

    /// <summary>A visible line's left x: the measured width centred and
    /// floored, else the left margin.
    /// </summary>
    public float LineX(float measuredWidth)
    {
        // For example, a measured width of 101 gives floor(160 - 50.5) = 109.
        return Centred
            ? MathF.Floor(CentreX - (measuredWidth / 2f))
            : Left;
    }

    /// <summary>The box centre x: (16+304)/2 = 160.</summary>
    public float CentreX => 160f;

    /// <summary>The visible box's top: the bottom edge is fixed and the box
    /// grows upward by <see cref="LineHeight"/> per line
    /// (1-3 lines: 229, 216, 203).
    /// </summary>
    public int BoxTop => 242 - (LineHeight * Lines);

    /// <summary>The dark band's top, three pixels above the box.</summary>
    public int BandTop => BoxTop - 3;

    /// <summary>A line's baseline: the text top, <see cref="LineHeight"/>
    /// per line, plus <see cref="Cell"/>.
    /// </summary>
    public int LineBaselineY(int lineIndex) => this.TextTop + (LineHeight * lineIndex) + Cell;

    /// <summary>A line's text top: the box top, 7 lower for a single line
    /// under a header frame.
    /// </summary>
    public int TextTop => this.BoxTop + (this.Header != 0 && this._lines.Length == 1 ? 7 : 0);

    /// <summary>The header frame inside the <c>labels</c> atlas per
    /// <see cref="Header"/>.
    /// </summary>
    public SystemBoxHeaderRect HeaderRect =>
        this.Header > 0 && this.Header <= 3 ? HeaderRects[this.Header] : default;

    /// <summary>
    /// Composes the box into the layer: the fading and solid dark band, the
    /// header frame, and the text lines, or nothing when there is no text.
    /// </summary>
    public void Compose(OverlayLayer layer, string labelsAtlasId, string fontId, FontSheet? fontSheet = null)
    {
        // Cleared first, so empty text leaves an empty layer instead of the previous box.
        layer.Clear();
        if (!HasText)
        {
            return;
        }

        var boxTop = BoxTop;
        var bandTop = BandTop;
        layer.Pin(OverlayPin.Stretch);
        for (var fade = 1; fade < 4; fade++)
        {
            // The three rows above the band get alphas 191, 128 and 64, growing fainter upward.
            var alpha = (byte)MathF.Round((1f - (fade * 0.25f)) * 255f);
            layer.Rect(0f, bandTop - fade, 320f, 1f, new Rgba32(0, 0, 0, alpha), OverlayBlend.Normal);
        }

        // This runs 8 pixels past the 240 canvas bottom. For example, a band top of 200 gives 48
        // rows.
        layer.Rect(0f, bandTop, 320f, 240 - bandTop + 8, new Rgba32(0, 0, 0, 255), OverlayBlend.Normal);

        if (Header != 0)
        {
            layer.Pin(OverlayPin.Left);
            var rect = HeaderRect;
            // The header sits at x 10, 9 pixels above the box top.
            layer.Sprite(labelsAtlasId, rect.X, rect.Y, rect.Width, rect.Height, 10f, boxTop - 9, rect.Width, rect.Height, null, OverlayBlend.Normal);
        }

        layer.Pin(OverlayPin.Center);
        for (var i = 0; i < _lines.Length; i++)
        {
            var x = Centred ? CentreX : Left;
            if (fontSheet is not null)
            {
                // The font sheet path positions each line by its text top less 2, while the
                // overlay text path below uses the baseline. A centred line starts at LineX,
                // floored, so an odd width never lands on a half pixel.
                fontSheet.Draw(layer, fontId, _lines[i], LineX(fontSheet.Measure(_lines[i])), TextTop - 2 + (LineHeight * i), null, false, false, 1f);
            }
            else
            {
                layer.Text(fontId, _lines[i], x, LineBaselineY(i), 12f, new Rgba32(255, 255, 255, 255), false, Centred);
            }
        }
    }
}
