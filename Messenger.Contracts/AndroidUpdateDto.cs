/*
 * Immutable record that pairs a latest release with two further integer version codes.
 */
namespace Messenger.Contracts;

public sealed record AndroidUpdateDto(
    AndroidReleaseDto Latest,
    int AnnouncedVersionCode,
    int MinVersionCode);
