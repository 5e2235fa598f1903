using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace FendeNor.Logging.Core;

/// <summary>
/// Copies the key/value pairs of the current logging scopes onto the current span as tags, so the
/// exported spans carry the scope's values.
/// </summary>
internal sealed class ScopeExtractor
{
    private const string OriginalFormatKey = "{OriginalFormat}";

    /// <summary>
    /// Does nothing when there is no current Activity or no scope provider.
    /// </summary>
    public void Extract(IExternalScopeProvider? scopeProvider)
    {
        var activity = Activity.Current;
        if (activity == null || scopeProvider == null)
            return;

        scopeProvider.ForEachScope(static (scope, span) =>
        {
            if (scope is not IEnumerable<KeyValuePair<string, object?>> pairs)
                return;

            foreach (var pair in pairs)
                if (pair.Key != OriginalFormatKey)
                    span.SetTag(pair.Key, pair.Value);
        }, activity);
    }
}
