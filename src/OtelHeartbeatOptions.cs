/*
 * Heartbeat settings. The heartbeat service is registered only when Enabled and OTLP are both set.
 */
namespace FendeNor.Logging;

public class OtelHeartbeatOptions
{
    public bool Enabled { get; set; } = true;
    public int IntervalSeconds { get; set; } = 30;
    public string Message { get; set; } = "otel_heartbeat";
}
