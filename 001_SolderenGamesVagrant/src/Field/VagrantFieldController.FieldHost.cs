using System.Numerics;
using System.Text.Json.Nodes;
using Solderen.Games.Vagrant.Audio;
using Solderen.Games.Vagrant.Battle;
using Solderen.Games.Vagrant.Runtime;
using CalnoDex.Flow;
using CalnoDex.Host;
using CalnoDex.World;

namespace Solderen.Games.Vagrant.Field;

public sealed partial class VagrantFieldController : IFieldHost, IFieldEventHost, IFieldMenuHost, IFieldBattleHost<FieldActor>, IRoomConditionContext, IFlowPresentation<EventCommand>, IDisposable
{
    private void ShowRoomGroups()
    {
        if (_field.GetCameraView() is not { } camera) return;
        // The octant is taken in retail space, so the camera forward is brought back through the
        // inverse matrix first.
        var forward = Vector3.TransformNormal(camera.Forward, FieldActor.InverseRetailSpaceMatrix);
        int direction = ViewOctant(forward);
        // The group table is built from the room document only while it is null, and is then
        // reused on every call.
        if (_roomGroups is null && RoomDocument?["room_groups"] is JsonArray roomGroups)
        {
            // The model name is the group's index as a string. A missing `first_person` means
            // false, and a missing `mask` means 255, so the group is visible from all eight
            // octants.
            _roomGroups = new (string Model, bool FirstPerson, int Mask)[roomGroups.Count];
            for (int i = 0; i < roomGroups.Count; i++)
                _roomGroups[i] = (i.ToString(), roomGroups[i]?["first_person"]?.GetValue<bool>() ?? false,
                    roomGroups[i]?["mask"]?.GetValue<int>() ?? 255);
        }
        if (_roomGroups is null) return;
        for (int i = 0; i < _roomGroups.Length; i++)
        {
            var (model, firstPerson, mask) = _roomGroups[i];
            if (_field.HasActor(model))
                _field.SetActorVisible(model, RoomGroupShown(_hiddenGroups.Contains(i), _hideFirstPerson, firstPerson, _cutaway, mask, direction));
        }
    }

    // Rounds the view heading to one of eight octants. C# `%` keeps the sign, so the `+ 8`
    // folds negatives back into 0..7. Forward (0,0,-1) gives 0, (1,0,0) gives 2, (0,0,1) gives
    // 4, and (-1,0,0) gives -2, which becomes 6.
    /// <summary>The view heading's octant, 0..7, from a retail-space forward; the Godot field uses it too.</summary>
    internal static int ViewOctant(Vector3 forward)
        => ((int)MathF.Round(MathF.Atan2(forward.X, -forward.Z) / (MathF.PI / 4f)) % 8 + 8) % 8;

    // A group shows unless it is listed as hidden, or it is first-person while
    // first-person groups are hidden, or cutaway is on and its mask lacks the current
    // octant's bit. The Godot field shows its room groups by this rule too.
    internal static bool RoomGroupShown(bool hidden, bool hideFirstPerson, bool firstPerson, bool cutaway, int mask, int direction)
        => !hidden && !(hideFirstPerson & firstPerson) && (!cutaway || (mask & (1 << direction)) != 0);

    private void StepMessage()
    {
        // Zero means no timer is running. The box clears on the frame the count reaches zero, so
        // 90 clears it on the 90th step.
        if (_messageFrames > 0 && --_messageFrames == 0) _systemBox.Text = ""; // delay_msg: close after `mset` frames
    }

    /// <summary>Menu click pip: the engine pass-through loaded resident tr_se.snd at boot (VOICE.md).</summary>
    public void MenuSound(int id) => _driver.PlayResident(id, 1, 128, 127);

    public float? FloorAt(Vector3 point) => _collision.FloorAt(point, _mechanics.PlatformTop, _crates.CrateTop);
    public float FloorHeight(Vector3 point) => _collision.FloorHeight(point, _mechanics.PlatformTop, _crates.CrateTop);
    public bool Stairs(Vector3 point) => _collision.Stairs(point);

