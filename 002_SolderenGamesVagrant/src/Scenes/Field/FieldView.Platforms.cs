/*
 * Drives a field's moving platforms and pushable boxes, and loads its floor tables, all from the
 * scene's Document dictionary. ReadPlatforms, PlaceCrates and ReadFloor rebuild the shared
 * _platforms, _crates and floor arrays. PlaceCrates samples _heights, _columns and _rows, so the
 * heights it gives boxes depend on what ReadFloor has loaded. Each frame, StepPlatforms moves
 * every running platform along its legs and carries the hero and standing combatants with it,
 * while StepCollapses animates repelled, collapsing and falling boxes. MoveCrate turns one player
 * action into dropping, lifting or pushing a box, and the query members report platform and box
 * state to other code.
 */
namespace Solderen.Games.Vagrant.Scenes.Field;

using CalnoDex;
using CalnoDex.Flow;
using Solderen.Games.Vagrant.Runtime;

using Godot;
using Crate = Solderen.Games.Vagrant.Field.RoomCrate;
using Platform = Solderen.Games.Vagrant.Field.MovingPlatform;

public partial class FieldView : Node3D, IScenePresentation, IFlowPresentation<EventCommand>
{
    /// <summary>
    /// Rebuilds every platform controller from the "platforms" list and clears the freeze and hold
    /// that StepPlatforms checks. If the arrival value selects a platform, that platform starts
    /// docked at its door stop.
    /// </summary>
    void ReadPlatforms()
    {
        _platforms.Clear();
        _platformsFrozen = false;
        _platformHold = 0;
        foreach (var entry in (Document.GetValueOrDefault("platforms", new Godot.Collections.Array()).AsGodotArray()))
        {
            var platform = entry.AsGodotDictionary();
            var controller = new Platform
            {
                Group = platform["group"].AsInt32(),
                Off = platform["off"].AsBool(),
                Lift = platform.GetValueOrDefault("lift", false).AsBool(),
                Target = platform.GetValueOrDefault("target", 0).AsInt32(),
                Forward = platform.GetValueOrDefault("forward", true).AsBool(),
                Leg = platform.GetValueOrDefault("leg", 0).AsInt32(),
                DoorStop = platform.GetValueOrDefault("door_stop", 0).AsInt32(),
                Attributes = platform.GetValueOrDefault("attributes", 0).AsInt64(),
                Position = platform.ContainsKey("start") ? Retail(platform["start"].AsGodotArray()).ToNumerics() : System.Numerics.Vector3.Zero,
            };
            // Each waypoint row holds a position in its first three values, read through Retail,
            // and a dwell time in frames at index 3.
            var points = platform.GetValueOrDefault("waypoints", new Godot.Collections.Array()).AsGodotArray();
            foreach (var point in points)
            {
                var row = point.AsGodotArray();
                controller.Waypoints.Add((Retail(row).ToNumerics(), row[3].AsInt32()));
            }
            // Leg rows have the same layout, but their vector is a per-frame step and index 3 is
            // the number of frames the leg lasts.
            var legs = platform.GetValueOrDefault("legs", new Godot.Collections.Array()).AsGodotArray();
            foreach (var leg in legs)
            {
                var row = leg.AsGodotArray();
                controller.Legs.Add((Retail(row).ToNumerics(), row[3].AsInt32()));
            }
            // Last is -1 when there are no waypoints, and the clamps elsewhere use it as their
            // upper bound.
            controller.Last = controller.Waypoints.Count - 1;
            var bounds = platform.GetValueOrDefault("footprint", new Godot.Collections.Array()).AsGodotArray();
            // A footprint is accepted only with exactly six values. Positions 0, 1, 2, 4 and 5
            // supply min X, max X, top, min Z and max Z, relative to the platform's position.
            if (bounds.Count == 6)
            {
                controller.HasFootprint = true;
                controller.MinX = bounds[0].AsInt32();
                controller.MaxX = bounds[1].AsInt32();
                controller.Top = bounds[2].AsInt32();
                controller.MinZ = bounds[4].AsInt32();
                controller.MaxZ = bounds[5].AsInt32();
            }
            _platforms.Add(controller);
        }
        // Arrival values of 2 and up map to platform index value minus 2. For example, 3 selects
        // platform 1. Smaller values leave every platform as loaded.
        if (_arrival.Item4 >= 2 && _arrival.Item4 - 2 < _platforms.Count)
        {
            var controller = _platforms[_arrival.Item4 - 2];
            var dock = controller.DoorStop;
            // A docked platform is switched on and set to leave its door stop toward the far end.
            // With dock 0 and Last 2, Forward is true and Target is 1. With dock 2, Forward is
            // false and Target is 1.
            if (dock >= 0 && dock < controller.Waypoints.Count)
            {
                controller.Off = false;
                controller.Position = controller.Waypoints[dock].Pose;
                controller.Forward = dock < controller.Last;
                controller.Target = dock + (controller.Forward ? 1 : -1);
                controller.Leg = dock;
            }
        }
    }

