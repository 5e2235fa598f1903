using System.Diagnostics;
using System.Text;
using FendeNor.Logging;
using FendeNor.Logging.Extensions;
using FendeNor.Logging.MessageQueue;
using RabbitMQ.Client;

var builder = WebApplication.CreateBuilder(args);
builder.AddFendenorLogging();
var app = builder.Build();

// The scope's pairs become tags of the request span; Module sends the event to logs/Orders/.
app.MapGet("/orders/{id}", (string id, ILogger<Program> logger) =>
{
    using (logger.BeginScope(new Dictionary<string, object?> { ["OrderId"] = id }))
        logger.WithExtra(new { Module = "Orders", Customer = "demo" })
            .LogInformation("Order {Id} looked up", id);
    return Results.Ok(new { id });
});

app.MapPost("/echo", async (HttpRequest request) =>
    Results.Text(await new StreamReader(request.Body).ReadToEndAsync(), request.ContentType));

app.MapGet("/fail", () => Results.StatusCode(500));

app.MapPost("/publish", async (HttpRequest request, IConfiguration config) =>
{
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    await using var connection = new RabbitMqConnection(
        config.GetConnectionString("RabbitMq") ?? "amqp://guest:guest@localhost:5672/");
    using var activity = RabbitMqActivitySource.Instance.StartActivity("publish example-queue", ActivityKind.Producer);
    await using var channel = connection.CreateChannel();
    await channel.QueueDeclareAsync("example-queue", durable: false, exclusive: false, autoDelete: false);
    await channel.BasicPublishAsync("", "example-queue", Encoding.UTF8.GetBytes(body));
    return Results.Accepted();
});

app.Run();