    /// <summary>
    /// Null or fewer than three elements gives Vector3.Zero. Null elements read as 0.
    /// </summary>
    private static Vector3 ReadVec3(JsonArray a) => a is not { Count: >= 3 } ? Vector3.Zero :
        new(a[0]?.GetValue<float>() ?? 0, a[1]?.GetValue<float>() ?? 0, a[2]?.GetValue<float>() ?? 0);
    private static Vector3[] ReadVec3Array(JsonArray a)
    {
        if (a is null) return [];
        // A flat list of triples. A leftover tail is dropped, so 7 numbers give 2 vectors.
        var r = new Vector3[a.Count / 3];
        for (int i = 0; i < r.Length; i++)
            r[i] = new(a[i * 3]?.GetValue<float>() ?? 0, a[i * 3 + 1]?.GetValue<float>() ?? 0, a[i * 3 + 2]?.GetValue<float>() ?? 0);
        return r;
    }
    private static Vector2[] ReadVec2Array(JsonArray a)
    {
        if (a is null) return [];
        var r = new Vector2[a.Count / 2];
        for (int i = 0; i < r.Length; i++) r[i] = new(a[i * 2]?.GetValue<float>() ?? 0, a[i * 2 + 1]?.GetValue<float>() ?? 0);
        return r;
    }
    private static Vector4[] ReadVec4Array(JsonArray a, float gain = 1)
    {
        if (a is null) return [];
        // Gain scales only x, y and z. A missing w defaults to 1 and is never scaled.
        var r = new Vector4[a.Count / 4];
        for (int i = 0; i < r.Length; i++) r[i] = new((a[i * 4]?.GetValue<float>() ?? 0) * gain,
            (a[i * 4 + 1]?.GetValue<float>() ?? 0) * gain, (a[i * 4 + 2]?.GetValue<float>() ?? 0) * gain,
            a[i * 4 + 3]?.GetValue<float>() ?? 1);
        return r;
    }
    private static float[] ReadFloatArray(JsonArray a)
    {
        if (a is null) return [];
        var r = new float[a.Count];
        for (int i = 0; i < r.Length; i++) r[i] = a[i]?.GetValue<float>() ?? 0;
        return r;
    }
    private static int[] ReadIntArray(JsonArray a)
    {
        if (a is null) return [];
        var r = new int[a.Count];
        for (int i = 0; i < r.Length; i++) r[i] = a[i]?.GetValue<int>() ?? 0;
        return r;
    }

