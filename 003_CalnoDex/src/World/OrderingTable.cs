/*
 * Immutable bundle of numeric weights and depths plus screen and touch rectangles, compared by
 * value. IsValid lets callers reject a table before using it.
 */
using Godot;

namespace CalnoDex.World
{
    public readonly record struct OrderingTable(
        float DepthPerUnit,
        float Weight3,
        float Weight4,
        float ExtremeWeight,
        float OrderPerEntry,
        float EntryDepth,
        Rect2 Screen,
        float Lateral,
        bool CullBackFaces = false,
        float LastEntry = float.MaxValue,
        Rect2 Touch = default)
    {
        /// <summary>
        /// A zero-size Touch counts as unset and passes, so the default is accepted. LastEntry only
        /// needs to be non-negative, which lets its float.MaxValue default pass while NaN fails.
        /// OrderPerEntry must be at least 1, but the other weights only need to exceed zero.
        /// </summary>
        public bool IsValid =>
            LastEntry >= 0f &&
            (Touch.Size == Vector2.Zero || (Touch.Size.X > 0f && Touch.Size.Y > 0f && Touch.Position.IsFinite() && Touch.Size.IsFinite())) &&
            Screen.Size.X > 0f && Screen.Size.Y > 0f && Screen.Position.IsFinite() && Screen.Size.IsFinite() &&
            float.IsFinite(Lateral) && Lateral > 0f &&
            float.IsFinite(DepthPerUnit) && DepthPerUnit > 0f &&
            float.IsFinite(Weight3) && Weight3 > 0f &&
            float.IsFinite(Weight4) && Weight4 > 0f &&
            float.IsFinite(ExtremeWeight) && ExtremeWeight > 0f &&
            float.IsFinite(OrderPerEntry) && OrderPerEntry >= 1f &&
            float.IsFinite(EntryDepth) && EntryDepth > 0f;
    }
}
