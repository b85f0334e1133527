/*
 * Turns a raw skinned model buffer, either a character or a weapon variant, into a RiggedModel and
 * a JSON table of contents. Export drives the work: BuildSkeleton reads bone lengths and parents,
 * BuildMesh places vertices by walking those parents and groups faces into textured surfaces, and
 * Clips decodes each sequence container through Animations, Keys and Key. Scripts adds per-clip
 * event actions when ScriptLengths is set. The skeleton fields must be filled before the mesh or
 * clips are read, which Export and Prepare both do first. A non-negative _weaponTexture marks the
 * weapon variant and switches scale, texture decoding and header-derived attachment data.
 */
using System.Numerics;
using System.IO;
using System.Text.Json.Nodes;
using CalnoDex.Imaging;
using CalnoDex.Models;

namespace Solderen.Games.Vagrant.Installation;

/// <summary>Converts character and weapon models to engine rigs.</summary>
public sealed class CharacterConversion
{
    /// <summary>
    /// Appears in exception messages and as the table of contents' rig name, and one exact name
    /// adds a fixed offset to the rest clip.
    /// </summary>
    private readonly string _name;
    private readonly byte[] _model;
    /// <summary>
    /// Each entry pairs a set name, the prefix of its clip names, with a buffer and the offset
    /// where the container starts inside it; list order decides which clip wins a duplicate name.
    /// </summary>
    private readonly List<(string Name, byte[] Data, int Offset)> _sequences;
    /// <summary>
    /// Bone count from model byte 4, set by BuildSkeleton; until Prepare or Export runs it is zero,
    /// so Clips rejects any container that records bones.
    /// </summary>
    private int _bones;
    /// <summary>
    /// Per bone, its length and parent index; after BuildSkeleton every parent is -1 or lower than
    /// the bone's own index, so ancestor walks always end.
    /// </summary>
    private (int Length, int Parent)[] _skeleton = [];
    /// <summary>
    /// Absolute offsets of the 16-byte bone records, 4-byte vertex groups, 8-byte vertices and the
    /// face records.
    /// </summary>
    private readonly int _bonesAt, _groupsAt, _verticesAt, _facesAt;
    /// <summary>
    /// -1 for characters; for weapons the absolute offset of the texture block, and any value of 0
    /// or more selects every weapon-specific path below.
    /// </summary>
    private readonly int _weaponTexture = -1;
    /// <summary>
    /// Which of the weapon texture's seven own palettes to use; WeaponTexture rejects values
    /// outside 0 to 6.
    /// </summary>
    private readonly int _weaponPalette = -1;

    /// <summary>Gets the converted rig.</summary>
    public RiggedModel Model { get; private set; } = new();

    /// <summary>Creates a converter over a raw model and its sequence containers.</summary>
    public CharacterConversion(
        string name, byte[] model, IEnumerable<(string Name, byte[] Data, int Offset)> sequences)
    {
        _name = name;
        _model = model;
        _sequences = new List<(string Name, byte[] Data, int Offset)>(sequences);
        // The header is read up to byte 311 and bone records begin at 312, so shorter buffers or a
        // wrong first byte are rejected before any offset is taken.
        if (model.Length < 312 || model[0] != 0x48)
        {
            throw new InvalidDataException(name + " is not a character model.");
        }

        _bonesAt = 312;
        // Section offsets are stored relative to a base 248 bytes in; a stored 100 at byte 300
        // puts the vertex groups at 348.
        _groupsAt = (int)BitConverter.ToUInt32(model, 300) + 248;
        _verticesAt = (int)BitConverter.ToUInt32(model, 304) + 248;
        _facesAt = (int)BitConverter.ToUInt32(model, 308) + 248;
    }

    /// <summary>Gets the retail model scale.</summary>
    public const float ModelScale = 0.44433594f;

    /// <summary>Creates a converter over one lineage's weapon model.</summary>
    /// <remarks>
    /// Weapon models share the character mesh, face block and palettes, but their skeleton has one
    /// fixed bone (the in-game origin) and their textures carry the clan palette at the head rather
    /// than beside each frame.
    /// </remarks>
    private CharacterConversion(string name, byte[] wep, int palette)
    {
        _name = name;
        _model = wep;
        // With no containers, Export falls back to the rest clip for every weapon.
        _sequences = [];
        if (wep.Length < 80 || wep[0] != 0x48)
            throw new InvalidDataException(name + " is not a weapon model.");
        // The model section starts at byte 16; the word at 12 is the distance from there to the
        // texture block, whose 8-byte header must fit inside the buffer.
        var modelAt = 16;
        var textureLength = (int)BitConverter.ToUInt32(wep, 12);
        if (modelAt + textureLength + 8 > wep.Length)
            throw new InvalidDataException(name + " is truncated.");
        // Bone records sit 0x40 into the model section and the other offsets are relative to its
        // start, so a stored 200 for the groups gives 216.
        _bonesAt = modelAt + 0x40;
        _groupsAt = modelAt + (int)BitConverter.ToUInt32(wep, modelAt + 0x34);
        _verticesAt = modelAt + (int)BitConverter.ToUInt32(wep, modelAt + 0x38);
        _facesAt = modelAt + (int)BitConverter.ToUInt32(wep, modelAt + 0x3C);
        _weaponTexture = modelAt + textureLength;
        _weaponPalette = palette;
    }

    /// <summary>Gets a weapon rig.</summary>
    public static CharacterConversion Weapon(string name, byte[] wep, int palette) => new(name, wep, palette);

    /// <summary>Gets the script-length table, when this lineage supplies one.</summary>
    public byte[]? ScriptLengths { get; init; }