    bool IFieldHost.Controlled { get => Controlled; set => Controlled = value; }
    /// <summary>
    /// Settled means events are loaded, nothing is running or queued, and no door is in progress.
    /// </summary>
    bool IFieldHost.Settled => _events.Loaded && !_events.MainActive && !_events.ChainPending && !_events.TransitionPending && _door is null;
    bool IFieldHost.HasPlayer => Player is not null;
    bool IFieldHost.HasControl => _control is not null;
    bool IFieldHost.PlayerBusy => _control?.Busy ?? false;
    bool IFieldHost.CarryingCrate => _crates.Carrying;
    bool IFieldHost.DoorActive => _door is not null;
    bool IFieldHost.LidWaiting => _afterLid is not null;
    bool IFieldHost.MenuOpen => _menu.Open;
    bool IFieldHost.EventChainPending => _events.ChainPending;
    bool IFieldHost.GameplayCameraInEvent => _events.GameplayCameraInEvent;
    bool IFieldHost.BattleBusy => Battle?.Busy ?? false;
    bool IFieldHost.BattleDrawn => Battle?.Drawn ?? false;
    bool IFieldHost.BattleGameOver => Battle?.GameOver ?? false;
    bool IFieldHost.HasGameOverEvent => _content.Data("event_evt0000") is not null;
    bool IFieldHost.HasBattle => Battle is not null;
    BattleFighter IFieldHost.Ashley => Battle?.Ashley;
    Vector3 IFieldHost.PlayerPosition => Player?.MapPosition ?? Vector3.Zero;
    bool IFieldHost.OddFrame => _oddFrame;
    (int X, int Z) IFieldHost.LastTile { get => _tile; set => _tile = value; }
    int IFieldHost.SavePoint { set => SavePoint = value; }
    void IFieldHost.StepDoor()
    {
        if (_door is null) return;
        // A walk-in door keeps stepping the player along its facing on every frame until the fade
        // reaches black.
        if (_door["walk_in"]?.GetValue<bool>() == true && _control is not null && Player is { } ashley)
            _control.Step(ashley.Facing, true, false); // automove_a0 (BTLMAP3.md §3.3)
        if (_field.ScreenFadeLevel < 1f) return; // roomout opens it; wait for black
        var room = FieldSession.FindAreaRoom(_content, RoomDocument, Zone, Map, Zone, Map); // prev: current
        var (zone, map, x, z, facing, exitFacing, half, _, marker) = FieldSession.ResolveDoor(_door, Zone, room);
        // `_door` is cleared before the room loads, so DoorActive is already false and this door
        // never resolves twice.
        _door = null;
        _arrival = (x, z, facing, exitFacing); // roomin faces it in, walks along it, breaks 30 frames short, faces out
        _arrivalHalf = half;
        LoadRoom(zone, map, false, false, false);
        EnteredMarker = marker;
        // A room with no event handed control over inside LoadRoom, before the marker was known.
        if (Controlled) _minimap.SetRooms(RoomDocument?["minimap"] as JsonArray, Inventory.Visited, f => _events.Flags[f] != 0, EnteredMarker);
        // Opens the fade at 4/255 per frame, so going from 1 to 0 takes 64 frames.
        _field.SetScreenFade(ScreenFadeMode.Subtract, 1f, -4f / 255f); // roomin
    }
    void IFieldHost.OpenGameOverLoad()
    {
        _field.ClearScreenPictures();
        _menu.OpenLoad();
    }
    void IFieldHost.EnterPlayerControl()
    {
        if (Player is not { } player) return;
        // The room is added to Visited before the minimap reads it, so the current room shows as
        // visited.
        if (!_unmapped) Inventory.Visited.Add((Zone, Map));
        // Camera points and the camera anchor belong to the previous event's own camera speeches;
        // the player takes control with neither left over.
        _field.StopCameraPoints();
        _field.SetCameraAnchor("");
        _minimap.SetRooms(RoomDocument?["minimap"] as JsonArray, Inventory.Visited, f => _events.Flags[f] != 0, EnteredMarker);
        // retail menu_reset (loc 467b88): NAMENOR + body 6 + mode 0 on the player, set_plct 00011,
        // weapon out only if awake. NAMENOR trales follow the reset jump; PY's costume set is the
        // engine change_costume_set value (smoothed, saved across rooms).
        player.Visible = true;
        // Every actor's weapon state is reset before a fresh FieldPlayer takes over.
        foreach (var actor in Actors.Values) actor.WeaponOut = null;
        // A battle sphere left open when the event began is closed before the player moves again.
        Battle?.EndSphere();
        _control = new FieldPlayer(player, FloorAt, Stairs)
        {
            // BTLMAP3.md §4: the sword set from the frame the battle draws it, and base- up- down-sword
            // whenever the party's standing (the controller's filter). FieldPlayer.WallBlocked mirrors
            // the retail fall-through checks for the pill seed.
            Set = Battle is { Drawn: true, Ashley: { } ashley } ? ashley.BattleSet : "base",
            Crowded = Battle is null ? null : Battle.Crowded,
            Ceiling = _collision.CeilingAt,
        };
        Gameplay.Place(player.MapPosition); // spawn_check_center (app_ph/move2.c @ 0x90032CCC): climb immediately
        // Event data is dropped only when nothing is running or queued. Otherwise a pending chain
        // would lose its script.
        if (!_events.MainActive && !_events.ChainPending && !_events.TransitionPending) _events.Unload();
        // Control is handed over last, after the camera, minimap and player are set up.
        Controlled = true;
    }

    // FLOW.md: the engine fire-gate owns the map highLightID and whether any menu is open.
    bool IFieldHost.StepMenu(Func<string, bool> pressed) => _menu.Step(pressed);

    void IFieldHost.FreezeActors(bool frozen)
    {
        // Speed 0 freezes every actor and 1 resumes it.
        foreach (var actor in Actors.Keys) _field.SetActorAnimationSpeed(actor, frozen ? 0 : 1);
    }
    void IFieldHost.OpenMenu() => _menu.Show(true);
    void IFieldHost.StepGameplayCameraInEvent()
    {
        if (Player is not { } ashley) return;
        Gameplay.Step(ashley.MapPosition, 0, false);
        // One view for event and controller alike: the display camera is put on the gameplay
        // camera each frame (as the Godot field snaps it), in the renderer's space.
        _field.CameraEye = Vector3.Transform(Gameplay.Eye, FieldActor.RetailSpaceMatrix);
        _field.CameraTarget = Vector3.Transform(Gameplay.LookAt, FieldActor.RetailSpaceMatrix);
    }

