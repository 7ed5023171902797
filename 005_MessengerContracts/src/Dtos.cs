using System;

namespace Messenger.Contracts;

// ---- Users --------------------------------------------------------------- //

// A contact is a user with presence.
public sealed record ContactDto(
    Guid Id, string Username, string DisplayName, string? Bio, string? AvatarKey,
    string? Phone, bool Online, DateTimeOffset LastSeenAt, string? ContactName = null)
    : UserDto(Id, Username, DisplayName, Bio, AvatarKey, Phone);

/// <summary>
/// Request to add a contact by phone number. Name is optional; when null, no contact name is
/// supplied.
/// </summary>
public sealed record AddContactRequest(string Phone, string? Name);

// ---- Push ---------------------------------------------------------------- //

public sealed record TestPushDto(bool TransportEnabled, int Devices);
