/*
 * Holds media limits: byte caps for uploads and avatars, blocked content types, and thumbnail
 * sizes and modes.
 */
namespace Messenger.Contracts;

public record MediaLimitsDto(
    long MaxUploadBytes,
    long MaxAvatarBytes,
    IReadOnlyList<string> BlockedContentTypes,
    IReadOnlyList<int> ThumbnailSizes,
    IReadOnlyList<string> ThumbnailModes);
