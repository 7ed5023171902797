/*
 * Implements IAppLockService for platforms without app lock: it always reports unsupported,
 * disabled and unlocked. Setting changes return false or do nothing, and every unlock succeeds.
 */
namespace Messenger.Client.Shared.Services;

public sealed class UnsupportedAppLockService : IAppLockService
{
    /// <summary>
    /// A single shared instance is handed out by SuspendForExternalAuthentication, and disposing it
    /// has no effect.
    /// </summary>
    private sealed class EmptyDisposable : IDisposable
    {
        public static EmptyDisposable Instance { get; } = new();

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Handlers are dropped, so subscribers are never called and none are kept.
    /// </summary>
    public event Action? Changed
    {
        add { }
        remove { }
    }

    public bool IsSupported => false;
    public bool IsEnabled => false;
    public bool IsLocked => false;
    public int LockAfterSeconds => 0;
    public AppLockMethod Method => AppLockMethod.None;
    public string? UnavailableReason => null;

    public Task InitializeAsync() => Task.CompletedTask;
    public Task<bool> SetEnabledAsync(bool enabled) => Task.FromResult(false);
    public Task<bool> ConfigureCodeAsync(string code) => Task.FromResult(false);
    public Task SetLockAfterAsync(int seconds) => Task.CompletedTask;
    /// <summary>
    /// Any code, null included, unlocks, so callers are never left locked.
    /// </summary>
    public Task<bool> UnlockAsync(string? code = null) => Task.FromResult(true);
    public Task<bool> LockNowAsync() => Task.FromResult(false);
    public IDisposable SuspendForExternalAuthentication() => EmptyDisposable.Instance;
    public void NotifyBackgrounded() { }
    public void NotifyForegrounded() { }
}
