using System;
using Godot;

namespace CalnoDex.UI;

/// <summary>
/// Reach is kept alongside the observer, the space and the point, so callers can compare distances.
/// </summary>
public readonly record struct TextOrigin(Node3D Observer, Node Space, Vector3 Point, double Reach);

/// <summary>A text window built from a frame, a label and a payload control.</summary>
public sealed class TextWindow
{
    public Label Label;
    public Control Payload;
    public bool RetainEmpty;
    public bool Blocking;
    public Action Cancel;
    public TextOrigin? Source;
    internal Control PreviousFocus;
    internal Control Overlay;

    /// <summary>
    /// The id and frame are fixed at construction. The other fields are set afterwards by whoever
    /// opens the window.
    /// </summary>
    public TextWindow(string id, Control frame)
    {
        Id = id;
        Frame = frame;
    }

    public string Id { get; }
    public Control Frame { get; }
}
