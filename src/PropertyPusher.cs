/*
 * Holds one process-wide property pusher for internal callers. Until SetPusher runs, pushing does
 * nothing and returns a no-op disposable.
 */
using FendeNor.Logging.Abstractions;
using FendeNor.Logging.Provider;

namespace FendeNor.Logging;

public static class PropertyPusher
{
    private static IPropertyPusher? _pusher;

    public static void SetPusher(IPropertyPusher pusher)
    {
        _pusher = pusher ?? throw new ArgumentNullException(nameof(pusher));
    }

    internal static IDisposable PushObject(object? obj)
    {
        return _pusher?.PushObject(obj) ?? NoopDisposable.Instance;
    }
}
