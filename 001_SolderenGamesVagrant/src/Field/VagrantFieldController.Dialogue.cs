/*
 * Turns dialogue event commands into on-screen boxes and answers the field, event and menu host
 * callbacks. A box becomes the system message box, a polygon balloon in a shared overlay layer, or
 * a generic field rectangle. Open ids are tracked in _balloons and _rectangles, and each receipt
 * is either completed at once or left waiting. RedrawBalloons rebuilds the overlay from _balloons
 * alone, so every change to that map or to a balloon's age or shade is followed by a call to it.
 * Door entry and teleport both set _door, clear Controlled and start a subtractive screen fade.
 */
namespace Solderen.Games.Vagrant.Field;

using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalnoDex.Display;
using CalnoDex.Flow;
using CalnoDex.Host;
using CalnoDex.Imaging;
using CalnoDex.World;
using Solderen.Games.Vagrant.Battle;
using Solderen.Games.Vagrant.Runtime;
using Solderen.Games.Vagrant.Audio;

public sealed partial class VagrantFieldController : IFieldHost, IFieldEventHost, IFieldMenuHost,
    IFieldBattleHost<FieldActor>, IRoomConditionContext, IFlowPresentation<EventCommand>, IDisposable
{
    /// <summary>
    /// Dispatches on the command's subtype. Each branch decides whether the receipt completes now
    /// or is handed to a wait.
    /// </summary>
    private void PresentDialogue(in PresentationReceipt receipt, EventDialogueCommand command)
    {
        switch (command)
        {
            case DialogueOpen open:
                // The box id is removed from both tracking sets and its field dialogue "box"+id is
                // closed, so no surface keeps the id.
                if (open.Text is null)
                {
                    // An open without text closes the box.
                    _balloons.Remove(open.Box);
                    RedrawBalloons();
                    _field.CloseDialogue("box" + open.Box);
                    _rectangles.Remove(open.Box);
                    // Only an awaited receipt is completed here; an unawaited one needs nothing
                    // further.
                    if (receipt.Awaited) _events.Complete(receipt);
                    break;
                }
                DialogueBoxLayout geometry = open.Layout;
                // Anchoring happens only when the anchor name resolves to an actor. The anchored
                // position is reported to _events before the layout is fitted.
                if (geometry.Anchor is { } speakerName && ResolveActor(speakerName) is { } speaker)
                {
                    geometry = AnchorDialogueBox(geometry, speaker);
                    _events.PositionDialogueBox(open.Box, geometry.X, geometry.Y);
                }
                // Fit runs after anchoring, so the fitted geometry is the one that is drawn and
                // stored.
                geometry = open.Fit(geometry);
                // The low nibble of Flags is the header type that picks the surface.
                if ((geometry.Flags & 0x0F) == 4)
                {
                    // Header type 4 is the system message box.
                    _messageFrames = 0;
                    // Line count is (Height - 4) / 13, at least 1: Height 43 gives 3 lines, and
                    // Height 10 gives 0, raised to 1. Bits 8 to 11 of Flags are passed as the
                    // second argument.
                    _systemBox.Open(Math.Max(1, (geometry.Height - 4) / 13), (geometry.Flags >> 8) & 0x0F, true);
                    _systemBox.Text = open.Text.Text;
                }
                else
                {
                    // Header types 1, 5 and 7 are prepared-polygon renderer
                    // boxes. Any other layout falls back to the generic
                    // rectangle only; it never invents a prepared shape.
                    DialogueBalloonMesh? balloon = (geometry.Flags & 0x0F) is 1 or 5 or 7
                        ? BuildBalloonMesh(geometry) : null;
                    // BuildBalloonMesh can still return null for types 1, 5 and 7, and that also
                    // falls to the rectangle path.
                    if (balloon is not null)
                    {
                        // A repeated header/bytes write changes the live blob.
                        _field.CloseDialogue("box" + open.Box);
                        // Dropping the rectangle entry keeps each box id in at most one of the two
                        // sets.
                        _rectangles.Remove(open.Box);
                        // Age starts at 0, so the balloon grows from its smallest scale as
                        // StepBalloons advances it.
                        _balloons[open.Box] = new ActiveBalloon
                        {
                            Box = open.Box, Layout = geometry, Mesh = balloon, Text = open.Text.Text,
                            Centered = open.Centered, TopPadding = open.TopPadding(geometry.Height),
                            Age = 0, OpenFrames = balloon.OpenFrames, Shade = 1f
                        };
                        RedrawBalloons();
                    }
                    else
                    {
                        // The id leaves _balloons before the rectangle opens, so an old balloon
                        // under the same id stops drawing.
                        _balloons.Remove(open.Box);
                        RedrawBalloons();
                        _field.OpenDialogue("box" + open.Box, open.Text.Text, new(
                            new(geometry.X, geometry.Y), new(geometry.Width, geometry.Height), false, false));
                        _rectangles.Add(open.Box);
                    }
                }
                // Only an awaited open waits for input. Otherwise the receipt is left as it is
                // here.
                if (open.Awaited)
                {
                    // Buttons are cleared before the wait starts; one
                    // Circle/Cross press then completes it.
                    _events.ClearButtons(EventButtons.All);
                    _events.WaitFor(receipt, () => _events.IsButtonPressed(EventButtons.Circle | EventButtons.Cross));
                }
                break;
            case DialogueClose close:
                // Any close empties the system box text, whichever box id it names.
                _systemBox.Text = "";
                // Box ids run 0 to 7. A negative Box closes all eight, and any other value closes
                // just that id.
                for (int box = 0; box < 8; box++)
                {
                    if (close.Box < 0 || close.Box == box)
                    {
                        _balloons.Remove(box);
                        _field.CloseDialogue("box" + box);
                        _rectangles.Remove(box);
                    }
                }
                RedrawBalloons();
                if (receipt.Awaited) _events.Complete(receipt);
                break;
            // No surface changes here; only an awaited receipt is completed.
            case DialogueDuration:
                // Timed balloons only complete renderer work.
                if (receipt.Awaited) _events.Complete(receipt);
                break;
            case DialogueChoose choose:
                // When no choice can begin, the receipt completes with a null choice so the event
                // does not wait forever. Any open box can be an option, balloon or rectangle.
                if (!_session.BeginChoice(receipt, choose.Mask, choose.InitialIndex,
                    box => _balloons.ContainsKey(box) || _rectangles.Contains(box), _events.DialogueBoxY, ShowChoice))
                    _events.CompleteDialogueChoice(receipt, null);
                break;

            // Break-all clears both message surfaces immediately (as
            // DialogueClose does), stops the music when asked, and
            // acknowledges synchronously.
            case DialogueSkipped skipped:
                // Unlike DialogueClose, both sets are cleared whole, while field dialogues are
                // closed only for ids 0 to 7.
                _systemBox.Text = "";
                _balloons.Clear();
                _rectangles.Clear();
                RedrawBalloons();
                for (int box = 0; box < 8; box++)
                    _field.CloseDialogue("box" + box);
                // Music is stopped only when asked and only if it is playing.
                if (skipped.StopMusic && _driver.MusicPlaying) _driver.Stop();
                if (receipt.Awaited) _events.Complete(receipt);
                break;
            // This branch completes the receipt without checking Awaited.
            default:
                // Other dialogue commands complete at once.
                _events.Complete(receipt);
                break;
        }
    }

    /// <summary>Place a dialogue box relative to its speaker on the 320x224 plane.</summary>
    private DialogueBoxLayout AnchorDialogueBox(DialogueBoxLayout geometry, FieldActor speaker)
    {
        // Without a camera view the layout is returned unchanged.
        if (_field.GetCameraView() is not { } cam) return geometry;
        // left holds the box width and is used as the horizontal size below.
        int left = geometry.Width, height = geometry.Height;
        // Projects a point into 320-wide screen units. Depth along the forward axis is held at
        // least 0.05, so points at or behind the camera do not divide by zero or flip sides. A
        // point straight ahead maps to (160, VisibleLines / 2).
        Vector2 Project320(Vector3 retailPos)
        {
            var vector = Vector3.Transform(retailPos, FieldActor.RetailSpaceMatrix) - cam.Position;
            float depth = Vector3.Dot(vector, cam.Forward);
            if (depth < .05f) depth = .05f;
            // Tangent of half the field of view, since FovDegrees * PI / 360 is half the angle in
            // radians.
            float tangent = MathF.Tan(cam.FovDegrees * MathF.PI / 360f);
            float vertical = Vector3.Dot(vector, cam.Up) / (depth * tangent);
            // Horizontal offsets are divided by the 320 / VisibleLines aspect ratio, then -1..1 is
            // mapped onto 0..320.
            return new((Vector3.Dot(vector, cam.Right) / (depth * tangent * (320f / VisibleLines)) + 1f) * 160f,
                (1f - vertical) * VisibleLines * .5f);
        }
        // The speaker is the message dock: x is kept inside the 320px plane
        // and y inside the 224px visible plane. The box sits above a point
        // 210 units over the speaker, or below the speaker when it would
        // leave the top of the plane.
        Vector2 gaze = Project320(speaker.MapPosition + new Vector3(0f, -210f, 0f));
        // Box is centred on the projected point and sits 8 units above it. With width 100, height
        // 40 and gaze (200, 120), x = 150 and y = 72.
        float x = gaze.X - left * .5f, y = gaze.Y - height - 8f;
        // If the box would start above y = 4, it drops to 8 units below the speaker's own
        // projected point.
        if (y < 4f) y = Project320(speaker.MapPosition).Y + 8f;
        // Both axes keep a 4-unit margin. With width 100, an x of 250 is clamped to 216.
        geometry = geometry with { X = (int)Math.Clamp(x, 4f, 320f - left - 4f),
            Y = (int)Math.Clamp(y, 4f, VisibleLines - height - 4f) };
        return geometry;
    }

    /// <summary>Retail renderer box a header packet prepares for the fields pass.</summary>
    private DialogueBalloonMesh? BuildBalloonMesh(DialogueBoxLayout geometry)
    {
        // Shape index: type 5 gives 2, type 1 gives bits 8 to 11 of Flags, and type 7 gives 0.
        // Flags 0x0101 is type 1 and gives shape 1.
        int flags = geometry.Flags;
        // Match the retail native minimal boxes 4/54/56, 4/54/57 and
        // 4/54/92 using the same header third nibble (0/1/2).
        int shape = (flags & 0x0F) == 5 ? 2 : (flags & 0x0F) == 1 ? ((flags >> 8) & 0x0F) : 0;
        // The runtime shape order is the encoded third byte of 4/54/56,
        // 4/54/57, and 4/54/92.
        return FieldGeometryHelpers.BuildBalloon(
            _content.Data("dialogue_balloons")?["shapes"] is JsonArray shapes && shape < shapes.Count ? shapes[shape] as JsonObject
                : _scriptBalloons?[shape.ToString()] as JsonObject,
            flags, geometry.Width, geometry.Height, geometry.OpenFrames);
    }

    /// <summary>Advance every live box's independent open clock.</summary>
    private void StepBalloons()
    {
        // With no balloons there is nothing to redraw.
        if (_balloons.Count == 0) return;
        bool changed = false;
        foreach (var box in _balloons.Values)
            if (box.Age <= box.OpenFrames) { box.Age++; changed = true; }
        if (changed) RedrawBalloons();
    }

    /// <summary>
    /// Only balloons are re-shaded: the cursor box at 1 and other choice boxes at 0.55. Rectangles
    /// in the choice are left unchanged.
    /// </summary>
    private void ShowChoice(List<int> boxes, int cursor)
    {
        for (int i = 0; i < boxes.Count; i++)
            if (_balloons.TryGetValue(boxes[i], out var box))
                box.Shade = i == cursor ? 1f : .55f;
        RedrawBalloons();
    }

    /// <summary>
    /// Rebuilds the whole balloon layer from _balloons on each call, so nothing from an earlier
    /// frame remains.
    /// </summary>
    private void RedrawBalloons()
    {
        // Skip degenerate triangles: the area must be large against the
        // longest edge.
        static bool ValidTri(Vector2 a, Vector2 b, Vector2 c)
        {
            // area is the cross product, twice the triangle's signed area. longest is a squared
            // edge length.
            float area = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
            float longest = MathF.Max(Vector2.DistanceSquared(a, b),
                MathF.Max(Vector2.DistanceSquared(b, c), Vector2.DistanceSquared(c, a)));
            // Area is squared, so both windings pass. The check compares the squared doubled area
            // against TrapPanelPull times the longest squared edge, which makes thin slivers fail.
            return longest > 1f && area * area > TrapPanelPull * longest;
        }

        _balloonLayer.Clear();
        // An empty map clears the named layer instead of setting an empty one.
        if (_balloons.Count == 0) { _dialogueOverlay.ClearLayer("balloons"); return; }
        _balloonLayer.Pin(OverlayPin.TopLeft);
        // Every open box is composed into one shared overlay layer; each
        // box's text is drawn after its shapes.
        foreach (var box in _balloons.Values)
        {
            // Grow factor: with OpenFrames 8, Age 2 gives 0.25, Age 0 gives the floor of 0.05, and
            // OpenFrames 0 draws at full size.
            float scale = box.OpenFrames > 0
                ? Math.Clamp(box.Age / (float)box.OpenFrames, .05f, 1f) : 1f;
            Vector2 origin = new(box.Layout.X, box.Layout.Y);
            Vector2 pivot = new(box.Layout.Width * .5f, box.Layout.Height * .5f);
            Vector2[] points = new Vector2[box.Mesh.Points.Length];
            Vector2[] shadows = new Vector2[box.Mesh.Points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                // Mesh points are local to the box and scale about its centre. With pivot (50,
                // 20), point (0, 0) and scale 0.5, the result is origin + (25, 10).
                points[i] = origin + pivot + (box.Mesh.Points[i] - pivot) * scale;
                // The shadow is the same shape offset 2 units right and down.
                shadows[i] = points[i] + new Vector2(2f, 2f);
            }
            var shadowColor = new Rgba32(0x1C, 0x1C, 0x20, 0xB4);
            // Light panel fill and dark rule, both opaque. The fade shade
            // scales all three colours.
            byte light = (byte)(0xCE * box.Shade);
            // Shade darkens the colours: 0xCE * 0.55 truncates to 113.
            byte greenLight = (byte)(0xCE * box.Shade);
            byte blueLight = (byte)(0xD0 * box.Shade);
            var fill = new Rgba32(light, greenLight, blueLight, 0xFF);
            var rule = new Rgba32((byte)(0x20 * box.Shade),
                (byte)(0x20 * box.Shade), (byte)(0x24 * box.Shade), 0xFF);
            foreach (var face in box.Mesh.Faces)
            {
                // Each face is drawn as triangle 0-1-2, and for four-index faces also 1-3-2. The
                // shadow pass runs first so the fill covers it.
                if (face.Length >= 3 && ValidTri(shadows[face[0]], shadows[face[1]], shadows[face[2]]))
                    _balloonLayer.Polygon([shadows[face[0]], shadows[face[1]], shadows[face[2]]], shadowColor);
                if (face.Length >= 4 && ValidTri(shadows[face[1]], shadows[face[3]], shadows[face[2]]))
                    _balloonLayer.Polygon([shadows[face[1]], shadows[face[3]], shadows[face[2]]], shadowColor);
            }
            foreach (var face in box.Mesh.Faces)
            {
                if (face.Length >= 3 && ValidTri(points[face[0]], points[face[1]], points[face[2]]))
                    _balloonLayer.Polygon([points[face[0]], points[face[1]], points[face[2]]], fill);
                if (face.Length >= 4 && ValidTri(points[face[1]], points[face[3]], points[face[2]]))
                    _balloonLayer.Polygon([points[face[1]], points[face[3]], points[face[2]]], fill);
            }
            // The outline pass follows both polygon passes.
            var outlines = new[] { rule, rule };
            // Edges with an index past the point array are skipped.
            foreach (var (a, b) in box.Mesh.Edges)
                if (a < points.Length && b < points.Length)
                    _balloonLayer.Polyline([points[a], points[b]], outlines);

            // Text appears only once scale reaches 0.85. With OpenFrames 20 that is from Age 17
            // on.
            if (scale < .85f || box.Text.Length == 0) continue;
            var shade = new Vector4(box.Shade, box.Shade, box.Shade, 1f);
            var systemColor = new Rgba32(
                (byte)(24 * box.Shade), (byte)(20 * box.Shade), (byte)(16 * box.Shade), 0xFF);
            // Empty lines are skipped but still count in i, so later lines keep their 13-unit
            // step.
            string[] lines = box.Text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Length == 0) continue;
                if (_dialogueFont is not null)
                {
                    // Centred lines use the measured width, floored, with at least 5 units of left
                    // inset.
                    float x = box.Centered ? origin.X
                        + Math.Max(5f, MathF.Floor((box.Layout.Width - _dialogueFont.Measure(line)) * .5f))
                        : origin.X + 6f;
                    float y = origin.Y + box.TopPadding + i * 13;
                    _dialogueFont.Draw(_balloonLayer, "dialogue_font", line, x, y, shade);
                }
                else
                {
                    // Host art absent: the readable fallback rendering for
                    // the same packets.
                    float x = box.Centered
                        ? origin.X + Math.Max(5f, (box.Layout.Width - line.Length * 6f) * .5f)
                        : origin.X + 6f;
                    // The fallback sets y 11 units lower per line and estimates 6 units per
                    // character. A 10-character line in a 100-wide box starts 20 units in.
                    float y = origin.Y + box.TopPadding + (i + 1) * 13 - 2;
                    _balloonLayer.Text("system", line, x, y, 12f, systemColor);
                }
            }
        }
        // The layer is published once, after all boxes are composed.
        _dialogueOverlay.SetLayer("balloons", _balloonLayer);
    }

    void IFlowPresentation<EventCommand>.Cancel(in PresentationReceipt receipt)
    {
        // A null result means no choice was active for this receipt, so nothing is re-shaded.
        var boxes = _session.CancelChoice(receipt);
        // Every balloon returns to full tone once the choice is over.
        if (boxes is not null)
        {
            foreach (int id in boxes)
                if (_balloons.TryGetValue(id, out var box)) box.Shade = 1f;
            RedrawBalloons();
        }
    }

    void IFieldHost.CheckConditions(int kind)
    {
        // No condition is checked while a main event runs. The evaluator gets this controller as
        // its room context.
        if (_events.MainActive) return;
        string? script = _conditions.Evaluate(Zone, Map, kind, this);
        if (script is not null) StartEvent(script);
    }

    /// <summary>
    /// Levels 0 and 1 are ground, and platform index n reports as level n + 2. No player or no
    /// platform gives 0.
    /// </summary>
    int IFieldHost.PlatformLevelUnderPlayer() { int level = Player is { } player ? _mechanics.PlatformUnder(player.MapPosition) : -1; return level < 0 ? 0 : level + 2; }
    /// <summary>
    /// Inverse of the level mapping: below 2 reads the collision tile, otherwise platform level -
    /// 2. An index past the platform list gives 0.
    /// </summary>
    long IFieldHost.TileAttributes(int x, int z, int level) => level < 2 ? _collision.TileAttributes(x, z) : level - 2 < _mechanics.Platforms.Count ? _mechanics.Platforms[level - 2].Attributes : 0;

    void IFieldHost.StepOnTrap((int X, int Z) tile)
    {
        // Passes the cleared-trap state and whether Ashley exists. A null step means nothing
        // happens.
        if (_traps.StepOn(tile.X, tile.Z, TrapsCleared, Battle?.Ashley is not null) is not { } step)
            return;
        if (step.IsSavePoint)
        {
            // A save point only records its location and runs no trap action.
            SavePoint = step.SavePointLocation;
            return;
        }
        // The action is looked up by trap type as text. A missing or empty entry does nothing.
        if ((_content.Data("trap_actions")?[step.TrapType.ToString()] as JsonObject) is not { Count: > 0 } action)
            return;
        ((IFieldBattleHost<FieldActor>)this).Announce(22 + (action["kind"]?.GetValue<int>() ?? 0), action["name"]?.GetValue<string>() ?? "");
        // Room trap level defaults to 0 when the room or key is absent.
        Battle?.Trap(step.TrapActionId, action["visual"]?.GetValue<int>() ?? 0, RoomDocument?["trap_level"]?.GetValue<int>() ?? 0);
    }

    void IFieldHost.EnterDoor((int X, int Z) tile, int level)
    {
        // The door is matched against tile, level and event flags. With no match, control and fade
        // are untouched.
        if (FieldSession.FindDoor(RoomDocument, tile, level, _events.Flags) is not { } door)
            return;
        _door = door;
        Controlled = false;
        // Door entry proper waits on _door while the screen fades out from 0.
        _field.SetScreenFade(ScreenFadeMode.Subtract, 0f, 4f / 255f);
    }

    // Only a platform deck or a crate top holds the player over a pit: FloorAt answers 32 on every
    // pit tile, so it would always find support there.
    bool IFieldHost.HasFloorSupportUnderPlayer()
        => Player is { } player && (_mechanics.PlatformTop(player.MapPosition) ?? _crates.CrateTop(player.MapPosition)) is not null;

    void IFieldHost.FallInPit()
    {
        // Needs both a battle Ashley and a player actor.
        if (Battle?.Ashley is not { } ashley || Player is not { } player) return;
        // Damage is min(20, Hp), so Hp 12 takes exactly 12 and leaves Ashley dead, ending the
        // method.
        Battle.Strike(ashley, Math.Min(20, ashley.Hp), true, true);
        if (ashley.Dead) return;
        // Arrival platform uses the same level numbering as PlatformLevelUnderPlayer, so values of
        // 2 and up name a platform index.
        if (_arrival.Platform >= 2 && _arrival.Platform - 2 < _mechanics.Platforms.Count)
        {
            var platform = _mechanics.Platforms[_arrival.Platform - 2];
            player.MapPosition = platform.Position + new Vector3(0, platform.Top + RoomMechanics.PlatformDip[platform.Dip], 0);
        }
        else
        {
            // Tile centre in map units: Marker 3 gives x = 3 * 128 + 64 = 448. Height comes from
            // FloorAt, or 0 when it has none.
            var pos = new Vector3(_arrival.Marker * 128 + 64, 0,
                _arrival.Mode * 128 + 64);
            pos.Y = FloorAt(pos) ?? 0; player.MapPosition = pos;
        }
        player.Facing = _arrival.Facing;
    }

    FieldContent IFieldMenuHost.Content => _content;
    FieldInventory IFieldMenuHost.Inventory => Inventory;
    int[] IFieldMenuHost.Flags => _events.Flags;
    int[] IFieldMenuHost.ArtKills => Record.ArtKills;
    int IFieldMenuHost.AbilityPoints => Record.AbilityPoints;
    int IFieldMenuHost.AbilitiesReclaimed => Record.AbilitiesReclaimed;
    long IFieldMenuHost.PlayFrames => PlayFrames;
    /// <summary>
    /// -1 when there is no room document or no scene value.
    /// </summary>
    int IFieldMenuHost.RoomScene => RoomDocument?["scene"]?.GetValue<int>() ?? -1;
    int IFieldMenuHost.Zone => Zone;
    int IFieldMenuHost.Map => Map;
    int IFieldMenuHost.EnteredMarker => EnteredMarker;
    float IFieldMenuHost.CameraYaw => Gameplay.Yaw;
    int IFieldMenuHost.SavePoint => SavePoint;
    int IFieldMenuHost.ContainerLocation => ContainerLocation;
    int IFieldMenuHost.WorkshopKind => WorkshopKind;
    bool IFieldMenuHost.Workshop => Workshop;
    bool IFieldMenuHost.BattleDrawn => Battle?.Drawn == true;
    BattleFighter? IFieldMenuHost.Ashley => Battle?.Ashley;
    IReadOnlyList<BattleFighter> IFieldMenuHost.StatusFighters()
        => Battle?.Combatants.Values.Where(c => c == Battle.Ashley || (c.Hostile && !c.Dead && c.Actor.Visible)).Cast<BattleFighter>().ToList() ?? [];
    /// <summary>
    /// Battle slots win while a battle exists; otherwise the inventory's button sets are used.
    /// </summary>
    int[] IFieldMenuHost.ChainSlots => Battle?.ChainSlots ?? Inventory.ChainButtons;
    int[] IFieldMenuHost.DefenseSlots => Battle?.DefenseSlots ?? Inventory.DefenseButtons;

    bool IFieldMenuHost.IsActionPressed(string action) => _host.IsActionPressed(action);
    bool IFieldMenuHost.SettingsVisible => _host.SettingsOpen;
    void IFieldMenuHost.OpenSettings()
    {
        // Toggles read and write Options through the two lambdas. A null list from the builder
        // makes ConvertAll skip, and null is passed on.
        var options = FieldSession.BuildOptionsMenuToggles(_content, () => Options, value => Options = value)
            // The strings run name, description, then each choice with its help (set bit first), as the Godot settings read them.
            ?.ConvertAll(t => new PortableToggleOption(t.Label, t.Off, t.OnName, t.On, t.State, t.OffName, t.Checked, t.Set));
        _host.OpenSettings(options!);
    }

    bool IFieldMenuHost.CardsOpen => _menuCards.Open;
    void IFieldMenuHost.OpenCardsLoad(bool fadeOut) => _menuCards.OpenLoad(fadeOut);
    void IFieldMenuHost.OpenCardsSave(int location, bool access) => _menuCards.OpenSave(location, access);
    int IFieldMenuHost.StepCards(Func<string, bool> pressed) => _menuCards.Step(pressed);

    void IFieldMenuHost.AfterCardLoaded(bool loaded)
    {
        // Resume runs only when the load succeeded and produced data; a load that ends without a
        // game (cancelled after game over) returns to the title.
        if (loaded && _menuCards.Loaded is not null) Resume(_menuCards.Loaded);
        else _onReturnToTitle?.Invoke();
    }

    void IFieldMenuHost.CoverHud(bool hidden, bool window, bool banner) => Battle?.CoverHud(hidden, window, banner);

    void IFieldMenuHost.DimField(float alpha)
    {
        _dimLayer.Clear();
        // Near-zero alpha removes the dim layer and resets _dimAlpha.
        if (alpha <= 0.001f) { _dimAlpha = 0; _menuOverlay.ClearLayer("dim"); return; }
        _dimAlpha = alpha;
        _dimLayer.Pin(OverlayPin.Stretch);
        // A full-plane black rectangle; alpha 0.5 gives byte 127, since 127.5 truncates.
        _dimLayer.Rect(0, 0, 320, VisibleLines,
            new(0, 0, 0, (byte)Math.Clamp(alpha * 255f, 0f, 255f)));
        _menuOverlay.SetLayer("dim", _dimLayer);
    }

    void IFieldMenuHost.MenuSound(int id) => MenuSound(id);

    string IFieldMenuHost.SystemBoxText { get => _systemBox.Text; set => _systemBox.Text = value; }
    void IFieldMenuHost.OpenSystemBox(int lines, int header, bool centred) => _systemBox.Open(lines, header, centred);
    void IFieldMenuHost.Message(string text, int header, int lines, int frames, bool centred)
    {
        _systemBox.Open(lines, header, centred);
        _systemBox.Text = text;
        // The frame count goes into _messageFrames, which the type-4 dialogue path resets to 0.
        _messageFrames = frames;
    }
    // The menu's announcements (a spell learned, an item used) read the same announcement table
    // as the battle's.
    void IFieldMenuHost.Announce(int index, string arg) => ((IFieldBattleHost<FieldActor>)this).Announce(index, arg);
    string? IFieldMenuHost.ItemName(int id) => FieldInventory.ItemName(_content, id);
    /// <summary>
    /// Names starting "character_" or "weapon_" are checked as models. Any other name counts if it
    /// exists as data or as an image.
    /// </summary>
    private bool HasAsset(string name) =>
        (name.StartsWith("character_", StringComparison.Ordinal) || name.StartsWith("weapon_", StringComparison.Ordinal))
            ? _content.HasModel(name) : _content.Data(name) is not null || _content.Image(name) is not null;
    bool IFieldMenuHost.HasAsset(string name) => HasAsset(name);
    bool IFieldMenuHost.TeleportAvailable => FieldInventory.TeleportAvailable(_events.Flags, SavePoint);
    List<int> IFieldMenuHost.TeleportChoices => FieldInventory.TeleportChoices(_events.Flags);
    bool IFieldMenuHost.CanTeleport(int destination)
        => FieldInventory.CanTeleport(_events.Flags, SavePoint, destination, Battle?.Ashley, FieldInventory.TeleportCost(_content, Zone, Map, destination));
    int IFieldMenuHost.TeleportCost(int destination) => FieldInventory.TeleportCost(_content, Zone, Map, destination);

    // Spend the teleport cost, take the destination as the pending door,
    // release control and fade the screen out.
    bool IFieldMenuHost.Teleport(int destination)
    {
        // Refused without control, without Ashley or for a destination CanTeleport refuses (locked,
        // silenced, too little MP); nothing is spent then.
        if (!Controlled || !((IFieldMenuHost)this).CanTeleport(destination) || Battle?.Ashley is not { } ashley) return false;
        // MP is spent only after every check has passed.
        ashley.Mp -= FieldInventory.TeleportCost(_content, Zone, Map, destination);
        // The pending door is built from the destination and Ashley's current facing. The fade
        // then hands over to door handling as in EnterDoor.
        _door = FieldSession.TeleportDoor(_content, destination, ashley.Actor.Facing);
        Controlled = false;
        _field.SetScreenFade(ScreenFadeMode.Subtract, 0f, 4f / 255f);
        return true;
    }

    string? IFieldMenuHost.Cast(int spell, Action onCast)
    {
        // The player actor is bound as ashley here, while Battle.Ashley is passed to the field
        // spell separately.
        if (Battle is null || _control is null || Player is not { } ashley) return "Not now.";
        // A field spell is tried first, and its non-null reason is returned as is. A null reason
        // falls through to Battle.Cast.
        string? fieldReason = FieldSession.TryFieldSpell(_content, spell, Battle.Ashley,
            i => FieldSession.RetailMessage(_content, i), visual =>
        {
            foreach (var (col, row) in _traps.RevealTargets(TrapsCleared))
            {
                // Reveal targets are used directly as x and z. Height comes from FloorAt, or 0.
                var point = new Vector3(col, 0f, row);
                point.Y = FloorAt(point) ?? 0;
                if (SpawnEffect(visual, ashley, null, point: point) is { } shown)
                    Battle.HideHudFor(shown);
            }
        }, _mechanics.PlatformPoints,
        (visual, point) =>
        {
            // Both interfaces stay hidden while the effect is shown.
            if (SpawnEffect(visual, ashley, null, point: point) is { } shown)
                Battle.HideHudFor(shown);
        },
        cost => Unseal(ashley, cost), onCast);
        return fieldReason ?? Battle.Cast(spell, _control, onCast);
    }
}
