// Stand-in for the program that hosts VagrantApp (Godot, its real host, is not on these machines): the IGameHost
// with the pad read from an InputScript, UserDataRoot and CommandLineArgs from the command line, and every other
// call (settings, vibration, video, notices, log) recorded. Overlays, the PS1 screen, the 3D stage, audio and the
// asset backend are the other stand-ins in this folder; CaptureViewport gives the last presented PS1 canvas.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using CalnoDex.Audio;
using CalnoDex.Display;
using CalnoDex.Host;
using CalnoDex.Imaging;
using CalnoDex.Install;
using CalnoDex.PS1;
using CalnoDex.World;

namespace VagrantHost.StandIns;

public sealed class StandInGameHost : IGameHost, IInstallHost
{
    private readonly InputScript _script;
    private int _frame = -1;

    public StandInGameHost(string userDataRoot, IReadOnlyList<string> commandLineArgs, InputScript? script = null)
    {
        UserDataRoot = userDataRoot;
        CommandLineArgs = commandLineArgs.ToArray();
        _script = script ?? new InputScript();
    }

    /// <summary>Print what the host is told as it is told.</summary>
    public bool Echo { get; init; }

    /// <summary>Log, LogError, notices and the other calls, in order, each as "Kind: text".</summary>
    public List<string> Told { get; } = new();
    public int? QuitCode { get; private set; }
    public List<StandInScreenOverlay> Overlays { get; } = new();
    public List<StandInPs1Screen> Ps1Screens { get; } = new();
    public List<StandInStageMount> Stages { get; } = new();
    public List<StandInModelPreviewStage> PreviewStages { get; } = new();
    public List<StandInAudioSandbox> AudioSandboxes { get; } = new();
    public List<StandInPcmOutput> PcmOutputs { get; } = new();

    /// <summary>
    /// Starts a frame: the live stages step their presentations (commands handed to them are done), and the actions
    /// the script presses at this frame are returned.
    /// </summary>
    public IReadOnlyList<string> BeginFrame(int frame)
    {
        _frame = frame;
        foreach (var stage in Stages.Where(s => !s.Disposed)) stage.Presentation.AdvancePresentation();
        return _script.StartingAt(frame).ToList();
    }

    /// <summary>The screen the player looks at: the last PS1 screen presented that is still visible.</summary>
    public StandInPs1Screen? ShownPs1Screen => Ps1Screens.Where(s => s.Visible && s.Image != null).MaxBy(s => s.Presented);

    private void Tell(string kind, string text)
    {
        Told.Add($"{kind}: {text}");
        if (Echo) (kind == "LogError" ? Console.Error : Console.Out).WriteLine($"[{_frame}] {kind}: {text}");
    }

    // Input.
    public bool IsActionJustPressed(string action) => _script.StartingAt(_frame).Contains(action);
    public bool IsActionPressed(string action) => _script.Held(action, _frame);
    public float GetAxis(string negative, string positive) =>
        (IsActionPressed(positive) ? 1f : 0f) - (IsActionPressed(negative) ? 1f : 0f);

    // Screens.
    public IScreenOverlay CreateScreenOverlay(string name, int order, OverlayBlend blend = OverlayBlend.Normal)
    {
        var overlay = new StandInScreenOverlay(name, order, blend);
        Overlays.Add(overlay);
        return overlay;
    }

    public IPs1ScreenHost CreatePs1Screen(string name, int order)
    {
        var screen = new StandInPs1Screen(name, order);
        Ps1Screens.Add(screen);
        return screen;
    }

    public PortableStageMount CreateStageMount(string name, bool visible)
    {
        var stage = new StandInStageMount(name, visible);
        Stages.Add(stage);
        return stage;
    }

    public IModelPreviewStage CreateModelPreviewStage(string name, int order)
    {
        var stage = new StandInModelPreviewStage();
        PreviewStages.Add(stage);
        return stage;
    }

    public Vector2 ViewportSize { get; set; } = new(1280, 960);

    public void SetStageLayout(bool video, bool stage, bool notice, bool videoFront, bool stageFront, bool overlaysFront) =>
        Tell("SetStageLayout", string.Join(",", video, stage, notice, videoFront, stageFront, overlaysFront));

    public RasterImage? CaptureViewport() => ShownPs1Screen?.Image;

    // Audio: a device with no sound.
    public IPs1AudioSandbox CreatePs1AudioSandbox()
    {
        var sandbox = new StandInAudioSandbox();
        AudioSandboxes.Add(sandbox);
        return sandbox;
    }

    public IPcmAudioOutput CreatePcmAudioOutput(int sampleRate, float bufferSeconds)
    {
        var output = new StandInPcmOutput(sampleRate);
        PcmOutputs.Add(output);
        return output;
    }

    public bool AudioMono { get; set; }

    // Settings, vibration and video, recorded.
    public bool SettingsOpen { get; set; }
    public void OpenSettings(IReadOnlyList<PortableToggleOption>? options = null) =>
        Tell("OpenSettings", string.Join(", ", options?.Select(o => $"{o.Label}={o.Value}") ?? []));
    public void SetJoyVibration(float weak, float strong, float seconds) => Tell("SetJoyVibration", $"{weak},{strong},{seconds}");
    public void PlayPs1StrVideo(string path) { VideoPlaying = true; VideoPosition = 0; Tell("PlayPs1StrVideo", path); }
    public void StopVideo() { VideoPlaying = false; Tell("StopVideo", ""); }
    public bool VideoPlaying { get; set; }
    public double VideoPosition { get; set; }
    public void SetNoticeText(string text) => Tell("Notice", text);

    // Files and the program.
    public IAssetBackend AssetBackend { get; } = new StandInAssetBackend();
    public string UserDataRoot { get; }
    public IReadOnlyList<string> CommandLineArgs { get; }
    public void Log(string message) => Tell("Log", message);
    public void LogError(string message) => Tell("LogError", message);
    public void Quit(int code) { QuitCode ??= code; Tell("Quit", code.ToString()); }
}
