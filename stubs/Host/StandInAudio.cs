// Stand-ins for the host's audio: IPs1AudioSandbox (the native sandbox that runs the game's PS1 sound driver) and
// IPcmAudioOutput (the audio device). A device with no sound: the sandbox keeps the memory it is written and
// answers every call with 0 and every render with silence; both count what they are handed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalnoDex.Audio;

namespace VagrantHost.StandIns;

public sealed class StandInAudioSandbox : IPs1AudioSandbox
{
    private readonly Dictionary<long, byte> _memory = new();

    public int Calls { get; private set; }
    public long FramesRendered { get; private set; }
    public bool Disposed { get; private set; }

    public bool LoadExecutable(byte[] executable) => executable is { Length: > 0 };
    public void AddReturn(long address, int value) { }
    public void AddSpuTransfer(long setStartAddress, long write) { }
    public void SpuWrite(int register, int value) { }

    public void WriteMemory(long address, byte[] data)
    {
        for (int i = 0; i < data.Length; i++) _memory[address + i] = data[i];
    }

    public uint ReadWord(long address)
    {
        uint word = 0;
        for (int i = 3; i >= 0; i--) word = word << 8 | _memory.GetValueOrDefault(address + i);
        return word;
    }

    public int Call(long address, int[] arguments, long budget)
    {
        Calls++;
        return 0;
    }

    public string GetLastError() => "";

    public byte[] Render(int frames)
    {
        FramesRendered += frames;
        return new byte[frames * 4];
    }

    public void Dispose() => Disposed = true;
}

public sealed class StandInPcmOutput(int sampleRate) : IPcmAudioOutput
{
    public int SampleRate { get; } = sampleRate;
    public long FramesPushed { get; private set; }
    public bool HasDevice => false;
    public bool CanPushFrames(int frames) => true;

    public bool PushFrames(byte[] frames)
    {
        FramesPushed += frames.Length / 4;
        return true;
    }
}
