/*
 * Drives a results screen by handing configuration to a renderer and a state machine, then
 * resetting the state and composing a frame on Open or OpenEnding. Each Step advances the state
 * once. While the state reports true the frame is recomposed; when it reports false the screen is
 * hidden and the "results_prompt" overlay layer is cleared. Without Configure the state keeps
 * empty tables, so Rank yields 15 and the result falls back to (13, 0). The canvas is shared: the
 * renderer draws into it before its buffers are presented.
 */
using System;
using System.Text.Json.Nodes;
using CalnoDex.Display;
using CalnoDex.PS1;

namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// Live results presenter: owns canvas, tables, painter, prompt pass and result sounds,
/// and exposes an Open/Step API the gameplay loop drives.
/// </summary>
public sealed class ResultsPresenter
{
    /// <summary>One results step: two NTSC frames, half the ending's rate.</summary>
    public const double FrameTime = 0.03336666666666666;
    private readonly ResultsRenderer _renderer;
    private readonly IPs1ScreenHost? _screen;
    private readonly IScreenOverlay? _overlay;
    private readonly OverlayLayer   _promptLayer;
    private readonly Action<bool>? _setVisible;
    private HudLetteringLayout?     _lettering;
    private readonly Ps1GpuCanvas   _canvas = new();
    private readonly ResultsState   _state = new();

    /// <summary>
    /// The prompt layer gets a 320-wide virtual space with the given visible line count as its
    /// height. Screen, overlay and visibility callback are optional, and every use of them is
    /// null-guarded.
    /// </summary>
    public ResultsPresenter(IPs1ScreenHost? screen = null, IScreenOverlay? overlay = null, float visibleLines = 224f, float pixelAspect = 1f, Action<bool>? setVisible = null)
    {
        _screen = screen;
        _overlay = overlay;
        _setVisible = setVisible;
        _renderer = new ResultsRenderer(_canvas);
        _promptLayer = new OverlayLayer { VirtualWidth = 320f, VirtualHeight = visibleLines, PixelAspect = pixelAspect };
    }
    /// <summary>
    /// Both sound callbacks are stored on the state, so the state machine fires numeric cue ids
    /// itself during Step.
    /// </summary>
    public Action<int>? Sound { get => _state.Sound; set => _state.Sound = value; }
    public Action<int>? StopSound { get => _state.StopSound; set => _state.StopSound = value; }
    public bool Showing => _state.Showing;
    public (int Icon, int Count) Result => _state.Result;

    public void Configure(byte[] rank, JsonObject? tables, HudLetteringLayout? lettering)
    {
        _renderer.Configure(rank, ResultsArtTables.Load(tables));
        _state.Configure(ResultsTables.Load(tables));
        _lettering = lettering;
        // Configuring hides the screen until the next Open.
        _setVisible?.Invoke(false);
    }

    public long Reckon(int[] kills, int[] attacks, int maxChain, int clears, int timeTrials, long playMinutes, long streak, long other) => _state.Reckon(kills, attacks, maxChain, clears, timeTrials, playMinutes, streak, other);

    public int Rank(long score, int titles) => _state.Rank(score, titles);

    public void Open(int score, int percent, int titles, int strength, int intelligence, int agility)
    {
        _state.Open(score, percent, titles, strength, intelligence, agility);
        _setVisible?.Invoke(true); Compose();
    }

    public void OpenEnding(byte[] picture, int score, int percent, int titles)
    {
        // Ending mode passes zero stats, so ReelIndex resolves to reel 0, because ties count as
        // strength being lowest.
        _renderer.LoadEndingPicture(picture); _state.Open(score, percent, titles, 0, 0, 0, true); _setVisible?.Invoke(true); Compose();
    }

    public bool Step(bool circle)
    {
        // A false step means the state has finished and set Result; only then is the prompt layer
        // removed.
        if (!_state.Step(circle)) { _setVisible?.Invoke(false); _overlay?.ClearLayer("results_prompt"); return false; }
        Compose(); return true;
    }

    /// <summary>
    /// The order matters: the renderer draws into the shared canvas, EndFrame finishes the frame,
    /// and only then are its buffers presented at 320x224. The prompt is built separately into its
    /// own overlay layer.
    /// </summary>
    private void Compose()
    {
        _renderer.Compose(_state);
        _canvas.EndFrame();
        _screen?.Present(320, 224, _canvas.Levels, _canvas.Pixels);
        if (_overlay is not null)
        {
            _renderer.ComposePrompt(_promptLayer, _state, _lettering, "labels");
            _overlay.SetLayer("results_prompt", _promptLayer);
        }
    }
}
