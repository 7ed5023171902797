/*
 * Contract for checking, installing and snoozing application updates, exposing version, stage,
 * progress and error state for the UI to read.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Messenger.Client.Core;

public interface IAppUpdateService
{
    bool IsSupported { get; }
    Task RefreshAsync();
    bool CanInstall { get; }
    string CurrentVersion { get; }
    AppUpdateInfo? Available { get; }
    AppUpdateInfo? Latest { get; }
    AppUpdateStage Stage { get; }
    double Progress { get; }
    string? Error { get; }
    /// <summary>
    /// Carries no arguments, so handlers must re-read the state properties to learn what changed.
    /// </summary>
    event Action? Changed;
    Task CheckAsync(bool manual = false, CancellationToken cancellationToken = default);
    Task InstallAsync(CancellationToken cancellationToken = default);
    Task SnoozeAsync();
}
