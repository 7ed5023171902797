namespace Messenger.Client.Core;

/// <summary>Fallback for platforms that cannot keep a driver's shift running in the background (the web).</summary>
public sealed class UnsupportedDriverShiftRuntime : IDriverShiftRuntime
{
    /// <summary>
    /// Reports no support; start and stop finish at once and never throw, since the shift calls
    /// them unguarded.
    /// </summary>
    public bool IsSupported => false;
    public Task StartAsync(Guid queueId) => Task.CompletedTask;
    public Task StopAsync() => Task.CompletedTask;
}
