/*
 * Chooses how a field-battle combatant moves each turn: a plain step, a diagonal, a leap over a
 * raised step or a pit, or a wall-following detour packed into mind.Detour. Per-direction queries
 * (Ahead, Occupied, WalkFree, FlyFree) keep their answers in bit masks indexed by direction, and
 * Afresh resets them whenever a different mind is tested, so answers are reused within one mind's
 * turn. Steer is the entry point: it continues an active detour through Follow, or tests the
 * cardinals around the heading and falls back to Probe for leaps and Start with Both, One or Exact
 * to begin a detour. Every choice ends in Issue, which turns the move code into a body command.
 */
using System;
using System.Linq;
using Godot;
using Solderen.Games.Vagrant.Runtime;
using Combatant = Solderen.Games.Vagrant.Battle.FieldBattleController<Solderen.Games.Vagrant.Scenes.Field.EventActor>.Combatant;
using Mind = Solderen.Games.Vagrant.Battle.EnemyMind;
using Order = Solderen.Games.Vagrant.Battle.EnemyOrder;
using Body = Solderen.Games.Vagrant.Battle.EnemyBodyCommand;
using Gait = Solderen.Games.Vagrant.Battle.Gait;

namespace Solderen.Games.Vagrant.Scenes.Field;

public sealed partial class FieldBattle
{
    /// Whether another combatant stands where one's reach ends in a direction; the answer is that combatant's index plus one.
    private int Ahead(Combatant subject, int way)
    {
        Mind mind = subject.Mind;
        // The direction caches belong to one mind at a time; asking about another mind first
        // clears them through Afresh.
        if (_testing != mind)
        {
            Afresh(mind);
        }

        // Bit `way` of _looked marks that _found[way] already holds the answer. Occupied writes
        // the same bit and slot, so whichever of the two runs first answers both for that
        // direction.
        if ((_looked >> way & 1) != 0)
        {
            return _found[way];
        }

        Vector3 position = subject.Actor.Position;
        var (dx, dz) = Directions[way];
        // The probe point lies ReachBonus units out along the direction; `>> 7` turns world units
        // into a tile index (128 per tile). For example X 300 with ReachBonus 64 and dx 1 gives
        // 364, which is tile 2.
        int aheadX = (int)position.X + mind.ReachBonus * dx;
        int aheadZ = (int)position.Z + mind.ReachBonus * dz;
        int toward = Toward((aheadX >> 7) - mind.Tile.Item1, (aheadZ >> 7) - mind.Tile.Item2);
        // The neighbour tile's floor height is used only when the probe point crossed into a
        // reachable neighbouring tile; otherwise the subject's own height stands in.
        int aheadY = toward < 0 || Walled(mind.Tile, toward)
            ? (int)position.Y
            : FloorOf((aheadX >> 7, aheadZ >> 7));
        int found = 0;
        foreach (Combatant other in Combatants.Values)
        {
            // Index values at or above Poison are skipped, as are the subject itself, the dead and
            // combatants without a mind.
            if (other == subject || other.Dead || other.Mind is not { } occupant || other.Index >= Poison)
            {
                continue;
            }

            Vector3 placed = Placed(other);
            int offX = (int)placed.X - aheadX;
            int offY = (int)placed.Y - aheadY;
            int offZ = (int)placed.Z - aheadZ;
            // Only combatants on the forward side of the probe point on each moving axis count;
            // anyone behind it is ignored.
            if ((dx > 0 && offX < 0) || (dx < 0 && offX > 0) || (dz > 0 && offZ < 0) || (dz < 0 && offZ > 0))
            {
                continue;
            }

            // The catch box is the sum of both girths plus the occupant's reach bonus, e.g. 40 +
            // 16 + 40 = 96 units each way, and heights must lie within half the two heads
            // combined.
            int reach = occupant.Girth + occupant.ReachBonus + mind.Girth;
            if (Math.Abs(offX) <= reach && Math.Abs(offZ) <= reach && Math.Abs(offY) <= (mind.Head + occupant.Head) >> 1)
            {
                // The index is stored plus one so that 0 can mean nobody.
                found = other.Index + 1;
                break;
            }
        }

        _looked |= 1 << way;
        return _found[way] = found;
    }

