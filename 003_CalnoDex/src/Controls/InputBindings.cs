using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalnoDex.Controls;

/// <summary>
///     Rebindable input actions for keyboard and controller, saved to the preferences
///     file and reset to their built-in bindings on request.
/// </summary>
[ScriptPath("res://addons/calnodex/runtime/controls/InputBindings.cs")]
public partial class InputBindings : Node
{
    /// <summary>
    ///     Where bindings are kept.
    /// </summary>
    public string Preferences { get; set; } = "user://settings.cfg";

    private const string Section = "input";

    private static readonly string[] ButtonNames =
    [
        "A / Cross", "B / Circle", "X / Square", "Y / Triangle",
        "Back / Select", "Guide / PS", "Start", "Left stick press",
        "Right stick press", "LB / L1", "RB / R1", "D-pad up",
        "D-pad down", "D-pad left", "D-pad right", "Share / Mic"
    ];

    private static readonly string[] AxisNames =
        ["Left stick", "Left stick", "Right stick", "Right stick", "LT / L2", "RT / R2"];

    private readonly Dictionary<string, List<string>> _defaults = new(StringComparer.Ordinal);

    /// <summary>
    ///     Raised whenever an action's bindings are replaced.
    /// </summary>
    public event Action Changed;

    /// <summary>
    ///     Remembers the actions' built-in bindings for resetting, then loads any the
    ///     player has saved.
    /// </summary>
    public override void _Ready()
    {
        // Captures the project bindings before any saved ones are applied, since reset and save
        // both compare against these lists.
        foreach (StringName action in InputMap.GetActions())
        {
            List<string> defaults = [];
            foreach (InputEvent input in InputMap.ActionGetEvents(action))
            {
                string code = Encode(input);
                if (code != null) defaults.Add(code);
            }

            _defaults[action] = defaults;
        }

        using ConfigFile file = new();
        // A missing or unreadable file, or one without the input section, leaves the built-in
        // bindings untouched.
        if (file.Load(Preferences) != Error.Ok || !file.HasSection(Section)) return;
        foreach (string action in file.GetSectionKeys(Section))
            if (InputMap.HasAction(action))
            {
                // Saved actions no longer in the input map are skipped. An entry that does not
                // decode is dropped by Apply.
                Apply(action, file.GetValue(Section, action).AsStringArray());
            }
    }

    /// <summary>
    ///     An action's bindings for a device, in the order added.
    /// </summary>
    public List<InputEvent> Bindings(string action, InputDevice device)
    {
        List<InputEvent> found = [];
        if (!InputMap.HasAction(action)) return found;
        foreach (InputEvent input in InputMap.ActionGetEvents(action))
            if (DeviceOf(input) == device)
                found.Add(input);
        return found;
    }

    /// <summary>
    ///     Rebinds an action's <paramref name="slot" />-th binding for a device, keeping
    ///     that device's other bindings; when the device has no such slot the binding is
    ///     added. Takes the binding off every other action of the group it was bound to,
    ///     so a pressed input means one thing. Input that belongs to no device is ignored.
    /// </summary>
    public void Bind(string action, int slot, InputEvent input, IEnumerable<string> group)
    {
        if (!InputMap.HasAction(action) || DeviceOf(input) is not { } device) return;
        string code = Encode(input);
        if (code == null) return;
        // Strips the code from the other actions of the group before this action is rebuilt, so
        // one input never triggers two actions of the group. Actions outside the group keep it.
        foreach (string other in group)
        {
            if (other == action || !InputMap.HasAction(other)) continue;
            List<string> codes = Codes(other);
            if (codes.Remove(code)) Apply(other, codes.ToArray());
        }

        List<string> bindings = Codes(action);
        // Drops the code from its old place first, so rebinding to an input the action already has
        // moves it rather than duplicating it, and the slot count below skips it.
        bindings.Remove(code);
        int taken = 0;
        for (int index = 0; index < bindings.Count; index++)
        {
            if (DeviceOf(Decode(bindings[index])) != device) continue;
            // Counts only this device's bindings, so slot 1 is the device's second binding
            // wherever it sits among the other device's entries. A slot past the device's count
            // falls through and the binding is appended.
            if (taken++ != slot) continue;
            bindings[index] = code;
            // Empties the code so the append below is skipped once the slot has been overwritten.
            code = "";
            break;
        }

        if (code.Length > 0) bindings.Add(code);
        Apply(action, bindings.ToArray());
        Save();
    }

