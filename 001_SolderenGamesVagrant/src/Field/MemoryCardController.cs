/*
 * Runs the memory card screen by wrapping a MemoryCardState with MemoryCardPresenter drawing, and
 * copies slot data between the state and caller-supplied read and write delegates. OpenSave and
 * OpenLoad empty the cached slot arrays before the state opens, then draw once. Step hands input
 * to the state with three callbacks: reading fills the file and summary caches, writing passes
 * SaveData to the write delegate, and loading copies a cached file into Loaded. While the state
 * stays open, each step redraws and returns 0. On the step that closes it, both overlay layers are
 * removed and the state's result is returned.
 */
using System.Text.Json.Nodes;
using CalnoDex.Display;
using static Solderen.Games.Vagrant.Installation.DialogueConversion;

namespace Solderen.Games.Vagrant.Field;

public sealed class MemoryCardController<TSave> where TSave : class
    {
    readonly IScreenOverlay _overlay, _glowOverlay;
    readonly JsonArray _strings;
    readonly bool _hasBackdrop;
    /// <summary>
    /// Gets card, slot and the text lookup; null means the slot holds nothing to show, otherwise
    /// Target is handed back to the state.
    /// </summary>
    readonly Func<int, int, Func<int, string>, (int Target, MemoryCardSlotSummary Summary, TSave Save)?> _readSlot;
    readonly MemoryCardState _state = new();
    readonly MemoryCardPresenter _presenter = new();
    readonly OverlayLayer _layer = new() { VirtualWidth = 320, VirtualHeight = 224, PixelAspect = 224f / 240f };
    readonly OverlayLayer _glowLayer = new() { VirtualWidth = 320, VirtualHeight = 224, PixelAspect = 224f / 240f };
    /// <summary>
    /// Five entries, indexed by slot minus one in the read callback and by the state's file index
    /// in the load callback.
    /// </summary>
    readonly TSave[] _files = new TSave[5];
    readonly MemoryCardSlotSummary[] _summaries = new MemoryCardSlotSummary[5];
    readonly Func<int, int, int, TSave, bool> _writeSlot;
    public Action<int> Sound;
    /// <summary>
    /// Only read by the write callback, so it must hold the data to save before a saving Step
    /// reaches the write.
    /// </summary>
    public TSave SaveData;
    readonly FontSheet _systemFont;
    public TSave Loaded { get; private set; }
    public MemoryCardController(IScreenOverlay overlay, IScreenOverlay glowOverlay, JsonArray strings,
        bool hasBackdrop,
        Func<int, int, Func<int, string>, (int Target, MemoryCardSlotSummary Summary, TSave Save)?> readSlot,
        Func<int, int, int, TSave, bool> writeSlot = null,
        FontSheet systemFont = null)
        {
        _overlay = overlay; _glowOverlay = glowOverlay; _strings = strings; _hasBackdrop = hasBackdrop; _readSlot = readSlot;
        _writeSlot = writeSlot; _systemFont = systemFont;
        }
    public bool Open => _state.Open;
    public string Showing => _state.Open ? _state.Showing : "";
    /// <summary>
    /// An out-of-range index or a missing string table yields an empty string rather than throwing.
    /// </summary>
    string Text(int index) => _strings is { } strings && index >= 0 && index < strings.Count
        ? RetailText.Fill(strings[index] as JsonObject) : "";

    public void OpenSave(int location, bool access = false)
        {
        // Clearing first keeps summaries from an earlier session from being drawn before the slots
        // are read again.
        Array.Clear(_files);
        Array.Clear(_summaries);
        _state.OpenSave(location, access, Text);
        Redraw();
        }

    public void OpenLoad(bool fadeOut)
        {
        // Reset so a caller never sees the file from an earlier load after this session ends.
        Loaded = null;
        Array.Clear(_files);
        Array.Clear(_summaries);
        _state.OpenLoad(fadeOut, Text);
        Redraw();
        }

    public int Step(Func<string, bool> pressed)
        {
        // Once closed, further calls neither step nor redraw and keep returning the state's last
        // result.
        if (!_state.Open) return _state.Result;
        int result = _state.Step(pressed, Text, Sound, (card, slot) =>
            {
            var entry = _readSlot(card, slot, Text);
            if (entry is null)
            {
                (_files[slot - 1], _summaries[slot - 1]) = (null, null);
                return null;
            }
            (_summaries[slot - 1], _files[slot - 1]) = (entry.Value.Summary, entry.Value.Save);
            return entry.Value.Target;
            }, _writeSlot is null ? null : (card, slot, location) => _writeSlot(card, slot, location, SaveData),
            (_, fileIndex) => Loaded = _files[fileIndex]);
        // Returning 0 while open means callers treat 0 as still running; the real result comes
        // only on the closing step.
        if (_state.Open)
            {
            Redraw();
            return 0;
            }
        _overlay.ClearLayer("memory_card");
        _glowOverlay.ClearLayer("memory_card_glow");
        return result;
        }

    void Redraw()
        {
        _presenter.Compose(_layer, _state, _summaries, _hasBackdrop, Text(19), Text(20), _systemFont);
        if (_state.FadeAlpha > 0)
            {
            _layer.Pin(OverlayPin.Screen);
            // The fade fraction becomes a byte alpha, e.g. 0.5 gives 128; the clamp keeps values
            // above 1 at 255.
            _layer.Rect(0, 0, 320, 224, new(0, 0, 0, (byte)Math.Clamp((int)MathF.Round(_state.FadeAlpha * 255), 0, 255)));
            }
        _overlay.SetLayer("memory_card", _layer);
        // The glow layer is removed for as long as any fade is showing.
        if (_state.FadeAlpha > 0) _glowOverlay.ClearLayer("memory_card_glow");
        else
            {
            MemoryCardPresenter.ComposeGlow(_glowLayer, _state);
            _glowOverlay.SetLayer("memory_card_glow", _glowLayer);
            }
        }
    }
