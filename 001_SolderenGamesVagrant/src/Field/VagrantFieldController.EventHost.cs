using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using CalnoDex.Flow;
using CalnoDex.Imaging;
using Solderen.Games.Vagrant.Battle;
using Solderen.Games.Vagrant.Installation;

namespace Solderen.Games.Vagrant.Field;

/// Hands the interpreter's presentation to the concrete engine objects — it's
/// the only place allowed to know both — and gathers the per-frame field
/// mechanisms: jump arcs, crates, doors, platforms, effects and scripted pads.
public sealed partial class VagrantFieldController : IFieldHost, IFieldEventHost, IFieldMenuHost, IFieldBattleHost<FieldActor>, IRoomConditionContext, IFlowPresentation<EventCommand>, IDisposable
{
    // ----- IFieldBattleHost -----

    void IFieldBattleHost<FieldActor>.BreakCrate(string id)
    {
        // A null from Break means no crate broke, so nothing sounds.
        if (_crates.Break(id) == null) return;
        // The break sound is only presentation: any failure looking it up or playing it is
        // swallowed, and the crate stays broken.
        try
        {
            ((IFieldEventHost)this).PlaySound("effect_50_p128", 127, -1);
        }
        catch { }
    }

    void IFieldBattleHost<FieldActor>.Materialise(FieldActor actor, bool appear) => ((IFieldEventHost)this).MaterialiseActor(actor.Id, appear);
    bool IFieldBattleHost<FieldActor>.Materialising(FieldActor actor) => _materialising.ContainsKey(actor);

    /// <summary>
    /// Returns null when the field has no actor with that id.
    /// </summary>
    FieldActor IFieldBattleHost<FieldActor>.CreateCrateActor(string id) => !_field.HasActor(id) ? null : new FieldActor(id, character: -1) { Presentation = _field };
    void IFieldBattleHost<FieldActor>.OnBattleClear() { }

    // ----- IFieldEventHost -----

    FieldInventory IFieldEventHost.Inventory => Inventory;
    PlayRecord IFieldEventHost.Record => Record;
    EventInterpreter IFieldEventHost.Events => _events;
    RoomMechanics IFieldEventHost.Mechanics => _mechanics;
    RoomCollision IFieldEventHost.Collision => _collision;
    int IFieldEventHost.Zone => Zone;
    int IFieldEventHost.Map => Map;
    bool IFieldEventHost.HudShown { get => HudShown; set => HudShown = value; }
    int IFieldEventHost.EnteredMarker { set => EnteredMarker = value; }
    bool IFieldEventHost.Unmapped { set => _unmapped = value; }
    bool IFieldEventHost.GameEnded { set { } }

    /// <summary>
    /// Out-of-range flag reads give 0; SetFlag below ignores out-of-range writes.
    /// </summary>
    int IFieldEventHost.FlagValue(int index) => index >= 0 && index < _events.Flags.Length ? _events.Flags[index] : 0;
    void IFieldEventHost.SetFlag(int index, int value)
    {
        if (index >= 0 && index < _events.Flags.Length) _events.Flags[index] = value;
    }

    void IFieldEventHost.Complete(in PresentationReceipt receipt) => _events.Complete(receipt);
    void IFieldEventHost.WaitFor(in PresentationReceipt receipt, Func<bool> done) => _events.WaitFor(receipt, done);

    void IFieldEventHost.Vibrate(byte[] envelope)
    {
        // Hands the `vibrate` opcode's byte pattern to the engine's own device,
        // which owns the timing and releases the motors when the pattern ends.
        if (envelope != null) _vibration.Start(envelope, 0);
        else _vibration.Stop();
    }

    void IFieldEventHost.ShowHud(bool shown)
    {
        HudShown = shown;
        Battle?.ShowHud(shown);
    }

    // ----- scripted assists (place_human / switchmode / magiccast / end_arts_scene / room_*) -----

    int IFieldEventHost.HostileCount() => Battle?.HostileCount() ?? 0;

    void IFieldEventHost.SuspendEnemies(bool suspended)
    {
        if (Battle == null) return;
        foreach (var combatant in Battle.Combatants.Values)
            if (!ReferenceEquals(combatant, Battle.Ashley)) combatant.Suspended = suspended;
    }

