/*
 * Computes a score from play statistics, maps it to a rank, and runs a timed slot-reel sequence
 * that picks a reward. ResultsTables.Load reads point tables, rank thresholds and reels from JSON,
 * and ResultsState.Configure installs them. Open resets every counter and chooses a reel. Step is
 * then called once per frame and moves through four phases until it sets Result and returns false.
 * Sound and StopSound receive numeric cue ids along the way.
 */
using System;
using System.Text.Json.Nodes;

namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// Reels holds arrays of (Icon, Count) stops, and Stop reads entries 0 to 15 of the chosen reel.
/// </summary>
public sealed record ResultsTables(int[] KillPoints, int[] AttackPoints, int[] TitleThresholds, long[] ScoreThresholds, (int Icon, int Count)[][] Reels)
{
    public static readonly ResultsTables Empty = new([], [], [], [], []);

    /// <summary>
    /// A null object returns the shared Empty. Missing or non-array keys load as empty arrays. Each
    /// reel slot is read as a two-element array of icon then count, with explicit casts.
    /// </summary>
    public static ResultsTables Load(JsonObject? tables)
    {
        int[] Ints(string key)
        {
            if (tables?[key] is not JsonArray a) return [];
            var r = new int[a.Count]; for (int i = 0; i < a.Count; i++) r[i] = (int)a[i]!; return r;
        }
        long[] Longs(string key)
        {
            if (tables?[key] is not JsonArray a) return [];
            var r = new long[a.Count]; for (int i = 0; i < a.Count; i++) r[i] = (long)a[i]!; return r;
        }
        if (tables is null) return Empty;
        var reels = Array.Empty<(int, int)[]>();
        if (tables["reels"] is JsonArray reelsJson)
        {
            reels = new (int, int)[reelsJson.Count][];
            for (int i = 0; i < reelsJson.Count; i++)
            {
                var slots = reelsJson[i]!.AsArray();
                reels[i] = new (int, int)[slots.Count];
                for (int j = 0; j < slots.Count; j++)
                {
                    var pair = slots[j]!.AsArray();
                    reels[i][j] = ((int)pair[0]!, (int)pair[1]!);
                }
            }
        }
        return new ResultsTables(Ints("kill_points"), Ints("attack_points"), Ints("title_thresholds"), Longs("score_thresholds"), reels);
    }
}

