/*
 * User record whose Handle is the phone, or "@" plus username when the phone is null or
 * whitespace.
 */
namespace Messenger.Contracts;

public record UserDto(
    Guid    Id,
    string  Username,
    string  DisplayName,
    string? Bio = null,
    string? AvatarKey = null,
    string? Phone = null)
{
    public string Handle => string.IsNullOrWhiteSpace(Phone) ? "@" + Username : Phone;
}
