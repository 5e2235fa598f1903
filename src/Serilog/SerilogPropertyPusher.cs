/*
 * Pushes each public, non-indexer property of an object into Serilog's LogContext under its own
 * name, with destructuring. Null values, and types that LoggerExtensions.IsSimpleType accepts,
 * push nothing. Disposing the result removes the properties in reverse order.
 */
using System.Reflection;
using Serilog.Context;
using FendeNor.Logging.Abstractions;
using FendeNor.Logging.Extensions;
using FendeNor.Logging.Provider;

namespace FendeNor.Logging.Serilog;

public sealed class SerilogPropertyPusher : IPropertyPusher
{
    public IDisposable PushObject(object? obj)
    {
        if (obj == null)
            return NoopDisposable.Instance;

        if (LoggerExtensions.IsSimpleType(obj.GetType()))
            return NoopDisposable.Instance;

        var list = new List<IDisposable>();

        // 处理属性
        foreach (var prop in obj.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0))
        {
            var val = prop.GetValue(obj);
            list.Add(LogContext.PushProperty(prop.Name, val, true));
        }

        return new CompositeDisposable(list);
    }
}
