using System.Numerics;

namespace Solderen.Games.Vagrant.Field;

/// <summary>
/// The per-object palette transform table behind the scripted colour opcodes: one
/// <see cref="PaletteState"/> per target string (a cast member's name such as "VAGRANT", a walkmesh
/// mesh "m000_d"-"m045_d", or the single "bg" background target), created on first touch. An
/// unbounded dictionary holds the targets.
/// </summary>
public sealed class PaletteTransforms
{
    private readonly Dictionary<string, PaletteState> _palettes = [];

    /// <summary>Every materialised target and its state, in no particular order.</summary>
    public IEnumerable<KeyValuePair<string, PaletteState>> All => _palettes;

    /// <summary>Drops every target's state, for stage/field transitions and engine restarts.</summary>
    public void Clear() => _palettes.Clear();

    /// <summary>Drops one target's state.</summary>
    public bool Remove(string target) => _palettes.Remove(target);

    /// <summary>The target's state, or the identity state when never materialised (never created).</summary>
    public PaletteState GetOrIdentity(string target) => _palettes.GetValueOrDefault(target) ?? new PaletteState();

    /// <summary>The target's state, materialising the identity state on first touch.</summary>
    public PaletteState GetOrCreate(string target)
    {
        if (!_palettes.TryGetValue(target, out PaletteState? palette))
        {
            _palettes[target] = palette = new PaletteState();
        }

        return palette;
    }

    /// <summary>
    /// Executes one blend transform op against the target's palette and starts the fade from the
    /// current state. The fade field's low byte selects the frame count: 0 none, 1 two frames, 2-3
    /// four, 4-7 eight, and from 8 on 16 frames per unit of the value shifted right by 3. The ops:
    /// 1 halves scale, grey and offset; 2 moves the scale into the grey over the grayscale offset
    /// (2X+3Y+Z)/6; 3 does the same at half strength; 4 and 9 set scale 1, 5 scale 0.5, 6 grey 1 and
    /// 7 grey 0.5, each taking the delta as the offset; 8 and 15 set scale 1 with a zero offset;
    /// 11 keeps the current state with no fade; 12 negates scale and grey and takes One minus the
    /// offset; 13 sets scale 0.75 with the delta as the offset; any other op keeps scale and grey.
    /// Ops 1, 2, 3, 12 and the others add the delta to the new offset. Returns the target's state;
    /// a zero frame count applies the target immediately.
    /// </summary>
    /// <param name="target">The palette target name.</param>
    /// <param name="op">The op index.</param>
    /// <param name="delta">The triplet added to or taken as the target offset.</param>
    /// <param name="fade">The fade field; only its low byte is read.</param>
    public PaletteState Transform(string target, int op, Vector3 delta, int fade)
    {
        fade &= 0xFF;
        // Only the low byte picks the length, so 0x105 and 0x05 both give eight frames. From 8 on,
        // each step of eight adds 16 frames: 0x1A (26) gives 16 * 3 = 48.
        int frames = fade == 0 ? 0 : fade >= 8 ? 16 * (fade >> 3) : fade >= 4 ? 8 : fade >= 2 ? 4 : 2;

        PaletteState palette = GetOrCreate(target);
        float scale = palette.Scale, grey = palette.Grey;
        Vector3 offset = palette.Offset;
        // A 2:3:1 weighting over six. An offset of (0.6, 0.3, 0) gives (1.2 + 0.9 + 0) / 6 = 0.35.
        float grayOffset = (2f * offset.X + 3f * offset.Y + offset.Z) / 6f;

        (float Scale, float Grey, Vector3 Offset) target_ = op switch
        {
            1 => (scale / 2f, grey / 2f, offset / 2f + delta),
            2 => (0f, scale + grey, new Vector3(grayOffset, grayOffset, grayOffset) + delta),
            3 => (0f, (scale + grey) / 2f, new Vector3(grayOffset, grayOffset, grayOffset) / 2f + delta),
            4 or 9 => (1f, 0f, delta),
            5 => (0.5f, 0f, delta),
            6 => (0f, 1f, delta),
            7 => (0f, 0.5f, delta),
            8 or 15 => (1f, 0f, Vector3.Zero),
            12 => (-scale, -grey, Vector3.One - offset + delta),
            13 => (0.75f, 0f, delta),
            _ => (scale, grey, offset + delta),
        };
        // Op 11 falls into the default arm, which adds the delta. Overriding it here drops the
        // delta, so the state stays exactly as it is.
        if (op == 11)
        {
            target_ = (scale, grey, offset);
        }

        // From is the state as it stands now, so a transform issued mid-fade starts from the
        // partly faded values rather than the previous target.
        palette.From = (scale, grey, offset);
        palette.To = target_;
        palette.Frames = op == 11 ? 0 : frames;
        palette.Elapsed = 0;
        // With no frames, Step never interpolates because Elapsed is not below Frames. The target
        // has to be written here or it would never show.
        if (palette.Frames == 0)
        {
            (palette.Scale, palette.Grey, palette.Offset) = target_;
        }

        return palette;
    }

