using System.Collections.Generic;

namespace CalnoDex.Host;

/// <summary>
/// What a host needs to know of a game before starting it: its names, how the user picks the disc,
/// its frame rate, its input actions, the audio sandbox and codecs it needs, its native picture, and
/// the retail disc's file extensions and digests.
/// </summary>
/// <param name="ActionNames">The input actions the game reads, in the order <paramref name="ActionLabels"/> names them.</param>
/// <param name="PixelScale">Native pixels per virtual pixel of the <paramref name="NativeWidth"/> x <paramref name="NativeHeight"/> picture.</param>
/// <param name="IconPath">The window icon, or null for the host's own.</param>
public sealed record GameAppDescriptor(
    string Title,
    string ShortName,
    string Id,
    string DiscPrompt,
    string DiscFileFilter,
    string DiscDialogTitle,
    int FramesPerSecond,
    string DisplayNote,
    IReadOnlyList<string> ActionNames,
    IReadOnlyList<string> ActionLabels,
    string AudioSandbox,
    int NativeWidth,
    int NativeHeight,
    int PixelScale,
    string IconPath,
    IReadOnlyList<string> RequiredCodecs,
    IReadOnlySet<string> RetailExtensions,
    IReadOnlySet<string> RetailDigests);
