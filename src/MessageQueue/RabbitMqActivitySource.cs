/*
 * Holds one shared ActivitySource, which the bootstrapper adds to tracing.
 */
using System.Diagnostics;

namespace FendeNor.Logging.MessageQueue;

public static class RabbitMqActivitySource
{
    public static readonly ActivitySource Instance = new("fendenor.rabbitmq", "");
}
