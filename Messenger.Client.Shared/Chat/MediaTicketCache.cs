namespace Messenger.Client.Shared.Chat;

/// <summary>
/// Mints one media ticket per message through the unified surface and hands out absolute URLs that
/// play without headers. A ticket is reused until shortly before it expires; concurrent requests for
/// one message share a single mint. Null means the server gave no ticket (not readable or not media).
/// Created by the chat owner with the API HttpClient and cascaded to the bubbles.
/// </summary>
public sealed class MediaTicketCache(HttpClient http)
{
    /// <summary>A ticket this close to expiry is renewed, so a URL handed out still loads.</summary>
    static readonly TimeSpan RenewBefore = TimeSpan.FromMinutes(1);

    readonly Dictionary<Guid, MediaTicketEntryDto> _tickets = new();
    readonly Dictionary<Guid, Task<MediaTicketEntryDto?>> _minting = new();

    public async Task<string?> OriginalAsync(Guid messageId, CancellationToken ct = default)
        => await TicketAsync(messageId, ct) is { } ticket ? new Uri(http.BaseAddress!, ticket.Url).ToString() : null;

    /// <summary>The thumbnail is the ticket's URL with the size and mode added to its query.</summary>
    public async Task<string?> ThumbnailAsync(Guid messageId, int size, string mode, CancellationToken ct = default)
    {
        var url = await OriginalAsync(messageId, ct);
        return url is null ? null : $"{url}{(url.Contains('?') ? '&' : '?')}size={size}&mode={Uri.EscapeDataString(mode)}";
    }

    /// <summary>Drops the cached ticket, so the next request mints a new one.</summary>
    public void Forget(Guid messageId) => _tickets.Remove(messageId);

    async Task<MediaTicketEntryDto?> TicketAsync(Guid messageId, CancellationToken ct)
    {
        if (_tickets.TryGetValue(messageId, out var known) && known.ExpiresAt - RenewBefore > DateTimeOffset.UtcNow)
            return known;
        if (!_minting.TryGetValue(messageId, out var mint))
        {
            mint = MintAsync(messageId);
            if (!mint.IsCompleted) _minting[messageId] = mint;
        }
        // The shared mint goes on when one caller cancels; only that caller stops waiting.
        return await mint.WaitAsync(ct);
    }

    async Task<MediaTicketEntryDto?> MintAsync(Guid messageId)
    {
        try
        {
            using var response = await http.PostAsJsonAsync("media/tickets", new MediaTicketsRequest([messageId]));
            response.EnsureSuccessStatusCode();
            var body = await response.Content.ReadFromJsonAsync<MediaTicketsResponse>();
            // Entries are matched by id: the server prunes and truncates.
            var ticket = body?.Tickets.FirstOrDefault(t => t.MessageId == messageId);
            if (ticket is not null) _tickets[messageId] = ticket;
            return ticket;
        }
        finally
        {
            _minting.Remove(messageId);
        }
    }
}
