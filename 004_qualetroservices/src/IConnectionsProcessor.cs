/*
 * Defines the contract for an object that holds a TcpListener and asynchronously serves incoming
 * connections for a given protocol and binding.
 */
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace qualetro.services
{
    public interface IConnectionsProcessor
    {
        TcpListener Listener { get; set; }

        Task ProcessConnectionsAsync(CancellationToken? token,
                                        ServerProtocols protocolType,
                                        Binding binding);
    }
}
