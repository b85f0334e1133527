namespace CalnoDex.Controls;

using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// In-game key binding editor: one row per action with a button per keyboard
/// slot and per controller slot. Selecting a button captures the next key or
/// joypad input for that action (escape cancels); bindings replace the slot
/// immediately through InputBindings.
/// </summary>
public partial class ControlsSettings : VBoxContainer
{
    private readonly List<(string Action, InputDevice Device, int Slot, Button Button)> _cells = new();
    private InputBindings _bindings = null!;
    private (string Action, InputDevice Device, int Slot, Button Button)? _waiting;

    // While it captures a key the dialog that hosts the menu must not close on
    // escape
    private bool _dialogClosedOnEscape;

    /// <summary>
    /// InputBindings node behind the editor.
    /// </summary>
    [Export]
    public NodePath BindingsPath { get; set; } = new("/root/InputBindings");

    /// <summary>
    /// Actions that get a row.
    /// </summary>
    [Export]
    public string[] Actions { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Display names, one per action in the same order.
    /// </summary>
    [Export]
    public string[] Labels { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Keyboard slots per row.
    /// </summary>
    [Export]
    public int KeyboardSlots { get; set; } = 2;

    /// <summary>
    /// Controller slots per row.
    /// </summary>
    [Export]
    public int ControllerSlots { get; set; } = 2;

    /// <summary>
    /// True while a button waits for input: the hosting screen must not react
    /// to buttons it shares with the captured input.
    /// </summary>
    public bool Waiting => _waiting != null;

    public override void _Ready()
    {
        _bindings = GetNode<InputBindings>(BindingsPath);
        AddThemeConstantOverride("separation", 8);

        var grid = new GridContainer
        {
            Name = "Bindings",
            Columns = 1 + KeyboardSlots + ControllerSlots,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };

        grid.AddThemeConstantOverride("h_separation", 8);
        grid.AddThemeConstantOverride("v_separation", 4);
        AddChild(grid);

        grid.AddChild(new Label { Text = "Action" });
        for (var slot = 0; slot < KeyboardSlots; slot += 1)
        {
            grid.AddChild(new Label { Text = slot == 0 ? "Keyboard" : "" });
        }

        for (var slot = 0; slot < ControllerSlots; slot += 1)
        {
            grid.AddChild(new Label { Text = slot == 0 ? "Controller" : "" });
        }

        for (var row = 0; row < Actions.Length; row += 1)
        {
            var action = Actions[row];
            grid.AddChild(new Label { Text = row < Labels.Length ? Labels[row] : action });
            foreach (var (device, slots) in new[] { (InputDevice.Keyboard, KeyboardSlots), (InputDevice.Controller, ControllerSlots) })
            {
                for (var slot = 0; slot < slots; slot += 1)
                {
                    var button = new Button
                    {
                        Name = $"{action}_{device}_{slot}",
                        SizeFlagsHorizontal = SizeFlags.ExpandFill,
                        ClipText = true,
                        CustomMinimumSize = new Vector2(120, 0)
                    };

                    var cell = (action, device, slot, button);
                    // Each button captures its own cell tuple, so a press waits on that action,
                    // device and slot.
                    button.Pressed += () => Wait(cell);
                    button.GuiInput += input =>
                    {
                        // Without this, Backspace or Delete pressed during a capture could also
                        // clear the binding.
                        if (_waiting != null)
                        {
                            // while a cell waits, the capture goes through _Input
                            return;
                        }

                        // a right click, Delete or Backspace while idle clears
                        // the binding
                        var reset = input is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Right }
                            || input is InputEventKey { Pressed: true, Echo: false } resetKey
                            && (resetKey.PhysicalKeycode == Key.Backspace || resetKey.PhysicalKeycode == Key.Delete);
                        if (!reset)
                        {
                            return;
                        }

                        _bindings.Clear(cell.action, cell.device, cell.slot);
                        // Stops the clearing click or key from reaching other controls, such as a
                        // Backspace that would otherwise go back in the hosting menu.
                        button.AcceptEvent();
                    };

                    _cells.Add(cell);
                    grid.AddChild(button);
                }
            }
        }

        var resetButton = new Button
        {
            Name = "Reset",
            Text = "Reset controls to defaults",
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin
        };

        resetButton.Pressed += () =>
        {
            // Ends any capture first, so the waiting cell is refreshed with the default text and
            // is not bound afterwards.
            Stop();
            _bindings.Reset(Actions);
        };

        AddChild(resetButton);
        AddChild(new Label
        {
            Text = "Choose a binding, then press the new key or button. Escape or a click elsewhere cancels; Delete, Backspace or a right click clears a binding.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        });

        // Texts follow every change made through InputBindings, including changes made outside
        // this panel.
        _bindings.Changed += Refresh;
        Refresh();
    }

    public override void _ExitTree()
    {
        // The bindings node can already be freed during shutdown, and unsubscribing from a freed
        // object would fail.
        if (GodotObject.IsInstanceValid(_bindings))
        {
            _bindings.Changed -= Refresh;
        }
    }

    /// <summary>
    /// Rebuilds the button texts from the current bindings (leaves the cells
    /// that wait for input alone).
    /// </summary>
    public void Refresh()
    {
        foreach (var (action, device, slot, button) in _cells)
        {
            // Keeps the prompt text on the cell that is waiting.
            if (_waiting is { } waiting && waiting.Button == button)
            {
                continue;
            }

            var events = _bindings.Bindings(action, device);
            // Slots past the bound events show a dash, so a slot can be empty between filled ones.
            button.Text = slot < events.Count ? InputBindings.Describe(events[slot]) : "—";
        }
    }

    private void Wait((string, InputDevice, int, Button) cell)
    {
        // Restores the dialog setting and text of any earlier capture before starting this one, so
        // the saved escape setting is always the host's own.
        Stop();
        _waiting = cell;
        if (GetWindow() is AcceptDialog dialog)
        {
            _dialogClosedOnEscape = dialog.DialogCloseOnEscape;
            dialog.DialogCloseOnEscape = false;
        }

        cell.Item4.Text = cell.Item2 == InputDevice.Keyboard ? "Press a key…" : "Press a button…";
    }

    private void Stop()
    {
        // Only a capture in progress has changed the dialog, so an idle Stop leaves its setting
        // alone.
        if (_waiting != null && GetWindow() is AcceptDialog dialog)
        {
            dialog.DialogCloseOnEscape = _dialogClosedOnEscape;
        }

        _waiting = null;
        Refresh();
    }

    // Captured input is handled before UI and gameplay: escape or a left click
    // cancel, key, mouse and joypad events are swallowed while waiting, and the
    // first one that fits the cell's device is bound (a stick has to cross 0.6).
    public override void _Input(InputEvent input)
    {
        if (_waiting is not { } waiting)
        {
            return;
        }

        if (input is InputEventKey { Pressed: true, Echo: false } cancel && cancel.PhysicalKeycode == Key.Escape)
        {
            // Escape is consumed so that the hosting dialog or menu does not also close or go
            // back.
            GetViewport().SetInputAsHandled();
            Stop();
            return;
        }

        if (input is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
        {
            // The click is left unhandled, so it still reaches whatever was clicked.
            Stop();
            return;
        }

        var matching = input switch
        {
            InputEventKey { Pressed: true, Echo: false } => waiting.Device == InputDevice.Keyboard,
            InputEventMouseButton { Pressed: true } button => waiting.Device == InputDevice.Keyboard
                && button.ButtonIndex != MouseButton.Left
                && button.ButtonIndex != MouseButton.WheelUp && button.ButtonIndex != MouseButton.WheelDown,
            InputEventJoypadButton { Pressed: true } => waiting.Device == InputDevice.Controller,
            InputEventJoypadMotion motion => waiting.Device == InputDevice.Controller && MathF.Abs(motion.AxisValue) >= 0.6f,
            _ => false
        };

        if (input is InputEventKey or InputEventMouseButton or InputEventJoypadButton or InputEventJoypadMotion)
        {
            // Swallowed even when the device does not match, so a controller press while a
            // keyboard slot waits does not act on the menu.
            GetViewport().SetInputAsHandled();
        }

        if (!matching)
        {
            return;
        }

        // Stop comes before Bind, so the Changed refresh that Bind triggers also updates the cell
        // that was waiting.
        Stop();
        _bindings.Bind(waiting.Action, waiting.Slot, input, Actions);
        waiting.Button.GrabFocus();
        Refresh();
    }
}