    /// <summary>
    /// One play-mode palette tick: writes every materialised target's interpolated scale, grey and
    /// offset from its From/To pair at Elapsed/Frames, advancing Elapsed for active fades, then hands
    /// each target's values to the caller to apply to its render-side palette. Runs for every
    /// materialised target each frame, fading or not.
    /// </summary>
    /// <param name="apply">Receives each target's name and final interpolated scale, grey and offset (Add flag untouched).</param>
    public void Step(Action<string, PaletteState> apply)
    {
        // apply must not add or remove targets (GetOrCreate on a new name, Remove, Clear), because
        // changing the dictionary while it is enumerated throws.
        foreach ((string target, PaletteState palette) in _palettes)
        {
            if (palette.Elapsed < palette.Frames)
            {
                palette.Elapsed++;
                // Elapsed is bumped first, so the first tick already moves 1/Frames and the last
                // tick lands on exactly 1, leaving the To values in place.
                float ratio = palette.Elapsed / (float)palette.Frames;
                palette.Scale = palette.From.Scale + (palette.To.Scale - palette.From.Scale) * ratio;
                palette.Grey = palette.From.Grey + (palette.To.Grey - palette.From.Grey) * ratio;
                palette.Offset = Vector3.Lerp(palette.From.Offset, palette.To.Offset, ratio);
            }

            apply(target, palette);
        }
    }

    /// <summary>
    /// One materialise/dematerialise step for a palette. Mode 9 sets the floor to One, raises the page
    /// flag with a white colour and moves to mode 10. Mode 10 lowers the floor by 2/31 a frame and the
    /// colour from 255 by 8 a frame towards baseLight, moving to mode 11 once the floor is zero and the
    /// colour has reached baseLight. Mode 6 climbs the offset for 15 frames, then mode 7 sets Add and
    /// lowers the offset by 4/31 a frame until it moves to mode 8. Modes 8 and 11 return the quiet
    /// state: zero floor and offset, Add cleared, and baseLight as the colour.
    /// </summary>
    /// <param name="palette">The palette to step.</param>
    /// <param name="mode">The current blend mode.</param>
    /// <param name="frames">The counted frames.</param>
    /// <param name="baseLight">The base light colour to fade towards.</param>
    /// <returns>The new mode and frames, whether the step ended quiet, whether it ended in mode 8, the page flag, and the colour to apply, if any.</returns>
    public static (int Step, int Delay, bool Settled, bool Restores, bool StageIsFresh, Vector3? Next) StepMaterialise(PaletteState palette, int mode, int frames, Vector3 baseLight)
    {
        var page_ = false;
        var colour_ = null as Vector3?;

        float step_(int fifths) => Math.Clamp(fifths, 0, 31) / 31f;

        if (mode == 9)
        {
            palette.Floor = Vector3.One;
            page_ = true;
            colour_ = new Vector3(255f);
            mode = 10;
            frames = 0;
        }
        else if (mode == 10)
        {
            frames++;
            float grey_ = step_(31 - 2 * frames);
            palette.Floor = new Vector3(grey_, grey_, grey_);
            // Each channel falls from 255 by 8 a frame but never below its base light. A base of
            // 128 is reached at frame 16, since 255 - 8 * 16 = 127.
            var colour = new Vector3(Math.Max(baseLight.X, 255 - 8 * frames),
                Math.Max(baseLight.Y, 255 - 8 * frames),
                Math.Max(baseLight.Z, 255 - 8 * frames));
            colour_ = colour;
            // The exact float compare holds because Math.Max returns the base components
            // themselves once the fall passes them. The floor is zero from frame 16, since 31 - 32
            // clamps to 0.
            if (grey_ == 0f && colour == baseLight)
            {
                mode = 11;
            }
        }
        else if (mode == 6)
        {
            frames++;
            palette.Offset = new Vector3(step_(frames), step_(2 * frames), step_(2 * frames));
            if (frames >= 15)
            {
                mode = 7;
                frames = 0;
            }
        }
        else if (mode == 7)
        {
            frames++;
            palette.Add = true;
            // This starts from the mode-6 peak (15/31, 30/31, 30/31) and drops 4/31 a frame. At
            // frame 16 (64 >= 61) it moves to mode 8, and the quiet branch below zeroes the offset
            // in the same call.
            palette.Offset = new Vector3(step_(15) - 4 * frames / 31f, step_(30) - 4 * frames / 31f, step_(30) - 4 * frames / 31f);
            if (4 * frames >= 61)
            {
                mode = 8;
            }
        }

        // This also runs for a mode entered in this very call, so the frame that reaches 8 or 11
        // already returns quiet. A mode outside 6-11 passes through untouched and returns not
        // quiet.
        if (mode is 8 or 11)
        {
            palette.Floor = palette.Offset = Vector3.Zero;
            palette.Add = false;
            return (mode, frames, True: true, mode == 8, false, baseLight);
        }

        return (mode, frames, False: false, false, page_, colour_);
    }

    /// <summary>
    /// The death fade's per-frame evaluation over the base light: the scale falls by 2/31 a frame
    /// (floored at zero), the grey holds at one through frame 16 and then falls by 4/31 a frame, and
    /// the new light takes red and green by the scale and the grey, blue by the grey alone. The fade
    /// is done from frame 24.
    /// </summary>
    /// <param name="baseLight">The base light to fade.</param>
    /// <param name="frames">The fade's counted frames.</param>
    public static (Vector3, bool Done) StepDeathFade(Vector3 baseLight, int frames)
    {
        // The scale is zero from frame 16 and the grey from frame 24, so only blue is left between
        // them. Frame 20 gives (0, 0, B * 15/31).
        float scale = Math.Max(0f, 1f - frames * 2 / 31f);
        float grey = frames <= 16 ? 1f : Math.Max(0f, 1f - (frames - 16) * 4 / 31f);
        Vector3 light = new(baseLight.X * scale * grey, baseLight.Y * scale * grey, baseLight.Z * grey);
        bool done = frames >= 24;
        return (light, done);
    }
}
