/*
 * Runs the ending and then the results screen, and hands the outcome to a callback. The
 * constructor loads the ending files into an EndingSession and starts the music. Process steps
 * that session until it reports completion, then Conclude stops the music and builds a
 * ResultsPresenter from the score, rank and map percentage. After that, Process steps the results
 * at their own fixed rate until they close, then calls onFinished with the clear-save data.
 */
using System;
using System.Text.Json.Nodes;
using CalnoDex.Display;
using CalnoDex.PS1;
using Solderen.Games.Vagrant.Field;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Ending;

public sealed class VagrantEndingController : IDisposable
{
    private const float VisibleLines = 224f;
    private const float PixelAspect = 0.8715452f;

    private readonly IPs1ScreenHost _screenHost;
    private readonly IScreenOverlay _overlay;
    private readonly FieldContent _content;
    private readonly Action _stopMusic;
    private readonly Func<bool> _musicPlaying;
    private readonly Func<bool> _startEdge;
    private readonly Func<bool>? _anyButtonEdge;
    private readonly Func<ResultsPresenter, long> _score;
    private readonly int _mapPercent;

    private readonly int _titles;
    private readonly Func<JsonObject?> _clearSave;
    private readonly Action<int> _sound;
    private readonly Action<JsonObject?> _onFinished;
    private readonly Ps1GpuCanvas _canvas = new();
    private readonly EndingSession _session;
    private double _resultsTime;
    private bool _pressed;
    private bool _prevStart;
    private bool _disposed;

    public bool Finished { get; private set; }
    public bool MusicPlaying => _musicPlaying();

    public int Frames => _session.Frames;

    public bool KeepScene;

    public ResultsPresenter? Results { get; private set; }

    public VagrantEndingController(IPs1ScreenHost screenHost, IScreenOverlay overlay, FieldContent content,
        Action startMusic, Action stopMusic, Func<bool> musicPlaying, Func<bool> startPressed,
        Func<bool> anyButtonJustPressed, Func<ResultsPresenter, long> score, int mapPercent, int titles,
        Func<JsonObject?> clearSave, Action<int> sound, Action<JsonObject?> onFinished, bool startIsLevel = false)
    {
        _screenHost = screenHost;
        _overlay = overlay;
        _content = content;
        _stopMusic = stopMusic;
        _musicPlaying = musicPlaying;
        // With startIsLevel, the held state is turned into a rising edge, so holding Start counts
        // as one press.
        _startEdge = startIsLevel
            ? (() => { var down = startPressed(); var edge = down && !_prevStart; _prevStart = down; return edge; })
            : startPressed;
        _anyButtonEdge = anyButtonJustPressed;
        _score = score;
        _mapPercent = mapPercent;
        _titles = titles;
        _clearSave = clearSave;
        _sound = sound;
        _onFinished = onFinished;
        _session = new(_canvas, _screenHost);
        // The callback receives numbers from EndingPlayer.Load, so 6 reads ENDING/ILLUST06.BIN.
        _session.Load(content.Read("ENDING/ENDING.PRG"), content.Read("SLUS_010.40"),
            n => content.Read($"ENDING/ILLUST{n:d2}.BIN"));
        startMusic();
    }

    public void Process(double delta)
    {
        if (Finished || _disposed) return;
        if (Results is not null) { StepResults(delta); return; }
        if (_session.Advance(delta, _startEdge())) Conclude();
    }

    public void OnInputAction(string action)
    {
        // Only actions prefixed "ps_" count, and only once the results screen exists.
        if (Results is null || !action.StartsWith("ps_", StringComparison.Ordinal)) return;
        _pressed = true;
    }

    private void Conclude()
    {
        _stopMusic();
        Results = new(_screenHost, _overlay, VisibleLines, PixelAspect) { Sound = _sound };
        Results.Configure(_content.Read("SMALL/END.DIS"),
            _content.Data("ending")?["results"] as JsonObject, null);
        var score = _score?.Invoke(Results) ?? 0;
        // The rank picks the score screen file: rank 3 reads SMALL/ENDSCR03.DIS.
        var rank = Results.Rank(score, _titles);
        Results.OpenEnding(_content.Read($"SMALL/ENDSCR{rank:d2}.DIS"), (int)score, _mapPercent, _titles);
        _resultsTime = 0;
    }

    private void StepResults(double delta)
    {
        if (_anyButtonEdge?.Invoke() == true) _pressed = true;
        _resultsTime += delta;
        while (_resultsTime >= ResultsPresenter.FrameTime && !Finished)
        {
            _resultsTime -= ResultsPresenter.FrameTime;
            // A latched press goes to exactly one results step. The loop stops once Step returns
            // false, and onFinished runs once.
            var press = _pressed;
            _pressed = false;
            if (Results!.Step(press)) continue;
            Finished = true;
            _onFinished(_clearSave?.Invoke());
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing. Music is stopped even if Conclude already stopped it.
        if (_disposed) return;
        _disposed = true;
        _stopMusic();
        _screenHost.Clear();
        _overlay.ClearLayer("results_prompt");
    }
}
