using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Solderen.Games.Vagrant.Field
{
    public readonly record struct IntVector3(int X, int Y, int Z)
    {
        public static IntVector3 operator +(IntVector3 a, IntVector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    }

    /// <summary>Scripted motion of a room model group: a command list with its program
    /// counter, plus position, velocity, rotation and turning, moved by blast, fall and
    /// drift physics in 16-unit fixed point.</summary>
    public sealed class RoomGroupScript
    {
        /// <summary>
        /// Position and Velocity are in 16-unit fixed point: the floor callback gets Position / 16,
        /// and gravity adds 16 per frame. Rotation and Turning are in 4096ths of a turn.
        /// </summary>
        public int Index;
        public int Pc;
        public int Counter;
        public int Bounces;
        public bool Running;
        public bool Paused;
        public IntVector3 Position;
        public IntVector3 Velocity;
        public IntVector3 Rotation;
        public IntVector3 Turning;
        public int Damping;
        public int TurnDamping;
        public int Group = -1;
        public readonly List<(int Command, int[] Arguments)> Commands = new();

        /// <summary>One damping step: value - value * damping / 16.</summary>
        private static int Damp(int value, int damping) => value - value * damping / 16;

        /// <summary>
        /// The mask keeps each angle in 0..4095, wrapping negatives too: 10 plus -20 gives 4086.
        /// </summary>
        private void Turn() => Rotation = new IntVector3(
            (Rotation.X + Turning.X) & 4095, (Rotation.Y + Turning.Y) & 4095, (Rotation.Z + Turning.Z) & 4095);

        public void Blast(int x, int y, int z, int reach, int damping)
        {
            int Axis(int position, int target)
            {
                // The cast keeps only 16 bits of the distance. Out of reach gives no push. Inside
                // reach, the push points away from the target and is a quarter of the distance:
                // reach 100 at 40 against target 30 gives +22.
                int distance = (short)(reach - System.Math.Abs(position / 16 - target));
                if (distance <= 0) return 0;
                return (position - target * 16 >= 0 ? distance : -distance) / 4;
            }
            Velocity = new IntVector3(Axis(Position.X, x), Axis(Position.Y, y), Axis(Position.Z, z));
            // The +1 keeps damping 0 active. Passing -1 leaves horizontal speed undamped and makes
            // Fall end at the first landing.
            Damping = damping + 1;
            // Turning comes from the low bits of the new velocity.
            Turning = new IntVector3((Velocity.X & 31) - 16, (Velocity.Y & 63) - 32, 0);
            TurnDamping = 0;
        }

        /// <summary>One frame of falling flight. Returns false once the third bounce, or a
        /// landing without damping, ends the flight.</summary>
        public bool Fall(System.Func<int, int, int, int> floor)
        {
            Position += Velocity;
            Turn();
            int level = floor(Position.X / 16, Position.Y / 16, Position.Z / 16);
            // A level below the current Y/16 means the group has passed the floor.
            if (level < Position.Y / 16)
            {
                if (++Bounces >= 3 || Damping <= 0)
                {
                    // Bounces is reset so the next flight counts from zero.
                    Bounces = 0;
                    return false;
                }
                Position = new IntVector3(Position.X, level * 16, Position.Z);
                // Vertical speed reverses and is cut by |Damping| + 2, so 96 with Damping 2 gives
                // -24. Horizontal speed and turning halve, truncated toward zero.
                Velocity = new IntVector3(Velocity.X / 2, Velocity.Y / -(System.Math.Abs(Damping) + 2), Velocity.Z / 2);
                Turning = new IntVector3(Turning.X / 2, Turning.Y / 2, Turning.Z / 2);
            }
            // Damp truncates, so small speeds can stall above zero: 3 with damping 4 loses 3*4/16
            // = 0 and stays 3. Damping 16 stops the axis at once.
            if (Damping != 0)
                Velocity = new IntVector3(Damp(Velocity.X, Damping), Velocity.Y, Damp(Velocity.Z, Damping));
            Velocity = Velocity with { Y = Velocity.Y + 16 };
            if (TurnDamping != 0)
                Turning = new IntVector3(Damp(Turning.X, TurnDamping), Damp(Turning.Y, TurnDamping), Damp(Turning.Z, TurnDamping));
            return true;
        }

        /// <summary>One frame of free flight, damping velocity and turning.</summary>
        public void Drift()
        {
            // Unlike Fall, there is no gravity and no floor check, and Y is damped too.
            Position += Velocity;
            Turn();
            if (Damping != 0)
                Velocity = new IntVector3(Damp(Velocity.X, Damping), Damp(Velocity.Y, Damping), Damp(Velocity.Z, Damping));
            if (TurnDamping != 0)
                Turning = new IntVector3(Damp(Turning.X, TurnDamping), Damp(Turning.Y, TurnDamping), Damp(Turning.Z, TurnDamping));
        }
    }

    /// <summary>A swinging group rotating about one axis ("x", "y" or "z") between Start
    /// and Target. Settle stops it, swaps its two ends and reverses its direction.</summary>
    public sealed class RoomSwing
    {
        public int Index;
        public int Group;
        public string Axis = "y";
        public int Accel;
        public int Damping;
        public int Target;
        public int Start;
        public int Velocity;
        public int Angle;
        public int Speed;
        public bool Running;
        public bool Paused;
        public bool Fresh;
        public bool Pending;

        /// <summary>
        /// Swapping the ends and negating speed and acceleration makes the next run swing back.
        /// Angle and Speed are left as they are.
        /// </summary>
        public void Settle()
        {
            Running = false;
            (Start, Target) = (Target, Start);
            Velocity = -Velocity;
            Accel = -Accel;
        }
    }
}
