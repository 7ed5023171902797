namespace Messenger.Client.Core;

/// <summary>Returns from the hosted sign-in web app after a passkey or hardware-key sign-in is completed or fails.</summary>
public sealed record PasskeyAuthLaunchResult(
    string? Code,
    string? Status,
    string? Error,
    string? CodeVerifier);
