using Godot;

namespace CalnoDex.World;

/// <summary>A character's dialogue portraits: a default texture, optional left and right
/// variants, and a mirroring flag per side.</summary>
public readonly record struct DialoguePortrait(Texture2D Texture, Texture2D Left, Texture2D Right, bool MirrorLeft, bool MirrorRight)
{
        /// <summary>The portrait for a speaker side: <see cref="Right"/> when <paramref name="right"/>,
        /// else <see cref="Left"/>, falling back to <see cref="Texture"/> when that side is absent.</summary>
        public Texture2D Select(bool right) => right ? Right ?? Texture : Left ?? Texture;
}
