/*
 * Builds the field scene from a room JSON document and runs the room's live behaviour on top of
 * it. BuildPortableField turns the textures, models, objects and background layers into portable
 * scene data plus face lists for each object. LoadTextureFrames must get that textures dictionary
 * before StepTextureFrames can cycle strip frames into copies of the base images. SpawnRoomActors
 * fills _roomActorIndex with the "room_actors" index of each enlisted actor, and RememberEnemies
 * reads that index back to store enemy state in the session. Palette display, save and resume, and
 * the per-frame camera setup work the field presenter the same way.
 */
namespace Solderen.Games.Vagrant.Field;

using CalnoDex.Flow;
using CalnoDex.Imaging;
using CalnoDex.Models;
using CalnoDex.World;
using Solderen.Games.Vagrant.Battle;
using Solderen.Games.Vagrant.Runtime;
using System.IO;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;

public sealed partial class VagrantFieldController : IFieldHost, IFieldEventHost, IFieldMenuHost, IFieldBattleHost<FieldActor>, IRoomConditionContext, IFlowPresentation<EventCommand>, IDisposable
{
    #region Static Data

    /// <summary>
    /// Missing sections yield empty lists, and textures whose images cannot be loaded are simply
    /// absent from the returned dictionary.
    /// </summary>
    private (PortableFieldDocument Document, Dictionary<string, RasterImage> Textures, List<(string Id, int[][] Faces)> ObjectFaces) BuildPortableField(JsonObject doc)
    {
        // Ordinal comparison means texture names match case-sensitively, both here and in the
        // lookups made by later groups.
        var textures = new Dictionary<string, RasterImage>(StringComparer.Ordinal);
        if (doc["textures"] is JsonObject textureMap)
        {
            foreach (var (name, node) in textureMap)
            {
                string path = node?.GetValue<string>();
                // Null entries are skipped.
                if (path == null) continue;
                var image = _content.Image(path);
                if (image != null) textures[name] = image;
            }
        }

        var models = new List<PortableModel>();
        var modelFaces = new List<int[][]>();
        // Each model adds exactly one entry to both models and modelFaces, even with no usable
        // groups, so an object's "model" index addresses the same model in both lists.
        if (doc["models"] is JsonArray modelArray)
        {
            foreach (var model in modelArray)
            {
                var surfaces = new List<PortableSurface>();
                var faces = new List<int[]>();
                if (model?["blocks"] is JsonArray blocks)
                {
                    foreach (var block in blocks)
                    {
                        if (block?["groups"] is not JsonArray groups) continue;
                        foreach (var groupNode in groups)
                        {
                            if (groupNode is not JsonObject group) continue;
                            Vector3[] positions = ReadVec3Array(group["vertices"] as JsonArray);
                            // A group without vertices is dropped entirely, including its faces.
                            if (positions.Length == 0) continue;
                            // An empty texture name marks an untextured surface and is never
                            // loaded.
                            string texture = group["texture"]?.GetValue<string>() ?? "";
                            // A group can name a texture absent from the "textures" map; the name
                            // is then used as the content path and cached under that name, so
                            // later groups reuse it.
                            if (texture.Length > 0 && !textures.ContainsKey(texture))
                            {
                                var image = _content.Image(texture);
                                if (image != null) textures[texture] = image;
                            }
                            // "uv" takes precedence over "uvs".
                            Vector2[] uvs = ReadVec2Array((group["uv"] ?? group["uvs"]) as JsonArray);
                            int[] indices = ReadIntArray(group["indices"] as JsonArray);
                            int[] groupFaces = ReadIntArray(group["faces"] as JsonArray);
                            // Faces are kept only when non-empty, so a model's face list need not
                            // line up with its surfaces.
                            if (groupFaces.Length != 0) faces.Add(groupFaces);
                            // The gain defaults to 1 and is handed to ReadVec4Array along with the
                            // colours.
                            float colourGain = group["colour_gain"]?.GetValue<float>() ?? 1f;
                            Vector4[] colours = ReadVec4Array(group["colors"] as JsonArray, colourGain);
                            float[] orderCorners = ReadFloatArray(group["order_corners"] as JsonArray);
                            string cull = group["cull"]?.GetValue<string>();
                            // "unshaded" takes precedence over "unlit", and the one value is
                            // written to both Unlit and Unshaded below.
                            bool unshaded = (group["unshaded"] ?? group["unlit"])?.GetValue<bool>() ?? false;
                            // A cull mode of "disabled" forces DoubleSided whatever "double_sided"
                            // says; empty colour and corner arrays are stored as null.
                            surfaces.Add(new PortableSurface
                            {
                                TextureName = texture,
                                Blend = group["blend"]?.GetValue<string>() ?? "mix",
                                Cull = cull,
                                DoubleSided = cull == "disabled" || (group["double_sided"]?.GetValue<bool>() ?? false),
                                Unlit = unshaded,
                                Unshaded = unshaded,
                                AlphaCutout = group["alpha_cutout"]?.GetValue<bool>() ?? false,
                                Positions = positions,
                                Uvs = uvs,
                                FloatColours = colours.Length != 0 ? colours : null,
                                OrderCorners = orderCorners.Length != 0 ? orderCorners : null,
                                Indices = indices
                            });
                        }
                    }
                }
                models.Add(new PortableModel { Surfaces = surfaces });
                modelFaces.Add(faces.ToArray());
            }
        }

        var objects = new List<PortableSceneObject>();
        var objectFaces = new List<(string Id, int[][] Faces)>();
        if (doc["objects"] is JsonArray objectArray)
        {
            foreach (var node in objectArray)
            {
                if (node is not JsonObject obj) continue;
                // An object without a model gets -1; it is still placed in the scene but gets no
                // face entry.
                int modelIndex = obj["model"]?.GetValue<int>() ?? -1;
                // A numeric id becomes its decimal text (12 gives "12"), any other id uses its
                // text form, and a missing id becomes "0".
                string id = obj["id"] is JsonValue idValue && idValue.TryGetValue<int>(out int numericId)
                    ? numericId.ToString()
                    : obj["id"]?.ToString() ?? "0";
                Vector3 position = ReadVec3(obj["position"] as JsonArray);
                // Objects always start with zero rotation and unit scale.
                objects.Add(new PortableSceneObject(id, modelIndex, position, Vector3.Zero, Vector3.One, true, 0, false, false, 0f, null));
                // Objects sharing a model share the same face arrays.
                if (modelIndex >= 0 && modelIndex < modelFaces.Count && modelFaces[modelIndex].Length != 0)
                    objectFaces.Add((id, modelFaces[modelIndex]));
            }
        }

        // Layers without a texture are skipped. A size array with fewer than two entries falls
        // back wholly to its defaults: 320 by VisibleLines for reference size, 256 by 256 for
        // pixel size.
        var layers = new List<PortableBackgroundLayerSpec>();
        if (doc["background_layers"] is JsonArray layerArray)
        {
            foreach (var node in layerArray)
            {
                if (node is not JsonObject layer) continue;
                string texture = layer["texture"]?.GetValue<string>();
                if (string.IsNullOrEmpty(texture)) continue;
                var referenceSize = layer["reference_size"] as JsonArray;
                var pixelSize = layer["pixel_size"] as JsonArray;
                layers.Add(new PortableBackgroundLayerSpec
                {
                    Resource = texture,
                    Texture = texture,
                    Enabled = true,
                    ReferenceSize = referenceSize != null && referenceSize.Count >= 2
                        ? new Vector2(referenceSize[0]?.GetValue<float>() ?? 320f, referenceSize[1]?.GetValue<float>() ?? VisibleLines)
                        : new Vector2(320f, VisibleLines),
                    PixelSize = pixelSize != null && pixelSize.Count >= 2
                        ? new Vector2(pixelSize[0]?.GetValue<float>() ?? 256f, pixelSize[1]?.GetValue<float>() ?? 256f)
                        : new Vector2(256f, 256f),
                    Distance = layer["distance"]?.GetValue<float>() ?? 64f,
                    Height = layer["height"]?.GetValue<float>() ?? 10f,
                    Turns = layer["turns"]?.GetValue<float>() ?? 1f
                });
            }
        }

        return (new PortableFieldDocument { Models = models, Objects = objects, BackgroundLayers = layers }, textures, objectFaces);
    }

