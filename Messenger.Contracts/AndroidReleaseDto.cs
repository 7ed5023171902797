/*
 * Immutable value record for one Android release, where only the size and the notes may be null.
 */
namespace Messenger.Contracts;

public sealed record AndroidReleaseDto(
    int VersionCode,
    string VersionName,
    string Url,
    string Sha256,
    long? Size,
    string? Notes);
