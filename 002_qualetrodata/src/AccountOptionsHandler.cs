using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using qualetro.utils;

namespace qualetro.data
{
    /// <summary>
    /// Handles database operations for managing account options such as message display preferences and two-factor
    /// authentication settings.
    /// </summary>
    /// <remarks>This class provides methods to retrieve, save, and delete account options for individual
    /// accounts. All database interactions are performed asynchronously and rely on the provided configuration for the
    /// database connection string. Sensitive information, such as two-factor authentication secrets and recovery
    /// codes, is encrypted before being stored in the database. Typically injected as a service in dependency-injected
    /// applications.</remarks>
    public class AccountOptionsHandler : IAccountOptionsHandler
    {
        private readonly string connString;
        private ILogger<AccountOptionsHandler> logger;

        /// <summary>
        /// Initializes a new instance of the AccountOptionsHandler class using the specified configuration and logger.
        /// </summary>
        /// <remarks>If the database connection string is not specified in the configuration, a default
        /// SQLite connection string is used. This constructor is typically called by dependency injection
        /// containers.</remarks>
        /// <param name="config">The application configuration used to retrieve database connection settings. Must include the "DbConn"
        /// connection string.</param>
        /// <param name="logger">The logger instance used to record diagnostic and error messages for AccountOptionsHandler.</param>
        public AccountOptionsHandler(IConfiguration config, ILogger<AccountOptionsHandler> logger)
        {
            this.logger = logger;
            // All handlers fall back to the same local SQLite file, so they share one database
            // when DbConn is not configured.
            connString = config.GetConnectionString("DbConn") ?? "Data Source=data/qualetro.dat";
        }

        /// <summary>
        /// Retrieves the account options associated with the specified account ID.
        /// </summary>
        /// <param name="accountId">The unique identifier of the account for which to retrieve options. Cannot be null or empty.</param>
        /// <returns>An <see cref="AccountOptions"/> object containing the configuration
        /// and preferences for the specified account, or default options if none are stored.</returns>
        /// <exception cref="ArgumentException">Thrown when <paramref name="accountId"/> is null or empty.</exception>
        public async Task<AccountOptions> GetAccountOptionsAsync(string accountId)
        {
            if (string.IsNullOrEmpty(accountId))
            {
                throw new ArgumentException("Account ID must be specified", nameof(accountId));
            }

            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();

            string sql = "SELECT AccountId, MessagesPerPage, TFAEnabled, TFASecretKey, TFACodes, LoginExpiryDays, RecoveryEmail, SentItemsFolder, SpamFolder, DeletedFolder, CleanupDays FROM AccountOptions WHERE AccountId = @AccountId";
            using var cmd = new SqliteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@AccountId", accountId);

            using var reader = await cmd.ExecuteReaderAsync();

            if (await reader.ReadAsync())
            {
                var options = new AccountOptions
                {
                    AccountId = reader["AccountId"].ToString().Trim(),
                    MessagesPerPage = Convert.ToInt32(reader["MessagesPerPage"]),
                    TFAEnabled = Convert.ToBoolean(reader["TFAEnabled"]),
                    TFASecretKey = Security.Decrypt(reader["TFASecretKey"].ToString().Trim()),
                    TFACodes = [.. Security.Decrypt(reader["TFACodes"].ToString().Trim()).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim())],
                    LoginExpiryDays = Convert.ToInt32(reader["LoginExpiryDays"]),
                    RecoveryEmail = reader["RecoveryEmail"].ToString().Trim(),
                    SentItemsFolder = reader["SentItemsFolder"].ToString().Trim() ?? "Sent Items",
                    SpamFolder = reader["SpamFolder"].ToString().Trim() ?? "Spam",
                    DeletedFolder = reader["DeletedFolder"].ToString().Trim() ?? "Deleted",
                    CleanupDays = Convert.ToInt32(reader["CleanupDays"]),
                };

                if (string.IsNullOrEmpty(options.SentItemsFolder))
                {
                    options.SentItemsFolder = "Sent Items";
                }

                if (string.IsNullOrEmpty(options.SpamFolder))
                {
                    options.SpamFolder = "Spam";
                }

                if (string.IsNullOrEmpty(options.DeletedFolder))
                {
                    options.DeletedFolder = "Deleted";
                }

                return options;
            }
            else
            {
                // Return default options if none found
                logger.LogWarning("No account options found for AccountId: {AccountId}", accountId);
                // These defaults match AddDefaultOptionsAsync and the AccountOptions initializers:
                // 25 per page, 30-day expiry, 30-day cleanup. Change them together.
                return new AccountOptions
                {
                    AccountId = accountId,
                    MessagesPerPage = 25,
                    TFAEnabled = false,
                    TFASecretKey = string.Empty,
                    TFACodes = [],
                    LoginExpiryDays = 30,
                    RecoveryEmail = string.Empty,
                    SentItemsFolder = "Sent Items",
                    SpamFolder = "Spam",
                    DeletedFolder = "Deleted",
                    CleanupDays = 30,
                };
            }
        }

