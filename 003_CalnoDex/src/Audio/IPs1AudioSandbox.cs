using System;

namespace CalnoDex.Audio;

/// <summary>
/// A sandbox in which the host runs a PS1 program's own sound driver: a MIPS CPU over the game's
/// executable and a sound processor, driven call by call. Addresses are the PS1's (0x80000000 up).
/// </summary>
public interface IPs1AudioSandbox : IDisposable
{
    /// <summary>Loads a PS-X EXE into memory; false when it is not one.</summary>
    bool LoadExecutable(byte[] executable);

    /// <summary>Makes the routine at <paramref name="address"/> return <paramref name="value"/> at once instead of running.</summary>
    void AddReturn(long address, int value);

    /// <summary>
    /// Hooks the routine at <paramref name="setStartAddress"/> (which sets the sound memory transfer
    /// address) and the routine at <paramref name="write"/> (which writes a block there) to move the
    /// data into the sandbox's sound memory.
    /// </summary>
    void AddSpuTransfer(long setStartAddress, long write);

    /// <summary>Writes a sound processor register (its index in 16-bit registers from 0x1F801C00).</summary>
    void SpuWrite(int register, int value);

    void WriteMemory(long address, byte[] data);

    /// <summary>The 32-bit word at <paramref name="address"/>.</summary>
    uint ReadWord(long address);

    /// <summary>
    /// Runs the routine at <paramref name="address"/> with <paramref name="arguments"/> in a0..a3 (and
    /// the stack) until it returns or <paramref name="budget"/> instructions pass; returns v0.
    /// </summary>
    int Call(long address, int[] arguments, long budget);

    /// <summary>What the last call failed on, or "".</summary>
    string GetLastError();

    /// <summary>Mixes <paramref name="frames"/> stereo frames of 16-bit little-endian samples (four bytes a frame).</summary>
    byte[] Render(int frames);
}
