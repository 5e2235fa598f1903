using Serilog.Events;

namespace FendeNor.Logging;

/// <summary>
/// Bound from the "FendenorLogging" configuration section. ServiceName and LogDirectory must be
/// non-empty, and OtlpEndpoint is required when EnableOtlp or EnableTrace is set.
/// </summary>
public class LoggingOptions
{
    /// <summary>
    ///     是否启用 OpenTelemetry OTLP
    /// </summary>
    public bool EnableOtlp { get; set; }

    /// <summary>
    ///     是否启用 OpenTelemetry Trace
    /// </summary>
    public bool EnableTrace { get; set; }

    /// <summary>
    ///     日志级别
    /// </summary>
    public LogEventLevel LogLevel { get; set; } = LogEventLevel.Information;

    /// <summary>
    ///     内部日志
    /// </summary>
    public bool InternalLog { get; set; }

    /// <summary>
    ///     日志目录
    /// </summary>
    public string LogDirectory { get; set; } = "logs";

    /// <summary>
    ///     日志文件大小限制(MB)
    /// </summary>
    public int FileSizeLimitMb { get; set; } = 30;

    /// <summary>
    ///     日志保留文件数
    /// </summary>
    public int RetainedFileCount { get; set; } = 1000;

    /// <summary>
    ///     应用程序名称
    /// </summary>
    public string ServiceName { get; set; } = "";

    /// <summary>
    ///     OTLP端点
    /// </summary>
    public string OtlpEndpoint { get; set; } = "";

    /// <summary>
    ///     OTLP认证密钥
    /// </summary>
    public string OtlpAuthKey { get; set; } = "";

    /// <summary>
    ///     启用日志输出到控制台
    /// </summary>
    public bool EnableConsole { get; set; } = true;

    /// <summary>
    ///     请求日志配置
    /// </summary>
    public RequestLoggingOptions RequestLogging { get; set; } = new();

    /// <summary>
    ///     心跳
    /// </summary>
    public OtelHeartbeatOptions HeartbeatOptions { get; set; } = new();
}
