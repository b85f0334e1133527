/*
 * Builds the battle HUD by drawing sprites, rectangles, gradients, polylines and lettering into an
 * OverlayLayer, reading its values from a BattleHudState and from per-frame arguments. Compose
 * clears the layer and then draws in a fixed order: damage pops, the cue, timing and chain text
 * and the timer, and then, only while a maximum HP is set and the state is not acting, the
 * notices, the three gauges, status icons, menu panels, shortcut pad, figure and banner. Each
 * group sets its own eye pin before it draws, so each draw follows the latest pin. Gauges run
 * ComposeBlock into ComposeReading or straight to ComposeBar, and ComposeBalloons is a separate
 * entry that adds to the layer without clearing it.
 */
using System.Numerics;
using CalnoDex.Display;
using CalnoDex.Imaging;
using Solderen.Games.Vagrant.Field;

namespace Solderen.Games.Vagrant.Battle;

/// <summary>
/// Composes the battle scene's HUD onto overlay layers: the damage pops, the command cue, the
/// gauges, the menu panels, the shortcut pad, the figure and the turn banner, and beside them the
/// battle balloons.
/// </summary>
public sealed class BattleHudPresenter
{
    /// <summary>
    /// Bar origins per gauge index, which Compose uses as 0 for HP, 1 for MP and 2 for RISK; every
    /// other per-gauge array below shares this index.
    /// </summary>
    private static readonly (int X, int Y)[] Blocks =
    {
        (10, 18),
        (80, 18),
        (10, 22),
    };

    /// <summary>
    /// Destination of each gauge's label sprite, drawn before its digits and bar.
    /// </summary>
    private static readonly (int X, int Y)[] Labels =
    {
        (10, 10),
        (80, 10),
        (10, 26),
    };

    /// <summary>
    /// Source width and column of each gauge's label in the "labels" texture, indexed like Blocks.
    /// </summary>
    private static readonly int[] LabelWidths = { 16, 18, 26 };

    private static readonly int[] LabelColumns = { 144, 160, 180 };

    public static readonly Rgba32 HpColour = new(45, 224, 207);

    public static readonly Rgba32 MpColour = new(220, 120, 159);

    /// <summary>
    /// Bar fill colours by gauge index; the third entry colours the RISK bar.
    /// </summary>
    private static readonly Rgba32[] BarColours =
    {
        HpColour,
        MpColour,
        new(66, 207, 52),
    };

    /// <summary>
    /// Colour of the 66x5 background rectangle that ComposeBar lays under every fill.
    /// </summary>
    private static readonly Rgba32 Track = new(0, 40, 64);

    /// <summary>
    /// Colour that a bar's left end blends toward as the fill grows; a 64-pixel fill reaches it
    /// fully.
    /// </summary>
    private static readonly Rgba32 Light = new(255, 240, 158);

    /// <summary>
    /// Ten figure pieces: entries 0 to 4 are used normally and 5 to 9 when state.Drawn is set.
    /// Offsets are relative to the figure origin at (8, 184).
    /// </summary>
    private static readonly (int X, int Y)[] PieceAt =
    {
        (8, 8),
        (24, 8),
        (16, 0),
        (16, 8),
        (8, 16),
        (0, 8),
        (24, 8),
        (16, 0),
        (16, 8),
        (8, 16),
    };

    private static readonly (int W, int H)[] PieceSize =
    {
        (12, 20),
        (12, 18),
        (12, 12),
        (12, 14),
        (28, 24),
        (18, 20),
        (16, 22),
        (12, 12),
        (12, 14),
        (28, 24),
    };

    private static readonly (int U, int V)[] PieceSource =
    {
        (16, 184),
        (32, 160),
        (0, 160),
        (0, 172),
        (44, 160),
        (12, 160),
        (32, 184),
        (0, 160),
        (0, 172),
        (44, 160),
    };

    /// <summary>
    /// Tints chosen by state.Limbs[slot], so each limb value must lie in 0 to 4.
    /// </summary>
    private static readonly Vector4[] LimbTints =
    {
        new(0.6901960784f, 0f, 0.1882352941f, 1f),
        new(0.8784313725f, 0.5019607843f, 0f, 1f),
        new(0.9411764706f, 0.8784313725f, 0.0627450980f, 1f),
        new(0.2509803922f, 0.8156862745f, 0.1882352941f, 1f),
        new(0.1882352941f, 0.8784313725f, 0.8156862745f, 1f),
    };

