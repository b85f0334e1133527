namespace Solderen.Games.Vagrant.Field
{
    /// <summary>
    /// Motion of a memory-card page.
    /// </summary>
    public enum MemoryCardMotion
    {
        /// <summary>
        /// Off is 0 and is the default motion.
        /// </summary>
        Off,
        Still,
        AlongX,
        Up,
        FromLeft
    }

    /// <summary>
    /// Stage of a memory-card page.
    /// </summary>
    public enum MemoryCardStage
    {
        /// <summary>
        /// Opening is 0, the default, and Fading is 10.
        /// </summary>
        Opening,
        Slots,
        Checking,
        Files,
        NoData,
        Back,
        Overwrite,
        Saving,
        Saved,
        Leaving,
        Fading
    }
}

namespace Solderen.Games.Vagrant.Title
{
    /// <summary>
    /// One memory-card exit reason after its post-action delay.
    /// </summary>
    public enum TitleCardResult
    {
        /// <summary>
        /// Pending is 0, so an unset result reads as still pending.
        /// </summary>
        Pending,
        Cancelled,
        Loaded,
        Saved
    }
}
