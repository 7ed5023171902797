namespace Messenger.Client.Shared.Services;

/// <summary>
/// Shell with no background runtime (the browser): a live share runs only while the page is open,
/// so start and stop do nothing.
/// </summary>
public sealed class UnsupportedLiveLocationRuntime : ILiveLocationRuntime
{
    public Task StartAsync() => Task.CompletedTask;

    public Task StopAsync() => Task.CompletedTask;
}
