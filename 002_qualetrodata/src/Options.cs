/*
 * Holds the server-wide mail settings that live in one row of the SQLite Options table, and writes
 * them back. The constructor picks the connection string from the "DbConn" setting, or a local
 * data file if that is absent. It then blocks until loading is done, so the properties are filled
 * when construction returns. If the table is empty or loading fails, the error is only logged, and
 * properties not yet read keep their defaults (null strings and lists, zero, false). UpdateAsync
 * writes every property to the row with RecNo = 1 and turns the two lists back into
 * comma-delimited text.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace qualetro.data;

public class Options : IOptions
{
    private readonly ILogger<Options> logger;
    private readonly string connString;
    public string LocalHost { get; set; }
    public List<string> DnsServers { get; set; }
    public int Timeout { get; set; }
    public int ImapIdleTimeout { get; set; }
    public bool AllowRelay { get; set; }
    public bool DisableSmtpAuth { get; set; }
    public string ServerName { get; set; }
    public bool CheckSpf { get; set; }
    public bool CheckDKIM { get; set; }
    public bool CheckDMARC { get; set; }
    public string BouncesFromName { get; set; }
    public string BouncesFromEmail { get; set; }
    public List<string> SslProtocols { get; set; }
    public string SpamFolderName { get; set; }
    public int DeliveryQueuePageSize { get; set; }
    public int AutoLockoutPageSize { get; set; }

    public Options(ILogger<Options> logger, IConfiguration config)
    {
        this.logger = logger;
        this.connString = config.GetConnectionString("DbConn") ?? "Data Source=data/qualetro.dat";
        // Blocks the constructor on the async load. LoadFromDatabaseAsync catches its own
        // exceptions, so a database failure does not stop the object from being built.
        LoadFromDatabaseAsync().Wait();
    }

    private async Task LoadFromDatabaseAsync()
    {
        logger.LogInformation("Loading options from database.");
        try
        {
            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();

            using var command = conn.CreateCommand();
            // Only the first row returned is read; any further rows are ignored.
            command.CommandText = "SELECT * FROM Options";
            using var reader = await command.ExecuteReaderAsync();

            if (await reader.ReadAsync())
            {
                // A NULL column becomes DBNull, and DBNull.ToString() is an empty string, so null
                // text columns come out as "".
                LocalHost = reader["LocalHost"].ToString().Trim();
                // this is a comma delimited string, in array
                DnsServers = reader["DnsServers"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
                ServerName = reader["ServerName"].ToString().Trim();
                // Convert.ToInt32 throws on DBNull or non-numeric text. The catch then leaves the
                // properties assigned before that point set and the rest at their defaults.
                Timeout = Convert.ToInt32(reader["Timeout"]);
                ImapIdleTimeout = Convert.ToInt32(reader["ImapIdleTimeout"]);
                AllowRelay = Convert.ToBoolean(reader["AllowRelay"]);
                DisableSmtpAuth = Convert.ToBoolean(reader["DisableSmtpAuth"]);
                CheckSpf = Convert.ToBoolean(reader["CheckSpf"]);
                CheckDKIM = Convert.ToBoolean(reader["CheckDKIM"]);
                CheckDMARC = Convert.ToBoolean(reader["CheckDMARC"]);
                BouncesFromName = reader["BouncesFromName"].ToString().Trim();
                BouncesFromEmail = reader["BouncesFromEmail"].ToString().Trim();
                // this is a comma delimited string, in array
                SslProtocols = reader["SslProtocols"].ToString().Trim().Split(',').ToList();
                SpamFolderName = reader["SpamFolderName"].ToString().Trim();
                // An empty or NULL folder name falls back to "Spam"; this is the only property
                // that gets a default here.
                if (string.IsNullOrEmpty(SpamFolderName))
                {
                    SpamFolderName = "Spam";
                }
                DeliveryQueuePageSize = Convert.ToInt32(reader["DeliveryQueuePageSize"]);
                AutoLockoutPageSize = Convert.ToInt32(reader["AutoLockoutPageSize"]);
            }
            else
            {
                logger.LogWarning("No options found in database, using default values.");
            }
        }
        catch (Exception ex)
        {
            // The error is swallowed, so callers cannot tell a failed load from a successful one
            // except through the log.
            logger.LogError(ex, "Failed to load options from database. Using default values.");
        }
    }

    /// <summary>
    /// Update options in the database.
    /// </summary>
    public async Task UpdateAsync()
    {
        logger.LogInformation("Updating options in database.");
        try
        {
            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();

            using var command = conn.CreateCommand();
            // The statement targets only RecNo 1 and inserts nothing, so if that row does not
            // exist the call affects no rows and still logs success.
            command.CommandText = "UPDATE Options SET " +
                "LocalHost = @LocalHost, " +
                "DnsServers = @DnsServers, " +
                "ServerName = @ServerName, " +
                "Timeout = @Timeout, " +
                "ImapIdleTimeout = @ImapIdleTimeout, " +
                "AllowRelay = @AllowRelay, " +
                "DisableSmtpAuth = @DisableSmtpAuth, " +
                "CheckSpf = @CheckSpf, " +
                "CheckDKIM = @CheckDKIM, " +
                "CheckDMARC = @CheckDMARC, " +
                "BouncesFromName = @BouncesFromName, " +
                "BouncesFromEmail = @BouncesFromEmail, " +
                "SslProtocols = @SslProtocols, " +
                "SpamFolderName = @SpamFolderName, " +
                "DeliveryQueuePageSize = @DeliveryQueuePageSize, " +
                "AutoLockoutPageSize = @AutoLockoutPageSize " 

                +
                "WHERE RecNo = 1";
            command.Parameters.AddWithValue("@LocalHost", LocalHost);
            // string.Join throws on a null list, for example after a failed load. The catch below
            // logs that error and passes it on.
            command.Parameters.AddWithValue("@DnsServers", string.Join(',', DnsServers));
            command.Parameters.AddWithValue("@ServerName", ServerName);
            command.Parameters.AddWithValue("@Timeout", Timeout);
            command.Parameters.AddWithValue("@ImapIdleTimeout", ImapIdleTimeout);
            command.Parameters.AddWithValue("@AllowRelay", AllowRelay);
            command.Parameters.AddWithValue("@DisableSmtpAuth", DisableSmtpAuth);
            command.Parameters.AddWithValue("@CheckSpf", CheckSpf);
            command.Parameters.AddWithValue("@CheckDKIM", CheckDKIM);
            command.Parameters.AddWithValue("@CheckDMARC", CheckDMARC);
            command.Parameters.AddWithValue("@BouncesFromName", BouncesFromName);
            command.Parameters.AddWithValue("@BouncesFromEmail", BouncesFromEmail);
            command.Parameters.AddWithValue("@SslProtocols", string.Join(',', SslProtocols));
            command.Parameters.AddWithValue("@SpamFolderName", SpamFolderName);
            command.Parameters.AddWithValue("@DeliveryQueuePageSize", DeliveryQueuePageSize);
            command.Parameters.AddWithValue("@AutoLockoutPageSize", AutoLockoutPageSize);
            await command.ExecuteNonQueryAsync();
            logger.LogInformation("Options updated successfully.");
        }
        catch (System.Exception e)
        {
            // Failures are logged and thrown again to the awaiting caller.
            logger.LogError(e, "Failed to update options in database.");
            throw;
        }

    }

}
