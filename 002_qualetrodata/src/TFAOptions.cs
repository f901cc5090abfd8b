/*
 * Holds an enabled flag, a secret key and a list of codes, backed by one row of the tfaoptions
 * SQLite table. The constructor blocks while that row loads; load failures are logged and the
 * defaults (disabled, empty key, no codes) are kept. The key and the codes are stored encrypted,
 * with the codes joined into one comma-separated string. UpdateAsync writes all three columns back
 * to the row with RecNo 1 and rethrows any failure.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using qualetro.utils;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace qualetro.data {
    public interface ITFAOptions {
        bool Enabled { get; set; }
        string SecretKey { get; set; }
        List<string> Codes { get; set; }
        Task UpdateAsync();
    }

    public class TFAOptions : ITFAOptions {
        public bool Enabled { get; set; }
        public string SecretKey { get; set; } = string.Empty;
        public List<string> Codes { get; set; } = new List<string>();

        private readonly ILogger<ITFAOptions> logger;
        private readonly SqliteConnection conn;

        public TFAOptions(ILogger<ITFAOptions> logger, SqliteConnection conn) {
            this.logger = logger;
            this.conn = conn;

            // Blocks the constructor until loading ends, so the properties are settled once it
            // returns.
            LoadFromDatabaseAsync().Wait();
        }

        private async Task LoadFromDatabaseAsync() {
            logger.LogInformation("Loading options from tfaoptions database.");
            try {
                using var command = conn.CreateCommand();
                command.CommandText = "SELECT * FROM tfaoptions";
                using var reader = await command.ExecuteReaderAsync();
                if (await reader.ReadAsync()) {
                    // Convert.ToBoolean turns a numeric column value of 0 into false and any other
                    // number into true.
                    this.Enabled = Convert.ToBoolean(reader["Enabled"]);
                    this.SecretKey = Security.Decrypt(reader["SecretKey"].ToString()!.Trim());
                    string codes = reader["Codes"].ToString()!.Trim();
                    // An empty column yields an empty list without decrypting. Otherwise the
                    // decrypted text is split on commas and each part is trimmed, so "a1, b2"
                    // gives a1 and b2.
                    this.Codes = string.IsNullOrEmpty(codes) ? new List<string>() : 
                        Security.Decrypt(codes).Split(',').Select(c => c.Trim()).ToList();
                } else {
                    logger.LogWarning("No tfaoptions found in database, using default values.");
                }
            } catch (Exception ex) {
                logger.LogError(ex, "Failed to load tfaOptions from database. Using default values.");          
            }
        }

        public async Task UpdateAsync() {
            logger.LogInformation("Updating options in loginoptions database.");
            try {
                using var command = conn.CreateCommand();
                command.CommandText = "UPDATE tfaoptions SET Enabled=@Enabled, SecretKey=@SecretKey, Codes=@OTCodes WHERE RecNo=1";
                command.Parameters.AddWithValue("@Enabled", this.Enabled);
                command.Parameters.AddWithValue("@SecretKey", Security.Encrypt(this.SecretKey));
                // Codes are joined with commas before encrypting, the reverse of the split done on
                // load.
                command.Parameters.AddWithValue("@OTCodes", Security.Encrypt(string.Join(',', this.Codes)));
                await command.ExecuteNonQueryAsync();
                logger.LogInformation("LoginOptions updated successfully.");             
            } catch (Exception ex) {
                logger.LogError(ex, "Failed to update Loginoptions in database.");
                throw;
            }
        }
    }
}
