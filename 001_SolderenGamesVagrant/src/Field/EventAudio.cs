/*
 * Immutable records describe music and sound-effect commands for field events; all derive from one
 * abstract base, which is itself a FieldCommand.
 */
namespace Solderen.Games.Vagrant.Field;

public abstract record EventAudioCommand : CalnoDex.Data.FieldCommand;

/// <summary>
/// FadeInFrames defaults to null, so callers may omit it.
/// </summary>
public sealed record MusicStart(string Asset, int Volume, int? FadeInFrames = null) : EventAudioCommand;

public sealed record MusicVolume(int Volume, int Frames) : EventAudioCommand;

public sealed record MusicStop(string Asset, bool WaitForFade) : EventAudioCommand;

public sealed record MusicHalt : EventAudioCommand;

public sealed record MusicSnapshot : EventAudioCommand;

public sealed record MusicBarWait(int Bar) : EventAudioCommand;

public sealed record SoundPlay(string Asset, int Volume, int Group) : EventAudioCommand;

/// <summary>
/// Group, ResidentId and Sound are nullable, so a stop command can leave any of them unset.
/// </summary>
public sealed record SoundStop(bool All, int? Group, bool Release, int? ResidentId, string? Sound) : EventAudioCommand;

public sealed record SoundSlide(bool Pan, int? Group, string Sound, int Value, int Frames) : EventAudioCommand;

public sealed record SoundReverb(int Value) : EventAudioCommand;
