using System.Collections.Generic;
using qualetro.data;

namespace qualetro.services
{
    /// <summary>
    /// Holds delivery connections
    /// </summary>
    public class DeliveryConnections : IDeliveryConnections
    {
        /// <summary>
        /// Collection of delivery connections
        /// </summary>
        public List<IDeliveryItem> DeliveryItems { get; set; } = [];
    }
}