    /// <summary>
    /// Floor samples are four per tile side, so 64 columns give 16 tile columns. PlaceCrates
    /// samples at tile*4+2 on the same grid.
    /// </summary>
    public (int Columns, int Rows) Tiles => (_columns / 4, _rows / 4);
    public int PlatformCount => _platforms.Count;

    /// <summary>
    /// Returns null for an index out of range. Position includes the current dip offset. Target
    /// falls back to the current position when there are no waypoints. Elapsed is reported only
    /// while the platform dwells at a stop, and -1 while it moves.
    /// </summary>
    public (Vector3 Position, Vector3 Target, int Elapsed, bool Off)? PlatformState(int index)
    {
        if (index < 0 || index >= _platforms.Count) return null;
        var platform = _platforms[index];
        var target = platform.Waypoints.Count == 0
            ? platform.Position.ToGodot()
            : platform.Waypoints[Math.Clamp(platform.Target, 0, platform.Last)].Pose.ToGodot();
        return (platform.Position.ToGodot() + new Vector3(0, PlatformDip[platform.Dip], 0), target,
            platform.Dwelling ? platform.Elapsed : -1, platform.Off);
    }

    /// <summary>
    /// Returns the first platform whose footprint contains the point in X and Z and whose dipped
    /// top lies within 16 units of the point's Y, or -1. Platforms that are off, have no footprint
    /// or have no waypoints never match.
    /// </summary>
    public int PlatformUnder(Vector3 position)
    {
        for (var index = 0; index < _platforms.Count; index++)
        {
            var platform = _platforms[index];
            if (platform.Off || !platform.HasFootprint || platform.Waypoints.Count == 0) continue;
            var x = position.X - platform.Position.X;
            var z = position.Z - platform.Position.Z;
            var top = platform.Position.Y + platform.Top + PlatformDip[platform.Dip];
            if (x >= platform.MinX && x <= platform.MaxX && z >= platform.MinZ && z <= platform.MaxZ
                && Math.Abs(position.Y - top) <= 16f) return index;
        }
        return -1;
    }

    /// The positions of every platform that is not switched off.
    public List<Vector3> PlatformPoints()
    {
        var points = new List<Vector3>();
        for (var index = 0; index < _platforms.Count; index++)
        {
            var state = PlatformState(index);
            if (state is { Off: false }) points.Add(state.Value.Position);
        }
        return points;
    }

    /// <summary>
    /// Returns the smallest dipped top value among platforms whose footprint covers the point,
    /// ignoring tops more than 256 below the point's Y. It returns null when none qualify.
    /// </summary>
    float? PlatformTop(Vector3 position)
    {
        float? floor = null;
        foreach (var platform in _platforms)
        {
            if (platform.Off || !platform.HasFootprint || platform.Waypoints.Count == 0) continue;
            var x = position.X - platform.Position.X;
            var z = position.Z - platform.Position.Z;
            if (x < platform.MinX || x > platform.MaxX || z < platform.MinZ || z > platform.MaxZ) continue;
            var top = platform.Position.Y + platform.Top + PlatformDip[platform.Dip];
            if (top < position.Y - 256f) continue;
            floor = floor is { } current ? Math.Min(current, top) : top;
        }
        return floor;
    }

