/*
 * Data records for an item menu: ItemMenuRow is one listed entry, and ItemMenuStats holds Dp and
 * Pp with their maxima, the pages, the labels and the stat rows.
 */
using System.Numerics;

namespace Solderen.Games.Vagrant.Field
{
    public readonly record struct ItemMenuRow(string Name, int Count, int Icon, string Help,
        int Material = 0, bool Greyed = false, bool Caution = false, int Badge = 0);

    public sealed record ItemMenuStats(
        int Dp, int MaxDp, int Pp, int MaxPp,
        string DpWord, string PpWord,
        int Page, string[] Pages, string[] Labels, int[] Values, string OrgEqp,
        (string Label, int Value, int? Effective, int? WornEffective)[] Rows, bool Ranged);
}
