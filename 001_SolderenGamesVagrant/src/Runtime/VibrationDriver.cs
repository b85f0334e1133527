namespace Solderen.Games.Vagrant.Runtime;

/// <summary>
/// Plays controller vibration envelopes.
///
/// Each channel carries two motor cursors over its envelope bytes. A cursor
/// reads a span and a level; the large motor ramps linearly towards the next
/// level, `Step = (Target - Level) / span`, while the small one holds its level,
/// and a zero span ends the track. Two channels play together, and their levels
/// are summed per motor.
/// </summary>
public sealed class VibrationDriver
{
    /// <summary>Whether rumble reaches the pad at all — a comfort/accessibility setting.</summary>
    public static bool Enabled { get; set; } = true;

    private readonly Action<float, float> _writeMotors;
    private readonly Channel[] _channels = [new Channel(), new Channel()];
    private float _small, _large;

    public VibrationDriver(Action<float, float> writeMotors)
        => _writeMotors = writeMotors ?? throw new ArgumentNullException(nameof(writeMotors));

    /// <summary>The current summed levels, 0..255 each, for the debug readout.</summary>
    public (int small, int large) Levels { get; private set; }

    public void Start(byte[] data, int id)
    {
        // Byte 0 is the offset of the second track, so an envelope needs at least that byte and
        // one more.
        if (data.Length < 2) return;
        // With both channels busy, the new envelope is dropped.
        var channel = Array.Find(_channels, c => !c.On);
        if (channel == null) return;
        channel.On = true;
        channel.Data = data;
        channel.Id = id;
        channel.Motors[0].Left = channel.Motors[1].Left = 0;
        channel.Motors[0].Level = channel.Motors[1].Level = 0;
        channel.Motors[0].At = 1;
        // Motor 0 reads from offset 1 and motor 1 from the offset in byte 0, the same layout that
        // Decode walks.
        channel.Motors[1].At = data[0];
    }

    public void Stop(int id = 0)
    {
        foreach (var channel in _channels)
        {
            // Id 0 stops every channel; any other id stops only its channels and sends nothing
            // until the next Step.
            if (id != 0 && channel.Id != id) continue;
            channel.On = false;
            channel.Data = null;
            channel.Motors[0].On = channel.Motors[1].On = false;
            channel.Motors[0].Level = channel.Motors[1].Level = 0;
        }
        if (id == 0) Send(0, 0);
    }

    /// <summary>One 60 Hz tick: step both motors of every channel and send.</summary>
    public void Step()
    {
        int small = 0, large = 0;
        foreach (var channel in _channels)
        {
            if (!channel.On) continue;
            var data = channel.Data;
            if (data == null) { channel.On = false; continue; }
            for (var motor = 0; motor < 2; motor++)
            {
                var m = channel.Motors[motor];
                if (m.Left == 0)
                {
                    // A record read past the end gives 0, so a cut-off track ends as if its span
                    // were zero.
                    int left = m.At >= 0 && m.At < data.Length ? data[m.At] : 0;
                    // Levels are 8.8 fixed point: level byte 100 becomes 25600.
                    int target = (m.At + 1 >= 0 && m.At + 1 < data.Length ? data[m.At + 1] : 0) << 8;
                    m.Left = left;
                    m.Target = m.Level = target;
                    if (left == 0) { m.Level = m.Target = 0; m.On = false; }
                    else
                    {
                        // The target is the level of the next record. With level 0, next level 100
                        // and span 10, Step is 25600 / 10 = 2560 per tick, using integer division.
                        m.Target = (m.At + 3 >= 0 && m.At + 3 < data.Length ? data[m.At + 3] : 0) << 8;
                        m.Step = motor == 1 ? (m.Target - m.Level) / left : 0;
                        m.On = true;
                        m.At += 2;
                    }
                }
                if (m.Left != 0) { m.Level += m.Step; m.Left--; }
                else m.Level = m.Target;

                // Both channels add into each motor, capped at full scale (255 << 8).
                if (motor == 0) small = Math.Clamp(small + m.Level, 0, 255 << 8);
                else large = Math.Clamp(large + m.Level, 0, 255 << 8);
            }
            // A channel is freed once both of its motors have hit a zero span.
            if (!channel.Motors[0].On && !channel.Motors[1].On) { channel.On = false; channel.Data = null; }
        }
        Send(small >> 8, large >> 8);
    }

    private void Send(int small, int large)
    {
        Levels = (small, large);
        // The small motor is on or off: any nonzero level drives it fully, and only the large
        // motor is proportional.
        var s = Enabled && small > 0 ? 1f : 0f;
        var l = Enabled ? large / 255f : 0f;
        // The callback runs only when a motor value changes.
        if (s == _small && l == _large) return;
        _small = s; _large = l;
        _writeMotors(s, l);
    }

    private sealed class Channel
    {
        public bool On;
        public byte[]? Data;
        public int Id;
        public readonly Motor[] Motors = [new Motor(), new Motor()];
    }

    private sealed class Motor
    {
        public bool On;
        public int Level, Step, Target, At, Left;
    }

    /// <summary>
    /// Trims an envelope to its two tracks, each ended by a zero span; throws
    /// when either track runs past the data.
    /// </summary>
    public static byte[] Decode(ReadOnlySpan<byte> data)
    {
        if (data.Length < 2) throw new InvalidDataException("The vibration envelope is truncated.");
        int end = 1;
        foreach (var start in new[] { 1, data[0] })
        {
            var at = start;
            while (at + 1 < data.Length && data[at] != 0) at += 2;
            if (at + 1 >= data.Length) throw new InvalidDataException("The vibration track is truncated.");
            // The end is past the terminating pair, including its level byte. With data[0] = 5, a
            // track at 1 with a record at 1 and a zero span at 3 ends at 5, and the track at 5
            // ending at once gives 7.
            end = Math.Max(end, at + 2);
        }
        return data[..end].ToArray();
    }
}