    /// <summary>
    /// Advances every running platform by one frame. A positive _platformHold skips whole frames,
    /// one per call, until it reaches zero.
    /// </summary>
    void StepPlatforms()
    {
        if (_platformsFrozen) return;
        if (_platformHold > 0) { _platformHold--; return; }
        var hero = Player;
        for (var index = 0; index < _platforms.Count; index++)
        {
            var platform = _platforms[index];
            // A platform needs at least two waypoints and one leg to move. Others stay where they
            // are and are not pushed to the field actor here.
            if (platform.Off || platform.Waypoints.Count < 2 || platform.Legs.Count == 0) continue;
            var riding = false;
            // Riding uses the same footprint and 16-unit test as PlatformUnder, applied to the
            // hero before this frame's move.
            if (hero is not null && platform.HasFootprint)
            {
                var x = hero.Position.X - platform.Position.X;
                var z = hero.Position.Z - platform.Position.Z;
                var surface = platform.Position.Y + platform.Top + PlatformDip[platform.Dip];
                riding = x >= platform.MinX && x <= platform.MaxX && z >= platform.MinZ && z <= platform.MaxZ
                    && Math.Abs(hero.Position.Y - surface) <= 16f;
            }
            // A lift restarts its dip from 0 when the hero first steps on, and a lift moves only
            // while it is ridden.
            if (riding && !platform.Ridden && platform.Lift) platform.Dip = 0;
            platform.Ridden = riding;
            if (platform.Lift && !riding) continue;
            var previous = platform.Position;
            var carried = new List<EventActor>();
            // Passengers are found before the platform moves, so the footprint test uses this
            // frame's starting position.
            if (Battle is not null) foreach (var combatant in Battle.Combatants.Values)
                if (!ReferenceEquals(combatant.Actor, hero) && !combatant.Dead &&
                    PlatformUnder(combatant.Actor.Position) == index) carried.Add(combatant.Actor);
            // The dip advances one step per moving frame.
            if (platform.Dip < 7) platform.Dip++;
            if (!platform.Dwelling)
            {
                // Leg is taken modulo the leg count, so a docked start index larger than the leg
                // list still picks a valid leg.
                var (step, frames) = platform.Legs[platform.Leg % platform.Legs.Count];
                platform.Position += step;
                // When the leg's frame count is reached, the position snaps to the target
                // waypoint. This discards any drift from summing per-frame steps.
                if (++platform.Elapsed >= frames)
                {
                    platform.Position = platform.Waypoints[Math.Clamp(platform.Target, 0, platform.Last)].Pose;
                    platform.Elapsed = 0;
                    platform.Dwelling = true;
                    // A door stop latches the deck's flag until it pulls away.
                    if (platform.Target == platform.DoorStop) platform.Attributes |= 0x4000;
                }
            }
            else
            {
                // The dwell length is the Frames value of the waypoint reached. Once it runs out,
                // the direction flips only at the ends. With Last 2, docks go 1, 2, 1, 0, 1, and
                // so on.
                if (++platform.Elapsed >= platform.Waypoints[Math.Clamp(platform.Target, 0, platform.Last)].Frames)
                {
                    var dock = platform.Target;
                    platform.Elapsed = 0;
                    platform.Dwelling = false;
                    platform.Attributes &= ~0x4000L;
                    if (dock <= 0) platform.Forward = true;
                    else if (dock >= platform.Last) platform.Forward = false;
                    platform.Target = dock + (platform.Forward ? 1 : -1);
                    platform.Leg = (platform.Leg + 1) % platform.Legs.Count;
                }
            }
            // Hero and passengers move by this frame's position change only. The dip change is
            // applied only to the displayed actor.
            if (riding && hero is not null) hero.Position += (platform.Position - previous).ToGodot();
            foreach (var passenger in carried) passenger.Position += (platform.Position - previous).ToGodot();
            // The field actor for the platform is addressed by its group number as text, and
            // placed in retail space with the dip added.
            Field?.SetActorPosition(platform.Group.ToString(),
                EventActor.RetailSpace * (platform.Position.ToGodot() + new Vector3(0, PlatformDip[platform.Dip], 0)));
        }
    }

