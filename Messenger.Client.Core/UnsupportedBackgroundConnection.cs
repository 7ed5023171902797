namespace Messenger.Client.Core;

/// <summary>Fallback for platforms without background connections (tests, unsupported hosts).</summary>
public sealed class UnsupportedBackgroundConnection : IBackgroundConnection
{
    /// <summary>
    /// Reports no support, so the option stays off and enabling it has no effect.
    /// </summary>
    public bool IsSupported => false;
    public bool IsEnabled => false;
    public Task SetEnabledAsync(bool enabled) => Task.CompletedTask;
}
