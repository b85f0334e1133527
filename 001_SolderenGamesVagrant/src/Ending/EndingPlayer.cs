/*
 * Plays the ending credits as a byte-code script that drives a small pool of per-frame tasks. Load
 * or LoadSynthetic supplies the program bytes and sine table, resets every task and starts the
 * background. Each Step lets Advance read opcodes until a wait and spawn tasks, then runs every
 * live task once. Each task draws through Sprite, Mode and _canvas.Order. All tasks read the
 * shared _master brightness set by the fade tasks, and the scrolling ones also read the shared
 * _speed. Step returns true once the script's end opcode or a finished skip has set _done.
 */
using System;
using System.Numerics;
using CalnoDex.PS1;
using Solderen.Games.Vagrant.Installation;

namespace Solderen.Games.Vagrant.Ending;

public sealed class EndingPlayer
{
    /// <summary>
    /// Tims addresses minus Base give offsets into the program bytes. Script minus Base is 0x5bfc,
    /// the offset Load starts _pc at. Widths minus Base is 0x777c, the glyph-width table offset
    /// used by Width and Text.
    /// </summary>
    public const uint Base = 0x8006_8800;
    public const uint Script = 0x8006_e3fc;
    public const uint Widths = 0x8006_ff7c;
    /// <summary>
    /// EndingSession runs one Step for each FrameTime seconds of accumulated time, which is close
    /// to 60 steps per second.
    /// </summary>
    public const double FrameTime = 0.01668333333333333;
    private readonly Ps1GpuCanvas _canvas;
    private readonly Action<string>? _warn;
    /// <summary>
    /// Slot 0 is only used for fades, and Spawn hands out slots 1 to 31. State 0 means free and 1
    /// means just spawned. Above 1 means running, and negative means finished: the slot is freed on
    /// the next Step.
    /// </summary>
    private readonly Task[] _tasks = new Task[32];
    private byte[] _program = [];
    /// <summary>
    /// Indexed by illustration file number, and Load fills only entries 5 to 15.
    /// </summary>
    private readonly byte[]?[] _files = new byte[16][];
    /// <summary>
    /// Holds 513 pairs of entries. Sine reads the even ones for the first eighth of a quarter turn
    /// and the odd ones, counted backwards, for the second eighth.
    /// </summary>
    private ushort[] _sine = [];
    /// <summary>
    /// The illustration decompressed one picture ahead, uploaded when the previous picture has
    /// faded out.
    /// </summary>
    private byte[]? _unpacked;
    private int _pc;
    private int _wait;
    /// <summary>
    /// Brightness from 0 to 128, raised or lowered by one per step while a fade task runs.
    /// </summary>
    private int _master;
    /// <summary>
    /// Scroll rate in 8.8 fixed point per step. -128 moves text, title and logo up half a pixel
    /// each step; opcode 0x07 sets it to 0, which stops them.
    /// </summary>
    private int _speed = -128;
    private int _phase;
    private int _rippleCount;
    /// <summary>
    /// Hold lengths per illustration index, set by opcode 0x08.
    /// </summary>
    private readonly ushort[] _holds = new ushort[16];
    /// <summary>
    /// 81 entries so that the ripple's vertex lookups, which reach index 80, stay in range;
    /// Ripple's setup fills entries 0 to 63.
    /// </summary>
    private readonly byte[] _distances = new byte[81];
    private bool _done;
    private bool _skipping;
    /// <summary>
    /// _shade, _pictureX and _pictureClut live outside the task so the picture keeps its values
    /// between the per-state updates in Illustrations.
    /// </summary>
    private int _shade;
    private int _pictureX;
    private int _pictureClut;

    public bool Done => _done;
    public int Frames { get; private set; }

    public EndingPlayer(Ps1GpuCanvas canvas, Action<string>? warn = null)
    {
        _canvas = canvas;
        _warn = warn;
        for (var i = 0; i < _tasks.Length; i++) _tasks[i] = new Task();
    }

