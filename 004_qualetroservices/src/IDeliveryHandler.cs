/*
 * Declares a numbered handler that delivers one queued item asynchronously.
 */
using qualetro.data;

namespace qualetro.services
{
    public interface IDeliveryHandler
    {
        int Id { get; set; }

        Task DeliverItemAsync (IDeliveryItem item);
    }
}
