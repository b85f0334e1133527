/*
 * Runs the battle HUD overlay. Setters and per-frame calls write into BattleHudState and then
 * usually call Redraw. While the HUD is visible, Redraw fits a 320x224 virtual canvas into the
 * current viewport. It maps world-space damage numbers, balloons and the aim point onto that
 * canvas through projector delegates supplied by the caller. BattleHudPresenter then composes
 * everything into one reused layer, which is published as "battle_hud". While hidden, the state
 * keeps updating, so showing the HUD again draws the latest values. BattleHudNotice holds one
 * queued notice box, whose counters are advanced by the state's notice step.
 */
using System.Numerics;
using Field = Solderen.Games.Vagrant.Field;

namespace Solderen.Games.Vagrant.Battle;

/// <summary>The live battle HUD. Per-frame state pokes land in <see cref="BattleHudState"/>; every
/// redraw recomposes the whole HUD into one overlay layer from there, pinned to 320x224 through the
/// viewport with the field's Pin math.</summary>
public sealed class BattleHudController
{
    public const float VisibleLines = 224;   // the HUD's 320x224 block field
    /// <summary>
    /// 4/3 × 224/320 ≈ 0.933 is the width of one canvas pixel relative to its height, so 320
    /// columns × 0.933 ≈ 298.7 units span 4/3 of the 224 lines.
    /// </summary>
    public const float PixelAspect = 4f / 3f * 224f / 320f;

    private readonly CalnoDex.Display.IScreenOverlay _overlay;
    private readonly Func<Vector2> _viewportSize;
    private readonly Field.HudLetteringLayout _lettering;
    private readonly bool _hasEmotes, _hasPointer, _hasBanner;
    private bool _hasCue, _hasStatusPage, _hasNoticePage;
    private readonly BattleHudPresenter _presenter = new();
    /// <summary>
    /// Reused on every redraw rather than rebuilt; the presenter recomposes its contents each time.
    /// </summary>
    private readonly CalnoDex.Display.OverlayLayer _layer = new()
    {
        VirtualWidth = 320, VirtualHeight = VisibleLines, PixelAspect = PixelAspect,
    };
    /// <summary>
    /// Scratch lists, cleared and refilled on each Redraw from the stored world-space inputs.
    /// </summary>
    private readonly List<HudDamageNumber> _projectedNumbers = new();
    private readonly List<(Vector2 At, int Page, int Tail)> _projectedBalloons = new();
    private bool _visible = true;
    public BattleHudState State { get; } = new();
    /// <summary>
    /// The latest world-space inputs and their projectors; a null projector means that element is
    /// not drawn.
    /// </summary>
    private List<(Vector3 At, int Page, int Tail)> _balloons = new();
    private Vector3? _aimedAt;
    private Func<Vector3, Vector2?>? _aimProject;
    private Func<Vector3, Vector2?>? _project;
    private List<(Vector3 At, int Dammage, int Digits)> _numbers = new();
    private Func<Vector3, Vector2?>? _numberProject;

    public BattleHudController(
        CalnoDex.Display.IScreenOverlay overlay, Func<Vector2> viewportSize,
        Field.HudLetteringLayout lettering,
        bool hasBanner, bool hasEmotes, bool hasPointer, bool hasCue, bool hasStatusPage, bool hasNoticePage)
    {
        _overlay = overlay;
        _viewportSize = viewportSize;
        _lettering = lettering;
        _hasBanner = hasBanner; _hasEmotes = hasEmotes; _hasPointer = hasPointer;
        _hasCue = hasCue; _hasStatusPage = hasStatusPage; _hasNoticePage = hasNoticePage;
    }

    /// <summary>One-zero: hides by clearing the layer.</summary>
    public bool Visible
    {
        get => _visible;
        // Hiding only clears the layer, and Redraw returns early while hidden, so pokes made
        // meanwhile still reach State and appear once the HUD is shown again.
        set { if (_visible == value) { return; } _visible = value; if (value) { Redraw(); } else { _overlay.ClearLayer("battle_hud"); } }
    }

