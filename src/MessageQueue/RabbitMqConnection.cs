/*
 * Wraps one RabbitMQ connection opened from a URI string. Channels are created from it, and
 * disposing the wrapper closes the connection.
 */
using RabbitMQ.Client;

namespace FendeNor.Logging.MessageQueue;

public sealed class RabbitMqConnection : IAsyncDisposable
{
    private readonly IConnection _connection;

    public RabbitMqConnection(string connString)
    {
        var factory = new ConnectionFactory
        {
            Uri = new Uri(connString)
        };
        // Blocks until the asynchronous connect finishes, so a failed connection throws from the
        // constructor.
        _connection = factory.CreateConnectionAsync().GetAwaiter().GetResult();
    }

    public async ValueTask DisposeAsync()
    {
        await _connection.DisposeAsync();
    }

    public IChannel CreateChannel()
    {
        return _connection.CreateChannelAsync().GetAwaiter().GetResult();
    }
}
