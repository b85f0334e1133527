namespace CalnoDex.Host;

/// <summary>The host's side of an installation, handed to <see cref="IGameApp.InstallFromDisc"/>.</summary>
public interface IInstallHost
{
}
