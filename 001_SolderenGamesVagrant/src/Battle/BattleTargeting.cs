using System;
using System.Collections.Generic;
using System.Numerics;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Battle;

public static class BattleTargeting
{
    // Whether a combatant can be taken by an act on the given sides: 0x8000 marks one knocked out;
    // the dead, the suspended, cubes and the unseen are never taken.
    public static bool Takes(BattleFighter c, int sides, bool visible)
    {
        return (c.Side & sides) != 0 && (c.Side & 0x8000) == 0 && !c.Dead && c.Hp > 0 && !c.Suspended && !c.Cube && visible;
    }

    // A direct act on a single mark: the aimed limb when the act takes limbs and one was chosen,
    // otherwise the limb the target is struck on.
    public static List<(T combatant, int limb)> Request<T>(T target, int limb, bool takesLimbs) where T : BattleFighter
    {
        return [(target, takesLimbs && limb >= 0 ? limb : target.Struck)];
    }

    // The vertical turn angle of a beam: 0x40 + atan(dy / sqrt(dx^2 + dz^2)) in 4096ths of a turn, over 16.
    public static int BeamPitch(Vector3 from, Vector3 to)
    {
        Vector3 d = to - from;
        float horizontal = MathF.Sqrt((d.X * d.X) + (d.Z * d.Z));
        // Radians become 4096ths of a turn, then 256ths after the division by 16, truncated toward
        // zero. A level beam gives 0x40 (64); a 45-degree rise gives 512/16 = 32, so 96.
        return (int)(MathF.Atan2(d.Y, horizontal) * 4096f / (MathF.PI * 2f) / 16f) + 0x40;
    }

    // Everything inside a shape that the act can take: the middle of each combatant, or each limb
    // with HP when the act takes limbs. The caster is only considered when `others` is set.
    public static List<(T combatant, int limb)> Scan<T>(T caster, BattleShape shape,
        (bool self, bool others, bool limbs, int sides) kind, IEnumerable<T> combatants,
        Func<T, bool> isVisible, Func<T, Vector3> middle, Func<T, int, Vector3> aim) where T : BattleFighter
    {
        List<(T, int)> found = [];
        // Only the low three side bits open a scan. Without one of them nothing is found, even if
        // higher bits would match.
        if ((kind.sides & 0x7) == 0) return found;
        foreach (T c in combatants)
        {
            if (ReferenceEquals(c, caster) && !kind.others) continue;
            if (!Takes(c, kind.sides, isVisible(c))) continue;

            if (!kind.limbs)
            {
                if (shape.Holds(middle(c))) found.Add((c, c.Struck));
            }
            else
            {
                for (int l = 0; l < c.Limbs.Count; l++)
                {
                    // Limbs with no max HP are never taken. One combatant can appear once per limb
                    // inside the shape.
                    if (c.Limbs[l].MaxHp > 0 && shape.Holds(aim(c, l))) found.Add((c, l));
                }
            }
        }

        return found;
    }

    // Narrows the candidates to an act's area: for an area kind, those inside the area around the
    // struck point; for a beam, everything the beam from the caster holds; otherwise the single mark.
    public static List<(T combatant, int limb)> Area<T>(ActionRecord record, T caster, T target,
        int limb, List<(T combatant, int limb)> candidates,
        (bool self, bool others, bool limbs, int sides) kind, IEnumerable<T> combatants,
        Func<T, bool> isVisible, Func<T, Vector3> middle, Func<T, int, Vector3> aim,
        Func<T, Vector3, float> facingToward) where T : BattleFighter
    {
        Vector3 point = kind.limbs && limb >= 0 ? aim(target, limb) : middle(target);
        switch (record.TargetKind)
        {
            case 2 or 4 or 6 or 8:
                BattleShape area = BattleShape.Of(record.Area, 0f, point);
                // Candidates without a limb (limb -1) are measured by their middle, even when the
                // act takes limbs.
                return candidates.FindAll(c => area.Holds(kind.limbs && c.limb >= 0 ? aim(c.combatant, c.limb) : middle(c.combatant)));
            case 11 or 12:
                Vector3 from = middle(caster);
                int pitch = BeamPitch(from, point);
                // The low three bits of the fourth range byte pick the shape. The beam rescans
                // every combatant, so it is not limited to the reach candidates.
                BattleShape beam = new(record.Range[3] & 7, record.Range[0], record.Range[1], record.Range[2],
                    pitch, facingToward(caster, point), from);
                return Scan(caster, beam, kind, combatants, isVisible, middle, aim);
            default:
                return Request(target, limb, kind.limbs);
        }
    }

    // The targets of an act: the single mark for a direct act; otherwise everything within the
    // caster's reach (the record's range, or the weapon's when the record's first byte is 255),
    // narrowed to the act's area.
    public static List<(T combatant, int limb)> Targets<T>(ActionRecord record, T caster, T target,
        int limb, float casterFacing, (bool self, bool others, bool limbs, int sides) kind,
        IEnumerable<T> combatants, Func<T, bool> isVisible, Func<T, Vector3> middle,
        Func<T, int, Vector3> aim, Func<T, Vector3, float> facingToward) where T : BattleFighter
    {
        // Direct acts never build a reach shape or scan.
        if (record.TargetKind is not (2 or 4 or 6 or 8 or 11 or 12)) return Request(target, limb, kind.limbs);
        // 255 in the first range byte means "use the weapon's reach".
        BattleShape reach = BattleShape.Of(record.Range[0] == 255 ? caster.WeaponRange : record.Range, casterFacing, middle(caster));
        List<(T combatant, int limb)> candidates = Scan(caster, reach, kind, combatants, isVisible, middle, aim);
        return Area(record, caster, target, limb, candidates, kind, combatants, isVisible, middle, aim, facingToward);
    }

