namespace FendeNor.Logging.Abstractions;

/// <summary>
/// Puts an object's properties on the log events written until the returned handle is disposed.
/// </summary>
public interface IPropertyPusher
{
    IDisposable PushObject(object? obj);
}
