/*
 * Builds the processor for one accepted connection. The protocol processor is resolved from the
 * service provider. The timeouts and the TLS protocol names from IOptions are copied onto it. The
 * socket is then attached and, on a secure binding, the TLS handshake runs before the processor is
 * returned. A failed handshake does not throw: it is logged, the processor is marked with SslError
 * and its socket closed.
 */
using System.Net.Sockets;
using System.Security.Authentication;
using qualetro.data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace qualetro.services
{
    /// <summary>
    /// Makes the processor for one accepted connection, with the settings of IOptions.
    /// </summary>
    public class ProtocolProcessorFactory : IProtocolProcessorFactory
    {
        private readonly IServiceProvider serviceProvider;
        private readonly IOptions options;
        private readonly ILogger<ProtocolProcessorFactory> logger;

        public ProtocolProcessorFactory(IServiceProvider serviceProvider, IOptions options, ILogger<ProtocolProcessorFactory> logger)
        {
            this.serviceProvider = serviceProvider;
            this.options = options;
            this.logger = logger;
        }

        public IProtocolProcessor CreateProcessor(ServerProtocols protocol, bool isSecondary, bool isSecure, Socket? socket, CancellationToken cancellationToken)
        {
            // A protocol value other than the three listed throws NotImplementedException.
            ProtocolProcessorBase processor = protocol switch
            {
                ServerProtocols.Pop => serviceProvider.GetRequiredService<PopProtocolProcessor>(),
                ServerProtocols.Smtp => serviceProvider.GetRequiredService<SmtpProtocolProcessor>(),
                ServerProtocols.Imap => serviceProvider.GetRequiredService<ImapProtocolProcessor>(),
                _ => throw new NotImplementedException()
            };

            processor.IsSecondary = isSecondary;
            processor.CancellationToken = cancellationToken;
            processor.Timeout = options.Timeout;
            processor.ImapIdleTimeout = options.ImapIdleTimeout;
            // Each name is trimmed and parsed case-insensitively, and unknown names are skipped.
            // The results are OR-ed together, so "tls12, Tls13" gives Tls12 | Tls13.
            foreach (var name in options.SslProtocols)
            {
                if (Enum.TryParse<SslProtocols>(name.Trim(), true, out var sslProtocol))
                    processor.SslProtocols |= sslProtocol;
            }
            // The socket goes in after the settings; its setter opens the stream that SwitchToSSL
            // wraps.
            processor.ASocket = socket;

            // A Secure binding (implicit TLS) starts with the handshake.
            if (isSecure && socket != null)
            {
                try
                {
                    processor.SwitchToSSL();
                }
                catch (Exception ex)
                {
                    logger.LogError("TLS handshake with {Peer} failed: {message}", processor.Peer, ex.Message);
                    // The processor is still returned; SslError lets the caller tell that the
                    // connection is already closed.
                    processor.SslError = true;
                    socket.Close();
                }
            }

            return processor;
        }
    }
}
