/*
 * Declares delivery counters for bounced, local, remote, total and failed messages, plus the last
 * reset time, each with an asynchronous increment, and load and reset operations.
 */
namespace qualetro.services
{
    public interface IDeliveryStats
    {
        int Bounced { get; set; }
        DateTime LastReset { get; set; }
        int Local { get; set; }
        int Remote { get; set; }
        int Total { get; set; }
        int Failed { get; set; }

        Task LoadAsync();

        Task IncrementBouncedAsync();

        Task IncrementLocalAsync();

        Task IncrementRemoteAsync();

        Task IncrementTotalAsync();

        Task IncrementFailedAsync();

        Task ResetAsync();
    }
}
