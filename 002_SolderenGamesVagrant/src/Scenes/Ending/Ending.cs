/*
 * Plays the ending as a small bytecode interpreter over the ending program's bytes. It first loads
 * the program, a sine table from the game executable, the program's TIM images and the
 * illustration files. Each fixed frame, `Advance` reads opcodes that wait, spawn tasks into 32
 * slots or set shared values such as the scroll speed and hold times. Every live task then queues
 * its sprites and polygons through `Order`, shaded by the master fade level. When the bytecode
 * ends or a skip fade completes, `Conclude` puts up the results screen, and `Close` steps it until
 * it finishes and the scene changes.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Godot;

namespace Solderen.Games.Vagrant.Scenes.Ending;

/// <summary>Draws the ending sequence from its own bytecode.</summary>
public partial class Ending : Solderen.Games.Vagrant.Scenes.Field.RetailScreen
{
    /// <summary>Scene path, relative to the content root.</summary>
    public const string Scene = "res://scenes/ending/ending.tscn";

    /// <summary>
    /// Addresses minus `Base` are offsets into `_program`; `Script` is where the bytecode starts
    /// and `Widths` is the table of glyph widths.
    /// </summary>
    private const uint Base = 0x80068800;
    private const uint Script = 0x8006E3FC;
    private const uint Widths = 0x8006FF7C;
    /// <summary>
    /// About 1/59.94 of a second, so one `Step` runs per TV frame however often Godot calls
    /// `_Process`.
    /// </summary>
    private const double FrameTime = 0.01668333333333333;

    /// <summary>
    /// Slot 0 is kept for the fade tasks, because `Spawn` searches from slot 1. State 0 means free,
    /// a positive state means running, and a negative state means finished, which `Step` frees on
    /// the following frame.
    /// </summary>
    private readonly Task[] _tasks = new Task[32];
    private byte[] _program = [];
    private byte[] _unpacked;
    private int _pc;
    private int _wait;
    private int _master;
    /// <summary>
    /// Scrolling positions are 8.8 fixed point, so -128 moves text up half a pixel each frame;
    /// opcode 7 sets it to 0 and stops the roll.
    /// </summary>
    private int _speed = -128;
    private int _phase;
    private int _rippleCount;
    private bool _done;
    private bool _skipping;
    private readonly byte[][] _files = new byte[16][];
    private readonly ushort[] _holds = new ushort[16];
    /// <summary>
    /// The ripple grid reads indices up to 80, but `Ripple` fills only the first 64, so the last
    /// row's entries stay 0.
    /// </summary>
    private readonly byte[] _distances = new byte[81];
    private ushort[] _sine = [];

    /// <summary>
    /// Shared by the illustration task's state machine and its drawing, so the shade holds between
    /// frames.
    /// </summary>
    private int _shade;
    private int _pictureX;
    private int _pictureClut;
    private double _time;
    private bool _start;
    private AudioStreamPlayer _music;

    /// <summary>Whether the ending's music is playing.</summary>
    public bool MusicPlaying => GodotObject.IsInstanceValid(_music) && _music.Playing;

    /// <summary>Set when the bytecode runs out or the player cancels.</summary>
    public bool Finished { get; private set; }

    /// <summary>TV frames advanced.</summary>
    public int Frames { get; private set; }

    /// <summary>
    /// Keep the ending scene when finished, leaving it to the caller. The credits scene sets
    /// this and continues with its masterpieces page instead of dropping back to the title.
    /// </summary>
    public bool KeepScene;

    /// <summary>The results screen, once the ending reaches its ranking.</summary>
    public Field.ResultsScreen Results { get; private set; }

    /// <summary>Adds the completion score to the results.</summary>
    public System.Func<Field.ResultsScreen, long> Score;

    /// <summary>Maps found, printed by <c>LAST.DIS</c>.</summary>
    public int MapPercent;

    /// <summary>Masterpieces earned.</summary>
    public int Titles;

    /// <summary>Closes the finished game's save, requested once; <c>null</c> makes no request.</summary>
    public System.Func<Godot.Collections.Dictionary> ClearSave;

    /// <summary>Where the game's sound effects go, or <c>null</c>.</summary>
    public System.Action<int> Sound;

    private double _resultsTime;
    private bool _pressed;

    public override void _Ready()
    {
        var content = GetNode<Runtime.RetailContent>("/root/RetailContent");
        SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(new ColorRect { Color = Colors.Black, AnchorRight = 1f, AnchorBottom = 1f, ShowBehindParent = true });
        _program = content.Disc("ENDING/ENDING.PRG");
        var overlay = content.Disc("SLUS_010.40");
        // Turns a fixed memory address into a file offset: it subtracts the load address stored at
        // byte 24 of the executable header, then adds 0x800 to skip that header.
        int sineTable = (int)(0x80040210u - BitConverter.ToUInt32(overlay, 24)) + 0x800;
        // Holds 1026 entries because `Sine` reads up to index 1025, when the angle folds to the
        // end of the quarter.
        _sine = new ushort[1026];
        for (int i = 0; i < _sine.Length; i++) _sine[i] = BitConverter.ToUInt16(overlay, sineTable + i * 2);
        foreach (uint address in Tims) LoadTim(_program, (int)(address - Base));
        // Slot i gets file number i+1; for example, slot 5 gets `ILLUST06.BIN`. Slots 0 to 4 stay
        // null.
        for (int i = 5; i <= 15; i++) _files[i] = content.Disc($"ENDING/ILLUST{i + 1:d2}.BIN");
        for (int i = 0; i < _tasks.Length; i++) _tasks[i] = new Task();
        // Lands in slot 1, since all slots are free. The background task never changes its state,
        // so it draws on every frame.
        Spawn(Job.Background);
        _pc = (int)(Script - Base);
        _music = new AudioStreamPlayer { Stream = content.EndingMusic() };
        AddChild(_music);
        _music.Play();
    }

    public override void _Process(double delta)
    {
        if (Finished) return;
        if (Results != null)
        {
            Close(delta);
            return;
        }
        // Latched across `_Process` calls until a whole frame runs, so a press made between frames
        // is not lost.
        _start |= Input.IsActionJustPressed("ps_start");
        _time += delta;
        // Stops as soon as the results screen exists, so any leftover time is not spent on the
        // ending's own frames.
        while (_time >= FrameTime && !Finished && Results == null)
        {
            _time -= FrameTime;
            Step();
            _start = false;
        }
    }

    public override void _ExitTree()
    {
        if (_music != null)
        {
            _music.Stop();
            _music.Stream = null;
        }
    }

    private void Step()
    {
        BeginFrame(0x800, true, 32, false);
        // Runs before the task loop, so tasks spawned by this frame's opcodes also run in this
        // frame.
        Advance();
        for (int i = 0; i < _tasks.Length; i++)
        {
            var task = _tasks[i];
            // A finished slot is freed here rather than run, so it stays taken for one more frame.
            if (task.State < 0) task.State = 0;
            else if (task.State > 0) Run(task);
        }
        // Only the first press spawns a skip; it first runs on the next frame.
        if (_start && !_skipping)
        {
            Spawn(Job.Skip);
            _skipping = true;
        }
        EndFrame();
        Frames++;
        if (_done) Conclude();
    }

    /// <summary>Puts the results the game produced on screen.</summary>
    private void Conclude()
    {
        _music.Stop();
        var content = GetNode<Solderen.Games.Vagrant.Runtime.RetailContent>("/root/RetailContent");
        Results = new Field.ResultsScreen { Name = "Results", Sound = Sound };
        AddChild(Results);
        Results.Configure(content.Disc("SMALL/END.DIS"),
            content.Data("ending")["results"].AsGodotDictionary(), null, null);
        // With no `Score` callback the score is 0. The rank picks the screen file; for example,
        // rank 3 reads `ENDSCR03.DIS`.
        long score = Score?.Invoke(Results) ?? 0;
        int rank = Results.Rank(score, Titles);
        Results.OpenEnding(content.Disc($"SMALL/ENDSCR{rank:d2}.DIS"), (int)score, MapPercent, Titles);
        _resultsTime = 0.0;
    }

    /// <summary>Plays the results the game produced, its card falling from the top of the screen.</summary>
    private void Close(double delta)
    {
        // Any press of an action whose name starts with `ps_` counts, and it is held until the
        // next results step uses it.
        foreach (var action in InputMap.GetActions())
        {
            if (action.ToString().StartsWith("ps_", StringComparison.Ordinal) && Input.IsActionJustPressed(action))
                _pressed = true;
        }
        _resultsTime += delta;
        // Results steps run at half the ending's rate, about 29.97 per second.
        while (_resultsTime >= 0.03336666666666666 && !Finished)
        {
            _resultsTime -= 0.03336666666666666;
            bool pressed = _pressed;
            _pressed = false;
            // Each press reaches only one step. When `Step` returns false, the save clear is
            // requested and `Finished` stops every later call, so the clear is requested once.
            if (Results.Step(pressed)) continue;
            Field.FieldView.PendingClearSave = ClearSave?.Invoke();
            Finished = true;
            if (!KeepScene) GetNode<CalnoDex.SceneManager>("/root/SceneManager")
                .ChangeScene("res://scenes/title/title.tscn", 0.4);
        }
    }

    /// <summary>Takes a free slot, as the overlay's spawn does.</summary>
    private Task Spawn(Job job)
    {
        // Returns null when all 31 spawnable slots are busy; the text opcode checks for this
        // before storing its offset.
        for (int i = 1; i < _tasks.Length; i++)
        {
            if (_tasks[i].State != 0) continue;
            _tasks[i] = new Task { Job = job, State = 1 };
            return _tasks[i];
        }
        GD.PushWarning("ENDING: every task slot is taken");
        return null;
    }

    private void Advance()
    {
        // Opcode 1 sets the number of frames to skip before the next opcodes are read.
        if (_wait > 0)
        {
            _wait--;
            return;
        }
        while (true)
        {
            // Opcodes run one after another in the same frame until a wait, the 0xFF end marker or
            // an unknown byte stops them.
            byte op = _program[_pc];
            if (op == 0xFF)
            {
                _done = true;
                return;
            }
            switch (op)
            {
                case 1:
                    // The operand counts double frames; for example, 30 waits 60 frames, about one
                    // second.
                    _wait = _program[_pc + 1] * 2;
                    _pc += 2;
                    return;
                case 2:
                {
                    // The text record starts at its length byte. The task keeps that offset, and
                    // the length plus one skips the record.
                    _pc++;
                    var task = Spawn(Job.Text);
                    if (task != null) task.Text = _pc;
                    _pc += _program[_pc] + 1;
                    break;
                }
                case 3:
                    _pc++;
                    Spawn(Job.Illustrations);
                    break;
                case 4:
                {
                    int which = _program[_pc + 1];
                    _pc += 2;
                    switch (which)
                    {
                        case 0: Spawn(Job.Logo); break;
                        case 1: Spawn(Job.Title); break;
                        case 2: Spawn(Job.Mark); break;
                        case 3: Spawn(Job.Ripple); break;
                    }
                    break;
                }
                case 5:
                case 6:
                    // Fades go only to slot 0. If a fade is still running, the new one is dropped,
                    // but the opcode is still consumed.
                    if (_tasks[0].State == 0)
                        _tasks[0] = new Task { Job = _program[_pc] == 5 ? Job.FadeIn : Job.FadeOut, State = 1 };
                    _pc++;
                    break;
                case 7:
                    _pc++;
                    _speed = 0;
                    break;
                case 8:
                    // Reads a little-endian 16-bit hold time for one illustration, less 160. For
                    // example, an index followed by bytes 0x20 0x03 stores 800 − 160 = 640 frames.
                    _holds[_program[_pc + 1]] = (ushort)(_program[_pc + 2] + _program[_pc + 3] * 256 - 160);
                    _pc += 4;
                    break;
                default:
                    return;
            }
        }
    }

    private void Run(Task task)
    {
        switch (task.Job)
        {
            case Job.Background: Background(); break;
            case Job.Text: Text(task); break;
            case Job.Illustrations: Illustrations(task); break;
            case Job.Ripple: Ripple(task); break;
            case Job.Title: Title(task); break;
            case Job.Mark: Mark(task); break;
            case Job.Logo: Logo(task); break;
            case Job.FadeIn:
                if (task.State == 1)
                {
                    task.Count = 0;
                    task.State = 2;
                }
                if (++task.Count == 0x80) task.State = -1;
                // Linear ease gives count × 32, and shifting by 5 leaves the count itself, so
                // `_master` rises by one each frame from 1 to 0x80 in 128 frames.
                _master = Ease(0, task.Count, 0x80) >> 5;
                break;
            case Job.FadeOut:
                if (task.State == 1)
                {
                    task.State = 2;
                    task.Count = 0;
                }
                if (++task.Count == 0x80) task.State = -1;
                // Reduces to 0x80 − count, so the master level falls from 0x7F to 0 over 128
                // frames.
                _master = 0x80 - (Ease(0, task.Count, 0x80) * 0x80 >> 12);
                break;
            case Job.Skip:
                Skip(task);
                break;
        }
    }

    private enum Job
    {
        None, Background, Text, Illustrations, Ripple, Title, Mark, Logo, FadeIn, FadeOut, Skip
    }

    /// <summary>
    /// `Count` is a frame counter within the current state, `Text` is a program offset, `Index` is
    /// the illustration number, and `X` and `Y` are 8.8 fixed-point screen positions.
    /// </summary>
    private sealed class Task
    {
        public Job Job;
        public int State;
        public int Count;
        public int Text;
        public int Index;
        public int X;
        public int Y;
    }

    // The TIM images inside the ending program, at their load addresses.
    private static readonly uint[] Tims =
    [
        0x8007005C, 0x800CF33C, 0x800D7F7C, 0x800D975C, 0x800D837C, 0x800DB09C, 0x800DB26C,
        0x8007709C, 0x80088ABC, 0x8009A4DC, 0x800ABEFC, 0x800BD91C
    ];

    /// <summary>Eases a parameter from 0 to its length.</summary>
    private int Ease(int kind, int time, int length)
    {
        // Results are 4.12 fixed point from 0 to 0x1000. Kind 0 is linear, kind 1 follows a rising
        // quarter sine, kind 2 is a half cosine from 0 to 0x1000, and kind 3 rises from 0 with a
        // slow start; for example, kind 3 at time 0 gives Sine(−0x400) + 0x1000 = 0.
        return kind switch
        {
            0 => (short)time * 0x1000 / (short)length,
            1 => Sine((short)time * 0x400 / (short)length),
            2 => (Sine((short)time * 0x800 / (short)length + 0x800 + 0x400) + 0x1000) >> 1,
            _ => Sine((short)time * 0x400 / (short)length - 0x400) + 0x1000,
        };
    }

    /// <summary>Reads the sine table, folding the angle into its first quarter.</summary>
    private int Sine(int angle)
    {
        // A full circle is 0x1000. Bit 0x400 mirrors the second and fourth quarters back into the
        // first, and bit 0x800 negates the result for the second half.
        if ((angle & 0x400) != 0)
        {
            if ((angle & 0x3FF) == 0) return (angle & 0x800) == 0 ? 0x1000 : -0x1000;
            angle = 0x800 - angle;
        }
        int value;
        int entry = angle & 0x1FF;
        // Even entries cover the first 0x200 steps of the quarter and odd entries, read backwards,
        // cover the rest. For example, 0x600 mirrors to 0x200 and reads entry 1025, which stays
        // positive.
        if ((angle & 0x200) != 0) value = _sine[(0x200 - entry) * 2 + 1];
        else value = _sine[entry * 2];
        return (angle & 0x800) == 0 ? value : -value;
    }

    /// <summary>Queues a sprite, shaded evenly.</summary>
    private void Sprite(int entry, int x, int y, int width, int height, int u, int v, int clut,
        int shade, bool semi) =>
        Order(entry, () => Sprite(x, y, width, height, u, v, clut, shade, shade, shade, semi));

    /// <summary>Queues a draw mode change.</summary>
    private void Mode(int entry, int page) => Order(entry, () => DrawMode(page, true));

    /// <summary>The backdrop, and the bars above and below it.</summary>
    private void Background()
    {
        int shade = _master & 0xFF;
        // Two sprites, 256 and 64 pixels wide, cover the 320-wide backdrop from y 10 to 214 at
        // full master shade.
        Sprite(2047, 0, 10, 0x100, 204, 0, 10, 0x3FF0, shade, false);
        Mode(2047, 44);
        Sprite(2047, 256, 10, 64, 204, 0, 10, 0x3FF0, shade, false);
        Mode(2047, 45);
        // Gradient bands, white to black from y 10 to 30 and black to white from 194 to 214, with
        // black tiles above and below them.
        Order(2, () => Polygon([new(0, 10, 0, 0, 0xFF, 0xFF, 0xFF), new(FrameWidth, 10, 0, 0, 0xFF, 0xFF, 0xFF),
            new(0, 30, 0, 0, 0, 0, 0), new(FrameWidth, 30, 0, 0, 0, 0, 0)], -1, 0, true, true));
        Order(2, () => Polygon([new(0, 194, 0, 0, 0, 0, 0), new(FrameWidth, 194, 0, 0, 0, 0, 0),
            new(0, 214, 0, 0, 0xFF, 0xFF, 0xFF), new(FrameWidth, 214, 0, 0, 0xFF, 0xFF, 0xFF)], -1, 0, true, true));
        Order(2, () => Tile(0, 0, FrameWidth, 10, 0, 0, 0, false));
        Order(2, () => Tile(0, 0, FrameWidth, 10, 0, 0, 0, false));
        Order(2, () => Tile(0, 214, FrameWidth, 10, 0, 0, 0, false));
        Mode(2, 0xC0);
    }

    /// <summary>The rolled text's width, the sum of the advances the glyph loop consumes.</summary>
    private int Width(int text)
    {
        int width = 0;
        int row = 0;
        for (int i = 0; i < _program[text]; i++)
        {
            int op = _program[text + 1 + i];
            if (op >= 32)
            {
                // Each glyph adds its width less one, matching the step `Text` takes. For example,
                // three glyphs 9 wide give 24. Codes 1 and 2 choose the glyph row and 31 pulls one
                // pixel back.
                width += _program[(int)(Widths - Base) + ((row + op - 32) & 0xFF)] - 1;
                continue;
            }
            if (op == 1) row = 0;
            else if (op == 2) row = 0x70;
            else if (op == 31) width--;
        }
        return (short)width;
    }

    /// <summary>Draws a line of the rolling text.</summary>
    private void Text(Task task)
    {
        int width = Width(task.Text);
        if (task.State == 1)
        {
            // Centres the line: (FrameWidth − width) halved, then moved to 8.8. The line starts at
            // y 224, just below the screen.
            task.X = FrameWidth - width >> 1 << 8;
            task.Y = 0xE000;
            task.State = 2;
        }
        task.Y += _speed;
        // Ends once the line is 12 pixels above the top; at the starting speed that takes (224 +
        // 12) × 2 = 472 frames.
        if (task.Y < -0xC00)
        {
            task.State = -1;
            return;
        }
        int y = task.Y >> 8, x = task.X >> 8;
        int row = 0, pair = 0;
        int shade = _master & 0xFF;
        for (int i = 0; i < _program[task.Text]; i++)
        {
            int op = _program[task.Text + 1 + i];
            if (op < 32)
            {
                if (op == 1) row = 0;
                else if (op == 2) row = 0x70;
                else if (op == 3) pair = row == 0 ? 17 : 18;
                else if (op == 31) x--;
                continue;
            }
            // Glyphs sit in 16-pixel cells, 16 to a row of the atlas, so the low nibble gives u
            // and the high nibble gives v.
            int glyph = row + op - 32 & 0xFF;
            int wide = _program[(int)(Widths - Base) + glyph];
            Sprite(3, x, y, wide, 16, (glyph & 15) << 4, glyph & 0xF0,
                0x783C, shade, false);
            x += wide - 1;
        }
        if (pair != 0)
        {
            // The underline is a 16-pixel left cap, a middle polygon stretched to the text width,
            // and a right cap, centred on x 160.
            int left = 160 - (width + 32 >> 1);
            int at = y + pair;
            Sprite(3, left, at, 16, 3, 0, 0xD0, 0x783C, shade, false);
            left += 16;
            int end = left + width;
            Order(3, () => Polygon([new(left, at, 8, 0xD0, shade, shade, shade),
                new(end, at, 0x10, 0xD0, shade, shade, shade),
                new(left, at + 3, 8, 0xD3, shade, shade, shade),
                new(end, at + 3, 0x10, 0xD3, shade, shade, shade)], 31, 0x783C, false, false));
            Sprite(3, end, at, 16, 3, 0xA8, 0xD0, 0x783C, shade, false);
        }
        Mode(3, 31);
    }

    /// <summary>Fades the illustrations in and out, one after another.</summary>
    private void Illustrations(Task task)
    {
        switch (task.State)
        {
            case 1:
                // Pictures 0 to 3 are already in the TIMs. Later ones are decompressed ahead of
                // time and uploaded only when the fade-out ends, so the picture on screen is not
                // replaced while it shows.
                if (task.Index >= 4 && task.Index != 15)
                    _unpacked = Installation.EndingConversion.Decompress(_files[task.Index + 1]);
                task.State = 2;
                task.Count = 0;
                _pictureX = task.Index % 5 * 192;
                _pictureClut = task.Index % 5 + 480;
                goto case 2;
            case 2:
                // Fades in over 0x50 = 80 frames, scaled by the master level.
                _shade = _master * task.Count / 0x50;
                if (++task.Count != 0x50) break;
                task.Count = 0;
                // Picture 15 stays in state 5 at full shade and never fades out.
                task.State = task.Index == 15 ? 5 : 3;
                break;
            case 3:
                _shade = 0x80;
                // Holds for the frames that opcode 8 set for this picture.
                if (++task.Count == _holds[task.Index])
                {
                    task.State = 4;
                    task.Count = 0;
                }
                break;
            case 4:
                _shade = _master * (0x50 - task.Count) / 0x50;
                if (++task.Count != 0x50) break;
                // Moves to the next picture, then starts over at state 1.
                if (++task.Index >= 5) LoadTim(_unpacked, 0);
                task.State = 1;
                break;
            case 5:
                _shade = 0x80;
                break;
        }
        int shade = _shade & 0xFF;
        int clut = _pictureClut << 6;
        int x = _pictureX;
        Sprite(4, 0, 0, 160, 224, 0, 0, clut, shade, semi: true);
        // The picture is drawn as two 160-wide halves, from texture pages picked by its x, and the
        // second half's page is 64 further on.
        Mode(4, (x & 0x3FF) >> 6 | 0xD0);
        Sprite(4, 160, 0, 160, 224, 32, 0, clut, shade, semi: true);
        Mode(4, ((short)x + 64 & 0x3FF) >> 6 | 0xD0);
    }

    /// <summary>The rippling picture in the middle of the screen.</summary>
    private void Ripple(Task task)
    {
        int shade = 0;
        switch (task.State)
        {
            case 1:
                _phase = 0;
                task.Count = 0;
                task.State = 2;
                _rippleCount = 0;
                for (int row = 0; row < 4; row++)
                    for (int column = 0; column < 16; column++)
                    {
                        // Distance from the grid centre, column 8 and row 2, with rows scaled by 4
                        // and columns by 18. For example, row 0, column 0 gives √(64 + 20736) =
                        // 144.
                        int dy = Math.Abs(2 - row) << 2, dx = Math.Abs(8 - column) * 18;
                        _distances[row * 16 + column] = (byte)SquareRoot(dy * dy + dx * dx);
                    }
                goto case 2;
            case 2:
                // Fades in over 90 frames, holds for 120 and fades out over 90.
                shade = task.Count * 0x80 / 90;
                task.Count++;
                _rippleCount++;
                if (task.Count != 90) break;
                task.State = 3;
                task.Count = 0;
                break;
            case 3:
                shade = 0x80;
                if (++task.Count != 120) break;
                task.State = 4;
                task.Count = 0;
                break;
            case 4:
                shade = (90 - task.Count) * 0x80 / 90;
                if (++task.Count == 90) task.State = -1;
                break;
        }
        _phase += 200;
        // `_rippleCount` grows only during the fade-in, so the wave height starts near 255 and
        // reaches 0 when the fade-in ends, leaving the picture flat.
        int height = Ease(3, 90 - _rippleCount, 90) * 65 >>> 10 & 0xFFFF;
        var depth = new Func<int, int>(index => Sine(_phase + _distances[index] * 400) * height >> 12);
        shade &= 0xFF;
        for (int row = 0; row < 4; row++)
            for (int column = 0; column < 16; column++)
            {
                // Each cell of the 16 by 4 grid is a quad 9 units wide and 4 tall, centred on the
                // origin, and each corner is raised by its own depth.
                var a = Project(column * 9 - 72, row * 4 - 8, depth(row * 16 + column));
                var b = Project((column + 1) * 9 - 72, row * 4 - 8, depth(row * 16 + column + 1));
                var c = Project(column * 9 - 72, (row + 1) * 4 - 8, depth((row + 1) * 16 + column));
                var d = Project((column + 1) * 9 - 72, (row + 1) * 4 - 8, depth((row + 1) * 16 + column + 1));
                int u0 = column * 9, u1 = (column + 1) * 9, v0 = (row * 4 - 76) & 0xFF, v1 = ((row + 1) * 4 - 76) & 0xFF;
                var corners = new Field.RetailScreen.Corner[]
                {
                    new(a.X, a.Y, u0, v0, shade, shade, shade), new(b.X, b.Y, u1, v0, shade, shade, shade),
                    new(c.X, c.Y, u0, v1, shade, shade, shade), new(d.X, d.Y, u1, v1, shade, shade, shade)
                };
                Order(3, () => Polygon(corners, 0x2E, 0x14F8, false, true));
            }
    }

    private static int SquareRoot(int value) => (int)Math.Sqrt(value);

    /// <summary>Projects a point of the ripple onto the screen.</summary>
    private static Vector2I Project(int x, int y, int z)
    {
        // 512 is the viewing distance. Depth is clamped to the range 0 to 0xFFFF, and the 16.16
        // scale is 512 divided by that depth.
        int depth = Math.Clamp(512 + z, 0, 0xFFFF);
        long scale = Divide(512, depth);
        // 0xA00000 and 0x700000 add 160 and 112 after the shift. For example, z 0 gives scale
        // 0x10000, so x −72 lands at 88.
        return new Vector2I((int)Math.Clamp((scale * x + 0xA00000 >> 16), -0x400L, 0x3FFL),
            (int)Math.Clamp((scale * y + 0x700000 >> 16), -0x400L, 0x3FFL));
    }

    // A fixed-point division, refined from a first guess and capped at 0x1FFFF.
    private static long Divide(int distance, int depth)
    {
        // Returns the cap when the quotient would reach 2.0 or more, which also covers a depth of
        // 0.
        if (distance >= depth * 2) return 0x1FFFF;
        // Shifts depth so its top bit sits at bit 15, then builds a reciprocal from a first guess
        // refined twice. For example, depth 512 gives a guess of 512, a reciprocal of 131072 and a
        // result of 0x10000.
        int shift = BitOperations.LeadingZeroCount((uint)depth) - 16;
        long numerator = (long)distance << shift;
        long divisor = (long)depth << shift;
        long guess = Math.Max(0, (262144 / (((divisor - 32704) >> 7) + 256) + 1) / 2 - 257) + 257;
        divisor = 33554560 - divisor * guess >> 8;
        divisor = 128 + divisor * guess >> 8;
        return Math.Min(0x1FFFF, numerator * divisor + 32768 >> 16);
    }

    /// <summary>The title, which fades in, holds and rolls away.</summary>
    private void Title(Task task)
    {
        int shade = 0;
        switch (task.State)
        {
            case 1:
                // Starts at 61 by 80 pixels, fades in over 60 frames, holds for 60, then rolls
                // with the text until it is 60 pixels above the top.
                task.X = 0x3D00;
                task.Y = 0x5000;
                task.Count = 0;
                task.State = 2;
                goto case 2;
            case 2:
                int value = _master;
                shade = value * ++task.Count / 60;
                if (task.Count == 60)
                {
                    task.State = 3;
                    task.Count = 0;
                }
                break;
            case 3:
                shade = _master;
                if (++task.Count != 60) break;
                task.State = 4;
                break;
            case 4:
                task.Y += _speed;
                shade = _master;
                if (task.Y >= -0x3C00) break;
                task.State = -1;
                return;
        }
        shade &= 0xFF;
        // Drawn twice in place, semi-transparent, with different palettes and draw modes.
        Sprite(3, task.X >> 8, task.Y >> 8, 208, 48, 0, 96, 0x1438, shade, true);
        Mode(3, 46);
        Sprite(3, task.X >> 8, task.Y >> 8, 208, 48, 0, 96, 0x1478, shade, true);
        Mode(3, 78);
    }

    /// <summary>The credit mark, which appears and disappears in place.</summary>
    private void Mark(Task task)
    {
        int shade = 0;
        switch (task.State)
        {
            case 1:
                task.Count = 0;
                task.State = 2;
                goto case 2;
            case 2:
                // Independent of the master level: fades in over 60 frames, holds for 240 and
                // fades out over 60.
                shade = task.Count * 0x80 / 60;
                if (++task.Count != 60) break;
                task.State = 3;
                task.Count = 0;
                break;
            case 3:
                shade = 0x80;
                if (++task.Count != 0xF0) break;
                task.State = 4;
                task.Count = 0;
                break;
            case 4:
                shade = (60 - task.Count) * 0x80 / 60;
                if (++task.Count == 60) task.State = -1;
                break;
        }
        Sprite(1, 248, 184, 36, 17, 0, 160, 0x14B8, shade & 0xFF, false);
        Mode(1, 46);
    }

    /// <summary>The logo, rolling up with the text.</summary>
    private void Logo(Task task)
    {
        if (task.State == 1)
        {
            // Placed at x 100 and, like a text line, starts at y 224 and ends 12 pixels above the
            // top.
            task.X = 0x6400;
            task.Y = 0xE000;
            task.State = 2;
        }
        task.Y += _speed;
        if (task.Y < -0xC00)
        {
            task.State = -1;
            return;
        }
        Sprite(3, task.X >> 8, task.Y >> 8, 120, 16, 0, 48, 0x103C, _master & 0xFF, false);
        Mode(3, 47);
    }

    /// <summary>Fades the screen out when the player skips, then ends the sequence.</summary>
    private void Skip(Task task)
    {
        if (task.State == 1)
        {
            task.Count = 0;
            task.State = 2;
        }
        // After 0x80 frames the sequence ends, and `Step` calls `Conclude` in that same frame.
        if (++task.Count == 0x80) _done = true;
        // A rising sine ease takes the tile level from near 0 to 0xFF; at count 0x80, Sine(0x400)
        // = 0x1000 gives exactly 0xFF.
        int level = Ease(1, task.Count, 0x80) * 0xFF >> 12;
        Order(0, () => Tile(0, 0, FrameWidth, 240, level, level, level, true));
        Mode(0, 0x40);
    }
}
