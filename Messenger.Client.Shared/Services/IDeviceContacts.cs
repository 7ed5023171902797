/*
 * Contract for reading device contacts after checking or requesting access, with a status that can
 * be Unsupported.
 */
namespace Messenger.Client.Shared.Services;

public enum ContactAccessStatus { Unsupported, Unknown, Denied, Granted }

public interface IDeviceContacts
{
    bool IsSupported { get; }
    Task<ContactAccessStatus> GetAccessStatusAsync();
    Task<ContactAccessStatus> RequestAccessAsync();
    Task<IReadOnlyList<DeviceContact>> ReadAsync();
}
