/*
 * Drives an orbiting boss through a state value that the caller owns. In state 0 the boss circles
 * RoomCentre at radius 1024, easing its speed and height. It requests a swoop at three quarters
 * and at one quarter Hp, or rarely at random. Accepting a request hides its plans and sets the
 * state to 1. In state 4 it flies Path step by step and, if still Unhurt, may dive with limb 4's
 * first action. OnPlanned keeps new plans hidden and Reveal restores them.
 */
using System.Collections.Generic;
using System.Linq;

namespace Solderen.Games.Vagrant.Battle;

/// <summary>
/// The orbital boss: it circles the room centre and from time to time swoops
/// along a fixed path and then dives.
/// </summary>
public sealed class FinalFormBoss
{
    public const int SwoopVariable = 166;
    /// <summary>
    /// 1984 * 4096 = 8126464, the fixed-point centre that Orbit adds its offsets to.
    /// </summary>
    public const int RoomCentre = 1984;

    public int Angle;
    public int RadiusSquared;
    public bool Orbiting;
    public bool Measured;
    /// <summary>Current cruising height.</summary>
    public int Cruise;
    /// <summary>Whether a swoop along the path is in progress.</summary>
    public bool Swooping;
    public ValueTuple<int, int>[] Path { get; }
    public bool Unhurt;
    public int StepIndex;
    /// <summary>
    /// Counts non-acting Steps down; a request is accepted only at 0, which resets it to 900.
    /// </summary>
    public int Cooldown = 900;
    public int Heading;
    /// <summary>
    /// Hp thresholds already used: 0 before three quarters, 1 before one quarter, 2 after.
    /// </summary>
    public int Stage;
    public bool Requested;
    /// <summary>
    /// Null except while plans are held back for a swoop.
    /// </summary>
    public List<EnemyPlanEntry> Hidden;
    public bool Dived;
    /// <summary>Orbit speed as a 16:16 fixed-point rate.</summary>
    public int OrbitSpeed;
    public int AltitudeOffset;
    public BattleFighter Owner { get; }

    public FinalFormBoss(BattleFighter owner, ValueTuple<int, int>[] path)
    {
        Owner = owner;
        Path = path;
    }

    /// <summary>
    /// Needs at least five limbs and Hp of 2 or more on limb 4.
    /// </summary>
    static public bool DiveReady(BattleFighter c) =>
        c.Limbs.Count > 4 && c.Limbs[4].Hp >= 2;

    /// <summary>
    /// Restores the plans that were hidden while the boss swooped.
    /// </summary>
    public void Reveal()
    {
        if (Hidden == null)
            return;
        Owner.Plans.Clear();
        Owner.Plans.AddRange(Hidden);
        Hidden = null;
    }

    public void FlyFor(int x, int y, int z)
    {
        var mind = Owner.Mind;
        mind.Order = EnemyOrder.Fly;
        // Truncating division by 4096, so 8126464 becomes 1984.
        mind.FlyTo = (x / 4096, y / 4096, z / 4096);
        Dived = false;
    }

    /// <summary>
    /// Advances the boss by one tick and returns the new swoop variable.
    /// </summary>
    public int Step(
        int swoopVar, bool isActing, bool due, bool swoopEndBlocked,
        ValueTuple<int, int, int> selfPos, ValueTuple<int, int> playerPos,
        IBattlePlannerRules rules, System.Func<uint> nextRandom,
        System.Action acquireToken, System.Action releaseToken,
        System.Action facePlayer, System.Action<int> executeDive)
    {
        // While acting, even the cooldown pauses.
        if (isActing)
            return swoopVar;
        if (due)
            acquireToken();
        if (Cooldown > 0)
            Cooldown--;
        // Other states change nothing here, and only the low byte is returned.
        switch (swoopVar)
        {
            case 0:
                Reveal();
                Unhurt = false;
                Orbit(due, selfPos, playerPos, rules, nextRandom);
                if (Requested && Cooldown == 0 && DiveReady(Owner))
                {
                    Cooldown = 900;
                    Requested = false;
                    Hidden = new List<EnemyPlanEntry>(Owner.Plans);
                    Owner.Plans.Clear();
                    swoopVar = 1;
                }
                break;
            case 4:
                Orbiting = false;
                releaseToken();
                if (Swoop(swoopEndBlocked, selfPos, rules, facePlayer))
                {
                    // If Unhurt was cleared before the end, the state moves to 6 and no dive
                    // happens.
                    if (Unhurt)
                    {
                        if (DiveReady(Owner))
                        {
                            Dived = true;
                            int action = Owner.Limbs[4].Actions[0];
                            if (action != 0)
                                executeDive(action);
                        }
                        Cruise = selfPos.Item2;
                        Reveal();
                    }
                    else
                        swoopVar = 6;
                    AltitudeOffset = 0;
                    Requested = false;
                    OrbitSpeed = 0;
                }
                break;
        }
        return swoopVar & 0xff;
    }

