/*
 * Telegram sign-in launcher for platforms without support; each attempt completes at once with
 * "unsupported_platform" as its only non-null result value.
 */
namespace Messenger.Client.Core;

public sealed class UnsupportedTelegramAuthLauncher : ITelegramAuthLauncher
{
    public bool IsSupported => false;

    public Task<TelegramAuthLaunchResult> AuthenticateAsync(Uri startUrl, CancellationToken cancellationToken = default)
        => Task.FromResult(new TelegramAuthLaunchResult(null, "unsupported_platform", null));
}
