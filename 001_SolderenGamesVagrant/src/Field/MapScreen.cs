namespace Solderen.Games.Vagrant.Field;

using System.Numerics;
using Solderen.Games.Vagrant.Installation;
using Solderen.Games.Vagrant.Runtime;

/// <summary>Native port of mtmap canvas: camera/cursor state and per-frame logic owned in one place,
/// with no GL, compositor or JSON-node dependencies (the canvas controller supplies all of that).
/// NaN never reaches here - the client's BADVALUE checks never fire on these sums, so plain floats
/// reproduce it bit for bit.</summary>
public readonly record struct MapRoomNode(int Next, int Prev, bool Visited, Vector3 Middle);

/// <summary>
/// Chosen indexes the room list. Next and Prev are room indices, and any link outside the list
/// counts as a dead end.
/// </summary>
public sealed class MapScreenState
{
    private readonly List<MapRoomNode> _rooms = [];

    public int Scene { get; private set; }

    /// <summary>Ashley's area room (-1 if not on this map) - the map opens on her.</summary>
    public int AshleyRoom { get; private set; } = -1;

    /// <summary>Pre-map entered marker, for cursor restore in the native entry area.</summary>
    public int Entered { get; private set; } = -1;

    public int Chosen { get; private set; }
    public int Frames { get; private set; }
    public Vector3 Centre { get; private set; }

    // Camera and slide values, in the *226 angle units and plain floats the client uses.
    public int Slide { get; private set; } = -384;
    public int UiSlide { get; private set; } = -128;
    public float Yaw { get; private set; }
    public float PanX { get; private set; }
    public float PanY { get; private set; }
    public float Pitch { get; private set; } = 568;
    public float Distance { get; private set; } = FogNear;
    public int Commands { get; private set; } = 5;
    public bool Hidden { get; private set; }
    public bool Picking { get; private set; }
    public int Pick { get; private set; }

    public const float Projection = 512;
    public const float CentreX = 144, CentreY = 136; // the client's 320x272 square at FrameBuffer = 304
    public const float FogNear = 768;

    /// <summary>mtmap's 0x5-shade backdrop once the slide-in has finished (set_map blends black out
    /// of it while the slide is still negative).</summary>
    public float BackdropShade => Slide >= 0 ? 0x5 / 8f : 1 - 3 / 8f * (1 + Slide / 384f);

