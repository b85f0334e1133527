using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Solderen.Games.Vagrant.Field;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

public class EffectScriptTests
{
    // Records what the effect script asks of its instance.
    sealed class Host : IEffectScriptHost
    {
        public readonly List<string> Calls = [];
        public int Mode { get; set; }
        public int ParticleCount { get; set; }
        public int RendererCount { get; set; }
        public bool TimelineDone { get; set; }
        public int PendingCount { get; set; }
        public void SpawnSibling(int pc) => Calls.Add($"spawn {pc}");
        public void LoadTimeline(int index) => Calls.Add($"timeline {index}");
        public void ClearTimeline() => Calls.Add("clear");
        public void RunTimeline(int childAt) => Calls.Add($"run {childAt}");
        public void InitAnchors() => Calls.Add("init");
        public void UpdateAnchors() => Calls.Add("anchors");
        public void TickRenderers() => Calls.Add("renderers");
        public void FireEmitter(int emitter) => Calls.Add($"fire {emitter}");
        public void TickParticles() => Calls.Add("particles");
        public void UpdateForces() => Calls.Add("forces");
        public void SetEmitterAnchors(int emitter, int a, int b, int c) => Calls.Add($"emitter {emitter} {a} {b} {c}");
        public void OnReleased() => Calls.Add("released");
        public void DecrementParentChildren() => Calls.Add("parent");
    }

    static (int Pc, bool Ended) Run(byte[] script, Host host, bool isRoot = true, int[] remap = null, int pc = 0)
    {
        bool ended = false;
        EffectScriptVm.Run(script, ref pc, ref ended, new int[4], isRoot, remap ?? new int[4], host);
        return (pc, ended);
    }

    [Fact]
    public void AJumpWithYieldEndsThePassAtItsTargetWhileAPlainJumpRunsOn()
    {
        var host = new Host();
        // 0x01 jumps to 4 and runs on: 0x21 ticks particles, then 0x00 jumps to 9 and yields.
        Assert.Equal((9, false), Run([0x01, 0x04, 0x00, 0x03, 0x21, 0x00, 0x09, 0x00, 0x03, 0x0b, 0x03], host));
        Assert.Equal(["particles"], host.Calls);
        // The next pass resumes at the target.
        Assert.Equal((10, true), Run([0x01, 0x04, 0x00, 0x03, 0x21, 0x00, 0x09, 0x00, 0x03, 0x0b, 0x03], host, pc: 9));
        Assert.Equal(["particles", "renderers"], host.Calls);
    }

    [Fact]
    public void AnUnknownOpcodeOrTheScriptsEndStopsTheScript()
    {
        Assert.True(Run([0x21, 0xff, 0x21], new Host()).Ended);
        // Reading past the last byte reads as the end instruction.
        var host = new Host();
        Assert.True(Run([0x21], host).Ended);
        Assert.Equal(["particles"], host.Calls);
    }

    [Fact]
    public void OnlyTheRootScriptRemapsItsFirstFourTimelines()
    {
        // Variable 0 is set to 2, then timeline (variable 0) is loaded; remap[2] = 5 names timeline 4.
        byte[] script = [0x10, 0x00, 0x02, 0x00, 0x29, 0x00, 0x03];
        var root = new Host();
        Run(script, root, remap: [0, 0, 5, 0]);
        var child = new Host();
        Run(script, child, isRoot: false, remap: [0, 0, 5, 0]);
        Assert.Equal(["timeline 4"], root.Calls);
        Assert.Equal(["timeline 2"], child.Calls);
    }

    [Fact]
    public void EmitterAnchorsAreFourSixBitFieldsOfThreeBytes()
    {
        var host = new Host();
        Run([0x2d, 0x41, 0x20, 0x08, 0x03], host);
        Assert.Equal(["emitter 1 1 2 2"], host.Calls);
    }

    [Fact]
    public void ARandomActorSoundNeverRepeatsTheLastSlot()
    {
        int last = -1;
        // Fixed picks take slots 4 to 7 and are remembered.
        Assert.Equal(6, EffectScriptVm.PickActorSound(2, ref last, _ => 0));
        // A random roll of slot 6 right after moves on within 4 to 6.
        Assert.Equal(5, EffectScriptVm.PickActorSound(4, ref last, n => n == 3 ? 2 : 1));
        Assert.Equal(5, last);
    }

    [Fact]
    public void AnEventsFrameIsReadByItsTracksType()
    {
        int[] e = [0x34, 0xff, 0, 0, 0, 0, 0, 7];
        Assert.Equal(0x34, EffectScriptVm.EventFrame(1, e));
        Assert.Equal(7, EffectScriptVm.EventFrame(3, e));
        // Nine bits for renderer, emitter and spawn tracks; signed sixteen bits otherwise.
        Assert.Equal(0x134, EffectScriptVm.EventFrame(4, e));
        Assert.Equal(unchecked((short)0xff34), EffectScriptVm.EventFrame(10, e));
    }

