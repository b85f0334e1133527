/*
 * Drives the field enemies' thinking between moves. It covers patrol routes, escaping a tile they
 * are stuck on, end-of-move bookkeeping, and how each minded fighter's relation words change after
 * being targeted. It also flies the final-form boss through a cycle of orbit, swoop and dive, with
 * the stage kept in the SwoopVariable flag. Survey packs the room into a 32 by 32 grid of cell
 * bits and floor words, which Cell, FloorOf, Walled and TileFree read to decide where an enemy may
 * step. The shared state is _cells, _floors, _walls, _finalForm, _orbitSpeed and _altitudeOffset.
 */
using System;
using System.Collections.Generic;
using Godot;
using Solderen.Games.Vagrant.Runtime;
using Combatant = Solderen.Games.Vagrant.Battle.FieldBattleController<Solderen.Games.Vagrant.Scenes.Field.EventActor>.Combatant;
using Mind = Solderen.Games.Vagrant.Battle.EnemyMind;
using PlanEntry = Solderen.Games.Vagrant.Battle.EnemyPlanEntry;
using Acted = Solderen.Games.Vagrant.Runtime.ActedMove;
using FinalFormBlock = Solderen.Games.Vagrant.Battle.FinalFormBoss;
using Phase = Solderen.Games.Vagrant.Battle.BattlePhase;
using Order = Solderen.Games.Vagrant.Battle.EnemyOrder;
using Behaviour = Solderen.Games.Vagrant.Battle.EnemyBehaviour;

namespace Solderen.Games.Vagrant.Scenes.Field;

public sealed partial class FieldBattle
{
    /// <summary>
    /// Route words with bit 0x8000 set are the usable waypoints. On the first call, when the mode
    /// is not yet 5, the nearest flagged waypoint by Manhattan distance is chosen. Later calls
    /// either advance when the waypoint is reached, or sometimes reverse direction and advance. The
    /// goal is then the waypoint tile, and the order becomes Path unless the combatant already
    /// stands there.
    /// </summary>
    private void Patrol(Combatant c)
    {
        Mind mind = c.Mind;
        // A route index past the table gives an empty route, which takes the early return below.
        int[] route = mind.Route < Routes.Length ? Routes[mind.Route] : Array.Empty<int>();
        if (mind.Mode != 5)
        {
            int nearest = int.MaxValue;
            for (int i = 0; i < route.Length; i++)
            {
                if ((route[i] & 0x8000) == 0)
                    continue;
                (int, int) point = RouteTile(route[i]);
                int distance = Math.Abs(point.Item1 - mind.Tile.Item1) + Math.Abs(point.Item2 - mind.Tile.Item2);
                if (distance < nearest)
                {
                    nearest = distance;
                    mind.PatrolPoint = i;
                }
            }
            mind.PatrolTimer = 0;
        }
        SetMode(c, 5);
        if (!Array.Exists(route, word => (word & 0x8000) != 0) || mind.PatrolPoint >= route.Length)
        {
            Face(c);
            return;
        }
        bool advance = RouteTile(route[mind.PatrolPoint]) == mind.Tile;
        if (!advance)
        {
            if (mind.PatrolTimer != 0)
                mind.PatrolTimer--;
            // Reversing has a 1 in 2^PatrolTurns chance, and only once the 10-call timer set after
            // the last advance has run out.
            if (Roll(1 << mind.PatrolTurns) == 0 && mind.PatrolTimer == 0)
            {
                mind.PatrolStep = -mind.PatrolStep;
                advance = true;
            }
        }
        if (advance)
        {
            do
            {
                // Waypoint indices wrap within 0 to 7. The +8 keeps a step of -1 non-negative:
                // from index 0 it gives (0 - 1 + 8) & 7 = 7. Unflagged entries are skipped.
                mind.PatrolPoint = (mind.PatrolPoint + mind.PatrolStep + 8) & 7;
            } while ((route[mind.PatrolPoint] & 0x8000) == 0);
            mind.PatrolTimer = 10;
        }
        mind.Goal = RouteTile(route[mind.PatrolPoint]);
        if (mind.Goal == mind.Tile)
        {
            Face(c);
            return;
        }
        mind.Order = Order.Path;
    }

