/*
 * Immutable request record carrying a read-only list of phone strings.
 */
namespace Messenger.Contracts.Contacts;

public sealed record DiscoverContactsRequest(IReadOnlyList<string> Phones);