    /// <summary>
    /// Timing text tint indexed by grade, which therefore must lie in 0 to 4; red rises by a
    /// quarter per grade while blue falls by the same.
    /// </summary>
    private static readonly Vector4[] GradeTints =
    {
        new(0f, 1f, 1f, 1f),
        new(0.25f, 1f, 0.75f, 1f),
        new(0.5f, 1f, 0.5f, 1f),
        new(0.75f, 1f, 0.25f, 1f),
        new(1f, 1f, 0f, 1f),
    };

    /// <summary>
    /// Row gradient ends; the right panel runs dark to light and the left panel the other way
    /// round, so the two panels mirror each other, while chosen rows use ChosenLight to ChosenDark
    /// on both sides.
    /// </summary>
    private static readonly Rgba32 BarDark = new(0, 4, 44);

    private static readonly Rgba32 BarLight = new(0, 60, 102);

    private static readonly Rgba32 ChosenLight = new(24, 84, 124);

    private static readonly Rgba32 ChosenDark = new(4, 10, 48);

    private static readonly Rgba32 PointerColour = new(120, 116, 126);

    /// <summary>
    /// Anchor of each shortcut verb: slots 0 to 3 sit on the left side and slide left by the fade,
    /// slots 4 to 7 sit on the right and slide right.
    /// </summary>
    private static readonly (float X, float Y)[] ShortcutAt =
    {
        (96f, 109f),
        (70f, 122f),
        (105f, 122f),
        (80f, 136f),
        (245f, 109f),
        (213f, 122f),
        (256f, 122f),
        (222f, 136f),
    };

    /// <summary>
    /// Positions of the four pad buttons, each shifted right by the fade; their source column is 16
    /// times the button index.
    /// </summary>
    private static readonly (float X, float Y)[] ShortcutButtons =
    {
        (225f, 108f),
        (216f, 117f),
        (235f, 117f),
        (225f, 127f),
    };

    /// <summary>
    /// Per-button tints, some components above 1 so the button is brightened past its texture
    /// colour.
    /// </summary>
    private static readonly Vector4[] ButtonTints =
    {
        new(0.7f, 1.5f, 0.9f, 1f),
        new(1.5f, 0.8f, 1.5f, 1f),
        new(1.7f, 0.7f, 0.7f, 1f),
        new(0.8f, 1f, 1.6f, 1f),
    };

    private static readonly Rgba32 ShortcutGrey = new(128, 128, 128);

    private static readonly Rgba32 White = new(255, 255, 255);

    private static readonly Vector4 ShortcutGreyTint = new(0.5f, 0.5f, 0.5f, 1f);

    /// <summary>
    /// Eight points around the pointer centre, indexed by direction; ComposeBalloons takes entries
    /// direction, +2, +6 and +4 modulo 8 as the four quad corners, a quarter turn apart.
    /// </summary>
    private static readonly Vector2[] PointerPoints =
    {
        new(-8f, -8f),
        new(0f, -11f),
        new(7f, -8f),
        new(10f, 0f),
        new(7f, 7f),
        new(0f, 10f),
        new(-8f, 7f),
        new(-11f, 0f),
    };

    /// <summary>
    /// Texture coordinates for the pointer quad, given in the same corner order as the points built
    /// from PointerPoints.
    /// </summary>
    private static readonly Vector2[] PointerUvs =
    {
        new(0.1875f, 3 / 14f),
        new(0.25f, 3 / 14f),
        new(0.1875f, 4 / 14f),
        new(0.25f, 4 / 14f),
    };

    /// <summary>
    /// Balloon boxes relative to the rounded balloon centre, in pairs by tail (shape = base +
    /// tail): 0/1 for ordinary colours, 2/3 for colour 4, 4/5 for colour 6.
    /// </summary>
    private static readonly (float X, float Y, float W, float H)[] BalloonCorners =
    {
        (-6f, -22f, 24f, 23f),
        (-17f, -22f, 24f, 23f),
        (-10f, -29f, 30f, 30f),
        (-19f, -29f, 28f, 30f),
        (-9f, -16f, 20f, 13f),
        (-10f, -16f, 20f, 13f),
    };

