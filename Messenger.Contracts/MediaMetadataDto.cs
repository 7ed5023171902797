using System.Collections.Generic;

namespace Messenger.Contracts;

/// <summary>
/// Forward-compatible, free-form per-media metadata. The server stores/sends it
/// and never interprets it. <see cref="Version"/> defaults to
/// <see cref="CurrentVersion"/>; clients ignore keys they don't understand.
/// </summary>
public sealed record MediaMetadataDto(
    int Version = MediaMetadataDto.CurrentVersion,
    double? DurationSec = null,
    IReadOnlyList<int>? Waveform = null,
    int? Width = null,
    int? Height = null)
{
    /// <summary>
    /// Constructor default for Version; raising it relabels every instance built without an
    /// explicit version.
    /// </summary>
    public const int CurrentVersion = 1;
}
