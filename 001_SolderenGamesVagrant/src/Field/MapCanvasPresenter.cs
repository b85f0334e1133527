using System;
using System.Collections.Generic;
using System.Numerics;
using CalnoDex.Display;
using CalnoDex.Imaging;
using static Solderen.Games.Vagrant.Installation.DialogueConversion;

namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// Draws the field map screen: the compass, the wire-frame room map with its markers, the legend,
/// and the area name panels.<br/>
/// Each visited room is projected through the map view. The current room is drawn in its own
/// tint, the others in a dimmer one, and the current room's walls carry Ashley's icon and the
/// door markers.
/// </summary>
/// <remarks>
/// The backdrop is optional: without it the rooms are drawn over black. When it is present it is
/// drawn in its own layer between the black fill and the rooms, shaded by the map state.
/// </remarks>
public sealed class MapCanvasPresenter
{
    /// <summary>
    /// Draws the compass at the bottom left, turned with the map view's yaw.
    /// </summary>
    /// <remarks>
    /// A ring of eight ticks, then four markers around it (the first one lit), then the needle,
    /// whose angle is the view's yaw relative to the yaw the map was opened at.
    /// </remarks>
    public static void ComposeCompass(OverlayLayer layer, MapScreenState state, float openedYaw)
    {
        static Vector2 Rot(Vector2 v, float turn) => new(v.X * MathF.Cos(turn) - v.Y * MathF.Sin(turn),
            v.X * MathF.Sin(turn) + v.Y * MathF.Cos(turn));

        if (state.Hidden)
        {
            return;
        }
        layer.Pin(OverlayPin.Ui);
        var at = new Vector2(state.UiSlide + 62, 184);
        // Yaw runs 4096 units per full turn. Yaw 1024 gives π/2.
        float heading = state.Yaw * (MathF.PI * 2) / 4096;
        var grey = new Vector4(1, 1, 1, 0.5f);
        for (int i = 0; i < 8; i++)
        {
            // Each tick is a bar through the centre, so eight bars a sixteenth of a turn apart
            // reach all sixteen directions. The bars on the quarter turns (i 0 and 4) take the
            // other source row.
            Spot("compass_rim", at, 21.5f, 1.5f, heading + (i * MathF.PI * 2) / 16, 2, (i & 3) == 0 ? 128 : 132,
                43, 3, grey);
        }
        float[] marker = [48, 64, 56, 72];
        for (int b = 0; b < 4; b++)
        {
            // The offset is 19.5·√2 ≈ 27.6 pixels long. At heading 0 the first marker sits
            // straight above the centre.
            var mark = at + Rot(new Vector2(-19.5f, -19.5f), heading + MathF.PI / 4 + (b * MathF.PI * 2) / 4);
            Spot(b == 0 ? "compass_mark_lit" : "compass_rim", mark, 6.5f, 6.5f, 0,
                1, 137, 13, 13, grey);
            Spot(b == 0 ? "compass_north" : "compass_mark", mark, 3.5f, 3.5f, 0, marker[b], 128, 7, 7);
        }
        // This is zero while the view keeps the yaw it was opened at.
        float arrow = (state.Yaw - openedYaw) * (MathF.PI * 2) / 4096;
        // At arrow 0 the quad's centre sits about 10.6 pixels above the hub, so the needle points
        // up from it.
        Spot("compass_needle", at + Rot(new Vector2(-7.5f, -7.5f), arrow + MathF.PI / 4),
            7.5f, 8.5f, arrow, 20, 136, 15, 17, grey);
        // Ends the method so that the local function below is not run as a statement.
        return;

        // One quad, drawn rotated about its centre.
        void Spot(string atlas, in Vector2 centre, float halfW, float halfH, float turn, float sx, float sy,
            float sw, float sh, Vector4? tint = null)
        {
            var axisX = new Vector2(MathF.Cos(turn), MathF.Sin(turn));
            var axisY = new Vector2(-MathF.Sin(turn), MathF.Cos(turn));
            var pos = new[]
            {
                centre - axisX * halfW - axisY * halfH,
                centre + axisX * halfW - axisY * halfH,
                centre - axisX * halfW + axisY * halfH,
                centre + axisX * halfW + axisY * halfH
            };
            // Source coordinates are pixels of a 256×240 sheet. sx 128 gives u 0.5.
            var uv = new[]
            {
                new Vector2(sx / 256, sy / 240), new Vector2((sx + sw) / 256, sy / 240),
                new Vector2(sx / 256, (sy + sh) / 240), new Vector2((sx + sw) / 256, (sy + sh) / 240)
            };
            layer.TexturedQuad(atlas, pos, uv, tint);
        }
    }