    /// <summary>
    /// Source rectangles for the same shapes; each pair shares one texel box because tail 1 mirrors
    /// by drawing with negative width.
    /// </summary>
    private static readonly (float X, float Y, float W, float H)[] BalloonTexels =
    {
        (64, 16, 24, 23),
        (64, 16, 24, 23),
        (121, 17, 30, 30),
        (121, 17, 30, 30),
        (160, 17, 20, 13),
        (160, 17, 20, 13),
    };

    /// <summary>
    /// Mark offsets, indexed by tail (0 or 1) for most colours and by shape (2 or 3) for colour 4.
    /// </summary>
    private static readonly (int X, int Y)[] MarkOffsets =
    {
        (-2, -16),
        (-14, -16),
        (0, -21),
        (-7, -21),
    };

    /// <summary>Mixes two colours by <paramref name="t"/>.</summary>
    private static Rgba32 Lerp(Rgba32 a, Rgba32 b, float t) => new(
        (byte)Math.Clamp(MathF.Round(a.Red + ((b.Red - a.Red) * t)), 0f, 255f),
        (byte)Math.Clamp(MathF.Round(a.Green + ((b.Green - a.Green) * t)), 0f, 255f),
        (byte)Math.Clamp(MathF.Round(a.Blue + ((b.Blue - a.Blue) * t)), 0f, 255f));

