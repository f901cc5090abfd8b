/*
 * Declares a TCP listener server that runs for one binding and protocol.
 */
using System.Net.Sockets;

namespace qualetro.services
{
    public interface IServer
    {
        TcpListener Listener { get; set; }

        Task RunAsync (CancellationToken stopToken, Binding binding, ServerProtocols protocolType);
    }
}