    /// <summary>mtmap's view frame: the middle of the bounding-box extremes, with Y taken as the top
    /// (the maximum) and X/Z truncated toward zero, exactly as cy/ax/az are computed.</summary>
    public static Vector3 ComputeMiddle(ReadOnlySpan<Vector3> points)
    {
        // An empty set of points gives zero rather than the MaxValue/MinValue seeds.
        if (points.Length == 0) return Vector3.Zero;
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var p in points) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
        // For example, X from -15 to 10 gives -2.5, which truncates to -2, and X from -10 to 15
        // gives 2.
        return new Vector3(float.Truncate((min.X + max.X) / 2), max.Y, float.Truncate((min.Z + max.Z) / 2));
    }

    /// <summary>maininit: every open resets the camera to the field's yaw and slides the map in
    /// from over the edge.</summary>
    public void Open(float fieldYaw)
    {
        // Angles use 4096 units per turn, as in View, so 0x800 turns half way round from the field
        // yaw.
        Yaw = 0x800 - fieldYaw;
        Pitch = 568;
        Distance = FogNear;
        PanX = PanY = 0;
        Slide = -384;
        UiSlide = -128;
        Frames = 0;
        Hidden = false;
        Picking = false;
        Commands = 5;
    }

    /// <summary>map_init for a (possibly new) area: rebuild the rooms, reattach the camera to the
    /// chosen room (Ashley's on this map after a party-member switch) and restore the entered marker.</summary>
    public void LoadArea(int scene, IReadOnlyList<MapRoomNode> rooms, int ashleyRoom, int enteredMarker)
    {
        Scene = scene;
        _rooms.Clear();
        _rooms.AddRange(rooms);
        AshleyRoom = ashleyRoom;
        Entered = enteredMarker;

        // Without Ashley's room on this map, it starts at the first visited room.
        var last = -1;
        // This finds the first visited room, even though the variable is called last.
        for (var i = 0; i < _rooms.Count; i++)
            if (_rooms[i].Visited) { last = i; break; }
        // With no visited room the cursor still starts at 0. With no rooms at all, index 0 is out
        // of range and the centre falls back to zero.
        Chosen = ashleyRoom >= 0 ? ashleyRoom : Math.Max(0, last);
        Centre = Chosen >= 0 && Chosen < _rooms.Count ? _rooms[Chosen].Middle : Vector3.Zero;
    }

    /// <summary>Advance one frame; returns 1 when the screen should close (cross/triangle).
    /// <paramref name="pressed"/> and <paramref name="held"/> are key-name queries. <paramref name="sound"/>
    /// plays the menu effects sound and <paramref name="onSwitchArea"/> loads the picked area - both on
    /// the press edge, before the slide-out.</summary>
    public int Step(Func<string, bool> pressed, Func<string, bool> held, IReadOnlyList<int> visitedAreas,
                    float fieldYaw, Action<int> sound, Action<int> onSwitchArea)
    {
        Frames++;
        // The map slides in over 6 frames (-384 + 6 × 64 = 0). The UI band takes 8 frames (-128 +
        // 8 × 16 = 0).
        if (Slide < 0) Slide = Math.Min(0, Slide + 64);
        if (UiSlide < 0) UiSlide = Math.Min(0, UiSlide + 16);

        // Area picker: cycle visited areas, circle switches, cross backs out.
        if (Picking)
        {
            Commands = 5;
            var d = (pressed("ps_down") ? 1 : 0) - (pressed("ps_up") ? 1 : 0);
            if (d != 0 && visitedAreas.Count > 1)
            {
                // Adding Count keeps the index non-negative. For example, Pick 0, up, 3 areas: (0
                // - 1 + 3) % 3 = 2.
                Pick = (Pick + d + visitedAreas.Count) % visitedAreas.Count;
                sound?.Invoke(4);
            }
            // The visited list is rebuilt each frame and can be empty, so Pick is range-checked
            // before it is used as an index.
            if (pressed("ps_circle") && Pick < visitedAreas.Count)
            {
                sound?.Invoke(5);
                Picking = false; // the pick leaves the same frame the area switches
                // Picking the current area only closes the picker. Nothing is reloaded.
                if (visitedAreas[Pick] != Scene)
                {
                    onSwitchArea?.Invoke(visitedAreas[Pick]); // enters that area's rooms
                    Slide = -384; // switching re-opens the map from over the edge
                }
            }
            else if (pressed("ps_cross") || pressed("ps_triangle"))
            {
                sound?.Invoke(6);
                Picking = false;
            }
            // While the picker is open it uses the whole frame: no camera, cursor or centre easing
            // runs.
            return 0;
        }

        if (pressed("ps_cross") || pressed("ps_triangle"))
        {
            sound?.Invoke(6);
            return 1;
        }
        if (pressed("ps_circle"))
        {
            sound?.Invoke(5);
            Picking = true;
            var p = -1;
            for (var i = 0; i < visitedAreas.Count; i++) if (visitedAreas[i] == Scene) { p = i; break; }
            // If the current scene is not among the visited areas, the picker starts at the first
            // entry.
            Pick = Math.Max(0, p);
            return 0;
        }
        if (pressed("ps_select")) Hidden = !Hidden;

        var before = Chosen;
        // The mode value is reset each frame and set again only by L2 (3), R2 (2) or the picker
        // (5).
        Commands = 0;
        if (held("ps_l2"))
        {
            Commands = 3;
            if (held("ps_left")) Yaw -= 64;
            else if (held("ps_right")) Yaw += 64;
            // The limit is checked before the step, so pitch can go one step past it. Starting
            // from 568, it goes down to -8 and up to 1080.
            if (held("ps_down") && Pitch > 0) Pitch -= 64;
            else if (held("ps_up") && Pitch < 0x400) Pitch += 64;
        }
        else if (held("ps_r2"))
        {
            Commands = 2;
            // Starting from 768 in steps of 16, the distance stops exactly at 512 and 1024.
            if (held("ps_up") && Distance > Projection) Distance -= 16;
            else if (held("ps_down") && Distance < 0x400) Distance += 16;
        }
        else if (pressed("ps_start"))
        {
            PanX = PanY = 0;
            Distance = FogNear;
            Pitch = 568;
            Yaw = 0x800 - fieldYaw;
            // If Ashley is not on this map, the cursor stays on its current room.
            Chosen = AshleyRoom >= 0 ? AshleyRoom : Chosen;
            Centre = Chosen >= 0 && Chosen < _rooms.Count ? _rooms[Chosen].Middle : Vector3.Zero;
        }
        else
        {
            // Steps of 4 from 0 land exactly on the ±80 and ±96 limits.
            if (held("ps_up") && PanY > -80) PanY -= 4;
            else if (held("ps_down") && PanY < 80) PanY += 4;
            if (held("ps_left") && PanX > -96) PanX -= 4;
            else if (held("ps_right") && PanX < 96) PanX += 4;
            // Holding L1 and R1 together turns off room cycling.
            if (!(held("ps_l1") && held("ps_r1")) && _rooms.Count > 0)
            {
                var dir = pressed("ps_r1") ? 1 : pressed("ps_l1") ? -1 : 0;
                if (dir != 0)
                {
                    var i = Chosen;
                    // Stopping after Count hops ends a Next/Prev cycle that has no visited room.
                    // The cursor then lands wherever the last hop reached.
                    for (var step = 0; step < _rooms.Count; step++)
                    {
                        i = dir > 0 ? _rooms[i].Next : _rooms[i].Prev;
                        if (i < 0 || i >= _rooms.Count) { i = Chosen; break; } // dead end wraps silently
                        if (_rooms[i].Visited) break;
                    }
                    Chosen = i;
                    if (Chosen != before) sound?.Invoke(0xB); // open_fieldmap_cur
                }
            }
        }

        // map_draw eases the shown centre terms toward the chosen room's middle: gaps under 8 close at
        // once, gaps up to 128 move 8 units a frame, larger ones an eighth truncated toward zero.
        var delta = (Chosen >= 0 && Chosen < _rooms.Count ? _rooms[Chosen].Middle : Vector3.Zero) - Centre;
        // Examples: a gap of 5 closes at once, 100 moves 8, 130 moves 16, and -200 moves -25.
        static float Ease(float c) =>
            Math.Abs(c) < 8 ? c : Math.Abs(c) > 128 ? MathF.Truncate(c / 8) : MathF.Sign(c) * 8;
        Centre += new Vector3(Ease(delta.X), Ease(delta.Y), Ease(delta.Z));
        return 0;
    }

    /// <summary>mtmap's view_matrix*Vec4_t: the room centre in front of a camera backed off the seam's
    /// midpoint on its viewing axis, then yawed (the field's floats, camero's rotation order).</summary>
    public Vector3 View(Vector3 point)
    {
        var yawR = Yaw * MathF.Tau / 4096;
        var pitchR = Pitch * MathF.Tau / 4096;
        var sin = MathF.Sin(yawR);
        var cos = MathF.Cos(yawR);
        var psin = MathF.Sin(pitchR);
        var pcos = MathF.Cos(pitchR);
        // The eye sits Distance away from the centre, placed by yaw and pitch. At pitch 0 it sits
        // level with the centre.
        var eye = new Vector3(sin * Distance * pcos, -psin * Distance, -cos * Distance * pcos);
        var t = point - Centre - eye;
        var forward = new Vector3(cos * t.X + sin * t.Z, t.Y, -sin * t.X + cos * t.Z);
        return new Vector3(forward.X, pcos * forward.Y - psin * forward.Z, psin * forward.Y + pcos * forward.Z);
    }

    /// <summary>The depth cue: 1→0 over 768→∞, scaled by 40/32.</summary>
    public static float DepthCueFactor(float z) =>
        Math.Clamp(1.25f * (1 - FogNear / MathF.Max(1, z)), 0, 1);
}
