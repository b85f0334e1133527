using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Godot;
using Dictionary = Godot.Collections.Dictionary;
using FlowPresentation = CalnoDex.Flow.IFlowPresentation<Solderen.Games.Vagrant.Scenes.Field.EventCommand>;
using CalnoDex;
using CalnoDex.Display;
using CalnoDex.Flow;
using CalnoDex.World;
using Solderen.Games.Vagrant.Runtime;
using Combatant = Solderen.Games.Vagrant.Battle.FieldBattleController<Solderen.Games.Vagrant.Scenes.Field.EventActor>.Combatant;
using Platform = Solderen.Games.Vagrant.Field.MovingPlatform;
using TrapPanel = Solderen.Games.Vagrant.Field.RoomTrap;

namespace Solderen.Games.Vagrant.Scenes.Field;

public partial class FieldView : Node3D, IScenePresentation, FlowPresentation
{
    /// <summary>
    /// The zone and room now showing, playing that room's first
    /// event. A room the disc does not hold ends the story rather
    /// than crashing it.
    /// </summary>
    /// <param name="zone">The zone.</param>
    /// <param name="map">The map.</param>
    /// <param name="resume">Continue a saved game's figures.</param>
    /// <param name="continueEvent">The event the room was saved in
    /// carries on rather than starting from its first op.</param>
    /// <param name="reloadZone">The copy on disc was replaced, so
    /// its event figures are read again however they stand.</param>
    public void LoadRoom(int zone, int map, bool resume = false, bool continueEvent = false,
                          bool reloadZone = false)
    {
        // The frame step is set first so that even an early return leaves the field stepping at 2.
        FrameStep = 2;
        Stopwatch stopwatch = Stopwatch.StartNew();
        try
        {
            string room = $"z{zone:d3}_m{map:d2}";
            // Nothing has been torn down yet at this point, so a missing room leaves the current
            // field on screen behind the notice.
            if (!_content.Has("field_" + room))
            {
                // The retail disc ends where the ending is authored,
                // so a missing room is the story's end rather than
                // a fault — named so the player sees where it
                // stopped instead of a crash.
                EndOfContent = $"zone {zone}, room {map}";
                ShowNotice($"The story continues in zone {zone}, room "
                    + $"{map}, which is not on the disc.");
                // Clearing the events keeps Settled false, so nothing treats the missing room as a
                // finished one.
                _events = null;
                return;
            }
            // A zone is variables and the enemies roaming it, so a
            // transition reseeds them; a divert between rooms of one
            // zone leaves them standing. A resumed game keeps what
            // was saved instead — distances travelled and spawn
            // cooldowns carry across the save (RetailProgram
            // 0x004ba4b0, 0x004bae30).
            if (reloadZone || zone != Zone)
            {
                _world.BeginZone(resume);
            }
            _world.BeginRoom(resume);
            if (Field is not null)
            {
                RememberEnemies();
                // The fade is kept before the old field is freed, so the new field can open on the
                // same screen state.
                _carriedFade = (Field.ScreenFadeMode, Field.ScreenFadeLevel,
                    Field.ScreenFadeRate, Field.ScreenBlanked);
                // The old field is kept until the new one has taken its screen pictures. After
                // that it is dropped.
                _previousField = Field;
                RemoveChild(Field);
                Field.QueueFree();
            }
            EnteredMarker = -1;
            _effects.Clear();
            // The cast beside the camera is this room's own.
            _trails.Clear();
            _driver.StopSounds(-1);
            Actors.Clear();
            _fading.Clear();
            _materialising.Clear();
            _clipEvents.Clear();
            // The loot is the save's: a resume puts back what the
            // game held on the floor (RetailProgram 0x004ba4f0), so
            // the fresh instance is replaced by it just below rather
            // than by a random second drop.
            if (resume)
            {
                _dropped.Clear();
            }
            _sounds.Clear();
            _boxes.Clear();
            _waits.Clear();
            _afterLid = null;
            _completions.Clear();
            _floorLight = null;
            _skyVisible = true;
            _skyOffset = Vector2.Zero;
            _skyParallax = new Vector2(4096f, 4096f);
            // A divert between rooms of one adventure carries the
            // spoken text and the speakers into it; a room of
            // another adventure fires its own imports.
            if (!continueEvent)
            {
                // An empty chain means no pending chain. Settled compares it against "".
                _pendingChain = "";
            }
            _cutaway = true;
            _hideFirstPerson = false;
            _lookAround = false;
            _roomNear = -1;
            _hiddenGroups.Clear();
            _palettes.Clear();
            _unmapped = false;
            _rain.Scene = null;
            _rain.Clear();
            ResetEventCamera();
            Controlled = false;
            _control = null;
            _choice = null;
            _door = null;
            // The saved standing rides through the instance going,
            // for a plain divert as for a save (RetailProgram
            // 0x004ba5d0): the same room party. A new game starts
            // on a sentinel, so the roster's own values stand.
            if (Battle?.Ashley is { } standing)
            {
                // These are read before Battle is cleared just below, because clearing it loses
                // the standing.
                _playerHp = standing.Hp;
                _playerMp = standing.Mp;
                _playerDrawn = Battle.Drawn;
            }
            Battle?.Clear();
            Battle = null;
            Zone = zone;
            Map = map;
            Rooms.Add(room);
            Dictionary document, ground;
            try
            {
                (document, ground) = _content.Room("field_" + room);
            }
            catch (Exception exception)
                when (exception is IOException or InvalidDataException)
            {
                Fail(exception.Message);
                return;
            }
            Document = document;
            LoadTrapPanels(document, ground);
            // The rain is unbound while the weather record loads, and bound to the new field only
            // once that field exists.
            _rain.Scene = null;
            Variant weather = document.GetValueOrDefault("weather");
            _rain.Room(weather.VariantType == Variant.Type.Dictionary
                ? document["weather"].AsGodotDictionary() : null);
            // Swings are the room's act, so they read after any
            // reseed of the zone; groups are retail's by setup.
            ReadSwings();
            ReadGroupScripts();
            // Platforms are named tiles of the field, so their own
            // walker joins the conveyors after the loader collected
            // the rest.
            ReadPlatforms();
            // A platform standing at switch-off: its group reads
            // hollow from the first breath, before the room's own
            // event turns it.
            foreach (Platform up in _platforms)
            {
                if (up.Off)
                {
                    _hiddenGroups.Add(up.Group);
                }
            }
            // The walkable surfaces the script named once, before
            // anything moves over them (GameObj::GetGroundY,
            // RetailProgram 0x0048ed20 — cached and reused).
            ReadFloor();
            // The rail the room's own camera settled to is the view
            // the next one opens on (CamAutoBack's bounds getter,
            // RetailProgram 0x0042C410 and 0x0042F580).
            Godot.Collections.Array bounds = document.GetValueOrDefault(
                "camera_bounds", new Godot.Collections.Array()).AsGodotArray();
            // A rail needs exactly four numbers as min X, min Y, max X, max Y. Any other count
            // leaves an empty rectangle. For example [0, 0, 512, 256] becomes a 512 by 256 rect at
            // the origin.
            Gameplay.Bounds = bounds.Count != 4 ? new Rect2()
                : new Rect2(bounds[0].AsSingle(), bounds[1].AsSingle(),
                    bounds[2].AsSingle() - bounds[0].AsSingle(),
                    bounds[3].AsSingle() - bounds[1].AsSingle());
            // The rotation module's entry view on a room with no rail to
            // settle it: over the top by 384, at the module's target
            // distance. A rail afterwards aims that.
            Gameplay.Pitch = -384f;
            Gameplay.Distance = Gameplay.TargetDistance;
            // The adventure's music turns are this room's.
            Godot.Collections.Dictionary music = document.GetValueOrDefault(
                "music", new Godot.Collections.Dictionary()).AsGodotDictionary();
            foreach (var (turn, track) in music)
            {
                _musicSlots[turn.AsString()] = track.AsString();
            }
            Field = new FieldScene
            {
                Name = "Field",
                // The prototype's shadow cast: a disc under every
                // character.
                ShadowTexture = ShadowDisc,
                ShadowSize = new Vector2(200, 200),
                ShadowsSubtractDisplay = true,
            };
            _rain.Scene = Field;
            AddChild(Field);
            MoveChild(Field, 0);
            // The previous room's screen fade and pictures are
            // carried over, behind the room's own pictures.
            Field.SetScreenFade(_carriedFade.Mode, _carriedFade.Level,
                _carriedFade.Rate);
            Field.ScreenPicturesOverMask = EffectLayer;
            // The old field was queued for freeing, so it is checked as still valid before its
            // pictures are copied.
            if (_previousField is not null && IsInstanceValid(_previousField))
            {
                Field.CarryScreenPictures(_previousField);
            }
            _previousField = null;
            Field.SetScreenBlank(_carriedFade.Blanked);
            Error loaded = Field.LoadField(document, ground);
            if (loaded != Error.Ok)
            {
                // The room is installed and parsed, so failing to
                // build it is a defect, and inventing a layout to
                // cover it would hide that.
                Fail($"The installed room {room} could not be "
                    + $"constructed ({loaded}).");
                return;
            }
            ReadRoomFaces(document);
            if (_content.Has("dialogue_font")) Field.DialogueFont = _content.BitmapFont("dialogue_font");
            Field.DialoguePixelAspect = PixelAspect;
            // Command-driven shots run at the engine's projection;
            // the rotation module's idle ones at 50 degrees.
            Field.Camera.Fov = 50;
            Field.SetCameraScriptMode(true);
            _focus = Field.Bounds.GetCenter();
            Distance = Field.Bounds.Size.Length() * 0.8f;
            PlaceCamera();
            // The graphics module releases its mode's textures when
            // the room's instance joins the world (SmallLoad
            // RetailProgram 0x00407210 → GraphMgr 0x004bdfa0).
            GetNode<DisplaySettings>("/root/DisplaySettings")
                .ApplyGraphics();
            // Eight speaker boxes, box0 to box7, each get four waits ready before any event can
            // speak.
            for (int speaker = 0; speaker < 8; speaker++)
            {
                Field.PrepareDialogueWaits("box" + speaker, 4);
            }
            // The player is always actor slot 0, placed on the arrival tile's X and Z.
            Dictionary entry = new() { ["actor"] = "slot:0",
                ["character"] = 0, ["tile"] = new Godot.Collections.Array
                    { _arrival.X, _arrival.Z } };
            // When the play opens with the roster there is no saved
            // position to restore, only the room's own entrance, and
            // the spawn props are the room's sketch rather than the
            // script every record takes "from instance export"
            // (RoomManager.cpp:1309) - so the default must not ride
            // the roster's copy (GameController.cpp:262).
            if (Spawn(entry) != Error.Ok)
            {
                return;
            }
            EventActor player = Player;
            if (player is not null)
            {
                // A platform arrival takes the platform's own height
                // (GameObj::Open, RetailProgram 0x0048f940).
                if (_arrival.Level >= 2 && _arrival.Level - 2 < _platforms.Count)
                {
                    Platform arrived = _platforms[_arrival.Level - 2];
                    player.Position = arrived.Position.ToGodot()
                        + new Vector3(0, arrived.Top, 0);
                    Field.SetActorPosition(arrived.Group.ToString(),
                        EventActor.RetailSpace * arrived.Position.ToGodot(), false);
                }
                if (_arrivalHalf)
                {
                    // Facing divided by 1024 picks a quarter turn. Even quarters step along X and
                    // odd ones along Z. For example facing 1024 gives 1, which is odd, so the half
                    // step goes 64 along Z.
                    bool across = (int)(_arrival.Facing
                        / 1024f) % 2 == 0;
                    player.Position += across
                        ? new Vector3(64, 0, 0) : new Vector3(0, 0, 64);
                    // The half step can leave the floor it started on, so the height is read again
                    // at the new spot.
                    player.Position = player.Position with
                    { Y = FloorHeight(player.Position) };
                    _arrivalHalf = false;
                }
                // The placement's west-to-south angle, and the stock
                // bind before a call replaces it (GameObj::InitPan).
                player.Facing = _arrival.Facing;
                player.Visible = false;
                player.Animate("base_1", 0, 0, false);
                player.Apply();
                Gameplay.Place(player.Position);
                Field.CameraEye = EventActor.RetailSpace * Gameplay.Eye;
                Field.CameraTarget = EventActor.RetailSpace * Gameplay.LookAt;
                Field.Camera.KeepAspect = Camera3D.KeepAspectEnum.Height;
                // The vertical field of view is 2·atan(0.21875), about 24.6 degrees. It is held
                // against the window height, so wider windows see more to the sides instead of
                // less above and below.
                Field.Camera.Fov = Mathf.RadToDeg(2 * Mathf.Atan(0.21875f));
            }
            LoadInventory();
            Battle = new FieldBattle(this, Screen);
            Battle.ShowHud(HudShown);
            Battle.Defeated += defeated =>
            {
                DropLoot(defeated);
                CheckConditions(8);
            };
            Battle.AshleyActed += () => _reclaimCheck = true;
            Battle.Felled += (felled, action) => RecordKill(felled, action);
            if (Player is { } ashley)
            {
                Dictionary setup = _content.Data("player");
                // "weapon" and "armour" name the disc's own files, so
                // a different player is a different two records.
                Combatant teammate = Battle.Enlist(ashley,
                    setup, false, false, false, LimbBones(0),
                    LimbParts(0), 2);
                // An unarmed player has an empty weapon asset. Otherwise the equipped blade is
                // used, and the roster's weapon only when nothing is equipped.
                teammate.OwnWeapon = Unarmed ? ""
                    : (EquippedWeapon is not null
                        ? EquippedWeapon["blade"].AsGodotDictionary()
                        : setup["weapon"].AsGodotDictionary())
                            .GetValueOrDefault("asset", "").AsString();
                Arm(teammate, teammate.OwnWeapon, false);
                // The second armour slot holds a body's own second
                // refit — Ashley's Raxia Dress over his jacket
                // (EVT_BALLOON_RAXIA, Am_Rax_03/03.TMD).
                if (EquippedArmour.TryGetValue(-3, out var second))
                {
                    Arm(teammate, second.GetValueOrDefault(
                        "asset", "").AsString(), true);
                }
                // A save's standing rides over the roster's floor;
                // the sword he opens holding is a hand rest, so he
                // stands with the bare hands until it is drawn
                // (GameController.cpp:1301).
                if (_playerHp >= 0)
                {
                    teammate.Hp = _playerHp;
                    teammate.Mp = _playerMp;
                }
                if (_playerDrawn)
                {
                    Battle.SetWeapon(ashley.Id, 1);
                }
                // The graded sword fights at its own strength
                // (GameController.cpp:1200), the bare hands carrying
                // the type record.
                if (EquippedWeapon is not null)
                {
                    Battle.EquipWeapon(teammate,
                        EquippedWeapon["blade"].AsGodotDictionary(),
                        EquippedWeapon["grip"].AsGodotDictionary(),
                        EquippedWeapon.ContainsKey("entry")
                            ? GemsOf(EquippedWeapon) : null);
                }
                else if (Unarmed)
                {
                    // Bare hands still need a weapon record for damage, so a category 10, type 1
                    // blade with an empty grip stands in for one.
                    Battle.EquipWeapon(teammate, new Dictionary
                    {
                        ["category"] = 10, ["damage_type"] = 1,
                    }, new Dictionary());
                }
                // Worn gear feeds each equippable stat; the bare body
                // keeps its roster figures (GameController.cpp:1264).
                foreach (int place in EquippedArmour.Keys)
                {
                    FieldBattle.EquipArmour(teammate, place,
                        EquippedArmour[place]);
                }
                // The body and the worn gear together, with the
                // growth the adventure's conditions earned
                // (GameController.cpp:1593, 1671).
                teammate.Strength += Gains[0];
                teammate.Intelligence += Gains[1];
                teammate.Agility += Gains[2];
                teammate.MaxHp += Gains[3];
                teammate.MaxMp += Gains[4];
                // A negative saved HP means no standing was carried over. The body then opens
                // full, using the maxima after gear and gains are added, which is why this comes
                // after them.
                if (_playerHp < 0)
                {
                    teammate.Hp = teammate.MaxHp;
                    teammate.Mp = teammate.MaxMp;
                }
            }
            Battle.Assign(Abilities, ChainButtons, DefenseButtons);
            if (SpawnRoomActors() != Error.Ok)
            {
                return;
            }
            PlaceCrates();
            // A divert or a load of the adventure's save keeps the
            // running event (RetailProgram 0x00457d80).
            if (!continueEvent)
            {
                StartEvent("event_" + room);
            }
        }
        finally
        {
            // The timing runs in finally, so failed and early-returning loads count toward the
            // slowest too.
            SlowestLoad = Math.Max(SlowestLoad,
                stopwatch.Elapsed.TotalMilliseconds);
        }
    }

