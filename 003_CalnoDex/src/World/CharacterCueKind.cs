/*
 * Lists eleven byte-backed character cue kinds, numbered from Style as zero.
 */
using Godot;
using System.Collections.Frozen;
using System.Text.Json;

namespace CalnoDex.World
{
    public enum CharacterCueKind : byte
    {
        Style, Rig, Offset, Turn, Face, Visible, Owner, Protect, ClearOwned, TransformTrack, Retire
    }
}