    void IFieldEventHost.AssignAbilities() => Battle?.Assign(Inventory.Abilities, Inventory.ChainButtons, Inventory.DefenseButtons);

    void IFieldEventHost.ForgetEnemies(int zone, int map) => _session.ForgetRoomEnemyMemory(zone, map);

    // ----- overlays -----

    void IFieldEventHost.LoadOverlay(int overlay)
    {
        var overlayDocument = _content.Overlay(overlay);
        // Parsing a fresh copy keeps the content's overlay document apart from this read; a
        // document with no "layers" array loads nothing and leaves the current pictures as they
        // are.
        if (System.Text.Json.Nodes.JsonNode.Parse(overlayDocument.ToJsonString())?["layers"] is not System.Text.Json.Nodes.JsonArray layers)
            return;
        var pictures = new List<(RasterImage, Rgba32?)>(layers.Count);
        foreach (var layer in layers)
        {
            if (layer is not System.Text.Json.Nodes.JsonObject node) continue;
            var image = node["image"]?.GetValue<string>();
            // Layers without an image, or whose image does not resolve, are dropped, so the
            // picture list can be shorter than the layer list.
            if (image == null) continue;
            var picture = _content.Image(image);
            if (picture == null) continue;
            // A fill of 0 means no fill colour; any other value is read as a 16-bit colour.
            var fill = node["fill"]?.GetValue<int>() ?? 0;
            pictures.Add((picture, fill != 0 ? TitleConversion.ToColor((ushort)fill, false) : null));
        }
        _field.LoadScreenPictures(pictures);
    }

    /// Tallies the game's results and, when the win is new, activates the results
    /// presenter. The field only loses control after the player winds through
    /// the chart and its deferred upgrade is applied.
    private bool OpenResults()
    {
        // Without Ashley or the results data there is nothing to tally, and the caller does not
        // mark the results active.
        if (Battle?.Ashley == null || _content.Data("results") is not JsonObject data) return false;
        // The presenter and its two layers are built on the first open and reused afterwards.
        if (_results == null)
        {
            _resultsScreen = _host.CreatePs1Screen("Results", 24);
            _resultsOverlay = _host.CreateScreenOverlay("ResultsPrompt", 25);
            if (_content.Image("hud_labels") is RasterImage labels) _resultsOverlay.RegisterAtlas("labels", labels);
            _results = new ResultsPresenter(_resultsScreen, _resultsOverlay, VisibleLines, PixelAspect, visible =>
            {
                if (_resultsScreen != null) _resultsScreen.Visible = visible;
                if (!visible) _resultsOverlay?.ClearLayer("results_prompt");
            })
            { Sound = MenuSound, StopSound = id => _driver.StopSound("", null, id) };
            _results.Configure(_content.Read("SMALL/RANK.DIS"), data, _lettering);
        }
        // Runs before the tally so whatever it adds to the record counts in the score.
        Record.ApplyHealBonus();
        // With no clears the time is play frames over 3600, truncated: 216000 frames give 60
        // minutes.
        var score = _results.Reckon(Record.EnemyKills, Record.WeaponAttacks, Record.MaxChain, Record.Clears,
            Record.TimeTrials.Count, Record.Clears > 0 ? Record.BestClearMinutes : PlayFrames / 3600,
            Record.StreakScore, Record.OtherScore);
        var postCue = FieldInventory.ResultsMusicAsset(_musicAsset);
        _events.SetMusicSlot(2, postCue);
        ((IFieldEventHost)this).StartMusic(postCue, (int)MathF.Round(_musicLevel * 127));
        _results.Open((int)score, MapPercent(), Record.TitleCount, Battle.Ashley.Strength, Battle.Ashley.Intelligence,
            Battle.Ashley.Agility);
        return true;
    }
    /// The cleared state the field builds for the Title Saver: ordinary
    /// saving plus the clear condition and every map's final visit count, so
    /// the next game copies the percentage instead of recounting it.
    private JsonObject BuildClearedSave()
    {
        var mover = Player;
        // Returns null when there is no player or Ashley is not a battle combatant.
        if (mover == null || Battle?.Ashley is not FieldBattleController<FieldActor>.Combatant ashley) return null;
        // Copied first so the saved record carries the current play time.
        Record.PlayFrames = PlayFrames;
        var point = mover.MapPosition;
        // Floor, not a cast, so negative positions land in the lower tile: X of -1 is tile -1, X
        // of 300 is tile 2.
        int tileX = (int)System.MathF.Floor(point.X / 128f);
        int tileZ = (int)System.MathF.Floor(point.Z / 128f);
        return SaveCardStore.ToClearedSave(SaveCardStore.BuildSave(Zone, Map, tileX, tileZ, mover.Facing,
            i => i >= 0 && i < _events.Flags.Length ? _events.Flags[i] : 0, Inventory, Record, ashley,
            Battle.Drawn, HudShown, Options, Gameplay.Yaw, Gameplay.TargetDistance, MapPercent()));
    }

