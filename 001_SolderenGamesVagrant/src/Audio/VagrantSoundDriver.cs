/*
 * Runs the game's own sound driver code inside an IPs1AudioSandbox and exposes it as play, stop,
 * volume, slide and query commands. Boot loads the executable, registers host routines,
 * initialises the driver, and loads the resident banks and effect data. It then starts a worker
 * thread when the output has a device. Each audio tick calls the driver's Tick routine and renders
 * a block of stereo frames. The worker pushes those frames to the output; without a device,
 * Advance renders them and drops them. The commands and the worker take turns on the sandbox
 * through _audioGate, and the first driver error is kept in Failure, after which every command
 * does nothing.
 */
using CalnoDex.Audio;

namespace Solderen.Games.Vagrant.Audio;

/// <summary>Owns the sandboxed compatibility sound driver and the host outputs it calls.</summary>
public sealed class VagrantSoundDriver : IDisposable
{
    public const int SampleRate = 44100;
    public const int TickRate = 240;
    private const long Budget = 4_000_000;
    /// <summary>
    /// Each Boot call creates a new sandbox from this factory; Dispose disposes the sandbox.
    /// </summary>
    private readonly Func<IPs1AudioSandbox> _createSandbox;
    private readonly IPcmAudioOutput _output;
    private Thread? _worker;
    /// <summary>
    /// Volatile because Dispose sets it on the caller's thread while the worker polls it.
    /// </summary>
    private volatile bool _stopping;
    /// <summary>
    /// Guards _sandbox, _music, _banks and _nextBank between the worker and the public commands;
    /// the worker holds it for one tick at a time.
    /// </summary>
    private readonly object _audioGate = new();
    private IPs1AudioSandbox? _sandbox;
    /// <summary>
    /// _tick is the position within one second (0 to TickRate - 1) and sets each tick's frame
    /// count; _oneShot is the last bit Voices chose for group 1.
    /// </summary>
    private int _tick, _oneShot;
    /// <summary>
    /// Samples of game time that Advance has not yet rendered, capped at a quarter second.
    /// </summary>
    private double _owed;
    private bool _music;
    /// <summary>
    /// Empty while the driver works; once set, DriverReady is false and every command returns
    /// early.
    /// </summary>
    private volatile string _failure = "";
    /// <summary>
    /// Maps a bank name to the sandbox address PlaySound copied it to; the key is the name only, so
    /// a different bank passed under a cached name reuses the old copy.
    /// </summary>
    private readonly Dictionary<string, long> _banks = new();
    /// <summary>
    /// Next free address in the Banks to BanksEnd region, kept a multiple of 4.
    /// </summary>
    private long _nextBank = Banks;
    private static readonly long[] HostRoutines = {
        0x8001_D9DC, 0x8001_E604, 0x8001_E684, 0x8001_E914, 0x8001_EA94, 0x8001_EC24,
        0x8001_EC54, 0x8001_F364, 0x8002_68D4, 0x8002_6914, 0x8002_6924, 0x8002_6A24, 0x8002_6AF8
    };
    /// <summary>
    /// Group indexes are clamped to this table. Entry 1 (0x7e) has bits 1 to 6 set, which are the
    /// bits Voices rotates through for group 1.
    /// </summary>
    public static readonly long[] Groups = { 0x1, 0x7e, 0x200, 0xff_000, 0xf0_00_00 };
    private const long SpuSetTransferStartAddr = 0x8001_EBC4;
    private const long InitSound = 0x8001_1DAC, BindSfxBlob = 0x8001_1DEC, StartMusic = 0x8001_1FB4;
    private const long StopMusic = 0x8001_1FDC, MusicVolume = 0x8001_28A0, LoadResidentBank = 0x8001_2BB8;
    private const long LoadResidentBankAt = 0x8001_31DC, LoadSoundFile = 0x8001_3188;
    private const long PlaySfxById = 0x8001_217C, PlaySfxBlob = 0x8001_21F0, StopSfx = 0x8001_2288;
    private const long FadeSfx = 0x8001_264C, PanSfx = 0x8001_2738, StopAllSfx = 0x8001_2B98;
    private const long ActiveMusicConfig = 0x8003_7820;
    private const long WriteSpu = 0x8001_34D0, Tick = 0x8001_9A58, SetReverb = 0x8001_2468;
    private const long SnapshotMusic = 0x8001_2004, SequenceVolume = 0x8001_3378, StartSequence = 0x8001_32C4;
    private const long StopSequenceCommand = 0x8001_3328;
    private const int SpuControl = 0xD5;
    /// <summary>
    /// Staging is reused for every bank load, so each staged bank must be loaded before the next
    /// Stage overwrites it.
    /// </summary>
    private const long SfxData = 0x8005_0478, Staging = 0x8010_0000, Sequence = 0x8016_0000;
    private const long Banks = 0x801A_0000;
    private const long BanksEnd = 0x801F_F000;
    /// <summary>
    /// PlaySequence rejects data that would reach Banks, which leaves 0x38000 (229,376) bytes.
    /// </summary>
    private const long EffectSequence = 0x8016_8000;
    public VagrantSoundDriver(Func<IPs1AudioSandbox> createSandbox, IPcmAudioOutput output)
    {
        _createSandbox = createSandbox ?? throw new ArgumentNullException(nameof(createSandbox));
        _output = output ?? throw new ArgumentNullException(nameof(output));
    }
    public string Failure => _failure;