    /// <summary>
    /// Only acts while the combatant stands on its remembered tile, and never during the final
    /// form. It returns true when it has taken over Goal for this call. Unstick counts from 1 and
    /// picks which of four stored directions to try; reaching 5 means all four were tried, so the
    /// memory is forgotten.
    /// </summary>
    private bool Unstick(Combatant c)
    {
        Mind mind = c.Mind;
        if (_finalForm != null)
            return false;
        if (mind.Memory is not { } memory || memory != mind.Tile)
        {
            mind.Unstick = 0;
            return false;
        }
        mind.CrossesZones = true;
        if (mind.Unstick == 0)
        {
            // Facing angles use 4096 units per turn, so >> 9 gives one of eight 512-unit octants.
            // Side is a quarter turn from toward.
            int toward = ((int)c.Actor.FacingToward(Centre(mind.Goal, c.Actor.Position.Y)) >> 9) & 7;
            int side = (toward + 2) & 7;
            int facing = (int)c.Actor.Facing & 4095;
            // Snaps the current facing to the nearest quarter and doubles it to an even direction
            // index. For example, facing 1100 gives 1100 >> 10 = 1; the remainder 76 does not
            // exceed 512, so the index is 2.
            int current = 2 * (((facing >> 10) + ((facing & 1023) > 512 ? 1 : 0)) & 3);
            // When already facing the goal, the straight direction is tried first; otherwise the
            // sideways one is. The two opposite directions follow in random order.
            if (current != toward)
            {
                mind.UnstickDirections[0] = side;
                mind.UnstickDirections[1] = toward;
            }
            else
            {
                mind.UnstickDirections[0] = toward;
                mind.UnstickDirections[1] = side;
            }
            if (Roll(2) == 0)
            {
                mind.UnstickDirections[2] = (side + 4) & 7;
                mind.UnstickDirections[3] = (toward + 4) & 7;
            }
            else
            {
                mind.UnstickDirections[2] = (toward + 4) & 7;
                mind.UnstickDirections[3] = (side + 4) & 7;
            }
            // The first walkable candidate sets the start. If none is walkable, Unstick stays 0
            // and the increment makes it 1, starting from the first candidate.
            for (int n = 0; n < 4; n++)
            {
                if (Walkable(c, Step(mind.Tile, mind.UnstickDirections[n])))
                {
                    mind.Unstick = n;
                    break;
                }
            }
            mind.Unstick++;
        }
        if (mind.Unstick >= 5)
        {
            mind.Memory = null;
            mind.Stuck = false;
            mind.Unstick = 0;
            return false;
        }
        mind.Goal = Step(mind.Tile, mind.UnstickDirections[mind.Unstick - 1]);
        mind.FaceTarget = mind.UnstickFace;
        // When the chosen tile is blocked, the next call moves on to the next candidate.
        if (Walkable(c, mind.Goal))
            mind.Order = Order.Path;
        else
            mind.Unstick++;
        return true;
    }

    private static (int, int) Step((int, int) tile, int direction)
    {
        return (tile.Item1 + Directions[direction].Item1, tile.Item2 + Directions[direction].Item2);
    }

    /// <summary>
    /// Clears _acted before Replan, so replanning never sees the finished move as still running.
    /// For a non-Ashley caster with a plan entry, it stores the target index as the face direction
    /// used while unsticking and remembers the current tile, which Unstick compares against.
    /// </summary>
    private void Ended()
    {
        Acted acted = _acted;
        _acted = null;
        Combatant caster = (Combatant)acted?.Caster;
        if (caster?.Mind is { } mind && mind.Executing is { } entry && !ReferenceEquals(caster, Ashley))
        {
            mind.UnstickFace = entry.Target.Index;
            Remember(caster);
            mind.Executing = null;
        }
        Replan(acted);
        if (acted != null && !ReferenceEquals(acted.Caster, Ashley))
            ReleaseToken((Combatant)acted.Caster);
    }

    /// <summary>
    /// Runs in two passes, so every fighter's Heed updates are done before any fighter takes sides
    /// from the relation words.
    /// </summary>
    private void React(Acted acted)
    {
        List<Combatant> fighters = Fighters(false);
        foreach (Combatant c in fighters)
        {
            if (c.Mind != null)
                Heed(c, acted);
        }
        foreach (Combatant c in fighters)
        {
            if (c.Mind != null)
                TakeSides(c, fighters);
        }
    }

