/*
 * Declares cancelling running tasks, restarting, and stopping the server core.
 */
namespace qualetro.services
{
    public interface IMailServerCore
    {
        void CancelRunningTasks ();

        Task RestartAsync ();

        Task StopAsync (CancellationToken stoppingToken);
    }
}