    void IFieldHost.StepMessage() => StepMessage();
    void IFieldHost.StepAfterLid()
    {
        // Waits for the lid animation to finish. `_afterLid` is cleared before `then` runs, so a
        // callback that arms another lid is not overwritten.
        if (_afterLid is not (var lid, var then) || _mechanics.IsAnimationRunning(lid, -1)) return; // lid still shutting
        _afterLid = null;
        then();
    }
    void IFieldHost.OfferDrops()
    {
        // Drops are offered only with no menu open and a battle present and idle.
        if (_dropped.Count == 0 || _menu.Open || Battle is not { Busy: false }) return;
        // arms c0060014 (BTLMAP3.md §2: "cleared by 9004b604 before this * block runs") —
        // the notice only fires when a live battle was actually released its ashley_standby
        _menuChest = FieldInventory.CollectDrops(_dropped); // sends 20/21 merge + 1C/1D expand (loc 5A8BF0/2234)
        foreach (var actor in Actors.Keys) _field.SetActorAnimationSpeed(actor, 0); // the chest screen is a frame freeze (SCRIPT.md $09)
        _menu.OpenChest();
    }
    void IFieldHost.CheckReclaim() // `chkEneNum3` (sub8_8000a800) deferred — VAGRANT.EXE (loc 466f58, BTLMAP3.md §5)
    {
        // The one-shot flag clears only once the gates pass, so the check retries each frame until
        // then.
        if (!_reclaimCheck || _menu.Open || Battle is not { Busy: false } || !Controlled) return;
        _reclaimCheck = false;
        // retail sweeps the whole arts map; the controller only ever holds the current one
        int category = Battle.Ashley?.Category ?? 0;
        // SAVE.md §6.1: thr = gp+0x678 = the Break Arts01 table's first record (DATA01.md §12.2) bumped by
        // the same 4/18/40-at-kills-1/5/9 setter as lv and str; retail compares n against that 8-byte bump
        // only in four contiguous categories — a guard or undescribed category is "level too low"
        // A negative result means nothing is due.
        int due = Record.ArtDue(category, Inventory.Arts, ArtThreshold);
        // SAVE.md §6.2, AND rule: all four counters AND the art afresh holds Rose's 0x01478000 or Shane's
        // 0x00180000 — both decided at initialize and never released, even after a later leave; one way
        // out, the advance clearing the art word before the re-walk
        var needs = ReadIntArray(_content.Data("battle_abilities")?["requirements"] as JsonArray);
        // An empty requirement list never makes an ability due.
        bool ability = needs.Length != 0 && Record.AbilityDue(needs);
        if (due >= 0 | ability) _menu.OpenReclaim(due, ability);
    }

    /// <summary>The kills a category's next art needs. A missing table, or a category or rank
    /// outside it, yields int.MaxValue, which no count can reach.</summary>
    private int ArtThreshold(int cat, int rank)
        => _content.Data("spells")?["art_kills"] is JsonArray thresholds && cat >= 0 && cat < thresholds.Count
            && thresholds[cat] is JsonArray arr && rank >= 0 && rank < arr.Count ? arr[rank]?.GetValue<int>() ?? int.MaxValue : int.MaxValue;

    /// <summary>Field mode only: retail's originally-compiled L2 gate (loc 46806C) — a battle whose
    /// hook is open and its countdown at a real value, a punch settled (gp+982, set at 0F2ED5C0),
    /// and the field player on the ground. Menu mode's own gate (shortcutMenuest) shows no radial
    /// on press at all; the stick and R2 are polled even on the frozen path (loc 466F04).</summary>
    bool IFieldHost.StepShortcuts()
    {
        // L2 aims only with the HUD up, look-around off, a battle present that is neither busy nor
        // paused, and the player idle.
        bool aiming = _host.IsActionPressed("ps_l2") && HudShown && !_lookAround
            && Battle is { Busy: false, Paused: false } && _control is { Busy: false };
        return _session.StepShortcuts(aiming, _menu.ShortcutName, _menu.ShortcutUsable,
            () => _control.Halt(), frozen =>
            {
                foreach (var actor in Actors.Keys) _field.SetActorAnimationSpeed(actor, frozen ? 0 : 1);
            },
            ((IFieldMenuHost)this).DimField, (names, usable, frame) => Battle?.Hud?.Shortcuts(names, usable, frame),
            MenuSound, i => _menu.OpenShortcut(i));
    }