    /// <summary>
    /// Unlike the commands, Boot lets load and driver errors escape as exceptions instead of
    /// setting Failure. Host routines and the SPU transfer hook are registered before InitSound
    /// runs, and the effects blob is bound last. The worker starts only after all of this, so no
    /// tick runs against a half-set-up driver.
    /// </summary>
    public void Boot(byte[] executable, byte[] wave0000, byte[] wave0005, byte[] wave0200, byte[] effects)
    {
        _sandbox = _createSandbox();
        if (!_sandbox.LoadExecutable(executable))
            throw new InvalidDataException("The game executable could not be loaded for its sound driver.");
        foreach (long routine in HostRoutines)
            _sandbox.AddReturn(routine, 1);
        _sandbox.AddSpuTransfer(SpuSetTransferStartAddr, WriteSpu);
        Call(InitSound);
        _sandbox.SpuWrite(SpuControl, 0xc000);
        Stage(wave0000); Call(LoadResidentBank, Staging, 1);
        Stage(wave0005); Call(LoadResidentBank, Staging, 1);
        Stage(wave0200); Call(LoadResidentBankAt, Staging, 0, 1);
        _sandbox.WriteMemory(SfxData, effects);
        Call(BindSfxBlob, SfxData);
        if (_output.HasDevice)
        { _worker = new Thread(ProduceAudio) { IsBackground = true, Name = "Vagrant audio" }; _worker.Start(); }
    }

    /// <summary>
    /// Signals the worker, waits for it to leave, and only then disposes the sandbox under the
    /// lock, so no tick can run on a disposed sandbox.
    /// </summary>
    public void Dispose()
    {
        _stopping = true;
        _worker?.Join();
        _worker = null;
        lock (_audioGate) { _sandbox?.Dispose(); _sandbox = null; }
    }
    /// <summary>
    /// Without an output device, Advance keeps the driver's timing in step with game time. It turns
    /// delta seconds into owed samples, then renders and discards whole ticks while enough samples
    /// are owed. The SampleRate / 4 = 11025 cap limits one call to about 60 ticks after a long
    /// pause.
    /// </summary>
    public void Advance(double delta)
    {
        if (Failure.Length != 0 || _output.HasDevice || !DriverReady)
            return;
        _owed = Math.Min(_owed + delta * SampleRate, SampleRate / 4);
        try
        {
            while (true)
            {
                // The count is the difference of floored running totals; at 44100 / 240 = 183.75,
                // ticks 0 to 3 give 183, 184, 184, 184, and every 240 ticks sum to exactly 44100.
                int count = (_tick + 1) * SampleRate / TickRate - _tick * SampleRate / TickRate;
                if (_owed < count)
                    return;
                RenderTick(count, false);
                _owed -= count;
            }
        }
        catch (InvalidDataException exception)
        { _failure = exception.Message; }
    }

    /// <summary>
    /// Sleeps 1 ms at a time until the output can take the next tick's frames, then renders and
    /// pushes that tick under the lock, so commands run only between ticks.
    /// </summary>
    private void ProduceAudio()
    {
        // Any exception, not just driver errors, ends the worker and is recorded in Failure.
        try
        {
            while (!_stopping)
            {
                int count = (_tick + 1) * SampleRate / TickRate - _tick * SampleRate / TickRate;
                if (!_output.CanPushFrames(count)) { Thread.Sleep(1); continue; }
                lock (_audioGate)
                {
                    // Checked again inside the lock so no tick starts after Dispose asked the
                    // worker to stop.
                    if (_stopping || !DriverReady)
                        return;
                    RenderTick(count, true);
                }
            }
        }
        catch (Exception exception)
        { _failure = "Audio production stopped: " + exception.Message; }
    }

    /// <summary>
    /// _tick advances even when the frames are discarded or rejected; a pushed buffer must hold 4
    /// bytes per frame, e.g. 736 bytes for a 184-frame tick.
    /// </summary>
    private void RenderTick(int count, bool output)
    {
        Call(Tick);
        byte[] frames = _sandbox!.Render(count);
        _tick = (_tick + 1) % TickRate;
        if (!output) return;
        if (frames.Length != count * 4)
            throw new InvalidDataException("The sound driver returned an incomplete stereo buffer.");
        if (!_output.PushFrames(frames))
            throw new InvalidDataException("The audio output rejected a prepared buffer.");
    }

