/*
 * Mutable ribbon settings with public fields that callers fill in directly. IsValid is the single
 * gate that checks their ranges and how the arrays fit together.
 */
using Godot;

namespace CalnoDex.World
{
    public sealed class SpriteRibbonSpec
    {
        public float Width;
        public float ReferenceHeight;

        public Image Texture;

        public int[] Anchors = System.Array.Empty<int>();
        public float[] Samples = System.Array.Empty<float>();
        public int Columns = 1;
        public float RowSpan = 1f;

        public Color Color = Godot.Colors.White;
        public string Blend = "mix";
        public int Snapped = 1;
        public float Follow = 1f;
        public float Quantum;
        public bool[] Behind = System.Array.Empty<bool>();
        public int SegmentsPerLayer;
        public float LayerDepth;

        public bool IsValid()
        {
            int count = Anchors.Length;
            // Samples must be a whole multiple of the anchor count and at least twice it; for
            // example, 3 anchors accept 6 or 9 samples but reject 3 or 7. Snapped may range from 0
            // up to the anchor count. Behind is required only when SegmentsPerLayer is positive.
            if (count < 1 || Samples.Length < count * 2 || Samples.Length % count != 0
                || Width <= 0f || ReferenceHeight <= 0f || Columns < 1
                || RowSpan <= 0f || RowSpan > 1f || Snapped < 0 || Snapped > count || Follow <= 0f
                || Follow > 1f || Quantum < 0f || !float.IsFinite(Quantum) || LayerDepth < 0f || !float.IsFinite(LayerDepth)
                || SegmentsPerLayer < 0 || (SegmentsPerLayer > 0 && Behind.Length == 0)
                || Blend != "mix" && Blend != "add" && Blend != "subtract") return false;
            // Any negative anchor index invalidates the whole spec.
            foreach (int s in Anchors)
                if (s < 0) return false;
            // A NaN or infinite sample fails the check.
            foreach (float v in Samples)
                if (!float.IsFinite(v)) return false;
            // The texture must exist and be at least one pixel wide per column.
            return Texture != null && Texture.GetWidth() >= Columns && Texture.GetHeight() > 0;
        }
    }
}