    void IFieldHost.SetLookAround(bool on)
    {
        _lookAround = on;
        // Look-around also hides the first-person room groups that ShowRoomGroups checks.
        _hideFirstPerson = on; // the hide group leaves; look-around parks the party in third person
    }

    Vector2 IFieldHost.ReadStick() => new(_host.GetAxis("ps_left", "ps_right"), _host.GetAxis("ps_up", "ps_down"));
    bool IFieldHost.ReadWalkHeld() => _host.IsActionPressed("ps_r2");
    /// <summary>
    /// L1 gives +1 and R1 gives -1. Holding both cancels to 0.
    /// </summary>
    int IFieldHost.ReadCameraTurn() => (_host.IsActionPressed("ps_l1") ? 1 : 0) - (_host.IsActionPressed("ps_r1") ? 1 : 0);
    void IFieldHost.HaltPlayer() => _control?.Halt();
    private static (int X, int Z, int Dir) Front(FieldActor ashley)
    {
        var p = ashley.MapPosition;
        // Facing runs over 4096 units. Adding 512 centres each quarter on its axis, and the double
        // modulo handles negatives. For example, 3800 gives 216 and so direction 0, 600 gives
        // direction 1, and -100 gives direction 0.
        int dir = (int)MathF.Floor(((ashley.Facing + 512f) % 4096f + 4096f) % 4096f / 1024f) & 3; // 512-offset rounding (LOCK.md §2.1)
        // Tiles are 128 units. Direction 0 steps -Z, 1 steps -X, 2 steps +Z and 3 steps +X. For
        // example, X = 300 with direction 3 gives tile 3.
        int x = (int)MathF.Floor(p.X / 128) + (dir == 1 ? -1 : dir == 3 ? 1 : 0);
        int z = (int)MathF.Floor(p.Z / 128) + (dir == 0 ? -1 : dir == 2 ? 1 : 0);
        return (x, z, dir);
    }

