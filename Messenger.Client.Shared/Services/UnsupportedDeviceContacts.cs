/*
 * Implements IDeviceContacts where contacts cannot be reached: status and access requests report
 * Unsupported, and reading returns an empty list.
 */
namespace Messenger.Client.Shared.Services;

public sealed class UnsupportedDeviceContacts : IDeviceContacts
{
    public bool IsSupported => false;
    public Task<ContactAccessStatus> GetAccessStatusAsync() => Task.FromResult(ContactAccessStatus.Unsupported);
    public Task<ContactAccessStatus> RequestAccessAsync() => Task.FromResult(ContactAccessStatus.Unsupported);
    public Task<IReadOnlyList<DeviceContact>> ReadAsync() => Task.FromResult<IReadOnlyList<DeviceContact>>(Array.Empty<DeviceContact>());
}
