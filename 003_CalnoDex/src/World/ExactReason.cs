/*
 * Lists three int-backed reasons, with None as the zero default.
 */
using Godot;
using CalnoDex.Flow;

namespace CalnoDex.World
{
    public enum ExactReason { None, Ground, NoProfile }
}