    /// <summary>
    /// Replaces every previous animation. An entry is kept only if both its texture and its strip
    /// are in the given dictionary, its rect has four numbers, and it has more than one frame.
    /// </summary>
    private void LoadTextureFrames(JsonObject doc, Dictionary<string, RasterImage> textures)
    {
        _textureFrames.Clear();
        if (doc["texture_frames"] is not JsonArray frames) return;
        foreach (var item in frames)
        {
            if (item is not JsonObject obj) continue;
            string tex = obj["texture"]?.GetValue<string>();
            string strip = obj["strip"]?.GetValue<string>();
            if (tex == null || strip == null || !textures.TryGetValue(tex, out var baseImage) || !textures.TryGetValue(strip, out RasterImage stripImage)) continue;
            if (obj["rect"] is not JsonArray rect || rect.Count < 4) continue;
            int frameCount = obj["frames"]?.GetValue<int>() ?? 0;
            // At least 2, because StepTextureFrames adds 2 per step; at exactly 2 the frame
            // advances on every step.
            int ticksPerFrame = Math.Max(2, obj["ticks_per_frame"]?.GetValue<int>() ?? 2);
            if (frameCount <= 1) continue;
            // The frames are drawn into a private copy, so the image shared in the textures
            // dictionary is never written.
            var baseCopy = new RasterImage(baseImage.Width, baseImage.Height, RasterFormat.Rgba32, null);
            baseCopy.CopyFrom(baseImage, 0, 0, baseImage.Width, baseImage.Height, 0, 0);
            _textureFrames.Add(new TextureFrameAnim
            {
                Texture = tex,
                BaseImage = baseCopy,
                Strip = stripImage,
                X = rect[0]?.GetValue<int>() ?? 0,
                Y = rect[1]?.GetValue<int>() ?? 0,
                W = rect[2]?.GetValue<int>() ?? 0,
                H = rect[3]?.GetValue<int>() ?? 0,
                Frames = frameCount,
                TicksPerFrame = ticksPerFrame
            });
        }
    }