    // Source rectangles of the marker icons in the "icons" atlas.
    private static readonly (int X, int Y, int W, int H)[] Icons =
    [
        (104, 144, 18, 8),
        (144, 216, 44, 7),
        (128, 56, 22, 8),
        (218, 144, 36, 8)
    ];

    // The sixteen-step brightness pulse of Ashley's icon: a fade in, a hold at full, a fade out.
    private static readonly int[] Pulse =
        [64, 80, 96, 112, 128, 128, 128, 128, 128, 128, 128, 128, 112, 96, 80, 64];

    private static readonly Rgba32 Black = new(0, 0, 0, 255);

    private static readonly Rgba32 White = new(255, 255, 255, 255);
    private static readonly Rgba32 OliveMid = new(0x28, 0x24, 0x14, 255);

    // The dim tint the unlit legend letters are drawn in, roughly a quarter per channel.
    private static readonly Vector4 DimTint = new(0.25f, 0.25f, 0.25f, 1);

    /// <summary>
    /// The whole composition of a frame: black, the optional backdrop shaded by the map state, the
    /// room map, the legend, and the area name rows.
    /// </summary>
    public void Compose(OverlayLayer layer, MapScreenState state,
        IReadOnlyList<MapCanvasRoom> rooms, IReadOnlyList<int> areasVisited, IReadOnlyList<string> areaNames,
        IReadOnlyList<string> connectingNames, IReadOnlyList<string> legend, HudLetteringLayout? lettering,
        bool hasBackdrop, FontSheet? systemFont = null)
    {
        // The black fill goes down first, so the backdrop and rooms draw over it.
        layer.Clear();
        layer.Pin(OverlayPin.FullScreen);
        layer.Rect(0, 0, 320, 240, Black);
        layer.Pin(OverlayPin.Ui);
        if (hasBackdrop)
        {
            float shade = state.BackdropShade;
            layer.Sprite("backdrop", 0, 0, 320, 240, 0, 0, 320, 240,
                new Vector4(shade, shade, shade, 1));
        }

        // The legend and area panels come after the rooms so they draw on top of the map.
        ComposeRooms(layer, state, rooms, areasVisited, connectingNames, systemFont);
        ComposeLegend(layer, state, rooms, legend, lettering, systemFont);
        ComposeAreas(layer, state, areasVisited, areaNames, systemFont);
    }

    // Darkens a colour by the depth cue at z, optionally replacing its alpha.
    private static Rgba32 Cue(Rgba32 c, float z, byte? alphaOverride = null) =>
        new((byte)Math.Clamp(MathF.Round(c.Red * (1 - MapScreenState.DepthCueFactor(z))), 0, 255),
            (byte)Math.Clamp(MathF.Round(c.Green * (1 - MapScreenState.DepthCueFactor(z))), 0, 255),
            (byte)Math.Clamp(MathF.Round(c.Blue * (1 - MapScreenState.DepthCueFactor(z))), 0, 255),
            alphaOverride ?? c.Alpha);

