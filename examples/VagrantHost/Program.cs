// The one short host of VagrantApp on a machine without Godot: it checks the installation, installs from a disc,
// or starts the app and steps it frame by frame with input from a small script. See examples/README.md.
using Solderen.Games.Vagrant.Runtime;
using VagrantHost.StandIns;

// Options are read as --name=value, and when one is given more than once the last one wins.
// Scripted presses are parsed before the host and app are built, and a disc install ends the run
// by itself without starting the app. Exit code 2 means the script could not be read or parsed,
// and 1 means the install, the installation check or the start failed. Otherwise the run ends with
// the host's quit code, or 0 when the frames run out.
string Value(string name, string fallback) =>
    args.LastOrDefault(a => a.StartsWith($"--{name}=", StringComparison.Ordinal))?[(name.Length + 3)..] ?? fallback;

string userData = Value("user-data", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Vagrant"));
string installRoot = Value("install-root", Path.Combine(userData, "vagrant-story"));
// An empty --install-disc= counts as no disc, so the run goes on to the installation check.
string? disc = Value("install-disc", "") is { Length: > 0 } d ? d : null;
// A --frames value that is not a number falls back to 600, which is ten seconds at the 1/60 s step
// used below.
int frames = int.TryParse(Value("frames", "600"), out var n) ? n : 600;
InputScript script;
try
{
    // Presses given as --press come before the lines of the script file, and a script file that
    // cannot be read ends the run with code 2.
    script = InputScript.Parse(args.Where(a => a.StartsWith("--press=", StringComparison.Ordinal)).Select(a => a[8..]),
        Value("script", "") is { Length: > 0 } file ? File.ReadAllLines(file) : []);
}
catch (Exception failure) when (failure is FormatException or IOException)
{
    Console.Error.WriteLine(failure.Message);
    return 2;
}

var host = new StandInGameHost(userData, args, script) { Echo = true };
using var app = new VagrantApp();
if (disc != null)
{
    string failure = app.InstallFromDisc(installRoot, disc, host, Console.WriteLine);
    if (failure.Length == 0) return 0;
    Console.Error.WriteLine(failure);
    return 1;
}
if (!app.IsInstalled(installRoot, null, out var notInstalled))
{
    Console.Error.WriteLine(notInstalled);
    Console.Error.WriteLine("Install from your disc with --install-disc=PATH, or name an installation with --install-root=DIR.");
    return 1;
}

try { app.Start(host, installRoot, null); }
catch (Exception failure) when (failure is IOException or InvalidDataException)
{
    Console.Error.WriteLine(failure.Message);
    return 1;
}
// The loop stops early once the host sets QuitCode.
for (int frame = 0; frame < frames && host.QuitCode == null; frame++)
{
    // Each frame hands over its scripted actions first, then steps physics and then process,
    // always by a fixed 1/60 s whatever the real time.
    foreach (var action in host.BeginFrame(frame)) app.HandleInputAction(action);
    app.PhysicsProcess(1.0 / 60);
    app.Process(1.0 / 60);
}
return host.QuitCode ?? 0;
