/*
 * A logger that writes no message itself. Each Log call only hands its scope provider to the
 * shared ScopeExtractor, ignoring level, event id, state and exception. It reports every level as
 * enabled, and scopes go to the external scope provider when one exists.
 */
using Microsoft.Extensions.Logging;
using FendeNor.Logging.Core;

namespace FendeNor.Logging.Provider;

/// <summary>
///     实际的Logger实例，负责处理日志记录
/// </summary>
internal sealed class ContextLogger : ILogger
{
    private readonly ScopeExtractor _extractor;
    private readonly IExternalScopeProvider? _scopeProvider;

    public ContextLogger(ScopeExtractor extractor, IExternalScopeProvider? scopeProvider)
    {
        _extractor = extractor;
        _scopeProvider = scopeProvider;
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        return true;
    }

    public IDisposable BeginScope<TState>(TState state)
    {
        // Without a scope provider, the scope is accepted but nothing is kept.
        return _scopeProvider?.Push(state) ?? NoopDisposable.Instance;
    }

    public void Log<TState>(
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter
    )
    {
        _extractor.Extract(_scopeProvider);
    }
}

/// <summary>
/// A shared disposable whose Dispose does nothing. It is returned wherever no scope or property was
/// pushed.
/// </summary>
internal sealed class NoopDisposable : IDisposable
{
    public static readonly IDisposable Instance = new NoopDisposable();

    public void Dispose()
    {
    }
}