    /// <summary>
    /// Relation words are bit fields. Bits 6–7 hold a stance, which Antagonise sets to 3. Bits
    /// 15–19 are set to 28 on every heeded act. Bits 20–26 are a counter, and bits 28–29 save a
    /// stance. Acts aimed at someone else, self-acts, mindless casters and unheeded actions change
    /// nothing.
    /// </summary>
    private void Heed(Combatant s, Acted acted)
    {
        if (acted == null || ReferenceEquals(s, Ashley) || !ReferenceEquals(acted.Target, s) || ReferenceEquals(acted.Caster, s))
            return;
        Mind casterMind = acted.Caster.Mind;
        if (casterMind == null)
            return;
        if (_view.Content.Field.Unheeded(acted.Action))
            return;
        Mind mind = s.Mind;
        Combatant caster = (Combatant)acted.Caster;
        ActionRecord action = _view.Content.Field.Action(acted.Action);
        if (mind.Dormant == 1)
            mind.Dormant = 2;
        // The two Harms calls differ only in the last argument, and their results are handled
        // separately: the first can convert or calm, the second drives retaliation.
        if (Harms(action, acted.Action, s, true))
        {
            if (ReferenceEquals(caster, Ashley) && !mind.Converted && mind.Convertible)
                Convert(s, false);
            else if ((casterMind.Relations[s.Index] >> 6 & 3u) == 3u)
                Calm(s);
        }
        // Masking 0xF8000 and OR-ing 0xE0000 writes 28 into the five-bit field at bits 15–19.
        mind.Relations[caster.Index] = mind.Relations[caster.Index] & ~0xF8000u | 0xE0000u;
        if (!Harms(action, acted.Action, s, false))
            return;
        // TargetHp is the HP before the act, so Unhurt is cleared only when Ashley actually
        // lowered the boss's HP.
        if (_finalForm is { } finalForm && ReferenceEquals(caster, Ashley) && s.Hp < acted.TargetHp)
            finalForm.Unhurt = false;
        if (ReferenceEquals(caster, Ashley) && mind.Convertible)
            Calm(s);
        if (mind.Retaliates && (!mind.Avenges || ReferenceEquals(caster, Ashley)))
        {
            Antagonise(s, caster);
            return;
        }
        uint relation = mind.Relations[caster.Index];
        // Nothing more happens when s already has stance 3 toward the caster.
        if ((relation >> 6 & 3u) == 3u)
            return;
        uint returned = casterMind.Relations[s.Index];
        // If the caster already has an armed counter toward s, that counter is cleared and the
        // caster's stance is restored from bits 28–29. Otherwise s saves its own stance in bits
        // 28–29 and arms its counter at 127.
        if ((returned >> 20 & 127u) != 0u)
        {
            casterMind.Relations[s.Index] = returned & ~0x7F00000u & ~0xC0u | (returned >> 28 & 3u) << 6;
            return;
        }
        mind.Relations[caster.Index] = relation & ~0x30000000u | 0x7F00000u | (relation >> 6 & 3u) << 28;
        if (mind.Avenges)
            Antagonise(s, caster);
    }

    /// <summary>
    /// The flash and voice, and the Lost flag, happen only when the stance rises to 3 from below.
    /// Masking 0x7FC0 clears bits 6–14 before the stance is set to 3.
    /// </summary>
    private void Antagonise(Combatant s, Combatant c)
    {
        Mind mind = s.Mind;
        if ((mind.Relations[c.Index] >> 6 & 3u) < 3u)
        {
            mind.Lost = true;
            Flash(s, 6, 40);
            Voice(s, 2, 128);
        }
        mind.Relations[c.Index] = mind.Relations[c.Index] & ~0x7FC0u | 0xC0u;
    }

    /// <summary>
    /// A converted fighter rewrites its stance toward every minded fighter. The stance is 2 for
    /// itself, Ashley and faction 3, and 1 for other converted fighters. It is 3 for fighters whose
    /// relation word at index 0 has stance 3, with the counter cleared, and 1 otherwise. A
    /// defending fighter instead antagonises anyone it marks 1 with bit 0 set, when a fighter it
    /// guards has stance 3 toward them and no fighter shields them.
    /// </summary>
    private void TakeSides(Combatant s, List<Combatant> fighters)
    {
        Mind mind = s.Mind;
        if (mind.Converted)
        {
            foreach (Combatant c in fighters)
            {
                Mind other = c.Mind;
                if (other == null)
                    continue;
                int stance = ReferenceEquals(c, s) || ReferenceEquals(c, Ashley) || c.Faction == 3 ? 2
                    : other.Converted ? 1
                    : (other.Relations[0] >> 6 & 3u) == 3u ? 3 : 1;
                if (stance == 3)
                    mind.Relations[c.Index] &= ~0x7F00000u;
                mind.Relations[c.Index] = mind.Relations[c.Index] & ~0xC0u | (uint)(stance << 6);
            }
            return;
        }
        if (!mind.Defends)
            return;
        foreach (Combatant f in fighters)
        {
            if (Guards(s, f))
            {
                foreach (Combatant j in fighters)
                {
                    if (j.Index < 16 && (mind.Relations[j.Index] >> 6 & 3u) == 1u && (mind.Relations[j.Index] & 1u) != 0u
                        && (f.Mind.Relations[j.Index] >> 6 & 3u) == 3u && !fighters.Exists(x => Shields(s, j, x)))
                        Antagonise(s, j);
                }
            }
        }
    }

