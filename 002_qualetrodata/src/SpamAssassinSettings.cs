/*
 * Holds the SpamAssassin connection and action settings. They are loaded once at construction from
 * the first row of the spamassassin table and saved with an upsert on RecNo 1. The property
 * initializers (localhost, port 783, MaxSize 200) are the values that remain when the table is
 * empty or loading fails, because load errors are only logged. Enable starts false and SpamAction
 * starts at its zero value. Saving rethrows errors after logging them, so callers see failed
 * writes.
 */
using System;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace qualetro.data;

public class SpamAssassinSettings : ISpamAssassinSettings
{
    private readonly ILogger<SpamAssassinSettings> logger;
    private readonly string connString;

    public bool Enable { get; set; }
    public SpamAction SpamAction { get; set; }
    public string Server { get; set; } = "localhost";
    public int Port { get; set; } = 783;
    public int MaxSize { get; set; } = 200;

    public SpamAssassinSettings(ILogger<SpamAssassinSettings> logger, IConfiguration config)
    {
        this.logger = logger;
        this.connString = config.GetConnectionString("DbConn") ?? "Data Source=data/qualetro.dat";
        // Blocks construction until loading finishes; load errors are caught inside, so they do
        // not fail construction.
        LoadFromDatabaseAsync().Wait();
    }

    private async Task LoadFromDatabaseAsync()
    {
        logger.LogInformation("Loading SpamAssassin settings from database.");
        try
        {
            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();

            using var command = conn.CreateCommand();
            command.CommandText = "SELECT * FROM spamassassin";
            using var reader = await command.ExecuteReaderAsync();

            if (await reader.ReadAsync())
            {
                // If any getter throws, for example on a missing or NULL column, reading stops
                // there. Properties set before that point keep their new values, and later ones
                // keep their defaults.
                Enable = reader.GetBoolean(reader.GetOrdinal("Enable"));
                // The cast does not check the range, so a stored integer with no matching
                // SpamAction member is still accepted.
                SpamAction = (SpamAction)reader.GetInt32(reader.GetOrdinal("SpamAction"));
                Server = reader.GetString(reader.GetOrdinal("Server")).Trim();
                Port = reader.GetInt32(reader.GetOrdinal("Port"));
                MaxSize = reader.GetInt32(reader.GetOrdinal("MaxSize"));
            }
            else
            {
                logger.LogWarning("No SpamAssassin settings found in database, using default values.");
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to load SpamAssassin settings from database. Using default values.");
        }
    }

    /// <summary>
    /// Update SpamAssassin settings in the database.
    /// </summary>
    public async Task UpdateAsync()
    {
        logger.LogInformation("Upserting SpamAssassin settings in database.");
        try
        {
            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();

            using var command = conn.CreateCommand();
            // Inserts row 1 when it is missing and otherwise overwrites its columns, so the first
            // save also works on an empty table.
            command.CommandText = @"
                        INSERT INTO spamassassin (
                            RecNo, Enable, SpamAction, Server, Port, MaxSize
                        ) VALUES (
                            1, @Enable, @SpamAction, @Server, @Port, @MaxSize
                        )
                        ON CONFLICT(RecNo) DO UPDATE SET
                            Enable = excluded.Enable,
                            SpamAction = excluded.SpamAction,
                            Server = excluded.Server,
                            Port = excluded.Port,
                            MaxSize = excluded.MaxSize;
                        ";
            command.Parameters.AddWithValue("@RecNo", 1);
            command.Parameters.AddWithValue("@Enable", Enable);
            // Stored as an integer so that the cast in LoadFromDatabaseAsync can read it back.
            command.Parameters.AddWithValue("@SpamAction", (int)SpamAction);
            command.Parameters.AddWithValue("@Server", Server);
            command.Parameters.AddWithValue("@Port", Port);
            command.Parameters.AddWithValue("@MaxSize", MaxSize);
            await command.ExecuteNonQueryAsync();
            logger.LogInformation("SpamAssassin settings upserted successfully.");
        }
        catch (System.Exception ex)
        {
            // Failures are logged and thrown again; the in-memory values stay as set.
            logger.LogError(ex, "Failed to upsert SpamAssassin settings in database.");
            throw;
        }
    }
}