    /// Steps the results and award screens, and lets the scene's pad-held
    /// loop music and weather follow until the player leaves the menu.
    private void StepResults()
    {
        if (!_resultsActive || _results == null) return;
        if (_results.Showing)
        {
            ((IFieldMenuHost)this).DimField(ResultsDim * System.Math.Min(1f, ++_resultsDimFrames / 8f));
            // The press is consumed in the same frame it is read, so one press reaches the
            // presenter once.
            var pressed = _events.IsButtonPressed(EventButtons.Circle); _events.ClearButtons(EventButtons.Circle);
            if (_results.Step(pressed))
                return;
            // Reaching here means Step returned false; a negative index means the award has no
            // stat to grow.
            int bonusStat = FieldInventory.BonusStatIndex(_results.Result.Icon);
            if (bonusStat >= 0)
                Inventory.Grow(Battle?.Ashley, bonusStat, _results.Result.Count, true);
        }
        // After the chart closes, the dim falls 0.09 per frame, e.g. 0.45 clears in five frames;
        // only at zero does the results flag drop, which releases the script's wait.
        if (_dimAlpha > 0)
            ((IFieldMenuHost)this).DimField(System.Math.Max(0f, _dimAlpha - 0.09f));
        else _resultsActive = false;
    }
    bool IFieldEventHost.OpenResults(in PresentationReceipt receipt)
    {
        // On failure no wait is registered and the interpreter is told the results did not open.
        if (!OpenResults()) return false;
        _resultsActive = true; _resultsDimFrames = 0;
        // The script resumes only after the dim has fully faded, not when the chart closes.
        _events.WaitFor(receipt, () => !_resultsActive);
        return true;
    }

    void IFieldEventHost.RunEnding()
    {
        // The clear is recorded and audio stopped before control passes to the ending; the tally
        // closure and BuildClearedSave run later, when the ending calls them, and read the record
        // as it is then.
        Record.RecordClear(PlayFrames, MapPercent(), _events.Flags, Inventory.Arts, Inventory.Abilities);
        _driver.Stop(); _driver.StopAllSounds();
        _onEnding(screen => screen.Reckon(Record.EnemyKills, Record.WeaponAttacks, Record.MaxChain,
                Record.Clears, Record.TimeTrials.Count, Record.Clears > 0 ? Record.BestClearMinutes : PlayFrames / 3600,
                Record.StreakScore, Record.OtherScore), MapPercent(), Record.TitleCount,
            BuildClearedSave, MenuSound);
    }

    void IFieldEventHost.SetPlatformEnabled(int platform, bool on)
    {
        // The platform's group keeps its hidden state as well, so it survives
        // the platform leaving and re-entering the player's range.
        if (RoomDocument?["platforms"] is System.Text.Json.Nodes.JsonArray table
            && platform >= 0 && platform < table.Count)
        {
            // The document table and the mechanics list are range-checked separately, so either
            // can apply without the other.
            if (table[platform]?["group"]?.GetValue<int>() is int group)
            {
                if (on) _hiddenGroups.Remove(group); else _hiddenGroups.Add(group);
            }
        }
        if (platform >= 0 && platform < _mechanics.Platforms.Count)
            _mechanics.Platforms[platform].Off = !on;
    }

    void IFieldEventHost.SetRoomGroupHidden(int group, bool hidden)
    {
        if (hidden) _hiddenGroups.Add(group); else _hiddenGroups.Remove(group);
    }

