/*
 * Runs a game's sound driver inside a native sandbox object and turns its rendered samples into
 * Godot audio. Boot loads the executable, registers host-return routines and an SPU transfer hook,
 * calls the init routine, and stages three wave banks and an effects blob into guest memory. Each
 * tick calls the driver's tick routine and renders 183 or 184 stereo frames: with a real device a
 * background thread pushes them to a generator, otherwise _Process renders them silently against
 * elapsed time. The thread and the public methods share the sandbox under _audioGate, and any
 * guest error is kept in _failure, which turns every later call into a no-op.
 */
using Godot;
using System;
using System.IO;
using System.Threading;

namespace Solderen.Games.Vagrant.Runtime;

/// The PlayStation audio driver, executed by Solderen's own MIPS function boundary
/// and native SPU renderer. The game executable receives no Godot callback or
/// pointer: every transaction copies its bytes into guest memory.

public sealed partial class SoundDriver : Node
{
    /// <summary>
    /// SampleRate / TickRate is 183.75, so with integer division successive ticks render 183, 184,
    /// 184, 184 frames, and one full cycle of 240 ticks sums to exactly 44100.
    /// </summary>
    public const int SampleRate = 44100;
    public const int TickRate = 240;
    private const long Budget = 4_000_000;
    /// <summary>
    /// Each address is registered with add_return and the operand 1 before any guest routine runs.
    /// </summary>
    private static readonly long[] HostRoutines =
    [
        0x8001_D9DC, 0x8001_E604, 0x8001_E684, 0x8001_E914, 0x8001_EA94,
        0x8001_EC24, 0x8001_EC54, 0x8001_F364, 0x8002_68D4, 0x8002_6914,
        0x8002_6924, 0x8002_6A24, 0x8002_6AF8,
    ];
    private const long InitSound = 0x8001_1DAC, BindSfxBlob = 0x8001_1DEC,
        StartMusic = 0x8001_1FB4, StopMusic = 0x8001_1FDC, MusicVolume = 0x8001_28A0,
        LoadResidentBank = 0x8001_2BB8, LoadResidentBankAt = 0x8001_31DC;
    private const long LoadSoundFile = 0x8001_3188;
    private const long PlaySfxById = 0x8001_217C, PlaySfxBlob = 0x8001_21F0;
    private const long StopSfx = 0x8001_2288, FadeSfx = 0x8001_264C;
    private const long PanSfx = 0x8001_2738;
    private const long StopAllSfx = 0x8001_2B98, WriteSpu = 0x8001_34D0, Tick = 0x8001_9A58;
    private const long SetReverb = 0x8001_2468;
    private const long SnapshotMusic = 0x8001_2004;
    private const long SequenceVolume = 0x8001_3378, StartSequence = 0x8001_32C4,
        StopSequenceCommand = 0x8001_3328;
    private const long EffectSequence = 0x8016_8000;
    private const long SpuSetTransferStartAddr = 0x8001_EBC4;
    /// <summary>
    /// Staging is reused for every bank load, SfxData holds the effects blob for the whole session,
    /// and Sequence holds the current music sequence.
    /// </summary>
    private const long SfxData = 0x8005_0478, Staging = 0x8010_0000, Sequence = 0x8016_0000;
    /// <summary>
    /// Event banks placed by PlaySound are bump-allocated inside this range.
    /// </summary>
    private const long Banks = 0x801A_0000, BanksEnd = 0x801F_F000;
    private const int SpuControl = 0xD5;
    private const long MusicChannels = 0x8003_3690, ActiveMusicConfig = 0x8003_7820;
    /// <summary>
    /// Voice masks per group: index 0 is bit 0, index 1 bits 1 to 6, index 2 bit 9, index 3 bits 12
    /// to 19, index 4 bits 20 to 23.
    /// </summary>
    public static readonly long[] Groups = [1, 0x3f << 1, 1 << 9, 0xff << 12, 0xf << 20];
    private static readonly StringName AddReturnMethod = "add_return";
    private static readonly StringName AddSpuTransferMethod = "add_spu_transfer";
    private static readonly StringName CallMethod = "call";
    private static readonly StringName GetLastErrorMethod = "get_last_error";
    private static readonly StringName LoadExecutableMethod = "load_executable";
    private static readonly StringName ReadWordMethod = "read_word";
    private static readonly StringName RenderMethod = "render";
    private static readonly StringName SpuWriteMethod = "spu_write";
    private static readonly StringName WriteMemoryMethod = "write_memory";