    /// Breaks a box by its id: it starts collapsing and the break sound plays at it.
    public void BreakCrate(string id)
    {
        // Unknown ids and boxes already broken are ignored. Rest records where the collapse
        // starts, since the collapse pass offsets from it every frame.
        var crate = _crates.Find(c => c.Id == id);
        if (crate is null || crate.Broken) return;
        crate.Broken = true;
        crate.Collapse = 0;
        crate.Rest = crate.Node.Position;
        PlaySound("effect_50_p128", 127, PlacedPan(crate.Node.GlobalPosition));
    }

    /// Steps repelled, collapsing and falling boxes by the shared frame tables.
    void StepCollapses()
    {
        // Repel steps through the repulsion table, one row per frame, while Repel is 0 or more.
        // The twist components are scaled so that 4096 units make a full turn.
        foreach (var crate in _crates)
        {
            if (crate.Repel < 0) continue;
            var steps = _content.Field.CrateRepulsionSteps();
            var (tx, ty, tz, times) = steps[crate.Repel];
            crate.Bottom += tx;
            crate.Twist += (new Vector3(ty, tz, times) * MathF.PI / 2048f).ToNumerics();
            // ShowCrate resets the position to the new bottom before the basis below replaces any
            // orientation pose it set.
            ShowCrate(crate);
            var flip = new Basis(Vector3.Right, new Vector3(0, -1, 0), new Vector3(0, 0, -1));
            crate.Node.Basis = flip
                * (new Basis(Vector3.Up, crate.Twist.Y) * new Basis(Vector3.Right, crate.Twist.X) * new Basis(Vector3.Back, crate.Twist.Z))
                * flip;
            // When the table ends, the twist and basis are reset to identity.
            if (++crate.Repel == steps.Length)
            {
                crate.Repel = -1;
                crate.Twist = System.Numerics.Vector3.Zero;
                crate.Node.Basis = Basis.Identity;
            }
        }
        foreach (var crate in _crates)
        {
            if (crate.Collapse < 0) continue;
            var steps = _content.Field.CrateCollapseSteps();
            var drop = 0;
            // The drop is cumulative, summing the first column of every row up to the current
            // frame. With first values 2 and 3, frame 1 sits 5 units below Rest.
            for (var frame = 0; frame <= crate.Collapse; frame++) drop += steps[frame].Item1;
            var (_, sx, sy, sz) = steps[crate.Collapse];
            crate.Node.Position = crate.Rest + EventActor.RetailSpace.Basis * new Vector3(0, drop, 0);
            // Each scale component is kept at 0.1 or more before dividing by 64.
            crate.Node.Scale = new Vector3(Math.Max(0.1f, sx), Math.Max(0.1f, sy), Math.Max(0.1f, sz)) / 64f;
            if (++crate.Collapse >= steps.Length)
            {
                crate.Collapse = -1;
                crate.Node.Visible = false;
                crate.Gone = true;
                // Boxes stacked above the broken one fall by one box height; the lowest of
                // them leads the fall.
                Crate? lead = null;
                // A smaller Bottom means higher in the stack, since PlaceCrates subtracts 128 per
                // stacked box. So these are the boxes above the broken one in its tile.
                foreach (var slid in _crates)
                    if (!slid.Gone && !slid.Carried && slid.X == crate.X && slid.Z == crate.Z && slid.Bottom < crate.Bottom)
                    {
                        slid.FallTo = slid.Bottom + 128;
                        slid.FallSpeed = 0;
                        if (lead is null || slid.Bottom > lead.Bottom) lead = slid;
                    }
                if (lead is not null) lead.Leads = true;
            }
        }
        // The speed adds 3 each tick, the crate takes the speed, capped at the landing,
        // until it floors.
        foreach (var crate in _crates)
        {
            // A NaN FallTo marks a box that is not falling.
            if (float.IsNaN(crate.FallTo)) continue;
            crate.FallSpeed += 3;
            // Falling 128 units takes nine ticks, covering 3, 9, 18, 30, 45, 63, 84 and 108 units,
            // then 135 capped to 128.
            crate.Bottom = Math.Min(crate.Bottom + crate.FallSpeed, crate.FallTo);
            ShowCrate(crate);
            if (crate.Bottom >= crate.FallTo)
            {
                crate.FallTo = float.NaN;
                crate.FallSpeed = 0;
                // Only the lead box plays a landing sound. One sound is used if another box still
                // lies under it in the tile, and the other sound if not.
                if (crate.Leads)
                {
                    crate.Leads = false;
                    var stacked = _crates.Exists(under => !ReferenceEquals(under, crate) && !under.Gone && !under.Carried
                        && under.X == crate.X && under.Z == crate.Z && under.Bottom > crate.Bottom);
                    PlaySound(stacked ? "effect_48_p128" : "effect_49_p128", 127, PlacedPan(crate.Node.GlobalPosition));
                }
            }
        }
    }

