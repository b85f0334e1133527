namespace CalnoDex.Audio;

/// <summary>A stream of 16-bit stereo frames (four bytes each) to the host's audio device.</summary>
public interface IPcmAudioOutput
{
    /// <summary>Whether a device plays what is pushed; without one nothing need be pushed.</summary>
    bool HasDevice { get; }

    /// <summary>Whether <paramref name="frames"/> more frames fit in the buffer now.</summary>
    bool CanPushFrames(int frames);

    /// <summary>Queues the frames; false when the output refuses them.</summary>
    bool PushFrames(byte[] frames);
}
