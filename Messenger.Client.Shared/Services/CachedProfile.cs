using Messenger.Contracts;

namespace Messenger.Client.Shared.Services;

/// <summary>One contact profile stored by the account-scoped offline cache.</summary>
public sealed record CachedProfile(
    UserDto User,
    string? AvatarDataUrl,
    DateTimeOffset CachedAt);
