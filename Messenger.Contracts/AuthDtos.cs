namespace Messenger.Contracts;

/// <summary>Whether a reverse-login channel (WhatsApp, Telegram bot) is offered.</summary>
public sealed record ReverseLoginConfigResponse(bool Enabled);

/// <summary>Telegram sign-in as the login page sees it; DevelopmentFallback offers the test-code login.</summary>
public sealed record TelegramAuthConfigResponse(bool Enabled, bool NativeEnabled, bool DevelopmentFallback);

/// <summary>The agreement edition the server currently requires.</summary>
public sealed record AgreementInfoResponse(string? Version);

/// <summary>
/// Tokens issued by a sign-in. RefreshToken is null on the web, where it travels in an HttpOnly
/// cookie; NeedsRegistration asks for a name before any token is issued.
/// </summary>
public sealed record AuthTokenResponse(string? AccessToken, string? RefreshToken, bool NeedsRegistration = false);

public sealed record SendCodeRequest(string Phone);

/// <summary>Phone is empty in the reverse flow, where AttemptId and Token name the attempt.</summary>
public sealed record VerifyRequest(string Phone, string Code, string? AttemptId = null, string? Token = null);

public sealed record RegisterRequest(
    string Phone, string Code, string Name, string AgreementVersion,
    string? AttemptId = null, string? Token = null);

public sealed record PasskeyNativeExchangeRequest(string Code, string? CodeVerifier);

public sealed record TelegramNativeExchangeRequest(string Code, string? CodeVerifier);

/// <summary>Body of a refresh or logout that carries the refresh token itself (native clients).</summary>
public sealed record RefreshTokenRequest(string RefreshToken);
