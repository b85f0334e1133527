namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>Clip numbers of the base animation set, played as "base_{number}".</summary>
public enum BaseClip
{
  Walk = 13,
  Trot = 14,
}