    /// <summary>
    /// Fills <paramref name="layer"/> with the HUD for the given state. Without
    /// <paramref name="lettering"/> the text is left out, but the bars and the figure still draw.
    /// </summary>
    public void Compose(OverlayLayer layer, BattleHudState state, HudLetteringLayout? lettering,
        IReadOnlyList<HudDamageNumber> numbers, Vector2? aimRightVirtual, Vector2? aimLeftVirtual,
        bool hasCue, bool hasBanner, bool hasStatusPage, bool hasNoticePage)
    {
        // Clearing first means nothing from the previous frame survives; every element below is
        // redrawn from the state each call.
        layer.Clear();

        // Damage pops sit above their target, drifting up.
        if (numbers.Count > 0)
        {
            layer.Pin(OverlayPin.BothEyes);

            foreach (var number in numbers)
            {
                var glyphs = number.Value.ToString();
                // Centres the number on its position with a 6-pixel pitch plus one pixel. Example:
                // 123 has three glyphs, so x starts 9.5 left of ScreenPos.X.
                var x = number.ScreenPos.X - (((glyphs.Length * 6) + 1) / 2f);

                for (var i = 0; i < glyphs.Length; i++)
                {
                    // The drop depends on the digit index as well as the age, so each digit moves
                    // on its own; subtracting it lifts the glyph above the base line.
                    var height = BattleHudState.DigitDrop(number.Age, i);
                    layer.Sprite(
                        "digits",
                        64 + (8 * (glyphs[i] - '0')),
                        0f,
                        7f,
                        12f,
                        x + (i * 6),
                        number.ScreenPos.Y - 6f - height,
                        7f,
                        12f,
                        blend: OverlayBlend.Alpha);
                }
            }
        }

        // Draws only when the cue is wanted and CueDrawPosition yields a point; the 22x32 sprite
        // is centred horizontally and sits with its bottom on that point.
        if (hasCue && state.CueDrawPosition() is var (cueX, cueY))
        {
            layer.Pin(OverlayPin.BothEyes);
            layer.Sprite(
                "cue",
                0f,
                0f,
                22f,
                32f,
                cueX - 11f,
                cueY - 32f,
                22f,
                32f,
                new Vector4(1.875f, 0.5f, 0.25f, 1f),
                OverlayBlend.Alpha);
        }

        // The timing grade and the chain count, slid in from the left.
        if (lettering is not null && (state.Timing is not null || state.Chains is not null))
        {
            layer.Pin(OverlayPin.LeftEyeOnly);

            if (state.Timing is var (grade, step, timingSlide))
            {
                var text = BattleHudState.TimingText(grade, step);
                // Text is centred on x = 44, then moved left by the slide offset, so it slides in
                // as the offset shrinks.
                var timingX = 44f - BattleHudState.TimingSlide(timingSlide, 45, true) - (lettering.Width(text) / 2f);
                lettering.DrawTo(layer, "labels", text, timingX, 48f, GradeTints[grade]);
            }

            if (state.Chains is var (count, chainsSlide))
            {
                var text = BattleHudState.ChainsText(count);
                // The third slide argument is true only for a chain of one, unlike the timing
                // line, which always passes true.
                var chainX = 44f - BattleHudState.TimingSlide(chainsSlide, 90, count == 1) -
                             (lettering.Width(text) / 2f);
                lettering.DrawTo(layer, "labels", text, chainX, 64f, new Vector4(1.25f, 0.5f, 0.125f, 1f));
            }
        }

        // The timer needs lettering; d2 pads each field, so 1, 5 and 7 draw as "01:05:07" at (128,
        // 200).
        if (state.Timer is var (minutes, seconds, centiseconds) && lettering is not null)
        {
            layer.Pin(OverlayPin.BothEyes);
            lettering.DrawTo(layer, "labels", $"{minutes:d2}:{seconds:d2}:{centiseconds:d2}", 128f, 200f);
        }

        // With no maximum HP or while acting, everything after this point is skipped, but the
        // pops, cue, timing, chains and timer above still draw.
        if (state.MaxHp == 0 || state.Acting)
        {
            return;
        }

        // Notices, gauges and status icons all draw in the left eye under this pin.
        layer.Pin(OverlayPin.LeftEyeOnly);

        // The notices, rising over the RISK bar.
        if (hasNoticePage)
        {
            foreach (var notice in state.Notices)
            {
                // Notices whose Wait is zero or more are still pending; only negative Wait draws.
                if (notice.Wait >= 0)
                {
                    continue;
                }

                var colour = new Vector4(notice.R, notice.G, notice.B, notice.A);
                // Rising notices: y = 172 minus Lift, so a growing Lift moves the notice up.
                var lift = 172f - notice.Lift;
                var noticeX = 8f;

                // Four sprites laid left to right with a 2-pixel gap after the piece and the
                // value; the arrow's source column depends on Raised, and the last advance of 7
                // makes the final glyph overlap the arrow by a pixel.
                layer.Sprite("notices", notice.PieceX, notice.PieceY, notice.PieceW, notice.PieceH, noticeX, lift,
                    notice.PieceW, notice.PieceH, colour, OverlayBlend.Alpha);
                noticeX += 2f + notice.PieceW;

                layer.Sprite("notices", notice.ValueX, notice.ValueY, notice.ValueW, notice.ValueH, noticeX, lift,
                    notice.ValueW, notice.ValueH, colour, OverlayBlend.Alpha);
                noticeX += 2f + notice.ValueW;

                layer.Sprite("notices", notice.Raised ? 128 : 120, 208, 8, 8, noticeX, lift - 1f, 8f, 8f,
                    colour, OverlayBlend.Alpha);
                noticeX += 8f - 1f;

                layer.Sprite("digits", 6, 0, 6, 10, noticeX, lift - 1f, 6f, 10f, colour, OverlayBlend.Alpha);
            }
        }

        // Gauges.
        if (state.Risk != 0)
        {
            ComposeBlock(layer, 2, state.Risk, 100, known: true);
        }
        else
        {
            lettering?.DrawTo(layer, "labels", "RISK  ZERO", 12f, 22f);
        }

        ComposeBlock(layer, 1, state.Mp, state.MaxMp);
        ComposeBlock(layer, 0, state.Hp, state.MaxHp);

        // The 16px status icons in one row along the top.
        if (hasStatusPage)
        {
            var statuses = state.Statuses;

            for (var i = 0; i < statuses.Count; i++)
            {
                // Icons run rightward from x = 169 at a 16-pixel pitch; each status value indexes
                // StatusColumns for its source column.
                layer.Sprite(
                    "statuses",
                    BattleHudState.StatusColumns[statuses[i]],
                    16f,
                    16f,
                    16f,
                    169 + (16 * i),
                    8f,
                    16f,
                    16f);
            }
        }

        // The menu panels.
        if (state.Parts is not null || state.LeftParts is not null)
        {
            // ComposeParts changes the pin to each panel's eye, so the figure below re-pins before
            // drawing.
            ComposeParts(layer, state, lettering, aimRightVirtual, aimLeftVirtual);
        }

        // The shortcut pad.
        if (state.Shortcuts is not null && lettering is not null)
        {
            ComposeShortcuts(layer, state, lettering);
        }

        // The figure, piece by piece from the last; it hides while a menu panel is open.
        layer.Pin(OverlayPin.LeftEyeOnly);

        // The panel and hidden checks sit in the loop condition, so all five pieces draw or none
        // do; counting down draws piece 0 last, on top.
        for (var slot = 4;
            slot >= 0 && state.Parts is null && state.LeftParts is null && !state.FigureHidden;
            slot--)
        {
            // Example: slot 2 with Drawn set gives index 7, a 12x12 piece from (0, 160) drawn at
            // (24, 184).
            var index = slot + (state.Drawn ? 5 : 0);
            var (u, v) = PieceSource[index];
            var (width, height) = PieceSize[index];
            var (pieceX, pieceY) = PieceAt[index];

            layer.Sprite(
                "digits",
                u,
                v,
                width,
                height,
                8 + pieceX,
                184 + pieceY,
                width,
                height,
                LimbTints[state.Limbs[slot]],
                OverlayBlend.Alpha);
        }

        // The turn banner over the battlefield, right eye only.
        if (state.Slide > 0 && hasBanner && !state.Covered && !state.BannerHidden)
        {
            // Drawn only while Slide is positive and nothing covers or hides the banner; the
            // tint's three channels come from the state with alpha fixed at 1.
            var (red, green, blue) = state.BannerTint();
            layer.Pin(OverlayPin.RightEyeOnly);
            layer.Sprite(
                "banner",
                0f,
                0f,
                73f,
                10f,
                236f,
                state.BannerY,
                73f,
                10f,
                new Vector4(red, green, blue, 1f),
                OverlayBlend.Alpha);
        }
    }