    /// <summary>
    /// The slowest load the game has taken, in milliseconds — the
    /// figure the exit gate reads.
    /// </summary>
    public double SlowestLoad { get; private set; }

    /// <summary>
    /// A full-window notice above everything.
    /// </summary>
    private void ShowNotice(string text)
    {
        Label label = new()
        {
            Text = text,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            AnchorRight = 1, AnchorBottom = 1,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        // Layer 20 puts the notice above the field's own canvas layers.
        CanvasLayer layer = new() { Layer = 20 };
        layer.AddChild(label);
        AddChild(layer);
    }

    private void Fail(string detail)
    {
        // Only the first failure is kept and shown. Later ones would stack more notices on top of
        // it.
        if (Failure != "")
        {
            return;
        }
        Failure = detail;
        GD.PushError(detail);
        ShowNotice("This development build cannot continue.\n\n" + detail);
    }

    /// <summary>True when nothing is waiting on the room's logic.</summary>
    public bool Settled => _events is not null
        && !Active(0)
        && _pendingChain == ""
        && _pendingTransition is null
        && _door is null
        && (CameraIdle & 0xFF) == 0xFF;

    /// <summary>What still stands in the way of settling.</summary>
    public string WaitingOn => $"waits [{string.Join(", ",
        _waits.ConvertAll(w => $"{_flows[w.Receipt.Slot]}.{w.Receipt.Command}"))}]"
        + $" dialogues [{string.Join(", ", Field!.Dialogues.Keys)}] choice {_choice is not null}"
        + $" completions {_completions.Count} engine {Field?.CommandWaits}";

    /// <summary>Where the running event stands, for a failing run.</summary>
    public string EventNode => _events is null ? ""
        : Active(0) ? $"i{_events.Instruction(0)}" : "complete";

    /// <summary>
    /// A slot outside the flow range counts as inactive instead of throwing.
    /// </summary>
    private bool Active(int slot) =>
        _events is not null && slot >= 0 && slot < _flows.Length
        && _events.Status(slot) is not (FlowStatus.Idle or FlowStatus.Complete or FlowStatus.Cancelled
            or FlowStatus.Faulted or FlowStatus.BudgetExceeded);

    private void Drive(Action step)
    {
        try
        {
            step();
        }
        catch (Exception exception)
            when (exception is InvalidOperationException or ArgumentException
                or KeyNotFoundException or InvalidCastException
                or IndexOutOfRangeException or NullReferenceException)
        {
            Fail("The room event stopped: " + exception.Message);
        }
    }

    /// <summary>
    /// Calls an event by hand, as one of the room's own doors — the
    /// game does this for a camera-space beam (05 §3.3.12), and the
    /// capture drives the lookout's the same way (00 §G).
    /// </summary>
    public void Play(string eventName)
    {
        bool controlled = Controlled;
        Controlled = false;
        _control?.Halt();
        Controlled = controlled;
        StartEvent(eventName);
    }

    /// <summary>Runs one of a place's own events, by its id.</summary>
    private void StartEvent(string eventName)
    {
        Dictionary document;
        try
        {
            document = _content.Data(eventName);
        }
        catch (Exception exception)
            when (exception is IOException or InvalidDataException)
        {
            Fail(exception.Message);
            return;
        }
        // The first event variant is the main one, and its id names the start action.
        Godot.Collections.Array variants = document["events"].AsGodotArray();
        _scriptBalloons = document.GetValueOrDefault("balloons",
            new Godot.Collections.Dictionary()).AsGodotDictionary();
        _mainEvent = variants[0].AsGodotDictionary()["id"].AsString();
        // The drawing call is engine state the event reads
        // (MacroCodeTake0x16642, RetailProgram 0x0059d290), and the
        // control's facing and pull distance are the camera's
        // (EVT_TAKE, fs date 1999-06-01) — a call's controlled shot
        // begins from where prison left the player looking.
        Flags[172] = Battle?.Drawn == true ? 1 : 0;
        if (Controlled)
        {
            // The yaw is reduced to one of eight steps. The mask keeps it in 0 to 7 even when the
            // yaw is negative or past a full turn.
            Flags[175] = (int)(Gameplay.Yaw
                / DefaultProjection) & 7;
            // Whether the pull is off the near distance, which the
            // script reads back before drawing it.
            Flags[176] = Gameplay.TargetDistance
                != 1536f ? 1 : 0;
        }
        // A choice's return repositions the player only when the
        // event asks (LbranQcall 0x444870, RetailProgram 0x005825b0)
        // — the adventure's own Gene run (EVT_CSTEP08, fs date
        // 1999-06-17). A call's controlled shot begins from the pose
        // prison left (EVT_CSTEP09, fs date 2000-03-01), a lookout's
        // from the camera's own (source_basis.md:2185-2188).
        _returnSuppressed = false;
        _gameplayInEvent = _skipReturn = false;
        _skippable = _skipRequested = false;
        Controlled = false;
        Array.Clear(Field!.CameraCurves);
        Events.Add(_mainEvent);
        // Compiled programs are cached by event name, so a room re-entered later skips compiling
        // again.
        if (!_programs.TryGetValue(eventName, out var program))
        {
            var (anchors, modes, fault) = _world.Compile(
                _content.Field.Data(eventName)["events"].AsArray());
            if (fault != "")
            {
                Fail("The room event is invalid: " + fault);
                return;
            }
            _programs[eventName] = program = (anchors, modes);
        }
        _waits.Clear();
        _completions.Clear();
        _restarts.Clear();
        // The world a script reads begins empty each time one begins.
        _world.BeginScript();
        _flows = program.Names;
        // Every section starts unset at (-1, -1).
        _sections = new (long Start, int Repeats)[_flows.Length];
        Array.Fill(_sections, (-1L, -1));
        _events = new(_world, program.Programs, this, []);
        // Start and drain run together under Drive, so a fault in the first ops also shows as a
        // failure.
        Drive(() => { _events.StartAction("start_" + _mainEvent); _events.Drain(); });
    }

    /// <summary>
    /// A trail running along the actor's chosen bone. The strip is
    /// the eighth's record over the aura atlas; bone 64 is the
    /// weapon's grip and its reach the blade's descent.
    /// </summary>
    private void SetTrail(EventActor actor, int part, int style, bool on)
    {
        if (!on)
        {
            // Only trails not already ending get a countdown of 8. Ones already ending keep the
            // time they have left.
            foreach (Trail end in _trails)
            {
                if (end.Ending < 0)
                {
                    end.Ending = 8;
                }
            }
            return;
        }
        if (actor is null)
        {
            return;
        }
        // The atlas and strips are read once, on the first trail. If effect_000 is missing, no
        // atlas is set and this check runs again next time.
        if (_trailAtlas is null && _content.Has("effect_000"))
        {
            Dictionary aura = _content.Data("effect_000");
            Godot.Collections.Array records = aura["records"].AsGodotArray();
            Godot.Collections.Array tracks = aura.GetValueOrDefault(TrailKey,
                new Godot.Collections.Array()).AsGodotArray();
            _trailStrips = new Rect2[tracks.Count];
            for (int t = 0; t < tracks.Count; t++)
            {
                Godot.Collections.Array rect = records[tracks[t].AsInt32()]
                    .AsGodotDictionary()["rect"].AsGodotArray();
                _trailStrips[t] = new Rect2(rect[0].AsSingle(),
                    rect[1].AsSingle(), rect[2].AsSingle(), rect[3].AsSingle());
            }
            if (aura.ContainsKey("atlas"))
            {
                _trailAtlas = _content.Texture(aura["atlas"].AsString());
            }
        }
        Godot.Collections.Array bones = _content
            .Character(actor.Character)
            .GetValueOrDefault("bone_lengths", new Godot.Collections.Array())
            .AsGodotArray();
        // Parts whose high nibble is 0x40, bone 64 and up, use the weapon's reach. A bone past the
        // character's list gets length 0.
        float length = ((part & 0xF0) == 0x40) ? actor.WeaponReach
            : part < bones.Count ? bones[part].AsSingle() : 0f;
        // The style's ones digit picks the colour and the tens digit picks the strip. For example
        // style 27 uses strip 2 with colour 7, which also draws additive.
        var (red, green, blue) = _content.Field.TrailColour(
            style % 10);
        _trails.Add(new Trail
        {
            Actor = actor, Part = part, Length = length,
            Strip = style / 10,
            Colour = new Color(red / 128f, green / 128f, blue / 128f),
            Blend = (style % 10) == 7
                ? FieldBlend.Add : FieldBlend.Mix,
        });
        // The actor keeps the look of its last trail, which effect trails on it take over.
        (actor.TrailBlend, actor.TrailLength, actor.TrailColour) = (_trails[^1].Blend, _trails[^1].Length, _trails[^1].Colour);
    }

    /// <summary>
    /// Whether every trap panel's work is done — the 0x20 the action
    /// menu toggles or the 0x40 the fire-pair's switch step sets.
    /// </summary>
    public bool TrapsCleared => Flags[32] != 0 || Flags[64] != 0;

    /// <summary>How many traps the room draws this frame.</summary>
    public int RevealedTraps => _trapPanels.FindAll(trap => trap.Revealed).Count;

    private void LoadTrapPanels(Dictionary document, Dictionary textures)
    {
        _trapPanels.Clear();
        foreach (Variant variant in document.GetValueOrDefault(
                     "traps", new Godot.Collections.Array()).AsGodotArray())
        {
            Dictionary record = variant.AsGodotDictionary();
            Godot.Collections.Array tile = record["tile"].AsGodotArray();
            int type = record["type"].AsInt32();
            _trapPanels.Add(new TrapPanel
            {
                X = tile[0].AsInt32(),
                Z = tile[1].AsInt32(),
                Level = record["level"].AsInt32(),
                Type = type,
                // A trap below type 16 shows from the start when its
                // record marks it; the rest wait to be discovered.
                Revealed = type < 16
                    ? record["location"].AsInt32() != 0 : false,
            });
        }
        // The art is reset first, so a room with no panel record draws no panel texture from the
        // room before.
        _trapPanelTexture = null;
        _trapPanelTiles = [];
        Variant art = document.GetValueOrDefault("trap_panel",
            new Godot.Collections.Dictionary());
        Dictionary panel = art.AsGodotDictionary();
        if (panel is not null && panel.Count > 0
            && textures.TryGetValue(panel["texture"], out Variant texture))
        {
            _trapPanelTexture = texture.As<Texture2D>();
            Godot.Collections.Array tiles = panel["tiles"].AsGodotArray();
            _trapPanelTiles = new Rect2[tiles.Count];
            for (int i = 0; i < tiles.Count; i++)
            {
                Godot.Collections.Array rect = tiles[i].AsGodotArray();
                _trapPanelTiles[i] = new Rect2(rect[0].AsSingle(),
                    rect[1].AsSingle(), rect[2].AsSingle(), rect[3].AsSingle());
            }
        }
    }

    /// <summary>
    /// The visual's particle at every trap panel below type 16
    /// (FieldObj::DrawEffectFigures, SubFieldManager.cpp:665-674).
    /// </summary>
    public List<FieldEffect> SeeTraps(int visual, EventActor caster)
    {
        List<FieldEffect> believed = [];
        if (TrapsCleared)
        {
            return believed;
        }
        foreach (TrapPanel trap in _trapPanels)
        {
            if (trap.Type >= 16)
            {
                continue;
            }
            // Tiles are 128 units wide, and each effect sits at a tile's centre. For example tile
            // (3, 5) becomes (448, 2, 704) on the floor plane, with the height read just below.
            Vector3 point = new(trap.X * 128 + 64, 0, trap.Z * 128 + 64);
            // When no floor is found at the point, the height falls back to 0.
            point.Y = FloorAt(point) ?? 0;
            FieldEffect crawl = PlayEffect(visual, caster, null, false, -1,
                -1, 0, point);
            if (crawl is not null)
            {
                believed.Add(crawl);
            }
        }
        return believed;
    }

    /// <summary>
    /// A trap revealed where the player stepped: a panel top is
    /// 'floor + 128 * level', so level zero is the entered floor.
    /// </summary>
    public void TrapSeen(Vector3 point)
    {
        // The cast through short matches the disc's 16-bit coordinates. Integer division truncates
        // toward zero, so for example X 300 gives tile 2.
        int x = (short)(int)point.X / 128;
        int z = (short)(int)point.Z / 128;
        TrapPanel trap = _trapPanels.Find(
            t => t.X == x && t.Z == z && t.Level == 0);
        // Once traps are cleared, visible types below 16 stay hidden, but types 16 and up can
        // still be revealed.
        if (trap is null || (TrapsCleared && trap.Type < 16))
        {
            return;
        }
        trap.Revealed = true;
        // The battle is marked too, so the revealed tile takes part in fighting.
        Battle?.MarkTrap(trap.X, trap.Z);
    }

    /// <summary>
    /// The fire-pair's switch step: the script names the tile the
    /// effect burned and reveals the trap there straight away.
    /// </summary>
    public void RevealTrap(int x, int z)
    {
        if (TrapsCleared)
        {
            return;
        }
        foreach (TrapPanel trap in _trapPanels)
        {
            // This matches every level on the tile, not only level zero.
            if (trap.X == x && trap.Z == z)
            {
                trap.Revealed = true;
            }
        }
    }
}
