/*
 * Runs the per-tick thinking of mind-bearing field enemies. Tick updates counters, stuck
 * detection, a position ring and perception, and sets Skip whenever it uses up the tick's
 * reaction. Decide then reads Skip and Refreshed, resets the router inputs and tries a planned
 * launch, unsticking, behaviour and wandering, in that order. Perceive packs what one fighter
 * knows of another into a 32-bit Relations word plus a squared entry in Distances, and Gate reads
 * both to decide whether a plan entry may fire. A launch also needs a matured attack token from
 * the shared _holders list. PlaceObjects turns the view's crate objects into cube combatants with
 * indices below 16, and these also serve as targets for the fallback crate attack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Solderen.Games.Vagrant.Runtime;
using Combatant = Solderen.Games.Vagrant.Battle.FieldBattleController<Solderen.Games.Vagrant.Scenes.Field.EventActor>.Combatant;
using Mind = Solderen.Games.Vagrant.Battle.EnemyMind;
using PlanEntry = Solderen.Games.Vagrant.Battle.EnemyPlanEntry;
using Acted = Solderen.Games.Vagrant.Runtime.ActedMove;
using Phase = Solderen.Games.Vagrant.Battle.BattlePhase;
using Order = Solderen.Games.Vagrant.Battle.EnemyOrder;
using Behaviour = Solderen.Games.Vagrant.Battle.EnemyBehaviour;

namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>
/// Both halves of the GHOST layer: the moment-to-moment combat of the field and the authored
/// enemies that live on it.
/// </summary>
public sealed partial class FieldBattle
{
    // =================================================================
    // STEP. The per-tick bookkeeping and the perception of the other fighters.
    // =================================================================

    private void Tick(Combatant c, List<Combatant> fighters)
    {
        var m = c.Mind!;
        m.Refreshed = false; // The perception-bearing refresh happened this tick.
        // The cooldown runs down on every tick, even when the brain is frozen below; Ready needs
        // it at zero before a cooled entry can fire.
        if (c.Cooldown > 0) c.Cooldown--;
        StepToken(c);                 // The token steps even when the brain does not.
        // Skip starts out true, so every early return below leaves Decide nothing to do unless
        // Refreshed was also set.
        m.Skip = true;
        // A hold, suspension, paralysis, busy mover, hop or settling freezes the brain; Refreshed
        // stays false, so Decide returns at once.
        if (m.Held || c.Suspended || c.Has(Paralysis) || c.Mover?.Busy == true || c.HopState != 0 || m.Settling != 0 || m.Settled) return;
        if (m.Lost) // A lost-ground flash keeps the chase.
        {
            // Icon 6 with its timer still running keeps the chase going; once the flash ends, Lost
            // clears and normal thinking resumes.
            if (m.IconTimer != 0 && m.Icon == 6) { KeepChase(c); return; }
            m.Lost = false;
        }
        // A pause refreshes only the perception of Ashley and sets Refreshed, so Decide still gets
        // a Launch attempt. SameTile only drops while it is 2 or more, so a pause can never fire
        // the stuck rung, which needs a step from 1 to 0.
        if (m.Pause != 0) { m.Pause--; Face(c); Perceive(c, Ashley, fighters); m.Refreshed = true; if (m.SameTile >= 2) m.SameTile--; KeepChase(c); return; }
        m.Skip = false;
        var tile = TileOf(c);
        // SameTile counts down from 0x0A8C (2700) while the fighter stays on one tile. At zero the
        // fighter is marked stuck, remembers the tile and starts the 40-tick unstick cycle.
        if (tile == m.Tile)
        {
            if (m.SameTile != 0 && --m.SameTile == 0) { m.UnstickFace = Poison; m.Stuck = true; m.Cycle = 40; m.Memory = tile; } // §4.5 + the memory rung
            // Every 40 still ticks, Unstick advances through 1, 2, 3, 4 and then wraps back to 1.
            if (m.Cycle != 0 && --m.Cycle == 0) { if (++m.Unstick >= 5) m.Unstick = 1; m.Cycle = 40; }
            m.Still = true;
        }
        else { m.SameTile = 0x0A8C; m.Still = false; if (m.Stuck) m.Memory = null; m.Stuck = false; }
        // A change of command since the last thinking tick may play voice cue 1, with FlinchFront
        // as the odds.
        if (m.LastCommand != m.Command) Voice(c, 1, FlinchFront);
        m.LastCommand = m.Command;
        m.Tile = tile;
        // While following a path or moving away, the ring keeps the low bytes of X and Z for the
        // last eight thinking ticks, one bit of RingFill per slot.
        if (m.Order is Order.Path or Order.Away)
        {
            // RingFill reaches 0xFF only once all eight slots are written. If the older half then
            // matches the newer half, the fighter is pacing in place: the ring clears and a
            // 30-tick pause follows.
            if (m.RingFill == 0xFF && Same(m.RingX) && Same(m.RingZ)) { m.RingFill = 0; m.Pause = 0x1E; KeepChase(c); m.Skip = true; return; }
            // Truncating to a byte compares positions modulo 256, so two places 256 units apart
            // count as the same.
            m.RingX[m.RingIndex] = (byte)(int)c.Actor.Position.X; m.RingZ[m.RingIndex] = (byte)(int)c.Actor.Position.Z;
            // `RingIndex + 1 & 7` parses as `(RingIndex + 1) & 7`, so the index wraps from 7 back
            // to 0.
            m.RingFill |= 1 << m.RingIndex; m.RingIndex = m.RingIndex + 1 & 7;
        }
        else m.RingFill = 0;
        // Bits 5 to 11 of Detour act as a countdown that drops by 0x20 per tick and leaves the low
        // five bits untouched.
        if (((m.Detour >> 5) & 0x7F) != 0) m.Detour -= 0x20;
        // Ashley is perceived on every thinking tick. Any other fighter is refreshed only when
        // _rotating names its index, and only if it has a mind or is a crate.
        Perceive(c, Ashley, fighters);
        if (_rotating != 0)
        {
            var next = fighters.Find(f => f.Index == _rotating && (f.Mind != null || f.Cube));
            if (next != null) Perceive(c, next, fighters);
        }
        // When Recheck takes over, the chase continues and the tick is used up.
        if (Recheck(c)) { KeepChase(c); m.Skip = true; return; }
        if (m.LeapHold != 0) m.LeapHold--;
        // Rule 1 flees below a quarter of max HP (Hp 24 of 100: 96 < 100), rule 2 below half. Rule
        // 3 flees while FleeTimer runs, or when any fighter below index 16 is heard (bit 0x20) and
        // holds rank 3.
        var flees = m.FleeRule switch
        {
            1 => c.Hp * 4 < c.MaxHp,
            2 => c.Hp * 2 < c.MaxHp,
            3 => m.FleeTimer != 0 || fighters.Exists(k => k.Index < 16 && (m.Relations[k.Index] & 0x20) != 0 && (m.Relations[k.Index] >> 6 & 3) == 3),
            _ => false,
        };
        // With any flee rule at all, phase 2 also forces a retreat.
        m.Retreating = m.FleeRule != 0 && (flees || m.Phase == 2);
        // Outside the stuck state, a remembered tile lasts while MemoryTimer counts down. It is
        // dropped when the timer ends, when the remembered target is gone, or when that target
        // leaves the tile recorded for it.
        if (!m.Stuck && m.Memory is (int rx, int rz))
        {
            if (m.MemoryTimer != 0 && --m.MemoryTimer != 0)
            {
                var remembered = At(m.MemoryTarget);
                if (remembered == null || TileOf(remembered) != m.MemoryTargetTile) m.Memory = null;
            }
            else m.Memory = null;
        }
    }

    /// <summary>
    /// True when each of the first four ring slots equals the one four places later, as with
    /// standing still or moving back and forth with a period of four ticks or less.
    /// </summary>
    private static bool Same(byte[] ring) => ring[0] == ring[4] && ring[1] == ring[5] && ring[2] == ring[6] && ring[3] == ring[7];

    /// <summary>
    /// Recomputes self's view of other: squared distance, line-of-sight credits, facing cone, seen,
    /// lost and heard bits, the perceived bit and screening, then the reflex and forgetting
    /// counters.
    /// </summary>
    private void Perceive(Combatant self, Combatant other, List<Combatant> fighters)
    {
        var m = self.Mind!;
        var o = other.Mind;
        int index = other.Index;
        var at = self.Actor.Position;
        var to = other.Origin;
        // A fighter without a mind is measured at a height of -64.
        uint d2 = Distance(at, m.Height, to.ToGodot(), o?.Height ?? -64);
        m.Distances[index] = d2;
        uint word = m.Relations[index];
        var tile = TileOf(other);
        // The same tile, or a crate target, grants both the body bit and the head bit without
        // marching a ray.
        if (tile == m.Tile || other.Cube)
        {
            word |= 4 | (1u << 30);                      // Same tile or a crate: seen and credited.
        }
        else
        {
            // Successive calls alternate between the head ray and the body ray, so each march runs
            // only every other call, and the bit not tested keeps its older value.
            m.Sightings = m.Sightings + 1 & 0xFF;
            if ((m.Sightings & 1) != 0)
                word = Clear(to.ToGodot(), o?.Head ?? 0x80, at, m.Head) ? word | (1u << 30) : word & ~(1u << 30); // Head to head.
            else
                word = Clear(to.ToGodot(), o != null ? Math.Abs(o.Height) : 0x40, at, Math.Abs(m.Height)) ? word | 4 : word & ~4u; // The full body.
            if ((word & 4) != 0) word |= 1u << 30;       // A body sighting also credits the head.
        }
        // Cone returns 4096 at zero distance, so a fighter standing exactly on the viewer always
        // lands inside the cone.
        word = Cone(self, to.ToGodot(), d2) >= m.ConeCosine ? word | 8 : word & ~8u; // The facing cone.
        // A fighter always sees and hears itself and is never flagged as lost.
        if (other == self) word = (word | 0x21) & ~2u;
        else
        {
            // Sight needs all three: range, the cone, and head credit (which BlindSight waives).
            bool sees = d2 <= m.SightSquared && (word & 8) != 0 && (m.BlindSight || (word >> 30 & 1) != 0);
            uint paralysed = word >> 15 & 0x1F;
            // Bits 15 to 19 count down one per call and force sight while non-zero; a value of 5
            // keeps the target visible for the next five calls.
            if (paralysed != 0) { word = word & ~(0x1Fu << 15) | (paralysed - 1) << 15; sees = true; } // Forced visible for a while.
            // The earlier seen bit comes from the stored word, before this call changes it, so bit
            // 2 marks a target that was seen last time but is not seen now.
            bool credited = (m.Relations[index] & 1) != 0;
            word = sees ? word | 1 : word & ~1u;
            word = !sees & credited ? word | 2 : word & ~2u;   // Seen before, not now.
            word = sees || d2 < m.HearingSquared && (word >> 30 & 1) != 0
                ? word | 0x20 : word & ~0x20u;                  // Hearing rides the head credit.
        }
        // Bit 31, perceived, is set when the view reports the target's tile as perceived or when
        // the target is seen.
        word = _view.Perceived(tile.Item1, tile.Item2) || (word & 1) != 0 ? word | 0x80000000 : word & 0x7FFFFFFF;
        // Another fighter nearer along the same bearing screens the target.
        int bearing = Angle(to.X - at.X, to.Z - at.Z);
        // For a mindless target the screen width is 63 units.
        int radius = o != null ? o.Radius : 63;
        bool screened = false;
        foreach (var between in fighters)
        {
            // Only fighters below index 16 that are no farther than the target can screen it, and
            // their distances are whatever this mind last stored for them.
            if (between == self || between == other || between.Index >= 16 || d2 < m.Distances[between.Index]) continue;
            var p = between.Actor.Position;
            int offset = Angle(p.X - at.X, p.Z - at.Z) - bearing;
            // An in-between fighter screens the target when it lies ahead along the bearing
            // (cosine ≥ 0) and its sideways offset from the bearing line, its distance times the
            // sine over 4096, is smaller than the target's radius.
            if (Cos(offset) >= 0 && Math.Abs((long)Root(m.Distances[between.Index]) * Sin(offset) >> 12) < radius) { screened = true; break; }
        }
        word = screened ? word | 0x8000000 : word & ~0x8000000u;
        // The word is stored here as well, so self and mindless targets keep their bits before the
        // early return below.
        m.Relations[index] = word;
        if (other == self || o == null) return;
        // Bits 20 to 26 count down once per call; when they reach zero, bits 28 and 29 are copied
        // into the rank bits 6 and 7.
        uint refl = word >> 20 & 0x7F;
        if (refl != 0)
        {
            word = word & ~(0x7Fu << 20) | --refl << 20;
            if (refl == 0) word = word & ~0xC0u | (word >> 28 & 3) << 6;
        }
        // With no sight, knowledge fades: a miss counts up to 120, then the rank drops.
        if (m.Forgets && (word >> 6 & 3) == 3)
        {
            // Sight resets the miss counter in bits 8 to 14. Each unseen call adds one, and the
            // 121st miss drops the rank from 3 to 1, after which the counter stops.
            if ((word & 1) != 0) word &= ~0x7F00u;
            else { uint forgot = (word >> 8) + 1 & 0x7F; word = word & ~0x7F00u | forgot << 8; if (forgot > 120) word = word & ~0xC0u | 0x40; }
        }
        m.Relations[index] = word;
    }

    /// <summary>CheckFacing's cosine: the heading offset by the standing slew.</summary>
    private int Cone(Combatant self, Vector3 point, uint d2)
    {
        if (d2 == 0) return 4096; // cosine = (1<<0xC), TurnToward(self,self).
        // Facing plus Twist is turned into a 12-bit angle from 0xC00 and masked to 0..4095, and
        // its cosine and sine are fixed point with 4096 as one.
        int radians = (0xC00 - (short)((int)self.Actor.Facing + self.Mind!.Twist)) & 0xFFF;
        int cos = Cos(radians), sin = Sin(radians);
        var p = self.Actor.Position;
        // The dot product of the facing with the normalised direction to the point, shifted down
        // by 12 and clamped to ±4096, gives the cosine that Perceive tests against ConeCosine.
        var (sx, _, sz) = Normalise((short)(int)point.X - (short)(int)p.X, 0, (short)(int)point.Z - (short)(int)p.Z);
        return Math.Clamp((sx * cos + sz * sin) >> 12, -4096, 4096);
    }

    private static uint Distance(Vector3 a, int ha, Vector3 b, int hb)
    {
        // Each axis difference is cut to a signed 16-bit value before squaring, and heights add to
        // Y; dx 3, dy 4, dz 0 gives 25.
        long dx = (short)((int)a.X - (int)b.X), dy = (short)((int)a.Y + ha - ((int)b.Y + hb)), dz = (short)((int)a.Z - (int)b.Z);
        return (uint)(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>GetPerception: the 16-step march over the floor grid.</summary>
    private bool Clear(Vector3 p, int hp, Vector3 q, int hq)
    {
        // Marches 16 equal steps from p, lowered by hp, toward q, lowered by hq. Each step reads a
        // cell from a grid 32 cells wide with 128-unit cells, the index masked to 1024 entries.
        int px = (int)p.X & 0xFFFF, py = (int)p.Y - hp, pz = (short)(int)p.Z;
        // Each step is the difference shifted right by 4, so up to 15 units of the difference per
        // axis are never covered and the march can stop just short of q.
        int dx = ((int)q.X & 0xFFFF) - px >> 4, dy = (int)q.Y - hq - py >> 4, dz = (short)(int)q.Z - pz >> 4;
        for (int i = 0; i < 16; i++)
        {
            px += dx; py += dy; pz += dz;
            int cell = _floors[(pz >> 7) * 32 + (px >> 7) & 0x3FF];
            // Cells with bit 0x2000 give a height of 0; the others derive a sign-extended height
            // from their bits, and a step at or beyond that height blocks the line.
            int wall = ((cell & 0x2000) != 0) ? 0 : ((cell << 22 >> 16) - ((cell & 0x1C00) >> 3)) << 17 >> 17;
            if (py >= wall) return false;
        }
        return true;
    }

    // =================================================================
    // DECIDE. The router dispatch, planned launches, attack tokens and spots.
    // =================================================================

    private void Decide(Combatant c, List<Combatant> fighters)
    {
        var m = c.Mind!;
        if (m.Skip && !m.Refreshed) return; // The chase or Tick consumed this tick's reaction.
        if (m.Skip)                         // A consumed reaction still brought a quiet stabber its in-range.
        { m.Distances[0] = Distance(c.Actor.Position, m.Height, Ashley.Actor.Position, Ashley.Mind?.Height ?? -64); Launch(c); return; }
        m.FaceTarget = Poison;              // The router resets its persistent inputs each read.
        m.FacePoint = null; m.Run = false; m.Descends = m.CrossesZones = m.Wary = m.Away = m.Nearer = m.Wades = m.Grounded = m.Closing = m.Beside = false;
        m.Aimed = null; m.Order = Order.Stand;
        // Each stage returns true when it takes control of the tick, so the first one that
        // succeeds stops the chain.
        if (!Launch(c) && !Unstick(c) && !Behave(c, fighters)) Wander(c);
        // Dormant 1 forces Stand after every decision; Dormant 2 is cleared after one normal
        // decision.
        if (m.Dormant == 1) { m.Order = Order.Stand; return; }
        if (m.Dormant == 2) m.Dormant = 0;
    }

    private bool Launch(Combatant c)
    {
        // Walks a snapshot of Plans, so changes to the list during a launch don't disturb the
        // loop; the first entry in list order that launches wins.
        foreach (var e in c.Plans.ToArray()) if (TryLaunch(c, e)) return true;
        // With no entry due, the fallback aims only at a resting crate.
        var fallback = c.Mind!.Fallback;
        if (fallback == null) return false;
        // The fallback entry's Target is overwritten for each crate, and only crates at rest are
        // tried; afterwards it still points at the last non-null crate.
        foreach (var crate in _breakables) if (crate != null) { fallback.Target = crate; if (Resting(crate) && TryLaunch(c, fallback)) return true; }
        return false;
    }

    /// <summary>BuildBootstrapPlan: the longest-reaching crate attack the fighter carries.</summary>
    private void BuildFallback(Combatant c)
    {
        var m = c.Mind!;
        m.Fallback = null;
        // Without the document's crate_attacks flag, Fallback stays null and Launch skips the
        // crate fallback.
        if (_view.Document.GetValueOrDefault("crate_attacks", false).AsBool() != true) return;
        uint best = 0;
        // Scans up to six limbs with four action slots each. Only a strictly longer reach replaces
        // the best so far, and Weight 128 lets the entry pass Gate's weight check.
        for (int limb = 0; limb < Math.Min(6, c.Limbs.Count); limb++)
        for (int i = 0; i < 4; i++)
        {
            int action = c.Limbs[limb].Actions[i];
            if (action == 0 || !Usable(c, limb, action)) continue;
            var record = _view.Content.Field.Action(action);
            // CostKind 1/3 (hit rate or time limit) is never the bootstrap.
            if (record.CostKind is 1 or 3) continue;
            if (record.TargetKind != 14) continue;        // SelectPlannedAction's bootstrap rejects non-14
            uint reach = Reach2(c, action);
            // The first listed wins a tie.
            if (reach > best) { best = reach; m.Fallback = new PlanEntry { Action = action & 0xFF, Slot = limb, Index = i, Limb = -1, Weight = 128, Target = c }; }
        }
    }

    /// <summary>ReconcileLiveCrateObjects + FreezeCrateObjects: the crates the floor carries become fighters.</summary>
    private void PlaceObjects()
    {
        if (_view.Field == null) return;
        var objects = new Dictionary<string, (int Kind, int GridX, int GridZ, float Height)>();
        // An Id listed twice keeps its last entry.
        foreach (var o in _view.CrateObjects) objects[o.Id] = (o.Kind, o.X, o.Z, o.Bottom);
        // Retire what the floor no longer carries.
        for (int i = _objects.Count - 1; i >= 0; i--)
            if (!objects.ContainsKey(_objects[i].Actor.Id)) { var slot = Array.IndexOf(_breakables, _objects[i]); if (slot >= 0) _breakables[slot] = null; _objects.RemoveAt(i); }
        // The backward loop above removes retired crates, and their _breakables slots, without
        // skipping any. The loop here adds new crates and moves existing ones.
        foreach (var (id, (kind, gx, gz, height)) in objects)
        {
            var existing = _objects.Find(f => f.Actor.Id == id);
            if (existing == null)
            {
                if (!_view.Field.Actors.TryGetValue(id, out var node)) continue;     // The object never rose this visit.
                // A crate is a one-HP cube combatant named by the battle_text "cube" entry, or
                // left unnamed when that data is absent.
                existing = new Combatant { Actor = new EventActor(id, -1, node), Name = _view.Content.Has("battle_text") ? _view.Content.Data("battle_text").GetValueOrDefault("cube", "").AsString() : "",
                    Hp = 1, MaxHp = 1, Cube = true, CubeKind = kind };
                // The lowest free index from 2 upward: the target scans only indices below 16.
                var taken = new HashSet<int>();
                // With indices 0 to 3 taken, the crate gets 4. If every index from 2 to 15 is
                // taken it ends at 16, is still placed, but can never be targeted or registered as
                // breakable.
                foreach (var f in Combatants.Values) taken.Add(f.Index);
                foreach (var f in _objects) taken.Add(f.Index);
                existing.Index = 2;
                while (existing.Index < 16 && taken.Contains(existing.Index)) existing.Index++;
                _objects.Add(existing);
                // Only kinds 2 and 4 become breakables, and only while _breakables has a free
                // slot.
                int mark = Array.IndexOf<Combatant?>(_breakables, null);
                if ((kind == 2 || kind == 4) && existing.Index < 16 && mark >= 0) _breakables[mark] = existing;
            }
            // Existing crates are repositioned on every call to the centre of their 128-unit tile;
            // grid X 3 gives 3 × 128 + 64 = 448.
            existing.Actor.Position = new Vector3(gx * 0x80 + 0x40, height - 0x40 + 150, gz * 0x80 + 0x40);
        }
        CountCrates();
    }

    /// <summary>Whether the destructible is at rest on a floor.</summary>
    private bool Resting(Combatant crate)
    {
        // Returns the live flag of the crate object with the same Id; an Id the view no longer
        // lists counts as not resting.
        foreach (var (id, kind, gx, gz, height, live) in _view.CrateObjects)
            if (id == crate.Actor.Id) return live;
        return false;
    }

    private bool Unguarded(Combatant c, Combatant crate)
    {
        var (cx, cz) = TileOf(crate);
        foreach (var other in Fighters(false))
        {
            var (x, z) = TileOf(other);
            // A crate is guarded when any fighter with relation 3 to c stands within a squared
            // tile distance below 3, that is on the same tile or any of the eight around it; two
            // tiles away gives 4 and does not guard.
            if (Relation(c, other) == 3 && (x - cx) * (x - cx) + (z - cz) * (z - cz) < 3) return false;
        }
        return true;
    }

    /// <summary>LaunchPlannedAction, in order: gate, token, throw.</summary>
    private bool TryLaunch(Combatant c, PlanEntry e)
    {
        var m = c.Mind!;
        if (!Gate(c, e)) return false;                       // The four gate bits, PlannedActionTestsPass.
        AcquireToken(c);                                      // A token must mature to 32 before it throws.
        // AcquireToken's result is not used; the launch depends only on the token having matured
        // to 32.
        if (m.Token < 32) return false;
        // Once _launched is set, AcquireToken hands no fresh token to any fighter.
        m.Executing = e; _launched = true;
        m.Order = Order.Stand;
        Execute(c, e);                                        // LaunchActionNow: original direction, pose, blow.
        // Converted fighters cool down for 50 ticks; the others use the document's cooldown, 150
        // when it is absent.
        if (Cooled(c, e)) c.Cooldown = m.Converted ? 50 : _view.Document.GetValueOrDefault("cooldown", 150).AsInt32(); // FinishPlannedAction
        return true;
    }

    /// <summary>LaunchActionNow, straight-lined: the action's recovery, the exchange counters, then `Resolve` and the pose.</summary>
    private void Execute(Combatant c, PlanEntry e)
    {
        var action = _view.Content.Field.Action(e.Action);
        // Outside the reserved range an action charges its own recovery, before anything resolves.
        if (e.Action is < 22 or > 53) c.Recovery += ((action.Recovery == 0xFF ? 0 : action.Recovery) + c.RecoveryBonus) * 256;
        if (_walking.Remove(c)) c.Mover?.Halt();                     // A swing replaces the walk.
        _acted = new Acted(c, e.Action, e.Target);
        c.Actor.Facing = c.Actor.FacingToward(((Combatant)e.Target).Actor.Position);
        // The link and exchange counters restart for each launched action.
        _links = 0;
        _exchanges = 1;
        var resolution = Resolve(e.Action, c, Targets(action, c, (Combatant)e.Target, e.Limb), live: true);
        if (EnemySpell(c, e.Action, (Combatant)e.Target, resolution)) return;  // A cast and its release: the pose contract, not a punch.
        _blow = resolution;
        // The strike lands on the limb of the first resolved target, or on the entry's own limb
        // when nothing resolved.
        Strike(c, (Combatant)e.Target, resolution.Targets.Count > 0 ? resolution.Targets[0].Limb : e.Limb);
    }

    /// <summary>The reservation's measure: the squared reach, the too-near window, and the class bits.</summary>
    private (uint Reach, int Window, int Class) Measure(Combatant c, PlanEntry e)
    {
        var action = _view.Content.Field.Action(e.Action);
        uint reach = Reach2(c, e.Action);
        // The fallback gets no too-near window and at most class bit 4.
        if (ReferenceEquals(e, c.Mind?.Fallback)) return (reach, 0, (action.Flags & 0x1000) != 0 ? 4 : 0);
        int limit = Root(reach);
        int window = 0;
        // Flag 0x2000 takes its window straight from the near-range table. Flag 0x80 uses the
        // measured near reach, but only when it is shorter than the full reach.
        if ((action.Flags & 0x2000) != 0) window = _view.Content.Field.NearRange(e.Action)[1] * 32;
        else if ((action.Flags & 0x80) != 0)
        {
            int near = RangeReach(_view.Content.Field.NearRange(e.Action));
            if (near < limit) window = near;
        }
        bool harms = Harms(action, e.Action, (Combatant)e.Target, false);
        // Class bits: 2 means the too-near window applies, 4 lets Gate skip the line-of-sight
        // check, 8 covers target kinds 2, 4, 6 and 8 (mask 0x154) and ignores screening, 16 marks
        // a harmful action, which makes it cooled, and 32 is the other Harms test.
        int kind = ((action.Flags & 0x2080) != 0 ? 2 : 0)
            | ((action.Flags & 0x1000) != 0 ? 4 : 0)
            | ((1 << action.TargetKind & 0x154) != 0 ? 8 : 0)
            | (harms ? 16 : 0)
            | (Harms(action, e.Action, (Combatant)e.Target, true) ? 32 : 0);
        // A harmful action that reaches beyond 576 units without the 0x2000 flag sets bit 1, which
        // makes Choose look for a spot.
        if (harms && reach > 576 * 576 && (action.Flags & 0x2000) == 0) kind |= 1; // A long reach wants a spot.
        return (reach, window, kind);
    }

    // The action's reach, squared: the carrier's own reach for a range of 255, else the range table; beyond 32 the first 32 are dropped.
    private uint Reach2(Combatant c, int action)
    {
        var record = _view.Content.Field.Action(action);
        // A range of 0xFF scales the carrier's AttackRange.Z by the absolute cosine of its tilt
        // angle.
        int reach = record.Range[0] == 0xFF
            ? (int)c.AttackRange.Z * Math.Abs(Cos((c.Tilt >> 3) * 0x80)) >> 12      // MeasureRange's tilt branch: Reach, unbonused
            : RangeReach(record.Range);
        // A reach of 40 squares as (40 − 32)² = 64, while a reach of 20 squares as 400.
        return reach <= 32 ? (uint)(reach * reach) : (uint)((reach - 32) * (reach - 32));
    }

    /// <summary>MeasureRange's table: the axis selected by the mode bits, then the shape clamps.</summary>
    private int RangeReach(int[] range)
    {
        // The low three bits pick the mode; the rest, times 0x80, give a 12-bit angle, and table
        // units are scaled by 32.
        int mode = range[3] & 7, angle = (range[3] >> 3) * 0x80;
        // Mode 1 with angle 0 and range[2] = 3 gives 3 × 32 × 4096 >> 12 = 96.
        if (((1 << mode) & 0x16) != 0) return range[2] * 32 * Math.Abs(Cos(angle)) >> 12;   // modes 1, 2 and 4: the cross axis
        return range[1] * 32 * Math.Abs(((1 << mode) & 0x08) != 0 ? Cos(angle) : Sin(angle)) >> 12; // axial width at cos, depth at sin
    }

    /// <summary>
    /// The linear reach, the square root of Measure's squared value.
    /// </summary>
    private int Reach(Combatant c, PlanEntry e) => Root(Measure(c, e).Reach);

    private bool Gate(Combatant c, PlanEntry e)
    {
        var m = c.Mind!;
        // An entry is refused when it has no weight, its horizon has not come, the fighter is not
        // ready, or the target is dead or has an index of 16 or more.
        if (e.Weight == 0 || _planClock < e.Horizon || !Ready(c, e) || e.Target.Dead || e.Target.Index >= 16) return false;
        // No plan fires outside the free phase, while an enemy cast or release is pending, or
        // while the player is busy.
        if (_phase != Phase.Free || _enemyCast != null || _enemyRelease != null || _player?.Busy == true) return false;
        var (reach, window, kind) = Measure(c, e);
        uint d2 = m.Distances[e.Target.Index];
        uint word = m.Relations[e.Target.Index];
        // Crates must also be within 320 units and unguarded, and converted fighters never attack
        // them.
        if (e.Target.Cube && (d2 > 320 * 320 || m.Converted || !Unguarded(c, (Combatant)e.Target))) return false;
        // Gate relies on the distances and relations from the latest perception, which for
        // fighters other than Ashley may be several ticks old.
        if (d2 > reach) return false;
        if (window > 0 && (kind & 2) != 0 && d2 < (uint)(window * window)) return false;  // Too near for the action.
        if ((word >> 31 & 1) == 0) return false;                                            // Not perceived.
        if ((kind & 4) == 0 && (word & 4) == 0) return false;                               // No clear line.
        return (kind & 8) != 0 || (word >> 27 & 1) == 0;                                    // Screened by another fighter.
    }

    /// <summary>
    /// Recovery must be zero; the cooldown matters only for cooled entries.
    /// </summary>
    private bool Ready(Combatant c, PlanEntry e) => c.Recovery == 0 && (!Cooled(c, e) || c.Cooldown == 0);

    /// <summary>
    /// Every entry of a converted fighter is cooled; otherwise only harmful entries against
    /// non-crates are.
    /// </summary>
    private bool Cooled(Combatant c, PlanEntry e) => c.Mind!.Converted || (Measure(c, e).Class & 16) != 0 && !e.Target.Cube;

    private bool AcquireToken(Combatant c)
    {
        var m = c.Mind!;
        if (m.Token != 0) return true;
        // Refused when more holders than TokenLimit already exist, during the refractory period,
        // or once a launch has been flagged.
        if (TokenLimit < _holders.Count || m.Refractory != 0 || _launched) return false;
        m.Token = m.AfterRelease != 0 ? 32 : 1;   // A fresh holder waits; one just released throws at once.
        // New holders go to the front of the list.
        _holders.Insert(0, c);
        return true;
    }

    private void ReleaseToken(Combatant c)
    {
        if (!_holders.Remove(c)) return;
        var m = c.Mind!;
        m.Token = 0;
        // With exactly two fighters the next token can be taken at once; otherwise there is a
        // 48-tick refractory period.
        m.Refractory = Fighters(false).Count == 2 ? 0 : 48;
        // During the 90 ticks of AfterRelease, a new token starts at 32 and so can throw straight
        // away.
        m.AfterRelease = 90;
        Show(c, 0);
    }

    private void StepToken(Combatant c)
    {
        var m = c.Mind!;
        if (m.Token != 0)
        {
            m.Token = m.Token + 1 & 0xFFFF;
            if (m.Token != 0)
            {
                // The gauge shows 1 for token values 1 to 7, 2 for 8 to 15, 3 for 16 to 23 and 4
                // from 24; at 121 the plan's target is remembered and the token released.
                if (m.Token < 121) { Show(c, (m.Token < 8 ? 0 : m.Token < 16 ? 1 : m.Token < 24 ? 2 : 3) + 1); return; }
                Remember(c);                  // A token held too long is given up.
                ReleaseToken(c);
            }
        }
        // The after-release gauge shows 4 until its countdown reaches zero, then 0; a token
        // released in the same call already counts 90 down to 89.
        if (m.AfterRelease != 0) Show(c, --m.AfterRelease == 0 ? 0 : 4);
        if (m.Refractory != 0) m.Refractory--;
    }

    private bool MayEngage(Combatant c, PlanEntry e)
    {
        var m = c.Mind!;
        if (m.Token != 0) return true;
        // A fighter without a token may engage only outside its refractory period, while it sees
        // the target, and while the engager count stays within TokenLimit.
        if (m.Refractory != 0 || (m.Relations[e.Target.Index] & 1) == 0 || TokenLimit < _engagers) return false;
        return _holders.Contains(c) || TokenLimit >= _holders.Count;
    }

    private void Show(Combatant c, int value)
    {
        var m = c.Mind;
        // Index 0 never shows a gauge.
        if (m == null || c.Index == 0) return;
        // 0x80 sets a sticky high bit and 0x40 clears it; any other value replaces only the low
        // seven bits, so Shown 0x83 with Show(2) becomes 0x82.
        if ((value & 0x80) != 0) { m.Shown |= 0x80; return; }
        if ((value & 0x40) != 0) { m.Shown &= 0x7F; return; }
        m.Shown = m.Shown & 0x80 | value & 0x7F;
    }

    private static void Flash(Combatant c, int icon, int frames)
    {
        // Tick reads Icon and IconTimer: icon 6 with a running timer keeps a lost fighter chasing.
        c.Mind!.Icon = icon;
        c.Mind.IconTimer = frames;
    }

    private void Voice(Combatant c, int cue, int odds)
    {
        var m = c.Mind;
        if (m == null) return;
        // The roll is drawn before the hold and lockout checks, so it happens on every call.
        int roll = Roll(odds);
        if (m.Held || m.VoiceLockout != 0 || roll >= odds) return;
        // A cue that plays blocks further cues for 30 ticks.
        m.VoiceLockout = 30;
        m.Cue = cue;
    }

    private void Remember(Combatant c)
    {
        var m = c.Mind!;
        // Nothing is remembered without a plan or when NeverRemembers is set.
        if (c.Plans.Count == 0 || m.NeverRemembers) return;
        // Records the fighter's tile and its first plan's target and target tile for 900 ticks;
        // Tick drops the memory earlier if that target leaves the tile.
        m.Memory = m.Tile;
        m.MemoryTarget = c.Plans[0].Target.Index;
        m.MemoryTimer = 900;
        m.MemoryTargetTile = TileOf((Combatant)c.Plans[0].Target);
    }

    private void Choose(Combatant c)
    {
        var m = c.Mind!;
        // Non-patrollers that use spots, and whose first plan wants one (class bit 1), go to state
        // 2 and head for the nearest spot; all others go to state 1.
        if (m.Behaviour != Behaviour.Patroller && m.UsesSpots && c.Plans.Count > 0 && (Measure(c, c.Plans[0]).Class & 1) != 0)
        {
            m.State = 2;
            NearestSpot(c);
            return;
        }
        m.State = 1;
    }

    private void NearestSpot(Combatant c)
    {
        var m = c.Mind!;
        uint best = uint.MaxValue;
        foreach (int spot in Spots)
        {
            // Spots are packed halfwords: bit 15 enables a spot, bits 0 to 4 hold the tile X and
            // bits 5 to 9 the tile Z.
            if ((spot & 0x8000) == 0) continue;   // Only the enabled spots.
            int x = (spot & 31) * 0x80 + 0x40;
            int z = (spot >> 5 & 31) * 0x80 + 0x40;
            // The spot point is its tile centre at floor height; 0x8000 | 3 << 5 | 2 gives tile
            // (2, 3) and the point (320, floor, 448).
            uint d2 = Distance(c.Actor.Position, 0, new Vector3(x, FloorOf((x >> 7, z >> 7)), z), 0);
            // A tie keeps the earlier spot, and with no enabled spot, Spot stays unchanged.
            if (d2 < best) { best = d2; m.Spot = (spot & 31, spot >> 5 & 31); }
        }
    }

    /// <summary>
    /// Read from the document once and then cached; an absent key gives an empty array.
    /// </summary>
    private int[] Spots => _spots ??= Halfwords(_view.Document.GetValueOrDefault("special_spots", new Godot.Collections.Array()).AsGodotArray());

    private int[][] Routes
    {
        get
        {
            // Built once, with each route turned into its own int array; later reads reuse the
            // cache.
            if (_routes != null) return _routes;
            var routes = _view.Document.GetValueOrDefault("patrol_routes", new Godot.Collections.Array()).AsGodotArray();
            _routes = new int[routes.Count][];
            for (int i = 0; i < routes.Count; i++) _routes[i] = Halfwords(routes[i].AsGodotArray());
            return _routes;
        }
    }

    private static int[] Halfwords(Godot.Collections.Array values)
    {
        var words = new int[values.Count];
        // Each entry is converted with AsInt32, one int per value.
        for (int i = 0; i < words.Length; i++) words[i] = values[i].AsInt32();
        return words;
    }
}
