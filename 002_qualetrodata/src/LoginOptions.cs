/*
 * Keeps the login expiry in days and the admin user name and password, backed by one row of the
 * loginoptions SQLite table. The constructor blocks until that row is read, so each property holds
 * either its stored value or its default. UpdateAsync writes the properties back to the row with
 * RecNo 1. It encrypts the password on the way and leaves the stored password alone when the
 * in-memory one is empty.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;
using qualetro.utils;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace qualetro.data {
    public interface ILoginOptions {
        int LoginExpiryDays { get; set; }
        string AdminUserName { get; set; }
        string AdminPassword { get; set; }
        Task UpdateAsync();
    }

    public class LoginOptions : ILoginOptions {
        public int LoginExpiryDays { get; set; } = 30;
        public string AdminUserName { get; set; } = "admin";
        public string AdminPassword { get; set; } = "admin";

        private readonly ILogger<ILoginOptions> logger;
        private readonly SqliteConnection conn;

        public LoginOptions(ILogger<ILoginOptions> logger, SqliteConnection conn) {
            this.logger = logger;
            this.conn = conn;

            // Wait blocks here because a constructor cannot await; errors raised inside the load's
            // try block are caught there, so they do not make construction fail.
            LoadFromDatabaseAsync().Wait();
        }

        private async Task LoadFromDatabaseAsync() {
            logger.LogInformation("Loading options from loginoptions database.");
            try {
                using var command = conn.CreateCommand();
                command.CommandText = "SELECT * FROM loginoptions";
                using var reader = await command.ExecuteReaderAsync();
                // Only the first row is read; any further rows are ignored.
                if (await reader.ReadAsync()) {
                    this.LoginExpiryDays = Convert.ToInt32(reader["LoginExpiryDays"]);
                    this.AdminUserName = reader["AdminUserName"].ToString()!.Trim();
                    // The password is stored encrypted, so it is trimmed and then decrypted before
                    // being held in memory.
                    this.AdminPassword = Security.Decrypt(reader["AdminPassword"].ToString()!.Trim());
                } else {
                    logger.LogWarning("No options found in database, using default values.");
                }
            } catch (Exception ex) {
                // Fields set before a failure keep their loaded values. For example, if decryption
                // throws, the expiry and user name come from the row while the password stays at
                // its default.
                logger.LogError(ex, "Failed to load LoginOptions from database. Using default values.");          
            }
        }

        public async Task UpdateAsync() {
            logger.LogInformation("Updating options in loginoptions database.");
            try {
                // A null or empty password selects the shorter statement, so clearing the property
                // keeps the stored password instead of blanking it.
                bool changePassword = ((this.AdminPassword != null) && (this.AdminPassword.Length > 0));

                using var command = conn.CreateCommand();
                if (changePassword) {
                    command.CommandText = "UPDATE loginoptions SET LoginExpiryDays=@LoginExpiryDays, AdminUserName=@AdminUserName, AdminPassword=@AdminPassword WHERE RecNo=1";
                    command.Parameters.AddWithValue("@AdminPassword", Security.Encrypt(this.AdminPassword!));
                } else {
                    command.CommandText = "UPDATE loginoptions SET LoginExpiryDays=@LoginExpiryDays, AdminUserName=@AdminUserName WHERE RecNo=1";
                }
                command.Parameters.AddWithValue("@AdminUserName", this.AdminUserName);
                command.Parameters.AddWithValue("@LoginExpiryDays", this.LoginExpiryDays);

                await command.ExecuteNonQueryAsync();
                logger.LogInformation("LoginOptions updated successfully.");             
            } catch (Exception ex) {
                logger.LogError(ex, "Failed to update Loginoptions in database.");
                // Unlike loading, a failure here is rethrown so the caller learns the save did not
                // happen.
                throw;
            }
        }
    }
}
