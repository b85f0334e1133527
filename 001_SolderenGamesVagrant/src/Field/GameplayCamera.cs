/*
 * Drives an orbiting camera one step at a time: Place snaps it onto the character, and each Step
 * either moves it toward a scripted view set by Act or, after EndAction, eases projection and
 * distance back before normal control resumes. Normal control turns in stops of 512 units,
 * switches zoom between Near and Far, and chases the bounded sight point from Target. Angles use
 * 4096 units per full turn, and Eye turns Yaw, Pitch and Distance into a position around LookAt.
 * ComputeCameraFrame turns this state, or event, effect and look-around overrides, into per-frame
 * render values.
 */
using System.Numerics;
using System;

namespace Solderen.Games.Vagrant.Field
{
    public sealed class GameplayCamera
    {
        /// <summary>
        /// The two zoom distances; StepZoom switches TargetDistance between them, and Settled and
        /// Step use them as limits for the close and far views.
        /// </summary>
        public const float Near = 1536f, Far = 2304f;
        /// <summary>
        /// Yaw and Pitch use 4096 units per turn, so 2048 is half a turn. Distance is the current
        /// range and TargetDistance is where StepZoom heads.
        /// </summary>
        public float Yaw = 2048f, Pitch = -384f, Distance = 1536f, TargetDistance = 1536f;
        public Vector3 LookAt;
        /// <summary>
        /// Target subtracts LookHeight from the character's Y to get the sight point.
        /// </summary>
        public const float DefaultPitch = -384f,
            LookHeight = 90f;
        public float Projection = 512f;
        public const float DefaultProjection = 512f;
        /// <summary>
        /// View codes for Act. Any other code only moves LookAt and eases Projection back to the
        /// default.
        /// </summary>
        private const int CloseView = 1, FarView = 2;
        /// <summary>
        /// Null when no scripted view is active; Step then runs normal control.
        /// </summary>
        private (Vector3 Look, int View)? _action;
        /// <summary>
        /// Set by EndAction and cleared by Step once Projection and Distance are both back at their
        /// defaults.
        /// </summary>
        private bool _returning;
        public CameraBounds Bounds;

        public void Act(Vector3 look, int view)
        {
            GameplayCamera me = this;
            Vector3 v = look;
            // Y is capped at 0, the same cap Step applies to LookAt.Y.
            v.Y = Math.Min(look.Y, 0);
            me._action = (v, view);
        }

        public void EndAction()
        {
            // Calling this without an action does not start a return.
            if (_action == null) return;
            _action = null; _returning = true;
        }
        public bool Acting => _action != null;

        public bool Settled
        {
            get
            {
                // No action counts as settled.
                if (_action is not var (look, view)) return true;
                // A close view also needs Projection at 768 and Distance at or below Near. A far
                // view needs Distance at or above Far.
                return LookAt == look && Projection == (view == CloseView ? 768f : DefaultProjection)
                    && (view != CloseView || Distance <= Near) && (view != FarView || Distance >= Far);
            }
        }

        public Vector3 Eye
        {
            get
            {
                float p = Angle(Pitch), y = Angle(Yaw);
                // Example: with Pitch -384, Yaw 2048 and Distance 1536, the offset is about (0,
                // -853, -1277) from LookAt.
                return LookAt + Distance * new Vector3(MathF.Cos(p) * MathF.Sin(y), MathF.Sin(p), MathF.Cos(p) * MathF.Cos(y));
            }
        }
        private static float Angle(float units) => units * 2 * MathF.PI / 4096;
        private static float PosMod(float value, float divisor)
        {
            // C# % keeps the sign of the dividend, so -100 becomes -100 + 4096 = 3996.
            float z = value % divisor;
            return z < 0 ? z + divisor : z;
        }