    /// <summary>
    /// Each call adds 2 to every counter and advances a frame once the counter reaches
    /// TicksPerFrame. With TicksPerFrame 6 the counter runs 2, 4, 6, drops to 0 and advances, so
    /// the texture changes every third call. Frame n is the W by H block at row H*n of the strip;
    /// it is copied to X, Y in the base copy, which is then re-uploaded to the field.
    /// </summary>
    private void StepTextureFrames()
    {
        for (int i = 0; i < _textureFrames.Count; i++)
        {
            TextureFrameAnim anim = _textureFrames[i];
            anim.Counter += 2;
            if (anim.Counter >= anim.TicksPerFrame)
            {
                // Subtracting instead of zeroing keeps the remainder when TicksPerFrame is odd.
                // With 5 the counter runs 2, 4, 6 and then carries 1.
                anim.Counter -= anim.TicksPerFrame;
                anim.Current = (anim.Current + 1) % anim.Frames;
                anim.BaseImage.CopyFrom(anim.Strip, 0, anim.H * anim.Current, anim.W, anim.H, anim.X, anim.Y);
                _field.UpdateTexture(anim.Texture, anim.BaseImage);
            }
        }
    }

    /// <summary>
    /// _palettes applies the operation and returns the resulting state, which is displayed at once.
    /// </summary>
    private void TransformPalette(string target, int op, Vector3 delta, int fade)
        => ShowPalette(target, _palettes.Transform(target, op, delta, fade));

    /// <summary>
    /// "sky" changes are ignored here. Each channel is Scale + Grey*0.5 + the matching Offset
    /// component, clamped to 0..2. Scale 1, Grey 0.4 and Offset.X 0.1 give red 1.3.
    /// </summary>
    private void ShowPalette(string target, PaletteState palette)
    {
        if (target == "sky") return;
        float red = Math.Clamp(palette.Scale + palette.Grey * 0.5f + palette.Offset.X, 0f, 2f);
        float green = Math.Clamp(palette.Scale + palette.Grey * 0.5f + palette.Offset.Y, 0f, 2f);
        float blue = Math.Clamp(palette.Scale + palette.Grey * 0.5f + palette.Offset.Z, 0f, 2f);
        // Room light takes bytes, so anything above 1 saturates: 1.3 * 255 = 331.5 becomes 255.
        if (target == "room")
        {
            _field.SetFieldLight(
                new Rgba32(
                    (byte)Math.Clamp(red * 255f, 0f, 255f),
                    (byte)Math.Clamp(green * 255f, 0f, 255f),
                    (byte)Math.Clamp(blue * 255f, 0f, 255f),
                    255),
                Actors.Keys);
            return;
        }
        // A palette with scale near 1, no grey and no offset counts as neutral, and the tint is
        // then sent as not active.
        bool neutralScale = MathF.Abs(palette.Scale - 1f) < 0.001f &&
                            palette.Grey < 0.001f &&
                            palette.Offset.LengthSquared() < 0.0001f;
        // Targets unknown both to Actors and to the field are ignored.
        if (Actors.ContainsKey(target) || _field.HasActor(target))
            _field.SetActorTint(target, new Vector3(red, green, blue), !neutralScale);
    }