    /// Whether a walker may step in a direction: nobody ahead, no wall, no blocking cell and no climb too high.
    private bool WalkFree(Combatant subject, int way)
    {
        Mind mind = subject.Mind;
        if (_testing != mind)
        {
            Afresh(mind);
        }

        // _tested marks directions already decided; _free holds the cached answer for each of
        // them.
        if ((_tested >> way & 1) != 0)
        {
            return (_free >> way & 1) != 0;
        }

        int tested = way;
        bool blocked = Ahead(subject, way) != 0;
        if (!blocked)
        {
            Vector3 position = subject.Actor.Position;
            // `>> 6` gives the position in half-tile units (64 each), so one half step is added
            // before halving back to a tile index.
            int halfX = ((int)position.X & 0xFFFF) >> 6 & 0xFF;
            int halfZ = ((int)position.Z & 0xFFFF) >> 6 & 0xFF;
            (int, int) next = ((halfX + Directions[way].Item1) >> 1, (halfZ + Directions[way].Item2) >> 1);
            // Only a step that leaves the current tile is checked against walls and cells. For
            // example X 150 gives half 2; plus one is 3, and halved that is tile 1, the same tile,
            // so the step is free. X 200 gives half 3, which moves to tile 2 and needs the checks.
            if (next != mind.Tile)
            {
                if ((way & 1) != 0)
                {
                    // For a diagonal, the direction actually crossed can be a cardinal when only
                    // one axis changes tile, so walls and the cache use that direction instead.
                    tested = Toward(next.Item1 - mind.Tile.Item1, next.Item2 - mind.Tile.Item2) & 7;
                }

                if (_walls == null)
                {
                    blocked = Walled(mind.Tile, tested);
                }
                else
                {
                    // With a wall table, the remembered Memory tile is refused as well as any wall
                    // bit for the crossed direction.
                    blocked = (mind.Memory.HasValue && mind.Memory.Value == next)
                        || (WallsOf(mind.Tile) >> tested & 1) != 0;
                }

                if (!blocked)
                {
                    int cell = Cell(next);
                    // A Poison cell blocks unless the mind wades, any 0xA0 bit always blocks, and
                    // the high byte of the cell is matched against the mind's Shuns mask.
                    blocked = (cell & Poison) != 0 && !mind.Wades
                        || (cell & 0xA0) != 0
                        || (mind.Shuns & cell >> 8) != 0;
                    // A routing mind that may not cross zones can still change its Paralysis bits
                    // only into the zone its Passage allows.
                    if (!blocked && mind.Routes && !mind.CrossesZones && (Cell(mind.Tile) & Paralysis) != (cell & Paralysis))
                    {
                        blocked = (mind.Passage & Paralysis) != (cell & Paralysis);
                    }

                    if (!blocked)
                    {
                        // Both tiles index _floors with their low five bits; the step is refused
                        // when the next tile's 0x1C00 field is higher than the current one.
                        blocked = (_floors[(mind.Tile.Item2 & 31) * PopupFrames + (mind.Tile.Item1 & 31)] & 0x1C00)
                            < (_floors[(next.Item2 & 31) * PopupFrames + (next.Item1 & 31)] & 0x1C00);
                    }
                }
            }
        }

        // The result is cached under the direction actually tested, which for a diagonal may
        // differ from `way`.
        _tested |= 1 << tested;
        _free = blocked ? _free & ~(1 << tested) : _free | (1 << tested);
        return !blocked;
    }

    /// Whether a flyer may enter a cell: nobody there, inside the bounds, no blocking cell, not the remembered cell, and room under the ceiling.
    private bool FlyFree(Combatant subject, int way)
    {
        Mind mind = subject.Mind;
        if (_testing != mind)
        {
            Afresh(mind);
        }

        if ((_tested >> way & 1) != 0)
        {
            return (_free >> way & 1) != 0;
        }

        var next = Step(mind.Tile, way);
        // _bounds holds maximum X, maximum Z, minimum X and minimum Z in that order.
        bool answer =
            Occupied(subject, way, 1) != 0
            || next.Item2 > _bounds.Item2
            || next.Item2 < _bounds.Item4
            || next.Item1 > _bounds.Item1
            || next.Item1 < _bounds.Item3
            || (Cell(next) & FlinchFront) != 0
            || (mind.Memory.HasValue && next == mind.Memory.Value);
        // With a ceiling set, a cell whose floor plus Cruise falls below it is reported as not
        // free; this answer is not cached, so it is worked out again on each call.
        if (!answer && _ceiling != 0 && FloorOf(next) + Cruise < _ceiling)
        {
            return false;
        }

        _tested |= 1 << way;
        _free = answer ? _free & ~(1 << way) : _free | (1 << way);
        return !answer;
    }

    private int Occupied(Combatant subject, int way, int scale)
    {
        Mind mind = subject.Mind;
        if (_testing != mind)
        {
            Afresh(mind);
        }

        if ((_looked >> way & 1) != 0)
        {
            return _found[way];
        }

        var look = subject.Actor.Position;
        var (dx, dz) = Directions[way];
        // `scale` multiplies the look-ahead offset; with scale 0 the check starts at the subject
        // itself and the behind filter is switched off.
        int gap(int unit) => mind.ReachBonus * unit;
        int fromX = (int)look.X + dx * gap(scale);
        int fromDepth = (int)look.Y;
        int fromZ = (int)look.Z + dz * gap(scale);
        bool behind(int ex, int ez) =>
            scale != 0
            && ((dx > 0 && ex < 0) || (dx < 0 && ex > 0) || (dz > 0 && ez < 0) || (dz < 0 && ez > 0));
        int found = 0;

        // Platforms are checked first, from the last one down, and the loop stops at the first
        // hit; a hit reports 1 rather than an index.
        for (int platform = _view.PlatformCount - 1; platform >= 0 && found == 0; platform--)
        {
            if (_view.PlatformState(platform) is { } state
                && !state.Item4
                && !behind((int)state.Item1.X - fromX, (int)state.Item1.Z - fromZ)
                && Math.Abs((int)state.Item1.X - fromX) <= mind.Radius + 96
                && Math.Abs((int)state.Item1.Z - fromZ) <= mind.Radius + 96
                && Math.Abs((int)state.Item1.Y - fromDepth) <= (mind.Head + PopupFrames) >> 1)
            {
                found = 1;
            }
        }

        if (found == 0)
        {
            foreach (Combatant other in Combatants.Values)
            {
                // Index 0 is skipped here as well as the subject, the dead, Index values from
                // Poison up and combatants without a mind.
                if (
                    other == subject
                    || other.Dead
                    || other.Index is >= Poison or 0
                    || other.Mind is not { } occupant
                )
                {
                    continue;
                }

                var at = other.Actor.Position;
                int dxFrom = (int)at.X - fromX;
                int dzFrom = (int)at.Z - fromZ;
                if (behind(dxFrom, dzFrom))
                {
                    continue;
                }

                // This uses Radius instead of the Girth that Ahead uses, so the two queries can
                // disagree for the same direction while sharing one cache.
                int girth = occupant.Radius + mind.Radius + occupant.ReachBonus;
                bool overlap =
                    Math.Abs(dxFrom) <= girth
                    && Math.Abs(dzFrom) <= girth
                    && Math.Abs((int)at.Y - (int)look.Y) <= (mind.Head + occupant.Head) >> 1;
                if (overlap)
                {
                    found = other.Index + 1;
                    break;
                }
            }
        }

        _looked |= 1 << way;
        return _found[way] = found;
    }

