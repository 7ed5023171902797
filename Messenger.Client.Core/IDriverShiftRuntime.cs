using System;
using System.Threading.Tasks;

namespace Messenger.Client.Core;

/// <summary>Allows a platform to keep running during a driver's active queue shift.</summary>
public interface IDriverShiftRuntime
{
    bool IsSupported { get; }
    /// <summary>
    /// The queue identifier ties the background work to one active shift.
    /// </summary>
    Task StartAsync(Guid queueId);
    Task StopAsync();
}
