using System.Net;
using System.Net.Http.Json;
using Messenger.Contracts;

namespace Messenger.Client.Core;

/// <summary>Catch-up sync: one delta request for everything newer than the cursor
/// we hold, however long this device was dark. Runs after every (re)connect.</summary>
public sealed class SyncClient
{
    /// <summary>Pages fetched per run; a caller this far behind pages again next time.</summary>
    private const int MaxCatchUpPages = 10;

    /// <summary>
    /// Passed as the per-room limit to the server; rooms with more new events than this come back
    /// Limited.
    /// </summary>
    private const int PageSize = 100;

    /// <summary>Full history since then; rooms past the cap come back limited.</summary>
    public event Action<SyncConversationDto>? ConversationSynced;
    public event Action<Guid>? ConversationLeft;

    /// <summary>A limited room lost its seam to the cursor (pagination expired):
    /// the open timeline reloads the latest page instead of trusting its stale view.</summary>
    public event Action<Guid>? GapDetected;

    /// <summary>Account-data changes from the feed — the live path that keeps other
    /// devices of the same account in step with pins and mute settings.</summary>
    public event Action<IReadOnlyList<AccountDataDto>>? AccountDataChanged;

    /// <summary>The cursor is opaque; persisted by the host, null on first use.</summary>
    public string? Cursor { get; private set; }

    private HttpClient _http;

    // One HTTP call runs at a time: a pull that starts while another is mid-flight
    // could apply replies out of order.
    private readonly SemaphoreSlim _running = new(1, 1);
    /// <summary>
    /// 1 when a call found a pull running; read and reset atomically so concurrent requests
    /// collapse into one re-run.
    /// </summary>
    private int _rerunRequested;

    public SyncClient(HttpClient http)
    {
        _http = http;
    }

    /// <summary>Re-pulls on every (re)connect. Safe to call repeatedly.</summary>
    public void Attach(ChatClient chat)
    {
        chat.ConnectionStateChanged += connected =>
        {
            // Fire-and-forget, so the connection callback never waits on HTTP.
            if (connected) _ = SyncAfterReconnectAsync();
        };
    }

    private async Task SyncAfterReconnectAsync()
    {
        try
        {
            await SyncAsync();
        }
        catch
        {
            // Offline: the next reconnect retries.
        }
    }

    public async Task SyncAsync(CancellationToken cancellationToken = default)
    {
        // One transfer at a time: a call during an in-flight pull schedules a re-run
        // instead of racing it (reply order is not guaranteed); requests are coalesced
        // since several connection events can each find the pull busy.
        if (!await _running.WaitAsync(0, cancellationToken))
        {
            Interlocked.Exchange(ref _rerunRequested, 1);
            // The running pull may have released and checked the flag just before it was set:
            // then the gate is free now and this call runs the pull itself.
            if (!await _running.WaitAsync(0, cancellationToken))
                return;
        }
        try
        {
            // Cleared at start because this run already covers any request made before it.
            Interlocked.Exchange(ref _rerunRequested, 0);
            await RunAsync(cancellationToken);
        }
        finally
        {
            _running.Release();
        }

        // Checked after release; a request that arrived mid-run causes exactly one further run,
        // which itself may chain again.
        if (Interlocked.Exchange(ref _rerunRequested, 0) == 1)
            await SyncAsync(cancellationToken);
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        var limited = new HashSet<Guid>();
        // Allows one fresh snapshot per run, so a server that keeps answering 400 cannot loop
        // forever.
        var retriedFromScratch = false;

        for (var page = 0; page < MaxCatchUpPages; page++)
        {
            var response = await FetchAsync(cancellationToken);
            if (response is null)
            {
                // Our cursor points at the era that was reset: the server is
                // authoritative, so forget it and take a fresh snapshot once.
                if (retriedFromScratch) return;
                retriedFromScratch = true;
                Cursor = null;
                // The retry uses up a page of the budget.
                continue;
            }

            // Account data before the rooms, so it is current when they are applied.
            if (response.AccountData is { Count: > 0 } accountData)
                AccountDataChanged?.Invoke(accountData);

            // Only rooms still limited on the last page count; earlier ones were caught up by
            // later pages.
            limited.Clear();
            foreach (var conversation in response.Conversations)
            {
                if (conversation.Left)
                    ConversationLeft?.Invoke(conversation.Id);
                else
                    ConversationSynced?.Invoke(conversation);

                if (conversation.Limited) limited.Add(conversation.Id);
            }

            // Advanced after each page is applied, so a failure midway resumes from the last
            // applied page.
            Cursor = response.NextBatch;
            if (limited.Count == 0) return; // fully caught up
        }

        // Budget spent with rooms still limited: their timelines refetch the live
        // window when opened.
        foreach (var id in limited)
            GapDetected?.Invoke(id);
    }

    private async Task<SyncResponseDto?> FetchAsync(CancellationToken cancellationToken)
    {
        var url = $"/sync?limit={PageSize}&timeout=0";
        if (!string.IsNullOrEmpty(Cursor)) url += "&since=" + Uri.EscapeDataString(Cursor);

        using var response = await _http.GetAsync(url, cancellationToken);
        // 400 is read as a rejected cursor, not an error; every other failure status throws.
        if (response.StatusCode == HttpStatusCode.BadRequest) return null;

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<SyncResponseDto>(cancellationToken);
    }
}
