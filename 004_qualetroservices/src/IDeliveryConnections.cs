/*
 * Exposes the current delivery items as a settable list property.
 */
using qualetro.data;

namespace qualetro.services
{
    public interface IDeliveryConnections
    {
        List<IDeliveryItem> DeliveryItems { get; set; }
    }
}
