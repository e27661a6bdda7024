namespace Velveren.Core.Cloud
{
    /// <summary>Kind of NAS system found on the network.</summary>
    public enum NasSystem
    {
        /// <summary>
        /// Guessed from the host name; Other when no name matches.
        /// </summary>
        Synology,
        Qnap,
        Unraid,
        Truenas,
        Other,
    }
}
