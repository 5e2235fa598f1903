namespace FendeNor.Logging.Tests;

/// <summary>
/// The stand-in collector and a Production run of the example with EnableOtlp pointed at it.
/// </summary>
public sealed class OtlpRun : IDisposable
{
    public const string AuthKey = "dGVzdDprZXk=";
    private readonly string _logDirectory = Path.Combine(Path.GetTempPath(), "fendenor-" + Guid.NewGuid().ToString("N"));
    internal readonly AppProcess Collector = new("stubs/OtlpCollector", new Dictionary<string, string>());
    internal readonly AppProcess App;

    public OtlpRun()
    {
        App = new AppProcess("examples/FendeNor.Logging.Example", new Dictionary<string, string>
        {
            ["ASPNETCORE_ENVIRONMENT"] = "Production",
            ["FendenorLogging__ServiceName"] = "otlp-svc",
            ["FendenorLogging__LogDirectory"] = _logDirectory,
            ["FendenorLogging__EnableOtlp"] = "true",
            ["FendenorLogging__OtlpEndpoint"] = Collector.Url,
            ["FendenorLogging__OtlpAuthKey"] = AuthKey,
            ["FendenorLogging__EnableConsole"] = "false",
            ["FendenorLogging__HeartbeatOptions__IntervalSeconds"] = "1",
            ["FendenorLogging__HeartbeatOptions__Message"] = "test-heartbeat",
            ["OTEL_METRIC_EXPORT_INTERVAL"] = "1000",
            ["OTEL_BSP_SCHEDULE_DELAY"] = "500"
        });
    }

    /// <summary>
    /// Waits until each text given stands in a line of the collector for that signal; one batch
    /// may not hold them all.
    /// </summary>
    public void WaitForExport(string signal, params string[] texts)
    {
        AppProcess.WaitFor(() => texts.All(text => Collector.Output.Split('\n').Any(line =>
                line.StartsWith($"{signal} authorization=Basic {AuthKey} ") && line.Contains(text))),
            () => Collector.Output);
    }

    public void Dispose()
    {
        App.Dispose();
        Collector.Dispose();
        Directory.Delete(_logDirectory, true);
    }
}

public class OtlpTests : IClassFixture<OtlpRun>
{
    private readonly OtlpRun _run;

    public OtlpTests(OtlpRun run)
    {
        _run = run;
    }

    [Fact]
    public async Task Logs_traces_and_metrics_reach_the_collector()
    {
        using var client = new HttpClient { BaseAddress = new Uri(_run.App.Url) };
        (await client.GetAsync("/orders/9")).EnsureSuccessStatusCode();
        (await client.PostAsync("/publish", new StringContent("queued"))).EnsureSuccessStatusCode();

        _run.WaitForExport("logs", "service.name | otlp-svc", "deployment.environment.name | Production",
            "Order 9 looked up");
        _run.WaitForExport("trace", "GET /orders/{id}", "OrderId | 9", "fendenor.rabbitmq | publish example-queue");
        _run.WaitForExport("metrics", "service.name | otlp-svc", "http.server.request.duration");
    }

    [Fact]
    public void Heartbeat_is_logged_while_the_app_runs()
    {
        _run.WaitForExport("logs", "FendeNor.Logging.OtelHeartbeatService", "test-heartbeat");
        // Outside Development the console gets JSON.
        AppProcess.WaitFor(() => _run.App.Output.Contains("\"RenderedMessage\":\"test-heartbeat\""), () => _run.App.Output);
    }
}
