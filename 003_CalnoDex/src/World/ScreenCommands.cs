using Godot;
using CalnoDex.Data;

namespace CalnoDex.World;

/// <summary>Screen filter, glow, scanline, warp and picture commands.</summary>
public sealed record ScreenWarp(float Scale, float Falloff, int Ease, float Frames, bool UnlessBusy) : FieldCommand;

/// <summary>
/// Sets scanline strength and the length of one scanline cycle, counted in frames.
/// </summary>
public sealed record ScreenScanlines(float Amount, float PeriodFrames) : FieldCommand;

public sealed record ScreenGlowTo(float Depth) : FieldCommand;

public sealed record ScreenFiltersOff : FieldCommand;

/// <summary>Places a picture on a layer with its blend, position, scale and brightness.</summary>
public sealed record PictureSet(int Layer, ScreenPictureBlend Blend, Vector2 Position, float Scale,
    float Brightness, bool Behind, int[] Rows) : FieldCommand;

/// <summary>
/// Eases a picture already placed on this layer toward the given position, scale and brightness
/// over the given frames.
/// </summary>
public sealed record PictureEase(int Layer, Vector2 Position, float Scale, float Brightness, int Ease,
    float Frames) : FieldCommand;

/// <summary>
/// Holds the script until picture eases finish.
/// </summary>
public sealed record PictureWait : FieldCommand;

/// <summary>
/// Removes placed pictures.
/// </summary>
public sealed record PictureClear : FieldCommand;
