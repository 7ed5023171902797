using System;
using System.Threading.Tasks;

namespace Messenger.Client.Core;

/// <summary>Reports whether this client may act as an administrator-installed surface.</summary>
public interface IManagedDeviceCapability
{
    /// <summary>Reports whether this client can act as a managed/kiosk device.</summary>
    bool IsSupported { get; }
}

/// <summary>Platform controls for a managed/kiosk device.</summary>
public interface IManagedDeviceRuntime
{
    /// <summary>
    /// Starting and stopping the locked presentation apply only when this is true.
    /// </summary>
    bool IsSupported { get; }

    /// <summary>Enters the platform's locked task/session presentation.</summary>
    Task StartAsync();

    /// <summary>Releases the platform lock even while the application remains open.</summary>
    Task StopAsync();

    /// <summary>Raised when the platform asks to sign out of the managed-device session.</summary>
    event Action? SignOutRequested;
}
