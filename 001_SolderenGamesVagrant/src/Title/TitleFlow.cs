/*
 * Runs the title sequence one frame at a time. Each stage is an iterator that sets the public
 * display properties and yields how many frames to wait before it resumes; Tick advances it and
 * gathers button edges. Stages chain through Enter and Finished: publisher logo, developer logo,
 * intro, then the menu. From the menu the flow goes to a new game, a load, settings, or an option
 * submenu, or after idling to an attract demo that returns to the intro. The ITitleHost supplies
 * audio, save cards, demos and the game start.
 */
using CalnoDex.PS1;
using Solderen.Games.Vagrant;

namespace Solderen.Games.Vagrant.Title;

public sealed class TitleFlow
{
    /// <summary>
    /// Each logo lasts 364 frames: the first 32 fade in and those after frame 331 fade out.
    /// LogoFade also serves as the 32-row step between menu rows.
    /// </summary>
    public const int LogoFrames = 364, LogoFade = 32;
    public const int IntroPictureFrames = 2293, IntroMusicFrames = 4401, IdleFrames = 1000, IdleAfterMusic = 100, LeaveFrames = 64;
    readonly ITitleHost _host;
    /// <summary>
    /// Static, so it counts across every TitleFlow instance. It rises on each construction and
    /// after each finished demo. The value 1 selects the publisher logo, and its parity picks the
    /// demo arguments in Leave.
    /// </summary>
    static int _visits;
    IEnumerator<int>? _presentation;
    int _wait;
    long _frame;
    /// <summary>
    /// _raw is the pad from the last Tick, and _accumulated gathers buttons that went down since
    /// the last Poll. _held and _pressed are the snapshots Poll hands to the iterators.
    /// </summary>
    TitlePad _raw, _accumulated, _held, _pressed;
    public TitleMenuState Menu { get; }
    public TitleStage Stage { get; private set; }
    public TitleCanvas Canvas { get; private set; }
    public TitleLogo Logo { get; private set; }
    public float LogoLevel { get; private set; }
    public bool VideoVisible { get; private set; }
    public float CopyrightAlpha { get; private set; }
    public float PanelAlpha { get; private set; }
    public float Darkening { get; private set; }
    public int MenuSounds { get; private set; }
    public int SelectedItem { get; private set; }
    public bool Visible { get; private set; } = true;
    public string Failure { get; private set; } = "";
    public long Frame => _frame;
    public bool MusicPlaying => _musicStart >= 0 && _host.MusicPlaying;

    public TitleFlow(ITitleHost host, ushort[][] palettes, bool clearSave = false)
    {
        _host = host;
        Menu = new TitleMenuState(palettes);
        _visits++;
        // Only the first construction ever shows the logos; later ones go straight to the attract
        // demo unless clearSave is set.
        Enter(clearSave ? TitleStage.ClearSave : _visits == 1 ? TitleStage.Publisher : TitleStage.Attract);
    }

    public void PlaySound(int id) { MenuSounds++; _host.PlaySound(id, 1, 128, 127); }
    void Fail(string detail) { Failure = detail; _presentation = null; }

    void Enter(TitleStage stage)
    {
        Stage = stage;
        // Enter only swaps the iterator. Tick's loop starts it, possibly within the same Tick.
        _presentation = stage switch
        {
            TitleStage.Publisher => ShowLogo(TitleLogo.Publisher, false),
            TitleStage.Developer => ShowLogo(TitleLogo.Developer, true),
            TitleStage.Intro => Intro(),
            TitleStage.Menu => TitleScreen(),
            TitleStage.NewGame => Leave(),
            TitleStage.Field => StartField(),
            TitleStage.Continue => LoadScreens(),
            TitleStage.ClearSave => ClearSaveScreens(),
            _ => Leave(),
        };
        // This lets the first Tick after construction fall through the countdown; inside Tick the
        // value is overwritten anyway.
        _wait = 0;
    }

