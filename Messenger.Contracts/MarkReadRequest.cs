/*
 * Immutable request record carrying one sequence number for a mark-read call.
 */
namespace Messenger.Contracts;

public sealed record MarkReadRequest(
    long Seq);
