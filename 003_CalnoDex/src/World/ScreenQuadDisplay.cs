using Godot;
using System.Collections.Generic;

namespace CalnoDex.World;

/// <summary>One screen-quad display: the Control it is drawn in, the 3-D node it follows (or an
/// explicit ScreenPosition instead), and the one or more drawings it shows.</summary>
public sealed class ScreenQuadDisplay
{
    public required Control Control;
    public required Node3D Anchor;
    public readonly List<TextureRect> Drawings = new();
    public Vector2? ScreenPosition;
    /// <summary>Whether the display is switched on.</summary>
    public bool Active;
}

/// <summary>A colour's timed change from Start toward End over Ticks ticks.</summary>
public struct ColorTransition
{
    public bool Active;
    public bool ActorClock;
    public Color Start;
    public Color End;
    public int Tick;
    public int Ticks;

    public Color Advance(int tick)
    {
        // The fraction is taken from Tick as the start, so passing the current tick gives the
        // progress; with Ticks at zero or less the end colour comes at once.
        float u = Ticks > 0 ? System.Math.Min(1, (float)(tick - Tick) / Ticks) : 1;
        // The transition switches itself off on the call that reaches End, and it still returns
        // End on that call.
        if (u >= 1) Active = false;
        return Start.Lerp(End, u);
    }
}
