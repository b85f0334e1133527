using System;
using System.Numerics;

namespace Solderen.Games.Vagrant.Field;

/// <summary>The field actors' head lag toward and held aim.</summary>
public static class ActorHeadLook
{
    /// <summary>This tick's neck yaw: the held script aim, or the tracked point's world direction toward which the yaw turns by at most the look speed per frame.</summary>
    public static float StepYaw(float currentYaw, float? heldYaw, string currentClip,
        Vector3 position, float facing, Vector3? targetPoint, int lookSpeed)
    {
        if (heldYaw is { } held) return held;
        float targetYaw = 0;
        if ((currentClip == "base_1" || currentClip == "base_13" || currentClip == "base_14")
            && targetPoint is { } point)
        {
            Vector3 to = point - position;
            // Within one unit on the ground plane the target stays 0 and the head turns back to
            // straight.
            if (new Vector2(to.X, to.Z).Length() > 1f)
            {
                // A full turn is 4096 units. A point on +X gives 3072 and one on +Z gives 2048.
                // The double modulo handles negative remainders.
                float world = ((3072 - MathF.Atan2(to.Z, to.X) * 4096f / (2 * MathF.PI)) % 4096 + 4096) % 4096;
                // The offset from facing is wrapped into −2048 to 2047, then limited to ±800
                // (about 70°).
                targetYaw = Math.Clamp((((world - facing + 2048) % 4096) + 4096) % 4096 - 2048, -800, 800);
            }
        }
        // A non-positive speed means a whole turn per tick, so the head snaps to the target.
        int speed = lookSpeed <= 0 ? 4096 : lookSpeed;
        float delta = targetYaw - currentYaw;
        return MathF.Abs(delta) <= speed ? targetYaw : currentYaw + MathF.Sign(delta) * speed;
    }
}
