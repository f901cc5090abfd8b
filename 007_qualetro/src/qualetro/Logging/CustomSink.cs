/*
 * Serilog sink that forwards the application's own log events to connected SignalR clients via
 * LiveLogBroadcaster. Null events are dropped, as are events whose SourceContext is missing, not a
 * string, or does not start with the configured prefix. Events that pass are rendered with the
 * optional format provider.
 */
using Serilog.Core;
using Serilog.Events;

namespace qualetro.Logging;

public class CustomSink : ILogEventSink
{
    private readonly IFormatProvider? _formatProvider;
    private readonly string _namespacePrefix;

    public CustomSink(IFormatProvider? formatProvider = null, string namespacePrefix = "qualetro")
    {
        _formatProvider = formatProvider;
        _namespacePrefix = namespacePrefix;
    }

    public void Emit(LogEvent logEvent)
    {
        if (logEvent == null)
        {
            return;
        }

        if (!IsFromOwnNamespace(logEvent))
        {
            return;
        }

        var message = logEvent.RenderMessage(_formatProvider);
        // The "O" format gives a round-trip ISO 8601 timestamp including the offset.
        LiveLogBroadcaster.Broadcast(logEvent.Timestamp.ToString("O"), logEvent.Level.ToString(), message);
    }

    private bool IsFromOwnNamespace(LogEvent logEvent)
    {
        if (logEvent.Properties.TryGetValue("SourceContext", out var sourceContextProperty) &&
            sourceContextProperty is ScalarValue { Value: string sourceContext })
        {
            // Ordinal prefix match, so the default "qualetro" also matches longer namespaces
            // starting with those letters.
            return sourceContext.StartsWith(_namespacePrefix, StringComparison.Ordinal);
        }

        // Events from a logger not created for a type or context carry no SourceContext and end
        // here.
        return false;
    }
}
