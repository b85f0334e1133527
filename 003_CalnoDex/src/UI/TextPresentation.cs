/*
 * Keeps a stack of TextWindow entries in which only the top frame is visible. Blocking windows get
 * a full-rect overlay that stops the mouse and carries a scrim. Dismissal, whether explicit, from
 * ui_cancel, or because the text's observer has left its origin, restores focus to what was
 * focused before that window or to the first focusable control of the new top. Windows maps ids to
 * frames and is rebuilt from the stack by ResizeFrames, which also sets Modal to the overlay of
 * the last blocking window.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace CalnoDex.UI;

/// <summary>Stacks text windows and transfers focus through success, cancellation and nested dialogue.</summary>
public partial class TextPresentation : Control
{
    public const int PresentationLayer = 20;
    /// <summary>
    /// Id to frame lookup; it also holds emptied, retained frames that are no longer on the stack.
    /// </summary>
    public readonly Dictionary<string, Control> Windows = new();
    protected readonly List<TextWindow> Presentations = new();
    public Color ScrimColor = new(0f, 0f, 0f, .64f);
    public Control Modal;
    public int PresentationCount => Presentations.Count;
    public TextOrigin? TextSource;
    [Signal]
    public delegate void TextSourceLeftEventHandler();

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public void Present(TextWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (Presentations.Contains(window)) throw new InvalidOperationException("A live text window already belongs to this presentation stack.");
        Control frame = window.Frame;
        // Captured before the new frame takes focus, so DismissText can hand focus back.
        window.PreviousFocus = GetViewport().GuiGetFocusOwner();
        // A window's own source wins; the stack-wide TextSource is only the fallback.
        window.Source ??= TextSource;
        frame.ZIndex = PresentationLayer;
        if (window.Blocking)
        {
            var overlay = new Control { ZIndex = PresentationLayer, Name = "ModalOverlay", MouseFilter = MouseFilterEnum.Stop };
            overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            AddChild(overlay);
            var scrim = new ColorRect { Color = ScrimColor };
            scrim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            overlay.AddChild(scrim);
            window.Overlay = overlay;
        }
        Presentations.Add(window);
        ResizeFrames(false);
        // Deferred, so focus moves after this call returns rather than during the stack update.
        Callable.From(() => FocusFirst(frame)).CallDeferred();
    }

    public virtual void ClearWindows(bool preserveText = false)
    {
        // With preserveText the stack survives, and children that are frames or overlays of
        // stacked windows are skipped; every other child is freed.
        if (!preserveText) Presentations.Clear();
        foreach (Node child in GetChildren())
        {
            bool persisted = false;
            if (preserveText)
                foreach (TextWindow window in Presentations)
                    if (window.Frame == child || window.Overlay == child) { persisted = true; break; }
            if (persisted) continue;
            RemoveChild(child);
            child.QueueFree();
        }
        Windows.Clear();
        Modal = null;
        ResizeFrames(false);
    }

    public void DismissText(int index = -1)
    {
        if (Presentations.Count == 0) return;
        if (index < 0) index = Presentations.Count - 1;
        bool wasTop = index == Presentations.Count - 1;
        TextWindow dismissed = Presentations[index];
        Presentations.RemoveAt(index);
        Control frame = dismissed.Frame;
        frame.Visible = false;
        // The id mapping is dropped only if it still points at this frame, since another window
        // may have claimed the same id.
        if (Windows.GetValueOrDefault(dismissed.Id) == frame) Windows.Remove(dismissed.Id);
        if (dismissed.Overlay != null) { dismissed.Overlay.Visible = false; dismissed.Overlay.QueueFree(); dismissed.Overlay = null; }
        bool retain = dismissed.RetainEmpty;
        // Retention is cancelled when a remaining stacked window shares the id, so that window
        // keeps the mapping and this frame is freed.
        if (retain) foreach (TextWindow stacked in Presentations) if (stacked.Id == dismissed.Id) { retain = false; break; }
        if (retain)
        {
            if (dismissed.Label != null) dismissed.Label.Text = "";
            dismissed.Source = null;
            if (GodotObject.IsInstanceValid(dismissed.Payload)) { dismissed.Payload.GetParent().RemoveChild(dismissed.Payload); dismissed.Payload.QueueFree(); dismissed.Payload = null; }
            // The retained frame stays a hidden child, registered under its id for reuse.
            Windows[dismissed.Id] = frame;
        }
        else
        {
            RemoveChild(frame);
            frame.QueueFree();
        }
        ResizeFrames(false);
        if (wasTop)
        {
            Control previous = dismissed.PreviousFocus;
            // Saved focus is restored only if it is still valid, visible, and either the stack is
            // empty or it lies inside the new top frame; otherwise the new top gets deferred
            // first-control focus.
            if (GodotObject.IsInstanceValid(previous) && previous.IsVisibleInTree() && (Presentations.Count == 0 || Presentations[^1].Frame.IsAncestorOf(previous))) previous.GrabFocus();
            else if (Presentations.Count > 0)
            {
                Control top = Presentations[^1].Frame;
                Callable.From(() => FocusFirst(top)).CallDeferred();
            }
        }
    }

    public override void _Process(double delta)
    {
        // Walks backwards because DismissText removes the entry at i.
        for (int i = Presentations.Count - 1; i >= 0; i--)
        {
            TextWindow window = Presentations[i];
            if (window.Source is not TextOrigin source) continue;
            // A source counts as left when the observer is freed or out of the tree, the space is
            // freed, the observer is no longer a direct child of that space, or it is at least
            // Reach from Point.
            bool left = !GodotObject.IsInstanceValid(source.Observer) || !source.Observer.IsInsideTree() || !GodotObject.IsInstanceValid(source.Space) || source.Observer.GetParent() != source.Space || source.Observer.Position.DistanceTo(source.Point) >= source.Reach;
            if (!left) continue;
            // Read first, because DismissText clears Overlay.
            bool modal = window.Overlay != null;
            DismissText(i);
            if (modal) EmitSignal(SignalName.TextSourceLeft);
            // Signal handlers may shrink the stack further; if they empty it, i becomes 0 and the
            // loop ends.
            i = Math.Min(i, Presentations.Count);
        }
    }

    protected virtual void ResizeFrames(bool prepareDismissal = true)
    {
        Modal = null;
        for (int i = 0; i < Presentations.Count; i++)
        {
            TextWindow window = Presentations[i];
            Windows[window.Id] = window.Frame;
            // Only the last stacked window is shown; Modal ends as the last overlay found, visible
            // only if its window is on top.
            bool visible = i == Presentations.Count - 1;
            window.Frame.Visible = visible;
            if (window.Overlay != null) { Modal = window.Overlay; Modal.Visible = visible; }
        }
        // Moving the top frame to the last child makes it draw above overlays that share its
        // ZIndex.
        if (Presentations.Count > 0) MoveChild(Presentations[^1].Frame, GetChildCount() - 1);
    }

    public void FocusFirst(string id)
    {
        if (Windows.TryGetValue(id, out Control owner)) FocusFirst(owner);
    }

    /// <summary>
    /// Depth-first search for the first enabled visible button or LineEdit beneath owner, stopping
    /// once focus lands inside owner.
    /// </summary>
    public void FocusFirst(Node owner)
    {
        if (!IsInsideTree() || !GodotObject.IsInstanceValid(owner) || !owner.IsInsideTree()) return;
        foreach (Node child in owner.GetChildren())
        {
            if (child is BaseButton { Disabled: false } button && button.IsVisibleInTree()) { button.GrabFocus(); return; }
            if (child is LineEdit line && line.IsVisibleInTree()) { line.GrabFocus(); return; }
            FocusFirst(child);
            // Rechecked after recursion, since grabbing focus can run handlers that remove nodes.
            if (!IsInsideTree() || !GodotObject.IsInstanceValid(owner) || !owner.IsInsideTree()) return;
            Control focused = GetViewport().GuiGetFocusOwner();
            if (focused != null && owner.IsAncestorOf(focused)) return; // Descend no further once focus has been obtained.
        }
    }

    public override void _Input(InputEvent ev)
    {
        if (Presentations.Count == 0 || !ev.IsActionPressed("ui_cancel")) return;
        TextWindow window = Presentations[^1];
        // The Cancel callback may alter the stack, so the index is looked up again and the
        // dismissal is skipped if the window is already gone.
        window.Cancel?.Invoke();
        int index = Presentations.IndexOf(window);
        if (index >= 0) DismissText(index);
        // Marks ui_cancel as handled so it does not reach other nodes.
        GetViewport().SetInputAsHandled();
    }
}