    // The marks an act leaves on its target: the struck limb for the lower kinds, the chosen limb
    // for kinds 5 and 7, and every limb with HP inside the area or beam for kinds 6, 8, 11 and 12.
    public static List<(T combatant, int limb)> Reckoned<T>(ActionRecord record, T caster, T target,
        int limb, Func<T, Vector3> middle, Func<T, int, Vector3> aim,
        Func<T, Vector3, float> facingToward) where T : BattleFighter
    {
        Vector3 point = middle(target);
        // Built for every kind but read only by the area and beam kinds below.
        BattleShape shape = record.TargetKind is 11 or 12
            ? new(record.Range[3] & 7, record.Range[0], record.Range[1], record.Range[2],
                BeamPitch(middle(caster), point), facingToward(caster, point), middle(caster))
            : BattleShape.Of(record.Area, 0f, point);
        List<(T target, int limb)> marked = [];
        switch (record.TargetKind)
        {
            // Area kinds 2 and 4 fall here too, because the first matching case wins. Kinds 9, 10
            // and above 12 leave no mark.
            case <= 4:
                marked.Add((target, target.Struck));
                break;
            case 5 or 7:
                marked.Add((target, limb));
                break;
            case 6 or 8 or 11 or 12:
                for (int l = 0; l < target.Limbs.Count; l++)
                {
                    if (target.Limbs[l].MaxHp > 0 && shape.Holds(aim(target, l))) marked.Add((target, l));
                }

                break;
        }

        return marked;
    }

    // Traces the line from the caster to the struck point in steps of a 32nd of the distance and
    // redirects the hit to the first thing in the way: a living combatant, a crate (its occupant,
    // or lost when it has none), a raised platform, or the floor. Past 32 steps the hit stands.
    public static void LineOfFire<T>(BattleResolution r, BattleOutcome entry,
        IEnumerable<T> combatants, Func<T, bool> isVisible, Func<T, Vector3> position,
        Func<T, Vector3> middle, Func<T, int, Vector3> aim,
        IEnumerable<(string occupant, int x, int z, float bottom)> crates,
        Func<string, BattleFighter?> findCrateFighter, IEnumerable<Vector3> platformPoints,
        Func<Vector3, float?> floorAt) where T : BattleFighter
    {
        // A hit already lost, or a caster or target of another fighter type, is left as it is.
        if (entry.Void || r.Caster is not T caster || entry.Who is not T hit) return;
        Vector3 from = middle(caster);
        Vector3 to = entry.Limb >= 0 ? aim(hit, entry.Limb) : middle(hit);
        // Floor rounds toward negative infinity. A +100 offset steps 3, ending 4 short after 32
        // steps; a -100 offset steps -4, overshooting by 28.
        Vector3 step = new(MathF.Floor((to.X - from.X) / 0x20), MathF.Floor((to.Y - from.Y) / 0x20),
            MathF.Floor((to.Z - from.Z) / 0x20));
        Vector3 p = from;
        // Within each step the order is fixed: combatants, crates, platforms, then the floor. The
        // first blocker found wins.
        for (int i = 0; i < 32; i++)
        {
            p += step;
            foreach (T c in combatants)
            {
                if (ReferenceEquals(c, caster) || c.Dead || c.Cube || !isVisible(c)) continue;
                // Only combatants whose side bits all lie within 0x15 can block.
                if ((c.Side & 0xFFEA) != 0) continue;
                Vector3 pos = position(c);
                int mid = c.Height / 2;
                // Box of half-width Girth, centred Height/2 below the position. The last test
                // skips anything behind the caster along the step's horizontal direction.
                if (MathF.Abs(pos.X - p.X) >= c.Girth || MathF.Abs(pos.Y - mid - p.Y) >= mid
                    || MathF.Abs(pos.Z - p.Z) >= c.Girth || ((pos.X - from.X) * step.X + (pos.Z - from.Z) * step.Z) < 0) continue;
                // If the blocker is already the target, the hit stays unchanged; either way the
                // trace ends.
                if (!ReferenceEquals(c, entry.Who)) { entry.Who = c; entry.Limb = c.Struck; }
                return;
            }

            foreach ((string occupant, int x, int z, float bottom) in crates)
            {
                // Crate tiles are 0x80 wide, so tile 3 centres at 3*128+64 = 448.
                Vector3 pos = new(x * 0x80 + 0x40, bottom, z * 0x80 + 0x40);
                if (MathF.Abs(pos.X - p.X) >= 0x3F || MathF.Abs(pos.Y - 0x40 - p.Y) >= 0x40 || MathF.Abs(pos.Z - p.Z) >= 0x3F
                    || ((pos.X - from.X) * step.X + (pos.Z - from.Z) * step.Z) < 0) continue;
                BattleFighter? owner = findCrateFighter(occupant);
                // An occupant is hit as a whole, with no limb.
                if (owner != null) { entry.Who = owner; entry.Limb = -1; return; }
                entry.Void = true;
                return;
            }

            foreach (Vector3 point in platformPoints)
            {
                // Platforms have no behind-the-caster test, unlike combatants and crates.
                if (MathF.Abs(point.X - p.X) >= 0x40 || MathF.Abs(point.Y + 0x20 - p.Y) >= 0x20 || MathF.Abs(point.Z - p.Z) >= 0x40)
                {
                    continue;
                }

                entry.Void = true;
                return;
            }

            float? floor = floorAt(p);
            // No floor height at a point means the trace continues.
            if (floor is float f && p.Y >= f)
            {
                entry.Void = true;
                return;
            }
        }
    }
}
