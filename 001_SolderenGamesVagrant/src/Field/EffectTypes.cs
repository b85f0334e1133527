namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// Effect record definition: corner and rectangle values, semi-transparency flag and blend mode.
/// </summary>
public readonly record struct EffectRecordDefinition(int[] Corners, int[] Rect, bool Semi, int Blend);

/// <summary>
/// Effect scene anchor definition values.
/// </summary>
public readonly record struct EffectAnchorDefinition(
    int Flags,
    int Bone,
    int Actor,
    int[] Transform,
    int[] Curves,
    int Packed,
    int Mode,
    int Shape);

/// <summary>
/// Effect track descriptor and raw event row values.
/// </summary>
public readonly record struct EffectTrackDefinition(int Type, List<int[]> Events);
