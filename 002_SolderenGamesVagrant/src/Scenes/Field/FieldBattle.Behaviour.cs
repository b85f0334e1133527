/*
 * Chooses movement and facing orders for field-battle combatants that have an enemy mind. Behave
 * dispatches on the mind's behaviour kind to helpers such as Pursue, Guard, Escort, Flee and
 * WanderAround. These funnel into Chase/ChaseStep, HoldRange/Turn, Face, LookAround and GoTo,
 * which write an Order, goal tile, heading, run flag and Mode onto the combatant's Mind. Most
 * helpers return true once they have issued an order, so callers chain them with || to fall
 * through to the next option. The Mind's latches, timers, bands and look slots persist between
 * calls and steer later choices, while relation bit fields and squared distances indexed by
 * combatant index below 16 are read throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Solderen.Games.Vagrant.Runtime;
using Combatant = Solderen.Games.Vagrant.Battle.FieldBattleController<Solderen.Games.Vagrant.Scenes.Field.EventActor>.Combatant;
using Mind = Solderen.Games.Vagrant.Battle.EnemyMind;
using PlanEntry = Solderen.Games.Vagrant.Battle.EnemyPlanEntry;
using Order = Solderen.Games.Vagrant.Battle.EnemyOrder;
using Behaviour = Solderen.Games.Vagrant.Battle.EnemyBehaviour;
using Body = Solderen.Games.Vagrant.Battle.EnemyBodyCommand;

namespace Solderen.Games.Vagrant.Scenes.Field;

public sealed partial class FieldBattle
{
    /// <summary>
    /// Returns whether an order was issued for this combatant; entry is the first plan, or null
    /// when the plan list is empty, and only the KeepsDistance branch reads it.
    /// </summary>
    private bool Behave(Combatant c, List<Combatant> fighters)
    {
        var m = c.Mind;
        var entry = c.Plans.Count > 0 ? c.Plans[0] : null;
        switch (m.Behaviour)
        {
            case Behaviour.Fighter:
                if (m.Retreating)
                {
                    // A retreating fighter that has no threat to flee from wanders around its home
                    // instead, and reports true either way.
                    if (!Flee(c, run: true, fighters)) Wander(c);
                    return true;
                }
                return Pursue(c, fighters);
            case Behaviour.KeepsDistance:
                if (m.Retreating) return Flee(c, run: true, fighters);
                if (m.Phase is not 0 and not 1 || entry == null) return Pursue(c, fighters);
                // In phase 0 the stop distance is capped at 256, so a reach of 400 gives 256 and a
                // reach of 200 gives 200; phase 1 always uses 256, without backing off.
                var keep = m.Phase == 0 ? Math.Min(256, Reach(c, entry)) : 256;
                return Chase(c, (Combatant)entry.Target, keep, false) || HoldRange(c, (Combatant)entry.Target);
            case Behaviour.FollowsAlly:
                if (Pursue(c, fighters)) return true;
                // Relation value 2 in bits 6–7 marks the combatant to follow.
                var ally = FirstWith(c, 2, fighters);
                if (ally == null) return false;
                // Distances are squared and 409600 is 640 squared: beyond 640 units it paths to
                // the ally's tile, otherwise it wanders within 5 tiles of it.
                if (m.Distances[ally.Index] > 409600u)
                    GoTo(c, TileOf(ally), 0);
                else
                    WanderAround(c, TileOf(ally), 5);
                return true;
            case Behaviour.Escort:
                return Escort(c, 288, backsOff: true);
            case Behaviour.ScaredEscort:
                // When escorting issues nothing, it tries Flee against each fighter in turn,
                // stopping at the first flee that succeeds.
                if (Escort(c, 384, backsOff: false)) return true;
                foreach (var f in fighters)
                {
                    var rel = m.Relations[f.Index];
                    // Fighters whose bits 6–7 are already 3, or whose bits 20–26 are zero, are
                    // skipped.
                    if ((rel >> 6 & 3u) == 3u || (rel >> 20 & 127u) == 0) continue;
                    // ORing in 192 sets bits 6–7 for this one fighter so Flee can count it, which
                    // also needs bit 5; afterwards bits 6–7 are rewritten from bits 28–29 of the
                    // relation.
                    m.Relations[f.Index] = rel | 192u;
                    var fled = Flee(c, run: false, fighters);
                    m.Relations[f.Index] = (m.Relations[f.Index] & ~192u) | ((m.Relations[f.Index] >> 28) & 3u) << 6;
                    if (fled) return true;
                }
                return false;
            case Behaviour.Berserk:
                // Only with a Token of at least 32 does it try its plans; otherwise it closes to
                // 256 units of Ashley or turns toward it.
                if (m.Token >= 32 && Pursue(c, fighters)) return true;
                return Chase(c, Ashley, 256, false) || HoldRange(c, Ashley);
            case Behaviour.Bodyguard:
                return Guard(c, fighters);
            case Behaviour.Patroller:
                if (m.Retreating)
                {
                    if (!Flee(c, run: true, fighters)) Wander(c);
                    return true;
                }
                // A patroller always reports true, because Patrol is the last resort.
                if (Pursue(c, fighters)) return true;
                Patrol(c);
                return true;
            case Behaviour.PackHunter:
                if (m.Retreating) return Flee(c, run: true, fighters);
                var hunted = FirstWith(c, 3, fighters);
                // Hunting needs both a relation-3 combatant and a relation-2 one; without either
                // it falls back to ordinary pursuit.
                if (hunted == null || FirstWith(c, 2, fighters) == null) return Pursue(c, fighters);
                return Chase(c, hunted, 1024, true) || Pursue(c, fighters);
            case Behaviour.FinalForm:
                return FinalForm(c);
            default:
                return false;
        }
    }

    /// <summary>
    /// Positions this combatant between its leader and the first relation-3 combatant, otherwise
    /// stays near the leader, and flees when neither works.
    /// </summary>
    private bool Guard(Combatant c, List<Combatant> fighters)
    {
        var m = c.Mind;
        var hunted = FirstWith(c, 3, fighters);
        // A leader index of 16 or more, or the combatant's own index, means there is no leader.
        var beside = m.Leader < 16 && m.Leader != c.Index ? At(m.Leader) : null;
        var ally = beside?.Mind != null && (m.Relations[beside.Index] >> 6 & 3u) == 2u;
        // The previous Protecting value is kept before overwriting so a guard reaching the flee
        // fallback after protecting can raise Lost and flash.
        var protecting = m.Protecting;
        m.Protecting = ally;
        // Interception needs the leader relation's bit 5 as well as a hunted combatant.
        if (hunted != null && ally && (m.Relations[beside!.Index] & 32u) != 0)
        {
            var a = beside.Actor.Position;
            var huntedTile = Centre(TileOf(hunted), 0f);
            var fromLeader = Angle(huntedTile.X - (a.X - 64f), huntedTile.Z - (a.Z - 64f));
            var tome = Angle(c.Actor.Position.X - a.X, c.Actor.Position.Z - a.Z);
            // The expression is the cosine of the angle between the leader-to-hunted and
            // leader-to-self directions, and the shift drops the extra fixed-point scale of the
            // product.
            var side = (Cos(fromLeader) * Cos(tome) + Sin(fromLeader) * Sin(tome)) >> 12;
            // Intercept counts down each call. Once set to 10, the branch keeps running for the
            // following calls whatever the angle, until the count reaches 0 again.
            if (m.Intercept != 0) m.Intercept--;
            if (side >= -1200 || m.Intercept != 0)
            {
                var leaderTile = Centre(TileOf(beside), a.Y);
                var direction = huntedTile - leaderTile;
                direction.Y = 0;
                // The aim lies 320 units from the leader's tile centre toward the hunted tile on
                // the ground plane, or at the leader's tile when both centres coincide. Math.Floor
                // makes an aim X of -10 map to tile -1 rather than 0.
                var aim = leaderTile + (direction.LengthSquared() > 0 ? direction.Normalized() * 320f : Godot.Vector3.Zero);
                m.Goal = ((int)Math.Floor(aim.X / 128), (int)Math.Floor(aim.Z / 128));
                m.Run = true;
                m.Order = Order.Path;
                if (m.Intercept == 0) m.Intercept = 10;
                return true;
            }
        }
        if (ally)
        {
            // 147455 is one below 384 squared, so when the leader is within 384 units of the
            // hunted combatant the guard just turns toward the leader.
            if (hunted != null && beside!.Mind.Distances[hunted.Index] <= 147455u)
            {
                m.FaceTarget = beside.Index;
                Face(c);
                return true;
            }
            if (Chase(c, beside!, 320, backsOff: true) || HoldRange(c, beside!)) return true;
        }
        if (hunted == null) return Flee(c, run: true, fighters);
        if (protecting)
        {
            m.Lost = true;
            Flash(c, 6, 0);
        }
        return Flee(c, run: true, fighters) || Flee(c, run: true, fighters);
    }

    /// <summary>
    /// In phase 0 it first tries to engage its first plan; otherwise it stays within distance of
    /// its Leader and returns false when there is no leader.
    /// </summary>
    private bool Escort(Combatant c, int distance, bool backsOff)
    {
        var m = c.Mind;
        if (m.Phase == 0 && c.Plans.Count > 0 && Engage(c, c.Plans[0])) return true;
        if (m.Leader >= 16) return false;
        var leader = At(m.Leader);
        if (leader == null) return false;
        if (Chase(c, leader, distance, backsOff))
        {
            // Once inside the near band of the leader and not in state 7, it turns to face its
            // first plan's target instead.
            if (m.Band == 1 && m.State != 7 && c.Plans.Count > 0)
            {
                m.FaceTarget = c.Plans[0].Target.Index;
                Face(c);
            }
            return true;
        }
        return HoldRange(c, leader);
    }

    private static Combatant? FirstWith(Combatant c, int relation, List<Combatant> fighters)
    {
        // Finds the first fighter other than c, with index below 16, whose relation bits 6–7 equal
        // the given value; list order decides between several matches.
        return fighters.Find(k => k != c && k.Index < 16 && (c.Mind.Relations[k.Index] >> 6 & 3u) == relation);
    }

    /// <summary>
    /// Phase 0 follows the plans; phases 1 and 2 drop the token and fall back to Ashley, plan
    /// targets and the nearest relation-3 fighter.
    /// </summary>
    private bool Pursue(Combatant c, List<Combatant> fighters)
    {
        switch (c.Mind.Phase)
        {
            case 0:
                if (c.Plans.Count == 0) return false;
                if (RunState(c, c.Plans[0])) return true;
                // If the first plan issues nothing, only the first later plan whose Horizon has
                // passed and that targets someone else is tried.
                for (var i = 1; i < c.Plans.Count; i++)
                    if (c.Plans[i].Horizon < _planClock && c.Plans[i].Target != c.Plans[0].Target)
                        return RunState(c, c.Plans[i]);
                return false;
            case 1:
                ReleaseToken(c);
                if (Relation(c, Ashley) == 3 && (Chase(c, Ashley, 640, backsOff: true) || HoldRange(c, Ashley))) return true;
                if (c.Plans.Count == 0) return false;
                var first = c.Plans[0].Target;
                int hunting;
                bool backsOff;
                // A relation-3 first target is chased to 640 with backing off; otherwise the
                // second plan's reach is the stop distance and a lone plan gives up.
                if (Relation(c, (Combatant)first) == 3) { hunting = 640; backsOff = true; }
                else if (c.Plans.Count < 2) return false;
                else { hunting = Reach(c, c.Plans[1]); backsOff = false; }
                return Chase(c, (Combatant)first, hunting, backsOff) || HoldRange(c, (Combatant)first) || Nearest(c, fighters);
            case 2:
                ReleaseToken(c);
                // && binds tighter than ||, so Nearest runs when Ashley is not relation 3 or when
                // neither chasing nor turning toward Ashley issued an order.
                return Relation(c, Ashley) == 3 && (Chase(c, Ashley, 640, backsOff: true) || HoldRange(c, Ashley)) || Nearest(c, fighters);
            default:
                return false;
        }
    }

    /// <summary>
    /// Picks the relation-3 fighter with the smallest squared distance, keeping the earlier one on
    /// ties, and chases it to 640 or turns toward it.
    /// </summary>
    private bool Nearest(Combatant c, List<Combatant> fighters)
    {
        var m = c.Mind;
        Combatant? best = null;
        foreach (var f in fighters)
            if (f.Index < 16 && (m.Relations[f.Index] >> 6 & 3u) == 3u)
                if (best == null || m.Distances[f.Index] < m.Distances[best.Index]) best = f;
        return best != null && (Chase(c, best, 640, backsOff: true) || HoldRange(c, best));
    }

    /// <summary>
    /// Drives the plan by the mind's State: 2 moves to and holds a Spot, 1 approaches the target, 7
    /// drops the token and deals only with Ashley.
    /// </summary>
    private bool RunState(Combatant c, PlanEntry e)
    {
        var m = c.Mind;
        if (c.Plans.Count == 0 || e.Target.Mind == null) return false;
        var target = e.Target;
        switch (m.State)
        {
            case 2:
                // An unready plan, or a spot too close to the target, falls back to the state 1
                // approach.
                if (!Ready(c, e)) goto case 1;
                var (reach, slack, flags) = Measure(c, e);
                var spot = Centre(m.Spot, 0f);
                spot.Y = FloorOf(m.Spot);
                // With flag bit 1, the root of the spot-to-target distance is compared with
                // Root(reach) minus slack.
                if ((flags & 2) != 0 && Root(Distance(spot, m.Height, target.Origin.ToGodot(), target.Mind.Height)) < Root(reach) - slack) goto case 1;
                var goal = Centre(m.Goal, 0f);
                goal.Y = FloorOf(m.Goal);
                // 65535 is one below 256 squared, so within 256 units of the goal tile centre it
                // wanders within 2 tiles of Spot while facing the target; otherwise it runs to
                // Spot.
                if (Distance(c.Actor.Position, 0, goal, 0) <= 65535u)
                {
                    m.FaceTarget = target.Index;
                    WanderAround(c, m.Spot, 2);
                    return true;
                }
                m.Run = true;
                GoTo(c, m.Spot, 256);
                return true;
            case 1:
                var reach41 = Reach(c, e);
                // With mind Moves bit 8 set the window is 8064; otherwise reach plus 32 per
                // ReachBonus, so reach 300 with bonus 2 gives 364.
                long windowX41 = (m.Moves & 8) != 0 ? 8064 : reach41 + 32 * m.ReachBonus;
                int stop41;
                bool backsOff41;
                var engages = true;
                // A relation-2 target is approached to its reach without backing off. A target it
                // may not engage is held at the larger of the window and 640, so window 364 gives
                // a stop of 640, and it is not counted as engaging.
                if (Relation(c, (Combatant)target) == 2) { stop41 = reach41; backsOff41 = false; }
                else if (MayEngage(c, e)) { stop41 = reach41; backsOff41 = true; }
                else { stop41 = Root(Math.Max(windowX41 * windowX41, 409600L)); backsOff41 = true; engages = false; }
                if (engages)
                {
                    // _engagers counts engaging combatants; the token is taken only inside the
                    // window and with relation bit 0 set.
                    _engagers++;
                    if (m.Distances[target.Index] < windowX41 * windowX41 && (m.Relations[target.Index] & 1u) != 0)
                        AcquireToken(c);
                }
                return Chase(c, (Combatant)target, stop41, backsOff41) || HoldRange(c, (Combatant)target);
            case 7:
                ReleaseToken(c);
                return Relation(c, Ashley) == 3 && (Chase(c, Ashley, 640, backsOff: true) || HoldRange(c, Ashley));
            default:
                return false;
        }
    }

    /// <summary>
    /// Same approach as state 1's engage branch but with the plain reach-based window; returns
    /// false when MayEngage refuses.
    /// </summary>
    private bool Engage(Combatant c, PlanEntry e)
    {
        var m = c.Mind;
        if (!MayEngage(c, e)) return false;
        var reach = Reach(c, e);
        long windowX = reach + 32 * m.ReachBonus;
        _engagers++;
        if (m.Distances[e.Target.Index] < windowX * windowX && (m.Relations[e.Target.Index] & 1u) != 0)
            AcquireToken(c);
        return Chase(c, (Combatant)e.Target, reach, backsOff: true) || HoldRange(c, (Combatant)e.Target);
    }

    /// <summary>
    /// Does nothing when the mode is unchanged, so per-mode memory survives repeated calls. Each
    /// real change clears Looks[mode], which is the slot LookAround uses for modes 1 and 6.
    /// </summary>
    private static void SetMode(Combatant c, int mode)
    {
        var m = c.Mind;
        if (mode == m.Mode) return;
        if (mode == 1)
        {
            m.Searching = false;
            m.ChaseTarget = 0;
            m.SearchTimer = 0;
            m.FaceLatch = false;
            m.Band = 0;
        }
        if (mode == 6)
        {
            m.TurnLatch = false;
            m.TurnGoal = (-1, -1);
        }
        m.Mode = mode;
        m.Looks[mode] = (0, 0);
    }

    /// <summary>
    /// A target without a mind or with index 16 or more returns true with no order, which also
    /// stops the caller's fallbacks.
    /// </summary>
    private bool Chase(Combatant c, Combatant t, int stop, bool backsOff)
    {
        var m = c.Mind;
        if (t.Mind == null || t.Index >= 16) return true;
        // Switching targets drops the search, band and facing memory built up against the old one.
        if (m.ChaseTarget != t.Index)
        {
            m.Searching = false;
            m.SearchTimer = 0;
            m.FaceLatch = false;
            m.Band = 0;
            m.LastFlag = false;
            m.LastChaseTarget = 0;
        }
        m.ChaseTarget = t.Index;
        m.Stop = stop;
        m.Goal = Aim(c, t);
        // Mode 1 is entered only when ChaseStep issued something.
        if (!ChaseStep(c, t, backsOff)) return false;
        SetMode(c, 1);
        return true;
    }

    private bool ChaseStep(Combatant c, Combatant t, bool backsOff)
    {
        // Squaring in long keeps large stop distances from overflowing int.
        static long Square(int v) => (long)v * v;

        var m = c.Mind;
        var stop = m.Stop;
        if (t == c)
        {
            m.Order = Order.Stand;
            return true;
        }
        var pos = t.Actor.Position;
        // The target position is quantised to 64-unit cells, so an X of 200 gives cell 3.
        var half = ((int)pos.X >> 6, (int)pos.Z >> 6);
        if (half == m.TargetHalf && stop == m.LastStop && t.Index == m.LastChaseTarget && backsOff == m.LastFlag)
        {
            // After more than 180 calls with the same cell, stop, target and flag, FaceLatch is
            // cleared and the counter restarts.
            if (m.Unchanged++ > 180)
            {
                m.Unchanged = 0;
                m.FaceLatch = false;
            }
        }
        else
        {
            m.Unchanged = 0;
            m.FaceLatch = false;
        }
        m.LastFlag = backsOff;
        m.LastChaseTarget = t.Index;
        m.LastStop = stop;
        var rel = m.Relations[t.Index];
        var dist = m.Distances[t.Index];
        // With relation bit 0 set, Band is a hysteresis: for stop 640 band 1 starts at 544 units,
        // drops back beyond 640, band 2 starts at 512 and returns to band 1 beyond 608. A clear
        // bit 2 forces band 0.
        if ((rel & 1u) != 0)
        {
            m.Searching = false;
            if ((rel & 4u) == 0) m.Band = 0;
            switch (m.Band)
            {
                case 0:
                    if (dist <= Square(stop - 96)) m.Band = 1;
                    break;
                case 1:
                    if (dist > Square(stop)) m.Band = 0;
                    else if (dist <= Square(stop - 128)) m.Band = 2;
                    break;
                case 2:
                    if (dist > Square(stop - 32)) m.Band = 1;
                    break;
            }
            // The latch is read before the demotion below, so a latched face still wins in bands 0
            // and 1.
            var latched = m.Band != 2 && m.FaceLatch;
            // Without backing off, band 2 is treated as band 1, so the combatant faces instead of
            // stepping away.
            if (!backsOff && m.Band == 2) m.Band = 1;
            if (latched || m.Band == 1)
            {
                m.FaceTarget = t.Index;
                Face(c);
            }
            else if (m.Band == 0)
            {
                // Running keeps 128 extra units of slack while walking and already running: with
                // stop 640 it keeps running until within 768, but starts only beyond 640.
                long keep = stop + (_walking.Contains(c) && m.Run ? 128 : 0);
                m.Run = keep * keep < dist;
                m.FaceTarget = t.Index;
                m.Closing = true;
                m.Descends |= backsOff;
                m.Order = Order.Path;
                // With Moves bit 8, the offset to the goal tile centre (tile × 128 + 64) is cut to
                // 16 bits. PointAt then gets the angle from goal to self and that distance minus
                // |stop − 96|.
                if ((m.Moves & 8) != 0)
                {
                    var aimed = m.Goal;
                    var x = (int)c.Actor.Position.X;
                    var z = (int)c.Actor.Position.Z;
                    var gx = aimed.Item1 * 128 + 64;
                    var gz = aimed.Item2 * 128 + 64;
                    long dx = (short)(x - gx);
                    long dz = (short)(z - gz);
                    m.Aimed = aimed;
                    PointAt(c, m.Tile, Angle(x - gx, z - gz) & 4095, Root(dx * dx + dz * dz) - Math.Abs(stop - 96));
                    // If the goal has become the combatant's own tile, Beside is set and the aimed
                    // tile is restored as goal.
                    if (m.Goal == m.Tile)
                    {
                        m.Beside = true;
                        m.Goal = aimed;
                    }
                }
            }
            else
            {
                if (m.KeepsFacing)
                {
                    m.Run = true;
                    m.FacePoint = pos.ToNumerics();
                }
                else
                {
                    m.FaceTarget = t.Index;
                }
                // Adding 2048, half the 4096-unit circle used by the & 4095 masks, turns the
                // heading to point away from the target.
                m.Heading = Toward(c, pos) + 2048;
                m.GoalPoint = ((int)pos.X, (int)pos.Z);
                m.Wary = m.Away = true;
                m.Order = Order.Away;
                // While walking, the latch keeps it facing the target on the next calls until band
                // 2 is left and the latch clears.
                if (_walking.Contains(c)) m.FaceLatch = true;
            }
        }
        else
        {
            // With relation bit 0 clear and bit 1 set, a mind with SearchesLost starts a 255-call
            // search of the last known tile. TargetHalf is in 64-unit cells, so >> 1 gives
            // 128-unit tiles; cell (7, 9) becomes tile (3, 4).
            if (!m.Searching && (rel & 2u) != 0)
            {
                if (m.SearchesLost)
                {
                    m.Searching = true;
                    m.SearchTimer = 255;
                    m.LastKnown = (m.TargetHalf.Item1 >> 1, m.TargetHalf.Item2 >> 1);
                }
                else
                {
                    // Otherwise relation bit 5 ends the chase, or else it flashes and looks around
                    // in slot 1.
                    if ((rel & 32u) != 0) return false;
                    Flash(c, 7, 40);
                    return LookAround(c, 128, 1, 1);
                }
            }
            if (m.FaceLatch)
            {
                m.FaceTarget = t.Index;
                Face(c);
            }
            else
            {
                if (!m.Searching) return false;
                if (m.SearchTimer != 0) m.SearchTimer--;
                // On reaching the last known tile it looks around and ends the search once the
                // look finishes.
                if (m.LastKnown == m.Tile)
                {
                    if ((rel & 32u) != 0) return false;
                    Flash(c, 7, 40);
                    if (LookAround(c, 128, 1, 1)) return true;
                    m.Searching = false;
                    return false;
                }
                if (m.SearchTimer == 0)
                {
                    m.Searching = false;
                    return false;
                }
                m.Run = true;
                m.Closing = true;
                m.Goal = m.LastKnown;
                m.Order = Order.Path;
            }
        }
        // TargetHalf is only updated when an order was issued; the early returns leave the
        // previous cell for the next comparison.
        m.TargetHalf = half;
        return true;
    }

    private void KeepChase(Combatant c)
    {
        var m = c.Mind;
        // Only in chase mode does it refresh the remembered target cell to the chase target's
        // current position.
        if (m.Mode != 1) return;
        var t = At(m.ChaseTarget);
        if (t != null) m.TargetHalf = ((int)t.Actor.Position.X >> 6, (int)t.Actor.Position.Z >> 6);
    }

    /// <summary>
    /// Sets the goal to the target's tile and turns in place; mode 6 is entered only if Turn issued
    /// an order.
    /// </summary>
    private bool HoldRange(Combatant c, Combatant t)
    {
        var m = c.Mind;
        if (t.Index >= 16) return false;
        m.Goal = TileOf(t);
        if (!Turn(c, t)) return false;
        SetMode(c, 6);
        return true;
    }

    private bool Turn(Combatant c, Combatant t)
    {
        var m = c.Mind;
        if (t == c) { m.Order = Order.Stand; return true; }
        // A TurnSpeed of 0 means this mind never turns in place.
        if (m.TurnSpeed == 0) return false;
        var to = Toward(c, t.Actor.Position);
        var co = m.Relations[t.Index];
        // The turn latches when the goal tile changed and relation bit 5 is set, capturing the
        // direction to the target at that moment.
        if (m.Goal != m.TurnGoal && (co & 32u) != 0 && !m.TurnLatch)
        {
            m.TurnLatch = true;
            m.TurnAngle = to;
            m.TurnGoal = m.Goal;
        }
        if (!m.TurnLatch) return false;
        m.TurnRate = m.TurnSpeed;
        // Until facing plus Twist matches the latched angle modulo 4096, it keeps turning toward
        // that angle.
        if (((int)c.Actor.Facing + m.Twist & 4095) != ((int)m.TurnAngle & 4095)) { m.TurnTo = m.TurnAngle; m.Order = Order.Turn; return true; }
        // Once facing, a cleared bit 5 starts a look in slot 6, and the latch drops when the look
        // ends.
        if ((co & 32u) == 0)
        {
            if (LookAround(c, 128, 1, 6)) return true;
            m.TurnLatch = false;
            return false;
        }
        m.TurnAngle = to;
        m.TurnGoal = m.Goal;
        m.TurnTo = to;
        m.Order = Order.Turn;
        return true;
    }

    /// <summary>
    /// Faces, in order of priority, the FaceTarget combatant, then FacePoint, then the highest of
    /// the four neighbouring floor tiles; Hover returning true skips all of this.
    /// </summary>
    private void Face(Combatant c)
    {
        var m = c.Mind;
        if (Hover(c)) return;
        m.TurnRate = m.DefaultTurn;
        // Index 16 means no face target, since combatant indices are below 16.
        if (m.FaceTarget != 16)
        {
            var target = At(m.FaceTarget);
            if (target != null)
            {
                m.TurnTo = Toward(c, target.Actor.Position);
                m.Order = Order.Turn;
                m.Command = Body.Turn;
                return;
            }
        }
        if (m.FacePoint is { } point)
        {
            m.TurnTo = Toward(c, point.ToGodot());
            m.BodyTurn = true;
            m.Order = Order.Turn;
            m.Command = Body.Turn;
            return;
        }
        var facing = (short)(int)c.Actor.Facing + m.Twist;
        var quarter = (facing & 4095) >> 10;
        // Rounds facing to the nearest of four even direction indices: facing 1500 is quarter 1
        // with remainder 476, giving 2, while 1600 has remainder 576 and gives 4.
        var dir = (facing & 1023) <= 512 ? 2 * quarter : (quarter + 1 & 3) * 2;
        var highest = int.MinValue;
        var best = -1;
        for (var i = 0; i < 4; i++)
        {
            // dir accumulates, so offsets 0, 2, 6 and 12 visit every even direction once; starting
            // at 2 it checks 2, 4, 0, 6.
            dir = dir + 2 * i & 7;
            // & 255 turns a step below 0 into 255, which the bounds check rejects on maps narrower
            // than 256 tiles.
            var x = m.Tile.Item1 + Directions[dir].Item1 & 255;
            var z = m.Tile.Item2 + Directions[dir].Item2 & 255;
            if (x < _width && z < _depth)
            {
                var floor = FloorOf((x, z));
                // The strict comparison keeps the first checked direction when floors tie.
                if (floor > highest)
                {
                    highest = floor;
                    best = dir;
                }
            }
        }
        if (best < 0)
        {
            m.Order = Order.Stand;
            m.Command = Body.Stand;
            return;
        }
        // Eight directions of 512 units each span the 4096-unit circle.
        m.TurnTo = best << 9;
        m.Order = Order.Turn;
        m.Command = Body.Turn;
    }

    /// <summary>
    /// Looks[slot] holds the calls left and the kind of the current look. An empty slot starts a
    /// new one, depending on a Roll(128) compared with chance, and kind 3 never starts.
    /// </summary>
    private bool LookAround(Combatant c, int chance, int kind, int slot)
    {
        var m = c.Mind;
        var (left, look) = m.Looks[slot];
        if (left == 0)
        {
            if (kind == 3 || chance < Roll(128)) return false;
            // Look lengths by kind are 20, 70, 24 and 1 calls.
            left = new[] { 20, 70, 24, 1 }[kind];
            look = kind;
        }
        m.Looks[slot] = (left - 1, look);
        // Only kinds 1 and 2 issue an order; other kinds just count down and return false.
        if (kind is not (1 or 2)) return false;
        // Glance follows the count before this call's decrement: kind 2 gives 1280 while 11 or
        // more are left, and kind 1 gives 800 from 53, -800 from 18, and 0 below.
        m.Glance = kind == 2 ? (left < 11 ? 0 : 1280) : left >= 53 ? 800 : left >= 18 ? -800 : 0;
        m.Order = Order.Stand;
        m.Command = Body.Stand;
        // The last call of a look returns false so the caller can move on.
        return left >= 2;
    }

    /// <summary>
    /// Averages the positions of fighters whose relation bits 5–7 are all set, remembers that
    /// point's tile as the threat and heads away from it.
    /// </summary>
    private bool Flee(Combatant c, bool run, List<Combatant> fighters)
    {
        var m = c.Mind;
        var x = 0;
        var z = 0;
        var seen = false;
        foreach (var f in fighters)
        {
            if (f.Index >= 16 || (m.Relations[f.Index] >> 5 & 7u) != 7u) continue;
            var fx = (int)f.Actor.Position.X & 65535;
            var fz = (int)f.Actor.Position.Z & 65535;
            if (!seen)
            {
                x = fx;
                z = fz;
            }
            else
            {
                // + binds tighter than >>, so each new fighter halves the earlier weight: X
                // positions 100, 300 and 500 give 200 then 350.
                x = x + fx >> 1;
                z = z + fz >> 1;
            }
            seen = true;
        }
        if (seen)
        {
            // Seeing a threat arms 90 calls of continued fleeing, and >> 7 converts positions to
            // 128-unit tiles.
            m.FleeTimer = 90;
            m.Threat = (x >> 7, z >> 7);
        }
        else
        {
            if (m.FleeTimer != 0) m.FleeTimer--;
            // With no threat seen, fleeing continues only while already in flee mode and the timer
            // has not run out.
            if (m.FleeTimer == 0 || m.Mode != 4) return false;
        }
        var point = Centre(m.Threat, c.Actor.Position.Y);
        m.Goal = m.Threat;
        m.Run = run;
        m.FacePoint = point.ToNumerics();
        m.GoalPoint = (m.Threat.Item1 * 128 + 64, m.Threat.Item2 * 128 + 64);
        m.Heading = Toward(c, point) + 2048;
        m.Away = true;
        m.Order = Order.Away;
        SetMode(c, 4);
        return true;
    }

    private void GoTo(Combatant c, (int, int) tile, int radius)
    {
        var m = c.Mind;
        m.Goal = tile;
        SetMode(c, 2);
        // Uses the floor height at the tile centre, or the combatant's own height when there is
        // none, and measures a 3D distance.
        var target = Centre(tile, _view.FloorAt(Centre(tile, 0f)) ?? c.Actor.Position.Y);
        // A radius of 0 can never be undercut, so it always paths.
        m.Order = (target - c.Actor.Position).LengthSquared() < radius * radius ? Order.Stand : Order.Path;
    }

    private void Wander(Combatant c)
    {
        WanderAround(c, c.Mind.Home, c.Mind.HomeRadius);
    }

    /// <summary>
    /// Wandering cycles WanderCount through MoveFrames calls of movement and then IdleFrames calls
    /// of facing about; a dormant mind waits first.
    /// </summary>
    private void WanderAround(Combatant c, (int, int) home, int radius)
    {
        var m = c.Mind;
        if (m.Mode != 3)
        {
            m.WanderState = 0;
            m.Stall = 0;
        }
        SetMode(c, 3);
        // The counter wraps at 16 bits.
        m.WanderCount = m.WanderCount + 1 & 65535;
        if (m.Dormant == 1)
        {
            // A dormant mind waits at least 31 calls, then each call either resets the count or
            // wakes up depending on a Roll(128) against 44.
            if (m.WanderCount < 31) return;
            if (Roll(128) >= 44)
            {
                m.WanderCount = 0;
                return;
            }
            m.Dormant = 2;
        }
        // At the end of moving, a low roll restarts moving at once. At the end of idling, a low
        // roll repeats the idle, otherwise moving restarts.
        if (m.WanderCount == m.MoveFrames)
        {
            if (Roll(128) < 44) m.WanderCount = 0;
        }
        else if (m.WanderCount >= m.IdleFrames + m.MoveFrames)
        {
            m.WanderCount = Roll(128) < 44 ? m.MoveFrames : 0;
        }
        m.CrossesZones = true;
        Afresh(m);
        if (m.WanderCount >= m.MoveFrames)
        {
            Face(c);
            return;
        }
        // odds is 2 to the power of the low five bits of Chance; a Roll(odds) of zero forces a new
        // heading.
        var odds = 1 << (m.Chance & 31);
        // Radii of 63 or more roam on a free heading rather than walking a tile route around home.
        if (radius >= 63)
        {
            if (m.WanderState == 0 || Roll(odds) == 0 || m.Stall == 0)
            {
                m.WanderState = 1;
                m.Stall = 60;
                var start = 2 * Roll(4);
                m.WanderHeading = -1;
                for (var i = 0; i < 4; i++)
                {
                    var dir = start + 2 * i & 7;
                    if (Free(c, dir, m.Airborne))
                    {
                        // Spreads the heading up to 256 units either side of the chosen direction,
                        // so direction 2 gives 768 upward. The 16-bit mask turns a negative spread
                        // around direction 0 into a negative short heading below.
                        m.WanderHeading = dir * 512 - 256 + Roll(512) & 65535;
                        break;
                    }
                }
                if (m.WanderHeading < 0) m.WanderHeading = Roll(4096);
            }
            Stalled(m);
            var heading = (short)m.WanderHeading >> 9;
            // The tile ahead and the one two directions further are checked; a missing floor
            // zeroes Stall so the next call picks a new heading.
            foreach (var dir in new[] { heading, heading + 2 & 7 })
            {
                var ahead = dir < 0 ? m.Tile : Step(m.Tile, dir);
                if (_view.FloorAt(Centre(ahead, c.Actor.Position.Y)) == null)
                {
                    m.Stall = 0;
                    break;
                }
            }
            m.Heading = (short)m.WanderHeading;
            m.Order = Order.Away;
            return;
        }
        m.Wary = true;
        if (Roll(odds) == 0) m.WanderState = 0;
        switch (m.WanderState)
        {
            case 0:
                m.WanderHeading = -1;
                m.WalkSteps = 0;
                m.Stall = 60;
                m.WanderState = 1;
                Face(c);
                return;
            case 1:
                // RandomWalk returns -1 when no walk is possible, 0 while still extending the
                // route and 1 once it is long enough to follow.
                var walked = RandomWalk(c, home, radius);
                if (walked < 0)
                {
                    m.WanderState = 0;
                }
                else if (walked > 0)
                {
                    m.WanderState = 2;
                    m.Goal = m.WalkTile;
                }
                Face(c);
                return;
            case 2:
                m.Goal = m.WalkTile;
                m.Order = m.Goal == m.Tile ? Order.Stand : Order.Path;
                Stalled(m);
                // Arriving, or standing still for 60 calls, restarts with a fresh route.
                if (m.Goal == m.Tile || m.Stall == 0) m.WanderState = 0;
                return;
            default:
                m.WanderState = 0;
                Face(c);
                return;
        }
    }

    /// <summary>
    /// Stall refills to 60 whenever the mind is not Still and counts down to 0 while it is.
    /// </summary>
    private static void Stalled(Mind m)
    {
        if (!m.Still)
        {
            m.Stall = 60;
            return;
        }
        if (m.Stall != 0) m.Stall--;
    }

    /// <summary>
    /// Extends a route from the start tile by one random walkable cardinal step per call,
    /// restarting at from when WalkSteps is 0.
    /// </summary>
    private int RandomWalk(Combatant c, (int, int) from, int radius)
    {
        var m = c.Mind;
        if (radius == 0) return -1;
        if (m.WalkSteps == 0) m.WalkTile = from;
        var open = new List<int>();
        for (var dir = 0; dir < 8; dir += 2)
            if (Walkable(c, Step(m.WalkTile, dir))) open.Add(dir);
        if (open.Count == 0) return -1;
        var pick = Roll(4096) % open.Count;
        // Picking the reverse of the previous step re-rolls once, which may pick it again; the -1
        // heading set at the start skips this on the first step.
        if ((short)m.WanderHeading > 0 && open[pick] == (m.WanderHeading + 4 & 7))
            pick = Roll(4096) % open.Count;
        m.WalkTile = Step(m.WalkTile, open[pick]);
        m.WalkSteps++;
        m.WanderHeading = open[pick];
        // Reports ready once the steps exceed the radius: radius 3 becomes ready after the fourth
        // step.
        return radius < m.WalkSteps ? 1 : 0;
    }
}
