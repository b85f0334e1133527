/*
 * Plays two-motor rumble tracks through Godot's joypad API. Decode trims raw bytes to a validated
 * track blob, Start loads it into one of two channels, and Step is called once per tick to advance
 * each channel's two motor tracks, sum their levels per motor across channels and push the result
 * through Send. Stop clears channels, and a channel also frees itself once both of its motors have
 * ended.
 */
using System;
using System.IO;
using Godot;

namespace Solderen.Games.Vagrant.Runtime;

/// <summary>
/// Two-motor vibration envelopes. Each call to <see cref="Step"/> advances every
/// active channel's envelope, and each motor reads its next segment when the
/// current one runs out. Overlapping commands make overlapping channels instead
/// of overwriting one another, while each channel's motor state is its own. The
/// small motor is simply on or off; the large one follows its level.
/// </summary>
public sealed class VibrationDriver {
    public static bool Enabled { get; set; } = true;
    /// <summary>
    /// Only two channels exist, so a third overlapping Start is dropped.
    /// </summary>
    private readonly Channel[] _channels = [new(), new()];
    private sealed class Motor
    {
        public bool On; public int Level, Step, Target, At, Left;
    }
    private sealed class Channel
    {
        public bool On; public byte[]? Data; public int Id;
        public readonly Motor[] Motors = [new(), new()];
    }
    private float _small, _large;

    /// <summary>
    /// Byte 0 is the offset of the large motor's track, and the small motor's track starts at 1.
    /// Each track is (duration, level) pairs ending at a zero duration. For
    /// [5,10,200,0,0,3,100,0,0] the ends fall at 3 and 7, so nine bytes are kept.
    /// </summary>
    public static byte[] Decode(ReadOnlySpan<byte> data)
    {
        if (data.Length < 2)
            throw new InvalidDataException("The vibration envelope is truncated.");
        var length = 1;
        foreach (var start in new[] { 1, data[0] })
        {
            var end = start;
            while (end + 1 < data.Length && data[end] != 0)
                end += 2;
            if (end + 1 >= data.Length)
                throw new InvalidDataException("The vibration track is truncated.");
            // The copy runs through the later terminator's level byte.
            length = Math.Max(length, end + 2);
        }
        return data[..length].ToArray();
    }

    public void Start(byte[] data, int id)
    {
        if (data.Length < 2) return;
        // With no free channel the envelope is ignored.
        var c = Array.Find(_channels, c => !c.On)!; if (c == null) return;
        c.On = true; c.Data = data; c.Id = id;
        c.Motors[0].Left = c.Motors[1].Left = 0;
        c.Motors[0].Level = c.Motors[1].Level = 0;
        c.Motors[0].At = 1; c.Motors[1].At = data[0];
    }

    public void Stop(int id = 0)
    {
        foreach (var c in _channels)
            if (id == 0 || c.Id == id)
            {
                c.On = false; c.Data = null;
                c.Motors[0].On = c.Motors[1].On = false;
                c.Motors[0].Level = c.Motors[1].Level = 0;
            }
        // Stopping a single id sends nothing here, and the next Step sends the new levels.
        if (id == 0) Send(0, 0);
    }

    public (int Small, int Large) Levels { get; private set; }

    public void Step()
    {
        int small = 0, large = 0;
        foreach (var c in _channels)
        {
            if (!c.On) continue;
            var data = c.Data; if (data == null) { c.On = false; continue; }
            for (var index = 0; index < 2; index++)
            {
                var m = c.Motors[index];
                if (m.Left == 0)
                {
                    // The duration byte is the step count; a zero marks the end of the track.
                    var amplitude = m.At >= 0 && m.At < data.Length ? data[m.At] : 0;
                    var target = (m.At + 1 >= 0 && m.At + 1 < data.Length ? data[m.At + 1] : 0) << 8;
                    m.Left = amplitude;
                    m.Target = m.Level = target;
                    if (amplitude == 0)
                    {
                        m.Target = m.Level = 0; m.On = false;
                    }
                    else
                    {
                        // The large motor ramps toward the next pair's level. With Level 100<<8,
                        // next level 200 and duration 4, Step is 6400, reaching 51200 after four
                        // steps; truncating division can fall short.
                        m.Target = (m.At + 3 >= 0 && m.At + 3 < data.Length ? data[m.At + 3] : 0) << 8;
                        m.Step = index == 1 ? (m.Target - m.Level) / amplitude : 0;
                        m.On = true; m.At += 2;
                    }
                }
                if (m.Left != 0)
                {
                    m.Level += m.Step;
                    m.Left--;
                }
                else m.Level = m.Target;
                // Channels add together, clamped so that shifting right by 8 gives 0..255.
                if (index == 0) small = Math.Clamp(small + m.Level, 0, 0xff00);
                else large = Math.Clamp(large + m.Level, 0, 0xff00);
            }
            if (!c.Motors[0].On && !c.Motors[1].On)
            {
                c.On = false; c.Data = null;
            }
        }
        Send(small >> 8, large >> 8);
    }

    private void Send(int small, int large)
    {
        Levels = (small, large);
        // The small motor only switches on or off, while the large one scales to 0..1.
        var s = Enabled && small > 0 ? 1f : 0f;
        var l = Enabled ? large / 255f : 0f;
        // Godot is only called when the output changes.
        if (s == _small && l == _large) return;
        _small = s; _large = l;
        foreach (var id in Godot.Input.GetConnectedJoypads())
            if (s == 0 && l == 0) Godot.Input.StopJoyVibration(id);
            else Godot.Input.StartJoyVibration(id, s, l, 0f);
    }
}