    /// <summary>
    /// Unless forced, each call passes a roll of 76 out of 128. A conversion needs two passing
    /// calls, since Conversions must reach 2: the first pass only raises it to 1. The old behaviour
    /// is kept in Calmed so Calm can restore it.
    /// </summary>
    private void Convert(Combatant s, bool force)
    {
        Mind mind = s.Mind;
        if (!force)
        {
            if ((_random.Randi() & 127u) >= 76u)
                return;
            if (++mind.Conversions < 2)
                return;
        }
        mind.Converted = true;
        mind.Calmed = mind.Behaviour;
        mind.Behaviour = Behaviour.Berserk;
        Show(s, 128);
    }

    /// <summary>
    /// Conversions resets on every call, even for an unconverted fighter, so a calm in between
    /// undoes a half-built conversion.
    /// </summary>
    private void Calm(Combatant s)
    {
        Mind mind = s.Mind;
        mind.Conversions = 0;
        if (!mind.Converted)
            return;
        mind.Converted = false;
        Show(s, 64);
        Relate(s);
        if (mind.Calmed is { } behaviour)
        {
            mind.Behaviour = behaviour;
            mind.Calmed = null;
        }
        if (!mind.Retaliates)
        {
            Flash(s, 6, 40);
            Voice(s, 2, 128);
        }
    }

    private void Gaze(Combatant c)
    {
        Mind mind = c.Mind;
        EventActor actor = c.Actor;
        // A cue of 0 plays nothing. The sound name is built from the character number in two hex
        // digits and the cue.
        if (mind.Cue != 0 && actor.Position.Y < 3000f)
            _view.PlayActorSound(actor, $"c{actor.Character:X2}_{mind.Cue}_p128");
    }

    /// <summary>
    /// The boss stage lives in the SwoopVariable flag and is written back masked to a byte. Stage 0
    /// orbits until a requested swoop can start: it stores the plans in Hidden so none run, sets a
    /// 900-call cooldown and moves to stage 1. Stage 4 flies the swoop; when it ends, the boss
    /// dives if it was not hurt, or goes to stage 6 if it was. While the boss's own move is
    /// running, nothing here runs.
    /// </summary>
    private bool FinalForm(Combatant c)
    {
        FinalFormBlock block = _finalForm;
        if (ReferenceEquals(_acted?.Caster, c))
            return true;
        if (Due(c))
            AcquireToken(c);
        int stage = _view.Flags[SwoopVariable];
        if (block.Cooldown > 0)
            block.Cooldown--;
        switch (stage)
        {
            case 0:
                Reveal(c);
                block.Unhurt = false;
                Orbit(c);
                if (block.Requested && block.Cooldown == 0 && DiveReady(c))
                {
                    block.Cooldown = 900;
                    block.Requested = false;
                    block.Hidden = new List<PlanEntry>(c.Plans);
                    c.Plans.Clear();
                    stage = 1;
                }
                break;
            case 4:
                block.Orbiting = false;
                ReleaseToken(c);
                if (Swoop(c))
                {
                    if (block.Unhurt)
                    {
                        if (DiveReady(c))
                            Dive(c);
                        block.Cruise = (int)c.Actor.Position.Y;
                        Reveal(c);
                    }
                    else
                    {
                        stage = 6;
                    }
                    _altitudeOffset = 0;
                    block.Requested = false;
                    _orbitSpeed = 0;
                }
                break;
        }
        _view.Flags[SwoopVariable] = stage & 255;
        return true;
    }

    /// <summary>
    /// True when the first plan is ready and its horizon is earlier than the plan clock.
    /// </summary>
    private bool Due(Combatant c)
    {
        return c.Plans.Count != 0 && Ready(c, c.Plans[0]) && c.Plans[0].Horizon < _planClock;
    }

    /// <summary>
    /// Limb 4 is the diving limb, and a dive needs at least 2 HP left on it.
    /// </summary>
    private static bool DiveReady(Combatant c)
    {
        return c.Limbs.Count > 4 && !(c.Limbs[4].Hp < 2);
    }

    private void Reveal(Combatant c)
    {
        FinalFormBlock block = _finalForm;
        if (block.Hidden == null)
            return;
        c.Plans.Clear();
        c.Plans.AddRange(block.Hidden);
        block.Hidden = null;
    }

