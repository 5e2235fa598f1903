/*
 * Logs HTTP requests as one information entry each, with method, path and duration in the message,
 * plus headers, bodies and status as extra data. Ignored paths and multipart requests pass
 * straight through. For a sampled request, the request body is buffered, read and rewound. Its
 * response is captured in a memory stream and copied back to the real body once the next component
 * returns. An unsampled request can still be logged when it fails or runs slow, but without its
 * bodies.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FendeNor.Logging.Extensions;

namespace FendeNor.Logging.Middlewares;

public class RequestLoggingMiddleware
{
    // 敏感请求头不记录原值
    private static readonly HashSet<string> SensitiveHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Authorization",
        "Proxy-Authorization",
        "Cookie",
        "X-Api-Key"
    };

    private readonly ILogger<RequestLoggingMiddleware> _logger;
    private readonly RequestDelegate _next;
    private readonly RequestLoggingOptions _options;

    public RequestLoggingMiddleware(
        RequestDelegate next,
        ILogger<RequestLoggingMiddleware> logger,
        IOptions<LoggingOptions>? options)
    {
        _next = next;
        _logger = logger;
        // Falls back to default request logging options when none are registered.
        _options = options?.Value?.RequestLogging ?? new RequestLoggingOptions();
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // 忽略的路径直接跳过日志记录
        if (_options.IgnoredPaths is { Count: > 0 })
            foreach (var ignoredPath in _options.IgnoredPaths)
                if (context.Request.Path.StartsWithSegments(ignoredPath, StringComparison.OrdinalIgnoreCase))
                {
                    await _next(context);
                    return;
                }

        // Multipart bodies, such as file uploads, are never buffered. A null content type counts
        // as not multipart.
        if (context.Request.ContentType?.Contains("multipart") ?? false)
        {
            await _next(context);
            return;
        }

        var isPost = context.Request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase);
        var isGet = context.Request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase);

        // Methods other than GET and POST are always logged, POSTs too when LogPostRequestsAll.
        // The rest is kept at GetRequestSamplingRate; with 0.1, about 1 in 10.
        var logRequest = (isPost && _options.LogPostRequestsAll)
                         || (!isGet && !isPost)
                         || Random.Shared.NextDouble() < _options.GetRequestSamplingRate;

        // A dash marks a body that was not read, and it stays in the entry as is.
        string? requestBody = "-";
        string? responseText = "-";

        // 读取Request body
        if (logRequest)
        {
            // Only a declared positive length is read, so a request without Content-Length keeps
            // the dash.
            if (context.Request.ContentLength is > 0)
            {
                // Buffering lets the body be read here and then rewound for later components.
                // Without it, the position reset below could not be made.
                context.Request.EnableBuffering();
                // leaveOpen keeps the request stream usable after this reader is disposed.
                using var reader = new StreamReader(
                    context.Request.Body, leaveOpen: true);

                requestBody = await ReadTruncatedStreamAsync(reader, _options.MaxRequestBodyLogLength);
                context.Request.Body.Position = 0;
            }
        }

        // 替换Response流用于捕获响应内容
        var originalBodyStream = context.Response.Body;
        // Stays null for unsampled requests, whose responses go directly to the client.
        MemoryStream? responseBody = null;
        if (logRequest)
        {
            responseBody = new MemoryStream();
            context.Response.Body = responseBody;
        }

        var sw = Stopwatch.StartNew();
        // Kept so that an exception counts as an error even when the status code still reads 200.
        Exception? caughtException = null;

        try
        {
            await _next(context);
        }
        catch (Exception ex)
        {
            caughtException = ex;
            // Rethrows with the original stack. The finally block still copies the response and
            // logs before the exception leaves.
            throw;
        }
        finally
        {
            sw.Stop();

            var isError = caughtException != null || context.Response.StatusCode >= 400;
            // With the default threshold of 10000 ms, a request taking 10001 ms counts as slow.
            var isSlow = sw.ElapsedMilliseconds > _options.SlowRequestThresholdMs;

            // 读取Response
            if (logRequest && responseBody != null)
            {
                responseBody.Seek(0, SeekOrigin.Begin);
                using var reader = new StreamReader(
                    responseBody, leaveOpen: true);

                responseText = await ReadTruncatedStreamAsync(reader, _options.MaxResponseBodyLogLength);

                responseBody.Seek(0, SeekOrigin.Begin);
                // Copies the full, untruncated response to the client's stream. Without this copy,
                // a sampled request would reach the client with an empty body.
                await responseBody.CopyToAsync(originalBodyStream);

                // Restores the original stream for components outside this middleware.
                context.Response.Body = originalBodyStream;
                responseBody.Dispose();
            }

            // 决定是否记录日志
            if (logRequest || (isError || isSlow) && _options.LogUnsampledSlowOrErrorRequests)
            {
                if (!logRequest)
                {
                    // 未采样请求不记录流内容
                    requestBody = "<未触发采样，流未被记录>";
                    responseText = "<未触发采样，流未被记录>";
                }

                // Headers with no values are dropped. Sensitive ones keep their name but show ***
                // in place of the value, giving for example Accept=a,b | Authorization=***.
                var requestHeaders = !_options.LogHeader ? "-" : string.Join(" | ", context.Request.Headers
                    .Where(h => h.Value.Any()).Select(h =>
                        SensitiveHeaders.Contains(h.Key)
                            ? $"{h.Key}=***"
                            : $"{h.Key}={string.Join(",", h.Value.Select(v => v ?? ""))}"));

                // With the default limit of 10000, a long response reads as 10000 characters plus
                // " ...[truncated]", 10015 in all. This cut then applies too, leaving 9999
                // characters plus its own marker.
                if (responseText?.Length > 10000)
                    responseText = responseText.Substring(0, 9999) + "...已截断";

                // The message template carries only method, path and duration. Headers, bodies and
                // status travel in the object given to WithExtra.
                _logger.WithExtra(new
                    {
                        RequestHeaders = requestHeaders,
                        RequestBody = requestBody,
                        Response = responseText,
                        StatusCode = context.Response.StatusCode
                    })
                    .LogInformation(
                        "Request {Method} {Path} | Duration: {Duration}ms",
                        context.Request.Method,
                        context.Request.Path,
                        sw.ElapsedMilliseconds
                    );
            }
        }
    }

    /// <summary>
    /// Returns the whole text when maxLength is zero or negative. Otherwise it returns up to
    /// maxLength characters, plus a marker when more remained. For example, with maxLength 5,
    /// "abcdefg" reads 6 characters, keeps "abcde" and appends the marker, while "abc" reads 3 and
    /// comes back unchanged.
    /// </summary>
    private async Task<string> ReadTruncatedStreamAsync(StreamReader reader, int maxLength)
    {
        if (maxLength <= 0)
            return await reader.ReadToEndAsync();

        // One character more than kept tells, without a synchronous read, whether more remain.
        var buffer = new char[maxLength + 1];
        var charsRead = await reader.ReadBlockAsync(buffer, 0, maxLength + 1);
        var content = new string(buffer, 0, Math.Min(charsRead, maxLength));

        if (charsRead > maxLength)
            content += " ...[truncated]";

        return content;
    }
}
