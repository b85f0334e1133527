/*
 * Startup scene that runs when the player launches, in one of three modes picked from the user
 * command-line arguments. With --verify-package it audits the exported build and quits with an
 * exit code. With --install-disc= it installs headlessly and quits. Otherwise it goes straight to
 * the title if disc content is installed, or builds an installer UI. The UI runs
 * RetailInstallation on a background task that _Process polls each frame, then reloads
 * RetailContent and starts the title.
 */
using Godot;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System;
using System.Threading.Tasks;
using CalnoDex;
using Solderen.Games.Vagrant.Installation;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Scenes.Startup;

public partial class Startup : Control
{
    public const string TitleScene = "res://scenes/title/title.tscn";
    RetailContent _content;
    Label _message;
    LineEdit _path;
    Button _choose, _install;
    FileDialog _picker;
    /// <summary>
    /// Non-null only while a UI-started install is running. _Process clears it once the task
    /// completes so each result is handled exactly once.
    /// </summary>
    Task<string> _worker;

    public override void _Ready()
    {
        _content = GetNode<RetailContent>("/root/RetailContent");
        // Package audit. Any failed check throws, and the catch at the end prints PACKAGE_FAILED
        // and exits with code 1.
        if (Array.IndexOf(OS.GetCmdlineUserArgs(), "--verify-package") >= 0) { try {
            if (OS.HasFeature("editor")) throw new InvalidOperationException("Verify the exported executable, not the editor.");
            // The native binary and script node names are unrelated. Existing saves and disc content are
            // tied to the stable publisher/project data directory, not the original executable filename.
            string expected = Path.Combine(OS.GetDataDir(), OperatingSystem.IsLinux() ? "godot" : "Godot", "app_userdata", "Vagrant");
            // Paths are compared case-insensitively only on Windows, after both are normalised
            // with GetFullPath.
            if (!Path.GetFullPath(OS.GetUserDataDir()).Equals(Path.GetFullPath(expected), OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) throw new InvalidOperationException("The renamed player must retain existing installations, saves and preferences.");
            if (!ClassDB.ClassExists("NativePs1AudioSandbox")) throw new InvalidOperationException("The compiled engine audio runtime is missing.");
            // If the engine's FieldScene type resolved to this same assembly, the engine would
            // have been compiled into the player rather than referenced as a separate binary.
            if (typeof(CalnoDex.World.FieldScene).Assembly == typeof(Startup).Assembly)
                throw new InvalidOperationException("The engine must be a separately compiled binary dependency.");
            // The shipped player must not retain any test namespaces.
            foreach (var type in typeof(Startup).Assembly.GetTypes())
                if (type.Namespace == "Solderen.Games.Vagrant.Tests") throw new InvalidOperationException("Test code was compiled into the player.");
            // Known retail file hashes, matched without regard to case against the uppercase hex
            // string that Convert.ToHexString produces below.
            var digests = new HashSet<string>(RetailDisc.Catalog.FileDigests.Values, StringComparer.OrdinalIgnoreCase);
            var retailExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Every extension in the catalogue's file and stream names is treated as a disc
            // format, alongside the fixed image and audio extensions added next.
            foreach (string digestEntry in RetailDisc.Catalog.FileDigests.Keys) retailExtensions.Add(Path.GetExtension(digestEntry));
            foreach (string digestEntry in RetailDisc.Catalog.StreamDigests.Keys) retailExtensions.Add(Path.GetExtension(digestEntry));
            retailExtensions.UnionWith(new[] { ".xa", ".cue", ".iso", ".chd", ".img" });
            var pending = new Stack<string>(); pending.Push("res://");
            while (pending.TryPop(out var directory)) {
                using var dir = DirAccess.Open(directory) ?? throw new InvalidOperationException("Cannot audit resource directory: " + directory);
                dir.IncludeHidden = true;
                foreach (var child in dir.GetDirectories()) if (child != "." && child != "..") pending.Push(directory.PathJoin(child));
                foreach (var name in dir.GetFiles()) {
                    string path = directory.PathJoin(name), extension = Path.GetExtension(name).ToLowerInvariant();
                    bool developmentOrDisc = path.StartsWith("res://tests/", StringComparison.Ordinal) || path.Contains("/.dependencies/", StringComparison.Ordinal)
                        || path.Contains("/disc/", StringComparison.Ordinal) || path.Contains("/cache/", StringComparison.Ordinal)
                        || path.Contains("/captures/", StringComparison.Ordinal) || path.Contains("/screenshots/", StringComparison.Ordinal)
                        || extension is ".cpp" or ".hpp" or ".h" or ".pdb" or ".cue" or ".iso";
                    if (developmentOrDisc) throw new InvalidOperationException("Development/disc content in player: " + path);
                    // An empty or whitespace-only .cs file is tolerated. Only one with real
                    // content fails.
                    if (extension == ".cs" && !string.IsNullOrWhiteSpace(Godot.FileAccess.GetFileAsString(path))) throw new InvalidOperationException("C# source in player: " + path);
                    // The uid cache is exempted by exact path even when its extension appears in
                    // the retail set.
                    if (retailExtensions.Contains(extension) && path != "res://.godot/uid_cache.bin") throw new InvalidOperationException("Retail disc file format in player: " + path);
                    byte[] bytes = Godot.FileAccess.GetFileAsBytes(path);
                    // Sets cdSignature when the file is at least 12 bytes, bytes 0 and 11 are zero
                    // and bytes 1 through 10 are all 0xFF. The loop stops at the first mismatch.
                    bool cdSignature = bytes.Length >= 12 && bytes[0] == 0 && bytes[11] == 0; for (int i = 1; i <= 10 && cdSignature; i++) cdSignature = bytes[i] == 0xFF;
                    // Files shorter than 32 bytes skip the SHA-256 comparison, so only the
                    // signature and header-prefix checks apply to them.
                    if (cdSignature || bytes.AsSpan().StartsWith("PS-X EXE"u8) || bytes.Length >= 32 && digests.Contains(Convert.ToHexString(SHA256.HashData(bytes)))) throw new InvalidOperationException("Retail disc content/signature in player: " + path);
                }
            }
            // The title splash and window icon are the shared, publisher-neutral engine assets.
            const string projectIcon = "application/config/icon", projectSplash = "application/boot_splash/image",
                showSplash = "application/boot_splash/show_image", iconPath = "res://addons/calnodex/runtime/branding/solderen_icon.png",
                splashPath = "res://addons/calnodex/runtime/branding/solderen_splash.png";
            // Both paths must match exactly and the splash must be enabled. A missing setting
            // fails through the default Variant.
            if (ProjectSettings.GetSetting(projectIcon, default).AsString() != iconPath
                || ProjectSettings.GetSetting(projectSplash, default).AsString() != splashPath
                || !ProjectSettings.GetSetting(showSplash, default).AsBool()) throw new InvalidOperationException("The player must use the shared SoldeRen launch splash and window icon.");
            foreach (string iconImage in new[] { "solderen_icon.png", "solderen_splash.png" }) {
                var texture = GD.Load<Texture2D>("res://addons/calnodex/runtime/branding/" + iconImage);
                // A texture that loads but reports zero width or height counts as missing.
                if (texture == null || texture.GetWidth() == 0 || texture.GetHeight() == 0) throw new InvalidOperationException("Missing shared SoldeRen branding image: " + iconImage);
            }
            // A newly exported executable must not lose its only audio/video capability.
            // Verify the same tool-independent installer production/probe wrappers used while
            // a disc is being installed; PATH is intentionally not a fallback.
            RetailInstallation.VerifyMediaTools();
            GD.Print("MEDIA_TOOLS_OK: bundled STR/XA decoding, video/audio conversion and probe work with no PATH dependencies");
            GD.Print("PACKAGE_OK: compiled engine present; player assembly/resources contain no tests, source or disc data");
            // Quit with no argument exits with code 0, marking success after both OK lines are
            // printed.
            GetTree().Quit();
        } catch (Exception exception) { GD.PrintErr("PACKAGE_FAILED: " + exception.Message); GetTree().Quit(1); }
        // Returning here keeps the verify mode from falling through to disc installation or the
        // installer UI.
        return; }
        foreach (var argument in OS.GetCmdlineUserArgs()) if (argument.StartsWith("--install-disc=", StringComparison.Ordinal)) {
            // The first --install-disc= argument wins. Install returns an empty string on success
            // or the message of an expected IO, data or access error. Any other exception lands
            // here and exits with code 1.
            string failure; try { failure = Install(argument["--install-disc=".Length..], message => GD.Print(message)); }
            catch (Exception exception) { GD.PrintErr("INSTALL_FAILED: " + exception); GetTree().Quit(1); return; }
            // A rejected disc also exits with 1. Success prints the install root and exits with 0.
            if (failure.Length != 0) GD.PrintErr("INSTALL_REJECTED: " + failure); else GD.Print("INSTALL_OK: " + _content.GlobalRoot); GetTree().Quit(failure.Length != 0 ? 1 : 0); return;
        }
        // The title scene change is deferred until after _Ready has finished rather than swapping
        // scenes inside it.
        if (_content.Installed) CallDeferred(MethodName.StartTitle);
        else BuildInstaller();
    }

    void StartTitle()
    {
        // Initial disc installation is intentionally a real first scene rather than an ordinary
        // screen overlay.
        var sceneManager = GetNode<SceneManager>("/root/SceneManager");
        // A bad loading image only logs a warning, so the title still loads.
        try { sceneManager.SetLoadingImage(_content.LoadingImage(), new Vector2(320f, 240f), 0.8715452f); }
        catch (InvalidDataException exception) { GD.PushWarning(exception.Message); }
        sceneManager.ChangeScene(TitleScene);
    }

    void BuildInstaller()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(new ColorRect { Color = Colors.Black, AnchorRight = 1, AnchorBottom = 1 });
        var center = new CenterContainer { AnchorRight = 1, AnchorBottom = 1 }; AddChild(center);
        var box = new VBoxContainer { CustomMinimumSize = new Vector2(760, 0) }; box.AddThemeConstantOverride("separation", 16); center.AddChild(box);
        box.AddChild(new Label { Text = "Project Vagrant — unofficial Vagrant Story runtime", HorizontalAlignment = HorizontalAlignment.Center });
        box.AddChild(new Label { Text = "This game runs only from your own copy of Vagrant Story (US, SLUS-01040).\nChoose your disc image (BIN or CUE). Its files are checked against the retail disc, and copied to this computer as the disc holds them. Nothing from the disc is included with this game.", AutowrapMode = TextServer.AutowrapMode.WordSmart });
        // The field is read-only, so the only way to set a path is the file dialog's FileSelected
        // handler.
        var picker = new HBoxContainer(); box.AddChild(picker); _path = new LineEdit { PlaceholderText = "Disc image (BIN or CUE)", SizeFlagsHorizontal = SizeFlags.ExpandFill, Editable = false }; picker.AddChild(_path);
        _choose = new Button { Text = "Choose disc…" }; picker.AddChild(_choose); _install = new Button { Text = "Install from disc", Disabled = true }; box.AddChild(_install);
        // Starts with RetailContent's failure text, so the reason content is not installed is
        // shown immediately.
        _message = new Label { Text = _content.Failure, AutowrapMode = TextServer.AutowrapMode.WordSmart }; box.AddChild(_message);
        _picker = new FileDialog { FileMode = FileDialog.FileModeEnum.OpenFile, Access = FileDialog.AccessEnum.Filesystem, Filters = new[] { "*.cue, *.bin ; Disc image" }, Title = "Choose your Vagrant Story disc", UseNativeDialog = true };
        AddChild(_picker);
        // Install stays disabled until a file is chosen.
        _choose.Pressed += () => _picker.PopupCenteredRatio(0.75f); _picker.FileSelected += path => { _path.Text = path; _install.Disabled = false; }; _install.Pressed += BeginInstall;
        _choose.GrabFocus();
    }

