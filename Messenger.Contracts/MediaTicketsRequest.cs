using System;
using System.Collections.Generic;

namespace Messenger.Contracts;

/// <summary>
/// Batch-mint request over messages the caller can read via the unified surface.
/// The server's cap is applied as a silent truncation (the response carries
/// fewer entries); the client must never rely on request==response cardinality.
/// </summary>
public sealed record MediaTicketsRequest(IReadOnlyList<Guid> MessageIds);
