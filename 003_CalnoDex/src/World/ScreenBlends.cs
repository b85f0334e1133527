/*
 * Declares the byte-backed echo, fade and picture blend modes, each numbered from zero, so Half,
 * Mix and Over are the defaults.
 */
using Godot;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using CalnoDex.Flow;

namespace CalnoDex.World
{
    public enum ScreenEchoBlend : byte { Half, Add, Subtract, QuarterAdd };

    public enum ScreenFadeMode : byte { Mix, Subtract, Add };

    public enum ScreenPictureBlend : byte { Over, AddUntilFull, QuarterAdd, Wipe };
}
