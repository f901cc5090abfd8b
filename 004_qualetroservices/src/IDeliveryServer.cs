/*
 * Declares a numbered delivery server started with a cancellation token for stopping.
 */
namespace qualetro.services
{
    public interface IDeliveryServer
    {
        int Id {get; set;}

        Task StartAsync(CancellationToken stopToken);
    }
}
