using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Serilog.Core;
using Serilog.Events;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FendeNor.Logging.Tests;

/// <summary>
/// Runs a program of this repository (the example or the stand-in collector), as built beside the
/// tests, as a child process on a free loopback port, and keeps what it prints.
/// </summary>
internal sealed class AppProcess : IDisposable
{
    private static readonly string RepoRoot = FindRepoRoot();

    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public AppProcess(string project, IDictionary<string, string> environment)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        // Same configuration folder as the tests, e.g. bin/Debug/net10.0.
        var outputDir = Path.GetRelativePath(Path.Combine(RepoRoot, "tests", "FendeNor.Logging.Tests"),
            AppContext.BaseDirectory);
        WorkingDirectory = Path.Combine(RepoRoot, project, outputDir);
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.GetFileName(project) + ".dll", "--urls", Url },
            WorkingDirectory = WorkingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var (key, value) in environment)
            start.Environment[key] = value;

        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => Append(e.Data);
        _process.ErrorDataReceived += (_, e) => Append(e.Data);
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        WaitFor(() => Output.Contains("Now listening on"), () => Output);
    }

    public string Url { get; }

    public string WorkingDirectory { get; }

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
    }

    /// <summary>
    /// Polls until the condition holds; fails with what describe() returns after 60 seconds.
    /// </summary>
    public static void WaitFor(Func<bool> condition, Func<string> describe)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                Assert.Fail("Timed out; seen:\n" + describe());
            Thread.Sleep(200);
        }
    }

    private void Append(string? line)
    {
        lock (_output) _output.AppendLine(line);
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "FendeNor.Logging.slnx")))
            dir = dir.Parent!;
        return dir.FullName;
    }
}

/// <summary>
/// Keeps the events a test's own Serilog logger writes.
/// </summary>
internal sealed class EventSink : ILogEventSink
{
    public List<LogEvent> Events { get; } = new();

    public void Emit(LogEvent logEvent)
    {
        Events.Add(logEvent);
    }

    public static string? Property(LogEvent logEvent, string name)
    {
        return logEvent.Properties.TryGetValue(name, out var value) ? (value as ScalarValue)?.Value?.ToString() : null;
    }
}
