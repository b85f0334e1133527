using Godot;
using System;

namespace Solderen.Games.Vagrant.Scenes.Field;

// The field's orbit rig: a look target, a pair of angles and a distance. The
// target is kept inside the walkmesh bounds, the yaw turns by octants, the
// distance toggles between two zooms, and acts take the rig over for a while.
public sealed class GameplayCamera
{
  public const float Near = 1536;
  public const float Far = 2304;
  public const float DefaultPitch = -384;
  public const float LookHeight = 90; // the head's height above the ledge
  public const float DefaultProjection = 512;

  // --- acts ---

  // True when no act is hung, or when the act's look target, projection and
  // distance have all arrived.
  public bool Settled =>
    _action is not var (look, view)
    || LookAt == look
       && Projection == (view == (int)AshleyView.Closeup ? 768 : DefaultProjection)
       && (view != (int)AshleyView.Closeup || Distance <= Near)
       && (view != (int)AshleyView.Extreme || Distance >= Far);

  /// <summary>
  /// The height is capped at 0, the same ceiling Step applies to the free look target, so an act
  /// cannot aim above the height the rig can otherwise reach.
  /// </summary>
  public void Act(Vector3 look, int view) =>
    _action = (new Vector3(look.X, Math.Min(look.Y, 0), look.Z), view); // the clamp's own ceiling

  // Hang the act; the rig then glides back to its defaults.
  public void EndAction()
  {
    // With no act hung, this returns without starting a glide back, which would otherwise freeze
    // zoom toggles until projection and distance settle.
    if (_action == null) return;
    _action = null;
    _returning = true; // the glide back fixes DISTANCE, not just projection
  }

  public bool Acting => _action != null;

  /// <summary>
  /// Spherical offset from the look target: yaw 0 looks along +Z, and the default pitch of -384 is
  /// about -33.75 degrees.
  /// </summary>
  public Vector3 Eye => LookAt + Distance * new Vector3(
    Mathf.Cos(Angle(Pitch)) * Mathf.Sin(Angle(Yaw)),
    Mathf.Sin(Angle(Pitch)),
    Mathf.Cos(Angle(Pitch)) * Mathf.Cos(Angle(Yaw)));

  // 4096 units to the full turn.
  private static float Angle(float units) => units * 6.2831855f / 4096;

  // The look target for a given distance: the head's height above the ledge,
  // kept a distance-scaled margin inside the walkmesh bounds (in 128-unit cells).
  public Vector3 Target(Vector3 ashley, float distance)
  {
    var look = ashley with { Y = ashley.Y - LookHeight };
    // The margin grows with distance, for example 1536 gives 240 and 2304 gives 360.
    float margin = distance * 360 / Far;
    if (Bounds.Size != Vector2.Zero)
      // Clamped inside the bounds, then truncated to whole units.
      (look.X, look.Z) = (
        MathF.Truncate(Fit(look.X, Bounds.Position.X * 128, Bounds.End.X * 128)),
        MathF.Truncate(Fit(look.Z, Bounds.Position.Y * 128, Bounds.End.Y * 128)));
    return look;

    // Centred when the span is narrower than both margins; clamped otherwise.
    float Fit(float value, float min, float max) =>
      max - min < margin * 2 ? (min + max) / 2 : Math.Clamp(value, min + margin, max - margin);
  }

  // Snap the rig onto its target and drop any act, glide or spin in flight.
  public void Place(Vector3 ashley)
  {
    LookAt = Target(ashley, Distance);
    _action = null;
    _returning = false;
    Projection = DefaultProjection;
    _turning = 0;
    _turnSpeed = _zoomSpeed = 0;
  }

  // One frame of the rig.
  public void Step(Vector3 ashley, int turn, bool zoom)
  {
    // An act takes the rig's wheel first: it owns the look target, the
    // projection and the distance while it runs (the look rides 40 a frame,
    // the projection 64, the pull 192).
    if (_action is var (look, view))
    {
      var step = look - LookAt;
      // Within 40 it lands exactly, so Settled's equality test can pass.
      LookAt = step.Length() <= 40 ? look : LookAt + step.Normalized() * 40;
      if (view == (int)AshleyView.Closeup)
      {
        Projection = Math.Min(768, Projection + 64);
        // Only pulls in, so a rig already nearer than Near stays where it is.
        if (Distance > Near) Distance = Math.Max(Near, Distance - 192);
      }
      else if (view == (int)AshleyView.Extreme)
      {
        Distance = Math.Min(Far, Distance + 192);
      }
      if (view != (int)AshleyView.Closeup) Projection = Approach(Projection, DefaultProjection, 64);
      return;
    }
    // The glide back: the projection 64 and the distance 192 a frame, until
    // both rest on their lines.
    if (_returning)
    {
      Projection = Approach(Projection, DefaultProjection, 64);
      Distance = Approach(Distance, TargetDistance, 192);
      if (Projection == DefaultProjection && Distance == TargetDistance) _returning = false;
    }
    StepTurn(turn);
    // Zoom presses during the glide back are dropped so the glide has a fixed destination.
    if (zoom && !_returning) TargetDistance = TargetDistance == Near ? Far : Near;
    if (!_returning) StepZoom();
    // The target uses the distance after this frame's zoom step, so the margin matches the
    // distance being drawn.
    var look2 = Target(ashley, Distance); // placed after the step, from its distance
    LookAt.X = Approach(LookAt.X, look2.X, 18);
    LookAt.Z = Approach(LookAt.Z, look2.Z, 18);
    // The height trails the target by at most 96 and never rises above 0.
    if (LookAt.Y - look2.Y > 96) LookAt.Y = look2.Y + 96;
    else if (look2.Y - LookAt.Y > 96) LookAt.Y = look2.Y - 96;
    // This applies after the trailing clamp, so the ceiling wins even when the target sits above
    // 0.
    LookAt.Y = Math.Min(LookAt.Y, 0);
  }

