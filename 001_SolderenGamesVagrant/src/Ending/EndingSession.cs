/*
 * Runs EndingPlayer at a fixed step: elapsed time accumulates, and each whole FrameTime runs one
 * Step, ends the canvas frame and presents a 320x224 image. A Start press is kept until a step
 * uses it, and Advance returns true only on the call in which the credits finish.
 */
using System;
using CalnoDex.Display;
using CalnoDex.PS1;

namespace Solderen.Games.Vagrant.Ending;

public sealed class EndingSession(Ps1GpuCanvas canvas, IPs1ScreenHost screen, Action<string>? warn = null)
{
    private readonly Ps1GpuCanvas _canvas = canvas;
    private readonly IPs1ScreenHost _screen = screen;
    private readonly EndingPlayer _player = new(canvas, warn);
    private double _time;
    private bool _start;

    public int Frames => _player.Frames;
    public bool CreditsFinished { get; private set; }

    public void Load(byte[] program, byte[] executable, Func<int, byte[]> illustration)
        => _player.Load(program, executable, illustration);

    public bool Advance(double delta, bool startPressed)
    {
        if (CreditsFinished) return false;
        _start |= startPressed;
        _time += delta;
        // Leftover time carries over: a delta of 0.05 runs 2 steps and keeps about 0.0166 seconds.
        while (_time >= EndingPlayer.FrameTime && !CreditsFinished)
        {
            _time -= EndingPlayer.FrameTime;
            var done = _player.Step(_start);
            _canvas.EndFrame();
            _screen.Present(320, 224, _canvas.Levels, _canvas.Pixels);
            _start = false;
            if (!done) continue;
            CreditsFinished = true;
            return true;
        }
        return false;
    }
}
