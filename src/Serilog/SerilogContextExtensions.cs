using System.Reflection;
using Serilog.Context;
using FendeNor.Logging.Provider;

namespace FendeNor.Logging.Serilog;

public static class SerilogContextExtensions
{
    /// <summary>
    /// Pushes each public property, indexers aside, as its own LogContext property, with
    /// destructuring on. A null or simple value pushes nothing. A prefix is joined to the property
    /// name directly, with no separator.
    /// </summary>
    public static IDisposable PushObject(object? obj, string? prefix = null)
    {
        if (obj == null)
            return NoopDisposable.Instance;

        // 基本类型 / 字符串等简单类型：不推送
        if (IsSimpleType(obj.GetType()))
            return NoopDisposable.Instance;


        var list = new List<IDisposable>();

        // 处理属性
        foreach (var prop in obj.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0))
        {
            var key = prefix == null ? prop.Name : prefix + prop.Name;
            var val = prop.GetValue(obj);
            list.Add(LogContext.PushProperty(key, val, true));
        }

        return new CompositeDisposable(list);
    }

    /// <summary>
    /// Values of these types are not expanded into properties by PushObject.
    /// </summary>
    internal static bool IsSimpleType(Type type)
    {
        return type.IsPrimitive ||
               type == typeof(string) ||
               type == typeof(decimal) ||
               type == typeof(DateTime) ||
               type == typeof(DateTimeOffset) ||
               type == typeof(TimeSpan) ||
               type == typeof(Guid) ||
               type == typeof(Uri) ||
               type.IsEnum;
    }
}

/// <summary>
/// Disposes the items in reverse order: each LogContext bookmark restores the stack as it was before
/// its own push.
/// </summary>
internal sealed class CompositeDisposable : IDisposable
{
    private readonly IEnumerable<IDisposable> _items;

    public CompositeDisposable(IEnumerable<IDisposable> items)
    {
        _items = items;
    }

    public void Dispose()
    {
        foreach (var d in _items.Reverse())
            d.Dispose();
    }
}