    /// <summary>
    /// The menu rows: the right panel in the right eye and the left panel in the left, with the
    /// pointer line from the chosen row out to its aim.
    /// </summary>
    private static void ComposeParts(OverlayLayer layer, BattleHudState state, HudLetteringLayout? lettering,
        Vector2? aimRight, Vector2? aimLeft)
    {
        // Both panels share this first row; rows step 11 pixels, so the 8-pixel bars leave a
        // 3-pixel gap.
        var first = state.PartsFirstRow();

        if (state.Parts is { } right)
        {
            layer.Pin(OverlayPin.RightEyeOnly);

            for (var index = 0; index < right.Count; index++)
            {
                var y = first + (11 * index);
                var chosen = index == state.Chosen;
                // Each row gets its own slide offset from the frame count; the right panel adds it
                // to x, so rows sit right of their rest position until the offset reaches zero.
                var slide = BattleHudState.RowSlide(index, state.SlideFrames);
                Rgba32 from, to;

                if (chosen)
                {
                    from = ChosenLight;
                    to = ChosenDark;
                }
                else
                {
                    from = BarDark;
                    to = BarLight;
                }

                layer.Gradient(248f + slide, y, 72f, 8f, from, to);

                // The pointer appears only once the chosen row has settled at exactly zero slide.
                // The stub runs from the bar's left edge at 248 out to 226.
                if (chosen && slide == 0f)
                {
                    layer.Polyline(
                        new[]
                        {
                            new Vector2(226f, y + 4f), new Vector2(248f, y + 4f),
                        },
                        new[]
                        {
                            PointerColour, PointerColour,
                        });

                    // The aim line leaves from the stub's far end at 226, not from the bar.
                    if (aimRight is { } virtualPoint)
                    {
                        layer.Polyline(
                            new[]
                            {
                                new Vector2(226f, y + 4f), virtualPoint,
                            },
                            new[]
                            {
                                PointerColour, PointerColour,
                            });
                    }
                }

                // Row text starts 8 pixels inside the bar and one pixel above its top.
                lettering?.DrawTo(layer, "labels", right[index], 256f + slide, y - 1f);
            }
        }

        if (state.LeftParts is { } left)
        {
            layer.Pin(OverlayPin.LeftEyeOnly);

            for (var index = 0; index < left.Count; index++)
            {
                var y = first + (11 * index);
                var chosen = index == state.LeftChosen;
                // Negated so left rows sit left of their rest position while sliding.
                var slide = -BattleHudState.RowSlide(index, state.SlideFrames);
                Rgba32 from, to;

                if (chosen)
                {
                    from = ChosenLight;
                    to = ChosenDark;
                }
                else
                {
                    from = BarLight;
                    to = BarDark;
                }

                layer.Gradient(slide, y, 72f, 8f, from, to);

                if (chosen && slide == 0f)
                {
                    // The left stub runs from the bar's right edge at 72 out to 94, and the aim
                    // line leaves from 94.
                    layer.Polyline(
                        new[]
                        {
                            new Vector2(72f, y + 4f), new Vector2(94f, y + 4f),
                        },
                        new[]
                        {
                            PointerColour, PointerColour,
                        });

                    if (aimLeft is { } virtualPoint)
                    {
                        layer.Polyline(
                            new[]
                            {
                                new Vector2(94f, y + 4f), virtualPoint,
                            },
                            new[]
                            {
                                PointerColour, PointerColour,
                            });
                    }
                }

                if (lettering is not null)
                {
                    // The rows sit against the right edge of the half.
                    lettering.DrawTo(layer, "labels", left[index], 64f - lettering.Width(left[index]) + slide, y - 1f);
                }
            }
        }
    }

