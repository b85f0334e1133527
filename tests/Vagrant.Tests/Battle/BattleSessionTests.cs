/*
 * Tests BattleSession's static and per-frame steps one at a time. A BattleResolver is built on a
 * proxy rule table that knows one attack, and lambdas record whatever the session hands them.
 * Blows come from Resolve or are built by hand, and are landed through LandBlow; its outcome
 * callback applies each target with ApplyOutcome and the same HP-flooring Strike. The clock,
 * strike, cast, sphere and ability-window steps are called repeatedly. The counters they keep
 * travel by ref in locals, which the test reads between calls.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Reflection;
using System.Text.Json.Nodes;
using Solderen.Games.Vagrant.Battle;
using Solderen.Games.Vagrant.Installation;
using Solderen.Games.Vagrant.Runtime;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

public class BattleSessionTests
{
    // Effect 58 (HP damage), prerequisite 1 (any target), hit code 2 (sure hit), reckoning 15
    // (factor x 5, spread by the bell), factor 4: 20 damage with the middle random below.
    private static readonly ActionEffect Blow = new(58u | 1u << 7 | 2u << 13 | 15u << 16 | 4u << 22);
    // The attack: a risk cost (kind 2) of 5.
    private static readonly ActionRecord Attack = new(1, 0, 2, 5, new int[4], new int[4], 0, 0, false, [Blow, new ActionEffect(0)]);

    /// <summary>The battle tables as the resolver reads them: only the attack, no status groups.</summary>
    public class Rules : DispatchProxy
    {
        /// <summary>
        /// Every IBattleRules call is answered by method name alone, whatever its arguments. Action
        /// returns the single attack for any id, and Status returns a default instance of the
        /// method's declared return type. StatusGroup returns 0u, CrippledBit returns -1, and
        /// anything else returns a boxed int 0.
        /// </summary>
        protected override object Invoke(MethodInfo method, object[] args) => method.Name switch
        {
            "Action" => Attack,
            "Status" => Activator.CreateInstance(method.ReturnType),
            "StatusGroup" => 0u,
            "CrippledBit" => -1,
            _ => 0,
        };
    }

    /// <summary>
    /// Invoke keeps no state, so one proxy shared by every test carries nothing from one test to
    /// the next.
    /// </summary>
    private static readonly IBattleRules Table = DispatchProxy.Create<IBattleRules, Rules>();

    /// <summary>
    /// Every fighter gets Mp 10 of 10, Side 4 and the same name, so tests tell fighters apart only
    /// by reference.
    /// </summary>
    private static BattleFighter Fighter(int hp, int limbs = 0)
    {
        var c = new BattleFighter { Hp = hp, MaxHp = hp, Mp = 10, MaxMp = 10, Side = 4, Name = "Fighter" };
        // Limb HP is hp / limbs in integer division: Fighter(30, 2) gets two limbs of 15, and any
        // remainder is dropped.
        for (int i = 0; i < limbs; i++) c.Limbs.Add(new BattleLimb { Hp = hp / limbs, MaxHp = hp / limbs });
        return c;
    }

    // The field's strike: HP goes down, never below zero.
    private static void Strike(BattleFighter c, int damage, bool flinch, bool front) => c.Hp = Math.Max(0, c.Hp - damage);

    /// <summary>
    /// Fixes the geometry: the attacker stands at (0, 0, -200), everyone else at the origin, and
    /// every fighter faces the given angle. Effect ids land in effects, while texts, "broken" and
    /// "stagger" land in shown, so a test reads the whole landing from those lists and from HP.
    /// </summary>
    private static void Land(BattleResolution blow, BattleResolver resolver, BattleFighter attacker, BattleFighter ashley,
        List<string> shown, List<int> effects, Action<BattleFighter> struck = null, List<bool> fronts = null, float facing = 0f)
        => BattleSession.LandBlow(blow, resolver, attacker, ashley,
            c => ReferenceEquals(c, attacker) ? new Vector3(0, 0, -200) : Vector3.Zero, _ => facing,
            (id, a, t, bone) => effects.Add(id), c => shown.Add("broken"), (c, text) => shown.Add(text),
            (o, action, front) =>
            {
                // Records the front flag LandBlow derived from position and facing before the
                // outcome is applied with it.
                fronts?.Add(front);
                BattleSession.ApplyOutcome(o, Table, ashley, action, true, front, Strike, (c, text) => shown.Add(text), c => shown.Add("broken"), (s, b) => { });
            },
            c => struck?.Invoke(c), () => shown.Add("stagger"));

    [Fact]
    public void AshleysAttackLandsOnEnemy_HpRiskAndDeathFollowTheRules()
    {
        // Random answers n / 2 for every draw, the middle value the Blow comment relies on, so
        // each hit in this test is 20.
        var resolver = new BattleResolver(Table, n => n / 2);
        var ashley = Fighter(200);
        var enemy = Fighter(30, limbs: 2);
        var shown = new List<string>();
        var effects = new List<int>();
        BattleFighter struck = null;

        // 30 HP minus 20 leaves 10. Each 15-HP limb loses 10 to reach 5, so the 20 is split evenly
        // across the two limbs. Ashley takes the attack's risk cost of 5.
        var first = resolver.Resolve(1, ashley, ashley, [(enemy, enemy.Struck)], true);
        Land(first, resolver, ashley, ashley, shown, effects, c => struck = c);

        Assert.Equal(5, ashley.Risk);
        Assert.Equal(10, enemy.Hp);
        Assert.Equal([5, 5], enemy.Limbs.ConvertAll(l => l.Hp));
        Assert.Same(enemy, struck);
        Assert.True(resolver.Landed);
        Assert.Equal(20, resolver.LastDamage);
        Assert.Equal(30, enemy.Timer);
        Assert.Equal([1], effects);

        // A second 20 on 10 HP ends at 0 rather than -10, through Strike's floor, and risk climbs
        // to 10.
        var second = resolver.Resolve(1, ashley, ashley, [(enemy, enemy.Struck)], true);
        Land(second, resolver, ashley, ashley, shown, effects);
        Assert.Equal(10, ashley.Risk);
        Assert.Equal(0, enemy.Hp);
        Assert.Equal(1, enemy.FelledBy);

        // The battle clock finds the enemy at zero and it dies; Ashley's risk cools by one.
        var session = new BattleSession();
        // act, clock and mend persist between StepClocks calls through ref. They start at zero
        // here, and only clock is read back.
        int act = 0, clock = 0, mend = 0;
        var died = new List<BattleFighter>();
        session.StepClocks(false, false, 2, ref act, ref clock, ref mend, ashley, [ashley, enemy], Table,
            resolver.Random, resolver.Bell, (c, harm) => { }, died.Add);
        Assert.Equal([enemy], died);
        Assert.Equal(9, ashley.Risk);
        // With a frame step of 2, the clock moves on the first call, from 0 to 2.
        Assert.Equal(2, clock);
    }

    [Fact]
    public void LandBlow_MissVoidCrateAndSideOfTheBlow()
    {
        var resolver = new BattleResolver(Table, n => n / 2);
        var ashley = Fighter(200);
        var enemy = Fighter(30);
        var shown = new List<string>();
        var effects = new List<int>();
        // Builds a resolution without Resolve: one whole-body outcome (limb -1) on the given
        // fighter with HpMode 1 and Hp 7. Kind is whatever the test passes, and Void is set when
        // lost is true.
        BattleResolution Hand(BattleFighter who, int kind, bool lost = false)
        {
            var r = new BattleResolution { Record = Attack, Caster = ashley };
            r.Targets.Add(new BattleOutcome { Who = who, Limb = -1, Kind = kind, Void = lost, HpMode = 1, Hp = 7 });
            return r;
        }

        // Kind 4 is expected to show only "Miss", leave HP at 30 and leave Landed false.
        Land(Hand(enemy, 4), resolver, ashley, ashley, shown, effects);
        Assert.Equal(["Miss"], shown);
        Assert.Equal(30, enemy.Hp);
        Assert.False(resolver.Landed);

        // A void outcome leaves HP at 30. By now effects holds 39 twice across the miss and this
        // landing.
        Land(Hand(enemy, 0, lost: true), resolver, ashley, ashley, shown, effects);
        Assert.Equal([39, 39], effects);
        Assert.Equal(30, enemy.Hp);

        // A Cube fighter with 1 HP drops to 0 under the 7-point hit, and the broken callback is
        // the last thing shown.
        var crate = Fighter(1);
        crate.Cube = true;
        Land(Hand(crate, 0), resolver, ashley, ashley, shown, effects);
        Assert.Equal(0, crate.Hp);
        Assert.Equal("broken", shown[^1]);

        // Facing 0 looks along -Z, where the attacker stands: a blow from the front; turned about
        // (2048), from behind. A blow on Ashley staggers her.
        var fronts = new List<bool>();
        Land(Hand(ashley, 0), resolver, enemy, ashley, shown, effects, fronts: fronts);
        Land(Hand(ashley, 0), resolver, enemy, ashley, shown, effects, fronts: fronts, facing: 2048f);
        Assert.Equal([true, false], fronts);
        // Two 7-point hits on Ashley's 200 HP leave 186.
        Assert.Equal(186, ashley.Hp);
        Assert.Equal("stagger", shown[^1]);
    }

    [Fact]
    public void ApplyOutcome_HealCapsMindRiskStatsAndStatusOrder()
    {
        var ashley = Fighter(100);
        var enemy = Fighter(100, limbs: 1);
        enemy.Hp = 95; enemy.Limbs[0].Hp = 40; enemy.Limbs[0].MaxHp = 50; enemy.Risk = 30; enemy.Strength = 998;
        var shown = new List<string>();
        var grown = new List<(int, int)>();
        void Apply(BattleOutcome o) => BattleSession.ApplyOutcome(o, Table, ashley, -1, true, true, Strike,
            (c, text) => shown.Add(text), c => shown.Add("broken"), (s, b) => grown.Add((s, b)));

        // Traced against the asserts below: HP 95 + 20 stops at MaxHp 100, so the text shows only
        // +5. The limb's 40 + 30 stops at its 50. MP 10 under mode 1 with 25 ends at 0, and risk
        // 30 under mode 2 with 10 ends at 20. Strength 998 + 5 stops at 999.
        var heal = new BattleOutcome { Who = enemy, HpMode = 2, Hp = 20, MpMode = 1, Mp = 25, RiskMode = 2, Risk = 10, StrengthMode = 2, Strength = 5 };
        heal.LimbHp[0] = 30;
        heal.Set = 1u << 1;
        heal.Clear = 1u << 1;
        enemy.Status = 1u << 1;
        Apply(heal);
        Assert.Equal(["+5"], shown);
        Assert.Equal(100, enemy.Hp);
        Assert.Equal(50, enemy.Limbs[0].Hp);
        Assert.Equal(0, enemy.Mp);
        Assert.Equal(20, enemy.Risk);
        Assert.Equal(999, enemy.Strength);
        // Cleared, then set again.
        Assert.Equal(1u << 1, enemy.Status);

        // Ashley's stats are grown by the host; a lowered maximum is not applied.
        Apply(new BattleOutcome { Who = ashley, StrengthMode = 1, Strength = 3, MaxHpMode = 1, MaxHp = 9 });
        // StrengthMode 1 with 3 reaches the grow callback as (0, -3) instead of changing Ashley
        // directly. MaxHpMode 1 with 9 leaves MaxHp at 100.
        Assert.Equal([(0, -3)], grown);
        Assert.Equal(100, ashley.MaxHp);
    }

    [Fact]
    public void ApplyOutcome_OpposedGearStatusesLeaveGearStrengthAsItWas()
    {
        var ashley = Fighter(100);
        var enemy = Fighter(100);
        enemy.Intelligence = 100; enemy.Blade.Strength = 50; enemy.Shield.Strength = 40;
        void Apply(BattleOutcome o) => BattleSession.ApplyOutcome(o, Table, ashley, -1, true, true, Strike,
            (c, text) => { }, c => { }, (s, b) => { });

        // Seven percent of intelligence 100 raises the gear by 7 (bit 20), then lowers it by 7 (bit 19).
        Apply(new BattleOutcome { Who = enemy, Set = 1u << 20 });
        Assert.Equal(57, enemy.Blade.Strength);
        Apply(new BattleOutcome { Who = enemy, Set = 1u << 19 });
        // After the opposed status is set, the blade reads 43, 7 below its base of 50, so the
        // earlier +7 no longer counts.
        Assert.Equal(43, enemy.Blade.Strength);
        // Clearing both bits at once must return the blade to exactly 50. The shield, which
        // neither status moved, must stay at 40.
        Apply(new BattleOutcome { Who = enemy, Clear = 1u << 19 | 1u << 20 });

        Assert.Equal(50, enemy.Blade.Strength);
        Assert.Equal(40, enemy.Shield.Strength);
    }

    [Fact]
    public void ApplyRelease_CreditsAshleysRiskActionsAndStopsWhenSheFalls()
    {
        var ashley = Fighter(10);
        var other = Fighter(10);
        var r = new BattleResolution { Record = Attack, Caster = ashley };
        r.Targets.Add(new BattleOutcome { Who = ashley });
        r.Targets.Add(new BattleOutcome { Who = other });
        var applied = new List<(BattleFighter, int)>();
        // With Ashley as caster, both outcomes are applied, each with killer 1.
        BattleSession.ApplyRelease(r, ashley, (o, killer) => applied.Add((o.Who, killer)));
        Assert.Equal([(ashley, 1), (other, 1)], applied);

        applied.Clear();
        ashley.Dead = true;
        r.Caster = other;
        // Once Ashley is dead and another fighter casts, only her own outcome is applied, and it
        // gets killer -1.
        BattleSession.ApplyRelease(r, ashley, (o, killer) => applied.Add((o.Who, killer)));
        Assert.Equal([(ashley, -1)], applied);
    }

    [Fact]
    public void StrikeFrames_CuesLandHoldAndFinish()
    {
        var attacker = Fighter(10);
        attacker.Drawn = true;
        attacker.Category = 2;
        var cues = new List<(int, string)>();
        var events = JsonNode.Parse("[[4, 2], [2, 4, 88], [6, 5, 0]]") as JsonArray;
        // The 10-frame clip and the three cue records give a land at frame 6, and exactly one cue
        // is recorded, at frame 8.
        int landAt = BattleSession.ParseStrikeCues(events, 10, 1, attacker, [11, 12, 13], cues);
        Assert.Equal(6, landAt);
        Assert.Equal([(8, "effect_13_p128")], cues);
        // Without a land record the blow lands half way; a land past the clip stays in it.
        Assert.Equal(5, BattleSession.ParseStrikeCues(null, 10, 1, attacker, [], cues));
        Assert.Equal(9, BattleSession.ParseStrikeCues(JsonNode.Parse("[[-3, 2]]") as JsonArray, 10, 1, attacker, [], cues));

        cues.Add((8, "swing"));
        // Frames starts at 10, with the land at 6 and a hand-added swing cue at frame 8.
        var session = new BattleSession { Phase = BattlePhase.Striking, Frames = 10 };
        bool struck = false, hold = true;
        var log = new List<string>();
        // struck travels between ticks by ref. Across all fifteen ticks below, log gets a single
        // "land".
        void Tick() => session.StepStrikeFrame(true, cues, ref struck, 6, log.Add, () => log.Add("land"), () => hold, () => log.Add("end"));
        for (int i = 0; i < 4; i++) Tick();
        Assert.Equal(["swing", "land"], log);
        // An open ability window holds the swing past its end.
        for (int i = 0; i < 10; i++) Tick();
        // Ten ticks past the clip's end, the session is still Striking because hold returns true;
        // the first tick after hold turns false ends it.
        Assert.Equal(BattlePhase.Striking, session.Phase);
        hold = false;
        Tick();
        Assert.Equal(["swing", "land", "end"], log);
        Assert.Equal(BattlePhase.Free, session.Phase);

        session.Phase = BattlePhase.Striking;
        // When the first argument is false, the step goes straight to Free with null callbacks, so
        // none of them is called on that path.
        session.StepStrikeFrame(false, cues, ref struck, 0, log.Add, null, null, null);
        Assert.Equal(BattlePhase.Free, session.Phase);
    }

    [Fact]
    public void AbilityWindow_OnlyAGoodPressOnANewButtonChains()
    {
        var ashley = Fighter(100);
        var enemy = Fighter(100);
        int[] chain = [22, 23, 0], defense = [0, 0, 0];
        // These counters persist across Window calls by ref, so each call carries on the window
        // the previous one left.
        int landAt = 10, links = 0, lastButton = -1, lastGrade = -1, grades = 0;
        bool attempted = false;
        var used = new List<int>();
        string button = null;
        bool Window(int frames) => BattleSession.StepAbilityWindow(ashley, enemy, ashley, true, true, null,
            chain, defense, frames, ref landAt, ref links, ref lastButton, ref attempted, ref lastGrade, ref grades,
            b => b == button, () => 0, _ => { }, (g, i) => { }, (id, c) => used.Add(id), c => { }, c => { });

        // Pressed two frames after the landing: grade 2, the ability fires and the chain moves on.
        button = "ps_circle";
        // landAt 10 and 8 frames are two frames apart, which grades 2. Ability 22 from the chain's
        // first slot fires and links becomes 1.
        Window(8);
        Assert.Equal(2, lastGrade);
        Assert.Equal([22], used);
        Assert.Equal(1, links);
        Assert.Equal(4, landAt);
        // The same button again is graded but does nothing.
        Window(3);
        Assert.Equal([22], used);
        Assert.True(attempted);

        // Too early: grade 0, and the press is spent.
        attempted = false; landAt = 10; lastButton = -1;
        button = "ps_triangle";
        // 30 frames against a landAt of 10 grades 0, and no ability is used.
        Window(30);
        Assert.Equal(0, lastGrade);
        Assert.Equal([22], used);
        // grades counts every graded press across the three calls, including the repeated circle
        // that did nothing, so it reaches 3.
        Assert.Equal(3, grades);
    }

    [Fact]
    public void AssignAbilities_FillsEachKindByRangeInLearnedOrder()
    {
        int[] chain = [30, 0, 0], defense = [0, 0, 0];
        // Chain-range ids fill the three chain slots in learned order, 25, 24 and 27, overwriting
        // the 30 it held; 26 comes fourth and finds no slot. 40 and 41 fill defense and its last
        // slot becomes 0. 2 goes to neither.
        BattleSession.AssignAbilities([40, 25, 2, 24, 27, 26, 41], chain, defense);
        Assert.Equal([25, 24, 27], chain);
        Assert.Equal([40, 41, 0], defense);
    }

    /// <summary>
    /// Logs the calls the test checks as strings in Calls. Waiting and EnemyActive are switches the
    /// test flips. BeginDrawOrSheathe sets the session's phase and a count of 45 frames itself.
    /// </summary>
    private sealed class Host(BattleSession session, BattleFighter ashley) : IBattleHost
    {
        public readonly List<string> Calls = [];
        public bool Waiting = true;
        public bool EnemyActive;
        public BattleFighter Ashley => ashley;
        public bool AshleyAnimWaiting => Waiting;
        public bool EnemyCastOrReleaseActive => EnemyActive;
        public int TargetableHostileCount => 0;
        public void StepNumbers() { }
        public void StepClocks(bool openingSphere) { if (openingSphere) Calls.Add("opening"); }
        public void ShowRange(bool shown) => Calls.Add("range " + shown);
        public void BeginDrawOrSheathe(BattlePhase phase) { session.Phase = phase; session.Frames = 45; }
        public void OpenSphere() => Calls.Add("sphere");
        public void SetAshleyAnimationSet(string set) => Calls.Add("set " + set);
        public void StepSphere() { }
        public void PulseHighlight() { }
        public void StepStrike() { }
        public void StepCast() { }
        public void EmbodyEnemies() { }
        public void OnActionEnded() => Calls.Add("ended");
        public void Replan() => Calls.Add("replan");
        public void StepBalloons(bool sphereOpen) { }
        public void StepEnemiesAndCast() { }
        public void StepEnemyRelease() { }
        public void StepRange() { }
        public void ShowWeapons() { }
        public void ShowStatus() { }
        public void StepActing() { }
    }

    [Fact]
    public void Step_DrawsSheathesAndDies()
    {
        var session = new BattleSession();
        var ashley = Fighter(100);
        ashley.BattleSet = "bt2";
        var host = new Host(session, ashley);
        string held = "ps_circle";
        session.Step(b => b == held, host);
        Assert.Equal(BattlePhase.Drawing, session.Phase);
        Assert.True(session.Busy);
        held = null;
        // Five steps after the draw began, the weapon is still hidden; the sixth shows it, well
        // inside the 45 frames.
        for (int i = 0; i < 5; i++) session.Step(_ => false, host);
        Assert.False(session.AshleyWeaponVisible);
        session.Step(_ => false, host);
        Assert.True(session.AshleyWeaponVisible);
        // The clip ends before the 45 frames are up.
        host.Waiting = false;
        session.Step(_ => false, host);
        Assert.Equal(BattlePhase.Free, session.Phase);
        Assert.True(session.Drawn && ashley.Drawn);
        Assert.Equal("bt2", ashley.Set);

        // Drawn, circle opens the sphere (and the clocks are told it opens); cross sheathes. The
        // first tick planned, as no count was held before it.
        session.Step(b => b == "ps_circle", host);
        Assert.Equal(["replan", "set bt2", "opening", "sphere"], host.Calls);
        session.Step(b => b == "ps_cross", host);
        Assert.Equal(BattlePhase.Sheathing, session.Phase);
        session.Step(_ => false, host);
        Assert.False(session.Drawn);
        Assert.Equal("base", ashley.Set);

        // An enemy action that ends is reported once. A paralysed Ashley cannot draw.
        host.EnemyActive = true;
        session.Step(_ => false, host);
        host.EnemyActive = false;
        session.Step(_ => false, host);
        session.Step(_ => false, host);
        // The change from active to idle is reported on one step only, not on the step after it.
        Assert.Single(host.Calls, "ended");
        ashley.Status = 1u << BattleStatus.Bit(BattleStatus.Paralysis);
        session.Step(b => b == "ps_circle", host);
        Assert.Equal(BattlePhase.Free, session.Phase);

        session.Phase = BattlePhase.Dying;
        session.Frames = 2;
        session.Step(_ => false, host);
        Assert.False(session.GameOver);
        // Dying with 2 frames left: GameOver stays false after the first step and turns true on
        // the second.
        session.Step(_ => false, host);
        Assert.True(session.GameOver);
    }

    [Fact]
    public void StepClocks_SphereChargesRiskAndActionsHoldRecovery()
    {
        var session = new BattleSession { Phase = BattlePhase.Sphere };
        var ashley = Fighter(100);
        ashley.Risk = 50;
        ashley.Status = 8u;
        int act = 7, clock = 0, mend = 0;
        void Clocks(bool hold) => session.StepClocks(false, hold, 2, ref act, ref clock, ref mend, ashley, [ashley], Table,
            n => 0, n => 0, (c, h) => { }, c => { });
        // act starts at 7 and reads 0 after the first call. After the second it reads 2, the call
        // on which risk first rises from 50 to 51. TickCount stays 0 throughout the Sphere phase.
        Clocks(false);
        Assert.Equal(0, act);
        Assert.Equal(50, ashley.Risk);
        Clocks(false);
        Assert.Equal(51, ashley.Risk);
        Assert.Equal(2, act);
        Assert.Equal(0, session.TickCount);

        session.Phase = BattlePhase.Striking;
        // While Striking and holding, the clock stays at 0 but TickCount moves to 1.
        Clocks(true);
        Assert.Equal(0, clock);
        Assert.Equal(1, session.TickCount);
        // A larger frame step gathers ticks before the clock moves.
        session.Phase = BattlePhase.Free;
        session.StepClocks(false, false, 4, ref act, ref clock, ref mend, ashley, [ashley], Table, n => 0, n => 0, (c, h) => { }, c => { });
        Assert.Equal(0, clock);
        session.StepClocks(false, false, 4, ref act, ref clock, ref mend, ashley, [ashley], Table, n => 0, n => 0, (c, h) => { }, c => { });
        // Two calls with a frame step of 4 are needed before the clock reads 4.
        Assert.Equal(4, clock);
        // Under status bit 3 risk cools only on the 120-frame beat, which clock 0 is.
        Assert.Equal(50, ashley.Risk);
    }

    [Fact]
    public void Cast_ValidatesThenReleasesPosesAndFinishes()
    {
        var ashley = Fighter(100);
        var spell = new JsonObject { ["cost"] = 12 };
        // Each check has its own message: the first flag set, a null spell, and cost 12 against MP
        // 10.
        Assert.Equal("Not now.", BattleSession.ValidateCast(ashley, true, BattlePhase.Free, spell));
        Assert.Equal("That spell is not known here.", BattleSession.ValidateCast(ashley, false, BattlePhase.Free, null));
        Assert.Equal("Not enough MP.", BattleSession.ValidateCast(ashley, false, BattlePhase.Free, spell));
        ashley.Mp = 20;
        ashley.Status = 1u << BattleStatus.Bit(BattleStatus.Silence);
        Assert.Equal("Ashley is silenced.", BattleSession.ValidateCast(ashley, false, BattlePhase.Free, spell));
        Assert.Equal("Draw your weapon first.", BattleSession.ValidateArt(ashley, false, false, BattlePhase.Free, spell));
        // With HP 12, an art costing 12 is refused and one costing 11 passes, so HP has to be
        // above the cost.
        ashley.Hp = 12;
        Assert.Equal("Not enough HP.", BattleSession.ValidateArt(ashley, false, true, BattlePhase.Free, spell));
        Assert.Null(BattleSession.ValidateArt(ashley, false, true, BattlePhase.Free, new JsonObject { ["cost"] = 11 }));

        var session = new BattleSession { Phase = BattlePhase.Casting, Frames = 2 };
        bool landing = false, released = false, flying = true;
        var log = new List<string>();
        // landing and released carry between ticks by ref. The pose callback restarts Frames at 3
        // and returns true.
        void Tick(bool lands) => session.StepCastFrame(flying, lands, () => false, ref landing, ref released,
            () => log.Add("release"), () => { log.Add("pose"); session.Frames = 3; return true; }, () => log.Add("finish"));
        Tick(false);
        Tick(false);
        Assert.Equal(["pose"], log);
        Tick(false);
        // The release waits for a tick whose lands argument is true. Afterwards Casting holds
        // while flying is true, and finishes on the first tick with flying false.
        Tick(true);
        Assert.Equal(["pose", "release"], log);
        Tick(false);
        Assert.Equal(BattlePhase.Casting, session.Phase);
        flying = false;
        Tick(false);
        Assert.Equal(["pose", "release", "finish"], log);
        Assert.Equal(BattlePhase.Free, session.Phase);
    }

    [Fact]
    public void Sphere_TargetsNavigationAndNearestArtTarget()
    {
        var ashley = Fighter(100);
        var near = Fighter(30, limbs: 2);
        var far = Fighter(30);
        var hidden = Fighter(30);
        var crate = Fighter(1);
        var at = new Dictionary<BattleFighter, Vector3> { [ashley] = Vector3.Zero, [near] = new(100, 0, 0), [far] = new(300, 0, 0), [hidden] = new(50, 0, 0) };
        var targets = new List<(BattleFighter actor, List<int> limbs)>();
        // Positions are the fighter's base plus 200 on z per limb index. A limb is in reach below
        // length 200, and a fighter is in range below 400. hidden fails visibility.
        BattleSession.GatherAttackSphereTargets(ashley, 4, [ashley, near, far, hidden], c => c != hidden,
            (c, limb) => at[c] + new Vector3(0, 0, limb * 200), p => p.Length() < 200, c => at[c].Length() < 400,
            [(crate, new Vector3(0, 0, 150)), (crate, new Vector3(0, 0, 500))], targets);
        // Traced: near's limb 1 sits at (100, 0, 200), about 224 out, past reach. far at 300 is
        // inside the 400 range and is offered whole. The crate at 150 is kept and the one at 500
        // is not. Ashley is never offered.
        Assert.Equal([near, far, crate], targets.ConvertAll(t => t.actor));
        // Limb 1 sits out of reach; a fighter without limbs is offered whole.
        Assert.Equal([0], targets[0].limbs);
        Assert.Equal([-1], targets[1].limbs);

        int target = 0, part = 0;
        // With three targets, left from target 0 wraps to 2. The call returns true on a move and
        // false when nothing is pressed.
        Assert.True(BattleSession.StepSphereNavigation(b => b == "ps_left", 3, i => i == 2 ? 2 : 1, ref target, ref part));
        Assert.Equal(2, target);
        BattleSession.StepSphereNavigation(b => b == "ps_up", 3, i => 2, ref target, ref part);
        Assert.Equal(1, part);
        Assert.False(BattleSession.StepSphereNavigation(_ => false, 3, i => 2, ref target, ref part));
        // An aimed shot with one target keeps its part on left and right.
        Assert.False(BattleSession.StepSphereNavigation(b => b == "ps_right", 1, i => 2, ref target, ref part, true));
        Assert.Equal(1, part);

        // hidden is skipped by the predicate, and near at 100 beats far at 300, giving (near, 0).
        var pick = BattleSession.FindNearestArtTarget(Vector3.Zero, 4, [far, hidden, near], c => c != hidden,
            c => true, c => at[c]);
        Assert.Equal((near, 0), pick);
        Assert.Null(BattleSession.FindNearestArtTarget(Vector3.Zero, 2, [far], c => true, c => true, c => at[c]));

        // near's two entries merge into one group with limbs 0 and 1, so three candidates make two
        // groups.
        var grouped = BattleSession.GroupCandidates([(near, 0), (far, -1), (near, 1)]);
        Assert.Equal([0, 1], grouped[0].limbs);
        Assert.Equal(2, grouped.Count);
    }

    [Fact]
    public void Aiming_PitchRangeCameraAndReadout()
    {
        Vector3 feet = Vector3.Zero;
        // The three ids are chosen by the target's height against the feet: y 100 picks the first,
        // -150 the second and -400 the third.
        Assert.Equal(73, BattleSession.StrikePitchAnimation(new Vector3(100, -150, 0), feet, 72, 73, 74));
        Assert.Equal(74, BattleSession.StrikePitchAnimation(new Vector3(100, -400, 0), feet, 72, 73, 74));
        Assert.Equal(72, BattleSession.StrikePitchAnimation(new Vector3(100, 100, 0), feet, 72, 73, 74));
        Assert.Equal("artC2_2", BattleSession.ArtClipName(12, 2, new Vector3(100, -400, 0), feet));

        // Each range entry is scaled by 32, so 1, 2, 3 become 32, 64, 96; a range with two entries
        // gives null.
        Assert.Equal(new Vector3(32, 64, 96), BattleSession.RangeRadii(JsonNode.Parse("""{"range":[1,2,3]}""") as JsonObject));
        Assert.Null(BattleSession.RangeRadii(JsonNode.Parse("""{"range":[1,2]}""") as JsonObject));
        Assert.Equal(2, BattleSession.SpellAffinity(JsonNode.Parse("""{"effects":[{"affinity":3}]}""") as JsonObject));
        Assert.Null(BattleSession.SpellAffinity(null));

        var camera = JsonNode.Parse("""{"camera":1}""") as JsonObject;
        // For a target 200 away, the hold point is the midpoint at x 100, lifted to y -90 by the
        // 90 passed. At 500 away, the second item is 0.
        Assert.Equal((new Vector3(100, -90, 0), 1), BattleSession.CameraHoldTarget(feet, new Vector3(200, 0, 0), camera, 90f));
        Assert.Equal(0, BattleSession.CameraHoldTarget(feet, new Vector3(500, 0, 0), camera, 90f).Item2);

        var preview = new BattleResolution();
        preview.Targets.Add(new BattleOutcome { Chance = 80 });
        // With no HP mode, the readout pairs the chance with the 45 passed in; once HpMode 1 is
        // set, it shows the outcome's Hp of 12 instead.
        Assert.Equal((80, 45), BattleSession.SpellReadout(preview, 45));
        preview.Targets[0].HpMode = 1;
        preview.Targets[0].Hp = 12;
        Assert.Equal((80, 12), BattleSession.SpellReadout(preview, 45));
    }
}
