/*
 * Converts a binary character model, or a weapon model with one chosen palette, and its animation
 * sequence blobs into a Godot node tree. The tree is then serialised as a binary glTF buffer into
 * Model, and a JSON object of rig metadata is returned. The constructors resolve absolute offsets
 * of the bone, group, vertex and face tables. Export builds the skeleton, then a skinned mesh
 * whose textures are decoded from the model's palette data, then clips decoded through Clips,
 * Animations, Keys and Key. BuildSkeleton fills _bones and _skeleton, and Clips compares each
 * sequence's bone count against _bones, so Prepare or Export must run before Clips is called from
 * outside. A non-negative _weaponTexture marks weapon mode, which switches texture decoding and
 * leaves the character-only metadata empty or zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;

namespace Solderen.Games.Vagrant.Installation;

/// <summary>Converts a character or weapon model and its animation sequences into a `.glb` scene
/// plus JSON metadata.</summary>
public sealed class CharacterConversion
{
    /// <summary>
    /// Holds the binary glTF produced by Export. It stays empty until Export succeeds.
    /// </summary>
    public byte[] Model { get; private set; } = [];

    /// <summary>
    /// Frame counts become key times by dividing by this, so frame 15 lands at 0.5 seconds.
    /// </summary>
    public const float FramesPerSecond = 30;
    public const int TicksPerFrame = 1;
    /// <summary>
    /// Export applies this factor to characters only; weapons keep a factor of 1.
    /// </summary>
    public const float ModelScale = 0.44433594f;
    private readonly string _name;
    private readonly byte[] _model;
    /// <summary>
    /// Each entry pairs a clip-name prefix with a data blob and the offset within that blob where
    /// the sequence begins.
    /// </summary>
    private readonly List<(string set, byte[] data, int offset)> _sequences;
    /// <summary>
    /// Read from model byte 4 by BuildSkeleton; it stays zero until Prepare or Export runs.
    /// </summary>
    private int _bones;
    /// <summary>
    /// Per-bone length and parent index in bone order. A root bone, or one with an invalid parent,
    /// gets -1.
    /// </summary>
    private (int length, int parent)[] _skeleton = [];

    /// <summary>
    /// Absolute byte offsets into _model, resolved once by whichever constructor runs.
    /// </summary>
    private readonly int _bonesAt;
    private readonly int _groupsAt;
    private readonly int _verticesAt;
    private readonly int _facesAt;
    /// <summary>
    /// -1 marks a character. Otherwise this is the offset of the weapon texture block, and
    /// _weaponPalette selects one of its seven palettes.
    /// </summary>
    private readonly int _weaponTexture = -1;
    private readonly int _weaponPalette = -1;

    public CharacterConversion(string name, byte[] model,
                               IEnumerable<(string set, byte[] data, int offset)> sequences)
    {
        _name = name;
        _model = model;
        // The sequences are copied into a list so Export can enumerate them after the caller's
        // enumerable is gone.
        _sequences = [.. sequences];
        // The bone table starts at 0x138, so anything shorter cannot hold it. The first byte must
        // be 'H'.
        if (model.Length < 0x138 || model[0] != 'H')
            throw new InvalidDataException(name + " is not a character model.");
        _bonesAt = 0x138;
        // The header stores the table positions relative to 0xf8. A stored value of 0x40 therefore
        // places the groups at 0x138.
        _groupsAt = (int)BitConverter.ToUInt32(model, 0x12c) + 0xf8;
        _verticesAt = (int)BitConverter.ToUInt32(model, 0x130) + 0xf8;
        _facesAt = (int)BitConverter.ToUInt32(model, 0x134) + 0xf8;
    }

    /// <summary>Builds a weapon model, coloured with one of its seven palettes.</summary>
    public static CharacterConversion Weapon(string name, byte[] wep, int palette) => new(name, wep, palette);

    private CharacterConversion(string name, byte[] wep, int palette)
    {
        _name = name;
        _model = wep;
        _sequences = [];
        if (wep.Length < 0x50 || wep[0] != 'H')
            throw new InvalidDataException(name + " is not a weapon model.");
        // Weapon data starts its view at 0x10. The dword at 0x0c gives the distance from the view
        // to the texture block, and the check requires that block's 8-byte header to fit.
        int view = 0x10, local = (int)BitConverter.ToUInt32(wep, 0x0c);
        if (view + local + 8 > wep.Length)
            throw new InvalidDataException(name + " is truncated.");
        // In weapon data the bone table sits 0x40 into the view, and the other three table offsets
        // are stored relative to the view.
        _bonesAt = view + 0x40;
        _groupsAt = view + (int)BitConverter.ToUInt32(wep, view + 0x34);
        _verticesAt = view + (int)BitConverter.ToUInt32(wep, view + 0x38);
        _facesAt = view + (int)BitConverter.ToUInt32(wep, view + 0x3c);
        _weaponTexture = view + local;
        // The palette is not range-checked here. WeaponTexture rejects values outside 0 to 6 when
        // the texture is built.
        _weaponPalette = palette;
    }

    /// <summary>
    /// Indexed by event code, each byte gives the full length of that script instruction, code byte
    /// included. When this is null, Clips emits no events and decides looping from the set name
    /// alone.
    /// </summary>
    public byte[]? ScriptLengths { get; init; }

    /// <summary>
    /// Returns one JSON array of events per sequence record, in record order, so index v lines up
    /// with the clip list that Animations yields for the same sequence.
    /// </summary>
    private List<JsonArray> Scripts(byte[] seq, byte[] lengths)
    {
        List<JsonArray> sets = [];
        // Here table is the end of the index table, the same base that Animations uses. The record
        // count is (table - count - 16) / stride: with 20 bones the stride is 90, so 270 bytes of
        // records make three records.
        int count = BitConverter.ToUInt16(seq, 0), table = (int)BitConverter.ToUInt32(seq, 12) + 8 + count;
        int stride = seq[2] * 4 + 10;
        for (int index = (table - count - 16) / stride, i = 0; i < index; i++)
        {
            JsonArray events = [];
            // The record's script offset is stored at byte 4 of the record and is relative to
            // table.
            int cursor = table + BitConverter.ToUInt16(seq, 16 + i * stride + 4);
            // Reads one frame number: a single byte, or 255 followed by a byte that is added to
            // 255, so the bytes 255, 10 give 265. It returns -1 when the data runs out.
            int Frame()
            {
                if (cursor >= seq.Length) return -1;
                int value = seq[cursor++];
                if (value == 255 && cursor < seq.Length) value = seq[cursor++] + 255;
                return value;
            }
            // The stream alternates frame numbers and instructions. It stops after 256
            // instructions, at the end of the data, or at the first unusable code.
            for (int frame = Frame(), found = 0; found < 256 && frame >= 0 && cursor < seq.Length; frame = Frame(), found++)
            {
                int code = seq[cursor];
                // A zero code, a code with no known length, or an instruction that would run past
                // the data ends this record's stream.
                if (code == 0 || code >= lengths.Length || lengths[code] == 0 || cursor + lengths[code] > seq.Length) break;
                // Only the listed codes are recorded, each as [frame, code, operand bytes...].
                // Other instructions are stepped over by their length.
                if (code is 1 or 2 or >= 32 and <= 35 or 4 or 5 or 10 or 12 or 23 or 24 or 58)
                {
                    JsonArray encoded = [frame, code];
                    for (int operand = 1; operand < lengths[code]; operand++) encoded.Add((int)seq[cursor + operand]);
                    events.Add(encoded);
                }
                // The cursor advances by the full instruction length whether or not the event was
                // recorded.
                cursor += lengths[code];
            }
            sets.Add(events);
        }
        return sets;
    }

    /// <summary>
    /// Writes one RGBA pixel. RGB comes from TitleConversion.ToColor scaled by gain, so a channel
    /// of 200 becomes 50 at gain 0.25. Colour 0 always has zero alpha. Mask 1 gives colours with
    /// the top bit set an alpha of 128, mask 2 makes them transparent, and mask 3 keeps only them.
    /// Mask 0 leaves every non-zero colour opaque. These masks split one source texture between the
    /// opaque and blended passes in BuildMesh.
    /// </summary>
    public static void Put(byte[] data, int at, ushort colour, int mask, float gain)
    {
        bool bright = (colour & 0x8000) != 0;
        Color c = TitleConversion.ToColor(colour);
        data[at] = (byte)(c.R8 * gain);
        data[at + 1] = (byte)(c.G8 * gain);
        data[at + 2] = (byte)(c.B8 * gain);
        data[at + 3] = (byte)(colour == 0 ? 0
            : mask == 1 ? (bright ? 128 : 255)
            : mask == 2 ? (bright ? 0 : 255)
            : mask == 3 ? (bright ? 255 : 0) : 255);
    }

    /// <summary>
    /// Reads a big-endian signed 16-bit value, so the bytes 0xFF, 0xFE give -2. Sequence and face
    /// data use this, while headers are read with BitConverter in machine byte order.
    /// </summary>
    private static short BigSigned(byte[] data, int offset) =>
        (short)((data[offset] << 8) | data[offset + 1]);

    /// <summary>Reads the skeleton so that its bone count is known before clips are requested.</summary>
    public void Prepare()
    {
        // The skeleton node is never placed in a tree, so it is freed at once. The only lasting
        // effect is that _bones and _skeleton are filled.
        BuildSkeleton().Free();
    }

    public JsonObject Export()
    {
        // The tree is Character, then Space, then Skeleton, then Mesh, with an AnimationPlayer
        // beside Space. Each node's Owner is set to the root so the glTF exporter includes it.
        Node3D root = new() { Name = "Character" };
        float scale = _weaponTexture < 0 ? ModelScale : 1;
        // Space turns half a turn about X, which flips Y and Z, and scales model units by
        // scale/128. A character therefore gets about 0.00347 per unit.
        Node3D space = new() { Name = "Space",
            Basis = new Basis(Vector3.Right, Mathf.Pi).Scaled(Vector3.One * scale / 128) };
        root.AddChild(space);
        space.Owner = root;
        // The skeleton must exist before BuildMesh, because the mesh positions vertices from the
        // bones' global rest origins and validates bone indices against _bones.
        Skeleton3D skeleton = BuildSkeleton();
        space.AddChild(skeleton);
        skeleton.Owner = root;
        MeshInstance3D mesh = BuildMesh(skeleton);
        skeleton.AddChild(mesh);
        mesh.Owner = root;

        AnimationPlayer player = new() { Name = "AnimationPlayer" };
        root.AddChild(player);
        player.Owner = root;
        AnimationLibrary library = new();
        JsonArray names = [];
        JsonObject events = [], movement = [];
        // Clips from every sequence share one library. When two sets yield the same clip name, the
        // first one is kept.
        foreach (var (set, data, offset) in _sequences)
        foreach (var (clip, animation) in Clips(set, data, offset, events, movement))
        {
            if (library.HasAnimation(clip)) continue;
            library.AddAnimation(clip, animation);
            names.Add(clip);
        }
        // With no clips at all, a single-frame looping "rest" clip is made so the player always
        // has an animation.
        if (names.Count == 0)
        {
            Animation rest = new() { Length = 1 / FramesPerSecond, LoopMode = Animation.LoopModeEnum.Linear };
            int at = rest.AddTrack(Animation.TrackType.Rotation3D);
            rest.TrackSetPath(at, "Space/Skeleton:b0");
            rest.RotationTrackInsertKey(at, 0, Quaternion.Identity);
            // Applies only with at least two bones, and only to weapons or to characters whose
            // centre field at 0x72 is non-zero. Bone 1 is turned by (2048, 0, 6144) steps, a
            // quarter turn about X and three quarters about Z.
            if (_bones >= 2 && (_weaponTexture >= 0 || (_model.Length >= 0x74 && BitConverter.ToInt16(_model, 0x72) != 0)))
            {
                at = rest.AddTrack(Animation.TrackType.Position3D);
                rest.TrackSetPath(at, "Space/Skeleton:b0");
                // The root is raised by half of bone 1's length, and the rig named character_73
                // gets an extra fixed offset. Dividing by ModelScale cancels, for characters, the
                // ModelScale factor that Space applies.
                Vector3 lifted = new(0, _skeleton[1].length / 2, 0);
                if (_name == "character_73") lifted += new Vector3(-11, 0, 53);
                rest.PositionTrackInsertKey(at, 0, lifted / ModelScale);
                at = rest.AddTrack(Animation.TrackType.Rotation3D);
                rest.TrackSetPath(at, "Space/Skeleton:b1");
                rest.RotationTrackInsertKey(at, 0, Rotation(new Vector3(2048, 0, 6144)));
            }
            library.AddAnimation("rest", rest);
            names.Add("rest");
        }
        // The library is added under an empty name, so clip names carry no library prefix.
        player.AddAnimationLibrary("", library);
        JsonArray loops = [];
        // The looping list collects every clip whose loop mode is not None, including a
        // synthesised rest clip.
        foreach (StringName clip in library.GetAnimationList())
            if (library.GetAnimation(clip).LoopMode != Animation.LoopModeEnum.None) loops.Add((string)clip);

        using GltfDocument document = new();
        using GltfState state = new();
        // AppendFromScene and GenerateBuffer together produce the binary glTF. Either an error or
        // an empty buffer throws before the tree is freed.
        Error generating = document.AppendFromScene(root, state);
        if (generating != Error.Ok)
            throw new InvalidDataException($"{_name} could not be converted ({generating}).");
        Model = document.GenerateBuffer(state);
        if (Model.Length == 0)
            throw new InvalidDataException(_name + " could not be built.");
        root.Free();

        // Bone records are 16 bytes long. Byte 6 tags weapon (240), shield (241) and head (1)
        // bones: weapon and shield take the last match, the head takes the first. For weapons
        // every loop here is skipped, so these stay -1.
        int weaponBone = -1, shieldBone = -1, headBone = -1;
        for (int index = 0; index < _bones && _weaponTexture < 0; index++)
        {
            if (_model[_bonesAt + index * 16 + 6] == 240) weaponBone = index;
            if (_model[_bonesAt + index * 16 + 6] == 241) shieldBone = index;
            if (_model[_bonesAt + index * 16 + 6] == 1 && headBone < 0) headBone = index;
        }
        bool twists = false;
        // Twists becomes true if any bone's byte 8 equals 2.
        for (int i = 0; i < _bones && _weaponTexture < 0; i++)
            twists |= _model[_bonesAt + i * 16 + 8] == 2;
        JsonArray limb = [];
        // For limbs 1 to 6, limb_bones holds the first bone whose byte-7 low nibble matches the
        // limb number, or -1. A bone 4 whose byte 7 is 0x23 fills slot 2 with 4.
        for (int bit = 0; bit < 6; bit++)
        {
            int found = -1;
            for (int i = 0; i < _bones && _weaponTexture < 0 && found < 0; i++)
                if ((_model[_bonesAt + i * 16 + 7] & 0xf) == bit + 1) found = i;
            limb.Add(found);
        }
        JsonArray hands = [];
        // For each limb, limb_parts takes byte 6 of that same first matching bone, kept only in
        // the range 1 to 15 and otherwise 0.
        for (int limbIndex = 0; limbIndex < 6; limbIndex++)
        {
            int hand = 0;
            for (int i = 0; i < _bones && _weaponTexture < 0; i++)
                if ((_model[_bonesAt + i * 16 + 7] & 0xf) == limbIndex + 1) { hand = _model[_bonesAt + i * 16 + 6]; break; }
            hands.Add(hand is >= 1 and <= 15 ? hand : 0);
        }
        // Gives each bone's limb nibble in bone order, with 0 for bones that belong to no limb.
        JsonArray boneLimb = [];
        for (int i = 0; i < _bones && _weaponTexture < 0; i++)
            boneLimb.Add(_model[_bonesAt + i * 16 + 7] & 0xf);
        // Each header field is read only when the model is long enough to contain it. Weapons and
        // short models get 0, except room_lit, which then defaults to true and otherwise tests bit
        // 16 of the dword at 0x60.
        int shadow = _weaponTexture >= 0 || _model.Length < 0x66 ? 0 : BitConverter.ToUInt16(_model, 0x64);
        bool roomLit = _weaponTexture >= 0 || _model.Length < 0x64 || (BitConverter.ToUInt32(_model, 0x60) & 0x10000) != 0;
        int centre = _weaponTexture >= 0 || _model.Length < 0x74 ? 0 : BitConverter.ToInt16(_model, 0x72);
        int girth = _weaponTexture >= 0 || _model.Length < 0x58 ? 0 : BitConverter.ToUInt16(_model, 0x54);
        int height = _weaponTexture >= 0 || _model.Length < 0x58 ? 0 : BitConverter.ToUInt16(_model, 0x56);
        int collisionRadius = _weaponTexture >= 0 || _model.Length < 0x5c ? 0 : BitConverter.ToUInt16(_model, 0x58);
        int collisionHeight = _weaponTexture >= 0 || _model.Length < 0x5c ? 0 : BitConverter.ToUInt16(_model, 0x5a);
        int crown = _weaponTexture >= 0 || _model.Length < 0x60 ? 0 : BitConverter.ToUInt16(_model, 0x5e);
        return new JsonObject
        {
            ["centre"] = centre,
            ["girth"] = girth, ["height"] = height,
            ["collision_radius"] = collisionRadius, ["collision_height"] = collisionHeight,
            ["crown"] = crown,
            ["rig"] = _name, ["animations"] = names, ["looping"] = loops, ["events"] = events, ["movement"] = movement,
            ["weapon_bone"] = weaponBone, ["shield_bone"] = shieldBone, ["head_bone"] = headBone,
            ["twists"] = twists,
            ["limb_bones"] = limb, ["limb_parts"] = hands, ["bone_limbs"] = boneLimb,
            ["shadow"] = shadow, ["room_lit"] = roomLit, ["bone_lengths"] = BoneLengths()
        };
    }

    /// <summary>
    /// Clips are named "set_index" by index-table entry. Events and movement are stored under the
    /// same names. An empty list is returned when the sequence's bone count differs from _bones,
    /// which includes the case where the skeleton has not been built yet.
    /// </summary>
    public List<(string name, Animation animation)> Clips(string set, byte[] data, int offset,
                                                          JsonObject events, JsonObject? movement = null)
    {
        List<(string, Animation)> clips = [];
        // The slice makes every offset inside the sequence relative to the sequence start.
        byte[] seq = data[offset..];
        if (seq.Length < 3 || seq[2] != _bones) return clips;
        List<Animation> animations = new(Animations(seq));
        List<JsonArray>? scripts = ScriptLengths == null ? null : Scripts(seq, ScriptLengths);
        // The index table at table holds one byte per entry naming a record; 255 means the entry
        // has no clip. Entries that name the same record share one Animation object, and its loop
        // mode depends only on v and set, so every entry assigns the same value.
        int count = BitConverter.ToUInt16(seq, 0), table = (int)BitConverter.ToUInt32(seq, 12) + 8;
        for (int index = 0; index < count; index++)
        {
            int v = seq[table + index];
            if (v == 255 || v >= animations.Count) continue;
            string clip = $"{set}_{index}";
            clips.Add((clip, animations[v]));
            // A JsonNode can have only one parent, so each clip gets its own copy of a record's
            // events.
            if (scripts != null && v < scripts.Count && scripts[v].Count > 0) events[clip] = scripts[v].DeepClone();
            if (movement != null && animations[v].HasMeta("movement"))
            {
                JsonArray deltas = [];
                // Movement deltas stored as Godot metadata are turned into integer triples for the
                // JSON output.
                foreach (Variant value in (Godot.Collections.Array)animations[v].GetMeta("movement"))
                {
                    Vector3 delta = value.AsVector3();
                    deltas.Add(new JsonArray((int)delta.X, (int)delta.Y, (int)delta.Z));
                }
                movement[clip] = deltas;
            }
            // A script containing code 23 or 24 makes a clip finish. Otherwise it loops, except
            // that sets named with the "esq" prefix loop only when their script contains code 1.
            // An "esq" clip without scripts therefore does not loop.
            bool loops = false, finishes = false;
            if (scripts != null && v < scripts.Count)
                foreach (JsonArray ins in scripts[v])
                {
                    int code = (int)ins[1];
                    loops |= code == 1;
                    finishes |= code is >= 23 and <= 24;
                }
            animations[v].LoopMode = !finishes && (!set.StartsWith("esq", System.StringComparison.Ordinal) || loops)
                ? Animation.LoopModeEnum.Linear : Animation.LoopModeEnum.None;
        }
        return clips;
    }

    private JsonArray BoneLengths()
    {
        JsonArray lengths = [];
        // Lengths are listed in bone order from the skeleton that BuildSkeleton last read.
        foreach ((int length, int _) in _skeleton) lengths.Add(length);
        return lengths;
    }

    private Skeleton3D BuildSkeleton()
    {
        // Each bone record holds a length dword at offset 0 and a signed parent byte at offset 4.
        _bones = _model[4];
        _skeleton = new (int, int)[_bones];
        Skeleton3D skeleton = new() { Name = "Skeleton" };
        for (int index = 0; index < _bones; index++)
        {
            int length = (int)BitConverter.ToUInt32(_model, _bonesAt + index * 0x10);
            int parent = (sbyte)_model[_bonesAt + index * 0x10 + 4];
            // A parent must come before its child. Any other value makes the bone a root, which
            // keeps the hierarchy acyclic and guarantees that _skeleton[parent] is already filled.
            if (parent < 0 || parent >= index) parent = -1;
            _skeleton[index] = (length, parent);
            skeleton.AddBone($"b{index}");
            if (parent >= 0)
            {
                skeleton.SetBoneParent(index, parent);
                // A bone spans its own length along X, so it hangs from the end of its parent's.
                skeleton.SetBoneRest(index, new Transform3D(Basis.Identity, new Vector3(-_skeleton[parent].length, 0, 0)));
            }
            // Resetting the pose to the rest pose gives BuildMesh correct global rest origins.
            skeleton.ResetBonePose(index);
        }
        return skeleton;
    }

    /// <summary>Builds the skinned mesh. Each vertex group belongs to one bone, and each face picks its
    /// culling and blend passes from its flags.</summary>
    private MeshInstance3D BuildMesh(Skeleton3D skeleton)
    {
        // The group count is byte 5. The face count is the sum of the three 16-bit counts at bytes
        // 6, 8 and 10.
        int groups = _model[5];
        int faces = BitConverter.ToUInt16(_model, 6) + BitConverter.ToUInt16(_model, 8) + BitConverter.ToUInt16(_model, 10);
        int groupsAt = _groupsAt, engineVertices = _verticesAt, facePointer = _facesAt;
        // Each 4-byte group entry holds a signed bone index and an exclusive end vertex, so the
        // last group's end is the total vertex count. Ends of 10 and 25 give group 0 vertices 0 to
        // 9 and group 1 vertices 10 to 24.
        int pointCount = BitConverter.ToUInt16(_model, groupsAt + (groups - 1) * 4 + 2);
        Vector3[] points = new Vector3[pointCount];
        int[] owners = new int[pointCount];
        for (int group = 0, first = 0; group < groups; group++)
        {
            int bone = BitConverter.ToInt16(_model, groupsAt + group * 4);
            int finish = BitConverter.ToUInt16(_model, groupsAt + group * 4 + 2);
            if (bone < 0 || bone >= _bones || finish > pointCount || finish < first)
                throw new InvalidDataException(_name + " has a malformed vertex group.");
            // Vertices are 8-byte records of three shorts relative to their bone. Adding the
            // bone's global rest origin places them in skeleton space.
            Vector3 origin = skeleton.GetBoneGlobalRest(bone).Origin;
            for (int point = first; point < finish; point++)
            {
                points[point] = origin + new Vector3(BitConverter.ToInt16(_model, engineVertices + point * 8),
                                                     BitConverter.ToInt16(_model, engineVertices + point * 8 + 2),
                                                     BitConverter.ToInt16(_model, engineVertices + point * 8 + 4));
                owners[point] = bone;
            }
            first = finish;
        }
        // The unmasked texture is decoded first so its width and height are known for normalising
        // UVs. Masked variants are created later, only when some surface needs them.
        Dictionary<(int mask, float gain), ImageTexture> textures = new() {
            [(0, 1)] = Texture(out int width, out int height, 0, 1),
        };
        // One surface per culling state and blend pass.
        Dictionary<(int sides, string blend, int mask, float gain), SurfaceTool> surfaces = [];
        // Returns the tool for a key, creating it on first use. Every vertex is bound rigidly to
        // one bone with weight 1.
        SurfaceTool Surface((int sides, string blend, int mask, float gain) key)
        {
            if (surfaces.TryGetValue(key, out SurfaceTool? existing)) return existing;
            SurfaceTool created = new();
            created.SetSkinWeightCount(SurfaceTool.SkinWeightCount.Skin4Weights);
            created.Begin(Mesh.PrimitiveType.Triangles);
            return surfaces[key] = created;
        }
        int faceStart = facePointer;
        // The short face layout is recognised when the first face header reads (0x24, 0x10) or
        // (0x2c, 0x14). Anything else is read as the long layout, which carries type at +11, size
        // at +15 and per-corner colours.
        bool longFaces = (_model[faceStart] != 0x24 || _model[faceStart + 1] != 0x10)
                      && (_model[faceStart] != 0x2c || _model[faceStart + 1] != 0x14);
        // The head bone is found as in Export. Faces made entirely of head vertices are drawn
        // double-sided, unless Layered finds the head to be a layered shell, in which case they
        // keep their normal culling.
        int headBone = -1;
        for (int index = 0; index < _bones && _weaponTexture < 0 && headBone < 0; index++)
            if (_model[_bonesAt + index * 16 + 6] == 1) headBone = index;
        if (headBone >= 0 && !longFaces && Layered(points, owners, facePointer, faces, pointCount, headBone))
            headBone = -1;
        for (int polygon = 0; polygon < faces; polygon++)
        {
            // Types 0x24 and 0x34 are triangles, 0x2c and 0x3c are quads. Size is the byte length
            // of the face and advances the pointer.
            int type = longFaces ? _model[facePointer + 11] : _model[facePointer], size = longFaces ? _model[facePointer + 15] : _model[facePointer + 1];
            bool faceQ = type == (longFaces ? 0x3c : 0x2c);
            if (type != (longFaces ? 0x34 : 0x24) && !faceQ)
                throw new InvalidDataException($"{_name} has an unknown face type {type:x2}.");
            int count = faceQ ? 4 : 3;
            int[] vertex = new int[count];
            Vector2[] anchor = new Vector2[count];
            Color[] shade = new Color[count];
            for (int part = 0; part < count; part++)
            {
                // Stored indices are four times the vertex number.
                vertex[part] = BitConverter.ToUInt16(_model, facePointer + (longFaces ? 0 : 4) + part * 2) / 4;
                if (vertex[part] >= pointCount)
                    throw new InvalidDataException(_name + " has a face outside its vertices.");
                // Short triangles store their UVs rotated by one slot: corner 0 uses slot 1, and
                // corner 2 uses slot 0.
                int map = !longFaces && !faceQ ? (part + 1) % 3 : part;
                // In short faces the UV bytes follow the vertex indices. Long quads keep UVs from
                // +24, while long triangles keep corner 0 at +6 and the other corners at +20 and
                // +22.
                int tex = !longFaces ? facePointer + 4 + count * 2 + map * 2
                        : faceQ ? facePointer + 24 + part * 2
                        : part == 0 ? facePointer + 6 : facePointer + 18 + part * 2;
                // UV bytes are texel coordinates, divided by the texture size to give 0 to 1.
                anchor[part] = new Vector2(_model[tex] / (float)width, _model[tex + 1] / (float)height);
                int rgb = facePointer + 8 + part * 4;
                shade[part] = longFaces ? Color.Color8(_model[rgb], _model[rgb + 1], _model[rgb + 2]) : Colors.White;
            }
            bool crownFace = headBone >= 0 && vertex.All(index => owners[index] == headBone);
            // Back-face culling (sides 0) applies only to short faces outside the crown whose flag
            // bit 0 is clear. Long faces are always double-sided.
            int sides = !longFaces && !crownFace && (_model[facePointer + 2] & 1) == 0 ? 0 : 1;
            int flags = !longFaces ? _model[facePointer + 2] : 0;
            int tribit = (flags >> 5) & 3;
            // Flag bit 4 enables blending, and bits 5 and 6 pick the mode: 0 is mix, 2 is
            // subtract, 1 or 3 is add. Flags 0x70 give add at gain 0.25.
            string blend = (flags & 16) == 0 ? "opaque" : tribit == 0 ? "mix" : tribit == 2 ? "subtract" : "add";
            // Blended faces other than mix are emitted twice. Mask 2 draws the texels without the
            // top colour bit opaquely, and mask 3 blends only the texels with that bit. Mix faces
            // use mask 1, which makes top-bit texels half transparent.
            var passes = blend switch
            {
                "opaque" => new[] { (sides, "opaque", 0, 1f) },
                "mix" => new[] { (sides, "mix", 1, 1f) },
                _ => new[] { (sides, "opaque", 2, 1f), (sides, blend, 3, tribit == 3 ? 0.25f : 1f) },
            };
            foreach (var pass in passes)
            {
                SurfaceTool tool = Surface(pass);
                // A quad is split into triangles (0, 1, 2) and (1, 3, 2).
                int[] corners = count == 4 ? [0, 1, 2, 1, 3, 2] : [0, 1, 2];
                foreach (int corner in corners)
                {
                    tool.SetUV(anchor[corner]);
                    if (longFaces) tool.SetColor(shade[corner]);
                    tool.SetBones([owners[vertex[corner]], 0, 0, 0]);
                    tool.SetWeights([1, 0, 0, 0]);
                    tool.AddVertex(points[vertex[corner]]);
                }
            }
            // Faces are walked by their own size byte, so both layouts advance correctly.
            facePointer += size;
        }
        ArrayMesh mesh = new();
        // Opaque surfaces are committed first, since false sorts before true. Within each group,
        // culled surfaces come before double-sided ones.
        foreach (var ((sides, name, mask, gain), tool) in surfaces.OrderBy(entry => entry.Key.blend != "opaque").ThenBy(entry => entry.Key.sides))
        {
            // Textures are cached per mask and gain, so surfaces that share a pass share one
            // texture.
            if (!textures.TryGetValue((mask, gain), out ImageTexture? add))
                textures[(mask, gain)] = add = Texture(out _, out _, mask, gain);
            // For opaque passes the 0.5 alpha scissor cuts away texels whose alpha Put set to
            // zero.
            StandardMaterial3D material = new()
            {
                ResourceName = name, AlbedoTexture = add, Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor,
                AlphaScissorThreshold = 0.5f, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                CullMode = sides == 0 ? BaseMaterial3D.CullModeEnum.Back : BaseMaterial3D.CullModeEnum.Disabled,
                TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest,
            };
            // Blended passes switch to real alpha with the matching blend mode, and do not write
            // depth.
            if (name != "opaque")
            {
                material.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
                material.BlendMode = name == "add" ? BaseMaterial3D.BlendModeEnum.Add
                                   : name == "subtract" ? BaseMaterial3D.BlendModeEnum.Sub
                                   : BaseMaterial3D.BlendModeEnum.Mix;
                material.DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled;
            }
            // Long faces multiply the texture by their vertex colour. The albedo colour of 2
            // doubles the result.
            if (longFaces)
            {
                material.VertexColorUseAsAlbedo = true;
                material.VertexColorIsSrgb = true;
                material.AlbedoColor = new Color(2, 2, 2);
            }
            tool.SetMaterial(material);
            tool.Commit(mesh);
        }
        // The mesh is a child of the skeleton, hence the ".." path. The skin is built from rest
        // transforms, which matches vertices placed at rest origins.
        return new MeshInstance3D { Name = "Mesh", Mesh = mesh, Skeleton = new NodePath(".."), Skin = skeleton.CreateSkinFromRestTransforms() };
    }

    /// <summary>Tells whether the faces owned entirely by the given bone form a layered shell: at least a
    /// tenth of their distinct edges are shared by more than two triangles.</summary>
    private bool Layered(Vector3[] positions, int[] owners, int facePointer, int faces, int vertices, int bone)
    {
        // Edges are keyed by their endpoint positions, not indices, so duplicate vertices at the
        // same spot share an edge. Ordering the pair lexicographically makes the key
        // direction-independent. With 40 distinct edges of which 4 are shared by three or more
        // triangles, 4 * 10 >= 40 reports a layered shell.
        Dictionary<(Vector3, Vector3), int> edges = [];
        int pointer = facePointer;
        for (int polygon = 0; polygon < faces; polygon++)
        {
            // Only the short face layout is parsed here, matching the caller, which calls this
            // only when the faces are short.
            byte type = _model[pointer];
            int size = _model[pointer + 1], count = type == 0x2c ? 4 : 3;
            int[] point = new int[count];
            for (int part = 0; part < count; part++)
                point[part] = Math.Min(vertices - 1, BitConverter.ToUInt16(_model, pointer + 4 + part * 2) / 4);
            if (Array.TrueForAll(point, index => owners[index] == bone))
                foreach (var (a, b, c) in count == 4 ? new[] { (0, 1, 2), (1, 3, 2) } : new[] { (0, 1, 2) })
                foreach (var (u, v) in new (int, int)[] { (a, b), (b, c), (c, a) })
                {
                    // A degenerate edge is skipped.
                    if (positions[point[u]] == positions[point[v]]) continue;
                    var edge = positions[point[u]].X < positions[point[v]].X || positions[point[u]].X == positions[point[v]].X &&
                        (positions[point[u]].Y < positions[point[v]].Y || positions[point[u]].Y == positions[point[v]].Y && positions[point[u]].Z < positions[point[v]].Z)
                        ? (positions[point[u]], positions[point[v]]) : (positions[point[v]], positions[point[u]]);
                    edges[edge] = edges.GetValueOrDefault(edge) + 1;
                }
            // A size of zero still advances by one byte, so the loop always makes progress.
            pointer += Math.Max(1, size);
        }
        int boundary = 0;
        foreach (int count in edges.Values) if (count > 2) boundary++;
        return edges.Count > 0 && boundary * 10 >= edges.Count;
    }

    private ImageTexture Texture(out int width, out int height, int mask, float gain)
    {
        if (_weaponTexture >= 0) return WeaponTexture(out width, out height, mask, gain);
        // The dword at 0xf4 locates a block whose second dword gives the texture's offset past its
        // 8-byte header. Header byte +4 equal to 0x10 means two 4-bit pixels per byte. Byte +5
        // times 2 is the row length in bytes, and byte +6 times 2 is the height. With 32, 64 and
        // packing, this gives 128 by 128.
        int engineMesh = (int)BitConverter.ToUInt32(_model, 0xf4) + 0xf8;
        int tex = engineMesh + 8 + (int)BitConverter.ToUInt32(_model, engineMesh + 4);
        bool packed = _model[tex + 4] == 0x10;
        int wordRows = _model[tex + 5] * 2, rows = _model[tex + 6];
        width = packed ? wordRows * 2 : wordRows;
        height = rows * 2;
        // A zero-sized texture yields null with a 1 by 1 size, so UV division never divides by
        // zero.
        if (width == 0 || height == 0) { width = height = 1; return null!; }

        // Byte +7 counts 16-bit palette colours starting at tex + 8. Pixel indices start codes * 4
        // bytes after that.
        int codes = _model[tex + 7], indices = tex + 8 + codes * 4;
        if (indices + wordRows * height > _model.Length)
            throw new InvalidDataException(_name + "'s texture is truncated.");
        byte[] image = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                // In packed rows even x reads the low nibble and odd x the high nibble. An index
                // beyond the palette becomes colour 0, which Put makes transparent.
                int code = packed ? (_model[indices + y * wordRows + x / 2] >> ((x & 1) * 4)) & 0xf
                                  : _model[indices + y * wordRows + x];
                ushort colour = code < codes ? BitConverter.ToUInt16(_model, tex + 8 + code * 2) : (ushort)0;
                Put(image, (y * width + x) * 4, colour, mask, gain);
            }

        return ImageTexture.CreateFromImage(Image.CreateFromData(width, height, false, Image.Format.Rgba8, image));
    }

    private ImageTexture WeaponTexture(out int width, out int height, int mask, float gain)
    {
        int tex = _weaponTexture;
        // Weapon textures are always 32 rows of one byte per pixel, with rows byte +5 times 2
        // wide.
        width = _model[tex + 5] * 2;
        const int Rows = 32;
        height = Rows;
        bool weWERE = _model[tex + 7] == 0x60;
        // The palette area holds shared colours followed by seven palettes of own colours. Header
        // byte +7 equal to 0x60 selects 32 and 64 entries; any other value selects 16 and 32.
        int shared = weWERE ? 32 : 16, own = weWERE ? 64 : 32;
        int palettes = tex + 8;
        // Low indices read the shared colours, the next range reads the chosen palette, and
        // anything higher is colour 0. With 16 and 32 entries, palette 2 and index 20 read entry
        // 16 + 64 + 4 = 84.
        ushort Colour(int index) => (ushort)(index < shared ? BitConverter.ToUInt16(_model, palettes + index * 2)
            : index < shared + own ? BitConverter.ToUInt16(_model, palettes + shared * 2 + (_weaponPalette * own + index - shared) * 2) : 0);
        // Pixel indices follow all the shared colours and the seven own palettes.
        int indices = palettes + (shared + own * 7) * 2;
        if (_weaponPalette is < 0 or >= 7 || indices + width * Rows > _model.Length)
            throw new InvalidDataException(_name + "'s texture is malformed.");
        byte[] image = new byte[width * Rows * 4];
        for (int y = 0; y < Rows; y++)
            for (int x = 0; x < width; x++)
                Put(image, (y * width + x) * 4, Colour(_model[indices + y * width + x]), mask, gain);
        return ImageTexture.CreateFromImage(Image.CreateFromData(width, Rows, false, Image.Format.Rgba8, image));
    }

    /// <summary>Decodes each sequence record into a clip: root position, optional movement deltas, bone
    /// rotations and optional bone scales. A record may take its initial values from the record it ties to.</summary>
    private IEnumerable<Animation> Animations(byte[] seq)
    {
        // Layout: a 16-bit index-entry count at 0, the bone count at 2, and a dword at 12 that
        // locates the index table. Records start at 16, each 10 + 4 * bones bytes: frames, a
        // signed tie byte, flags, then offsets for script, root, movement, per-bone rotation and
        // per-bone scale. Every offset is relative to the end of the index table.
        int count = BitConverter.ToUInt16(seq, 0), bones = seq[2];
        if (bones != _bones)
            throw new InvalidDataException($"{_name}'s animations are for another skeleton ({bones} bones, not {_bones}).");
        int table = (int)BitConverter.ToUInt32(seq, 12) + 8 + count, stride = bones * 4 + 10;
        for (int index = (table - count - 16) / stride, i = 0; i < index; i++)
        {
            int record = 16 + i * stride, frames = BitConverter.ToUInt16(seq, record);
            // A tie to an earlier record makes this record take its starting root, rotation and
            // scale values from that record.
            int loopTie = (sbyte)seq[record + 2];
            // Even a zero-frame record gets a clip one frame long.
            Animation animation = new() { Length = System.Math.Max(1, frames) / FramesPerSecond, LoopMode = Animation.LoopModeEnum.None };

            int tie = table + BitConverter.ToUInt16(seq, record + 6);
            // Without a tie, three big-endian shorts of starting position sit at the root offset
            // and the keys follow 6 bytes later. With a tie, this record's root stream holds keys
            // only.
            int carriedRoot = loopTie >= 0 && loopTie < index ? table + BitConverter.ToUInt16(seq, 16 + loopTie * stride + 6) : tie;
            Vector3 location = new(BigSigned(seq, carriedRoot), BigSigned(seq, carriedRoot + 2), BigSigned(seq, carriedRoot + 4));
            int root = animation.AddTrack(Animation.TrackType.Position3D);
            animation.TrackSetPath(root, "Space/Skeleton:b0");
            animation.PositionTrackInsertKey(root, 0, location);
            int at = 0;
            foreach (var (delta, run) in Keys(seq, carriedRoot == tie ? tie + 6 : tie, frames))
            {
                // Root velocities move half a unit per frame each, so a delta of 4 held for 3
                // frames moves the root by 6.
                location += delta * run / 2;
                at += run;
                animation.PositionTrackInsertKey(root, at / FramesPerSecond, location);
            }

            // Movement accumulates four times the unit rate, truncating each step towards zero.
            int moveAt = BitConverter.ToUInt16(seq, record + 8);
            if (moveAt != 0)
            {
                // The start value is doubled, the per-frame delta is added, and the quarter
                // truncated towards zero is added to the running total. Start 3 and delta 1 give
                // 6, then 7, adding 1. At most frames - 1 entries are recorded.
                int move = table + moveAt;
                Vector3 displacement = new Vector3(BigSigned(seq, move), BigSigned(seq, move + 2),
                                                    BigSigned(seq, move + 4)) * 2;
                int reads = 0;
                Vector3 current = Vector3.Zero;
                Godot.Collections.Array deltas = [];
                foreach (var (delta, run) in Keys(seq, move + 6, frames))
                    for (int k = 0; k < run && reads < frames - 1; k++, reads++)
                    {
                        displacement += delta;
                        current += new Vector3(MathF.Truncate(displacement.X / 4), MathF.Truncate(displacement.Y / 4),
                                               MathF.Truncate(displacement.Z / 4));
                        deltas.Add(current);
                    }
                animation.SetMeta("movement", deltas);
            }

            for (int bone = 0; bone < bones; bone++)
            {
                int rotation = table + BitConverter.ToUInt16(seq, record + 10 + bone * 2);
                int carriedRotation = loopTie >= 0 && loopTie < index ? table + BitConverter.ToUInt16(seq, 16 + loopTie * stride + 10 + bone * 2) : rotation;
                // Starting angles are doubled while deltas are not. A start of 1024 becomes 2048,
                // a quarter turn.
                Vector3 orientation = new Vector3(BigSigned(seq, carriedRotation), BigSigned(seq, carriedRotation + 2),
                    BigSigned(seq, carriedRotation + 4)) * 2;
                at = animation.AddTrack(Animation.TrackType.Rotation3D);
                animation.TrackSetPath(at, $"Space/Skeleton:b{bone}");
                animation.RotationTrackInsertKey(at, 0, Rotation(orientation));
                int f = 0;
                // As with the root, the 6-byte start is skipped only when this record supplied it
                // itself.
                foreach (var (delta, run) in Keys(seq, carriedRotation == rotation ? rotation + 6 : rotation, frames))
                {
                    orientation += delta * run;   // Euler XYZ, all in 2*pi/8192 steps
                    f += run;
                    animation.RotationTrackInsertKey(at, f / FramesPerSecond, Rotation(orientation));
                }
            }

            // Bone scales are in 1/64 units, starting either from direct values or from 64.
            int loopHead = loopTie >= 0 && loopTie < index ? 16 + loopTie * stride : record;
            // The direct-values flag, bit 0, is read from the tied record when there is one. The
            // per-frame flag, bit 1, always comes from this record.
            bool hasDirectLengths = (seq[loopHead + 3] & 1) != 0;
            bool hasLengths = (seq[record + 3] & 2) != 0;
            for (int bone = 0; bone < bones && (hasDirectLengths | hasLengths); bone++)
            {
                Vector3 current = new Vector3(64, 64, 64);
                int reads = 0;
                if (hasDirectLengths)
                {
                    int scale = table + BitConverter.ToUInt16(seq, loopHead + 10 + (bones + bone) * 2);
                    // A start that begins with 0xfe, 0x01 holds three big-endian shorts and spans
                    // 8 bytes. Otherwise it is three unsigned bytes, so 32 gives a scale of 0.5.
                    if (seq[scale] == 0xfe && seq[scale + 1] == 1)
                    {
                        current = new Vector3(BigSigned(seq, scale + 2), BigSigned(seq, scale + 4), BigSigned(seq, scale + 6));
                        reads = 8;
                    }
                    else
                    {
                        current = new Vector3(seq[scale], seq[scale + 1], seq[scale + 2]);
                        reads = 3;
                    }
                }
                at = animation.AddTrack(Animation.TrackType.Scale3D);
                animation.TrackSetPath(at, $"Space/Skeleton:b{bone}");
                // Each axis is clamped to at least 1/4096 so a bone never collapses to zero scale.
                animation.ScaleTrackInsertKey(at, 0, (current / 64).Max(Vector3.One / 4096));
                if (hasLengths)
                {
                    int scale = table + BitConverter.ToUInt16(seq, record + 10 + (bones + bone) * 2);
                    int colourAt = 0;
                    // Keys follow the start values only when this record supplied them. With a
                    // tie, this record's scale stream is pure keys.
                    foreach (var (delta, run) in Keys(seq, loopHead == record ? scale + reads : scale, frames))
                    {
                        current += delta * run;
                        colourAt += run;
                        animation.ScaleTrackInsertKey(at, colourAt / FramesPerSecond, (current / 64).Max(Vector3.One / 4096));
                    }
                }
            }

            // Settle each track's final gap with a key at the clip's end.
            for (int track = 0; track < animation.GetTrackCount(); track++)
            {
                double end = animation.Length;
                switch (animation.TrackGetType(track))
                {
                    case Animation.TrackType.Position3D:
                        // Each track gets a key at exactly the clip length holding its
                        // interpolated value there.
                        animation.PositionTrackInsertKey(track, end, animation.PositionTrackInterpolate(track, end));
                        break;
                    case Animation.TrackType.Rotation3D:
                        animation.RotationTrackInsertKey(track, end, animation.RotationTrackInterpolate(track, end));
                        break;
                    case Animation.TrackType.Scale3D:
                        animation.ScaleTrackInsertKey(track, end, animation.ScaleTrackInterpolate(track, end));
                        break;
                }
            }
            yield return animation;
        }
    }

    /// <summary>Reads one track's keys: each key sets some of the per-frame velocity components and holds
    /// them for a run of frames, until the clip's frames are covered or a 0x00 terminator is met.</summary>
    private static IEnumerable<(Vector3 velocity, int run)> Keys(byte[] seq, int cursor, int frames)
    {
        // Components a key omits keep their previous velocity, starting from zero. Key 0 is the
        // start value, so keys cover frames - 1 frames: 10 frames stop once 9 are covered.
        Vector3 velocity = default;
        for (int frame = 0; frame < frames - 1;)
        {
            var (dx, dy, dz, span, next) = Key(seq, cursor);
            if (span == 0) yield break;
            cursor = next;
            velocity = new Vector3(dx ?? velocity.X, dy ?? velocity.Y, dz ?? velocity.Z);
            yield return (velocity, span);
            frame += span;
        }
    }

    private static (float? dx, float? dy, float? dz, int run, int next) Key(byte[] seq, int at)
    {
        // With the top three bits clear, the run is the low two bits plus 1, or 4 plus the next
        // byte when they equal 3. A big-endian short follows. Its bits 2, 1 and 0 mark x, y and z
        // as 16-bit values, the first taken from the short's upper bits and the rest from further
        // shorts.
        int head = seq[at++];
        if (head == 0) return (null, null, null, 0, at);  // terminator
        float? dx = null, dy = null, dz = null;
        int run;
        if ((head & 0xe0) == 0)
        {
            run = head & 3; run = run == 3 ? 4 + seq[at++] : run + 1;
            // Shifting moves header bits 4, 3 and 2 into the 0x80, 0x40 and 0x20 positions, where
            // they request byte-sized x, y or z. Each mask below clears those requests for
            // components already given as shorts.
            head <<= 3;
            int code = BigSigned(seq, at);
            at += 2;
            if ((code & 4) != 0)
            {
                dx = code >> 3; head &= 0x60;
                if ((code & 2) != 0) { dy = BigSigned(seq, at); at += 2; head &= 0xa0; }
                if ((code & 1) != 0) { dz = BigSigned(seq, at); at += 2; head &= 0xc0; }
            }
            else if ((code & 2) != 0)
            {
                dy = code >> 3; head &= 0xa0;
                if ((code & 1) != 0) { dz = BigSigned(seq, at); at += 2; head &= 0xc0; }
            }
            else if ((code & 1) != 0) { dz = code >> 3; head &= 0xc0; }
        }
        else
        {
            // In the long form the run is the low five bits plus 1, or 32 plus the next byte when
            // they equal 31. Header 0xA3 gives a run of 4 with x and z bytes, and y keeps its last
            // value.
            run = head & 0x1f;
            if (run == 31) run = 32 + seq[at++]; else run++;
        }
        if ((head & 0x80) != 0) dx = (sbyte)seq[at++];
        if ((head & 0x40) != 0) dy = (sbyte)seq[at++];
        if ((head & 0x20) != 0) dz = (sbyte)seq[at++];
        return (dx, dy, dz, run, at);
    }

    private static Quaternion Rotation(Vector3 angles)
    {
        // 8192 steps make a full turn. The product applies X first, then Y, then Z, so 2048 on any
        // axis is a quarter turn about it.
        Vector3 r = angles * (Mathf.Tau / 8192);
        Basis basis = new Basis(Vector3.Back, r.Z) * new Basis(Vector3.Up, r.Y) * new Basis(Vector3.Right, r.X);
        return basis.GetRotationQuaternion();
    }

}
