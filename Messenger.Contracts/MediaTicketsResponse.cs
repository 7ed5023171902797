using System;
using System.Collections.Generic;

namespace Messenger.Contracts;

/// <summary>
/// Carries MessageId because truncation and pruning mean entries can't be matched to requests by
/// position.
/// </summary>
public sealed record MediaTicketEntryDto(Guid MessageId, string Ticket, string Url, DateTimeOffset ExpiresAt);

/// <summary>
/// Only authorized, link-backed messages get entries; unauthorized or nonexistent
/// message ids are pruned. Keyed by message id (not media id) so the uniform
/// client tuple (MessageId, MediaId) matches without relying on server lookahead.
/// </summary>
public sealed record MediaTicketsResponse(IReadOnlyList<MediaTicketEntryDto> Tickets);
