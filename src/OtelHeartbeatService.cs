using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace FendeNor.Logging;

/// <summary>
/// Logs HeartbeatOptions.Message at Information every IntervalSeconds while the host runs.
/// </summary>
internal sealed class OtelHeartbeatService : BackgroundService
{
    private readonly ILogger<OtelHeartbeatService> _logger;
    private readonly OtelHeartbeatOptions _options;

    public OtelHeartbeatService(ILogger<OtelHeartbeatService> logger, IOptions<LoggingOptions> options)
    {
        _logger = logger;
        _options = options.Value.HeartbeatOptions;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(_options.IntervalSeconds));
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
                _logger.LogInformation("{HeartbeatMessage:l}", _options.Message);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