    /// Whether a step or leap from one cell to another is allowed: 1 yes, 0 no, -1 too close to the chased target.
    private int Legal(Combatant subject, (int, int) from, (int, int) to, int way)
    {
        Mind mind = subject.Mind;
        // The unsigned casts reject negative coordinates in the same comparison as coordinates
        // past the width or depth.
        if (mind.Grounded || (uint)to.Item1 >= (uint)_width || (uint)to.Item2 >= (uint)_depth)
        {
            return 0;
        }

        int cell = Cell(to);
        if ((cell & 0x30) != 0 || !mind.CrossesZones && (cell & Paralysis) != mind.Zone)
        {
            return 0;
        }

        int across = Math.Abs(to.Item1 - from.Item1);
        int along = Math.Abs(to.Item2 - from.Item2);
        int rise = FloorOf(to) - FloorOf(from);
        bool ranged = true;
        // For a neighbouring tile, someone standing ahead forbids the move. A mind that is not
        // wary may then climb up without the reach and height limits below.
        if (across < 2 && along < 2)
        {
            if (Ahead(subject, way) != 0)
            {
                return 0;
            }

            if (!mind.Wary && rise > 0)
            {
                ranged = false;
            }
        }

        if (ranged)
        {
            // Reach is measured as Manhattan distance in tiles, e.g. a hop from (2,3) to (4,4)
            // costs 3.
            if (across + along > mind.StepReach)
            {
                return 0;
            }

            int height = (mind.Moves & 0xF8) != 0 ? 0x2000 : mind.StepHeight;
            // `&&` binds tighter than `||`: a drop deeper than the limit refuses every mind, a
            // rise above it refuses only wary ones. A mind with any 0xF8 move bit gets the 0x2000
            // limit instead of StepHeight.
            if (mind.Wary && rise > height || rise < -height)
            {
                return 0;
            }
        }

        // Without Nearer set, any reachable tile passes; Follow clears Nearer so that its leaps
        // need not approach the goal.
        if (!mind.Nearer)
        {
            return 1;
        }

        if (mind.Mode == 1)
        {
            Combatant target = At(mind.ChaseTarget);
            if (target != null)
            {
                // The landing tile's centre (tile × 128 + FlinchFront) is compared with the chased
                // target's position; landing inside Stop − 96 of it returns −1, meaning wait
                // instead of leaping.
                long offX = to.Item1 * 128 + FlinchFront - ((int)target.Actor.Position.X & 0xFFFF);
                long offZ = to.Item2 * 128 + FlinchFront - ((int)target.Actor.Position.Z & 0xFFFF);
                long stop = mind.Stop - 96;
                if (offX * offX + offZ * offZ < stop * stop)
                {
                    return -1;
                }
            }
        }

        // Otherwise the move counts only if it brings the tile strictly closer to the goal by
        // squared tile distance.
        return Apart(to, mind.Goal) < Apart(mind.Tile, mind.Goal) ? 1 : 0;
    }

    private static int Apart((int, int) first, (int, int) second)
    {
        // Squared distance in tiles: (2,3) to (5,7) gives 9 + 16 = 25. Only comparisons use it, so
        // no square root is needed.
        return (first.Item1 - second.Item1) * (first.Item1 - second.Item1)
            + (first.Item2 - second.Item2) * (first.Item2 - second.Item2);
    }

    /// The cell beyond a raised step where a leap can come down, if any.
    private (int, int)? Across(Combatant subject, (int, int) ahead, int way, int reach)
    {
        Mind mind = subject.Mind;
        if (_walls == null)
        {
            return null;
        }

        // A negative raw floor means there is no step to leap; the shift pair keeps only the low
        // bits of the height, read as a signed number.
        int top = RawFloor(ahead);
        if (top < 0)
        {
            return null;
        }

        top = top << Numbness >> Numbness;
        // A leap is worth looking for only when the cell ahead stands higher than the current
        // floor and some reach remains.
        if (FloorOf(mind.Tile) >= top || reach == 0)
        {
            return null;
        }

        // Cells beyond the step are scanned out to reach − 1 (at least one). The first one lower
        // than the step decides: it is returned if legal and free, otherwise there is no leap.
        for (int last = Math.Max(reach - 1, 1), step = 1; step <= last; step++)
        {
            (int, int) landing = (ahead.Item1 + step * Directions[way].Item1, ahead.Item2 + step * Directions[way].Item2);
            if (FloorOf(landing) < top)
            {
                if (Legal(subject, mind.Tile, landing, way) <= 0 || TileFree(subject, landing) <= 0)
                {
                    return null;
                }

                return landing;
            }
        }

        return null;
    }

