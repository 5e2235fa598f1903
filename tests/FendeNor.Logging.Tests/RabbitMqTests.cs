using System.Text;
using RabbitMQ.Client;
using FendeNor.Logging.MessageQueue;

namespace FendeNor.Logging.Tests;

/// <summary>
/// Runs against the real broker that the README's test command starts.
/// </summary>
public class RabbitMqTests
{
    [Fact]
    public async Task Channel_publishes_and_reads_back_through_the_broker()
    {
        await using var connection = new RabbitMqConnection("amqp://guest:guest@localhost:5672/");
        await using var channel = connection.CreateChannel();
        var queue = (await channel.QueueDeclareAsync()).QueueName;

        await channel.BasicPublishAsync("", queue, Encoding.UTF8.GetBytes("hello"));

        BasicGetResult? received = null;
        AppProcess.WaitFor(() => (received = channel.BasicGetAsync(queue, true).Result) != null, () => queue);
        Assert.Equal("hello", Encoding.UTF8.GetString(received!.Body.Span));
    }

    [Fact]
    public void A_bad_uri_or_no_broker_throws()
    {
        Assert.Throws<UriFormatException>(() => new RabbitMqConnection("not a uri"));
        Assert.ThrowsAny<Exception>(() => new RabbitMqConnection("amqp://guest:guest@localhost:1/"));
    }
}