    #endregion

    #region Actor Behavior

    /// <summary>
    /// Stores the current state of each hostile combatant in the session's memory for this room,
    /// keyed by the actor's "room_actors" index. This does nothing if the room has no memory or no
    /// battle exists.
    /// </summary>
    private void RememberEnemies()
    {
        var remembered = _session.FindRoomEnemyMemory(Zone, Map);
        if (remembered == null || Battle == null) return;
        foreach (var (id, slot) in _roomActorIndex)
        {
            if (!Battle.Combatants.TryGetValue(id, out var fighter) || !fighter.Hostile) continue;
            // New slots are added only while fewer than 8 are remembered, but slots already
            // remembered are always updated.
            if (remembered.Count < 8 || remembered.ContainsKey(slot))
            {
                var limbs = new int[fighter.Limbs.Count];
                for (int i = 0; i < limbs.Length; i++) limbs[i] = fighter.Limbs[i].Hp;
                remembered[slot] = new(fighter.Hp, fighter.Mp, limbs, fighter.Actor.MapPosition, fighter.Actor.Facing,
                    fighter.Dead, Battle.Bearing(fighter));
            }
        }
    }

    /// <summary>
    /// Spawns the room document's actors and enlists the visible ones in battle, restoring any
    /// remembered state. The first pass collects explicit slots so that automatic allocation can
    /// steer around them.
    /// </summary>
    private void SpawnRoomActors()
    {
        _roomActorIndex.Clear();
        var remembered = _session.EnterRoomEnemyMemory(Zone, Map);
        if (RoomDocument?["room_actors"] is not JsonArray roomActors) return;
        var explicitSlots = new HashSet<int>();
        foreach (var node in roomActors)
        {
            if (node is not JsonObject object2d) continue;
            int explicitSlot = object2d["slot"]?.GetValue<int>() ?? 0;
            if (explicitSlot != 0) explicitSlots.Add(explicitSlot);
        }
        for (int i = 0; i < roomActors.Count; i++)
        {
            if (roomActors[i] is not JsonObject script) continue;
            if (script["hidden"]?.GetValue<bool>() == true) continue;
            // Memory is keyed by the entry's index, which matches the index RememberEnemies stores
            // through _roomActorIndex.
            remembered.TryGetValue(i, out var rememberedState);
            // Enemies remembered as dead stay gone when the room is re-entered.
            if (rememberedState?.Dead == true) continue;
            if (!FieldSession.ShouldSpawnRoomActor(
                    script["scene_test"]?.GetValue<int>() ?? 0,
                    script["flag_test"]?.GetValue<int>() ?? 0,
                    script["flag_value"]?.GetValue<int>() ?? 0,
                    script["stat_test"]?.GetValue<int>() ?? 0,
                    script["stat_value"]?.GetValue<int>() ?? 0,
                    _events.Flags)) continue;
            int slot = FieldSession.AllocateRoomActorSlot(script["slot"]?.GetValue<int>() ?? 0, explicitSlots, Actors.ContainsKey);
            // A slot of 10 or more ends the loop, so no later entry spawns either.
            if (slot >= 10) break;
            string reference = $"slot:{slot}";
            // "virtual" entries become invisible markers and are neither enlisted nor indexed
            // below.
            bool hidden = script["virtual"]?.GetValue<bool>() == true;
            int character = script["character"]?.GetValue<int>() ?? 0;
            var tile = script["tile"] as JsonArray;
            // The "tile" array wins; each coordinate otherwise falls back to "x" or "z"
            // separately, then to 0.
            int tileX = tile?[0]?.GetValue<int>() ?? script["x"]?.GetValue<int>() ?? 0;
            int tileZ = tile?[1]?.GetValue<int>() ?? script["z"]?.GetValue<int>() ?? 0;
            if (!Spawn(reference, character, tileX, tileZ, hidden)) continue;
            if (!Actors.TryGetValue(reference, out var actor)) continue;
            actor.Facing = script["facing"]?.GetValue<float>() ?? 0f;
            if (!hidden)
            {
                actor.Flags = 0x47;
                actor.Visible = true;
                int stance = script["stance"]?.GetValue<int>() ?? 0;
                // Stance 2 means drawn, and that flag fills both drawn arguments.
                bool drawn = stance == 2;
                // A missing "stats" becomes an empty object, so the weapon, shield and drops
                // lookups below fall back to their defaults.
                var stats = script["stats"] as JsonObject ?? new JsonObject();
                var fighter = Battle.Enlist(
                    actor,
                    stats, drawn,
                    script["marked"]?.GetValue<bool>() ?? false,
                    drawn, LimbBones(actor.Character), LimbParts(actor.Character), stance);
                _roomActorIndex[reference] = i;
                if (rememberedState != null)
                {
                    // Remembered HP and MP are capped at the freshly enlisted maximums. Limbs are
                    // copied only as far as both lists reach.
                    fighter.Hp = Math.Min(rememberedState.Hp, fighter.MaxHp);
                    fighter.Mp = Math.Min(rememberedState.Mp, fighter.MaxMp);
                    for (int j = 0; j < rememberedState.Limbs.Length && j < fighter.Limbs.Count; j++) fighter.Limbs[j].Hp = rememberedState.Limbs[j];
                    actor.MapPosition = rememberedState.Position;
                    actor.Facing = rememberedState.Facing;
                }
                // -1 is passed when there is no memory.
                Battle.Restore(fighter, rememberedState?.Standing ?? -1);
                fighter.OwnWeapon = stats["weapon"]?["asset"]?.GetValue<string>() ?? "";
                // An entry with no weapon asset still calls Arm with an empty asset.
                Arm(fighter, fighter.OwnWeapon);
                if (stats["shield"] is JsonObject shield)
                    Arm(fighter, shield["asset"]?.GetValue<string>() ?? "", true);
                fighter.Drops = stats["drops"] as JsonObject;
                fighter.DropItems = script["items"] as JsonArray;
                actor.Animate($"{fighter.Set}_1", 0, 0, false);
                actor.Apply();
            }
        }
    }

