/*
 * Declares a server whose start method takes a cancellation token for stopping.
 */
namespace qualetro.services
{
    public interface IMBDeliveryServer
    {
        Task StartAsync(CancellationToken stopToken);
    }
}
