/*
 * Runs one background loop per shared message that samples the device location and PUTs it to the
 * server until liveUntil passes, the server rejects it, or the loop is cancelled. Sessions live in
 * a dictionary guarded by _gate. Start adds a session and launches its loop, StopAsync asks the
 * server to stop and then cancels the loop, and DisposeAsync cancels every loop and waits for
 * them. After each change in session count, RefreshRuntimeAsync starts the platform runtime if any
 * session remains and stops it otherwise.
 */
using System.Net;
using System.Net.Http.Json;
using Messenger.Contracts;

namespace Messenger.Client.Shared.Services;

/// <summary>
/// Streams live location while the explicit runtime lease is active and releases it when every
/// session ends.
/// </summary>
public sealed class LiveLocationShareService : IAsyncDisposable
{
    /// <summary>
    /// The first upload happens at once, and each later one waits for a tick of this period.
    /// </summary>
    private static readonly TimeSpan UpdateInterval = TimeSpan.FromSeconds(15);
    private readonly HttpClient _http;
    private readonly IChatLocationService _locations;
    private readonly ILiveLocationRuntime _runtime;
    /// <summary>
    /// Guards _sessions and _disposing and is held only briefly, never across an await.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<Guid, Session> _sessions = new();
    /// <summary>
    /// Keeps runtime start and stop calls from overlapping.
    /// </summary>
    private readonly SemaphoreSlim _runtimeGate = new(1, 1);
    /// <summary>
    /// Once set, Start ignores new shares and finishing loops skip their own refresh, because
    /// DisposeAsync refreshes once at the end.
    /// </summary>
    private bool _disposing;

    public LiveLocationShareService(
        HttpClient http,
        IChatLocationService locations,
        ILiveLocationRuntime runtime)
    {
        _http = http;
        _locations = locations;
        _runtime = runtime;
    }

    public void Start(
        Guid messageId,
        DateTimeOffset liveUntil,
        string baseUrl)
    {
        if (liveUntil <= DateTimeOffset.UtcNow)
        {
            return;
        }

        lock (_gate)
        {
            // A second Start for the same message is ignored, so each message has at most one
            // loop.
            if (_disposing || _sessions.ContainsKey(messageId))
            {
                return;
            }

            var session = new Session(new CancellationTokenSource());
            _sessions.Add(messageId, session);
            // Work is assigned while _gate is held. RunAsync yields first, so its body and its
            // finally run only after this lock is released.
            session.Work = RunAsync(messageId, liveUntil, baseUrl, session);
        }

        _ = RefreshRuntimeAsync();
    }

    public async Task<MessageDto?> StopAsync(
        Guid messageId,
        string baseUrl,
        CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsync(
            $"{baseUrl}/messages/{messageId}/location/stop",
            content: null,
            cancellationToken);
        response.EnsureSuccessStatusCode();
        var message = await response.Content.ReadFromJsonAsync<MessageDto>(cancellationToken);
        // The local loop is cancelled only after the server accepts the stop; if
        // EnsureSuccessStatusCode throws, sharing continues.
        Cancel(messageId);
        return message;
    }

    public async ValueTask DisposeAsync()
    {
        Session[] sessions;
        lock (_gate)
        {
            _disposing = true;
            sessions = _sessions.Values.ToArray();
            // Clearing the dictionary here means the loops' finally blocks find nothing to remove,
            // and the refresh below sees zero sessions and stops the runtime.
            _sessions.Clear();
        }

        foreach (var session in sessions)
        {
            await session.CancelAsync();
        }

        // The runtime is stopped only after every loop has finished.
        await Task.WhenAll(sessions.Select(x => x.Work ?? Task.CompletedTask));
        await RefreshRuntimeAsync();
    }

    private async Task RunAsync(
        Guid messageId,
        DateTimeOffset liveUntil,
        string baseUrl,
        Session session)
    {
        await Task.Yield();
        try
        {
            using var timer = new PeriodicTimer(UpdateInterval);
            while (true)
            {
                try
                {
                    var sample = await _locations.GetCurrentAsync(session.Cancellation.Token);
                    using var response = await _http.PutAsJsonAsync(
                        $"{baseUrl}/messages/{messageId}/location",
                        new UpdateLiveLocationRequest(
                            sample.Latitude,
                            sample.Longitude,
                            Math.Clamp(sample.AccuracyM, 0, 10_000),
                            sample.RecordedAt),
                        session.Cancellation.Token);
                    // These statuses end the share for good. Any other failing status is ignored
                    // and retried on the next tick.
                    if (response.StatusCode is HttpStatusCode.Forbidden or
                        HttpStatusCode.NotFound or HttpStatusCode.Conflict)
                    {
                        return;
                    }
                }
                catch (OperationCanceledException) when (
                    session.Cancellation.IsCancellationRequested)
                {
                    return;
                }
                catch
                {
                    // Keep the run alive across brief GPS/network failures.
                }

                // Expiry is checked only after an upload, so a tick that falls after liveUntil
                // still sends once before the loop exits. Cancellation while waiting throws, and
                // the outer catch handles it.
                if (DateTimeOffset.UtcNow >= liveUntil ||
                    !await timer.WaitForNextTickAsync(session.Cancellation.Token))
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException) when (session.Cancellation.IsCancellationRequested)
        {
            // Stopped or disposed while waiting for the next tick: the share ends, not fails.
        }
        finally
        {
            bool refresh;
            lock (_gate)
            {
                // The entry is removed only if it is still this session. After Cancel, a new Start
                // for the same message may already have added a fresh session.
                if (_sessions.GetValueOrDefault(messageId) == session)
                {
                    _sessions.Remove(messageId);
                }
                refresh = !_disposing;
            }

            if (refresh)
            {
                _ = RefreshRuntimeAsync();
            }
            // The loop owns its token source. Session.Cancel tolerates a cancel that arrives after
            // this dispose.
            session.Cancellation.Dispose();
        }
    }

    private void Cancel(Guid messageId)
    {
        Session? session;
        lock (_gate)
        {
            if (!_sessions.Remove(messageId, out session))
            {
                return;
            }
        }
        // The cancel happens outside _gate; the loop's own finally does the runtime refresh.
        session.Cancel();
    }

    private async Task RefreshRuntimeAsync()
    {
        try
        {
            await _runtimeGate.WaitAsync();
            try
            {
                bool active;
                lock (_gate)
                {
                    // The count is read only after the runtime gate is taken, so the last refresh
                    // to run acts on the latest count.
                    active = _sessions.Count > 0;
                }
                if (active)
                {
                    await _runtime.StartAsync();
                }
                else
                {
                    await _runtime.StopAsync();
                }
            }
            finally
            {
                _runtimeGate.Release();
            }
        }
        catch
        {
            // A failed background-runtime request cannot invalidate an active map session.
        }
    }

    /// <summary>
    /// Holds a loop's cancellation source and its running task.
    /// </summary>
    private sealed class Session
    {
        public Session(CancellationTokenSource cancellation)
        {
            Cancellation = cancellation;
        }

        public CancellationTokenSource Cancellation { get; }
        public Task? Work { get; set; }

        /// <summary>
        /// StopAsync uses the synchronous cancel and DisposeAsync the asynchronous one.
        /// </summary>
        public void Cancel()
        {
            try { Cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        public async Task CancelAsync()
        {
            try { await Cancellation.CancelAsync(); }
            catch (ObjectDisposedException) { }
        }
    }
}