    /// <summary>
    /// Replaces any actor under the same reference: it comes out of the battle, the room index and
    /// Actors, and children parented to it are detached. The actor sits at its tile's centre: tile
    /// (3, 5) gives x 3*128+64 = 448 and z 704, with y from the floor. This returns false when the
    /// character's content is missing or the model fails to spawn; by then the old actor is already
    /// gone.
    /// </summary>
    private bool Spawn(string reference, int character, int tileX, int tileZ, bool virtualActor = false)
    {
        if (Actors.TryGetValue(reference, out var previous))
        {
            Battle?.RemoveActor(previous.Id);
            _roomActorIndex.Remove(previous.Id);
            Actors.Remove(previous.Id);
            foreach (var actor in Actors.Values)
                if (ReferenceEquals(actor.ParentActor, previous))
                    actor.ParentActor = null;
        }
        _field.RemoveActor(reference);
        var start = new Vector3(tileX * 128 + 64, 0, tileZ * 128 + 64);
        start.Y = FloorHeight(start);
        // Virtual actors and character 0x7f become invisible markers with no model, and this path
        // always succeeds.
        if (virtualActor || character == 0x7f)
        {
            var marker = new FieldActor(reference, character) { Presentation = _field, Visible = false, Flags = 1 };
            marker.MapPosition = start;
            Actors[reference] = marker;
            return true;
        }
        // The character number is written as two hex digits, so 10 gives "character_0A".
        string model = $"character_{character:X2}";
        if (_content.Character(model) is not { } entry) return false;
        var (metadata, compiled) = entry;
        // "head_skeleton_bone" takes precedence over "head_bone"; -1 when neither exists.
        int head = (metadata["head_skeleton_bone"] ?? metadata["head_bone"])?.GetValue<int>() ?? -1;
        if (!_field.SpawnCompiledModel(reference, model, compiled, head)) return false;

        // LoadActorAnimationSet is handed over here, so the actor can pull in clip sets by name
        // later.
        var rc = new FieldActor(reference, character) { Presentation = _field,
            LoadAnimationSet = LoadActorAnimationSet, Visible = false, Flags = 0,
            ShadowRadius = metadata["shadow"]?.GetValue<int>() ?? 0,
            RoomLit = metadata["room_lit"]?.GetValue<bool>() ?? true };
        rc.MapPosition = start;
        Actors[reference] = rc;

        // "rest" is the fallback when "base_1" cannot be played.
        if (!rc.Animate("base_1", 0, 0, false)) rc.Animate("rest", 0, 0, false);
        rc.Apply();
        return true;
    }