    void IFieldEventHost.SwapRoomGroups(int first, int second)
    {
        // Exchange the two groups' hidden flags and the two group definitions,
        // so either line can take over later.
        bool firstWas = _hiddenGroups.Contains(first), secondWas = _hiddenGroups.Contains(second);
        // The hidden flags swap even when either index is outside the group table.
        if (secondWas) _hiddenGroups.Add(first); else _hiddenGroups.Remove(first);
        if (firstWas) _hiddenGroups.Add(second); else _hiddenGroups.Remove(second);
        if (RoomDocument?["room_groups"] is System.Text.Json.Nodes.JsonArray table
            && first >= 0 && second >= 0 && first < table.Count && second < table.Count)
        {
            // A JsonNode can have only one parent, so each group is cloned before reassignment;
            // assigning one slot's node straight into the other would throw while it is still held
            // by the array.
            var kept = table[first]?.DeepClone();
            var moved = table[second]?.DeepClone();
            table[first] = moved; table[second] = kept;
        }
        // Drops the cached group list so nothing keeps the pre-swap definitions.
        _roomGroups = null;
    }

    void IFieldEventHost.SetWeatherDrift(bool on) => _rain.Drifting = on;

    // ----- effects -----

    void IFieldEventHost.SetWeather(int type, int intensity, int direction, int strength, int frames)
    {
        _rain.Set(type, intensity, direction, strength, frames);
    }

    void IFieldEventHost.PlayEventEffect(int effect, string actor)
    {
        // The event-driven effect slot holds exactly one manager per scene:
        // a new one replaces the old while the old is still armed.
        if (_eventEffect is { Armed: true } earlier && _effects.Remove(earlier)) earlier.Dispose();
        // An unresolved actor falls back to the player, which serves as both source and anchor.
        var source = ResolveActor(actor) ?? Player;
        _eventEffect = SpawnEffect(effect, source, source, fromOrigin: true);
    }

    /// Starts one part of the current event effect.
    void IFieldEventHost.StartEventEffectPart(int part) => _eventEffect?.StartPart(part);

    /// <summary>
    /// True when no effects are running, since TrueForAll holds on an empty list.
    /// </summary>
    bool IFieldEventHost.AllEffectsIdle() => _effects.TrueForAll(effect => effect.Idle);
    void IFieldEventHost.StopAllEffects()
    {
        // The event-driven slot frees when its effect finishes; until that
        // moment it is only cleared, not disposed.
        foreach (var effect in _effects)
            if (ReferenceEquals(effect, _eventEffect) && effect.Armed)
                effect.Clear();
            else effect.Dispose();
        // Only the armed event effect survives; everything else was disposed in the loop above.
        _effects.RemoveAll(effect => !ReferenceEquals(effect, _eventEffect) || !effect.Armed);
        // A disarmed event effect was disposed above, so the slot is released.
        if (_eventEffect is { Armed: false }) _eventEffect = null;
    }

    // ----- background layers -----

    void IFieldEventHost.SetSkyVisible(bool visible) => _field.SetBackgroundLayerEnabled("sky", visible);
    void IFieldEventHost.SetSkyOffset(System.Numerics.Vector2 offset) { }
    void IFieldEventHost.SetSkyParallax(System.Numerics.Vector2 parallax) { }

    // ----- actors -----

    bool IFieldEventHost.SpawnActor(string actor, int character, int tileX, int tileZ, bool virtualActor)
        => Spawn(actor, character, tileX, tileZ, virtualActor);

    void IFieldEventHost.SetActorFlags(string selector, int flags, int weapon)
    {
        foreach (var target in Targets(selector))
        {
            target.Flags = flags;
            // Visible only when bits 0 and 1 are both set: flags 3 or 7 show the actor, 1 or 2
            // hide it.
            target.Visible = (flags & 3) == 3;
            // Bit 2 runs the animation at normal speed; clearing it freezes the pose.
            _field.SetActorAnimationSpeed(target.Id, (flags & 4) != 0 ? 1f : 0f);
            target.ShadowShown = (flags & 64) != 0;
            // Weapon bit 1 leaves the weapon as it is; otherwise bit 0 draws or sheathes it, so 2
            // and 3 change nothing, 1 draws, 0 sheathes.
            if ((weapon & 2) == 0)
                target.WeaponOut = (weapon & 1) != 0;
        }
        Battle?.ShowWeapons();
    }