    /// <summary>
    /// Serializes every sandbox call between the worker thread and main-thread callers, including
    /// disposal in _ExitTree.
    /// </summary>
    private readonly object _audioGate = new();
    private Thread? _worker;
    private volatile bool _stopping;
    /// <summary>
    /// Written by whichever thread hits an error and read by the other, hence volatile.
    /// </summary>
    private volatile string _failure = "";
    private bool _device, _reportedFailure;
    /// <summary>
    /// One buffer per tick length so PushBuffer always receives exactly the frames the tick
    /// rendered.
    /// </summary>
    private readonly Vector2[] _shortFrames = new Vector2[183], _longFrames = new Vector2[184];
    public string Failure => _failure;
    private GodotObject? _sandbox;
    private AudioStreamPlayer? _player;
    private AudioStreamGeneratorPlayback? _playback;
    /// <summary>
    /// _tick is the position in the 240-tick cycle; _oneShot is the last single voice bit handed
    /// out for group 1.
    /// </summary>
    private int _tick, _oneShot;
    /// <summary>
    /// Frames owed to silent rendering, capped at a quarter second (11025) so a long stall does not
    /// trigger a huge catch-up burst.
    /// </summary>
    private double _owed;
    private bool _music;
    /// <summary>
    /// Maps a bank name to the guest address its bytes were written to; _nextBank is the next free
    /// 4-byte-aligned address.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, long> _banks = new();
    private long _nextBank = Banks;

    /// <summary>
    /// _device is set in _Ready, so the worker thread only starts when Boot runs after _Ready; the
    /// return and transfer hooks are registered before the first Call.
    /// </summary>
    public void Boot(byte[] executable, byte[] wave0000, byte[] wave0005, byte[] wave0200, byte[] effects)
    {
        if (!ClassDB.ClassExists("NativePs1AudioSandbox"))
            throw new InvalidDataException("The shared engine's audio sandbox is unavailable.");
        _sandbox = ClassDB.Instantiate("NativePs1AudioSandbox").AsGodotObject();
        if (!_sandbox.Call(LoadExecutableMethod, executable).AsBool())
            throw new InvalidDataException("The game executable could not be loaded for its sound driver.");
        foreach (var routine in HostRoutines)
            _sandbox.Call(AddReturnMethod, routine, 1);
        _sandbox.Call(AddSpuTransferMethod, SpuSetTransferStartAddr, WriteSpu, 0);
        Call(InitSound);
        _sandbox.Call(SpuWriteMethod, SpuControl, 0xc000);
        // All three banks pass through the same Staging address, so each load routine must consume
        // it within its Call before the next Stage overwrites it.
        Stage(wave0000); Call(LoadResidentBank, Staging, 1);
        Stage(wave0005); Call(LoadResidentBank, Staging, 1);
        Stage(wave0200); Call(LoadResidentBankAt, Staging, 0, 1);
        _sandbox.Call(WriteMemoryMethod, SfxData, effects);
        Call(BindSfxBlob, SfxData);
        if (_device)
        {
            _worker = new Thread(ProduceAudio) { IsBackground = true, Name = "Vagrant audio" };
            _worker.Start();
        }
    }

    public override void _Ready()
    {
        // 0.15 seconds at 44100 Hz is about 6615 frames of buffered output.
        var generation = new AudioStreamGenerator
        { MixRate = SampleRate, BufferLength = 0.15f };
        _player = new AudioStreamPlayer { Name = "Output", Stream = generation, Bus = "Master" };
        AddChild(_player);
        _player.Play();
        _playback = _player.GetStreamPlayback() as AudioStreamGeneratorPlayback;
        // Without a playback object or on the Dummy driver no thread runs, and _Process drives
        // ticks without output so guest state still advances.
        _device = _playback is not null && AudioServer.GetDriverName() != "Dummy";
    }

    public override void _ExitTree()
    {
        // The flag is raised before Join so the worker loop exits; disposal then happens under the
        // lock so no render is in progress.
        _stopping = true;
        _worker?.Join();
        _worker = null;
        lock (_audioGate)
        {
            _sandbox?.Dispose();
            _sandbox = null;
        }
    }

