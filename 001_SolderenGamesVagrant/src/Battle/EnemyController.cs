/*
 * Runs the enemy side of a battle frame by frame. StepEnemies does three passes over the fighters:
 * every acting enemy ticks its motion and perception, then each decides a plan or a behaviour,
 * then each turns its order into a body command. That order means every actor has ticked before
 * any actor decides. Planning, perception and reactions go to a BattlePlanner, which calls back
 * through the IBehaviourHost members for chasing, fleeing, wandering, facing and tokens. Each
 * actor's EnemyMind holds its state; Issue and Post turn orders into step codes, and Embody and
 * Dispatch play them out on the body. Replan runs after an action ends, through Ended.
 * StepScripted swaps in a temporary walker mind and copies its body state back when the walker
 * arrives.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json.Nodes;
using Solderen.Games.Vagrant.Field;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Battle
{
    /// <summary>
    /// The battle's enemy controller: the per-frame AI that drives the
    /// hostiles in a battle. It owns the shared scratch every actor writes
    /// before it reads and the queries one actor makes of another.
    /// </summary>
    public sealed class EnemyController : BattlePlanner.IBehaviourHost
    {
        /// <summary>
        /// Every world query goes through this host: fighters, crates, content tables, random
        /// draws, poses, platforms, docks, flags and sounds.
        /// </summary>
        private readonly IEnemyBattleHost _host;
        /// <summary>
        /// Built in the constructor; it receives the host's content and random source and is
        /// exposed through Planner.
        /// </summary>
        private readonly BattlePlanner _planner;
        /// <summary>
        /// Cleared at the top of each StepEnemies and set by TryLaunch once any actor launches a
        /// plan this frame. AcquireToken passes it to the planner's token rule.
        /// </summary>
        private bool _launched;
        /// <summary>
        /// Reset to zero each frame and raised by the CountEngager callback. MayEngage reads it, so
        /// the count only covers engagements made earlier in the same frame.
        /// </summary>
        private int _engagers;
        /// <summary>
        /// A slot from 0 to 15 that every actor perceives this frame in addition to Ashley.
        /// StepEnemies moves it once per frame; Tick skips the extra perception while it is 0.
        /// </summary>
        private int _rotating;
        /// <summary>
        /// Set by Awaken for character ids 172 or 173 and never cleared here. When it is non-null,
        /// Unstick is told a boss exists, Replan's react callback clears its Unhurt latch, and
        /// Replan feeds flag 166 through OnPlanned.
        /// </summary>
        private FinalFormBoss? _finalForm;
        /// <summary>
        /// A vertical offset added to a floor height to get a flight level. FlyTo's descent and
        /// step rules and StartSettling's rise all add it.
        /// </summary>
        private const int Cruise = -128;
        /// <summary>
        /// A bitmask of claimed riding slots. Waypoint passes it by ref to ResolveWaypoint, Unclaim
        /// and Ride clear single bits, and ResetClaimed clears all of them.
        /// </summary>
        private int _claimed;
        /// <summary>
        /// The step code Issue last wrote. Drive sets it to -1 before moving, so callers of Steer
        /// test it for 5 or 7 to learn what Steer chose. Post and StepScripted hand it to
        /// PostCommand.
        /// </summary>
        private int _issued;

        /// <summary>The action the player's patch routine last finished.
        /// Set when a player or timer action ends, so the next step replans
        /// against it.</summary>
        public ActedMove? Acted { get; set; }

        /// <summary>The nav grid, for both sides.</summary>
        public BattleNavGrid Nav => _nav;

        /// <summary>
        /// The same planner that Awaken, Replan and the token helpers use; callers outside share
        /// its PlanClock.
        /// </summary>
        public BattlePlanner Planner => _planner;

        /// <summary>
        /// One grid shared by all actors. Leaps, warps, landings and settles reserve and release
        /// tiles on it, and each reservation has a matching release in Embody, Settle,
        /// StartSettling or Unclaim.
        /// </summary>
        private readonly BattleNavGrid _nav = new BattleNavGrid();
        /// <summary>
        /// The fighters that hold an attention token. AcquireToken, ReleaseToken, StepToken and
        /// MayEngage all pass this list to the planner's static token routines.
        /// </summary>
        private readonly List<BattleFighter> _holders = new List<BattleFighter>();

        /// <summary>
        /// Needs a host that is ready, because the planner takes host.Content and host.NextRandom
        /// at once.
        /// </summary>
        public EnemyController(IEnemyBattleHost host)
        {
            _host = host;
            // The planner draws from the host's random source, so its draws and Roll's draws come
            // from one sequence.
            _planner = new BattlePlanner(host.Content, host.NextRandom);
        }

        // Sines come from the content's own table; cos = sin + 0x400.
        private int Sin(int angle) => _host.Content.Sin(angle);
        private int Cos(int angle) => _host.Content.Cos(angle);
        /// <summary>
        /// Both deltas are cut to int before the content's angle lookup, so fractional positions
        /// lose their fraction.
        /// </summary>
        private int Angle(float dx, float dz) => _host.Content.Angle((int)dx, (int)dz);

        /// <summary>
        /// The vector runs from the point to the fighter (fighter minus point). The 12-bit mask
        /// keeps the result in 0..4095, the range the turn code compares against.
        /// </summary>
        private int Toward(BattleFighter c, Vector3 point) =>
            Angle((int)c.Body.Position.X - (int)point.X, (int)c.Body.Position.Z - (int)point.Z) & 4095;

        /// <summary>
        /// Delegates to the content's own normalise; Fly uses the result as a direction before
        /// scaling it by speed.
        /// </summary>
        private (int X, int Y, int Z) Normalise(int dx, int dy, int dz) =>
            _host.Content.Normalise(dx, dy, dz);

        /// <summary>The mask draw used for target choice.</summary>
        private int Roll(int range) => (int)_host.NextRandom() & (range - 1);

        /// <summary>The tile a fighter stands on (world units are 128 across).</summary>
        public static (int X, int Z) TileOf(BattleFighter c) =>
            ((int)MathF.Floor(c.Body.Position.X / 128.0f), (int)MathF.Floor(c.Body.Position.Z / 128.0f));

        /// <summary>
        /// Returns the middle of a 128-unit tile at the given height. For example, tile (2, 3) at y
        /// 10 gives (320, 10, 448).
        /// </summary>
        private static Vector3 Centre((int X, int Z) tile, float y) =>
            new Vector3(tile.X * 128 + 64, y, tile.Z * 128 + 64);

        /// <summary>
        /// Resolves a slot index to a fighter, or null. Any index outside 0..15 returns null, so
        /// the sentinel 16 used for "no face target" and "no leader" never resolves.
        /// </summary>
        private BattleFighter? At(int index)
        {
            if (index < 0 || index >= 16) { return null; }
            // Actors are searched before crates, so an actor wins when both hold the same index.
            foreach (BattleFighter c in _host.Fighters(false))
            {
                if (c.Index == index) { return c; }
            }
            // The break targets (crates) count as well as the actors.
            foreach (BattleFighter c in _host.Crates)
            {
                if (c.Index == index) { return c; }
            }
            // No actor or crate holds the index; callers treat this like the 16 sentinel.
            return null;
        }

        /// <summary>Seeds an awakened actor from its editor record: behaviour
        /// from the AI word, the relation bytes, the planning tables and its
        /// starting tile.</summary>
        public void AwakenFromJson(BattleFighter c, uint ai, JsonObject stats, JsonObject? definition)
        {
            (int X, int Z)? home = stats["home"] is JsonArray hm && hm.Count == 2
                ? (hm[0]?.GetValue<int>() ?? 0, hm[1]?.GetValue<int>() ?? 0)
                : null;
            // The planning tables; an absent member leaves (0, 0).
            var pa = stats["moves"] is JsonArray pm && pm.Count == 2 ? pm[0] as JsonArray : null;
            // The first inner array of "moves" becomes profileA. For "moves": [[3, 5], [0, 1]]
            // this gives (3, 5). A short inner array gives (0, 0), and a null element inside one
            // reads as 0.
            var pb = pa is { Count: >= 2 }
                ? (pa[0]?.GetValue<int>() ?? 0, pa[1]?.GetValue<int>() ?? 0)
                : (0, 0);
            // The second inner array becomes profileB in the same way; in the example above it
            // gives (0, 1).
            var pc = stats["moves"] is JsonArray pg && pg.Count == 2 ? pg[1] as JsonArray : null;
            var pd = pc is { Count: >= 2 }
                ? (pc[0]?.GetValue<int>() ?? 0, pc[1]?.GetValue<int>() ?? 0)
                : (0, 0);
            // The defaults are girth 63, head height 0 and no twisting when the definition is null
            // or lacks a member. hasProfiles is true whenever "moves" is a two-element array, even
            // if its inner arrays were too short to read.
            Awaken(c, ai, definition?["girth"]?.GetValue<int>() ?? 63,
                definition?["height"]?.GetValue<int>() ?? 0,
                definition?["twists"]?.GetValue<bool>() ?? false,
                stats["behaviour"]?.GetValue<int>() ?? 0, stats["group"]?.GetValue<int>() ?? 0,
                stats["leader"]?.GetValue<int>() ?? 0,
                stats["home_radius"]?.GetValue<int>() ?? 0,
                stats["dormant"]?.GetValue<bool>() ?? false,
                stats["route"]?.GetValue<int>() ?? 0,
                stats["patrol_turns"]?.GetValue<int>() ?? 0,
                home, pb, pd, stats["moves"] is JsonArray pe && pe.Count == 2, stats["id"]?.GetValue<int>() ?? 0);
        }

        /// <summary>
        /// Builds a fresh EnemyMind from the arguments, lets ConfigureFromAiWord set the faction,
        /// marks the final-form boss, relates the actor to the others, then resolves every pending
        /// leader sentinel.
        /// </summary>
        public void Awaken(BattleFighter c, uint ai, int girth, int headHeight, bool twists,
            int behaviour, int group, int leaderGroup, int homeRadius, bool dormant, int route,
            int patrolTurns, (int X, int Z)? home, (int A, int B) profileA, (int A, int B) profileB,
            bool hasProfiles, int characterId)
        {
            // Crates and slots 16 and above get no mind; per-target arrays such as Distances and
            // Relations are indexed by slot 0..15.
            if (c.Cube || c.Index >= 16) { return; }
            // Behaviour is capped at 9, so 12 becomes 9. UsesSpots needs bit 12 of the AI word and
            // at least one host spot with bit 0x8000 set. Route keeps only its low two bits, and
            // Airborne needs the fly gait and an altitude above 16.
            var mind = new EnemyMind
            {
                Height = (int)c.Centre,
                Head = headHeight,
                Behaviour = (EnemyBehaviour)Math.Min(behaviour, 9),
                Group = group, LeaderGroup = leaderGroup, HomeRadius = homeRadius,
                Dormant = dormant ? 1 : 0,
                UsesSpots = (ai >> 12 & 1) != 0
                    && Array.Exists(_host.Spots, spot => (spot & 0x8000) != 0),
                Route = route & 3, Routes = c.Routes,
                PatrolTurns = _host.Content.PatrolTurns(patrolTurns),
                Twists = twists, Airborne = c.Gait == Gait.Fly && c.Altitude > 16
            };
            // Only a supplied home overrides the mind's default home.
            if (home is { } hh) { mind.Home = hh; }
            // ConfigureFromAiWord reads the AI word together with the girth and the two profiles,
            // and its return value becomes the fighter's faction.
            c.Faction = mind.ConfigureFromAiWord(ai, c.Index, girth, profileA, profileB,
                hasProfiles, _host.Content);
            // The mind is attached before the boss check and before Relate runs.
            c.Mind = mind;
            // These two character ids become the final-form boss. NeverRemembers makes Remember
            // return at once, and a later awakening of either id replaces the tracked boss.
            if (characterId is 172 or 173)
            {
                mind.Behaviour = EnemyBehaviour.FinalForm;
                mind.NeverRemembers = true;
                // The boss gets the content's swoop path; FinalForm drives it each time the
                // behaviour calls back.
                _finalForm = new FinalFormBoss(c, _host.Content.SwoopPath());
            }
            // Relates this actor to the current fighters and Ashley through the planner.
            Relate(c);
            // An enemy whose leader byte is still 16 (the unnamed-leader
            // sentinel) is now led by the unit of its leader group.
            IReadOnlyList<BattleFighter> all = _host.Fighters(false);
            // The sweep covers every fighter, not only the new one. A follower awakened before its
            // leader's group existed is therefore resolved when that leader is awakened later.
            foreach (BattleFighter c2 in all)
            {
                var m = c2.Mind;
                // Only minds still holding the 16 sentinel are resolved; a leader that is already
                // set is left alone.
                if (m == null || m.Leader != 16) { continue; }
                foreach (BattleFighter other in all)
                {
                    var om = other.Mind;
                    // The first fighter found whose Group matches wins, and the inner search stops
                    // there.
                    if (om != null && om.Group == m.LeaderGroup) { m.Leader = other.Index; break; }
                }
            }
        }

        /// <summary>
        /// Recomputes one fighter's relations against the current fighter list and Ashley.
        /// </summary>
        public void Relate(BattleFighter s) =>
            _planner.Relate(s, _host.Fighters(false), _host.Ashley);

        /// <summary>
        /// A pass-through to the planner's static bearing.
        /// </summary>
        public int Bearing(BattleFighter c) => BattlePlanner.Bearing(c);

        /// <summary>
        /// The planner restores the fighter's standing and gets a callback that forces conversion
        /// on the actors it picks.
        /// </summary>
        public void Restore(BattleFighter c, int standing) =>
            BattlePlanner.Restore(c, standing, _host.Fighters(false),
                a => _planner.Convert(a, force: true));

        // ----- The per-frame step -----

        /// <summary>One battle frame's enemy work: every acting enemy ticks
        /// its motion, decides, then drives its body.</summary>
        public void StepEnemies()
        {
            // Nothing runs on a frame where Ashley is missing or dead, not even the recovery
            // decay.
            BattleFighter ashley = _host.Ashley;
            if (ashley == null || ashley.Dead) { return; }
            // The per-frame scratch is cleared before any actor runs, so launches and engager
            // counts never carry over.
            _launched = false;
            _engagers = 0;
            // Advances the planner's clock once per frame; Gate compares plan horizons against it.
            _planner.TickClock();
            // The per-combatant recovery decay.
            foreach (BattleFighter d in _host.AllCombatants)
            {
                // Recovery drops by 35 per frame and is clamped at zero. For example, 40 becomes
                // 5, 36 becomes 1, and 35 becomes 0.
                d.Recovery = d.Recovery >= 36 ? d.Recovery - 35 : 0;
            }
            // Every actor's drawn position is its field position.
            _host.PlaceObjects();
            // One snapshot of the fighters serves every pass in this frame.
            IReadOnlyList<BattleFighter> fighters = _host.Fighters(false);
            // A copy of the fighter list; the release loop below treats a combatant missing from
            // it as gone.
            var reported = new List<BattleFighter>(fighters);
            // The lookup list for perception and the rotating slot; crates below slot 16 are added
            // to it.
            var acting = new List<BattleFighter>(fighters);
            // The placed crates join the lookups as well.
            foreach (BattleFighter k in _host.Crates) { if (k.Index < 16) { acting.Add(k); } }
            // One lookup per frame, advancing the rotating slot to the next
            // occupied one.
            for (int r = 0; r < 16; r++)
            {
                // Moves up to 16 slots and stops at the first one held by a minded actor or a
                // crate. When no slot qualifies, 16 steps bring it back to where it started.
                _rotating = (_rotating + 1) & 15;
                if (acting.Exists(f => f.Index == _rotating && (f.Mind != null || f.Cube))) { break; }
            }
            // Any minded combatant other than Ashley that is dead, no longer hostile or missing
            // from the fighter list gives up its token, and both of its Show layers (0 and 0x40)
            // are cleared.
            foreach (BattleFighter c in _host.AllCombatants)
            {
                if (c.Mind != null && c != ashley
                    && (c.Dead || !c.Hostile || !reported.Contains(c)))
                {
                    ReleaseToken(c);
                    BattlePlanner.Show(c, 0);
                    BattlePlanner.Show(c, 0x40);
                }
            }
            foreach (BattleFighter c in fighters)
            {
                var m = c.Mind;
                if (m == null || c == ashley) { continue; }
                // The sound cue is cleared each frame, so Gaze only plays a cue set during this
                // frame's work.
                m.Cue = 0;
                // The icon timer counts down once per frame. When it reaches zero the icon is
                // cleared; while it is still running the icon is shown again. A timer of 1 goes to
                // 0 and clears at once.
                if (m.IconTimer != 0 && --m.IconTimer == 0) { BattlePlanner.Show(c, 0); }
                else if (m.IconTimer != 0) { BattlePlanner.Show(c, m.Icon); }
                // Voice lockout counts down to zero and stops there.
                if (m.VoiceLockout > 0) { m.VoiceLockout--; }
            }
            // All three passes use the same Acts test. Because they are separate loops, every
            // actor's perception is fresh before any decision, and every decision is made before
            // any body is driven.
            foreach (BattleFighter c in fighters)
            {
                // Tick gets the acting list, crates included, for perception lookups.
                if (Acts(c)) { Tick(c, acting); }
            }
            foreach (BattleFighter c in fighters)
            {
                // Decide gets the plain fighter list with no crates; Launch reaches crates through
                // Breakables instead.
                if (Acts(c)) { Decide(c, reported); }
            }
            foreach (BattleFighter c in fighters)
            {
                // Drive turns each order into a body command and posts it.
                if (Acts(c)) { Drive(c); }
            }
        }

        /// <summary>
        /// Only living, drawn, hostile enemies with a mind act; Ashley never does, even when she
        /// has a mind.
        /// </summary>
        private bool Acts(BattleFighter c) =>
            c != _host.Ashley && c.Mind is not null && c.Hostile && c.Drawn
            && !c.Dead && c.Hp > 0;

        // ----- Motion tick -----

        /// <summary>One battle frame of motion bookkeeping and perception.</summary>
        private void Tick(BattleFighter c, List<BattleFighter> fighters)
        {
            // Tick sets the mind's flags that Decide reads next: Skip, Refreshed, Still, Stuck,
            // Retreating and Memory.
            EnemyMind m = c.Mind!;
            BattleFighter ashley = _host.Ashley;
            // Refreshed starts false; only the pause branch sets it. That lets Decide still try a
            // launch for a paused actor.
            m.Refreshed = false;
            // Cooldown counts down here and is reloaded by TryLaunch.
            if (c.Cooldown > 0) { c.Cooldown--; }
            // The token steps even for actors that think no further this frame; Remember is the
            // callback it may fire.
            StepToken(c);
            // Skip is preset so that every early return below leaves the actor skipped; only the
            // full path clears it.
            m.Skip = true;
            // A held, suspended or busy actor (walking, hopping, settling)
            // does not think this frame.
            if (m.Held || c.Suspended || c.Has(15) || (c.Mover?.Busy ?? false)
                || c.HopState != 0 || m.Settling != 0 || m.Settled) { return; }
            // A lost actor whose icon 6 is still running keeps tracking its chase target and does
            // nothing else. Any other lost actor clears the flag and carries on.
            if (m.Lost)
            {
                if (m.IconTimer != 0 && m.Icon == 6) { KeepChase(c); return; }
                m.Lost = false;
            }
            // A paused actor faces and perceives each frame but does not decide from scratch.
            if (m.Pause != 0)
            {
                m.Pause--;
                Face(c);
                // Perception runs each frame while paused, not only when an
                // action resolves.
                Perceive(c, ashley, fighters);
                m.Refreshed = true;
                // Decrementing only from 2 or more means the same-tile counter cannot reach zero
                // during a pause, so a paused actor is never marked stuck.
                if (m.SameTile >= 2) { m.SameTile--; }
                KeepChase(c);
                return;
            }
            m.Skip = false;
            // The same-tile counter starts at 2700 whenever the actor changes tile. After 2700
            // frames on one tile it is marked stuck, and its memory is pinned to that tile.
            var tile = TileOf(c);
            if (tile == m.Tile)
            {
                // When the counter runs out the actor is stuck: UnstickFace becomes 16, and a
                // 40-frame cycle starts.
                if (m.SameTile != 0 && --m.SameTile == 0)
                {
                    m.UnstickFace = 16;
                    m.Stuck = true;
                    m.Cycle = 40;
                    m.Memory = tile;
                }
                // Each 40-frame cycle moves Unstick through 1 to 4 and then back. For example, 4
                // becomes 5 and wraps to 1.
                if (m.Cycle != 0 && --m.Cycle == 0)
                {
                    if (++m.Unstick >= 5) { m.Unstick = 1; }
                    m.Cycle = 40;
                }
                m.Still = true;
            }
            else
            {
                // Leaving the tile rearms the 2700-frame counter. A memory pinned while stuck is
                // dropped.
                m.SameTile = 2700;
                m.Still = false;
                if (m.Stuck) { m.Memory = null; }
                m.Stuck = false;
            }
            // Every body command change re-arms the voice.
            if (m.LastCommand != m.Command) { _planner.Voice(c, 1, 64); }
            // Remembered so the next tick can detect a command change and rearm the voice.
            m.LastCommand = m.Command;
            m.Tile = tile;
            // Only path and away walkers keep the eight-slot position ring; all other orders empty
            // it.
            if (m.Order is EnemyOrder.Path or EnemyOrder.Away)
            {
                // A path walker whose last eight positions repeat pauses.
                if (m.RingFill == 255 && Same(m.RingX) && Same(m.RingZ))
                {
                    // Eight recorded positions repeating with period four count as a loop: the
                    // ring is emptied, the actor pauses for 30 frames, and it skips this frame.
                    m.RingFill = 0; m.Pause = 30; KeepChase(c); m.Skip = true; return;
                }
                // Only the low byte of each coordinate is stored, so positions 256 units apart
                // record the same value.
                m.RingX[m.RingIndex] = (byte)(int)c.Body.Position.X;
                m.RingZ[m.RingIndex] = (byte)(int)c.Body.Position.Z;
                // RingFill is a bitmask of written slots; it reaches 255 once all eight are
                // filled.
                m.RingFill |= 1 << m.RingIndex;
                // The write index wraps within 0..7.
                m.RingIndex = (m.RingIndex + 1) & 7;
            }
            else { m.RingFill = 0; }
            // Bits 5 to 11 of Detour are a countdown that drops by 32 each frame until it is zero;
            // the low five bits are left alone. For example, 0x45 becomes 0x25 and then 0x05,
            // where it stops.
            if (((m.Detour >> 5) & 0x7F) != 0) { m.Detour -= 32; }
            // Every thinking actor perceives Ashley each frame, and perceives the rotating slot's
            // fighter as well when that slot is not 0.
            Perceive(c, ashley, fighters);
            if (_rotating != 0)
            {
                var rot = fighters.Find(f => f.Index == _rotating && (f.Mind != null || f.Cube));
                if (rot != null) { Perceive(c, rot, fighters); }
            }
            // When Recheck reports a change the actor keeps its chase track and skips deciding
            // this frame.
            if (Recheck(c)) { KeepChase(c); m.Skip = true; return; }
            // LeapHold counts down once per thinking frame; StepScripted runs the same countdown
            // for walkers.
            if (m.LeapHold != 0) { m.LeapHold--; }
            // The flee rule: low hp, or a relation marked as a threat.
            m.Retreating = m.FleeRule != 0 &&
                ((m.FleeRule switch
                {
                    1 => c.Hp * 4 < c.MaxHp,
                    2 => c.Hp * 2 < c.MaxHp,
                    3 => m.FleeTimer != 0
                         || fighters.Exists(k => k.Index < 16
                                                 && (m.Relations[k.Index] & 0x20) != 0
                                                 && (m.Relations[k.Index] >> 6 & 3) == 3),
                    _ => false,
                }) || m.Phase == 2);

            // A memory not tied to being stuck lasts while MemoryTimer runs and the remembered
            // target still stands on its remembered tile. A timer of 0, an expiring timer, a
            // missing target or a target that moved all clear it.
            if (m.Memory is var mem && !m.Stuck && mem != null)
            {
                if (m.MemoryTimer != 0 && --m.MemoryTimer != 0)
                {
                    var mem2 = At(m.MemoryTarget);
                    if (mem2 == null || TileOf(mem2) != m.MemoryTargetTile) { m.Memory = null; }
                }
                else { m.Memory = null; }
            }
        }

        /// <summary>
        /// Compares each of the first four slots with the slot four places later; equal pairs mean
        /// the last eight positions repeat with period four.
        /// </summary>
        private static bool Same(byte[] ring) =>
            ring[0] == ring[4] && ring[1] == ring[5] && ring[2] == ring[6] && ring[3] == ring[7];

        /// <summary>
        /// The planner gets accessor lambdas instead of raw fields: position, origin, facing and
        /// tile, plus the host's Perceived callback.
        /// </summary>
        private void Perceive(BattleFighter self, BattleFighter other, List<BattleFighter> fighters) =>
            _planner.Perceive(self, other, fighters, _nav,
                f => f.Body.Position,
                f => f.Origin,
                f => f.Body.Facing,
                TileOf,
                _host.Perceived);

        /// <summary>
        /// Decide picks this frame's order. A plan launch comes first, then unsticking, then the
        /// planner's behaviour, then wandering.
        /// </summary>
        private void Decide(BattleFighter c, List<BattleFighter> fighters)
        {
            var m = c.Mind!;
            BattleFighter ashley = _host.Ashley;
            // A skipped actor that was not refreshed by a pause makes no decision at all this
            // frame.
            if (m.Skip && !m.Refreshed) { return; }
            // A paused actor only updates its distance slot 0 to Ashley and tries a launch.
            // Ashley's height defaults to -64 when she has no mind.
            if (m.Skip)
            {
                m.Distances[0] = BattlePlanner.Distance(c.Body.Position, m.Height,
                    ashley.Body.Position, ashley.Mind?.Height ?? -64);
                Launch(c);
                return;
            }
            // Reset the face target to its "no enemy" sentinel and clear the
            // per-frame movement flags before deciding.
            m.FaceTarget = 16;
            m.FacePoint = null;
            m.Run = false;
            m.Descends = m.CrossesZones = m.Wary = m.Away = m.Nearer =
                m.Wades = m.Grounded = m.Closing = m.Beside = false;
            m.Aimed = null;
            m.Order = EnemyOrder.Stand;
            // Each step runs only when the one before it declined, so a launched plan stops any
            // movement order. Wander is the last resort.
            if (!Launch(c) && !Unstick(c) && !_planner.Behave(c, fighters, this)) { Wander(c); }
            // A dormant actor stands; a booted one clears its flag.
            if (m.Dormant == 1) { m.Order = EnemyOrder.Stand; }
            else if (m.Dormant == 2) { m.Dormant = 0; }
        }

        // ----- Plan decisions -----

        private bool Launch(BattleFighter c)
        {
            // Snapshot of the plan list.
            foreach (var e in c.Plans.ToArray())
            {
                // The plans are tried in list order, and the first that passes Gate and gets a
                // token launches.
                if (TryLaunch(c, e)) { return true; }
            }
            // The fallback: the best-reach close attack against any resting
            // crate.
            var fb = c.Mind!.Fallback;
            // Without a fallback entry from BuildFallback there is no crate attack.
            if (fb == null) { return false; }
            foreach (BattleFighter crate in _host.Breakables)
            {
                if (crate == null) { continue; }
                // One fallback entry is reused, with its Target rewritten for each crate. The
                // first resting crate that passes TryLaunch wins.
                fb.Target = crate;
                if (_host.RestingCrate(crate) && TryLaunch(c, fb)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Picks the best-reach crate attack among the first six limbs, four action slots each.
        /// Actions that are unusable, have cost kind 1 or 3, or have a target kind other than 14
        /// are skipped.
        /// </summary>
        private void BuildFallback(BattleFighter c)
        {
            var m = c.Mind!;
            m.Fallback = null;
            // When the host disallows crate attacks, Fallback stays null, and Launch never tries a
            // crate.
            if (!_host.CrateAttacks) { return; }
            uint best = 0;
            for (int s = 0; s < Math.Min(6, c.Limbs.Count); s++)
            {
                for (int i = 0; i < 4; i++)
                {
                    int a = c.Limbs[s].Actions[i];
                    if (a == 0 || !_planner.Usable(c, s, a)) { continue; }
                    var rec = _host.Content.Action(a);
                    if (rec.CostKind is 1 or 3) { continue; }
                    if (rec.TargetKind != 14) { continue; }
                    uint reach = _planner.Reach2(c, a);
                    // The comparison is strict, so a reach of 0 is never chosen and the first of
                    // several equal reaches is kept.
                    if (reach > best)
                    {
                        best = reach;
                        m.Fallback = new EnemyPlanEntry
                        {
                            // The action record's low byte.
                            Action = a & 0xFF, Slot = s, Index = i, Limb = -1, Weight = 128, Target = c,
                        };
                    }
                }
            }
        }

        /// <summary>
        /// A crate counts as guarded when any fighter with relation 3 to the attacker stands within
        /// squared tile distance below 3. That covers the same tile and the eight neighbours: a
        /// diagonal neighbour gives 1 + 1 = 2, while a tile two steps straight away gives 4.
        /// </summary>
        private bool Unguarded(BattleFighter c, BattleFighter crate)
        {
            var tile = TileOf(crate);
            foreach (BattleFighter o in _host.Fighters(false))
            {
                var t = TileOf(o);
                if (BattlePlanner.Relation(c, o) == 3
                    && (t.X - tile.X) * (t.X - tile.X) + (t.Z - tile.Z) * (t.Z - tile.Z)
                    < 3)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Launches one plan entry: Gate first, then a token, then execution and the cooldown.
        /// </summary>
        private bool TryLaunch(BattleFighter c, EnemyPlanEntry e)
        {
            var m = c.Mind!;
            if (!Gate(c, e)) { return false; }
            // The token is requested even when the entry then fails; a token value below 32 stops
            // the launch.
            AcquireToken(c);
            if (m.Token < 32) { return false; }
            // Executing is kept until Ended reads it to remember the target.
            m.Executing = e;
            _launched = true;
            m.Order = EnemyOrder.Stand;
            _host.ExecutePlan(c, e);
            if (_planner.Cooled(c, e))
            {
                // A cooling plan sets the cooldown to 50 frames for a converted actor, and to the
                // host's room cooldown otherwise.
                c.Cooldown = m.Converted ? 50 : _host.RoomCooldown;
            }
            return true;
        }

        /// <summary>
        /// The launch test. Distances are squared, as the floor test squares its word and the
        /// 0x19000 window is 320 squared.
        /// </summary>
        private bool Gate(BattleFighter c, EnemyPlanEntry e)
        {
            var m = c.Mind!;
            // A zero weight, a horizon later than the plan clock, a planner refusal, or a dead or
            // out-of-range target all fail at once.
            if (e.Weight == 0 || _planner.PlanClock < e.Horizon || !_planner.Ready(c, e)
                || e.Target.Dead || e.Target.Index >= 16) { return false; }
            if (!_host.CanLaunchAction) { return false; }
            // The planner supplies the squared reach limit, the minimum-distance floor and the
            // change bits tested below.
            var (limit, floor, change) = _planner.Measure(c, e);
            uint d = m.Distances[e.Target.Index];
            uint r = m.Relations[e.Target.Index];
            // Crates are only attacked from within the 320-unit window,
            // unconverted, and when no guarding actor stands near.
            if (e.Target.Cube && (d > 0x19000 || m.Converted || !Unguarded(c, e.Target))) { return false; }
            // Farther than the squared limit fails. For example, a limit of 40000 lets a target at
            // distance 200 through.
            if (d > limit) { return false; }
            // The minimum-distance word is a floor.
            if (floor > 0 && (change & 2) != 0 && d < (uint)(floor * floor)) { return false; }
            // The relation word's bit 31 must be set for any launch.
            if ((r >> 31 & 1) == 0) { return false; }
            // Bit 2 of change waives the need for bit 2 of the relation. Bit 3 of change waives
            // the ban that bit 27 of the relation would otherwise impose.
            if ((change & 4) == 0 && (r & 4) == 0) { return false; }
            return (change & 8) != 0 || (r >> 27 & 1) == 0;
        }

        // ----- Tokens + launch order -----

        private bool AcquireToken(BattleFighter c)
        {
            // Acquiring passes whether any actor has already launched this frame.
            return BattlePlanner.AcquireToken(c, _holders, _host.TokenLimit, _launched);
        }

        public void ReleaseToken(BattleFighter c)
        {
            // Releasing passes the current fighter count to the planner's release rule.
            BattlePlanner.ReleaseToken(c, _holders, _host.Fighters(false).Count);
        }

        private void StepToken(BattleFighter c)
        {
            // Steps this actor's token; the planner may call Remember through the callback.
            BattlePlanner.StepToken(c, _holders, _host.Fighters(false).Count, Remember);
        }

        private bool MayEngage(BattleFighter c, EnemyPlanEntry e)
        {
            // The engagement limit sees the holders, the token limit and this frame's engager
            // count.
            return BattlePlanner.MayEngage(c, e, _holders, _host.TokenLimit, _engagers);
        }

        /// <summary>
        /// Remember pins the actor's current tile, the first plan's target and that target's tile
        /// for 900 frames. Tick drops the memory early when the target leaves that tile.
        /// </summary>
        private void Remember(BattleFighter c)
        {
            var m = c.Mind!;
            // An empty plan list or a boss that never remembers leaves any existing memory
            // untouched.
            if (c.Plans.Count == 0 || m.NeverRemembers) { return; }
            m.Memory = m.Tile;
            m.MemoryTarget = c.Plans[0].Target.Index;
            m.MemoryTimer = 900;
            m.MemoryTargetTile = TileOf(c.Plans[0].Target);
        }

        // ----- Facts, choice and movement -----

        private void Choose(BattleFighter c) =>
            _planner.Choose(c, c.Body.Position, _host.Spots, _nav);

        /// <summary>
        /// Recheck may call Choose again for this actor.
        /// </summary>
        private bool Recheck(BattleFighter enemy) =>
            _planner.Recheck(enemy, _host.Fighters(false), _host.Ashley, Choose);

        /// <summary>Clear the plan clock, let the actors react to the acted
        /// move, then every hostile enemy re-plans.</summary>
        public void Replan(ActedMove? acted)
        {
            // Replan runs after a move resolves. It clears per-actor latches, builds crate
            // fallbacks, lets everyone react to the move, then re-plans each hostile actor.
            BattleFighter ashley = _host.Ashley;
            // The plan clock is zeroed before planning and again at the end, so later frames start
            // counting from the finished replan.
            _planner.PlanClock = 0;
            IReadOnlyList<BattleFighter> fighters = _host.Fighters(false);
            foreach (BattleFighter c in fighters)
            {
                var m = c.Mind;
                if (m == null || c == ashley) { continue; }
                // The face latch and pause are cleared so every actor thinks from scratch on the
                // next frame.
                m.FaceLatch = false;
                m.Pause = 0;
                // ReferenceEquals keeps a null move from matching any actor; only the caster's
                // AfterRelease is reset.
                if (ReferenceEquals(acted?.Caster, c)) { m.AfterRelease = 0; }
                // Fallbacks are rebuilt for every minded actor except Ashley, hostile or not.
                BuildFallback(c);
            }
            // The actors react before anyone re-plans; the boss clears its
            // damage latch at the top of every react pass.
            _planner.React(acted?.Caster, acted?.Action ?? 0, acted?.Target, acted?.TargetHp ?? 0,
                fighters, ashley, () => { if (_finalForm is { } fr) { fr.Unhurt = false; } });
            foreach (BattleFighter c in fighters)
            {
                if (c == ashley || !c.Hostile || c.Hp == 0 || c.Mind == null) { continue; }
                // Only hostile actors with hit points are planned. The host gathers targets and
                // resolves previews, and Choose is the chooser callback.
                _planner.PlanMoves(c, fighters, ashley, _host.GatherPlanTargets, _host.ResolvePlanPreview, Choose);
                var fb = _finalForm;
                // Flag 166 is read and written once per planned actor, so the boss's OnPlanned
                // sees each planned actor in turn.
                if (fb != null) { _host.SetFlag(166, fb.OnPlanned(c, _host.GetFlag(166))); }
                // An actor with nothing in its plan list falls to state 7;
                // Choose only reads a non-empty list.
                if (c.Plans.Count == 0) { c.Mind!.State = 7; }
                else { Choose(c); }
                // The converted tint.
                if (c.Mind!.Converted) { BattlePlanner.Show(c, 128); }
            }
            // The second reset matches the first.
            _planner.PlanClock = 0;
        }

        /// <summary>Called when the action ends: the acted enemy records its
        /// target, Acted is cleared and every enemy re-plans.</summary>
        public void Ended()
        {
            // Acted is cleared before replanning, and the move is passed to Replan explicitly.
            ActedMove? a = Acted;
            Acted = null;
            BattleFighter? actor = a?.Caster;
            // Only an enemy caster that still records an executing plan gets its target stored as
            // UnstickFace and remembered.
            if (actor is { Mind: { } m } && m.Executing != null && actor != _host.Ashley)
            { m.UnstickFace = m.Executing.Target.Index; Remember(actor); m.Executing = null; }
            // The replan runs before the caster's token is released, so the caster still holds its
            // token while the others plan.
            Replan(a);
            // The enemy's move ended: its attention token opens to the next one.
            if (a is { Caster: var c } && c != _host.Ashley) { ReleaseToken(c); }
        }

        // ----- BattlePlanner.IBehaviourHost -----

        BattleFighter? BattlePlanner.IBehaviourHost.Ashley => _host.Ashley;
        /// <summary>
        /// Lets the planner resolve slot indices, including crates, through At.
        /// </summary>
        BattleFighter? BattlePlanner.IBehaviourHost.FighterAt(int index) => At(index);
        (int X, int Z) BattlePlanner.IBehaviourHost.TileOf(BattleFighter fighter) => TileOf(fighter);
        Vector3 BattlePlanner.IBehaviourHost.PositionOf(BattleFighter fighter) => fighter.Body.Position;
        Vector3 BattlePlanner.IBehaviourHost.OriginOf(BattleFighter fighter) => fighter.Origin;
        /// <summary>
        /// Floor heights come straight from the nav grid.
        /// </summary>
        int BattlePlanner.IBehaviourHost.FloorOf((int X, int Z) tile) => _nav.FloorOf(tile);
        bool BattlePlanner.IBehaviourHost.Chase(BattleFighter self, BattleFighter target, int stop, bool backsOff)
            => Chase(self, target, stop, backsOff);
        bool BattlePlanner.IBehaviourHost.HoldRange(BattleFighter self, BattleFighter target)
            => HoldRange(self, target);
        bool BattlePlanner.IBehaviourHost.Flee(BattleFighter self, bool run, IReadOnlyList<BattleFighter> fighters)
            => Flee(self, run, fighters);
        void BattlePlanner.IBehaviourHost.Wander(BattleFighter self) => Wander(self);
        void BattlePlanner.IBehaviourHost.WanderAround(BattleFighter self, (int X, int Z) home, int radius)
            => WanderAround(self, home, radius);
        void BattlePlanner.IBehaviourHost.GoTo(BattleFighter self, (int X, int Z) tile, int radius)
            => GoTo(self, tile, radius);
        void BattlePlanner.IBehaviourHost.Patrol(BattleFighter self) => Patrol(self);
        void BattlePlanner.IBehaviourHost.Face(BattleFighter self) => Face(self);
        bool BattlePlanner.IBehaviourHost.FinalForm(BattleFighter self) => FinalForm(self);
        bool BattlePlanner.IBehaviourHost.MayEngage(BattleFighter self, EnemyPlanEntry entry)
            => MayEngage(self, entry);
        void BattlePlanner.IBehaviourHost.AcquireToken(BattleFighter self) => AcquireToken(self);
        void BattlePlanner.IBehaviourHost.ReleaseToken(BattleFighter self) => ReleaseToken(self);
        /// <summary>
        /// The engager count lasts for this frame only and is reset in StepEnemies.
        /// </summary>
        void BattlePlanner.IBehaviourHost.CountEngager() => _engagers++;

        // ----- Actor behaviours -----

        private bool Chase(BattleFighter c, BattleFighter t, int stop, bool backsOff)
        {
            // Chase returns true for a target that has no mind or lies outside slots 0..15,
            // without moving. It returns false when StepChase declines.
            var m = c.Mind!;
            if (t.Mind == null || t.Index >= 16) { return true; }
            // The lap counters and the turn latch clear on a new approach.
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
            // The goal is the tile from Aim: the dock access tile when the target rides a
            // platform, otherwise the target's own tile.
            m.Goal = Aim(c, t);
            if (!m.StepChase(ReferenceEquals(t, c), t.Index, c.Body.Position,
                    t.Body.Position, backsOff,
                    _host.WalkingContains(c),
                    _nav, _host.Content,
                    tile => TileFree(c, tile),
                    Roll,
                    () => Face(c),
                    (icon, frames) => BattlePlanner.Flash(c, icon, frames))) { return false; }
            // Mode 1 marks a live chase; KeepChase and Legal both test it.
            m.SetMode(1);
            return true;
        }

        /// <summary>The half-unit track words follow the target while the
        /// chase is the current intention.</summary>
        private void KeepChase(BattleFighter c)
        {
            // Runs only in chase mode, and updates the target track only while the target slot
            // still resolves.
            var m = c.Mind!;
            if (m.Mode != 1) { return; }
            var t = At(m.ChaseTarget);
            if (t != null)
            {
                // Shifting by 6 gives 64-unit cells, half a tile; an X of 300 becomes 4.
                m.TargetHalf = ((int)t.Body.Position.X >> 6, (int)t.Body.Position.Z >> 6);
            }
        }

        /// <summary>
        /// Holds facing toward a target without closing in. Slots 16 and above are refused, and
        /// success sets mode 6.
        /// </summary>
        private bool HoldRange(BattleFighter c, BattleFighter t)
        {
            var m = c.Mind!;
            if (t.Index >= 16) { return false; }
            m.Goal = TileOf(t);
            if (!m.StepTurnHold(ReferenceEquals(t, c), t.Index, c.Body.Facing,
                    Toward(c, t.Body.Position), Roll)) { return false; }
            m.SetMode(6);
            return true;
        }

        /// <summary>Aim at the face target; with no live target the actor
        /// faces the face point, else its highest-floored neighbour.</summary>
        private void Face(BattleFighter c)
        {
            // Hover runs first, so an airborne actor that may land does so instead of turning.
            var m = c.Mind!;
            if (Hover(c)) { return; }
            // Each face resets the turn rate to the actor's default before choosing a direction.
            m.TurnRate = m.DefaultTurn;
            if (m.FaceTarget != 16 && At(m.FaceTarget) is { } t)
            {
                m.TurnTo = Toward(c, t.Body.Position);
                m.Order = EnemyOrder.Turn;
                m.Command = EnemyBodyCommand.Turn;
                return;
            }
            // The face point is read after the target rule, so a still-live
            // target overrides it.
            if (m.FacePoint is { } p)
            {
                m.TurnTo = Toward(c, p);
                m.BodyTurn = true;
                m.Order = EnemyOrder.Turn;
                m.Command = EnemyBodyCommand.Turn;
                return;
            }
            // The low 10 bits of the yaw round it to the nearest quarter turn: yaw 0x600 gives
            // segment 1, and 0x601 gives segment 2. That segment times two indexes Directions.
            int yaw = ((short)(int)c.Body.Facing + m.Twist) & 4095;
            int seg = (yaw & 0x3ff) <= 0x200 ? yaw >> 10 : ((yaw >> 10) + 1) & 3;
            int sector = (seg & 3) * 2;
            int best = int.MinValue, bestDir = -1;
            for (int i = 0; i < 4; i++)
            {
                // The step is cumulative: i from 0 to 3 adds 0, 2, 4 and 6, giving offsets 0, 2, 6
                // and 12, so the four orthogonal neighbours are tested starting from the facing
                // one.
                sector = (sector + 2 * i) & 7;
                // The mask turns -1 into 255, which the width test below rejects on grids narrower
                // than 256.
                int nx = m.Tile.CellX + Directions[sector].dx & 255, nz = m.Tile.CellZ + Directions[sector].dz & 255;
                if (nx >= _nav.Width || nz >= _nav.Depth) { continue; }
                int floor = _nav.FloorOf((nx, nz));
                // A strictly higher floor wins, so ties keep the first neighbour tested.
                if (floor > best) { best = floor; bestDir = sector; }
            }
            // With no neighbour inside the grid the actor simply stands.
            if (bestDir < 0) { m.Order = EnemyOrder.Stand; m.Command = EnemyBodyCommand.Stand; return; }
            // Each Directions index is 512 angle units apart, so index 4 turns the actor to 2048.
            m.TurnTo = bestDir << 9;
            m.Order = EnemyOrder.Turn;
            m.Command = EnemyBodyCommand.Turn;
        }

        private bool Flee(BattleFighter c, bool run, IReadOnlyList<BattleFighter> fighters)
        {
            // The fighters are flattened to index and position pairs, and the content's Angle is
            // passed as a delegate.
            var others = new List<(int Index, Vector3 Position)>(fighters.Count);
            for (int i = 0; i < fighters.Count; i++)
            {
                others.Add((fighters[i].Index, fighters[i].Body.Position));
            }
            return c.Mind!.StepFlee(run, c.Body.Position, others, _host.Content.Angle);
        }

        private void GoTo(BattleFighter c, (int X, int Z) tile, int radius)
        {
            var m = c.Mind!;
            m.Goal = tile;
            // Mode 2 marks a go-to before the order is chosen.
            m.SetMode(2);
            // The target height is the floor at the tile centre, or the actor's own height when
            // there is no floor.
            Vector3 point = Centre(tile, _host.FloorAt(Centre(tile, 0)) ?? c.Body.Position.Y);
            // Squared distances are compared, so a radius of 64 stands the actor within 64 units
            // and otherwise sets a path order.
            m.Order = Vector3.DistanceSquared(point, c.Body.Position) < radius * radius ? EnemyOrder.Stand : EnemyOrder.Path;
        }

        /// <summary>
        /// Wanders around the mind's own home and home radius.
        /// </summary>
        private void Wander(BattleFighter c) => WanderAround(c, c.Mind!.Home, c.Mind.HomeRadius);

        private void WanderAround(BattleFighter c, (int X, int Z) home, int radius)
        {
            // The mind gets three tests: a step is free for its gait, a tile is walkable, and a
            // floor exists at the next tile centre.
            c.Mind!.StepWander(home, radius, _nav,
                d => Free(c, d, c.Mind!.Airborne),
                tile => Walkable(c, tile),
                next => _host.FloorAt(Centre(next, c.Body.Position.Y)) != null,
                Roll, () => Face(c));
        }

        private void Patrol(BattleFighter c)
        {
            var m = c.Mind!;
            var routes = _host.Routes;
            // A route index past the host's routes gives an empty route rather than an error.
            int[] route = m.Route < routes.Length ? routes[m.Route] : Array.Empty<int>();
            // When StepPatrol reports true, the actor also faces.
            if (m.StepPatrol(route, Roll)) { Face(c); }
        }

        // ----- Unstick -----

        private bool Unstick(BattleFighter c)
        {
            // Unstick is told whether a final-form boss exists and gets facing and walkability
            // tests for candidate tiles.
            return c.Mind!.StepUnstick(_finalForm != null, c.Body.Facing,
                tile => c.Body.FacingToward(Centre(tile, c.Body.Position.Y)),
                tile => Walkable(c, tile), Roll);
        }

        private void Gaze(BattleFighter c)
        {
            var m = c.Mind!;
            // The cue sound is named from the character in two hex digits and the cue number, and
            // plays only while the body's Y is below 0xbb8.
            if (m.Cue != 0 && c.Body.Position.Y < 0xbb8) { _host.PlayActorSound(c, $"c{c.Body.Character:X2}_{m.Cue}_p128"); }
        }

        /// <summary>
        /// FinalForm steps the boss with flag 166, whether it just acted, whether its first plan is
        /// ready past its horizon, and positions. The returned flag is stored back. It always
        /// reports the behaviour as handled.
        /// </summary>
        private bool FinalForm(BattleFighter c)
        {
            FinalFormBoss boss = _finalForm!;
            Vector3 p = c.Body.Position;
            Vector3 a = _host.Ashley.Body.Position;
            int flag = boss.Step(_host.GetFlag(166), Acted?.Caster == c,
                c.Plans.Count > 0 && _planner.Ready(c, c.Plans[0]) && c.Plans[0].Horizon < _planner.PlanClock,
                _host.SwoopEndBlocked,
                ((int)p.X, (int)p.Y, (int)p.Z),
                ((int)a.X, (int)a.Z),
                _host.Content, _host.NextRandom,
                () => AcquireToken(c), () => ReleaseToken(c), () => Face(c),
                action => _host.ExecutePlan(c, new EnemyPlanEntry { Action = action, Slot = 4, Index = 0, Target = _host.Ashley, Limb = _host.Ashley.Struck, Weight = 128 }));
            _host.SetFlag(166, flag);
            return true;
        }

        /// <summary>
        /// Clears all riding claims at once.
        /// </summary>
        public void ResetClaimed() { _claimed = 0; }

        /// <summary>The position the view grid records for an actor: a
        /// standing foe whose body is busy is covered where it is bound;
        /// Ashley and the others report their field position.</summary>
        private static Vector3 Placed(BattleFighter k) =>
            k.Index == 0 || !k.BodyBusy || k.Mind == null ? k.Body.Position : k.Mind.Bound;

        /// <summary>
        /// The free count uses each combatant's Placed position, so a busy foe blocks the tile it
        /// is bound to.
        /// </summary>
        private int TileFree(BattleFighter c, (int X, int Z) t) =>
            _nav.TileFree(c, t, _host.AllCombatants, Placed);

        /// <summary>
        /// Any positive free count makes a tile walkable.
        /// </summary>
        private bool Walkable(BattleFighter c, (int X, int Z) tile) => TileFree(c, tile) > 0;

        /// <summary>The occupant in front of the facing neighbour (0 = free).</summary>
        private int Ahead(BattleFighter c, int d) =>
            _nav.Ahead(c, d, c.Body.Position, _host.AllCombatants, Placed);

        /// <summary>One tile step for a walking actor.</summary>
        private bool WalkFree(BattleFighter c, int d) =>
            _nav.WalkFree(c, d, c.Body.Position, _host.AllCombatants, Placed);

        /// <summary>
        /// Flying steps check the platforms as well as the combatants' positions.
        /// </summary>
        private bool FlyFree(BattleFighter c, int d) =>
            _nav.FlyFree(c, d, c.Body.Position, _host.ActivePlatforms, _host.AllCombatants,
                k => k.Body.Position);  // FlyFree's registry rule counts every combatant

        /// <summary>Platform and actor occupancy of a step.</summary>
        private int Occupied(BattleFighter c, int d, int scale) =>
            _nav.Occupied(c, d, scale, c.Body.Position, _host.ActivePlatforms, _host.AllCombatants,
                k => k.Body.Position);

        /// <summary>The per-step blockers for either gait: walkers test the
        /// ground, fliers run FlyFree.</summary>
        private bool Free(BattleFighter c, int d, bool flyer) =>
            flyer ? FlyFree(c, d) : WalkFree(c, d);

        /// <summary>The floor at a move step's target cell, reading the
        /// seeded floor map.</summary>
        private int StepFloor(BattleFighter c, int h) =>
            _nav.StepFloor(c.Mind!.Tile, h, d => FlyFree(c, d));

        /// <summary>
        /// Legal checks a step with the mind's StepLegal; while chasing, the live target's
        /// truncated position is passed as well.
        /// </summary>
        private int Legal(BattleFighter c, (int X, int Z) from, (int X, int Z) to, int d)
        {
            var m = c.Mind!;
            // While chasing, the step is biased toward the live target's position.
            (int X, int Z)? live = m.Mode == 1 && At(m.ChaseTarget) is { } t ? ((int)t.Body.Position.X, (int)t.Body.Position.Z) : null;
            return m.StepLegal(from, to, d, _nav, dir => Ahead(c, dir), live);
        }

        /// <summary>
        /// The facing angle runs from the face target to the actor when the face target resolves;
        /// otherwise the rounded body facing is used.
        /// </summary>
        private void Steer(BattleFighter c, int h, int mode)
        {
            var m = c.Mind!;
            var p = c.Body.Position;
            int facingToward;
            if (At(m.FaceTarget) is { } fb)
            { facingToward = Angle(p.X - fb.Body.Position.X, p.Z - fb.Body.Position.Z); }
            else { facingToward = (int)MathF.Round(c.Body.Facing); }
            // Modes 2 and above test steps as a flier.
            bool flyer = mode >= 2;
            int table = m.Steer(h, mode, (int)p.X, (int)p.Z, facingToward, _nav, _host.Content,
                d => Free(c, d, flyer),
                wall =>
                {
                    // Ahead returns the occupant's slot plus one, with 0 meaning free, so the slot
                    // is occupant minus one.
                    int occupant = Ahead(c, wall);
                    return occupant == 0 ? null : At(occupant - 1)?.Mind;
                },
                (from, to, d) => Legal(c, from, to, d),
                tile => TileFree(c, tile),
                Roll,
                (chance, kind) => Look(c, chance, kind));
            // A result of -1 makes the actor face, a positive result is issued as the step code,
            // and 0 leaves the command as it was.
            if (table == -1) { Face(c); return; }
            if (table > 0) { Issue(c, table); }
        }

        /// <summary>A look around between steps: the order is kept, and a
        /// look that happens stands the body.</summary>
        private bool Look(BattleFighter c, int chance, int kind)
        {
            // A look keeps the current order; if the look happens, the body stands for this frame.
            var m = c.Mind!;
            var keep = m.Order;
            bool seen = m.LookAround(chance, kind, m.Mode, Roll);
            m.Order = keep;
            if (seen) { m.Command = EnemyBodyCommand.Stand; }
            return seen;
        }

        /// <summary>Issues a step code as the actor's body command.</summary>
        public void Issue(BattleFighter c, int code)
        {
            // Maps a step code to a body command. Codes with no mapping fall back to standing, but
            // _issued still records the raw code.
            var m = c.Mind!;
            m.Command = code switch
            {
                5 or 7 => EnemyBodyCommand.Walk,
                8 => EnemyBodyCommand.Glide,
                9 or 10 => EnemyBodyCommand.Fly,
                13 => EnemyBodyCommand.Warp,
                14 => EnemyBodyCommand.Leap,
                11 => EnemyBodyCommand.Land,
                12 => EnemyBodyCommand.Rise,
                _ => EnemyBodyCommand.Stand,
            };
            _issued = code;
            // The follow-on walk's direction is the step angle shifted up.
            if (code == 5) { m.Direction = (short)(m.Direction << 9); }
            // Landing and rising reset Aground and settle on the current tile; only a landing
            // reserves that tile.
            if (code is 11 or 12)
            {
                m.Aground = 0;
                m.LeapTile = m.Tile;  // still the acted-from tile
                if (code == 11) { _nav.Reserve(m.LeapTile, on: true); }
                m.Command = code == 11 ? EnemyBodyCommand.Land : EnemyBodyCommand.Rise;
            }
            // A leap reserves its tile only when AimLeap14 accepts it; the flag passed is true for
            // every slot except 0.
            if (code == 14 && m.AimLeap14(_nav, c.Index != 0)) { _nav.Reserve(m.LeapTile, on: true); }
        }

        /// <summary>Orders the actor's current head down its look-ahead:
        /// 0 = toward its goal, 1 = along a heading.</summary>
        private void Move(BattleFighter c, int mode, int h)
        {
            // Mode 0 heads for the goal and mode 1 follows a heading, each by the gait's own
            // routine.
            switch (c.Gait)
            {
                case Gait.Fly: if (mode == 0) { FlyTo(c); } else { FlyAlong(c, h); } break;
                case Gait.Hop: if (mode == 0) { Hop(c); } else { HopAlong(c, h); } break;
                default: if (mode == 0) { WalkTo(c); } else { WalkAlong(c, h); } break;
            }
        }

        /// <summary>The walk toward the goal tile.</summary>
        private void WalkTo(BattleFighter c)
        {
            // A riding actor is handed to Ride. An actor already on its goal tile just faces.
            var m = c.Mind!;
            if (m.Riding != 0) { Ride(c); return; }
            var tile = m.Goal;
            if (tile == m.Tile) { Face(c); return; }
            // GoalPoint is the goal tile's centre; RaisedEdges steers toward it later.
            m.GoalPoint = (m.Goal.CellX * 128 + 64, m.Goal.CellZ * 128 + 64);
            Head(c, Centre(m.Goal, c.Body.Position.Y));
        }

        /// <summary>The destination heading: through the waypoint rule, then
        /// a walk step toward it.</summary>
        internal void Head(BattleFighter c, Vector3 point)
        {
            // Nearer is set and Away cleared before anything else. A raised actor steers by edges
            // instead of waypoints.
            var m = c.Mind!;
            m.Away = false;
            m.Nearer = true;
            if (m.Raised) { RaisedEdges(c); return; }
            // The waypoint may swap the destination for a dock or zone link, and may start a ride.
            var approach = Waypoint(c, point);
            // A preceding waypoint command left the actor riding.
            if (m.Riding != 0) { return; }
            // Walks toward the resolved approach point with code 7.
            m.Direction = (int)c.Body.FacingToward(approach);
            Issue(c, 7);
        }

        /// <summary>
        /// Following a heading allows zone crossing and restarts the probe before steering in mode
        /// 1.
        /// </summary>
        internal void WalkAlong(BattleFighter c, int h)
        {
            var m = c.Mind!;
            if (m.Raised) { RaisedEdges(c); return; }
            if (m.Riding != 0) { Ride(c); return; }
            m.CrossesZones = true;
            _nav.ResetProbe(m);
            // The heading is masked to the 12-bit angle range before steering.
            Steer(c, h & 4095, 1);
        }

        /// <summary>Steering from a raised tile: the own tile's wall bits
        /// toward neighbours whose floor is above the feet are cleared for
        /// the steering pass, then restored.</summary>
        private void RaisedEdges(BattleFighter c)
        {
            // The tile's wall byte has one bit per Directions entry; self is its index in the
            // row-major grid.
            var m = c.Mind!;
            int self = m.Tile.CellZ * _nav.Width + m.Tile.CellX;
            // The bounds check makes an actor off the grid steer without the wall edit.
            bool window = _nav.Walls != null && (uint)self < (uint)_nav.Walls.Length;
            byte saved = window ? _nav.Walls![self] : (byte)0;
            if (window)
            {
                int lip = saved;
                int feet = (int)c.Body.Position.Y;
                for (int k = 0; k < 8; k++)
                {
                    int x = m.Tile.CellX + Directions[k].dx, z = m.Tile.CellZ + Directions[k].dz;
                    // A wall bit toward a neighbour whose floor is above the feet is cleared for
                    // this steer only; the saved byte is written back afterwards.
                    if ((lip >> k & 1) != 0 && feet < _nav.FloorOf((x, z)))
                    { lip &= ~(1 << k); }
                }
                _nav.Walls![self] = (byte)lip;
            }
            (int x, int z) goal = (m.GoalPoint.X, m.GoalPoint.Z);
            // The 16-bit casts wrap the coordinates before the goal is subtracted; the angle runs
            // from the goal to the actor.
            Steer(c, Angle((short)(int)c.Body.Position.X - goal.x, (short)(int)c.Body.Position.Z - goal.z) & 0xFFF, 0);
            // The restore happens straight after Steer, so no other actor sees the edited wall
            // byte.
            if (window) { _nav.Walls![self] = saved; }
            int at = _issued;
            // If the steer issued a walk, the walk is marked plain rather than running.
            if (at is 5 or 7) { m.Run = false; m.Plain = true; }
        }

        private bool OnFoot(BattleFighter c, int h, bool toGoal)
        {
            // A result of 0 keeps the flier airborne. A result of 2 lands it on its own tile. Any
            // other result walks it.
            int act = c.Mind!.CheckOnFoot(toGoal, _nav, TileFree(c, c.Mind.Tile) > 0);
            if (act == 0) { return false; }
            if (act == 2)
            {
                Unclaim(c);
                Issue(c, 11);
                return true;
            }
            if (toGoal) { WalkTo(c); } else { WalkAlong(c, h); }
            return true;
        }

        /// <summary>The unreserve tail shared by the landing and the unload:
        /// the leap tile's reservation and the claim bits.</summary>
        private void Unclaim(BattleFighter c)
        {
            // Releases the leap tile if it is on the grid, frees the riding claim bit, and clears
            // Raised.
            var m = c.Mind!;
            if (_nav.InBounds(m.LeapTile)) { _nav.Reserve(m.LeapTile, on: false); }
            if (m.Riding != 0) { _claimed &= ~(1 << m.Riding); }
            m.Raised = false;
        }

        internal void FlyAlong(BattleFighter c, int h)
        {
            var m = c.Mind!;
            // A flier that should be on foot walks instead.
            if (OnFoot(c, h, toGoal: false)) { return; }
            (int x, int z)? exclude = m.Pace();
            if (exclude == null) { Face(c); return; }
            m.Grounded = true;
            Steer(c, h, 3);
            // After steering, a walk step's direction replaces the heading. Anything other than 5
            // or 7 ends the flight: the claim is dropped and the actor faces.
            if (_issued == 5) { h = (short)m.Direction; }
            else if (_issued != 7) { Unclaim(c); Face(c); return; }
            // The course is computed from the heading, the floor at the step, and the current
            // height.
            m.Course = m.ComputeAscendCourse(h, StepFloor(c, h), (int)c.Body.Position.Y, _host.Content);
            // A flier not yet airborne rises first with code 12.
            if (!m.Airborne) { Issue(c, 12); return; }
            m.Aground = 0;
            Issue(c, exclude.Value.z);
        }

        internal void FlyTo(BattleFighter c)
        {
            var m = c.Mind!;
            // FlyTo takes one of four routes. It descends to a chased target, drops onto a point
            // goal, steers a step, or falls back to an arc or FlyAlong.
            if (OnFoot(c, 0, toGoal: true)) { return; }
            if (!m.Airborne) { Issue(c, 12); return; }
            m.Grounded = true;
            (int x, int z)? exclude = m.Pace();
            if (exclude == null) { Face(c); return; }
            int near = exclude.Value.x;
            int px = (int)c.Body.Position.X, py = (int)c.Body.Position.Y, pz = (int)c.Body.Position.Z;
            int tx = m.Goal.CellX * 128 + 64, tz = m.Goal.CellZ * 128 + 64;
            int facing = Angle(px - tx, pz - tz) & 0xFFF;
            // The descent applies only within one tile of the goal, when the goal cell has bit
            // 0x40 set and the chase target resolves.
            if (m.Descends && EnemyMind.Apart(m.Tile, m.Goal) < 2 && (_nav.Cell(m.Goal) & 0x40) != 0
                && At(m.ChaseTarget) is { } target)
            {
                // Descend toward the chased target's level, or to the
                // cruise height over the floor when the target stands above it.
                int ty = (int)target.Body.Position.Y;
                int feet = _nav.FloorOf(m.Tile);
                // A target at or above the feet's floor sets the level to floor plus Cruise.
                // Otherwise the level is the grid's ceiling when that is set and at least the
                // target's height, else the target's height.
                int level = ty >= feet ? feet + Cruise
                    : _nav.Ceiling != 0 && _nav.Ceiling >= ty ? _nav.Ceiling : ty;
                if (Math.Abs(level - py) < near)
                {
                    int qx = m.Tile.CellX * 128 + 64, qz = m.Tile.CellZ * 128 + 64;
                    // The bearing is 3072 minus the angle from tile centre to actor, masked to 12
                    // bits.
                    int bearing = 3072 - (Angle(px - qx, pz - qz) & 4095) & 4095;
                    // Each axis within near units of the tile centre snaps to it. Otherwise the
                    // position moves near units along the bearing in 12-bit fixed point. For
                    // example, px 1000, near 32 and a table value of 4096 give (4096000 + 131072)
                    // / 4096 = 1032.
                    m.Course = new Vector3(
                        Math.Abs(px - qx) < near ? qx : ((px << 12) + near * Cos(bearing)) / 4096,
                        level,
                        Math.Abs(pz - qz) < near ? qz : ((pz << 12) + near * Sin(bearing)) / 4096);
                    Issue(c, 8);
                    return;
                }
                // Farther from the level than near, the course is purely vertical.
                m.Course = new Vector3(0, level - py, 0);
                // A climb defers while the foot tile stays occupied.
                if (level - py > 0 && Occupied(c, 0, 0) != 0) { m.Course = Vector3.Zero; }
                Issue(c, exclude.Value.z);
                return;
            }
            if (m.Goal == m.Tile)  // the point case
            {
                // A point goal descends only when the mind descends and the foot tile is
                // unoccupied; otherwise the actor faces.
                if (!m.Descends || Occupied(c, 0, 0) != 0) { Face(c); return; }
                // Cells with bit 0x20 use Cruise alone; other cells add the goal tile's floor.
                int ceil = Cruise + ((_nav.Cell(m.Goal) & 0x20) != 0 ? 0 : _nav.FloorOf(m.Goal));
                float depth = ceil - py;
                // Extend the descent to the face target's half when it stands
                // on the goal tile.
                if (At(m.FaceTarget) is { } t && TileOf(t) == m.Goal)
                { depth = t.Body.Position.Y - (t.Mind?.Head ?? 128) / 2.0f - py; }
                // A downward-positive depth is dropped when the level already lies within near
                // above the actor.
                if (depth > 0 && ceil < py + near) { depth = 0; }
                // Horizontal components within near units are zeroed so the actor does not jitter
                // over the centre.
                m.Course = new Vector3(
                    Math.Abs(tx - px) < near ? 0 : tx - px,
                    depth,
                    Math.Abs(tz - pz) < near ? 0 : tz - pz);
                Issue(c, exclude.Value.z);
                return;
            }
            // Steer mode 2 steps as a flier toward the facing.
            Steer(c, facing, 2);
            if (_issued == 5)
            {
                int vertical = (short)m.Direction;
                // For a walk step the horizontal angle is 3072 minus the step direction. Y goes
                // straight to -4096 when the step's floor plus Cruise lies below the actor.
                int horizontal = 3072 - vertical & 4095;
                m.Course = StepFloor(c, vertical) + Cruise < py
                    ? new Vector3(0, -4096, 0)
                    : new Vector3(Cos(horizontal), 0, Sin(horizontal));
                Issue(c, exclude.Value.z);
                return;
            }
            // Only a plain walk step goes on to the arc computation.
            if (_issued != 7) { return; }
            int arc = m.ComputeFlyArc(px, py, pz, tx, tz, facing, near, exclude.Value.z, StepFloor(c, facing), _nav, _host.Content);
            // A negative arc means none fits, and the actor follows the facing with FlyAlong.
            if (arc >= 0) { Issue(c, arc); } else { FlyAlong(c, facing); }
        }

        /// <summary>An airborne actor with a free floor under it and no
        /// close hostile lands at once.</summary>
        internal bool Hover(BattleFighter c)
        {
            // The mind decides on landing from whether its own tile is free; landing unclaims and
            // issues code 11.
            if (!c.Mind!.ShouldLandHover(TileFree(c, c.Mind.Tile) > 0)) { return false; }
            Unclaim(c);
            Issue(c, 11);
            return true;
        }

        // ----- The hop controller -----

        internal void HopAlong(BattleFighter c, int h)
        {
            var m = c.Mind!;
            // AimHopAlong turns the heading into a hop aim, and the hop then runs like a goal hop.
            m.AimHopAlong(h, _nav, _host.Content, t => TileFree(c, t));
            Hop(c);
        }

        internal void Hop(BattleFighter c)
        {
            var p = c.Body.Position;
            int table = c.Mind!.StepHop(c, (int)p.X, (int)p.Z, _nav, _host.Content,
                t => TileFree(c, t));
            // A hop table of 0 faces, 1 walks to the goal, and anything else is issued as the step
            // code.
            if (table == 0) { Face(c); return; }
            if (table == 1) { WalkTo(c); return; }
            Issue(c, table);
        }

        // ----- Riding -----

        internal void Ride(BattleFighter c)
        {
            var m = c.Mind!;
            // Standing on a platform: the ride is over.
            if (_host.PlatformUnder(c.Body.Position) >= 0) { m.Dock = null; _claimed &= ~(1 << m.Riding); m.Riding = 0; m.Command = EnemyBodyCommand.Stand; return; }
            // The remembered dock is matched against its body tile; no match makes the actor face.
            int index = m.Dock is { } d ? Docked((d.Item1, d.Item2), false) : -1;
            if (index < 0) { Face(c); return; }
            var dz = _host.Docks[index];
            var tile = dz.Item1;
            // The jump waits while the dock's access tile is blocked.
            if (TileFree(c, tile) <= 0) { Face(c); return; }
            m.Dock = null;  // the jump owns the actor now
            // The shift binds after the addition, so platform index >> 1 uses bit (index >> 1) +
            // 2. Dock 5 is platform 2, which clears bit 4.
            _claimed &= ~(1 << (index >> 1) + 2);
            m.Riding = 0;
            // The access tile becomes the leap target, and code 14 launches the jump.
            m.LeapTile = tile;
            Issue(c, 14);
        }

        /// <summary>The index of the dock whose access or body tile this is,
        /// with its platform standing at the dock's body tile.</summary>
        private int Docked((int X, int Z) tile, bool access)
        {
            // Docks come in pairs per platform, with dock i on platform i >> 1. Item1 is the
            // access tile and Item2 the body tile.
            var docks = _host.Docks;
            for (int i = 0; i < docks.Count; i++)
            {
                var a = access ? docks[i].Item1 : docks[i].Item2;
                if (a != tile) { continue; }
                var state = _host.PlatformState(i >> 1);
                // A platform with no state or with its fourth member set is skipped.
                if (state == null || state.Value.Item4) { continue; }
                var beam = state.Value.Item1;
                var opposite = docks[i].Item2;
                // The platform's first position shifted by 7 is its tile; it must equal this
                // dock's body tile. A beam X of 640 gives tile 5.
                if ((int)beam.X >> 7 == opposite.Item1 && (int)beam.Z >> 7 == opposite.Item2) { return i; }
            }
            return -1;
        }

        /// <summary>The tile a chasing actor paces toward: for a target on a
        /// platform, the access tile of the dock the platform stands at, else
        /// the target's tile.</summary>
        internal (int X, int Z) Aim(BattleFighter c, BattleFighter t)
        {
            // Aim returns the dock access tile only for an actor that routes or has any of move
            // bits 3 to 5 (mask 56).
            var m = c.Mind!;
            int index = _host.PlatformUnder(t.Body.Position);
            if (index >= 0 && (m.Routes || (m.Moves & 56) != 0)
                && _host.PlatformState(index) is { } state)
            {
                var pz = _host.Docks;
                var tile = (((int)state.Item2.X) >> 7, ((int)state.Item2.Z) >> 7);
                // A platform lacking its second dock falls back to the target's own tile.
                if (2 * index + 1 >= pz.Count) { return TileOf(t); }
                // The access tile of whichever dock in the pair matches the platform's second
                // position wins; with no match, the first dock's access tile is used.
                return pz[2 * index].Item2 == tile ? pz[2 * index].Item1
                    : pz[2 * index + 1].Item2 == tile ? pz[2 * index + 1].Item1 : pz[2 * index].Item1;
            }
            return TileOf(t);
        }

        /// <summary>The waypoint heading: the mind resolves the point to head
        /// for, and whether the actor holds and faces instead.</summary>
        private Vector3 Waypoint(BattleFighter enemy, Vector3 point)
        {
            // The mind resolves the waypoint with zone links, dock lookup, the platform test and
            // the partner tile, and may claim riding bits through _claimed.
            var (to, hold) = enemy.Mind!.ResolveWaypoint(
                enemy.Body.Position, point, enemy.Index != 0, ref _claimed,
                _host.TileZone, _host.ZoneLink,
                t => Docked(t, true),
                p => _host.PlatformState(p) is { } ps && ps.Item3 >= 0,
                Partner);
            if (hold) { Face(enemy); }
            return to;
        }

        /// <summary>The access-tile partner of a dock's body point, crossing
        /// the platform, with its platform index.</summary>
        private (int X, int Z, int Platform) Partner((int X, int Z) tile)
        {
            // Finds the dock whose access tile is this tile and returns the body tile of the other
            // dock in its pair. Dock 4 pairs with 5 on platform 2.
            var docks = _host.Docks;
            for (int i = 0; i < docks.Count; i++)
            {
                if (docks[i].Item1 != tile) { continue; }
                int o = (i & 1) == 0 ? i + 1 : i - 1;
                if (o < docks.Count) { return (docks[o].Item2.Item1, docks[o].Item2.Item2, o >> 1); }
            }
            // With no matching dock, the tile itself comes back with platform 0.
            return (tile.Item1, tile.Item2, 0);
        }

        /// <summary>One actor's turn: turns the order into a body command,
        /// yielding while a move plays.</summary>
        internal void Drive(BattleFighter enemy)
        {
            // A busy body keeps playing its move; Drive waits until it is free.
            var m = enemy.Mind!;
            if (enemy.BodyBusy) { return; }
            // Held, suspended and state-15 actors issue nothing, and neither do any while the host
            // forbids driving.
            if (enemy.Suspended || m.Held || enemy.Has(15) || !_host.CanDriveBody) { return; }
            _nav.ResetProbe(m);
            // The zone re-stamp from the cell's own zone byte.
            m.Zone = m.Passage = _nav.Cell(m.Tile) & 15;
            // -1 marks "nothing issued yet", so Post can tell an order with no step from one that
            // issued a code.
            _issued = -1;
            m.BodyTurn = m.Plain = false;
            switch (m.Order)
            {
                case EnemyOrder.Stand:
                    m.Command = EnemyBodyCommand.Stand;
                    break;
                case EnemyOrder.Turn:
                    m.Command = EnemyBodyCommand.Turn;
                    break;
                // The command starts as stand, and Move overwrites it through Issue when it takes
                // a step.
                case EnemyOrder.Path:
                    m.Command = EnemyBodyCommand.Stand;
                    Move(enemy, 0, 0);
                    break;
                case EnemyOrder.Away:
                    m.Command = EnemyBodyCommand.Stand;
                    Move(enemy, 1, (int)m.Heading);
                    break;
                // A fly order copies its target straight into the course and glides there.
                case EnemyOrder.Fly:
                    // The waypoint is the body position.
                    m.Course = new Vector3(m.FlyTo.Item1, m.FlyTo.Item2, m.FlyTo.Item3);
                    m.Command = EnemyBodyCommand.Glide;
                    break;
            }
            // Each driven actor posts exactly once, even when its order only stands.
            Post(enemy);
        }

        /// <summary>Posts the issued command against the body's facing.</summary>
        public void Post(BattleFighter enemy) => enemy.Mind!.PostCommand(enemy.Body.Facing, _issued);

        /// <summary>Renders the body state from the frame already
        /// motion-ticked: a float heading plus the body clip request. The
        /// body's position writes are each mind's side effects.</summary>
        public void Embody(BattleFighter enemy)
        {
            // The branches are exclusive: an active jump, then a busy mover, then warp states,
            // then a settle or a posted command. The end-of-walk, stand-reset and turn steps then
            // run every frame.
            var body = enemy.Body;
            var mind = enemy.Mind!;
            bool settling = false;
            mind.TurningInPlace = false;
            // Raised lasts only while jumping or standing on a platform.
            if (mind.Raised && mind.Jump == 0 && _host.PlatformUnder(body.Position) < 0) { mind.Raised = false; }
            mind.Settled = false;
            if (mind.Jump != 0)
            {
                StepJump(enemy);
            }
            else if (enemy.Mover is { Busy: true } pose)
            {
                pose.Step(null, true);  // the walked mover's shared step runs instead
                // When the mover finishes, the leap tile's reservation is freed and the stand pose
                // (1) plays.
                if (!pose.Busy) { _nav.Reserve(mind.LeapTile, on: false); _host.PlayPose(enemy, 1, 6, false); }
            }
            else if (enemy.HopState != 0)
            {
                // The warp's landing: materialise at the hop target, then
                // restore the stand once the clip completes.
                if (enemy.HopState == 1 && !_host.Materialising(enemy))
                {
                    body.Position = enemy.HopTo;
                    if (At(mind.FaceTarget) is { } landForm) { body.Facing = body.FacingToward(landForm.Body.Position); }
                    _host.Materialise(enemy, true);
                    var material = _host.PlayPose(enemy, 21, 8, true);
                    if (material != null) { body.Queue(material + "_22", 8); }
                    enemy.HopState = 2;
                }
                // State 2 waits for the materialise to end, then restores the stand and frees the
                // tile it warped onto.
                if (enemy.HopState == 2 && !_host.Materialising(enemy))
                {
                    _host.PlayPose(enemy, 1, 6, false);
                    enemy.HopState = 0;
                    _nav.Reserve(TileOf(enemy), on: false);
                }
            }
            else if (!Settle(enemy) && mind.Posted)
            {
                mind.Posted = false;
                Gaze(enemy);
                settling = Dispatch(enemy);
            }

            // Walking ends when the actor has stopped.
            if (!settling && _host.WalkingContains(enemy) && enemy.Mover is { Busy: false } && !mind.Airborne
                && mind.Command is EnemyBodyCommand.Stand or EnemyBodyCommand.Turn)
            {
                _host.WalkingRemove(enemy);
                enemy.Mover?.Halt();
            }
            // A standing actor left on a walk or turn clip resets to the stand.
            if (!settling && !mind.TurningInPlace && !mind.Airborne && !enemy.BodyBusy)
            {
                // Walk clips 13 to 16 blend to 6 and queue 1; turn clips 17 and 18 blend back to
                // 1.
                int current = Pose(enemy);
                if (current is >= 13 and <= 16) { Pose(enemy, 6, 10); Queue(enemy, 1, 10); }
                else if (current is 17 or 18) { Pose(enemy, 1, 10); }
            }
            // The turn steps every frame from the mind's turn state, whatever branch ran above.
            body.Facing = mind.StepTurn(body.Facing);
            (bool rest, int? body2) = mind.StepTwist(Pose(enemy), body.Facing);
            // When the twist rests, the held yaw follows its value or is cleared.
            if (rest) { body.HeldYaw = body2 is { } y ? y : null; }
        }

        /// <summary>Applies the current body command. Returns true when a
        /// walk step was taken.</summary>
        private bool Dispatch(BattleFighter enemy)
        {
            // Dispatch applies the posted command; only a walk returns the stride's result.
            var m = enemy.Mind!;
            var body = enemy.Body;
            // Bodies wider than 128 use twist rate 20, and others use 30.
            int rate = enemy.Girth > 128 ? 20 : 30;
            switch (m.Command)
            {
                // Stand and turn fall through to the code handling below the switch.
                case EnemyBodyCommand.Stand:
                case EnemyBodyCommand.Turn:
                    break;
                case EnemyBodyCommand.Walk:
                    m.SetTwist(-2, 0, 0, rate);
                    return Stride(enemy, m.Direction);
                case EnemyBodyCommand.Leap:
                    Leap(enemy);
                    return false;
                case EnemyBodyCommand.Warp:
                    Warp(enemy);
                    return false;
                case EnemyBodyCommand.Fly:
                    Fly(enemy);
                    return false;
                case EnemyBodyCommand.Land:
                case EnemyBodyCommand.Rise:
                    StartSettling(enemy, m.Command == EnemyBodyCommand.Land);
                    return false;
                case EnemyBodyCommand.Glide:
                {
                    int px = (int)MathF.Round(body.Position.X), py = (int)MathF.Round(body.Position.Y), pz = (int)MathF.Round(body.Position.Z);
                    // The 16-bit deltas reach the course in one frame, so a glide jumps straight
                    // there.
                    int dx = (short)((int)m.Course.X - px), dy = (short)((int)m.Course.Y - py), dz = (short)((int)m.Course.Z - pz);
                    // The glide faces the face target if it resolves, else the direction of
                    // travel, offset by half a turn.
                    int engage = At(m.FaceTarget) is { } face
                        ? Angle((int)face.Body.Position.X - px, (int)face.Body.Position.Z - pz) + 0x800
                        : Angle(dx, dz) + 0x800;
                    body.Position = new Vector3((short)(px + dx), (short)(py + dy), (short)(pz + dz));
                    body.Facing = m.AimTurn(body.Facing, EnemyMind.WrapAngle((engage & 0xFFF) - ((int)MathF.Round(body.Facing) & 0x0FFF)), 12, 0);
                    return false;
                }
                default:
                    return false;
            }
            // Code 2 stops the walk. Poses 99 and 199 are left playing; otherwise pose 1 is used
            // with a face target and pose 6 without.
            if (m.Code == 2)
            {
                // Stop: end the walk and stand (or face).
                if (_host.WalkingRemove(enemy)) { enemy.Mover?.Halt(); }
                int current = Pose(enemy);
                if (current is not (99 or 199)) { Pose(enemy, m.FaceTarget < 16 ? 1 : 6, 16); }
                m.TurnFrames = 0;
                return false;
            }
            if (m.Command == EnemyBodyCommand.Stand)
            {
                // Code 6 adds a turn to the stand.
                if (m.Code == 6) { m.SetTwist(-4, 0, m.CodeValue, 0x40); }  // stand with turn
                return false;
            }
            switch (m.Code)
            {
                case 7:  // patrol with turn
                    // Code 7 twists toward the code value at rate 0x1000.
                    m.SetTwist(-4, 0, (short)m.CodeValue, 0x1000);
                    break;
                case 3:  // yaw-only turn
                    // A settled twist unwinds alongside the turn.
                    if (m.Twists)
                    {
                        m.TwistMode = -4;
                        m.PitchTarget = m.Pitch;
                        m.TwistTarget = m.Twist;
                        m.TwistRate = 0;
                    }
                    // Code 3 turns at a fixed rate: 0x20 for bodies narrower than 128, else 0x80.
                    body.Facing = m.AimTurn(body.Facing, EnemyMind.WrapAngle((short)m.CodeValue - (int)MathF.Round(body.Facing)),
                        -1, enemy.Girth < 128 ? 0x20 : 0x80);
                    TurnPose(enemy, (short)m.CodeValue);
                    break;
                case 4:  // stride turn
                {
                    m.SetTwist(-3, 0, m.CodeValue, rate);
                    // Code 4 takes the ceiling of |delta| over the turn rate as its frame count. A
                    // delta of 300 at rate 64 gives 4 plus 1, which is 5 frames.
                    int delta = EnemyMind.WrapAngle(m.CodeValue - (int)MathF.Round(body.Facing));
                    int speed = Math.Max(1, (int)m.TurnRate);
                    body.Facing = m.AimTurn(body.Facing, delta,
                        Math.Abs(delta) / speed + (Math.Abs(delta) % speed != 0 ? 1 : 0), 0);
                    TurnPose(enemy, m.CodeValue);
                    break;
                }
            }
            return false;
        }

        /// <summary>The in-place turn clips while the target direction is off
        /// the current heading, on the ground only.</summary>
        private void TurnPose(BattleFighter enemy, int angle)
        {
            // A turn pose plays only on the ground and only when the target angle differs from the
            // facing.
            var m = enemy.Mind!;
            if (m.Airborne) { return; }
            int diff = EnemyMind.WrapAngle(angle - (short)(int)MathF.Round(enemy.Body.Facing));
            if (diff == 0) { return; }
            m.TurningInPlace = true;
            int current = Pose(enemy);
            // Clips 117 and 118 are left alone. Otherwise a positive difference picks 17 and a
            // negative one picks 18.
            if (current is 117 or 118) { return; }
            Pose(enemy, diff >= 0 ? 17 : 18, 10);
        }

        /// <summary>
        /// The pose number is the integer after the last underscore of the current clip: "base_13"
        /// gives 13. No body, no underscore or a non-numeric tail gives -1.
        /// </summary>
        public static int Pose(BattleFighter enemy)
        {
            string clip = enemy.Body?.CurrentClip ?? "";
            int slash = clip.LastIndexOf('_');
            return slash >= 0 && int.TryParse(clip.AsSpan(slash + 1), out int n) ? n : -1;
        }

        /// <summary>
        /// A pose already playing returns true without replaying. Otherwise the result reports
        /// whether the host played a clip.
        /// </summary>
        private bool Pose(BattleFighter enemy, int number, int blend)
        {
            // An airborne actor's stand poses become the hover pose.
            bool aerial = enemy.Mind is { Airborne: true } air
                && number is 1 or 6;
            if (aerial)
            {
                // Airborne actors play the hover pose 8 in place of stand poses 1 and 6.
                number = 8;
            }

            if (Pose(enemy) == number) { return true; }
            // Large bodies double the blend.
            return _host.PlayPose(enemy, number, enemy.Girth >= 128 ? blend * 2 : blend, false) != null;
        }

        private static void Queue(BattleFighter enemy, int number, int blend)
        {
            // A body's own clip set outranks the base set.
            string[] order = enemy.Set != "base" ? new[] { enemy.Set, "base" } : new[] { "base" };
            // The first set that has the clip queues it; if no set has it, nothing is queued.
            foreach (string set in order)
            {
                if (enemy.Body.HasClip($"{set}_{number}")) { enemy.Body.Queue($"{set}_{number}", blend); return; }
            }
        }

        /// <summary>One walk step along a heading: a nudge, or a mover step
        /// with its aim turn and walk or run clip.</summary>
        private bool Stride(BattleFighter enemy, int heading)
        {
            // Stride returns true whenever the stride plan is valid, for a nudge or a mover step
            // alike. It returns false without a mover.
            var body = enemy.Body;
            var m = enemy.Mind!;
            var mover = enemy.Mover;
            if (mover == null) { return false; }
            var target = At(m.FaceTarget);
            // The aim angle is only passed when a face target resolves.
            int? aim = target is null ? null : (int)body.FacingToward(target.Body.Position);
            EnemyMind.StridePlan plan = m.ComputeStride(
                heading, (int)body.Position.X, (int)body.Position.Z, body.Facing,
                enemy.Girth, aim, _nav, _host.Content);
            if (!plan.Valid) { return false; }
            if (plan.Nudge)
            {
                Nudge(enemy, plan.NudgeX, plan.NudgeZ);
            }
            else
            {
                mover.WalkSpeed = plan.Speed;
                if (plan.AimTurnNeeded)
                {
                    body.Facing = m.AimTurn(body.Facing, plan.TurnDelta, plan.TurnFrames, 0);
                    // Large bodies keep turning at least as long as the
                    // remaining turn needs.
                    if (enemy.Girth >= 129)
                    {
                        // Wide bodies turn for at least |TurnLeft / 0x20| frames. A TurnLeft of
                        // 0x100 gives 8.
                        int turnFrames = Math.Abs((short)m.TurnLeft / 0x20);
                        if (m.TurnFrames < turnFrames) { m.TurnFrames = turnFrames; }
                    }
                }
                mover.Step(heading & 0xFFF, true);
                // The walk clip is requested only on starting to walk or on switching between walk
                // and run. Run tries clip 19 and falls back to 13.
                if (!_host.WalkingContains(enemy) || enemy.Runs != plan.Run)
                {
                    if (!plan.Run || _host.PlayPose(enemy, 19, 4, false) == null) { _host.PlayPose(enemy, 13, 4, false); }
                    enemy.Runs = plan.Run;
                    _host.WalkingAdd(enemy);
                }
            }
            return true;
        }

        /// <summary>A small nudge onto a free floor; a floor within 64 units
        /// above is stepped onto.</summary>
        private void Nudge(BattleFighter enemy, int dx, int dz)
        {
            // Nudge moves only onto a floor with no solid at the end point.
            var body = enemy.Body;
            var end = body.Position + new Vector3(dx, 0, dz);
            if (_host.FloorAt(end) is not { } f || _host.Solid(end)) { return; }
            // Any floor less than 0x40 above, including any lower floor, snaps the Y to it;
            // otherwise the X and Z move and Y stays.
            body.Position = (f - body.Position.Y < 0x40) ? new Vector3(end.X, f, end.Z)
                : end;
        }

        /// <summary>The jump launch toward the leap tile.</summary>
        private void Leap(BattleFighter enemy)
        {
            var m = enemy.Mind!;
            var body = enemy.Body;
            _host.WalkingRemove(enemy);
            m.SetTwist(-2, 0, 0, enemy.Girth > 128 ? 20 : 30);
            int px = (int)MathF.Round(body.Position.X), pz = (int)MathF.Round(body.Position.Z);
            int cx = m.LeapTile.Item1 * 128 + 64, cz = m.LeapTile.Item2 * 128 + 64;
            // The angle runs from actor to leap tile centre, turned half a circle.
            int angle = Angle(cx - px, cz - pz) + 2048;
            int command = m.Code;
            if (command == 11)
            {
                // The jump marks choose 14, 18 or a bare 11.
                command = (m.JumpMarks & 0x40) != 0 ? 14 : (m.JumpMarks & 0x20) != 0 ? 18 : 11;
            }
            // Code 11 sets JumpSet. Code 14 sets mark 0x40 and clears 0x20. Code 18 sets both
            // marks and plays pose 31.
            if (command == 11) { m.JumpSet = 1; }
            else if (command == 14) { m.JumpMarks = (m.JumpMarks & 0x9F) | 0x40; }
            else
            {
                m.JumpMarks |= 0x60;
                Pose(enemy, 31, 8);
            }
            // LaunchJump reports whether the jump was set up, whether it was pinned, and the pitch
            // facing.
            var (done, pinned, pitch) = m.LaunchJump(m.CodeValue, angle, enemy.Index, body.Position,
                body.Facing, JumpFloor(cx, cz));
            if (done)
            {
                if (pinned)
                { _host.PlayActorSound(enemy, $"c{body.Character:X2}_12_p128"); }
                Pose(enemy, 47, 4);
                body.Facing = pitch;
            }
            // The first arc frame runs at once, in the same frame as the launch.
            StepJump(enemy);
        }

        /// <summary>The feet probe the jump climbs and glides by: the sampled
        /// floor, lowered by any solid crate object on the tile.</summary>
        public int JumpFloor(int x, int z)
        {
            // The shifts sign-extend the low 15 bits of the sample: 0x3FFF stays 16383, and 0x7FFF
            // becomes -1.
            int floor = _host.Sample(x, z) << 17 >> 17;
            // A solid crate object on the tile lowers the floor to its value minus 128 when that
            // is lower.
            foreach (var (_, _, cx, cz, fv, solid) in _host.CrateObjects)
                if (solid && cx == x >> 7 && cz == z >> 7 && (int)fv - 128 < floor) { floor = (int)fv - 128; }
            return floor;
        }

        /// <summary>The feet query for an airborne actor: no floor off the
        /// map, a marked tile's high floor, and the first active platform
        /// box under the actor.</summary>
        private int AirFloor(int x, int y, int z)
        {
            // A negative sample means there is no floor off the map. A set bit 17 on a
            // non-negative floor turns it into the high floor.
            if (_host.Sample(x, z) < 0) { return -3000; }
            int floor = JumpFloor(x, z);
            if ((_host.TileAttributes(x >> 7, z >> 7) >> 17 & 1) != 0 && floor >= 0) { floor = 3000; }
            foreach (var p in _host.ActivePlatforms)
            {
                int px = (int)p.X, pz = (int)p.Z, py = (int)p.Y;
                // Only the first platform box whose 128-unit square holds the point and whose top
                // is no more than 256 below Y is used.
                if (px - 64 <= x && x < px + 64 && pz - 64 <= z && z < pz + 64 && py >= y - 256)
                {
                    if (py < floor) { floor = py; }
                    break;
                }
            }
            return floor;
        }

        /// <summary>One frame of the jump arc.</summary>
        private void StepJump(BattleFighter enemy)
        {
            var m = enemy.Mind!;
            var body = enemy.Body;
            int under = _host.PlatformUnder(body.Position);
            // StepJump hands the mind the ceiling, a platform catch, the air floor, pose playback
            // and tile reservation.
            body.Position = m.StepJump(enemy.Index, enemy.Girth, body.Position,
                (x, z) => _host.CeilingAt(x, z),
                (nx, ny, nz) =>
                {
                    int index = 0;
                    // This counts the platforms, switched off ones too, since PlatformState
                    // and PlatformUnder index them all. They are searched from last to first,
                    // skipping the one the jump started on.
                    while (_host.PlatformState(index) != null) { index++; }
                    // The search runs from the last platform to the first, so a later one wins
                    // where boxes overlap.
                    for (int pi = index - 1; pi >= 0; pi--)
                    {
                        if (pi == under) { continue; }
                        if (_host.PlatformState(pi) is not { } ps || ps.Item4) { continue; }
                        var b = ps.Item1;
                        int bx = (int)b.X, bz = (int)b.Z, by = (int)b.Y;
                        // A platform catches the jump when its top lies from 128 below the new
                        // height up to just below it.
                        if (bx - 64 <= nx && nx < bx + 64 && bz - 64 <= nz && nz < bz + 64 && ny - 128 <= by && by < ny) { return by; }
                    }
                    return null;
                },
                AirFloor,
                (num, blend) => Pose(enemy, num, blend),
                _nav.Reserve,
                TileOf(enemy));
        }

        /// <summary>The warp: reserves the leap tile and materialises the
        /// actor there.</summary>
        private void Warp(BattleFighter enemy)
        {
            var m = enemy.Mind!;
            var body = enemy.Body;
            (int X, int Z) tile = m.LeapTile;
            // The warp lands at the tile centre on its floor; with no floor there nothing happens.
            var at = Centre(tile, 0);
            if (_host.FloorAt(at) is not { } floor) { return; }
            _nav.Reserve(tile, on: true);
            enemy.HopTo = new Vector3(at.X, floor, at.Z);
            // Bound is set so Placed counts the body at its destination while it is busy.
            m.Bound = enemy.HopTo;
            // State 1 hands the rest of the warp to Embody's hop branch once dematerialising ends.
            enemy.HopState = 1;
            _host.Materialise(enemy, false);
            var clip = _host.PlayPose(enemy, 19, 8, true);
            if (clip != null) { body.Queue($"{clip}_20", 8); }
        }

        /// <summary>One frame of flight along the course.</summary>
        private void Fly(BattleFighter enemy)
        {
            var m = enemy.Mind!;
            var body = enemy.Body;
            m.SetTwist(-2, 0, 0, enemy.Girth > 128 ? 20 : 30);
            // Code 10 uses SpeedB when FlagsB is 32; other codes use SpeedB when FlagsB is 16;
            // everything else uses SpeedA.
            int speed = m.Code == 10
                ? m.FlagsB == 32 ? m.SpeedB : m.SpeedA
                : m.FlagsB == 16 ? m.SpeedB : m.SpeedA;
            (int dx, int dy, int dz) = Normalise((int)m.Course.X, (int)m.Course.Y, (int)m.Course.Z);
            int px = (int)MathF.Round(body.Position.X), py = (int)MathF.Round(body.Position.Y), pz = (int)MathF.Round(body.Position.Z);
            int engage = At(m.FaceTarget) is { } face
                ? Angle((int)face.Body.Position.X - px, (int)face.Body.Position.Z - pz) + 0x800
                : Angle(dx, dz) + 0x800;
            long speed64 = (long)speed << 12;
            // Each step is the component times speed over 4096. A component of 4096 at speed 8
            // moves 8 units.
            int stepX = (int)(dx * speed64 / 16777216L), stepY = (int)(dy * speed64 / 16777216L), stepZ = (int)(dz * speed64 / 16777216L);
            // The new position is truncated to 16 bits.
            body.Position = new Vector3((short)(px + stepX), (short)(py + stepY), (short)(pz + stepZ));
            m.Airborne = true;
            m.JumpMarks |= 0x20;
            body.Facing = m.AimTurn(body.Facing, EnemyMind.WrapAngle((engage & 0xFFF) - ((int)MathF.Round(body.Facing) & 0x0FFF)), 12, 0);
            // No speed hovers with pose 8. A drop steeper than 2 uses 38, a small change uses 37,
            // and rising uses 40.
            int pose = speed64 <= 0 ? 8 : stepY < -2 ? 38 : stepY < 3 ? 37 : 40;
            if (Pose(enemy) != pose) { Pose(enemy, pose, 4); }
            _host.WalkingAdd(enemy);
        }

        /// <summary>The grounded touchdown and the elevated re-settle at the
        /// leap tile.</summary>
        private void StartSettling(BattleFighter enemy, bool landing)
        {
            var m = enemy.Mind!;
            int x = m.LeapTile.Item1 * 128 + 64, z = m.LeapTile.Item2 * 128 + 64;
            // Landing uses the ground at the leap tile centre; rising uses the tile's floor plus
            // Cruise.
            int floor = landing ? Ground(x, z) : _nav.FloorOf(m.LeapTile) + Cruise;
            Vector3? face = At(m.FaceTarget) is { } faceActor ? faceActor.Body.Position : null;
            (Vector3 to, bool immediate, int pose, int? clip, bool book) settle =
                m.StartSettling(enemy.Body.Position, enemy.Body.Facing,
                    landing, floor, face, _host.Content);
            // An immediate settle moves the body now and may free the tile. Otherwise the pose and
            // an optional clip queue play the settle out.
            if (settle.immediate)
            {
                enemy.Body.Position = settle.to;
                if (settle.book) { _nav.Reserve(TileOf(enemy), on: false); }
                Pose(enemy, settle.pose, 8);
                return;
            }
            Pose(enemy, settle.pose, 8);
            if (settle.clip is { } clipNumber) { Queue(enemy, clipNumber, 8); }
        }

        /// <summary>The ground under a world point: the sampled floor plus the
        /// solid crate objects and the tile's high-floor mark.</summary>
        private int Ground(int x, int z)
        {
            short sample = _host.Sample(x, z);
            // short.MinValue means no floor. Otherwise the top bit is dropped and the low 15 bits
            // are sign-extended, as in JumpFloor.
            if (sample == short.MinValue) { return -3000; }
            int floor = (sample & 0x7FFF) << 17 >> 17;
            foreach (var (_, _, cx, cz, fv, solid) in _host.CrateObjects)
                if (solid && cx == x >> 7 && cz == z >> 7 && (int)fv - 128 < floor) { floor = (int)fv - 128; }
            if ((_host.TileAttributes(x >> 7, z >> 7) >> 17 & 1) != 0 && floor >= 0) { floor = 3000; }
            return floor;
        }

        private bool Settle(BattleFighter enemy)
        {
            // The settle may finish when the pose is not 10 or the clip has ended.
            bool don = Pose(enemy) != 10 || enemy.Body.ClipEnded;
            (bool landed, Vector3 to, int? restoreNumber, bool reserve) = enemy.Mind!.StepSettle(enemy.Body.Position, _host.ActivePlatforms, don);
            // True from here blocks Dispatch for this frame in Embody.
            if (!landed) { return false; }
            enemy.Body.Position = to;
            if (reserve) { _nav.Reserve(TileOf(enemy), on: false); }
            if (restoreNumber is { } restoreNumber_)
            {
                Pose(enemy, restoreNumber_, 8);
            }
            return true;
        }

        // ----- The scripted walker -----

        /// <summary>Sends a combatant walking to a script point, after which
        /// it falls back to the stock AI.</summary>
        public bool ScriptedWalk(string id, int x, int z)
        {
            // An unknown id returns false. A combatant with no mind is still marked as passing
            // through but also returns false.
            var c = _host.CombatantById(id);
            if (c == null) { return false; }
            c.PassingThrough = true;
            var m = c.Mind;
            if (m == null) { return false; }
            // The walker gives up its token and both icon layers before walking.
            ReleaseToken(c);
            BattlePlanner.Show(c, 0);
            BattlePlanner.Show(c, 0x40);
            if (m.Script == null)
            {
                // A first script creates a mover if needed and a walker mind. Held keeps the stock
                // AI from ticking or driving the actor.
                c.Mover ??= _host.CreateMover(c);
                m.Script = m.Walker();
                m.Script.ScriptPoint = (x, z);
                m.Held = true;
            }
            else
            {
                // A walk command mid-script resets the walker's lane setters
                // and detour bias, and gives it the new point.
                m = m.Script;
                m.StepHeight = 320;
                m.StepReach = 3;
                m.Routes = true;
                m.Detour = 0;
                m.ScriptPoint = (x, z);
            }
            return true;
        }

        /// <summary>The walker's arrival test: the tile under its feet is the
        /// scripted goal. Once arrived the actor stops passing through.</summary>
        public bool Scripted(string id)
        {
            // Returns true while a script is still walking, and false once it has arrived or when
            // there is no script.
            var c = _host.CombatantById(id);
            if (c?.Mind?.Script is not { } m) { return false; }
            (int X, int Z) tile = TileOf(c), goal = m.Goal;
            // Arrival compares the tile under the feet with the walker's goal, which StepScripted
            // refreshes each frame.
            if (tile != goal) { return true; }
            c.PassingThrough = false;
            return false;
        }

        /// <summary>One frame of the scripted walkers: every body is embodied
        /// under its walker mind, then each idle walker steers toward its
        /// script point and, once there, hands its body state back.</summary>
        public void StepScripted()
        {
            // Fighters(true) is the list both passes walk. Each pass swaps the walker in as the
            // fighter's mind and always restores the stock mind in finally.
            IReadOnlyList<BattleFighter> fighters = _host.Fighters(true);
            foreach (BattleFighter enemy in fighters)
            {
                if (enemy.Dead) { continue; }
                var mind = enemy.Mind;
                if (mind == null) { continue; }
                if (mind.Script is { } walk) { enemy.Mind = walk; }
                try
                {
                    // Embody sees the walker's Posted and state for scripted actors, and the stock
                    // mind for everyone else.
                    if (enemy.Mind!.Posted || enemy.BodyBusy || mind.Script is not null)
                    { Embody(enemy); }
                }
                finally { enemy.Mind = mind; }
            }
            foreach (BattleFighter enemy in fighters)
            {
                if (enemy.Dead) { continue; }
                var mind = enemy.Mind;
                if (mind == null) { continue; }
                // Only walkers that are idle, with nothing posted and a free body, steer this
                // frame.
                if (mind.Script is not { } walk || walk.Posted || enemy.BodyBusy) { continue; }
                enemy.Mind = walk;
                try
                {
                    if (walk.LeapHold != 0) { walk.LeapHold--; }
                    if (((walk.Detour >> 5) & 0x7F) != 0) { walk.Detour -= 32; }
                    // The per-frame reset the stock Decide would do: no pause, wading allowed, no
                    // face target, and a fresh tile, zone and probe.
                    walk.Pause = 0;
                    walk.Wades = true;
                    walk.Wary = walk.CrossesZones = walk.Run = false;
                    walk.FaceTarget = 0x10;
                    walk.Tile = TileOf(enemy);
                    walk.Passage = walk.Zone = _nav.Cell(walk.Tile) & 0x0F;
                    _nav.ResetProbe(walk);
                    var (x, z) = walk.ScriptPoint;
                    // The 16-bit casts make the distance wrap with the point coordinates.
                    int pointX = (ushort)(int)enemy.Body.Position.X, pointZ = (ushort)(int)enemy.Body.Position.Z;
                    walk.Command = EnemyBodyCommand.Stand;
                    walk.BodyTurn = false;
                    bool arrived;
                    if (enemy.Gait == Gait.Walk || enemy == _host.Ashley)
                    {
                        long dlx = (short)(x - pointX), dlz = (short)(z - pointZ);
                        // Walking actors and Ashley arrive within squared distance 1024, which is
                        // 32 units. Other gaits arrive on the goal tile.
                        arrived = dlx * dlx + dlz * dlz < 1024;
                        if (!arrived && walk.Riding != 0)
                        {
                            Ride(enemy);
                        }
                        else if (!arrived) { walk.Goal = (x >> 7, z >> 7); Head(enemy, new Vector3(x, enemy.Body.Position.Y, z)); }
                    }
                    else
                    {
                        arrived = walk.Goal == walk.Tile;
                        if (!arrived) { walk.Goal = (x >> 7, z >> 7); Move(enemy, 0, 0); }
                    }
                    // The walker posts every frame, even on arrival.
                    walk.PostCommand(enemy.Body.Facing, _issued);
                    if (arrived)
                    {
                        // On arrival the script ends and the hold lifts. The walker's airborne,
                        // settle, twist, turn, command and leap state is copied into the stock
                        // mind so the body continues without a jump.
                        mind.Script = null;
                        mind.Held = false;
                        (mind.Airborne, mind.Aground, mind.Settling, mind.SettleFrames, mind.SettleLeft,
                            mind.SettleFacing, mind.SettleTo, mind.Settled) =
                            (walk.Airborne, walk.Aground, walk.Settling, walk.SettleFrames,
                                walk.SettleLeft, walk.SettleFacing, walk.SettleTo, walk.Settled);
                        (mind.Twist, mind.Pitch, mind.TwistMode, mind.PitchTarget,
                            mind.TwistTarget, mind.TwistRate) =
                            (walk.Twist, walk.Pitch, walk.TwistMode, walk.PitchTarget,
                                walk.TwistTarget, walk.TwistRate);
                        (mind.TurnFrames, mind.TurnLeft, mind.Code, mind.CodeValue,
                            mind.Posted, mind.Command, mind.Direction) =
                            (walk.TurnFrames, walk.TurnLeft, walk.Code, walk.CodeValue,
                                walk.Posted, walk.Command, walk.Direction);
                        (mind.LeapTile, mind.Bound, mind.Course) =
                            (walk.LeapTile, walk.Bound, walk.Course);
                    }
                }
                finally { enemy.Mind = mind; }
            }
        }

        /// <summary>
        /// Eight neighbour offsets, in order. Face uses index k as angle k &lt;&lt; 9, and
        /// RaisedEdges uses bit k of the wall byte for the same neighbour.
        /// </summary>
        private static readonly (int dx, int dz)[] Directions =
        {
            (0, -1), (-1, -1), (-1, 0), (-1, 1), (0, 1), (1, 1), (1, 0), (1, -1)
        };
    }
}