    /// <summary>
    /// The shortcut pad: the pad and its four tinted buttons, then each shortcut's verb with a
    /// small square beside it, greyed while the shortcut is not usable.
    /// </summary>
    private static void ComposeShortcuts(OverlayLayer layer, BattleHudState state, HudLetteringLayout lettering)
    {
        // Compose only calls this with Shortcuts set, which the null-forgiving operator relies on.
        var shortcuts = state.Shortcuts!;
        // The slide value pushes the pad left and the buttons right, so both move off screen as it
        // grows.
        var fade = state.ShortcutSlide;

        layer.Pin(OverlayPin.BothEyes);
        layer.Sprite("labels", 184, 160, 31, 30, 72f - fade, 110f, 31f, 30f);

        for (var button = 0; button < 4; button++)
        {
            layer.Sprite("labels", 16 * button, 128, 16, 16, ShortcutButtons[button].X + fade,
                ShortcutButtons[button].Y, 16f, 16f, ButtonTints[button]);
        }

        // At most eight slots draw, fewer if the array is shorter; an empty verb leaves its slot
        // blank.
        for (var slot = 0; slot < 8 && slot < shortcuts.Length; slot++)
        {
            var verb = shortcuts[slot];

            if (verb.Length == 0)
            {
                continue;
            }

            var slide = slot < 4 ? -fade : fade;
            // A slot beyond the usable flags counts as not usable and is greyed.
            var usable = slot < state.ShortcutUsable.Length && state.ShortcutUsable[slot];
            var pad = usable ? White : ShortcutGrey;
            var tint = usable ? Vector4.One : ShortcutGreyTint;
            var x = ShortcutAt[slot].X + slide;
            var y = ShortcutAt[slot].Y;

            // Slots 0 and 2 of each side run right from their point, 1 and 3 end at it.
            var left = slot % 4 is 0 or 2;

            // Left-running verbs get their square 4 pixels before the anchor; the others end at
            // the anchor with the square 2 pixels after it.
            if (left)
            {
                layer.Rect(x - 4f, y + 4f, 1.5f, 1.5f, pad);
                lettering.DrawTo(layer, "labels", verb, x, y, tint);
            }
            else
            {
                lettering.DrawTo(layer, "labels", verb, x - lettering.Width(verb), y, tint);
                layer.Rect(x + 2f, y + 4f, 1.5f, 1.5f, pad);
            }
        }
    }

