/*
 * Defines three named photo quality levels, each pairing a maximum dimension with a quality
 * factor. Also provides case-insensitive lookups by name, which share the private Matches
 * comparison, and a check for which image content types can be compressed.
 */
namespace Messenger.Contracts;

public static class PhotoQualities
{
    public const string Economy = "economy", Standard = "standard", High = "high";
    /// <summary>
    /// Levels run from lowest to highest, and Default depends on this order: it takes index 1, the
    /// standard level.
    /// </summary>
    public static IReadOnlyList<PhotoQualityLevel> All { get; } =
    [ new PhotoQualityLevel(Economy, 1280, 0.78), new PhotoQualityLevel(Standard, 2560, 0.82), new PhotoQualityLevel(High, 4096, 0.88) ];
    public static PhotoQualityLevel Default => All[1];
    public static bool IsKnown(string name) => All.Any(level => Matches(level, name));
    /// <summary>
    /// Unknown or null names fall back to Default instead of failing; names
    /// match ignoring case, so "HIGH" picks the high level.
    /// </summary>
    public static PhotoQualityLevel Of(string name) => All.FirstOrDefault(level => Matches(level, name)) ?? Default;
    /// <summary>
    /// Only JPEG, PNG, WebP and BMP qualify, compared ignoring case; a null type returns false
    /// instead of throwing.
    /// </summary>
    public static bool Compressible(string contentType) => contentType is not null && (
        contentType.Equals("image/jpeg", StringComparison.OrdinalIgnoreCase) ||
        contentType.Equals("image/png", StringComparison.OrdinalIgnoreCase) ||
        contentType.Equals("image/webp", StringComparison.OrdinalIgnoreCase) ||
        contentType.Equals("image/bmp", StringComparison.OrdinalIgnoreCase));
    private static bool Matches(PhotoQualityLevel level, string name) => string.Equals(level.Name, name, StringComparison.OrdinalIgnoreCase);
}

public sealed record PhotoQualityLevel(string Name, int MaxDimension, double Quality);
