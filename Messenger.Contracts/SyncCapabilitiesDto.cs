/*
 * Record of three integer limits: two timeouts in milliseconds and a page size.
 */
namespace Messenger.Contracts;

public record SyncCapabilitiesDto(
    int DefaultTimeoutMs,
    int MaxTimeoutMs,
    int MaxPageSize);
