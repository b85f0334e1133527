using System.Numerics;
using System.Text.Json.Nodes;

namespace Solderen.Games.Vagrant.Field
{
    /// <summary>
    /// A movable block loaded from a room's field JSON.
    /// </summary>
    public sealed class RoomCrate
    {
        /// <summary>The crate cube's name in the room's embedded mesh.</summary>
        public string Id = "";

        /// <summary>The crate type: kind 1 wears out after its pushes, kind 3 rolls over equal
        /// floor, kinds 4 and above are lifted, and kinds 5 and above repel a matching crate
        /// they are put down on.</summary>
        public int Kind;

        /// <summary>The crate's grid column, in full room tiles.</summary>
        public int X;

        /// <summary>The crate's grid row.</summary>
        public int Z;

        /// <summary>The crate's roll orientation, or <c>-1</c> for a crate that doesn't roll.</summary>
        public int Orientation = -1;

        /// <summary>Pushes left before a kind-1 crate is used up.</summary>
        public int Moves;

        /// <summary>The cube's bottom Y; its top face is at <c>Bottom - 128</c>.</summary>
        public float Bottom;

        /// <summary>True while the hero is carrying the crate.</summary>
        public bool Carried;

        /// <summary>True once the crate is broken and collapsing.</summary>
        public bool Broken;

        /// <summary>True after the collapse finishes.</summary>
        public bool Gone;

        /// <summary>The current repulsion step, or <c>-1</c> when not repelling.</summary>
        public int Repel = -1;

        /// <summary>The rotation built up while repelling, in radians.</summary>
        public Vector3 Twist;

        /// <summary>The current collapse step, or <c>-1</c> when not collapsing.</summary>
        public int Collapse = -1;

        /// <summary>The Y the crate is falling to, or NaN while at rest.</summary>
        public float FallTo = float.NaN;

        /// <summary>The crate's current fall speed.</summary>
        public float FallSpeed;

        /// <summary>
        /// Y grows downward for every crate, so a smaller Bottom is higher. This flag is set only
        /// on the lowest of the crates that start falling when a crate below them collapses. Only
        /// that crate reports a landing sound, and the flag clears when it lands.
        /// </summary>
        public bool Leads;

        /// <summary>The cube's render centre, at its home grid column.</summary>
        public Vector3 Centre => new(X * 128f + 64f, Bottom - 64f, Z * 128f + 64f);
    }
}