    private enum Job
    {
        None,
        Background,
        Text,
        Illustrations,
        Ripple,
        Title,
        Mark,
        Logo,
        FadeIn,
        FadeOut,
        Skip
    }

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

    public static readonly uint[] Tims =
    [
        0x8007005c, 0x800cf33c, 0x800d7f7c, 0x800d975c, 0x800d837c,
        0x800db09c, 0x800db26c, 0x8007709c, 0x80088abc, 0x8009a4dc,
        0x800abefc, 0x800bd91c
    ];

    /// <summary>
    /// loadIllustration receives file numbers 6 to 16. Any earlier Task references are dropped and
    /// _pc is set to the script start.
    /// </summary>
    public void Load(byte[] program, byte[] executable, Func<int, byte[]> loadIllustration)
    {
        _program = program;
        // Turns the address 0x8004_0210 into an offset in executable by subtracting the word
        // stored at offset 0x18 and adding 0x800.
        var sine = unchecked((int)0x8004_0210) - (int)BitConverter.ToUInt32(executable, 0x18) + 0x800;
        _sine = new ushort[513 * 2];
        for (var i = 0; i < _sine.Length; i++)
            _sine[i] = BitConverter.ToUInt16(executable, sine + i * 2);
        foreach (var offset in Tims)
            _canvas.LoadTim(_program, (int)offset - unchecked((int)Base));
        for (var i = 5; i <= 15; i++)
            _files[i] = loadIllustration(i + 1);
        for (var i = 0; i < _tasks.Length; i++) _tasks[i] = new Task();
        _pc = 0x5bfc;
        _wait = 0; _master = 0; _speed = -128;
        _done = false; _skipping = false; Frames = 0;
        // The background is spawned first, so it takes slot 1.
        Spawn(Job.Background);
    }

    /// <summary>
    /// Skips TIM and illustration loading. sine must have at least 1026 entries, because Sine reads
    /// up to index 1025.
    /// </summary>
    public void LoadSynthetic(byte[] program, int scriptOffset, ushort[] sine)
    {
        _program = program;
        _sine = sine;
        for (var i = 0; i < _tasks.Length; i++) _tasks[i] = new Task();
        _pc = scriptOffset;
        _wait = 0; _master = 0; _speed = -128;
        _done = false; _skipping = false; Frames = 0;
        Spawn(Job.Background);
    }

    public bool Step(bool startPressed)
    {
        _canvas.BeginFrame(0x800, true, 32, false);
        Advance();
        for (var i = 0; i < _tasks.Length; i++)
        {
            var task = _tasks[i];
            // A task that finished last step is freed here without running. Advance has already
            // run this step, so the slot can be reused only from the next Step.
            if (task.State < 0) task.State = 0;
            else if (task.State > 0) Run(task);
        }
        // Spawned after the task loop, so the skip fade first draws on the next Step; _skipping
        // keeps it to one Skip task.
        if (startPressed && !_skipping) { Spawn(Job.Skip); _skipping = true; }
        Frames++;
        return _done;
    }

    private Task? Spawn(Job job)
    {
        // Starts at 1 because slot 0 is reserved for fades.
        for (var i = 1; i < _tasks.Length; i++)
            if (_tasks[i].State == 0)
            {
                _tasks[i] = new Task { Job = job, State = 1 };
                return _tasks[i];
            }
        _warn?.Invoke("ENDING: every task slot is taken");
        return null;
    }

