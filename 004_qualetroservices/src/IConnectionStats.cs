/*
 * Declares per-protocol connection counters: total and successful increments, loading, and reset
 * of one protocol or all.
 */
namespace qualetro.services
{
    public interface IConnectionStats
    {
        Dictionary<ServerProtocols, ConnStatsItem> ConnStats { get; set; }

        Task IncrementSuccessful (ServerProtocols protocol);

        Task IncrementTotal (ServerProtocols protocol);

        Task LoadAsync ();

        Task ResetAsync ();

        Task ResetAsync (ServerProtocols protocol);
    }
}