    public static void ComposeBlock(
        OverlayLayer layer,
        int i,
        int value,
        int most,
        bool known = true)
    {
        // The label draws whether or not the value is known.
        layer.Sprite("labels", LabelColumns[i], 0f, LabelWidths[i], 9f, Labels[i].X, Labels[i].Y, LabelWidths[i], 9f);

        if (!known)
        {
            // Start points match the known layouts: RISK at 54 right of its bar origin, HP and MP
            // at 56 and 8 above it.
            var x = i == 2 ? Blocks[i].X + 54f : Blocks[i].X + 56f;
            var y = i == 2 ? Blocks[i].Y + 3f : Blocks[i].Y - 8f;

            // HP and MP also get blanks for the maximum and a slash; RISK only the value.
            if (i != 2)
            {
                // Three small blanks stepping 5 left stand in for the maximum, then the slash uses
                // the same source as in ComposeReading.
                for (var pad = 0; pad < 3; pad++)
                {
                    layer.Sprite("digits", 228, 0, 6, 9, x, y, 6f, 9f);
                    x -= 5;
                }

                layer.Sprite("digits", 32, 11, 5, 10, x, y + 2f, 5f, 10f);
                x -= 7f;
            }

            // The larger blanks sit one pixel higher, like the larger value digits.
            y--;

            for (var pad = 0; pad < 3; pad++)
            {
                layer.Sprite("digits", 234, 0, 7, 10, x, y, 7f, 10f);
                x -= 6f;
            }

            // The bar draws with value and maximum both 1.
            ComposeBar(layer, Blocks[i].X, Blocks[i].Y, 1, 1, BarColours[i]);

            return;
        }

        // RISK draws right-aligned in its own row.
        if (i == 2)
        {
            // RISK digits go right-aligned from the units digit, 6 pixels apart; negatives clamp
            // to 0 and the do-while draws a single 0. Example: 57 on origin x 10 puts 7 at 64 and
            // 5 at 58.
            var x = Blocks[i].X + 54f;
            var y = Blocks[i].Y + 3f;
            var number = Math.Max(0, value);

            do
            {
                layer.Sprite("digits", 64 + ((number % 10) * 8), 0f, 7f, 12f, x, y, 7f, 12f);
                x -= 6f;
                number /= 10;
            }
            while (number != 0);

            ComposeBar(layer, Blocks[i].X, Blocks[i].Y, value, most, BarColours[i]);

            return;
        }

        // HP and MP draw their value, slash and maximum through ComposeReading.
        ComposeReading(layer, Blocks[i].X, Blocks[i].Y, value, most, BarColours[i]);
    }

    // The value over the maximum, right-aligned above the bar, then the bar.
    public static void ComposeReading(
        OverlayLayer layer,
        float bx,
        float by,
        int value,
        int most,
        Rgba32 colour)
    {
        // x is the slash position: 5 pixels left per digit of the maximum, at least one digit,
        // with a negative maximum counting as 0. Example: origin 10 and maximum 250 give 66 - 15 =
        // 51, so the maximum fills 56 to 72 and the slash sits just before it.
        var x = bx + 56f - (5 * Math.Max(1, Math.Max(0, most).ToString().Length));

        // The value ends 7 pixels left of the slash in large digits raised 10 pixels; the maximum
        // uses small digits from bx + 56 leftward.
        DrawNumber(layer, 1, x - 7f, by - 10f, value);
        layer.Sprite("digits", 32, 11, 5, 10, x, by - 6f, 5f, 10f);
        DrawNumber(layer, 0, bx + 56f, by - 8f, most);

        ComposeBar(layer, bx, by, value, most, colour);
    }

    /// <summary>
    /// Right-aligned digits drawn from the units digit leftward from x: kind 0 is 6x10 glyphs 5
    /// apart, kind 1 is 7x12 glyphs 6 apart. Negatives clamp to 0 and zero still draws one digit.
    /// </summary>
    private static void DrawNumber(
        OverlayLayer layer,
        int kind,
        float x,
        float y,
        int number)
    {
        number = Math.Max(0, number);

        do
        {
            var digit = number % 10;

            if (kind == 0)
            {
                layer.Sprite("digits", 6 * digit, 0f, 6f, 10f, x, y, 6f, 10f);
            }
            else
            {
                layer.Sprite("digits", 64 + (8 * digit), 0f, 7f, 12f, x, y, 7f, 12f);
            }

            x -= 5 + kind;
            number /= 10;
        }
        while (number != 0);
    }

    private static void ComposeBar(OverlayLayer layer, float x, float y, int value, int most, Rgba32 colour)
    {
        // The track always draws, so an empty gauge still shows its full length.
        layer.Rect(x, y, 66f, 5f, Track);

        var fill = BattleHudState.BarLength(value, most);

        if (fill <= 0)
        {
            return;
        }

        // Fills of half a pixel or less show only the track. The gradient sits 1 pixel inside the
        // track, 3 pixels tall, starting from a colour mixed toward Light by fill / 64; at a fill
        // of 32 the start is halfway to Light.
        if (fill > 0.5f)
        {
            layer.Gradient(x + 1f, y + 1f, fill, 3f, Lerp(colour, Light, fill / 64f), colour);
        }
    }

