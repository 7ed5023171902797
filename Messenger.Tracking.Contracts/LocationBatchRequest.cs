/*
 * Immutable record grouping a read-only list of location samples under device and batch Guids.
 */
namespace Messenger.Tracking.Contracts;

public sealed record LocationBatchRequest(
    Guid DeviceId,
    Guid BatchId,
    IReadOnlyList<LocationSampleUpload> Samples);
