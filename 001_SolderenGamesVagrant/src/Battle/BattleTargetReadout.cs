/*
 * Bundles a box text, two string lists with chosen indices, two limb numbers and a flag.
 */
using System.Collections.Generic;

namespace Solderen.Games.Vagrant.Battle;

/// <summary>
/// Record equality compares the two lists by reference, not contents.
/// </summary>
public sealed record BattleTargetReadout(
    string SystemBoxText,
    List<string> RightParts,
    int RightChosen,
    List<string> LeftParts,
    int LeftChosen,
    int AimLimb,
    int HighlightLimb,
    bool ClearFlash);
