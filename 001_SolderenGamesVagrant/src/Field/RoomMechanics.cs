/*
 * Loads a room's group scripts, swings and moving platforms from JSON arrays, then advances each
 * kind by one frame per call to its Step method. Group scripts run numbered commands from a
 * program counter, up to 64 a frame, and can start other controllers by index. Swings move an
 * angle on a 4096-step circle towards a target, bouncing back with damping until they land.
 * Platforms alternate between moving along a leg and dwelling at a waypoint, and carry riders by
 * the distance they moved. Every visible or audible effect goes out through the host's delegates.
 */
using System.Numerics;
using System.Text.Json.Nodes;

namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// The room's animation controllers and moving platforms: group scripts, swings, and the platforms that carry
/// riders between their stops.
///
/// Nothing in here draws. Hiding, positioning, and sounds are the host's calls, passed in as delegates.
/// </summary>
public sealed class RoomMechanics
{
    /// <summary>
    /// Each list is filled by its Load method and emptied by Clear; controllers are matched by
    /// Index, so entries that share an index respond together.
    /// </summary>
    public readonly List<RoomGroupScript> GroupScripts = new();
    public readonly List<RoomSwing> Swings = new();
    public readonly List<MovingPlatform> Platforms = new();

    /// <summary>How far a platform's deck sinks on each frame after it is boarded.</summary>
    public static readonly int[] PlatformDip = { 8, 14, 16, 11, 7, 3, 1, 0 };

    /// <summary>While set, the platforms stand still.</summary>
    public bool PlatformsFrozen { get; set; }

    /// <summary>Frames left to hold the platforms.</summary>
    public int PlatformHold { get; set; }

    /// <summary>Drops everything a room brought with it, and unfreezes the platforms.</summary>
    public void Clear()
    {
        GroupScripts.Clear();
        Swings.Clear();
        Platforms.Clear();
        // Reset here and in LoadPlatformsFromJson, so a freeze or hold from one room does not
        // carry into the next.
        PlatformsFrozen = false;
        PlatformHold = 0;
    }

    /// <summary>Reads the room's group scripts, one script for each group an entry names.</summary>
    public void LoadGroupScriptsFromJson(JsonArray? scripts, Func<int, IntVector3?>? initialPosition = null)
    {
        // Cleared before the null check, so a missing array leaves no scripts rather than the
        // previous room's.
        GroupScripts.Clear();
        if (scripts == null) return;
        foreach (var node in scripts)
        {
            if (node is not JsonObject o) continue;
            var groups = o["groups"] as JsonArray;
            var count = groups?.Count ?? 0;
            // An entry with no or empty "groups" still yields one script with Group -1; with
            // groups [3, 5] it yields two scripts that share the index, running flag and a
            // separately parsed copy of the commands.
            for (var i = 0; i < Math.Max(1, count); i++)
            {
                var script = new RoomGroupScript
                {
                    Index = o["index"]?.GetValue<int>() ?? 0,
                    Group = i < count ? groups![i]?.GetValue<int>() ?? -1 : -1,
                    Running = o["running"]?.GetValue<bool>() ?? false,
                };
                if (o["commands"] is JsonArray cmds)
                    foreach (var cn in cmds)
                    {
                        if (cn is not JsonObject c) continue;
                        var argsArr = c["args"] as JsonArray;
                        var args = new int[argsArr?.Count ?? 0];
                        // Each args array keeps its JSON length, and null items read as 0.
                        for (var k = 0; k < args.Length; k++) args[k] = argsArr![k]?.GetValue<int>() ?? 0;
                        script.Commands.Add((c["op"]?.GetValue<int>() ?? 0, args));
                    }
                // The host is asked for every group, -1 included; a null answer keeps the script's
                // default Position.
                if (initialPosition?.Invoke(script.Group) is { } start) script.Position = start;
                GroupScripts.Add(script);
            }
        }
    }

