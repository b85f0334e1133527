/*
 * Runs the field scene's actors, palette fades, sound and music inside the partial FieldView.
 * Palette fades advance one frame per StepPalettes call and are pushed to the sky dome or to
 * matching actor nodes. Sounds are looked up through the content store and passed to the driver,
 * and each played sound is recorded under its name prefix so StopSound can stop it later. Spawn
 * builds a pivot under the field geometry, holding either an empty interaction anchor or a rigged
 * model with head turn, shadow and animations. SpawnRoomActors filters the room document's entries
 * by flags, assigns slots, spawns each entry, enlists it in Battle and restores remembered enemy
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using CalnoDex;
using CalnoDex.Flow;
using CalnoDex.World;
using Solderen.Games.Vagrant.Runtime;
using Combatant = Solderen.Games.Vagrant.Battle.FieldBattleController<Solderen.Games.Vagrant.Scenes.Field.EventActor>.Combatant;
using Palette = Solderen.Games.Vagrant.Field.PaletteState;
using EnemyState = Solderen.Games.Vagrant.Field.FieldSession.RememberedEnemy;

namespace Solderen.Games.Vagrant.Scenes.Field;

public partial class FieldView : Node3D, IScenePresentation, IFlowPresentation<EventCommand>
{
    /// <summary>
    /// Advances every fade by one frame and reapplies all palettes, including finished ones. For
    /// example, with Frames = 4 the value t becomes 0.25, 0.5, 0.75 and then exactly 1. A fade with
    /// Frames = 0 is never interpolated and only its current values are shown.
    /// </summary>
    private void StepPalettes()
    {
        foreach (var (target, palette) in _palettes)
        {
            if (palette.Elapsed < palette.Frames)
            {
                // Elapsed is incremented before the division, so the last frame lands exactly on
                // To. The float cast avoids integer division.
                float t = ++palette.Elapsed / (float)palette.Frames;
                palette.Scale = Mathf.Lerp(palette.From.Scale, palette.To.Scale, t);
                palette.Grey = Mathf.Lerp(palette.From.Grey, palette.To.Grey, t);
                palette.Offset = System.Numerics.Vector3.Lerp(palette.From.Offset, palette.To.Offset, t);
            }
            ShowPalette(target, palette);
        }
    }

    /// <summary>
    /// "sky" goes to the dome, with a zero floor and the additive flag off. "room" selects every
    /// actor id that parses as an integer. Any other target matches a single id exactly.
    /// </summary>
    private void ShowPalette(string target, Palette palette)
    {
        if (Field == null) return;
        if (target == "sky")
        {
            var dome = new ColourTransform(palette.Scale, palette.Grey, palette.Offset.ToGodot(), Vector3.Zero, false);
            Field.SetDomeTransform(ref dome);
            return;
        }
        var targets = new List<string>();
        foreach (var id in Field.Actors.Keys)
        {
            if (target == "room" ? int.TryParse(id, out _) : id == target) targets.Add(id);
        }
        Field.SetColourTransform(
            targets, new ColourTransform(palette.Scale, palette.Grey, palette.Offset.ToGodot(), palette.Floor.ToGodot(), palette.Add));
    }

    /// <summary>
    /// A missing sound or SoundMode 2 mutes the actor. A zero volume or pan field falls back to 127
    /// or to the pan computed from the actor's position.
    /// </summary>
    public void PlayActorSound(EventActor speaker, string sound)
    {
        if (!_content.HasSound(sound) || speaker.SoundMode == 2) return;
        PlaySound(sound, speaker.SoundVolume != 0 ? speaker.SoundVolume : 127,
                  speaker.SoundPan != 0 ? speaker.SoundPan : PlacedPan(speaker));
    }
    /// <summary>Share only the pan law; actor sounds keep their instrumented bank and mode byte.</summary>
    private int PlacedPan(EventActor speaker) => PlacedPan(speaker.Node.GlobalPosition);
    /// <summary>Pan and SFX-depth attenuation of a field position (.text PSQ_PlaceEnv/Cmd1400). Battle effects use the same law.</summary>
    private int PlacedPan(Vector3 place) => Placement(place).Pan;
    /// <summary>Both halves of PSQ_PlaceEnv. Releases that found nothing spatial still use the effect default.</summary>
    private (int Pan, int Depth) Placement(Vector3 place)
    {
        // With no camera in the tree, the result is centre pan 128 and full level 127.
        var camera = Field?.Camera;
        if (camera == null || !camera.IsInsideTree()) return (128, 127);
        bool eventCamera = _eventCamera && !Controlled;
        float projection = eventCamera ? EventProjection : Gameplay.Projection;
        float far = eventCamera ? _eventFar : 4096f;
        // Moves the world point into camera space and multiplies it by 128 to get the units the
        // projection expects.
        var view = camera.GlobalTransform.AffineInverse() * place * 128f;
        var gte = EventActor.GteProjection(view, projection, projection / 2 * 4096f / far, 1);
        // Depth is -Z scaled by 4096/far, clamped to the 16-bit range and then divided by four,
        // giving 0 to 16383.
        int depth = Math.Clamp((int)(-view.Z * 4096f / far), 0, 65535) >> 2;
        // Pan is 3/10 of the projected screen X, clamped to ±96 and centred on 128, so it ranges
        // from 32 to 224. Level stays 127 up to depth 768 and then falls by one per 32 depth
        // units. For example, depth 1088 gives 127 − 10 = 117, and any depth from 4863 upward
        // gives 0.
        return (Math.Clamp(3 * (int)gte.Screen.X / 10, -96, 96) + 128,
                127 - Math.Clamp(depth - 768, 0, 4095) / 32);
    }
    /// <summary>Menu calls FSndPlaySe directly: no PSQ placement or culling latency, but ordinary loop/pitch-bend modes still apply.</summary>
    public int MenuSounds { get; private set; }
    /// <summary>
    /// Every call is counted in MenuSounds. The sound plays at volume 127 with the asset's default
    /// pan and group.
    /// </summary>
    public void MenuSound(int id)
    {
        MenuSounds++;
        PlaySound($"effect_{id}_p128", 127);
    }
    /// <summary>
    /// A pan or group of -1 means the asset's own default is used. A null data block plays the
    /// resident sample instead of loading a bank.
    /// </summary>
    private void PlaySound(string sound, int volume, int pan = -1, int group = -1)
    {
        if (!_content.HasSound(sound)) return;
        try
        {
            var (bank, data, vag, defaultPan, defaultGroup) = _content.Sound(sound);
            if (pan < 0) pan = defaultPan;
            if (group < 0) group = defaultGroup;
            if (data == null) _driver.PlayResident(vag, group, pan, volume);
            else _driver.PlaySound(bank, data, vag, group, pan, volume);
            // The sound is recorded under the text before its last "_p", for example
            // "effect_5_p128" becomes "effect_5". A later sound with the same prefix replaces the
            // entry, so StopSound only stops the most recent one.
            string actor = sound[..sound.LastIndexOf("_p", StringComparison.Ordinal)];
            _sounds[actor] = sound;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException) { Fail(ex.Message); }
    }
    private void StopSound(string name)
    {
        // The record is removed first. An unknown name does nothing.
        if (!_sounds.Remove(name, out string sound)) return;
        var (bank, data, vag, _, _) = _content.Sound(sound);
        _driver.StopSound(bank, data, vag);
    }
    /// <summary>
    /// A level from 0 to 1 becomes a driver volume from 0 to 127; for example, 0.5 rounds 63.5 to
    /// 64. The level is stored before the driver call, but _musicAsset changes only if the call
    /// succeeds.
    /// </summary>
    private void PlayMusic(string asset, float level)
    {
        try
        {
            var (headerFile, sequenceFile) = _content.Music(asset);
            _musicLevel = level;
            _driver.PlayMusic(headerFile, sequenceFile, (int)Math.Round(level * 127));
            _musicAsset = asset;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException) { Fail(ex.Message); }
    }
    /// <summary>Level() changes a cue budget. It does not restart the running song.</summary>
    private void MusicLevel(float level)
    {
        _musicLevel = level;
        _driver.Volume((int)Math.Round(level * 127));
    }
    /// <summary>
    /// Always returns a sequence, never null. The "side:4" filter runs lazily when the result is
    /// enumerated, so it yields nothing while Battle is null.
    /// </summary>
    private IEnumerable<EventActor> Targets(Godot.Collections.Dictionary args)
    {
        if (args["actor"].AsString() == "all") return Actors.Values;
        // PPtr{side={4,-1}} in EvtBattleSpurtleCheckSide: enemy side of the current battle.
        if (args["actor"].AsString() == "side:4") return Actors.Values.Where(
            actor => Battle != null && Battle.Combatants.TryGetValue(actor.Id, out var combatant)
                     && combatant.Side == 4);
        var actor = Actor(args);
        return actor == null ? Array.Empty<EventActor>() : new[] {actor};
    }
    /// <summary>
    /// RememberEnemies runs first, so the departing actor's combat state is saved before Battle and
    /// the room index lose it. The return value is the field's own removal result.
    /// </summary>
    private Godot.Error DeleteActor(EventActor actor)
    {
        RememberEnemies();
        Battle?.RemoveActor(actor.Id);
        _roomActorIndex.Remove(actor.Id);
        Actors.Remove(actor.Id);
        // Detach children before removal so the next Apply cannot read the parent's freed record.
        foreach (var other in Actors.Values)
        {
            if (other.Parent != actor) continue;
            // Position and Facing are read before Parent is cleared and written back afterwards,
            // so a detached child keeps the values it had.
            var position = other.Position; float facing = other.Facing;
            other.Parent = null; other.Position = position; other.Facing = facing;
        }
        return Field.RemoveActor(actor.Id);
    }
    private Godot.Error Spawn(Godot.Collections.Dictionary args)
    {
        string id = args["actor"].AsString();
        int character = args["character"].AsInt32();
        // Reusing an id deletes the previous actor first. A failed delete stops the spawn and
        // returns that error.
        if (Actors.TryGetValue(id, out var existing)) { var error = DeleteActor(existing); if (error != 0) return error; }
        // char 127 is the field's local-acceleration intersection anchor, not a scene model or live party record.
        // Its common placement record marks it virtual; the explicit character check keeps older map documents working.
        if (character == 127 || args.GetValueOrDefault("virtual", false).AsBool())
        {
            if (Field.Actors.ContainsKey(id)) Field.RemoveActor(id);
            var virtualPivot = new Node3D { Name = "Interaction_" + id.Replace(':', '_') };
            Field.Geometry.AddChild(virtualPivot);
            Field.Actors[id] = virtualPivot;
            var virtualActor = new EventActor(id, character, virtualPivot)
            {
                Scene = Field,
                Flags = 1,
            };
            var virtualTile = args["tile"].AsGodotArray();
            // A tile maps to the centre of a 128-unit cell; for example, tile (3, 5) becomes X 448
            // and Z 704. Y is then taken from the floor height at that point.
            virtualActor.Position = new Vector3(virtualTile[0].AsInt32() * 128 + 64, 0,
                                                virtualTile[1].AsInt32() * 128 + 64);
            virtualActor.Position = virtualActor.Position with { Y = FloorHeight(virtualActor.Position) };
            Actors[id] = virtualActor;
            return Godot.Error.Ok;
        }
        string asset = $"character_{character:X2}";
        // A missing model asset is recorded in MissingCharacters and returns Ok without creating
        // an actor, so room spawning carries on.
        if (!_content.Has(asset)) { MissingCharacters.Add(character); return Godot.Error.Ok; }
        Node3D model;
        try { model = _content.Rig(asset); }
        catch (InvalidDataException ex) { Fail(ex.Message); return Godot.Error.FileCorrupt; }
        if (Field.Actors.ContainsKey(id)) Field.RemoveActor(id);
        var pivot = new Node3D { Name = "Actor_" + id.Replace(':', '_') };
        Field.Geometry.AddChild(pivot);
        Field.Actors[id] = pivot;
        // The "base" rig bank must be prepared before it can be activated from RigBanks. Either
        // step's error ends the spawn, leaving the pivot already registered.
        var bank = Field.PrepareRigBank(id, "base", model, null);
        if (bank != Godot.Error.Ok) return bank;
        var activated = Field.ActivateRig(Field.RigBanks[(id, "base")]);
        if (activated != Godot.Error.Ok) return activated;
        var actor = new EventActor(id, character, pivot)
        {
            LoadSet = AddAnimationSet,
            Scene = Field,
        };
        // GsExeInfoTable HEADBONE and the Field.prm shadow byte are per character.
        CharacterQuality.Apply(pivot, _content.Character(character).GetValueOrDefault("head_bone", -1).AsInt32());
        actor.ShadowRadius = _content.Character(character).GetValueOrDefault("shadow", 0).AsInt32();
        actor.RoomLit = _content.Character(character).GetValueOrDefault("room_lit", true).AsBool();
        if (actor.ShadowRadius > 0) Field.PrepareActorShadow(id);
        int bone = _content.Character(character).GetValueOrDefault("head_bone", -1).AsInt32();
        int headBone = actor.SkeletonBone(bone);
        // A head turn node is added only when the character's head bone resolves to a skeleton
        // index.
        if (headBone >= 0)
        {
            actor.Head = new HeadTurn { Bone = headBone };
            actor.Skeleton.AddChild(actor.Head);
        }
        var tile = args["tile"].AsGodotArray();
        actor.Position = new Vector3(tile[0].AsInt32() * 128 + 64, 0, tile[1].AsInt32() * 128 + 64);
        actor.Position = actor.Position with { Y = FloorHeight(actor.Position) };
        Tint(actor, Vector3.Zero);
        Actors[id] = actor;
        // Falls back to "rest" when the model has no "base_1" clip.
        if (!actor.Animate("base_1")) actor.Animate("rest");
        actor.Apply();
        return Godot.Error.Ok;
    }
    /// <summary>Additional record clips keep their skeleton selector but bind to this pivot.</summary>
    private void AddAnimationSet(EventActor actor, string set)
    {
        if (actor.Player == null || actor.Skeleton == null) return;
        // Clears any _clipEvents entry for this character before new clips join the library.
        _clipEvents.Remove(actor.Character);
        var library = actor.Player.GetAnimationLibrary("");
        // The new clips are retargeted through this path, which runs from the player's root node
        // to the skeleton.
        string relative = actor.Player.GetNode(actor.Player.RootNode).GetPathTo(actor.Skeleton).ToString();
        try
        {
            foreach (var (name, sourceClip) in _content.Field.AnimationSet(actor.Character, set))
            {
                // Existing names are kept, so the first clip loaded under a name wins.
                if (library.HasAnimation(name)) continue;
                // Do not mutate the cached clip: another character may load the same named record later.
                var clip = GodotAssetBackend.ToAnimation(sourceClip);
                for (int track = 0; track < clip.GetTrackCount(); track++)
                {
                    string path = clip.TrackGetPath(track).ToString();
                    int separator = path.IndexOf(':');
                    // Only the node part before ':' is replaced, and the bone subpath is kept; for
                    // example, "X:Bone_4" becomes relative + ":Bone_4". Paths without a colon, or
                    // starting with one, are left as they are.
                    if (separator > 0) clip.TrackSetPath(track, relative + path[separator..]);
                }
                library.AddAnimation(name, clip);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException) { Fail(ex.Message); }
    }
    /// <summary>
    /// Maps each enlisted room actor id, such as "slot:3", to its entry index in room_actors.
    /// </summary>
    public IReadOnlyDictionary<string, int> RoomActorIndices => _roomActorIndex;
    /// <summary>Remember live combat state before rebuilding a room.</summary>
    private void RememberEnemies()
    {
        // Only rooms that already have a memory record, which SpawnRoomActors creates, are
        // written, and only while a battle exists.
        int room = _enemyMemory.FindIndex(room => room.Zone == Zone && room.Map == Map);
        if (room < 0 || Battle == null) return;
        var enemies = _enemyMemory[room].Enemies;
        foreach (var (actorId, slot) in _roomActorIndex)
        {
            if (!Battle.Combatants.TryGetValue(actorId, out var combatant) || !combatant.Hostile) continue;
            // Keeps at most eight remembered entries. Indices already stored still get updated
            // after the limit is reached.
            if (enemies.Count >= 8 && !enemies.ContainsKey(slot)) continue;
            var limbs = new int[combatant.Limbs.Count];
            for (int i = 0; i < limbs.Length; i++) limbs[i] = combatant.Limbs[i].Hp;
            enemies[slot] = new EnemyState(combatant.Hp, combatant.Mp, limbs, combatant.Actor.Position.ToNumerics(),
                                           combatant.Actor.Facing, combatant.Dead, Battle.Bearing(combatant));
        }
    }
    /// <summary>Destroyed-slot suppression follows the monster document's activation lifetime.</summary>
    private void ForgetEnemies(int zone, int map) =>
        _enemyMemory.RemoveAll(room => room.Zone == zone && room.Map == map);

    private Godot.Error SpawnRoomActors()
    {
        int Flag(int index) => Flags[index];
        _roomActorIndex.Clear();
        // The current room's record moves to the end of the list and reuses its dictionary. Only
        // the four most recent rooms are kept, so entering a fifth distinct room drops the oldest.
        int restored = _enemyMemory.FindIndex(room => room.Zone == Zone && room.Map == Map);
        var enemyMemory = restored >= 0 ? _enemyMemory[restored].Enemies : new();
        if (restored >= 0) _enemyMemory.RemoveAt(restored);
        _enemyMemory.Add((Zone, Map, enemyMemory));
        if (_enemyMemory.Count > 4) _enemyMemory.RemoveAt(0);
        var entries = Document.GetValueOrDefault("room_actors", new Godot.Collections.Array()).AsGodotArray();
        // The first pass collects explicitly declared slots, so that automatic assignment below
        // never takes one of them.
        var deployedSlots = new HashSet<int>();
        foreach (var value in entries)
        {
            int declaredSlot = value.AsGodotDictionary()["slot"].AsInt32();
            if (declaredSlot != 0) deployedSlots.Add(declaredSlot);
        }
        for (int index = 0; index < entries.Count; index++)
        {
            var entry = entries[index].AsGodotDictionary();
            if (entry["hidden"].AsBool()) continue;
            // Memory is keyed by entry index, matching the values stored in _roomActorIndex. An
            // enemy remembered as dead is not spawned again.
            enemyMemory.TryGetValue(index, out var knownEnemy);
            if (knownEnemy?.Dead == true) continue;
            int sceneTest = entry["scene_test"].AsInt32();
            int flagTest = entry["flag_test"].AsInt32();
            int flagValue = entry["flag_value"].AsInt32();
            int statTest = entry["stat_test"].AsInt32();
            int statValue = entry["stat_value"].AsInt32();
            bool hide = sceneTest switch { 1 => Flag(1) != 0, 2 => Flag(1) != 1, 3 => Flag(2) != 1, _ => false };
            if (!hide) hide = flagTest switch { 1 => Flag(130) != flagValue, 2 => Flag(130) > flagValue, 3 => Flag(130) < flagValue, _ => false };
            // stat_value packs a flag index in its low 10 bits and a comparison value above them.
            // For example, 0x0C07 compares flag 7 with 3.
            if (!hide) hide = statTest switch { 3 => Flag(statValue & 0x3FF) != (statValue >> 10),
                                                 4 => Flag(statValue & 0x3FF) > (statValue >> 10),
                                                 5 => Flag(statValue & 0x3FF) < (statValue >> 10), _ => false };
            if (hide) continue;
            int slot = entry["slot"].AsInt32();
            // Slot 0 requests automatic placement in the first slot from 2 to 9 that is neither
            // occupied nor declared.
            if (slot == 0)
            {
                slot = 2;
                while (slot < 10 && (Actors.ContainsKey("slot:" + slot) || deployedSlots.Contains(slot))) slot++;
            }
            // Once no slot is left, or an explicit slot is 10 or higher, every remaining entry is
            // skipped.
            if (slot >= 10) break;
            string id = "slot:" + slot;
            bool virtualActor = entry.GetValueOrDefault("virtual", false).AsBool();
            var error = Spawn(new Godot.Collections.Dictionary
            {
                ["actor"] = id, ["character"] = entry["character"], ["tile"] = entry["tile"], ["virtual"] = virtualActor,
            });
            if (error != Godot.Error.Ok) return error;
            // The actor can be absent even after an Ok result, because a missing model asset still
            // returns Ok.
            if (Actors.TryGetValue(id, out var actor))
            {
                actor.Facing = entry["facing"].AsSingle();
                if (!virtualActor)
                {
                    actor.Flags = 71;
                    actor.Visible = true;
                    // Stance 2 sets both of the stand-alone arguments passed to Enlist.
                    bool standsAlone = entry["stance"].AsInt32() == 2;
                    var combatant = Battle.Enlist(actor, entry["stats"].AsGodotDictionary(), standsAlone,
                                                  entry.GetValueOrDefault("marked", false).AsBool(),
                                                  standsAlone, LimbBones(actor.Character), LimbParts(actor.Character),
                                                  entry["stance"].AsInt32());
                    combatant.Drops = entry["stats"].AsGodotDictionary().GetValueOrDefault("drops", new Godot.Collections.Dictionary()).AsGodotDictionary().ToJson();
                    combatant.DropItems = entry.GetValueOrDefault("items", new Godot.Collections.Array()).ToJson() as System.Text.Json.Nodes.JsonArray;
                    _roomActorIndex[id] = index;
                    if (knownEnemy != null)
                    {
                        // Restored HP and MP are capped at the new maxima. Limb HP is copied only
                        // up to the shorter of the two limb lists. The remembered position and
                        // facing override the tile placement.
                        combatant.Hp = Math.Min(knownEnemy.Hp, combatant.MaxHp);
                        combatant.Mp = Math.Min(knownEnemy.Mp, combatant.MaxMp);
                        for (int limb = 0; limb < knownEnemy.Limbs.Length && limb < combatant.Limbs.Count; limb++)
                        {
                            combatant.Limbs[limb].Hp = knownEnemy.Limbs[limb];
                        }
                        actor.Position = knownEnemy.Position.ToGodot();
                        actor.Facing = knownEnemy.Facing;
                    }
                    // -1 is passed when the room has no memory for this entry.
                    Battle.Restore(combatant, knownEnemy?.Standing ?? -1);
                    // Weapon id 0 is empty and must release a model swapped by the previous room.
                    combatant.OwnWeapon = entry["stats"].AsGodotDictionary()["weapon"].AsGodotDictionary().GetValueOrDefault("asset", "").AsString();
                    Arm(combatant, combatant.OwnWeapon);
                    Arm(combatant, entry["stats"].AsGodotDictionary().GetValueOrDefault("shield", new Godot.Collections.Dictionary()).AsGodotDictionary().GetValueOrDefault("asset", "").AsString(), shield: true);
                    actor.Animate($"{combatant.Set}_1");
                    actor.Apply();
                }
            }
        }
        return Godot.Error.Ok;
    }
    private Godot.Collections.Array LimbParts(int character) =>
        _content.Character(character).GetValueOrDefault("limb_parts", new Godot.Collections.Array()).AsGodotArray();
    private Godot.Collections.Array LimbBones(int character) =>
        _content.Character(character).GetValueOrDefault("limb_bones", new Godot.Collections.Array()).AsGodotArray();
    /// <summary>
    /// The old model's parent, its bone attachment, is queued for freeing and the reference is
    /// cleared, even when no new asset follows. An empty asset name, a missing skeleton or an
    /// unresolved bone leaves the slot empty.
    /// </summary>
    private void Arm(Combatant combatant, string asset, bool shield = false)
    {
        var old = shield ? combatant.ShieldModel : combatant.Weapon;
        old?.GetParent()?.QueueFree();
        if (shield) combatant.ShieldModel = null; else combatant.Weapon = null;
        if (asset.Length == 0 || combatant.Actor.Skeleton == null) return;
        int slot = _content.Character(combatant.Actor.Character).GetValueOrDefault(
            shield ? "shield_bone" : "weapon_bone", -1).AsInt32();
        int bone = combatant.Actor.SkeletonBone(slot);
        if (bone < 0) return;
        Node3D model;
        try { model = _content.Rig(asset); }
        catch (InvalidDataException ex) { Fail(ex.Message); return; }
        var attachment = new BoneAttachment3D { Name = shield ? "Shield" : "Weapon", BoneName = combatant.Actor.Skeleton.GetBoneName(bone) };
        combatant.Actor.Skeleton.AddChild(attachment);
        // The inverse of a half turn about X scaled by 1/128 gives the model a half turn and 128×
        // scale relative to the bone.
        model.Transform = new Transform3D(new Basis(Vector3.Right, Mathf.Pi).Scaled(Vector3.One / 128f), Vector3.Zero).AffineInverse();
        attachment.AddChild(model);
        // The model's visibility follows the combatant's Drawn state.
        model.Visible = combatant.Drawn;
        if (shield) combatant.ShieldModel = model; else combatant.Weapon = model;
    }
    public int DropsOffered { get; private set; }
}
