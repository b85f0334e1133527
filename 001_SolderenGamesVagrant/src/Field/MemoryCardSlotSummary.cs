namespace Solderen.Games.Vagrant.Field;

/// <summary>Location-screen memory-card slot summary.</summary>
public sealed record MemoryCardSlotSummary(
    int Location, string LocationName, int MapPercent, int SaveCount, int ClearCount,
    long Frames, int Hp, int MaxHp, int Mp, int MaxMp);
