using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace qualetro.services
{
    /// <summary>
    /// Listens on one binding and hands the connections to a ConnectionsProcessor until the token
    /// is cancelled. It then stops the listener and ends without an error, so that a restart can
    /// bind the same port again.
    /// </summary>
    public class Server : IServer
    {
        private readonly ILogger<IServer> logger;
        private readonly ConnectionsProcessor connectionsProcessor;

        public Server(ILogger<IServer> logger, ConnectionsProcessor connectionsProcessor)
        {
            this.logger = logger;
            this.connectionsProcessor = connectionsProcessor;
        }

        public TcpListener Listener { get; set; }

        public async Task RunAsync(CancellationToken stopToken, Binding binding, ServerProtocols protocolType)
        {
            try
            {
                Listener = new TcpListener(IPAddress.Parse(binding.IPAddress), binding.Port);
                // Dual mode (IPv4 and IPv6 on one socket) is for :: and ::1 only.
                if (binding.DualMode && Listener.LocalEndpoint.AddressFamily == AddressFamily.InterNetworkV6)
                    Listener.Server.DualMode = true;
                Listener.Start();
                logger.LogInformation("{ProtocolType} listening on {Binding}", protocolType, binding);

                connectionsProcessor.Listener = Listener;
                await connectionsProcessor.ProcessConnectionsAsync(protocolType, binding, stopToken);
            }
            catch (Exception ex)
            {
                logger.LogError("{ProtocolType} binding {Binding} failed: {message}", protocolType, binding, ex.Message);
            }
            finally
            {
                Listener?.Stop();
                logger.LogInformation("{ProtocolType} stopped listening on {Binding}", protocolType, binding);
            }
        }
    }
}