    /// <summary>
    /// Reads the room's swings, then snaps open the lid of every chest whose flag is already set.
    /// </summary>
    public void LoadSwingsFromJson(JsonArray? swings, JsonArray? chests, Func<int, int> flagValue)
    {
        Swings.Clear();
        if (swings != null)
            foreach (var node in swings)
            {
                if (node is not JsonObject o) continue;
                // Fresh makes the first running StepSwings frame restart the swing from Start with
                // speed Velocity.
                Swings.Add(new RoomSwing
                {
                    Index = o["index"]?.GetValue<int>() ?? 0,
                    Group = o["group"]?.GetValue<int>() ?? 0,
                    Axis = o["axis"]?.GetValue<string>() ?? "y",
                    Running = o["running"]?.GetValue<bool>() ?? false,
                    Fresh = true,
                    Accel = o["accel"]?.GetValue<int>() ?? 0,
                    Damping = o["damping"]?.GetValue<int>() ?? 0,
                    Target = o["target"]?.GetValue<int>() ?? 0,
                    Start = o["start"]?.GetValue<int>() ?? 0,
                    Velocity = o["velocity"]?.GetValue<int>() ?? 0,
                });
            }
        if (chests != null)
            foreach (var node in chests)
            {
                if (node is not JsonObject o) continue;
                var chest = o["index"]?.GetValue<int>() ?? -1;
                // Chest flags are read at 960 plus the chest index, so chest 5 reads flag 965;
                // indexes outside 0..63 are skipped. A set flag snaps the swings of the chest's
                // "object" index straight to their target.
                if (chest >= 0 && chest < 64 && flagValue(960 + chest) != 0) OpenLid(o["object"]?.GetValue<int>() ?? -1, true);
            }
    }

    /// <summary>
    /// Reads the room's platforms, resets freeze and hold, then turns on the platform that serves
    /// arrivalLevel.
    /// </summary>
    public void LoadPlatformsFromJson(JsonArray? platforms, int arrivalLevel)
    {
        Platforms.Clear();
        PlatformsFrozen = false;
        PlatformHold = 0;
        if (platforms != null)
            foreach (var node in platforms)
            {
                if (node is not JsonObject o) continue;
                var platform = new MovingPlatform
                {
                    Group = o["group"]?.GetValue<int>() ?? 0,
                    Position = o["start"] is JsonArray s ? ReadVec(s) : Vector3.Zero,
                    Off = o["off"]?.GetValue<bool>() ?? false,
                    Lift = o["lift"]?.GetValue<bool>() ?? false,
                    Target = o["target"]?.GetValue<int>() ?? 0,
                    Forward = o["forward"]?.GetValue<bool>() ?? true,
                    Leg = o["leg"]?.GetValue<int>() ?? 0,
                    DoorStop = o["door_stop"]?.GetValue<int>() ?? 0,
                    Attributes = o["attributes"]?.GetValue<long>() ?? 0,
                };
                if (o["waypoints"] is JsonArray wps)
                    foreach (var wn in wps)
                    {
                        // A waypoint is [x, y, z, frames]; shorter arrays are skipped, which
                        // shifts the indexes of later waypoints.
                        if (wn is not JsonArray w || w.Count < 4) continue;
                        platform.Waypoints.Add((ReadVec(w), w[3]?.GetValue<int>() ?? 0));
                    }
                if (o["legs"] is JsonArray legs)
                    foreach (var ln in legs)
                    {
                        // A leg is [x, y, z, frames]: the step added each frame and how many
                        // frames it lasts.
                        if (ln is not JsonArray l || l.Count < 4) continue;
                        platform.Legs.Add((ReadVec(l), l[3]?.GetValue<int>() ?? 0));
                    }
                // Last is the final waypoint index, -1 when there are none.
                platform.Last = platform.Waypoints.Count - 1;
                // Footprint items 0, 1, 2, 4 and 5 give MinX, MaxX, Top, MinZ and MaxZ, and item 3
                // is not read; any other length leaves HasFootprint false, so nothing can stand on
                // or ride the platform.
                if (o["footprint"] is JsonArray f && f.Count == 6)
                {
                    platform.HasFootprint = true;
                    platform.MinX = f[0]?.GetValue<int>() ?? 0;
                    platform.MaxX = f[1]?.GetValue<int>() ?? 0;
                    platform.Top = f[2]?.GetValue<int>() ?? 0;
                    platform.MinZ = f[4]?.GetValue<int>() ?? 0;
                    platform.MaxZ = f[5]?.GetValue<int>() ?? 0;
                }
                Platforms.Add(platform);
            }
        ActivateArrivalPlatform(arrivalLevel);
        static Vector3 ReadVec(JsonArray a) => new(a[0]?.GetValue<float>() ?? 0,
            a[1]?.GetValue<float>() ?? 0, a[2]?.GetValue<float>() ?? 0);
    }

