using Godot;

namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>Carries points from the retail coordinates the field works in into the presented world.</summary>
public static class RetailActorPresentation
{
  public static Vector3 World(Vector3 retail) => EventActor.RetailSpace * retail;
}
