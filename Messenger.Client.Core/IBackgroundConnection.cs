using System.Threading.Tasks;

namespace Messenger.Client.Core;

/// <summary>Platform hook for keeping a client reachable while its UI is backgrounded.</summary>
public interface IBackgroundConnection
{
    /// <summary>
    /// When false, enabling has no platform effect and the enabled state stays off.
    /// </summary>
    bool IsSupported { get; }
    bool IsEnabled { get; }
    Task SetEnabledAsync(bool enabled);
}
