using System;
using System.Numerics;

namespace Solderen.Games.Vagrant.Battle;

/// <summary>
/// One OB item's collision brick.  Kind and pitch come from the header byte
/// (kind in bits 0-2, pitch in bits 3-7), X, Y and Z are the extents, and the
/// object's own yaw and centre place it in the world.
/// </summary>
public readonly record struct BattleShape(int Kind, int X, int Y, int Z, int Pitch, float Yaw,
    Vector3 Centre)
{
    /// <summary>An OB header quintet at a world point.</summary>
    public static BattleShape Of(int[] bytes, float yaw, Vector3 centre) =>
        new(bytes[3] & 0x07, bytes[0], bytes[1], bytes[2], bytes[3] & 0xF8, yaw, centre);

    /// <summary>
    /// Whether a world point lies inside the brick.  The point is turned back
    /// by the object's yaw and then by the brick's pitch (kind 5 is tilted a
    /// further 128), then tested against an ellipsoid (1), an elliptic
    /// cylinder (2, 3), a cone tapering to its tip at <c>height</c> (4, 5), a
    /// box (6) or a diamond (7).  Kinds 2 and 5 stand centred on the point,
    /// twice as tall.
    /// </summary>
    public bool Holds(Vector3 point)
    {
        // Scales an offset against an extent so that 32 units per extent is 256. For example, r=4
        // and o=128 give 128*8192>>12 = 256, whose square is the 65536 bound. A zero extent admits
        // only a zero offset.
        static long Unit(int o, int r) => r == 0 ? o == 0 ? 0 : 65536 : (long)o * (32768 / r) >> 12;
        var pitch = Kind == 5 ? Pitch + 128 : Pitch;
        var local = point - Centre;
        // Angles run 4096 units to a turn; the yaw is negated to undo the object's own turn.
        var yaw = -Yaw * (MathF.PI / 2048);
        // Pitch counts 256 to a turn, so the 128 added for kind 5 becomes 2048 units, a half turn.
        var pitched = pitch * 16 * (MathF.PI / 2048);
        var d = Vector3.Transform(Vector3.Transform(local,
            Quaternion.CreateFromAxisAngle(Vector3.UnitY, yaw)),
            Quaternion.CreateFromAxisAngle(Vector3.UnitX, pitched));
        // Casts truncate toward zero before the integer tests.
        int e = (int)d.X, f = (int)d.Y, g = (int)d.Z;
        int rx = X, rz = Z;
        bool Ellipse(int dx, int dz)
        {
            var a = Unit(dx, rx); var b = Unit(dz, rz);
            return a * a + b * b < 65536;
        }
        int height = Y;
        bool below;
        // Lowering by 32*Y with a doubled height makes the band run from -32*Y to +32*Y about the
        // centre.
        if (Kind == 2 || Kind == 5) { f -= 32 * Y; height = 2 * Y; }
        below = -32 * height <= f && f <= 0;
        // For cones, l falls from 256 at the base to 0 at the tip, so dividing by l widens the
        // point's offsets as the section narrows.
        return Kind switch
        {
            1 => Unit(e, X) * Unit(e, X) + Unit(f, Y) * Unit(f, Y) + Unit(g, Z) * Unit(g, Z) < 65536,
            2 or 3 => below && Ellipse(e, g),
            4 or 5 => below && height != 0 && 256 - -f * 8 / height is var l && l > 0
                      && Ellipse(e * 256 / l, g * 256 / l),
            6 => below && Math.Abs(e) <= 32 * X && Math.Abs(g) <= 32 * Z,
            7 => below && Math.Abs(e) * (long)Z + Math.Abs(g) * (long)X <= 32L * X * Z,
            _ => false
        };
    }
}
