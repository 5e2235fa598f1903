/*
 * Creates context loggers that all share one ScopeExtractor. Each logger keeps the scope provider
 * held at its creation, so a logger created before SetScopeProvider keeps a null provider.
 */
using Microsoft.Extensions.Logging;
using FendeNor.Logging.Core;

namespace FendeNor.Logging.Provider;

public sealed class ContextLoggerProvider : ILoggerProvider, ISupportExternalScope
{
    private readonly ScopeExtractor _extractor = new();
    private IExternalScopeProvider? _scopeProvider;

    public ILogger CreateLogger(string categoryName)
    {
        return new ContextLogger(_extractor, _scopeProvider);
    }

    public void Dispose()
    {
    }

    public void SetScopeProvider(IExternalScopeProvider scopeProvider)
    {
        _scopeProvider = scopeProvider;
    }
}
