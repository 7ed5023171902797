using Messenger.Contracts;

namespace Messenger.Client.Shared.Services;

/// <summary>One exact contact entry stored locally; avatars stay in the profile cache.</summary>
public sealed record CachedContact(UserDto User, string? LocalName);

/// <summary>Account-scoped contact directory stored under its own cache kind and version.</summary>
public sealed record CachedContactDirectory(
    IReadOnlyList<CachedContact> Contacts,
    DateTimeOffset CachedAt);
