/*
 * Drives a Godot node's audio on a presentation tick clock. It runs one music player on its own
 * bus, which carries a pitch-shift effect, and eight sound channels, each with its own bus and
 * panner. Callers start, fade, pan and stop sounds and music, then call AdvancePresentation once
 * per tick to step fades, tempo and transposition and to retire non-looping sounds whose computed
 * end tick has arrived. WaitForSounds lets a receipt wait on a set of channels: each wait takes a
 * pooled slot linked into every channel it watches, and is reported through CommandCompleted once
 * all its channels end, or as interrupted when a sound is cut off or the wait is cancelled. _Ready
 * must run first, since it creates the buses and players.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using CalnoDex.Flow;

namespace CalnoDex.Audio;

public partial class AudioDirector : Node {
	/// <summary>
	/// Raised once per retired wait with its receipt and whether it was interrupted; handlers may
	/// call back into this node, because nested notifications are folded into the drain already
	/// running.
	/// </summary>
	public event Action<PresentationReceipt, bool>? CommandCompleted;
	/// <summary>
	/// One slot index per channel, used as a wait's previous and next links in that channel's list;
	/// -1 marks a list end.
	/// </summary>
	[InlineArray(8)] struct WaitLinks { private int _first; }
	/// <summary>
	/// End is -2 while the slot is free, -1 while a looping sound plays, and otherwise the
	/// presentation tick at which the sound is retired; FirstWait and LastWait are the head and
	/// tail of the waits linked to this channel.
	/// </summary>
	private sealed class SoundChannel {
		public AudioStreamPlayer Player = default!; public AudioEffectPanner Pan = default!;
		/// <summary>
		/// Started holds a serial from _soundSerial, so the lowest value marks the slot that has
		/// held its sound longest.
		/// </summary>
		public long Started; public GainTransition Gain;
		public string Bus = ""; public long End = -2; public float SpatialGain = 1f;
		public int FirstWait = -1, LastWait = -1;
	}
	/// <summary>
	/// Pending has one bit per channel still awaited, Order fixes the wait's place in completion
	/// delivery, and FreeNext chains free slots.
	/// </summary>
	struct SoundWait {
		public PresentationReceipt Receipt;
		public byte Pending; public int FreeNext; public long Order;
		public WaitLinks Previous, Next;
	}
	private readonly SoundChannel[] _channels = new SoundChannel[8];
	/// <summary>
	/// Maps each registered receipt to its slot, so a receipt can wait only once at a time and
	/// Cancel finds it directly.
	/// </summary>
	private readonly Dictionary<PresentationReceipt,int> _waitAddresses = new();
	private SoundWait[] _waits = Array.Empty<SoundWait>(); private int _freeWait = -1;
	/// <summary>
	/// Completions are ordered by wait serial, so within one drain they are delivered in the order
	/// their waits were registered.
	/// </summary>
	private readonly PriorityQueue<(PresentationReceipt,bool),long> _completed = new();
	private bool _notifying;
	private AudioStreamPlayer _music = default!;
	private string _musicKey = ""; private string _musicBus = "";
	private readonly AudioEffectPitchShift _musicPitch = new();
	private float _musicSemitones;
	public float MusicTranspose => _musicSemitones;
	public float MusicPitchShift => _musicPitch.PitchScale;
	/// <summary>
	/// A default GainTransition is inactive, which is how a transition is cleared.
	/// </summary>
	private GainTransition _musicGain, _tempo, _transpose;
	private double _presentationHz = 60;
	private long _tick, _soundSerial, _waitSerial;
	public long SoundSerial => _soundSerial;
	private AudioStream? _suspendedStream;
	private string _suspendedKey = "";
	private float _suspendedPosition, _suspendedTempo = 1, _suspendedSemitones;
	private bool _suspended;
	/// <summary>
	/// Channel objects exist from construction, but their players, panners and buses are created
	/// only in _Ready.
	/// </summary>
	public AudioDirector() { for (int i=0;i<8;i++) _channels[i]=new SoundChannel(); ReserveWaits(128); }
	public double PresentationHz {
		get => _presentationHz;
		set {
			if (!double.IsFinite(value) || value <= 0) throw new ArgumentOutOfRangeException(nameof(value));
			double ratio = value / _presentationHz;
			foreach (var channel in _channels) {
				// Remaining ticks scale with the rate: going from 60 to 120 Hz turns a sound
				// ending 30 ticks from now into one ending 60 ticks from now, and never less than
				// one tick ahead; free and looping channels are untouched.
				if (channel.End >= 0) channel.End = _tick + Math.Max(1, checked((long)Math.Ceiling((channel.End - _tick)*ratio)));
				channel.Gain.Reclock(_tick, ratio);
			}
			_musicGain.Reclock(_tick, ratio); _tempo.Reclock(_tick, ratio); _transpose.Reclock(_tick, ratio);
			_presentationHz = value;
		}
	}
	/// Scene setup capacity only: the engine lock forbids changing this active FIFO.
	public void ReserveWaits(int capacity) {
		// Capacity bounds both registered waits and queued completions.
		if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
		// Refuses while any wait is linked, any completion is undelivered or handlers are running,
		// since channels hold slot indexes into the array being replaced.
		if (_waitAddresses.Count != 0 || _completed.Count != 0 || _notifying)
			throw new InvalidOperationException("Cannot replace active sound wait storage.");
		_waits = new SoundWait[capacity]; _completed.Clear(); _completed.EnsureCapacity(capacity); _waitAddresses.EnsureCapacity(capacity);
		// The free list is rebuilt as 0, 1, … capacity-1, then -1.
		for (int i=0;i<capacity;i++) _waits[i].FreeNext = i + 1 < capacity ? i + 1 : -1;
		_freeWait = 0;
	}
	public override void _Ready() {
		// Bus names carry the instance id so that several directors can share the AudioServer
		// without name clashes.
		_musicBus = "solderen_music_" + GetInstanceId();
		AudioServer.AddBus(); int mi = AudioServer.BusCount - 1;
		AudioServer.SetBusName(mi, _musicBus); AudioServer.SetBusSend(mi, "Master");
		// Disabled at exactly 1.0; enabling it preserves pitch during tempo changes.
		AudioServer.AddBusEffect(mi, _musicPitch, -1);
		// The pitch shift is the only effect on this bus, so it sits at index 0, which every later
		// enable call uses.
		AudioServer.SetBusEffectEnabled(mi, 0, false);
		_music = new AudioStreamPlayer { Bus = _musicBus }; AddChild(_music);
		for (int i=0;i<8;i++) {
			var ch = _channels[i]; ch.Bus = "solderen_audio_" + GetInstanceId() + "_" + i;
			AudioServer.AddBus(); int index = AudioServer.BusCount - 1;
			AudioServer.SetBusName(index, ch.Bus); AudioServer.SetBusSend(index, "Master");
			ch.Pan = new AudioEffectPanner(); AudioServer.AddBusEffect(index, ch.Pan, -1);
			ch.Player = new AudioStreamPlayer { Bus = ch.Bus }; AddChild(ch.Player);
		}
	}
	public override void _ExitTree() {
		// Pending waits and queued completions are dropped without notifying handlers.
		_waitAddresses.Clear(); _completed.Clear();
		if (_music != null) { _music.Stop(); _music.Stream = null; }
		foreach (var ch in _channels) {
			if (ch.Player != null) { ch.Player.Stop(); ch.Player.Stream = null; }
			ch.End = -2; ch.FirstWait = ch.LastWait = -1;
			// GetBusIndex gives -1 for an unknown name and 0 is Master, so only a bus this node
			// added is removed.
			int index = AudioServer.GetBusIndex(ch.Bus); if (index > 0) AudioServer.RemoveBus(index);
		}
		int mi = AudioServer.GetBusIndex(_musicBus); if (mi > 0) AudioServer.RemoveBus(mi);
	}

	public Error PlayMusic(AudioStream stream, string key = "", float volume = 1) {
		if (stream == null) return Error.FileMissingDependencies;
		if (!float.IsFinite(volume)) return Error.InvalidParameter;
		// Asking again for the same non-empty key while it is playing neither restarts the music nor
		// changes its volume; an empty key names no track, so it always starts the given stream.
		if (key == "" || key != _musicKey || !_music.Playing) {
			_transpose = _tempo = new(); _musicSemitones = 0; _musicGain = new();
			// A new piece replaces both tempo and transposition in its established state.
			_music.PitchScale = _musicPitch.PitchScale = 1;
			AudioServer.SetBusEffectEnabled(AudioServer.GetBusIndex(_music.Bus),0,false);
			_musicKey = key;
			_music.Stream = stream; _music.VolumeLinear = Math.Clamp(volume, 0, 1);
			_music.Play();
		}
		return Error.Ok;
	}
	/// <summary>
	/// Clears the key and every music transition but leaves PitchScale and the pitch effect as they
	/// are.
	/// </summary>
	public void StopMusic() { _music.Stop(); _music.Stream = null; _musicKey = ""; _musicGain = _transpose = _tempo = new(); }
	public string MusicKey => _music.Playing ? _musicKey : "";
	public bool MusicSuspended => _suspended;

	/// Suspends only the current music. Nested modals share this one placeholder.
	public void SuspendMusic() {
		// With nothing playing, the placeholder records no stream, and ResumeMusic then only
		// clears the suspended state.
		bool playing = _music.Playing && _music.Stream != null;
		_suspendedStream = playing ? _music.Stream : null; _suspendedKey = playing ? _musicKey : "";
		_suspendedPosition = playing ? _music.GetPlaybackPosition() : 0;
		_suspendedTempo = playing ? _music.PitchScale : 1; _suspendedSemitones = playing ? _musicSemitones : 0;
		_suspended = true; StopMusic();
	}
	/// Restores a closed modal's interruption and fades it immediately.
	public Error ResumeMusic(float volume = 1, int ticks = 1) {
		if (!_suspended) return Error.DoesNotExist;
		if (!float.IsFinite(volume) || ticks < 0) return Error.InvalidParameter;
		var stream = _suspendedStream; var key = _suspendedKey;
		float position = _suspendedPosition, tempo = _suspendedTempo, semitones = _suspendedSemitones;
		// The placeholder is copied before DiscardSuspendedMusic clears it; StopMusic drops any
		// music started in the meantime, along with its transitions.
		DiscardSuspendedMusic(); StopMusic();
		if (stream == null) return Error.Ok;
		_musicKey = key; _music.Stream = stream; _music.VolumeLinear = 0;
		_music.PitchScale = tempo; _musicSemitones = semitones;
		// The effect undoes the speed's pitch change and applies the transposition: 12 semitones
		// at tempo 2 gives 2 / 2 = 1, so the effect stays off.
		float shift = MathF.Pow(2, semitones / 12) / tempo;
		_musicPitch.PitchScale = shift;
		AudioServer.SetBusEffectEnabled(AudioServer.GetBusIndex(_music.Bus),0,!Mathf.IsEqualApprox(shift,1));
		// Playback restarts at the saved position from silence, then fades up to volume over at
		// least one tick.
		_music.Play(position);
		return FadeMusic(volume, ticks);
	}
	/// Internal continuing scenes discard their suspended placeholder here.
	public void DiscardSuspendedMusic() {
		_suspended = false; _suspendedStream = null; _suspendedKey = "";
		_suspendedPosition = 0; _suspendedTempo = 1; _suspendedSemitones = 0;
	}
	public Error SetMusicTranspose(float semitones, int ticks = 1) {
		if (!float.IsFinite(semitones) || Math.Abs(semitones) > 48 || ticks < 0) return Error.InvalidParameter;
		// Transposes from the current semitone value; the effect is enabled now, and
		// AdvancePresentation disables it once both transitions end at a net shift of 1.
		_transpose = new(_musicSemitones, semitones, _tick, Math.Max(1, ticks));
		AudioServer.SetBusEffectEnabled(AudioServer.GetBusIndex(_music.Bus),0,true);
		return Error.Ok;
	}
	public Error SetMusicTempo(float scale, int ticks = 1) {
		if (!float.IsFinite(scale) || scale < .0625f || scale > 16 || ticks < 0) return Error.InvalidParameter;
		// Speed stays between 1/16 and 16 times, and the transition starts from the player's
		// current PitchScale.
		_tempo = new(_music.PitchScale, scale, _tick, Math.Max(1, ticks));
		AudioServer.SetBusEffectEnabled(AudioServer.GetBusIndex(_music.Bus),0,true);
		return Error.Ok;
	}
	public Error FadeMusic(float volume, int ticks = 1) {
		if (!float.IsFinite(volume) || ticks < 0) return Error.InvalidParameter;
		// Fades from the current volume; ticks of 0 still take one tick, because the target is
		// first sampled on the next AdvancePresentation.
		_musicGain = new(_music.VolumeLinear, Math.Clamp(volume, 0, 1), _tick, Math.Max(1, ticks));
		return Error.Ok;
	}
	public Error PlaySound(AudioStream stream, int channel = -1, ReadOnlySpan<int> pool = default,
			float volume = 1, float pan = 0, bool loop = false, Vector3? position = null,
			Vector3? listener = null, Vector3? right = null, float radius = 12) {
		if (stream == null) return Error.FileMissingDependencies;
		if (channel < -1 || channel > 7 || !float.IsFinite(volume) || !float.IsFinite(pan))
			return Error.InvalidParameter;
		float spatialGain = 1;
		if (position is Vector3 source) {
			if (!source.IsFinite() || listener is not Vector3 hearer || !hearer.IsFinite()
					|| right is not Vector3 ear || !ear.IsFinite() || !float.IsFinite(radius) || radius <= 0)
				return Error.InvalidParameter;
			// Distance and pan use only the horizontal plane. Gain is the square of the linear
			// falloff: 6 units away with radius 12 gives falloff 0.5 and gain 0.25, and 6 units
			// along the listener's right adds 0.5 to pan.
			Vector3 offset = source - hearer; offset.Y = 0;
			float falloff = Math.Clamp(1 - offset.Length() / radius, 0, 1);
			spatialGain = falloff * falloff; volume = Math.Clamp(volume, 0, 1) * spatialGain;
			ear.Y = 0; pan = Math.Clamp(pan + offset.Dot(ear.Normalized()) / radius, -1, 1);
		}
		if (channel == -1) {
			// Pool entries must be channel indexes 0 to 7; an empty pool means all eight channels.
			foreach (int option in pool) if ((uint)option >= 8) return Error.InvalidParameter;
			// Poll a full candidate set rather than reserving the first one. Sound is free
			// on both the gameplay and presentation clocks once its player stops.
			bool free = false; long oldest = long.MaxValue; int count = pool.IsEmpty ? 8 : pool.Length;
			for (int i = 0; i < count; i++) {
				int option = pool.IsEmpty ? i : pool[i]; var candidate = _channels[option];
				// The first free channel in pool order wins; failing that, the channel with the
				// lowest Started serial is taken.
				if (candidate.End == -2) { if (!free) channel = option; free = true; }
				else if (!free && candidate.Started < oldest) { channel = option; oldest = candidate.Started; }
			}
		}
		var ch = _channels[channel];
		// Waits on a sound that is cut off by the new one are reported as interrupted.
		while (ch.FirstWait >= 0) RetireWait(ch.FirstWait, true);
		ch.Player.Stop(); ch.Player.Stream = stream;
		ch.Player.VolumeLinear = Math.Clamp(volume, 0, 1); ch.Pan.Pan = Math.Clamp(pan, -1, 1);
		ch.Player.Play();
		// Keep envelopes across a reused slot disjoint even with both deterministic clocks off.
		ch.Started = ++_soundSerial; ch.SpatialGain = spatialGain; ch.Gain = new();
		// A finished PCM player is not distinguishable from one never heard, and slot reuse is
		// gameplay state. Retire exact non-looping sounds from the presentation boundary.
		ch.End = loop ? -1 : checked(_tick + Math.Max(1, (long)Math.Ceiling(stream.GetLength()*PresentationHz-1e-6)));
		// Delivers the interruptions queued above.
		NotifyCompleted();
		return Error.Ok;
	}
	public Error StopSound(int channel) {
		if ((uint)channel >= 8) return Error.InvalidParameter;
		var src = _channels[channel]; src.Player.Stop(); src.Player.Stream = null;
		// Stopping counts as finishing: each wait loses this channel and completes uninterrupted
		// once no other channel is pending.
		src.End = -2; src.Gain = new(); ReleaseChannel(channel); NotifyCompleted(); return Error.Ok;
	}
	public Error StopSound(AudioStream stream) {
		if (!GodotObject.IsInstanceValid(stream)) return Error.InvalidParameter;
		for (int i = 0; i < _channels.Length; i++)
			if (_channels[i].End != -2 && _channels[i].Player.Stream == stream) StopSound(i);
		return Error.Ok;
	}
	public Error PanSound(int channel, float pan) {
		if ((uint)channel >= 8 || !float.IsFinite(pan)) return Error.InvalidParameter;
		_channels[channel].Pan.Pan = Math.Clamp(pan, -1, 1); return Error.Ok;
	}
	public Error FadeSound(int channel, float volume, int ticks = 1) {
		if ((uint)channel >= 8 || !float.IsFinite(volume) || ticks < 0) return Error.InvalidParameter;
		var ch = _channels[channel];
		// The target is scaled by the sound's spatial gain: fading to 1 a sound placed at gain
		// 0.25 ends at 0.25.
		ch.Gain = new(ch.Player.VolumeLinear, Math.Clamp(volume,0,1)*ch.SpatialGain, _tick, Math.Max(1,ticks));
		return Error.Ok;
	}
	public Error FadeSound(AudioStream stream, float volume, int ticks = 1) {
		if (!GodotObject.IsInstanceValid(stream) || !float.IsFinite(volume) || ticks < 0) return Error.InvalidParameter;
		for (int i = 0; i < _channels.Length; i++)
			if (_channels[i].End != -2 && _channels[i].Player.Stream == stream) FadeSound(i, volume, ticks);
		return Error.Ok;
	}
	public Error WaitForSounds(in PresentationReceipt receipt, byte channels) {
		// A receipt must be marked Awaited and must not already be waiting.
		if (!receipt.Awaited || _waitAddresses.ContainsKey(receipt)) return Error.InvalidParameter;
		byte candidates = 0;
		// Only channels still sounding count, looping ones included.
		for (int i=0; i<8; i++) if ((channels & (1 << i)) != 0 && _channels[i].End != -2) candidates |= (byte)(1 << i);
		// A shared all-receiver request can come from a scene without this channel group.
		long order = checked(++_waitSerial);
		if (candidates == 0) { QueueCompletion(in receipt, false, order); NotifyCompleted(); return Error.Ok; }
		// With no free slot the request fails and nothing is registered.
		if (_freeWait < 0) return Error.OutOfMemory;
		int slot = _freeWait; ref var wait = ref _waits[slot]; _freeWait = wait.FreeNext;
		wait.Receipt = receipt; wait.Pending = candidates; wait.Order = order; _waitAddresses.Add(receipt, slot);
		// The wait is appended at the tail of every watched channel's list, so each list stays in
		// registration order.
		for (int i=0;i<8;i++) if ((candidates & (1 << i)) != 0) {
			int before = _channels[i].LastWait;
			wait.Previous[i] = before; wait.Next[i] = -1;
			if (before >= 0) _waits[before].Next[i] = slot; else _channels[i].FirstWait = slot;
			_channels[i].LastWait = slot;
		}
		return Error.Ok;
	}
	public bool Cancel(in PresentationReceipt receipt) {
		if (!_waitAddresses.TryGetValue(receipt, out int slot)) return false;
		// A cancelled wait is reported as interrupted.
		RetireWait(slot, true); NotifyCompleted(); return true;
	}
	private void ReleaseChannel(int channel) {
		while (_channels[channel].FirstWait >= 0) {
			int slot = _channels[channel].FirstWait; Unlink(slot, channel);
			// The channel bit is cleared before RetireWait, which then unlinks only the channels
			// still pending.
			_waits[slot].Pending &= (byte)~(1 << channel);
			if (_waits[slot].Pending == 0) RetireWait(slot, false);
		}
	}
	private void Unlink(int slot, int channel) {
		ref var wait = ref _waits[slot]; int before = wait.Previous[channel], after = wait.Next[channel];
		if (before >= 0) _waits[before].Next[channel] = after; else _channels[channel].FirstWait = after;
		if (after >= 0) _waits[after].Previous[channel] = before; else _channels[channel].LastWait = before;
	}
	private void RetireWait(int slot, bool interrupted) {
		ref var wait = ref _waits[slot];
		for (int i=0;i<8;i++) if ((wait.Pending & (1 << i)) != 0) Unlink(slot, i);
		var receipt = wait.Receipt;
		// The slot returns to the head of the free list and may be reused before its completion is
		// delivered, since the queue holds the receipt and order itself.
		_waitAddresses.Remove(receipt); wait.Pending = 0; wait.FreeNext = _freeWait; _freeWait = slot;
		QueueCompletion(in receipt, interrupted, wait.Order);
	}
	private void QueueCompletion(in PresentationReceipt receipt, bool interrupted, long order) {
		// The queue is capped at the wait capacity set by ReserveWaits.
		if (_completed.Count == _waits.Length) throw new InvalidOperationException("Sound completion queue capacity exceeded.");
		_completed.Enqueue((receipt, interrupted), order);
	}
	private void NotifyCompleted() {
		// A nested call returns at once; the loop already running delivers whatever it queued.
		if (_notifying) return; _notifying = true;
		try { while (_completed.TryDequeue(out var completed, out _)) CommandCompleted?.Invoke(completed.Item1, completed.Item2); }
		finally { _notifying = false; }
	}
	private struct GainTransition {
		public bool Active; public float Start, End; public double Tick, Ticks;
		public GainTransition(float s, float e, double t, double k) { Active = true; Start=s; End=e; Tick=t; Ticks=k; }
		/// Bound in-flight slope and end to an already materialized presentation tick.
		public void Reclock(long tick, double ratio) { if (Active) { Tick=tick+(Tick-tick)*ratio; Ticks=Math.Max(1,Ticks*ratio); } }
		public float Sample(long tick) {
			// From 0.2 to 1 over 4 ticks starting at tick 100, tick 102 gives 0.6; reaching the
			// end clears Active.
			double u = Math.Clamp((tick-Tick)/Ticks, 0, 1); if (u>=1) Active=false; return Mathf.Lerp(Start,End,(float)u);
		}
	}
	public void AdvancePresentation() {
		// Each tick steps music tempo and pitch, then music volume, then each channel's end and
		// fade, and finally delivers completions.
		_tick++;
		if (_tempo.Active || _transpose.Active) {
			// Without an active tempo transition the current speed is kept.
			float speed = _tempo.Active ? _tempo.Sample(_tick) : _music.PitchScale;
			// Transposition and tempo are deliberately independent invertible factors.
			if (_transpose.Active) _musicSemitones = _transpose.Sample(_tick);
			// Speed 1.5 with no transposition gives a shift of 1/1.5, so the faster music keeps
			// its pitch.
			float shift = MathF.Pow(2,_musicSemitones/12) / speed;
			_music.PitchScale = speed; _musicPitch.PitchScale = shift;
			// Sample clears Active on the final tick, so the effect is switched off on that same
			// tick when the net shift is 1.
			if (!_tempo.Active && !_transpose.Active && Mathf.IsEqualApprox(shift, 1))
				AudioServer.SetBusEffectEnabled(AudioServer.GetBusIndex(_music.Bus),0,false);
		}
		if (_musicGain.Active) _music.VolumeLinear = _musicGain.Sample(_tick);
		for (int i=0;i<8;i++) { var ch=_channels[i];
			// A sound retired at its end tick completes its waits without interruption.
			if (ch.End >= 0 && _tick >= ch.End) {
				ch.Player.Stop(); ch.Player.Stream = null; ch.End = -2;
				ReleaseChannel(i);
			}
			if (ch.Gain.Active) ch.Player.VolumeLinear = ch.Gain.Sample(_tick); }
		NotifyCompleted();
	}
}