    /// <summary>Map types 3/4/5 talk trigger (SCRIPT.md §5.3, confirmed retail loc 467a58): the L1-gated
    /// radial search; the ball itself opens later from sub8_80011b08's partition-2 request/answer
    /// rendezvous with the event (the answer release waits for the trigger script's
    /// mes acknowledge, never for the ball), honoring the party's standing gate (gp+433).</summary>
    void IFieldHost.Interact()
    {
        // retail ps_l1_func (loc 467a70): gp+0xb20 qualifier, the facing actor's then the player's
        // (+4 for A), with the special-PC override and its enabling gate; one Dvar event open at
        // a time — the first candidate whose Dvar flag is set wins (BTLMAP2.md §6)
        if (Player is not { } ashley) return;
        var pos = ashley.MapPosition;
        var (x, z, dir) = Front(ashley);
        // facing hub (LOCK.md §2.2): the nearest looking-at character, then the player (+4 for A)
        if (FieldSession.FindInteractableActor(ashley, pos, ashley.Facing, Actors.Values,
                a => a.Flags, a => a.MapPosition, ashley.FacingToward) is { } actor)
        {
            if (_conditions.Evaluate(Zone, Map, 4, this, speakers: (ashley.Id, actor.Id)) is { } c) StartEvent(c);
            // The search stops if the actor's event took control or queued a chain. Otherwise the
            // tile ahead is tried next.
            if (!Controlled || _events.ChainPending) return;
        }
        if (_conditions.Evaluate(Zone, Map, 4, this, (x, z)) is { } h) StartEvent(h);
        if (!Controlled || _events.ChainPending) return;
        // Moving a crate uses up the interaction.
        if (MoveCrate(ashley, x, z)) return;
        // locks (KEYS.md): the searched walls, then the container under the facing point
        if (RoomDocument?["locks"] is JsonArray locks)
            foreach (var node in locks)
            {
                if (node is not JsonObject lk || lk["opened"]?.GetValue<bool>() == true) continue;
                if (lk["tile"] is not JsonArray a || a.Count < 2) continue;
                int tx = a[0]?.GetValue<int>() ?? -1, tz = a[1]?.GetValue<int>() ?? -1;
                int kind = lk["kind"]?.GetValue<int>() ?? 0;
                var second = FieldSession.LockSecondTile(tx, tz, kind);
                // A lock matches on its own tile or its second tile.
                if ((tx != x || tz != z) && (second.X != x || second.Z != z)) continue;
                if (!FieldSession.TryUnlock(lk["lock"]?.GetValue<int>() ?? 0, lk["key"]?.GetValue<int>() ?? 0, true,
                    Inventory, Flag, _events.SetFlag,
                    k => FieldInventory.ItemName(_content, k),
                    (i, names) => FieldSession.RetailMessage(_content, i, names), out var text))
                {
                    // A failed unlock shows its text for 90 frames, plays sound 4 and ends the
                    // search.
                    if (text.Length > 0) { _systemBox.Open(4, 0, centred: true); _systemBox.Text = text; _messageFrames = 90; }
                    MenuSound(4);
                    return;
                }
                if (text.Length > 0) { _systemBox.Open(4, 0, centred: true); _systemBox.Text = text; _messageFrames = 90; }
                // Writing back into the room document makes later searches skip this lock.
                lk["lock"] = 0; lk["opened"] = true;
                if (lk["object"]?.GetValue<int>() is { } animation and >= 0) _mechanics.TriggerAnimation(animation, true);
                // Kinds 4 to 7 block two tiles. Kind 4 adds z-1, 6 adds z+1, 5 adds x+1 and 7 adds
                // x-1, and each tile is toggled once.
                for (int half = 0; half < (kind is 4 or 5 or 6 or 7 ? 2 : 1); half++)
                {
                    int lateral = half == 0 ? 0 : kind switch { 7 => -1, 5 => 1, _ => 0 };
                    int depth = half == 0 ? 0 : kind == 4 ? -1 : kind == 6 ? 1 : 0;
                    _collision.ToggleTileBlock(tx + lateral, tz + depth);
                }
                // Only the first matching lock is handled.
                return;
            }
        if (RoomDocument?["chests"] is JsonArray chests)
            foreach (var node in chests)
            {
                if (node is not JsonObject chest || chest["tile"] is not JsonArray t || t.Count < 2) continue;
                int index = chest["index"]?.GetValue<int>() ?? 0;
                // A chest must sit on the tile ahead and face the same quarter (for example,
                // facing 2048 is direction 2). Below index 64, a set flag 960+index marks the
                // chest as emptied, so it no longer matches.
                if ((t[0]?.GetValue<int>() ?? -1) != x || (t[1]?.GetValue<int>() ?? -1) != z || index < 64 && _events.Flags[960 + index] != 0 || (chest["facing"]?.GetValue<int>() ?? 0) / 1024 != dir) continue;
                // Index 64 and above is a container with no emptied flag. Its menu waits for the
                // lid when there is one.
                if (index >= 64) { ContainerLocation = index; if (chest["object"]?.GetValue<int>() is { } lid and >= 0) { _mechanics.OpenLid(lid, false); _afterLid = (lid, () => _menu.OpenContainer()); } else _menu.OpenContainer(); return; }
                if ((chest["lock"]?.GetValue<int>() ?? 0) != 0)
                {
                    if (!FieldSession.TryUnlock(chest["lock"]?.GetValue<int>() ?? 0, chest["key"]?.GetValue<int>() ?? 0, false,
                        Inventory, Flag, _events.SetFlag,
                        k => FieldInventory.ItemName(_content, k),
                        (i, names) => FieldSession.RetailMessage(_content, i, names), out var text))
                    { if (text.Length > 0) { _systemBox.Open(4, 0, centred: true); _systemBox.Text = text; _messageFrames = 90; } return; }
                }
                // The lock is cleared after a successful unlock, so reopening needs no key.
                chest["lock"] = 0;
                // An empty chest only sets its flag and opens its lid, with no menu.
                if (FieldInventory.ChestContents(chest).Count == 0) // empties flag here, open next interaction (loc 44D804)
                { _events.Flags[960 + index] = 1; if (chest["object"]?.GetValue<int>() is { } lid and >= 0) _mechanics.OpenLid(lid, false); return; }
                if (chest["object"]?.GetValue<int>() is { } afterLid and >= 0) { _mechanics.OpenLid(afterLid, false); _afterLid = (afterLid, () => { _menuChest = chest; _menu.OpenChest(); }); }
                else { _menuChest = chest; _menu.OpenChest(); }
                return;
            }
    }

