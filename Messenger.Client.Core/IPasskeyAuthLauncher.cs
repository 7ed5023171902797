using System;
using System.Threading;
using System.Threading.Tasks;

namespace Messenger.Client.Core;

/// <summary>Runs a system passkey authentication session and returns its final outcome.</summary>
public interface IPasskeyAuthLauncher
{
    bool IsSupported { get; }
    /// <summary>
    /// Only the final outcome is returned, not intermediate browser steps.
    /// </summary>
    Task<PasskeyAuthLaunchResult> AuthenticateAsync(Uri startUrl, CancellationToken cancellationToken = default);
}