    /// <summary>
    /// Looks up the character's weapon or shield bone, preferring the "_skeleton_bone" key over the
    /// plain one.
    /// </summary>
    private void Arm(
        FieldBattleController<FieldActor>.Combatant combatant,
        string asset, bool shield = false)
    {
        var metadata = _content.Character($"character_{combatant.Actor.Character:X2}")?.Item1;
        int bone = metadata?[shield ? "shield_skeleton_bone" : "weapon_skeleton_bone"]?.GetValue<int>()
            ?? metadata?[shield ? "shield_bone" : "weapon_bone"]?.GetValue<int>()
            ?? -1;
        // With no asset or no bone, an empty equipment entry is attached for that slot.
        if (asset.Length == 0 || bone < 0)
        {
            _field.AttachCompiledEquipment(combatant.Actor.Id, bone, "", Array.Empty<byte>(), shield, Matrix4x4.Identity, false);
            return;
        }
        try
        {
            byte[] equipment = _content.Weapon(asset);
            // The combatant's drawn state goes along with the model.
            _field.AttachCompiledEquipment(combatant.Actor.Id, bone, asset, equipment, shield, FieldActor.InverseRetailSpaceMatrix, combatant.Drawn);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            // A missing or unreadable equipment model leaves the actor as it was.
        }
    }

    /// <summary>
    /// Runs as the actor's animation-set loader; empty sets add nothing.
    /// </summary>
    private void LoadActorAnimationSet(FieldActor actor, string setName)
    {
        try
        {
            var clips = _content.AnimationSet(actor.Character, setName);
            if (clips.Count > 0) _field.AddCompiledAnimationClips(actor.Id, clips);
        }
        catch
        {
            // An unreadable animation set leaves the actor's current clips in place.
        }
    }

    #endregion

    #region Inventory

    /// <summary>
    /// The initial inventory is read once per controller, and a later call only ensures the default
    /// weapon. Resume sets the flag first, so a restored inventory is not overwritten.
    /// </summary>
    private void LoadInventory()
    {
        if (!_inventoryLoaded)
        {
            _inventoryLoaded = true;
            var inventory = _content.Data("inventory");
            if (inventory != null) Inventory.LoadInitial(inventory);
        }
        Inventory.EnsureDefaultWeapon();
    }

    /// <summary>
    /// Fails without a player or an Ashley combatant, and when the card write returns zero or less.
    /// </summary>
    private bool SaveGame(string savesRoot, int card, int slot, int location)
    {
        var actor = Player;
        if (actor == null || Battle?.Ashley is not { } hero) return false;
        // The play time is copied into the record before the save is built from it.
        Record.PlayFrames = PlayFrames;

        var mapPosition = actor.MapPosition;
        // Floor division gives tiles even for negative coordinates: x 300 gives tile 2, x -10
        // gives tile -1.
        int tileX = (int)MathF.Floor(mapPosition.X / 128f);
        int tileZ = (int)MathF.Floor(mapPosition.Z / 128f);
        // Flags outside the event flag array read as 0.
        var save = SaveCardStore.BuildSave(
            Zone,
            Map,
            tileX,
            tileZ,
            actor.Facing,
            flag => flag >= 0 && flag < _events.Flags.Length ? _events.Flags[flag] : 0,
            Inventory,
            Record,
            hero,
            Battle.Drawn,
            HudShown,
            Options,
            Gameplay.Yaw,
            Gameplay.TargetDistance,
            MapPercent());
        if (SaveCardStore.WriteCard(savesRoot, card, slot, location, save) <= 0) return false;
        // The record's counters are read back from the written save, and their current values are
        // kept when the keys are absent.
        Record.SaveCount = save["save_count"]?.GetValue<int>() ?? Record.SaveCount;
        Record.RunSaveCount = save["run_save_count"]?.GetValue<int>() ?? Record.RunSaveCount;
        return true;
    }

