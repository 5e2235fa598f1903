using Microsoft.Extensions.Logging;
using FendeNor.Logging.Serilog;

namespace FendeNor.Logging.Extensions;

public static class LoggerExtensions
{
    /// <summary>
    /// Returns a logger whose every event carries the public properties of extra, pushed through
    /// PropertyPusher around that one Log call and released right after it.
    /// </summary>
    public static ILogger WithExtra(this ILogger logger, object? extra)
    {
        return new ExtraLogger(logger, extra);
    }

    /// <summary>
    /// Values of these types are not expanded into properties.
    /// </summary>
    public static bool IsSimpleType(Type type)
    {
        return SerilogContextExtensions.IsSimpleType(type);
    }

    private sealed class ExtraLogger : ILogger
    {
        private readonly ILogger _inner;
        private readonly object? _extra;

        public ExtraLogger(ILogger inner, object? extra)
        {
            _inner = inner;
            _extra = extra;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull
        {
            return _inner.BeginScope(state);
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            return _inner.IsEnabled(logLevel);
        }

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            using (PropertyPusher.PushObject(_extra))
                _inner.Log(logLevel, eventId, state, exception, formatter);
        }
    }
}
