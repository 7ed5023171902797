namespace Messenger.Client.Core;

/// <summary>
/// A release offered to this install: the client copy of AndroidReleaseDto plus whether it is required.
/// </summary>
public sealed record AppUpdateInfo(
    int VersionCode, string VersionName, string Url, string Sha256, long? Size, string? Notes,
    bool Required = false);
