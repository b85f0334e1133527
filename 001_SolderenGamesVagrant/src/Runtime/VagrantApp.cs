/*
 * Adapts the game to the engine host: the host installs and verifies the disc through this class,
 * then drives it by calling Start followed by per-frame Process and PhysicsProcess. Start picks
 * the title screen, or a field directly when a --zone argument is given. From then on exactly one
 * of the title, field and ending controllers is live, since each switch method disposes the other
 * two before building its own. The controllers call back into StartTitle, LaunchField and
 * StartEnding to move between them. The static PendingClearSave carries an ending's clear save to
 * the next title screen.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CalnoDex.Host;
using CalnoDex.Imaging;
using CalnoDex.Install;
using Solderen.Games.Vagrant.Ending;
using Solderen.Games.Vagrant.Field;
using Solderen.Games.Vagrant.Installation;
using Solderen.Games.Vagrant.Title;

namespace Solderen.Games.Vagrant.Runtime;

/// <summary>Project Vagrant as a uniform game app for the engine host.</summary>
public sealed class VagrantApp : IGameApp
{
    /// <summary>The saves root the launcher sets, when it sets one.</summary>
    public static string? SavesRootOverride;

    /// <summary>
    /// The clear save from the last ending, handed once to the next title screen.
    /// </summary>
    public static JsonObject? PendingClearSave;

    /// <summary>A save waiting to be applied.</summary>
    public static JsonObject? PendingSave;

    /// <summary>Called instead of loading a field when the title starts a demo.</summary>
    public Action<int, int>? OnStartDemo;

    /// <summary>
    /// Null until Start runs; StartTitle, StartEnding and LaunchField return without doing anything
    /// while the host or content is missing.
    /// </summary>
    private IGameHost? _host;
    private FieldContent? _content;
    private string? _installRoot;
    private VagrantTitleController? _title;
    private VagrantFieldController? _field;
    private VagrantEndingController? _ending;
    /// <summary>
    /// A pending screenshot: Process counts _captureFramesLeft down while _capturePath is set, then
    /// writes the viewport image and quits.
    /// </summary>
    private string? _capturePath;
    private int _captureFramesLeft;

    public const string TitleScene = "res://scenes/startup/startup.tscn";
    public const string FieldScene = "res://scenes/field/field.tscn";

    /// <summary>The live title controller, so a launcher can start a demo.</summary>
    public VagrantTitleController? Title => _title;

    /// <summary>The live gameplay controller, for inspection/tests.</summary>
    public VagrantFieldController? Field => _field;

    public VagrantEndingController? Ending => _ending;

    /// <summary>The file extensions of the retail disc's files and streams.</summary>
    private static HashSet<string> BuildRetailExtensions()
    {
        // Container and stream extensions seeded here; the loops below add every extension that
        // occurs in the catalog's file and stream names, with duplicates collapsing in the
        // case-insensitive set.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".xa", ".cue", ".iso", ".chd", ".img",
        };
        foreach (var name in RetailDisc.Catalog.FileDigests.Keys)
            set.Add(Path.GetExtension(name));
        foreach (var name in RetailDisc.Catalog.StreamDigests.Keys)
            set.Add(Path.GetExtension(name));
        return set;
    }

    // --- IGameApp: the uniform host contract (spec 3.0) ----------------------

    public static readonly GameAppDescriptor AppDescriptor = new GameAppDescriptor(
        "Project Vagrant — unofficial Vagrant Story runtime",
        "Vagrant",
        "vagrant-story",
        "This game runs only from your own copy of Vagrant Story (US, SLUS-01040).\nChoose your disc image (BIN or CUE). Its files are checked against the retail disc, and copied to this computer as the disc holds them. Nothing from the disc is included with this game.",
        "*.cue, *.bin ; Disc image",
        "Choose your Vagrant Story disc",
        60,
        "Fullscreen uses the display's native resolution. The fields widen to fill the window; movies and pictures keep their 4:3.",
        new[]
        {
            "ps_up", "ps_down", "ps_left", "ps_right", "ps_circle", "ps_cross", "ps_triangle",
            "ps_square", "ps_l1", "ps_r1", "ps_l2", "ps_r2", "ps_start", "ps_select",
        },
        new[]
        {
            "Up", "Down", "Left", "Right", "○ Circle", "× Cross", "△ Triangle",
            "□ Square", "L1", "R1", "L2", "R2", "Start", "Select",
        },
        "NativePs1AudioSandbox",
        320, 240, 1,
        null,
        new[] { "VideoStreamSTR", "AudioStreamXA" },
        BuildRetailExtensions(),
        new HashSet<string>(RetailDisc.Catalog.FileDigests.Values, StringComparer.OrdinalIgnoreCase));

    /// <inheritdoc />
    public GameAppDescriptor Descriptor => AppDescriptor;

    /// <inheritdoc />
    public bool IsInstalled(string installRoot, string? cliDiscPath, out string failure)
    {
        // Both the install record and the disc folder must exist before the record is even read.
        var install = new RetailInstallation(installRoot);
        if (!File.Exists(install.RecordPath) || !Directory.Exists(install.DiscPath))
        {
            failure = "Vagrant Story has not been installed from your disc yet.";
            return false;
        }

        try
        {
            var record = JsonNode.Parse(File.ReadAllText(install.RecordPath)) as JsonObject;
            // A record that is not a JSON object makes record null, so it fails here as well; a
            // volume that is present but not a string makes GetValue throw, and the catch below
            // reports that exception's message.
            if (record?["volume"]?.GetValue<string>() != "SLUS-01040" || record["sectors"] is not JsonObject)
            {
                failure = "The installation record is incomplete. Install again from your US disc.";
                return false;
            }

            // The record alone is not proof: the disc files must still be there.
            var programPath = Path.Combine(install.DiscPath, "SLUS_010.40");
            if (!File.Exists(programPath))
            {
                failure = "The installed disc files are incomplete. Install again from your US disc.";
                return false;
            }

            failure = "";
            return true;
        }
        catch (Exception exception)
        {
            // Any exception, such as unreadable JSON or an I/O error, becomes the failure text
            // instead of propagating to the host.
            failure = exception.Message;
            return false;
        }
    }

    /// <inheritdoc />
    public string InstallFromDisc(string installRoot, string discPath, IInstallHost host, Action<string> progress)
    {
        try
        {
            var install = new RetailInstallation(installRoot);
            install.Install(discPath, progress);
            progress("Installation complete.");
            return "";
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return exception.Message;
        }
    }

    /// <inheritdoc />
    public void Start(IGameHost host, string installRoot, string? cliDiscPath)
    {
        _host = host;
        _installRoot = installRoot;
        _content = new FieldContent(installRoot, host.AssetBackend, null);

        // Arguments for local tests and screenshots.
        int? zone = null; int map = 0;
        foreach (var arg in host.CommandLineArgs)
        {
            // Arguments are scanned in order, so a later duplicate overrides an earlier one; a
            // value that fails to parse as an integer is ignored.
            if (arg.StartsWith("--zone=", StringComparison.Ordinal) &&
                int.TryParse(arg["--zone=".Length..], out var z))
                zone = z;
            else if (arg.StartsWith("--map=", StringComparison.Ordinal) &&
                     int.TryParse(arg["--map=".Length..], out var m)) map = m;
            else if (arg.StartsWith("--capture=", StringComparison.Ordinal))
            {
                _capturePath = arg["--capture=".Length..];
                // The 90-frame default applies only when no positive count has been set yet. For
                // example, "--capture-frames=30 --capture=a.png" keeps 30, while "--capture=a.png
                // --capture-frames=30" first sets 90 and is then overridden to 30.
                if (_captureFramesLeft <= 0) _captureFramesLeft = 90; // let the scene draw
            }
            else if (arg.StartsWith("--capture-frames=", StringComparison.Ordinal) &&
                     int.TryParse(arg["--capture-frames=".Length..], out var f))
                _captureFramesLeft = f;
        }

        // Without --zone, --map is ignored and the title screen starts.
        if (zone is { } z2) LaunchField(z2, map, save: null, demo: false);
        else StartTitle();
    }

    public void StartTitle()
    {
        if (_host == null || _content == null) return;
        _field?.Dispose(); _field = null;
        _ending?.Dispose(); _ending = null;
        _title?.Dispose();
        // The clear save is taken and cleared in one step, so only the first title screen after an
        // ending receives it.
        var fresh = PendingClearSave; PendingClearSave = null;
        _title = new VagrantTitleController(_host, _content, fresh,
            (zone, map, save, demo) => LaunchField(zone, map, save, demo));
    }

    public void StartEnding(System.Func<ResultsPresenter, long> score, int mapPercent, int titles,
        System.Func<JsonObject> clearSave, Action<int> sound)
    {
        if (_host == null || _content == null) return;
        _title?.Dispose(); _title = null;
        _field?.Dispose(); _field = null;
        _ending?.Dispose();
        // Copied to a local so the lambdas below capture this host rather than reading _host
        // later.
        var host = _host;
        // The ending controller gets its two screen layers, video control, start and any-button
        // queries, and the score inputs. Its final callback stores the cleared save in
        // PendingClearSave before StartTitle consumes it.
        _ending = new VagrantEndingController(host.CreatePs1Screen("Ending", 24), host.CreateScreenOverlay("EndingPrompt", 25), _content,
            () => host.PlayPs1StrVideo(new RetailInstallation(_installRoot!).EndingMusic()), host.StopVideo, () => host.VideoPlaying,
            () => host.IsActionJustPressed("ps_start"), () => AppDescriptor.ActionNames.Any(host.IsActionJustPressed),
            score, mapPercent, titles, clearSave, sound, cleared => { PendingClearSave = cleared; StartTitle(); });
    }

    private void LaunchField(int zone, int map, JsonObject? save, bool demo)
    {
        // Demo requests go to OnStartDemo when a handler is set, even before Start has supplied a
        // host; without a handler, a demo loads like any other field.
        if (demo && OnStartDemo != null) { OnStartDemo(zone, map); return; }
        if (_host == null || _content == null) return;
        _title?.Dispose(); _title = null;
        _ending?.Dispose(); _ending = null;
        _field?.Dispose();
        _field = new VagrantFieldController(_host, _content, zone, map, save, StartEnding, StartTitle);
    }

    /// <inheritdoc />
    public void Process(double delta)
    {
        _title?.Process(delta);
        _field?.Process(delta);
        _ending?.Process(delta);
        // The countdown only runs while a capture is pending. With the default 90, the image is
        // taken on the 90th Process call. A count of 0 or less takes it on the first call.
        if (_capturePath != null && --_captureFramesLeft <= 0 && _host != null)
        {
            // _capturePath is cleared before capturing, so the capture runs only once.
            var path = _capturePath;
            _capturePath = null;
            var image = _host.CaptureViewport();
            if (image != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
                File.WriteAllBytes(path, _host.AssetBackend.EncodeImage(image));
                _host.Log($"CAPTURE_OK: {path} ({image.Width}x{image.Height})");
            }
            else
            {
                _host.LogError("CAPTURE_FAILED: viewport returned null");
            }
            // The app quits after a capture attempt whether or not an image came back.
            _host.Quit(0);
        }
    }

    /// <inheritdoc />
    public void PhysicsProcess(double delta)
    {
        // The ending controller is not given physics ticks.
        _title?.PhysicsProcess(delta);
        _field?.PhysicsProcess(delta);
    }

    /// <inheritdoc />
    public bool HandleInputAction(string action)
    {
        // Only the ending controller receives discrete input actions. Returning false reports the
        // action as not consumed.
        _ending?.OnInputAction(action);
        return false;
    }

    /// <inheritdoc />
    public bool HandleRawKey(int key) => false;

    /// <inheritdoc />
    public void Dispose()
    {
        // Each controller is cleared after disposal, so a second Dispose call does nothing
        // further.
        _title?.Dispose(); _title = null;
        _field?.Dispose(); _field = null;
        _ending?.Dispose(); _ending = null;
    }
}
