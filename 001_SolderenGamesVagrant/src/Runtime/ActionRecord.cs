using System.Diagnostics.CodeAnalysis;
using Solderen.Games.Vagrant.Installation;

namespace Solderen.Games.Vagrant.Runtime;

/// <summary>One record of the retail magick/skills table.</summary>
public readonly record struct ActionRecord(int Id, int TargetKind, int CostKind,
    int Cost, int[] Range, int[] Area, int Recovery, int Flags, bool Projectile,
    ActionEffect[] Effects);
