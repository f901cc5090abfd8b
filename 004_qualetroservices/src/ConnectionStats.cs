/*
 * Keeps per-protocol connection counters in memory and mirrors each change into the
 * ConnectionStats table of an already open SQLite connection. The constructor seeds one
 * ConnStatsItem for each of Pop, Smtp and Imap, then blocks on LoadAsync. That fills the counters
 * from the database and the enabled flags from the service settings before the object is used. The
 * increment methods change the in-memory item first and then upsert the row. The reset methods
 * change the rows and then reload everything through LoadAsync.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace qualetro.services
{
    /// <summary>
    /// Track connection stats globally
    /// </summary>
    public class ConnectionStats : IConnectionStats
    {
        private readonly SqliteConnection conn;
        private readonly ILogger<IConnectionStats> logger;
        /// <summary>
        /// services is not null-checked, yet LoadAsync dereferences it for every protocol, so a
        /// null value fails during construction.
        /// </summary>
        private readonly IServices services;

        /// <summary>
        /// The collection of connection stats for each protocol
        /// </summary>
        public Dictionary<ServerProtocols, ConnStatsItem> ConnStats { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger">An instance of an object that implements ILogger</param>
        /// <param name="conn">A SQLite connection that has been opened</param>
        /// <param name="services">The configured services</param>
        /// <exception cref="ArgumentNullException">Thrown when logger or conn is null</exception>
        public ConnectionStats(ILogger<IConnectionStats> logger, SqliteConnection conn, IServices services)
        {
            // Seeding has to come before LoadAsync, which indexes ConnStats directly and would
            // throw for a protocol without an entry.
            ConnStats = new Dictionary<ServerProtocols, ConnStatsItem>
            {
                { ServerProtocols.Pop, new ConnStatsItem { Protocol = ServerProtocols.Pop} },
                { ServerProtocols.Smtp, new ConnStatsItem { Protocol = ServerProtocols.Smtp} },
                { ServerProtocols.Imap, new ConnStatsItem { Protocol = ServerProtocols.Imap} }
            };

            this.conn = conn ?? throw new ArgumentNullException(nameof(conn));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.services = services;

            // Blocks the constructor until loading finishes, so a database error surfaces as an
            // exception from the constructor itself.
            LoadAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Load connection stats
        /// </summary>
        public async Task LoadAsync()
        {
            logger.LogDebug("Loading connection stats from database");

            // Get the items
            using var cmd = conn.CreateCommand();
            // Walks every value of ServerProtocols, so each value needs an entry seeded in
            // ConnStats; one command object is reused for all of the queries.
            foreach (ServerProtocols proto in Enum.GetValues(typeof(ServerProtocols)))
            {
                cmd.CommandText = "SELECT Total, Successful, LastReset FROM ConnectionStats WHERE Protocol = @protocol";
                // The reused command still holds the previous pass's @protocol parameter, so it is
                // cleared before the new value is added.
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@protocol", proto.ToString());
                // The reader is disposed at the end of each loop pass, which has to happen before
                // the same command executes again.
                using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    ConnStats[proto].TotalConnections = reader.GetInt32(0);
                    ConnStats[proto].SuccessfulConnections = reader.GetInt32(1);
                    ConnStats[proto].LastReset = reader.GetDateTime(2);
                }
                else
                {
                    // A protocol with no row starts from zero with its reset time set to now; no
                    // row is written until the first increment.
                    ConnStats[proto].TotalConnections = 0;
                    ConnStats[proto].SuccessfulConnections = 0;
                    ConnStats[proto].LastReset = DateTime.Now;
                }
            }

            // set the initial enabled state
            ConnStats[ServerProtocols.Pop].Enabled = services.GetServiceByProtocol(ServerProtocols.Pop).Enable;
            // Enabled comes from the service configuration, not the database, so every reload,
            // including each reset, refreshes it.
            ConnStats[ServerProtocols.Smtp].Enabled = services.GetServiceByProtocol(ServerProtocols.Smtp).Enable;
            ConnStats[ServerProtocols.Imap].Enabled = services.GetServiceByProtocol(ServerProtocols.Imap).Enable;
        }

        /// <summary>
        /// Increment total connections
        /// </summary>
        /// <param name="protocol">The protocol type</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task IncrementTotal(ServerProtocols protocol)
        {
            logger.LogDebug("Incrementing total connections for {protocol}", protocol);

            // A protocol missing from ConnStats is ignored: no counter changes and nothing is
            // written.
            if (ConnStats.TryGetValue(protocol, out ConnStatsItem? value))
            {
                value.TotalConnections++;

                using var cmd = conn.CreateCommand();
                // The in-memory total is raised first, so a missing row is inserted with the new
                // count. When the row exists, the conflict branch adds one to the stored Total and
                // leaves Successful and LastReset alone. Example: memory goes from 4 to 5; a new
                // row is written with 5, and an existing row with Total 4 also becomes 5.
                cmd.CommandText = "INSERT INTO ConnectionStats (Protocol, Total, Successful, LastReset) VALUES (@protocol, @total, @successful, @LastReset) ON CONFLICT(Protocol) DO UPDATE SET Total = Total + 1";
                cmd.Parameters.AddWithValue("@protocol", protocol.ToString());
                cmd.Parameters.AddWithValue("@total", value.TotalConnections);
                cmd.Parameters.AddWithValue("@successful", value.SuccessfulConnections);
                cmd.Parameters.AddWithValue("@LastReset", value.LastReset);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Increment successful connections
        /// </summary>
        /// <param name="protocol">The protocol type</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task IncrementSuccessful(ServerProtocols protocol)
        {

            logger.LogDebug("Incrementing successful connections for {protocol}", protocol);
            if (ConnStats.TryGetValue(protocol, out ConnStatsItem? value))
            {
                value.SuccessfulConnections++;

                using var cmd = conn.CreateCommand();
                // Same upsert shape for the successful count, but LastReset is not supplied, so a
                // newly inserted row gets whatever the table defines for that column.
                cmd.CommandText = "INSERT INTO ConnectionStats (Protocol, Total, Successful) VALUES (@protocol, @total, @successful) ON CONFLICT(Protocol) DO UPDATE SET Successful = Successful + 1";
                cmd.Parameters.AddWithValue("@protocol", protocol.ToString());
                cmd.Parameters.AddWithValue("@total", value.TotalConnections);
                cmd.Parameters.AddWithValue("@successful", value.SuccessfulConnections);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Reset the connection stats
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task ResetAsync()
        {
            logger.LogDebug("Resetting connection stats");

            using var cmd = conn.CreateCommand();
            // Only rows that already exist are reset; the reload that follows also zeroes the
            // in-memory counters of protocols that have no row.
            cmd.CommandText = "UPDATE connectionstats SET Total=0, Successful=0, LastReset=DATETIME('now', 'localtime')";
            await cmd.ExecuteNonQueryAsync();

            await LoadAsync();
        }

        /// <summary>
        /// Reset the connection stats for a specific protocol
        /// </summary>
        /// <param name="protocol">The protocol type</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task ResetAsync(ServerProtocols protocol)
        {
            logger.LogDebug("Resetting connection stats");

            using var cmd = conn.CreateCommand();
            // Only this protocol's row changes, but the reload still refreshes every protocol's
            // counters and enabled flag.
            cmd.CommandText = "UPDATE connectionstats SET Total=0, Successful=0, LastReset=DATETIME('now', 'localtime') WHERE Protocol=@protocol";
            cmd.Parameters.AddWithValue("@protocol", protocol.ToString());
            await cmd.ExecuteNonQueryAsync();

            await LoadAsync();
        }
    }
}
