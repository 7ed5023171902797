/*
 * Immutable positional record holding a batch id, accepted and duplicate counts, last accepted
 * sequence, and server time.
 */
using System;

namespace Messenger.Tracking.Contracts;

public sealed record LocationBatchResponse(
    Guid BatchId,
    int Accepted,
    int Duplicates,
    long LastAcceptedSequence,
    DateTimeOffset ServerTime);