    /// A cell to leap to around a blocked step: 1 to leap, 2 to wait, 0 for none.
    private ((int, int), int) Climb(Combatant subject, int first, int second, int heading)
    {
        Mind mind = subject.Mind;
        if (mind.Grounded)
        {
            return (default, 0);
        }

        int[] ways;
        // When both ways match, the heading is already a direction index and is the only way
        // tried; otherwise the heading is an angle in 4096 units, rounded to the nearest cardinal
        // and tried before the other flanking way.
        if (first == second)
        {
            ways = new[] { heading };
        }
        else
        {
            int quarter = (heading & 0xFFF) >> 10;
            // The remainder within the quarter, past 512 (half of 1024), rounds up; e.g. heading
            // 1600 is quarter 1 with remainder 576, so quarter 2 and cardinal 4.
            if ((heading & 0x3FF) > 512)
            {
                quarter = quarter + 1 & 3;
            }

            ways = new[] { 2 * quarter, first == 2 * quarter ? second : first };
        }

        foreach (int way in ways)
        {
            (int, int) next = Step(mind.Tile, way & 7);
            int legal = Legal(subject, mind.Tile, next, way & 7);
            // The first way that is legal settles the answer, free or not; the second way is tried
            // only when the first is illegal and gives no pit crossing.
            if (legal > 0)
            {
                int free = TileFree(subject, next);
                if (free > 0)
                {
                    return (next, 1);
                }

                // A negative TileFree result is reported as 2, to wait, not as a failure.
                if (free < 0)
                {
                    return (next, 2);
                }

                return (default, 0);
            }

            if (legal < 0)
            {
                return (next, 2);
            }

            var (over, result) = OverPit(subject, next, way & 7);
            if (result != 0)
            {
                return (over, result);
            }
        }

        return (default, 0);
    }

    /// The cell past a pit in a direction, and whether to leap there.
    private ((int, int), int) OverPit(Combatant subject, (int, int) cell, int way)
    {
        Mind mind = subject.Mind;
        // Cells carrying the PopupFrames bit count as pit; any other cell gives no crossing.
        if ((Cell(cell) & PopupFrames) == 0)
        {
            return (cell, 0);
        }

        int span = 0;
        (int, int) landing = cell;
        do
        {
            landing = Step(landing, way);
            span++;
        }
        while ((Cell(landing) & PopupFrames) != 0);

        // The pit must be narrower than StepReach and at most two cells wide; with StepReach 4,
        // pits of one or two cells can be leapt and a pit of three cannot.
        if (span >= Math.Min(mind.StepReach, 3))
        {
            return (landing, 0);
        }

        int legal = Legal(subject, mind.Tile, landing, way);
        if (legal != 1)
        {
            // A landing too near the chased target (−1) becomes 2, to wait.
            return (landing, legal < 0 ? 2 : 0);
        }

        int free = TileFree(subject, landing);
        return (landing, free > 0 ? 1 : free < 0 ? 2 : 0);
    }

    /// Whether a cell lies behind the way one faces.
    private bool Behind(Combatant subject, (int, int) tile)
    {
        Mind mind = subject.Mind;
        if (mind.Closing)
        {
            return false;
        }

        Vector3 position = subject.Actor.Position;
        Combatant target = At(mind.FaceTarget);
        // Facing comes from the angle toward the face target when there is one, otherwise from the
        // actor's own facing, rounded.
        int facing = target != null
            ? Angle(position.X - target.Actor.Position.X, position.Z - target.Actor.Position.Z)
            : (int)MathF.Round(subject.Actor.Facing);
        int angle = 3072 - facing & 4095;
        // The sign of the dot product between the rotated facing and the offset to the tile tells
        // which side of the facing line the tile lies on; a negative value means behind.
        return (long)Cos(angle) * (tile.Item1 - mind.Tile.Item1) + (long)Sin(angle) * (tile.Item2 - mind.Tile.Item2) < 0L;
    }

    private bool Free(Combatant subject, int way, bool flyer)
    {
        if (!flyer)
        {
            return WalkFree(subject, way);
        }

        return FlyFree(subject, way);
    }

