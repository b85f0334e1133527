using Solderen.Games.Vagrant;
using Solderen.Games.Vagrant.Installation;

namespace Solderen.Games.Vagrant.Runtime;

/// <summary>One action-table row: targeting, cost, range and area, recovery, flags, whether it flies as a projectile, and its effects.</summary>
public readonly record struct ActionRecord(int Id, int TargetKind, int CostKind, int Cost,
    int[] Range, int[] Area, int Recovery, int Flags, bool Projectile, ActionEffect[] Effects);