    private void Resume(JsonObject save)
    {
        _inventoryLoaded = true;
        // A load from the field's menus replaces the live inventory and record; restored onto them it would add to them.
        Inventory = new FieldInventory(); Record = new PlayRecord();
        // The field session starts afresh too, so the replaced game's game over and enemy memory are not kept.
        _session = new FieldSession();
        // RestoreSave writes flags, inventory and record in place, and returns the rest, which is
        // copied into the controller below.
        var state = SaveCardStore.RestoreSave(save, _events.Flags, Inventory, Record);
        PlayFrames = Record.PlayFrames;
        _playerHp = state.PlayerHp;
        _playerMp = state.PlayerMp;
        _playerDrawn = state.PlayerDrawn;
        HudShown = state.HudShown;
        Options = state.Options;
        Gameplay.Yaw = state.Yaw;
        // Distance is set to the target as well, so the camera starts at the saved distance.
        Gameplay.Distance = Gameplay.TargetDistance = state.Distance;
        // The player arrives on the saved tile and facing; the room load comes last, once all the
        // state above is in place.
        _arrival = (state.TileX, state.TileZ, state.Facing, 0);
        LoadRoom(state.Zone, state.Map, true, false, false);
    }

    #endregion

    #region PSX Reference

    /// <summary>
    /// The visited rooms the memory card's tables count, as a percentage of 361, never below the
    /// best percent of an earlier clear (the "area_names" document holds no room list).
    /// </summary>
    private int MapPercent() => PlayRecord.MapPercentFromJson(_content.Data("memory_card"), Inventory.Visited, Record.BestMapPercent);

    #endregion

    #region Camera

    /// <summary>
    /// The first effect that supplies a view sets the event camera path. Gameplay works out the
    /// frame, the ordering table is then refreshed, and each room group's model order is updated
    /// only when the near value changes. A controlled camera gets its eye and target converted into
    /// retail space; a scripted one keeps its script's field of view but takes the new clip planes.
    /// </summary>
    private void ApplyCamera()
    {
        (Vector3, Vector3, float)? eventPath = null;
        foreach (var effect in _effects)
        {
            if (effect.View is { } view)
            {
                eventPath = view;
                break;
            }
        }
        bool scripted = _field.CameraScriptMode;
        var (scale, near, eye, target, fov, nearClip, farClip) = Gameplay.ComputeCameraFrame(
            Controlled, scripted, _eventNear, _eventFar, _hideFirstPerson, VisibleLines, 128f,
            eventPath, _lookAround, Player?.MapPosition, _session.LookYaw, _session.LookPitch, 90f);
        // Two arguments are tied to the scale: at scale 1 they are 128 and 4/128 = 0.03125.
        _field.SetOrderingTable(128f * scale, 0.083333336f, 0.0625f, TrapPanelPull, 1, 4f / (128f * scale), 2046f);

        // Exact comparison is used, so the near cut and group ordering are only resent when the
        // value actually changes.
        if (near != _roomNear)
        {
            _roomNear = near;
            _field.SetFieldNearCut(near);
            int groups = (RoomDocument?["room_groups"] as JsonArray)?.Count ?? 0;
            // Room groups are addressed by their index as text: "0", "1" and so on.
            for (int i = 0; i < groups; i++)
                _field.SetModelOrder(i.ToString(), _hideFirstPerson);
        }

        if (Controlled)
        {
            // Any script anchor and camera points are cleared so that they do not override the
            // computed camera.
            if (_field.CameraAnchor.Length > 0) _field.SetCameraAnchor("");
            _field.StopCameraPoints();
            _field.CameraEye = Vector3.Transform(eye, FieldActor.RetailSpaceMatrix);
            _field.CameraTarget = Vector3.Transform(target, FieldActor.RetailSpaceMatrix);
            _field.SetCameraPerspective(fov, nearClip, farClip);
            return;
        }
        if (scripted && _field.GetCameraView() is { } cameraView)
            _field.SetCameraPerspective(cameraView.FovDegrees, nearClip, farClip);
    }

    #endregion

}