    /// <summary>
    /// After a stage ends, the order is publisher → developer → intro → menu, and new game → field.
    /// Any other stage returns to the intro.
    /// </summary>
    void Finished() => Enter(Stage switch { TitleStage.Publisher => TitleStage.Developer, TitleStage.Developer => TitleStage.Intro, TitleStage.Intro => TitleStage.Menu, TitleStage.NewGame => TitleStage.Field, _ => TitleStage.Intro });

    public void Tick(TitlePad raw)
    {
        _frame++;
        // Only buttons that were up last frame and are down now are kept. They are OR-ed in so a
        // tap between two Polls is not lost.
        _accumulated |= raw & ~_raw;
        _raw = raw;
        // Intro music is cut 4401 frames after it started, whatever stage is running.
        if (_musicStart >= 0 && _frame - _musicStart >= IntroMusicFrames) StopMusic();
        if (_presentation is null) return;
        // The wait drops by one per Tick, so after "yield 4" the iterator resumes on the fourth
        // following Tick.
        if (--_wait > 0) return;
        while (_presentation is { } presentation)
        {
            bool moved = presentation.MoveNext();
            // If MoveNext called Enter (through Finished) or Fail, the field now holds another
            // iterator or null. Looping again starts the new stage within this Tick and ignores
            // the old result.
            if (!ReferenceEquals(_presentation, presentation)) continue;
            if (!moved) { _presentation = null; return; }
            _wait = presentation.Current;
            // A zero yield resumes at once in the same Tick.
            if (_wait > 0) break;
        }
    }

    /// <summary>
    /// Every iterator calls this after a yield to see fresh input. Pressed edges keep accumulating
    /// until then.
    /// </summary>
    void Poll() { _held = _raw; _pressed = _accumulated; _accumulated = TitlePad.None; }
    /// <summary>
    /// Consumes the edges so one press acts once; iterators also call it on entry to drop presses
    /// made earlier.
    /// </summary>
    TitlePad TakePressed() { var value = _pressed; _pressed = TitlePad.None; return value; }
    long _musicStart = -1;
    void StopMusic() { _host.StopMusic(); _musicStart = -1; }

    IEnumerator<int> ShowLogo(TitleLogo logo, bool skippable)
    {
        Canvas = TitleCanvas.Boot; VideoVisible = false; Logo = logo;
        for (int i = 0; i < LogoFrames; i++)
        {
            // alpha runs from 124 down to 0 over frames 0–31, stays 0, then rises 4 per frame from
            // frame 332 to 128 at frame 363. LogoLevel therefore goes 0.03 → 1 → 0.
            int alpha = i < LogoFade ? (31 - i) * 4 : i > 331 ? (i - 331) * 4 : 0;
            // Holding any button during the steady part of a skippable logo jumps to frame 331, so
            // the next pass starts the fade-out.
            if (skippable && i >= LogoFade && i <= 331 && _held != TitlePad.None) i = 331;
            LogoLevel = (128 - alpha) / 128.0f;
            yield return 1; Poll(); TakePressed();
        }
        Logo = TitleLogo.None; Finished();
    }

    IEnumerator<int> Intro()
    {
        Canvas = TitleCanvas.Boot; Logo = TitleLogo.None; VideoVisible = true;
        // _musicStart drives both the picture limit below and Tick's music cutoff. Stale presses
        // are dropped here.
        _host.PlayIntro(); _musicStart = _frame; TakePressed();
        do { yield return 1; Poll(); }
        while (_frame - _musicStart < IntroPictureFrames && (TakePressed() & (TitlePad.Circle | TitlePad.Start)) == 0);
        VideoVisible = false; Finished();
    }

    IEnumerable<int> DrawMenu() { Menu.Step(); yield return 1; }
    /// <summary>
    /// Each call takes two frames: one menu step with a yield, then a second yield followed by a
    /// Poll.
    /// </summary>
    IEnumerable<int> DrawAndSync() { foreach (int value in DrawMenu()) yield return value; yield return 1; Poll(); }

