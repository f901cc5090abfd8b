using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;

namespace qualetro.data
{
    /// <summary>
    /// Represents configuration settings for automatic account lockout, including thresholds for failed attempts and
    /// lockout duration.
    /// </summary>
    /// <remarks>AutoLockoutSettings encapsulates parameters that control how the system responds to
    /// repeated failed login attempts. These settings help prevent brute-force attacks by temporarily disabling account
    /// access after a specified number of failures within a defined time period. Adjusting these values allows
    /// administrators to balance security and user accessibility according to organizational requirements.</remarks>
    public class AutoLockoutSettings : IAutoLockoutSettings
    {
        public bool Enable { get; set; }
        public int ErrorCount { get; set; } = 5;
        public int TimePeriod { get; set; } = 10; // Minutes
        public int LockOutFor { get; set; } = 180; // Minutes
        private readonly ILogger<AutoLockoutSettings> logger;
        private readonly string connString;

        /// <summary>
        /// Initializes a new instance of the AutoLockoutSettings class, loading account auto-lockout configuration from
        /// the database.
        /// </summary>
        /// <remarks>If the database connection string is not specified in the configuration, a default
        /// SQLite database connection is used. The constructor attempts to load settings from the database
        /// synchronously; if loading fails, an error is logged and existing default values are retained.</remarks>
        /// <param name="logger">The logger used to record diagnostic information and errors for the auto-lockout settings component.</param>
        /// <param name="config">The application configuration containing connection strings and related settings for database access.</param>
        public AutoLockoutSettings(ILogger<AutoLockoutSettings> logger, IConfiguration config)
        {
            this.logger = logger;
            connString = config.GetConnectionString("DbConn") ?? "Data Source=data/qualetro.dat";
            // Loading blocks until it finishes, so the properties hold stored values before the
            // constructor returns; failures are logged and the defaults are kept.
            LoadFromDatabaseAsync().Wait();
        }

        /// <summary>
        /// Asynchronously loads auto-lockout settings from the database and applies them to the current instance.
        /// </summary>
        /// <remarks>If the settings are not found in the database, default values are retained. Any
        /// database errors encountered during the operation are logged and do not throw exceptions. This method is
        /// typically called during application initialization to ensure that auto-lockout settings reflect the latest
        /// configuration.</remarks>
        private async Task LoadFromDatabaseAsync()
        {
            logger.LogInformation("Loading Autolockout settings from database.");

            try
            {
                using var conn = new SqliteConnection(connString);
                await conn.OpenAsync();

                using var command = conn.CreateCommand();
                command.CommandText = "SELECT * FROM autolockoutsettings";

                using var reader = await command.ExecuteReaderAsync();
                // Only the first row is used. Upserts always write RecNo 1, so at most that one
                // row is expected.
                if (await reader.ReadAsync())
                {
                    // A null column throws partway through, leaving the earlier fields updated and
                    // the later ones at their defaults.
                    Enable = reader.GetBoolean(reader.GetOrdinal("Enable"));
                    ErrorCount = reader.GetInt32(reader.GetOrdinal("ErrorCount"));
                    TimePeriod = reader.GetInt32(reader.GetOrdinal("TimePeriod"));
                    LockOutFor = reader.GetInt32(reader.GetOrdinal("LockOutFor"));
                }
                else
                {
                    logger.LogWarning("No Autolockout settings found in database, using default values.");
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to load Autolockout settings from database. Using default values.");
            }
        }

        /// <summary>
        /// Updates the autolockout settings in the database by inserting or modifying the current configuration.
        /// </summary>
        /// <remarks>If a database error occurs during the operation, the error is logged and the
        /// exception is thrown again to the caller.</remarks>
        public async Task UpdateAsync()
        {
            logger.LogInformation("Upserting Autolockout settings in database.");

            try
            {
                using var conn = new SqliteConnection(connString);
                await conn.OpenAsync();

                using var command = conn.CreateCommand();
                // The single settings row is RecNo 1, and the conflict clause overwrites it in
                // place.
                command.CommandText = @"
                            INSERT INTO autolockoutsettings (
                                RecNo, Enable, ErrorCount, TimePeriod, LockOutFor
                            ) VALUES (
                                1, @Enable, @ErrorCount, @TimePeriod, @LockOutFor
                            )
                            ON CONFLICT(RecNo) DO UPDATE SET
                                Enable = excluded.Enable,
                                ErrorCount = excluded.ErrorCount,
                            TimePeriod = excluded.TimePeriod,
                            LockOutFor = excluded.LockOutFor;
                    ";

                // The SQL contains no @RecNo placeholder, so this parameter has no effect on the
                // row written.
                command.Parameters.AddWithValue("@RecNo", 1);
                command.Parameters.AddWithValue("@Enable", Enable);
                command.Parameters.AddWithValue("@ErrorCount", ErrorCount);
                command.Parameters.AddWithValue("@TimePeriod", TimePeriod);
                command.Parameters.AddWithValue("@LockOutFor", LockOutFor);

                await command.ExecuteNonQueryAsync();
                logger.LogInformation("Autolockout settings upserted successfully.");
            }
            catch
            {
                logger.LogError("Failed to upsert Autolockout settings in database.");
                throw;
            }
        }
    }
}
