/*
 * Loads the SMTP, POP3 and IMAP settings from the services table into three properties when
 * constructed, matching rows by their ServiceType text. A service without a row keeps its default:
 * disabled, an empty greeting and a Limit of 0. GetServiceByProtocol maps the protocol enum to
 * those properties. UpdateServiceAsync writes one service back and, only if the write does not
 * throw, replaces the property in memory.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace qualetro.services
{
    /// <summary>
    /// The SMTP, POP3 and IMAP service settings, one row each in the services table, read once when
    /// constructed and written back by UpdateServiceAsync.
    /// </summary>
    public class Services : IServices
    {
        /// <summary>
        /// Load runs in the constructor, so the connection must already be open when Services is
        /// created.
        /// </summary>
        private readonly SqliteConnection conn;
        private readonly ILogger<Services> logger;

        public Service? Smtp { get; set; } = new Service { ServiceType = "smtp" };
        public Service? Pop { get; set; } = new Service { ServiceType = "pop3" };
        public Service? Imap { get; set; } = new Service { ServiceType = "imap" };

        public Services(ILogger<Services> logger, SqliteConnection connection)
        {
            conn = connection;
            this.logger = logger;
            Load();
        }

        private void Load()
        {
            using var cmd = conn.CreateCommand();
            // Limit is quoted because LIMIT is an SQL keyword.
            cmd.CommandText = "SELECT ServiceType, Enable, Greeting, \"Limit\" FROM services";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // A row with an unrecognised ServiceType is dropped by Assign. If two rows share a
                // type, the later one read wins.
                Assign(new Service
                {
                    ServiceType = reader.GetString(0),
                    Enable = reader.GetBoolean(1),
                    Greeting = reader.GetString(2),
                    Limit = reader.GetInt32(3)
                });
            }
        }

        /// <summary>
        /// The ServiceType values are those of the Bindings table.
        /// </summary>
        private void Assign(Service service)
        {
            // Matching is exact and case-sensitive, so a row typed "SMTP" is ignored.
            switch (service.ServiceType)
            {
                case "smtp":
                    Smtp = service;
                    break;
                case "pop3":
                    Pop = service;
                    break;
                case "imap":
                    Imap = service;
                    break;
            }
        }

        public Service GetServiceByProtocol(ServerProtocols protocol)
        {
            // Any protocol other than the three throws NotImplementedException.
            return protocol switch
            {
                ServerProtocols.Smtp => Smtp!,
                ServerProtocols.Pop => Pop!,
                ServerProtocols.Imap => Imap!,
                _ => throw new NotImplementedException()
            };
        }

        public async Task UpdateServiceAsync(Service service)
        {
            try
            {
                using var cmd = conn.CreateCommand();
                // If no row has this ServiceType, the update changes nothing and raises no error,
                // yet Assign below still stores the service in memory.
                cmd.CommandText = "UPDATE services SET Enable=@enable, Greeting=@greeting, \"Limit\"=@limit WHERE ServiceType=@serviceType";
                cmd.Parameters.AddWithValue("@enable", service.Enable);
                cmd.Parameters.AddWithValue("@greeting", service.Greeting);
                cmd.Parameters.AddWithValue("@limit", service.Limit);
                cmd.Parameters.AddWithValue("@serviceType", service.ServiceType);
                await cmd.ExecuteNonQueryAsync();
                // Runs only after the UPDATE completed, so a failed write leaves the in-memory
                // setting unchanged.
                Assign(service);
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so the caller sees no failure.
                logger.LogError(ex, "Error updating service {ServiceType}", service.ServiceType);
            }
        }
    }

    public class Service
    {
        public string ServiceType { get; set; } = string.Empty;

        public bool Enable { get; set; }

        public string Greeting { get; set; } = string.Empty;

        public int Limit { get; set; }
    }
}
