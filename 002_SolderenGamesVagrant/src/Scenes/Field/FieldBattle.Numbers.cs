/*
 * Shows floating battle numbers, steps the battle clocks and the status readout, and sets up and
 * runs the minds of hostile combatants on the field. Plain integer numbers go into a popup list
 * that the HUD draws through Project, while other text becomes a Label3D that fades out on its
 * own; StepNumbers ages both once per call. Integer helpers give sine, square root and heading on
 * a circle of 0x1000 units, looked up from tables in the field content. Awaken builds a mind from
 * packed AI bits, a character sheet and a stats dictionary, Bearing and Restore pack and unpack
 * its standing, and StepEnemies runs all Tick calls, then all Decide calls, then all Drive calls.
 */
using Godot;
using Solderen.Games.Vagrant.Runtime;
using System;
using System.Collections.Generic;
using BitOperations = System.Numerics.BitOperations;
using Combatant = Solderen.Games.Vagrant.Battle.FieldBattleController<Solderen.Games.Vagrant.Scenes.Field.EventActor>.Combatant;
using Mind = Solderen.Games.Vagrant.Battle.EnemyMind;
using FinalFormBlock = Solderen.Games.Vagrant.Battle.FinalFormBoss;
using Phase = Solderen.Games.Vagrant.Battle.BattlePhase;
using Behaviour = Solderen.Games.Vagrant.Battle.EnemyBehaviour;
using Gait = Solderen.Games.Vagrant.Battle.Gait;

namespace Solderen.Games.Vagrant.Scenes.Field;
public sealed partial class FieldBattle
{
    /// <summary>
    /// Returns null when there is no camera, when the camera is outside the tree, or when the point
    /// lies behind it, so callers can skip that number for the frame.
    /// </summary>
    Vector2? Project(Vector3 point)
    {
        var camera = _view.Field?.Camera;
        return camera is null || !camera.IsInsideTree() || camera.IsPositionBehind(EventActor.RetailSpace * point) ? null
            : camera.UnprojectPosition(EventActor.RetailSpace * point);
    }

    public void Number(Combatant target, string text, Vector3? position = null)
    {
        // Labels hang under the target's parent node, or under the field geometry when there is no
        // target; with neither, nothing is shown.
        var parent = target?.Actor.Node.GetParent() ?? _view.Field?.Geometry;
        if (parent is null) return;
        // With no position given, the number sits 150 units along negative Y from the target,
        // which needs a non-null target.
        var place = position ?? target.Actor.Position + new Vector3(0, -150, 0);
        // Non-negative integer text, such as "25", becomes an age-0 popup for the HUD; "-3" or
        // "Miss" falls through to a 3D label.
        if (int.TryParse(text, out int count) && count >= 0) { _popups.Add((place, count, 0)); return; }
        var mark = new Label3D
        {
            Text = text, Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, NoDepthTest = true,
            FontSize = 48, OutlineSize = 12, Modulate = target == Ashley ? new Color(1, .5f, .5f) : Colors.White,
        };
        parent.AddChild(mark);
        mark.GlobalPosition = EventActor.RetailSpace * place;
        // The label lives 40 steps of StepNumbers.
        _numbers.Add((mark, 40));
    }

    public void StepNumbers()
    {
        // Both lists are walked backwards so RemoveAt does not skip the next entry.
        for (int at = _popups.Count - 1; at >= 0; at--)
        {
            var (position, value, age) = _popups[at];
            age++;
            // A popup is dropped once its age reaches PopupFrames, so it is drawn for PopupFrames
            // - 1 steps after being added.
            if (age >= PopupFrames) _popups.RemoveAt(at);
            else _popups[at] = (position, value, age);
        }
        _hud?.Numbers(_popups, Project);
        _hud?.StepLabels();

        for (int at = _numbers.Count - 1; at >= 0; at--)
        {
            var (mark, age) = _numbers[at];
            age--;
            // A label freed elsewhere is also dropped here, so a dead node is never touched again.
            if (age <= 0 || !GodotObject.IsInstanceValid(mark))
            {
                if (GodotObject.IsInstanceValid(mark)) mark.QueueFree();
                _numbers.RemoveAt(at);
            }
            else
            {
                mark.Position += new Vector3(0, .01f, 0);
                // Alpha is 1 until the last 10 steps and then falls by a tenth each step, e.g. age
                // 5 gives 0.5.
                mark.Modulate = mark.Modulate with { A = Math.Min(1, age / 10f) };
                _numbers[at] = (mark, age);
            }
        }
    }