    /// <summary>
    ///     Takes a device's binding out of an action's <paramref name="slot" />-th slot;
    ///     the action's other device keeps its bindings.
    /// </summary>
    public void Clear(string action, InputDevice device, int slot)
    {
        if (!InputMap.HasAction(action)) return;
        List<string> codes = Codes(action);
        int taken = 0;
        for (int index = 0; index < codes.Count; index++)
        {
            if (DeviceOf(Decode(codes[index])) != device) continue;
            if (taken++ != slot) continue;
            codes.RemoveAt(index);
            Apply(action, codes.ToArray());
            Save();
            return;
        }
    }

    /// <summary>
    ///     Puts the actions back to their built-in bindings.
    /// </summary>
    public void Reset(IEnumerable<string> actions)
    {
        foreach (string action in actions)
            if (_defaults.TryGetValue(action, out List<string> defaults) && InputMap.HasAction(action))
                Apply(action, defaults.ToArray());

        Save();
    }

    private List<string> Codes(string action)
    {
        List<string> codes = [];
        foreach (InputEvent input in InputMap.ActionGetEvents(action))
        {
            string code = Encode(input);
            if (code != null) codes.Add(code);
        }

        return codes;
    }

    private void Apply(string action, string[] codes)
    {
        InputMap.ActionEraseEvents(action);
        foreach (string code in codes)
        {
            InputEvent input = Decode(code);
            if (input != null) InputMap.ActionAddEvent(action, input);
        }

        // Raised once per action replaced, so a rebind that takes the input off another action
        // raises it more than once.
        Changed?.Invoke();
    }

    /// <summary>
    ///     Writes the actions whose bindings differ from the built-in ones into the
    ///     preferences file, replacing the section written before and keeping the others.
    /// </summary>
    private void Save()
    {
        using ConfigFile file = new();
        // A failed load leaves the file empty, so the save still goes through, writing only this
        // section.
        file.Load(Preferences);
        // Erases the whole input section before writing, so an action reset to its defaults loses
        // its saved entry rather than keeping a stale one.
        if (file.HasSection(Section)) file.EraseSection(Section);
        foreach ((string action, List<string> defaults) in _defaults)
        {
            if (!InputMap.HasAction(action)) continue;
            List<string> codes = Codes(action);
            // Compares as sets: a reordered copy of the defaults is not saved, but a list with the
            // same count and a repeated entry still counts as equal when every entry appears in
            // the defaults.
            if (codes.Count != defaults.Count || !codes.TrueForAll(defaults.Contains))
                file.SetValue(Section, action, codes.ToArray());
        }

        Error error = file.Save(Preferences);
        if (error != Error.Ok) GD.PushWarning("Could not save the control bindings: " + error);
    }

    /// <summary>
    ///     What a binding is bound to: a key or mouse button to the keyboard, a button or
    ///     a stick to a controller; anything else to nothing.
    /// </summary>
    public static InputDevice? DeviceOf(InputEvent input)
    {
        return input switch
        {
            InputEventKey or InputEventMouseButton => InputDevice.Keyboard,
            InputEventJoypadButton or InputEventJoypadMotion => InputDevice.Controller,
            _ => null
        };
    }