    /// <summary>
    /// Keeps the boss on a circle of radius 1024 around the room centre. Orbit speed is a 16.16
    /// fixed-point angle step that speeds up or slows down depending on whether the boss is already
    /// on the right side of its aim. Altitude comes from the cruise height minus an offset that
    /// climbs or sinks with the turn still needed.
    /// </summary>
    private void Orbit(Combatant c)
    {
        c.Pitched = false;
        FinalFormBlock block = _finalForm;
        Mind mind = c.Mind;
        int x = (int)c.Actor.Position.X;
        int y = (int)c.Actor.Position.Y;
        int z = (int)c.Actor.Position.Z;
        if (!block.Orbiting)
        {
            block.Angle = (3072 - (Angle(RoomCentre - x, RoomCentre - z) & 4095)) & 4095;
            block.Orbiting = true;
            block.Cruise = (short)y;
        }
        if (!block.Measured)
        {
            block.RadiusSquared = (RoomCentre - x) * (RoomCentre - x) + (RoomCentre - z) * (RoomCentre - z);
            block.Measured = true;
        }
        int radius = Root(block.RadiusSquared);
        // Eases the radius 32 per call toward 1024 and snaps it when within 32. For example, 1040
        // drops to 1008, which is 16 away, so it becomes 1024.
        if (radius < 1024)
            radius += 32;
        if (radius > 1024)
            radius -= 32;
        if (Math.Abs(radius - 1024) < 32)
            radius = 1024;
        block.RadiusSquared = radius * radius;
        // Cruise height eases toward 160 by 12 per call and snaps once within 16.
        block.Cruise = (short)(Math.Abs(block.Cruise - 160) < 16 ? 160 : block.Cruise < 160 ? block.Cruise + 12 : block.Cruise - 12);
        Vector3 target = Ashley.Actor.Position;
        int bearing = Angle(RoomCentre - (int)target.X, RoomCentre - (int)target.Z);
        int own = Angle(RoomCentre - x, RoomCentre - z);
        // When pressing, the aim is Ashley's bearing around the centre. Otherwise it is the
        // opposite side, since 2048 is half of the 4096-unit turn.
        bool pressing = Due(c) && !(mind.Token < 32);
        int aim = pressing ? bearing : bearing + 2048;
        int sign = _orbitSpeed < 0 ? -1 : 1;
        // The sign of this cross product says whether the aim lies ahead in the current direction
        // of travel, with _orbitSpeed's sign deciding which way counts as ahead.
        bool ahead = sign * (Cos(3072 - own) * Sin(3072 - aim) - Sin(3072 - own) * Cos(3072 - aim)) >= 0;
        // Ahead, the boss gains 65536 per call, plus an eighth of its speed once above 2621440.
        // Not ahead, the push includes a quarter of the speed, and it is flipped to brake when
        // pressing or when the aim is more than 222 units away.
        int push = ahead
            ? Math.Abs(_orbitSpeed) > 2621440 ? _orbitSpeed / 8 + sign * 65536 : sign * 65536
            : _orbitSpeed / 4 + sign * 65536;
        if (!ahead)
        {
            if (pressing || Cos(own - aim) < Cos(222))
                push = -push;
        }
        _orbitSpeed += push;
        if (Math.Abs(_orbitSpeed) > 8519680)
            _orbitSpeed = Math.Sign(_orbitSpeed) * 8519680;
        if (block.Cooldown == 0)
        {
            // Health is HP as a 16.16 fraction of MaxHp. 49151 sits just under three quarters and
            // 16384 is one quarter. For example, 299 of 400 gives 48988 and advances from stage 0,
            // while 300 gives exactly 49152 and does not.
            int health = c.MaxHp == 0 ? 0 : (c.Hp << 16) / c.MaxHp;
            if (block.Stage == 0 && health <= 49151 || block.Stage == 1 && health < 16384)
            {
                block.Stage++;
                block.Requested = true;
            }
            else if (Math.Abs(_orbitSpeed) <= 262143 && pressing && _altitudeOffset < 30 && (_random.Randi() & 511u) == 0u)
            {
                block.Requested = true;
            }
        }
        block.Angle = (block.Angle + (_orbitSpeed >> 16)) & 65535;
        mind.FaceTarget = 0;
        // Coordinates are passed scaled by 4096, and FlyFor divides that back out.
        int flyX = (RoomCentre << 12) + radius * Cos(block.Angle);
        int flyZ = (RoomCentre << 12) + radius * Sin(block.Angle);
        int turn, climb;
        if (pressing && ahead)
        {
            turn = own - bearing;
            climb = -80 - _altitudeOffset;
        }
        else if (pressing || ahead)
        {
            turn = bearing - (own - 2048);
            climb = 300 - _altitudeOffset;
        }
        else
        {
            turn = Math.Abs(_orbitSpeed) >> 16;
            climb = 10;
        }
        turn &= 4095;
        if (turn > 2048)
            turn = 4096 - turn;
        // A zero turn is made 1 with no climb, so the division below cannot divide by zero.
        if (turn == 0)
        {
            turn = 1;
            climb = 0;
        }
        int speed = Math.Abs(_orbitSpeed);
        int lift = (int)Math.Clamp((long)speed * climb / turn, -int.MaxValue, int.MaxValue);
        // Lift is bounded to four times the speed. A larger rise is dropped to 0, while a larger
        // fall is capped at -4 × speed.
        if (Math.Abs(lift) > 4 * speed)
            lift = lift < 0 ? -4 * speed : 0;
        _altitudeOffset = Math.Clamp(_altitudeOffset + (lift >> 16), -100, 500);
        int flyY = (block.Cruise << 12) - (_altitudeOffset << 12);
        FlyFor(c, flyX, Math.Min(flyY, 1044480), flyZ);
    }