    /// <summary>
    /// Turns on the platform serving the floor you arrive at: it stands at its door stop and heads for the
    /// next waypoint along.
    /// </summary>
    public void ActivateArrivalPlatform(int arrivalLevel)
    {
        // Level 2 maps to platform 0 and level 3 to platform 1; lower levels and levels past the
        // list change nothing.
        if (arrivalLevel < 2 || arrivalLevel - 2 >= Platforms.Count) return;
        var platform = Platforms[arrivalLevel - 2];
        var doorStop = platform.DoorStop;
        if (doorStop < 0 || doorStop >= platform.Waypoints.Count) return;
        platform.Off = false;
        platform.Position = platform.Waypoints[doorStop].Pose;
        // With 4 waypoints (Last 3) and door stop 3, Forward is false, Target 2 and Leg 3; door
        // stop 1 gives Target 2 and Leg 1.
        platform.Forward = doorStop < platform.Last;
        platform.Target = doorStop + (platform.Forward ? 1 : -1);
        platform.Leg = doorStop;
    }

    /// <summary>
    /// Runs every group script and swing with the given index, or flips the pause of each when not starting.
    /// </summary>
    public void TriggerAnimation(int index, bool start)
    {
        foreach (var script in GroupScripts)
            if (script.Index == index)
            {
                // Starting resets Counter but not Pc or Paused, so a script resumes at its current
                // command and a paused one stays paused; OpenLid restarts from command 0.
                if (start) { script.Running = true; script.Counter = 0; }
                else script.Paused = !script.Paused;
            }
        foreach (var swing in Swings)
            if (swing.Index == index)
            {
                if (start) { swing.Running = true; swing.Fresh = true; }
                else swing.Paused = !swing.Paused;
            }
    }

    /// <summary>
    /// Opens a lid: runs every controller with the given index from the start, or, when snapping, sets its
    /// swings straight to their target.
    /// </summary>
    public void OpenLid(int index, bool snap)
    {
        // Snapping leaves group scripts untouched.
        if (!snap)
            foreach (var script in GroupScripts)
                if (script.Index == index) { script.Pc = script.Counter = 0; script.Running = true; script.Paused = false; }
        foreach (var swing in Swings)
            if (swing.Index == index)
            {
                if (!snap) { swing.Running = true; swing.Fresh = true; }
                else { swing.Angle = swing.Target; swing.Pending = true; swing.Settle(); }
            }
    }

    /// <summary>Whether any swing or group script with either index is running.</summary>
    public bool IsAnimationRunning(int index, int otherIndex = -1)
    {
        // otherIndex defaults to -1, so with one argument controllers whose Index is -1 also
        // count.
        foreach (var swing in Swings)
            if ((swing.Index == index || swing.Index == otherIndex) && swing.Running) return true;
        foreach (var script in GroupScripts)
            if ((script.Index == index || script.Index == otherIndex) && script.Running) return true;
        return false;
    }

