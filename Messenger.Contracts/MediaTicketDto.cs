using System;

namespace Messenger.Contracts;

/// <summary>
/// A short-lived, read-only, per-media capability. <see cref="Url"/> is an
/// app-relative path; the client resolves it against the configured server base
/// and plays it directly (no headers), so native players work unmodified.
/// </summary>
public sealed record MediaTicketDto(string Ticket, string Url, DateTimeOffset ExpiresAt);