    /// <summary>Decodes each key's frame script as recorded event actions.</summary>
    private List<JsonArray> Scripts(byte[] seq, byte[] lengths)
    {
        // Each key's script is a run of records, each a frame number, a code and its operands. The
        // key count is derived as in Animations, so script i lines up with clip entry i there.
        var scripts = new List<JsonArray>();
        int count = BitConverter.ToUInt16(seq, 0);
        byte bones = seq[2];
        // The entry list of count bytes starts at the word at 12 plus 8, and the base for script
        // offsets follows right after it.
        int data = (int)BitConverter.ToUInt32(seq, 12) + 8 + count;
        // A key record is 10 header bytes plus two words per bone; with 20 bones the stride is 90,
        // and records fill the bytes from 16 up to the entry list.
        int stride = bones * 4 + 10;
        int keys = (data - count - 16) / stride;
        for (int index = 0; index < keys; index++)
        {
            var script = new JsonArray();
            int at = data + BitConverter.ToUInt16(seq, 16 + index * stride + 4);

            // Reads a frame number: one byte, or 0xFF followed by a byte added to 255, so FF 10
            // gives 271; -1 past the end stops the loop.
            int Frame()
            {
                if (at >= seq.Length)
                {
                    return -1;
                }
                int value = seq[at++];
                if (value == 0xFF && at < seq.Length)
                {
                    value = seq[at++] + 255;
                }
                return value;
            }

            // A frame is read before every record, skipped ones included, and the guard caps a
            // script at 256 records when no terminator is found.
            for (int frame = Frame(), guard = 0; guard < 256 && frame >= 0 && at < seq.Length; frame = Frame(), guard++)
            {
                int code = seq[at];
                // Code 0 ends the script; a code without a table entry, a zero length, or a record
                // running past the buffer also ends it, since the next record's start would be
                // unknown.
                if (code == 0 || code >= lengths.Length || lengths[code] == 0 || at + lengths[code] > seq.Length)
                {
                    break;
                }
                // Only these codes are kept; others are stepped over by their table length. Clips
                // later looks for 1, 23 and 24 among them.
                if (code is 1 or 2 or 4 or 5 or 10 or 12 or (>= 23 and <= 24) or (>= 32 and <= 35) or 58)
                {
                    var action = new JsonArray(frame, code);
                    // The table length includes the code byte, so a length of 3 adds two operand
                    // bytes.
                    for (int operand = 1; operand < lengths[code]; operand++)
                    {
                        action.Add((int)seq[at + operand]);
                    }
                    script.Add(action);
                }
                at += lengths[code];
            }
            scripts.Add(script);
        }
        return scripts;
    }

    /// <summary>Reads a signed 16-bit value, big-endian.</summary>
    private static short BigSigned(byte[] data, int offset) => (short)(data[offset] << 8 | data[offset + 1]);

    /// <summary>Builds the skeleton first.</summary>
    public void Prepare() => BuildSkeleton();

    /// <summary>Builds the rig and returns its table of contents.</summary>
    public JsonObject Export()
    {
        // Characters are scaled by ModelScale and weapons by 1, both over 128, so a character unit
        // becomes about 0.00347 engine units.
        float modelScale = _weaponTexture >= 0 ? 1f : ModelScale;
        Model = new RiggedModel
        {
            // The rig is turned half a turn about X.
            Rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathF.PI),
            Scale = modelScale / 128,
        };
        // Rebuilt here so Export works without Prepare; the mesh, clips and attachment lookups
        // below all read _bones and _skeleton.
        BuildSkeleton();
        for (int index = 0; index < _bones; index++)
        {
            // A bone rests at minus its parent's length along X, so chains extend toward negative
            // X; roots sit at the origin.
            int parent = _skeleton[index].Parent;
            Model.Bones.Add(new RigBone(
                parent,
                parent >= 0
                    ? new Vector3(-_skeleton[parent].Length, 0, 0)
                    : Vector3.Zero));
        }
        BuildMesh();

        // Clips are keyed by name, the first of each name kept, in collection order.
        var clips = new Dictionary<string, RigClip>(StringComparer.Ordinal);
        var names = new JsonArray();
        var events = new JsonObject();
        var movement = new JsonObject();
        // Clip names are the set name plus the entry index, so duplicates arise only when two
        // containers share a set name.
        foreach (var (set, data, offset) in _sequences)
        {
            foreach (var (name, clip) in Clips(set, data, offset, events, movement))
            {
                if (!clips.ContainsKey(name))
                {
                    clips.Add(name, clip);
                    names.Add(name);
                }
            }
        }
        if (names.Count == 0)
        {
            // A model with no clips gets a one-frame rest clip; a weapon, or a character with a
            // recorded centre, that has a second bone gets its root placed and that bone turned.
            var rest = new RigClip { Length = 1f / 30, Loop = true };
            var bone = new RigBoneTrack { Bone = 0 };
            rest.Tracks.Add(bone);
            bone.Rotations.Add(new RigRotationKey(0, Quaternion.Identity));
            // && binds tighter than ||, so weapons always qualify and characters qualify only when
            // the signed word at 0x72, exported below as centre, is non-zero.
            if (_bones >= 2 && (_weaponTexture >= 0 || _model.Length >= 0x74 && BitConverter.ToInt16(_model, 0x72) != 0))
            {
                // The root is lifted by half of bone 1's length along Y and divided by ModelScale
                // for both kinds; a bone 1 of length 100 gives about (0, 112.5, 0).
                var shield = new Vector3(0, _skeleton[1].Length / 2, 0);
                // Only the model with this exact name gets the extra fixed offset, added before
                // the division.
                if (_name == "character_73")
                {
                    shield += new Vector3(-11, 0, 53);
                }
                bone.Positions.Add(new RigVectorKey(0, shield / ModelScale));
                var arm = new RigBoneTrack { Bone = 1 };
                // Angles use 4096 units per half turn, so 2048 is a quarter turn about X and 6144
                // three quarters of a turn about Z.
                arm.Rotations.Add(new RigRotationKey(0, Rotation(new Vector3(2048, 0, 6144))));
                rest.Tracks.Add(arm);
            }
            clips.Add("rest", rest);
            names.Add("rest");
        }
        // Animations are sorted by ordinal name while the names array keeps collection order;
        // ordinally set_10 comes before set_2.
        foreach (var (name, clip) in clips.OrderBy(static entry => entry.Key, StringComparer.Ordinal))
        {
            Model.Animations.Add((name, clip));
        }