    public override void _Process(double delta)
    {
        if (Failure.Length != 0)
        {
            if (!_reportedFailure)
            {
                GD.PrintErr($"Sound driver stopped: {Failure}");
                _reportedFailure = true;
            }
            return;
        }
        // With a device the worker thread owns ticking, so this path does nothing.
        if (_device || !DriverReady) return;
        // Example: starting at tick 0 with 705.6 frames owed, the loop renders 183, 184 and 184
        // frames, then stops with 154.6 left, which is below the next 184 and carries over to the
        // next frame.
        _owed = Math.Min(_owed + delta * SampleRate, SampleRate / 4.0);
        try
        {
            while (true)
            {
                var count = (_tick + 1) * SampleRate / TickRate - _tick * SampleRate / TickRate;
                if (_owed < count)
                    break;
                RenderTick(count, output: false);
                _owed -= count;
            }
        }
        catch (InvalidDataException healthy) { _failure = healthy.Message; }
    }

    private void ProduceAudio()
    {
        try
        {
            while (!_stopping)
            {
                var count = (_tick + 1) * SampleRate / TickRate - _tick * SampleRate / TickRate;
                // Waiting happens outside the lock, so main-thread calls are not blocked while the
                // generator is full.
                if (!_playback!.CanPushBuffer(count))
                { Thread.Sleep(1); continue; }
                lock (_audioGate)
                {
                    // Rechecked under the lock because _ExitTree or a failure may have occurred
                    // while waiting; returning ends the thread.
                    if (_stopping || !DriverReady) return;
                    RenderTick(count, output: true);
                }
            }
        }
        catch (Exception error) { _failure = $"Audio production stopped: {error.Message}"; }
    }

    private void RenderTick(int count, bool output)
    {
        // The tick routine must advance the driver before each render, or the same state would be
        // rendered again.
        Call(Tick);
        var pcm = _sandbox!.Call(RenderMethod, count).AsByteArray();
        // Advanced even when output is discarded, so silent and device modes follow the same
        // 183/184 pattern.
        _tick = (_tick + 1) % TickRate;
        if (!output) return;
        var frames = count == _shortFrames.Length ? _shortFrames : _longFrames;
        // Each frame is four bytes, a signed 16-bit left sample then right; dividing by 32768 maps
        // -32768 to -1.0.
        for (var index = 0; index < count; index++)
            frames[index] = new Vector2(BitConverter.ToInt16(pcm, index * 4) / 32768f,
                BitConverter.ToInt16(pcm, index * 4 + 2) / 32768f);
        if (!_playback!.PushBuffer(frames))
            throw new InvalidDataException("The audio output rejected a prepared buffer.");
    }

    private void Stage(byte[] data) => _sandbox!.Call(WriteMemoryMethod, Staging, data);

    /// <summary>
    /// Operands are cast to int, keeping the low 32 bits, so an address such as 0x8010_0000 arrives
    /// as a negative int with the same bit pattern.
    /// </summary>
    private int Call(long address, params long[] arguments)
    {
        var operands = new int[arguments.Length];
        for (var index = 0; index < arguments.Length; index++)
            operands[index] = (int)arguments[index];
        var result = _sandbox!.Call(CallMethod, address, operands, Budget).AsInt32();
        // Any non-empty error after a call becomes InvalidDataException, which each public method
        // catches and stores in _failure.
        var failure = _sandbox.Call(GetLastErrorMethod).AsString();
        if (failure.Length != 0)
            throw new InvalidDataException($"The sound driver failed: {failure}");
        return result;
    }

    /// <summary>
    /// False before Boot, after _ExitTree and after any recorded failure.
    /// </summary>
    private bool DriverReady => _sandbox is not null && Failure.Length == 0;

    public void PlayMusic(byte[] sequence, byte[] bank, int volume)
    {
        lock (_audioGate)
        {
            if (!DriverReady) return;
            try
            {
                // The previous music is stopped before its sequence memory is overwritten.
                if (_music) Call(StopMusic, Sequence);
                Stage(bank); Call(LoadSoundFile, Staging, 0);
                _sandbox!.Call(WriteMemoryMethod, Sequence, sequence);
                // Volume is clamped to 0..127, so 200 becomes 127.
                Call(MusicVolume, 0, 0, Math.Clamp(volume, 0, 127));
                Call(StartMusic, Sequence);
                _music = true;
            }
            catch (InvalidDataException error) { _failure = error.Message; }
        }
    }