    /// The map's standing boxes — id, kind, tile, bottom surface and orientation.
    public IEnumerable<(string Id, int Kind, int X, int Z, float Bottom, int Orientation)> Crates
    {
        // Carried, broken and gone boxes are left out.
        get { foreach (var crate in _crates) if (!crate.Carried && !crate.Broken && !crate.Gone) yield return (crate.Id, crate.Kind, crate.X, crate.Z, crate.Bottom, crate.Orientation); }
    }

    /// Whether a box is currently carried.
    public bool Carrying => _carried is not null;

    /// <summary>
    /// Lists every box not yet gone. Intact is false while a box is carried, broken, repelling or
    /// falling.
    /// </summary>
    public IEnumerable<(string Id, int Kind, int X, int Z, float Bottom, bool Intact)> CrateObjects
    {
        get { foreach (var crate in _crates) if (!crate.Gone) yield return (crate.Id, crate.Kind, crate.X, crate.Z, crate.Bottom, !crate.Carried && !crate.Broken && crate.Repel < 0 && float.IsNaN(crate.FallTo)); }
    }

    /// The surface a box placed at this spot would rest upon: the top of the highest
    /// uncarried box there, or nothing when there is none.
    float? CrateTop(Vector3 position)
    {
        // Positions map to tiles by flooring division by 128, so negative coordinates go to
        // negative tiles. The result is the smallest Bottom minus 128 in the tile. Boxes with
        // Bottom 0 and -128 give -256.
        int x = (int)Mathf.Floor(position.X / 128), z = (int)Mathf.Floor(position.Z / 128);
        float? topmost = null;
        foreach (var crate in _crates)
        {
            if (crate.Carried || crate.Gone || crate.X != x || crate.Z != z) continue;
            if (topmost is { } current && crate.Bottom - 128 >= current) continue;
            topmost = crate.Bottom - 128;
        }
        return topmost;
    }

