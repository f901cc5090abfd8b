/*
 * Stores listening endpoints per service in the SQLite Bindings table. GetBindingsByProtocol maps
 * a protocol to one of the service type strings "smtp", "pop3" or "imap" and loads the matching
 * rows through LoadBindings. The update, add and delete methods each write a single row, with
 * update and delete keyed by RecNo. Each database method logs any exception and rethrows it, so
 * callers see a failure rather than an empty result. All methods share one connection supplied at
 * construction and never open or close it.
 */
using qualetro.data;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace qualetro.services
{
    /// <summary>
    /// Contains methods for <see cref="Bindings"/>
    /// </summary>
    public class Bindings : IBindings
    {
        private readonly ILogger<Bindings> _logger;
        private readonly SqliteConnection? _conn;

        /// <summary>
        /// Constructor for <see cref="Bindings"/>
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="conn"></param>
        public Bindings(ILogger<Bindings> logger, SqliteConnection? conn)
        {
            _logger = logger;
            _conn = conn;
        }



        /// <summary>
        /// Method for <see cref="Bindings"/> to get the list of bindings for a specific protocol.
        /// </summary>
        /// <param name="protocol"></param>
        /// <returns></returns>
        public List<Binding> GetBindingsByProtocol(ServerProtocols protocol)
        {
            // The empty list is replaced in each handled case; any other protocol throws
            // NotImplementedException instead of returning it.
            var bindings = new List<Binding>();

            switch (protocol)
            {
                case ServerProtocols.Smtp:
                    // Rows are found only when their stored ServiceType equals these literals, for
                    // example "pop3" rather than "pop".
                    bindings = LoadBindings("smtp");
                    break;
                case ServerProtocols.Pop:
                    bindings = LoadBindings("pop3");
                    break;
                case ServerProtocols.Imap:
                    bindings = LoadBindings("imap");
                    break;
                default:
                    throw new NotImplementedException();
            }

            return bindings;
        }

        public List<Binding> LoadBindings(string serviceType)
        {
            var bindings = new List<Binding>();

            // Read errors are logged and passed on to the caller, which otherwise could not tell
            // a failed read from having no bindings.
            try
            {
                using var cmd = _conn.CreateCommand();

                // The ordinal reads below depend on this column order: 0 RecNo, 1 IPAddress, 2
                // Port, 3 DualMode, 4 Secure, 5 Secondary. Reordering the SELECT means changing
                // those indexes too.
                cmd.CommandText = "SELECT RecNo, IPAddress, Port, DualMode, Secure, Secondary FROM Bindings WHERE ServiceType=@serviceType";
                cmd.Parameters.AddWithValue("@serviceType", serviceType);

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // ServiceType is filled from the argument rather than read from the row.
                        var binding = new Binding
                        {
                            RecNo = reader.GetInt32(0),
                            ServiceType = serviceType,
                            IPAddress = reader.GetString(1),
                            Port = reader.GetInt32(2),
                            DualMode = reader.GetBoolean(3),
                            Secure = reader.GetBoolean(4),
                            Secondary = reader.GetBoolean(5)
                        };

                        bindings.Add(binding);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading bindings for {ServiceType}", serviceType);
                throw;
            }

            return bindings;
        }

        public async Task UpdateBindingAsync(Binding binding)
        {
            // Failures are logged and passed on to the caller.
            try
            {
                using var cmd = _conn.CreateCommand();

                // Every column is overwritten, ServiceType included, so an update can move a
                // binding to another service. A RecNo with no row changes nothing and raises no
                // error.
                cmd.CommandText = "UPDATE Bindings SET ServiceType=@ServiceType, IPAddress=@ipAddress, Port=@port, DualMode=@dualMode, Secure=@secure, Secondary=@secondary WHERE RecNo=@recNo";
                cmd.Parameters.AddWithValue("@ServiceType", binding.ServiceType);
                cmd.Parameters.AddWithValue("@ipAddress", binding.IPAddress);
                cmd.Parameters.AddWithValue("@port", binding.Port);
                cmd.Parameters.AddWithValue("@dualMode", binding.DualMode);
                cmd.Parameters.AddWithValue("@secure", binding.Secure);
                cmd.Parameters.AddWithValue("@secondary", binding.Secondary);
                cmd.Parameters.AddWithValue("@recNo", binding.RecNo);

                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating binding for service {ServiceType}", binding.RecNo);
                throw;
            }
        }

        public async Task AddBindingAsync(Binding binding)
        {
            // Failures are logged and passed on to the caller. The new RecNo is not returned.
            try
            {
                using var cmd = _conn.CreateCommand();

                // RecNo is not part of the insert, so binding.RecNo is ignored and left unchanged
                // afterwards.
                cmd.CommandText = "INSERT INTO Bindings (ServiceType, IPAddress, Port, DualMode, Secure, Secondary) VALUES (@ServiceType, @ipAddress, @port, @dualMode, @secure, @secondary)";
                cmd.Parameters.AddWithValue("@ServiceType", binding.ServiceType);
                cmd.Parameters.AddWithValue("@ipAddress", binding.IPAddress);
                cmd.Parameters.AddWithValue("@port", binding.Port);
                cmd.Parameters.AddWithValue("@dualMode", binding.DualMode);
                cmd.Parameters.AddWithValue("@secure", binding.Secure);
                cmd.Parameters.AddWithValue("@secondary", binding.Secondary);

                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding binding for service {ServiceType}", binding.ServiceType);
                throw;
            }
        }

        public async Task DeleteBindingAsync(int recNo)
        {
            try
            {
                using var cmd = _conn.CreateCommand();

                // A RecNo with no row deletes nothing and raises no error.
                cmd.CommandText = "DELETE FROM Bindings WHERE RecNo=@recNo";
                cmd.Parameters.AddWithValue("@recNo", recNo);

                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting binding with RecNo {RecNo}", recNo);
                throw;
            }
        }
    }

    /// <summary>
    /// One endpoint row: RecNo identifies it for update and delete, and ServiceType holds one of
    /// the strings LoadBindings queries by.
    /// </summary>
    public class Binding
    {
        public int RecNo { get; set; }

        public string ServiceType { get; set; } = string.Empty;

        public string IPAddress { get; set; } = string.Empty;

        public int Port { get; set; }

        public bool DualMode { get; set; }

        public bool Secure { get; set; }

        public bool Secondary { get; set; }

        public override string ToString()
        {
            return $"{IPAddress}:{Port} (Dual: {DualMode}, Secure: {Secure}, Secondary: {Secondary})";
        }
    }
}
