namespace FendeNor.Logging;

/// <summary>
/// Paths are matched by whole segments, case-insensitive, so "/m" skips "/m" and "/m/x" but not
/// "/metrics".
/// </summary>
public class RequestLoggingOptions
{
    // 忽略记录的路径
    public IList<string> IgnoredPaths { get; set; } =
    [
        "/m",
        "/ready",
        "/live",
        "/metrics"
    ];

    // 慢请求阈值（毫秒）
    public int SlowRequestThresholdMs { get; set; } = 10000;

    // GET请求记录比例
    public double GetRequestSamplingRate { get; set; } = 0.1;

    // 记录请求头
    public bool LogHeader { get; set; } = true;

    // 记录所有POST请求
    public bool LogPostRequestsAll { get; set; } = true;

    // 记录未采样的慢请求或错误请求
    public bool LogUnsampledSlowOrErrorRequests { get; set; } = true;

    // 请求体最大记录长度
    public int MaxRequestBodyLogLength { get; set; } = 10000;

    // 响应体最大记录长度
    public int MaxResponseBodyLogLength { get; set; } = 10000;
}