    void PlaceCrates()
    {
        // Clearing _carried also drops any box held from before.
        _crates.Clear();
        _carried = null;
        foreach (var entry in (Document.GetValueOrDefault("crates", new Godot.Collections.Array()).AsGodotArray()))
        {
            var crate = entry.AsGodotDictionary();
            // Entries whose id has no field actor are skipped without changing visibility.
            if (!Field.Actors.TryGetValue(crate["id"].AsInt32().ToString(), out var node)) continue;
            var flag = FlagValue(crate["flag"].AsInt32());
            // A box exists only while its flag value lies within flag_min and flag_max inclusive.
            // Otherwise its actor is hidden and no controller is made.
            var visible = flag >= crate["flag_min"].AsInt32() && flag <= crate["flag_max"].AsInt32();
            Field.SetActorVisible(crate["id"].AsInt32().ToString(), visible);
            if (!visible) continue;
            var tile = crate["tile"].AsGodotArray();
            var found = new Crate
            {
                Id = crate["id"].AsInt32().ToString(),
                Kind = crate["kind"].AsInt32(),
                X = tile[0].AsInt32(),
                Z = tile[1].AsInt32(),
                Moves = crate["moves"].AsInt32(),
                Orientation = crate.GetValueOrDefault("orientation", -1).AsInt32(),
                Node = node,
            };
            var tx = tile[0].AsInt32();
            var tz = tile[1].AsInt32();
            // The height is sampled at the tile's centre sample with clamped indices. Tile (3, 5)
            // reads row 22, column 14. With no height table the base is 0.
            var under = _heights.Length == 0 ? 0f : _heights[Math.Clamp(tz * 4 + 2, 0, _rows - 1) * _columns + Math.Clamp(tx * 4 + 2, 0, _columns - 1)];
            // Each stack level raises the bottom by one 128-unit box.
            found.Bottom = under - crate["stack"].AsInt32() * 128;
            // A heavy box that lands on a same-kind box directly below it sits one box higher.
            if (found.Kind >= 5 && _crates.Exists(lower => lower.Kind == found.Kind && lower.X == tx && lower.Z == tz && lower.Bottom == found.Bottom + 128))
                found.Bottom -= 128;
            _crates.Add(found);
            ShowCrate(found);
        }
    }

    void ShowCrate(Crate crate, Vector3? at = null)
    {
        // The default point is the box's centre, half a box (64 units) from its bottom and in the
        // middle of its 128-unit tile.
        var world = at ?? new Vector3(crate.X * 128 + 64, crate.Bottom - 64, crate.Z * 128 + 64);
        crate.Node.Position = EventActor.RetailSpace * world;
        var turns = Document.GetValueOrDefault("crate_turns", new Godot.Collections.Array()).AsGodotArray();
        // Orientations of -1, or those beyond the crate_turns table, keep the node's current
        // basis.
        if (crate.Orientation < 0 || crate.Orientation >= turns.Count) return;
        var turn = turns[crate.Orientation].AsGodotArray();
        var pose = new Basis(Vector3.Up, turn[1].AsInt32() * Mathf.Pi / 2)
                 * new Basis(Vector3.Right, turn[0].AsInt32() * Mathf.Pi / 2)
                 * new Basis(Vector3.Back, turn[2].AsInt32() * Mathf.Pi / 2);
        // This basis turns half a turn about X and is its own inverse, so flip * pose * flip
        // expresses the quarter-turn pose along the flipped axes.
        var flip = new Basis(Vector3.Right, new Vector3(0, -1, 0), new Vector3(0, 0, -1));
        crate.Node.Basis = flip * pose * flip;
    }

