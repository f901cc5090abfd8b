using System;

namespace qualetro.services
{
    /// <summary>
    /// Represents statistics for a single connection type.
    /// </summary>
    public class ConnStatsItem
    {
        /// <summary>
        /// The type of service
        /// </summary>
        public ServerProtocols Protocol { get; set; }

        /// <summary>
        /// The total number of connections
        /// </summary>
        public int TotalConnections { get; set; }

        /// <summary>
        /// The total number of successful connections
        /// </summary>
        public int SuccessfulConnections { get; set; }

        /// <summary>
        /// The last time stats collection was reset
        /// </summary>
        public DateTime LastReset { get; set; } = DateTime.Now;

        /// <summary>
        /// Is the protocol enabled
        /// </summary>
        public bool Enabled { get; set; }
    }
}
