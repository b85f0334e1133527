using System.Numerics;
using System.Text.Json.Nodes;

namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// The play-session record behind the results screen: the session tallies (kills by class, attacks per
/// weapon category), the raw score components below the 9-digit cap, and the timed missions cleared.
/// </summary>
public sealed class PlayRecord
{
    /// <summary>Kills by enemy class, six classes.</summary>
    public readonly int[] EnemyKills = new int[6];

    /// <summary>Attacks by weapon category 0-9 (category 10 counts under 0).</summary>
    public readonly int[] WeaponAttacks = new int[10];

    /// <summary>Kills counted toward the weapon arts, by weapon category modulo 10.</summary>
    public readonly int[] ArtKills = new int[10];

    /// <summary>The timed missions cleared.</summary>
    public readonly HashSet<int> TimeTrials = [];

    /// <summary>Counts a new attack under the weapon's category (category 10 counts under 0), capped at 65535.</summary>
    public void Attacked(int weaponCategory)
    {
        // Category 10 folds into 0, and any other value outside 0-9 is clamped to the nearer end,
        // so 11 counts under 9.
        int category = weaponCategory == 10 ? 0 : Math.Clamp(weaponCategory, 0, 9);
        WeaponAttacks[category] = Math.Min(65535, WeaponAttacks[category] + 1);
    }

    /// <summary>
    /// Counts a player action: actions 54-140 set flag 183 and actions 184-223 flag 185. Any action
    /// from 55 on resets the weapon streak, and actions 77, 96, 224-227 and 232-235 count a heal
    /// (capped at 1000).
    /// </summary>
    public void Acted(int action, int[] flags)
    {
        // flags is indexed here without a length check, so it must reach index 185 whenever these
        // actions can occur.
        if (action is >= 54 and < 141)
        {
            flags[183] = 1;
        }

        if (action is >= 184 and < 224)
        {
            flags[185] = 1;
        }

        // Action 54 sets flag 183 but, being below 55, leaves the weapon streak and the heal count
        // alone.
        if (action < 55)
        {
            return;
        }

        _weaponStreak = 0;
        if (action is 77 or 96 or >= 224 and <= 227 or >= 232 and <= 235)
        {
            HealCount = Math.Min(1000, HealCount + 1);
        }
    }

    /// <summary>
    /// Counts a kill by the slain enemy's class and adds to the streak score: the max HP, plus half the
    /// max HP per streak kill of the same class and per streak hit with the same weapon category,
    /// capped at 999999999. A class change resets the kill streak. For actions below 40 with a weapon
    /// category, the same category grows the weapon streak and a new one resets it.
    /// </summary>
    public void RecordKill(int enemyClass, int maxHp, int action, int? ashleyWeaponCategory)
    {
        int index = enemyClass & 0x7;
        // enemyClass & 0x7 can yield 6 or 7. Those kills are not tallied, but they still drive the
        // kill streak below.
        if (index < EnemyKills.Length)
        {
            EnemyKills[index] = Math.Min(65535, EnemyKills[index] + 1);
        }

        // _streakClass starts at -1, so the first kill of any class counts as a change. Its streak
        // starts at 0, and it scores the plain max HP.
        if (_streakClass != index)
        {
            _streakClass = index;
            _streakKills = 0;
        }
        else if (_streakKills < 100)
        {
            _streakKills++;
        }

        // This uses the weapon streak from before this kill's update, and the halves truncate. Max
        // HP 200, kill streak 2 and weapon streak 1 give 200 + 200 + 100 = 500.
        StreakScore = Math.Min(999999999L, StreakScore + maxHp + maxHp * _streakKills / 2 + maxHp * _weaponStreak / 2);
        // An action from 40 on, or no weapon category, leaves the weapon streak untouched.
        int? weaponCategory = action < 40 ? ashleyWeaponCategory : null;
        if (weaponCategory is int category)
        {
            if (_streakCategory != category)
            {
                _streakCategory = category;
                _weaponStreak = 0;
            }
            else if (_weaponStreak < 100)
            {
                _weaponStreak++;
            }
        }
    }

