/*
 * Converts one bytecode script into JSON event graphs: a main flow named by the id, plus one child
 * flow for each thread start it meets. The constructor reads opcode lengths, camera pitches and a
 * sound offset from a second, battle buffer. For every resting utility it appends a copy of that
 * buffer's reset sequence and a jump back. Export first walks the code in byte order to record the
 * sound and animation bank in force at each instruction. FindLeaders then marks block starts and
 * skip sections, and each queued flow is translated block by block: TranslateBlock hands each
 * opcode to Translate or, for jumps, to Flow. Node, batch, effect and block-queue fields are
 * shared mutable state, so these steps must run in that order.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Text.Json.Nodes;
using Solderen.Games.Vagrant.Runtime;

namespace Solderen.Games.Vagrant.Installation;

/// <summary>
/// Reads one script from EVENT.BIN and writes each branch, call and thread
/// as its own small event.
/// </summary>
public sealed class EventConversion
{
    /// <summary>
    /// Start of a 256-byte table in the battle buffer, one byte per opcode giving its length.
    /// </summary>
    private const int LengthTableOffset = 529456;
    /// <summary>
    /// Start, in the battle buffer, of the byte sequence copied after each resting utility, up to
    /// its first 0x48 byte.
    /// </summary>
    private const int SceneReset = 529244;
    /// <summary>
    /// Start of eight little-endian 16-bit values in the battle buffer, read into _pitches.
    /// </summary>
    private const int CameraPitches = 529408;
    /// <summary>
    /// Position of one byte in the battle buffer, added to the sound number by opcode 84.
    /// </summary>
    private const int FamilySounds = 526480;
    /// <summary>
    /// Passed as frame_rate with every timed command, and also the divisor that turns clip frames
    /// into seconds.
    /// </summary>
    private const int EventRate = 30;
    /// <summary>
    /// Does several jobs: the header size (code starts 16 bytes after _script), the multiplier that
    /// turns heading bytes into 4096-unit angles, the walk speed used when the byte is 255, and the
    /// value subtracted to sign a 4-bit camera curve power. Changing it changes all of these.
    /// </summary>
    private const int DefaultWalk = 16;
    /// <summary>
    /// Frames per turn used by walks and turns when their byte is 255.
    /// </summary>
    private const int DefaultTurn = 32;

    /// <summary>
    /// Name of the main flow and prefix of every thread flow; it also appears in every error
    /// message.
    /// </summary>
    private readonly string _id;
    // Opcode lengths from the battle buffer. A length of zero marks an opcode
    // that does not parse, and reading stops there.
    private readonly byte[] _lengths;
    /// <summary>
    /// Offset of the script header in the data. Node names, report offsets and the header words at
    /// +2, +4 and +6 are all relative to it.
    /// </summary>
    private readonly int _script;
    /// <summary>
    /// One past the opcode area (script plus the header word at +2). Message reads the text table
    /// from here.
    /// </summary>
    private readonly int _end;
    /// <summary>
    /// Length of the original data, where the appended reset copies start. It stays zero when none
    /// were added, and the code only reads it when _resets is non-empty.
    /// </summary>
    private readonly int _appended;
    /// <summary>
    /// True when the offset is negative, the 18-byte header does not fit, or the code length word
    /// is zero. Export then emits one event that ends at once.
    /// </summary>
    private readonly bool _empty;
    /// <summary>
    /// Base added to the byte of opcode 84 to form its effect sound number.
    /// </summary>
    private readonly int _ashleyFamily;
    /// <summary>
    /// Every read goes through this buffer, never the raw data. It is either the data itself or a
    /// longer copy holding the appended reset sequences.
    /// </summary>
    private readonly byte[] _map = [];
    /// <summary>
    /// One JsonObject per translated flow, in translation order.
    /// </summary>
    private readonly JsonArray _events = [];
    /// <summary>
    /// Entries of the form "offset hexbytes" for opcodes or sub-operations that are not understood.
    /// </summary>
    private readonly JsonArray _untranslated = [];
    // Opcodes that are understood but have no game action here, kept apart
    // from what is not understood so a coverage audit counts only the latter.
    private readonly JsonArray _unpresented = [];
    // Each thread start creates a child event with its own flow.
    private readonly Queue<(string flow, int entry)> _pending = [];
    /// <summary>
    /// Indexed by the low two bits of the thread opcode. Each slot holds the name of the last
    /// thread started in it, so opcodes 244 can stop or join it. A 244 whose slot is still null
    /// produces nothing.
    /// </summary>
    private readonly string?[] _threads = new string?[4];
    /// <summary>
    /// Distinct overlay numbers in first-seen order.
    /// </summary>
    private readonly JsonArray _overlays = [];
    /// <summary>
    /// Distinct sound names, pan suffix included, in first-seen order.
    /// </summary>
    private readonly JsonArray _sounds = [];
    // A play operation names its slot but not the folder, so the folder
    // chosen by the last slot select at that point is remembered.
    private readonly Dictionary<int, int> _soundBank = [];
    /// <summary>
    /// Sound slot index selected at each instruction, which opcode 135 compares against.
    /// </summary>
    private readonly Dictionary<int, int> _selectedSlot = [];
    /// <summary>
    /// Four sound bank numbers. Opcode 133 writes only indices 1 to 3, so index 0 keeps its seeded
    /// or zero value.
    /// </summary>
    private readonly int[] _soundSlots = new int[4];
    /// <summary>
    /// Four animation set numbers, written by opcode 58.
    /// </summary>
    private readonly int[] _animationSlots = new int[4];
    /// <summary>
    /// Index into _soundSlots chosen by opcode 136, masked to 0 to 3.
    /// </summary>
    private int _soundSelected;
    /// <summary>
    /// Index into _animationSlots chosen by opcode 61. It starts at 1, which is the bank
    /// AnimationSet names from these sets.
    /// </summary>
    private int _animationSelected = 1;
    /// <summary>
    /// Animation set in force at each instruction, read by AnimationSet for bank 1.
    /// </summary>
    private readonly Dictionary<int, int> _animationSet = [];
    /// <summary>
    /// The sorted sets are written out in ascending order, with no duplicates.
    /// </summary>
    private readonly SortedSet<int> _characters = [];
    private readonly SortedSet<int> _animationSets = [];
    private readonly SortedSet<int> _chains = [];
    private readonly SortedSet<int> _music = [];
    /// <summary>
    /// A copy of every field transition, kept apart from the command that carries the original.
    /// </summary>
    private readonly JsonArray _transitions = [];
    /// <summary>
    /// Flow being translated. Await uses it to build its completion condition, and skip commands
    /// are emitted only when it equals _id.
    /// </summary>
    private string _flow = "";
    /// <summary>
    /// Node map of the current flow, replaced at the start of each TranslateFlow.
    /// </summary>
    private JsonObject _nodes = [];
    /// <summary>
    /// Commands gathered for the current node. Edge drains them onto the next transition.
    /// </summary>
    private readonly List<JsonObject> _batch = [];
    /// <summary>
    /// Node whose transitions Link, Decide, Await or Finish write next. Await moves it on to the
    /// node after its wait.
    /// </summary>
    private string _node = "";
    /// <summary>
    /// Maps the pc of each resting utility to where its appended copy starts in _map.
    /// </summary>
    private readonly Dictionary<int, int> _resets = [];
    /// <summary>
    /// Eight camera pitch values, indexed by the select byte of utility 10.
    /// </summary>
    private readonly short[] _pitches = new short[8];
    /// <summary>
    /// One entry per actor sound set by opcode 129; duplicates are kept.
    /// </summary>
    private readonly JsonArray _characterSounds = [];
    /// <summary>
    /// Set by Await when the block must end after its wait node; TranslateBlock clears it and
    /// returns.
    /// </summary>
    private bool _blockDone;
    /// <summary>
    /// Instruction offsets that start a block: jump targets, fall-throughs of conditional jumps,
    /// and skip resumes.
    /// </summary>
    private readonly HashSet<int> _leaders = [];
    /// <summary>
    /// Each skip runs from the pc of its opening 13 to the pc of its first following 14, resumes
    /// three bytes after that 14, and is interactive when bit 0 of the 13's operand is clear. The
    /// list index is the skip number used by interrupts and by waiting commands.
    /// </summary>
    private readonly List<(int branch, int end, int resume, bool interactive)> _skips = [];
    /// <summary>
    /// Node names already begun in the current flow, so no block is translated twice.
    /// </summary>
    private readonly HashSet<string> _started = [];
    // Skip covers only a section its own flow crosses.
    private readonly SortedSet<int> _flowSkips = [];
    /// <summary>
    /// Flag and loop effects waiting to be attached to the next edge. Decide puts them before its
    /// condition, so they are applied before the guard is read.
    /// </summary>
    private readonly List<JsonObject> _effects = [];
    /// <summary>
    /// Block start offsets waiting to be translated in the current flow, taken in first-in,
    /// first-out order.
    /// </summary>
    private readonly Queue<int> _blocks = [];

    /// <summary>
    /// Returns clones. Export writes into _soundSlots and _animationSlots, so the tuple reflects
    /// the last bank state in byte order and can seed the next conversion's constructor.
    /// </summary>
    public (int[] Slots, int Selected, int[] Animations, int AnimationSelected) SoundBanks =>
        (((int[])_soundSlots.Clone()), _soundSelected,
            ((int[])_animationSlots.Clone()), _animationSelected);

    /// <summary>
    /// Script offsets are absolute positions in data. The battle buffer must cover every fixed
    /// offset used here.
    /// </summary>
    public EventConversion(string id, byte[] data, int scriptOffset, byte[] battle,
        (int[] Slots, int Selected, int[] Animations, int AnimationSelected)? soundBanks = null)
    {
        _id = id;
        // The arrays are cloned so that later writes by Export do not reach the caller's arrays.
        if (soundBanks is { } banks)
        {
            _soundSlots = (int[])banks.Slots.Clone();
            _soundSelected = banks.Selected;
            _animationSlots = (int[])banks.Animations.Clone();
            _animationSelected = banks.AnimationSelected;
        }
        // EVENT.BIN does not contain this table, so the opcode lengths come
        // from the same battle buffer as the camera pitches and family offset.
        _lengths = battle[LengthTableOffset..(LengthTableOffset + 0x100)];
        // Only one byte is read here, so the base is in the range 0 to 255.
        _ashleyFamily = battle[FamilySounds];
        // Reads the eight pitches as little-endian signed 16-bit values, two bytes apart.
        for (int bank = 0; bank < _pitches.Length; bank++)
            _pitches[bank] = BitConverter.ToInt16(battle, CameraPitches + bank * 2);
        _script = scriptOffset;
        // The header is at least 18 bytes. A script whose header runs past the data, or whose code
        // length word is zero, is treated as empty rather than read.
        _empty = scriptOffset < 0 || scriptOffset + 18 > data.Length || BitConverter.ToUInt16(data, scriptOffset + 2) == 0;
        // The code area runs for the length word at header +2 bytes. For an empty script _end
        // equals _script, so Code yields nothing.
        _end = _empty ? _script : _script + BitConverter.ToUInt16(data, _script + 2);
        _map = data;
        if (_empty)
            return;
        // Each resting utility gets the scene's reset sequence appended past
        // the end of the data, followed by a jump back behind it.
        List<int> resting = [];
        // The scan walks the code linearly, stepping by each opcode's length, and stops early at
        // the first opcode whose length is zero. 0xB7 with a 16 operand is the utility that case
        // 16 in Translate redirects.
        for (int at = _script + DefaultWalk; at < _end && _lengths[data[at]] != 0; at += _lengths[data[at]])
            if (data[at] == 0xB7 && at + 1 < data.Length && data[at + 1] == 16)
                resting.Add(at);
        // With no resting utility, _map stays the original data and _appended stays zero.
        if (resting.Count == 0)
            return;
        // The reset sequence is the scene's own bytes up to its first 0x48.
        int scene = SceneReset, length = 0;
        // Copy lengths add up whole instructions, so the copy ends on an instruction boundary. The
        // 0x48 itself is not copied, and a zero-length opcode also ends the sequence.
        while (battle[scene + length] != 0x48 && _lengths[battle[scene + length]] != 0)
            length += _lengths[battle[scene + length]];
        // Extends a copy, so the caller's data array is never changed.
        List<byte> map = new(data);
        _appended = data.Length;
        foreach (int location in resting)
        {
            // The count before appending is where this utility's copy starts. Translate returns it
            // as the next pc.
            _resets[location] = map.Count;
            map.AddRange(battle[scene..(scene + length)]);
            // The jump is relative to its own position, which is map.Count after the copy. For a
            // utility at 100 and a jump at 5000, target = 100 + length - 5000, and the jump lands
            // at 100 + length, just after the utility.
            int target = location + _lengths[0xB7] - map.Count;
            // Writes opcode 0x42 followed by the 16-bit target, low byte first. Negative targets
            // are stored as two's complement, which Short reads back as signed.
            map.AddRange([0x42, (byte)(target & 0xFF), (byte)(target >> 8 & 0xFF)]);
        }
        // From here on, every read sees the appended copies past the original end.
        _map = [.. map];
    }

    /// <summary>
    /// The opcodes of the script block, then those appended past its end.
    /// </summary>
    private IEnumerable<int> Code()
    {
        // Yields instruction offsets in byte order, stopping at _end or at the first zero-length
        // opcode.
        int pc = _script + DefaultWalk;
        while (pc < _end && _lengths[_map[pc]] != 0)
        {
            yield return pc; pc += _lengths[_map[pc]];
        }
        // The appended copies are walked as one run. Each ends with a jump whose length carries
        // the walk straight into the next copy.
        if (_resets.Count == 0) yield break;
        pc = _appended;
        while (pc < _map.Length && _lengths[_map[pc]] != 0)
        {
            yield return pc; pc += _lengths[_map[pc]];
        }
    }

    /// <summary>
    /// Valid pcs are the original code area and, when copies exist, the appended region. Header
    /// bytes and the text table lie outside both.
    /// </summary>
    private bool InCode(int pc) => pc >= _script + DefaultWalk && pc < _end ||
        (_resets.Count > 0 && pc >= _appended && pc < _map.Length);

    /// <summary>
    /// Byte and Word are unsigned; Signed and Short are signed. The two 16-bit readers are
    /// little-endian.
    /// </summary>
    private int Byte(int at) => _map[at];

    private int Signed(int at) => unchecked((sbyte)_map[at]);

    private short Short(int at) => BitConverter.ToInt16(_map, at);

    private int Word(int at) => BitConverter.ToUInt16(_map, at);

    /// <summary>
    /// The text table starts at _end with 16-bit offsets counted in 2-byte units. The first offset
    /// also gives the entry count. If it is 5, the strings start at byte 10 and index 5 throws.
    /// </summary>
    private JsonObject Message(int index)
    {
        int table = _end;
        if (index * 2 >= Word(table) * 2)
            throw new InvalidDataException($"{_id} shows string {index}, past its text table.");
        // The string for an index starts at the table plus twice its offset word.
        var (text, tokens) = DialogueConversion.Decode(_map, table + Word(table + index * 2) * 2);
        return new()
        {
            ["text"] = text,
            ["tokens"] = tokens
        };
    }

    /// <summary>
    /// Bank 1 uses the set recorded for this pc, written as three digits; set 7 gives esq007. A pc
    /// with no record reads as set 0.
    /// </summary>
    private string AnimationSet(int pc, int bank) => bank switch
    {
        1 => $"esq{_animationSet.GetValueOrDefault(pc):d3}",
        0 => "base",
        _ => $"bank{bank}"
    };

    /// <summary>
    /// The top nibble of the 16-bit reference picks the form. 0 keeps the whole value as an id, and
    /// 1 keeps the low five bits as a slot, so 0x1005 becomes slot:5. Any higher nibble maps 0x2003
    /// to side:4, 0x2000 to none and every other value to all.
    /// </summary>
    private string Actor(int at)
    {
        int reference = Word(at);
        return (reference >> 12) switch
        {
            0 => $"id:{reference}",
            1 => $"slot:{reference & 31}",
            _ => reference switch { 0x2003 => "side:4", 0x2000 => "none", _ => "all" }
        };
    }

    /// <summary>
    /// Runs the bank pre-pass, FindLeaders, then every queued flow, and gathers the collected lists
    /// into one object.
    /// </summary>
    public JsonObject Export()
    {
        // An empty script produces one event whose entry node ends at once. Code yields nothing
        // for it and no flow is queued, so this is the only event.
        if (_empty)
        {
            _node = Node(_script + DefaultWalk);
            _nodes = [];
            Finish();
            _events.Add(new JsonObject
            {
                ["id"] = _id,
                ["start_action"] = "start_" + _id,
                ["entry"] = _node,
                ["nodes"] = _nodes
            });
        }
        // These alias the fields rather than copy them, so the writes below change what SoundBanks
        // reports afterwards.
        int[] slots = _soundSlots;
        int[] animations = _animationSlots;
        // The pre-pass goes in byte order, not flow order. The bank recorded for a pc is the one
        // set by the last earlier instruction in the bytes, whatever branch reaches it.
        foreach (int pc in Code())
        {
            byte op = _map[pc];
            // Opcode 133 stores bank byte 1 in slot byte 2, and only slots 1 to 3 are accepted.
            if (op == 133 && Byte(pc + 2) is >= 1 and <= 3) slots[Byte(pc + 2)] = Byte(pc + 1);
            if (op == 136) _soundSelected = Byte(pc + 1) & 3;
            // Opcode 58 stores the word at +1 in the slot given by the low two bits of byte 3, but
            // only when bits 2 and 3 of that byte are below 2. Each set stored this way is listed.
            if (op == 58 && (Byte(pc + 3) >> 2 & 3) < 2)
            {
                animations[Byte(pc + 3) & 3] = Word(pc + 1);
                _animationSets.Add(Word(pc + 1));
            }
            if (op == 61) _animationSelected = Byte(pc + 1) & 3;
            // Recorded after this instruction's own update, so a select applies to its own pc.
            _soundBank[pc] = slots[_soundSelected];
            _selectedSlot[pc] = _soundSelected;
            _animationSet[pc] = animations[_animationSelected];
        }
        // Leaders and skips must exist before any flow is translated, because TranslateBlock and
        // Await split blocks on them.
        FindLeaders();
        // The main flow is queued first. Thread starts met during translation queue more flows, so
        // threads inside threads are also translated.
        if (!_empty) _pending.Enqueue((_id, _script + DefaultWalk));
        while (_pending.Count > 0)
        {
            var (flow, entry) = _pending.Dequeue();
            TranslateFlow(flow, entry);
        }
        var characters = new JsonArray();
        foreach (int character in _characters) characters.Add(character);
        var animationSets = new JsonArray();
        foreach (int set in _animationSets) animationSets.Add(set);
        var chains = new JsonArray();
        foreach (int chain in _chains) chains.Add(chain);
        var music = new JsonArray();
        foreach (int song in _music) music.Add(song);
        return new JsonObject
        {
            ["events"] = _events,
            ["overlays"] = _overlays,
            ["sounds"] = _sounds,
            ["characters"] = characters,
            ["animation_sets"] = animationSets,
            ["chains"] = chains,
            ["music"] = music,
            ["transitions"] = _transitions,
            ["untranslated"] = _untranslated,
            ["unpresented"] = _unpresented,
            ["character_sounds"] = _characterSounds,
            ["balloons"] = Balloons()
        };
    }

    /// <summary>
    /// Entries 9 to 15 are read from the 16-bit offsets at fire+2 to fire+14, where fire is found
    /// from the header word at +4. Each offset is relative to fire, and zero means no entry. Keys
    /// are the entry numbers as strings.
    /// </summary>
    private JsonObject Balloons()
    {
        var table = new JsonObject();
        if (_empty)
            return table;
        int fire = _script + BitConverter.ToUInt16(_map, _script + 4);
        // The bound covers the whole offset table up to fire+15.
        if (fire + 16 > _map.Length)
            return table;
        for (int entry = 9; entry <= 15; entry++)
        {
            int offset = BitConverter.ToUInt16(_map, fire + (entry - 8) * 2);
            if (offset != 0 && fire + offset + 4 <= _map.Length)
                table[entry.ToString()] = DialogueConversion.Balloon(_map, fire + offset);
        }
        return table;
    }

    /// <summary>
    /// Marks every instruction that starts a block, and records each skip
    /// section from its opening to its closing opcode.
    /// </summary>
    private void FindLeaders()
    {
        // Walks the code in byte order, recording jump targets and, for conditional jumps and
        // loops, the instruction after them.
        foreach (int pc in Code())
        {
            int op = _map[pc];
            // Opcode 74 jumps backwards by the unsigned-looking short at +2, while 64 and 65 jump
            // forward or back by the signed short at +4.
            if (op is 64 or 65 or 74)
                _leaders.Add(op == 74 ? pc - Short(pc + 2) : pc + Short(pc + 4));
            else if (op is 66 or 69 or 75 or 76)
                _leaders.Add(pc + Short(pc + 1));
            else if (op == 71)
                _leaders.Add(pc + Short(pc + 2));
            else if (op == 14)
            {
                // A skip close jumps forward by an unsigned word. Three bytes on is the resume
                // point also stored in _skips.
                _leaders.Add(pc + Word(pc + 1));
                _leaders.Add(pc + 3);
            }
            if (op == 13)
            {
                // Scans forward to the first 14 and closes the skip there, so a nested 13 does not
                // pair with its own 14. If no 14 is found before _end, no skip is recorded.
                int end = pc + _lengths[op];
                while (end < _end && _lengths[_map[end]] != 0 && _map[end] != 14)
                    end += _lengths[_map[end]];
                if (end < _end && _map[end] == 14)
                    _skips.Add((pc, end, end + 3, (Byte(pc + 1) & 1) == 0));
            }
            // The fall-through of a conditional jump or loop is a leader, so Decide's otherwise
            // target starts its own block.
            if (op is 64 or 65 or 71 or 74)
                _leaders.Add(pc + _lengths[op]);
        }
    }

    /// <summary>
    /// Declares every branch block of one flow, node by node.
    /// </summary>
    private void TranslateFlow(string flow, int entry)
    {
        // Per-flow state is reset here. _batch and _effects are cleared per block below.
        _flow = flow;
        _nodes = [];
        _started.Clear();
        _flowSkips.Clear();
        _blocks.Clear();
        _blocks.Enqueue(entry);
        // Only the main flow queues skip resumes, so code reached only after a skip is still
        // translated there.
        if (flow == _id) foreach (var serve in _skips)
            _blocks.Enqueue(serve.resume);
        while (_blocks.Count > 0)
        {
            int start = _blocks.Dequeue();
            // Node names are unique per pc within a flow, so a block reached again by another edge
            // is skipped.
            if (!_started.Add(Node(start))) continue;
            _node = Node(start);
            _batch.Clear();
            _effects.Clear();
            TranslateBlock(start);
        }
        var pending = new JsonObject
        {
            ["id"] = flow,
            ["start_action"] = "start_" + flow,
            ["entry"] = Node(entry),
            ["nodes"] = _nodes
        };
        // Adds an interrupt for each skip that one of this flow's waits fell inside.
        if (_flowSkips.Count > 0)
        {
            var serves = new JsonArray();
            foreach (int serve in _flowSkips)
            {
                var (matching, end, resume, confirmable) = _skips[serve];
                // The skip node takes the resume node's offset with an s prefix, so resume 0x0120
                // gives s0120, leading to p0120.
                string skip = "s" + Node(resume)[1..];
                // In the main flow, the skip node sends event.skipped, with stop_music true for
                // interactive skips, and continues at the resume point. Thread flows share one
                // node named skipped that ends the flow.
                if (flow == _id)
                    _nodes[skip] = new JsonObject
                    {
                        ["transitions"] = new JsonArray
                        {
                            new JsonObject
                            {
                                ["automatic"] = true,
                                ["commands"] = new JsonArray
                                {
                                    new JsonObject
                                    {
                                        ["type"] = "event.skipped",
                                        ["args"] = new JsonObject { ["stop_music"] = confirmable },
                                        ["await"] = false
                                    }
                                },
                                ["to"] = Node(resume)
                            }
                        }
                    };
                else
                    _nodes[skip = "skipped"] = new JsonObject
                    {
                        ["transitions"] = new JsonArray
                        {
                            new JsonObject { ["automatic"] = true, ["end"] = "complete" }
                        }
                    };
                // The interrupt fires when the skip fact equals this skip's index in _skips.
                serves.Add(new JsonObject
                {
                    ["when"] = new JsonObject
                    {
                        ["path"] = new JsonArray { "skip" },
                        ["op"] = "eq",
                        ["value"] = serve
                    },
                    ["to"] = skip
                });
            }
            pending["interrupts"] = serves;
        }
        _events.Add(pending);
    }

    private void TranslateBlock(int pc)
    {
        // The step cap ends runaway blocks, for example a jump cycle that never reaches a leader,
        // with an error rather than a hang.
        int steps = 0;
        while (true)
        {
            // Offsets in the message are script-relative hex, matching node names.
            if (!InCode(pc) || ++steps > 4096)
                throw new InvalidDataException($"The {_id} script leaves its code at {pc - _script:x4}.");
            int op = _map[pc];
            int length = _lengths[op];
            if (length == 0)
                throw new InvalidDataException($"The {_id} script has an invalid opcode {op:x2} at {pc - _script:x4}.");
            // Opcodes 254 and 255 close every text box (box -1) and return the camera before the
            // flow ends. Opcode 246 ends it without those commands.
            if (op is 254 or 255)
            {
                Command("text.close", new JsonObject { ["box"] = -1 });
                Command("camera.return", new JsonObject { ["automatic"] = true });
                Finish();
                return;
            }
            if (op == 246)
            {
                Finish();
                return;
            }
            // Jumps always end the block; Flow writes the node's transitions and queues its
            // targets.
            if (Jumps.Contains(op))
            {
                Flow(pc, op);
                return;
            }
            // Translate returns a pc only when control does not go to the next instruction: skip
            // close, reset redirect, or thread start.
            int next = Translate(pc, op) ?? pc + length;
            // Opcode 80 produces no command in Translate. Its effect is added here and rides on
            // the next edge.
            if (op == 80) FlagOperation(pc);
            if (_blockDone)
            {
                _blockDone = false;
                return;
            }
            // The block also stops on reaching a node already begun in this flow. After an Await
            // that did not stop the block, _node already equals that next node, so the inequality
            // lets translation carry on into it.
            if (_leaders.Contains(next) || _started.Contains(Node(next)) && Node(next) != _node)
            {
                Link(next);
                return;
            }
            pc = next;
        }
    }

    /// <summary>
    /// A general flag.
    /// </summary>
    private static JsonArray Flag(int index) => ["flags", index.ToString()];

    /// <summary>
    /// A one-byte value operation on a general flag.
    /// </summary>
    private void FlagOperation(int pc)
    {
        // The high nibble is the operation. The flag index takes ten bits: the low nibble of byte
        // 1 shifted into bits 6 to 9, and the top six bits of byte 2. Bytes 0x23, 0x14 give mul on
        // flag 192 + 5 = 197.
        int operation = Byte(pc + 1) >> 4;
        int index = Byte(pc + 1) << 6 & 0x3C0 | Byte(pc + 2) >> 2;
        int value = Byte(pc + 3);
        // Operation 7 is a plain set of the byte value.
        if (operation == 7)
        {
            _effects.Add(new JsonObject { ["op"] = "set", ["path"] = Flag(index), ["value"] = value });
            return;
        }
        string? name = operation switch
        {
            0 => "add", 1 => "sub", 2 => "mul", 3 => "div",
            4 => "mod", 5 => "bit_and", 6 => "bit_or", _ => null
        };
        // Operations 8 to 15 cannot be expressed as a math effect, so the whole instruction is
        // logged as untranslated.
        if (name is null)
        {
            _untranslated.Add($"{pc - _script:x4} {Convert.ToHexStringLower(_map.AsSpan(pc, _lengths[80]))}");
            return;
        }
        // Only the low byte of every such write is kept, so an add past 255
        // wraps.
        _effects.Add(new JsonObject { ["op"] = "math", ["path"] = Flag(index), ["operator"] = name, ["value"] = value, ["bits"] = 8 });
    }

    /// <summary>
    /// Replaces the current node with one automatic edge to the target, carrying the pending batch
    /// and effects. The target is queued even if begun; TranslateFlow skips it then.
    /// </summary>
    private void Link(int pc)
    {
        _nodes[_node] = new JsonObject { ["transitions"] = new JsonArray { Edge(Node(pc)) } };
        _blocks.Enqueue(pc);
    }

    /// <summary>
    /// An unconditional edge that carries the block's commands and the effects
    /// its condition reads, so the whole sequence is one transition.
    /// </summary>
    private JsonObject Edge(string to)
    {
        // Drains both _batch and _effects, so everything gathered since the last edge goes on this
        // one.
        var edge = new JsonObject { ["automatic"] = true, ["commands"] = Batch(), ["to"] = to };
        if (_effects.Count > 0)
        {
            var effects = new JsonArray();
            foreach (var effect in _effects) effects.Add(effect);
            _effects.Clear();
            edge["effects"] = effects;
        }
        return edge;
    }

    /// <summary>
    /// Splits a block at its comparison into one node per outcome, each with
    /// its own transition that is automatic and guarded.
    /// </summary>
    private void Flow(int pc, int op)
    {
        // Flow is reached only for the opcodes in Jumps.
        int length = _lengths[op];
        switch (op)
        {
            // These jump unconditionally by the signed short at +1.
            case 66 or 69 or 75 or 76:
                Link(pc + Short(pc + 1));
                break;
            case 64 or 65:
                // The high nibble picks the comparison; the flag index is decoded as in
                // FlagOperation. Opcode 64 compares with byte 3, and 65 compares with another flag
                // whose ten-bit index is the low two bits of byte 2 and all of byte 3.
                int kind = Byte(pc + 1) >> 4;
                int index = Byte(pc + 1) << 6 & 0x3C0 | Byte(pc + 2) >> 2;
                var condition = new JsonObject { ["path"] = Flag(index) };
                if (op == 64) condition["value"] = Byte(pc + 3);
                else condition["value_path"] = Flag((Byte(pc + 2) & 3) << 8 | Byte(pc + 3));
                string? name = kind switch
                {
                    0 => "lte", 1 => "gte", 2 => "eq", 3 => "ne", 4 => "lt", 5 => "gt",
                    6 when op == 64 => "mask", _ => null
                };
                // An unknown comparison, or mask on opcode 65, becomes a plain jump to the target.
                if (name is null) { Link(pc + Short(pc + 4)); break; }
                condition["op"] = name;
                // A true condition falls through to the next instruction and a false one takes the
                // jump. With eq against 4, flag value 4 continues in line and any other value
                // jumps.
                Decide(pc, condition, pc + length, pc + Short(pc + 4));
                break;
            // Here the orientation is reversed: a switch value (copied by opcode 70) equal to byte
            // 1 takes the jump, and anything else falls through.
            case 71:
                int location = pc;
                Decide(location, new JsonObject
                {
                    ["path"] = new JsonArray { "switch" },
                    ["op"] = "eq",
                    ["value"] = Byte(pc + 1)
                }, pc + Short(pc + 2), pc + length);
                break;
            case 74:
                // The counter byte names a loop; 0xFF means a plain backward jump.
                int counter = Byte(pc + 1);
                int target = pc - Short(pc + 2);
                if (counter == 0xFF) { Link(target); break; }
                // Each pass counts the loop's unsigned byte down and jumps
                // back until it reaches zero.
                JsonArray loop = ["loops", counter.ToString()];
                // The decrement comes before the test. A counter set to 3 by opcode 73 goes 3→2
                // and 2→1, jumping back both times, then 1→0 falls through, so the body runs three
                // times. A counter set to 0 wraps to 255.
                _effects.Add(new JsonObject { ["op"] = "math", ["path"] = loop, ["operator"] = "sub", ["value"] = 1, ["bits"] = 8 });
                Decide(pc, new JsonObject { ["path"] = loop.DeepClone(), ["op"] = "ne", ["value"] = 0 },
                    target, pc + length);
                break;
            case 67 or 68 or 70 or 72 or 73:
                break;
        }
    }

    private void Decide(int pc, JsonObject condition, int holds, int otherwise)
    {
        // The branch node reuses the instruction's offset with a b prefix, so it cannot collide
        // with its p node.
        string branch = "b" + Node(pc)[1..];
        // The current node's edge carries the batch and effects into the branch node. The guard is
        // therefore read after those effects, including a loop decrement.
        _nodes[_node] = new JsonObject { ["transitions"] = new JsonArray { Edge(branch) } };
        // The guarded transition is listed first and the unguarded one second, covering the case
        // where the condition fails.
        _nodes[branch] = new JsonObject
        {
            ["transitions"] = new JsonArray
            {
                new JsonObject { ["automatic"] = true, ["when"] = condition, ["to"] = Node(holds) },
                new JsonObject { ["automatic"] = true, ["to"] = Node(otherwise) }
            }
        };
        _blocks.Enqueue(holds);
        _blocks.Enqueue(otherwise);
    }

    /// <summary>
    /// Names are p plus the script-relative offset in four lowercase hex digits, so script+0x2A
    /// gives p002a. Appended copies lie past _end, so their names do not clash with original code.
    /// </summary>
    private string Node(int pc) => $"p{pc - _script:x4}";

    /// <summary>
    /// Non-waiting commands only join the current node's batch; they are emitted when the next edge
    /// is built.
    /// </summary>
    private void Command(string type, JsonObject args) => _batch.Add(new JsonObject
    {
        ["type"] = type,
        ["args"] = args,
        ["await"] = false
    });

    /// <summary>
    /// Waits for an asynchronous command, then continues in its own node once
    /// the simulation reports that it ended.
    /// </summary>
    private void Await(int pc, string type, JsonObject args)
    {
        // A waiting command inside a skip's section names that section.
        int serve = -1;
        // A wait belongs to the first skip, in list order, whose opening and closing opcodes lie
        // strictly around it. That skip is marked so TranslateFlow adds its interrupt.
        for (int index = 0; index < _skips.Count; index++)
            if (pc > _skips[index].branch && pc < _skips[index].end)
            {
                serve = index;
                _flowSkips.Add(index);
                break;
            }
        // Non-wait commands carry the skip index. Plain waits instead get an event.section marker,
        // sent whenever the script has any skip, carrying -1 outside every section.
        if (serve >= 0 && type != "wait") args["skip"] = serve;
        if (type == "wait" && _skips.Count > 0)
            _batch.Add(new JsonObject
            {
                ["type"] = "event.section",
                ["args"] = new JsonObject { ["skip"] = serve },
                ["await"] = false
            });
        _batch.Add(new JsonObject { ["type"] = type, ["args"] = args, ["await"] = true });
        // The wait node takes the w prefix. The current node moves to it through an edge carrying
        // the batch, ending with the awaited command.
        string to = "w" + Node(pc)[1..];
        string next = Node(pc + _lengths[_map[pc]]);
        _nodes[_node] = new JsonObject { ["transitions"] = new JsonArray { Edge(to) } };
        var transitions = new JsonArray();
        // The wait node leaves on the event.complete action, once the command_id fact equals the
        // value stored under _event_pending for this flow.
        transitions.Add(new JsonObject
        {
            ["action"] = "event.complete",
            ["when"] = new JsonObject
            {
                ["scope"] = "facts",
                ["path"] = new JsonArray { "command_id" },
                ["value_path"] = new JsonArray { "_event_pending", _flow }
            },
            ["to"] = next
        });
        _nodes[to] = new JsonObject
        {
            ["transitions"] = transitions
        };
        // If the following node already exists, it will not be translated again, so the block
        // stops here. A following leader is queued as its own block, so the block stops there too.
        if (_leaders.Contains(pc + _lengths[_map[pc]])) { _blocks.Enqueue(pc + _lengths[_map[pc]]); _blockDone = true; }
        else if (!_started.Add(next)) _blockDone = true;
        // Further commands from this block go into the node after the wait.
        _node = next;
    }

    /// <summary>
    /// Copies the commands into a new array and empties the list, so each command lands on exactly
    /// one edge.
    /// </summary>
    private JsonArray Batch()
    {
        var batch = new JsonArray();
        foreach (var command in _batch) batch.Add(command);
        _batch.Clear();
        return batch;
    }

    /// <summary>
    /// An edge without a target, which ends the flow as complete, still carrying the remaining
    /// batch and effects.
    /// </summary>
    private void Finish()
    {
        var edge = Edge("");
        edge.Remove("to");
        edge["end"] = "complete";
        _nodes[_node] = new JsonObject { ["transitions"] = new JsonArray { edge } };
    }

    private static JsonArray Point(int x, int y, int z) => [x, y, z];

    /// <summary>
    /// Divides positions by 128 and negates y and z, so (256, 128, -384) becomes (2, -1, 3).
    /// </summary>
    private static JsonArray Place(float x, float y, float z) =>
        [x / 128f, -y / 128f, -z / 128f];

    /// <summary>
    /// A field heading on the Y axis, folded into one turn.
    /// </summary>
    public static float Heading(double facing) => (float)Math.IEEERemainder(-facing * Math.Tau /
        4096d, Math.Tau);

    /// <summary>
    /// Negative counts become zero; 64 entries give 64 × 4 / 128 = 2.
    /// </summary>
    private static float EchoDepth(int entries) => Math.Max(0, entries) * 4 / 128f;

    private void Motion(string type, int pc, int x, int y, int z, bool relative, int speed,
        int heading = -2, int turn = 0)
    {
        // A y of short.MinValue on an absolute move marks a tile move with no height, sent as
        // ground with y 0. Speed 255 becomes the default 16 frames per unit.
        bool ground = !relative && y == short.MinValue;
        var args = new JsonObject
        {
            ["actor"] = Actor(pc + 1),
            ["destination"] = Place(x, ground ? 0 : y, z),
            ["relative"] = relative,
            ["ground"] = ground,
            ["frames_per_unit"] = speed == 255 ? DefaultWalk : speed,
            ["frame_rate"] = EventRate
        };
        // Only walks carry turn speed and heading. Heading byte 255 leaves the heading out, and
        // any other byte is scaled by 16 into the 4096-unit circle.
        if (type == "actor.walk")
        {
            args["frames_per_turn"] = turn == 255 ? DefaultTurn : turn;
            if (heading != 255) args["heading"] = Heading(heading * DefaultWalk);
        }
        Command(type, args);
    }

    /// <summary>
    /// A clip by its name in the character's animation bank.
    /// </summary>
    private JsonObject Clip(int pc, int bank, int number, int blend, int skip = 0)
    {
        // Blends below 2 frames are sent as zero. A blend of 15 frames gives 0.5 seconds.
        var clip = new JsonObject
        {
            ["actor"] = Actor(pc + 1),
            ["clip"] = $"{AnimationSet(pc, bank)}_{number}",
            // Animations blend at 30 hertz.
            ["blend_seconds"] = blend >= 2 ? blend / 30f : 0f
        };
        // A start offset is added only when positive.
        if (skip > 0) clip["start_seconds"] = skip / 30f;
        return clip;
    }

    /// <summary>
    /// Translates one opcode into commands and returns where the block
    /// continues when that is not the next opcode, or null otherwise.
    /// </summary>
    private int? Translate(int pc, int op)
    {
        switch (op)
        {
            // Opcodes 192 to 219 whose low nibble is at most 11 are camera operations. Bit 4
            // chooses eye over look-at, so 0xD0 stages the eye.
            case >= 192 and <= 219 when (op & 15) <= 11:
                return Camera(pc, op);
            case 13:
                // The open command is sent only in the main flow, and only when FindLeaders paired
                // this 13 with a closing 14.
                if (_flow == _id && _skips.Exists(skip => skip.branch == pc))
                    Command("skip.section", new JsonObject { ["open"] = true });
                break;
            case 154: Await(pc, "music.bar", new JsonObject { ["bar"] = Short(pc + 1) }); break;
            case 15: break;
            // After a skip close, control goes to its forward target, the same leader FindLeaders
            // recorded, not to the next opcode.
            case 14: if (_flow == _id) Command("skip.section", new JsonObject { ["open"] = false }); return pc + Word(pc + 1);
            // Box geometry is scaled from bytes: x = 2b - 32, y = b - 32, width = 12b + 10, height
            // = 13b + 4. A width byte of 20 gives 250.
            case 16: Command("text.box", new JsonObject
                {
                    ["box"] = Byte(pc + 1) & 15,
                    ["flags"] = Word(pc + 2),
                    ["x"] = Byte(pc + 4) * 2 - 32,
                    ["y"] = Byte(pc + 5) - 32,
                    ["width"] = Byte(pc + 6) * 12 + 10,
                    ["height"] = Byte(pc + 7) * 13 + 4,
                    ["speaker"] = Actor(pc + 8)
                }); break;
            // A zero byte 3 waits for the text to finish; otherwise the text is shown without
            // waiting.
            case 17: if (Byte(pc + 3) == 0)
                    Await(pc, "text.show", new JsonObject
                    {
                        ["box"] = Byte(pc + 1),
                        ["message"] = Message(Byte(pc + 2))
                    });
                else Command("text.show", new JsonObject
                {
                    ["box"] = Byte(pc + 1),
                    ["message"] = Message(Byte(pc + 2))
                }); break;
            case 18 or 20: Command("text.close", new JsonObject { ["box"] = Byte(pc + 1) }); break;
            // Overlays are listed once each; the load command is emitted every time.
            case 22:
            {
                int overlay = Word(pc + 1);
                bool known = false;
                foreach (var loaded in _overlays)
                    known |= (int)loaded! == overlay;
                if (!known) _overlays.Add(overlay);
                Command("overlay.load", new JsonObject { ["overlay"] = overlay });
                break;
            }
            case 23:
            {
                // The low two bits choose the blend and the top two bits the layer. Brightness
                // stays a raw byte for wipe and is divided by 128 otherwise.
                int picture = Byte(pc + 1) & 3;
                var setting = new JsonObject
                {
                    ["layer"] = Byte(pc + 1) >> 6,
                    ["blend"] = picture switch { 1 => "add_until_full", 2 => "wipe", 3 => "quarter_add", _ => "over" },
                    ["position"] = new JsonArray { Signed(pc + 2) * 2,
                                                   Signed(pc + 3) * 2 },
                    ["scale"] = (Byte(pc + 4) & 127) / 32f,
                    ["behind"] = (Byte(pc + 4) & 128) != 0,
                    ["brightness"] = picture == 2 ? Byte(pc + 5) : Byte(pc + 5) / 128f
                };
                Command("picture.set", setting);
                break;
            }
            case 24:
                // Here byte 5 carries both the layer (top two bits) and the ease (low three bits).
                Command("picture.ease", new JsonObject
                {
                    ["layer"] = Byte(pc + 5) >> 6,
                    ["ease"] = Byte(pc + 5) & 7,
                    ["position"] = new JsonArray { Signed(pc + 1) * 2,
                                                   Signed(pc + 2) * 2 },
                    ["scale"] = (Byte(pc + 3) & 127) / 32f,
                    ["brightness"] = Byte(pc + 4) / 128f,
                    ["frames"] = Math.Max(1, Byte(pc + 6)),
                    ["frame_rate"] = EventRate
                });
                break;
            case 26: Await(pc, "picture.wait", []); break;
            case 25: Command("picture.clear", []); break;
            case 32:
                // Each spawned character number is listed for the export.
                _characters.Add(Word(pc + 3));
                Command("actor.spawn", new JsonObject
                {
                    ["actor"] = Actor(pc + 1),
                    ["character"] = Word(pc + 3),
                    ["tile"] = new JsonArray { Byte(pc + 5), Byte(pc + 7) }
                });
                break;
            case 35:
                Command("actor.flags", new JsonObject
                {
                    ["actor"] = Actor(pc + 1),
                    ["flags"] = Byte(pc + 3),
                    ["weapon"] = Byte(pc + 4)
                });
                break;
            case 27:
            {
                // Only the low ten bits of the word name the flag, and the top two bits of byte 3
                // give the mode.
                int field = Word(pc + 2) & 0x3FF;
                Command("text.integer", new JsonObject { ["slot"] = Byte(pc + 1), ["flag"] = field, ["mode"] = Byte(pc + 3) >> 6 });
                break;
            }
            case 178:
                Await(pc, "actor.measure", new JsonObject
                {
                    ["actor"] = Actor(pc + 1),
                    ["target"] = Actor(pc + 3),
                    ["unit"] = Math.Max(1, Byte(pc + 5)),
                    ["flag"] = Word(pc + 6),
                    ["bearing"] = true
                });
                break;
            case 182:
                Await(pc, "actor.measure", new JsonObject
                {
                    ["actor"] = Actor(pc + 1),
                    ["target"] = Actor(pc + 3),
                    ["unit"] = 128,
                    ["flag"] = Word(pc + 5),
                    ["bearing"] = false
                });
                break;
            case 81:
            {
                // Flag indices are decoded as for opcodes 64 and 65, and the high nibble of byte 1
                // is passed on as the operation.
                int condition = (Byte(pc + 1) & 15) << 6 | Byte(pc + 2) >> 2;
                int operand = (Byte(pc + 2) & 3) << 8 | Byte(pc + 3);
                Await(pc, "flag.combine", new JsonObject
                {
                    ["flag"] = condition,
                    ["other"] = operand,
                    ["operation"] = Byte(pc + 1) >> 4
                });
                break;
            }
            case 82:
                Await(pc, "flag.item", new JsonObject { ["item"] = Word(pc + 1), ["flag"] = Word(pc + 3) });
                break;
            case 85:
                // Battle is suspended when the byte is zero.
                Command("battle.suspend", new JsonObject { ["suspended"] = Byte(pc + 1) == 0 });
                break;
            case 19:
                Command("text.box", new JsonObject
                {
                    ["box"] = Byte(pc + 1) & 15,
                    ["anchor"] = Actor(pc + 2),
                    ["speaker"] = Actor(pc + 2),
                    ["flags"] = Word(pc + 4),
                    ["width"] = Byte(pc + 6) * 12 + 10,
                    ["height"] = Byte(pc + 7) * 13 + 4,
                    ["x"] = 0,
                    ["y"] = 0
                });
                break;
            case 28:
                Await(pc, "text.choose", new JsonObject { ["mask"] = Byte(pc + 1) });
                break;
            case 44:
                Command("actor.face_actor", new JsonObject
                {
                    ["actor"] = Actor(pc + 1),
                    ["target"] = Actor(pc + 3),
                    ["speed"] = Byte(pc + 5) == 255 ? -1 : Byte(pc + 5)
                });
                break;
            case 102:
                Command("room.swap_groups", new JsonObject
                {
                    ["first"] = Byte(pc + 1),
                    ["second"] = Byte(pc + 2)
                });
                break;
            case 103:
                Command("tile.block", new JsonObject
                {
                    ["tile"] = new JsonArray { Byte(pc + 1), Byte(pc + 3) },
                    ["blocked"] = Byte(pc + 4) != 0
                });
                break;
            case 108:
                Command("screen.transition", new JsonObject
                {
                    ["effect"] = Byte(pc + 1),
                    ["speed"] = Byte(pc + 2)
                });
                break;
            case 113:
                Command("actor.materialise", new JsonObject
                {
                    ["actor"] = Actor(pc + 1),
                    ["state"] = Byte(pc + 3)
                });
                break;
            case 114:
                Await(pc, "actor.redraw", new JsonObject { ["drawn"] = Byte(pc + 1) != 0, ["set"] = Byte(pc + 2) });
                break;
            case 183:
            {
                int utility = Byte(pc + 1);
                switch (utility)
                {
                    case 10:
                        int select = Byte(pc + 2);
                        // A select beyond the eight pitches reads as 0. Any pitch other than -768
                        // or -128 is sent as -384.
                        int offset = select >= _pitches.Length ? 0 : _pitches[select];
                        Command("camera.pitch", new JsonObject { ["pitch"] = offset is -768 or -128 ? offset : -384 });
                        break;
                    // Matches only for utilities the constructor found. Returning the appended
                    // copy's offset sends control through the reset sequence, and its closing jump
                    // comes back after the utility. An unmatched utility 16 falls to default and
                    // is reported as unpresented.
                    case 16 when _resets.TryGetValue(pc, out int back):
                        // A resting actor runs the appended reset sequence instead.
                        return back;
                    case 2: Command("skip.request", []); break;
                    case 0: break;
                    case 9: Command("camera.return", new JsonObject { ["immediate"] = true }); break;
                    case 17: Command("map.unvisited", []); break;
                    case 5: Command("actors.shown", new JsonObject { ["shown"] = Byte(pc + 2) != 0 }); break;
                    case 12 or 14:
                        var holding = new JsonObject(); string layer = utility == 14 ? "frozen" : "hold";
                        holding[layer] = Byte(pc + 2);
                        Command("room.platforms", holding);
                        break;
                    case 1: Command("game.ending", []); break;
                    case 11:
                        // Re-paces camera guides already in the current node's batch: mode 2 takes
                        // both parts, mode 0 only the target, and any other mode only the eye.
                        // Guides emitted before the last edge are out of reach.
                        int mode = Byte(pc + 2);
                        var stages = new List<JsonObject>();
                        foreach (var command in _batch)
                            if ((string)command["type"]! == "camera.guide" &&
                                command["args"] is JsonObject args &&
                                (mode == 2 || (mode == 0) == ((string)args["part"]! == "target")))
                                stages.Add(args);
                        if (stages.Count == 0) { _unpresented.Add($"{pc - _script:x4} {Convert.ToHexStringLower(_map.AsSpan(pc, _lengths[op]))}"); break; }
                        var frames = new JsonObject();
                        // Frames are keyed by part, so a later guide for the same part overwrites
                        // the earlier count. Every selected guide gets its own copy of the table.
                        foreach (var stage in stages) frames[(string)stage["part"]!] = (int)stage["frames"]!;
                        foreach (var stage in stages)
                        {
                            stage["pace"] = mode == 2 ? "both" : "own";
                            stage["pace_frames"] = frames.DeepClone();
                        }
                        break;
                    case 15: Command("screen.frame", new JsonObject { ["on"] = Byte(pc + 2) != 0 }); break;
                    case 8: Command("timer.hold", new JsonObject { ["held"] = Byte(pc + 2) != 0 }); break;
                    case 7: Command("camera.gameplay", new JsonObject { ["on"] = Byte(pc + 2) != 0 }); break;
                    case 6: break;
                    case 3: Await(pc, "ability.learn", new JsonObject { ["action"] = Byte(pc + 2), ["learn"] = true }); break;
                    case 4: Command("battle.count", []); break;
                    default: _unpresented.Add($"{pc - _script:x4} {Convert.ToHexStringLower(_map.AsSpan(pc, _lengths[op]))}"); break;
                }
                break;
            }
            case 30:
                Command("actor.collapse", new JsonObject { ["actor"] = Actor(pc + 1), ["animate"] = Byte(pc + 3) != 0 });
                break;
            case 95:
            {
                // The low nibble is a signed 4-bit value, so 0x0F gives 15 - 16 = -1.
                int power = Byte(pc + 1) & 15;
                Command("camera.curve", new JsonObject
                {
                    ["slot"] = Byte(pc + 1) >> 6,
                    ["shape"] = Byte(pc + 1) >> 4 & 3,
                    ["power"] = power > 7 ? power - DefaultWalk : power
                });
                break;
            }
            case 150:
                Command("music.halt", new JsonObject());
                break;
            case 143:
                Command("music.crossfade", new JsonObject
                {
                    ["slot"] = Byte(pc + 1),
                    ["volume"] = Byte(pc + 2) & 127,
                    ["fade_in"] = Byte(pc + 3),
                    ["fade_out"] = Byte(pc + 4)
                });
                break;
            case 110: Await(pc, "screen.wait", []); break;
            case 191:
            {
                // A non-zero word selects the preset echo, with its depth taken from the same word
                // read as signed. Zero only resets.
                var echo = Word(pc + 1) != 0
                    ? new JsonObject
                    {
                        ["reset"] = true,
                        ["preset"] = true,
                        ["tint"] = new JsonArray { 1.125f, 1.125f, 1.125f },
                        ["offset"] = new JsonArray { 0, 2 / 224f },
                        ["depth"] = EchoDepth(Short(pc + 1))
                    }
                    : new JsonObject
                    {
                        ["reset"] = true
                    };
                Command("screen.echo", echo);
                break;
            }
            case 88: Command("hud.show", new JsonObject { ["visible"] = Byte(pc + 1) != 0 }); break;
            case 92:
            {
                int model = Byte(pc + 3);
                // Model 255 produces no command.
                if (model == 255) break;
                // 0xFE keeps whatever model the actor already holds.
                var equip = new JsonObject { ["actor"] = Actor(pc + 1), ["own"] = model == 0xFE };
                if (model != 0xFE) equip["model"] = model;
                Command("actor.weapon_model", equip);
                break;
            }
            case 90: Command("timer", new JsonObject { ["running"] = Byte(pc + 1) != 0, ["count_up"] = Byte(pc + 3) == 0, ["time"] = new JsonArray { Byte(pc + 4), Byte(pc + 5), Byte(pc + 6) } }); break;
            case 31: Await(pc, "actor.tile_flags", new JsonObject { ["actor"] = Actor(pc + 1), ["flag"] = Word(pc + 3) }); break;
            // Tile coordinates become the tile's centre, tile × 128 + 64, so tile 3 gives 448.
            case 33: Command("actor.path", new JsonObject
            {
                ["actor"] = Actor(pc + 1),
                ["position"] = new JsonArray { Byte(pc + 3) * 128 + 64, Byte(pc + 5) * 128 + 64 }
            }); break;
            case 42: Command("actor.path", new JsonObject
            {
                ["actor"] = Actor(pc + 1),
                ["position"] = new JsonArray { Short(pc + 3), Short(pc + 5) }
            }); break;
            case 45: Command("actor.face_tile", new JsonObject
            {
                ["actor"] = Actor(pc + 1),
                ["tile"] = new JsonArray { Byte(pc + 3), Byte(pc + 5) },
                ["speed"] = Byte(pc + 6) == 255 ? -1 : Byte(pc + 6)
            }); break;
            case 63: Command("actor.weapon", new JsonObject { ["actor"] = Actor(pc + 1), ["mode"] = Byte(pc + 3) }); break;
            case 87: Command("actor.restore", new JsonObject { ["actor"] = Actor(pc + 1) }); break;
            case 179: Command("actor.defeated", new JsonObject { ["actor"] = Actor(pc + 1), ["defeated"] = Byte(pc + 3) == 0 }); break;
            case 38 or 40:
            {
                // Bit 0 of the x word marks a relative move, and the rest, shifted with its sign,
                // is x. So 0x0101 gives relative x 128.
                int delta = Short(pc + 3);
                if (op == 38) Motion("actor.walk", pc, delta >> 1, Short(pc + 5), Short(pc + 7), (delta & 1) != 0, Byte(pc + 10), Byte(pc + 9), Byte(pc + 11));
                else Motion("actor.glide", pc, delta >> 1, Short(pc + 5), Short(pc + 7), (delta & 1) != 0, Byte(pc + 9), -2, 0);
                break;
            }
            // The direction is the negated sign of byte 4: negative gives 1, positive -1, and zero
            // 0.
            case 43: Command("actor.turn", new JsonObject
                {
                    ["actor"] = Actor(pc + 1),
                    ["heading"] = Heading(Byte(pc + 3) * DefaultWalk),
                    ["direction"] = -Math.Sign(Signed(pc + 4)),
                    ["frames_per_turn"] = Byte(pc + 5) == 255 ? DefaultTurn : Byte(pc + 5),
                    ["frame_rate"] = EventRate
                }); break;
            // Angles use 4096 units per turn, with y and z negated as in Place. A speed byte of
            // 255 means zero frames.
            case 51: Command("actor.shape", new JsonObject
                {
                    ["actor"] = Actor(pc + 1),
                    ["relative"] = Byte(pc + 3) != 0,
                    ["angles"] = new JsonArray { Short(pc + 4) * Math.Tau / 4096d,
                        -Short(pc + 6) * Math.Tau / 4096d,
                        -Short(pc + 8) * Math.Tau / 4096d },
                    ["frames_per_turn"] = Byte(pc + 10) == 255 ? 0 : Byte(pc + 10),
                    ["frame_rate"] = EventRate
                }); break;
            // Byte 5 (byte 6 for opcode 53) holds the bank in its top two bits and the blend
            // frames in its low six.
            case 34: Command("actor.play", Clip(pc, Byte(pc + 5) >> 6, Byte(pc + 3), Byte(pc + 5) & 63, 0)); break;
            case 50: Command("actor.queue", Clip(pc, Byte(pc + 5) >> 6, Byte(pc + 3), Byte(pc + 5) & 63, 0)); break;
            // The start frame is byte 4 minus one, clamped at zero, so bytes 0 and 1 both start
            // from the beginning.
            case 53: Command("actor.play", Clip(pc, Byte(pc + 6) >> 6, Byte(pc + 3), Byte(pc + 6) & 63, Math.Max(0, Byte(pc + 4) - 1))); break;
            case 37 or 39:
            {
                // Tile moves use tile centres and the ground marker for y.
                int block = Byte(pc + 3) * 128 + 64, across = Byte(pc + 5) * 128 + 64;
                if (op == 37) Motion("actor.walk", pc, block, short.MinValue, across, false, Byte(pc + 7), Byte(pc + 6), Byte(pc + 8));
                else Motion("actor.glide", pc, block, short.MinValue, across, false, Byte(pc + 6), -2, 0);
                break;
            }
            case 190: Command("screen.filters_off", []); Command("screen.frame", new JsonObject { ["on"] = false }); break;
            // Depths up to 3 give no glow; above that the depth is reduced by 3 first.
            case 187: Command("screen.glow", new JsonObject { ["depth"] = Short(pc + 1) <= 3 ? 0f : EchoDepth(Short(pc + 1) - 3) }); break;
            case 186: Command("screen.echo", new JsonObject { ["trail"] = Byte(pc + 1) == 0 }); break;
            case 185:
            {
                int depth = Short(pc + 1);
                // Only depths from 0 to 2047 emit a command.
                if (depth is >= 0 and < 2048) Command("screen.echo", new JsonObject {
                    ["depth"] = EchoDepth(Short(pc + 1)) });
                break;
            }
            case 47: Command("actor.delete", new JsonObject { ["actor"] = Actor(pc + 1) }); break;
            // The top three bits of the byte give the box, and the low five the frame count.
            case 29: Command("text.duration", new JsonObject { ["box"] = Byte(pc + 1) >> 5, ["frames"] = Byte(pc + 1) & 0x1F }); break;
            case 94: Await(pc, "wait.button", new JsonObject { ["mask"] = Byte(pc + 1), ["ticks"] = Byte(pc + 2) }); break;
            case 144: _music.Add(Byte(pc + 1)); Command("music.load", new JsonObject { ["slot"] = Byte(pc + 2), ["music"] = $"music_{Byte(pc + 1):d3}" }); break;
            case 159: Command("music.play", new JsonObject { ["slot"] = Byte(pc + 1), ["volume"] = 127, ["fade"] = 0 }); break;
            case 147: Command("music.volume", new JsonObject { ["volume"] = Byte(pc + 1), ["frames"] = Byte(pc + 2) }); break;
            case 151: Await(pc, "music.stop", new JsonObject { ["slot"] = Byte(pc + 1) }); break;
            case 131: Command("sound.stop", new JsonObject { ["all"] = true }); break;
            case 132:
            {
                int group = Byte(pc + 1), id = Byte(pc + 2);
                // Id 0 stops a whole group, and group 0 stops an id in every group. Groups 3 and 4
                // name the sound from the bank in force at this pc, groups 2 and 1 use fixed
                // prefixes, and any other group is reported as unpresented.
                if (id == 0) { Command("sound.stop", new JsonObject { ["group"] = group }); break; }
                if (group == 0) { Command("sound.stop", new JsonObject { ["id"] = id }); break; }
                string stopped = group is 3 or 4 ? $"se{_soundBank.GetValueOrDefault(pc)}_{id}"
                    : group == 2 ? $"resident_{id}" : group == 1 ? $"effect_{id}" : "-";
                if (stopped == "-")
                {
                    _unpresented.Add($"{pc - _script:x4} {Convert.ToHexStringLower(_map.AsSpan(pc, _lengths[op]))}");
                    break;
                }
                Command("sound.stop", new JsonObject { ["sound"] = stopped });
                break;
            }
            case 48:
            {
                int waited = Word(pc + 3);
                // Each tested bit of the word adds its own value to the activity mask. A word of
                // 0x09 sets bits 1 and 8, giving 32 | 9 = 41.
                int activity = ((waited & 1) != 0 ? 32 : 0) | ((waited & 8) != 0 ? 9 : 0) |
                    ((waited & 16) != 0 ? 26 : 0) | ((waited & 32) != 0 ? 64 : 0) | ((waited & 128) != 0 ? 4 : 0);
                Await(pc, "actor.wait", new JsonObject { ["actor"] = Actor(pc + 1), ["activity"] = activity });
                break;
            }
            case 41: Command("actor.attach", new JsonObject { ["actor"] = Actor(pc + 1), ["target"] = Actor(pc + 3), ["bone"] = Byte(pc + 5) }); break;
            case 46: Command("actor.shape", new JsonObject
                {
                    ["actor"] = Actor(pc + 1),
                    ["scale"] = new JsonArray { Short(pc + 3) / 4096f, Short(pc + 5) / 4096f, Short(pc + 7) / 4096f },
                    ["frames"] = Byte(pc + 9),
                    ["frame_rate"] = EventRate
                }); break;
            case 124: Command("room.cutaway", new JsonObject { ["enabled"] = Byte(pc + 1) != 0 }); break;
            case 98: Command("room.first_person", new JsonObject { ["enabled"] = Byte(pc + 1) != 0 }); break;
            case 100 or 101: Command("room.group", new JsonObject { ["group"] = Byte(pc + 1), ["hidden"] = op == 101 }); break;
            case 49: Command("actor.tint", new JsonObject { ["actor"] = Actor(pc + 1), ["color"] = Point(Byte(pc + 3), Byte(pc + 4), Byte(pc + 5)) }); break;
            // These produce no command here. Opcodes 61, 133 and 136 act in Export's pre-pass, and
            // 80 acts through FlagOperation.
            case 61 or 67 or 68 or 80 or 97 or 133 or 136 or 163 or 166 or 188: break;
            case 70:
                // Copies a flag into switch, which a later opcode 71 compares.
                _effects.Add(new JsonObject { ["op"] = "copy", ["path"] = new JsonArray { "switch" }, ["value_path"] = Flag(Word(pc + 1)) });
                break;
            case 73:
                // Sets a loop counter for opcode 74. Counter 255 is skipped, since 74 treats it as
                // a plain jump.
                if (Byte(pc + 1) != 255)
                    _effects.Add(new JsonObject { ["op"] = "set", ["path"] = new JsonArray { "loops", Byte(pc + 1).ToString() }, ["value"] = Byte(pc + 2) });
                break;
            // A rate byte of 0 is raised to 1, so the rate is never zero. The fade out waits; the
            // fade in does not.
            case 105: Await(pc, "screen.fade", new JsonObject { ["mode"] = Byte(pc + 1) == 1 ? "add" : "subtract", ["out"] = true, ["rate"] = Math.Max(1, Byte(pc + 2)) / 255f, ["frame_rate"] = EventRate }); break;
            case 106: Command("screen.fade", new JsonObject { ["mode"] = Byte(pc + 1) == 1 ? "add" : "subtract", ["out"] = false, ["rate"] = Math.Max(1, Byte(pc + 2)) / 255f, ["frame_rate"] = EventRate }); break;
            case 109:
                // Low bits 0 blank the screen, 1 unblank it, and 2 or 3 do nothing.
                if ((Byte(pc + 1) & 3) < 2)
                    Command("screen.blank", new JsonObject { ["blank"] = (Byte(pc + 1) & 3) != 1 });
                break;
            case 119: Command("weather.set", new JsonObject
                {
                    ["type"] = Byte(pc + 1) >> 4,
                    ["intensity"] = Byte(pc + 1) & 15,
                    ["direction"] = Byte(pc + 2) * DefaultWalk,
                    ["strength"] = Byte(pc + 3) * 4 + 512,
                    ["frames"] = Byte(pc + 4)
                }); break;
            case 128 or 130 or 156:
            {
                // Opcode 128 plays, 130 sets volume and 156 sets pan. For the last two, a sound
                // byte of 0 applies to the whole group.
                int group = Byte(pc + 1);
                if (op != 128 && Byte(pc + 2) == 0)
                {
                    var all = new JsonObject { ["group"] = group };
                    all[op == 130 ? "volume" : "pan"] = Byte(pc + 3);
                    all["frames"] = Byte(pc + 4);
                    Command(op == 130 ? "sound.volume" : "sound.pan", all);
                    break;
                }
                // Groups 3 and 4 need a non-zero bank at this pc, or no name is built and the
                // instruction is reported as unpresented.
                string sound = (group is 3 or 4) && _soundBank.GetValueOrDefault(pc) != 0 ? $"se{_soundBank[pc]}_{Byte(pc + 2)}"
                    : group == 2 ? $"resident_{Byte(pc + 2)}" : group == 1 ? $"effect_{Byte(pc + 2)}" : "";
                if (sound.Length == 0)
                {
                    _unpresented.Add($"{pc - _script:x4} {Convert.ToHexStringLower(_map.AsSpan(pc, _lengths[op]))}");
                    break;
                }
                if (op == 128)
                {
                    // Play names carry the pan, so one sound at two pans is listed twice.
                    sound += $"_p{Byte(pc + 3)}";
                    bool listed = false;
                    foreach (var known in _sounds)
                        listed |= (string)known! == sound;
                    if (!listed) _sounds.Add(sound);
                    Command("sound.play", new JsonObject { ["sound"] = sound, ["group"] = group, ["pan"] = Byte(pc + 3), ["volume"] = Byte(pc + 4) });
                }
                else
                {
                    var change = new JsonObject { ["sound"] = sound };
                    change[op == 130 ? "volume" : "pan"] = Byte(pc + 3);
                    change["frames"] = Byte(pc + 4);
                    Command(op == 130 ? "sound.volume" : "sound.pan", change);
                }
                break;
            }
            case 112:
            {
                // Scopes above 2 are reported rather than translated.
                int scope = Byte(pc + 1) >> 4;
                if (scope > 2)
                {
                    _unpresented.Add($"{pc - _script:x4} {Convert.ToHexStringLower(_map.AsSpan(pc, _lengths[op]))}");
                    break;
                }
                // The shift binds before the mask: byte 2 gives 4, and 5 or more gives 0. The sky
                // scope uses 255 as its unit and the others 31.
                var palette = new JsonObject
                {
                    ["scope"] = scope switch { 0 => "actor", 1 => "room", _ => "sky" },
                    ["op"] = Byte(pc + 1) & 15,
                    ["fade"] = 1 << Byte(pc + 4) & 31,
                    ["delta"] = Point(Signed(pc + 5), Signed(pc + 6), Signed(pc + 7)),
                    ["unit"] = scope == 2 ? 255 : 31
                };
                if (scope == 0) palette["actor"] = Actor(pc + 2);
                Command("palette.transform", palette);
                break;
            }
            case 89: Await(pc, "menu.results", new JsonObject { ["op"] = Byte(pc + 1) }); break;
            case 121: Command("room.animation", new JsonObject { ["index"] = Byte(pc + 2), ["start"] = Byte(pc + 1) == 0 }); break;
            case 96: Command("room.platform", new JsonObject { ["platform"] = Byte(pc + 1), ["on"] = (Byte(pc + 2) - 1 & 1) == 0 }); break;
            case 84:
            {
                // Only actor id 0 is translated; the sound is the family base plus byte 3, centred
                // with pan 128.
                if (Actor(pc + 1) != "id:0")
                {
                    _unpresented.Add($"{pc - _script:x4} {Convert.ToHexStringLower(_map.AsSpan(pc, _lengths[op]))}");
                    break;
                }
                string step = $"effect_{_ashleyFamily + Byte(pc + 3)}_p128";
                bool listed = false;
                foreach (var known in _sounds)
                    listed |= (string)known! == step;
                if (!listed) _sounds.Add(step);
                Command("sound.play", new JsonObject { ["sound"] = step, ["pan"] = 128, ["volume"] = 127 });
                break;
            }
            case 129:
            {
                // First sound 8 is reported as unpresented. First sound 4 expands to sounds 4 to
                // 7, and any other value gives that single sound.
                int first = Byte(pc + 3);
                if (first == 8)
                {
                    _unpresented.Add($"{pc - _script:x4} {Convert.ToHexStringLower(_map.AsSpan(pc, _lengths[op]))}");
                    break;
                }
                var sounds = new JsonArray();
                for (int sound = first; sound < (first == 4 ? 8 : first + 1); sound++)
                {
                    sounds.Add(sound);
                    _characterSounds.Add(new JsonObject { ["actor"] = Actor(pc + 1), ["sound"] = sound });
                }
                Command("actor.sound", new JsonObject { ["actor"] = Actor(pc + 1), ["sounds"] = sounds });
                break;
            }
            case 170: Command("actor.trail", new JsonObject { ["actor"] = Actor(pc + 2), ["part"] = Byte(pc + 4), ["on"] = Byte(pc + 1) != 0 }); break;
            case 168: Command("sound.reverb", new JsonObject { ["value"] = Byte(pc + 1) }); break;
            case 152: Command("music.snapshot", []); break;
            case 36: Command("actor.mix", new JsonObject
                {
                    ["actor"] = Actor(pc + 1),
                    ["mode"] = Byte(pc + 3),
                    ["pan"] = Byte(pc + 4),
                    ["volume"] = Byte(pc + 5),
                    ["frames"] = Byte(pc + 6)
                }); break;
            case 62:
            {
                var rim = new JsonObject { ["actor"] = Actor(pc + 1) };
                // Offset, push and tint are sent only when some tint byte is non-zero; otherwise
                // the command names only the actor.
                if ((_map[pc + 7] | _map[pc + 8] | _map[pc + 9]) != 0)
                {
                    rim["offset"] = Place(Signed(pc + 3), Signed(pc + 4), Signed(pc + 5));
                    rim["push"] = Byte(pc + 6) * 4 / 128f;
                    rim["tint"] = new JsonArray { Byte(pc + 7) / 128f, Byte(pc + 8) / 128f, Byte(pc + 9) / 128f };
                }
                Command("actor.rim", rim);
                break;
            }
            case 52 or 57: Command("actor.look", new JsonObject
                {
                    ["actor"] = Actor(pc + 1),
                    ["point"] = op == 52 ? Point(Short(pc + 3), 0, Short(pc + 5)) : Point(Short(pc + 3), Short(pc + 5), Short(pc + 7)),
                    ["speed"] = Byte(pc + (op == 52 ? 7 : 9))
                }); break;
            case 56: Command("actor.look", new JsonObject { ["actor"] = Actor(pc + 1), ["target"] = Actor(pc + 3), ["speed"] = Byte(pc + 5) }); break;
            case 169:
            {
                int pattern = Byte(pc + 1);
                var envelope = new JsonArray();
                if (pattern != 255)
                {
                    // The pattern table is found from the header word at +6. With bit 3 set, only
                    // the low three bits index it. The envelope starts 8 bytes into the entry, and
                    // an offset of 0 leaves it empty.
                    int table = _script + BitConverter.ToUInt16(_map, _script + 6);
                    int entry = (pattern & 8) != 0 ? pattern & 7 : pattern;
                    int offset = BitConverter.ToUInt16(_map, table + entry * 2);
                    if (offset != 0)
                        foreach (byte level in VibrationDriver.Decode(_map.AsSpan(table + offset + 8)))
                            envelope.Add((int)level);
                }
                Command("pad.vibrate", new JsonObject { ["pattern"] = pattern == 255 ? -1 : pattern, ["envelope"] = envelope });
                break;
            }
            case 116 or 118: Command("sky.show", new JsonObject { ["visible"] = op == 116 }); break;
            case 122: Command("sound.ambient", new JsonObject { ["held"] = Byte(pc + 1) != 0 }); break;
            case 93: Command("actor.sway", new JsonObject { ["actor"] = Actor(pc + 1), ["period"] = Byte(pc + 3) * 2, ["frame_rate"] = EventRate }); break;
            case 135:
                // Releases group 3 only when the slot selected at this pc matches byte 1.
                if (_selectedSlot.GetValueOrDefault(pc) == Byte(pc + 1))
                    Command("sound.stop", new JsonObject { ["group"] = 3, ["release"] = true });
                break;
            case 120: Command("weather.drift", new JsonObject { ["on"] = Byte(pc + 1) == 0 }); break;
            case 161: Command("effect.part", new JsonObject { ["part"] = Byte(pc + 1) }); break;
            // Only a zero byte waits for the effect.
            case 162: if (Byte(pc + 1) == 0) Await(pc, "effect.wait", []); break;
            case 165: Command("effect.stop", []); break;
            case 160: Command("effect.play", new JsonObject { ["effect"] = Word(pc + 1), ["actor"] = Actor(pc + 3) }); break;
            case 177: Command("map.entered", new JsonObject { ["marker"] = Byte(pc + 1) }); break;
            case 83: Command("enemies.forget", new JsonObject { ["zone"] = Byte(pc + 1), ["map"] = Byte(pc + 2) }); break;
            case 145: Command("music.release", new JsonObject { ["slot"] = Byte(pc + 1) }); break;
            case 146: Command("music.play", new JsonObject { ["slot"] = Byte(pc + 1), ["volume"] = Byte(pc + 2), ["fade"] = Byte(pc + 3) }); break;
            case 115: Command("sky.show", new JsonObject { ["visible"] = Byte(pc + 1) != 0 }); break;
            case 123: Command("sky.offset", new JsonObject { ["x"] = Short(pc + 1), ["y"] = Short(pc + 3) }); break;
            case 126: Command("sky.parallax", new JsonObject { ["x"] = Signed(pc + 1) * 128, ["y"] = Signed(pc + 2) * 128 }); break;
            case 104:
            {
                var transition = new JsonObject
                {
                    ["zone"] = Byte(pc + 1),
                    ["map"] = Byte(pc + 2),
                    ["tile"] = new JsonArray { Byte(pc + 3), Byte(pc + 5) },
                    ["level"] = Byte(pc + 4) & 7,
                    ["facing"] = Byte(pc + 6) * 1024,
                    ["flags"] = Byte(pc + 7),
                    ["effect"] = Byte(pc + 8),
                    ["speed"] = Byte(pc + 9)
                };
                // A JsonNode can have only one parent, so the listed copy is a deep clone of the
                // object the command carries. Facing is byte 6 × 1024, and the level is the low
                // three bits of byte 4.
                _transitions.Add(transition.DeepClone());
                Await(pc, "field.transition", transition);
                break;
            }
            case 245:
            {
                // The thread name joins the id, the slot and the start offset; slot 1 at offset
                // 0x40 gives the id followed by _t1_0040. The child flow starts four bytes in, and
                // this flow continues past its body at pc plus the word at +2.
                int process = Byte(pc + 1) & 3;
                string name = $"{_id}_t{process}_{pc - _script:x4}";
                _threads[process] = name;
                _pending.Enqueue((name, pc + 4));
                Command("thread.start", new JsonObject { ["event"] = name });
                return pc + Word(pc + 2);
            }
            case 244:
            {
                // Bit 7 stops the thread without waiting; otherwise this flow waits for it to
                // finish.
                string? thread = _threads[Byte(pc + 1) & 3];
                if (thread == null) break;
                if ((Byte(pc + 1) & 128) != 0) Command("thread.stop", new JsonObject { ["event"] = thread });
                else Await(pc, "thread.join", new JsonObject { ["event"] = thread });
                break;
            }
            // A zero tick count is raised to 1.
            case 240: Await(pc, "wait", new JsonObject { ["ticks"] = Math.Max(1, Byte(pc + 1)) }); break;
            case 232: Command("camera.anchor", new JsonObject { ["actor"] = Actor(pc + 1) }); break;
            case 223: Command("camera.momentum", new JsonObject { ["target"] = (Byte(pc + 1) & 1) != 0, ["eye"] = (Byte(pc + 1) & 2) != 0 }); break;
            case 222: Command("camera.stop", new JsonObject()); break;
            case 225: Command("screen.echo", new JsonObject { ["enabled"] = Byte(pc + 1) != 0, ["stop_frames"] = 2, ["frame_rate"] = EventRate }); break;
            case 228:
                Command("screen.echo", new JsonObject
                {
                    ["scale"] = new JsonArray { Byte(pc + 1) / 32f, Byte(pc + 2) / 32f },
                    ["ease"] = Byte(pc + 3),
                    ["frames"] = Byte(pc + 4),
                    ["frame_rate"] = EventRate
                }); break;
            case 229:
                Command("screen.echo", new JsonObject
                {
                    ["tint"] = new JsonArray { Byte(pc + 1) / 128f, Byte(pc + 2) / 128f, Byte(pc + 3) / 128f },
                    ["ease"] = Byte(pc + 4),
                    ["frames"] = Byte(pc + 5),
                    ["frame_rate"] = EventRate
                }); break;
            case 230:
                Command("screen.echo", new JsonObject
                {
                    // Centred-screen units over a 320 by 224 view.
                    ["offset"] = new JsonArray { Signed(pc + 1) / 320f, Signed(pc + 2) / 224f },
                    ["ease"] = Byte(pc + 3),
                    ["frames"] = Byte(pc + 4),
                    ["frame_rate"] = EventRate
                }); break;
            case 237: Command("screen.warp", new JsonObject
                {
                    ["scale"] = Byte(pc + 1) * 64 / 4096f,
                    ["falloff"] = 1f + Signed(pc + 2) / 4096f,
                    ["ease"] = Byte(pc + 3),
                    ["frames"] = Byte(pc + 4),
                    ["frame_rate"] = EventRate,
                    ["unless_busy"] = true
                }); break;
            case 243: Command("screen.scanlines", new JsonObject { ["amount"] = Byte(pc + 1) != 0 ? 0.1254902f : 0f, ["period_frames"] = 2, ["frame_rate"] = EventRate }); break;
            case 227: Command("screen.echo", new JsonObject { ["turn"] = Short(pc + 1) * Math.Tau / 4096d, ["ease"] = Byte(pc + 3) & 15, ["frames"] = Byte(pc + 4), ["frame_rate"] = EventRate }); break;
            // The low two bits of byte 1 choose the blend, and 0 means half.
            case 231: var wash = new JsonObject { ["blend"] = (Byte(pc + 1) & 3) switch { 1 => "add", 2 => "subtract", 3 => "quarter_add", _ => "half" }}; Command("screen.echo", wash); break;
            case 247:
                _chains.Add(Word(pc + 1));
                // The chained event is named evt plus four decimal digits and listed once in
                // chains.
                Command("event.chain", new JsonObject { ["event"] = $"evt{Word(pc + 1):d4}" });
                break;
            case 224: Await(pc, "camera.wait", new JsonObject { ["mask"] = Byte(pc + 1) }); break;
            case 233:
            {
                // Yaw 255 means none (-1). Otherwise it is rotated by four eighths and scaled by
                // 512, so 0 gives 2048. Distance bytes 1 and 2 map to fixed values, and anything
                // else to 0.
                int yaw = Byte(pc + 1), distance = Byte(pc + 2);
                Command("camera.return", new JsonObject
                {
                    ["yaw"] = yaw == 255 ? -1 : (yaw + 4 & 7) * 512,
                    ["distance"] = distance switch { 2 => 2304, 1 => 1536, _ => 0 }
                });
                break;
            }
            case 226:
                Command("camera.roll", new JsonObject
                {
                    ["angle"] = Short(pc + 1) * Math.Tau / 4096d,
                    ["direction"] = (Byte(pc + 3) >> 4) switch { 0 => -1, 2 => 1, _ => 0 },
                    ["ease"] = Byte(pc + 3) & 15,
                    ["frames"] = Byte(pc + 4),
                    ["frame_rate"] = EventRate
                });
                break;
            case 234 or 235 or 236:
                // Opcode 234 sends a projection value, with byte 0 read as 512 and any other byte
                // scaled by 4, divided by 112. Opcodes 235 and 236 set the near and far lens
                // values.
                if (op == 234)
                    Command("camera.projection", new JsonObject
                    {
                        ["value"] = (Byte(pc + 1) == 0 ? 512 : Byte(pc + 1) * 4) / 112f,
                        ["ease"] = Byte(pc + 2),
                        ["frames"] = Byte(pc + 3),
                        ["frame_rate"] = EventRate
                    });
                else
                    Command("camera.lens", new JsonObject { ["property"] = op == 235 ? "near" : "far", ["value"] = Byte(pc + 1) });
                break;
            case 239:
            {
                // Each two-bit field minus one gives -1 to 2, with y and z negated. Axes 0x2B give
                // [1, -1, 1]. Bit 1 applies them to the eye and bit 0 to the target.
                int axes = Byte(pc + 3);
                int Factor(int shift) => (axes >> shift & 3) - 1;
                JsonArray shaken = [Factor(2), -Factor(4), -Factor(6)];
                Command("camera.shake", new JsonObject
                {
                    ["cycles"] = Byte(pc + 1),
                    ["amplitude"] = Byte(pc + 2) / 128f,
                    ["eye_axes"] = (axes & 2) == 0 ? new JsonArray { 0, 0, 0 } : shaken.DeepClone(),
                    ["target_axes"] = (axes & 1) == 0 ? new JsonArray { 0, 0, 0 } : shaken.DeepClone(),
                    ["envelope"] = Byte(pc + 4) & 3,
                    ["frames"] = Byte(pc + 5),
                    ["frame_rate"] = EventRate
                });
                break;
            }
            // Only step values 2 and 4 emit a command.
            case 241: int stepped = Byte(pc + 1); if (stepped is 2 or 4) Command("frame.step", new JsonObject { ["blanks"] = Byte(pc + 1) }); break;
            default:
                // Load waits are dropped silently. Every other unhandled opcode is logged with its
                // offset and bytes, as unpresented or untranslated.
                if (LoadWaits.Contains(op)) break;
                string text = $"{pc - _script:x4} {Convert.ToHexStringLower(_map.AsSpan(pc, _lengths[op]))}";
                (Unpresented.Contains(op) ? _unpresented : _untranslated).Add(text);
                break;
        }
        return null;
    }

    private int? Camera(int pc, int op)
    {
        // Bit 4 of the opcode picks eye or look-at, and the low nibble picks the camera operation.
        string channel = (op & 16) == 0 ? "look_at" : "eye";
        var stage = new JsonObject { ["channel"] = channel };
        var move = new JsonObject { ["part"] = channel == "eye" ? "eye" : "target", ["frame_rate"] = EventRate };
        switch (op & 15)
        {
            // Staged positions go through Place, so they are scaled and their y and z negated.
            case 0: move["position"] = Place(Short(pc + 1), Short(pc + 3), Short(pc + 5)); Command("camera.stage", move); break;
            case 1: Command("camera.snap", move); break;
            // A frame count of 0 is raised to 1.
            case 2 or 3: move["path"] = (op & 15) == 2 ? "line" : "radius"; move["ease"] = Byte(pc + 1); move["frames"] = Math.Max(1, Byte(pc + 2)); Command("camera.guide", move); break;
            case 4: move["path"] = "orbit"; move["direction"] = (Byte(pc + 1) & 15) switch { 1 => -1, 15 => 1, _ => 0 };
                move["heading_ease"] = Byte(pc + 1) >> 4; move["distance_ease"] = Byte(pc + 2) & 15;
                move["height_ease"] = Byte(pc + 2) >> 4;
                move["frames"] = Math.Max(1, Byte(pc + 3)); Command("camera.guide", move); break;
            // The turn is negated into radians, and the end height is negated and divided by 128.
            case 5: move["path"] = "turn"; move["turn"] = -Short(pc + 1) * Math.Tau / 4096d; move["end_height"] = -Short(pc + 3) / 128f; move["distance_scale"] = Byte(pc + 5) / 64f;
                move["heading_ease"] = Byte(pc + 6) & 15; move["distance_ease"] = Byte(pc + 6) >> 4; move["height_ease"] = Byte(pc + 7) & 15;
                move["frames"] = Math.Max(1, Byte(pc + 8)); Command("camera.guide", move); break;
            // Bone stages keep their raw offset units. Low nibble 10 marks the offset as local.
            case 7 or 10: stage["actor"] = Actor(pc + 1); stage["bone"] = Byte(pc + 3); stage["offset"] = Point(Short(pc + 4), Short(pc + 6), Short(pc + 8)); stage["local"] = (op & 15) == 10; Command("camera.stage_bone", stage); break;
            case 8: move["path"] = "actor"; move["actor"] = Actor(pc + 1); move["bone"] = Byte(pc + 3); move["offset"] = Place(Short(pc + 4), Short(pc + 6), Short(pc + 8)); move["frames"] = Math.Max(1, Byte(pc + 10)); Command("camera.guide", move); break;
            case 9: move["path"] = "follow"; move["frames"] = Math.Max(1, Byte(pc + 1)); Command("camera.guide", move); break;
            case 11: move["path"] = "line"; move["ease"] = 0; move["frames"] = Math.Max(1, Byte(pc + 2)); Command("camera.guide", move); break;
            // Low nibble 6 falls here and is logged as untranslated.
            default: _untranslated.Add($"{pc - _script:x4} {Convert.ToHexStringLower(_map.AsSpan(pc, _lengths[op]))}"); break;
        }
        return null;
    }

    // Opcodes that are present but have no game action of their own. They are
    // reported apart from what is not understood.
    private static readonly HashSet<int> Unpresented = [125];

    // Load and busy waits that need no command of their own.
    private static readonly HashSet<int> LoadWaits = [
        10, 12, 58, 59, 60, 117, 134, 137, 153, 157, 158, 164, 184
    ];

    /// <summary>
    /// Opcodes that end a block and go to Flow. FindLeaders records targets for the same set, plus
    /// opcode 14.
    /// </summary>
    private static readonly HashSet<int> Jumps = [64, 65, 66, 69, 71, 74, 75, 76];
}