        /// <summary>
        /// Saves the specified account options to the data store, updating existing options for the associated account
        /// ID if present.
        /// </summary>
        /// <remarks>If options for the specified account ID already exist, they are updated; otherwise,
        /// new options are inserted. This method uses upsert semantics to ensure that only one set of options exists per
        /// account.</remarks>
        /// <param name="options">The account options to save. Must not be null and must contain a valid account ID.</param>
        /// <returns>A task that represents the asynchronous save operation.</returns>
        /// <exception cref="ArgumentNullException">Thrown when options is null.</exception>
        public async Task SaveAccountOptionsAsync(AccountOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options), "AccountOptions must be specified");
            }

            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();

            string sql = @"
                INSERT INTO AccountOptions (AccountId, MessagesPerPage, TFAEnabled, TFASecretKey, TFACodes, LoginExpiryDays, RecoveryEmail, SentItemsFolder, SpamFolder, DeletedFolder, CleanupDays)
                VALUES (@AccountId, @MessagesPerPage, @TFAEnabled, @TFASecretKey, @TFACodes, @LoginExpiryDays, @RecoveryEmail, @SentItemsFolder, @SpamFolder, @DeletedFolder, @CleanupDays)
                ON CONFLICT(AccountId) DO UPDATE SET
                    MessagesPerPage = excluded.MessagesPerPage,
                    TFAEnabled = excluded.TFAEnabled,
                    TFASecretKey = excluded.TFASecretKey,
                    TFACodes = excluded.TFACodes,
                    LoginExpiryDays = excluded.LoginExpiryDays,
                    RecoveryEmail = excluded.RecoveryEmail,
                    SentItemsFolder = excluded.SentItemsFolder,
                    SpamFolder = excluded.SpamFolder,
                    DeletedFolder = excluded.DeletedFolder,
                    CleanupDays = excluded.CleanupDays
            ";

            using var cmd = new SqliteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@AccountId", options.AccountId);
            cmd.Parameters.AddWithValue("@MessagesPerPage", options.MessagesPerPage);
            cmd.Parameters.AddWithValue("@TFAEnabled", options.TFAEnabled);
            cmd.Parameters.AddWithValue("@TFASecretKey", Security.Encrypt(options.TFASecretKey));
            // A null TFACodes list throws here, and a null TFASecretKey is passed to Encrypt
            // unchanged.
            cmd.Parameters.AddWithValue("@TFACodes", Security.Encrypt(string.Join(',', options.TFACodes)));
            cmd.Parameters.AddWithValue("@LoginExpiryDays", options.LoginExpiryDays);
            cmd.Parameters.AddWithValue("@RecoveryEmail", options.RecoveryEmail ?? "");
            // Only null is replaced here, so an empty folder name is stored as empty;
            // GetAccountOptionsAsync substitutes the default when it reads it back.
            cmd.Parameters.AddWithValue("@SentItemsFolder", options.SentItemsFolder ?? "Sent Items");
            cmd.Parameters.AddWithValue("@SpamFolder", options.SpamFolder ?? "Spam");
            cmd.Parameters.AddWithValue("@DeletedFolder", options.DeletedFolder ?? "Deleted");
            cmd.Parameters.AddWithValue("@CleanupDays", options.CleanupDays);

            var rowsAffected = await cmd.ExecuteNonQueryAsync();

            // An upsert normally affects one row, so zero is only logged and the caller is not
            // told.
            if (rowsAffected == 0)
            {
                logger.LogWarning("No rows affected when saving account options for AccountId: {AccountId}", options.AccountId);
            }

            return;
        }

        /// <summary>
        /// Deletes all settings and information associated with the specified account.
        /// </summary>
        /// <param name="accountId">The unique identifier of the account whose information is to be deleted. Cannot be null or empty.</param>
        /// <returns>A task that represents the asynchronous delete operation.</returns>
        /// <exception cref="ArgumentException">Thrown when accountId is null or empty.</exception>
        public async Task DeleteAccountInfoAsync(string accountId)
        {
            // Only the options row is removed, and deleting an account that has no row just logs a
            // warning.
            if (string.IsNullOrEmpty(accountId))
            {
                throw new ArgumentException("Account ID must be specified", nameof(accountId));
            }

            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();

            string sql = "DELETE FROM AccountOptions WHERE AccountId = @AccountId";
            using var cmd = new SqliteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@AccountId", accountId);

            var rowsAffected = await cmd.ExecuteNonQueryAsync();

            if (rowsAffected == 0)
            {
                logger.LogWarning("No rows affected when deleting account options for AccountId: {AccountId}", accountId);
            }

            return;
        }

        /// <summary>
        /// Adds default account options for the specified account asynchronously.
        /// </summary>
        /// <remarks>If options already exist for the specified account, they are replaced with the
        /// defaults.</remarks>
        /// <param name="accountId">The unique identifier of the account for which to add default options. Must not be null or empty.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        /// <exception cref="ArgumentException">Thrown when the accountId is null or empty.</exception>
        public async Task AddDefaultOptionsAsync(string accountId)
        {
            if (string.IsNullOrEmpty(accountId))
            {
                throw new ArgumentException("Account ID must be specified", nameof(accountId));
            }

            var options = new AccountOptions
            {
                AccountId = accountId,
                MessagesPerPage = 25,
                TFAEnabled = false,
                TFASecretKey = string.Empty,
                TFACodes = [],
                LoginExpiryDays = 30,
                RecoveryEmail = string.Empty,
                SentItemsFolder = "Sent Items",
                SpamFolder = "Spam",
                DeletedFolder = "Deleted",
                CleanupDays = 30,
            };

            // This goes through the upsert, so any options already stored for the account are
            // replaced, including turning off two-factor and clearing its codes.
            await SaveAccountOptionsAsync(options);
        }
    }
}
