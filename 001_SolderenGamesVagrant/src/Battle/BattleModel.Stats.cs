namespace Solderen.Games.Vagrant.Battle;

// Per-limb and per-wearable stat state.
public sealed class BattleLimb
{
    public int Hp;
    public int MaxHp;
    public int Agility;
    public int ChainEvasion;
    /// <summary>1-based body part.</summary>
    public int Part;
    /// <summary>Owning bone, or -1 if unattached.</summary>
    public int Bone = -1;
    public int[] Types = new int[4];
    public int[] Affinities = new int[8];
    public int[] Split = new int[6];
    public int[] Actions = new int[4];
    public BattleGear Armour = new();
}

public sealed class BattleGear
{
    public int Id;
    public readonly HashSet<int> Effects = [];
    public int Strength, Intelligence, Agility;
    public int[] Types = new int[4];
    public int[] Classes = new int[8];
    public int[] Affinities = new int[8];
    public int Dp, MaxDp, Pp, MaxPp;
    /// <summary>
    /// Optional seams the host wires so Drift can fold learnings into the
    /// persisted record rather than only the live values:
    ///   ReadBaseValue(affinity, i) -> the record's base value for stat i
    ///                                 (affinity ? Affinities : Classes), or
    ///                                 null when there is no record behind it.
    ///   WriteBaseValue(affinity, i, v) -> store v as that record's new base
    ///                                 value before the live copy moves.
    /// Left null every read falls back to the live value and every write is
    /// skipped: Drift still works, it just is not persisted.
    /// </summary>
    public Func<bool, int, int?>? ReadBaseValue;
    public Action<bool, int, int>? WriteBaseValue;

    public bool Has(int effect) => Effects.Contains(effect);

    /// <summary>Lose DP, clamped at 0. No-op on gear with no MaxDp.</summary>
    public void Wear(int amount)
    {
        if (MaxDp <= 0 || amount <= 0) return;
        Dp = Math.Max(0, Dp - amount);
        // This fires whenever amount is positive, even if DP was already at 0.
        OnDpChanged?.Invoke(Dp);
    }

    /// <summary>Gain DP, clamped at MaxDp.</summary>
    public void Mend(int amount)
    {
        if (MaxDp <= 0 || amount <= 0) return;
        Dp = Math.Min(MaxDp, Dp + amount);
        OnDpChanged?.Invoke(Dp);
    }

    /// <summary>Lose PP outright, clamped at 0.</summary>
    public void Lose(int amount)
    {
        // Unlike Gain, this also runs when MaxPp is 0.
        if (amount <= 0) return;
        Pp = Math.Max(0, Pp - amount);
        OnPpChanged?.Invoke(Pp);
    }

    /// <summary>Gain PP, clamped at MaxPp. No-op on gear with no MaxPp.</summary>
    public void Gain(int amount)
    {
        if (MaxPp <= 0 || amount <= 0) return;
        Pp = Math.Min(MaxPp, Pp + amount);
        OnPpChanged?.Invoke(Pp);
    }

    /// <summary>
    /// Persist DP to wherever this instance's record lives (null when there
    /// is no record). Invoked synchronously by <see cref="Wear"/>/<see cref="Mend"/>.
    /// </summary>
    public Action<int>? OnDpChanged;
    /// <summary>Persist PP, same seam as <see cref="OnDpChanged"/>.</summary>
    public Action<int>? OnPpChanged;

    /// <summary>DP as a percentage of max (0-100).</summary>
    public int Worn => MaxDp <= 0 ? 0 : (MaxDp - Dp) * 100 / MaxDp;

