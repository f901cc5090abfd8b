/*
 * Stores mailbag records in a SQLite table named mailbags and answers routing questions about
 * them. Each row keeps its domains and valid users as comma-separated text, which every read path
 * splits, trims and turns into lists, and which the insert and update paths join back with plain
 * commas. Lookup by domain or address scans all rows in memory, while the id and record-number
 * lookups filter in SQL. Every method opens its own connection from the same connection string, so
 * no connection is shared between calls. Server availability is probed separately over a raw TCP
 * conversation.
 */
using qualetro.utils;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net.Sockets;
using System.Text;

namespace qualetro.data
{
    public class MailbagsData(
        ILogger<MailbagsData> logger,
        IConfiguration config
        )
        : IMailbagsData
    {
        /// <summary>
        /// Used only by the server probe.
        /// </summary>
        private ILogger<MailbagsData> log = logger;
        /// <summary>
        /// Taken from the "DbConn" connection string; when that is absent a relative file path is
        /// used.
        /// </summary>
        private readonly string connString = config.GetConnectionString("DbConn") ?? "Data Source=data/qualetro.dat";

        /// <summary>
        /// Reads every row and compares the domain with each entry of its DomainNames list,
        /// ignoring case; the first matching row wins and is returned fully parsed. For example,
        /// DomainNames " a.com, B.com ," becomes [a.com, B.com], so b.com matches. With no match
        /// the out value is null and the result is false.
        /// </summary>
        public bool IsMailbagDomain(string domain, out Mailbag? mailbag)
        {
            using SqliteConnection conn = new(connString);
            conn.Open();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT RecNo, Id, DomainNames, DestinationServer, DestinationPort, AcceptOnlyIfDown, ValidUsers FROM mailbags";
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                List<string> domainNames = reader["DomainNames"].ToString()!.Split(",", StringSplitOptions.RemoveEmptyEntries).Select(d => d.Trim()).ToList();
                foreach (string name in domainNames)
                {
                    if (string.Compare(name, domain, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // An empty ValidUsers column gives an empty list, which UserValid treats
                        // as accepting any user.
                        mailbag = new Mailbag()
                        {
                            RecNo = Convert.ToInt32(reader["RecNo"]),
                            Id = reader["Id"].ToString()!,
                            Domains = domainNames,
                            DestinationServer = reader["DestinationServer"].ToString()!,
                            DestinationPort = Convert.ToInt32(reader["DestinationPort"]),
                            AcceptOnlyIfDown = Convert.ToBoolean(reader["AcceptOnlyIfDown"]),
                            ValidUsers = reader["ValidUsers"].ToString()!.Trim().Split(",", StringSplitOptions.RemoveEmptyEntries).Select(u => u.Trim()).ToList()
                        };
                        return true;
                    }
                }
            }
            mailbag = default;
            return false;
        }
        /// <summary>
        /// Delegates to the domain lookup with whatever PickDomain extracts from the address.
        /// </summary>
        public bool IsMailbagAddress(string email, out Mailbag? mailbag)
        {
            string domain = email.PickDomain();
            return IsMailbagDomain(domain, out mailbag);
        }
        /// <summary>
        /// Probes an SMTP-style server: connect within 5 seconds, read the greeting, send QUIT and
        /// read the reply. The result is true once any greeting has arrived, even if the QUIT
        /// exchange later fails, and false when the connect or the first read fails or times out.
        /// </summary>
        private async Task<bool> CheckMailServer(string host, int port)
        {
            this.log.LogDebug("Checking connection with server {host}:{port}", host, port);

            // Disposed in the finally block on every exit path, including the early returns.
            TcpClient client = new();
            try
            {
                bool responseReceived = false;
                try
                {
                    // Lets a finished connect cancel the pending 5-second timer instead of leaving
                    // it running.
                    using (CancellationTokenSource cts = new())
                    {
                        var connectTask = client.ConnectAsync(host, port);
                        // WhenAny returns whichever task ends first; a connect that ends with an
                        // error also wins here, is not awaited, and its failure surfaces at the
                        // stream calls below, which throw into the catch.
                        if (await Task.WhenAny(connectTask, Task.Delay(5000, cts.Token)) == connectTask)
                        {
                            cts.Cancel();
                        }
                        else
                        {
                            // Caught below while responseReceived is still false, so the server is
                            // reported as down.
                            throw new TimeoutException("Timed out when establishing connection.");
                        }
                    }

                    NetworkStream stream = client.GetStream();
                    // A server that sends no greeting within 5 seconds counts as down
                    using CancellationTokenSource readCts = new(5000);
                    // The same 5-second token covers both reads, so the greeting and the QUIT
                    // reply share one time budget.
                    string str = await ReadResponseAsync(stream, readCts.Token);
                    log.LogDebug("Received: {str}", str);
                    // Set right after the greeting so that any later failure still yields a
                    // positive result.
                    responseReceived = true;

                    log.LogDebug("Sending QUIT");
                    await SendCommandAsync(stream, "QUIT");
                    str = await ReadResponseAsync(stream, readCts.Token);
                    log.LogDebug("Received: {str}", str);
                    client.Close();
                    log.LogDebug("Server {host}:{port} is online", host, port);
                    return true;
                }
                catch (Exception x)
                {
                    // Reached on timeout, refused connection, cancelled read or a send error; the
                    // flag alone decides the outcome.
                    log.LogError("There was an error {error}", x.GetExtendedExceptionMessage());
                    if (responseReceived)
                    {
                        log.LogError("But returning a positive result, because response was received");
                        return true;
                    }
                    else
                    {
                        log.LogError("Response was not received.  Returning negative result");
                        return false;
                    }
                }
            }
            finally
            {
                client.Dispose();
            }
        }

        /// <summary>
        /// True only when the mailbag has AcceptOnlyIfDown set and the probe succeeds; with the
        /// flag off the &amp;&amp; short-circuits, no connection is attempted and the result is
        /// false. .Result blocks the calling thread for up to roughly 10 seconds of probe timeouts.
        /// </summary>
        public bool DeliveryServerIsUp(Mailbag mailbag)
        {
            return
                    mailbag.AcceptOnlyIfDown == true
                &&  CheckMailServer(mailbag.DestinationServer, mailbag.DestinationPort).Result;
        }

        public bool UserValid(Mailbag mailbag, string email)
        {
            string user, remainder;
            // Only the user part is used, for the comparison against ValidUsers below.
            email.SplitAddress(out user, out remainder);
            if (!IsMailbagAddress(email, out mailbag)) { return false; }
            if (mailbag!.ValidUsers.Count == 0) { return true; }
            foreach (string u in mailbag!.ValidUsers)
            {
                if (string.Compare(u, user, StringComparison.OrdinalIgnoreCase) == 0) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Parses rows the same way as the domain lookup, in the order SQLite returns them since no
        /// ORDER BY is given; an empty table gives an empty list.
        /// </summary>
        public async Task<List<Mailbag>> GetMailbagsAsync()
        {
            List<Mailbag> mailbags = [];
            using SqliteConnection conn = new(this.connString);
            await conn.OpenAsync();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT RecNo, Id, DomainNames, DestinationServer, DestinationPort, AcceptOnlyIfDown, ValidUsers FROM mailbags";
            using SqliteDataReader reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                List<string> domainNames = reader["DomainNames"].ToString()!.Split(",", StringSplitOptions.RemoveEmptyEntries).Select(d => d.Trim()).ToList();
                Mailbag mailbag = new()
                {
                    RecNo = Convert.ToInt32(reader["RecNo"]),
                    Id = reader["Id"].ToString()!,
                    Domains = domainNames,
                    DestinationServer = reader["DestinationServer"].ToString()!,
                    DestinationPort = Convert.ToInt32(reader["DestinationPort"]),
                    AcceptOnlyIfDown = Convert.ToBoolean(reader["AcceptOnlyIfDown"]),
                    ValidUsers = reader["ValidUsers"].ToString()!.Trim().Split(",", StringSplitOptions.RemoveEmptyEntries).Select(u => u.Trim()).ToList()
                };
                mailbags.Add(mailbag);
            }
            return mailbags;
        }

        /// <summary>
        /// Rewrites every column of the row whose RecNo matches; lists are stored joined with
        /// commas and no spaces, which the read paths split and trim back. Returns the affected row
        /// count, 0 when no row has that RecNo.
        /// </summary>
        public async Task<int> UpdateMailbagAsync(Mailbag mailbag)
        {
            using SqliteConnection conn = new(this.connString);
            await conn.OpenAsync();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE mailbags SET Id=@Id, DomainNames=@DomainNames, DestinationServer=@DestinationServer, DestinationPort=@DestinationPort, AcceptOnlyIfDown=@AcceptOnlyIfDown, ValidUsers=@ValidUsers WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@RecNo", mailbag.RecNo);
            cmd.Parameters.AddWithValue("@Id", mailbag.Id);
            cmd.Parameters.AddWithValue("@DomainNames", string.Join(",", mailbag.Domains));
            cmd.Parameters.AddWithValue("@DestinationServer", mailbag.DestinationServer);
            cmd.Parameters.AddWithValue("@DestinationPort", mailbag.DestinationPort);
            cmd.Parameters.AddWithValue("@AcceptOnlyIfDown", mailbag.AcceptOnlyIfDown);
            cmd.Parameters.AddWithValue("@ValidUsers", string.Join(",", mailbag.ValidUsers));
            return await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// RecNo is not in the column list, so the mailbag's RecNo is not written by this insert.
        /// Returns the affected row count.
        /// </summary>
        public async Task<int> InsertMailbag(Mailbag mailbag)
        {
            using SqliteConnection conn = new(this.connString);
            await conn.OpenAsync();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO mailbags (Id, DomainNames, DestinationServer, DestinationPort, AcceptOnlyIfDown, ValidUsers) VALUES (@Id, @DomainNames, @DestinationServer, @DestinationPort, @AcceptOnlyIfDown, @ValidUsers)";
            cmd.Parameters.AddWithValue("@Id", mailbag.Id);
            cmd.Parameters.AddWithValue("@DomainNames", string.Join(",", mailbag.Domains));
            cmd.Parameters.AddWithValue("@DestinationServer", mailbag.DestinationServer);
            cmd.Parameters.AddWithValue("@DestinationPort", mailbag.DestinationPort);
            cmd.Parameters.AddWithValue("@AcceptOnlyIfDown", mailbag.AcceptOnlyIfDown);
            cmd.Parameters.AddWithValue("@ValidUsers", string.Join(",", mailbag.ValidUsers));
            return await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns the number of rows removed, 0 when no row has that RecNo.
        /// </summary>
        public async Task<int> DeleteMailbagAsync(int recNo)
        {
            using SqliteConnection conn = new(this.connString);
            await conn.OpenAsync();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM mailbags WHERE RecNo=@recNo";
            cmd.Parameters.AddWithValue("@recNo", recNo);
            return await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns ids only, in the order SQLite yields them, without parsing the other columns.
        /// </summary>
        public async Task<List<string>> GetMailbagIdsAsync()
        {
            List<string> mailbagIds = [];
            using SqliteConnection conn = new(this.connString);
            await conn.OpenAsync();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Id FROM mailbags";
            using SqliteDataReader reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                mailbagIds.Add(reader["Id"].ToString()!);
            }
            return mailbagIds;            
        }

        /// <summary>
        /// Only the first matching row is read, so if several rows share an Id the others are
        /// ignored; null when none matches.
        /// </summary>
        public async Task<Mailbag?> GetMailbagByIdAsync(string id)
        {
            using SqliteConnection conn = new(this.connString);
            await conn.OpenAsync();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT RecNo, Id, DomainNames, DestinationServer, DestinationPort, AcceptOnlyIfDown, ValidUsers FROM mailbags WHERE Id=@Id";
            cmd.Parameters.AddWithValue("@Id", id);
            using SqliteDataReader reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                List<string> domainNames = reader["DomainNames"].ToString()!.Split(",", StringSplitOptions.RemoveEmptyEntries).Select(d => d.Trim()).ToList();
                return new Mailbag()
                {
                    RecNo = Convert.ToInt32(reader["RecNo"]),
                    Id = reader["Id"].ToString()!,
                    Domains = domainNames,
                    DestinationServer = reader["DestinationServer"].ToString()!,
                    DestinationPort = Convert.ToInt32(reader["DestinationPort"]),
                    AcceptOnlyIfDown = Convert.ToBoolean(reader["AcceptOnlyIfDown"]),
                    ValidUsers = reader["ValidUsers"].ToString()!.Trim().Split(",", StringSplitOptions.RemoveEmptyEntries).Select(u => u.Trim()).ToList()
                };
            }
            return null;
        }
        public async Task<Mailbag?> GetMailbagByRecNoAsync(int? recNo)
        {
            // A null record number returns null without opening a connection.
            if (recNo == null) { return null; }
            using SqliteConnection conn = new(this.connString);
            await conn.OpenAsync();
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT RecNo, Id, DomainNames, DestinationServer, DestinationPort, AcceptOnlyIfDown, ValidUsers FROM mailbags WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@RecNo", recNo);
            using SqliteDataReader reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                List<string> domainNames = reader["DomainNames"].ToString()!.Split(",", StringSplitOptions.RemoveEmptyEntries).Select(d => d.Trim()).ToList();
                return new Mailbag()
                {
                    RecNo = Convert.ToInt32(reader["RecNo"]),
                    Id = reader["Id"].ToString()!,
                    Domains = domainNames,
                    DestinationServer = reader["DestinationServer"].ToString()!,
                    DestinationPort = Convert.ToInt32(reader["DestinationPort"]),
                    AcceptOnlyIfDown = Convert.ToBoolean(reader["AcceptOnlyIfDown"]),
                    ValidUsers = reader["ValidUsers"].ToString()!.Trim().Split(",", StringSplitOptions.RemoveEmptyEntries).Select(u => u.Trim()).ToList()
                };
            }
            return null;
        }

        /// <summary>
        /// Returns what a single read delivers, at most 1024 bytes decoded as UTF-8 and trimmed; a
        /// reply split across reads is only partly returned, and a closed stream gives an empty
        /// string.
        /// </summary>
        internal static async Task<string> ReadResponseAsync(Stream stream, CancellationToken token)
        {
            byte[] buffer = new byte[1024];
            int c = await stream.ReadAsync(buffer, token);
            return Encoding.UTF8.GetString(buffer, 0, c).Trim();
        }
          /// <summary>
          /// Appends CRLF, the line ending SMTP commands use, and flushes so the command is sent
          /// before the caller waits for a reply.
          /// </summary>
          internal static async Task SendCommandAsync(Stream stream, string str)
        {
            await stream.WriteAsync(Encoding.UTF8.GetBytes(str + "\r\n"));
            await stream.FlushAsync();
        }
   }
}