    void IFieldEventHost.SetNonPlayerActorsShown(bool shown)
    {
        foreach (var actor in Actors.Values)
        {
            // The player slot and character 0 are never touched.
            if (actor.Id == "slot:0" || actor.Character == 0) continue;
            // Only bit 0 is toggled, so an actor whose bit 1 is clear stays hidden even when
            // shown.
            actor.Flags = shown ? actor.Flags | 1 : actor.Flags & ~1;
            actor.Visible = (actor.Flags & 3) == 3;
        }
    }

    void IFieldEventHost.SetActorLook(string selector, int speed, System.Numerics.Vector3? point, string target)
    {
        foreach (var actor in Targets(selector))
        {
            actor.LookSpeed = speed;
            // `set_look_point` arrives pre-transformed into the map frame
            // (point -y dz); `set_look_target` keeps its raw actor block and
            // is transformed every frame at its target's live position, where
            // the brain's looker solver applies it once.
            actor.LookPointValue = point;
            actor.LookTargetActor = target != null ? ResolveActor(target) : null;
        }
    }

    bool IFieldEventHost.DeleteActors(string selector)
    {
        // Snapshotted because the loop removes entries from Actors.
        foreach (var target in Targets(selector).ToList())
        {
            // Skipped here; it goes with the slot-one block.
            if (target.Id == "slot:1") continue; // rides with the slot-one block
            // Runs while the target is still in Battle and Actors.
            RememberEnemies();
            Battle?.RemoveActor(target.Id);
            _roomActorIndex.Remove(target.Id);
            Actors.Remove(target.Id);
            // Children of the deleted actor are detached so none keeps a removed parent.
            foreach (var holder in Actors.Values)
                if (ReferenceEquals(holder.ParentActor, target)) holder.ParentActor = null;
            _field.RemoveActor(target.Id);
        }
        return true;
    }

    /// Puts one actor on another's bone skeleton.
    void IFieldEventHost.AttachActor(string actor, string target, int bone)
    {
        var moving = ResolveActor(actor);
        if (moving == null) return;
        // Keep the facing across the switch: re-facing would walk from the
        // sector-template value to the held attachment angle over several
        // frames, so the fresh child would spin instead of standing in its
        // state-block pose the moment it takes parentage.
        float held = moving.Facing;
        // An unresolved target leaves the actor with no parent.
        moving.ParentActor = ResolveActor(target); moving.Facing = held; moving.ParentBone = bone;
        moving.MapPosition = System.Numerics.Vector3.Zero; moving.MapAngles = System.Numerics.Vector3.Zero;
    }

    void IFieldEventHost.TintActor(string actor, System.Numerics.Vector3 color)
    {
        var target = ResolveActor(actor); if (target == null) return;
        // update_hierarchy 8: drop off the source's illumination and drive the
        // figure from the arg's own (zero restores the source-lit branch).
        target.Tinted = color != System.Numerics.Vector3.Zero;
        // A zero colour clears the tint and leaves the actor's light as it was.
        if (target.Tinted) Light(target, color);
    }

