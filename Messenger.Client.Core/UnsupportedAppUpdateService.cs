namespace Messenger.Client.Core;

/// <summary>
/// Update service for use where updates cannot be installed, such as desktop and headless tests.
/// Always reports up to date.
/// </summary>
public sealed class UnsupportedAppUpdateService : IAppUpdateService
{
    /// <summary>
    /// IsSupported false lets the UI hide update controls entirely.
    /// </summary>
    public bool IsSupported => false;
    public bool CanInstall => false;
    /// <summary>
    /// Empty rather than null so display code needs no null check.
    /// </summary>
    public string CurrentVersion => string.Empty;

    public AppUpdateInfo? Available => null;
    public AppUpdateInfo? Latest => null;
    public AppUpdateStage Stage => AppUpdateStage.Idle;
    public double Progress => 0;
    public string? Error => null;

    /// <summary>
    /// Handlers are discarded because nothing ever changes, so subscribing cannot leak.
    /// </summary>
    public event Action? Changed
    {
        add { }
        remove { }
    }

    /// <summary>
    /// Every operation completes immediately and leaves the state at Idle with no offer.
    /// </summary>
    public Task RefreshAsync() => Task.CompletedTask;

    public Task CheckAsync(bool manual = false, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    public Task InstallAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task SnoozeAsync() => Task.CompletedTask;
}