    void Clocks(bool opening)
    {
        // The clocks count as acting during a strike or cast phase, while an enemy acts, or while
        // a cast effect is still running.
        bool acting = _phase is Phase.Striking or Phase.Casting || EnemyActing
            || _castEffect is not null && GodotObject.IsInstanceValid(_castEffect) && !_castEffect.Finished;
        // The view owns the clocks; they cross by locals and are written back.
        int act = _view.ActClock, battle = _view.BattleClock, mend = _view.Mending;
        // Poison damage reaches the screen through Number, and a death found while stepping goes
        // through Die.
        _session.StepClocks(opening, acting, _view.FrameStep, ref act, ref battle, ref mend, Ashley, Combatants.Values,
            _view.Content.Field, Random, Bell, (c, poison) => Number((Combatant)c, $"{poison}"), c => Die((Combatant)c));
        _view.ActClock = act;
        _view.BattleClock = battle;
        _view.Mending = mend;
    }

    void ShowStatus()
    {
        if (Ashley is null) return;
        _hud?.Set(Ashley.Hp, Ashley.MaxHp, Ashley.Mp, Ashley.MaxMp, Ashley.Risk, Drawn,
            Ashley.Limbs.ConvertAll(limb => (limb.Hp, limb.MaxHp)));
        _hud?.ShowStatuses(Ashley.Status);
        // The text line only carries the figures when there is no HUD; with a HUD it is blank
        // apart from any game-over notice.
        _status.Text = _hud is null
            ? $"HP {Ashley.Hp}/{Ashley.MaxHp}   MP {Ashley.Mp}/{Ashley.MaxMp}   RISK {Ashley.Risk}"
                + (Drawn ? "   BATTLE" : "") : "";
        if (GameOver) _status.Text += "   GAME OVER";
    }

    public void Clear()
    {
        foreach (var (mark, _) in _numbers) if (GodotObject.IsInstanceValid(mark)) mark.QueueFree();
        _numbers.Clear();
        _popups.Clear();
        // Passing the emptied list lets the HUD drop any popups it is still drawing.
        _hud?.Numbers(_popups, Project);
        _status.QueueFree();
        _range?.QueueFree();
        _hud?.QueueFree();
    }

