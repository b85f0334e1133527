using System;

namespace CalnoDex.Host;

/// <summary>
/// A game as the engine's host loads it: it says what it is, installs itself from the user's disc,
/// then runs frame by frame against the <see cref="IGameHost"/> it is started with.
/// </summary>
public interface IGameApp : IDisposable
{
    GameAppDescriptor Descriptor { get; }

    /// <summary>Whether <paramref name="installRoot"/> holds a finished installation; otherwise <paramref name="failure"/> says why not.</summary>
    bool IsInstalled(string installRoot, string cliDiscPath, out string failure);

    /// <summary>Installs from the disc image at <paramref name="discPath"/>; returns "" on success, else the reason it failed.</summary>
    string InstallFromDisc(string installRoot, string discPath, IInstallHost host, Action<string> progress);

    /// <summary>Starts the game on an installation.</summary>
    void Start(IGameHost host, string installRoot, string cliDiscPath);

    /// <summary>One display frame, <paramref name="delta"/> seconds after the last.</summary>
    void Process(double delta);

    /// <summary>One fixed physics step.</summary>
    void PhysicsProcess(double delta);

    /// <summary>An input action the host saw; true when the game used it.</summary>
    bool HandleInputAction(string action);

    /// <summary>A key the host saw outside the action map; true when the game used it.</summary>
    bool HandleRawKey(int key);
}
