/*
 * Lists the two input device kinds, with Keyboard as the zero default.
 */
using Godot;

namespace CalnoDex.Controls
{
    public enum InputDevice { Keyboard, Controller }
}
