using System.Text.Json.Serialization;

namespace Messenger.Contracts;

/// <summary>Server response after starting a reverse-login attempt.</summary>
public sealed record ReverseLoginStartResponse(
    string DeepLink,
    string Key,
    DateTimeOffset ExpiresAt,
    string? AttemptId = null,
    string? Token = null);

/// <summary>Browser request to poll phone confirmation.</summary>
public sealed record ReverseLoginStatusRequest(string AttemptId, string Token);

/// <summary>Poll result for a reverse-login key.</summary>
public sealed record ReverseLoginStatusResponse(
    string State,
    DateTimeOffset ExpiresAt,
    string? Phone = null,
    string? Error = null);

/// <summary>Auth configuration visible to the login page.</summary>
public sealed record PasskeyAuthConfigResponse(
    bool Enabled,
    int CredentialCount);

/// <summary>Short-lived passkey-protected registration source page.</summary>
public sealed record PasskeyRegistrationTicketResponse(string StartUrl);

/// <summary>Standard auth error body.</summary>
public sealed record AuthErrorResponse(
    string? Error = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? AttemptsRemaining = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? RequiredVersion = null);

/// <summary>Call access for a single client.</summary>
public record CallAccessDto(
    string Url,
    string Token,
    string Room,
    string Identity,
    int MaxParticipants);