    /// <summary>
    /// One frame of every running group script. Hiding, moving a group, playing a sound or stopping one are
    /// the host's calls, passed in as delegates.
    /// </summary>
    public void StepGroupScripts(
        Func<int, int, int, int> floorHeight,
        Action<int, bool> setGroupHidden,
        Action<int> playRoomSound,
        Action<int> stopRoomSound,
        Action<int, Vector3, IntVector3> applyTransform)
    {
        foreach (var script in GroupScripts)
        {
            // A stopped or paused script also skips applyTransform this frame.
            if (!script.Running || script.Paused) continue;
            // At most 64 commands run per script per frame, so a loop of jumps with no waiting
            // command still ends the frame.
            for (var guard = 0; guard < 64 && script.Running; guard++)
            {
                // Running past the last command stops the script, and its transform is still
                // applied this frame.
                if (script.Pc >= script.Commands.Count) { script.Running = false; break; }
                var (op, args) = script.Commands[script.Pc];
                // Arguments past the end of args read as 0.
                int Arg(int i) => i < args.Length ? args[i] : 0;
                var stopped = false;
                switch (op)
                {
                    case 0:
                        script.Blast(Arg(0), Arg(1), Arg(2), Arg(3), Arg(4));
                        break;
                    case 1:
                        script.Velocity = new IntVector3(Arg(0), Arg(1), Arg(2));
                        script.Damping = Arg(3);
                        script.Turning = new IntVector3(Arg(4), Arg(5), Arg(6));
                        script.TurnDamping = Arg(7);
                        break;
                    // Op 3 hides the script's own group, op 10 hides the group in the first
                    // argument, and op 4 shows it.
                    case 3: setGroupHidden(script.Group, true); break;
                    case 4: setGroupHidden(Arg(0), false); break;
                    case 10: setGroupHidden(Arg(0), true); break;
                    // Op 5 waits: Arg(1) chooses Fall (1) or Drift (2) each frame. With Arg(0)
                    // -32768 it holds while Fall returns true; otherwise Arg(0) 3 holds on frames
                    // 1 and 2 and moves on during frame 3 with Counter back at 0.
                    case 5:
                        var descended = false;
                        if (Arg(1) == 1) descended = script.Fall(floorHeight);
                        else if (Arg(1) == 2) script.Drift();
                        if (Arg(0) == -32768) stopped = descended;
                        else if (++script.Counter < Arg(0)) stopped = true;
                        else script.Counter = 0;
                        break;
                    case 8:
                        // Each coordinate joins a low 16-bit half and a high half: Arg(0) 0x1000
                        // with Arg(1) 2 gives 0x21000. Rotation keeps 12 bits of arguments 6, 8
                        // and 10.
                        script.Position = new IntVector3(Arg(0) & 0xFFFF | Arg(1) << 16,
                            Arg(2) & 0xFFFF | Arg(3) << 16, Arg(4) & 0xFFFF | Arg(5) << 16);
                        script.Rotation = new IntVector3(Arg(6) & 0xFFF, Arg(8) & 0xFFF, Arg(10) & 0xFFF);
                        break;
                    case 9:
                        // Op 9 may start this script's own index too; the running flag and counter
                        // reset, the program counter does not.
                        TriggerAnimation(Arg(0), true);
                        break;
                    case 6: playRoomSound(Arg(1)); break;
                    case 7: stopRoomSound(Arg(1)); break;
                    // Jumping skips the Pc increment so the target command runs next, and it still
                    // counts towards the 64-command limit.
                    case 11: script.Pc = Arg(0); continue;
                    case 12:
                        foreach (var other in GroupScripts)
                            if (other.Index == 64 + Arg(0)) { other.Pc = 0; other.Counter = 0; other.Running = true; }
                        break;
                }
                if (stopped) break;
                // Unknown op numbers fall through to here and simply advance.
                script.Pc++;
            }
            // Positions are kept in sixteenths: X 160 is placed at 10.
            applyTransform(script.Group, new Vector3(script.Position.X / 16f, script.Position.Y / 16f,
                script.Position.Z / 16f), script.Rotation);
        }
    }

