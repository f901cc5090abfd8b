/*
 * Holds one process-wide SignalR hub context and pushes each log entry to all connected clients as
 * a "LogEvent" message. Entries are silently discarded until Initialize supplies the context.
 * Sends run without being awaited, and failures go to Serilog's SelfLog.
 */
using qualetro.services;
using Microsoft.AspNetCore.SignalR;
using Serilog.Debugging;

namespace qualetro.Logging;

public static class LiveLogBroadcaster
{
    public static IHubContext<MessageHub>? HubContext { get; private set; }

    public static void Initialize(IHubContext<MessageHub> hubContext)
    {
        HubContext = hubContext;
    }

    public static void Broadcast(string timestamp, string level, string message)
    {
        // Reading the property once means the null check and the send use the same reference.
        var hubContext = HubContext;
        if (hubContext == null)
        {
            // Hub context is not yet initialized.
            return;
        }

        // Not awaited, so Broadcast and the sink's Emit return before the send completes.
        hubContext.Clients.All.SendAsync("LogEvent", new { timestamp, level, message })
            .ContinueWith(t =>
            {
                if (t.Exception != null)
                {
                    // SelfLog writes to Serilog's internal diagnostic output, not back through the
                    // logging pipeline.
                    SelfLog.WriteLine($"LiveLogBroadcaster failed to send: {t.Exception}");
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
    }
}
