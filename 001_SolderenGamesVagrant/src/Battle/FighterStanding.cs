/*
 * A plain copy of a fighter's current and maximum Hp, Mp, BladeDp and ShieldDp, plus Statuses
 * bits.
 */
namespace Solderen.Games.Vagrant.Battle;

public struct FighterStanding
{
    public int Hp;
    public int MaxHp;
    public int Mp;
    public int MaxMp;
    public int BladeDp;
    public int BladeMaxDp;
    public int ShieldDp;
    public int ShieldMaxDp;
    public uint Statuses;
}
