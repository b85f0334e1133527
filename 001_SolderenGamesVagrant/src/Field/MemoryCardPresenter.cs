/*
 * Draws the memory card screen from a MemoryCardState onto overlay layers. Compose rebuilds the
 * main layer each time: optional backdrop, then each visible element as a shadowed gradient bar,
 * with file bars adding a picture, number, location, counters, play time and HP and MP gauges; a
 * black strip along the bottom, a pulsing cursor and the message follow. ComposeGlow draws a
 * separate layer over the chosen file: a sweeping band while saving and a decaying flash after a
 * successful save. Colours are blended with Lerp, which rounds and clamps each channel.
 */
using System.Numerics;
using CalnoDex.Display;
using CalnoDex.Imaging;
using static Solderen.Games.Vagrant.Installation.DialogueConversion;

namespace Solderen.Games.Vagrant.Field;

public sealed class MemoryCardPresenter
    {
    static readonly Rgba32 BlueBright = new(0, 65, 107);
    static readonly Rgba32 BlueDark = new(0, 5, 51);
    static readonly Rgba32 TealBright = new(25, 130, 108);
    static readonly Rgba32 TealDark = new(1, 40, 38);
    static readonly Rgba32 Dim = new(80, 110, 170);
    static readonly Rgba32 White = new(255, 255, 255);
    static readonly Rgba32 Black = new(0, 0, 0);
    static readonly Rgba32 Shadow = new(0, 0, 0, 128);
    static readonly Rgba32 GaugeBg = new(0, 40, 64);
    static readonly Rgba32 HpColour = new(45, 224, 207);
    static readonly Rgba32 MpColour = new(220, 120, 159);
    static readonly Rgba32 GaugeTip = new(255, 240, 158);

    /// <summary>
    /// Blends each channel and rounds, e.g. halfway from 0 to 107 gives 54; the clamp keeps t
    /// outside 0..1 within byte range.
    /// </summary>
    static Rgba32 Lerp(Rgba32 a, Rgba32 b, float t) => new(
        (byte)Math.Clamp(MathF.Round(a.Red + (b.Red - a.Red) * t), 0, 255),
        (byte)Math.Clamp(MathF.Round(a.Green + (b.Green - a.Green) * t), 0, 255),
        (byte)Math.Clamp(MathF.Round(a.Blue + (b.Blue - a.Blue) * t), 0, 255),
        (byte)Math.Clamp(MathF.Round(a.Alpha + (b.Alpha - a.Alpha) * t), 0, 255));

    /// <summary>
    /// Inner moves blue toward teal and outer moves bright toward dark, both in eighths: (0, 0) is
    /// BlueBright and (8, 8) is TealDark.
    /// </summary>
    internal static Rgba32 BarColour(int outer, int inner)
        => Lerp(Lerp(BlueBright, TealBright, inner / 8f), Lerp(BlueDark, TealDark, inner / 8f), outer / 8f);

    /// <summary>
    /// Slot rows are 16 apart (slot 0 at y 42) and file rows 40 apart (slot 0 at y 62); an
    /// unsettled Overwrite stage and every other stage give no cursor.
    /// </summary>
    public static Vector2? CursorAt(MemoryCardState state)
        => state.Stage switch
            {
            MemoryCardStage.Slots => new Vector2(180, (state.Slot + 2) * 16 + 10),
            MemoryCardStage.Files => new Vector2(24, state.Slot * 40 + 62),
            MemoryCardStage.Overwrite when state.Settled() => new Vector2(0, state.Confirm * 16 + 10),
            _ => null
            };

    public void Compose(OverlayLayer layer, MemoryCardState state, MemoryCardSlotSummary[] files, bool hasBackdrop, string emptyLabel, string newSaveLabel, FontSheet systemFont = null)
        {
        layer.Clear();
        if (!state.Open) return;
        if (hasBackdrop)
            {
            layer.Pin(OverlayPin.Screen);
            layer.Rect(0, 0, 320, 240, Black);
            layer.Pin(OverlayPin.World);
            layer.Sprite("backdrop", 0, 0, 192, 240, 64, 0, 192, 240);
            }

        for (int index = 0; index < state.Elements.Length; index++)
            {
            var element = state.Elements[index];
            // Skips null and Off elements, and file bars scrolled outside Y 72 to 152.
            if (element == null || element.Motion == MemoryCardMotion.Off || element.File >= 0 && (element.Y < 72 || element.Y > 152)) continue;
            // The unsigned cast makes negative differences huge, so only indices 3 and 4 get
            // WorldPlate; other non-file bars use Plate.
            layer.Pin(element.File >= 0 ? OverlayPin.World : (uint)(index - 3) <= 1 ? OverlayPin.WorldPlate : OverlayPin.Plate);
            layer.Rect(element.X + 2, element.Y + 2, element.Width, element.Height, Shadow);
            // Outer 8 gives a bright-to-dark left-to-right gradient, while Outer 4 gives a flat bar.
            layer.Gradient(element.X, element.Y, element.Width, element.Height, BarColour(8 - element.Outer, element.Inner), BarColour(element.Outer, element.Inner));
            Print(layer, element.Text, element.X + 6, element.Y, White, systemFont);
            // files is indexed by element.File, so every file bar needs a File below the array
            // length.
            if (element.File >= 0) ComposeFile(layer, state, element, files[element.File], emptyLabel, newSaveLabel, systemFont);
            }

        layer.Pin(OverlayPin.Screen);
        // Three one-pixel rows above y 187 fade toward the strip: alpha 191 at y 186, 128 at 185
        // and 64 at 184.
        for (int band = 1; band < 4; band++)
            layer.Rect(0, 187 - band, 320, 1, new Rgba32(0, 0, 0, (byte)MathF.Round((1f - band * .25f) * 255)));
        layer.Rect(0, 187, 320, 60, Black);
        layer.Pin(OverlayPin.WorldPlate);
        layer.Sprite("labels", 64, 145, 33, 7, 10, 181, 33, 7);
        if (CursorAt(state) is { } cursor)
            {
            // phase cycles 0..15 with Frames; growth goes 0, 56, 112, then falls 104 down to 8, so
            // phase 2 gives 1.875 in the first three components.
            int phase = state.Frames & 15;
            int growth = phase switch { 1 => 56, 2 => 112, > 2 => 128 - 8 * phase, _ => 0 };
            float scale = 1 + growth / 128f;
            layer.Pin(state.Stage == MemoryCardStage.Overwrite ? OverlayPin.WorldPlate : state.Stage == MemoryCardStage.Slots ? OverlayPin.Plate : OverlayPin.World);
            layer.Sprite("cursor", 32, 48, 16, 16, cursor.X, cursor.Y, 16, 16, new Vector4(scale, scale, scale, 1));
            }
        layer.Pin(OverlayPin.WorldPlate);
        Print(layer, state.Message, 16, 192, White, systemFont);
        }

    /// <summary>
    /// Lines sit 13 apart; without a font sheet, layer.Text is drawn 12 lower at size 12, and empty
    /// text draws nothing.
    /// </summary>
    static void Print(OverlayLayer layer, string text, float x, float y, Rgba32 colour, FontSheet systemFont)
        {
        if (text.Length == 0) return;
        var lines = text.Split('\n');
        var tint = new Vector4(colour.Red / 255f, colour.Green / 255f, colour.Blue / 255f, colour.Alpha / 255f);
        for (int i = 0; i < lines.Length; i++)
            if (systemFont != null)
                systemFont.Draw(layer, "system_font", lines[i], x, y + 13 * i, tint);
            else
                layer.Text("system", lines[i], x, y + 12 + 13 * i, 12, colour);
        }

    /// <summary>
    /// Always draws exactly places digits with leading zeros, 5 px apart: 7 in two places is 07,
    /// while 123 in two places loses its top digit and shows 23.
    /// </summary>
    static void Digits(OverlayLayer layer, int value, int places, float x, float y)
        {
        for (int pot = (int)Math.Pow(10, places - 1); pot > 0; pot /= 10, x += 5)
            layer.Sprite("digits", value / pot % 10 * 6, 0, 6, 10, x, y, 6, 10);
        }

    static void ComposeFile(OverlayLayer layer, MemoryCardState state, MemoryCardElement e,
        MemoryCardSlotSummary save, string emptyLabel, string newSaveLabel, FontSheet systemFont)
        {
        float x = e.X, y = e.Y;
        // Negative codes pick column 0, row ~location: -1 (new save) is row 0, -3 (location 48 or
        // more) row 2, -5 (empty) row 4.
        int location = save == null ? (state.Saving ? -1 : -5) : save.Location - 1;
        if (location >= 48) location = -3;
        // Bits 0-2 give the row, bit 3 adds one column and bits 4-5 add two each: location 13
        // gives u 128, v 160; location 20 gives u 192, v 128.
        float u = location < 0 ? 0 : 64 * (1 + (location >> 3 & 1) + 2 * (location >> 4 & 3));
        float v = location < 0 ? ~location * 32 : (location & 7) * 32;
        // Outer 8 draws the picture at full brightness and Outer 0 at half.
        float bright = (128 - (8 - e.Outer) * 8) / 128f;
        layer.Sprite("pictures", u, v, 64, 32, x - 64, y, 64, 32, new Vector4(bright, bright, bright, 1));
        layer.Sprite("digits", 242, 0, 13, 8, x - 22, y, 13, 8);
        Digits(layer, e.File + 1, 2, x - 9, y);
        // Empty slots stop after the picture and number, labelled as a new save when saving and
        // dimmed as empty otherwise.
        if (save == null)
            {
            Print(layer, state.Saving ? newSaveLabel : emptyLabel, x + 6, y + 10, state.Saving ? White : Dim, systemFont);
            return;
            }

        Print(layer, save.LocationName, x + 6, y + 4, White, systemFont);
        float line = y + 4;
        layer.Sprite("words", 224, 120, 17, 8, 172, line, 17, 8);
        layer.Sprite("digits", 248, 8, 3, 8, 189, line, 3, 8);
        // A full 100 takes three places, and the following mark moves 5 px right to clear the
        // extra digit.
        Digits(layer, save.MapPercent, save.MapPercent == 100 ? 3 : 2, 192, line);
        layer.Sprite("labels", 170, 76, 10, 10, save.MapPercent == 100 ? 207 : 202, line - 1, 10, 10);
        layer.Sprite("words", 128, 56, 22, 8, 217, line, 22, 8);
        layer.Sprite("digits", 248, 8, 3, 8, 239, line, 3, 8);
        Digits(layer, save.SaveCount, 4, 242, line);
        layer.Sprite("words", 224, 112, 26, 8, 267, line, 26, 8);
        layer.Sprite("digits", 248, 8, 3, 8, 293, line, 3, 8);
        Digits(layer, save.ClearCount, 2, 296, line);
        line += 13;
        // Frames are 60 per second, e.g. 226800 frames is 3780 s, shown as 01:03:00; hours cap at
        // 100, drawn in three places starting 5 px further left.
        long seconds = save.Frames / 60, hours = Math.Min(100, seconds / 3600);
        layer.Sprite("words", 104, 56, 19, 8, 240, line, 19, 8);
        Digits(layer, (int)hours, hours == 100 ? 3 : 2, hours == 100 ? 263 : 268, line);
        layer.Sprite("digits", 248, 8, 3, 8, 279, line, 3, 8);
        Digits(layer, (int)(seconds / 60 % 60), 2, 282, line);
        layer.Sprite("digits", 248, 8, 3, 8, 293, line, 3, 8);
        Digits(layer, (int)(seconds % 60), 2, 296, line);
        Gauge(layer, 88, line, 0, save.Hp, save.MaxHp);
        Gauge(layer, 158, line, 1, save.Mp, save.MaxMp);
        }

    static void Gauge(OverlayLayer layer, float x, float y, int stat, int value, int maximum)
        {
        // Fill is rounded up to a 64-pixel width, e.g. 1 of 100 still shows 1 pixel; a zero
        // maximum shows no fill.
        int width = maximum > 0 ? (value * 64 + maximum - 1) / maximum : 0;
        var colour = stat == 0 ? HpColour : MpColour;
        // The tip colour moves toward GaugeTip as the bar fills, reaching it at full width.
        var tip = Lerp(colour, GaugeTip, width / 64f);
        layer.Rect(x, y + 8, 66, 5, GaugeBg);
        if (width > 0) layer.Gradient(x + 1, y + 9, width, 3, tip, colour);
        if (stat == 0) layer.Sprite("labels", 144, 0, 16, 9, x, y, 16, 9);
        else layer.Sprite("labels", 160, 0, 18, 9, x, y, 18, 9);
        string separator = "/", max = maximum.ToString();
        // Starts the numbers so value digits (6 px) and maximum digits (5 px) end together: value
        // 120 over 200 starts at x + 23 and ends at x + 62.
        float separatorX = x + 1 - value.ToString().Length * 6 + 55 - max.Length * 5;
        foreach (char c in value.ToString())
            {
            layer.Sprite("digits", (c - '0') * 8 + 64, 0, 7, 12, separatorX, y - 1, 7, 12);
            separatorX += 6;
            }
        layer.Sprite("digits", 32, 9, 5, 7, separatorX + 1, y, 5, 7);
        separatorX += 6;
        foreach (char c in max)
            {
            layer.Sprite("digits", (c - '0') * 6, 0, 6, 10, separatorX, y, 6, 10);
            separatorX += 5;
            }
        }

    public static void ComposeGlow(OverlayLayer layer, MemoryCardState state)
        {
        layer.Clear();
        // File bars sit at element indices 5 to 9; nothing glows unless that bar exists and lies
        // inside the visible 72 to 152 band.
        if (!state.Open || state.ChosenFileIndex > 4 || state.Elements[5 + state.ChosenFileIndex] is not { } selected || selected.Y < 72 || selected.Y > 152) return;

        layer.Pin(OverlayPin.World);
        var black = new Rgba32(0, 0, 0);
        if (state.Stage == MemoryCardStage.Saving)
            {
            // The head moves from 64 to 336 across the stage, over 180 frames when saving and 120
            // otherwise; at frame 90 of a save it is at 200.
            float head = 64f + 272 * state.StageFrames / (state.Saving ? 180f : 120f);
            var bright = state.Saving ? new Rgba32(255, 0, 127) : new Rgba32(224, 255, 0);
            // The trail reaches 48 px behind the head but never left of 64; a 16 px falloff
            // follows the head.
            float start = MathF.Max(64, head - 48);
            layer.Gradient(start, selected.Y, head - start, 32, black, bright);
            layer.Gradient(head, selected.Y, 16, 32, bright, black);
            }
        else if (state.Stage == MemoryCardStage.Saved && state.StageFrames <= 16 && state.Result > 0)
            {
            int phase = state.StageFrames - 1;
            // Strength runs 56, 112, then 104 down to 0 by frame 16, so the flash decays and then
            // stops.
            int strength = phase switch { 0 => 56, 1 => 112, _ => Math.Max(0, 120 - 8 * phase) };
            var bright = state.Saving ? new Rgba32((byte)strength, 0, (byte)(strength / 2)) : new Rgba32((byte)(strength - strength / 8), (byte)strength, 0);
            layer.Gradient(64, selected.Y - 8, 256, 8, black, bright, true);
            layer.Rect(64, selected.Y, 256, 32, bright);
            // The lower fade is cut at y 184; with Y 148 only 4 px remain, and the end colour is
            // only halfway to black.
            if (selected.Y + 32 < 184)
                {
                float length = MathF.Min(8, 184 - selected.Y - 32);
                layer.Gradient(64, selected.Y + 32, 256, length, bright, Lerp(bright, black, length / 8), true);
                }
            }
        }
    }
