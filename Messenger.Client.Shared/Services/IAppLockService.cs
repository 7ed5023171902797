/*
 * Contract for an app lock that can be enabled, set to device authentication or a local code,
 * locked or unlocked, and given a lock delay in seconds. Callers report background and foreground
 * transitions, and Changed signals state updates.
 */
namespace Messenger.Client.Shared.Services;

public enum AppLockMethod { None, DeviceAuthentication, LocalCode }

public interface IAppLockService
{
    event Action Changed;

    bool IsSupported { get; }
    bool IsEnabled { get; }
    bool IsLocked { get; }
    int LockAfterSeconds { get; }
    AppLockMethod Method { get; }
    string? UnavailableReason { get; }

    Task InitializeAsync();
    Task<bool> SetEnabledAsync(bool enabled);
    Task<bool> ConfigureCodeAsync(string code);
    Task SetLockAfterAsync(int seconds);
    Task<bool> UnlockAsync(string? code = null);
    Task<bool> LockNowAsync();
    IDisposable SuspendForExternalAuthentication();
    void NotifyBackgrounded();
    void NotifyForegrounded();
}
