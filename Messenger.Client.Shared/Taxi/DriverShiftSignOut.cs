/*
 * On sign-out, stops the driver shift runtime, or completes at once when the runtime reports it is
 * not supported.
 */
using Messenger.Client.Core;

namespace Messenger.Client.Shared.Taxi;

public sealed class DriverShiftSignOut : ISignOutParticipant
{
    IDriverShiftRuntime _runtime;
    public DriverShiftSignOut(IDriverShiftRuntime runtime)
    {
        _runtime = runtime;
    }

    public Task SignedOutAsync()
    {
        if (!_runtime.IsSupported)
        {
            return Task.CompletedTask;
        }
        return _runtime.StopAsync();
    }
}
