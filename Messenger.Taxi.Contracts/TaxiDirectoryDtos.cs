/*
 * Records for looking up users by ID and their directory entries.
 */
namespace Messenger.Taxi.Contracts;

public sealed record TaxiDirectoryLookupRequest(IReadOnlyList<Guid> UserIds);

public sealed record TaxiDirectoryUserDto(Guid UserId, string DisplayName, string Phone);