    /// Drops a carried box, lifts a heavy one, or pushes a light one a tile onward.
    bool MoveCrate(EventActor ashley, (int, int, int) front)
    {
        // tx and tz are the step from Ashley's tile to the front tile, and pushes and slides
        // repeat this step.
        int tx = front.Item1 - (int)Mathf.Floor(ashley.Position.X / 128), tz = front.Item2 - (int)Mathf.Floor(ashley.Position.Z / 128);
        if (_carried is { } held)
        {
            var centre = new Vector3(front.Item1 * 128 + 64, 0, front.Item2 * 128 + 64);
            // Returning true without a drop keeps the box held when the front tile has no floor or
            // its floor is more than 128 below Ashley's Y.
            if (FloorAt(centre) is not { } floor || ashley.Position.Y - floor > 128) return true;
            held.Carried = false;
            held.X = front.Item1; held.Z = front.Item2; held.Bottom = floor;
            ShowCrate(held);
            // Dropped onto another heavy box: a same-kind one repels it, and the landing
            // sound plays either way.
            var stacked = _crates.Find(c => !ReferenceEquals(c, held) && !c.Carried && !c.Gone
                && c.X == front.Item1 && c.Z == front.Item2 && c.Bottom - 128 == floor);
            if (held.Kind >= 5 && stacked is { Kind: >= 5 })
            {
                if (held.Kind == stacked.Kind)
                {
                    held.Repel = 0;
                    held.Twist = System.Numerics.Vector3.Zero;
                }
                PlaySound(held.Kind == stacked.Kind ? "effect_48_p128" : "effect_49_p128", 127, PlacedPan(held.Node.GlobalPosition));
            }
            _carried = null;
            ashley.Animate("base_76", 4, 0, true);
            return true;
        }
        Crate? target = null;
        // The box chosen is the free one with the smallest Bottom in the front tile, meaning the
        // top of any stack.
        foreach (var crate in _crates)
            if (!crate.Carried && !crate.Broken && !crate.Gone && crate.Repel < 0 && float.IsNaN(crate.FallTo)
                && crate.X == front.Item1 && crate.Z == front.Item2 && (target is null || crate.Bottom < target.Bottom))
                target = crate;
        // A box whose Bottom lies outside Y-128 to Y+64 relative to Ashley cannot be handled, and
        // false reports that no box action happened.
        if (target is null || target.Bottom < ashley.Position.Y - 128 || target.Bottom > ashley.Position.Y + 64) return false;
        // The level picks the animation and is clamped to 0 through 3. At equal height it is 1,
        // and with Bottom 128 below Ashley's Y it is 3.
        var level = (int)((ashley.Position.Y - target.Bottom) / 64) + 1;
        // Kinds four and up are lifted rather than pushed.
        if (target.Kind >= 4)
        {
            target.Carried = true;
            _carried = target;
            ashley.Animate($"base_{71 + Math.Clamp(level, 0, 3)}", 4, 0, true);
            return true;
        }
        // The landing tile is one more step beyond the front tile in the same direction.
        var beyond = new Vector3((front.Item1 + tx) * 128 + 64, 0, (front.Item2 + tz) * 128 + 64);
        if (FloorAt(beyond) is not { } landing || landing < target.Bottom) return true; // no floor there, or a higher one
        target.X += tx; target.Z += tz; target.Bottom = landing;
        // The push rolls the box to its next orientation, indexed by the direction of travel.
        var from = target.Node.Transform;
        var rolls = Document.GetValueOrDefault("crate_rolls", new Godot.Collections.Array()).AsGodotArray();
        if (target.Orientation >= 0 && target.Orientation < rolls.Count)
            target.Orientation = rolls[target.Orientation].AsGodotArray()[tz < 0 ? 0 : tx < 0 ? 1 : tz > 0 ? 2 : 3].AsInt32();
        // A sliding box keeps going while the floor ahead stays level.
        while (target.Kind == 3 && FloorAt(new Vector3((target.X + tx) * 128 + 64, 0, (target.Z + tz) * 128 + 64)) is { } drop && drop == target.Bottom)
        {
            target.X += tx;
            target.Z += tz;
        }
        // The box is placed at its final spot only to read the target transform. It is then put
        // back to the starting transform so the tween can run from there.
        ShowCrate(target);
        var to = target.Node.Transform;
        var rolling = target.Orientation >= 0;
        target.Node.Transform = from;
        // The tween lasts 0.7 * 2 / 3, about 0.47 seconds. A rolling box's bob of 0.21 * sin(pi t)
        // peaks halfway through.
        CreateTween().TweenMethod(Callable.From((float t) =>
        {
            var pose = from.InterpolateWith(to, t);
            // A rolling box bobs up over the move.
            if (rolling) pose.Origin += Vector3.Up * (0.21f * Mathf.Sin(t * Mathf.Pi));
            target.Node.Transform = pose;
        }), 0.0, 1.0, 0.7 * 2 / 3);
        ashley.Animate($"base_{79 + Math.Clamp(level, 0, 3)}", 4, 0, true);
        // Ashley moves into the front tile, which the pushed box has just left, at that tile's
        // floor height.
        ashley.Position = new Vector3(front.Item1 * 128 + 64, FloorHeight(new Vector3(front.Item1 * 128 + 64, 0, front.Item2 * 128 + 64)), front.Item2 * 128 + 64);
        // A box with a limited number of moves is gone once they run out.
        if (target.Kind == 1 && target.Moves > 0 && --target.Moves == 0)
        {
            target.Node.Visible = false;
            _crates.Remove(target);
        }
        return true;
    }

