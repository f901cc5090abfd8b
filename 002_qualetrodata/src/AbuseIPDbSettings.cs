using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace qualetro.data
{
    /// <summary>
    /// Provides settings and configuration for AbuseIPDb services, including loading and updating settings from the
    /// database.
    /// </summary>
    /// <remarks>The AbuseIPDbSettings class manages persistent configuration for AbuseIPDb integration,
    /// such as enabling the service, storing the API key, update frequency, and minimum confidence score. It loads
    /// settings from the database on initialization and provides methods to update settings as needed. If the database
    /// is unavailable or settings are missing, default values are used. This class is typically instantiated via
    /// dependency injection.</remarks>
    public class AbuseIPDbSettings : IAbuseIPDbSettings
    {
        public bool Enable { get; set; }
        public string Key { get; set; } = "";
        public int UpdateFrequency { get; set; } = 3;
        public int MinConfidenceScore { get; set; } = 80;
        private readonly ILogger<AbuseIPDbSettings> logger;
        private readonly string connString;

        /// <summary>
        /// Initializes a new instance of the AbuseIPDbSettings class, loading configuration values from the database and
        /// application settings.
        /// </summary>
        /// <remarks>If the database connection string is not specified in the configuration, a default
        /// SQLite database connection string is used. The constructor attempts to load settings from the database; if
        /// loading fails, default values are used and the logger is invoked to record the error.</remarks>
        /// <param name="logger">The logger instance used to record diagnostic and error information for AbuseIPDbSettings.</param>
        /// <param name="config">The application configuration used to retrieve database connection settings and related configuration
        /// values.</param>
        public AbuseIPDbSettings(ILogger<AbuseIPDbSettings> logger, IConfiguration config)
        {
            this.logger = logger;
            connString = config.GetConnectionString("DbConn") ?? "Data Source=data/qualetro.dat";

            // Loading runs synchronously so the properties hold stored values before the
            // constructor returns; any load failure is caught inside, so construction never fails
            // on a database error.
            LoadFromDatabaseAsync().Wait();
        }

        /// <summary>
        /// Loads AbuseIPDb settings from the database and populates the current instance's properties with the retrieved
        /// values.
        /// </summary>
        /// <remarks>If no settings are found in the database, default values are used. Any database
        /// errors during the loading process are logged, but do not throw exceptions. This method is typically called
        /// during application initialization to ensure that the instance reflects the latest configuration from the
        /// database.</remarks>
        private async Task LoadFromDatabaseAsync()
        {
            logger.LogInformation("Loading AbusIPDb settings from database.");

            try
            {
                using var conn = new SqliteConnection(connString);
                await conn.OpenAsync();

                using var command = conn.CreateCommand();
                // Only the first row is read; UpdateAsync always writes RecNo 1, so the table is
                // expected to hold at most that one row.
                command.CommandText = "SELECT * FROM abuseip";

                using var reader = await command.ExecuteReaderAsync();
                // When the table is empty every property keeps its initializer: disabled, empty
                // key, frequency 3, score 80.
                if (await reader.ReadAsync())
                {
                    // The four reads run in order, so a null or missing column throws partway
                    // through and the properties already read keep their new values while the rest
                    // stay at their defaults.
                    Enable = reader.GetBoolean(reader.GetOrdinal("Enable"));
                    Key = reader.GetString(reader.GetOrdinal("Key"));
                    UpdateFrequency = reader.GetInt32(reader.GetOrdinal("UpdateFrequency"));
                    MinConfidenceScore = reader.GetInt32(reader.GetOrdinal("MinConfidenceScore"));
                }
                else
                {
                    logger.LogWarning("No AbuseIPDb settings found in database, using default values.");
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to load AbuseIPDb settings from database. Using default values.");
            }
        }

        /// <summary>
        /// Inserts or updates the AbuseIPDb settings in the database using the current property values.
        /// </summary>
        /// <remarks>If the operation fails due to a database error, the error is logged and the exception is
        /// thrown again to the caller.</remarks>
        public async Task UpdateAsync()
        {
            logger.LogInformation("Upserting AbuseIPDb settings in database.");

            try
            {
                using var conn = new SqliteConnection(connString);
                await conn.OpenAsync();

                using var command = conn.CreateCommand();
                // RecNo is fixed at 1, so the insert either creates the single settings row or
                // overwrites it through the conflict clause.
                command.CommandText = @"
                        INSERT INTO abuseip (
                            RecNo, Enable, Key, UpdateFrequency, MinConfidenceScore
                        ) VALUES (
                            1, @Enable, @Key, @UpdateFrequency, @MinConfidenceScore
                        )
                        ON CONFLICT(RecNo) DO UPDATE SET
                            Enable = excluded.Enable,
                            Key = excluded.Key,
                            UpdateFrequency = excluded.UpdateFrequency,
                            MinConfidenceScore = excluded.MinConfidenceScore;
                    ";

                // The SQL has no @RecNo placeholder, so this parameter does not change the row
                // number that gets written.
                command.Parameters.AddWithValue("@RecNo", 1);
                command.Parameters.AddWithValue("@Enable", this.Enable);
                command.Parameters.AddWithValue("@Key", this.Key);
                command.Parameters.AddWithValue("@UpdateFrequency", this.UpdateFrequency);
                command.Parameters.AddWithValue("@MinConfidenceScore", this.MinConfidenceScore);

                await command.ExecuteNonQueryAsync();

                logger.LogInformation("AbuseIPDb settings upserted successfully.");
            }
            catch (Exception ex)
            {
                // On failure the stored row is left unchanged while this instance keeps the values
                // the caller set; the caller gets the exception.
                logger.LogError(ex, "Failed to upsert AbuseIPDb settings in database.");
                throw;
            }
        }
    }
}