    /// <summary>
    /// End-of-battle learning. The raised stat, if under 100, is learnt on a
    /// d256 roll at or under 70 - (value+100)/4, and a hit nudges it up one.
    /// Then each of the lowered stats, if at least -99, is nudged down one on
    /// a roll at or under (value+100)/4 + 20. <paramref name="random"/> is
    /// supplied, not Random, so a trace of it reproduces.
    /// </summary>
    public void Drift(bool affinity, int raised, int[] lowered, Func<int, int> random, Action<int, bool>? told = null)
    {
        var values = affinity ? Affinities : Classes;
        // The persisted base value; the live copy below is what the rules
        // read for the rest of this battle.
        int Base(int i) => ReadBaseValue?.Invoke(affinity, i) ?? values[i];
        // The record gets base + by, while the live value moves by the same step from its own
        // value, so any gap between the two is kept.
        void Move(int i, int by)
        {
            var next = Base(i) + by;
            WriteBaseValue?.Invoke(affinity, i, next);
            values[i] += by;
        }

        // The chance comes from the persisted base when the record has one, not from the live
        // value.
        var chance = Base(raised);
        // Lowered stats are only tried after the raise hits, so a miss leaves every stat
        // untouched. Example: base 20 gives 70 - 120/4 = 40, so a roll of 40 or less hits.
        if (chance >= 100 || random(256) > 70 - (chance + 100) / 4)
            return;

        Move(raised, 1);
        // Affinity stats are reported as index + 6; class stats keep their own index.
        told?.Invoke(affinity ? raised + 6 : raised, true);
        foreach (var e in lowered)
        {
            var value = Base(e);
            // Example: base -20 gives 80/4 + 20 = 40. At -99 the sum truncates to 0, which still
            // leaves 20.
            if (value >= -99 && random(256) <= (value + 100) / 4 + 20)
            {
                Move(e, -1);
                told?.Invoke(affinity ? e + 6 : e, false);
            }
        }
    }

    /// <summary>
    /// A missing key gives 0, but a value that is not an integer throws.
    /// </summary>
    private static int Int(System.Text.Json.Nodes.JsonObject record, string key) => record[key]?.GetValue<int>() ?? 0;

    public static BattleGear FromJson(System.Text.Json.Nodes.JsonObject? record)
    {
        // A null or empty record yields gear with no callbacks, so its changes are never
        // persisted.
        if (record == null || record.Count == 0) return new();
        var g = new BattleGear
        {
            Id = Int(record, "id"),
            Strength = Int(record, "strength"),
            Intelligence = Int(record, "intelligence"),
            Agility = Int(record, "agility"),
            Dp = Int(record, "dp"), MaxDp = Int(record, "max_dp"),
            Pp = Int(record, "pp"), MaxPp = Int(record, "max_pp"),
            OnDpChanged = dp => record["dp"] = dp,
            OnPpChanged = pp => record["pp"] = pp,
            ReadBaseValue = (affinity, i) =>
            {
                var key = affinity ? "affinities" : "classes";
                // An index past the record's array, or a JSON null, gives null, so the live value
                // is used.
                return record[key] is System.Text.Json.Nodes.JsonArray arr && i < arr.Count ? arr[i]?.GetValue<int>() : null;
            },
            WriteBaseValue = (affinity, i, next) =>
            {
                var key = affinity ? "affinities" : "classes";
                if (record[key] is System.Text.Json.Nodes.JsonArray arr && i < arr.Count) arr[i] = next;
            },
        };
        if (record["types"] is System.Text.Json.Nodes.JsonArray t)
            for (int i = 0; i < Math.Min(t.Count, g.Types.Length); i++) g.Types[i] = t[i]?.GetValue<int>() ?? 0;
        if (record["classes"] is System.Text.Json.Nodes.JsonArray c)
            for (int i = 0; i < Math.Min(c.Count, g.Classes.Length); i++) g.Classes[i] = c[i]?.GetValue<int>() ?? 0;
        if (record["affinities"] is System.Text.Json.Nodes.JsonArray a)
            for (int i = 0; i < Math.Min(a.Count, g.Affinities.Length); i++) g.Affinities[i] = a[i]?.GetValue<int>() ?? 0;
        var special = Int(record, "special");
        if (special > 0) g.Effects.Add(special);
        return g;
    }
}