        // Where a weapon attaches, and how the engine limbs it, in the model's own header.
        int weaponBone = -1, shieldBone = -1, headBone = -1;
        for (int index = 0; index < _bones && _weaponTexture < 0; index++)
        {
            // Byte 6 of a bone record marks attachment: for 0xF0 and 0xF1 the last marked bone
            // wins, for 0x01 the first.
            if (_model[_bonesAt + index * 0x10 + 6] == 0xF0) weaponBone = index;
            if (_model[_bonesAt + index * 0x10 + 6] == 0xF1) shieldBone = index;
            if (_model[_bonesAt + index * 0x10 + 6] == 0x01 && headBone < 0) headBone = index;
        }
        bool twists = false;
        for (int index = 0; index < _bones && _weaponTexture < 0; index++)
        {
            twists |= _model[_bonesAt + index * 0x10 + 8] == 0x02;
        }
        var limbBones = new JsonArray();
        // Limbs 0 to 5 are named by values 1 to 6 in the low nibble of byte 7, each taking its
        // first such bone or -1. Weapons skip every loop here, so their limbs read -1, their parts
        // 0 and bone_limbs is empty.
        for (int limb = 0; limb < 6; limb++)
        {
            int found = -1;
            for (int index = 0; index < _bones && _weaponTexture < 0 && found < 0; index++)
            {
                if ((_model[_bonesAt + index * 0x10 + 7] & 0x0F) == limb + 1)
                {
                    found = index;
                }
            }
            limbBones.Add(found);
        }
        // For each limb, the part recorded on its first bone, or 0 where there is none.
        var limbParts = new JsonArray();
        for (int limb = 0; limb < 6; limb++)
        {
            int part = 0;
            for (int index = 0; index < _bones && _weaponTexture < 0; index++)
            {
                if ((_model[_bonesAt + index * 0x10 + 7] & 0x0F) == limb + 1)
                {
                    int recorded = _model[_bonesAt + index * 0x10 + 6];
                    // Values outside 1 to 15, such as the 0xF0 and 0xF1 attachment marks, become
                    // 0.
                    part = recorded is >= 1 and <= 15 ? recorded : 0;
                    break;
                }
            }
            limbParts.Add(part);
        }
        var boneLimbs = new JsonArray();
        for (int index = 0; index < _bones && _weaponTexture < 0; index++)
        {
            boneLimbs.Add(_model[_bonesAt + index * 0x10 + 7] & 0x0F);
        }
        // Each field is read only when the buffer reaches it; weapons get 0 for all of them.
        int shadow = _weaponTexture < 0 && _model.Length >= 102 ? BitConverter.ToUInt16(_model, 100) : 0;
        // Weapons are always room lit; characters when bit 16 of the word at 96 is set.
        bool roomLit = _weaponTexture >= 0 || _model.Length < 100 || (BitConverter.ToUInt32(_model, 96) & 0x10000) != 0;
        int centre = _weaponTexture < 0 && _model.Length >= 0x74 ? BitConverter.ToInt16(_model, 0x72) : 0;
        int girth = _weaponTexture < 0 && _model.Length >= 88 ? BitConverter.ToUInt16(_model, 84) : 0;
        int height = _weaponTexture < 0 && _model.Length >= 88 ? BitConverter.ToUInt16(_model, 86) : 0;
        int collisionRadius = _weaponTexture < 0 && _model.Length >= 92 ? BitConverter.ToUInt16(_model, 88) : 0;
        int collisionHeight = _weaponTexture < 0 && _model.Length >= 92 ? BitConverter.ToUInt16(_model, 90) : 0;
        int crown = _weaponTexture < 0 && _model.Length >= 96 ? BitConverter.ToUInt16(_model, 94) : 0;

        // Assign orders consecutively down the skeleton hierarchy so the exported chains preserve
        // parent-before-child fold order.
        var skeletonOrder = new int[_bones];
        Array.Fill(skeletonOrder, -1);
        int nextBone = 0;

        // Depth-first, root-first traversal: parent write precedes child write.
        void VisitBone(int b)
        {
            // Children are visited in index order, so bones 0 (root), 1 and 2 under 0, and 3 under
            // 1, get orders 0, 1, 3 and 2.
            skeletonOrder[b] = nextBone++;
            for (int c = 0; c < _bones; c++)
            {
                if (_skeleton[c].Parent == b)
                {
                    VisitBone(c);
                }
            }
        }

        // Because BuildSkeleton forces each parent below its child, no cycle can form and every
        // bone is reached exactly once from some root.
        for (int b = 0; b < _bones; b++)
        {
            if (_skeleton[b].Parent < 0)
            {
                VisitBone(b);
            }
        }

        // The *_bone fields keep model indices and the *_skeleton_bone fields the traversal order;
        // both are -1 when no bone is marked.
        int weaponSkeletonId = weaponBone >= 0 && weaponBone < _bones
            ? skeletonOrder[weaponBone] : -1;
        int shieldSkeletonId = shieldBone >= 0 && shieldBone < _bones
            ? skeletonOrder[shieldBone] : -1;
        int headSkeletonId = headBone >= 0 && headBone < _bones
            ? skeletonOrder[headBone] : -1;