    /// <summary>
    /// Projects the visited rooms and draws their faces, edges and lines, farthest first.
    /// </summary>
    /// <remarks>
    /// A room is drawn only when every one of its points lies within the depth range; the current
    /// room also gets its markers and door labels.
    /// </remarks>
    private static void ComposeRooms(OverlayLayer layer, MapScreenState state,
        IReadOnlyList<MapCanvasRoom> rooms, IReadOnlyList<int> areasVisited, IReadOnlyList<string> connectingNames,
        FontSheet? systemFont)
    {
        // The depth range a room must lie in.
        const float NearPlane = 64;
        // 2047 in quarter units, so a raw view Z must lie in [256, 8188) for a point to count.
        const float FarPlane = 64 + 1919 + 64;
        var drawn = new List<(float Depth, Action Fill)>();
        var viewpoint = new Vector2(144 + state.PanX + state.Slide, 136 + state.PanY);
        for (int i = 0; i < rooms.Count; i++)
        {
            MapCanvasRoom room = rooms[i];
            if (!room.Visited)
            {
                continue;
            }
            Vector3[] share = room.Points;
            var screen = new Vector2[share.Length];
            var depth = new float[share.Length];
            bool onScreen = true;
            // Stops at the first point outside the range, and the whole room is then skipped.
            for (int v = 0; v < share.Length && onScreen; v++)
            {
                Vector3 view = state.View(share[v]);
                // The range check uses quarter units. A raw Z of 256 is the near limit of 64.
                float wz = view.Z / 4;
                if (wz < NearPlane || wz >= FarPlane)
                {
                    // The model coordinates here reach thousands of units apart, so a single
                    // edge pushed far beyond the viewing distance would draw a sliver across the
                    // screen: leave the whole room out instead.
                    onScreen = false;
                    break;
                }
                depth[v] = view.Z;
                // Perspective with a focal scale of 512. A point at x 100, Z 1024 lands 50 pixels
                // right of the viewpoint.
                screen[v] = view.Z > 0 ? viewpoint + new Vector2(view.X, view.Y) * 512 / view.Z : viewpoint;
            }
            if (!onScreen)
            {
                continue;
            }
            // The markers and the brighter tint follow the chosen room, not the room Ashley is in.
            bool current = i == state.Chosen;
            var tint = current ? new Rgba32(0, 128, 64, 255) : new Rgba32(0, 64, 128, 255);
            foreach ((int a, int b, int c) in room.Triangles)
            {
                // A triangle naming a point past the room's list is skipped rather than read.
                if (a >= share.Length || b >= share.Length || c >= share.Length || !HasArea(screen[a], screen[b], screen[c]))
                {
                    continue;
                }
                // The sort key is the deepest corner, while the colour uses the mean depth.
                float deepest = Math.Max(depth[a], Math.Max(depth[b], depth[c]));
                // The face is cued at the mean depth of its three corners.
                Rgba32 col = Cue(tint, (depth[a] + depth[b] + depth[c]) / 3);
                var pts = new Vector2[] { screen[a], screen[b], screen[c] };
                drawn.Add((deepest, () => layer.Polygon(pts, col)));
            }
            foreach ((int a, int b, int c, int d) in room.Quads)
            {
                if (Math.Max(Math.Max(a, b), Math.Max(c, d)) >= share.Length)
                {
                    continue;
                }
                float centreDepth = Math.Max(Math.Max(depth[a], depth[b]), Math.Max(depth[c], depth[d]));
                Rgba32 col = Cue(tint, (depth[a] + depth[b] + depth[c] + depth[d]) / 4);
                Vector2 p0 = screen[a], p1 = screen[b], p2 = screen[c], p3 = screen[d];
                // A half with no visible area is left out of the pair.
                bool firstOk = HasArea(p0, p1, p2), secondOk = HasArea(p0, p2, p3);
                if (!firstOk && !secondOk)
                {
                    continue;
                }
                drawn.Add((centreDepth, () =>
                {
                    if (firstOk)
                    {
                        layer.Polygon(new[] { p0, p1, p2 }, col);
                    }
                    if (secondOk)
                    {
                        layer.Polygon(new[] { p0, p2, p3 }, col);
                    }
                }));
            }
            foreach ((int a, int b) in room.Edges)
            {
                if (a >= share.Length || b >= share.Length)
                {
                    continue;
                }
                var vein = new Rgba32(0, 128, 255, 255);
                var edge = current ? new Rgba32(0, 255, 128, 255) : vein;
                // The dim outline is cued at the first end's depth only, not the midpoint.
                var line = Cue(vein, depth[a], alphaOverride: 128);
                var edgeCol = Cue(edge, (depth[a] + depth[b]) * 0.5f);
                Vector2 from = screen[a], to = screen[b];
                // The key is 4 nearer than the edge's far end, so an edge sorts after a face that
                // reaches the same depth and is drawn over it.
                drawn.Add((Math.Max(depth[a], depth[b]) - 4f, () =>
                {
                    // One-pixel offsets around the edge in the dim half-transparent colour, then
                    // the edge itself once in its own colour.
                    Rgba32[] dim = [line, line];
                    layer.Polyline([from + new Vector2(-1, 0), to + new Vector2(-1, 0)], dim, 1);
                    layer.Polyline([from + new Vector2(0, -1), to + new Vector2(0, -1)], dim, 1);
                    layer.Polyline([from + new Vector2(1, 0), to + new Vector2(1, 0)], dim, 1);
                    layer.Polyline([from + new Vector2(0, 1), to + new Vector2(0, 1)], dim, 1);
                    // The core is drawn after the four offsets so it sits on top of them.
                    layer.Polyline([from, to], [edgeCol, edgeCol], 1);
                }));
            }
            foreach ((int a, int b) in room.Lines)
            {
                if (a >= share.Length || b >= share.Length)
                {
                    continue;
                }
                // A line is cued at its midpoint's depth, half transparent.
                var vein = current ? new Rgba32(0, 255, 128, 255) : new Rgba32(0, 64, 128, 255);
                var col = Cue(vein, (depth[a] + depth[b]) * 0.5f, alphaOverride: 128);
                Vector2 from = screen[a], to = screen[b];
                drawn.Add((Math.Max(depth[a], depth[b]) - 4, () => layer.Polyline([from, to], [col, col], 1)));
            }
            if (current)
            {
                ComposeMarkers(layer, state, i, room, screen, depth, drawn, areasVisited, connectingNames, systemFont);
            }
        }
        // Farthest first.
        drawn.Sort((x, y) => y.Depth.CompareTo(x.Depth));
        // A triangle too thin to cover a pixel is worth nothing.
        static bool HasArea(Vector2 p, Vector2 q, Vector2 r)
        {
            float cross = (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
            float extent = MathF.Max(Vector2.DistanceSquared(p, q), MathF.Max(Vector2.DistanceSquared(q, r), Vector2.DistanceSquared(r, p)));
            // cross is twice the triangle's area, so cross² > 0.25·L² means the height over the
            // longest side L exceeds half a pixel. For (0,0), (10,0), (5,0.4): cross = 4, 16 < 25,
            // so it is dropped.
            return extent > 1 && cross * cross > 0.25f * extent;
        }
        foreach ((float _, Action draw) in drawn)
        {
            draw();
        }
    }

    /// <summary>
    /// The current room's markers: crosses on its walls, the door and Ashley icons, and the labels
    /// of the areas the doors lead to.
    /// </summary>
    private static void ComposeMarkers(OverlayLayer layer, MapScreenState state, int r, MapCanvasRoom room,
        Vector2[] screen, float[] depth, List<(float, Action)> shapes, IReadOnlyList<int> areasVisited,
        IReadOnlyList<string> connectingNames, FontSheet? systemFont)
    {
        static void Icon(OverlayLayer layer, int id, Vector2 at)
        {
            (int x, int y, int w, int h) = Icons[id];
            layer.Sprite("icons", x, y, w, h, at.X - MathF.Floor(w / 2), at.Y - 14, w, h);
        }
        var doors = new List<(Vector2, int)>();
        for (int k = 0; k < room.Markers.Length; k++)
        {
            (int i, int g, int flags) = room.Markers[k];
            if (i >= screen.Length)
            {
                continue;
            }
            var at = screen[i];
            Rgba32? tint = null;
            // Only the marker numbered state.Entered in Ashley's own room counts as entered.
            bool entered = r == state.AshleyRoom && k == state.Entered;
            if ((flags & 4) != 0)
            {
                shapes.Add((0, () => Icon(layer, 0, at)));
                doors.Add((at, g));
                // The entered door blinks: pink for 16 frames, then no cross for 16.
                tint = entered ? ((state.Frames & 16) != 0 ? new Rgba32(255, 0, 128, 255) : null)
                    : new Rgba32(0, 192, 192, 255);
            }
            if (flags == 0)
            {
                tint = entered ? ((state.Frames & 16) != 0 ? new Rgba32(255, 0, 128, 255) : null)
                    : new Rgba32(192, 192, 192, 255);
            }
            var kinds = new List<int>();
            // Flags 1, 2 or 8 add Ashley's icon, but only in her room.
            if ((flags & 11) != 0 && r == state.AshleyRoom)
            {
                kinds.Add(0);
            }
            if ((flags & 2) != 0)
            {
                kinds.Add(1);
            }
            if ((flags & 8) != 0)
            {
                // Flag 8 alone adds three kinds, so the cycle lengthens.
                kinds.Add(2); kinds.Add(1); kinds.Add(3);
            }
            if ((flags & 16) != 0)
            {
                kinds.Add(3);
            }
            if (kinds.Count > 0)
            {
                // The marker cycles through its kinds every 32 frames.
                tint = new Rgba32(160, 160, 0, 255);
                // For example, with kinds [0, 1] the icon shows Ashley for 32 frames, then the
                // other icon for 32.
                int kind = kinds[(state.Frames >> 5) % kinds.Count];
                if (kind == 0)
                {
                    // The pulse repeats every 16 frames and scales brightness from 0.5 to 1.0.
                    float bright = Pulse[state.Frames & 15] / 128f;
                    shapes.Add((0, () =>
                    {
                        layer.Sprite("ashley_icon", 64, 128, 16, 16, at.X - 8, at.Y - 8, 16, 16,
                            new Vector4(bright, bright, bright, 1));
                    }));
                }
                else
                {
                    // Icon 0 is the door icon, so kinds map 1 to 2, 2 to 1, and 3 to 3.
                    int id = kind switch { 1 => 2, 2 => 1, _ => 3 };
                    shapes.Add((0, () => Icon(layer, id, at)));
                }
            }
            if (tint is Rgba32 col)
            {
                float zz = depth[i] - 4;
                shapes.Add((zz, () =>
                {
                    layer.Rect(at.X - 1, at.Y, 3, 1, col);
                    layer.Rect(at.X, at.Y - 1, 1, 3, col);
                }));
            }
        }
        // Markers are already queued, so hiding or command set 5 drops only the door labels.
        if (state.Hidden || state.Commands == 5)
        {
            return;
        }
        // White leader lines from each door to its label row, each row 16 pixels above the last.
        float row = 188;
        var whiteCols = new[] { White, White };
        foreach ((Vector2 from, int door) in doors)
        {
            // From the left of x 170, the leader bends a quarter of the way back. From x 90 the
            // pivot is 150; from x 170 or more it stays at 170.
            float pivot = 170 - Math.Max(0, (170 - from.X) / 4);
            // rowY is declared inside the loop body, so each deferred Row keeps its own row. Row
            // runs only after the loop ends, when row has moved past the last label, so reading
            // row directly would stack every label on one line.
            float rowY = row;
            void Row(string text)
            {
                layer.Polyline([from, new Vector2(pivot, rowY + 8)], whiteCols, 1);
                layer.Polyline([new Vector2(pivot, rowY + 8), new Vector2(194, rowY + 8)], whiteCols, 1);
                layer.Gradient(178, rowY, 144, 12, MenuListPresenter.BarDark, MenuListPresenter.BarLight);
                if (systemFont is not null)
                {
                    systemFont.Draw(layer, "system_font", text, 184, rowY + 1);
                }
                else
                {
                    layer.Text("system", text, 184, rowY + 13, 12, White);
                }
            }
            bool visited = false;
            for (int a = 0; a < areasVisited.Count; a++)
            {
                if (areasVisited[a] == door)
                {
                    visited = true;
                    break;
                }
            }
            // An empty name list leaves which at -1, and the label is blank.
            int which = visited ? door
                : connectingNames.Count - 1; // an unvisited area takes the last, catch-all name
            string label = which >= 0 && which < connectingNames.Count ? connectingNames[which] : "";
            shapes.Add((-1, () => Row(label)));
            // Labels stack upward from y 188, one door per row.
            row -= 16;
        }
    }

    /// <summary>
    /// The legend: the stripes behind it, the command buttons, the command labels lit according to
    /// the commands available, and the chosen room's name.
    /// </summary>
    private static void ComposeLegend(OverlayLayer layer, MapScreenState state,
        IReadOnlyList<MapCanvasRoom> rooms, IReadOnlyList<string> legend, HudLetteringLayout? lettering,
        FontSheet? systemFont)
    {
        // Bits 0 and 1 pick the 16-pixel column and bit 2 picks row 128 or 144. Id 6 reads from
        // (32, 144).
        void Button(int id, float bx, float by) => layer.Sprite("buttons", (id & 3) * 16, (id & 4) * 4 + 128,
            16f, 16f, bx, by, 16f, 16f);
        if (state.Hidden)
        {
            return;
        }
        layer.Pin(OverlayPin.Ui);
        float ui = state.UiSlide;
        // Four short stripes behind the legend, each narrower than the one above.
        var fill = new[] { OliveMid, OliveMid };
        foreach (var (stripeY, width) in new (float Y, int W)[] { (18, 114), (36, 96), (54, 78), (72, 60) })
        {
            // The black quad is drawn first, 2 pixels right and down, as a shadow. Its right side
            // slants one pixel per row like the stripe.
            layer.Polygon([new Vector2(ui + 18, stripeY + 2), new Vector2(ui + 18 + width - 1, stripeY + 2),
                    new Vector2(ui + 18 + width - 12, stripeY + 13), new Vector2(ui + 18, stripeY + 13)], Black);
            for (int l = 0; l < 11; l++)
            {
                // Each of the 11 rows is one pixel shorter than the one above, which gives the
                // stripe its slanted end.
                layer.Polyline(
                    [new Vector2(ui + 16, stripeY + l + 0.5f), new Vector2(ui + 16 + width - 1 - l, stripeY + l + 0.5f)],
                    fill, 1);
            }
        }
        Button(4, ui + 8, 15);
        Button(5, ui + 64, 15);
        Button(6, ui + 8, 33);
        Button(7, ui + 8, 52);
        Button(2, ui + 8, 70);
        // Which of the five commands are lit.
        bool[] lit = state.Commands switch
        {
            0 => [true, true, true, true, true],
            2 => [false, false, false, true, true],
            3 => [false, false, true, false, true],
            _ => new bool[5]
        };
        // The labels are drawn only with a lettering layout and at least five legend entries.
        if (lettering is not null && legend.Count >= 5)
        {
            lettering.DrawTo(layer, "labels", legend[0], ui + 28, 18, lit[0] ? Vector4.One : DimTint);
            lettering.DrawTo(layer, "labels", legend[1], ui + 84, 18, lit[1] ? Vector4.One : DimTint);
            lettering.DrawTo(layer, "labels", legend[2], ui + 28, 36, lit[2] ? Vector4.One : DimTint);
            lettering.DrawTo(layer, "labels", legend[3], ui + 28, 54, lit[3] ? Vector4.One : DimTint);
            lettering.DrawTo(layer, "labels", legend[4], ui + 28, 72, lit[4] ? Vector4.One : DimTint);
        }
        // The chosen room's name, centred below the map.
        string nameOnFloor = state.Chosen >= 0 && state.Chosen < rooms.Count ? rooms[state.Chosen].Name : "";
        if (nameOnFloor.Length > 0)
        {
            // The name moves up at half the rate the UI slides.
            float wordY = 200 - state.UiSlide / 2;
            if (systemFont is not null)
            {
                systemFont.Draw(layer, "system_font", nameOnFloor, 160, wordY, null, true);
            }
            else
            {
                layer.Text("system", nameOnFloor, 160, wordY + 12, 12, White, false, true);
            }
        }
    }

    /// <summary>
    /// The current area's header panel and, while picking, the list of visited areas with the
    /// cursor on the chosen one.
    /// </summary>
    private static void ComposeAreas(OverlayLayer layer, MapScreenState state,
        IReadOnlyList<int> areasVisited, IReadOnlyList<string> areaNames, FontSheet? systemFont)
    {
        // A scene outside the name list shows a blank name.
        string Name(int scene) => scene >= 0 && scene < areaNames.Count ? areaNames[scene] : "";
        layer.Pin(OverlayPin.UiRight);
        // Scene 0 draws no header.
        if (state.Scene > 0)
        {
            Row(180, 34, 140, MenuListPresenter.HeaderLight, MenuListPresenter.HeaderDark, Name(state.Scene));
        }
        if (!state.Picking)
        {
            return;
        }
        // One row per visited area, the chosen one in the list's chosen colours.
        for (int k = 0; k < areasVisited.Count; k++)
        {
            bool chosen = k == state.Pick;
            Row(194, 50 + 16 * k, 126, chosen ? MenuListPresenter.ChosenLight : MenuListPresenter.BarDark,
                chosen ? MenuListPresenter.ChosenDark : MenuListPresenter.BarLight,
                Name(areasVisited[k]));
        }
        // The cursor's top is 10 pixels above row Pick's top (50 + 16·Pick).
        layer.Sprite("cursor", 31, 44, 17, 20, 180, 50 + 16 * state.Pick - 10, 17, 20);

        void Row(float x, float y, float width, Rgba32 from, Rgba32 to,
            string text)
        {
            // The two-colour bar and the name over it.
            layer.Gradient(x, y, width, 12, from, to);
            if (systemFont is not null)
            {
                systemFont.Draw(layer, "system_font", text, x + 6, y + 1);
            }
            else
            {
                layer.Text("system", text, x + 6, y + 13, 12, White);
            }
        }
    }
}
