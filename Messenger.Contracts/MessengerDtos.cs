namespace Messenger.Contracts
{
    public sealed record MessageReaderDto(Guid UserId, string Name);
    public sealed record UnreadMentionsDto(IReadOnlyList<UnreadMentionDto> Mentions);
    public sealed record UnreadMentionDto(Guid MessageId, long Seq, Guid? ThreadRootId);

    /// <summary>Beginning a media upload: what will be uploaded and with what metadata.</summary>
    public sealed record StartUploadRequest(
        Guid ClientMessageId,
        string FileName,
        string ContentType,
        long Size,
        int? Width = null,
        int? Height = null,
        double? DurationSec = null,
        bool Original = false);

    /// <summary>The state of an upload session. Once completed, the client
    /// receives the created message.</summary>
    public sealed record UploadSessionDto(
        Guid UploadId,
        long Size,
        int ChunkBytes,
        long ReceivedBytes,
        DateTimeOffset ExpiresAt,
        MessageDto? Message = null);

    /// <summary>Video quality variants by short side: 480px, 720px and 1080px,
    /// with video bitrates of 1, 2 and 4 Mbit/s.</summary>
    public static class VideoQualities
    {
        public const string Economy = "economy";
        public const string Standard = "standard";
        public const string High = "high";

        public const int AudioBitrate = 128_000;
        public const int MinimumBitrate = 400_000;

        public static IReadOnlyList<VideoQualityLevel> All { get; } =
        [
            new VideoQualityLevel(Economy, 480, 1_000_000),
            new VideoQualityLevel(Standard, 720, 2_000_000),
            new VideoQualityLevel(High, 1080, 4_000_000),
        ];

        /// <summary>
        /// This depends on the order of All, where index 1 is Standard.
        /// </summary>
        public static VideoQualityLevel Default => All[1];

        /// <summary>
        /// Names are matched without regard to case, so "HIGH" is accepted.
        /// </summary>
        public static bool IsKnown(string name) => All.Any(level => Matches(level, name));

        /// <summary>
        /// An unknown or null name quietly falls back to Standard. Call IsKnown first if such a
        /// name should be rejected.
        /// </summary>
        public static VideoQualityLevel Of(string name) =>
            All.FirstOrDefault(level => Matches(level, name)) ?? Default;

        /// <summary>
        /// Can this MIME form be recoded by the client into one of the levels (rather than simply sent)?
        /// Other formats are not recoded — they go as is.
        /// </summary>
        public static bool Compressible(string contentType) =>
            contentType is not null
            && (contentType.Equals("video/mp4", StringComparison.OrdinalIgnoreCase)
                || contentType.Equals("video/quicktime", StringComparison.OrdinalIgnoreCase)
                || contentType.Equals("video/webm", StringComparison.OrdinalIgnoreCase)
                || contentType.Equals("video/x-matroska", StringComparison.OrdinalIgnoreCase)
                || contentType.Equals("video/3gpp", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The maximum video bitrate of the level that fits into <paramref name="maxBytes"/>
        /// over <paramref name="durationSec"/> (audio is also included in the size).
        /// An unknown duration gives the level's own bitrate.
        /// null — the level is impossible even with the minimum bitrate.
        /// </summary>
        public static int? FitBitrate(VideoQualityLevel level, double durationSec, long maxBytes)
        {
            // Zero, negative and unknown durations skip the size check entirely, so the limit is
            // not enforced.
            if (durationSec <= 0)
            {
                return level.Bitrate;
            }

            // Worked example: 10,000,000 bytes over 60 s gives 10,000,000 × 8 × 0.9 / 60 =
            // 1,200,000 bit/s, minus 128,000 for audio, which leaves 1,072,000. The 0.9 keeps a
            // tenth of the size limit unused.
            var video = (maxBytes * 8.0 * 0.9 / durationSec) - VideoQualities.AudioBitrate;
            // The check does not depend on the level. If one level gets null, every level gets
            // null for the same duration and limit.
            if (video < VideoQualities.MinimumBitrate)
            {
                return null;
            }

            // Caps the result at the level's own bitrate, so a large limit never raises the
            // quality. With 1,072,000 available, High and Standard both drop to 1,072,000, and
            // Economy stays at 1,000,000.
            return (int)Math.Min(level.Bitrate, video);
        }

        private static bool Matches(VideoQualityLevel level, string name) =>
            string.Equals(level.Name, name, StringComparison.OrdinalIgnoreCase);
    }

    public sealed record VideoQualityLevel(string Name, int ShortSide, int Bitrate);
}