    IEnumerator<int> TitleScreen()
    {
        Menu.Reset(); Darkening = 0; CopyrightAlpha = 0; PanelAlpha = 0; Canvas = TitleCanvas.Title;
        int[] wheel = TitleMenuState.Wheel; int count = wheel.Length;
        // The wheel starts on Continue when a save exists, otherwise on its first entry.
        int position = _host.HasSave ? Array.IndexOf(wheel, TitleMenuState.Continue) : 0;
        SelectedItem = wheel[position];
        // The selected word sits at row 64, the next at 96 and the previous at 32. Row 64 equals
        // TitleMenuState.Selected, so Step warms that word.
        Menu.Show(wheel[position], LeaveFrames); Menu.Show(wheel[(position + 1) % count], 96); Menu.Show(wheel[(position + count - 1) % count], LogoFade);
        for (int fade = LogoFade; fade >= 0; fade -= 2) { yield return 2; Poll(); CopyrightAlpha = (LogoFade - fade) / 32.0f; }
        yield return 1; yield return 1;
        // 9 steps of 4 frames each, plus a menu step, take PanelAlpha from 0 to 1.
        for (int fade = LogoFade; fade >= 0; fade -= 4) { PanelAlpha = (LogoFade - fade) / 32.0f; yield return 4; Poll(); foreach (int value in DrawMenu()) yield return value; }
        for (int i = 0; i < 8; i++) foreach (int value in DrawAndSync()) yield return value;
        TakePressed(); long lastMusic = _frame, lastInput = _frame; TitleStage next;
        while (true)
        {
            yield return 1; Poll(); if (MusicPlaying) lastMusic = _frame; if (_held != TitlePad.None) lastInput = _frame;
            // The flow turns to attract only after more than 1000 frames without any held button
            // and more than 100 frames since music was last heard.
            if (_frame - lastInput > IdleFrames && _frame - lastMusic > IdleAfterMusic) { next = TitleStage.Attract; break; }
            if ((_held & (TitlePad.Circle | TitlePad.Start)) != 0)
            {
                if (SelectedItem == TitleMenuState.NewGame) { PlaySound(1); PlaySound(2); PlaySound(3); next = TitleStage.NewGame; break; }
                if (SelectedItem == TitleMenuState.Continue) { PlaySound(5); next = TitleStage.Continue; break; }
                PlaySound(5); int previous = wheel[(position + count - 1) % count], following = wheel[(position + 1) % count];
                // Each option pair sums to 11 (6/5, 7/4) because Submenu toggles with 11 − option.
                // The lambda stores the choice: 6 means vibration on and 4 means mono.
                IEnumerable<int> body = SelectedItem switch
                {
                    TitleMenuState.Vibration => Submenu(2, previous, following, 6, 5, _host.Vibration ? 6 : 5, option => _host.Vibration = option == 6),
                    TitleMenuState.Sound => Submenu(3, previous, following, 7, 4, _host.MonoSound ? 4 : 7, option => _host.MonoSound = option == 4),
                    _ => Settings(),
                };
                // Time spent in the submenu counts as input, so the idle timer restarts.
                foreach (int value in body) yield return value; lastInput = _frame;
            }
            int movement = 0;
            if ((_held & (TitlePad.Up | TitlePad.Left)) != 0) movement--;
            // Opposite directions held together cancel, so nothing moves.
            if ((_held & (TitlePad.Select | TitlePad.Down | TitlePad.Right)) != 0) movement++;
            if (movement != 0)
            {
                PlaySound(4); position = (position + movement + count) % count; SelectedItem = wheel[position];
                // Words at rows 0 or 128 draw nothing, because their 32 lines fall in band 0 of
                // CollectWordSlices. They would move further out, so they are disabled.
                foreach (int index in wheel) if (Menu[index].Enabled && (Menu[index].Row is 0 or 128)) Menu[index].Enabled = false;
                // The incoming word appears at the empty edge row on the far side of the move.
                Menu.Show(wheel[(position + movement + count) % count], movement > 0 ? 128 : 0);
                // Every wheel word moves 32 rows. Moving forward, 64→32, 96→64 (the new
                // selection), 128→96 and 32→0; the mask keeps rows within 0–255.
                foreach (int index in wheel) { Menu[index].State = movement > 0 ? TitleMenuState.Motion.Rising : TitleMenuState.Motion.Falling; Menu[index].Target = (Menu[index].Row - LogoFade * movement) & 0xff; }
                // 10 steps cover the 8 four-row moves.
                for (int i = 0; i < 10; i++) foreach (int value in DrawAndSync()) yield return value;
            }
            foreach (int value in DrawMenu()) yield return value;
        }
        // Music carries on only into the attract demo.
        if (next != TitleStage.Attract && MusicPlaying) StopMusic(); Enter(next);
    }

