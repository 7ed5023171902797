/*
 * Profile update record where either display name or bio may be null.
 */
namespace Messenger.Contracts;

public sealed record UpdateProfileRequest(string? DisplayName, string? Bio);
