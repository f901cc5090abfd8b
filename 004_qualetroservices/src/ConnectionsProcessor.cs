using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using utils = qualetro.utils;
using Microsoft.Extensions.Logging;

namespace qualetro.services
{
    /// <summary>
    /// Process connection requests
    /// </summary>
    public class ConnectionsProcessor
    {
        private ILogger<IServer> m_logger;
        private IProtocolProcessorFactory m_protocolProcessorFactory;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger">An instance of an object that implements ILogger</param>
        /// <param name="protocolProcessorFactory">An instance of an object that implements IProtocolProcessorFactory</param>
        public ConnectionsProcessor(ILogger<IServer> logger, IProtocolProcessorFactory protocolProcessorFactory)
        {
            m_logger = logger;
            m_protocolProcessorFactory = protocolProcessorFactory;
        }

        /// <summary>
        /// TCP listener that handles incoming connections
        /// </summary>
        public TcpListener Listener
        {
            // This must be assigned and started before ProcessConnectionsAsync runs, because each
            // accept uses it.
            get;
            set;
        }

        /// <summary>
        /// Process incoming connection requests
        /// </summary>
        /// <param name="protocolType">The type of service</param>
        /// <param name="binding">The IP address and port we listen on</param>
        /// <param name="token">Cancellation token</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task ProcessConnectionsAsync(ServerProtocols protocolType, Binding binding, System.Threading.CancellationToken token)
        {
            try
            {
                var isSecondary = binding.Secondary;
                if (isSecondary)
                {
                    m_logger.LogInformation("Starting connection processor for secondary {ProtocolType}", protocolType);
                }
                else
                {
                    m_logger.LogInformation("Starting connection processor for {ProtocolType}", protocolType);
                }

                // Ids count from 0 separately for each call, so each binding has its own sequence.
                var threadId = 0;

                while (!token.IsCancellationRequested)
                {
                    // A null result means the accept failed or was cancelled, and the loop goes
                    // back to checking the token.
                    var socket = await AcceptConnectionAsync(Listener, token);
                    if (socket != null)
                    {
                        // If cancellation arrives after a socket was accepted, the exception is
                        // caught and logged below. The socket is never handed to a processor.
                        token.ThrowIfCancellationRequested();
                        // The id is copied before Task.Run, so each queued closure keeps its own
                        // number.
                        var id = threadId++;

                        // Using 'await' will hold up connection acceptance, and so would the TLS handshake
                        // that the factory does for a Secure binding
                        _ = Task.Run(() =>
                        {
                            // get an instance of IProtocolProcessor
                            var protocolProcessor = m_protocolProcessorFactory.CreateProcessor(protocolType, isSecondary, binding.Secure, socket, token);
                            // A processor whose TLS setup failed is never run.
                            if (!protocolProcessor.SslError)
                            {
                                protocolProcessor.Id = id;
                                protocolProcessor.RunService();
                            }
                        }, token);
                    }
                }

            }
            catch (Exception e)
            {
                // Any exception ends the accept loop for this binding. It is only logged.
                m_logger.LogError("Error: {message}", utils.StringUtils.GetExtendedExceptionMessage(e));
            }
        }

        /// <summary>
        /// Every failure, cancellation included, becomes a null return. Callers always pass a token
        /// because .Value is read.
        /// </summary>
        private static async Task<Socket?> AcceptConnectionAsync(TcpListener listener, System.Threading.CancellationToken? stopToken)
        {
            Socket? socket = null;
            try
            {
                socket = await listener.AcceptSocketAsync(stopToken!.Value);
                return socket;
            }
            catch (Exception)
            {
                // track the socket so we can close it
                if (socket is not null)
                {
                    try
                    {
                        socket.Close();
                    }
                    catch
                    {
                        // do nothing
                    }
                }

                return null;
            }
        }
    }
}