        var toc = new JsonObject
        {
            ["centre"] = centre,
            ["girth"] = girth,
            ["height"] = height,
            ["collision_radius"] = collisionRadius,
            ["collision_height"] = collisionHeight,
            ["crown"] = crown,
            ["rig"] = _name,
            ["animations"] = names,
            ["events"] = events,
            ["movement"] = movement,
            ["weapon_bone"] = weaponBone,
            ["shield_bone"] = shieldBone,
            ["head_bone"] = headBone,
            ["weapon_skeleton_bone"] = weaponSkeletonId,
            ["shield_skeleton_bone"] = shieldSkeletonId,
            ["head_skeleton_bone"] = headSkeletonId,
            ["twists"] = twists,
            ["limb_bones"] = limbBones,
            ["limb_parts"] = limbParts,
            ["bone_limbs"] = boneLimbs,
            ["shadow"] = shadow,
            ["room_lit"] = roomLit,
            ["bone_lengths"] = BoneLengths(),
        };
        return toc;
    }

    /// <summary>Exports a sequence set's clips, named by the set and entry index.</summary>
    public List<(string Name, RigClip Clip)> Clips(
        string set, byte[] data, int offset, JsonObject events, JsonObject? movement = null)
    {
        var clips = new List<(string Name, RigClip Clip)>();
        // The range copies the container from offset to the end, so every position below is
        // relative to the container start.
        var seq = data[offset..];
        // This check keeps Animations, which throws on a bone mismatch, from being reached.
        if (seq.Length < 3 || seq[2] != _bones)
        {
            // A container recorded for another rig is not ours to bind, so read it no further.
            return clips;
        }
        // Materialised so clips can be indexed by entry and their Loop flag set after the scripts
        // are read.
        var animations = Animations(seq).ToList();
        var scripts = ScriptLengths is null ? null : Scripts(seq, ScriptLengths);
        int count = BitConverter.ToUInt16(seq, 0);
        int list = (int)BitConverter.ToUInt32(seq, 12) + 8;
        for (int index = 0; index < count; index++)
        {
            // The list byte at each index names a key; 0xFF or an unknown key skips the index
            // without renumbering, so a list 0, FF, 1 yields set_0 and set_2.
            int entry = seq[list + index];
            if (entry == 0xFF || entry >= animations.Count)
            {
                continue;
            }
            string name = set + "_" + index;
            clips.Add((name, animations[entry]));
            if (scripts is not null && entry < scripts.Count && scripts[entry].Count > 0)
            {
                // Cloned because a JSON node can have only one parent and several indices can
                // share a key's script.
                events[name] = scripts[entry].DeepClone();
            }
            if (movement is not null && animations[entry].Movement is { } movements)
            {
                var path = new JsonArray();
                foreach (var point in movements)
                {
                    // The points are already whole, since Animations adds only truncated steps, so
                    // the casts lose nothing.
                    path.Add(new JsonArray((int)point.X, (int)point.Y, (int)point.Z));
                }
                movement[name] = path;
            }
            // A clip that acts does not loop; an esq clip loops only when it changes.
            bool changing = false, acting = false;
            if (scripts is not null && entry < scripts.Count)
            {
                foreach (var action in scripts[entry])
                {
                    int code = (int)action[1];
                    changing |= code == 0x01;
                    acting |= code is 0x17 or 0x18;
                }
            }
            // Codes 23 and 24 stop looping outright; otherwise a set whose name starts with esq
            // loops only if its script holds code 1, and other sets loop. A clip shared by several
            // entries gets the same result each time.
            animations[entry].Loop = !acting && (!set.StartsWith("esq", StringComparison.Ordinal) || changing);
        }
        return clips;
    }

    /// <summary>
    /// Lengths in bone index order, matching bone_limbs rather than the traversal order.
    /// </summary>
    private JsonArray BoneLengths()
    {
        var lengths = new JsonArray();
        foreach ((int length, _) in _skeleton)
        {
            lengths.Add(length);
        }
        return lengths;
    }

    #region Rig

    private void BuildSkeleton()
    {
        // Each 16-byte record holds the length as a 32-bit word and the parent as a signed byte at
        // 4.
        _bones = _model[4];
        _skeleton = new (int Length, int Parent)[_bones];
        for (int index = 0; index < _bones; index++)
        {
            int length = (int)BitConverter.ToUInt32(_model, _bonesAt + index * 16);
            int parent = (sbyte)_model[_bonesAt + index * 16 + 4];
            // A parent at or after its own bone becomes a root, which keeps the hierarchy acyclic
            // and parent-first for the ancestor walks in BuildMesh and the traversal in Export.
            if (parent < 0 || parent >= index)
            {
                parent = -1;
            }
            _skeleton[index] = (length, parent);
        }
    }

    private void BuildMesh()
    {
        int groups = _model[5];
        // The face total is the sum of three 16-bit counts at 6, 8 and 10, read as one run of
        // records.
        int faces = BitConverter.ToUInt16(_model, 6) + BitConverter.ToUInt16(_model, 8) + BitConverter.ToUInt16(_model, 10);
        int groupsAt = _groupsAt;
        int verticesAt = _verticesAt;
        int facesAt = _facesAt;
        // Each group is a signed bone word and an exclusive end vertex, so the last group's end is
        // the vertex count.
        int vertexCount = BitConverter.ToUInt16(_model, groupsAt + (groups - 1) * 4 + 2);
        var positions = new Vector3[vertexCount];
        var owners = new int[vertexCount];
        int point = 0;
        for (int group = 0; group < groups; group++)
        {
            short bone = BitConverter.ToInt16(_model, groupsAt + group * 4);
            int last = BitConverter.ToUInt16(_model, groupsAt + group * 4 + 2);
            // Groups must name a real bone and end in non-decreasing order within the vertex
            // count, so each vertex gets exactly one owner.
            if (bone < 0 || bone >= _bones || last > vertexCount || last < point)
            {
                throw new InvalidDataException(_name + " has a malformed vertex group.");
            }
            // Vertices are stored relative to their bone, so ancestor lengths along negative X
            // move them into rest space; a bone under bone 1 (length 30) under root 0 (length 50)
            // is shifted by -80.
            var bind = Vector3.Zero;
            for (int ancestor = _skeleton[bone].Parent; ancestor >= 0; ancestor = _skeleton[ancestor].Parent)
            {
                bind.X -= _skeleton[ancestor].Length;
            }
            for (int vertex = point; vertex < last; vertex++)
            {
                positions[vertex] = bind + new Vector3(
                    BitConverter.ToInt16(_model, verticesAt + vertex * 8),
                    BitConverter.ToInt16(_model, verticesAt + vertex * 8 + 2),
                    BitConverter.ToInt16(_model, verticesAt + vertex * 8 + 4));
                owners[vertex] = bone;
            }
            point = last;
        }

        // The plain texture is decoded first because its size normalises every UV; other mask and
        // gain pairs are decoded on demand.
        var textures = new Dictionary<(int Mask, float Gain), RasterImage>
        {
            [(0, 1)] = Texture(out int faceWidth, out int faceHeight, 0, 1),
        };
        // Faces sharing sidedness, blend mode, mask and gain end up in one surface.
        var surfaces = new Dictionary<(int Two, string Mode, int Mask, float Gain), List<RigVertex>>();
        int face = _facesAt;
        // The layout is chosen once from the first face: a legacy triangle (0x24, size 16) or quad
        // (0x2C, size 20) there means legacy records, anything else the modern layout.
        bool modern = !(_model[face] == 0x24 && _model[face + 1] == 0x10 || _model[face] == 0x2C && _model[face + 1] == 0x14);

        // The faces wholly on the head bone are drawn two-sided, unless the head carries a
        // layered skin.
        int headBone = -1;
        for (int index = 0; index < _bones && _weaponTexture < 0 && headBone < 0; index++)
        {
            if (_model[_bonesAt + index * 0x10 + 6] == 0x01)
            {
                headBone = index;
            }
        }
        // Layered parses the legacy layout only; modern faces are two-sided regardless, since
        // solid is always true for them.
        if (headBone >= 0 && !modern && Layered(positions, owners, facesAt, faces, vertexCount, headBone))
        {
            headBone = -1;
        }

        for (int faceIndex = 0; faceIndex < faces; faceIndex++)
        {
            // Type and record size sit at 11 and 15 in modern records and at 0 and 1 in legacy
            // ones.
            int type = modern ? _model[face + 11] : _model[face];
            int pad = modern ? _model[face + 15] : _model[face + 1];
            bool quad = type == (modern ? 0x3C : 0x2C);
            if (type != (modern ? 0x34 : 0x24) && !quad)
            {
                throw new InvalidDataException($"{_name} has an unknown face type {type:x2}.");
            }
            int n = quad ? 4 : 3;
            var ids = new int[n];
            var uvs = new Vector2[n];
            var colors = new Vector4[n];
            for (int index = 0; index < n; index++)
            {
                // Vertex references are stored multiplied by 4; legacy records start them at byte
                // 4, modern ones at byte 0.
                ids[index] = BitConverter.ToUInt16(_model, face + (modern ? 0 : 4) + index * 2) / 4;
                if (ids[index] >= vertexCount)
                {
                    throw new InvalidDataException(_name + " has a face outside its vertices.");
                }
                // Legacy triangles store UVs rotated by one: corner 0 reads slot 1, corner 1 slot
                // 2 and corner 2 slot 0.
                int uv = !modern && !quad ? (index + 1) % 3 : index;
                // Legacy UVs follow the vertex words; modern quad UVs start at 24, while a modern
                // triangle's first UV is at 6 and its others at 20 and 22.
                int texture = !modern
                    ? face + 4 + n * 2 + uv * 2
                    : quad ? face + 24 + index * 2 : index == 0 ? face + 6 : face + 18 + index * 2;
                // UV bytes are texel positions, divided by the plain texture's size.
                uvs[index] = new Vector2(_model[texture] / (float)faceWidth, _model[texture + 1] / (float)faceHeight);
                int channels = face + 8 + index * 4;
                colors[index] = modern
                    ? new Vector4(_model[channels] / 255f, _model[channels + 1] / 255f, _model[channels + 2] / 255f, 1)
                    : Vector4.One;
            }
            // Every corner on the head bone makes the face two-sided through solid.
            bool decal = headBone >= 0 && ids.All(index => owners[index] == headBone);
            bool solid = modern || decal || (_model[face + 2] & 0x01) != 0;
            int light = modern ? 0 : _model[face + 2];

            // A quad is drawn as two triangles.
            int[] triangles = quad ? [0, 1, 2, 1, 3, 2] : [0, 1, 2];
            // In the legacy light byte, bit 4 enables blending and bits 5 and 6 choose mix for 0,
            // subtract for 2 and add for 1 or 3.
            string mode = modern ? "opaque"
                : (light & 0x10) == 0 ? "opaque"
                : ((light >> 5) & 0x03) switch { 0 => "mix", 2 => "subtract", _ => "add" };
            // Mix is one pass with mask 1; add and subtract become an opaque pass with mask 2
            // beneath a blended pass with mask 3, whose gain drops to 0.25 when bits 5 and 6 are
            // both set.
            var layers = mode switch
            {
                "opaque" => new[] { (solid ? 1 : 0, "opaque", 0, 1.0f) },
                "mix" => new[] { (solid ? 1 : 0, "mix", 1, 1.0f) },
                _ => new[] { (solid ? 1 : 0, "opaque", 2, 1.0f), (solid ? 1 : 0, mode, 3, ((light >> 5) & 0x03) == 3 ? 0.25f : 1.0f) },
            };
            foreach ((int two, string effect, int texture, float gain) in layers)
            {
                if (!surfaces.TryGetValue((two, effect, texture, gain), out var vertices))
                {
                    surfaces[(two, effect, texture, gain)] = vertices = [];
                }
                foreach (int corner in triangles)
                {
                    vertices.Add(new RigVertex(positions[ids[corner]], uvs[corner], colors[corner], owners[ids[corner]]));
                }
            }
            // Records advance by their own size, at least one byte, so a zero size cannot stall
            // the loop.
            face += Math.Max(1, pad);
        }

        // Opaque surfaces come first because false orders before true, then one-sided before
        // two-sided within each group.
        foreach (var ((two, mode, mask, gain), vertices) in surfaces
            .OrderBy(static entry => entry.Key.Mode != "opaque")
            .ThenBy(static entry => entry.Key.Two))
        {
            if (!textures.TryGetValue((mask, gain), out var texture))
            {
                textures[(mask, gain)] = texture = Texture(out _, out _, mask, gain);
            }
            // Modern surfaces use their vertex colours with a doubled multiplier; legacy ones keep
            // colours at one.
            var surface = new RigSurface
            {
                Blend = mode switch
                {
                    "mix" => RigBlend.Mix,
                    "add" => RigBlend.Add,
                    "subtract" => RigBlend.Subtract,
                    _ => RigBlend.Opaque,
                },
                TwoSided = two != 0,
                VertexColours = modern,
                Texture = texture,
                ColourMultiplier = modern ? new Vector4(2, 2, 2, 1) : Vector4.One,
            };
            surface.Vertices.AddRange(vertices);
            Model.Surfaces.Add(surface);
        }
    }

    /// <summary>
    /// Tells whether at least a tenth of the edges of the faces wholly on a bone are shared by more
    /// than two of those faces.
    /// </summary>
    private bool Layered(Vector3[] positions, int[] owners, int facePointer, int faces, int vertices, int bone)
    {
        // Counts how many faces wholly on the bone use each edge. Keys are position pairs, so
        // separate vertices at one spot still share an edge; a quad is split as in BuildMesh, so
        // its diagonal already counts twice and a third use makes it shared.
        var edgeLength = new Dictionary<(Vector3, Vector3), int>();
        int at = facePointer;
        for (int count = 0; count < faces; count++)
        {
            byte type = _model[at];
            int pad = _model[at + 1];
            int n = type == 0x2C ? 4 : 3;
            var index = new int[n];
            for (int corner = 0; corner < n; corner++)
            {
                // Clamping keeps a bad reference inside the arrays; BuildMesh's face loop rejects
                // such faces afterwards.
                index[corner] = Math.Min(vertices - 1, BitConverter.ToUInt16(_model, at + 4 + corner * 2) / 4);
            }
            if (index.All(id => owners[id] == bone))
            {
                foreach (var (a, b, c) in n == 4 ? new[] { (0, 1, 2), (1, 3, 2) } : new[] { (0, 1, 2) })
                {
                    foreach (var (p, q) in new[] { (a, b), (b, c), (c, a) })
                    {
                        var first = positions[index[p]];
                        var second = positions[index[q]];
                        if (first == second)
                        {
                            continue;
                        }
                        // Ordering the pair by X, then Y, then Z makes an edge and its reverse
                        // share one key.
                        var key = first.X < second.X || (first.X == second.X
                            && (first.Y < second.Y || (first.Y == second.Y && first.Z < second.Z)))
                            ? (first, second) : (second, first);
                        edgeLength[key] = edgeLength.GetValueOrDefault(key) + 1;
                    }
                }
            }
            at += Math.Max(1, pad);
        }
        int sharedEdges = 0;
        foreach (int length in edgeLength.Values)
        {
            if (length > 2)
            {
                sharedEdges++;
            }
        }
        // With 40 distinct edges, 4 used more than twice meets the tenth (40 >= 40); no qualifying
        // edges gives false.
        return edgeLength.Count != 0 && sharedEdges * 10 >= edgeLength.Count;
    }

    private RasterImage? Texture(out int width, out int height, int mask, float gain)
    {
        // A weapon model's texture picks one of its palettes by index.
        if (_weaponTexture >= 0)
        {
            return WeaponTexture(out width, out height, mask, gain);
        }

        // The word at 244 plus 248 locates the texture block, and its word at 4 plus 8 skips to
        // the raster header.
        int texture = (int)BitConverter.ToUInt32(_model, 244) + 248;
        int raster = texture + 8 + (int)BitConverter.ToUInt32(_model, texture + 4);
        // A raster byte 4 of 0x10 means two 4-bit texels per byte; byte 5 times 2 is the row's
        // byte length and byte 6 times 2 the height, so byte 5 of 32 gives a 4-bit width of 128.
        bool narrow = _model[raster + 4] == 0x10;
        int paletteAt = _model[raster + 5] * 2;
        width = narrow ? paletteAt * 2 : paletteAt;
        height = _model[raster + 6] * 2;
        // An empty raster yields no image but a 1 by 1 size, so UV division in BuildMesh never
        // divides by zero.
        if (width == 0 || height == 0)
        {
            width = height = 1;
            return null;
        }
        int colours = _model[raster + 7];
        // Pixel data starts 4 bytes per counted entry after the palette start, while colours are
        // read as 16-bit words from that start.
        int pixels = raster + 8 + colours * 4;
        if (pixels + paletteAt * height > _model.Length)
        {
            throw new InvalidDataException(_name + "'s texture is truncated.");
        }
        var rgba = new byte[width * height * 4];
        for (int row = 0; row < height; row++)
        {
            for (int column = 0; column < width; column++)
            {
                int index = narrow
                    ? _model[pixels + row * paletteAt + column / 2] >> (column & 1) * 4 & 0x0F
                    : _model[pixels + row * paletteAt + column];
                ushort colour = index < colours ? BitConverter.ToUInt16(_model, raster + 8 + index * 2) : (ushort)0;
                TitleConversion.WriteTexel(rgba, (row * width + column) * 4, colour, mask, gain);
            }
        }
        return new RasterImage(width, height, RasterFormat.Rgba32, rgba);
    }

    /// <summary>Converts a weapon model's texture with its chosen palette, 32 rows high.</summary>
    private RasterImage WeaponTexture(out int width, out int height, int mask, float gain)
    {
        int raster = _weaponTexture;
        // Width is byte 5 times 2 with one byte per texel; height is fixed.
        width = _model[raster + 5] * 2;
        height = 32;
        // A byte 7 of 0x60 selects 32 shared entries and 64 per own palette, otherwise 16 and 32.
        bool narrow = _model[raster + 7] == 0x60;
        int shared = narrow ? 32 : 16;
        int own = narrow ? 64 : 32;
        int palettes = raster + 8;
        // Low indices read the shared entries, the next run the chosen own palette, and anything
        // past both is colour 0.
        ushort Colour(int index) => (ushort)(index < shared
            ? BitConverter.ToUInt16(_model, palettes + index * 2)
            : index < shared + own
                ? BitConverter.ToUInt16(_model, palettes + shared * 2 + (_weaponPalette * own + index - shared) * 2)
                : 0);
        // Pixels follow the shared entries and all seven own palettes, 2 bytes each: (32 + 7 * 64)
        // * 2 = 960 bytes for the larger layout.
        int pixels = palettes + (shared + own * 7) * 2;
        if (_weaponPalette is < 0 or >= 7 || pixels + width * height > _model.Length)
        {
            throw new InvalidDataException(_name + "'s texture is malformed.");
        }
        var rgba = new byte[width * height * 4];
        for (int row = 0; row < height; row++)
        {
            for (int column = 0; column < width; column++)
            {
                TitleConversion.WriteTexel(rgba, (row * width + column) * 4, Colour(_model[pixels + row * width + column]), mask, gain);
            }
        }
        return new RasterImage(width, height, RasterFormat.Rgba32, rgba);
    }

    #endregion

    #region Animations

    /// <summary>Exports a sequence set's clips, in key order.</summary>
    private IEnumerable<RigClip> Animations(byte[] seq)
    {
        // Key records use the Scripts stride: frame count at 0, previous key as a signed byte at
        // 2, scale flags at 3, root offset at 6, movement offset at 8, then a rotation word and a
        // scale word per bone, all relative to table.
        int keys = BitConverter.ToUInt16(seq, 0);
        int bones = seq[2];
        if (bones != _bones)
        {
            // An ancillary set's clips belong to another rig's chain.
            throw new InvalidDataException(
                $"{_name}'s animations are for another skeleton ({bones} bones, not {_bones}).");
        }
        int table = (int)BitConverter.ToUInt32(seq, 12) + 8 + keys;
        int stride = bones * 4 + 10;
        int count = (table - keys - 16) / stride;
        for (int index = 0; index < count; index++)
        {
            int entry = 16 + index * stride;
            int frames = BitConverter.ToUInt16(seq, entry);
            int previous = (sbyte)seq[entry + 2];
            // Clips run at 30 frames a second; a zero frame count still lasts one frame.
            var clip = new RigClip { Length = Math.Max(1, frames) / 30f };

            // A clip that names a previous key takes its starting values from that key.
            int offset = table + BitConverter.ToUInt16(seq, entry + 6);
            // With a valid previous key, starting values come from that key's stream and this
            // key's stream holds only keys; otherwise 6 bytes of starting values precede the keys
            // in its own stream.
            int changer = previous >= 0 && previous < count
                ? table + BitConverter.ToUInt16(seq, 16 + previous * stride + 6)
                : offset;
            var body = new Vector3(BigSigned(seq, changer), BigSigned(seq, changer + 2), BigSigned(seq, changer + 4));

            // The root's position, stepped forward by half of each keyed velocity per frame.
            var root = new RigBoneTrack { Bone = 0 };
            clip.Tracks.Add(root);
            root.Positions.Add(new RigVectorKey(0, body));
            int frame = 0;
            foreach ((var velocity, int span) in Keys(seq, changer == offset ? offset + 6 : offset, frames))
            {
                // Root velocities move half a unit per frame: a velocity of (4, 0, 0) over 3
                // frames adds 6 along X.
                body += velocity * span / 2;
                frame += span;
                root.Positions.Add(new RigVectorKey(frame / 30f, body));
            }

            // The clip's movement path, one point per frame.
            int field = BitConverter.ToUInt16(seq, entry + 8);
            if (field != 0)
            {
                int extentAt = table + field;
                // The start velocity is doubled, each frame adds the keyed velocity, and a
                // truncated quarter is added to the offset; a start of 3 and velocity 1 give 7 and
                // a first step of 1.
                var perframe = new Vector3(BigSigned(seq, extentAt), BigSigned(seq, extentAt + 2), BigSigned(seq, extentAt + 4)) * 2;
                int done = 0;
                var offsetTrack = Vector3.Zero;
                var movement = clip.Movement = [];
                foreach ((var velocity, int span) in Keys(seq, extentAt + 6, frames))
                {
                    // At most frames - 1 points are produced, one per frame after the first.
                    for (int step = 0; step < span && done < frames - 1; step++, done++)
                    {
                        perframe += velocity;
                        // Each displacement is truncated toward zero.
                        offsetTrack += new Vector3(
                            MathF.Truncate(perframe.X / 4),
                            MathF.Truncate(perframe.Y / 4),
                            MathF.Truncate(perframe.Z / 4));
                        movement.Add(offsetTrack);
                    }
                }
            }

            for (int bone = 0; bone < bones; bone++)
            {
                int offsetX = table + BitConverter.ToUInt16(seq, entry + 10 + bone * 2);
                int changerX = previous >= 0 && previous < count
                    ? table + BitConverter.ToUInt16(seq, 16 + previous * stride + 10 + bone * 2)
                    : offsetX;
                // Starting angles are doubled, while keyed velocities are added undoubled per
                // frame of each span.
                var euler = new Vector3(
                    BigSigned(seq, changerX), BigSigned(seq, changerX + 2), BigSigned(seq, changerX + 4)) * 2;
                var boneTrack = new RigBoneTrack { Bone = bone };
                clip.Tracks.Add(boneTrack);
                boneTrack.Rotations.Add(new RigRotationKey(0, Rotation(euler)));
                int duration = 0;
                foreach ((var velocity, int span) in Keys(seq, changerX == offsetX ? offsetX + 6 : offsetX, frames))
                {
                    euler += velocity * span;
                    duration += span;
                    boneTrack.Rotations.Add(new RigRotationKey(duration / 30f, Rotation(euler)));
                }
            }

            // The scale tracks follow the rotation streams; the header's first bit gives the
            // starting scales and its second bit the keyed changes.
            int header = previous >= 0 && previous < count ? 16 + previous * stride : entry;
            // With a valid previous key, whether starting scales exist comes from that key's
            // flags; whether changes are keyed always comes from this key.
            bool ownScale = (seq[header + 3] & 1) != 0;
            bool changedScale = (seq[entry + 3] & 2) != 0;
            for (int bone = 0; bone < bones && (ownScale || changedScale); bone++)
            {
                // 64 stands for a scale of 1, hence the division by 64 on every key.
                var local = new Vector3(64, 64, 64);
                int literal = 0;
                if (ownScale)
                {
                    int begins = table + BitConverter.ToUInt16(seq, header + 10 + (bones + bone) * 2);
                    // An FE 01 prefix introduces three big-endian words, 8 bytes in all; otherwise
                    // three unsigned bytes hold the scales.
                    if (seq[begins] == 0xFE && seq[begins + 1] == 1)
                    {
                        local = new Vector3(BigSigned(seq, begins + 2), BigSigned(seq, begins + 4), BigSigned(seq, begins + 6));
                        literal = 8;
                    }
                    else
                    {
                        local = new Vector3(seq[begins], seq[begins + 1], seq[begins + 2]);
                        literal = 3;
                    }
                }
                var scaleTrack = new RigBoneTrack { Bone = bone };
                clip.Tracks.Add(scaleTrack);
                scaleTrack.Scales.Add(new RigVectorKey(0, local / 64));
                if (changedScale)
                {
                    int begins = table + BitConverter.ToUInt16(seq, entry + 10 + (bones + bone) * 2);
                    int at = 0;
                    // When the starting scales are this key's own, its change keys follow them in
                    // the same stream; with a previous key they start at this key's offset.
                    foreach ((var velocity, int span) in Keys(seq, header == entry ? begins + literal : begins, frames))
                    {
                        local += velocity * span;
                        at += span;
                        scaleTrack.Scales.Add(new RigVectorKey(at / 30f, local / 64));
                    }
                }
            }

            yield return clip;
        }
    }

    /// <summary>Yields a track's keyed velocities with their spans, until the clip's end.</summary>
    private static IEnumerable<(Vector3 Velocity, int Frames)> Keys(byte[] seq, int cursor, int frames)
    {
        // Components a record leaves unset keep their last value; iteration stops once frames - 1
        // frames are covered or a zero flag byte ends the stream, so with 10 frames it stops at 9
        // covered and the last span may overshoot.
        var velocity = Vector3.Zero;
        int frame = 0;
        while (frame < frames - 1)
        {
            (float? x, float? y, float? z, int span, cursor) = Key(seq, cursor);
            if (span == 0)
            {
                yield break;
            }
            velocity = new Vector3(x ?? velocity.X, y ?? velocity.Y, z ?? velocity.Z);
            yield return (velocity, span);
            frame += span;
        }
    }

    /// <summary>
    /// Parses one key record, returning the components it sets, its frame span and the offset of
    /// the next record.
    /// </summary>
    private static (float? X, float? Y, float? Z, int Span, int Next) Key(byte[] seq, int at)
    {
        // The default tuple's span of 0 is what Keys treats as the end.
        int flags = seq[at++];
        if (flags == 0)
        {
            return default;
        }
        float? x = null, y = null, z = null;
        int span;
        // Short form: the low 5 bits are the span minus one, 0x1F escaping to 32 plus the next
        // byte, and bits 7, 6 and 5 each request a signed byte for X, Y and Z; 0xA2 gives a span
        // of 3 and reads X and Z.
        if ((flags & 0xE0) != 0)
        {
            span = flags & 0x1F;
            span = span == 0x1F ? 32 + seq[at++] : span + 1;
        }
        else
        {
            // Two low bits carry the frame span; a header word follows, naming the components
            // that are read as 16-bit words.
            span = flags & 0x03;
            span = span == 0x03 ? 4 + seq[at++] : span + 1;
            // Shifting moves the original bits 4, 3 and 2 up to 7, 6 and 5, the short form's
            // byte-component bits.
            flags <<= 3;
            int header = BigSigned(seq, at);
            at += 2;

            // The first component the header names takes its upper 13 bits, arithmetically
            // shifted, and later named ones read full words, each clearing its byte bit; flags
            // 0x09 with header 0x0014 give a span of 2, X = 2 and Y as a byte.
            if ((header & 4) != 0)
            {
                x = header >> 3;
                flags &= 0x60;
                if ((header & 2) != 0)
                {
                    y = BigSigned(seq, at);
                    at += 2;
                    flags &= 0xA0;
                }
                if ((header & 1) != 0)
                {
                    z = BigSigned(seq, at);
                    at += 2;
                    flags &= 0xC0;
                }
            }
            else if ((header & 2) != 0)
            {
                y = header >> 3;
                flags &= 0xA0;
                if ((header & 1) != 0)
                {
                    z = BigSigned(seq, at);
                    at += 2;
                    flags &= 0xC0;
                }
            }
            else if ((header & 1) != 0)
            {
                z = header >> 3;
                flags &= 0xC0;
            }
        }
        // Bits still set read one signed byte each, in X, Y, Z order.
        if ((flags & 0x80) != 0)
        {
            x = (sbyte)seq[at++];
        }
        if ((flags & 0x40) != 0)
        {
            y = (sbyte)seq[at++];
        }
        if ((flags & 0x20) != 0)
        {
            z = (sbyte)seq[at++];
        }
        return (x, y, z, span, at);
    }

    /// <summary>Converts a transform's per-axis angles to an engine rotation.</summary>
    private static Quaternion Rotation(Vector3 angles)
    {
        // 4096 units make a half turn, so 8192 is a full turn and 1024 an eighth.
        var radians = angles * (MathF.PI / 4096);
        // The renderer's rotation multiplies Z first, then Y, then X.
        return Quaternion.Normalize(
            Quaternion.CreateFromAxisAngle(Vector3.UnitZ, radians.Z)
            * Quaternion.CreateFromAxisAngle(Vector3.UnitY, radians.Y)
            * Quaternion.CreateFromAxisAngle(Vector3.UnitX, radians.X));
    }

    #endregion
}
