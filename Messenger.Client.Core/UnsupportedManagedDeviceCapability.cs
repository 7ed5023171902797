namespace Messenger.Client.Core;

/// <summary>Fallback for platforms that cannot act as a managed/kiosk device (the web).</summary>
public sealed class UnsupportedManagedDeviceCapability : IManagedDeviceCapability
{
    public bool IsSupported => false;
}
