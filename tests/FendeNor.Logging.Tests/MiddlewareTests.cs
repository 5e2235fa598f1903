using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;
using FendeNor.Logging.Middlewares;
using FendeNor.Logging.Serilog;

namespace FendeNor.Logging.Tests;

public class MiddlewareTests
{
    private const string Placeholder = "<未触发采样，流未被记录>";

    private EventSink _sink = new();

    private static readonly RequestDelegate Echo = async context =>
        await context.Response.WriteAsync("echo:" + await new StreamReader(context.Request.Body).ReadToEndAsync());

    /// <summary>
    /// Runs one request through the middleware and returns the event it logged, if any, and what
    /// the client received.
    /// </summary>
    private async Task<(LogEvent? Event, string Response)> SendAsync(RequestLoggingOptions options,
        string method, string path = "/api", string? body = null, RequestDelegate? next = null,
        string? contentType = null)
    {
        PropertyPusher.SetPusher(new SerilogPropertyPusher());
        _sink = new EventSink();
        using var serilog = new LoggerConfiguration().Enrich.FromLogContext().WriteTo.Sink(_sink).CreateLogger();
        var middleware = new RequestLoggingMiddleware(next ?? Echo,
            new SerilogLoggerFactory(serilog).CreateLogger<RequestLoggingMiddleware>(),
            Options.Create(new LoggingOptions { RequestLogging = options }));

        var context = new DefaultHttpContext();
        context.Request.Method = method;
        context.Request.Path = path;
        context.Request.ContentType = contentType;
        context.Request.Headers.Authorization = "Bearer topsecret";
        var bytes = Encoding.UTF8.GetBytes(body ?? "");
        context.Request.Body = new MemoryStream(bytes);
        context.Request.ContentLength = bytes.Length;
        var client = new MemoryStream();
        context.Response.Body = client;

        await middleware.InvokeAsync(context);
        return (_sink.Events.SingleOrDefault(), Encoding.UTF8.GetString(client.ToArray()));
    }

    [Fact]
    public async Task Sampling_follows_the_method_the_rate_and_LogPostRequestsAll()
    {
        var never = new RequestLoggingOptions { GetRequestSamplingRate = 0 };
        Assert.Null((await SendAsync(never, "GET")).Event);
        Assert.NotNull((await SendAsync(never, "POST")).Event);
        Assert.NotNull((await SendAsync(never, "PUT")).Event);
        Assert.NotNull((await SendAsync(new RequestLoggingOptions { GetRequestSamplingRate = 1 }, "GET")).Event);

        var postsSampled = new RequestLoggingOptions { GetRequestSamplingRate = 0, LogPostRequestsAll = false };
        Assert.Null((await SendAsync(postsSampled, "POST")).Event);
        Assert.NotNull((await SendAsync(postsSampled, "DELETE")).Event);
    }

    [Fact]
    public async Task Ignored_paths_match_whole_segments()
    {
        var options = new RequestLoggingOptions { GetRequestSamplingRate = 1 };
        Assert.Null((await SendAsync(options, "GET", "/m")).Event);
        Assert.Null((await SendAsync(options, "GET", "/M/x")).Event);
        Assert.NotNull((await SendAsync(options, "GET", "/market")).Event);
    }

    [Fact]
    public async Task Sensitive_headers_are_masked_and_LogHeader_leaves_all_out()
    {
        var (logged, _) = await SendAsync(new RequestLoggingOptions(), "POST");
        Assert.Contains("Authorization=***", EventSink.Property(logged!, "RequestHeaders"));
        Assert.DoesNotContain("topsecret", EventSink.Property(logged!, "RequestHeaders"));

        (logged, _) = await SendAsync(new RequestLoggingOptions { LogHeader = false }, "POST");
        Assert.Equal("-", EventSink.Property(logged!, "RequestHeaders"));
    }

    [Fact]
    public async Task Bodies_are_cut_at_their_max_lengths_and_the_client_gets_them_whole()
    {
        var options = new RequestLoggingOptions { MaxRequestBodyLogLength = 5, MaxResponseBodyLogLength = 8 };
        var (logged, response) = await SendAsync(options, "POST", body: "0123456789");

        Assert.Equal("echo:0123456789", response);
        Assert.Equal("01234 ...[truncated]", EventSink.Property(logged!, "RequestBody"));
        Assert.Equal("echo:012 ...[truncated]", EventSink.Property(logged!, "Response"));
        Assert.Equal("Request {Method} {Path} | Duration: {Duration}ms", logged!.MessageTemplate.Text);
        Assert.Equal("200", EventSink.Property(logged, "StatusCode"));
    }

    [Fact]
    public async Task Unsampled_errors_and_slow_requests_are_logged_with_placeholders()
    {
        var options = new RequestLoggingOptions { GetRequestSamplingRate = 0 };
        RequestDelegate fails = context =>
        {
            context.Response.StatusCode = 500;
            return Task.CompletedTask;
        };
        var (logged, _) = await SendAsync(options, "GET", next: fails);
        Assert.Equal("500", EventSink.Property(logged!, "StatusCode"));
        Assert.Equal(Placeholder, EventSink.Property(logged!, "RequestBody"));
        Assert.Equal(Placeholder, EventSink.Property(logged!, "Response"));

        await Assert.ThrowsAsync<TimeoutException>(() =>
            SendAsync(options, "GET", next: _ => throw new TimeoutException()));
        Assert.Single(_sink.Events);

        options.SlowRequestThresholdMs = 0;
        Assert.NotNull((await SendAsync(options, "GET", next: _ => Task.Delay(20))).Event);

        options.LogUnsampledSlowOrErrorRequests = false;
        Assert.Null((await SendAsync(options, "GET", next: fails)).Event);
    }

    [Fact]
    public async Task Multipart_requests_pass_through_unlogged()
    {
        var (logged, response) = await SendAsync(new RequestLoggingOptions(), "POST", body: "part",
            contentType: "multipart/form-data; boundary=x");
        Assert.Null(logged);
        Assert.Equal("echo:part", response);
    }
}