    /// <summary>
    /// Follows block.Path one step per call along a heading fixed on the first call, which also
    /// runs step 0. After the last step it waits for the player, phase and enemy cast to be idle.
    /// It then returns true and resets the orbit angle from the current position. Clearing Measured
    /// makes Orbit measure the radius again afterwards.
    /// </summary>
    private bool Swoop(Combatant c)
    {
        FinalFormBlock block = _finalForm;
        c.Pitched = block.StepIndex < 14;
        c.Plans.Clear();
        int x = (int)c.Actor.Position.X;
        int y = (int)c.Actor.Position.Y;
        int z = (int)c.Actor.Position.Z;
        if (!block.Swooping)
        {
            block.Unhurt = true;
            block.Heading = (3072 - (Angle(x - RoomCentre, z - RoomCentre) & 4095)) & 4095;
            block.StepIndex = 0;
            block.Swooping = true;
        }
        else if (block.StepIndex >= block.Path.Length)
        {
            if (_player is { Busy: true } || _phase != Phase.Free || _enemyCast.HasValue || _enemyRelease.HasValue)
            {
                Face(c);
                return false;
            }
            block.Swooping = false;
            c.Pitched = false;
            block.Angle = (3072 - (Angle(RoomCentre - x, RoomCentre - z) & 4095)) & 4095;
            return true;
        }
        (int forward, int rise) = block.Path[block.StepIndex];
        FlyFor(c, (x << 12) + Cos(block.Heading) * forward, (y + rise) << 12, (z << 12) + Sin(block.Heading) * forward);
        block.Measured = false;
        block.StepIndex++;
        return false;
    }

    /// <summary>
    /// Dived stays set until the next FlyFor for the owner clears it. Planned reads it to move
    /// stage 4 to 5.
    /// </summary>
    private void Dive(Combatant c)
    {
        _finalForm.Dived = true;
        int action = c.Limbs[4].Actions[0];
        if (action != 0)
        {
            Execute(c, new PlanEntry { Action = action, Slot = 4, Index = 0, Target = Ashley, Limb = Ashley.Struck, Weight = 128 });
        }
    }

    private void FlyFor(Combatant c, int x, int y, int z)
    {
        Mind mind = c.Mind;
        mind.Order = Order.Fly;
        // Integer division truncates toward zero, giving whole-unit coordinates.
        mind.FlyTo = (x / 4096, y / 4096, z / 4096);
        if (ReferenceEquals(_finalForm?.Owner, c))
            _finalForm.Dived = false;
    }

    /// <summary>
    /// While the owner's plans are hidden for a swoop, newly made plans go into the hidden list
    /// instead of running.
    /// </summary>
    private void Planned(Combatant enemy)
    {
        FinalFormBlock block = _finalForm;
        if (block == null)
            return;
        if (_view.Flags[SwoopVariable] == 4 && block.Dived && ReferenceEquals(block.Owner, enemy))
            _view.Flags[SwoopVariable] = 5;
        if (block.Hidden == null || !ReferenceEquals(block.Owner, enemy))
            return;
        block.Hidden = new List<PlanEntry>(enemy.Plans);
        enemy.Plans.Clear();
    }

