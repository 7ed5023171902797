namespace Messenger.Contracts;

public static class MediaKinds
{
    // image/svg+xml is deliberately absent: SVG can carry script, so it is
    // not treated as an inline image.
    private static readonly string[] InlineImages =
    [
        "image/jpeg",
        "image/png",
        "image/webp",
        "image/gif",
        "image/bmp"
    ];

    // Container formats only; MPEG elementary streams (video/mpeg) are
    // deliberately excluded.
    private static readonly string[] PlayableVideos =
    [
        "video/mp4",
        "video/webm",
        "video/ogg",
        "video/quicktime"
    ];

    /// <summary>
    /// Ordinal comparison below relies on Normalize having already lowercased and trimmed the
    /// value.
    /// </summary>
    public static MediaKind Of(string? contentType)
    {
        var normalized = Normalize(contentType);
        // Null, blank or parameter-only input such as ";x" falls back to a plain file.
        if (normalized.Length == 0)
            return MediaKind.File;
        if (InlineImages.Contains(normalized, StringComparer.Ordinal))
            return MediaKind.Image;
        if (PlayableVideos.Contains(normalized, StringComparer.Ordinal))
            return MediaKind.Video;
        // Any audio subtype counts as audio, while images and video need an exact listed match.
        return normalized.StartsWith("audio/", StringComparison.Ordinal)
            ? MediaKind.Audio
            : MediaKind.File;
    }

    public static bool IsInlineImage(string? contentType)
        => Of(contentType) == MediaKind.Image;

    public static bool IsPlayableVideo(string? contentType)
        => Of(contentType) == MediaKind.Video;

    // Image OR video: the "is viewable/expandable into a media window" gate.
    // Audio stays a plain attachment.
    public static bool IsViewable(string? contentType)
        => Of(contentType) is MediaKind.Image or MediaKind.Video;

    /// <summary>
    /// Returns an empty string, never null, for null or whitespace input.
    /// </summary>
    public static string Normalize(string? contentType)
    {
        if (string.IsNullOrWhiteSpace(contentType))
            return string.Empty;

        // Parameters after ';' are dropped, so " Image/PNG; q=1" becomes "image/png".
        var separator = contentType.IndexOf(';');
        return (separator < 0 ? contentType : contentType[..separator])
            .Trim()
            .ToLowerInvariant();
    }
}