    /// <summary>
    ///     A binding as a short line for the file, its kind first. Keys keep their
    ///     physical keycode where they have one; joypad motion keeps the direction it was
    ///     bound in, and motion at rest is encoded as nothing.
    /// </summary>
    public static string Encode(InputEvent input)
    {
        switch (input)
        {
            case InputEventKey key:
            {
                // Prefers the physical keycode so a binding stays on the same key position across
                // layouts, and falls back to the logical keycode for events that carry none.
                Key code = key.PhysicalKeycode != Key.None ? key.PhysicalKeycode : key.Keycode;
                return $"key:{(int)code}";
            }
            case InputEventMouseButton button:
                return $"mouse:{(int)button.ButtonIndex}";
            case InputEventJoypadButton button:
                return $"button:{(int)button.ButtonIndex}";
            // Motion with zero value has no direction to store, so it encodes as null and is left
            // out of the bindings.
            case InputEventJoypadMotion motion when Math.Abs(motion.AxisValue) > 0f:
            {
                // Keeps only the sign: a stick pushed halfway right encodes as direction 1, the
                // same as fully right, e.g. "axis:0:1".
                int direction = Math.Sign(motion.AxisValue);
                return $"axis:{(int)motion.Axis}:{direction}";
            }
            default:
                return null;
        }
    }

    /// <summary>
    ///     A binding from its line in the file; an unreadable line is bound to nothing.
    /// </summary>
    public static InputEvent Decode(string code)
    {
        string[] parts = code.Split(':');
        // Guards against short or non-numeric lines, so a hand-edited file yields null rather than
        // throwing.
        if (parts.Length < 2 || !long.TryParse(parts[1], out long id)) return null;
        switch (parts[0])
        {
            case "key":
                // Keys always come back as physical keycodes, even those first bound by logical
                // keycode.
                return new InputEventKey { PhysicalKeycode = (Key)id };
            case "mouse":
                return new InputEventMouseButton { ButtonIndex = (MouseButton)id };

            // Controller bindings answer to every connected device.
            case "button":
                return new InputEventJoypadButton { ButtonIndex = (JoyButton)id, Device = -1 };
            // A direction of zero is rejected, matching Encode, which never writes motion at rest.
            case "axis" when parts.Length == 3 && int.TryParse(parts[2], out int direction) && direction != 0:
                return new InputEventJoypadMotion
                    { Axis = (JoyAxis)id, AxisValue = Math.Sign(direction), Device = -1 };
            default:
                return null;
        }
    }

    /// <summary>
    ///     A binding as words: a key by the name the current keyboard layout gives it, a
    ///     mouse button by its number, a pad button by its common names, sticks with a
    ///     word for the way they are pushed.
    /// </summary>
    public static string Describe(InputEvent input)
    {
        switch (input)
        {
            case InputEventKey key:
            {
                Key code = key.PhysicalKeycode != Key.None ? key.PhysicalKeycode : key.Keycode;
                // Without a display server there is no keyboard layout to query, so the raw code
                // is named directly.
                Key named = DisplayServer.GetName() == "headless"
                    ? code
                    : DisplayServer.KeyboardGetKeycodeFromPhysical(code);
                // Falls back to the stored code when the layout has no key for that physical
                // position.
                return OS.GetKeycodeString(named != Key.None ? named : code);
            }
            case InputEventMouseButton button:
                return $"Mouse {(int)button.ButtonIndex}";
            case InputEventJoypadButton button:
            {
                int index = (int)button.ButtonIndex;
                return index < ButtonNames.Length ? ButtonNames[index] : $"Button {index}";
            }
            case InputEventJoypadMotion motion:
            {
                int axis = (int)motion.Axis;
                string stick = axis < AxisNames.Length ? AxisNames[axis] : $"Axis {axis}";
                // The last two axes are the triggers, which only press one way, so they take no
                // direction word.
                if (axis >= 4 && axis < AxisNames.Length) return stick;
                // Even axes are horizontal and odd ones vertical; a negative value on a vertical
                // axis reads as up, e.g. axis 1 at -1 gives "Left stick up".
                string direction = axis % 2 == 0
                    ? motion.AxisValue < 0f ? "left" : "right"
                    : motion.AxisValue < 0f
                        ? "up"
                        : "down";
                return $"{stick} {direction}";
            }
            default:
                return input.AsText();
        }
    }
}