    /// update_hierarchy 32/64 write a state-block motion-effect pointer and flip
    /// the actor word's bit 0x10000 on (trail dots) / off (dashes): record the
    /// sampled body-space segment a dot manager walks, or retire every trail.
    private void SetTrail(FieldActor actor, int part, int style, bool on)
    {
        if (!on) { _trails.EndAll(); return; }
        if (actor == null) return;
        // The dots composite a bonus pass over the graph's glow strip: that
        // strip's pair is the record the asset's texture rectangle opens with,
        // not row 0 (the idle chart).
        if (_trailAtlas == null && _content.Data("effect_000") is JsonObject trailGraph)
        {
            var table = trailGraph["records"] as JsonArray;
            var strips = trailGraph[TrailKey] as JsonArray;
            // The atlas is loaded only while it is still null, so a missing image is looked up
            // again on the next trail.
            _trailStrips = new System.Numerics.Vector4[strips?.Count ?? 0];
            for (int style2 = 0; style2 < _trailStrips.Length; style2++)
            {
                int record = strips[style2]?.GetValue<int>() ?? 0;
                // A record outside the table, or without a four-value rect, leaves that strip at
                // zero.
                if (table != null && record < table.Count
                    && (table[record] as JsonObject)?["rect"] is JsonArray rect && rect.Count >= 4)
                    _trailStrips[style2] = new System.Numerics.Vector4(
                        rect[0]?.GetValue<float>() ?? 0, rect[1]?.GetValue<float>() ?? 0,
                        rect[2]?.GetValue<float>() ?? 0, rect[3]?.GetValue<float>() ?? 0);
            }
            if (trailGraph["atlas"]?.GetValue<string>() is string file)
                _trailAtlas = _content.Image(file);
        }
        // The dot stream spans from the raised arm's hand bone outward along the
        // forearm by the reach actor-block field 0x940 names — one bone, not the
        // chain from the shoulder.
        var geometry = _content.Character($"character_{actor.Character:X2}");
        var lengths = geometry?.Definition["bone_lengths"] as System.Text.Json.Nodes.JsonArray;
        // A part whose high nibble is 0x40 uses the actor's weapon reach, e.g. part 0x42; any
        // other part reads its bone length, and a part past the table gives a zero reach.
        float reach = (part & 0xF0) == 0x40 ? actor.WeaponReach : lengths is { } && part < lengths.Count ? lengths[part]?.GetValue<float>() ?? 0f : 0f;
        // Colours repeat every ten styles: style 13 takes colour 3.
        _trails.Add(actor.Id, part, reach, style, _content.TrailColour(style % 10));
    }

    /// update_hierarchy 32/64: paint every active trail manager. A dot sits on
    /// the sampled arm's extended line (body space) at its recorded distance,
    /// spinning about its own axis, then rides its parent's current 3D matrix.
    private void StepTrails()
    {
        // The atlas texture is registered once, on the first frame it is available.
        if (_trailAtlas != null && !_trailAtlasRegistered)
        {
            _field.RegisterTexture("trail_atlas", _trailAtlas);
            _trailAtlasRegistered = true;
        }
        // Without an atlas a 1x1 size is passed so the trails still present untextured.
        var size = _trailAtlas != null
            ? new System.Numerics.Vector2(_trailAtlas.Width, _trailAtlas.Height)
            : System.Numerics.Vector2.One;
        _trails.PresentTo(_field, TrailKey,
            _trailAtlas != null ? "trail_atlas" : null, size, _trailStrips,
            (actorId, part, length) =>
            {
                // An actor that has gone gives no segment.
                if (!Actors.TryGetValue(actorId, out var holder)) return null;
                var held = holder.BonePosition(part);
                // The segment runs from the bone to a point the given length back along the bone's
                // -X axis.
                return (held, holder.BonePoint(part, new System.Numerics.Vector3(-length, 0, 0)));
            }, 128f, EffectLayer);
    }

    /// Registers the trap panel texture once and presents the room's trap
    /// panels, whose cleared state the room keeps in script flags.
    private void StepTrapPanels()
    {
        if (_trapPanelImage != null && !_trapPanelRegistered)
        {
            _field.RegisterTexture("trap_panel", _trapPanelImage);
            _trapPanelRegistered = true;
        }
        var size = _trapPanelImage != null
            ? new System.Numerics.Vector2(_trapPanelImage.Width, _trapPanelImage.Height)
            : System.Numerics.Vector2.One;
        _traps.PresentPanelsTo(_field, TrapPanelKey,
            _trapPanelImage != null ? "trap_panel" : null, size, _trapPanelTiles,
            TrapsCleared, point => FloorAt(point), 128f, TrapPanelPull, EffectLayer);
    }