    private void Stage(byte[] data) => _sandbox!.WriteMemory(Staging, data);

    /// <summary>
    /// Arguments are narrowed to int by keeping their low 32 bits, so Staging (0x8010_0000) arrives
    /// as a negative int with the same bits. A non-empty GetLastError becomes an
    /// InvalidDataException, which the commands turn into Failure.
    /// </summary>
    private int Call(long address, params long[] arguments)
    {
        var values = new int[arguments.Length];
        for (int i = 0; i < arguments.Length; i++)
            values[i] = (int)arguments[i];
        int result = _sandbox!.Call(address, values, Budget);
        string error = _sandbox.GetLastError();
        if (error.Length != 0)
            throw new InvalidDataException("The sound driver failed: " + error);
        return result;
    }
    /// <summary>
    /// False before Boot, after Dispose and after any failure.
    /// </summary>
    private bool DriverReady => _sandbox is not null && Failure.Length == 0;

    /// <summary>
    /// Replaces any current song: stops the old one, loads the new bank through Staging, writes the
    /// sequence, sets a volume clamped to 0 to 127, and starts it. _music is set only if every step
    /// succeeded.
    /// </summary>
    public void PlayMusic(byte[] sequence, byte[] bank, int volume)
    {
        lock (_audioGate)
        {
            if (!DriverReady) return;
            try
            {
                if (_music) Call(StopMusic, Sequence);
                Stage(bank); Call(LoadSoundFile, Staging, 0);
                _sandbox!.WriteMemory(Sequence, sequence);
                Call(MusicVolume, 0, 0, Math.Clamp(volume, 0, 127));
                Call(StartMusic, Sequence);
                _music = true;
            }
            catch (InvalidDataException exception)
            { _failure = exception.Message; }
        }
    }

    public void Stop()
    {
        lock (_audioGate)
        {
            if (!DriverReady || !_music) return;
            try { Call(StopMusic, Sequence); }
            catch (InvalidDataException exception)
            { _failure = exception.Message; }
            // Cleared even when StopMusic failed.
            _music = false;
        }
    }

    public void Volume(int volume)
    {
        lock (_audioGate)
        {
            if (!DriverReady || !_music) return;
            try { Call(MusicVolume, 0, 0, Math.Clamp(volume, 0, 127)); }
            catch (InvalidDataException exception)
            { _failure = exception.Message; }
        }
    }

    public bool MusicPlaying
    {
        get
        {
            lock (_audioGate)
            {
                if (!DriverReady
                    || !_music) return false;
                // Playing means the pointer at ActiveMusicConfig is non-zero and so is the word 4
                // bytes past it.
                uint config = _sandbox!.ReadWord(ActiveMusicConfig);
                return config != 0 && _sandbox.ReadWord(config + 4) != 0;
            }
        }
    }

    public int MusicBar
    {
        get
        {
            lock (_audioGate)
            {
                if (!DriverReady
                    || !_music) return -1;
                uint config = _sandbox!.ReadWord(ActiveMusicConfig);
                // Low 16 bits of the word 124 bytes past the config, sign-extended, so 0xFFFF
                // reads as -1, the same value returned when nothing plays.
                return config == 0 ? -1 : (short)(_sandbox.ReadWord(config + 124) & 0xffff);
            }
        }
    }

    public void PlaySound(string name, byte[] bank, int id, int group, int pan, int volume)
    {
        lock (_audioGate)
        {
            if (!DriverReady || !Solderen.Games.Vagrant.Runtime.FieldContent.HasSound(bank, id))
                return;
            try
            {
                // A bank is copied once per name; the sound's address is the bank address plus the
                // 32-bit entry at byte 4 + id * 4.
                if (!_banks.TryGetValue(name, out long address))
                {
                    // When the next bank would pass BanksEnd, every cached address is forgotten
                    // and allocation restarts at Banks, so Target finds nothing for banks loaded
                    // before the reset.
                    if (_nextBank + bank.Length > BanksEnd)
                    { _banks.Clear(); _nextBank = Banks; }
                    address = _nextBank;
                    // Rounds up to a multiple of 4: a 10-byte bank at Banks puts the next one at
                    // Banks + 12.
                    _nextBank = _nextBank + bank.Length + 3 & ~3L;
                    _sandbox!.WriteMemory(address, bank);
                    _banks[name] = address;
                }
                Call(PlaySfxBlob, address + BitConverter.ToInt32(bank, 4 + id * 4),
                    Voices(group), pan, Math.Clamp(volume, 0, 127));
            }
            catch (InvalidDataException exception)
            { _failure = exception.Message; }
        }
    }