public sealed class ResultsState
{
    private readonly Func<int> _random;
    private ResultsTables _tables = ResultsTables.Empty;
    public Action<int>? Sound;
    public Action<int>? StopSound;
    /// <summary>
    /// When no source is supplied, Random.Shared provides the starting selection.
    /// </summary>
    public ResultsState(Func<int>? random = null) => _random = random ?? (() => System.Random.Shared.Next());
    public bool Showing { get; private set; }
    public bool Ending { get; private set; }
    public int Score { get; private set; }
    public int Percent { get; private set; }
    public int ShownScore { get; private set; }
    public int ShownPercent { get; private set; }
    public int RankIndex { get; private set; }
    public int ReelIndex { get; private set; }
    public int Timer { get; private set; }
    public int Phase { get; private set; }
    public int PhaseTimer { get; private set; }
    public int Speed { get; private set; }
    public int Slide { get; private set; }
    public int Selection { get; private set; }
    public (int Icon, int Count) Result { get; private set; }
    public void Configure(ResultsTables? tables) => _tables = tables ?? ResultsTables.Empty;
    /// <summary>
    /// Kills and attacks are weighted element-wise against their tables, up to the shorter length.
    /// maxChain adds itself times a tier multiplier; for example, a chain of 12 adds 12*40=480.
    /// Each time trial adds 20000 and each clear 100000. With at least one clear and under 600
    /// minutes, the total is doubled below 300 minutes, raised by half below 540, and otherwise
    /// raised by a quarter; for example, 200000 at 400 minutes becomes 300000. Streak and other are
    /// added after that bonus, and the sum is capped at 999999999.
    /// </summary>
    public long Reckon(int[] kills, int[] attacks, int maxChain, int clears, int timeTrials, long playMinutes, long streak, long other)
    {
        long total = 0;
        for (int i = 0; i < kills.Length && i < _tables.KillPoints.Length; i++) total += (long)kills[i] * _tables.KillPoints[i];
        for (int i = 0; i < attacks.Length && i < _tables.AttackPoints.Length; i++) total += (long)attacks[i] * _tables.AttackPoints[i];
        int mult = maxChain switch
        {
            <= 5 => 10,
            <= 10 => 20,
            <= 15 => 40,
            <= 20 => 80,
            <= 25 => 160,
            <= 30 => 320,
            <= 50 => 640,
            _ => 1280
        };
        total += maxChain * mult;
        total += timeTrials * 20000L + clears * 100000L;
        if (clears > 0 && playMinutes < 600) total = playMinutes switch
        {
            < 300L => total * 2L,
            < 540L => total + (total / 2L),
            _ => total + (total / 4L)
        };

        total += streak + other;
        return Math.Min(999999999L, total);
    }
    /// <summary>
    /// Returns the first of up to 16 ranks whose title and score thresholds are both met, so
    /// earlier entries take precedence. With none met, or with empty tables, the result is rank 15.
    /// </summary>
    public int Rank(long score, int titles)
    {
        for (int i = 0; i < 16 && i < _tables.TitleThresholds.Length && i < _tables.ScoreThresholds.Length; i++)
            if (titles >= _tables.TitleThresholds[i] && score >= _tables.ScoreThresholds[i]) return i;
        return 15;
    }
    /// <summary>
    /// With no reel at ReelIndex, or an empty one, the fallback is (13, 0).
    /// </summary>
    public (int Icon, int Count) Stop(int index) => _tables.Reels.Length <= ReelIndex || _tables.Reels[ReelIndex].Length == 0 ? (13, 0) : _tables.Reels[ReelIndex][index & 15];
    public void Open(int score, int percent, int titles, int strength, int intelligence, int agility, bool ending = false)
    {
        Ending = ending;
        this.Score = score;
        Percent = percent;
        RankIndex = Rank(score, titles);
        // Reel 0 when strength is lowest (ties included), otherwise 1 when intelligence is lowest,
        // otherwise 2. For example, strength 5, intelligence 3 and agility 7 picks reel 1.
        ReelIndex = intelligence >= strength && agility >= strength ? 0 : strength >= intelligence && agility >= intelligence ? 1 : 2;
        // The high nibble is the random stop index, and the low nibble is set to 8, the value
        // phase 1 waits for before stopping.
        Selection = _random() & 0xF0 | 8;
        Timer = Phase = PhaseTimer = Speed = Slide = ShownScore = ShownPercent = 0;
        Result = (0, 0);
        Showing = true;
    }
    public bool Step(bool circle)
    {
        if (!Showing) return false;
        // Phase 0 counts up the score and percent and spins the reel up. Phase 1 decelerates until
        // the low nibble is back at 8. Phase 2 holds for up to 450 steps or until circle. Phase 3
        // waits 8 steps, then publishes Result.
        switch (Phase)
        {
            case 0:
                // Ending mode has no spin: it only counts, with Timer capped at 4096, and circle
                // jumps straight to phase 3.
                if (Ending)
                {
                    Timer = Math.Min(4096, Timer + 1);
                    Count();
                    if (circle) { Phase = 3; PhaseTimer = 0; }
                    return true;
                }
                // Circle before step 273 skips the count-up. The timer is set so the next
                // increment lands on 273, both displays show their final values, and the press is
                // consumed so it cannot also stop the reel in the same step.
                if (circle && Timer < 273) { Timer = 272; ShownScore = Score; ShownPercent = Percent; circle = false; }
                Timer++;
                Count();
                // Selection advances by Speed/8 each step and wraps at 256; at Speed 48 that is 6
                // per step.
                if (Timer >= 273) Selection = (Selection + Speed / 8) & 0xFF;
                // From step 289, Speed ramps up by one per step to 48, with Slide tracking it.
                // Reaching 8 starts cues 116 and 117.
                if (Timer > 288 && Speed < 48)
                {
                    Speed = ++Slide;
                    if (Speed == 8) { Sound?.Invoke(116); Sound?.Invoke(117); }
                }
                // At full speed, the reel starts slowing on circle, or on its own after step 2072.
                if (Speed == 48 && (circle || Timer > 2072))
                {
                    if (circle) Sound?.Invoke(118);
                    Phase = 1;
                }
                break;
            case 1:
                Timer++;
                Selection = (Selection + Speed / 8) & 0xFF;
                // Speed drops by one per step down to 8. At that speed Selection moves one per
                // step, so its low nibble returns to 8 within 16 steps.
                if (Slide > 0) Slide--;
                if (Speed > 8) Speed--;
                else if ((Selection & 0x0F) == 8)
                {
                    Phase = 2;
                    PhaseTimer = 0;
                    StopSound?.Invoke(116);
                    StopSound?.Invoke(117);
                    Sound?.Invoke(119);
                    Sound?.Invoke(120);
                }
                break;
            case 2:
                Timer++;
                if (!circle && ++PhaseTimer <= 450) break;
                Phase = 3; PhaseTimer = 0; break;
            case 3:
                if (++PhaseTimer >= 8)
                {
                    // Selection >> 4 gives the stop index 0 to 15 on the chosen reel.
                    Result = Stop(Selection >> 4);
                    Showing = false;
                    return false;
                }
                break;
        }
        return true;
    }
    /// <summary>
    /// Score counts up while Timer-32 runs from 32 to 63, showing (Score&gt;&gt;5)*(score-32)
    /// clamped to Score; for example, Score 6400 at Timer 80 shows 200*16=3200. From 64 on, it
    /// shows the full value. Percent follows over Timer 144 to 176: proportionally when Percent is
    /// at least 32, otherwise by one per step. Cues 114 and 115 mark each start and end, and cues
    /// 119 and 120 fire at Timer 208.
    /// </summary>
    private void Count()
    {
        int score = Timer - 32, percent = Timer - 112;
        ShownScore = score < 32 ? 0 : score < 64 ? Math.Min(Score, (Score >> 5) * (score - 32)) : Score;
        if (score == 32 || percent == 32) Sound?.Invoke(114);
        if (score == 64 || percent == 64) Sound?.Invoke(115);
        if (Timer == 208) { Sound?.Invoke(119); Sound?.Invoke(120); }
        if (percent >= 64) ShownPercent = Percent;
        else if (percent >= 32) ShownPercent = Percent >= 32 ? Percent * (percent - 32) / 32 : Math.Min(Percent, ShownPercent + 1);
    }
}