    public int Hp => State.Hp;
    public int MaxHp => State.MaxHp;
    public int Mp => State.Mp;
    public int MaxMp => State.MaxMp;
    public int Risk => State.Risk;
    public bool Covered { get => State.Covered; set { State.Covered = value; Redraw(); } }
    public bool FigureHidden { get => State.FigureHidden; set { State.FigureHidden = value; Redraw(); } }
    public bool BannerHidden { get => State.BannerHidden; set { State.BannerHidden = value; Redraw(); } }
    public bool Acting { get => State.Acting; set { if (State.Acting != value) { State.Acting = value; Redraw(); } } }
    /// <summary>
    /// Compared as a nullable tuple, so only a real change in value, most, direction or presence
    /// causes a redraw.
    /// </summary>
    public (int Value, int Most, int Direction)? Timer { get => State.Timer; set { if (State.Timer != value) { State.Timer = value; Redraw(); } } }
    public int NoticesShown => State.NoticesShown;

    /// <summary>Limb pips are five-state (see <see cref="BattleHudState.LimbState"/>); redraws only
    /// when something changed.</summary>
    public void Set(int hp, int maxHp, int mp, int maxMp, int risk, bool drawn,
        IReadOnlyList<(int Hp, int Most)> limbs)
    {
        // SetValues reports a change when any bar value, the drawn flag or a limb's pip state
        // differs, so unchanged per-frame calls cost nothing.
        if (State.SetValues(hp, maxHp, mp, maxMp, risk, drawn, limbs)) Redraw();
    }

    public void Targets(List<string> parts, int chosen, List<string>? left = null, int leftChosen = -1)
    {
        State.SetTargets(parts, chosen, left, leftChosen);
        Redraw();
    }

    /// <summary>Projectors stay delegates (model-view math stays in the battle state that owns the
    /// scene); each Redraw asks them fresh.</summary>
    public void AimedAt(Vector3? point, Func<Vector3, Vector2?> project)
    {
        // Storing the projector lets every later redraw re-project the point as the camera moves;
        // a null point clears the aim.
        _aimedAt = point; _aimProject = project; Redraw();
    }

    public void Cue(Vector3 head, int frames, Func<Vector3, Vector2?> project)
    {
        // If the head cannot be projected (the projector returns null), no cue is set.
        if (project(head) is not { } projected) return;
        var size = _viewportSize();
        var fit = Pin(size, 1);
        // A zero-sized viewport gives a zero scale; returning here avoids dividing by it.
        if (fit.Scale.X <= 0 || fit.Scale.Y <= 0) return;
        var at = new Vector2(
            MathF.Round((projected.X - fit.Offset.X) / fit.Scale.X),
            MathF.Round((projected.Y - fit.Offset.Y) / fit.Scale.Y));
        // While a cue is held, SetCue keeps its first position, so repeated calls only add frames.
        State.SetCue(at.X, at.Y, frames);
        Redraw();
    }

    public void Timing(int grade, int word) { State.SetTiming(grade, word); Redraw(); }

    public void Chains(int count) { State.SetChains(count); Redraw(); }

    public void StepLabels()
    {
        State.StepLabels();
        Redraw();
    }

    /// <summary>Damage numbers are projected from world space onto the virtual canvas on every
    /// redraw.</summary>
    public void Numbers(List<(Vector3 At, int Dammage, int Digits)> numbers, Func<Vector3, Vector2?> project)
    {
        // The caller's list is kept by reference, so edits the caller makes to it show up on the
        // next redraw.
        _numbers = numbers;
        _numberProject = project;
        Redraw();
    }

    public void Balloons(List<(Vector3 At, int Page, int Tail)> balloons, Func<Vector3, Vector2?> project)
    {
        _balloons = balloons;
        _project = project;
        Redraw();
    }

    public void Shortcuts(string[] names, bool[] usable, int frames)
    {
        if (State.SetShortcuts(names, usable, frames)) Redraw();
    }

    public void ShowStatuses(uint statuses)
    {
        if (State.SetStatuses(statuses)) Redraw();
    }

    /// <summary>
    /// No redraw here: the box appears through Step30Hz, whose notice step reports a change on
    /// every tick while any notice is queued.
    /// </summary>
    public void AddNotice(
        float pu,
        float pv,
        float pw,
        float ph,
        float vu,
        float vv,
        float vw,
        float vh,
        bool raised,
        float r,
        float g,
        float b,
        float a)
    {
        // Even with the pages suppressed the notice is queued so the sequence's timing holds
        State.AddNotice(pu, pv, pw, ph, vu, vv, vw, vh, raised, r, g, b, a);
    }

    /// <summary>Advances the HUD's 30Hz animations and redraws when anything moved.</summary>
    public void Step30Hz()
    {
        if (State.Step30Hz())
        {
            Redraw();
        }
    }

    public void Clear()
    {
        // This does not touch _visible, so the next poke that redraws puts the HUD back.
        _overlay.ClearLayer("battle_hud");
    }

