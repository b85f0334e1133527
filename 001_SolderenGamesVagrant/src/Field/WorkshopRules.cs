using System;

namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// Pure rule helpers for the bag and workshop menus: category limits, repair
/// math, and mix composition. These hold no state.
/// </summary>
public static class WorkshopRules
{
    // Item counts allowed per bag category; index is the category.
    public static readonly int[] BagLimits = { 8, 16, 16, 8, 16, 48, 64 };

    /// <summary>
    /// Any other kind, null included, falls into the last category.
    /// </summary>
    public static int BagCategory(string kind) => kind switch
    {
        "weapon" or "weapons" => 0, "blades" or "blade" => 1, "grips" or "grip" => 2,
        "shield" => 3, "armour" => 4, "gem" => 5, _ => 6
    };

    /// <summary>Full repair restores dp to its maximum at a point cost; a
    /// repair that gains nothing is refused and costs nothing. Returns
    /// (dp, pp, repaired).</summary>
    public static (int Dp, int Pp, bool Repaired) Repair(int dp, int maxDp, int pp)
    {
        if (dp >= maxDp) return (dp, pp, false);
        // Integer division drops any remainder, so a gap below 100 repairs for free; for example,
        // dp 250 of 1000 costs 7 points. The pp value never goes below zero.
        int cost = (maxDp - dp) / 100;
        return (maxDp, Math.Max(0, pp - cost), true);
    }

    // --- mix composition

    /// <summary>Two-item mix: the weighting depends on whether the strongest
    /// properties of the pair sit at the same place.</summary>
    public static int[] MixTypes(
        System.Collections.Generic.IReadOnlyList<int> a,
        System.Collections.Generic.IReadOnlyList<int> b,
        System.Collections.Generic.IReadOnlyList<int> weights)
    {
        static int At(System.Collections.Generic.IReadOnlyList<int> list, int k)
            => k < list.Count ? list[k] : 0;

        // The first entry is skipped when looking for the strongest property;
        // the weighting keys off whether the two orders agree.
        int orderA = 1, orderB = 1, bestA = -128, bestB = -128;
        // Ties keep the earlier place, and place 1 wins when nothing beats -128.
        for (int k = 1; k < 4; k++)
        {
            if (At(a, k) > bestA) { bestA = At(a, k); orderA = k; }
            if (At(b, k) > bestB) { bestB = At(b, k); orderB = k; }
        }
        // The second weight applies when the strongest places agree; for example, w 12 turns 30
        // and 40 into 70 * 12 / 10 = 84.
        int w = weights[orderA == orderB ? 1 : 0];
        var result = new int[4];
        result[0] = At(a, 0);                 // first entry does not blend
        for (int k = 1; k < 4; k++)
            result[k] = Math.Clamp((At(a, k) + At(b, k)) * w / 10, -100, 100);
        return result;
    }

    /// <summary>Ten-item mix.</summary>
    public static int[] MixAttributes(
        System.Collections.Generic.IReadOnlyList<int> a,
        System.Collections.Generic.IReadOnlyList<int> b,
        int count,
        System.Collections.Generic.IReadOnlyList<int> positions,
        System.Collections.Generic.IReadOnlyList<int> weights)
    {
        static int At(System.Collections.Generic.IReadOnlyList<int> list, int q)
            => q < list.Count ? list[q] : 0;

        // Strict comparisons keep the earliest place on ties.
        int max = -128, min = 127, posA = 0, posB = 0;
        int bestA = -128, bestB = -128;
        // The maximum and minimum are taken over both items; each item also
        // gives the place of its strongest property.
        for (int k = 0; k < count; k++)
        {
            if (At(a, k) > bestA) { bestA = At(a, k); posA = k; }
            max = Math.Max(max, At(a, k)); min = Math.Min(min, At(a, k));
        }
        for (int k = 0; k < count; k++)
        {
            if (At(b, k) > bestB) { bestB = At(b, k); posB = k; }
            max = Math.Max(max, At(b, k)); min = Math.Min(min, At(b, k));
        }
        // The positions table is a count-by-count grid, with a's strongest place as the row and
        // b's as the column. Its entry picks the weight.
        int weight = weights[positions[posA * count + posB]];
        // Entries of b past count are ignored.
        int n = Math.Max(a.Count, count);
        var result = new int[n];
        for (int k = 0; k < n; k++)
        {
            if (k >= count)                         // beyond the ten: pinned at a
            {
                result[k] = At(a, k);
                continue;
            }
            int va = At(a, k), vb = At(b, k);
            // The max test comes first, so a place holding both extremes keeps the max.
            if (va == max || vb == max) result[k] = max;
            else if (va == min || vb == min) result[k] = min;
            else result[k] = Math.Clamp((va + vb) * weight / 10, -100, 100);
        }
        return result;
    }