    [Fact]
    public void ACameraMoveLandsOnItsEndAndAMoveHomeLetsGoOfTheView()
    {
        // A cosine table where 4096 is one, 4096 steps to the circle.
        static int Cos(int angle) => (int)MathF.Round(4096 * MathF.Cos(angle * MathF.Tau / 4096));
        var move = new EffectCameraMove();
        move.Start(Vector3.Zero, Vector3.Zero, new Vector3(100, 0, 0), new Vector3(0, 0, 50), 10, returningHome: false);
        // The sixth step (tick 5 of 10) is half way along in time and in place.
        for (int i = 0; i < 6; i++) move.Step(Cos);
        Assert.Equal(new Vector3(50, 0, 0), move.Current!.Value.Eye);
        for (int i = 0; i < 5; i++) move.Step(Cos);
        Assert.Equal((new Vector3(100, 0, 0), new Vector3(0, 0, 50)), move.Current!.Value);
        move.Start(new Vector3(100, 0, 0), Vector3.Zero, Vector3.Zero, Vector3.Zero, 2, returningHome: true);
        for (int i = 0; i < 3; i++) move.Step(Cos);
        Assert.Null(move.Current);
    }

    [Fact]
    public void ACurveIsOneBasedAndWrapsBothWays()
    {
        List<int[]> curves = [[10, 20, 30, 40]];
        Assert.Equal(0, EffectCurves.Sample(curves, 0, 2));
        Assert.Equal(30, EffectCurves.Sample(curves, 1, 6));
        Assert.Equal(40, EffectCurves.Sample(curves, 1, -1));
    }

    [Fact]
    public void AnEnvelopeRunsItsSegmentsThenEnds()
    {
        List<int[]> envelopes = [[10, 0, 20, 100, 0, 50]];
        Assert.Equal([50, 88, 50, -1], new[] { 5, 15, 30, 31 }.Select(t => EffectCurves.Envelope(envelopes, 0, t)));
    }

    [Fact]
    public void AShakeChannelRunsUntilItsEnvelopeEndsAndKeepsItsPeak()
    {
        var shake = new EffectShake();
        List<int[]> envelopes = [[0, 64]], curves = [];
        // Channel 0, envelope 0, gain 64, no speed or jitter.
        shake.Trigger(1u | 64u << 9, curves, _ => 0);
        // Sine 4096, envelope 64 and gain 64 give 16.
        shake.Step(envelopes, curves, _ => 4096, _ => 0);
        Assert.Equal(new Vector4(16, 0, 0, 0), shake.Current);
        // A zero-length envelope holds only at time 0: the channel stops and the offsets return to zero.
        shake.Step(envelopes, curves, _ => 4096, _ => 0);
        Assert.Equal(Vector4.Zero, shake.Current);
        Assert.Equal(16f, shake.MostShake);
    }

    [Fact]
    public void ASplinePathPassesItsControlsAtAThirdAndTwoThirdsAndAStraightOneBlendsItsEnds()
    {
        Vector3 from = new(0, 0, 0), to = new(300, 0, 0), c1 = new(100, 50, 0), c2 = new(200, -50, 0);
        Vector3 At(bool spline, int ease, int tick) =>
            EffectCurves.EvaluatePath(from, to, false, spline, ease, 0, tick, 30, c1, c2, [], _ => 4096);
        Assert.Equal(c1, At(true, 0, 10));
        Assert.Equal(c2, At(true, 0, 20));
        // The end is an outer knot, weighted by 2730/16384 for a sixth, so it falls a hair short.
        Assert.Equal(new Vector3(299, 0, 0), At(true, 0, 30));
        Assert.Equal(new Vector3(150, 0, 0), At(false, 0, 15));
        // Ease mode 3 holds a straight path at its start.
        Assert.Equal(from, At(false, 3, 15));
    }

    [Fact]
    public void AFrameProgramShowsEachFrameForHalfItsTimeInTicksThenLoopsOrStops()
    {
        // Frame 5 for time 6, frame 7 for time 0, then back to the start.
        var particle = new EffectParticle();
        uint[][] programs = [[0x00060005, 0x00000007, 0x20000000], [0x30000000]];
        var frames = new List<int>();
        for (int i = 0; i < 5; i++) { particle.StepProgram(programs); frames.Add(particle.Frame); }
        Assert.Equal([5, 5, 5, 7, 5], frames);
        var stopping = new EffectParticle { Program = 1 };
        stopping.StepProgram(programs);
        Assert.True(stopping.Stopped);
    }

    [Fact]
    public void DragKeepsMassLessDragOverMassOfAParticlesVelocity()
    {
        // Mass 4096 and drag 512 keep seven eighths; gravity is weighted by the particle's share.
        var particle = new EffectParticle { Velocity = new Vector3(8, 0, 0), GravityScale = 2048 };
        particle.StepPhysics(new Vector3(0, 4, 0), 512);
        Assert.Equal(new Vector3(7, 2, 0), particle.Velocity);
        Assert.Equal(new Vector3(7, 2, 0), particle.Position);
    }

    [Fact]
    public void ASurfaceRendererReadsItsTablesFromTheEmittersEndAndSamplesItsFactorCurveEvenly()
    {
        var emitter = new int[204];
        emitter[0] = 9; emitter[1] = 9; emitter[199] = 1; emitter[202] = 3; emitter[203] = 4;
        List<int[]> curves = [Enumerable.Range(0, 17).Select(i => i * 8).ToArray()];
        var state = EffectGeometry.Create("surface:4", emitter, 256, 0, curves);
        Assert.Equal((3, 4), (state.Table, state.Program));
        // Five rows read entries 0, 4, 8, 12 and 16, doubled; a doubled 256 becomes 255.
        Assert.Equal([0, 64, 128, 192, 255], state.Factors);
        // Only the low byte of the lifetime is kept.
        Assert.Equal(0, state.Lifetime);
    }
}
