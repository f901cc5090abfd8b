/*
 * Adds CustomSink through WriteTo.CustomSink(...), passing the format provider and namespace
 * prefix straight to its constructor.
 */
using Serilog;
using Serilog.Configuration;

namespace qualetro.Logging;

public static class CustomSinkExtensions
{
    public static LoggerConfiguration CustomSink(
        this LoggerSinkConfiguration sinkConfiguration,
        IFormatProvider? formatProvider = null,
        string namespacePrefix = "qualetro")
    {
        return sinkConfiguration.Sink(new CustomSink(formatProvider, namespacePrefix));
    }
}