    /// Heads toward a direction, stepping, leaping or starting a detour round what blocks the way.
    private void Steer(Combatant subject, int heading, int mode)
    {
        Mind mind = subject.Mind;
        bool flyer = mode >= 2;
        // Bit 0 of Detour marks an active detour; while it is set, steering only follows the wall.
        // Walkers pass Silence and flyers 12 as the cell bit that ends the detour.
        if ((mind.Detour & 1u) != 0u)
        {
            int code = Follow(subject, flyer, flyer ? 12 : Silence);
            if (code < 0)
            {
                EndDetour(mind);
                Face(subject);
                return;
            }

            // Bits 1–3 of Detour hold the detour direction as an index, which Issue turns into an
            // angle for code 5.
            mind.Direction = (int)(mind.Detour >> 1 & 7);
            Issue(subject, code);
            return;
        }

        int quarter = (heading & 0xFFF) >> 10;
        if ((heading & 0x3FF) > 512)
        {
            quarter = quarter + 1 & 3;
        }

        int nearest = 2 * quarter;
        // The distance to the goal along one axis caps how far a leap may look past the step
        // ahead.
        int distance = Math.Abs((nearest & 2) != 0 ? mind.Goal.Item1 - mind.Tile.Item1 : mind.Goal.Item2 - mind.Tile.Item2);
        (int, int)? landing = Across(subject, Step(mind.Tile, nearest), nearest, Math.Min(mind.StepReach, distance));
        if (landing is { } leap)
        {
            mind.LeapTile = leap;
            Issue(subject, 14);
            return;
        }

        int hold = mind.LeapHold;
        // A LeapHold between 1 and 126 suppresses further leap probing.
        bool holding = hold >= 1 && hold <= 126;
        // A heading that is a multiple of 1024 points exactly along a cardinal, so only that
        // cardinal is tested; e.g. heading 2048 gives `2048 >> 9 & 6` = 4.
        if ((heading & 0x3FF) == 0)
        {
            int cardinal = heading >> 9 & 6;
            if (Free(subject, cardinal, flyer))
            {
                // Code 7 keeps Direction as the raw heading angle, unlike code 5, which stores a
                // direction index.
                mind.Direction = (short)heading;
                Issue(subject, 7);
                return;
            }

            if (!holding && Probe(subject, 0, 0, cardinal))
            {
                return;
            }

            // In mode 1 a mind that is not Away only turns to face instead of starting a detour.
            if (mode == 1 && !mind.Away)
            {
                Face(subject);
                return;
            }

            if (Start(subject, mode, () => Exact(subject, cardinal, flyer)))
            {
                Detoured(subject);
                return;
            }

            Face(subject);
            return;
        }

        // Otherwise the heading lies between two cardinals, c0 and c1, with the diagonal `between`
        // in the middle; all three are tested.
        int octant = heading >> 10;
        int c1 = 2 * octant + 2 & 7;
        int c0 = 2 * octant & 7;
        int between = 2 * octant + 1 & 7;
        bool upperFree = Free(subject, c1, flyer);
        bool lowerFree = Free(subject, c0, flyer);
        if (upperFree && lowerFree)
        {
            if (Free(subject, between, flyer))
            {
                mind.Direction = (short)heading;
                Issue(subject, 7);
                return;
            }

            // The diagonal itself is blocked, so the flanking cardinal nearest the heading is
            // taken instead.
            mind.Direction = nearest == c1 ? c1 : c0;
            Issue(subject, 5);
            return;
        }

        if (!upperFree && !lowerFree)
        {
            if (!holding && Probe(subject, c1, c0, heading))
            {
                return;
            }

            if (Start(subject, mode, () => Both(subject, c1, c0, flyer)))
            {
                Detoured(subject);
                return;
            }

            Face(subject);
            return;
        }

        mind.Direction = upperFree ? c1 : c0;
        int blocked = upperFree ? c0 : c1;
        if (!holding && Probe(subject, 0, 0, blocked))
        {
            return;
        }

        bool direct = mode == 0 || mode == 2;
        // In modes 0 and 2 a detour starts only once the tile already matches the goal on the
        // coordinate picked by bit 1 of the free direction. In the other modes the mind must be
        // Away and the blocked cardinal close enough to the heading that its cosine reaches 3959.
        bool detour = direct
            ? (mind.Direction & 2) != 0 ? mind.Tile.Item1 == mind.Goal.Item1 : mind.Tile.Item2 == mind.Goal.Item2
            : mind.Away && !(Cos(blocked * 512 - heading & 4095) < 3959);
        if (!detour)
        {
            Issue(subject, 5);
            return;
        }

        int free = mind.Direction;
        // Side +1 means the upper cardinal c1 is the free one, −1 the lower one.
        int side = upperFree ? 1 : -1;
        if (Start(subject, mode, () => One(subject, free, side, flyer)))
        {
            Detoured(subject);
            return;
        }

        Face(subject);
    }

    private void Detoured(Combatant subject)
    {
        // A new detour starts by stepping in its chosen direction.
        subject.Mind.Direction = (int)(subject.Mind.Detour >> 1 & 7);
        Issue(subject, 5);
    }

    private static bool Start(Combatant subject, int mode, Func<bool> starter)
    {
        // Modes 0 and 2 always try a detour. The others try only when Away and the goal lies
        // within 448 units (3.5 tiles): 3 tiles is 147456 < 200704 and proceeds, 4 tiles is 262144
        // and does not.
        bool direct = mode == 0 || mode == 2;
        if (direct)
        {
            return starter();
        }

        Mind mind = subject.Mind;
        long goalX = mind.Goal.Item1 * 128 - mind.Tile.Item1 * 128;
        long goalZ = mind.Goal.Item2 * 128 - mind.Tile.Item2 * 128;
        if (goalX * goalX + goalZ * goalZ >= 200704L || !mind.Away)
        {
            return false;
        }

        bool started = starter();
        // The starter runs first. Its line fields are then replaced with lines placed just past
        // the goal tile on each axis that still differs, 0 meaning no line.
        int lineX = mind.Tile.Item1 != mind.Goal.Item1 ? mind.Goal.Item1 + (mind.Tile.Item1 < mind.Goal.Item1 ? 1 : 0) : 0;
        int lineZ = mind.Tile.Item2 != mind.Goal.Item2 ? mind.Goal.Item2 + (mind.Tile.Item2 < mind.Goal.Item2 ? 1 : 0) : 0;
        mind.Detour = mind.Detour & 0x3FFFFFu | (uint)(lineX << 22) | (uint)(lineZ << 27);
        return started;
    }