    /// <summary>
    /// Neighbours slide out while the heading turns gold and rises 32 rows, and the option pair
    /// appears at rows 64 and 96. The current option lights up. The loop ends on confirm (storing
    /// the choice through confirm) or cancel, and then the animation plays in reverse.
    /// </summary>
    IEnumerable<int> Submenu(int heading, int above, int below, int upper, int lower, int current, Action<int> confirm)
    {
        Menu[above].State = TitleMenuState.Motion.Rising; Menu[above].Target = 0;
        Menu[below].State = TitleMenuState.Motion.Falling; Menu[below].Target = 128;
        Menu[heading].State = TitleMenuState.Motion.Opened; Menu.Show(upper, LeaveFrames); Menu.Show(lower, 96);
        // Step skips recolouring Opened words, so these palettes stay as set here.
        Menu[upper].State = Menu[lower].State = TitleMenuState.Motion.Opened; Menu.Recolour(lower, 0, 0, 0); Menu.Recolour(upper, 0, 0, 0);
        // 8 steps of 4 rows move the heading from 64 to 32 while blending Lit to Gold by 2/16 per
        // step.
        for (int i = 1; i < 9; i++) { Menu.Recolour(heading, i * 2, TitleMenuState.Lit, TitleMenuState.Gold); Menu[heading].Row = (Menu[heading].Row - 4) & 0xff; foreach (int value in DrawAndSync()) yield return value; }
        foreach (int index in TitleMenuState.Wheel) if (index != heading) Menu[index].State = TitleMenuState.Motion.Resting;
        for (int i = 1; i < 9; i++) foreach (int value in DrawAndSync()) yield return value;
        int option = current;
        // Glow goes 0, 64, 128, 192 and then drops 16 per step to 128.
        for (int i = 0; i < 8; i++) { Menu.Recolour(option, i * 2, TitleMenuState.Dark, TitleMenuState.Lit); Menu[option].Glow = i < 4 ? i * LeaveFrames : (Menu[option].Glow - 16) & 0xff; foreach (int value in DrawAndSync()) yield return value; }
        TakePressed();
        while (true)
        {
            foreach (int value in DrawAndSync()) yield return value; TitlePad pressed = TakePressed();
            // Confirm and cancel read held buttons. Switching reads edges, so a held direction
            // toggles only once.
            if ((_held & (TitlePad.Circle | TitlePad.Start)) != 0) { PlaySound(5); confirm(option); if (option == 6) _host.PreviewVibration(0.5f, 1, 0.25f); break; }
            if ((_held & TitlePad.Cross) != 0) { PlaySound(6); break; }
            if ((pressed & (TitlePad.Select | TitlePad.Up | TitlePad.Down)) != 0)
            {
                PlaySound(4); option = 11 - option;
                for (int i = 1; i < 9; i++)
                {
                    Menu.Recolour(option, i * 2, TitleMenuState.Dark, TitleMenuState.Lit); Menu.Recolour(11 - option, i * 2, TitleMenuState.Lit, TitleMenuState.Dark);
                    Menu[option].Glow = i < 4 ? i * LeaveFrames : (Menu[option].Glow - 16) & 0xff; Menu[11 - option].Glow = (Menu[11 - option].Glow - 16) & 0xff;
                    // The loop breaks before the seventh draw, leaving the 14/16 blend for the
                    // main loop's next draw.
                    if (i == 7) break;
                    foreach (int value in DrawAndSync()) yield return value;
                }
            }
        }
        // Neighbours re-enter from rows 0 and 128 at zero brightness and slide back to 32 and 96.
        Menu.Show(above, 0); Menu.Show(below, 128); Menu[above].State = TitleMenuState.Motion.Falling; Menu[above].Target = LogoFade; Menu[below].State = TitleMenuState.Motion.Rising; Menu[below].Target = 96;
        // The heading returns from 32 to 64 and back to Lit, while the options lose 24 brightness
        // per step, floored at 0.
        for (int i = 1; i < 9; i++) { Menu.Recolour(heading, i * 2, TitleMenuState.Gold, TitleMenuState.Lit); Menu[heading].Row = (Menu[heading].Row + 4) & 0xff; foreach (int index in new[] { lower, upper }) { Menu[index].Brightness = Math.Max(0, Menu[index].Brightness - 24); if (Menu[index].Glow != 0) Menu[index].Glow = (Menu[index].Glow - 16) & 0xff; } foreach (int value in DrawAndSync()) yield return value; }
        Menu[lower].Enabled = Menu[upper].Enabled = false; Menu[heading].GlowRow = Menu[heading].Glow = LeaveFrames;
        foreach (int value in DrawAndSync()) yield return value; Menu[heading].Glow = 128;
        foreach (int value in DrawAndSync()) yield return value; Menu[heading].Glow = 192;
        // Warmth 16 makes Step treat the heading, now back on row 64, as fully warm.
        foreach (int value in DrawMenu()) yield return value; Menu[heading].Warmth = 16; Menu[heading].State = TitleMenuState.Motion.Resting;
    }

