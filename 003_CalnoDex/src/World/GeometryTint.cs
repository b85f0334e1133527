/*
 * Fades a set of materials and background shaders over a number of ticks, between their own
 * colours and a greyed or offset tint. Begin starts a transition from the current Weight toward a
 * target weight. Advance, called with the current tick, moves Weight along that transition and
 * calls Apply, which pushes colours only when the weight or target has changed. Plain materials
 * are recoloured directly. Textured materials get a per-texture RGBA8 copy that PreparePalettes
 * decodes once and Retarget rewrites on each change; they are swapped back to the original texture
 * when untinted.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CalnoDex.World;

/// <summary>
/// A per-channel offset added to a baseline chosen by Base, counted on a scale of Unit, with
/// results clamped to 0..Ceiling.
/// </summary>
public readonly record struct GeometryTintOffset(
    GeometryTintBase Base,
    int Red,
    int Green,
    int Blue,
    int Unit = 255,
    int Ceiling = 255)
{
    public bool IsValid => Unit > 0 && Ceiling >= 0 && Enum.IsDefined(Base);

    /// <summary>
    /// Blends channel 0 (red), 1 (green) or any other index (blue) from baseline toward its own
    /// value by keep out of MaximumWeight: keep 32 returns the value and keep 0 the baseline.
    /// Example: value 200, Base Half, offset 10 and keep 16 give baseline 110, then 110 + 90*16/32
    /// = 155.
    /// </summary>
    public int Apply(int red, int green, int blue, int channel, int keep)
    {
        static int Channel(int red, int green, int blue, int index) => index switch
        {
            0 => red,
            1 => green,
            _ => blue
        };

        int value = Channel(red, green, blue, channel);
        int offset = Channel(Red, Green, Blue, channel);
        int baseline = Base switch
        {
            GeometryTintBase.Own => value + offset,
            GeometryTintBase.Half => (value >> 1) + offset,
            GeometryTintBase.Quarter => (value >> 2) + offset,
            GeometryTintBase.Mean => (red + green + blue) / 3 + offset,
            _ => 0
        };
        return Math.Clamp(baseline + (value - baseline) * keep / GeometryTint.MaximumWeight, 0, Ceiling);
    }
}

/// <summary>
/// Smooth monochrome tint shared by visible geometry and background.
/// </summary>
public sealed partial class GeometryTint
{
    /// <summary>
    /// Denominator for Weight and every keep value; a keep equal to this leaves a colour unchanged.
    /// </summary>
    internal const int MaximumWeight = 32;
    /// <summary>
    /// Default and largest number of quantisation levels per channel.
    /// </summary>
    internal const int MaximumLevel = 256;
    private static readonly StringName BackgroundGainParameter = (StringName)"geometry_tint_gain";
    private static readonly StringName BackgroundGreyParameter = (StringName)"geometry_tint_grey";
    private static readonly StringName[] GradientParameters = ["top_color", "middle_color", "bottom_color"];
    /// <summary>
    /// Each material paired with its base colour, so Apply always works from the base instead of
    /// compounding on the current AlbedoColor.
    /// </summary>
    private readonly (StandardMaterial3D Material, Color Tint)[] _materials;
    private readonly ShaderMaterial[] _backgrounds;
    private readonly Color[][] _gradients;
    /// <summary>
    /// Transition state: the weights at start and end, the tick Begin was called at, and the
    /// duration in ticks.
    /// </summary>
    private int _start, _end, _tick, _ticks;
    /// <summary>
    /// Last weight and target pushed to the materials; a weight of -1 forces the next Apply to run.
    /// </summary>
    private int _appliedWeight;
    private GeometryTintTarget _appliedTarget;
    /// <summary>
    /// Decoded pixel copies keyed by albedo texture, built on the first tint so that a texture
    /// shared by several materials is processed once.
    /// </summary>
    private Dictionary<Texture2D, TexturePalette> _palettes;
    private (StandardMaterial3D Material, TexturePalette Palette)[] _textured;
    public GeometryTint((StandardMaterial3D Material, Color Tint)[] materials, ShaderMaterial[] backgrounds)
    {
        _materials = materials; _backgrounds = backgrounds;
        // Parallel to _backgrounds: gradient shaders, found by a top_color uniform in their code,
        // keep their three starting colours so tints are computed from the originals; every other
        // entry is null.
        _gradients = [.. Array.ConvertAll(_backgrounds, material => material.Shader?.Code.Contains("uniform vec4 top_color", StringComparison.Ordinal) == true
            ? Array.ConvertAll(GradientParameters, name => material.GetShaderParameter(name).AsColor())
            : null)];
        _appliedWeight = -1;
        _textured = [];
        Levels = MaximumLevel;
    }

    public int Weight { get; private set; }
    public GeometryTintOffset? Offset { get; private set; }
    /// <summary>
    /// Offset is not part of Apply's cache check, so the cached weight is reset to force a refresh.
    /// </summary>
    public void SetOffset(GeometryTintOffset? offset) { Offset = offset; _appliedWeight = -1; Apply(); }
    public GeometryTintTarget Target { get; private set; }
    public bool Active { get; private set; }
    public int Levels { get; private set; }
    public bool PackedBorrow { get; private set; }
    /// <summary>
    /// Starts a transition that keeps the current target, levels and packed-borrow mode.
    /// </summary>
    public void Begin(int weight, int ticks, int now) => Begin(weight, ticks, now, Target, Levels, PackedBorrow);

    public void Begin(int weight, int ticks, int now, GeometryTintTarget target, int levels, bool packedBorrow = false)
    {
        // Packed borrow splits a word into log2(levels)-bit fields, so levels must be a power of
        // two in that mode.
        if (levels is < 2 or > 256 || packedBorrow && (levels & levels - 1) != 0)
            throw new ArgumentOutOfRangeException(nameof(levels));
        // A change in quantisation alters texture output without changing Weight, so the cache
        // must be invalidated.
        if (levels != Levels || packedBorrow != PackedBorrow)
            _appliedWeight = -1;
        // Starting from the current Weight lets a new transition interrupt a running one without a
        // jump.
        _start = Weight; _end = weight; _ticks = ticks; _tick = now; Target = target;
        Levels = levels; PackedBorrow = packedBorrow; Active = true; Advance(now);
    }

    public void Advance(int now)
    {
        if (!Active) return;
        // The +1 puts the first call one step along. Example: start 0, end 32 and 8 ticks, called
        // at the begin tick, give remaining 7, progress 28 and Weight 4; seven ticks later
        // remaining is 0, Weight is 32 and Active turns false. With 0 ticks, Weight goes straight
        // to the end.
        int remaining = Math.Max(0, _ticks - (now - _tick + 1));
        int progress = _ticks == 0 ? 0 : checked((int)(remaining * (long)MaximumWeight / _ticks));
        Weight = _end - (_end - _start) * progress / MaximumWeight;
        Active = remaining > 0;
        Apply();
    }

    private void Apply()
    {
        if (Weight == _appliedWeight && Target == _appliedTarget) return;
        _appliedWeight = Weight; _appliedTarget = Target;
        // keep is the fraction of the base colour still shown; the Own target ignores Weight.
        float keep = Target == GeometryTintTarget.Own ? 1f : 1 - Weight / (float)MaximumWeight;
        bool grey = Target == GeometryTintTarget.Grey;
        // Textures are rewritten only when there is a tint to apply; otherwise the originals are
        // restored below.
        bool tinted = (grey || Offset is not null) && Weight != 0;
        if (tinted) PreparePalettes();
        foreach (var (material, tint) in _materials)
        {
            if (Offset is { } surfaceOffset)
            {
                // Textured materials keep their plain tint because the offset is baked into their
                // working texture.
                if (material.AlbedoTexture is not null) material.AlbedoColor = tint;
                else
                {
                    Color colour = OffsetColor(tint, surfaceOffset, MaximumWeight - Weight);
                    // The material's current alpha is kept rather than the alpha of the base
                    // colour.
                    colour.A = material.AlbedoColor.A;
                    material.AlbedoColor = colour;
                }
            }
            else
            {
                // In grey mode solid colours stay at full strength; otherwise they are scaled by
                // keep.
                float gain = grey ? 1 : keep;
                material.AlbedoColor = new Color(tint.R * gain, tint.G * gain, tint.B * gain, material.AlbedoColor.A);
            }
        }
        // _textured stays empty until PreparePalettes has run, so nothing is swapped before the
        // first tint.
        foreach (var (material, palette) in _textured)
            material.AlbedoTexture = tinted ? palette.Working : palette.Original;
        if (tinted && _palettes is not null)
            foreach (var palette in _palettes.Values)
                Retarget(palette, MaximumWeight - Weight, Levels, PackedBorrow, Offset);
        for (int i = 0; i < _backgrounds.Length; i++)
        {
            ShaderMaterial material = _backgrounds[i];
            Color[] gradient = _gradients[i];
            if (gradient != null)
            {
                for (int channel = 0; channel < GradientParameters.Length; channel++)
                    material.SetShaderParameter(GradientParameters[channel],
                        Offset is { } surfaceOffset ? OffsetColor(gradient[channel], surfaceOffset, MaximumWeight - Weight) :
                        grey ? DesaturateColor(gradient[channel], MaximumWeight - Weight) : gradient[channel]);
                // With an offset or grey mode the tint is already baked into the gradient colours,
                // so gain is 1; the shader's own grey flag stays off for gradients.
                material.SetShaderParameter(BackgroundGainParameter, Offset is null && !grey ? keep : 1);
                material.SetShaderParameter(BackgroundGreyParameter, false);
            }
            else
            {
                // Non-gradient shaders apply the tint themselves from the gain and the grey flag.
                material.SetShaderParameter(BackgroundGainParameter, keep);
                material.SetShaderParameter(BackgroundGreyParameter, grey);
            }
        }
    }

    private void PreparePalettes()
    {
        // Runs once; later calls reuse the decoded copies.
        if (_palettes != null) return;
        _palettes = []; var palettes = new List<(StandardMaterial3D, TexturePalette)>();
        foreach (var (material, _) in _materials)
        {
            Texture2D texture = material.AlbedoTexture;
            // Materials with no texture, or whose texture yields no image, are left out of
            // _textured.
            if (texture == null) continue;
            if (!_palettes.TryGetValue(texture, out TexturePalette palette))
            {
                Image picture = texture.GetImage();
                if (picture == null) continue;
                if (picture.IsCompressed()) picture.Decompress();
                // Retarget reads four bytes per pixel, so each copy is forced to uncompressed
                // RGBA8.
                if (picture.GetFormat() != Image.Format.Rgba8) picture.Convert(Image.Format.Rgba8);
                byte[] data = picture.GetData();
                palette = new TexturePalette
                {
                    Original = texture, Picture = picture, Source = data,
                    Scratch = (byte[])data.Clone(), Working = ImageTexture.CreateFromImage(picture)
                };
                _palettes.Add(texture, palette);
            }
            palettes.Add((material, palette));
        }
        _textured = [.. palettes];
    }

    /// <summary>
    /// Pulls pixels toward the mean of their channels, with no offset.
    /// </summary>
    public static void Desaturate(ReadOnlySpan<byte> source, Span<byte> target, int keep, int levels = MaximumLevel, bool packedBorrow = false) =>
        Retarget(source, target, keep, levels, packedBorrow, GeometryTintBase.Mean, 0, 0, 0);

    public static Color OffsetColor(Color color, GeometryTintOffset offset, int keep)
    {
        int unit = offset.Unit;
        // Colours are moved to integer steps of Unit so Apply works as it does for texture pixels,
        // then scaled back; alpha is kept.
        int red = (int)Math.Round(color.R * unit), green = (int)Math.Round(color.G * unit), blue = (int)Math.Round(color.B * unit);
        return new Color(offset.Apply(red, green, blue, 0, keep) / (float)unit, offset.Apply(red, green, blue, 1, keep) / (float)unit,
            offset.Apply(red, green, blue, 2, keep) / (float)unit, color.A);
    }

    public static Color DesaturateColor(Color color, int keep)
    {
        // Example: pure red with keep 16 has grey 85 and gives red 85 + 170*16/32 = 170, green and
        // blue 85 - 42 = 43.
        int red = (int)Math.Round(Math.Clamp(color.R, 0f, 1f) * 255), green = (int)Math.Round(Math.Clamp(color.G, 0f, 1f) * 255),
            blue = (int)Math.Round(Math.Clamp(color.B, 0f, 1f) * 255), grey = (red + green + blue) / 3;
        int Channel(int value) => grey + (value - grey) * keep / MaximumWeight;
        return new Color(Channel(red) / 255f, Channel(green) / 255f, Channel(blue) / 255f, color.A);
    }

    /// <summary>
    /// Rewrites RGBA8 pixels on a scale of levels steps a channel: each channel is blended from its
    /// baseline plus offset toward its own value by keep out of MaximumWeight. Channels are clamped
    /// to the scale, or, with packed borrow, added as bit fields of one word so that a channel that
    /// falls below zero borrows from the next one up. Alpha is copied.
    /// </summary>
    private static void Retarget(ReadOnlySpan<byte> source, Span<byte> target, int keep, int levels, bool packedBorrow,
        GeometryTintBase baseline, int red, int green, int blue)
    {
        // Unit and Ceiling are set to the quantised scale so that Apply clamps to 0..levels-1.
        var offset = new GeometryTintOffset(baseline, red, green, blue, levels, levels - 1);
        int width = System.Numerics.BitOperations.Log2((uint)levels), mask = levels - 1;
        // Stops at the last whole pixel of the shorter span.
        for (int i = 0; i + 3 < source.Length && i + 3 < target.Length; i += 4)
        {
            // Example: with 16 levels a byte of 200 becomes 200*16/256 = 12.
            int r = source[i] * levels / 256, g = source[i + 1] * levels / 256, b = source[i + 2] * levels / 256;
            int tr, tg, tb;
            if (packedBorrow)
            {
                // Shades are summed as fields that are width bits wide; a negative or overflowing
                // field carries into the next one. Example with 16 levels: shades -1, 5 and 3 pack
                // to 847 and read back as red 15, green 4, blue 3.
                int packed = Shade(0) + (Shade(1) << width) + (Shade(2) << 2 * width);
                tr = packed & mask; tg = packed >> width & mask; tb = packed >> 2 * width & mask;
            }
            else { tr = offset.Apply(r, g, b, 0, keep); tg = offset.Apply(r, g, b, 1, keep); tb = offset.Apply(r, g, b, 2, keep); }
            // Steps are spread back over 0..255, so the top step always becomes 255.
            target[i] = (byte)(tr * 255 / mask); target[i + 1] = (byte)(tg * 255 / mask); target[i + 2] = (byte)(tb * 255 / mask);
            target[i + 3] = source[i + 3];

            // Apply clamps below at zero, so the borrow works on the unclamped blend.
            int Shade(int channel)
            {
                int value = channel switch { 0 => r, 1 => g, _ => b }, add = channel switch { 0 => red, 1 => green, _ => blue };
                int start = baseline switch
                {
                    GeometryTintBase.Own => value + add,
                    GeometryTintBase.Half => (value >> 1) + add,
                    GeometryTintBase.Quarter => (value >> 2) + add,
                    GeometryTintBase.Mean => (r + g + b) / 3 + add,
                    _ => 0
                };
                return start + (value - start) * keep / MaximumWeight;
            }
        }
    }

    private static void Retarget(TexturePalette palette, int keep, int levels, bool packedBorrow,
        GeometryTintOffset? offset)
    {
        if (offset is { } tint)
            Retarget(palette.Source, palette.Scratch, keep, levels, packedBorrow, tint.Base, tint.Red * levels / (tint.Ceiling + 1),
                tint.Green * levels / (tint.Ceiling + 1), tint.Blue * levels / (tint.Ceiling + 1));
        else
            Desaturate(palette.Source, palette.Scratch, keep, levels, packedBorrow);
        // The shared Picture is refilled with the output, keeping its size and mipmap flag, and
        // then pushed to the working texture.
        palette.Picture.SetData(palette.Picture.GetWidth(), palette.Picture.GetHeight(), palette.Picture.HasMipmaps(),
            Image.Format.Rgba8, palette.Scratch);
        palette.Working.Update(palette.Picture);
    }

    /// <summary>
    /// Per-texture state: Original is restored when untinted, Working is shown while tinted, and
    /// Picture is the image buffer that feeds Working.
    /// </summary>
    private sealed class TexturePalette
    {
        public Texture2D Original;
        public ImageTexture Working;
        public Image Picture;
        public byte[] Source = [];
        public byte[] Scratch = [];
    }
}
