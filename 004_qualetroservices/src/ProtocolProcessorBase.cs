/*
 * Frames one client session for the SMTP, POP3 and IMAP processors. ProtocolProcessorFactory sets
 * the timeouts and TLS protocols, then assigns ASocket, whose setter records both endpoints and
 * opens a line reader and writer over a NetworkStream. RunService registers the processor in the
 * shared connection list, counts the connection, classifies the peer as trusted or banned and runs
 * the protocol's Execute. SwitchToSSL replaces the reader and writer with ones over an SslStream
 * on the same NetworkStream, so every later SendLine and ReceiveLine goes through TLS. Both of
 * those pass each line to WriteToLog. Whatever Execute does, RunService's finally block removes
 * the processor from the list and releases the streams and socket.
 */
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using qualetro.abuseipdb;
using qualetro.data;
using qualetro.net;
using qualetro.openai;
using qualetro.utils;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace qualetro.services
{
    /// <summary>
    /// Base of the SMTP, POP3 and IMAP processors: the socket, its line reader and writer, TLS, the
    /// protocol log and the session frame around Execute.
    /// </summary>
    public abstract class ProtocolProcessorBase : IProtocolProcessor
    {
        /// <summary>
        /// Injected services kept for the derived processors. Of them, this class itself uses only
        /// logger, config, connectionList, helpers, addressFilters, certificate and
        /// connectionStats.
        /// </summary>
        protected readonly ILogger<IProtocolProcessor> logger;
        protected readonly IConfiguration config;
        protected readonly ConnectionList connectionList;
        protected readonly IHelpers helpers;
        protected readonly IAddressFilters addressFilters;
        protected readonly IMailHandler mailHandler;
        protected readonly IAutoLockout autoLockout;
        protected readonly ICertificate certificate;
        protected readonly IAccountList accountList;
        protected readonly IAbuseIPDbSettings abSettings;
        protected readonly IOptions options;
        protected readonly IServices services;
        protected readonly ISpamAssassinSettings saSettings;
        protected readonly IOpenAISettings openAISettings;
        protected readonly IAbuseIPDBHandler abuseIPDBHandler;
        protected readonly IOpenAIProcessor openAIProcessor;
        protected readonly ILoginsLogHandler loginsLogHandler;
        protected readonly IHubContext<MessageHub> hubContext;
        protected readonly IConnectionStats connectionStats;

        /// <summary>
        /// Invariant culture, so text handling in the derived processors does not depend on the
        /// server's locale.
        /// </summary>
        protected CultureInfo cultureInfo = CultureInfo.InvariantCulture;
        protected int commandsReceived;
        /// <summary>
        /// Set together with IsSecure by SwitchToSSL once the handshake has succeeded.
        /// </summary>
        protected bool startTlsActive;
        protected SslStream? sslStream;
        /// <summary>
        /// Reader and Writer stay null until ASocket is given a non-null socket, and SwitchToSSL
        /// replaces them. Using them before that throws a NullReferenceException.
        /// </summary>
        protected SimpleReader Reader { get; set; } = null!;
        protected SimpleWriter Writer { get; set; } = null!;

        /// <summary>
        /// Created with ownsSocket true, so disposing this stream also closes the socket.
        /// </summary>
        private NetworkStream? networkStream;
        private Socket? socket;
        /// <summary>
        /// Both protocol log settings are read once in the constructor, so changing them in the
        /// configuration only affects processors created afterwards.
        /// </summary>
        private readonly bool useProtocolLogs;
        private readonly string protocolLogsPath;

        protected ProtocolProcessorBase(ILogger<IProtocolProcessor> logger, IConfiguration config, ConnectionList connectionList,
            IHelpers helpers, IAddressFilters addressFilters, IMailHandler mailHandler, IAutoLockout autoLockout,
            ICertificate certificate, IAccountList accountList, IAbuseIPDbSettings abSettings, IOptions options,
            IServices services, ISpamAssassinSettings saSettings, IOpenAISettings openAISettings,
            IAbuseIPDBHandler abuseIPDBHandler, IOpenAIProcessor openAIProcessor, ILoginsLogHandler loginsLogHandler,
            IHubContext<MessageHub> hubContext, IConnectionStats connectionStats)
        {
            this.logger = logger;
            this.config = config;
            this.connectionList = connectionList;
            this.helpers = helpers;
            this.addressFilters = addressFilters;
            this.mailHandler = mailHandler;
            this.autoLockout = autoLockout;
            this.certificate = certificate;
            this.accountList = accountList;
            this.abSettings = abSettings;
            this.options = options;
            this.services = services;
            this.saSettings = saSettings;
            this.openAISettings = openAISettings;
            this.abuseIPDBHandler = abuseIPDBHandler;
            this.openAIProcessor = openAIProcessor;
            this.loginsLogHandler = loginsLogHandler;
            this.hubContext = hubContext;
            this.connectionStats = connectionStats;
            // The same keys as MailHandler.CreateProtocolLogsDirectory and ClearProtocolLogs.
            useProtocolLogs = config.GetValue<bool?>("Storage:UseProtocolLogs") ?? false;
            // The default is a relative path, resolved against the process's working directory.
            protocolLogsPath = config.GetValue<string>("Storage:ProtocolLogsPath") ?? "logs/proto/";
        }

        public ServerProtocols ProtocolType { get; set; }
        public Account? Account { get; set; }
        public SslProtocols SslProtocols { get; set; }
        public CancellationToken CancellationToken { get; set; }
        public int Id { get; set; }
        public bool SslError { get; set; }
        public bool InIdleState { get; set; }
        /// <summary>
        /// Timeout and ImapIdleTimeout are in seconds; they are multiplied by 1000 when set as the
        /// socket's ReceiveTimeout.
        /// </summary>
        public int Timeout { get; set; }
        public int ImapIdleTimeout { get; set; }
        public string Peer { get; set; } = string.Empty;
        public bool IsIPv6 { get; set; }
        public int RemotePort { get; set; }
        /// <summary>
        /// Fixed when the processor is constructed. It names the protocol log file and is the start
        /// point of Span.
        /// </summary>
        public DateTime StartDateTime { get; } = DateTime.Now;
        public string LocalPeer { get; set; } = string.Empty;
        public int LocalPort { get; set; }
        public bool IsSecure { get; set; }
        public bool IsSecondary { get; set; }
        public bool IsTrusted { get; set; }
        public bool IsBanned { get; set; }
        /// <summary>
        /// Fractional seconds since construction, for example 2.5 after two and a half seconds.
        /// </summary>
        public double Span => (DateTime.Now - StartDateTime).TotalSeconds;

        /// <summary>
        /// Setting the socket takes the peer's and our own address from it and opens the line
        /// reader and writer over it.
        /// </summary>
        public Socket? ASocket
        {
            get => socket;
            set
            {
                socket = value;
                if (socket == null) return;
                // The casts assume a connected TCP socket; an unconnected socket has no endpoints
                // here and the setter would throw.
                var remote = (IPEndPoint)socket.RemoteEndPoint!;
                var local = (IPEndPoint)socket.LocalEndPoint!;
                // Peers on a dual mode listener arrive as IPv4-mapped IPv6 addresses.
                var remoteAddress = remote.Address.IsIPv4MappedToIPv6 ? remote.Address.MapToIPv4() : remote.Address;
                Peer = remoteAddress.ToString();
                IsIPv6 = remoteAddress.AddressFamily == AddressFamily.InterNetworkV6;
                RemotePort = remote.Port;
                LocalPeer = (local.Address.IsIPv4MappedToIPv6 ? local.Address.MapToIPv4() : local.Address).ToString();
                LocalPort = local.Port;
                networkStream = new NetworkStream(socket, true);
                Reader = new SimpleReader(networkStream);
                // AutoFlush makes each Write go out at once, so a reply reaches the client before
                // the next read waits.
                Writer = new SimpleWriter(networkStream) { AutoFlush = true };
            }
        }

        public abstract void Execute();

        public void RunService()
        {
            // The connection list is shared by the threads of all sessions, so each Add and Remove
            // takes its lock.
            lock (connectionList)
            {
                connectionList.Add(this);
            }
            try
            {
                // RunService is synchronous, so the async counter is waited on here before the
                // session starts.
                connectionStats.IncrementTotal(ProtocolType).GetAwaiter().GetResult();
                // Trusted and banned are both decided before Execute, so the protocol code can
                // read them from its first reply onward.
                IsTrusted = addressFilters.IsTrusted(Peer);
                IsBanned = addressFilters.IsBanned(Peer);
                Execute();
            }
            catch (Exception ex)
            {
                // A read that exceeds ReceiveTimeout also ends up here as an exception. It ends
                // the session like any other error, and is logged as a warning without the stack.
                logger.LogWarning("{ProtocolType} connection {Id} from {Peer} ended: {message}", ProtocolType, Id, Peer, ex.Message);
            }
            finally
            {
                lock (connectionList)
                {
                    connectionList.Remove(this);
                }
                // Because the SslStream was created with leaveInnerStreamOpen false, disposing it
                // also closes networkStream. The next two calls cover sessions that never switched
                // to TLS.
                sslStream?.Dispose();
                networkStream?.Dispose();
                socket?.Close();
            }
        }

        /// <summary>
        /// Server side TLS handshake on the connection (STARTTLS, or at once on a Secure binding);
        /// the reader and writer then go through the TLS stream. Throws when the handshake fails.
        /// </summary>
        protected internal void SwitchToSSL()
        {
            // The handshake reads from the socket, so setting the timeout first makes a stalled
            // client fail after Timeout seconds.
            socket!.ReceiveTimeout = Timeout * 1000;
            sslStream = new SslStream(networkStream!, false);
            // No client certificate is requested and revocation is not checked. If SslProtocols is
            // None, because no configured name parsed, .NET lets the operating system choose the
            // protocol versions.
            sslStream.AuthenticateAsServer(certificate.Cert, false, SslProtocols, false);
            // The new reader and writer replace the plain ones, so every later SendLine and
            // ReceiveLine goes through the TLS stream.
            Reader = new SimpleReader(sslStream);
            Writer = new SimpleWriter(sslStream) { AutoFlush = true };
            startTlsActive = true;
            IsSecure = true;
        }

        public void SendLine(string str)
        {
            // Adds CRLF as the line end, so the string passed in must not end with its own line
            // break.
            Writer.Write(str + "\r\n");
            // The log gets the line without CRLF, prefixed "S: " for server lines, as ReceiveLine
            // uses "C: " for client lines.
            WriteToLog("S: " + str);
        }

        /// <summary>
        /// Used for the last reply before closing; SendLine already writes and flushes at once.
        /// </summary>
        protected void SendLineSync(string str)
        {
            SendLine(str);
        }

        public string? ReceiveLine(bool skipLog = false)
        {
            // The timeout is recomputed before every read, so entering or leaving IMAP IDLE takes
            // effect on the next line. For example, a Timeout of 60 becomes 60000 ms.
            socket!.ReceiveTimeout = (InIdleState ? ImapIdleTimeout : Timeout) * 1000;
            var line = Reader.ReadLine();
            // skipLog lets a caller keep a line out of the protocol log.
            if (!skipLog)
                WriteToLog("C: " + line);
            return line;
        }

        /// <summary>
        /// Appends to this connection's file in Storage:ProtocolLogsPath when Storage:UseProtocolLogs
        /// is on.
        /// </summary>
        public void WriteToLog(string message)
        {
            // A disabled log costs only this test.
            if (!useProtocolLogs) return;
            try
            {
                // The name combines the protocol, the start time to the millisecond, Id and remote
                // port, so each connection appends to its own file.
                var fileName = Path.Combine(protocolLogsPath, $"{ProtocolType}_{StartDateTime:yyyyMMddHHmmssfff}_{Id}_{RemotePort}.log");
                File.AppendAllText(fileName, $"{DateTime.Now:HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
            catch (Exception ex)
            {
                // A failed write is only logged, and the session goes on.
                logger.LogError("Error writing protocol log: {message}", ex.Message);
            }
        }

        /// <summary>
        /// The text after the reply code of the first line: host name and the service's greeting.
        /// </summary>
        protected string GenerateGreeting(string greeting)
        {
            // If GetLocalhost returns "mail.example.com" and the greeting is "ready", the result
            // is "mail.example.com ready".
            return $"{helpers.GetLocalhost()} {greeting}";
        }

        /// <summary>
        /// The part in parentheses of the Received header: server name and version.
        /// </summary>
        protected string GenerateHeaderParameter(string serverName)
        {
            // Trim removes the stray space when one part is empty, so an empty version number
            // gives just the server name.
            return $"{serverName} {StringUtils.GetVersionNumber()}".Trim();
        }
    }
}