    private bool Probe(Combatant subject, int first, int second, int heading)
    {
        Mind mind = subject.Mind;
        var (tile, result) = Climb(subject, first, second, heading);
        if (result == 2)
        {
            // Waiting arms LeapHold at 254 only when it is not already counting.
            if (mind.LeapHold == 0)
            {
                mind.LeapHold = 254;
            }

            Face(subject);
            return true;
        }

        if (result != 1)
        {
            return false;
        }

        // A leap to a tile behind the facing may be replaced by looking around; when the look
        // happens, no leap is issued this turn.
        if (Behind(subject, tile) && Look(subject, 128, 2))
        {
            return true;
        }

        mind.LeapTile = tile;
        Issue(subject, 14);
        return true;
    }

    private bool Look(Combatant subject, int chance, int kind)
    {
        Mind mind = subject.Mind;
        Order order = mind.Order;
        bool looked = LookAround(subject, chance, kind, mind.Mode);
        // LookAround may change the order, so it is put back, keeping the mind's current order
        // unchanged by the look.
        mind.Order = order;
        if (looked)
        {
            mind.Command = Body.Stand;
        }

        return looked;
    }

    private uint Begin(Combatant subject, bool flyer)
    {
        Mind mind = subject.Mind;
        // The current Run is saved so that Follow can restore it on every detour step.
        mind.DetourRun = mind.Run;
        uint word = mind.Detour;
        // The side (bit 4) is rolled afresh when the counter in bits 5–11 is zero, when bit 16
        // marks the last detour as ended, or when Away; bit 16 is cleared at the same time.
        if ((word >> 5 & 0x7Fu) == 0u || (word & 0x10000u) != 0u || mind.Away)
        {
            word &= 0xFFFEFFFFu;
            word = word & 0xFFFFFFEFu | (uint)(Roll(2) << 4);
            Look(subject, 8, 1);
        }

        // This clears the tried quarters (bits 12–15) and the old neighbour mask before storing
        // the fresh one at Curse.
        word &= 0xFFC30FFFu;
        return word | (uint)(Around(subject, flyer) << Curse);
    }

    private int Around(Combatant subject, bool flyer)
    {
        // One bit per cardinal: 8 for way 0, 4 for 2, 2 for 4, 1 for 6; e.g. only ways 0 and 4
        // free gives 10.
        return (Free(subject, 0, flyer) ? 8 : 0)
            | (Free(subject, 2, flyer) ? 4 : 0)
            | (Free(subject, 4, flyer) ? 2 : 0)
            | (Free(subject, 6, flyer) ? 1 : 0);
    }

    private static uint Commit(Mind mind, uint word, int way)
    {
        // Counts detours started again from the same tile; on the fifth the mind pauses 120 and
        // the count restarts.
        mind.DetourStarts = mind.Tile == mind.DetourTile ? mind.DetourStarts + 1 : 0;
        if (mind.DetourStarts >= 5)
        {
            mind.Pause = 120;
            mind.DetourStarts = 0;
        }

        mind.DetourTile = mind.Tile;
        mind.LeapHold = 0;
        // Keeps bits 0, 4 and 12 up, stores the direction in bits 1–3 and sets the counter in bits
        // 5–11 to 126 (0xFC0 >> 5).
        return word & 0xFFFFF011u | (uint)((way & 7) << 1) | 0xFC0u;
    }

    private static int Side(uint word)
    {
        if ((word & 0x10u) == 0u)
        {
            return -1;
        }

        return 1;
    }

    private bool Both(Combatant subject, int c1, int c0, bool flyer)
    {
        Mind mind = subject.Mind;
        uint word = Begin(subject, flyer);
        int turn = 2 * Side(word);
        // With turn −2, c1 2 and c0 0: 2 − 2 equals c0, so the way is −2 & 7 = 6; with turn +2 it
        // is c0 + 4 = 4.
        int way = (c1 + turn & 7) == c0 ? c0 + turn : c0 + 4;
        if (!Free(subject, way & 7, flyer))
        {
            way = (int)(word >> 1 & 7) + turn;
            if (!Free(subject, way & 7, flyer))
            {
                // On failure the rolled word is still stored, so the chosen side survives to the
                // next attempt.
                mind.Detour = word;
                return false;
            }
        }

        word = Commit(mind, word, way);
        // Both places its end lines just past the current tile, not the goal, on each axis that
        // differs from the goal.
        int lineZ = mind.Tile.Item2 != mind.Goal.Item2 ? mind.Tile.Item2 + (mind.Tile.Item2 < mind.Goal.Item2 ? 1 : 0) : 0;
        int lineX = mind.Tile.Item1 != mind.Goal.Item1 ? mind.Tile.Item1 + (mind.Tile.Item1 < mind.Goal.Item1 ? 1 : 0) : 0;
        mind.Detour = word & 0x3FFFFFu | (uint)(lineZ << 27) | (uint)(lineX << 22) | 1u;
        return true;
    }