    private void StepSwings()
    {
        // Group swings are short sector-1 motors: each aims its group actor one
        // step further along the spin phase (only while that actor is materialised).
        _mechanics.StepSwings(group => _field.HasActor(group.ToString()), swing =>
        {
            string actor = swing.Group.ToString();
            if (!_field.HasActor(actor)) return;
            // A full turn is 4096 units: an angle of 1024 gives 90 degrees.
            float degrees = swing.Angle * 360f / 4096f;
            // Y and Z turns are negated but X is not; any axis other than "x" or "y" turns about
            // Z.
            var rotation = swing.Axis == "y" ? new System.Numerics.Vector3(0, -degrees, 0)
                : swing.Axis == "x" ? new System.Numerics.Vector3(degrees, 0, 0) : new System.Numerics.Vector3(0, 0, -degrees);
            // Only the rotation changes; the actor keeps its current position.
            _field.SetActorTransform(actor, _field.ActorPosition(actor), rotation, System.Numerics.Vector3.One);
        });
    }
    /// <summary>
    /// Floor heights are truncated to whole units for the group scripts.
    /// </summary>
    private void StepGroupScripts() => _mechanics.StepGroupScripts(
        (x, y, z) => (int)_collision.FloorHeight(new System.Numerics.Vector3(x, y, z),
            point => _mechanics.PlatformTop(point),
            point => _crates.CrateTop(point)),
        (group, hidden) => { if (hidden) _hiddenGroups.Add(group); else _hiddenGroups.Remove(group); },
        sound => ((IFieldEventHost)this).PlaySound($"room{Zone:d3}{Map:d2}_{sound}_p128", 127, -1),
        sound => ((IFieldEventHost)this).StopSound($"room{Zone:d3}{Map:d2}_{sound}"),
        (group, position, rotation) =>
        {
            string sector = group.ToString();
            // Absent sectors are a command, not an error: each one not found
            // is skipped silently.
            if (!_field.HasActor(sector)) return;
            const float DegreesPerUnit = 360f / 4096f;
            // Same convention as the swings: the position goes through the retail-space matrix, X
            // rotation keeps its sign, Y and Z are negated.
            var place = System.Numerics.Vector3.Transform(position, FieldActor.RetailSpaceMatrix);
            var rotation3 = new System.Numerics.Vector3(rotation.X * DegreesPerUnit,
                -rotation.Y * DegreesPerUnit, -rotation.Z * DegreesPerUnit);
            _field.SetActorTransform(sector, place, rotation3, System.Numerics.Vector3.One);
        });

    void IFieldEventHost.SetActorTrail(string actor, int part, bool on) => SetTrail(ResolveActor(actor), part, 0, on);

    void IFieldEventHost.CollapseActors(string selector, bool animate)
    {
        foreach (var actor in Targets(selector))
        {
            if (actor.Id == "slot:1") continue;
            FieldBattleController<FieldActor>.Combatant combatant = null;
            // With no battle, or no combatant for this actor, the actor still collapses and only
            // the Dead flag is skipped.
            Battle?.Combatants.TryGetValue(actor.Id, out combatant);
            if (animate)
            {
                // The interpolation writes 0x46 in decimal, so an actor with no combatant plays
                // "base_70".
                actor.Animate($"{combatant?.Set ?? "base"}_{0x46}", 6);
            }
            if (combatant != null) combatant.Dead = true;
        }
    }

    (int TileX, int TileZ)? IFieldEventHost.ActorTile(string actor)
    {
        var target = ResolveActor(actor);
        // Same floor division by 128 as the saved position, so -1 maps to tile -1.
        return target == null ? null : ((int)System.MathF.Floor(target.MapPosition.X / 128f), (int)System.MathF.Floor(target.MapPosition.Z / 128f));
    }

    /// The distance and turn between two resolved actors.
    (float Distance, float Turn)? IFieldEventHost.MeasureActors(string actor, string target)
    {
        var left = ResolveActor(actor); var right = ResolveActor(target);
        if (left == null || right == null) return null;
        return (System.Numerics.Vector3.Distance(left.MapPosition, right.MapPosition), left.FacingToward(right.MapPosition));
    }

    void IFieldEventHost.SetActorWeaponModel(string selector, bool own, string asset)
    {
        foreach (var actor in Targets(selector))
            if (Battle != null && Battle.Combatants.TryGetValue(actor.Id, out var combatant)) Arm(combatant, own ? combatant.OwnWeapon : asset);
        Battle?.ShowWeapons();
    }

    void IFieldEventHost.FaceActorToActor(string actor, string target, float speed)
    {
        if (ResolveActor(actor) is not FieldActor mover || ResolveActor(target) is not FieldActor other) return;
        // set_facing_actor: the turn arg's low nibble is just the timing —
        // arg & 0xF (shortest) rides along as the angular speed.
        mover.TurnTo(mover.FacingToward(other.MapPosition), 0, speed);
    }