    void IFieldHost.StepBattle(Func<string, bool> pressed)
    {
        if (_control is not null) Battle?.Step(_control, pressed);
    }

    /// <summary>CmdUpdateHP death latch: the death script plays accept + music
    /// silence(200,60) at frame 20, breakLSE at 30, then Jump hands $MINIGAME2:game_over.</summary>
    void IFieldHost.StartGameOverEvent() => StartEvent("event_evt0000");
    void IFieldHost.ShowGameOverNotice() => _systemBox.Text = "GAME OVER";
    void IFieldHost.StepPlayerLocomotion(float pace, Vector2 stick, bool walk, bool jump)
    {
        if (_control is null) return;
        _control.Pace = pace;
        // A squared length of 0.01 is a stick magnitude of 0.1. Below that, no heading is passed.
        _control.Step(stick.LengthSquared() > 0.01f ? Gameplay.Heading(stick) : null, walk, jump);
        // A carried crate follows every step, held 260 units along -Y from the player before the
        // RetailSpaceMatrix transform.
        if (_crates.Carried is { } held && Player is { } ashley)
            _field.SetActorPosition(held.Id, Vector3.Transform(ashley.MapPosition + new Vector3(0, -260, 0), FieldActor.RetailSpaceMatrix), false);
    }

    void IFieldHost.StepGameplayCamera(int turn, bool zoomPressed)
    {
        if (Player is { } ashley) Gameplay.Step(ashley.MapPosition, turn, zoomPressed);
    }

    void IFieldHost.StepTimer()
    {
        // gp+0xa48 live-play timer: Onscreen = IsBattleDrawn() != 0 (the frame flag
        // sit sub8_80011b08 raises at 00b36cc4/938a4); Ready = IsMapEvent() != 0 &&
        // not MenuOnscreen() — retail's battle-start script raises Ready with the march subset
        if (_events.StepTimer()) (this as IFieldHost).CheckConditions(16);
        // The battle HUD shows the countdown's clock, as the Godot field's ShowTimer sets it each step.
        if (Battle?.Hud is { } hud) hud.Timer = _events.CountdownDisplay;
    }

    public bool StartEvent(string eventName)
    {
        var document = _content.Data(eventName);
        // With no event list, nothing changes and the call returns false.
        if (document?["events"] is not JsonArray events) return false;
        _scriptBalloons = document["balloons"] as JsonObject;
        // Reflects whether the battle is drawn at the moment the event fires.
        _events.Flags[172] = Battle?.Drawn == true ? 1 : 0; // gameplay sets Dvar 172 each frame, not at fire: a
                                                            // battle release during the 15-frame notice gap is
                                                            // seen by wait_sign_hit_btl
        if (Controlled)
        {
            // Yaw / 512, masked to 0..7. For example, yaw 1536 gives octant 3. These flags are
            // written only when leaving player control, so otherwise they keep their earlier
            // values.
            _events.Flags[175] = (int)(Gameplay.Yaw / 512f) & 7; // the yaw octant
            // 0 at the default distance 1536 and 1 for any other.
            _events.Flags[176] = Gameplay.TargetDistance == 1536f ? 0 : 1;
        }
        // Control is dropped before the script loads and starts.
        Controlled = false; // eventInit hides the main menu (FLOW.md §3); menu itself stays closed
        _events.Load(eventName, events);
        _events.Start();
        return true;
    }
    private IEnumerable<FieldActor> Targets(string selector)
    {
        if (selector == "all") return Actors.Values;
        // battle field enters the markup's 4: the allies' specials fire walker events (FIELD.md §5.2.2)
        if (selector == "side:4") return Actors.Values.Where(a => Battle?.Combatants.TryGetValue(a.Id, out var c) == true && c.Side == 4);
        // `char:N` selects every actor whose Character equals N. An unparsable N falls through to
        // ResolveActor.
        if (selector.StartsWith("char:", StringComparison.Ordinal) && int.TryParse(selector.AsSpan("char:".Length), out int cid)) return Actors.Values.Where(a => a.Character == cid);
        // An unresolved selector yields no targets rather than null.
        return ResolveActor(selector) is { } actor ? [actor] : [];
    }
}