    /// <summary>
    /// One frame of every swing: snapped swings are posed once their group exists, and running ones
    /// advance angle and speed until they land on Target.
    /// </summary>
    public void StepSwings(Func<int, bool> hasGroup, Action<RoomSwing> pose)
    {
        foreach (var swing in Swings)
        {
            if (swing.Pending && hasGroup(swing.Group)) { swing.Pending = false; pose(swing); }
            if (!swing.Running || swing.Paused) continue;
            // Restarting here gives a triggered swing its Start angle and Velocity again, whatever
            // state it stopped in.
            if (swing.Fresh) { swing.Fresh = false; swing.Angle = swing.Start; swing.Speed = swing.Velocity; }
            swing.Angle += swing.Speed;
            swing.Speed += swing.Accel * 8;
            // Shortest distance around the 4096-step circle: Angle 100 with Target 4000 gives 196;
            // Angle 3000 with Target 100 gives 2900, folded to 1196.
            var toEnd = (swing.Angle - swing.Target) & 0xFFF;
            if (toEnd > 0x800) toEnd = 0x1000 - toEnd;
            var landed = false;
            if (toEnd < Math.Abs(swing.Speed))
            {
                // When the next step would pass the target, the speed reverses and shrinks by
                // Damping bits (clamped to 0..31): speed 400 with Damping 2 becomes -100, then 25
                // on the next pass, which is within 32 and lands.
                swing.Speed = -(swing.Speed >> Math.Clamp(swing.Damping, 0, 31));
                if (Math.Abs(swing.Speed) <= 32) { swing.Angle = swing.Target; landed = true; }
            }
            pose(swing);
            // Settle runs after pose, so the host poses the exact target angle first.
            if (landed) swing.Settle();
        }
    }

    /// <summary>
    /// The platform's position this frame with its dip, the pose of the waypoint it heads for, the frames it
    /// has dwelt at a stop (-1 while moving), and whether it is off.
    /// </summary>
    public (Vector3 Position, Vector3 Next, int Elapsed, bool Off)? PlatformState(int index)
    {
        if (index < 0 || index >= Platforms.Count) return null;
        var platform = Platforms[index];
        // Target is clamped into the waypoint range, and a platform without waypoints reports its
        // own position.
        var next = platform.Waypoints.Count == 0
            ? platform.Position
            : platform.Waypoints[Math.Clamp(platform.Target, 0, platform.Last)].Pose;
        // Dip indexes PlatformDip, adding the deck's sink to Y; Elapsed is reported only while
        // dwelling.
        return (platform.Position + new Vector3(0, PlatformDip[platform.Dip], 0), next,
            platform.Dwelling ? platform.Elapsed : -1, platform.Off);
    }

    /// <summary>
    /// Returns the index of the first platform that is on whose footprint, offset by its position,
    /// contains the point in X and Z and whose deck (Y plus Top plus dip) is within 16; -1 if none.
    /// A platform at X 100 with MinX -50 and MaxX 50 covers X 50 to 150.
    /// </summary>
    public int PlatformUnder(Vector3 position)
    {
        for (var p = 0; p < Platforms.Count; p++)
        {
            var platform = Platforms[p];
            if (platform.Off || !platform.HasFootprint || platform.Waypoints.Count == 0) continue;
            var lx = position.X - platform.Position.X;
            var lz = position.Z - platform.Position.Z;
            if (lx < platform.MinX || lx > platform.MaxX || lz < platform.MinZ || lz > platform.MaxZ) continue;
            if (Math.Abs(position.Y - (platform.Position.Y + platform.Top + PlatformDip[platform.Dip])) <= 16) return p;
        }
        return -1;
    }

    /// <summary>
    /// Among footprints over the point, ignores decks more than 256 below its Y and returns the
    /// smallest remaining deck Y: at Y 1000, decks at 700, 800 and 1100 give 800; null if none.
    /// </summary>
    public float? PlatformTop(Vector3 position)
    {
        float? best = null;
        foreach (var platform in Platforms)
        {
            if (platform.Off || !platform.HasFootprint || platform.Waypoints.Count == 0) continue;
            var lx = position.X - platform.Position.X;
            var lz = position.Z - platform.Position.Z;
            if (lx < platform.MinX || lx > platform.MaxX || lz < platform.MinZ || lz > platform.MaxZ) continue;
            var top = platform.Position.Y + platform.Top + PlatformDip[platform.Dip];
            if (top < position.Y - 256) continue;
            if (best != null && top >= best) continue;
            best = top;
        }
        return best;
    }

    /// <summary>Where each platform that is on stands.</summary>
    public List<Vector3> PlatformPoints()
    {
        // Positions come from PlatformState, so they include the dip.
        var points = new List<Vector3>();
        for (var i = 0; i < Platforms.Count; i++)
            if (PlatformState(i) is { Off: false } state) points.Add(state.Position);
        return points;
    }

