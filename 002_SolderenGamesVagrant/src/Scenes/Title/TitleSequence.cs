/*
 * Runs the start-up flow as a chain of tick-counted coroutines driven from the physics step.
 * _PhysicsProcess samples the pad each tick and then resumes the current IEnumerator<int>,
 * treating each yielded number as the count of ticks to wait. Enter builds the coroutine for a
 * stage, and a running coroutine hands over by calling Finished or Enter itself, which replaces it
 * in the middle of its own step. Button edges collect between Poll calls, so a coroutine sees new
 * presses only after polling, and TakePressed consumes them once. Boot and title art render into
 * two off-screen viewports, and Present picks which one the aspect-locked frame shows.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using CalnoDex;
using CalnoDex.Display;
using Solderen.Games.Vagrant.Runtime;
using Solderen.Games.Vagrant.Scenes.Field;

namespace Solderen.Games.Vagrant.Scenes.Title;

/// <summary>
/// The boot and title sequence: two boot logos, the intro video with its music, the title wheel with
/// its vibration, sound and settings entries, loading and clearing saves, and the attract demonstration.
/// </summary>
[SuppressMessage("Maintainability", "MA0051", Justification = "Retail title phase sequence.")]
public partial class TitleSequence : Control
{
    /// <summary>
    /// Each button is its own bit, so held or pressed sets combine with | and are tested with
    /// &amp;.
    /// </summary>
    [Flags]
    public enum Pad
    {
        None = 0,
        Circle = 1,
        Cross = 2,
        Start = 4,
        Select = 8,
        Up = 16,
        Down = 32,
        Left = 64,
        Right = 128,
        L1 = 256,
        R1 = 512,
        L2 = 1024,
        R2 = 2048,
    }

    /// <summary>
    /// Maps each input action name to its bit. _PhysicsProcess scans all of them each tick, and the
    /// memory card screens search this table to turn an action name back into a bit.
    /// </summary>
    private static readonly (string Action, Pad Pad)[] Buttons =
    [
        ("ps_circle", Pad.Circle), ("ps_cross", Pad.Cross), ("ps_start", Pad.Start),
        ("ps_select", Pad.Select), ("ps_up", Pad.Up), ("ps_down", Pad.Down),
        ("ps_left", Pad.Left), ("ps_right", Pad.Right), ("ps_l1", Pad.L1),
        ("ps_r1", Pad.R1), ("ps_l2", Pad.L2), ("ps_r2", Pad.R2),
    ];

    /// <summary>
    /// Durations counted in physics ticks. Several of these are also reused as plain numbers for
    /// menu rows and glow steps.
    /// </summary>
    public const int LogoFrames = 364;
    public const int LogoFade = 32;
    public const int IntroPictureFrames = 2293;
    /// <summary>
    /// Counted from the tick the intro starts, so music keeps playing into the title screen after
    /// the picture stops and is cut in _PhysicsProcess.
    /// </summary>
    public const int IntroMusicFrames = 2293 + 2108;
    public const int IdleFrames = 1000;
    public const int IdleAfterMusic = 100;
    public const int LeaveFrames = 64;
    public const string FieldScene = "res://scenes/field/field.tscn";
    private RetailContent _content = null!;

    private enum Stage
    {
        Publisher,
        Developer,
        Intro,
        Menu,
        NewGame,
        Field,
        Continue,
        Attract,
        ClearSave
    }

    /// <summary>
    /// Static, so the count survives the scene being rebuilt. Only the first _Ready shows the
    /// logos, and its parity picks the attract demo's start.
    /// </summary>
    private static int _visits;
    private FieldView? _demo;
    private Stage _stage;
    /// <summary>
    /// The running stage coroutine; null once it has ended or after Fail, which freezes the
    /// sequence.
    /// </summary>
    private IEnumerator<int>? _presentation;
    /// <summary>
    /// Ticks left before the coroutine resumes. A yield of n sets it to n, and _PhysicsProcess
    /// counts it down.
    /// </summary>
    private int _wait;
    private long _frame;
    /// <summary>
    /// Tick the intro music started, or -1 when it is not playing; MusicPlaying reads this
    /// sentinel.
    /// </summary>
    private long _musicStart = -1;
    /// <summary>
    /// _raw is this tick's sample and _accumulated the new presses since the last Poll. _held and
    /// _pressed are the snapshot a coroutine works from after polling.
    /// </summary>
    private Pad _raw, _accumulated, _held, _pressed;

    private SubViewport _bootScreen = null!;
    private SubViewport _titleScreen = null!;
    private TextureRect _screen = null!;
    private Sprite2D _logo = null!;
    private Sprite2D _copyright = null!;
    private Sprite2D _panel = null!;
    private VideoStreamPlayer _video = null!;
    private AudioStreamPlayer _music = null!;
    private SoundDriver _driver = null!;
    private ColorRect _darken = null!;
    public FieldView? Demo => _demo;

    public int MenuSounds { get; private set; }
    /// <summary>
    /// Counts every menu sound played and routes it through the resident sound driver; the memory
    /// card menu is also given this method.
    /// </summary>
    private void Sound(int id) { MenuSounds++; _driver.PlayResident(id, 1, 128, 127); }
    private Label _notice = null!;
    private MemoryCardMenu _cards = null!;
    public string CardStage => _cards.Showing;
    /// <summary>
    /// Names the current stage as a string. Attract falls through to the default arm.
    /// </summary>
    public string Screen => _stage switch
    {
        Stage.Publisher => "publisher", Stage.Developer => "developer",
        Stage.Intro => "intro", Stage.Menu => "menu", Stage.ClearSave => "clear_save",
        Stage.NewGame => "new_game", Stage.Field => "field",
        Stage.Continue => "continue", _ => "attract"
    };

    private TitleMenu _menu = null!;
    private AudioSettings _audio = null!;
    private DisplaySettings _display = null!;
    private SettingsDialog _settings = null!;
    public bool MonoSound { get; private set; }
    /// <summary>
    /// Stored in VibrationDriver rather than in this node, so the setting outlives the title scene.
    /// </summary>
    public bool Vibration { get => VibrationDriver.Enabled; private set => VibrationDriver.Enabled = value; }
    public int SelectedItem { get; private set; }
    public bool SettingsOpen => _settings.Visible;
    public AcceptDialog SettingsDialog => _settings;
    public HSlider VolumeSlider => _settings.Volume;
    public bool MusicPlaying => _musicStart >= 0;
    public bool NoticeVisible => _notice.Visible;
    public string Failure { get; private set; } = "";
    public TitleMenu Menu => _menu;
    public long Frame => _frame;

    /// <summary>
    /// Builds the whole node tree in code, then enters the first stage. A pending save-clear
    /// request overrides the usual Publisher or Intro start.
    /// </summary>
    public override void _Ready()
    {
        _content = GetNode<RetailContent>("/root/RetailContent");
        _audio = GetNode<AudioSettings>("/root/AudioSettings");
        _display = GetNode<DisplaySettings>("/root/DisplaySettings");
        SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(new ColorRect { Color = Colors.Black, AnchorRight = 1, AnchorBottom = 1 });
        // Letterboxes the shown viewport at a fixed width-to-height ratio inside the full-rect
        // black backdrop.
        var frame = new AspectRatioContainer
        {
            Ratio = 1.1620603f,
            StretchMode = AspectRatioContainer.StretchModeEnum.Fit,
            AnchorRight = 1,
            AnchorBottom = 1
        };
        AddChild(frame);
        _screen = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest
        };
        frame.AddChild(_screen);
        _screen.AddToGroup("solderen_ui");
        // Overrides the Nearest filter set just above whenever the smooth-UI display option is on.
        _screen.TextureFilter = _display.SmoothUi ? CanvasItem.TextureFilterEnum.Linear : CanvasItem.TextureFilterEnum.Nearest;
        // Both viewports update every frame even when hidden, so Present only has to swap which
        // texture _screen shows.
        _bootScreen = new SubViewport { Size = new (320, 224), RenderTargetUpdateMode = SubViewport.UpdateMode.Always, Disable3D = true };
        AddChild(_bootScreen);
        _bootScreen.AddChild(new ColorRect { Color = Colors.Black, Size = new (320, 224) });
        _logo = new() { Centered = false, Visible = false };
        _bootScreen.AddChild(_logo);
        _video = new() { Size = new (320, 224), Expand = true, Visible = false };
        _bootScreen.AddChild(_video);
        _titleScreen = new SubViewport { Size = new (512, 448), RenderTargetUpdateMode = SubViewport.UpdateMode.Always, Disable3D = true };
        AddChild(_titleScreen);
        _titleScreen.AddChild(new Sprite2D { Centered = false, Texture = _content.TitleBackground });
        _copyright = new()
        {
            Centered = false,
            Texture = _content.TitleCopyright,
            Position = _content.CopyrightOrigin - new Vector2I(0, 16)
        };
        _titleScreen.AddChild(_copyright);
        _panel = new()
        {
            Centered = false,
            Texture = _content.TitlePanel,
            Position = _content.PanelOrigin - new Vector2I(0, 16)
        };
        _titleScreen.AddChild(_panel);
        _menu = new() { Name = "Menu" };
        _titleScreen.AddChild(_menu);
        _menu.Bind(_content);
        // Subtract blending removes this colour from the title beneath. Black leaves the title
        // untouched, and raising it toward white darkens to black; LoadScreens and Leave fade it
        // that way.
        _darken = new()
        {
            Size = new (512, 448),
            Color = new (0, 0, 0, 1),
            Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Sub },
        };
        _titleScreen.AddChild(_darken);
        _music = new() { Stream = _content.IntroMusic };
        AddChild(_music);
        _driver = new() { Name = "SoundDriver" };
        AddChild(_driver);
        // Only I/O and data-format failures are caught, and the title then runs silently; any
        // other exception propagates.
        try { _content.Boot(_driver); }
        catch (Exception exception) when (exception is IOException or InvalidDataException)
        { GD.PushWarning("The title's sounds are off: " + exception.Message); }
        _notice = new Label
        {
            Visible = false, AnchorRight = 1, AnchorBottom = 1, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        _notice.AddThemeFontSizeOverride("font_size", 28);
        AddChild(_notice);
        _settings = new() { Name = "Settings" };
        AddChild(_settings);
        var cardsLayer = new CanvasLayer { Layer = 20, Name = "CardsLayer" };
        AddChild(cardsLayer);
        _cards = new() { Name = "MemoryCard" };
        cardsLayer.AddChild(_cards);
        _cards.Configure(_content, null);
        _cards.Sound = Sound;
        MonoSound = _audio.Mono;
        // Counted before the clear-save branch, so that path also counts as a visit.
        _visits++;
        // The request is cleared before use, so a later _Ready does not run the clear-save screens
        // again.
        if (FieldView.PendingClearSave is { } def)
        {
            FieldView.PendingClearSave = null;
            _cards.SaveData = def;
            Enter(Stage.ClearSave);
            return;
        }
        Enter(_visits == 1 ? Stage.Publisher : Stage.Intro);
    }

    /// <summary>
    /// Frees any running demo and detaches both media streams when the title leaves the tree.
    /// </summary>
    public override void _ExitTree()
    {
        _demo?.QueueFree();
        _music.Stop();
        _music.Stream = null;
        _video.Stop();
        _video.Stream = null;
    }

    /// <summary>
    /// Records the failure for callers and nulls the coroutine so nothing advances, leaving the
    /// notice over the screen.
    /// </summary>
    private void Fail(string detail)
    {
        Failure = detail;
        GD.PushError(detail);
        _presentation = null;
        _notice.Text = "This development build cannot continue.\n\n" + detail;
        _notice.Show();
    }

    /// <summary>
    /// Can be called from inside the running coroutine. _PhysicsProcess notices the swap and starts
    /// the new one in the same tick.
    /// </summary>
    private void Enter(Stage stage)
    {
        _stage = stage;
        _presentation = stage switch
        {
            Stage.Publisher => Logo(_content.Publisher, _content.PublisherOrigin, false),
            Stage.Developer => Logo(_content.Developer, _content.DeveloperOrigin, true),
            Stage.Intro => Intro(),
            Stage.Menu => TitleScreen(),
            Stage.NewGame => Leave("", false),
            Stage.Field => StartField(),
            Stage.Continue => LoadScreens(),
            Stage.ClearSave => ClearSaveScreens(),
            _ => Leave("", false)
        };
        // Resetting the wait lets the new coroutine start at once instead of inheriting the old
        // delay.
        _wait = 0;
    }

    /// <summary>
    /// Menu is absent because TitleScreen leaves via Enter. Continue, ClearSave and Attract all
    /// fall through to the default and return to Intro.
    /// </summary>
    private void Finished()
    {
        Enter(_stage switch
        {
            Stage.Publisher => Stage.Developer,
            Stage.Developer => Stage.Intro,
            Stage.Intro => Stage.Menu,
            Stage.NewGame => Stage.Field,
            _ => Stage.Intro
        });
    }

    /// <summary>
    /// Runs once per physics tick: sample input, time out the music, then advance the coroutine.
    /// </summary>
    public override void _PhysicsProcess(double delta)
    {
        _frame++;
        var raw = Pad.None;
        foreach (var (action, pad) in Buttons) if (Input.IsActionPressed(action)) raw |= pad;
        // Keeps only bits that were up last tick and down now. Each press is caught once, however
        // many ticks pass before the next Poll.
        _accumulated |= raw & ~_raw;
        _raw = raw;
        // Stops the intro music once its full length has run, whichever stage is current.
        if (_musicStart >= 0 && _frame - _musicStart >= IntroMusicFrames) StopMusic();
        if (_presentation is null) return;
        // Example: yield 2 sets _wait to 2; the next tick drops it to 1 and returns, and the tick
        // after reaches 0 and resumes. A yield of n therefore resumes n ticks later.
        if (_wait > 0 && --_wait > 0) return;
        while (_presentation is not null && _wait <= 0)
        {
            var enumerator = _presentation;
            var more = enumerator.MoveNext();
            // If MoveNext called Enter, the old enumerator's Current and end state are ignored and
            // the loop runs the new coroutine. A yield of 0 or less keeps looping in the same
            // tick.
            if (!ReferenceEquals(_presentation, enumerator)) continue;
            if (!more) _presentation = null;
            else _wait = enumerator.Current;
        }
    }

    /// <summary>
    /// Snapshots held buttons and takes the presses gathered since the previous Poll, so edges
    /// never go to two polls.
    /// </summary>
    private void Poll()
    {
        _held = _raw;
        _pressed = _accumulated;
        _accumulated = Pad.None;
    }

    /// <summary>
    /// Hands out the snapshot's presses once and clears them, so a later check in the same step
    /// sees none.
    /// </summary>
    private Pad TakePressed() { var pressed = _pressed; _pressed = Pad.None; return pressed; }

    /// <summary>
    /// Shows the chosen viewport's live texture; the other keeps rendering unseen.
    /// </summary>
    private void Present(SubViewport screen) => _screen.Texture = screen.GetTexture();
    private void StopMusic() { _music.Stop(); _musicStart = -1; }

    /// <summary>One boot logo: visible for 364 frames, fading in and out over 32 frames each.</summary>
    private IEnumerator<int> Logo(Texture2D texture, Vector2I origin, bool skippable)
    {
        Present(_bootScreen);
        _video.Visible = false;
        _logo.Texture = texture;
        _logo.Position = origin;
        _logo.Show();
        for (var frame = 0; frame < LogoFrames; frame++)
        {
            // Fade steps run 31 down to 0 over the first 32 frames, stay 0 up to frame 331, then
            // rise 1 to 32 over the last 32 frames.
            var steps = frame < LogoFade ? 31 - frame : frame > 331 ? frame - 331 : 0;
            // Holding any button during the developer logo's full-bright part jumps to frame 331,
            // so the loop goes straight into the fade-out rather than cutting.
            if (skippable && frame >= LogoFade && frame <= 331 && _held != Pad.None) frame = 331;
            // Example: step 31 gives (128 - 124) / 128 = 0.03125, step 0 gives full white, and
            // step 32 gives black.
            var white = (128 - steps * 4) / 128f;
            _logo.Modulate = new Color(white, white, white, 1);
            yield return 1;
            Poll();
            // Input is polled and discarded each frame, so presses made during a logo do not carry
            // into the next stage.
            TakePressed();
        }
        _logo.Hide();
        // Enter replaces this coroutine; _PhysicsProcess then drops its end.
        Finished();
    }

    /// <summary>The intro video with its music, skippable with Circle or Start.</summary>
    private IEnumerator<int> Intro()
    {
        Present(_bootScreen);
        _logo.Hide();
        _video.Stream = _content.IntroVideo;
        _video.Show();
        _video.Play();
        _music.Play();
        // Starts the timer that both the picture limit below and the music cut-off in
        // _PhysicsProcess measure from.
        _musicStart = _frame;
        // Drops presses left over from the logos so they cannot skip the video.
        TakePressed();
        do
        {
            yield return 1;
            Poll();
        }
        while (_frame - _musicStart < IntroPictureFrames && (TakePressed() & (Pad.Circle | Pad.Start)) == 0);
        // Only the video stops here; the music plays on until its own length runs out or a menu
        // choice stops it.
        _video.Stop();
        _video.Hide();
        Finished();
    }

    /// <summary>
    /// One menu animation step, then a one-tick wait without polling.
    /// </summary>
    private IEnumerable<int> DrawMenu()
    {
        _menu.Step();
        yield return 1;
    }

    /// <summary>
    /// A menu step plus one more tick, then a poll: two ticks per call, and input stays current.
    /// </summary>
    private IEnumerable<int> DrawAndSync()
    {
        foreach (var step in DrawMenu()) yield return step;
        yield return 1;
        Poll();
    }

    private IEnumerator<int> TitleScreen()
    {
        _menu.Reset();
        _darken.Color = new(0, 0, 0, 1);
        _copyright.Modulate = new(1, 1, 1, 0);
        _panel.Modulate = new(1, 1, 1, 0);
        Present(_titleScreen);
        var wheel = TitleMenu.Wheel;
        var count = wheel.Length;
        // With a save present the wheel opens on entry 1, which confirms into Continue; otherwise
        // it opens on the first entry.
        var position = FieldView.ReadSave() is null ? 0 : Array.IndexOf(wheel, 1);
        SelectedItem = wheel[position];
        _menu.Show(wheel[position], LeaveFrames);
        _menu.Show(wheel[(position + 1) % count], LeaveFrames * 3 / 2);
        _menu.Show(wheel[(position + count - 1) % count], LogoFade);
        // Seventeen passes of two ticks each. Alpha counts 32 down to 0, so opacity climbs in 2/32
        // steps to full.
        var alpha = LogoFade;
        while (alpha >= 0)
        {
            yield return 2;
            Poll();
            _copyright.Modulate = new (1, 1, 1, (LogoFade - alpha) / 32f);
            alpha -= 2;
        }
        yield return 1;
        yield return 1;
        alpha = LogoFade;
        // Nine passes at 4/32 opacity steps. Each takes five ticks: the four-tick wait plus one
        // menu step.
        while (alpha >= 0)
        {
            _panel.Modulate = new (1, 1, 1, (LogoFade - alpha) / 32f);
            yield return 4;
            Poll();
            foreach (var step in DrawMenu()) yield return step;
            alpha -= 4;
        }
        alpha = 0;
        while (alpha < 8)
        {
            foreach (var step in DrawAndSync()) yield return step;
            alpha++;
        }
        // Presses made during the fade-in are dropped before the wheel takes input.
        TakePressed();
        var lastMusic = _frame;
        var lastInput = _frame;
        while (true)
        {
            yield return 1;
            Poll();
            if (MusicPlaying) lastMusic = _frame;
            if (_held != Pad.None) lastInput = _frame;
            // Attract needs both over 1000 idle ticks and over 100 ticks since the music stopped,
            // so it cannot start while the intro music still plays.
            if (_frame - lastInput > IdleFrames && _frame - lastMusic > IdleAfterMusic)
            { Enter(Stage.Attract); yield break; }
            // Acts on held buttons, not fresh presses, so holding Circle or Start through a
            // submenu's exit confirms again.
            if ((_held & (Pad.Circle | Pad.Start)) != 0)
            {
                // Entry 0 leads to NewGame, which fades out in Leave before Finished starts the
                // field; entry 1 opens the load screens.
                if (SelectedItem == 0)
                {
                    Sound(1); Sound(2); Sound(3);
                    if (MusicPlaying) StopMusic();
                    Enter(Stage.NewGame);
                    yield break;
                }
                if (SelectedItem == 1)
                {
                    Sound(5);
                    if (MusicPlaying) StopMusic();
                    Enter(Stage.Continue);
                    yield break;
                }
                Sound(5);
                // The entries beside the selection are handed to the submenu so it can move them
                // aside and bring them back.
                var above = wheel[(position + count - 1) % count];
                var below = wheel[(position + 1) % count];
                var submenu = SelectedItem switch
                {
                    2 => Submenu(2, above, below, 6, 5, Vibration ? 6 : 5, option => Vibration = option == 6),
                    3 => Submenu(3, above, below, 7, 4, MonoSound ? 4 : 7, option => _audio.Mono = MonoSound = option == 4),
                    _ => Settings()
                };
                foreach (var step in submenu) yield return step;
                // Time spent in a submenu or dialog does not count toward the idle timeout.
                lastInput = _frame;
            }
            // Opposite directions held together cancel to no move.
            var direction = 0;
            if ((_held & (Pad.Up | Pad.Left)) != 0) direction--;
            if ((_held & (Pad.Select | Pad.Down | Pad.Right)) != 0) direction++;
            if (direction != 0)
            {
                Sound(4);
                // Wraps around the wheel. Example with five entries: position 0 and direction -1
                // gives (0 - 1 + 5) % 5 = 4.
                position = (position + direction + count) % count;
                SelectedItem = wheel[position];
                // Entries sitting at rows 0 or 128 are switched off, and the entry beyond the new
                // selection is shown at the row it will scroll in from.
                foreach (var i in wheel) if (_menu[i].Enabled && _menu[i].Row is 0 or 128) _menu[i].Enabled = false;
                _menu.Show(wheel[(position + direction + count) % count], direction > 0 ? 128 : 0);
                foreach (var i in wheel)
                {
                    _menu[i].State = direction > 0 ? TitleMenu.Motion.Rising : TitleMenu.Motion.Falling;
                    // Every entry targets a row 32 further along, wrapped to 0-255. Example: row
                    // 96 moving forward targets 64.
                    _menu[i].Target = (_menu[i].Row - LogoFade * direction) & 255;
                }
                // The scroll takes ten two-tick steps. With a direction still held, the next pass
                // moves again.
                for (var frame = 0; frame < 10; frame++) foreach (var step in DrawAndSync()) yield return step;
            }
            foreach (var step in DrawMenu()) yield return step;
        }
    }

    /// <summary>A two-option submenu opened from the wheel; confirm receives the chosen option.</summary>
    private IEnumerable<int> Submenu(int heading, int above, int below, int upper, int lower, int current,
        Action<int> confirm)
    {
        // Pushes the neighbours to rows 0 and 128 while the heading and the two options open.
        _menu[above].State = TitleMenu.Motion.Rising;
        _menu[above].Target = 0;
        _menu[below].State = TitleMenu.Motion.Falling;
        _menu[below].Target = 128;
        _menu[heading].State = TitleMenu.Motion.Opened;
        _menu.Show(upper, LeaveFrames);
        _menu.Show(lower, LeaveFrames * 3 / 2);
        _menu[upper].State = TitleMenu.Motion.Opened;
        _menu[lower].State = TitleMenu.Motion.Opened;
        _menu.Recolour(lower, 0, 0, 0);
        _menu.Recolour(upper, 0, 0, 0);
        for (var frame = 1; frame < 9; frame++)
        {
            _menu.Recolour(heading, frame * 2, 1, 3);
            // Eight steps of -4 lift the heading 32 rows; the closing loop undoes this with eight
            // steps of +4.
            _menu[heading].Row = (_menu[heading].Row - 4) & 255;
            foreach (var step in DrawAndSync()) yield return step;
        }
        foreach (var i in TitleMenu.Wheel)
        {
            if (i != heading) _menu[i].State = TitleMenu.Motion.Resting;
        }
        for (var frame = 1; frame < 9; frame++) foreach (var step in DrawAndSync()) yield return step;
        var option = current;
        for (var frame = 0; frame < 8; frame++)
        {
            _menu.Recolour(option, frame * 2, 0, 1);
            // Glow climbs 0, 64, 128, 192 over the first four frames, then falls 16 a frame,
            // wrapping in 0-255.
            _menu[option].Glow = frame < 4 ? frame * LeaveFrames : (_menu[option].Glow - 16) & 255;
            foreach (var step in DrawAndSync()) yield return step;
        }
        // Presses made while the submenu opened are dropped before it takes input.
        TakePressed();
        while (true)
        {
            foreach (var step in DrawAndSync()) yield return step;
            var pressed = TakePressed();
            // Confirm reports the highlighted option. Option 6 means vibration on and gives a
            // short test rumble on every connected joypad.
            if ((_held & (Pad.Circle | Pad.Start)) != 0)
            {
                Sound(5);
                confirm(option);
                if (option == 6) foreach (var pad in Input.GetConnectedJoypads()) Input.StartJoyVibration(pad, .5f, 1, .25f);
                break;
            }
            // Cross leaves without calling confirm, so the setting stays as it was.
            if ((_held & Pad.Cross) != 0) { Sound(6); break; }
            // Toggling reads fresh presses rather than held bits, so each press switches once.
            if ((pressed & (Pad.Select | Pad.Up | Pad.Down)) != 0)
            {
                Sound(4);
                // Switches between the two options; this works because every caller passes a pair
                // summing to 11 (6 and 5, 7 and 4).
                option = 11 - option;
                for (var frame = 1; frame < 8; frame++)
                {
                    _menu.Recolour(option, frame * 2, 0, 1);
                    _menu.Recolour(11 - option, frame * 2, 1, 0);
                    _menu[option].Glow = frame < 4 ? frame * LeaveFrames : (_menu[option].Glow - 16) & 255;
                    _menu[11 - option].Glow = (_menu[11 - option].Glow - 16) & 255;
                    // Breaks before drawing on frame 7, so the swap animation draws six times.
                    if (frame == 7) break;
                    foreach (var step in DrawAndSync()) yield return step;
                }
                continue;
            }
        }

        // Brings the neighbours back from the edges toward rows 32 and 96 as the submenu closes.
        _menu.Show(above, 0);
        _menu.Show(below, 128);
        _menu[above].State = TitleMenu.Motion.Falling;
        _menu[above].Target = LogoFade;
        _menu[below].State = TitleMenu.Motion.Rising;
        _menu[below].Target = 96;
        for (var frame = 1; frame < 9; frame++)
        {
            _menu.Recolour(heading, frame * 2, 3, 1);
            _menu[heading].Row = (_menu[heading].Row + 4) & 255;
            foreach (var fading in new[] { lower, upper })
            {
                // Dims both options by 24 a frame, clamped at 0, while their glow runs down.
                _menu[fading].Brightness = Math.Max(0, _menu[fading].Brightness - 24);
                if (_menu[fading].Glow != 0) _menu[fading].Glow = (_menu[fading].Glow - 16) & 255;
            }
            foreach (var step in DrawAndSync()) yield return step;
        }
        _menu[lower].Enabled = false;
        _menu[upper].Enabled = false;
        // The heading glow is stepped up by hand over three draws before it comes to rest.
        _menu[heading].GlowRow = LeaveFrames;
        _menu[heading].Glow = LeaveFrames;
        foreach (var step in DrawAndSync()) yield return step;
        _menu[heading].Glow = 128;
        foreach (var step in DrawAndSync()) yield return step;
        _menu[heading].Glow = 192;
        foreach (var step in DrawMenu()) yield return step;
        _menu[heading].Warmth = 16;
        _menu[heading].State = TitleMenu.Motion.Resting;
    }

    /// <summary>Opens the settings dialog and waits until it closes and every button is released.</summary>
    private IEnumerable<int> Settings()
    {
        // Waits tick by tick for the dialog to close, then until every button is released, so the
        // closing press does not reach the wheel.
        _settings.Open();
        while (_settings.Visible) yield return 1;
        while (_raw != Pad.None) yield return 1;
        // Then clears edges gathered while waiting.
        Poll();
        TakePressed();
    }

    /// <summary>
    /// Fades the title to black, runs the memory card load menu, then resumes the save or returns
    /// to the intro.
    /// </summary>
    private IEnumerator<int> LoadScreens()
    {
        for (var frame = 1; frame <= LeaveFrames; frame++)
        {
            yield return 1;
            Poll();
            // Example: frame 16 gives 128/255; from frame 32 on it is clamped at full. The fade
            // reaches black halfway through the 64 ticks.
            var darken = Math.Min(255, frame * 8) / 255f;
            _darken.Color = new(darken, darken, darken, 1);
        }
        _cards.OpenLoad(true);
        TakePressed();
        var result = 0;
        // The menu's Step returns 0 while still open; a positive result with a loaded save
        // continues the game, and anything else goes back to Intro.
        while (result == 0)
        {
            yield return 1;
            Poll();
            var pressed = TakePressed();
            result = _cards.Step(action =>
            {
                // An action not in Buttons matches the default entry, whose pad is None, so it
                // reads as not pressed.
                var pad = Array.Find(Buttons, b => b.Action == action).Pad;
                return pad != Pad.None && (pressed & pad) != 0;
            });
        }
        if (result > 0 && _cards.Loaded is { } save)
        {
            var resume = Continue(save);
            while (resume.MoveNext()) yield return resume.Current;
            yield break;
        }
        // Cancel or a failed load ends here, and Finished sends Continue back to the Intro stage.
        Finished();
    }

    /// <summary>The memory card menu for clearing the save data, then the sequence restarts.</summary>
    private IEnumerator<int> ClearSaveScreens()
    {
        // Opens the card menu in save mode over the current screen, with no fade first.
        _cards.OpenSave(48, false);
        TakePressed();
        var result = 0;
        while (result == 0)
        {
            yield return 1;
            Poll();
            var pressed = TakePressed();
            result = _cards.Step(action =>
            {
                var pad = Array.Find(Buttons, b => b.Action == action).Pad;
                return pad != Pad.None && (pressed & pad) != 0;
            });
        }
        // Drops the save data handed over in _Ready once the menu closes; Finished then restarts
        // at Intro.
        _cards.SaveData = null;
        Finished();
    }

    /// <summary>
    /// Stores the loaded save for the field scene to pick up, then changes scene using the zone and
    /// map read from it as integers.
    /// </summary>
    private IEnumerator<int> Continue(Godot.Collections.Dictionary save)
    {
        FieldView.PendingSave = save;
        var content = GetNode<RetailContent>("/root/RetailContent");
        GetNode<SceneManager>("/root/SceneManager").ChangeScene(FieldScene, .4,
            !content.Converted(save["zone"].AsInt32(), save["map"].AsInt32()));
        yield break;
    }

    /// <summary>
    /// Starts a new game at zone 1, map 0; the coroutine ends at once after requesting the scene
    /// change.
    /// </summary>
    private IEnumerator<int> StartField()
    {
        var content = GetNode<RetailContent>("/root/RetailContent");
        GetNode<SceneManager>("/root/SceneManager").ChangeScene(FieldScene, .4, !content.Converted(1, 0));
        yield break;
    }

    /// <summary>
    /// Used for NewGame and Attract: fades the title to black, runs the demo for Attract, then
    /// calls Finished.
    /// </summary>
    private IEnumerator<int> Leave(string unavailable, bool needsConfirmation)
    {
        for (var frame = 1; frame <= LeaveFrames; frame++)
        {
            yield return 1;
            Poll();
            var shade = Math.Min(255, frame * 8) / 255f;
            _darken.Color = new(shade, shade, shade, 1);
        }
        // The demo is a second field instance added beside the title while the title is hidden.
        if (_stage == Stage.Attract)
        {
            _demo = GD.Load<PackedScene>(FieldScene).Instantiate<FieldView>();
            // Odd visit counts give zone 20 map 0 and even ones zone 2 map 1; the increment after
            // each demo makes them alternate.
            _demo.StartZone = (_visits & 1) != 0 ? 20 : 2;
            _demo.StartMap = (_visits & 1) == 0 ? 1 : 0;
            _demo.Flags[13] = _demo.Flags[14] = 1;
            _demo.KeepScene = true;
            Hide();
            // Added to the parent rather than to the hidden title, so the title's Hide does not
            // hide the demo.
            GetParent().AddChild(_demo);
            TakePressed();
            while (true)
            {
                yield return 1;
                Poll();
                // A failed demonstration shows its diagnosis rather than a black screen.
                if (_demo.Failure.Length != 0)
                {
                    var failure = _demo.Failure;
                    _demo.QueueFree();
                    _demo = null;
                    Show();
                    Fail(failure);
                    yield break;
                }
                // Any new press, or the demo reporting Settled or GameEnded, ends it and returns
                // to the title.
                if (TakePressed() != Pad.None || _demo.Settled || _demo.GameEnded) break;
            }

            // The demo is detached at once so the title is visible again before QueueFree deletes
            // it.
            _demo.GetParent().RemoveChild(_demo);
            _demo.QueueFree();
            _demo = null;
            _visits++;
            Show();
        }

        if (needsConfirmation)
        {
            _notice.Text = unavailable + "\n\nPress Circle or Start to return to the title.";
            _notice.Show();
            TakePressed();
            while ((TakePressed() & (Pad.Circle | Pad.Cross | Pad.Start)) == 0)
            {
                yield return 1;
                Poll();
            }
            _notice.Hide();
        }
        // Finished sends NewGame on to Field, and anything else back to Intro.
        Finished();
    }
}
