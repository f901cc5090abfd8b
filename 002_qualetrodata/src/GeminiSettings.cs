/*
 * Holds the Gemini spam-filter settings and stores them in a SQLite table as row 1. The
 * constructor reads the connection string, falling back to a local data file, and blocks until
 * LoadFromDatabaseAsync has filled the properties; a missing row or a load error is logged and
 * leaves the defaults. UpdateAsync writes the current values back, inserting or overwriting that
 * row, and rethrows on failure.
 */
using qualetro.utils;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Data;

namespace qualetro.data;

public class GeminiSettings : IAIFilterSettings
{
    private readonly ILogger<GeminiSettings> logger;
    private readonly string connString;


    /// <summary>True to enable the AI filter.</summary>
    public bool Enable { get; set; } = false;

    /// <summary>Determines the action to take if the content is considered spam.</summary>
    public SpamAction SpamAction { get; set; }

    public string Model { get; set; } = "gemini-2.5-flash";
    public string ApiKey { get; set; } = string.Empty;
    public string EndPoint { get; set; } = string.Empty;
    public int MaxSize { get; set; } = 200;

    public GeminiSettings(ILogger<GeminiSettings> logger, IConfiguration config)
    {
        this.logger = logger;
        this.connString = config.GetConnectionString("DbConn") ?? "Data Source=data/qualetro.dat";

        // Wait blocks the constructing thread on the async load; database errors are caught inside
        // it, so they do not make construction fail.
        this.LoadFromDatabaseAsync().Wait();
    }

    private async Task LoadFromDatabaseAsync()
    {
        logger.LogInformation("Loading Gemini settings from database.");
        try
        {
            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();
            using var command = conn.CreateCommand();
            command.CommandText = @"SELECT * FROM gemini";
            using (var reader = await command.ExecuteReaderAsync())
            {
                // Only the first row returned is read.
                if (await reader.ReadAsync())
                {
                    // Columns are assigned in order, so if a later read throws, for example on a
                    // missing column, earlier properties keep their loaded values and the rest
                    // stay at their defaults.
                    this.Enable = reader.GetBoolean(reader.GetOrdinal("Enable"));
                    // The stored integer is cast unchecked, so a value with no SpamAction member
                    // is kept as that number.
                    this.SpamAction = (SpamAction)reader.GetInt32(reader.GetOrdinal("SpamAction"));
                    this.ApiKey = reader.GetString(reader.GetOrdinal("ApiKey")).Trim();
                    this.Model = reader.GetString(reader.GetOrdinal("Model")).Trim();
                    this.MaxSize = reader.GetInt32(reader.GetOrdinal("MaxSize"));
                }
                else
                {
                    logger.LogWarning("No Gemini settings found in database, using default values.");
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to load Gemini settings from database. Using default values.");
        }
    }

    public async Task UpdateAsync()
    {
        logger.LogInformation("Upserting Gemini settings in database.");
        try
        {
            using (var conn = new SqliteConnection(connString))
            {
                await conn.OpenAsync();
                using var command = conn.CreateCommand();
                // The upsert keys on RecNo: the first call inserts row 1, later calls hit the
                // conflict and overwrite every setting column.
                command.CommandText = @"
                            INSERT INTO gemini (
                                RecNo, Enable, SpamAction, ApiKey, Model, MaxSize
                            ) VALUES (
                            1, @Enable, @SpamAction, @ApiKey, @Model, @MaxSize
                        )
                        ON CONFLICT(RecNo) DO UPDATE SET
                            Enable = excluded.Enable,
                            SpamAction = excluded.SpamAction,
                            ApiKey = excluded.ApiKey,
                            Model = excluded.Model,
                            MaxSize = excluded.MaxSize;
                    ";
                command.Parameters.AddWithValue("@RecNo", 1);
                command.Parameters.AddWithValue("@Enable", this.Enable);
                command.Parameters.AddWithValue("@SpamAction", (int)this.SpamAction);
                command.Parameters.AddWithValue("@ApiKey", this.ApiKey);
                command.Parameters.AddWithValue("@Model", this.Model);
                command.Parameters.AddWithValue("@MaxSize", this.MaxSize);
                await command.ExecuteNonQueryAsync();
            }

            logger.LogInformation("Gemini settings upserted successfully.");
        }
        catch
        {
            logger.LogError("Failed to upsert Gemini settings in database.");
            // The error is logged without the exception object and rethrown, so callers still
            // receive the original failure.
            throw;
        }
    }
}