        // Keeps the sight point inside the area bounds, shrunk by a margin that grows
        // with the view distance; areas narrower than twice the margin keep their centre.
        public Vector3 Target(Vector3 ashley, float distance)
        {
            var look = ashley with { Y = ashley.Y - LookHeight };
            // The margin is 360 at Far and 240 at Near.
            float margin = distance * 360f / Far;
            if (Bounds.HasSize)
            {
                // Bounds are stored in units of 128. Truncate rounds toward zero.
                look.X = MathF.Truncate(Keep(look.X, Bounds.MinX * 128f, Bounds.MaxX * 128f));
                look.Z = MathF.Truncate(Keep(look.Z, Bounds.MinZ * 128f, Bounds.MaxZ * 128f));
            }
            return look;

            float Keep(float value, float min, float max)
                => max - min < margin * 2 ? (min + max) / 2 : Math.Clamp(value, min + margin, max - margin);
        }

        public void Place(Vector3 ashley)
        {
            // Resets all action, return, turn and zoom motion so the next Step starts from rest.
            LookAt = Target(ashley, Distance);
            _action = null; _returning = false; Projection = DefaultProjection;
            _turning = 0; _turnSpeed = _zoomSpeed = 0;
        }

        // Bounds, 18u chase and the 96u vertical deadband.
        public void Step(Vector3 ashley, int turn, bool zoom)
        {
            // While acting, input and the chase are skipped, because of the early return.
            if (_action is var (look, view))
            {
                Vector3 delta = look - LookAt;
                float distance = delta.Length();
                // Moves at most 40 units per step and snaps once within 40.
                LookAt = distance <= 40 ? look : LookAt + delta / distance * 40;
                if (view == CloseView)
                {
                    Projection = Math.Min(768, Projection + 64);
                    // Distance only shrinks when above Near, so a closer camera is not pushed out.
                    if (Distance > Near) Distance = Math.Max(Near, Distance - 192);
                }
                else if (view == FarView) Distance = Math.Min(Far, Distance + 192);
                if (view != CloseView) Projection = Approach(Projection, DefaultProjection, 64);
                return;
            }
            if (_returning)
            {
                Projection = Approach(Projection, DefaultProjection, 64);
                Distance = Approach(Distance, TargetDistance, 192);
                // The return ends only when both values reach their targets.
                _returning = Projection != DefaultProjection || Distance != TargetDistance;
            }
            StepTurn(turn);
            // Zoom presses are ignored during a return. Any TargetDistance other than Near becomes
            // Near.
            if (zoom && !_returning) TargetDistance = TargetDistance == Near ? Far : Near;
            if (!_returning) StepZoom();

            Vector3 target = Target(ashley, Distance);
            LookAt.X = Approach(LookAt.X, target.X, 18);
            LookAt.Z = Approach(LookAt.Z, target.Z, 18);
            // Y only moves once it is more than 96 away, and is then held at that edge.
            if (LookAt.Y - target.Y > 96) LookAt.Y = target.Y + 96;
            else if (target.Y - LookAt.Y > 96) LookAt.Y = target.Y - 96;
            LookAt.Y = Math.Min(LookAt.Y, 0);
        }

        /// <summary>
        /// Example: from 0 toward 30 with step 18, the value becomes 18 and then 30.
        /// </summary>
        private static float Approach(float value, float target, float step)
            => Math.Abs(target - value) > step ? value + Math.Sign(target - value) * step : target;

        // Manual orbits to the next 45-degree stop and eases through the last
        // 120 units.
        private int _turning;
        /// <summary>
        /// _turning holds the held value that started the orbit (0 when idle) and multiplies the
        /// speed.
        /// </summary>
        private float _turnTarget, _turnSpeed, _zoomSpeed;
        private void StepTurn(int held)
        {
            if (_turning == 0)
            {
                if (held == 0) return;
                _turning = held; _turnTarget = NextOctant(Yaw, held); _turnSpeed = 0;
            }
            float remaining = Math.Abs(_turnTarget - Yaw);
            // Holding the same input near a stop moves the target to the next stop, so a steady
            // hold keeps turning.
            if (remaining <= 120 && held == _turning)
            {
                _turnTarget = NextOctant(_turnTarget, held);
                remaining = Math.Abs(_turnTarget - Yaw);
            }
            // Speed rises by 8 up to 40, then falls by 8 to no less than 8 inside the last 120
            // units.
            _turnSpeed = remaining <= 120 ? Math.Max(8, _turnSpeed - 8) : Math.Min(40, _turnSpeed + 8);
            if (remaining <= _turnSpeed)
            {
                Yaw = PosMod(_turnTarget, 4096);
                _turning = 0; _turnSpeed = 0;
            }
            else
            {
                Yaw += _turning * _turnSpeed;
                // Yaw and the target shift together, so the remaining distance stays correct.
                if (Yaw is < 0 or >= 4096)
                {
                    float wrap = Yaw < 0 ? 4096f : -4096f;
                    Yaw += wrap; _turnTarget += wrap;
                }
            }
        }
        /// <summary>
        /// Always gives the next strictly further stop. Example: 2048 gives 2560 going forward and
        /// 1536 going back; 2100 also gives 2560 going forward.
        /// </summary>
        private static float NextOctant(float yaw, int direction)
            => direction > 0 ? MathF.Floor(yaw / 512 + 1) * 512 : MathF.Ceiling(yaw / 512 - 1) * 512;