    public void Stop()
    {
        lock (_audioGate)
        {
            if (!DriverReady || !_music) return;
            try { Call(StopMusic, Sequence); }
            catch (InvalidDataException error) { _failure = error.Message; }
            // Cleared even if the stop call failed.
            _music = false;
        }
    }

    public void Volume(int volume)
    {
        lock (_audioGate)
        {
            if (!DriverReady || !_music) return;
            try { Call(MusicVolume, 0, 0, Math.Clamp(volume, 0, 127)); }
            catch (InvalidDataException error) { _failure = error.Message; }
        }
    }
    public bool MusicPlaying
    {
        get
        {
            lock (_audioGate)
            {
                if (!DriverReady || !_music) return false;
                // The cast keeps the pointer as an unsigned 32-bit guest address; a zero pointer
                // means no active config.
                var config = (uint)_sandbox!.Call(ReadWordMethod, ActiveMusicConfig).AsInt64();
                return config != 0 && _sandbox.Call(ReadWordMethod, config + 4).AsInt64() != 0;
            }
        }
    }
    public int MusicBar
    {
        get
        {
            lock (_audioGate)
            {
                if (!DriverReady || !_music) return -1;
                var config = (uint)_sandbox!.Call(ReadWordMethod, ActiveMusicConfig).AsInt64();
                // Only the low 16 bits of the word at +124 are kept and read as signed, so 0xFFFF
                // yields -1; -1 is also returned when nothing is active.
                return config == 0 ? -1
                    : (short)(ushort)_sandbox.Call(ReadWordMethod, config + 124).AsInt64();
            }
        }
    }

    /// <summary>
    /// The bank begins with an int32 count followed by int32 offsets at 4 + id * 4; a sound exists
    /// if its offset is positive and four bytes fit after it. A 10-byte bank with count 2 rejects
    /// id 1 because 12 exceeds 10.
    /// </summary>
    public static bool HasSound(byte[] bank, int id)
    {
        if (bank.Length < 4) return false;
        var count = BitConverter.ToInt32(bank, 0);
        if (id < 0 || id >= count || 8 + id * 4 > bank.Length) return false;
        var offset = BitConverter.ToInt32(bank, 4 + id * 4);
        return offset > 0 && offset + 4 <= bank.Length;
    }

    public void PlaySound(string name, byte[] bank, int id, int group, int pan, int volume)
    {
        lock (_audioGate)
        {
            if (!DriverReady || !HasSound(bank, id)) return;
            try
            {
                if (!_banks.TryGetValue(name, out var target))
                {
                    // When a bank would pass BanksEnd, every mapping is forgotten and placement
                    // restarts at Banks, so later banks overwrite earlier ones. A name already
                    // mapped is not rewritten.
                    if (_nextBank + bank.Length > BanksEnd) { _banks.Clear(); _nextBank = Banks; }
                    target = _nextBank;
                    // Rounds up to 4 bytes: a 0x1235-byte bank at 0x801A_0000 moves the next slot
                    // to 0x801A_1238.
                    _nextBank = (_nextBank + bank.Length + 3) & ~3;
                    _sandbox!.Call(WriteMemoryMethod, target, bank);
                    _banks[name] = target;
                }
                // The sound's guest address is the bank's base plus its table offset.
                Call(PlaySfxBlob, target + BitConverter.ToInt32(bank, 4 + id * 4), Voices(group),
                    pan, Math.Clamp(volume, 0, 127));
            }
            catch (InvalidDataException error) { _failure = error.Message; }
        }
    }

    public void PlayResident(int id, int group, int pan, int volume)
    {
        lock (_audioGate)
        {
            if (!DriverReady) return;
            // The id goes to the driver unchanged, with no bank lookup.
            try { Call(PlaySfxById, id, Voices(group), pan, Math.Clamp(volume, 0, 127)); }
            catch (InvalidDataException error) { _failure = error.Message; }
        }
    }
    public void StopSounds(int group)
    {
        lock (_audioGate)
        {
            if (!DriverReady) return;
            // The group is clamped into the table, so -3 uses index 0 and 9 uses index 4.
            try { Call(StopSfx, 0, Groups[Math.Clamp(group, 0, Groups.Length - 1)]); }
            catch (InvalidDataException error) { _failure = error.Message; }
        }
    }