    /// <summary>
    /// Builds the 32 by 32 grid with index z * 32 + x. Tiles outside the room get bit 0x8000. Room
    /// tiles pack tile attribute bits 23–26 into cell bits 0–3, and attribute bits 27, 17, 28, 31,
    /// 30 and 29 into cell bits 4, 5, 6, 11, 12 and 13. The floor height goes into _floors bits
    /// 0–9.
    /// </summary>
    private void Survey()
    {
        _cells = new ushort[1024];
        Array.Clear(_floors);
        (_width, _depth) = _view.Tiles;
        Godot.Collections.Array traps = _view.Document.GetValueOrDefault("traps", new Godot.Collections.Array()).AsGodotArray();
        int cell = 0;
        for (int i = 0; i < 1024; i++)
        {
            int x = i & 31;
            int z = i >> 5;
            if ((uint)x >= (uint)_width || (uint)z >= (uint)_depth)
            {
                cell |= 0x8000;
                _cells[i] = (ushort)cell;
                continue;
            }
            long attributes = _view.TileAttributes(x, z, 0);
            cell = (int)(attributes >> 23 & 15L)
                | (int)(attributes >> 27 & 1L) << 4
                | (int)(attributes >> 17 & 1L) << 5
                | (int)(attributes >> 28 & 1L) << 6
                | (int)(attributes >> 31 & 1L) << 11
                | (int)(attributes >> 30 & 1L) << 12
                | (int)(attributes >> 29 & 1L) << 13;
            _floors[i] = (ushort)(_view.TileFloor(x, z) >> 6 & 1023);
            // Only the first level-0 trap on the tile counts. Type below 16 with value 0 or 1 sets
            // cell bit 8 or 9, which TileFree matches against the Shuns bits.
            if (!_view.TrapsCleared)
            {
                foreach (Variant entry in traps)
                {
                    Godot.Collections.Dictionary trap = entry.AsGodotDictionary();
                    Godot.Collections.Array tile = trap["tile"].AsGodotArray();
                    if (tile[0].AsInt32() != x || tile[1].AsInt32() != z || trap["level"].AsInt32() != 0)
                        continue;
                    int type = trap["type"].AsInt32() & 65535;
                    int value = trap["value"].AsInt32() & 65535;
                    if (type < 16 && value < 2)
                        cell |= 1 << (8 + value);
                    break;
                }
            }
            _cells[i] = (ushort)cell;
        }
        // Each unfilled bit-5 region takes its level from the first neighbour in the four even
        // directions that has none of bits 4–6 set. The level is sampled at that neighbour's
        // centre: 128 units per tile, plus 64. Fill marks 0x2000, so each region is filled once.
        for (int z = 0; z < 32; z++)
        {
            for (int x = 0; x < 32; x++)
            {
                if ((_cells[z * 32 + x] & 32) == 0 || (_floors[z * 32 + x] & 0x2000) != 0)
                    continue;
                int level = -1;
                for (int d = 0; d < 8; d += 2)
                {
                    int nx = x + Directions[d].Item1;
                    int nz = z + Directions[d].Item2;
                    if ((uint)nx < 32u && (uint)nz < 32u && (_cells[nz * 32 + nx] & 112) == 0)
                    {
                        level = _view.Sample(nx * 128 | 64, nz * 128 | 64) >> 6;
                        break;
                    }
                }
                if (level >= 0)
                    Fill(x, z, level);
            }
        }
        Godot.Collections.Dictionary map = _view.Document.GetValueOrDefault("enemy_map", new Godot.Collections.Dictionary()).AsGodotDictionary();
        Godot.Collections.Array bounds = map.GetValueOrDefault("bounds", new Godot.Collections.Array()).AsGodotArray();
        // Without exactly four bounds, the whole room is used and no wall table is built, so
        // Walled falls back to comparing floor heights.
        _bounds = bounds.Count != 4
            ? (_width, _depth, 0, 0)
            : (bounds[0].AsInt32(), bounds[1].AsInt32(), bounds[2].AsInt32(), bounds[3].AsInt32());
        Godot.Collections.Array walls = map.GetValueOrDefault("walls", new Godot.Collections.Array()).AsGodotArray();
        _walls = null;
        if (bounds.Count == 4)
        {
            _walls = new byte[Math.Max(walls.Count, _width * _depth)];
            for (int i = 0; i < walls.Count; i++)
                _walls[i] = (byte)walls[i].AsInt32();
        }
        _ceiling = -map.GetValueOrDefault("ceiling", 0).AsInt32() * 64;
        _claimed = 0;
    }

    private void Fill(int x, int z, int level)
    {
        _floors[z * 32 + x] = (ushort)(_floors[z * 32 + x] & 0xFC00 | level & 1023 | 0x2000);
        for (int d = 0; d < 8; d += 2)
        {
            int nx = x + Directions[d].Item1;
            int nz = z + Directions[d].Item2;
            if ((uint)nx < 32u && (uint)nz < 32u && (_cells[nz * 32 + nx] & 32) != 0 && (_floors[nz * 32 + nx] & 0x2000) == 0)
                Fill(nx, nz, level);
        }
    }

