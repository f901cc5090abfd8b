/*
 * Declares bouncing a delivery item by status, or with separate accepted and rejected recipients.
 */
using qualetro.data;

namespace qualetro.services
{
    public interface IBouncer
    {
        Task BounceMessageAsync (IDeliveryItem item, DeliveryStatus deliveryStatus);

        Task BouncePartialAcceptMessageAsync (IDeliveryItem item, List<string> accepted, List<string> rejected);
    }
}
