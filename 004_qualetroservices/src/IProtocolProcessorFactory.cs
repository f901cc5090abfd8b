/*
 * Declares building a protocol processor from a protocol, security flags, an optional socket and a
 * cancellation token.
 */
using System.Net.Sockets;

namespace qualetro.services
{
    public interface IProtocolProcessorFactory
    {
        IProtocolProcessor CreateProcessor (ServerProtocols protocol, bool isSecondary, bool isSecure, Socket? socket, CancellationToken cancellationToken);
    }
}
