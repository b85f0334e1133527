using Godot;

namespace CalnoDex.World;

/// <summary>A material's animation state: the offsets it cycles through, its period and phase,
/// an optional next material and an opacity.</summary>
public sealed class MaterialAnimation
{
        public required StandardMaterial3D Material;
        public StandardMaterial3D Next;
        /// <summary>
        /// Material and Offsets are required at construction; Next may be left null.
        /// </summary>
        public required Vector2[] Offsets;
        public int Period, Phase;
        public float Opacity;
}
