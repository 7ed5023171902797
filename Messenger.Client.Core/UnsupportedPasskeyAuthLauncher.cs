/*
 * Passkey sign-in launcher for platforms without support; each attempt completes at once with
 * "unsupported_platform" as its only non-null result value.
 */
namespace Messenger.Client.Core;

public sealed class UnsupportedPasskeyAuthLauncher : IPasskeyAuthLauncher
{
    public bool IsSupported => false;

    public Task<PasskeyAuthLaunchResult> AuthenticateAsync(Uri startUrl, CancellationToken cancellationToken = default)
        => Task.FromResult(new PasskeyAuthLaunchResult(null, null, "unsupported_platform", null));
}