    IEnumerable<int> Settings()
    {
        _host.OpenSettings();
        while (_host.SettingsOpen) yield return 1;
        while (_raw != TitlePad.None) yield return 1;
        Poll(); TakePressed();
    }

    IEnumerator<int> LoadScreens()
    {
        // Darkening climbs by 8/255 per frame and is full at frame 32 (Min caps 256 at 255), then
        // holds for the rest of the 64 frames.
        for (int i = 1; i <= LeaveFrames; i++) { yield return 1; Poll(); Darkening = Math.Min(255, i * 8) / 255.0f; }
        _host.OpenLoad(); TakePressed();
        TitleCardResult result = TitleCardResult.Pending;
        while (result == TitleCardResult.Pending) { yield return 1; Poll(); result = _host.StepCards(TakePressed()); }
        // After a load, the iterator ends without Finished, so Tick clears the presentation and
        // the flow stops. Any other result goes back to the intro.
        if (result == TitleCardResult.Loaded) { _host.ResumeGame(); yield break; }
        Finished();
    }

    IEnumerator<int> ClearSaveScreens()
    {
        _host.OpenClearSave(48); TakePressed();
        TitleCardResult result = TitleCardResult.Pending;
        while (result == TitleCardResult.Pending) { yield return 1; Poll(); result = _host.StepCards(TakePressed()); }
        _host.CloseClearSave(); Finished();
    }

    /// <summary>
    /// Ends without Finished, so the flow stops once the game starts.
    /// </summary>
    IEnumerator<int> StartField() { _host.StartNewGame(); yield break; }

    IEnumerator<int> Leave()
    {
        for (int i = 1; i <= LeaveFrames; i++) { yield return 1; Poll(); Darkening = Math.Min(255, i * 8) / 255.0f; }
        // Leave serves both NewGame, which goes on to Field, and Attract, which runs a demo first.
        if (Stage == TitleStage.Attract)
        {
            // Odd and even visit counts pick the two argument sets.
            _host.StartDemo((_visits & 1) != 0 ? 20 : 2, (_visits & 1) == 0 ? 1 : 0); Visible = false; TakePressed();
            do
            {
                yield return 1; Poll();
                // A demo failure ends the demo, stores the detail in Failure and stops the flow.
                if (_host.DemoFailure.Length != 0) { string detail = _host.DemoFailure; _host.EndDemo(); Visible = true; Fail(detail); yield break; }
            } while (TakePressed() == TitlePad.None && !_host.DemoFinished);
            // Any press or the end of the demo lands here; bumping the count alternates the next
            // demo's arguments.
            _host.EndDemo(); _visits++; Visible = true;
        }
        Finished();
    }
}