    /// <summary>
    /// The battle balloons: each balloon's sprite, the edge pointer for one clamped off screen,
    /// and the marks inside the balloon.
    /// </summary>
    public static void ComposeBalloons(OverlayLayer layer, IReadOnlyList<(Vector2 X, int Color, int Tail)> balloons,
        bool hasEmotes, bool hasPointer)
    {
        // Nothing is cleared here, so balloons add to whatever the layer already holds.
        if (!hasEmotes || balloons.Count == 0)
        {
            return;
        }

        layer.Pin(OverlayPin.BothEyes);

        foreach (var (position, color, tail) in balloons)
        {
            // The centre is rounded to whole pixels before any offset is added.
            var core = new Vector2(MathF.Round(position.X), MathF.Round(position.Y));

            // A balloon of this colour off screen turns into a pointer at the edge.
            if (color == 4)
            {
                // When the state clamps a colour-4 balloon to the edge, the balloon itself is
                // dropped and only the pointer may draw, needing a non-negative direction and
                // hasPointer; direction must stay below 8 because it indexes PointerPoints
                // directly.
                var (clamped, clampedX, clampedY, direction) = BattleHudState.ClampEdgePointer(core.X, core.Y);
                if (clamped)
                {
                    core = new Vector2(clampedX, clampedY);

                    if (direction >= 0 && hasPointer)
                    {
                        layer.TexturedQuad(
                            "pointer",
                            new[]
                            {
                                core + PointerPoints[direction],
                                core + PointerPoints[(direction + 2) % 8],
                                core + PointerPoints[(direction + 6) % 8],
                                core + PointerPoints[(direction + 4) % 8],
                            },
                            PointerUvs);
                    }

                    continue;
                }
            }

            // This colour has its own sprite.
            if (color == 7)
            {
                // This colour draws one fixed sprite above the centre and gets no balloon shape or
                // marks.
                layer.Sprite("emotes", 183, 17, 7, 12, core.X, core.Y - 22f, 7f, 12f);
                continue;
            }

            // The colour and the tail pick the shape; tail 1 mirrors it.
            var shape = color switch
            {
                6 => 4 + tail,
                4 => 2 + tail,
                _ => tail,
            };

            var (x, y, width, height) = BalloonCorners[shape];
            var (u, v, texelWidth, texelHeight) = BalloonTexels[shape];
            // Tail 1 mirrors with a negative width and moves the start right by the width, so the
            // box keeps the same span. Example: centre 100, shape 1 gives start 107 and width -24,
            // covering 83 to 107.
            var destinationX = core.X + x + (tail == 1 ? width : 0f);
            var destinationWidth = tail == 1 ? -width : width;

            layer.Sprite("emotes", u, v, texelWidth, texelHeight, destinationX, core.Y + y, destinationWidth, height);

            // Only colours up to 5 get marks; colours 6 and up draw the balloon alone.
            if (color <= 5)
            {
                var (offsetX, offsetY) = MarkOffsets[color == 4 ? shape : tail];
                int markU, markV, markWidth, markHeight, count;

                if (color <= 3)
                {
                    // Colours 0 to 3 draw that many 5x5 dots 6 pixels apart, so colour 0 draws
                    // none.
                    count = color;
                    markU = 90;
                    markV = 18;
                    markWidth = 5;
                    markHeight = 5;
                }
                else if (color == 4)
                {
                    count = 1;
                    markU = 152;
                    markV = 17;
                    markWidth = 7;
                    markHeight = 12;
                }
                else
                {
                    count = 1;
                    markU = 152;
                    markV = 32;
                    markWidth = 16;
                    markHeight = 16;
                }

                for (var number = 0; number < count; number++)
                {
                    // Colour 5's single mark is stepped 2 right and 3 up; the other colours get no
                    // vertical step.
                    var stepX = color <= 3 ? number * 6 :
                        color == 5 ? 2 : 0;
                    var stepY = color == 5 ? -3 : 0;
                    // PackedOffset turns the whole-pixel centre, the offset and the step into the
                    // mark's final position.
                    var (markX, markY) =
                        BattleHudState.PackedOffset((int)core.X, (int)core.Y, offsetX, offsetY, stepX, stepY);

                    layer.Sprite("emotes", markU, markV, markWidth, markHeight, markX, markY, markWidth, markHeight);
                }
            }
        }
    }
}
