namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>Status numbers as a fighter's Has takes them.</summary>
public static class ActiveStatus
{
  public const int Silenced = 11;
}
