/*
 * Runs a save-or-load memory card menu one frame at a time. OpenSave or OpenLoad resets the plates
 * and enters Opening. The host then calls Step once per frame with a press query until it returns
 * a nonzero result. Step moves through the stages (card choice, card check, file list, overwrite
 * prompt, the timed save or load, the result, fade), and most transitions wait on Settled() until
 * every plate has stopped moving. Animate moves the plates each frame. _Draw and DrawGlow paint
 * from the same shared fields (_elements, _files, _page, _slot, _stageFrames). Configure must run
 * before either open call, because Begin and the drawing use the shade and glow nodes it creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using Solderen.Games.Vagrant.Runtime;
using MemoryCardPresenter = Solderen.Games.Vagrant.Field.MemoryCardPresenter;

namespace Solderen.Games.Vagrant.Scenes.Field;

/// <summary>The memory card manager: saving and loading through two cards of five
/// save files each. A card is chosen first, then a file on it; saving over an
/// existing file asks for confirmation first.</summary>
public sealed partial class MemoryCardMenu : RetailScreen
{
    /// <summary>
    /// The five files read from the chosen card, indexed by file number minus one. A null entry is
    /// treated as an empty slot by the list, the glow and DrawFile.
    /// </summary>
    private readonly Godot.Collections.Dictionary[] _files = new Godot.Collections.Dictionary[5];
    /// <summary>
    /// Plates by id: 0 is the title, 1 and 2 are the cards, 3 and 4 are the overwrite answers, and
    /// 5 to 9 are the file plates. A null entry is an absent plate that is neither drawn nor
    /// animated.
    /// </summary>
    private readonly Element[] _elements = new Element[10];
    private Godot.Collections.Array _strings = new();
    private FieldView _view;
    private ColorRect _shade;
    private Control _glow;
    private Texture2D _pictures, _digits, _words, _labels, _cursor, _backdrop;
    private Font _font;
    private Stage _stage = Stage.Opening;
    /// <summary>
    /// _card is 1-based. _slot is the cursor row: 0 or 1 among cards, 0 to 2 among the visible
    /// files. _page is the index of the top visible file. _confirm 0 selects plate 3, the only
    /// answer that accepts an overwrite.
    /// </summary>
    private int _card = 1, _slot, _page, _frames, _stageFrames, _confirm = 1,
        _location, _result;
    private string _message = "";
    /// <summary>
    /// _dismissed records a button press during Saved. _fadeOut makes a plain back-out fade to
    /// black instead of closing at once.
    /// </summary>
    private bool _dismissed, _access, _saving = true, _fadeOut;

    /// <summary>The menu's sound by index: cursor, ok, cancel, fail and done; null
    /// where the menu is silent.</summary>
    public Action<int> Sound;
    /// <summary>The save file written when there is no field view to save from.</summary>
    public Godot.Collections.Dictionary SaveData;
    /// <summary>
    /// Offsets above a target, used for easing. Each frame a plate snaps to the largest stop below
    /// its current distance. For example, a distance of 100 goes to 80, then 56, 32, 16, 8, 4, 2, 1
    /// and finally 0. Any distance above 248 jumps straight to 248.
    /// </summary>
    private static readonly int[] Stops = { 0, 1, 2, 4, 8, 16, 32, 56, 80, 104, 128,
        152, 176, 200, 224, 248 };
    /// <summary>The blue ladder's bright tone.</summary>
    private static readonly Color BlueBright = Color.Color8(0, 65, 107);
    /// <summary>The blue ladder's dark tone.</summary>
    private static readonly Color BlueDark = Color.Color8(0, 5, 51);
    /// <summary>The teal ladder's bright tone.</summary>
    private static readonly Color TealBright = Color.Color8(25, 130, 108);
    /// <summary>The teal ladder's dark tone.</summary>
    private static readonly Color TealDark = Color.Color8(1, 40, 38);
    /// <summary>The dim tone of an empty file's text while loading.</summary>
    private static readonly Color Dim = Color.Color8(80, 110, 170);

    /// <summary>
    /// Frame counts for the check, save and load stages. SaveFrames is also reused as the x target
    /// (180) of the title plate and the chosen card plate.
    /// </summary>
    private const int CheckFrames = 60, SaveFrames = 180, LoadFrames = 120;
    /// <summary>
    /// How long the access prompt stays up before the card plates slide in.
    /// </summary>
    public const int AccessFrames = 246;

    /// <summary>The last loaded save file.</summary>
    public Godot.Collections.Dictionary Loaded { get; private set; }

    /// <summary>
    /// Takes the screen content and an optional field view. With a view, sounds go to the view's
    /// menu sound and no backdrop is loaded. The method builds the additive glow layer and the
    /// black shade, then hides the menu.
    /// </summary>
    public void Configure(RetailContent content, FieldView view)
    {
        _view = view;
        if (view is not null) Sound = view.MenuSound;
        // Without memory_card data, _strings stays an empty array, and every Text lookup goes
        // through SystemBox.Entry on that empty array.
        if (content.Has("memory_card")) _strings = content.Data("memory_card")["strings"].AsGodotArray();
        _pictures = LoadTexture("memory_card_pictures");
        _digits = LoadTexture("hud_digits");
        _words = LoadTexture("hud_page_848");
        _labels = LoadTexture("hud_labels");
        _cursor = LoadTexture("hud_cursor");
        if (view is null)
            // Without a field view the menu draws its own backdrop.
            _backdrop = LoadTexture("item_menu_backdrop");
        // With no system font, Print draws nothing, so all plate text and messages disappear.
        _font = content.Has("system_font") ? content.BitmapFont("system_font") : null;
        // The glow is added before the shade, so the shade is drawn above both the glow and this
        // control's own drawing while fading.
        _glow = new Control { Name = "Glow", MouseFilter = MouseFilterEnum.Ignore,
            AnchorRight = 1, AnchorBottom = 1,
            Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add } };
        _glow.Draw += DrawGlow;
        AddChild(_glow);
        _shade = new ColorRect { Name = "Shade", Color = new Color(0, 0, 0, 0),
            MouseFilter = MouseFilterEnum.Ignore, AnchorRight = 1, AnchorBottom = 1 };
        AddChild(_shade);
        Visible = false;

        // A missing screen texture leaves its part undrawn.
        Texture2D LoadTexture(string name)
        {
            // Only IOException is caught. A texture that fails to load stays null.
            try { return content.ScreenTexture(name, false); }
            catch (IOException) { return null; }
        }
    }

    /// <summary>
    /// The menu hides itself when it closes, so visibility doubles as the open flag.
    /// </summary>
    public bool Open => Visible;
    /// <summary>The current stage by name; tests read this. An asterisk marks a
    /// plate still travelling.</summary>
    public string Showing =>
        !Visible ? "" : _stage + (Settled() ? "" : "*");

    /// <summary>
    /// Slides both card plates off to FrameWidth and puts the cursor back on the card just used
    /// (card 2 gives slot 1). Back then clears the card plates once they settle, and Opening slides
    /// fresh ones in. By then _access is false, so the prompt is not repeated.
    /// </summary>
    private void BackToSlots()
    {
        Sound?.Invoke(6);
        Slide(1, FrameWidth);
        Slide(2, FrameWidth);
        _slot = _card - 1;
        _message = "";
        Enter(Stage.Back);
    }

    /// <summary>
    /// Looks up the screen string at this index in the memory_card strings.
    /// </summary>
    private string Text(int index) => SystemBox.Entry(_strings, index);
    /// <summary>Opens the menu for saving at the given location, optionally holding
    /// the access prompt first.</summary>
    public void OpenSave(int location, bool access = false)
    {
        // Kept until the save is written, where it is passed to SaveGame or WriteCardFile.
        _location = location;
        Begin(true, access, false);
    }

    public void OpenLoad(bool fadeOut)
    {
        // Cleared first, so a load that backs out leaves Loaded null.
        Loaded = null;
        Begin(false, false, fadeOut);
    }

    /// <summary>
    /// Resets the per-open state and puts only the title plate in place. _card and _page are not
    /// reset here. Checking sets _page, and _card is only read after a card has been chosen.
    /// </summary>
    private void Begin(bool saving, bool access, bool fadeOut)
    {
        (_saving, _access, _fadeOut) = (saving, access, fadeOut);
        Array.Clear(_elements);
        _slot = 0;
        _confirm = 1;
        _message = "";
        _frames = 0;
        _result = 0;
        _shade.Color = new Color(0, 0, 0, 0);
        // The title starts at FrameWidth and slides left towards x 180. Inner 8 means its gradient
        // counts as finished, because 8 & 7 is 0, so Animate never ticks it.
        Add(0, FrameWidth, 34, 140, Text(saving ? 0 : 2)).Motion = Motion.AlongX;
        _elements[0].Target = SaveFrames;
        _elements[0].Inner = 8;
        _elements[0].Selected = true;
        Enter(Stage.Opening);
        Visible = true;
        QueueRedraw();
    }

    private Element Add(int id, int x, int y, int width, string text) =>
        _elements[id] = new Element { X = x, Y = y, Width = width, Text = text };

    /// <summary>
    /// Every stage entry restarts _stageFrames, which the timed stages compare against their frame
    /// counts.
    /// </summary>
    private void Enter(Stage stage) => (_stage, _stageFrames) = (stage, 0);

    /// <summary>
    /// True once no plate is moving. Null plates and plates in Off or Still count as settled. The
    /// guarded stages below do nothing until this holds, while Animate keeps running.
    /// </summary>
    private bool Settled() => Array.TrueForAll(_elements,
        e => e is null || e.Motion is Motion.Off or Motion.Still);

    /// <summary>Sends a plate along x towards the target.</summary>
    private void Slide(int id, int target)
    {
        // A slide aimed at an absent plate is ignored.
        Element e = _elements[id];
        if (e is null) return;
        e.Motion = Motion.AlongX;
        e.Target = target;
    }

    /// <summary>Advances one frame; returns the result once the menu closes and zero
    /// while it stays open. The caller supplies the frame's presses.</summary>
    public int Step(Func<string, bool> pressed)
    {
        // Once closed, every call returns the same result without advancing anything.
        if (!Visible) return _result;
        _frames++;
        _stageFrames++;
        // Down gives +1 and up gives -1. Pressing both in the same frame cancels to 0.
        int move = (pressed("ps_down") ? 1 : 0) - (pressed("ps_up") ? 1 : 0);
        switch (_stage)
        {
            case Stage.Opening when Settled():
                if (_access)
                {
                    // Hold the access prompt for its frames, then go on.
                    if (_message.Length == 0) { _message = Text(22); _stageFrames = 0; }
                    if (_stageFrames < AccessFrames) break;
                    _access = false;
                    _message = "";
                }

                // This takes two settled passes. The first adds the card plates, which are moving
                // and so block Settled. The pass after they arrive shows the prompt message and
                // enters Slots.
                if (_elements[1] is null)
                {
                    Add(1, FrameWidth, 50, 126, Text(4)).Motion = Motion.AlongX;
                    _elements[1].Target = 194;
                    Add(2, FrameWidth, 66, 126, Text(5)).Motion = Motion.AlongX;
                    _elements[2].Target = 194;
                }
                else
                {
                    _message = Text(6);
                    Enter(Stage.Slots);
                }
                break;

            case Stage.Slots:
                // Slot 0 highlights card plate 1 and clears plate 2; slot 1 does the reverse.
                _elements[1 + _slot].Selected = true;
                _elements[2 - _slot].Selected = false;
                // Cross leaves the whole menu. Plates 0 to 2 slide off, and the result is -1
                // whether Leaving closes directly or fades first.
                if (pressed("ps_cross"))
                {
                    Sound?.Invoke(6);
                    for (int i = 0; i < 3; i++) Slide(i, FrameWidth);
                    _message = "";
                    Enter(Stage.Leaving);
                    _result = -1;
                    _dismissed = false;
                }
                else if (pressed("ps_circle"))
                {
                    Sound?.Invoke(5);
                    _card = 1 + _slot;
                    _message = Text(7);
                    // The chosen card plate moves to x 180 and starts its inner gradient from step
                    // 1. The other card plate slides off.
                    Slide(1 + _slot, SaveFrames);
                    _elements[1 + _slot].Inner = 1;
                    Slide(2 - _slot, FrameWidth);
                    Enter(Stage.Checking);
                }
                else if (move != 0)
                {
                    // There are only two cards, so any vertical press toggles between them.
                    _slot = 1 - _slot;
                    Sound?.Invoke(4);
                }
                break;

            case Stage.Checking when Settled():
                // Card 2's plate sits at y 66. It first rises with the Up easing to y 50, where
                // card 1 sat, before the files appear. The files are read only after at least
                // CheckFrames frames in this stage.
                if (_card == 2 && _elements[2].Y > 50)
                {
                    _elements[2].Motion = Motion.Up;
                    _elements[2].Target = 50;
                }
                else if (_stageFrames >= CheckFrames)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        // Card files are read with 1-based numbers and kept as the list's data
                        // until the menu reopens or a save re-reads one.
                        _files[i] = FieldView.ReadCardFile(_card, i + 1);
                        // The rows sit at y 72, 112, 152, 192 and 232. Only rows between 72 and
                        // 152 are drawn, so three files show at a time and _page scrolls them.
                        var e = Add(5 + i, 64, 72 + 40 * i, 256, "");
                        e.File = i;
                        e.Height = 32;
                    }
                    // Loading starts at the newest file on the card.
                    _page = 0;
                    _slot = 0;
                    if (!_saving)
                    {
                        // Newest means the highest "generation", with a missing value read as 0.
                        // Because the comparison is strict, ties keep the earlier file.
                        int newest = -1;
                        for (int i = 0; i < 5; i++)
                            if (_files[i] is { } f && (newest < 0 || f.GetValueOrDefault("generation", 0).AsInt32()
                                > _files[newest].GetValueOrDefault("generation", 0).AsInt32()))
                                newest = i;
                        if (newest < 0)
                        {
                            // A card with no files drops the file plates and waits in NoData for
                            // any button.
                            for (int i = 5; i < 10; i++) _elements[i] = null;
                            _message = Text(9);
                            Enter(Stage.NoData);
                            break;
                        }
                        // Places the newest file in view with the page kept between 0 and 2. For
                        // example, newest 3 gives page 2 and slot 1 (file 3), newest 4 gives page
                        // 2 and slot 2, and newest 1 gives page 0 and slot 1.
                        _page = newest == 4 ? 2 : newest == 0 ? 0 : newest - 1;
                        _slot = newest == 0 ? 0 : newest == 4 ? 2 : 1;
                    }
                    // Rows are placed relative to the page: with page 2, file index 2 sits at y 72
                    // and files 0 and 1 are above the panel.
                    for (int i = 0; i < 5; i++)
                        _elements[5 + i].Y = 72 + 40 * (i - _page);
                    _message = Text(12);
                    Enter(Stage.Files);
                }
                break;

            case Stage.NoData:
                // Any face button returns to the card choice.
                if (pressed("ps_circle") || pressed("ps_cross") || pressed("ps_triangle") || pressed("ps_square"))
                    BackToSlots();
                break;

            case Stage.Files:
            {
                // sel is the absolute file index, 0 to 4.
                int sel = _page + _slot;
                if (pressed("ps_cross"))
                {
                    // The file plates are dropped before backing out, so they are not drawn over
                    // the card choice.
                    for (int i = 5; i < 10; i++) _elements[i] = null;
                    BackToSlots();
                }
                else if (pressed("ps_circle") && !_saving)
                {
                    // Loading an empty slot only sounds the failure; cross backs out.
                    if (_files[sel] is null) Sound?.Invoke(7);
                    else { Sound?.Invoke(5); _message = Text(15); Enter(Stage.Saving); }
                }
                else if (pressed("ps_circle"))
                {
                    Sound?.Invoke(5);
                    _elements[5 + sel].Selected = true;
                    // An empty slot is saved at once. An occupied one first asks for confirmation
                    // with the answer defaulting to decline.
                    if (_files[sel] is null) BeginSaving();
                    else
                    {
                        _confirm = 1;
                        // The answer plates start at x -126, left of the panel. With the default
                        // target of 0, they ease in along the stop table.
                        Add(3, -126, 18, 126, Text(36)).Motion = Motion.FromLeft;
                        Add(4, -126, 34, 126, Text(37)).Motion = Motion.FromLeft;
                        _message = Text(33);
                        Enter(Stage.Overwrite);
                    }
                }
                else
                {
                    // The cursor moves within the three visible rows first and scrolls only at the
                    // edges. For example, slot 2 on page 0 pressed down goes to page 1, slot 2,
                    // which moves sel from 2 to 3.
                    if (move < 0)
                    {
                        if (_slot > 0) _slot--;
                        else if (_page > 0) _page--;
                    }
                    if (move > 0)
                    {
                        if (_slot < 2) _slot++;
                        else if (_page < 2) _page++;
                    }
                    if (_page + _slot != sel) Sound?.Invoke(4);  // only on a real change
                    // The rows and highlights are reapplied every frame, so scrolling takes effect
                    // immediately without easing.
                    for (int i = 0; i < 5; i++)
                    {
                        _elements[5 + i].Y = 72 + 40 * (i - _page);
                        _elements[5 + i].Selected = i == _page + _slot;
                    }
                }
                break;
            }

            // Input waits until the answer plates have arrived.
            case Stage.Overwrite when Settled():
                _elements[3].Selected = _confirm == 0;
                _elements[4].Selected = _confirm == 1;
                if (pressed("ps_circle") || pressed("ps_cross"))
                {
                    // Only circle on the accepting answer saves. Cross, or circle on decline,
                    // returns to the file list.
                    bool ok = pressed("ps_circle") && _confirm == 0;
                    Sound?.Invoke(ok ? 5 : 6);
                    // The answer plates are not removed. With a target below their x, they move
                    // left 32 a frame: 0, -32, -64, -96, -126.
                    Slide(3, -126);
                    Slide(4, -126);
                    (_elements[3].Motion, _elements[4].Motion) = (Motion.FromLeft, Motion.FromLeft);
                    if (ok) BeginSaving();
                    else { _message = Text(12); Enter(Stage.Files); }
                }
                else if (move != 0)
                {
                    _confirm = 1 - _confirm;
                    Sound?.Invoke(4);
                }
                break;

            case Stage.Saving:
                // Loading only waits. On exactly frame LoadFrames it exposes the selected file in
                // Loaded with result 1. The counter rises by one each Step, so the equality
                // matches once.
                if (!_saving)
                {
                    if (_stageFrames == LoadFrames)
                    {
                        Loaded = _files[_page + _slot];
                        _message = Text(17);
                        _result = 1;
                        _dismissed = false;
                        Enter(Stage.Saved);
                    }
                }
                else if (_stageFrames == SaveFrames)
                {
                    // A field view is preferred over SaveData. With neither, nothing is written
                    // and the stage stays in Saving.
                    if (_view is not null || SaveData is not null)
                    {
                        int index = _page + _slot;
                        // Success means the write returned Error.Ok. The 1-based file number and
                        // the location stored by OpenSave are passed along.
                        bool ok = (_view is not null
                            ? _view.SaveGame(_card, index + 1, _location)
                            : FieldView.WriteCardFile(_card, index + 1, _location, SaveData)) == Error.Ok;
                        // After a successful write, the slot is re-read so the plate shows the new
                        // contents. A failure keeps the old entry.
                        _files[index] = ok ? FieldView.ReadCardFile(_card, index + 1) : _files[index];
                        _message = Text(ok ? 16 : 10);
                        _result = ok ? 1 : -1;
                        Sound?.Invoke(ok ? 8 : 7);
                        Enter(Stage.Saved);
                    }
                }
                break;

            case Stage.Saved:
                // Any button dismisses the result once its first frames have passed.
                if (pressed("ps_circle") || pressed("ps_cross") || pressed("ps_triangle") || pressed("ps_square")) _dismissed = true;
                // The first 16 frames always play, which is the span of the success flash in
                // DrawGlow. After that the menu closes as soon as a button has been pressed, or at
                // frame 150.
                if (_stageFrames <= 16) break;
                if (!_dismissed && _stageFrames < 150) break;
                // A successful load fades to black. A save, or any failed result, closes directly.
                if (!_saving && _result > 0) Enter(Stage.Fading);
                else { Visible = false; return _result; }
                break;

            case Stage.Fading:
                // Fade to black by eight a frame, closing after thirty frames.
                _shade.Color = new Color(0, 0, 0, Math.Min(1, _stageFrames * 8 / 255f));
                if (_stageFrames > 30) { Visible = false; return _result; }
                break;

            case Stage.Back when Settled():
                // Dropping the card plates makes Opening add and slide in fresh ones.
                _elements[1] = _elements[2] = null;
                Enter(Stage.Opening);
                break;

            case Stage.Leaving when Settled():
                // Only a menu opened with fadeOut fades on the way out. The result stays -1.
                if (_fadeOut) Enter(Stage.Fading);
                else
                {
                    Visible = false;
                    return _result;
                }
                break;
        }

        // Animation runs after the stage logic every frame, including frames where a guarded case
        // did not match, so waiting stages still see plates moving.
        Animate();
        QueueRedraw();
        return 0;
    }

    /// <summary>
    /// Used both for an empty slot and for a confirmed overwrite. Saving then writes on frame
    /// SaveFrames.
    /// </summary>
    private void BeginSaving()
    {
        _message = Text(14);
        _dismissed = false;
        Enter(Stage.Saving);
    }

    /// <summary>Moves the plates one frame along the stop table and steps their
    /// highlights.</summary>
    private void Animate()
    {
        // Outer is the highlight step from 0 to 8. A selected plate jumps to 8 and a deselected
        // one drops one step a frame.
        foreach (var e in _elements)
        {
            if (e is null) continue;
            // The highlight decay: a selected plate holds the bright step;
            // departures ease one step a frame.
            e.Outer = e.Selected ? 8 : Math.Max(0, e.Outer - 1);
            // When loading, a plate with no file offers nothing, so it rests dark.
            if (!_saving && e.File >= 0 && _files[e.File] is null) e.Outer = 0;
            // For example, Inner 1 ticks 2, 3 and so on up to 8, then stops because 8 & 7 is 0.
            // Inner 0 never starts.
            if ((e.Inner & 7) != 0) e.Inner++;      // a started inner gradient ticks one step a frame
            switch (e.Motion)
            {
                // A plate to the left of its target moves right 32 a frame and stops exactly on
                // the target.
                case Motion.AlongX when e.X < e.Target:
                    e.X = Math.Min(e.Target, e.X + 32);
                    if (e.X == e.Target) e.Motion = Motion.Still;
                    break;
                // A plate to the right of its target eases left along the stop table. For example,
                // 100 pixels away it moves to 80, then 56, and so on.
                case Motion.AlongX:
                    {
                        int i = 1;
                        while (i < Stops.Length && e.Target + Stops[i] < e.X) i++;
                        e.X = e.Target + Stops[i - 1];
                        // A plate travelling back widens so it still reaches the
                        // right edge.
                        e.Width = Math.Max(e.Width, FrameWidth - e.X);
                        if (e.X == e.Target) e.Motion = Motion.Still;
                        break;
                    }
                case Motion.Up:
                    {
                        int i = 1;
                        while (i < Stops.Length && e.Target + Stops[i] < e.Y) i++;
                        e.Y = e.Target + Stops[i - 1];
                        if (e.Y == e.Target) e.Motion = Motion.Still;
                        break;
                    }
                // This ignores Target and eases towards x 0 along the negated stops. For example,
                // -126 goes to -104, then -80, -56, -32, -16, -8, -4, -2, -1 and 0. It becomes
                // Still only at 0.
                case Motion.FromLeft when e.X < e.Target:
                    {
                        int i = 1;
                        while (i < Stops.Length && e.X < -Stops[i]) i++;
                        e.X = -Stops[i - 1];
                        if (e.X == 0) e.Motion = Motion.Still;
                        break;
                    }
                // A plate at or right of its target moves left 32 a frame to it.
                case Motion.FromLeft:
                    e.X = Math.Max(e.Target, e.X - 32);
                    if (e.X == e.Target) e.Motion = Motion.Still;
                    break;
            }
        }
    }

    /// <summary>Pins the item's drawing to a side of the panel.</summary>
    private void Side(CanvasItem item, int side)
    {
        // Sets the item's drawing transform to the scale and offset FieldView.Pin returns for this
        // size and side. Later draw calls use panel coordinates until the transform is reset.
        var (scale, position) = FieldView.Pin(Size, side);
        item.DrawSetTransform(position, 0, scale);
    }

    /// <summary>A plate's bar colour, as 001's card presenter blends it.</summary>
    private static Color BarColour(int outer, int inner) => Solderen.Games.Vagrant.Field.MemoryCardPresenter.BarColour(outer, inner).ToGodot();

    /// <summary>
    /// Draws each newline-separated row at font size 12, in white unless a colour is given.
    /// </summary>
    private void Print(string text, float x, float y, Color? colour = null)
    {
        if (_font is null || text.Length == 0) return;
        int line = 0;
        // DrawString anchors at the baseline: rows land twelve, then thirteen more,
        // below the top.
        foreach (string row in text.Split('\n'))
            DrawString(_font, new Vector2(x, y + 12 + 13 * line++), row, 0, -1, 12,
                colour ?? Colors.White);
    }

    /// <summary>A zero-padded digit row: six-pixel cells, five pixels apart.</summary>
    private void Digits(int value, int places, float x, float y)
    {
        // Draws the digits from the highest place down. Each glyph is cut from x digit × 6 in the
        // digit texture. For example, value 7 in 2 places draws 0 then 7. Value 123 in 2 places
        // keeps only 2 and 3.
        for (int weight = (int)Math.Pow(10, places - 1); weight > 0; weight /= 10)
        {
            FieldView.Sprite(this, _digits, new Rect2(value / weight % 10 * 6, 0, 6, 10), new Vector2(x, y));
            x += 5;
        }
    }

    /// <summary>
    /// Draws in this order: backdrop, plates with their contents, footer, mode label, cursor and
    /// message. The glow layer is asked to redraw on every draw.
    /// </summary>
    public override void _Draw()
    {
        if (!Visible) return;
        _glow.QueueRedraw();
        // The backdrop exists only without a field view. The area is first filled black, then the
        // 192 × 240 region from x 64 of the texture is drawn.
        if (_backdrop is not null)
        {
            var (scale, position) = FieldView.Pin(Size, 1);
            DrawRect(new Rect2(Vector2.Zero, Size), Colors.Black);
            DrawSetTransform(position, 0, scale);
            DrawTextureRectRegion(_backdrop, new Rect2(64, 0, 192, 240), new Rect2(0, 0, 192, 240));
        }

        for (int i = 0; i < _elements.Length; i++)
        {
            var e = _elements[i];
            // Off plates are skipped, as are absent ones.
            if (e is null || e.Motion == Motion.Off) continue;
            // A file plate is drawn only while its row is on the panel.
            if (e.File >= 0 && (e.Y < 72 || e.Y > 152)) continue;

            // File plates are pinned to side 1, the answer plates to side 0, and the title and
            // card plates to side 2.
            Side(this, e.File >= 0 ? 1 : i is 3 or 4 ? 0 : 2);
            // The shadow two pixels down and right, then the plate.
            FieldView.Band(this, new Vector2(e.X + 2, e.Y + 2), new Vector2(e.X + 2 + e.Width, e.Y + 2 + e.Height),
                new Color(0, 0, 0, .5f), new Color(0, 0, 0, .5f), Vector2.One, false);
            // The bar's two colours come from complementary highlight steps. A selected plate
            // (Outer 8) blends step 0 into step 8, and a resting plate (Outer 0) blends the other
            // way.
            FieldView.Band(this, new Vector2(e.X, e.Y), new Vector2(e.X + e.Width, e.Y + e.Height),
                MemoryCardPresenter.BarColour(8 - e.Outer, e.Inner).ToGodot(), MemoryCardPresenter.BarColour(e.Outer, e.Inner).ToGodot(), Vector2.One, false);
            Print(e.Text, e.X + 6, e.Y);
            if (e.File >= 0) DrawFile(e);
        }

        // The footer uses 320-wide coordinates stretched across the full width horizontally, with
        // the vertical placement and scale of side 1.
        var (frameScale, framePosition) = FieldView.Pin(Size, 1);
        DrawSetTransform(new Vector2(0, framePosition.Y),
            0, new Vector2(Size.X / 320f, frameScale.Y));
        // A fading shadow above the footer.
        for (int step = 1; step < 4; step++)
            DrawRect(new Rect2(0, 187 - step, 320, 1),
                new Color(0, 0, 0, 1 - step * .25f));
        // The black footer covers the panel from y 187 down.
        DrawRect(new Rect2(0, 187, 320, 60), Colors.Black);

        // The mode label over the footer.
        Side(this, 0);
        FieldView.Sprite(this, _labels, new Rect2(64, 145, 33, 7), new Vector2(10, 181));

        if (CursorAt() is { } cursor)
        {
            // The cursor pulse repeats every 16 frames. Cycle 0 gives brightness 1, cycle 1 gives
            // 1.4375, cycle 2 gives 1.875, and it then falls 8/128 a frame, so cycle 3 is 1.8125
            // and cycle 15 is 1.0625.
            int cycle = _frames & 15;
            int phase = cycle switch { 0 => 0, 1 => 56, 2 => 112, _ => 128 - 8 * cycle };
            float brightness = 1 + phase / 128f;
            Side(this, _stage == Stage.Overwrite ? 0 : _stage == Stage.Slots ? 2 : 1);
            FieldView.Sprite(this, _cursor, new Rect2(32, 48, 16, 16), cursor,
                Vector2.One, new Color(brightness, brightness, brightness));
        }

        Side(this, 0);
        // The message line.
        Print(_message, 16, 192);

        // The transform is reset so later drawing on this canvas item starts untransformed.
        DrawSetTransform(Vector2.Zero, 0);
    }

    /// <summary>The additive glow on the selected file plate: a sweep while saving or
    /// loading and a fading flash once it has succeeded.</summary>
    private void DrawGlow()
    {
        // Draws on the glow layer, so its bands add light over the selected file plate.
        if (!Visible) return;
        int target = _page + _slot;
        // Outside the file stages the file plates may be absent. The selected row must also lie in
        // the visible range.
        if (target > 4 || _elements[5 + target] is null) return;
        float y = _elements[5 + target].Y;
        if (y is < 72 or > 152) return;

        Side(_glow, 1);
        if (_stage == Stage.Saving)
        {
            // The sweep runs from 64 across the plate over the stage's frames.
            float burn = 64 + 272f * _stageFrames / (_saving ? SaveFrames : LoadFrames);
            // Saving and loading sweep in different hues.
            Color hue = _saving ? Color.Color8(255, 0, 127) : Color.Color8(224, 255, 0);
            FieldView.Band(_glow, new Vector2(Math.Max(64, burn - 48), y),
                new Vector2(burn, y + 32), Colors.Black, hue, Vector2.One, false);
            FieldView.Band(_glow, new Vector2(burn, y), new Vector2(burn + 16, y + 32),
                hue, Colors.Black, Vector2.One, false);
        }
        else if (_stage == Stage.Saved && _stageFrames <= 16 && _result > 0)
        {
            // The flash rises over two frames, then fades eight a frame.
            int tone = _stageFrames switch { 1 => 56, 2 => 112, _ => Math.Max(0, 128 - 8 * _stageFrames) };
            // A save flash mixes the tone into red with half as much blue. A load flash uses full
            // green with seven eighths of the tone in red.
            Color bright = _saving ? Color.Color8((byte)tone, 0, (byte)(tone / 2)) : Color.Color8((byte)(tone - tone / 8), (byte)tone, 0);
            // An 8-pixel band above the plate ramps up into the flash, which then covers the plate
            // itself at full strength.
            FieldView.Band(_glow, new Vector2(64, y - 8), new Vector2(320, y), Colors.Black, bright, Vector2.One, true);
            FieldView.Band(_glow, new Vector2(64, y), new Vector2(320, y + 32), bright, bright, Vector2.One, true);
            // A fringe below the plate, fading towards the footer.
            if (y + 32 < 184)
                FieldView.Band(_glow, new Vector2(64, y + 32), new Vector2(320, Math.Min(184, y + 40)),
                    bright, bright.Lerp(Colors.Black, Math.Min(8, 184 - y - 32) / 8f),
                    Vector2.One, true);
        }

        // Resets the glow layer's transform after its pinned drawing.
        _glow.DrawSetTransform(Vector2.Zero, 0);
    }

    /// <summary>Where the cursor sits for the current stage, if anywhere.</summary>
    private Vector2? CursorAt() => _stage switch
    {
        Stage.Slots => new Vector2(180, (_slot + 2) * 16 + 10),
        Stage.Files => new Vector2(24, _slot * 40 + 62),
        Stage.Overwrite when Settled() => new Vector2(0, _confirm * 16 + 10),
        _ => null,
    };

    /// <summary>One save plate's contents: picture, number, place, map share, save
    /// and clear counts, play time and the two gauges.</summary>
    private void DrawFile(Element e)
    {
        // Draws from the plate's current position. A null file draws the empty-slot picture, the
        // number and the empty text.
        var file = _files[e.File];
        float x = e.X, y = e.Y;
        // The picture index is location minus 1. An empty slot gives -1 when saving and -5 when
        // loading, and any index of 48 or more gives -3. A missing location reads as 0, which also
        // gives -1.
        int pic = file is null ? _saving ? -1 : -5 : file.GetValueOrDefault("location", 0).AsInt32() - 1;
        if (pic >= 48) pic = -3;
        // Negative indices take column 0, row ~pic: -1 gives y 0, -3 gives y 64 and -5 gives y
        // 128. Otherwise bit 3 and bits 4 to 5 pick the column and bits 0 to 2 the row. For
        // example, 13 maps to x 128, y 160.
        var cell = pic < 0 ? new Vector2(0, ~pic * 32)
            : new Vector2(64 * (1 + (pic >> 3 & 1) + 2 * (pic >> 4 & 3)), (pic & 7) * 32);
        // The picture dims with the highlight: Outer 8 draws at full brightness and Outer 0 at one
        // half.
        float brightness = (128 - (8 - e.Outer) * 8) / 128f;
        FieldView.Sprite(this, _pictures, new Rect2(cell, new Vector2(64, 32)), new Vector2(x - 64, y),
            Vector2.One, new Color(brightness, brightness, brightness));
        // A label, then the file's 1-based number in two digits, drawn to the left of the plate.
        FieldView.Sprite(this, _digits, new Rect2(242, 0, 13, 8), new Vector2(x - 22, y));
        Digits(e.File + 1, 2, x - 9, y);
        if (file is null)
        {
            // Saving and loading show different empty-slot texts, and the loading one is drawn in
            // the dim tone.
            Print(Text(_saving ? 20 : 19), x + 6, y + 10, _saving ? null : Dim);
            return;
        }

        // Place names are looked up at string index 41 plus the location.
        Print(Text(file.GetValueOrDefault("location", 0).AsInt32() + 41), x + 6, y + 4);
        float row = 4;
        FieldView.Sprite(this, _words, new Rect2(224, 120, 17, 8), new Vector2(172, y + row));
        FieldView.Sprite(this, _digits, new Rect2(248, 8, 3, 8), new Vector2(189, y + row));
        int percent = file.GetValueOrDefault("map_percent", 0).AsInt32();
        // A map share of 100 takes three digits, so the percent sign after it shifts 5 pixels
        // right.
        Digits(percent, percent == 100 ? 3 : 2, 192, y + row);
        FieldView.Sprite(this, _labels, new Rect2(170, 76, 10, 10), new Vector2(percent == 100 ? 207 : 202, y + row - 1));
        FieldView.Sprite(this, _words, new Rect2(128, 56, 22, 8), new Vector2(217, y + row));
        FieldView.Sprite(this, _digits, new Rect2(248, 8, 3, 8), new Vector2(239, y + row));
        Digits(file.GetValueOrDefault("save_count", 0).AsInt32(), 4, 242, y + row);
        FieldView.Sprite(this, _words, new Rect2(224, 112, 26, 8), new Vector2(267, y + row));
        FieldView.Sprite(this, _digits, new Rect2(248, 8, 3, 8), new Vector2(293, y + row));
        Digits(file.GetValueOrDefault("clear_count", 0).AsInt32(), 2, 296, y + row);
        row += 13;
        // Play time counts frames at 60 a second. For example, 720000 frames is 12000 seconds,
        // shown as 3:20:00. Hours are capped at 100, and 100 is drawn in three digits starting
        // further left.
        long seconds = file.GetValueOrDefault("frames", 0).AsInt64() / 60;
        int hours = (int)Math.Min(100, seconds / 3600);
        FieldView.Sprite(this, _words, new Rect2(104, 56, 19, 8), new Vector2(240, y + row));
        Digits(hours, hours == 100 ? 3 : 2, hours == 100 ? 263 : 268, y + row);
        FieldView.Sprite(this, _digits, new Rect2(248, 8, 3, 8), new Vector2(279, y + row));
        Digits((int)(seconds / 60 % 60), 2, 282, y + row);
        FieldView.Sprite(this, _digits, new Rect2(248, 8, 3, 8), new Vector2(293, y + row));
        Digits((int)(seconds % 60), 2, 296, y + row);

        // Both gauges sit on the second row, beside the play time.
        float barY = y + row;
        Gauge(88, barY, 0, file.GetValueOrDefault("hp", 0).AsInt32(), file.GetValueOrDefault("max_hp", 0).AsInt32());
        Gauge(158, barY, 1, file.GetValueOrDefault("mp", 0).AsInt32(), file.GetValueOrDefault("max_mp", 0).AsInt32());
    }

    /// <summary>A stat gauge: the bar filled in sixty-fourths, the stat's label and
    /// the value over its maximum.</summary>
    private void Gauge(float x, float y, int stat, int value, int maximum)
    {
        // The fill is rounded up to 64ths, so any nonzero value shows at least one pixel. For
        // example, 1 of 100 fills 1 and 50 of 100 fills 32. A maximum of 0 leaves the bar empty.
        int fill = maximum > 0 ? (value * 64 + maximum - 1) / maximum : 0;
        // The gauge's tones: HP cyan, MP pink.
        Color dark = stat == 0 ? Color.Color8(45, 224, 207) : Color.Color8(220, 120, 159);
        // The bar's bright end moves towards a pale yellow as the fill rises.
        Color bright = dark.Lerp(Color.Color8(255, 240, 158), fill / 64f);
        DrawRect(new Rect2(x, y + 8, 66, 5), Color.Color8(0, 40, 64));
        if (fill > 0)
            FieldView.Band(this, new Vector2(x + 1, y + 9), new Vector2(x + 1 + fill, y + 12), bright, dark, Vector2.One, false);
        FieldView.Sprite(this, _labels, stat == 0 ? new Rect2(144, 0, 16, 9) : new Rect2(160, 0, 18, 9),
            new Vector2(x, y));
        // The text is laid out so its right end lands near the gauge's right edge. For example,
        // value 45 over 120 starts at x + 29: the large digits sit 6 apart, then the slash at x +
        // 42, then the small digits at x + 47, 52 and 57.
        int left = value.ToString().Length, right = maximum.ToString().Length;
        float at = x + 1 - left * 6 + 55 - right * 5;
        foreach (char c in value.ToString())
        {
            // Large value digits are cut from the digit strip starting at x 64, 8 pixels per
            // digit.
            FieldView.Sprite(this, _digits, new Rect2((c - '0') * 8 + 64, 0, 7, 12), new Vector2(at, y - 1));
            at += 6;
        }
        FieldView.Sprite(this, _digits, new Rect2(32, 9, 5, 7), new Vector2(at + 1, y));
        at += 6;
        foreach (char c in maximum.ToString())
        {
            FieldView.Sprite(this, _digits, new Rect2((c - '0') * 6, 0, 6, 10), new Vector2(at, y));
            at += 5;
        }
    }

    /// <summary>
    /// One plate's position, motion and highlight state, read by Animate and the drawing methods.
    /// </summary>
    private sealed class Element
    {
        public int X;
        public int Y;
        public int Width;
        public int Target;
        public int Inner;
        public int Outer;
        public bool Selected;
        /// <summary>
        /// New plates start Still and so count as settled until a motion is given.
        /// </summary>
        public Motion Motion = Motion.Still;
        public int Height = 12;
        /// <summary>
        /// The index into _files for file plates, or -1 for every other plate.
        /// </summary>
        public int File = -1;
        public string Text = "";
    }

    /// <summary>
    /// How Animate moves a plate. Off plates are neither drawn nor counted as moving.
    /// </summary>
    private enum Motion
    {
        Off,
        Still,
        AlongX,
        Up,
        FromLeft,
    }

    /// <summary>
    /// The menu's stages, as Step switches over them. Showing reports the current one by name.
    /// </summary>
    private enum Stage
    {
        Opening,
        Slots,
        Checking,
        Files,
        NoData,
        Back,
        Overwrite,
        Saving,
        Saved,
        Leaving,
        Fading,
    }
}
