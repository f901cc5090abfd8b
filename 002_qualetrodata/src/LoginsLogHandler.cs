/*
 * Records and queries per-account login events in the LoginsLog SQLite table. Each public method
 * opens its own connection from the DbConn connection string, falling back to data/qualetro.dat,
 * runs one statement and disposes the connection, so calls share nothing beyond that string.
 * Inserts stamp the local time and strip an IPv4-mapped IPv6 prefix from the address. Reads return
 * the newest entries first. Deletes remove either one account's history or every entry older than
 * a cutoff. LoginsLog is the row model the read method fills.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace qualetro.data;

// LoginsLogHandler Implementation
public class LoginsLogHandler : ILoginsLogHandler
{
    
    private ILogger<LoginsLogHandler> _logger;
    /// <summary>
    /// Uses the same key and fallback as Helpers, so both classes reach the same database file by
    /// default.
    /// </summary>
    private readonly string connString;

    public LoginsLogHandler(IConfiguration config, ILogger<LoginsLogHandler> logger)
    {
        _logger = logger;
        connString = config.GetConnectionString("DbConn") ?? "Data Source=data/qualetro.dat";
    }

    /// <summary>
    /// Returns up to count entries, newest first; a count of zero or less returns the whole
    /// history, and an account with no entries yields an empty list.
    /// </summary>
    public async Task<List<LoginsLog>> GetLoginLogsAsync(string accountId, int count)
    {
        if (string.IsNullOrEmpty(accountId))
        {
            throw new ArgumentException("Account ID must be specified", nameof(accountId));
        }

        var logs = new List<LoginsLog>();
        // A count of 5 appends LIMIT 5 after ORDER BY LoginDateTime DESC, while 0 or -1 leaves the
        // clause empty.
        var topClause = count > 0 ? $"LIMIT {count}" : ""; // SQLite doesn't support TOP directly
        using (var conn = new SqliteConnection(connString))
        {
            await conn.OpenAsync();

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT RecNo, AccountId, LoginDateTime, IPAddress, Protocol " +
                                  "FROM LoginsLog WHERE AccountId = @AccountId " +
                                  "ORDER BY LoginDateTime DESC " + topClause;
                cmd.Parameters.AddWithValue("@AccountId", accountId);

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // Text columns are trimmed, and a NULL column arrives as DBNull whose
                        // ToString is empty, so these strings come out empty rather than null.
                        logs.Add(new LoginsLog
                        {
                            RecNo = Convert.ToInt32(reader["RecNo"]),
                            AccountId = reader["AccountId"].ToString()?.Trim() ?? string.Empty,
                            LoginDateTime = Convert.ToDateTime(reader["LoginDateTime"]),
                            IPAddress = reader["IPAddress"].ToString()?.Trim() ?? string.Empty,
                            Protocol = reader["Protocol"].ToString()?.Trim() ?? string.Empty
                        });
                    }
                }
            }
        }
 
        return logs;
    }

    /// <summary>
    /// Stamps each row with DateTime.Now, the local time, so cutoffs passed to WipeOldLoginsAsync
    /// are compared against local times.
    /// </summary>
    public async Task AddLoginLogAsync(string accountId, string ipAddress, string protocol)
    {
        if (string.IsNullOrEmpty(accountId))
        {
            throw new ArgumentException("Account ID must be specified", nameof(accountId));
        }

        using (var conn = new SqliteConnection(connString))
        {
            await conn.OpenAsync();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO LoginsLog (AccountId, LoginDateTime, IPAddress, Protocol) " +
                                    "VALUES (@AccountId, @LoginDateTime, @IPAddress, @Protocol)";
                cmd.Parameters.AddWithValue("@AccountId", accountId);
                cmd.Parameters.AddWithValue("@LoginDateTime", DateTime.Now);
                // The address is stored without the ::ffff: prefix, so an IPv4 client seen through
                // an IPv6 socket is recorded as plain IPv4.
                cmd.Parameters.AddWithValue("@IPAddress", CleanIp(ipAddress));
                cmd.Parameters.AddWithValue("@Protocol", protocol);
                
                var recordsAffected = await cmd.ExecuteNonQueryAsync();
                // A zero row count is only logged as a warning; the caller gets no error.
                if (recordsAffected == 0)
                {
                    _logger.LogWarning("Failed to insert login log for AccountId: {AccountId}", accountId);  
                }
            }
        }
    }

    /// <summary>
    /// Removes an account's whole login history and logs how many rows went; zero rows is not
    /// treated as an error.
    /// </summary>
    public async Task DeleteLoginLogAsync(string accountId)
    {
        if (string.IsNullOrEmpty(accountId))
        {
            throw new ArgumentException("Account ID must be specified", nameof(accountId));
        }

        using (var conn = new SqliteConnection(connString))
        {
            await conn.OpenAsync();

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM LoginsLog WHERE AccountId = @AccountId";
                cmd.Parameters.AddWithValue("@AccountId", accountId);

                var recordsAffected = await cmd.ExecuteNonQueryAsync();
                _logger.LogInformation("Deleted {RowCount} login log entries for AccountId: {AccountId}", recordsAffected, accountId);
            }
        }
    }

    /// <summary>
    /// Uses a strict less-than comparison, so entries stamped exactly at the cutoff are kept.
    /// </summary>
    public async Task WipeOldLoginsAsync(DateTime before)
    {
        using (var conn = new SqliteConnection(connString))
        {
            await conn.OpenAsync();

            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM LoginsLog WHERE LoginDateTime < @BeforeDate";
                cmd.Parameters.AddWithValue("@BeforeDate", before);

                var recordsAffected = await cmd.ExecuteNonQueryAsync();
                _logger.LogInformation("Deleted {RowCount} old login log entries before {BeforeDate}", recordsAffected, before);
            }
        }
    }
    
    internal static string CleanIp(string ipString) => ipString.StartsWith("::ffff:") ? ipString.Replace("::ffff:", string.Empty) : ipString;
}

// Model for LoginLog (optional helper class for returning data)
    public class LoginsLog
    {
        /// <summary>
        /// Filled from the RecNo column by GetLoginLogsAsync; AddLoginLogAsync does not set it and
        /// leaves it to the database.
        /// </summary>
        public int RecNo { get; set; }

        /// <summary>
        /// The required modifier forces every object initializer to set AccountId, so the empty
        /// default is always overwritten.
        /// </summary>
        public required string AccountId { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to the local time at construction; GetLoginLogsAsync replaces it with the
        /// stored value.
        /// </summary>
        public DateTime LoginDateTime { get; set; } = DateTime.Now; // Non-nullable, default value

        public string IPAddress { get; set; } = string.Empty;

        public string Protocol { get; set; } = string.Empty;
    }
