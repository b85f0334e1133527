using System.Collections.Generic;
using System.Linq;
using CalnoDex.Display;
using CalnoDex.Imaging;
using Solderen.Games.Vagrant.Title;
using VagrantHost.StandIns;
using Xunit;

namespace Solderen.Games.Vagrant.Tests;

// The title menu as VagrantTitleController runs it: its TitleFlow ticked with the held pad each frame, the
// TitleMenuPresenter redrawn over the flow's menu onto the host's overlays, and the flow's calls back to its
// ITitleHost. The controller itself takes FieldContent, whose disc check no test passes, so this test's host
// stands where the controller would: it records what the flow asks of it.
public class TitleMenuTests
{
    private sealed class Host : ITitleHost
    {
        public bool HasSave { get; set; }
        public bool MonoSound { get; set; }
        public bool Vibration { get; set; }
        public bool MusicPlaying => false;
        public bool SettingsOpen => false;
        public bool DemoFinished => true;
        public string DemoFailure => "";
        public List<string> Calls { get; } = new();
        public List<int> Sounds { get; } = new();
        public void PlayIntro() => Calls.Add("intro");
        public void StopMusic() { }
        public void PlaySound(int id, int voice, int pan, int volume) => Sounds.Add(id);
        public void PreviewVibration(float weak, float strong, float seconds) { }
        public void OpenSettings() => Calls.Add("settings");
        public void OpenLoad() => Calls.Add("load");
        public void OpenClearSave(int location) => Calls.Add("clear_save");
        public TitleCardResult StepCards(TitlePad pressed) => TitleCardResult.Pending;
        public void CloseClearSave() { }
        public void ResumeGame() => Calls.Add("resume");
        public void StartNewGame() => Calls.Add("new_game");
        public void StartDemo(int zone, int map) => Calls.Add("demo");
        public void EndDemo() { }
    }

    private sealed class Title
    {
        public readonly Host Host = new();
        public readonly StandInScreenOverlay Glow = new("TitleGlow", 3, OverlayBlend.Additive);
        public readonly StandInScreenOverlay Opaque = new("TitleOpaque", 4, OverlayBlend.Opaque);
        public readonly StandInScreenOverlay Additive = new("TitleAdditive", 5, OverlayBlend.Additive);
        public readonly TitleFlow Flow;
        private readonly TitleMenuPresenter _presenter;

        public Title(bool hasSave)
        {
            Host.HasSave = hasSave;
            ushort[][] palettes = Enumerable.Range(0, 4)
                .Select(p => Enumerable.Range(0, 16).Select(i => (ushort)(i * 2 + p * 0x400)).ToArray()).ToArray();
            var planes = Enumerable.Range(0, 11)
                .Select(_ => new RasterImage(128, 32, RasterFormat.Indexed8, Enumerable.Repeat((byte)1, 128 * 32).ToArray()))
                .ToArray();
            var glows = Enumerable.Range(0, 11).Select(_ => (112f, 192f, 160f, 32f)).ToArray();
            Flow = new TitleFlow(Host, palettes);
            _presenter = new TitleMenuPresenter(Flow.Menu, Glow, Opaque, Additive, planes, glows);
            // The first flow of a run shows the logos, a later one the attract demo (which this host ends at
            // once); both go on to the intro, which Start skips.
            for (int frame = 0; frame < 2000 && Flow.Stage != TitleStage.Menu; frame++)
                Tick(Flow.Stage == TitleStage.Intro ? TitlePad.Start : TitlePad.None);
            Run(TitlePad.None, 120);
            Host.Calls.Clear();
        }

        // What the controller's PhysicsProcess does with the held buttons each frame.
        public void Tick(TitlePad held)
        {
            Flow.Tick(held);
            if (Flow.Visible && Flow.Canvas == TitleCanvas.Title) _presenter.Redraw();
        }

        public void Run(TitlePad held, int frames)
        {
            for (int i = 0; i < frames; i++) Tick(held);
        }

        // A button held for two frames (the wheel reads the pad every other frame), then the wheel turning.
        public void Press(TitlePad button)
        {
            Run(button, 2);
            Run(TitlePad.None, 30);
        }

        public IEnumerable<string> Drawn(StandInScreenOverlay overlay, string layer)
            => overlay.Layers[layer].Items.OfType<OverlaySprite>().Select(s => s.Atlas).Distinct();
    }

    [Fact]
    public void ConfirmingNewGame_AfterTheCursorMoves_FadesOutAndStartsANewGame()
    {
        var title = new Title(hasSave: false);
        Assert.Equal(TitleMenuState.NewGame, title.Flow.SelectedItem);
        // The selected word glows.
        Assert.Contains("glow_0", title.Drawn(title.Glow, "title_glow"));

        title.Press(TitlePad.Down);
        Assert.Equal(TitleMenuState.Continue, title.Flow.SelectedItem);
        Assert.Equal(TitleMenuState.Selected, title.Flow.Menu[TitleMenuState.Continue].Row);
        title.Press(TitlePad.Up);
        Assert.Equal(TitleMenuState.NewGame, title.Flow.SelectedItem);
        Assert.Equal(TitleMenuState.Selected, title.Flow.Menu[TitleMenuState.NewGame].Row);
        Assert.Empty(title.Host.Calls);

        title.Run(TitlePad.Start, 2);
        Assert.Equal(TitleStage.NewGame, title.Flow.Stage);
        title.Run(TitlePad.None, TitleFlow.LeaveFrames);

        Assert.Equal(1f, title.Flow.Darkening);
        Assert.Equal(TitleStage.Field, title.Flow.Stage);
        Assert.Equal(["new_game"], title.Host.Calls);
        Assert.Equal([4, 4, 1, 2, 3], title.Host.Sounds);
    }

    // With a save the wheel opens on Continue, and confirming it opens the load page, not a new game.
    [Fact]
    public void WithASave_TheWheelOpensOnContinue_WhichOpensTheLoadPage()
    {
        var title = new Title(hasSave: true);
        Assert.Equal(TitleMenuState.Continue, title.Flow.SelectedItem);

        title.Run(TitlePad.Circle, 2);
        title.Run(TitlePad.None, TitleFlow.LeaveFrames + 10);

        Assert.Equal(TitleStage.Continue, title.Flow.Stage);
        Assert.Equal(["load"], title.Host.Calls);
    }

    // Up from the first entry wraps to the wheel's last, Settings; the word pushed down to row 128 has left the
    // wheel and draws nothing, so the three words in view are Sound, Settings and New Game.
    [Fact]
    public void UpFromNewGame_WrapsToSettings()
    {
        var title = new Title(hasSave: false);

        title.Press(TitlePad.Up);

        Assert.Equal(TitleMenuState.Settings, title.Flow.SelectedItem);
        Assert.Equal((32, 64, 96, 128), (title.Flow.Menu[TitleMenuState.Sound].Row,
            title.Flow.Menu[TitleMenuState.Settings].Row, title.Flow.Menu[TitleMenuState.NewGame].Row,
            title.Flow.Menu[TitleMenuState.Continue].Row));
        var drawn = title.Drawn(title.Opaque, "title_opaque").Concat(title.Drawn(title.Additive, "title_additive"));
        Assert.Equal(["word_0", "word_10", "word_3"], drawn.Distinct().Order());
    }
}