    void ReadFloor()
    {
        // A missing "floor" dictionary leaves zero columns and rows and empty height, mark and
        // ceiling tables.
        var floor = Document.GetValueOrDefault("floor", new Godot.Collections.Dictionary()).AsGodotDictionary();
        _columns = floor.Count == 0 ? 0 : floor["columns"].AsInt32();
        _rows = floor.Count == 0 ? 0 : floor["rows"].AsInt32();
        var heights = floor.Count == 0 ? new Godot.Collections.Array() : floor["heights"].AsGodotArray();
        _heights = new float[heights.Count];
        for (var i = 0; i < heights.Count; i++) _heights[i] = heights[i].AsSingle();
        // TileMap starts zeroed, with two entries per floor sample.
        TileMap = new long[_columns * _rows * 2];
        var attributes = Document.GetValueOrDefault("tile_attributes", new Godot.Collections.Array()).AsGodotArray();
        _attributes = new long[attributes.Count];
        for (var i = 0; i < attributes.Count; i++) _attributes[i] = attributes[i].AsInt64();
        var marks = floor.Count == 0 ? new Godot.Collections.Array() : floor.GetValueOrDefault("marks", new Godot.Collections.Array()).AsGodotArray();
        _marks = new bool[marks.Count];
        // Any nonzero mark value counts as set.
        for (var i = 0; i < marks.Count; i++) _marks[i] = marks[i].AsInt32() != 0;
        var ceilings = floor.Count == 0 ? new Godot.Collections.Array() : floor.GetValueOrDefault("ceilings", new Godot.Collections.Array()).AsGodotArray();
        _ceilings = new int[ceilings.Count];
        for (var i = 0; i < ceilings.Count; i++) _ceilings[i] = ceilings[i].AsInt32();
        var links = Document.GetValueOrDefault("zone_links", new Godot.Collections.Array()).AsGodotArray();
        var zoneLinks = new uint[links.Count];
        for (var i = 0; i < links.Count; i++) zoneLinks[i] = (uint)links[i].AsInt64();
        // The collision rules read these same tables, so a tile opened here is open there too.
        _collision.Load(_columns, _rows, _heights, _marks, _ceilings, _attributes, zoneLinks);
        // Conditions are handed over as the JSON form of the "conditions" list.
        _conditions.LoadFromJson(Document.GetValueOrDefault("conditions", new Godot.Collections.Array()).ToJson()
            as System.Text.Json.Nodes.JsonArray);
    }

    /// The ceiling over a floor point: the tile's value sign-extended from its low 15 bits,
    /// or 0 out of range or where no ceiling table is present.
    public int CeilingAt(int x, int z) => _collision.CeilingAt(x, z);

    /// The floor sample at one field-world point: the low 15 bits carry the height and bit 15
    /// is the tile's mark; out of range gives -0x8000.
    public short Sample(int x, int z) => _collision.Sample(x, z);
}
