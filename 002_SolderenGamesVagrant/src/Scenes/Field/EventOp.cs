namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>The ops of a room group script; unknown ops are skipped.</summary>
public enum EventOp
{
  Blast = 0,
  Kick = 1,
  LockOn = 3,
  LockOff = 4,
  Wait = 5,
  Play = 6,
  Quit = 7,
  Warp = 8,
  Animate = 9,
  Vanish = 10,
  Jump = 11,
  FollowLock = 12,
}