    void IFieldEventHost.MaterialiseActor(string actor, bool reappear)
    {
        var subject = ResolveActor(actor);
        if (subject == null) return;
        // The absorption loop blends each body palette entry toward the pixel
        // behind it; the source colour is the keep's tint-table entry (the
        // effect's own tint, or its anchor's, else the floor sector's).
        var source = subject.Tinted ? subject.Light
            : subject.ParentActor != null ? subject.ParentActor.Light : FloorLight(subject);
        // A reappearing actor is made visible before the blend starts.
        if (reappear) { subject.Visible = true; subject.Apply(); }
        // Stage 9 begins a reappearance and stage 6 a vanish (the stages StepMaterialise steps);
        // the tint and source colour are captured now, at the start.
        _materialising[subject] = (reappear ? 9 : 6, 0, subject.Tinted, source);
    }

    void IFieldEventHost.RedrawPlayerWeapon(in PresentationReceipt receipt, bool drawn, int set)
    {
        Battle?.SetWeapon("slot:0", drawn ? 1 : 0);
        _events.Complete(receipt);
    }

    void IFieldEventHost.WalkActorPath(string actor, int x, int z, bool snap)
    {
        var target = ResolveActor(actor); if (target == null) return;
        // A snap drops the actor onto the floor at the target point and skips the walk.
        if (snap) { target.MapPosition = new System.Numerics.Vector3(x, FloorHeight(new System.Numerics.Vector3(x, target.MapPosition.Y, z)), z); return; }
        Battle?.ScriptedWalk(target.Id, x, z);
    }

    void IFieldEventHost.FaceActorToTile(string actor, int tileX, int tileZ, float speed)
    {
        if (ResolveActor(actor) is not FieldActor target) return;
        // Faces the tile centre: tile 3 gives 3 * 128 + 64 = 448.
        var toward = new System.Numerics.Vector3(tileX * 128 + 64, target.MapPosition.Y, tileZ * 128 + 64);
        // The fixed turn arg's low nibble is just the timing, and retail's
        // fixed form uses that nibble directly (arg & 0xF) as the turn speed.
        target.TurnTo(target.FacingToward(toward), 0, speed);
    }

    void IFieldEventHost.SetActorsWeaponMode(string selector, int mode)
    {
        foreach (var target in Targets(selector)) Battle?.SetWeapon(target.Id, mode);
    }

    void IFieldEventHost.RestoreActor(string actor)
    {
        var target = ResolveActor(actor); if (target == null) return;
        // Only actors with a combatant are restored.
        if (Battle?.Combatants.TryGetValue(target.Id, out var combatant) ?? false) Battle.Restore(combatant, -1);
    }

    void IFieldEventHost.SetActorsDefeated(string selector, bool defeated)
    {
        foreach (var target in Targets(selector))
            if (Battle?.Combatants.TryGetValue(target.Id, out var combatant) ?? false) combatant.Dead = defeated;
    }

    // ----- audio -----

    bool IFieldEventHost.MusicPlaying => _driver.MusicPlaying;
    string IFieldEventHost.MusicAsset => _musicAsset;

    void IFieldEventHost.StartMusic(string asset, int volume, int? fadeInFrames)
    {
        _musicAsset = asset;
        // The level is volume over 127: 127 is full, 64 about half; the asset name and level are
        // kept even when the music cannot be found.
        _musicLevel = volume / 127f;
        if (_content.Music(asset) is (var song, var instruments))
            _driver.PlayMusic(song, instruments, volume);
    }

    void IFieldEventHost.FadeMusicVolume(int volume, int frames)
    {
        _musicLevel = volume / 127f;
        _driver.Volume(volume);
    }

    void IFieldEventHost.StopMusic(string asset, bool waitForFade, in PresentationReceipt receipt)
    {
        // fade_music_volume finishes the fade by stopping the same loop. Only the slot's own track
        // stops (as the Godot field's stop does): another track, or none, plays on. The receipt
        // completes at once.
        if (asset == _musicAsset) { _musicAsset = ""; _driver.Stop(); }
        _events.Complete(receipt);
    }
}