    // --- equipment rank

    /// <summary>Perform is the second-highest total over ten, clamped to
    /// 0..10; class is 0 when the highest total is below 50, 1 below 95,
    /// else 2; speed is the index of the highest total.
    /// Returns (perform, class, speed).</summary>
    public static (int Perform, int Class, int Speed) RankEquipment(ReadOnlySpan<int> totals)
    {
        // A repeated top value also becomes the second, so {60, 60} gives perform 6. An empty span
        // yields (0, 0, 0).
        int a = int.MinValue, b = int.MinValue, speed = 0;
        for (int k = 0; k < totals.Length; k++)
        {
            if (totals[k] > a)
            {
                b = a;
                a = totals[k];
                speed = k;
            }
            else if (totals[k] > b)
            {
                b = totals[k];
            }
        }
        // For example, 87 gives 8, and any negative value gives 0.
        int perform = Math.Clamp(b / 10, 0, 10);
        int classRank = a < 50 ? 0 : a < 95 ? 1 : 2;
        return (perform, classRank, speed);
    }

    // --- cell mixing

    /// <summary>Two cells fuse when their kinds are compatible: blades with
    /// blades, armour or shields with armour or shields of the same id
    /// range. Returns null where the kinds do not match.</summary>
    public static (string Kind, int Id, int Material, int Category)? CombineCells(
        string kindA, int idA, int matA, int catA,
        string kindB, int idB, int matB, int catB)
    {
        var isBlade = kindA is "blade" or "blades";
        var isArmour = kindA is "armour" or "shield";
        var isBody = idA is >= 127 and <= 142;
        if (isBlade && kindB is not "blade" and not "blades") return null;
        // Both ids must fall on the same side of the 127..142 body range.
        if (!isBlade && (!isArmour || kindB is not "armour" and not "shield" || isBody != idB is >= 127 and <= 142))
            return null;

        if (isBlade)
        {
            // This packs both ids in base 96 after clamping each to 0..95; for example, ids 3 and
            // 5 give 293.
            int id = Math.Clamp(idA, 0, 95) * 96 + Math.Clamp(idB, 0, 95);
            // For example, materials 4 and 5 with categories 2 and 1 give 500 + 100 + 20 + 1 =
            // 621.
            int material = (matA - 3) * 500 + catA * 50 + (matB - 3) * 10 + catB;
            return ("blades", id, material, 0);
        }

        // Body ids 127..142 become families 1..16. Other ids are shifted a further 16 below; for
        // example, body ids 128 and 130 give 2 * 17 + 4 = 38.
        int famA = idA - 126, famB = idB - 126;
        int bodyId = isBody ? famA * 17 + famB : (famA - 16) * 65 + (famB - 16);
        int bodyMat = isBody ? matA * 8 + matB : matA * 128 + (catA - 2) * 32 + matB * 4 + (catB - 2);
        return (isBody ? "shields" : "armour", bodyId, bodyMat, 126);
    }

    // --- shop rules

    /// <summary>The grip family a blade category takes: categories 1 to 3
    /// share a family, as do 4 to 7; 8 and 9 each stand alone, and every
    /// other category maps to 0.</summary>
    public static int GripFamily(int bladeCategory) => bladeCategory switch
    {
        1 or 2 or 3 => 1,
        4 or 5 or 6 or 7 => 2,
        8 => 3,
        9 => 4,
        _ => 0,
    };

    /// <summary>
    /// Blade categories outside 1..9 fit only grip category 0.
    /// </summary>
    public static bool Fits(int bladeCategory, int gripCategory)
        => GripFamily(bladeCategory) == gripCategory;

    /// <summary>Categories 3 and 5 to 9 are two-handed.</summary>
    public static bool IsTwoHanded(int bladeCategory)
        => bladeCategory is 3 or >= 5 and <= 9;

    /// <summary>A workshop option works on a material when that material's
    /// bit is set in the option's mask; kind 0 never works.</summary>
    public static bool WorkshopWorks(int workshopKind, int material,
        System.Collections.Generic.IReadOnlyList<int> workshopMaterialMasks)
        => workshopKind > 0
            && workshopKind < workshopMaterialMasks.Count
            && (workshopMaterialMasks[workshopKind] >> material & 1) != 0;

    /// <summary>A base cost of 15 plus the step costs between the two stops.</summary>
    public static int TeleportCost(int current, int destination,
        System.Collections.Generic.IReadOnlyList<int> stepCosts)
    {
        int cost = 15;
        int step = Math.Min(current, destination);
        // Direction does not matter, because costs are summed from the lower stop up to the higher
        // one. The same stop costs 15, and steps past the list add nothing.
        for (int stop = Math.Max(current, destination); step < stop && step < stepCosts.Count; step++)
            cost += stepCosts[step];
        return cost;
    }
}
