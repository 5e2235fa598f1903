using System.Diagnostics;
using Serilog.Core;
using Serilog.Events;

namespace FendeNor.Logging.Serilog;

/// <summary>
/// Adds TraceId and SpanId of the current Activity to each event, when there is one.
/// </summary>
internal sealed class TraceEnricher : ILogEventEnricher
{
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        var activity = Activity.Current;
        if (activity == null)
            return;

        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("TraceId", activity.TraceId.ToHexString()));
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("SpanId", activity.SpanId.ToHexString()));
    }
}
