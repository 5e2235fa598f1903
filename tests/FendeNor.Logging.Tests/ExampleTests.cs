using System.Net;
using System.Net.Http.Headers;

namespace FendeNor.Logging.Tests;

/// <summary>
/// One Development run of the example, as a user starts it, with its settings given as environment
/// variables; every test here reads what that run printed and wrote.
/// </summary>
public sealed class ExampleRun : IDisposable
{
    public readonly string LogDirectory = Path.Combine(Path.GetTempPath(), "fendenor-" + Guid.NewGuid().ToString("N"));
    public readonly HttpClient Client = new();
    internal readonly AppProcess App;

    public ExampleRun()
    {
        App = new AppProcess("examples/FendeNor.Logging.Example", new Dictionary<string, string>
        {
            ["ASPNETCORE_ENVIRONMENT"] = "Development",
            ["Deployment__Environment__Name"] = "staging",
            ["FendenorLogging__ServiceName"] = "svc",
            ["FendenorLogging__LogDirectory"] = LogDirectory,
            ["FendenorLogging__InternalLog"] = "true",
            ["FendenorLogging__RequestLogging__GetRequestSamplingRate"] = "0",
            ["FendenorLogging__RequestLogging__MaxRequestBodyLogLength"] = "1024"
        });
        Client.BaseAddress = new Uri(App.Url);
    }

    public string WaitForLog(string module, string text)
    {
        var path = Path.Combine(LogDirectory, module, $"svc-staging-{DateTime.Now:yyyyMMdd}.log");
        var content = "";
        AppProcess.WaitFor(() =>
        {
            if (!File.Exists(path)) return false;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            content = new StreamReader(stream).ReadToEnd();
            return content.Contains(text);
        }, () => path + ":\n" + content);
        return content;
    }

    public void Dispose()
    {
        App.Dispose();
        Client.Dispose();
        Directory.Delete(LogDirectory, true);
    }
}

public class ExampleTests : IClassFixture<ExampleRun>
{
    private readonly ExampleRun _run;

    public ExampleTests(ExampleRun run)
    {
        _run = run;
    }

    [Fact]
    public async Task Startup_makes_Serilog_the_app_logging()
    {
        await _run.Client.GetAsync("/orders/7");

        AppProcess.WaitFor(() => _run.App.Output.Contains("Order 7 looked up"), () => _run.App.Output);
        var output = _run.App.Output;
        Assert.Contains("INF: Program[]", output);
        Assert.Matches("TraceId=\"[0-9a-f]{32}\"", output);
        // "Microsoft.AspNetCore": "Warning" in Logging:LogLevel holds back the hosting events.
        Assert.DoesNotContain("Request starting", output);
        Assert.True(File.Exists(Path.Combine(_run.App.WorkingDirectory, "serilog-self.log")));
    }

    [Fact]
    public async Task Events_go_to_the_file_of_their_module()
    {
        await _run.Client.GetAsync("/orders/8");

        Assert.Contains("Customer: \"demo\"", _run.WaitForLog("Orders", "Order 8 looked up"));
        Assert.DoesNotContain("Order 8 looked up", _run.WaitForLog("General", "Now listening on"));
    }

    [Fact]
    public async Task Middleware_logs_requests_and_the_client_gets_the_response()
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/echo") { Content = new StringContent("ping-body") };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "topsecret");
        var response = await _run.Client.SendAsync(request);
        Assert.Equal("ping-body", await response.Content.ReadAsStringAsync());
        // A body longer than the max length is cut in the log without a synchronous read.
        var longBody = new string('a', 1500);
        response = await _run.Client.PostAsync("/echo", new StringContent(longBody));
        Assert.Equal(longBody, await response.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.InternalServerError, (await _run.Client.GetAsync("/fail")).StatusCode);

        var log = _run.WaitForLog("General", "Request GET /fail");
        Assert.Contains("Request POST /echo", log);
        Assert.Contains("Authorization=***", log);
        Assert.DoesNotContain("topsecret", log);
        Assert.Contains("Response: \"ping-body\", RequestBody: \"ping-body\"", log);
        Assert.Contains("StatusCode: 500, Response: \"<未触发采样，流未被记录>\"", log);
    }
}
