/*
 * Builder helpers for logging setup: console exporters for tracing and metrics that are added only
 * when a flag is set, and copying of per-category levels from the standard Logging:LogLevel
 * section into Serilog overrides. Each helper returns the same builder, so calls can be chained.
 */
using Microsoft.Extensions.Configuration;
using OpenTelemetry.Metrics;
using OpenTelemetry.Trace;
using Serilog;
using Serilog.Events;

namespace FendeNor.Logging;

internal static class BuilderExtensions
{
    public static TracerProviderBuilder AddConsoleExporterIf(this TracerProviderBuilder builder, bool condition)
    {
        if (condition) builder.AddConsoleExporter();

        return builder;
    }

    public static MeterProviderBuilder AddConsoleExporterIf(this MeterProviderBuilder builder, bool condition)
    {
        if (condition) builder.AddConsoleExporter();

        return builder;
    }

    public static LoggerConfiguration ApplyMicrosoftLogLevels(
        this LoggerConfiguration logger,
        IConfiguration config)
    {
        var section = config.GetSection("Logging:LogLevel");
        foreach (var child in section.GetChildren())
        {
            // Names match Serilog levels without regard to case. Names that exist only in
            // Microsoft logging, such as Trace, Critical or None, fail to parse and are skipped.
            if (Enum.TryParse<LogEventLevel>(child.Value, true, out var lvl))
                logger.MinimumLevel.Override(child.Key, lvl);
        }

        return logger;
    }
}