  // Step toward the target by at most step; land on it when within one step.
  private static float Approach(float value, float target, float step) =>
    Math.Abs(target - value) > step ? value + Math.Sign(target - value) * step : target;

  // Turns: while held, the yaw spins toward the next octant, speeding up by 8
  // to 40 a frame and easing back down to 8 within 120 of the target; holding
  // on re-aims at the octant past. The yaw wraps into [0, 4096).
  private void StepTurn(int held)
  {
    if (_turning == 0)
    {
      if (held == 0) return;
      _turning = held;
      // Octants are 512 apart, an eighth of 4096, and the next one is strictly past, so yaw 1024
      // turning +1 aims at 1536, not 1024.
      _turnTarget = NextOctant(Yaw, held);
      _turnSpeed = 0;
    }
    float budget = Math.Abs(_turnTarget - Yaw);
    // Re-aiming needs the same direction still held, so releasing or reversing lets the spin land
    // on the current octant.
    if (budget <= 120 && held == _turning)
    {
      _turnTarget = NextOctant(_turnTarget, held);
      budget = Math.Abs(_turnTarget - Yaw);
    }
    // Inside 120 the speed falls toward 8. Outside, it climbs toward 40.
    _turnSpeed = budget <= 120 ? Math.Max(8, _turnSpeed - 8) : Math.Min(40, _turnSpeed + 8);
    if (budget <= _turnSpeed)
    {
      // Within one step: land on the octant.
      Yaw = Mathf.PosMod(_turnTarget, 4096);
      _turning = 0;
      _turnSpeed = 0;
    }
    else
    {
      Yaw += _turning * _turnSpeed;
      // Yaw and target shift together, so the budget, their distance, is unchanged by the wrap.
      if (Yaw < 0 || Yaw >= 4096)
      {
        float wrap = Yaw < 0 ? 4096 : -4096;
        Yaw += wrap;
        _turnTarget += wrap; // the octant curve is periodic on the 4096 grid
      }
    }
  }

  // The octant strictly past the given yaw in the given direction.
  private static float NextOctant(float yaw, int direction) =>
    direction > 0 ? Mathf.Floor(yaw / DefaultProjection + 1) * DefaultProjection
                  : Mathf.Ceil(yaw / DefaultProjection - 1) * DefaultProjection;

  // Zoom: the speed climbs by 16 to 64 a frame and eases back down to 16
  // within 160 of the targeted distance. Snap in at or under one step.
  private void StepZoom()
  {
    // Signed, so the zoom can run in either direction.
    float budget = TargetDistance - Distance;
    if (budget == 0)
    {
      _zoomSpeed = 0;
      return;
    }
    _zoomSpeed = Math.Abs(budget) <= 160 ? Math.Max(16, _zoomSpeed - 16) : Math.Min(64, _zoomSpeed + 16);
    // Landing exactly on TargetDistance lets the zero-budget test above stop the zoom.
    Distance = Math.Abs(budget) <= _zoomSpeed ? TargetDistance : Distance + Math.Sign(budget) * _zoomSpeed;
  }

  // The stick's heading in yaw units: stick +Y is screen-forward in the
  // rotated control frame.
  public float Heading(Vector2 stick) =>
    Mathf.PosMod(Yaw + Mathf.Atan2(stick.X, -stick.Y) * 4096 / 6.2831855f, 4096);

  /// <summary>
  /// That is 2048, a half turn, kept inside [0, 4096).
  /// </summary>
  public float Yaw = -2048 + 4096;
  public float Pitch = DefaultPitch;
  public float Distance = Near;
  public float TargetDistance = Near; // the zoom's resting distance: Near or Far
  public float Projection = DefaultProjection;
  public Vector3 LookAt;

  private (Vector3 Look, int View)? _action;
  private bool _returning; // the glide back to the defaults after an action
  public Rect2 Bounds; // internal-X walkmesh bounds; zero until the field sets it
  private int _turning; // -1 / 0 / 1; nonzero while an octant slice is in flight
  private float _turnTarget; // the octant the spin is walking toward
  private float _turnSpeed; // the current per-frame step magnitude
  private float _zoomSpeed;
}
