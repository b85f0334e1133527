// Stand-in for the player's pad: the host's input comes from a small script instead of a device.
// A line is "FRAME ACTION [HELD]" (frames from 0, HELD frames, 1 when left out); '#' starts a comment.
// On the command line the same is written --press=FRAME:ACTION[:HELD].
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VagrantHost.StandIns;

public sealed class InputScript
{
    private readonly List<(int Frame, string Action, int Held)> _presses = new();

    public IReadOnlyList<(int Frame, string Action, int Held)> Presses => _presses;

    public InputScript Press(int frame, string action, int held = 1)
    {
        _presses.Add((frame, action, Math.Max(1, held)));
        return this;
    }

    public static InputScript Parse(IEnumerable<string> presses, IEnumerable<string> lines)
    {
        var script = new InputScript();
        foreach (var line in presses.Select(p => p.Replace(':', ' ')).Concat(lines))
        {
            var parts = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            if (parts.Length < 2 || !int.TryParse(parts[0], out var frame))
                throw new FormatException($"Not a script line (FRAME ACTION [HELD]): {line}");
            script.Press(frame, parts[1], parts.Length > 2 && int.TryParse(parts[2], out var held) ? held : 1);
        }
        return script;
    }

    /// <summary>The actions whose press starts at this frame.</summary>
    public IEnumerable<string> StartingAt(int frame) => _presses.Where(p => p.Frame == frame).Select(p => p.Action);

    /// <summary>Whether the action is held down at this frame.</summary>
    public bool Held(string action, int frame) =>
        _presses.Any(p => p.Action == action && frame >= p.Frame && frame < p.Frame + p.Held);
}