    private void Advance()
    {
        // Opcode 0x01 with operand n sets _wait to 2n. The next 2n Steps only count down, and the
        // script resumes on the step after.
        if (_wait > 0) { _wait--; return; }
        while (_pc >= 0 && _pc < _program.Length)
        {
            switch (_program[_pc])
            {
                // Ends this step's reading at once, so no further opcode runs in the same frame.
                case 0x01: _wait = _program[_pc + 1] * 2; _pc += 2; return;
                case 0x02:
                {
                    _pc++;
                    var text = Spawn(Job.Text);
                    // Text holds the offset of the length byte, and _pc skips that byte plus the
                    // string. For bytes 02 05 followed by five characters, _pc moves 1 + 6
                    // positions in all.
                    if (text is not null) text.Text = _pc;
                    _pc += _program[_pc] + 1;
                    break;
                }
                case 0x03: _pc++; Spawn(Job.Illustrations); break;
                case 0x04:
                {
                    var type = _program[_pc + 1];
                    _pc += 2;
                    // Operands above 3 are consumed but spawn nothing.
                    if (type > 3) break;
                    Spawn(type switch { 0 => Job.Logo, 1 => Job.Title, 2 => Job.Mark, _ => Job.Ripple });
                    break;
                }
                case 0x05 or 0x06:
                {
                    // If a fade is still running in slot 0, the new fade opcode is dropped.
                    if (_tasks[0].State == 0) _tasks[0] = new Task { Job = _program[_pc] == 0x05 ? Job.FadeIn : Job.FadeOut, State = 1 };
                    _pc++;
                    break;
                }
                case 0x07: _pc++; _speed = 0; break;
                case 0x08:
                    // Operands are an index byte and a little-endian 16-bit value, minus 160 for
                    // the two 80-step fades. For the value 400 the hold is 240 steps, so fade-in,
                    // hold and fade-out last 400 steps in total.
                    _holds[_program[_pc + 1]] = (ushort)(_program[_pc + 2] + _program[_pc + 3] * 256 - 160);
                    _pc += 4;
                    break;
                // _pc stays on 0xff, so later steps end here again.
                case 0xff: _done = true; return;
                // An unknown opcode leaves _pc unchanged, so reading stops on that byte each step.
                default: return;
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
                if (task.State == 1) { task.Count = 0; task.State = 2; }
                // Count runs from 1 to 128. Ease(0) gives Count*32, and shifting right by 5 makes
                // _master equal Count.
                if (++task.Count == 128) task.State = -1;
                _master = Ease(0, task.Count, 128) >> 5;
                break;
            case Job.FadeOut:
                if (task.State == 1) { task.State = 2; task.Count = 0; }
                if (++task.Count == 128) task.State = -1;
                // Count*32 shifted left by 7 and right by 12 equals Count, so _master falls from
                // 127 to 0.
                _master = 128 - (Ease(0, task.Count, 128) << 7 >> 12);
                break;
            case Job.Skip: Skip(task); break;
        }
    }

    /// <summary>
    /// Results are in 4096 units, running from 0 when time is 0 to 4096 when time equals length.
    /// Kind 0 is linear, kind 1 is a rising quarter sine, kind 2 is half a sine wave shifted and
    /// halved into an S-curve, and kind 3 is a sine from -1024 to 0 raised by 4096. Inputs are
    /// truncated to 16 bits.
    /// </summary>
    public int Ease(int kind, int time, int length)
        => kind switch
        {
            0 => (short)time * 4096 / (short)length,
            1 => Sine((short)time * 1024 / (short)length),
            2 => ((Sine((short)time * 2048 / (short)length + 2048 + 1024) + 4096) >> 1),
            _ => Sine((short)time * 1024 / (short)length - 1024) + 4096
        };

    /// <summary>
    /// angle is measured with 4096 units per turn. Bit 1024 reflects the angle into the first
    /// quarter, returning exactly ±4096 on the quarter points. Bit 2048 negates the result. For
    /// angle 1500, the reflected angle is 548, which has bit 512 set, so index 36 reads
    /// _sine[(512-36)*2+1] as a positive value.
    /// </summary>
    public int Sine(int angle)
    {
        if ((angle & 1024) != 0)
        {
            if ((angle & 1023) == 0) return (angle & 2048) == 0 ? 4096 : -4096;
            angle = 2048 - angle;
        }
        var index = angle & 511;
        var magnitude = (angle & 512) != 0 ? _sine[(512 - index) * 2 + 1] : _sine[index * 2];
        return (angle & 2048) == 0 ? magnitude : -magnitude;
    }

    /// <summary>
    /// Uses the same shade for all three colour channels.
    /// </summary>
    private void Sprite(int entry, int x, int y, int width, int height, int u, int v, int clut, int shade, bool semi)
        => _canvas.Order(entry, () => _canvas.Sprite(x, y, width, height, u, v, clut, shade, shade, shade, semi));

    private void Mode(int entry, int page)
        => _canvas.Order(entry, () => _canvas.DrawMode(page, true));

    /// <summary>
    /// Draws the picture at entry 0x7ff as a 256-wide and a 64-wide strip from y 10 to 214. Two
    /// 20-pixel gradient bands fade it at the top and bottom edges, and black tiles cover rows 0 to
    /// 10 and 214 to 224.
    /// </summary>
    private void Background()
    {
        var shade = _master & 0xff;
        Sprite(0x7ff, 0, 10, 256, 204, 0, 10, 0b0011_1111_1111_0000, shade, false);
        Mode(0x7ff, 44);
        Sprite(0x7ff, 256, 10, 64, 204, 0, 10, 0b0011_1111_1111_0000, shade, false);
        Mode(0x7ff, 45);
        _canvas.Order(0x002, () => _canvas.Polygon(
        [
            new(0, 10, 0, 0, 255, 255, 255), new(320, 10, 0, 0, 255, 255, 255),
            new(0, 30, 0, 0, 0, 0, 0), new(320, 30, 0, 0, 0, 0, 0)
        ], -1, 0, true, true));
        _canvas.Order(0x002, () => _canvas.Polygon(
        [
            new(0, 194, 0, 0, 0, 0, 0), new(320, 194, 0, 0, 0, 0, 0),
            new(0, 214, 0, 0, 255, 255, 255), new(320, 214, 0, 0, 255, 255, 255)
        ], -1, 0, true, true));
        _canvas.Order(0x002, () => _canvas.Tile(0, 0, 320, 10, 0, 0, 0, false));
        _canvas.Order(0x002, () => _canvas.Tile(0, 0, 320, 10, 0, 0, 0, false));
        _canvas.Order(0x002, () => _canvas.Tile(0, 214, 320, 10, 0, 0, 0, false));
        Mode(0x002, 192);
    }

    /// <summary>
    /// Each glyph adds its table width minus one. Code 2 shifts later glyphs into the bank 112
    /// entries on, code 1 shifts back, and code 31 takes one pixel off. For code 65 with no shift,
    /// the table entry 33 is read.
    /// </summary>
    private int Width(int text)
    {
        var width = 0;
        var accent = 0;
        for (var i = 0; i < _program[text]; i++)
        {
            var code = _program[text + 1 + i];
            if (code >= 32) width += _program[0x777c + ((accent + code - 32) & 0xff)] - 1;
            else if (code == 1) accent = 0;
            else if (code == 2) accent = 112;
            else if (code == 31) width--;
        }
        return (short)width;
    }

    private void Text(Task task)
    {
        var width = Width(task.Text);
        if (task.State == 1)
        {
            // Centres in 8.8 fixed point: a 100-pixel line gives (220 >> 1) << 8 = 28160, which is
            // x 110. Y starts at 224 pixels.
            task.X = (320 - width >> 1) << 8;
            task.Y = 57344;
            task.State = 2;
        }
        task.Y += _speed;
        // Removed once the line is more than 12 pixels above the top. At -128 per step that takes
        // 472 steps; with _speed 0 it never ends.
        if (task.Y < -3072) { task.State = -1; return; }
        var y = (short)(task.Y >> 8);
        var x = task.X >> 8;
        var accent = 0;
        var underline = 0;
        var shade = _master & 0xff;
        for (var i = 0; i < _program[task.Text]; i++)
        {
            var code = _program[task.Text + 1 + i];
            if (code < 32)
            {
                if (code == 1) accent = 0;
                else if (code == 2) accent = 112;
                else if (code == 3) underline = accent == 0 ? 17 : 18;
                else if (code == 31) x--;
                continue;
            }
            // Glyphs sit in a 16 by 16 grid of 16-pixel cells, so the low nibble gives u and the
            // high nibble gives v.
            var character = (accent + code - 32) & 0xff;
            var cell = _program[0x777c + character];
            Sprite(0x003, x, y, cell, 16, (character & 15) << 4, character & 240, 0b0111_1000_0011_1100, shade, false);
            x += cell - 1;
        }
        if (underline != 0)
        {
            // The underline is centred on x 160 and is width plus 32 wide. It has a 16-pixel cap
            // at each end, and between them a polygon stretches texels 8 to 16 across the text
            // width.
            var left = 160 - (width + 32 >> 1);
            var at = y + underline;
            Sprite(0x003, left, at, 16, 3, 0, 0b0000_0000_1101_0000, 0b0111_1000_0011_1100, shade, false);
            left += 16;
            var end = left + width;
            _canvas.Order(0x003, () => _canvas.Polygon(
            [
                new(left, at, 8, 208, shade, shade, shade),
                new(end, at, 16, 208, shade, shade, shade),
                new(left, at + 3, 8, 211, shade, shade, shade),
                new(end, at + 3, 16, 211, shade, shade, shade)
            ], 31, 0b0111_1000_0011_1100, false, false));
            Sprite(0x003, end, at, 16, 3, 168, 0b0000_0000_1101_0000, 0b0111_1000_0011_1100, shade, false);
        }
        Mode(0x003, 31);
    }

    /// <summary>
    /// Cycles pictures through states: 1 sets up, 2 fades in over 80 steps, 3 holds for
    /// _holds[Index] steps, and 4 fades out over 80 steps and moves to the next index. Index 0xf
    /// fades in and then stays at full brightness in state 5.
    /// </summary>
    private void Illustrations(Task task)
    {
        switch (task.State)
        {
            case 1:
                // From index 4 on, the next picture is decompressed while the current one shows.
                // It is then uploaded in state 4 once Index reaches 5 or more.
                if (task.Index >= 4 && task.Index != 0xf)
                    _unpacked = EndingConversion.Decompress(_files[task.Index + 1]!);
                task.State = 2; task.Count = 0;
                // Pictures rotate through five slots: index 7 uses x 384 and palette row 482.
                _pictureX = task.Index % 5 * 192;
                _pictureClut = task.Index % 5 + 480;
                goto case 2;
            case 2:
                _shade = _master * task.Count / 80;
                if (++task.Count != 80) break;
                task.Count = 0;
                task.State = task.Index == 0xf ? 5 : 3;
                break;
            case 3:
                _shade = 128;
                if (++task.Count != _holds[task.Index]) break;
                task.State = 4; task.Count = 0;
                break;
            case 4:
                _shade = _master * (80 - task.Count) / 80;
                if (++task.Count != 80) break;
                if (++task.Index >= 5) _canvas.LoadTim(_unpacked!, 0);
                task.State = 1;
                break;
            case 5:
                _shade = 128;
                break;
        }
        var shade = _shade & 0xff;
        var clut = _pictureClut << 6;
        var x = _pictureX;
        Sprite(0x004, 0, 0, 160, 224, 0, 0, clut, shade, true);
        // The page comes from x divided by 64, wrapped at 1024. The right half starts 64 units
        // further on, at u 32.
        Mode(0x004, ((x & 1023) >> 6) | 0b1101_0000);
        Sprite(0x004, 160, 0, 160, 224, 32, 0, clut, shade, true);
        Mode(0x004, (((short)x + 64 & 1023) >> 6) | 0b1101_0000);
    }

    /// <summary>
    /// Animates a 16 by 4 grid of quads. The brightness envelope rises over 90 steps, holds for 120
    /// and falls over 90, so the ripple lasts 300 steps in all. The wave height decays to zero
    /// during the rise.
    /// </summary>
    private void Ripple(Task task)
    {
        var height = 0;
        switch (task.State)
        {
            case 1:
                _phase = 0; task.Count = 0; task.State = 2; _rippleCount = 0;
                for (var z = 0; z < 4; z++)
                    for (var x = 0; x < 16; x++)
                    {
                        var zd = Math.Abs(2 - z) << 2;
                        var xd = Math.Abs(8 - x) * 0x12;
                        // Distance from row 2 and column 8, with rows scaled by 4 and columns by
                        // 18. For z 0 and x 0, sqrt(64 + 20736) truncates to 144.
                        _distances[z * 16 + x] = (byte)Math.Sqrt(zd * zd + xd * xd);
                    }
                goto case 2;
            case 2:
                height = task.Count * 128 / 90;
                task.Count++;
                _rippleCount++;
                if (task.Count != 90) break;
                task.State = 3; task.Count = 0;
                break;
            case 3:
                height = 128;
                if (++task.Count != 120) break;
                task.State = 4; task.Count = 0;
                break;
            case 4:
                height = (90 - task.Count) * 128 / 90;
                if (++task.Count == 90) task.State = -1;
                break;
        }
        _phase += 0xc8;
        // _rippleCount stops at 90, so the amplitude falls from 4096*65 >> 10 = 260 towards 0 and
        // then stays at 0.
        var amplitude = Ease(3, (short)(90 - _rippleCount), 90) * 0x41 >>> 10 & 0xffff;
        height &= 0xff;
        for (var z = 0; z < 4; z++)
            for (var x = 0; x < 16; x++)
            {
                // Vertices with larger distance lag further behind in phase, which makes rings
                // spread from the centre.
                int Height(int index) => Sine(_phase + _distances[index] * 400) * amplitude >> 12;
                // The wave height is passed as depth, not as a screen offset. Grid x runs from -72
                // to 72 in steps of 9.
                var (x0, y0) = Project(x * 9 - 72, z * 4 - 8, Height(z * 16 + x));
                var (x1, y1) = Project((x + 1) * 9 - 72, z * 4 - 8, Height(z * 16 + x + 1));
                var (x2, y2) = Project(x * 9 - 72, (z + 1) * 4 - 8, Height((z + 1) * 16 + x));
                var (x3, y3) = Project((x + 1) * 9 - 72, (z + 1) * 4 - 8, Height((z + 1) * 16 + x + 1));
                var u0 = x * 9;
                var u1 = (x + 1) * 9;
                var v0 = z * 4 - 76 & 0xff;
                var v1 = (z + 1) * 4 - 76 & 0xff;
                var corners = new Ps1Corner[]
                {
                    new(x0, y0, u0, v0, height, height, height), new(x1, y1, u1, v0, height, height, height),
                    new(x2, y2, u0, v1, height, height, height), new(x3, y3, u1, v1, height, height, height)
                };
                _canvas.Order(0x003, () => _canvas.Polygon(corners, 46, 0b0001_0100_1111_1000, false, true));
            }
    }

    /// <summary>
    /// Scales by 512 over (512 + z) in 16.16 and centres on 160, 112. With z 0 the scale is 65536,
    /// so x 72 maps to 232. Results are clamped to -1024 to 1023.
    /// </summary>
    public static (int X, int Y) Project(int x, int y, int z) 
    {
        var depth = Math.Clamp(0x200 + z, 0, 0xffff);
        var scale = Divide(0x200, depth);
        return ((int)Math.Clamp(scale * x + 0xa0_0000 >> 16, -1024L, 1023L), (int)Math.Clamp(scale * y + 0x70_0000 >> 16, -1024L, 1023L));
    }

    /// <summary>
    /// Returns distance over depth in 16.16, saturating at 0x1ffff when distance is at least twice
    /// depth, including depth 0. Both values are normalised by depth's leading zeros, a table-free
    /// reciprocal guess d is made, and one Newton step refines it. For 512 over 512, d is 512, dz
    /// becomes 131072, and the result is 65536.
    /// </summary>
    public static long Divide(int distance, int depth)
    {
        if (distance >= depth * 2) return 0x1ffff;
        var z = BitOperations.LeadingZeroCount((uint)depth) - 16;
        long value = (long)distance << z;
        var dz = (long)depth << z;
        var d = Math.Max(0, (262_144 / ((dz - 32_704 >> 7) + 256) + 1) / 2 - 257) + 257;
        dz = 0x200_0080 - dz * d >> 8;
        dz = 0x80 + dz * d >> 8;
        return Math.Min(0x1ffff, value * dz + 0x8000 >> 16);
    }

    /// <summary>
    /// Fades in over 60 steps using _master and holds for 60. It then scrolls with _speed until it
    /// is 60 pixels above the top, drawing the same image twice with two palettes.
    /// </summary>
    private void Title(Task task)
    {
        var shade = 0;
        switch (task.State)
        {
            case 1:
                task.X = 61 << 8;
                task.Y = 80 << 8;
                task.Count = 0;
                task.State = 2;
                goto case 2;
            case 2:
                var master = _master;
                master *= ++task.Count;
                shade = master / 60;
                if (task.Count != 60) break;
                task.State = 3; task.Count = 0;
                break;
            case 3:
                shade = _master;
                if (++task.Count != 60) break;
                task.State = 4;
                break;
            case 4:
                task.Y += _speed;
                shade = _master;
                if (task.Y >= -60 << 8) break;
                task.State = -1;
                return;
        }
        shade &= 0xff;
        Sprite(0x003, task.X >> 8, task.Y >> 8, 208, 48, 0, 96, 0b01_0100_0011_1000, shade, true);
        Mode(0x003, 46);
        Sprite(0x003, task.X >> 8, task.Y >> 8, 208, 48, 0, 96, 0b01_0100_0111_1000, shade, true);
        Mode(0x003, 78);
    }

    /// <summary>
    /// Fixed corner badge: it fades in for 60 steps, holds for 240 and fades out for 60.
    /// </summary>
    private void Mark(Task task)
    {
        var shade = 0;
        switch (task.State)
        {
            case 1:
                task.Count = 0;
                task.State = 2;
                goto case 2;
            case 2:
                shade = task.Count * 128 / 60;
                if (++task.Count != 60) break;
                task.State = 3; task.Count = 0;
                break;
            case 3:
                shade = 128;
                if (++task.Count != 240) break;
                task.State = 4; task.Count = 0;
                break;
            case 4:
                shade = (60 - task.Count) * 128 / 60;
                if (++task.Count == 60) task.State = -1;
                break;
        }
        Sprite(0x001, 248, 184, 36, 17, 0, 0b1010_0000, 0b01_0100_1011_1000, shade & 0xff, false);
        Mode(0x001, 46);
    }

    /// <summary>
    /// Starts at x 100 and y 224, scrolls like a text line, and is removed at the same 12-pixel
    /// limit.
    /// </summary>
    private void Logo(Task task)
    {
        if (task.State == 1)
        {
            task.X = 0x6400;
            task.Y = 0xe000;
            task.State = 2;
        }
        task.Y += _speed;
        if (task.Y < -3072) { task.State = -1; return; }
        Sprite(0x003, task.X >> 8, task.Y >> 8, 120, 16, 0, 48, 0b01_0000_0011_1100, _master & 0xff, false);
        Mode(0x003, 47);
    }

    /// <summary>
    /// Brightens a full-screen semi-transparent tile over 128 steps along a quarter sine, from 0 to
    /// 255. It ends the ending at step 128.
    /// </summary>
    private void Skip(Task task)
    {
        if (task.State == 1) { task.Count = 0; task.State = 2; }
        if (++task.Count == 128) _done = true;
        var level = Ease(1, task.Count, 128) * 255 >> 12;
        _canvas.Order(0x000, () => _canvas.Tile(0, 0, 320, 240, level, level, level, true));
        Mode(0x000, 64);
    }
}
