/*
 * Holds the relay host settings in memory, loaded from a single row when constructed. Without that
 * row the defaults stay: disabled, port 25, empty host, credentials and domain list. UpdateAsync
 * writes every property back, joining Domains into one comma list. Unlike
 * Services.UpdateServiceAsync, it rethrows a failed write after logging it.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace qualetro.services
{
    /// <summary>
    /// The relay host settings, the row RecNo=1 of the smartserver table, read once when
    /// constructed and written back by UpdateAsync. Domains is stored as a comma list.
    /// </summary>
    public class SmartServer : ISmartServer
    {
        private readonly SqliteConnection conn;
        private readonly ILogger<SmartServer> logger;

        public List<string> Domains { get; set; } = [];
        public bool Enable { get; set; }
        public string Host { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public int Port { get; set; } = 25;
        public string UserName { get; set; } = string.Empty;

        public SmartServer(ILogger<SmartServer> logger, SqliteConnection connection)
        {
            conn = connection;
            this.logger = logger;
            Load();
        }

        private void Load()
        {
            using var cmd = conn.CreateCommand();
            // Only the row with RecNo 1 is read; any other rows are ignored.
            cmd.CommandText = "SELECT Enable, Host, Port, UserName, Password, Domains FROM smartserver WHERE RecNo=1";
            using var reader = cmd.ExecuteReader();
            // With no matching row nothing is assigned, and the property defaults remain.
            if (reader.Read())
            {
                Enable = reader.GetBoolean(0);
                Host = reader.GetString(1);
                Port = reader.GetInt32(2);
                UserName = reader.GetString(3);
                Password = reader.GetString(4);
                // An empty list means the relay host is used for all domains.
                Domains = reader.GetString(5).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            }
        }

        public async Task UpdateAsync()
        {
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE smartserver SET Enable=@enable, Host=@host, Port=@port, UserName=@userName, Password=@password, Domains=@domains WHERE RecNo=1";
                cmd.Parameters.AddWithValue("@enable", Enable);
                cmd.Parameters.AddWithValue("@host", Host);
                cmd.Parameters.AddWithValue("@port", Port);
                cmd.Parameters.AddWithValue("@userName", UserName);
                cmd.Parameters.AddWithValue("@password", Password);
                // Joined with a bare comma, which Load splits again. For example, ["a.com",
                // "b.com"] is stored as "a.com,b.com", and " a.com, ,b.com" loads back as the same
                // two entries.
                cmd.Parameters.AddWithValue("@domains", string.Join(',', Domains));
                // If row RecNo 1 does not exist, no row is updated and no error is raised.
                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error updating smart server configuration");
                // The exception is rethrown after logging, so the caller learns that the settings
                // were not saved.
                throw;
            }
        }
    }
}
