/*
 * Declares one client session for a POP, SMTP or IMAP connection. It holds the socket, account,
 * TLS protocols, cancellation token and the peer and local endpoints. It also offers line-based
 * send and receive with logging, timeouts, and flags for secure, secondary, trusted, banned and
 * IDLE states.
 */
using System.Net.Sockets;
using System.Security.Authentication;
using qualetro.data;

namespace qualetro.services
{
    public interface IProtocolProcessor
    {
        ServerProtocols ProtocolType { get; set; }

        Account? Account { get; set; }

        SslProtocols SslProtocols { get; set; }

        Socket? ASocket { get; set; }

        CancellationToken CancellationToken { get; set; }

        int Id { get; set; }
        bool SslError { get;   set; }
        bool InIdleState { get; set; }

        void WriteToLog (string message);

        /// <summary>
        /// The return is nullable, so callers must handle null, and skipLog is chosen on each call.
        /// </summary>
        string? ReceiveLine (bool skipLog = false);

        int Timeout { get; set; }

        int ImapIdleTimeout { get; set; }

        string Peer { get; set; }

        bool IsIPv6 { get; set; }

        int RemotePort { get; set; }

        DateTime StartDateTime { get; }

        string LocalPeer { get; set; }

        int LocalPort { get; set; }

        bool IsSecure { get; set; }

        bool IsSecondary { get; set; }
        bool IsTrusted { get; set; }
        bool IsBanned { get; set; }

        void SendLine (string str);

        double Span { get; }

        void Execute ();

        void RunService ();
    }
}
