using System.Threading;
using System.Threading.Tasks;

namespace Messenger.Client.Core;

/// <summary>Registers or unregisters the current platform's native push token.</summary>
public interface IPushNotificationRegistration
{
    bool IsSupported { get; }
    /// <summary>
    /// Both calls act on the current platform's native token and may be cancelled.
    /// </summary>
    Task RegisterAsync(CancellationToken cancellationToken = default);
    Task UnregisterAsync(CancellationToken cancellationToken = default);
}
