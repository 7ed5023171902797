namespace Messenger.Client.Shared.Auth;

/// <summary>
/// Result of one raw refresh round-trip. Carries the new tokens out of the
/// refresh call, together with the outcome status.
/// </summary>
public readonly record struct TokenRefreshAttempt(
    TokenRefreshStatus Status,
    string? Access = null,
    string? Refresh = null)
{
    /// <summary>A definitive auth-service reject — tokens are gone.</summary>
    public static TokenRefreshAttempt Rejected => new(TokenRefreshStatus.Rejected);

    /// <summary>
    /// Network/transport/timeout — server might be alive, tokens may still
    /// be valid. Distinct from <see cref="Rejected"/> so the caller can
    /// log-out only on truly-dead tokens.
    /// </summary>
    public static TokenRefreshAttempt Unavailable => new(TokenRefreshStatus.Unavailable);
}
