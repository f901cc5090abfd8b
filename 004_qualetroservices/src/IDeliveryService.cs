/*
 * Declares the delivery settings (queue period, attempt limits, thread count, next-attempt value,
 * bind address and enable flag) together with an asynchronous save.
 */
namespace qualetro.services
{
    public interface IDeliveryService
    {
        int DeliveryQueuePeriod { get; set; }
        bool Enable { get; set; }
        int MaxDeliveryAttempts { get; set; }
        int MaxDeliveryThreads { get; set; }
        int MaxMailbagDeliveryAttempts { get; set; }
        int NextAttempt { get; set; }
        string BindIpAddress { get; set; }

        Task UpdateAsync();
    }
}