    public void ReleaseEventBank()
    {
        lock (_audioGate)
        {
            if (!DriverReady) return;
            try
            {
                // The stop routine is called twice: first with target -2 and no voices, then with
                // group 3's voice mask.
                Call(StopSfx, -2, 0);
                Call(StopSfx, 0, Groups[3]);
            }
            catch (InvalidDataException error) { _failure = error.Message; }
        }
    }
    public void Reverb(int value)
    {
        lock (_audioGate)
        {
            if (!DriverReady) return;
            try { Call(SetReverb, value); }
            catch (InvalidDataException error) { _failure = error.Message; }
        }
    }

    public void PlaySequence(byte[] sequence)
    {
        lock (_audioGate)
        {
            // The sequence must fit between EffectSequence and Banks, which leaves 0x38000 bytes.
            if (!DriverReady || sequence.Length == 0 || EffectSequence + sequence.Length > Banks) return;
            try
            {
                _sandbox!.Call(WriteMemoryMethod, EffectSequence, sequence);
                Call(SequenceVolume, 0, 127);
                Call(StartSequence, EffectSequence, 128, 1);
            }
            catch (InvalidDataException error) { _failure = error.Message; }
        }
    }

    public void StopSequence()
    {
        lock (_audioGate)
        {
            if (!DriverReady) return;
            try { Call(StopSequenceCommand); }
            catch (InvalidDataException error) { _failure = error.Message; }
        }
    }
    public void Snapshot()
    {
        lock (_audioGate)
        {
            if (!DriverReady) return;
            try { Call(SnapshotMusic); }
            catch (InvalidDataException error) { _failure = error.Message; }
        }
    }
    public void StopAllSounds()
    {
        lock (_audioGate)
        {
            if (!DriverReady) return;
            try { Call(StopAllSfx); }
            catch (InvalidDataException error) { _failure = error.Message; }
        }
    }
    public void StopSound(string bankName, byte[] bank, int id)
    {
        lock (_audioGate)
        {
            // Skipped when the sound is absent or its bank was never placed by PlaySound.
            if (!DriverReady || Target(bankName, bank, id) is not {} target) return;
            try { Call(StopSfx, target, 0); }
            catch (InvalidDataException error) { _failure = error.Message; }
        }
    }
    public void SlideSound(string bankName, byte[] bank, int id, bool pan, int value, int frames)
    {
        lock (_audioGate)
        {
            // Slide takes the same lock again, which a Monitor allows on the owning thread.
            if (Target(bankName, bank, id) is not {} target) return;
            Slide(target, 0, pan, value, frames);
        }
    }
    public void SlideGroup(int group, bool pan, int value, int frames) =>
        Slide(0, Groups[Math.Clamp(group, 0, Groups.Length - 1)], pan, value, frames);

    private void Slide(long target, long voices, bool pan, int value, int frames)
    {
        lock (_audioGate)
        {
            if (!DriverReady) return;
            try
            {
                // Frames are masked to 0..255 (300 becomes 44), and the value is clamped to 255
                // for pan or 127 for fade.
                Call(pan ? PanSfx : FadeSfx, target, voices, frames & 255,
                    Math.Clamp(value, 0, pan ? 255 : 127));
            }
            catch (InvalidDataException error) { _failure = error.Message; }
        }
    }
    /// <summary>
    /// With no bank the id itself is returned as the target; otherwise the target is the placed
    /// bank's address plus the sound's offset, or null.
    /// </summary>
    private long? Target(string bankName, byte[]? bank, int id)
    {
        if (bank is null) return id;
        return HasSound(bank, id) && _banks.TryGetValue(bankName, out var bankAddress)
            ? bankAddress + BitConverter.ToInt32(bank, 4 + id * 4) : null;
    }

    private long Voices(int group)
    {
        if (group != 1) return Groups[Math.Clamp(group, 0, Groups.Length - 1)];
        // Cycles 1 to 6 (6 % 6 + 1 gives 1), so group 1 sounds rotate through single bits 1 to 6,
        // the same bits as Groups[1].
        _oneShot = _oneShot % 6 + 1;
        return 1L << _oneShot;
    }
}