    public void Orbit(bool due, ValueTuple<int, int, int> selfPos, ValueTuple<int, int> playerPos,
        IBattlePlannerRules rules, System.Func<uint> nextRandom)
    {
        Owner.Pitched = false;
        var mind = Owner.Mind;
        var (px, py, pz) = selfPos;
        // The first entry takes the angle from the boss's bearing from the centre and Cruise from
        // its height.
        if (!Orbiting)
        {
            Angle = (RoomCentre - px, RoomCentre - pz) is var arm
                ? (3072 - (rules.Angle(arm.Item1, arm.Item2) & 4095)) & 4095 : 0;
            Orbiting = true;
            Cruise = (short)py;
        }
        if (!Measured)
        {
            RadiusSquared = (RoomCentre - px) * (RoomCentre - px)
                + (RoomCentre - pz) * (RoomCentre - pz);
            Measured = true;
        }
        // Eases toward 1024 by 32 and snaps within 32: 900 becomes 932, 1000 becomes 1024.
        int r = rules.Root(RadiusSquared);
        if (r < 1024)
            r += 32;
        if (r > 1024)
            r -= 32;
        if (System.Math.Abs(r - 1024) < 32)
            r = 1024;
        RadiusSquared = r * r;
        // Eases toward 160 by 12 and snaps within 16: 100 becomes 112.
        Cruise = (short)(System.Math.Abs(Cruise - 160) < 16 ? 160
            : Cruise < 160 ? Cruise + 12 : Cruise - 12);
        int playerBearing = rules.Angle(RoomCentre - playerPos.Item1, RoomCentre - playerPos.Item2);
        int current = rules.Angle(RoomCentre - px, RoomCentre - pz);
        bool approach = due && mind.Token >= 32;
        // Heads for the player's bearing, or the opposite side when not approaching; 2048 is half
        // of the 4096-unit circle the angles are masked to.
        int target = approach ? playerBearing : playerBearing + 2048;
        int direction = OrbitSpeed < 0 ? -1 : 1;
        // Equals direction times sin(current - target) in the rules' scale.
        int cross = direction * (rules.Cos(3072 - current) * rules.Sin(3072 - target)
            - rules.Sin(3072 - current) * rules.Cos(3072 - target));
        bool aligned = cross >= 0;
        // Speed is 16:16, so 65536 is one unit. Aligned adds one unit, or an eighth of the speed
        // plus one above 40 units (2621440). Otherwise it adds a quarter plus one, negated when
        // approaching or off by more than 222. Speed is capped at 130 units (8519680).
        int drive = aligned
            ? (System.Math.Abs(OrbitSpeed) > 2621440 ? OrbitSpeed / 8 + direction * 65536 : direction * 65536)
            : OrbitSpeed / 4 + direction * 65536;
        if (!aligned && (approach || rules.Cos(current - target) < rules.Cos(222)))
            drive = -drive;
        OrbitSpeed += drive;
        if (System.Math.Abs(OrbitSpeed) > 8519680)
            OrbitSpeed = System.Math.Sign(OrbitSpeed) * 8519680;
        if (Cooldown == 0)
        {
            // Hp as a fraction of 65536: at MaxHp 400, Hp 300 gives 49152 and does not trigger
            // stage 0, while 299 gives 48988 and does. Otherwise a slow, approaching, low boss
            // requests with a 1 in 512 chance.
            int ratio = Owner.MaxHp == 0 ? 0 : (Owner.Hp << 16) / Owner.MaxHp;
            if ((Stage == 0 && ratio <= 49151) || (Stage == 1 && ratio < 16384))
            {
                Stage++;
                Requested = true;
            }
            else if (System.Math.Abs(OrbitSpeed) <= 262143 && approach && AltitudeOffset < 30
                && (nextRandom() & 511u) == 0u)
                Requested = true;
        }
        Angle = (Angle + (OrbitSpeed >> 16)) & 65535;
        mind.FaceTarget = 0;
        int x = 8126464 + r * rules.Cos(Angle);
        int z = 8126464 + r * rules.Sin(Angle);
        int height, angle2;
        if (approach && aligned)
        {
            angle2 = current - playerBearing;
            height = -80 - AltitudeOffset;
        }
        else if (approach != aligned)
        {
            angle2 = playerBearing - (current - 2048);
            height = 300 - AltitudeOffset;
        }
        else
        {
            angle2 = System.Math.Abs(OrbitSpeed) >> 16;
            height = 10;
        }
        // Folded into 0 to 2048; a zero becomes 1 with height 0, so the division cannot divide by
        // zero.
        angle2 &= 4095;
        if (angle2 > 2048)
            angle2 = 4096 - angle2;
        if (angle2 == 0)
        {
            angle2 = 1;
            height = 0;
        }
        int speed = System.Math.Abs(OrbitSpeed);
        long vertical = (long)speed * height / angle2;
        // Values past four times speed: negative ones are capped at -4 * speed, positive ones
        // become 0.
        if (System.Math.Abs(vertical) > 4 * speed)
            vertical = vertical < 0 ? -4 * speed : 0;
        AltitudeOffset = (short)System.Math.Clamp(AltitudeOffset + (vertical >> 16), -100, 500);
        int y = (Cruise << 12) - (AltitudeOffset << 12);
        // 1044480 is 255 * 4096, so y never exceeds 255.
        FlyFor(x, System.Math.Min(y, 1044480), z);
    }

