namespace Messenger.Client.Shared.Services;

/// <summary>
/// A contact read from the device address book: its local name and phone numbers, as sent for
/// discovery.
/// </summary>
public sealed record DeviceContact(string Name, IReadOnlyList<string> Phones);
