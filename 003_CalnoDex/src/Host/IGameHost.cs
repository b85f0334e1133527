using System.Collections.Generic;
using System.Numerics;
using CalnoDex.Audio;
using CalnoDex.Display;
using CalnoDex.Imaging;
using CalnoDex.Install;
using CalnoDex.PS1;
using CalnoDex.World;

namespace CalnoDex.Host;

/// <summary>
/// The engine as a started game sees it: input, the surfaces it draws on (2D overlays, a PS1 screen,
/// the 3D stage), audio, video, settings, files and logging.
/// </summary>
public interface IGameHost
{
    // Input, by the action names of the game's descriptor.
    bool IsActionPressed(string action);
    bool IsActionJustPressed(string action);
    /// <summary>The axis between two actions: -1 fully <paramref name="negative"/>, +1 fully <paramref name="positive"/>.</summary>
    float GetAxis(string negative, string positive);
    /// <summary>Runs the pad's weak and strong motors for <paramref name="seconds"/>.</summary>
    void SetJoyVibration(float weak, float strong, float seconds);

    // Surfaces.
    /// <summary>A new 2D overlay drawn at <paramref name="order"/> (higher over lower) with <paramref name="blend"/>.</summary>
    IScreenOverlay CreateScreenOverlay(string name, int order, OverlayBlend blend = OverlayBlend.Normal);
    /// <summary>A new screen that shows a PS1 framebuffer, drawn at <paramref name="order"/>.</summary>
    IPs1ScreenHost CreatePs1Screen(string name, int order);
    /// <summary>A new 3D stage holding one field presentation.</summary>
    PortableStageMount CreateStageMount(string name, bool visible);
    /// <summary>A new stage that shows a copy of a field actor behind the item menus, drawn at <paramref name="order"/>.</summary>
    IModelPreviewStage CreateModelPreviewStage(string name, int order);
    /// <summary>The window's size in pixels.</summary>
    Vector2 ViewportSize { get; }
    /// <summary>Arranges the host's own planes (video, 3D stage, notice) under the overlays.</summary>
    void SetStageLayout(bool videoVisible, bool stageVisible, bool noticeVisible, bool videoFills, bool stageFills, bool overlaysHidden);
    /// <summary>Shows a line of notice text over everything; "" hides it.</summary>
    void SetNoticeText(string text);
    /// <summary>What the window shows now, or null when the host cannot read it back.</summary>
    RasterImage CaptureViewport();

    // Audio and video.
    IPs1AudioSandbox CreatePs1AudioSandbox();
    IPcmAudioOutput CreatePcmAudioOutput(int sampleRate, float bufferSeconds);
    bool AudioMono { get; set; }
    /// <summary>Plays a PS1 STR movie file full screen.</summary>
    void PlayPs1StrVideo(string path);
    void StopVideo();
    bool VideoPlaying { get; }
    /// <summary>Seconds into the playing video.</summary>
    double VideoPosition { get; }

    // Settings.
    bool SettingsOpen { get; }
    /// <summary>Opens the host's settings, with the game's own toggles added when given.</summary>
    void OpenSettings(IReadOnlyList<PortableToggleOption> options = null);

    // Files and process.
    IAssetBackend AssetBackend { get; }
    /// <summary>The per-user folder the game may write to.</summary>
    string UserDataRoot { get; }
    IReadOnlyList<string> CommandLineArgs { get; }
    void Log(string message);
    void LogError(string message);
    void Quit(int exitCode);
}