        private void StepZoom()
        {
            float remaining = TargetDistance - Distance;
            if (remaining == 0) { _zoomSpeed = 0; return; }
            // Speed rises by 16 up to 64 and eases down to 16 within 160 units.
            _zoomSpeed = Math.Abs(remaining) <= 160 ? Math.Max(16, _zoomSpeed - 16) : Math.Min(64, _zoomSpeed + 16);
            Distance = Math.Abs(remaining) <= _zoomSpeed ? TargetDistance : Distance + Math.Sign(remaining) * _zoomSpeed;
        }

        /// <summary>
        /// A stick with negative Y and zero X gives Yaw itself; positive X alone adds 1024.
        /// </summary>
        public float Heading(Vector2 stick) => PosMod(Yaw + MathF.Atan2(stick.X, -stick.Y) * 4096 / (2 * MathF.PI), 4096);

public (float NearScale, float HideNear, Vector3 Eye, Vector3 Target, float Horizontal, float SizeScale, float Size) ComputeCameraFrame(
    bool controlled, bool eventCamera, float eventNear, float eventFar, bool hideFirstPerson,
    float visibleLines, float unitsPerMetre, (Vector3 Eye, Vector3 Target, float Projection)? effectView,
    bool lookAround, Vector3? viewerPosition, float lookYaw, float lookPitch, float eyeHeight)
{
    bool useEventFrame = eventCamera && !controlled;
    // Without an event frame this is 1.
    float near = (useEventFrame ? eventFar : 4096f) / 4096f;
    // Without an event frame this gives 256 / unitsPerMetre.
    float firstPerson = 4f * (useEventFrame ? eventNear : 64f) * 4096f / (useEventFrame ? eventFar : 4096f) / unitsPerMetre;
    float hiddenFirstPerson = hideFirstPerson ? firstPerson : 0f;
    float spriteLimit = 32768f / unitsPerMetre;
    // Without control the eye, target and field of view are zero, and the size scale is at least
    // 0.01.
    if (!controlled)
        return (near, hiddenFirstPerson, Vector3.Zero, Vector3.Zero, 0, MathF.Max(0.01f, eventNear / unitsPerMetre), spriteLimit);

    Vector3 eye = Eye, target = LookAt;
    float projection = Projection;
    // The effect view is applied first, so look-around overrides it.
    if (effectView is var (effectEye, effectTarget, effectProjection))
    { eye = effectEye; target = effectTarget; projection = effectProjection; }
    if (lookAround && viewerPosition is Vector3 viewer)
    {
        float yaw = lookYaw * 2 * MathF.PI / 4096;
        float pitch = lookPitch * 2 * MathF.PI / 4096;
        eye = viewer + new Vector3(0, -eyeHeight, 0);
        Vector3 ray = new(MathF.Sin(yaw) * MathF.Cos(pitch), -MathF.Sin(pitch), -MathF.Cos(yaw) * MathF.Cos(pitch));
        target = eye + ray * 256;
    }
    // Horizontal field of view in degrees. Example: 512 lines at projection 512 gives 2·atan(0.5),
    // about 53.1°.
    float horizontal = 2 * MathF.Atan(visibleLines / 2 / projection) * 180 / MathF.PI;
    return (near, hiddenFirstPerson, eye, target, horizontal, 64f / unitsPerMetre, spriteLimit);
}
    }
}
