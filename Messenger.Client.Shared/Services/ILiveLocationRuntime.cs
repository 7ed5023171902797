/*
 * Contract for starting and stopping the live location runtime.
 */
namespace Messenger.Client.Shared.Services;

public interface ILiveLocationRuntime
{
    Task StartAsync();
    Task StopAsync();
}