    void BeginInstall()
    {
        // Both buttons are disabled so a second install cannot start while _worker is running.
        // _Process re-enables them on failure.
        _install.Disabled = true; _choose.Disabled = true; _message.Text = "Installing from your disc. This takes a minute…";
        // The path is copied before Task.Run so the worker never reads the LineEdit. Progress text
        // is deferred back to the main thread instead of touching the Label from the task.
        string disc = _path.Text; _worker = Task.Run(() => Install(disc, message => Callable.From(() => _message.Text = message).CallDeferred()));
    }

    public override void _Process(double delta)
    {
        if (_worker == null || !_worker.IsCompleted) return;
        var worker = _worker; _worker = null;
        // Exceptions that Install does not catch fault the task. The innermost message is then
        // shown in place of a returned failure string.
        string failure = worker.IsFaulted ? worker.Exception.GetBaseException().Message : worker.Result;
        if (failure.Length != 0) { _message.Text = "Installation was not completed.\n\n" + failure; _install.Disabled = false; _choose.Disabled = false; return; }
        // Reloading here makes Installed reflect the newly copied files before it is checked.
        _content.Reload();
        // Files copied without error can still leave content not installed after reload. In that
        // case the reload's Failure text is shown and the buttons are unlocked for another
        // attempt.
        if (!_content.Installed) { _message.Text = _content.Failure; _install.Disabled = false; _choose.Disabled = false; return; }
        StartTitle();
    }

    string Install(string disc, Action<string> progress)
    {
        // The reload is queued with CallDeferred because this method may run on the worker task
        // rather than the main thread. Only IO, data and access errors become a returned message.
        try { new RetailInstallation(_content.GlobalRoot).Install(disc, progress); _content.CallDeferred(RetailContent.MethodName.Reload); return ""; }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException) { return exception.Message; }
    }
}
