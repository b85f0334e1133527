using System;

namespace Solderen.Games.Vagrant.Title
{
    /// <summary>
    /// One effective title-input bit after retail edge filtering.
    /// </summary>
    [Flags]
    public enum TitlePad
    {
        /// <summary>
        /// None means no input. HasFlag(None) is always true, so test for it with ==. The bits run
        /// from Circle 1 to R2 2048, so a combination such as Up | Cross is 16 + 2 = 18.
        /// </summary>
        None = 0,
        Circle = 1 << 0,
        Cross = 1 << 1,
        Start = 1 << 2,
        Select = 1 << 3,
        Up = 1 << 4,
        Down = 1 << 5,
        Left = 1 << 6,
        Right = 1 << 7,
        L1 = 1 << 8,
        R1 = 1 << 9,
        L2 = 1 << 10,
        R2 = 1 << 11
    }
}
