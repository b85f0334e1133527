using System;
using System.Linq;
using Godot;
using CalnoDex.Flow;
using CalnoDex.World;
using Solderen.Games.Vagrant.Field;

namespace Solderen.Games.Vagrant.Scenes.Field;

public partial class FieldView
{
    /// <summary>
    /// Presents one event command by its type: flow bookkeeping (threads, skips, chains, the room
    /// transition) and the field's own state are handled here, as 001's event presenter maps them;
    /// the motion, camera, screen and picture commands go to the field scene as engine commands.
    /// An awaited command completes through <see cref="_completions"/>, or through a wait polled
    /// each tick. A type the field does not present gives Unavailable.
    /// </summary>
    Error Present(PresentationReceipt receipt, string type, Godot.Collections.Dictionary args, bool awaited = false)
    {
        // Completes the receipt now when the command is awaited.
        void Done() { if (awaited) _completions.Add(receipt); }
        void WaitFor(Func<bool> done) => _waits.Add((receipt, done));
        int Slot() => Array.IndexOf(_flows, args["event"].AsString());
        EventActor actor = args.ContainsKey("actor") ? Actor(args) : null;
        switch (type)
        {
            case "thread.start":
            {
                int slot = Slot();
                if (slot < 0) return Error.DoesNotExist;
                // A thread starting itself restarts after the current tick; any other is cancelled
                // and started at once, by 001's event rule.
                EventInterpreter.StartThread(_events, slot, receipt.Slot, _restarts);
                return Error.Ok;
            }
            case "thread.join":
            {
                int slot = Slot();
                WaitFor(() => !Active(slot));
                return Error.Ok;
            }
            case "thread.stop":
            {
                int slot = Slot();
                if (slot < 0) return Error.DoesNotExist;
                // Stopping drops a pending self-restart too.
                EventInterpreter.StopThread(_events, slot, _restarts);
                return Error.Ok;
            }
            case "skip.section":
                // Closing a section also clears a skip request, so it cannot carry into the next.
                if (!(_skippable = PartFlag(args, "open"))) _skipRequested = false;
                return Error.Ok;
            case "skip.request":
                _skipRequested = true;
                return Error.Ok;
            case "event.chain":
                _pendingChain = "event_" + args["event"].AsString();
                return Error.Ok;
            case "event.section":
                Done();
                return Error.Ok;
            case "field.transition":
                // The receipt is kept only for an awaited transition.
                _pendingTransition = args;
                _transitionReceipt = awaited ? receipt : null;
                return Error.Ok;
            case "wait":
            {
                int ticks = PartOr(args, "ticks", 1);
                WaitFor(() => --ticks <= 0);
                return Error.Ok;
            }
            case "wait.button":
            {
                // Presses made before the wait are discarded; with ticks 0 only a button ends it.
                _pressedButtons = 0;
                int ticks = PartOr(args, "ticks", 0);
                PressWait wait = new() { mask = PartOr(args, "mask", 0), timed = ticks > 0, remaining = ticks, view = this };
                WaitFor(wait.Done);
                return Error.Ok;
            }
            case "text.box":
                // The box's geometry is kept until the next text.show opens it.
                _boxes[PartOr(args, "box", 0)] = args;
                return Error.Ok;
            case "text.duration":
            {
                // The open time a balloon of this box takes instead of the flags' speed.
                if (_boxes.TryGetValue(PartOr(args, "box", 0), out Godot.Collections.Dictionary geometry))
                    geometry["open_frames"] = PartOr(args, "frames", 0);
                Done();
                return Error.Ok;
            }
            case "text.show":
            {
                int box = PartOr(args, "box", 0);
                Godot.Collections.Dictionary message = WithNumbers(args["message"].AsGodotDictionary());
                // An undefined box is the default 288 by 56 box at (16, 136).
                Godot.Collections.Dictionary geometry = _boxes.GetValueOrDefault(box) ?? new Godot.Collections.Dictionary
                    { ["x"] = 16, ["y"] = 136, ["width"] = 288, ["height"] = 56, ["flags"] = 0 };
                // A box anchored to a speaker is placed over it before it opens, as 001's field does.
                Anchor(geometry);
                int flags = PartOr(geometry, "flags", 0);
                if ((flags & 0x0F) == 4)
                {
                    // Header type 4 is the system message box: 13 pixels a line after 4 of frame,
                    // and the header in flag bits 8 to 11.
                    _messageFrames = 0;
                    SystemBox.Open(Math.Max(1, (PartOr(geometry, "height", 56) - 4) / 13), flags >> 8 & 0x0F, true);
                    SystemBox.Text = message["text"].AsString();
                }
                else
                {
                    Error loaded = DialogueMessage.Load(message, out DialogueMessage text);
                    if (loaded != Error.Ok) return loaded;
                    // Header types 1, 5 and 7 are drawn as balloons; any other layout, or a
                    // balloon that cannot be built, is the plain rectangle.
                    (DialogueShape shape, int openFrames) = (flags & 0x0F) is 1 or 5 or 7 ? Balloon(geometry, flags) : (null, 0);
                    DialogueStyle style = DialogueStyle.Default with
                    {
                        Position = new Vector2(PartOr(geometry, "x", 16), PartOr(geometry, "y", 136)),
                        Size = new Vector2(PartOr(geometry, "width", 288), PartOr(geometry, "height", 56)),
                        Shape = shape,
                        ShapeTicks = Math.Max(1, openFrames)
                    };
                    Field.CloseDialogue("box" + box);
                    Error opened = Field.OpenDialogue("box" + box, text, style);
                    if (opened != Error.Ok) return opened;
                }
                _scriptBox = box;
                if (awaited)
                {
                    // Presses made before are discarded; a confirm press, or another box taking
                    // over, ends the wait.
                    _pressedButtons = 0;
                    BoxWait wait = new() { box = box, view = this };
                    WaitFor(wait.Done);
                }
                return Error.Ok;
            }
            case "text.close":
            {
                // The system box is cleared whichever box closes; a negative box closes all eight.
                int box = PartOr(args, "box", -1);
                SystemBox.Text = "";
                for (int each = 0; each < 8; each++)
                    if (box < 0 || box == each) Field.CloseDialogue("box" + each);
                if (box < 0 || box == _scriptBox) _scriptBox = -1;
                Done();
                return Error.Ok;
            }
            case "event.skipped":
                // A skip clears every message at once and stops the music when asked.
                SystemBox.Text = "";
                for (int each = 0; each < 8; each++) Field.CloseDialogue("box" + each);
                _scriptBox = -1;
                if (PartFlag(args, "stop_music") && MusicPlaying) _driver.Stop();
                Done();
                return Error.Ok;
            case "text.choose":
                if (awaited) BeginChoice(receipt, PartOr(args, "mask", 0));
                return Error.Ok;
            case "text.integer":
                _integers[PartOr(args, "slot", 0)] = FlagValue(PartOr(args, "flag", 0));
                Done();
                return Error.Ok;
            case "flag.set":
                SetFlag(PartOr(args, "flag", 0), PartOr(args, "value", 0));
                Done();
                return Error.Ok;
            case "flag.item":
                SetFlag(PartOr(args, "flag", 0), Items.GetValueOrDefault(PartOr(args, "item", 0)));
                Done();
                return Error.Ok;
            case "flag.combine":
                EventInterpreter.CombineFlag(Flags, SetFlag, PartOr(args, "flag", 0), PartOr(args, "other", 0), PartOr(args, "operation", 0));
                Done();
                return Error.Ok;
            case "frame.step":
                FrameStep = PartOr(args, "blanks", 0);
                Done();
                return Error.Ok;
            case "timer":
            {
                // Only a countdown loads the authored hours, minutes and seconds; an up-count or a
                // stopped timer starts from zero (001's event rule).
                Godot.Collections.Array time = args["time"].AsGodotArray();
                _timer = !PartFlag(args, "running") ? 0 : PartFlag(args, "count_up") ? 1 : 2;
                (_timerHours, _timerMinutes, _timerSeconds, _timerTicks) = _timer == 2
                    ? (time[0].AsInt32(), time[1].AsInt32(), time[2].AsInt32(), 0) : (0, 0, 0, 0);
                ShowTimer();
                Done();
                return Error.Ok;
            }
            case "timer.hold":
                // A hold keeps the running mode for the release; a second hold keeps the first.
                if (PartFlag(args, "held") && _timer != 0) (_heldTimer, _timer) = (_timer, 0);
                else if (!PartFlag(args, "held") && _heldTimer != 0) (_timer, _heldTimer) = (_heldTimer, 0);
                ShowTimer();
                Done();
                return Error.Ok;
            case "hud.show":
                HudShown = PartFlag(args, "visible");
                Done();
                return Error.Ok;
            case "battle.count":
                // The count goes to flag 177, the flag the ability command answers in.
                SetFlag(177, Battle?.HostileCount() ?? 0);
                return Error.Ok;
            case "battle.suspend":
                // Every fighter but Ashley holds still while suspended.
                if (Battle is not null)
                    foreach (var fighter in Battle.Combatants.Values)
                        if (fighter != Battle.Ashley) fighter.Suspended = PartFlag(args, "suspended");
                return Error.Ok;
            case "enemies.forget":
                ForgetEnemies(PartOr(args, "zone", 0), PartOr(args, "map", 0));
                return Error.Ok;
            case "map.entered":
                EnteredMarker = PartOr(args, "marker", 0);
                return Error.Ok;
            case "map.unvisited":
                _unmapped = true;
                Visited.Remove((Zone, Map));
                return Error.Ok;
            case "menu.results":
            {
                // Flag 182 and whether the results show follow 001's event rule; a victory records
                // a time trial (at most 8, as zone*256 + map).
                int op = PartOr(args, "op", 0);
                (bool show, bool victory) = EventInterpreter.ResultsFlag(op, Flags);
                if (victory && TimeTrials.Count < 8) TimeTrials.Add(Zone * 256 + Map);
                _pressedButtons &= ~32;
                // The wait then resets flag 182, except for ops 13 and 15.
                ResultsWait wait = new() { results = show && OpenResults(), op = op, view = this };
                if (awaited || wait.results) WaitFor(wait.Done);
                else if (op is not (13 or 15)) SetFlag(182, 0);
                return Error.Ok;
            }
            case "camera.gameplay":
                // Switching the gameplay camera on suppresses automatic returns and swallows the
                // next explicit one.
                _gameplayInEvent = PartFlag(args, "on");
                if (_gameplayInEvent) _returnSuppressed = _skipReturn = true;
                return Error.Ok;
            case "camera.return":
                if (!EventInterpreter.AllowsCameraReturn(PartFlag(args, "automatic"), _pendingChain.Length > 0,
                        ref _returnSuppressed, ref _skipReturn))
                    return Error.Ok;
                ReturnCamera(PartFlag(args, "immediate"));
                return Error.Ok;
            case "camera.pitch":
                Gameplay.Pitch = PartOr(args, "pitch", GameplayCamera.DefaultPitch);
                return Error.Ok;
            case "actor.spawn":
                return Spawn(args);
            case "actor.delete":
                return actor is null ? Error.DoesNotExist : DeleteActor(actor);
            case "actor.flags":
                if (actor is not null) actor.Flags = PartOr(args, "flags", 0);
                return Error.Ok;
            case "actor.look":
                if (actor is null) return Error.Ok;
                // An absent or zero speed turns the head in one step.
                actor.LookSpeed = PartOr(args, "speed", 0) is var speed && speed != 0 ? speed : 4096;
                actor.LookTarget = args.ContainsKey("target") ? Actor(args, "target") : null;
                actor.LookPoint = args.ContainsKey("point") ? Retail(args["point"].AsGodotArray()) : null;
                return Error.Ok;
            case "actor.attach":
                if (actor is null) return Error.Ok;
                actor.Parent = Actor(args, "target");
                actor.ParentBone = PartOr(args, "bone", 0);
                actor.Apply();
                return Error.Ok;
            case "actors.shown":
                foreach (EventActor other in Actors.Values)
                {
                    if (other == Player) continue;
                    other.Visible = PartFlag(args, "shown");
                    other.Apply();
                }
                return Error.Ok;
            case "actor.face_actor":
                if (actor is not null && Actor(args, "target") is { } facing)
                    actor.TurnTo(actor.FacingToward(facing.Position), 0, PartOr(args, "speed", -1f));
                return Error.Ok;
            case "actor.face_tile":
            {
                // A tile's spot is its centre, 64 units in from its corner.
                Godot.Collections.Array tile = args["tile"].AsGodotArray();
                actor?.TurnTo(actor.FacingToward(new Vector3(tile[0].AsInt32() * 128 + 64, 0, tile[1].AsInt32() * 128 + 64)),
                    0, PartOr(args, "speed", -1f));
                return Error.Ok;
            }
            case "actor.tile_flags":
            {
                // With an actor, flags Flag, Flag+1 and Flag+2 get its tile X, 0 and tile Z;
                // without one, only Flag gets 255 (001's event rule).
                int flag = PartOr(args, "flag", 0);
                int[] values = FieldEventPresenter.TileFlagValues(actor is null ? null
                    : ((int)Mathf.Floor(actor.Position.X / 128f), (int)Mathf.Floor(actor.Position.Z / 128f)));
                for (int i = 0; i < values.Length; i++) SetFlag(flag + i, values[i]);
                Done();
                return Error.Ok;
            }
            case "actor.measure":
            {
                // The distance in units to Flag, and the bearing to Flag+1 when asked (001's event rule).
                int flag = PartOr(args, "flag", 0);
                EventActor target = Actor(args, "target");
                int[] values = FieldEventPresenter.MeasureFlagValues(actor is null || target is null ? null
                    : (actor.Position.DistanceTo(target.Position), actor.FacingToward(target.Position)),
                    PartOr(args, "unit", 0), PartFlag(args, "bearing"));
                for (int i = 0; i < values.Length; i++) SetFlag(flag + i, values[i]);
                Done();
                return Error.Ok;
            }
            case "actor.tint":
                if (actor is not null) Tint(actor, Retail(args["color"].AsGodotArray()));
                return Error.Ok;
            case "actor.trail":
                SetTrail(actor, PartOr(args, "part", 0), PartOr(args, "style", 0), PartFlag(args, "on"));
                return Error.Ok;
            case "actor.materialise":
                // Only states 1 and 2 act; state 2 appears.
                if (actor is not null && PartOr(args, "state", 0) is 1 or 2) Materialise(actor, PartOr(args, "state", 0) == 2);
                return Error.Ok;
            case "actor.mix":
                if (actor is null) return Error.Ok;
                (int pan, int depth) = Placement(actor.Node.GlobalPosition);
                actor.MixSounds(PartOr(args, "mode", 0), PartOr(args, "pan", 0), PartOr(args, "volume", 0),
                    PartOr(args, "frames", 0), pan, depth);
                return Error.Ok;
            case "actor.sound":
                // One of the listed sounds the actor's character has, picked uniformly.
                foreach (EventActor speaker in Targets(args))
                    if (args["sounds"].AsInt32Array().Select(sound => $"c{speaker.Character:X2}_{sound}_p128")
                            .Where(_content.HasSound).ToArray() is { Length: > 0 } sounds)
                        PlayActorSound(speaker, sounds[Random.Shared.Next(sounds.Length)]);
                return Error.Ok;
            case "actor.weapon":
                foreach (EventActor each in Targets(args)) Battle?.SetWeapon(each.Id, PartOr(args, "mode", 0));
                return Error.Ok;
            case "actor.weapon_model":
                // The actor's own weapon, or the model the event names.
                foreach (EventActor each in Targets(args))
                    if (Battle?.Combatants.GetValueOrDefault(each.Id) is { } armed)
                        Arm(armed, PartFlag(args, "own") ? armed.OwnWeapon : args.GetValueOrDefault("asset", "").AsString());
                Battle?.ShowWeapons();
                Done();
                return Error.Ok;
            case "actor.redraw":
                // Redraws are dropped while flag 172 is zero (001's event rule).
                if (FlagValue(172) != 0) Battle?.SetWeapon("slot:0", PartFlag(args, "drawn") ? 1 : 0);
                Done();
                return Error.Ok;
            case "actor.restore":
                if (actor is not null && Battle?.Combatants.GetValueOrDefault(actor.Id) is { } restored) Battle.Restore(restored, -1);
                return Error.Ok;
            case "actor.defeated":
                foreach (EventActor each in Targets(args))
                    if (Battle?.Combatants.GetValueOrDefault(each.Id) is { } fighter) fighter.Dead = PartFlag(args, "defeated");
                return Error.Ok;
            case "actor.path":
            {
                // A skipped event drops the walker on the floor at the point instead (001's event rule).
                if (actor is null) return Error.Ok;
                Godot.Collections.Array point = args["position"].AsGodotArray();
                int x = point[0].AsInt32(), z = point[1].AsInt32();
                if (_skipRequested) actor.Position = new Vector3(x, FloorHeight(new Vector3(x, actor.Position.Y, z)), z);
                else Battle?.ScriptedWalk(actor.Id, x, z);
                return Error.Ok;
            }
            case "room.group":
                if (PartFlag(args, "hidden")) _hiddenGroups.Add(PartOr(args, "group", 0));
                else _hiddenGroups.Remove(PartOr(args, "group", 0));
                return Error.Ok;
            case "room.platforms":
                // An absent value leaves the state untouched.
                if (args.ContainsKey("frozen")) _platformsFrozen = PartOr(args, "frozen", 0) != 0;
                if (args.ContainsKey("hold")) _platformHold = PartOr(args, "hold", 0);
                return Error.Ok;
            case "room.platform":
            {
                // A platform switched off stops and its group hides with it.
                int index = PartOr(args, "platform", 0);
                if (index < 0 || index >= _platforms.Count) return Error.Ok;
                _platforms[index].Off = !PartFlag(args, "on");
                if (_platforms[index].Off) _hiddenGroups.Add(_platforms[index].Group);
                else _hiddenGroups.Remove(_platforms[index].Group);
                return Error.Ok;
            }
            case "room.animation":
            {
                // 001's room rule starts, or pauses and resumes, the group scripts and swings of the index.
                RoomMechanics mechanics = new();
                mechanics.GroupScripts.AddRange(_groupScripts);
                mechanics.Swings.AddRange(_swings);
                mechanics.TriggerAnimation(PartOr(args, "index", 0), PartFlag(args, "start"));
                return Error.Ok;
            }
            case "room.cutaway":
                _cutaway = PartFlag(args, "enabled");
                return Error.Ok;
            case "room.first_person":
                _hideFirstPerson = PartFlag(args, "enabled");
                return Error.Ok;
            case "palette.transform":
            {
                // Colour deltas are divided by unit, 31 by default, so a delta of 31 gives 1.0.
                Vector3 delta = Retail(args["delta"].AsGodotArray()) / PartOr(args, "unit", 31f);
                string scope = args.GetValueOrDefault("scope", "").AsString();
                TransformPalette(scope == "actor" ? actor?.Id ?? "" : scope, PartOr(args, "op", 0), delta, PartOr(args, "fade", 0));
                return Error.Ok;
            }
            case "sky.show":
                _skyVisible = PartFlag(args, "visible");
                return Error.Ok;
            case "sky.offset":
                _skyOffset = new Vector2(PartOr(args, "x", 0f), PartOr(args, "y", 0f));
                return Error.Ok;
            case "sky.parallax":
                _skyParallax = new Vector2(PartOr(args, "x", 0f), PartOr(args, "y", 0f));
                return Error.Ok;
            case "screen.transition":
                // The fade the next door takes.
                _transitionFade = (PartOr(args, "effect", 0), PartOr(args, "speed", 8));
                return Error.Ok;
            case "overlay.load":
                try { Field.LoadScreenPictures(_content.Overlay(PartOr(args, "overlay", 0))); }
                catch (Exception error) when (error is System.IO.IOException or System.IO.InvalidDataException) { Fail(error.Message); }
                return Error.Ok;
            case "effect.play":
                _eventEffect = PlayEffect(PartOr(args, "effect", 0), actor ?? Player, null);
                return Error.Ok;
            case "effect.part":
                _eventEffect?.StartPart(PartOr(args, "part", 0));
                return Error.Ok;
            case "effect.wait":
                // The receipt stays open until every effect is idle.
                WaitFor(() => _effects.All(effect => effect.Idle));
                return Error.Ok;
            case "effect.stop":
                // Each effect is cleared; one that is not armed finishes and leaves.
                foreach (FieldEffect effect in _effects) effect.Clear();
                return Error.Ok;
            case "music.load":
                _musicSlots[PartOr(args, "slot", 0).ToString()] = args["music"].AsString();
                return Error.Ok;
            case "music.release":
                _musicSlots.Remove(PartOr(args, "slot", 0).ToString());
                return Error.Ok;
            case "music.play" or "music.crossfade":
            {
                // The same track is not restarted while it plays.
                if (_musicSlots.GetValueOrDefault(PartOr(args, "slot", 0).ToString()) is not { } asset) return Error.Ok;
                if (asset != _musicAsset || !MusicPlaying) PlayMusic(asset, PartOr(args, "volume", 127) / 127f);
                return Error.Ok;
            }
            case "music.volume":
                // A volume change is ignored while no music plays.
                if (MusicPlaying) MusicLevel(PartOr(args, "volume", 0) / 127f);
                return Error.Ok;
            case "music.stop":
            {
                MusicStop stop = new() { asset = _musicSlots.GetValueOrDefault(PartOr(args, "slot", 0).ToString()), view = this };
                WaitFor(stop.Done);
                return Error.Ok;
            }
            case "music.bar":
            {
                BarWait wait = new() { bar = PartOr(args, "bar", 0), view = this };
                WaitFor(wait.Reached);
                return Error.Ok;
            }
            case "music.halt":
                _musicAsset = "";
                _driver.Stop();
                return Error.Ok;
            case "music.snapshot":
                _driver.Snapshot();
                return Error.Ok;
            case "sound.play":
                PlaySound(args["sound"].AsString(), PartOr(args, "volume", 127), PartOr(args, "pan", -1), PartOr(args, "group", -1));
                return Error.Ok;
            case "sound.stop":
                if (PartFlag(args, "all")) _driver.StopSounds(-1);
                else if (args.ContainsKey("group")) _driver.StopSounds(PartOr(args, "group", 0));
                else if (args.ContainsKey("sound")) StopSound(args["sound"].AsString());
                return Error.Ok;
            case "sound.volume" or "sound.pan":
            {
                // A group slide comes before a single sound's, which slides only a sound started by
                // name (001's event presenter).
                bool panning = type == "sound.pan";
                int value = PartOr(args, panning ? "pan" : "volume", 0), frames = PartOr(args, "frames", 0);
                if (args.ContainsKey("group")) _driver.SlideGroup(PartOr(args, "group", 0), panning, value, frames);
                else if (_sounds.TryGetValue(args.GetValueOrDefault("sound", "").AsString(), out string sound))
                {
                    var (bank, data, vag, _, _) = _content.Sound(sound);
                    _driver.SlideSound(bank, data, vag, panning, value, frames);
                }
                return Error.Ok;
            }
            case "sound.reverb":
                _driver.Reverb(PartOr(args, "value", 0));
                return Error.Ok;
            case "sound.ambient":
                // A hold stops group 2 and keeps its resident loops to play again on release.
                if (PartFlag(args, "held"))
                {
                    _heldAmbience.AddRange(_sounds.Where(sound => sound.Key.StartsWith("resident_", StringComparison.Ordinal))
                        .Select(sound => sound.Value));
                    _driver.StopSounds(2);
                }
                else
                {
                    foreach (string asset in _heldAmbience) PlaySound(asset, 127);
                    _heldAmbience.Clear();
                }
                return Error.Ok;
            case "tile.block":
            {
                Godot.Collections.Array tile = args["tile"].AsGodotArray();
                _collision.BlockTile(tile[0].AsInt32(), tile[1].AsInt32(), PartFlag(args, "blocked"));
                return Error.Ok;
            }
            case "weather.drift":
                _rain.Drifting = PartFlag(args, "on");
                return Error.Ok;
            case "weather.set":
                _rain.Set(PartOr(args, "type", 0), PartOr(args, "intensity", 0), PartOr(args, "direction", 0),
                    PartOr(args, "strength", 1024), PartOr(args, "frames", 0));
                return Error.Ok;
            case "camera.lens":
            {
                // A zero near plane falls back to 64, and a zero far plane to 4096; the far value
                // is in steps of 128.
                int value = PartOr(args, "value", 0);
                if (args.GetValueOrDefault("property", "").AsString() == "near") _eventNear = value != 0 ? value : 64;
                else _eventFar = value != 0 ? value * 128 : 4096;
                return Error.Ok;
            }
            case "ability.learn":
            {
                // Flag 177 reports the learning by 001's event rule.
                SetFlag(177, FieldEventPresenter.LearnAbility(Abilities, PartOr(args, "action", 0), PartFlag(args, "learn"),
                    () => Battle?.Assign(Abilities, ChainButtons, DefenseButtons)));
                Done();
                return Error.Ok;
            }
            case "game.ending":
                // As 001's event presenter and field: the game has ended and flag 0 plus one (at most
                // 99) counts the clears; the clear is recorded and the sound stopped before the ending
                // scene takes over. A kept (demonstration) field leaves the scene to its owner.
                GameEnded = true;
                Clears = Math.Min(99, FlagValue(0) + 1);
                if (KeepScene) return Error.Ok;
                RecordClear();
                _driver.Stop(); _driver.StopAllSounds();
                RunEnding(MapPercent(), TitleCount, ClearedSave(), GetTree());
                return Error.Ok;
            case "pad.vibrate":
                if (PartOr(args, "pattern", 0) < 0) Vibration.Stop();
                else Vibration.Start(args["envelope"].AsGodotArray().Select(value => (byte)value.AsInt32()).ToArray(), 1);
                return Error.Ok;
        }
        // The rest are the engine's own commands, built from the same arguments.
        CalnoDex.Data.FieldCommand command;
        try
        {
            command = EngineCommand(type, args, actor?.Id ?? args.GetValueOrDefault("actor", "").AsString(), actor?.Node);
        }
        catch (ArgumentException)
        {
            return Error.Unavailable;
        }
        // Authored frame counts are at the event rate, 30 a second unless the command says.
        command = command with { Awaited = awaited, FrameRate = PartOr(args, "frame_rate", 30f) };
        return Field.Present(in receipt, command, done => { if (awaited) _completions.Add(done); });
    }

    /// <summary>
    /// Changes to the ending scene, then hands it the tally, the maps, the titles and the cleared
    /// save. The save is made before the change, while the field's actors still stand; the tally
    /// reads the record when the ending reaches its results. The field's sound driver goes with
    /// the field, so the ending plays no menu sounds.
    /// </summary>
    async void RunEnding(int mapPercent, int titles, Godot.Collections.Dictionary cleared, SceneTree tree)
    {
        await GetNode<CalnoDex.SceneManager>("/root/SceneManager").ChangeScene(Ending.Ending.Scene, 0.4);
        if (tree.CurrentScene is not Ending.Ending ending) return;
        ending.Score = screen => screen.Reckon(EnemyKills, WeaponAttacks, MaxChain, Clears, TimeTrials.Count,
            Clears > 0 ? BestClearMinutes : PlayFrames / 3600, StreakScore, OtherScore);
        ending.MapPercent = mapPercent; ending.Titles = titles; ending.ClearSave = () => cleared;
    }
}
