/*
 * Declares sealed, immutable records, each an EventWorldCommand, that carry parameters for
 * platform, group, tile, palette, weather and sky changes; they hold data only, and record value
 * equality makes two commands with equal fields compare equal.
 */
using System.Numerics;

namespace Solderen.Games.Vagrant.Field;

// ── Platforms & blocking ───────────────────────────────────────────

public sealed record RoomPlatform(int Platform, bool On) : EventWorldCommand;

public sealed record RoomGroup(int Group, bool Hidden) : EventWorldCommand;

public sealed record RoomSwapGroups(int First, int Second) : EventWorldCommand;

/// <summary>
/// A tile is addressed by its X and Z indices only, with no vertical coordinate.
/// </summary>
public sealed record TileBlock(int TileX, int TileZ, bool Blocked)
    : EventWorldCommand;

// ── Palette ────────────────────────────────────────────────────────

public sealed record PaletteTransform(
    string Scope, string Actor, int Op, Vector3 Delta, int Fade)
    : EventWorldCommand;

// ── Weather & sky ──────────────────────────────────────────────────

public sealed record WeatherDrift(bool On) : EventWorldCommand;

public sealed record WeatherSet(
    int Type, int Intensity, int Direction, int Strength, int Frames)
    : EventWorldCommand;

public sealed record SkyShow(bool Visible) : EventWorldCommand;

public sealed record SkyOffset(Vector2 Offset) : EventWorldCommand;

public sealed record SkyParallax(Vector2 Parallax) : EventWorldCommand;
