namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>Bits of an event actor's Flags word.</summary>
public static class EventFlags
{
  /// <summary>Bit 0: the actor is placed in the room and shown.</summary>
  public const int Placed = 1;
  /// <summary>The same low bit, as the battle tests it on a hopping body.</summary>
  public const int Odd = Placed;
}