    private bool One(Combatant subject, int way, int side, bool flyer)
    {
        Mind mind = subject.Mind;
        uint word = Begin(subject, flyer);
        int turn = Side(word);
        int chosen = way;
        // If the rolled side disagrees with the free side, the opposite way is tried, then a
        // quarter turn from it.
        if (turn != side)
        {
            chosen = way + 4 & 7;
            if (!Free(subject, chosen, flyer))
            {
                chosen = chosen - 2 * turn & 7;
                if (!Free(subject, chosen, flyer))
                {
                    mind.Detour = word;
                    return false;
                }
            }
        }

        Lay(mind, Commit(mind, word, chosen), chosen);
        return true;
    }

    private bool Exact(Combatant subject, int cardinal, bool flyer)
    {
        Mind mind = subject.Mind;
        uint word = Begin(subject, flyer);
        int turn = Side(word);
        // Tries a quarter turn to the rolled side, then its opposite, then straight back.
        int way = cardinal - 2 * turn & 7;
        if (!Free(subject, way, flyer))
        {
            way = way + 4 & 7;
            if (!Free(subject, way, flyer))
            {
                way = cardinal + 4 & 7;
                if (!Free(subject, way, flyer))
                {
                    mind.Detour = word;
                    return false;
                }
            }
        }

        Lay(mind, Commit(mind, word, way), way);
        return true;
    }

    private static void Lay(Mind mind, uint word, int way)
    {
        int lineX = 0;
        int lineZ = 0;
        if ((way & 2) != 0)
        {
            // Only one line is laid, on the axis chosen by bit 1 of the way, and each part is cut
            // to five bits before packing into bits 22–31.
            lineZ = mind.Tile.Item2 + (mind.Tile.Item2 < mind.Goal.Item2 ? 1 : 0);
        }
        else
        {
            lineX = mind.Tile.Item1 + (mind.Tile.Item1 < mind.Goal.Item1 ? 1 : 0);
        }

        mind.Detour = word & 0x3FFFFFu | (uint)(((lineX | lineZ << 5) & 0x3FF) << 22) | 1u;
    }

    private static void EndDetour(Mind mind)
    {
        // Clears bit 0 and the counter, keeps the direction and side, and sets the counter to 30
        // (0x3C0 >> 5).
        mind.Detour = mind.Detour & 0xFFFFF01Eu | 0x3C0u;
    }

    /// One step along a wall being followed: the move code, or -1 once the detour is over.
    private int Follow(Combatant subject, bool flyer, int avoidBit)
    {
        Mind mind = subject.Mind;
        uint word = mind.Detour;
        // Nearer is cleared so that Legal does not demand progress toward the goal during the
        // detour.
        mind.Nearer = false;
        mind.Run = mind.DetourRun;
        if ((word >> 5 & 0x7Fu) == 0u)
        {
            mind.Detour = word;
            return -1;
        }

        int way = (int)(word >> 1 & 7);
        int turn = Side(word);
        // The followed wall lies a quarter turn toward the side; whoever stands there is made to
        // pause briefly unless already paused or carrying a 0x30 move bit.
        int wall = way - 2 * turn & 7;
        int blocker = Ahead(subject, wall);
        if (blocker != 0)
        {
            Mind other = At(blocker - 1)?.Mind;
            if (other != null && (other.Moves & 0x30) == 0 && other.Pause == 0)
            {
                other.Pause = Roll(4) + 4;
            }
        }

        // Once per detour (bit 17), a dead end that cannot be leapt either makes the follower turn
        // around, flip side and forget the tried quarters.
        if (!mind.Away && (word & 0x20000u) == 0u && !Free(subject, way, flyer))
        {
            (int, int) next = Step(mind.Tile, way);
            if (Legal(subject, mind.Tile, next, way) == 0 || TileFree(subject, next) <= 0)
            {
                word |= 0x20000u;
                word ^= 0x10u;
                word &= 0xFFFF0FFFu;
                way = way + 4 & 7;
                word = word & 0xFFFFFFF1u | (uint)(way << 1);
                turn = Side(word);
            }
        }

        // The lines sit in Detour as tile indices; both are read back scaled to world units (×
        // 128) to compare with the position and the goal centre.
        int lineX = (int)(word >> Paralysis & 0xF80u);
        int lineZ = (int)(word >> 27) << 7;
        Vector3 position = subject.Actor.Position;
        int atX = (short)(int)position.X;
        int atZ = (short)(int)position.Z;
        int goalX = mind.Goal.Item1 * 128 + FlinchFront;
        int goalZ = mind.Goal.Item2 * 128 + FlinchFront;
        if (!mind.Away)
        {
            (int, int) beside = Step(mind.Tile, wall);
            // The detour ends when the cell beside, on the wall side, carries avoidBit or lies
            // outside _bounds; bit 16 then marks it as ended.
            if ((Cell(beside) >> avoidBit & 1) != 0
                || beside.Item1 > _bounds.Item1
                || beside.Item2 > _bounds.Item2
                || beside.Item1 < _bounds.Item3
                || beside.Item2 < _bounds.Item4)
            {
                mind.FaceLatch = false;
                mind.Searching = false;
                mind.Detour = word | 0x10000u;
                return -1;
            }

            if (lineZ > 0 && (goalZ < lineZ && atZ < lineZ || lineZ < goalZ && lineZ < atZ))
            {
                mind.Detour = word;
                return -1;
            }

            if (lineX > 0 && (goalX < lineX && atX < lineX || lineX < goalX && lineX < atX))
            {
                mind.Detour = word;
                return -1;
            }
        }
        else
        {
            // When Away the test is reversed: it ends once the subject and the goal are on
            // opposite sides.
            if (lineZ > 0 && (lineZ < goalZ && atZ < lineZ || goalZ < lineZ && lineZ < atZ))
            {
                mind.Detour = word;
                return -1;
            }

            if (lineX > 0 && (lineX < goalX && atX < lineX || goalX < lineX && lineX < atX))
            {
                mind.Detour = word;
                return -1;
            }
        }

        int around = Around(subject, flyer);
        // Unchanged surroundings keep the same heading and walk on.
        if (around == (int)(word >> Curse & 15u))
        {
            mind.Detour = word;
            return 5;
        }

        word = word & 0xFFC3FFFFu | (uint)(around << Curse);
        turn = Side(word);
        // When both the wall side and the diagonal behind it are open, the wall has ended, so the
        // detour stops and the mind may pause briefly.
        if (Free(subject, way - 3 * turn & 7, flyer) && Free(subject, way - 2 * turn & 7, flyer))
        {
            if ((mind.Moves & 0x30) == 0 && mind.Pause == 0)
            {
                mind.Pause = Roll(4) + 4;
            }

            mind.Detour = word | 0x10000u;
            return -1;
        }

        // Bits 2–3 of the word are the quarter of the current way; once all four quarters have
        // been tried the detour gives up.
        uint tried = (word >> 12 | 1u << (int)(word >> 2 & 3)) & 15u;
        word = word & 0xFFFF0FFFu | tried << 12;
        if (tried == 15u)
        {
            mind.Detour = word | 0x10000u;
            return -1;
        }

        // Candidates start at the wall side and turn away from it a quarter at a time, four at
        // most: walk to the first free one, or leap to the first that is legal and free.
        int probe = way - 2 * turn & 7;
        for (int tries = 0; tries < 4; tries++)
        {
            if (Free(subject, probe, flyer))
            {
                if (probe != way)
                {
                    word |= 0x20000u;
                }

                mind.Detour = word & 0xFFFFFFF1u | (uint)(probe << 1);
                return 5;
            }

            (int, int) next = Step(mind.Tile, probe);
            if (Legal(subject, mind.Tile, next, probe) != 0 && TileFree(subject, next) > 0)
            {
                mind.LeapTile = next;
                if (probe != way)
                {
                    word |= 0x20000u;
                }

                mind.Detour = word & 0xFFFFFFF1u | (uint)(probe << 1);
                return 14;
            }

            probe = probe + 2 * turn & 7;
        }

        mind.Detour = word;
        return -1;
    }