    /// <summary>
    /// The map completion percentage: each distinct visited room counts when its bit is set in the
    /// coverage masks (32 rooms a mask, the first 512 rooms); a visited room 55 also counts room 54.
    /// The tally is taken over 361 rooms and never drops below the previous best.
    /// </summary>
    /// <param name="rooms">The map rooms (x, y).</param>
    /// <param name="countedMasks">The coverage table, 32 rooms per mask.</param>
    /// <param name="visited">The visited rooms.</param>
    /// <param name="bestPercent">The previous best percentage, kept when higher.</param>
    public static int MapPercent(IReadOnlyList<(int X, int Y)> rooms, IReadOnlyList<long> countedMasks, IReadOnlySet<(int X, int Y)> visited, int bestPercent)
    {
        HashSet<int> counted = [];
        HashSet<(int X, int Y)> seen = [];
        for (int i = 0; i < rooms.Count; i++)
        {
            // seen.Add runs whether or not the room is visited, so only the first index of a
            // repeated (x, y) can ever count.
            if (seen.Add(rooms[i]) && visited.Contains(rooms[i]))
            {
                counted.Add(i);
            }
        }

        // This goes by index, not position. Counted index 55 pulls in index 54, which must still
        // pass its own mask bit below.
        if (counted.Contains(55))
        {
            counted.Add(54);
        }

        int tally = 0;
        foreach (int index in counted)
        {
            // Index 70 reads mask 70 >> 5 = 2, bit 70 & 31 = 6. Indices from 512 on, or past the
            // last mask, never count, and only the low 32 bits of each mask are read.
            if (index < 16 * 32 && index >> 5 < countedMasks.Count && ((countedMasks[index >> 5] >> (index & 31)) & 1) != 0)
            {
                tally++;
            }
        }

        // The percentage uses integer division, so 180 rooms give 18000 / 361 = 49.
        return Math.Max(bestPercent, tally * 100 / 361);
    }

    /// <summary>
    /// Reconstructs <see cref="MapPercent(IReadOnlyList{ValueTuple{int, int}}, IReadOnlyList{long}, IReadOnlySet{ValueTuple{int, int}}, int)"/>
    /// from a saved card's "rooms" and "counted" arrays. A missing card or a card without both arrays
    /// yields 0.
    /// </summary>
    /// <param name="card">The saved card, or null.</param>
    /// <param name="visited">The visited rooms.</param>
    /// <param name="bestPercent">The previous best percentage, kept when higher.</param>
    public static int MapPercentFromJson(JsonObject? card, IReadOnlySet<(int, int)> visited, int bestPercent)
    {
        // A missing or incomplete card returns 0, not bestPercent.
        if (card?["rooms"] is not JsonArray roomsArray || card["counted"] is not JsonArray countedArray)
        {
            return 0;
        }

        var rooms = new (int, int)[roomsArray.Count];
        for (int i = 0; i < roomsArray.Count; i++)
        {
            // Malformed entries stay (0, 0) and keep their index, so the masks still line up. They
            // do claim the (0, 0) position ahead of any later room there.
            if (roomsArray[i] is JsonArray pair && pair.Count >= 2)
            {
                rooms[i] = (pair[0]?.GetValue<int>() ?? 0, pair[1]?.GetValue<int>() ?? 0);
            }
        }

        var masks = new long[countedArray.Count];
        for (int i = 0; i < countedArray.Count; i++)
        {
            masks[i] = countedArray[i]?.GetValue<long>() ?? 0;
        }

        return MapPercent(rooms, masks, visited, bestPercent);
    }

    /// <summary>Sets flag 184 and, unless it is a chain before story stage 10, steps the ability points toward the next requirement.</summary>
    public void CountAbilityPoint(bool chain, int storyStage, IReadOnlyList<int> requirements, int[] flags)
    {
        if (flags.Length > 184)
        {
            flags[184] = 1;
        }

        if (chain && storyStage < 10)
        {
            return;
        }

        // Points stop at the current requirement, and nothing more is counted once every
        // requirement has been reclaimed.
        if (AbilitiesReclaimed < requirements.Count && AbilityPoints < requirements[AbilitiesReclaimed])
        {
            AbilityPoints++;
        }
    }

    /// <summary>True while unreclaimed ability points are pending.</summary>
    public bool AbilityDue(IReadOnlyList<int> requirements)
        => AbilitiesReclaimed < requirements.Count && AbilityPoints >= requirements[AbilitiesReclaimed];

    /// <summary>The weapon arts learned in one weapon category, 0-4.</summary>
    public static int ArtsLearned(int category, System.Collections.Generic.ICollection<int> arts)
    {
        int learned = 0;
        // Only consecutive arts from the first are counted, so a gap stops the count. Category 2
        // with one art learned checks flag 184 + 4 + 1 = 189.
        while (learned < 4 && arts.Contains(184 + (category - 1) * 4 + learned))
        {
            learned++;
        }
        return learned;
    }

    /// <summary>The weapon art flag this kill earns, or -1 when none is due.</summary>
    public int ArtDue(int weaponCategory, System.Collections.Generic.ICollection<int> arts, System.Func<int, int, int> thresholdAt)
    {
        if (weaponCategory <= 0)
        {
            return -1;
        }
        // Kills and thresholds are keyed by category modulo 10, so category 10 reads slot 0, while
        // the returned flag uses the category as given.
        int kind = weaponCategory % 10;
        int learned = ArtsLearned(weaponCategory, arts);
        if (learned >= 4 || ArtKills[kind] < thresholdAt(kind, learned))
        {
            return -1;
        }
        return 184 + (weaponCategory - 1) * 4 + learned;
    }

