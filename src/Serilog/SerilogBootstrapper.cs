/*
 * Builds the global Serilog logger once per process from the FendenorLogging section; later calls
 * return at once. It binds, registers and validates the options, then adds console output and
 * per-module rolling files. When OTLP is enabled, it also adds an OTLP log sink plus OpenTelemetry
 * tracing, metrics and an optional heartbeat service. Log.Logger is assigned only after every sink
 * is added, and the flag is set last, so a call that throws leaves it unset.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OpenTelemetry.Exporter;
using OpenTelemetry.Logs;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;
using Serilog;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Formatting.Json;
using Serilog.Sinks.OpenTelemetry;
using Serilog.Sinks.SystemConsole.Themes;
using FendeNor.Logging.MessageQueue;

namespace FendeNor.Logging.Serilog;

internal class SerilogBootstrapper
{
    /// <summary>
    /// Static, so it holds for the whole process: a later call with another service collection
    /// registers nothing.
    /// </summary>
    private static bool _isLoggerConfigured;

    /// <summary>
    ///     根据配置初始化 Serilog；启用 OTLP 时同时注册 OpenTelemetry Trace 与 Metrics。
    /// </summary>
    public static void Configure(
        IServiceCollection services, IConfiguration config, IHostEnvironment env)
    {
        if (_isLoggerConfigured)
            return;

        var section = config.GetSection("FendenorLogging");
        // A missing section yields default options, and these fail validation because ServiceName
        // defaults to empty.
        var options = section.Get<LoggingOptions>() ?? new LoggingOptions();
        // Registers the section for IOptions<LoggingOptions>, which the request logging middleware
        // reads.
        services.Configure<LoggingOptions>(section);
        var miniLevel = options.LogLevel;

        ValidateOptions(options);
        var deploymentEnv = GetDeploymentEnvironment(config, env);

        if (options.InternalLog)
        {
            // Serilog's own diagnostics are appended to this file, relative to the working
            // directory. The synchronized writer allows writes from several threads.
            var file = File.AppendText("serilog-self.log");
            SelfLog.Enable(TextWriter.Synchronized(file));
        }

        var loggerConfig = new LoggerConfiguration()
            .Enrich.FromLogContext();

        loggerConfig = loggerConfig.ApplyMicrosoftLogLevels(config);

        // Any value outside the six Serilog levels, such as a cast integer, throws.
        loggerConfig = miniLevel switch
        {
            LogEventLevel.Verbose => loggerConfig.MinimumLevel.Verbose(),
            LogEventLevel.Debug => loggerConfig.MinimumLevel.Debug(),
            LogEventLevel.Information => loggerConfig.MinimumLevel.Information(),
            LogEventLevel.Warning => loggerConfig.MinimumLevel.Warning(),
            LogEventLevel.Error => loggerConfig.MinimumLevel.Error(),
            LogEventLevel.Fatal => loggerConfig.MinimumLevel.Fatal(),
            _ => throw new ArgumentOutOfRangeException(nameof(miniLevel), miniLevel, "Invalid log level specified")
        };

        loggerConfig.Enrich.With(new TraceEnricher());

        // Development gets the readable text template. Other environments write JSON that includes
        // the rendered message.
        if (env.IsDevelopment())
            loggerConfig.WriteTo.Console(
                outputTemplate:
                "{Timestamp:HH:mm:ss.fff} {Level:u3}: {SourceContext}[{EventId}]{NewLine}{Message:lj}{NewLine}{Properties}{NewLine}{Exception}",
                theme: ConsoleTheme.None);
        else
            loggerConfig.WriteTo.Console(new JsonFormatter(renderMessage: true));
        // --- Map Sink（以 moduleName 动态分流） ---
        loggerConfig.WriteTo.Map(
            "Module",
            "General",
            (module, wt) =>
            {
                // Events without a Module property go under General. For example, module Orders,
                // service api and environment Production give files under the base directory such
                // as logs/Orders/api-Production-, with the day's date inserted before .log. These
                // roll daily and, by default, at 30 MB.
                wt.Async(l =>
                {
                    // 每个 moduleName 写入自己的日志目录
                    l.File(
                        Path.Combine(AppContext.BaseDirectory, options.LogDirectory + "/" + module,
                            $"{options.ServiceName}-{deploymentEnv}-.log"),
                        miniLevel,
                        outputTemplate:
                        "{Timestamp:HH:mm:ss.fff} {Level:u3}: {SourceContext}[{EventId}]{NewLine}{Message:lj}{NewLine}{Properties}{NewLine}{Exception}",
                        fileSizeLimitBytes: options.FileSizeLimitMb * 1024 * 1024,
                        retainedFileCountLimit: options.RetainedFileCount,
                        rollOnFileSizeLimit: true,
                        shared: true,
                        rollingInterval: RollingInterval.Day,
                        flushToDiskInterval: TimeSpan.FromSeconds(1));
                });
            });
        // Serilog → OpenTelemetry Logs（OTLP）
        if (options.EnableOtlp)
        {
            // The attributes are built once and reused for the log sink, tracing and metrics, so
            // all three report the same service identity.
            var resourceBuilder = ResourceBuilder.CreateDefault().AddAttributes(new Dictionary<string, object>
            {
                ["service.name"] = options.ServiceName,
                ["service.instance.id"] = Environment.MachineName,
                ["deployment.environment.name"] = deploymentEnv
            });
            var resourceAttributes = resourceBuilder.Build().Attributes;

            loggerConfig.WriteTo.OpenTelemetry(opt =>
            {
                opt.ResourceAttributes.Clear();
                // Values are converted to strings before they replace the sink's attributes.
                opt.ResourceAttributes = resourceAttributes.ToDictionary(a => a.Key, a => (object)a.Value.ToString()!);

                opt.Endpoint = options.OtlpEndpoint;
                opt.RestrictedToMinimumLevel = miniLevel;
                opt.IncludedData = IncludedData.TraceIdField | IncludedData.SpanIdField;
                // The key is placed after "Basic " without further encoding.
                if (!string.IsNullOrEmpty(options.OtlpAuthKey))
                    opt.Headers = new Dictionary<string, string>
                    {
                        ["Authorization"] = "Basic " + options.OtlpAuthKey
                    };
            }, false);

            // ==== Dependency Injection: 注册 OpenTelemetry Trace + Metrics ====
            services.AddOpenTelemetry()
                .ConfigureResource(rb => { rb.AddAttributes(resourceAttributes); })
                .WithTracing(t =>
                {
                    // Traces ASP.NET Core requests, outgoing HttpClient calls and activities from
                    // the RabbitMQ source, all exported over OTLP.
                    t.AddAspNetCoreInstrumentation()
                        .AddHttpClientInstrumentation()
                        // 注册RabbitMQ活动源
                        .AddSource(RabbitMqActivitySource.Instance.Name)
                        .AddOtlpExporter(o => { ConfigureOtlpExporter(o, options); });

                    // Console export sits alongside OTLP when EnableConsole is true, which is its
                    // default.
                    t.AddConsoleExporterIf(options.EnableConsole);
                })
                .WithMetrics(m =>
                {
                    m.AddAspNetCoreInstrumentation()
                        .AddRuntimeInstrumentation()
                        .AddOtlpExporter(o => { ConfigureOtlpExporter(o, options); });
                    m.AddConsoleExporterIf(options.EnableConsole);
                });

            // Registered only inside the OTLP branch, so with OTLP off the heartbeat never runs,
            // even when enabled.
            if (options.HeartbeatOptions.Enabled)
                services.AddHostedService<OtelHeartbeatService>();
        }

        Log.Logger = loggerConfig.CreateLogger();
        _isLoggerConfigured = true;
    }

    /// <summary>
    /// ServiceName is checked for emptiness only, so a value of spaces passes. The endpoint and
    /// directory checks reject whitespace. EnableTrace is read only here, while tracing is
    /// registered only when EnableOtlp is set.
    /// </summary>
    private static void ValidateOptions(LoggingOptions options)
    {
        if (string.IsNullOrEmpty(options.ServiceName))
            throw new ArgumentException("ServiceName 不能为空", nameof(options.ServiceName));

        if (options.EnableOtlp || options.EnableTrace)
            if (string.IsNullOrWhiteSpace(options.OtlpEndpoint))
                throw new ArgumentException("OtlpEndpoint 不能为空", nameof(options.OtlpEndpoint));

        if (string.IsNullOrWhiteSpace(options.LogDirectory))
            throw new ArgumentException("LogDirectory 不能为空", nameof(options.LogDirectory));
    }

    /// <summary>
    /// Uses gRPC with the endpoint as given. A string that is not an absolute URI throws when the
    /// exporter is configured.
    /// </summary>
    private static void ConfigureOtlpExporter(OtlpExporterOptions otlp, LoggingOptions options)
    {
        if (!string.IsNullOrEmpty(options.OtlpAuthKey))
            otlp.Headers = $"authorization=Basic {options.OtlpAuthKey}"; // 格式："key=value,key2=value2"
        otlp.Endpoint = new Uri(options.OtlpEndpoint);
        otlp.Protocol = OtlpExportProtocol.Grpc;
    }

    /// <summary>
    /// Lookup order: Deployment:Environment:Name from configuration, then
    /// DEPLOYMENT_ENVIRONMENT_NAME, then the host environment name, then the two standard
    /// variables, then Unknown. Blank values at the first two steps are skipped. Configure passes
    /// its env, so that name normally decides before the variables are read.
    /// </summary>
    private static string GetDeploymentEnvironment(IConfiguration config, IHostEnvironment? env = null)
    {
        var environmentName = config["Deployment:Environment:Name"];
        if (!string.IsNullOrWhiteSpace(environmentName))
            return environmentName;

        environmentName = Environment.GetEnvironmentVariable("DEPLOYMENT_ENVIRONMENT_NAME");
        if (!string.IsNullOrWhiteSpace(environmentName))
            return environmentName;

        // 备用：标准的 ASP.NET Core/dotnet 环境变量
        return env?.EnvironmentName
               ?? Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
               ?? Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
               ?? "Unknown";
    }
}