    private static (Vector2 Scale, Vector2 Offset) Pin(Vector2 size, int side)
    {
        // For a 1280x720 viewport: 1280/298.7 ≈ 4.29 and 720/224 ≈ 3.21, so the height limits and
        // scale ≈ 3.21, giving screenScale (3.0, 3.21) and a leftover of (320, 0).
        float scale = MathF.Min(size.X / (320f * PixelAspect), size.Y / VisibleLines);
        var screenScale = new Vector2(scale * PixelAspect, scale);
        var reference = size - new Vector2(320 * screenScale.X, VisibleLines * screenScale.Y);
        // side 0 pins the canvas to the left edge, 1 centres it and 2 pins it to the right; the
        // leftover height is always split evenly.
        return (screenScale, new Vector2(reference.X * side / 2f, reference.Y / 2f));
    }

    private void Redraw()
    {
        if (!_visible) return;
        var size = _viewportSize();
        var fit = Pin(size, 1);
        var screenScale = fit.Scale;
        var referenceOffset = fit.Offset;
        // Damage numbers and balloons are projected from world space onto the virtual canvas.
        _projectedNumbers.Clear();
        // Without a projector, or with a zero scale, no damage numbers are drawn this frame.
        if (_numberProject != null && screenScale.X > 0 && screenScale.Y > 0)
        {
            foreach (var (at, dammage, digits) in _numbers)
            {
                if (_numberProject(at) is not { } projected)
                {
                    continue;
                }

                // Numbers are rounded to whole canvas pixels; balloons and the aim point below
                // keep their fractional positions.
                var reference = new Vector2(
                    MathF.Round((projected.X - referenceOffset.X) / screenScale.X),
                    MathF.Round((projected.Y - referenceOffset.Y) / screenScale.Y));
                _projectedNumbers.Add(new HudDamageNumber(reference, dammage, digits));
            }
        }

        var aim = (Vector2?)null;
        var theirTarget = (Vector2?)null;
        // Aim is only computed when a point and a projector are both set and the point projects.
        if (_aimedAt is { } aimed && _aimProject?.Invoke(aimed) is { } aimedProjected)
        {
            if (screenScale.X > 0 && screenScale.Y > 0)
            {
                // Only X differs between the two offsets: at 1280x720, a screen x of 800 gives
                // aim.X = (800 − 320)/3 = 160 and theirTarget.X = 800/3 ≈ 266.7.
                var theirOffset = Pin(size, 2).Offset;
                var targetOffset = Pin(size, 0).Offset;
                aim = new Vector2(
                    (aimedProjected.X - theirOffset.X) / screenScale.X,
                    (aimedProjected.Y - theirOffset.Y) / screenScale.Y);
                theirTarget = new Vector2(
                    (aimedProjected.X - targetOffset.X) / screenScale.X,
                    (aimedProjected.Y - targetOffset.Y) / screenScale.Y);
            }
        }

        // The capability flags from construction decide which parts the presenter draws.
        _presenter.Compose(_layer, State, _lettering, _projectedNumbers, aim, theirTarget,
            _hasCue, _hasBanner, _hasStatusPage, _hasNoticePage);
        _projectedBalloons.Clear();
        if (_project != null && screenScale.X > 0 && screenScale.Y > 0)
        {
            foreach (var (at, page, tail) in _balloons)
            {
                if (_project(at) is { } projected)
                {
                    _projectedBalloons.Add(((new Vector2(
                        (projected.X - referenceOffset.X) / screenScale.X,
                        (projected.Y - referenceOffset.Y) / screenScale.Y)), page, tail));
                }
            }
        }
        // Balloons go into the same layer after the main composition, and the layer is handed to
        // the overlay once at the end.
        BattleHudPresenter.ComposeBalloons(_layer, _projectedBalloons, _hasEmotes, _hasPointer);
        _overlay.SetLayer("battle_hud", _layer);
    }
}

/// <summary>One notice's latest wanted state. <see cref="Wait"/> counts boxes still ahead of
/// it in the queue: -1 when shown.</summary>
public sealed class BattleHudNotice
{
    public float PieceX, PieceY, PieceW, PieceH, ValueX, ValueY, ValueW, ValueH;
    public bool Raised;
    public float R, G, B, A;
    /// <summary>
    /// Wait drops by one every 21 ticks until the box shows; Age then counts ticks and the box is
    /// removed at 61; Lift grows by 10 each time a later box shows.
    /// </summary>
    public int Wait, Age, Lift;
}
