/*
 * Holds a mutable warp transition; changes made to a copy are not shared, so the stored value
 * itself must be updated.
 */
using Godot;
using CalnoDex.Flow;


namespace CalnoDex.World
{
    public struct WarpTransition
    {
        public bool Active, Stop;
        public Vector2 AmplitudeStart, AmplitudeEnd, FrequencyStart, FrequencyEnd, SpeedStart, SpeedEnd;
        public int Tick, Ticks;
    }
}
