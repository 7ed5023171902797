using System;
using System.Threading;
using System.Threading.Tasks;

namespace Messenger.Client.Core;

/// <summary>Runs the web Telegram authentication flow through the platform's browser surface.</summary>
public interface ITelegramAuthLauncher
{
    /// <summary>Reports whether this platform can run Telegram authentication.</summary>
    bool IsSupported { get; }
    /// <summary>
    /// Starts from the given URL and completes with a single final result.
    /// </summary>
    Task<TelegramAuthLaunchResult> AuthenticateAsync(Uri startUrl, CancellationToken cancellationToken = default);
}