    /// <summary>
    /// The document's "telegraphs" value less one, never below zero: 3 gives 2, and a missing key
    /// gives 0.
    /// </summary>
    int TokenLimit => Math.Max(0, _view.Document.GetValueOrDefault("telegraphs", 1).AsInt32() - 1);
    /// <summary>
    /// Angles run 0x1000 to a full turn and results are scaled so 4096 means 1. Bit 0x400 marks the
    /// mirrored quadrants: exact quarter turns return ±4096, and the rest are folded with 0x800 -
    /// angle. The table covers 0x200 steps from either end, and bit 0x800 gives the sign. For
    /// example, 0x500 folds to 0x300 and reads Sine(0x100, true), positive.
    /// </summary>
    int Sin(int angle)
    {
        var content = _view.Content.Field;
        if ((angle & 0x400) != 0)
        {
            if ((angle & 0x3FF) == 0) return (angle & 0x800) == 0 ? 4096 : -4096;
            angle = 0x800 - angle;
        }
        int remainder = angle & 0x1FF;
        int magnitude = (angle & 0x200) != 0 ? content.Sine(0x200 - remainder, true) : content.Sine(remainder, false);
        return (angle & 0x800) == 0 ? magnitude : -magnitude;
    }
    /// <summary>
    /// A quarter turn (0x400) ahead of Sin.
    /// </summary>
    int Cos(int angle) => Sin(angle + 0x400);
    int Root(long value)
    {
        // Only the low 32 bits of the argument are used.
        int input = (int)value;
        int zeros = input >= 0 ? BitOperations.LeadingZeroCount((uint)input) : BitOperations.LeadingZeroCount((uint)~input);
        // An input of 0 or -1 has 32 leading zeros and returns 0.
        if (zeros == 32) return 0;
        int even = zeros & 0x1E;
        // The input is shifted by an even count, so the later shift of the root stays a whole
        // number of bits. For 65536, zeros is 15, even is 14, and the table reads 64 - FlinchFront
        // before the root is shifted left by 8 and then right by 12.
        int final = even >= 24 ? input << (even - 24) : input >> (24 - even);
        return (_view.Content.Field.SquareRoot(final - FlinchFront) << ((31 - even) >> 1)) >>> 12;
    }
    int Angle(float dx, float dz)
    {
        // Deltas are truncated to int, and a zero vector gives heading 0.
        int x = (int)dx, z = (int)dz;
        if (z == 0 && x == 0) return 0;
        int az = Math.Abs(z), ax = Math.Abs(x);
        // The smaller side over the larger, scaled by 512, keeps the table index in range. When
        // |x| is greater than |z| the angle is measured from the other axis. For dx 100, dz -50,
        // the ratio is 256, a is 512 - Arctangent(256), then 1024 - a, then doubled.
        int a = az < ax ? 512 - _view.Content.Field.Arctangent((az << 9) / ax) : _view.Content.Field.Arctangent((ax << 9) / az);
        if (z < 0) a = 1024 - a;
        a <<= 1;
        return x < 0 ? -a : a;
    }
    /// <summary>
    /// The heading runs from the target point to the combatant, masked to 0..0xFFF.
    /// </summary>
    int Toward(Combatant c, Vector3 point) => (Angle((int)c.Actor.Position.X - (int)point.X, (int)c.Actor.Position.Z - (int)point.Z) & 0xFFF);
    (int Z, int Y, int X) Normalise(int dx, int dy, int dz)
    {
        // Each part is cut to a signed 16-bit value before squaring, so the sum fits in an int.
        dx = unchecked((short)dx); dy = unchecked((short)dy); dz = unchecked((short)dz);
        int sum = dx * dx + dy * dy + dz * dz;
        int zeros = (sum >= 0 ? BitOperations.LeadingZeroCount((uint)sum) : BitOperations.LeadingZeroCount((uint)~sum)) & ~1;
        int normalised = zeros >= 24 ? sum << (zeros - 24) : sum >> (24 - zeros);
        int root = _view.Content.Field.InverseSquareRoot(normalised - FlinchFront);
        int shift = (31 - zeros) >> 1 & 31;
        // The parts come back scaled dx, then dy, then dz, in the tuple's first, second and third
        // places.
        return (dx * root >> shift, dy * root >> shift, dz * root >> shift);
    }
    /// <summary>
    /// Masking makes this uniform only for a power-of-two range: Roll(8) gives 0..7.
    /// </summary>
    int Roll(int range) => (int)_random.Randi() & (range - 1);
    /// <summary>
    /// Tiles are 128 units wide, and Floor sends x = -1 to tile -1, not 0.
    /// </summary>
    internal static (int X, int Z) TileOf(Combatant c) => ((int)Mathf.Floor(c.Actor.Position.X / 128f), (int)Mathf.Floor(c.Actor.Position.Z / 128f));
    static Vector3 Centre((int X, int Z) tile, float y) => new(tile.X * 128 + FlinchFront, y, tile.Z * 128 + FlinchFront);
    /// <summary>
    /// Indices outside 0..Poison-1 give null; fighters are searched before objects.
    /// </summary>
    Combatant At(int index) => index is < 0 or >= Poison ? null : Fighters().Find(c => c.Index == index) ?? _objects.Find(o => o.Index == index);
    void Awaken(Combatant c, uint ai, Godot.Collections.Dictionary stats)
    {
        // Cubes and indices at or past Poison never get a mind.
        if (c.Cube || c.Index >= Poison) return;
        var sheet = _view.Content.Character(c.Actor.Character);
        int girth = sheet.GetValueOrDefault("girth", 63).AsInt32();
        var (sight, cone1k, turn8) = _view.Content.Field.Senses(ai);
        // Hearing is capped at the sight value and at 2359296. The cone's half angle in degrees
        // becomes circle units, so 90 gives 45 * 4096 / 360 = 512. Behaviour is clamped to 9.
        c.Mind = new Mind
        {
            Height = (int)c.Centre, Head = sheet.GetValueOrDefault("height", 0).AsInt32(),
            Radius = c.Index == 0 ? 40 : Math.Min(girth, 62),
            SightSquared = sight, HearingSquared = Math.Min(sight, 2359296u),
            ConeCosine = Cos(cone1k / 2 * 4096 / 360), DefaultTurn = girth > 128 ? 32 : 128,
            KeepsFacing = (ai >> 7 & 1) != 0, SearchesLost = (ai >> 13 & 1) != 0,
            BlindSight = (ai >> Paralysis & 1) != 0, Forgets = (ai >> 23 & 1) != 0,
            Defends = (ai >> 24 & 1) != 0, Retaliates = (ai >> 25 & 1) != 0, Avenges = (ai >> 26 & 1) != 0,
            Convertible = (ai >> 27 & 1) != 0, FleeRule = (int)(ai >>> 28 & 3),
            Behaviour = (Behaviour)Math.Min(stats.GetValueOrDefault("behaviour", 0).AsInt32(), 9),
            Group = stats.GetValueOrDefault("group", 0).AsInt32(), LeaderGroup = stats.GetValueOrDefault("leader", 0).AsInt32(),
            HomeRadius = stats.GetValueOrDefault("home_radius", 0).AsInt32(),
            Dormant = stats.GetValueOrDefault("dormant", false).AsBool() ? 1 : 0,
            UsesSpots = (ai >> 12 & 1) != 0 && Array.Exists(Spots, spot => (spot & 0x8000) != 0),
            Route = stats.GetValueOrDefault("route", 0).AsInt32() & 3, Routes = c.Routes,
            PatrolTurns = _view.Content.Field.PatrolTurns(stats.GetValueOrDefault("patrol_turns", 0).AsInt32()),
        };
        var mind = c.Mind;
        if (stats.GetValueOrDefault("home", new Godot.Collections.Array()).AsGodotArray() is { Count: 2 } home)
            mind.Home = (home[0].AsInt32(), home[1].AsInt32());
        (mind.MoveFrames, mind.IdleFrames, mind.Chance) = _view.Content.Field.WanderPace(ai);
        mind.TurnSpeed = mind.DefaultTurn * turn8 >> 4;
        mind.Twists = sheet.GetValueOrDefault("twists", false).AsBool();
        c.Faction = (int)(ai >>> 21 & 3);
        // Both move entries need two elements; each speed is cut to nine tenths, e.g. 20 becomes
        // 18.
        if (stats.GetValueOrDefault("moves", new Godot.Collections.Array()).AsGodotArray() is { Count: 2 } moving)
        {
            (mind.FlagsA, mind.SpeedA) = (moving[0].AsGodotArray()[0].AsInt32(),
                moving[0].AsGodotArray()[1].AsInt32() * 9 / 10);
            (mind.FlagsB, mind.SpeedB) = (moving[1].AsGodotArray()[0].AsInt32(),
                moving[1].AsGodotArray()[1].AsInt32() * 9 / 10);
        }
        mind.Moves = mind.FlagsA | mind.FlagsB;
        mind.StepReach = (int)(ai >>> 10 & 3) + 1;
        mind.StepHeight = new[] { 0, 130, 258, 514 }[ai >>> 8 & 3];
        // The shun value, indexed by the top two AI bits, applies only when neither 0x40 nor 0x80
        // is in the move flags.
        mind.Shuns = (mind.Moves & 0xC0) == 0 ? new[] { 4, 5, 5, 7 }[ai >>> 30] : 0;
        mind.Girth = girth > 128 ? girth : mind.Radius;
        mind.Airborne = c.Gait == Gait.Fly && c.Altitude > 16;
        mind.ReachBonus = Math.Max(mind.SpeedA, mind.SpeedB);
        mind.HopReach = (mind.FlagsA & 8) != 0 ? mind.SpeedA << 7 : (mind.FlagsB & 8) != 0 ? mind.SpeedB << 7 : 0;
        // Hop reach is limited so that (reach + FlinchFront) squared never exceeds the sight
        // range.
        if ((long)(mind.HopReach + FlinchFront) * (mind.HopReach + FlinchFront) > mind.SightSquared)
            mind.HopReach = Root(mind.SightSquared) - FlinchFront;
        c.Mind = mind;
        int assetId = stats.GetValueOrDefault("id", 0).AsInt32();
        if (assetId is 172 or 173)
        {
            mind.Behaviour = Behaviour.FinalForm;
            mind.NeverRemembers = true;
            _finalForm = new FinalFormBlock(c, _view.Content.Field.SwoopPath());
        }
        Relate(c);
        // After each awakening, any follower whose Leader is still Poison is bound to the first
        // fighter whose Group equals its LeaderGroup.
        foreach (var follower in Fighters())
            if (follower.Mind is { Leader: Poison } followerMind)
                foreach (var leader in Fighters())
                    if (leader.Mind is { } leaderMind && leaderMind.Group == followerMind.LeaderGroup)
                    {
                        followerMind.Leader = leader.Index;
                        break;
                    }
    }
    void Relate(Combatant s)
    {
        var mind = s.Mind!;
        foreach (var other in Fighters())
        {
            if (other.Mind is not { } target) continue;
            // A mind relates to itself as 2. Relations to others come from the table by faction,
            // with Ashley and factions of 3 or more treated alike.
            int relation = other == s ? 2 : _view.Content.Field.Relation(s.Faction, other == Ashley || other.Faction >= 3);
            mind.Relations[other.Index] &= ~(3u << 6);
            mind.Relations[other.Index] |= (uint)relation << 6;
            // When the other mind has no relation bits set for s, it is related in turn, so both
            // tables get filled.
            if ((target.Relations[s.Index] >> 6 & 3) == 0) Relate(other);
        }
    }
    public int Bearing(Combatant c)
    {
        var mind = c.Mind;
        if (mind is null) return -1;
        uint own = mind.Relations[0];
        // Packs bit 0 converted, bits 1-2 relation, bits 3-4 from bits 28-29, bit 5 awake, and
        // bits 6-12 from bits 20-26 of the mind's entry 0.
        return (mind.Converted ? 1 : 0) | (int)(own >>> 6 & 3) << 1 | (int)(own >>> 28 & 3) << 3
            | (mind.Dormant == 0 ? 1 : 0) << 5 | (int)(own >>> 20 & 0x7F) << 6;
    }
    public void Restore(Combatant c, int standing)
    {
        if (c.Mind is not null) c.Mind.Saved = standing;
        // A standing with bit 5 set, e.g. 0x23, wakes the mind; -1 only stores the saved value.
        if (c.Mind is not null && standing >= 0 && (standing & 0x20) != 0) c.Mind.Dormant = 0;
        // The loop walks a copy of the fighter list, so the source list may change during it.
        foreach (var enemy in new List<Combatant>(Fighters()))
            if (enemy.Mind is { Saved: >= 0 and var saved } mind)
            {
                // Unpacks Bearing's layout back into entry 0 and also clears its low four bits.
                mind.Relations[0] = (mind.Relations[0] & unchecked(~((3u << 28) | (3u << 6) | (127u << 20) | 15u)))
                    | ((uint)((saved >> 3 & 3) << 28) | (uint)((saved >> 1 & 3) << 6) | (uint)((saved >> 6 & 127) << 20));
                if ((saved & 1) != 0) Convert(enemy, true);
            }
    }
    void StepEnemies()
    {
        if (Ashley is null || Ashley.Dead) return;
        _launched = false;
        _engagers = 0;
        // The planning clock stops at 0xFFFE.
        if (_planClock < 0xFFFE) _planClock++;
        // Recovery drops by 35 a frame but never below 0: 40 becomes 5, and 30 becomes 0.
        foreach (var actor in Combatants.Values) actor.Recovery = actor.Recovery >= 36 ? actor.Recovery - 35 : 0;
        PlaceObjects();
        var fighters = Fighters();
        var minds = new List<Combatant>(fighters);
        foreach (var actor in _objects) if (actor.Index < Poison) minds.Add(actor);
        // Moves the rotating slot, mod 16, to the next index held by a mind or a cube. If no index
        // qualifies, 16 probes bring it back to where it started.
        for (int probes = 0; probes < 16; probes++)
        {
            _rotating = _rotating + 1 & 15;
            if (minds.Exists(actor => actor.Index == _rotating && (actor.Mind is not null || actor.Cube))) break;
        }
        // Minds that are dead, no longer hostile or out of the fight give up their token, and both
        // icon slots are cleared.
        foreach (var c in Combatants.Values)
            if (c.Mind is not null && c != Ashley && (c.Dead || !c.Hostile || !fighters.Contains(c)))
            {
                ReleaseToken(c);
                Show(c, 0); Show(c, 0x40);
            }
        foreach (var c in fighters)
        {
            var mind = c.Mind;
            if (mind is null || c == Ashley) continue;
            mind.Cue = 0;
            if (mind.IconTimer != 0) Show(c, --mind.IconTimer == 0 ? 0 : mind.Icon);
            if (mind.VoiceLockout > 0) mind.VoiceLockout--;
        }
        // Every Tick runs before any Decide, and every Decide before any Drive.
        foreach (var c in fighters) if (Acts(c)) Tick(c, minds);
        foreach (var c in fighters) if (Acts(c)) Decide(c, fighters);
        foreach (var c in fighters) if (Acts(c)) Drive(c);
    }
    bool Acts(Combatant c) => c != Ashley && c.Mind is not null && c.Hostile && c.Drawn && !c.Dead && c.Hp > 0;
}
