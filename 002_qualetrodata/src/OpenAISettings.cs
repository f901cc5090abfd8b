/*
 * Holds the OpenAI filter settings and keeps them in a single-row SQLite table named openai. The
 * constructor fills the properties from the first row, blocking until the read finishes; if the
 * table is empty or the read fails, the property defaults stay in place and the failure is only
 * logged. Callers change properties in memory and call UpdateAsync to write them back as row 1.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace qualetro.data
{
    public class OpenAISettings : IAIFilterSettings, IOpenAISettings
    {
        private readonly ILogger<OpenAISettings> logger;
        /// <summary>
        /// Resolved the same way as in MailbagsData, so both use one database unless DbConn says
        /// otherwise.
        /// </summary>
        private readonly string connString;
        public bool Enable { get; set; }
        public SpamAction SpamAction { get; set; }
        public string Model { get; set; } = "gpt-4";
        public string ApiKey { get; set; } = string.Empty;
        public string EndPoint { get; set; } = "https://api.openai.com/v1/chat/completions";
        public int MaxSize { get; set; } = 200;
        public OpenAISettings(ILogger<OpenAISettings> logger, IConfiguration config)
        {
            this.logger = logger;
            this.connString = config.GetConnectionString("DbConn") ?? "Data Source=data/qualetro.dat";
            // Blocks construction until loading ends; load errors are caught inside, so
            // construction itself does not fail on a database error.
            LoadFromDatabaseAsync().Wait();
        }

        private async Task LoadFromDatabaseAsync()
        {
            logger.LogInformation("Loading OpenAI settings from database.");
            try
            {
                using SqliteConnection conn = new SqliteConnection(connString);
                await conn.OpenAsync();
                using SqliteCommand command = conn.CreateCommand();
                command.CommandText = "SELECT * FROM openai";
                using SqliteDataReader reader = await command.ExecuteReaderAsync();
                // Only the first row is read. A NULL in a text column makes GetString throw; the
                // catch below logs it, and properties assigned before that column keep their
                // loaded values while the rest keep defaults.
                if (await reader.ReadAsync())
                {
                    this.Enable = reader.GetBoolean(reader.GetOrdinal("Enable"));
                    // The stored integer is cast without checking that it names a defined
                    // SpamAction member.
                    this.SpamAction = (SpamAction)reader.GetInt32(reader.GetOrdinal("SpamAction"));
                    this.ApiKey = reader.GetString(reader.GetOrdinal("ApiKey")).Trim();
                    this.Model = reader.GetString(reader.GetOrdinal("Model")).Trim();
                    this.EndPoint = reader.GetString(reader.GetOrdinal("EndPoint")).Trim();
                    this.MaxSize = reader.GetInt32(reader.GetOrdinal("MaxSize"));
                }
                else
                {
                    logger.LogWarning("No OpenAI settings found in database, using default values.");
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to load OpenAI settings from database. Using default values.");
            }
        }

        public async Task UpdateAsync()
        {
            logger.LogInformation("Upserting OpenAI settings in database.");
            try
            {
                using SqliteConnection conn = new SqliteConnection(connString);
                await conn.OpenAsync();
                using SqliteCommand command = conn.CreateCommand();
                // Always targets RecNo 1: the first save inserts it and later saves update it in
                // place through ON CONFLICT, so this method never adds a second row.
                command.CommandText = @"
                        INSERT INTO openai (
                            RecNo, Enable, SpamAction, ApiKey, Model, EndPoint, MaxSize
                        ) VALUES (
                            1, @Enable, @SpamAction, @ApiKey, @Model, @EndPoint, @MaxSize
                        )
                        ON CONFLICT(RecNo) DO UPDATE SET
                            Enable = excluded.Enable,
                            SpamAction = excluded.SpamAction,
                            ApiKey = excluded.ApiKey,
                            Model = excluded.Model,
                            EndPoint = excluded.EndPoint,
                            MaxSize = excluded.MaxSize;
                    ";
                command.Parameters.AddWithValue("@RecNo", 1);
                command.Parameters.AddWithValue("@Enable", this.Enable);
                command.Parameters.AddWithValue("@SpamAction", (int)this.SpamAction);
                command.Parameters.AddWithValue("@ApiKey", this.ApiKey);
                command.Parameters.AddWithValue("@Model", this.Model);
                command.Parameters.AddWithValue("@EndPoint", this.EndPoint);
                command.Parameters.AddWithValue("@MaxSize", this.MaxSize);
                await command.ExecuteNonQueryAsync();
                logger.LogInformation("OpenAI settings upserted successfully.");
            }
            catch
            {
                logger.LogError("Failed to upsert OpenAI settings in database.");
                // Rethrows after logging so callers learn the save failed, unlike loading, which
                // swallows errors.
                throw;
            }
        }
    }
}