    /// Move by move: the chosen code, to animate.
    internal void Issue(Combatant subject, int code)
    {
        Mind mind = subject.Mind;
        // Codes 11 and 12 in the switch can be overridden below; Silence becomes Warp and 12
        // becomes Glide.
        mind.Command = code switch
        {
            5 or 7 => Body.Walk,
            8 => Body.Glide,
            9 or 10 => Body.Fly,
            13 => Body.Warp,
            14 => Body.Leap,
            11 => Body.Land,
            12 => Body.Rise,
            _ => Body.Stand,
        };
        _issued = code;
        if (code == 5)
        {
            // Code 5 carries a direction index; shifting by 9 turns it into 4096-unit angle form,
            // e.g. way 2 becomes 1024.
            mind.Direction = (short)(mind.Direction << 9);
        }

        if (code is Silence or 12)
        {
            // Both codes reset Aground and set LeapTile to the current tile; only Silence reserves
            // that tile.
            mind.Aground = 0;
            mind.LeapTile = mind.Tile;
            if (code == Silence)
            {
                Reserve(mind.LeapTile, true);
            }

            mind.Command = code == Silence ? Body.Warp : Body.Glide;
        }

        if (code == 14)
        {
            // A leap needs its aim computed from LeapTile, which must be set before Issue(…, 14).
            Aim14(subject);
        }
    }

    private void Move(Combatant subject, int mode, int heading)
    {
        // Gait picks the mover; mode 0 heads for the goal tile and any other mode follows the
        // heading.
        Gait gait = subject.Gait;
        if (gait == Gait.Hop)
        {
            if (mode == 0)
            {
                Hop(subject);
                return;
            }

            HopAlong(subject, heading);
            return;
        }

        if (gait == Gait.Fly)
        {
            if (mode == 0)
            {
                FlyTo(subject);
                return;
            }

            FlyAlong(subject, heading);
            return;
        }

        if (mode == 0)
        {
            WalkTo(subject);
            return;
        }

        WalkAlong(subject, heading);
    }

    private void WalkTo(Combatant subject)
    {
        Mind mind = subject.Mind;
        if (mind.Riding != 0)
        {
            Ride(subject);
            return;
        }

        // On the goal tile there is nothing to walk to, so the walker only turns to face.
        if (mind.Goal == mind.Tile)
        {
            Face(subject);
            return;
        }

        // The goal point is the tile's centre in world units (tile × 128 + FlinchFront).
        mind.GoalPoint = (mind.Goal.Item1 * 128 + FlinchFront, mind.Goal.Item2 * 128 + FlinchFront);
        Head(subject, Centre(mind.Goal, subject.Actor.Position.Y));
    }
}