    /// <summary>
    /// Counts a kill toward the weapon category's next art, from story stage 10 on, while fewer than
    /// four arts are learned and the count is below the next art's threshold. Category 10 counts under 0.
    /// </summary>
    public void CountArtKill(int weaponCategory, int storyStage, System.Collections.Generic.ICollection<int> arts, System.Func<int, int, int> thresholdAt)
    {
        if (storyStage < 10)
        {
            return;
        }
        int kind = weaponCategory % 10;
        // Kind 0 looks up category 10's arts, the same flag group ArtDue uses for category 10.
        int learned = ArtsLearned(kind == 0 ? 10 : kind, arts);
        if (learned >= 4)
        {
            return;
        }
        // Counting stops at the threshold, which is exactly the count ArtDue needs to return an
        // art.
        if (ArtKills[kind] < thresholdAt(kind, learned))
        {
            ArtKills[kind]++;
        }
    }

    /// <summary>Adds the heal bonus to the other score: 100,000 minus 100 per heal counted this session (floored at zero), capped at 999999999, then clears the heal count.</summary>
    public void ApplyHealBonus()
    {
        // 30 heals give 100000 - 3000 = 97000, and 1000 heals give nothing.
        OtherScore = Math.Min(999999999L, OtherScore + Math.Max(0, 100000 - 100 * HealCount));
        HealCount = 0;
    }

    /// <summary>Records a clear: the best clear time and map percentage, and the titles the run
    /// earned by its time, learned arts and abilities, saves and the event flags.</summary>
    public void RecordClear(long playFrames, int mapPercent, int[] flags, ICollection<int> arts, ICollection<int> abilities)
        => RecordClear(ref BestClearMinutes, ref BestMapPercent, ref Titles, Clears, RunSaveCount, ClearUseTracked,
            playFrames, mapPercent, flags, arts, abilities);

    /// <summary>The clear's rule over the given record fields; the Godot field records its clear through it too.</summary>
    internal static void RecordClear(ref long bestClearMinutes, ref int bestMapPercent, ref uint titles, int clears,
        int runSaveCount, bool clearUseTracked, long playFrames, int mapPercent, int[] flags, ICollection<int> arts,
        ICollection<int> abilities)
    {
        long minutes = playFrames / 3600;
        if (clears == 1 || minutes < bestClearMinutes) bestClearMinutes = minutes;
        bestMapPercent = mapPercent;
        // Clearing in under 600 minutes earns this title.
        if (bestClearMinutes < 600) titles |= 0x2;
        if (Enumerable.Range(184, 40).All(arts.Contains)) titles |= 0x4000;
        // Abilities 22 to 53 are needed except 33, 36, 38 and 39.
        if (Enumerable.Range(22, 32).Where(id => id is not (33 or 36 or 38 or 39)).All(abilities.Contains))
            titles |= 0x8000;
        if (runSaveCount == 0) titles |= 0x10000;
        if (clearUseTracked)
            for (int index = 0; index < 3; index++)
                if (flags[183 + index] == 0) titles |= 0x20000u << index;
        for (int index = 0; index < 6; index++)
            if (flags[204 + index] != 0) titles |= 0x10u << index;
        if (flags[899] != 0) titles |= 0x1000;
        if (flags[903] != 0) titles |= 0x2000;
    }

    /// <summary>The session's results score: the best clear time once a mission is cleared, otherwise the play frames divided by 3600.</summary>
    public long Reckon(ResultsState results, long playFrames)
        => results.Reckon(EnemyKills, WeaponAttacks, MaxChain, Clears, TimeTrials.Count, Clears > 0 ? BestClearMinutes : playFrames / 3600L, StreakScore, OtherScore);

    /// <summary>The highest chain so far this session.</summary>
    public int MaxChain;

    /// <summary>Field saves this session.</summary>
    public int SaveCount;

    /// <summary>Run saves this session.</summary>
    public int RunSaveCount;

    /// <summary>The best map percentage so far.</summary>
    public int BestMapPercent;

    /// <summary>Whether clear use is tracked; set by default.</summary>
    public bool ClearUseTracked = true;

    /// <summary>The clears counted this session.</summary>
    public int Clears;

    /// <summary>The best clear time, used by the results in place of the play time once a mission is cleared.</summary>
    public long BestClearMinutes;

    /// <summary>The title bits; the low 16 count towards <see cref="TitleCount"/>.</summary>
    public uint Titles;

    /// <summary>The ability points earned against the requirement list.</summary>
    public int AbilityPoints;

    /// <summary>The abilities already reclaimed, indexing the requirement list.</summary>
    public int AbilitiesReclaimed;

    /// <summary>Heals counted this session (capped at 1000), read by the heal bonus.</summary>
    public int HealCount;

    /// <summary>The play frames counted.</summary>
    public long PlayFrames;

    /// <summary>The kill streak score, capped at 999999999.</summary>
    public long StreakScore;

    /// <summary>The number of titles held in the low 16 bits of <see cref="Titles"/>.</summary>
    public int TitleCount => BitOperations.PopCount(Titles & 0xFFFFu);

    /// <summary>The other score, including the heal bonus, capped at 999999999.</summary>
    public long OtherScore;

    private int _streakClass = -1;

    private int _streakKills;

    private int _streakCategory = -1;

    private int _weaponStreak;
}