    /// <summary>
    /// Bits 10–12 of each floor word count the active crates on that tile, with 1024 per crate.
    /// Counts are rebuilt from zero on each call.
    /// </summary>
    private void CountCrates()
    {
        if (_cells == null)
            return;
        for (int i = 0; i < 1024; i++)
            _floors[i] &= 0xE3FF;
        foreach (var crate in _view.CrateObjects)
        {
            int x = crate.Item3;
            int z = crate.Item4;
            if (crate.Item6 && (uint)x < 32u && (uint)z < 32u)
                _floors[z * 32 + x] = (ushort)(_floors[z * 32 + x] + 1024);
        }
        CountEnemyCrates();
    }

    private int Cell((int, int) t)
    {
        if ((uint)t.Item1 >= 32u || (uint)t.Item2 >= 32u)
            return 0x8000;
        // The reserved bit (0x80) is kept on the enemy controller's grid, whose moves reserve and
        // free the tiles.
        return _cells[t.Item2 * 32 + t.Item1] | Enemies.Nav.Cell(t) & 0x80;
    }

    /// <summary>
    /// The low 10 bits are sign-extended and multiplied by 64, then 128 is taken off per crate. For
    /// example, level 5 with 2 crates gives 320 - 256 = 64. A level of 1000 reads as -24 and gives
    /// -1536. Out-of-grid coordinates wrap through &amp; 31.
    /// </summary>
    private int RawFloor((int, int) t)
    {
        int floor = _floors[(t.Item2 & 31) * 32 + (t.Item1 & 31)];
        return (floor << 22 >> 16) - ((floor & 0x1C00) >> 3);
    }

    internal int FloorOf((int, int) t)
    {
        return RawFloor(t) << 17 >> 17;
    }

    private int WallsOf((int, int) t)
    {
        if (_walls != null)
        {
            int index = t.Item2 * _width + t.Item1;
            if ((uint)index < (uint)_walls.Length)
                return _walls[index];
        }
        // Missing wall data returns 255, which marks all eight directions as walled.
        return 255;
    }

    internal bool Walled((int, int) t, int d)
    {
        if (_walls != null)
            return (WallsOf(t) >> d & 1) != 0;
        (int, int) next = Step(t, d);
        // Without a wall table, a side is walled when the next tile's floor is negative or the
        // height step is 64 or more.
        return RawFloor(next) < 0 || !(Math.Abs(FloorOf(t) - FloorOf(next)) < 64);
    }

    internal static int Toward(int dx, int dz)
    {
        if (dx < -1 || dx > 1 || dz < -1 || dz > 1)
            return -1;
        // Maps a unit offset to a direction index, and a zero offset to -1. For example, dx = 1,
        // dz = 0 gives index 5 and so direction 6.
        return new[] { 1, 0, 7, 2, -1, 6, 3, 4, 5 }[(dz + 1) * 3 + dx + 1];
    }

    /// <summary>
    /// A busy minded non-index-0 combatant is judged by the Bound position it is moving to, not by
    /// where it stands now.
    /// </summary>
    private static Vector3 Placed(Combatant k)
    {
        if (k.Index == 0 || !k.BodyBusy || k.Mind == null)
            return k.Actor.Position;
        return k.Mind.Bound.ToGodot();
    }

    private void Afresh(Mind m)
    {
        _testing = m;
        _tested = _free = _looked = 0;
    }

    /// <summary>
    /// Returns 0 for the remembered tile, tiles outside the room, and cells with bit 4, 5, 7 or 15
    /// or a shunned bit set. It returns -1 when a living minded fighter below index 16 is within
    /// the combined girth across and 128 up or down of the tile centre, and 1 otherwise.
    /// </summary>
    private int TileFree(Combatant c, (int, int) t)
    {
        Mind mind = c.Mind;
        if (mind.Memory is { } memory && memory == t
            || (uint)t.Item1 >= (uint)_width || (uint)t.Item2 >= (uint)_depth
            || (Cell(t) & (mind.Shuns << 8 | 0x80B0)) != 0)
            return 0;
        int x = t.Item1 * 128 + 64;
        int z = t.Item2 * 128 + 64;
        int floor = FloorOf(t);
        foreach (Combatant other in Combatants.Values)
        {
            if (ReferenceEquals(other, c) || other.Dead)
                continue;
            Mind otherMind = other.Mind;
            if (otherMind == null || other.Index >= 16)
                continue;
            Vector3 at = Placed(other);
            int reach = otherMind.Girth + mind.Girth;
            if (Math.Abs((int)at.X - x) <= reach && Math.Abs((int)at.Y - floor) <= 128 && Math.Abs((int)at.Z - z) <= reach)
                return -1;
        }
        return 1;
    }

    private bool Walkable(Combatant c, (int, int) tile)
    {
        // Only 1 counts as walkable, so both blocked (0) and occupied (-1) tiles are refused.
        return TileFree(c, tile) > 0;
    }
}