    /// <summary>
    /// One frame of every platform, carrying Ashley with it when she stands on its deck, and any other riders
    /// the host names. A lift only moves while it is ridden.
    /// </summary>
    public void StepPlatforms(
        IFieldActorBody? ashley,
        Func<int, IEnumerable<IFieldActorBody>>? otherRiders,
        Action<int, Vector3> placeGroup)
    {
        // While frozen or held, no platform moves and placeGroup is not called; a hold runs out
        // one frame per call.
        if (PlatformsFrozen) return;
        if (PlatformHold > 0) { PlatformHold--; return; }
        for (var index = 0; index < Platforms.Count; index++)
        {
            var platform = Platforms[index];
            // A platform needs at least two waypoints and one leg to move.
            if (platform.Off || platform.Waypoints.Count < 2 || platform.Legs.Count == 0) continue;
            var riding = false;
            // Riding uses the same footprint and 16-unit test as PlatformUnder, against the deck
            // before this frame's dip advances.
            if (ashley != null && platform.HasFootprint)
            {
                var at = ashley.Position;
                var lx = at.X - platform.Position.X;
                var lz = at.Z - platform.Position.Z;
                var deckY = platform.Position.Y + platform.Top + PlatformDip[platform.Dip];
                riding = lx >= platform.MinX && lx <= platform.MaxX
                    && lz >= platform.MinZ && lz <= platform.MaxZ
                    && Math.Abs(at.Y - deckY) <= 16;
            }
            // Only a lift that is newly boarded restarts its dip, so the deck sinks 8, 14, 16, 11,
            // 7, 3, 1, then 0 over the following frames.
            if (riding && !platform.Ridden && platform.Lift) platform.Dip = 0;
            platform.Ridden = riding;
            // An unridden lift neither moves nor is placed this frame.
            if (platform.Lift && !riding) continue;
            var before = platform.Position;
            // Other riders are gathered before moving, so the host names them at the platform's
            // old position.
            var others = otherRiders != null ? new List<IFieldActorBody>(otherRiders(index)) : null;
            if (platform.Dip < 7) platform.Dip++;
            if (!platform.Dwelling)
            {
                // The leg index wraps, so fewer legs than stops repeat in order.
                var (legStep, legFrames) = platform.Legs[platform.Leg % platform.Legs.Count];
                platform.Position += legStep;
                if (++platform.Elapsed >= legFrames)
                {
                    // The stop's pose is exact, where the legs add back to it inexactly.
                    platform.Position = platform.Waypoints[Math.Clamp(platform.Target, 0, platform.Last)].Pose;
                    platform.Elapsed = 0;
                    platform.Dwelling = true;
                    // The door-stop bit of the platform's attribute word.
                    if (platform.Target == platform.DoorStop) platform.Attributes |= 0x4000L;
                }
            }
            else if (++platform.Elapsed >= platform.Waypoints[Math.Clamp(platform.Target, 0, platform.Last)].Frames)
            {
                var at = platform.Target;
                platform.Elapsed = 0;
                platform.Dwelling = false;
                platform.Attributes &= ~0x4000L;
                // The ends turn the platform around and other stops keep its direction: with Last
                // 3, arriving at 3 sets Forward false and Target 2.
                if (at <= 0) platform.Forward = true;
                else if (at >= platform.Last) platform.Forward = false;
                platform.Target = at + (platform.Forward ? 1 : -1);
                // The leg advances by one in both directions and wraps.
                platform.Leg = (platform.Leg + 1) % platform.Legs.Count;
            }
            // The carried distance includes the snap onto the stop's pose but not the dip, so
            // riders follow the platform's path rather than the deck's sink.
            var carried = platform.Position - before;
            if (riding && ashley != null) ashley.Position += carried;
            if (others != null)
                foreach (var rider in others) rider.Position += carried;
            // The group is drawn with the dip added, matching the deck height that PlatformUnder
            // and PlatformTop test.
            placeGroup(platform.Group, platform.Position + new Vector3(0, PlatformDip[platform.Dip], 0));
        }
    }
}
