namespace Messenger.Client.Core;

/// <summary>Returns from the hosted sign-in web app after a completed or failed Telegram login.</summary>
public sealed record TelegramAuthLaunchResult(
    string? Code,
    string? Error,
    string? CodeVerifier);
