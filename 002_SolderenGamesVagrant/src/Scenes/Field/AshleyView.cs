namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>The view an act asks of the gameplay camera: 1 pulls in close, 2 pulls out far.</summary>
public enum AshleyView
{
  Closeup = 1,
  Extreme = 2,
}
