namespace Solderen.Games.Vagrant.Field;

/// <summary>
///     One equip target's stat line (§7.14.2 / §10.4.3) — the mode-18 popup piece's records: the Gems
///     final-result lines (the gem targets — the 26-string calcing/state template) and the Weapons composites
///     the 0x20 (PlayerCache)/0x08801b50 (Fixed) tables back.
/// </summary>
/// <param name="Dp">Hit points.</param>
/// <param name="MaxDp">Max Hit points.</param>
/// <param name="Pp">Power points.</param>
/// <param name="MaxPp">Max Power points.</param>
/// <param name="Strength">Strength.</param>
/// <param name="Intelligence">Intelligence.</param>
/// <param name="Agility">Agility.</param>
/// <param name="Range">The attack's range (3R+/1+2).</param>
/// <param name="Cost">MP cost (overlay 18 case 15 <c>n[0x41]</c> — the 4-space-separated frame).</param>
/// <param name="Classes">
///     Card-type bits as class ordinals (the popup's 11-bit mask, LSB first, matching
///     <see cref="Gameplay.AttackInfo.TypesMask" />).
/// </param>
/// <param name="Affinities">Card-element bits as <see cref="Gameplay.Element" /> ordinals (LSB first).</param>
/// <param name="Types">Attack-type ordinals (0 Offense, 1 Explosive, 2 Support — LSB first).</param>
public readonly record struct EquipStatPiece(
    int Dp,
    int MaxDp,
    int Pp,
    int MaxPp,
    int Strength,
    int Intelligence,
    int Agility,
    int Range,
    int Cost,
    int[] Classes,
    int[] Affinities,
    int[] Types);