    /// <summary>
    /// Sets one Path step per call and returns true only on the call that ends the swoop; the first
    /// call also flies step 0. Each step offsets the position by radius along Heading and by height
    /// in y, and py + height is shifted as a sum. Clearing Measured makes the next Orbit re-measure
    /// its radius. After the last step the boss faces the player while the end is blocked.
    /// </summary>
    public bool Swoop(bool swoopEndBlocked, ValueTuple<int, int, int> selfPos, IBattlePlannerRules rules,
        System.Action facePlayer)
    {
        Owner.Pitched = StepIndex < 14;
        Owner.Plans.Clear();
        var (px, py, pz) = selfPos;
        if (!Swooping)
        {
            Unhurt = true;
            Heading = (3072 - (rules.Angle(px - RoomCentre, pz - RoomCentre) & 4095)) & 4095;
            StepIndex = 0;
            Swooping = true;
        }
        else if (StepIndex >= Path.Length)
        {
            if (swoopEndBlocked)
            {
                facePlayer();
                return false;
            }
            Swooping = false;
            Owner.Pitched = false;
            Angle = (3072 - (rules.Angle(RoomCentre - px, RoomCentre - pz) & 4095)) & 4095;
            return true;
        }
        var (radius, height) = Path[StepIndex];
        FlyFor((px << 12) + rules.Cos(Heading) * radius, py + height << 12,
            (pz << 12) + rules.Sin(Heading) * radius);
        Measured = false;
        StepIndex++;
        return false;
    }

    /// <summary>
    /// For the owner, moves state 4 to 5 once it has dived, and while plans are hidden, moves its
    /// fresh plans into Hidden in place of the earlier copy.
    /// </summary>
    public int OnPlanned(BattleFighter enemy, int swoopVar)
    {
        if (swoopVar == 4 && Dived && Owner == enemy)
            swoopVar = 5;
        if (Hidden != null && Owner == enemy)
        {
            Hidden = new List<EnemyPlanEntry>(enemy.Plans);
            enemy.Plans.Clear();
        }
        return swoopVar;
    }
}