    public void PlayResident(int id, int group, int pan, int volume)
    {
        lock (_audioGate)
        {
            if (!DriverReady) return;
            try
            {
                Call(PlaySfxById, id, Voices(group), pan, Math.Clamp(volume, 0, 127));
            }
            catch (InvalidDataException exception)
            { _failure = exception.Message; }
        }
    }

    /// <summary>
    /// The group index is clamped, so 9 acts as group 4.
    /// </summary>
    public void StopSounds(int group)
    {
        lock (_audioGate)
        {
            if (!DriverReady) return;
            try
            {
                Call(StopSfx, 0, Groups[Math.Clamp(group, 0, Groups.Length - 1)]);
            }
            catch (InvalidDataException exception)
            { _failure = exception.Message; }
        }
    }

    public void ReleaseEventBank()
    {
        lock (_audioGate)
        {
            if (!DriverReady) return;
            try { Call(StopSfx, -2, 0); Call(StopSfx, 0, Groups[3]); }
            catch (InvalidDataException exception)
            { _failure = exception.Message; }
        }
    }

    public void Reverb(int value)
    {
        lock (_audioGate)
        {
            if (!DriverReady) return;
            // The value is passed unclamped.
            try { Call(SetReverb, value); }
            catch (InvalidDataException exception)
            { _failure = exception.Message; }
        }
    }
    public void PlaySequence(byte[] sequence)
    {
        lock (_audioGate)
        {
            // Empty data, or data running past Banks, is ignored without error.
            if (!DriverReady || sequence.Length == 0 || EffectSequence + sequence.Length > Banks)
                return;
            try { _sandbox!.WriteMemory(EffectSequence, sequence); Call(SequenceVolume, 0, 127); Call(StartSequence, EffectSequence, 128, 1); }
            catch (InvalidDataException exception) { _failure = exception.Message; }
        }
    }
    public void StopSequence() { lock (_audioGate) { if (DriverReady) { try { Call(StopSequenceCommand); } catch (InvalidDataException exception) { _failure = exception.Message; } } } }
    public void Snapshot() { lock (_audioGate) { if (DriverReady) { try { Call(SnapshotMusic); } catch (InvalidDataException exception) { _failure = exception.Message; } } } }
    public void StopAllSounds() { lock (_audioGate) { if (DriverReady) { try { Call(StopAllSfx); } catch (InvalidDataException exception) { _failure = exception.Message; } } } }

    public void StopSound(string bankName, byte[]? bank, int id)
    {
        lock (_audioGate)
        {
            // With no bank, the id itself is passed as the target.
            if (!DriverReady || Target(bankName, bank, id) is not long address) return;
            try { Call(StopSfx, address, 0); }
            catch (InvalidDataException exception) { _failure = exception.Message; }
        }
    }
    public void SlideSound(string bankName, byte[]? bank, int id, bool pan, int value, int frames)
    {
        lock (_audioGate)
        {
            // Target reads _banks under the lock; Slide takes the lock again, which the same
            // thread may do.
            if (Target(bankName, bank, id) is long address)
                Slide(address, 0, pan, value, frames);
        }
    }
    public void SlideGroup(int group, bool pan, int value, int frames)
    {
        Slide(0, Groups[Math.Clamp(group, 0, Groups.Length - 1)], pan, value, frames);
    }
    /// <summary>
    /// Pan values clamp to 0 to 255 and fades to 0 to 127; frames keeps only its low 8 bits, so 300
    /// becomes 44.
    /// </summary>
    private void Slide(long target, long voices, bool pan, int value, int frames)
    {
        lock (_audioGate)
        {
            if (!DriverReady) return;
            try { Call(pan ? PanSfx : FadeSfx, target, voices, frames & 0xff, Math.Clamp(value, 0, pan ? 255 : 127)); }
            catch (InvalidDataException exception) { _failure = exception.Message; }
        }
    }
    /// <summary>
    /// Null when the sound check fails or the name has no cached address, e.g. a bank never played
    /// or dropped by a reset.
    /// </summary>
    private long? Target(string bankName, byte[]? bank, int id)
    {
        if (bank is null) return id;
        return Solderen.Games.Vagrant.Runtime.FieldContent.HasSound(bank, id)
            && _banks.TryGetValue(bankName, out long address)
                ? address + BitConverter.ToInt32(bank, 4 + id * 4) : null;
    }
    /// <summary>
    /// For group 1, _oneShot cycles 1 to 6, so successive calls return 2, 4, 8, 16, 32, 64, each a
    /// bit of Groups[1]; other groups return their clamped mask.
    /// </summary>
    private long Voices(int group)
    {
        if (group != 1)
            return Groups[Math.Clamp(group, 0, Groups.Length - 1)];
        _oneShot = _oneShot % 6 + 1;
        return 1L << _oneShot;
    }
}
